/*
 * Appends one JSON line per Quick Access placement event to a per-day log under the roaming
 * application data folder. Each line records the row being placed, the host's current spec, size
 * and line setting, and the document's command and lock state, with specs reduced to file names
 * and the line number replaced by a hash token. Each host query is wrapped so a failure is logged
 * as "unavailable", and any other failure is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.ProcessPower.P3dUI;
using Plant3DSpecSearch.Models;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DSpecSearch.Core;

// Token-only placement diagnostics, written without drawing paths, names,
// or user identity.
internal static class QuickAccessPlacementDiagnostics
{
    /// <summary>
    /// Serializes directory creation and appends within this process so concurrent entries do not
    /// interleave.
    /// </summary>
    private static readonly object FileGate = new();
    public static void Write(string phase, long sequence, SpecSearchRow row, Document document, bool? accepted = null)
    {
        try
        {
            // Captured once so the entry's timestamp and the UTC date in the file name agree, even
            // near midnight.
            var now = DateTime.UtcNow;
            var settings = new UISettings();
            var values = new Dictionary<string, object?>
            {
                ["utc"] = now.ToString("O", CultureInfo.InvariantCulture),
                ["phase"] = phase,
                ["sequence"] = sequence,
                ["buildMvid"] = typeof(QuickAccessPlacementDiagnostics).Module.ModuleVersionId.ToString("D"),
                ["spec"] = SpecName(row.Spec), ["type"] = row.Type, ["catalogSize"] = row.Size,
                ["sizeRecordGuid"] = string.IsNullOrWhiteSpace(row.GetValue("SizeRecordId"))
                    ? row.GetValue("PartSizeRecordId") : row.GetValue("SizeRecordId"),
                ["nativeSpec"] = Read(() => SpecName(settings.CurrentSpec)), ["nativeSize"] = Read(() => settings.CurrentSize),
                ["nativeLineToken"] = Read(() => LineToken(settings.CurrentLineNumber)),
                ["command"] = Read(() => document.CommandInProgress), ["quiescent"] = Read(() => document.Editor.IsQuiescent),
                ["applicationContext"] = Read(() => Application.DocumentManager.IsApplicationContext),
                ["cmdActive"] = Read(() => Application.GetSystemVariable("CMDACTIVE")),
                ["lockMode"] = Read(() => document.LockMode().ToString()), ["accepted"] = accepted
            };
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarmeVia", "Logs");
            var path = Path.Combine(folder, "quick-access-placement-" + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
            var line = System.Text.Json.JsonSerializer.Serialize(values) + Environment.NewLine;
            lock (FileGate)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(path, line, System.Text.Encoding.UTF8);
            }
        }
        // Diagnostics are optional; they must never change the UI behavior they observe.
        catch { }
    }

    /// <summary>
    /// Isolates each host query so one throwing property does not drop the whole entry.
    /// </summary>
    private static object? Read(Func<object?> read) { try { return read(); } catch { return "unavailable"; } }
    /// <summary>
    /// Backslashes become slashes before taking the file name, so a Windows path keeps only its
    /// last segment.
    /// </summary>
    private static string SpecName(string? value) => Path.GetFileName((value ?? "").Replace('\\', '/'));
    private static string LineToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "unset";
        using var sha = System.Security.Cryptography.SHA256.Create();
        var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value));
        // The same line number always yields the same token, so entries can be correlated; only
        // the first 16 hex characters (8 bytes) of the SHA-256 digest are kept.
        return "set:" + Convert.ToHexString(hash)[..16];
    }
}
