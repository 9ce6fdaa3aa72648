/*
 * Reads the Spec Editor's copied part block from the Windows clipboard and turns its JSON into an
 * exact size, a family anchor, or a combined result that carries either one plus an identity
 * token. The three public readers follow the same sequence: check for an STA thread, fetch data in
 * the private format without conversion, take it as a string, parse it with a static parser, then
 * confirm the catalog file exists. The static parsers all call ParseCore with different flags, so
 * they can be exercised without a clipboard. Problems come back as results with a user-facing
 * message, not as exceptions, except OutOfMemoryException.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace SpecEditorPreview.Integration;

/// <summary>
/// Family-level selection with no size, built by ParseSelectionJson when the parsed PartSizeId is
/// Guid.Empty, and always built by ParseFamilyAnchorJson.
/// </summary>
public sealed record CopiedFamilyAnchor(
    string CatalogPath,
    Guid FamilyId,
    string PartType,
    string Description);

public sealed record CopiedFamilyReadResult(
    bool Success,
    string Message,
    CopiedFamilyAnchor? Selection);

/// <summary>
/// On success from ParseSelectionJson exactly one of Family and ExactSize is set. HasAutodeskData
/// is false only when the clipboard lacks the private format.
/// </summary>
public sealed record CopiedCatalogReadResult(
    bool Success, bool HasAutodeskData, string Message,
    CopiedFamilyAnchor? Family,
    CopiedPartSelection? ExactSize,
    string? IdentityToken);

public sealed partial class ClipboardSelectionReader
{
    /// <summary>
    /// Every reader matches this format name exactly, with automatic format conversion turned off.
    /// </summary>
    public const string ClipboardFormat =
        "Autodesk.ProcessPower.PnP3dSpecAndCatalogEditorUI.ClipboardPartBlock";
    /// <summary>
    /// Applied only by ParseSelectionJson, to both the UTF-16 length and the UTF-8 byte count.
    /// </summary>
    private const int MaximumJsonBytes = 65_536;
    private const string Instructions =
        "In Spec Editor's Catalog tab, switch the lower Catalog Browser to Size, select exactly one size row, then press Ctrl+C. The upper Sizes list is a separate selection.";
    public CopiedCatalogReadResult ReadSelection()
    {
        // The WPF clipboard needs an STA thread, so this returns a message instead of letting the
        // clipboard call throw.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            return new(false, true,
                "Read the copied catalog selection on an STA thread.",
                null, null, null);
        try
        {
            IDataObject clipboard = Clipboard.GetDataObject();
            if (clipboard is null ||
                !clipboard.GetDataPresent(ClipboardFormat, false))
                return new(false, false,
                    "No Autodesk catalog selection is on the clipboard. Copy one family or exact size in the lower Catalog Browser.",
                    null, null, null);
            // Data of any type other than string casts to null and is reported as a format error.
            string? json = clipboard.GetData(ClipboardFormat, false) as string;
            if (json is null)
                return new(false, true,
                    "The copied Autodesk component is not in the expected JSON format.",
                    null, null, null);
            var parsed = ParseSelectionJson(json);
            string? path = parsed.Family?.CatalogPath
                        ?? parsed.ExactSize?.CatalogPath;
            // The file check runs only after a successful parse, and this failure still carries
            // the copied text's identity token.
            if (parsed.Success && (path is null || !File.Exists(path)))
                return new(false, true,
                    "The copied selection's saved catalog file does not exist or cannot be accessed. Open its saved catalog and copy the family or size again.",
                    null, null, parsed.IdentityToken);
            // A failed parse passes through unchanged, keeping its own message and identity token.
            return parsed;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // ExternalException covers the COM error raised while another process holds the
            // clipboard open.
            return new(false, true,
                "The clipboard is temporarily in use. Try Reload selected size again.",
                null, null, null);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The filter lets OutOfMemoryException propagate, while every other exception becomes
            // a message.
            return new(false, true,
                "The copied catalog selection could not be read: " +
                exception.Message, null, null, null);
        }
    }

    internal static CopiedCatalogReadResult ParseSelectionJson(string json)
    {
        // Each UTF-16 char encodes to at least one UTF-8 byte, so the cheap length test rejects
        // early. For example, 70,000 chars fail the first test, and 40,000 two-byte chars pass it
        // but count as 80,000 bytes and fail the second.
        if (json.Length > MaximumJsonBytes ||
            Encoding.UTF8.GetByteCount(json) > MaximumJsonBytes)
            return new(false, true,
                "The copied component JSON exceeds the 64 KB limit. Copy exactly one catalog family or size.",
                null, null, null);
        // SHA-256 of the exact UTF-8 text, as 64 uppercase hex chars, so any change to the text,
        // even in whitespace, gives a different token.
        string identity = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(json)));
        // This is the only path that passes allowTypoAlias as true.
        var size = ParseCore(json, requireExactSize: false, allowTypoAlias: true);
        if (!size.Success || size.Selection is null)
            return new(false, true, size.Message, null, null, identity);
        var exact = size.Selection;
        // A non-empty size id means an exact size row. Guid.Empty falls through to a family anchor
        // with a replacement message.
        if (exact.PartSizeId != Guid.Empty)
            return new(true, true, size.Message, null, exact, identity);
        return new(true, true,
            "Catalog family identified. Reload matches the current upper size to its saved record.",
            new CopiedFamilyAnchor(
                exact.CatalogPath, exact.FamilyId,
                exact.PartType, exact.Description),
            null, identity);
    }
    public CopiedPartReadResult Read()
    {
        // Unlike ReadSelection, this path needs an exact size row, and its clipboard-level
        // failures append Instructions.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            return Failure("Read the copied component on an STA thread.");
        try
        {
            IDataObject clipboard = Clipboard.GetDataObject();
            if (clipboard is null ||
                !clipboard.GetDataPresent(ClipboardFormat, false))
                return Failure("No copied Autodesk component was found. " + Instructions);
            string? json = clipboard.GetData(ClipboardFormat, false) as string;
            if (json is null)
                return Failure("The copied Autodesk component is not in the expected JSON format. " + Instructions);
            CopiedPartReadResult parsed = ParseJson(json);
            // A failed parse returns before the file check.
            if (!parsed.Success || parsed.Selection is null)
                return parsed;
            if (!File.Exists(parsed.Selection.CatalogPath))
                return Failure("The copied component's catalog file does not exist or cannot be accessed. Open its saved catalog and copy the size row again.");
            return parsed;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            return Failure("The clipboard is temporarily in use. Try Preview copied part again.");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return Failure("The copied component could not be read: " + exception.Message);
        }

    }

    public CopiedFamilyReadResult ReadFamilyAnchor()
    {
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            return new CopiedFamilyReadResult(false,
                "Read the copied catalog family on an STA thread.", null);
        try
        {
            IDataObject clipboard = Clipboard.GetDataObject();
            if (clipboard is null ||
                !clipboard.GetDataPresent(ClipboardFormat, false))
                return new CopiedFamilyReadResult(false,
                    "No copied Autodesk catalog family was found. In the Catalog tab, select one family or size in the lower Catalog Browser and press Ctrl+C.",
                    null);
            string? json = clipboard.GetData(ClipboardFormat, false) as string;
            if (json is null)
                return new CopiedFamilyReadResult(false,
                    "The copied Autodesk component is not in the expected JSON format.",
                    null);
            var result = ParseFamilyAnchorJson(json);
            if (result.Success && result.Selection is not null &&
                !File.Exists(result.Selection.CatalogPath))
                return new CopiedFamilyReadResult(false,
                    "The copied family's catalog file does not exist or cannot be accessed. Open its saved catalog and copy the family again.",
                    null);
            return result;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            return new CopiedFamilyReadResult(false,
                "The clipboard is temporarily in use. Try Use copied catalog family again.",
                null);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return new CopiedFamilyReadResult(false,
                "The copied catalog family could not be read: " +
                exception.Message, null);
        }
    }

    /// <summary>
    /// Uses allowTypoAlias false and reduces any selection to its family fields, even one that has
    /// a size id.
    /// </summary>
    internal static CopiedFamilyReadResult ParseFamilyAnchorJson(string json)
    {
        var result = ParseCore(json, requireExactSize: false, allowTypoAlias: false);
        if (!result.Success || result.Selection is null)
            return new CopiedFamilyReadResult(false, result.Message, null);
        var selection = result.Selection;
        return new CopiedFamilyReadResult(true,
            "Catalog family connected. Reload must match the current visible size to exactly one saved native record; unsaved changes are not applied.",
            new CopiedFamilyAnchor(
                selection.CatalogPath, selection.FamilyId,
                selection.PartType, selection.Description));
    }

    internal static CopiedPartReadResult ParseJson(string json)
    {
        // requireExactSize true is what limits Read to size rows.
        return ParseCore(json, requireExactSize: true, allowTypoAlias: false);
    }
    /// <summary>
    /// Returns "" when the property is missing, is not a JSON string, or is null.
    /// </summary>
    private static string String(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out JsonElement value) &&
            value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
    }
    /// <summary>
    /// Compares names ordinally and only at this object's top level, so {"a":1,"a":2} is true but
    /// {"a":1,"A":2} is false.
    /// </summary>
    private static bool HasDuplicateProperties(JsonElement element) =>
        element.EnumerateObject().Select(p => p.Name)
            .GroupBy(n => n, StringComparer.Ordinal)
            .Any(g => g.Skip(1).Any());
    /// <summary>
    /// Every Read failure carries a null Selection.
    /// </summary>
    private static CopiedPartReadResult Failure(string message)
    {
        return new CopiedPartReadResult(
            false,
            message,
            null);
    }
}
