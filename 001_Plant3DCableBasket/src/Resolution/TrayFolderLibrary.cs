/*
 * Reads, installs, migrates and saves cable tray series folders that sit under one library root.
 * Each folder holds a shipped series.json, an optional series.user.json override, the Python model
 * files the series needs, and a hidden .versions backup folder. Reading validates each folder on
 * its own and passes the products of all readable folders to the catalog resolver. Installing
 * builds new series in hidden dot-prefixed folders and then moves them into place. Embedded ladder
 * series are refreshed only when the file on disk hashes to a recorded earlier release. Writers
 * serialise on an exclusive .initialise.lock in the root and a .write.lock in each series folder,
 * always taking the root lock first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Plant3DCableBasket.Routing;
using Plant3DToolkit.CableTray;

namespace Plant3DCableBasket.Resolution;

internal static partial class TrayFolderLibrary
{
    /// <summary>
    /// SharedFile is the shipped baseline. UserFile is the local override: the readers prefer it,
    /// and it is the only file SaveSeries writes.
    /// </summary>
    private const string SharedFile = "series.json"; private const string UserFile = "series.user.json";
    /// <summary>
    /// Every overload without a root argument resolves its library folder here.
    /// </summary>
    internal static string Root => new CableTrayLibraryLocation(null).Folder;
    /// <summary>
    /// Exposes Folder's name and containment checks, so callers receive the same validated path
    /// that the library itself uses.
    /// </summary>
    internal static string SeriesFolder(string root, string name) => Folder(root, name);
    /// <summary>
    /// Matches the example basket folder name case-insensitively. InstallSupplied skips this
    /// example when it is only installing models.
    /// </summary>
    private static bool IsLegacyBasketExample(string name) => string.Equals(
        name, "CableTray Basket", StringComparison.OrdinalIgnoreCase);
    internal static IReadOnlyList<DirectTraySpecChoice> Read(Action<string>? report = null)
        => Read(Root, report);
    /// <summary>
    /// Flattens the products of every readable series into one list for the catalog resolver.
    /// Skipped folders contribute nothing.
    /// </summary>
    internal static IReadOnlyList<DirectTraySpecChoice> Read(string root, Action<string>? report = null)
    {
        return TrayLibraryCatalog.Resolve(ReadSeries(root, report).SelectMany(s => s.Products));
    }
    internal static IReadOnlyList<TrayFolderSeries> ReadSeries(Action<string>? report = null)
        => ReadSeries(Root, report);
    internal static IReadOnlyList<TrayFolderSeries> ReadSeries(string root, Action<string>? report = null)
    {
        // A missing root gives an empty list instead of an exception, so a library that was never
        // initialised simply reads as empty.
        if (!Directory.Exists(root)) return Array.Empty<TrayFolderSeries>();
        var list = new List<TrayFolderSeries>();
        // Dot-prefixed folders are hidden build, migration and scratch folders, so they are never
        // read as series. The case-insensitive sort keeps the list order stable.
        foreach (var dir in Directory.GetDirectories(root).Where(d => !Path.GetFileName(d).StartsWith(".", StringComparison.Ordinal)).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
        {
            // The catch filter only matches when a report callback is supplied. Without one, the
            // first unreadable folder aborts the whole read.
            try
            {
                var series = ReadFolder(dir);
                // Folders that contain neither configuration file come back as null and are left
                // out without a report.
                if (series is not null) list.Add(series);
            }
            catch (InvalidDataException ex) when (report is not null)
            {
                // One unreadable folder must not take the whole selectable
                // library down.  Other products keep working; the caller
                // reports a warning so partial state stays visible.
                report(ex.Message);
            }
        }
        return list;
    }
    /// <summary>
    /// Returns null when the folder has no configuration file. Every listed failure type is
    /// rewrapped as an InvalidDataException that names the folder.
    /// </summary>
    private static TrayFolderSeries? ReadFolder(string folder)
    {
        try
        {
            // Checked before any file is opened, so a reparse point posing as a series folder is
            // refused.
            RejectLinkedFolder(folder);
            // series.user.json is an explicit local override; the shipped
            // series.json remains the preserved baseline beside it.
            var path = File.Exists(Path.Combine(folder, UserFile)) ? Path.Combine(folder, UserFile)
                : Path.Combine(folder, SharedFile);
            if (!File.Exists(path)) return null;
            // The 8 MiB limit is checked from the file length before the text is read into memory.
            if (new FileInfo(path).Length > 8L * 1024L * 1024L)
                throw new InvalidDataException("The series configuration exceeds the supported file size.");
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            // GetProperty throws KeyNotFoundException when schemaVersion is absent. The catch
            // below turns that into a skipped-folder message.
            if (root.GetProperty("schemaVersion").GetInt32() != 1) throw new InvalidDataException("Unsupported configuration schema version.");
            // Deserialize returns null when "products" is JSON null; that case is turned into an
            // explicit error.
            var products = JsonSerializer.Deserialize<TrayProductSnapshot[]>(root.GetProperty("products"), TrayLibraryCatalog.JsonOptions)
                ?? throw new InvalidDataException("The configuration has no product sizes.");
            ValidateSeries(products);
            // A copied or renamed folder whose products still name another
            // series must not participate in sizing.
            if (products.Any(p => !string.Equals(p.SeriesId, Path.GetFileName(folder), StringComparison.Ordinal)))
                throw new InvalidDataException($"Every product seriesId must exactly match the series folder name '{Path.GetFileName(folder)}'. Update products[].seriesId after copying or renaming a folder.");
            // products[0] exists because ValidateSeries requires at least one row. It also equals
            // the folder name after the check above. A displayName that is null or blank falls
            // back to the folder name on the next line.
            var displayName = root.TryGetProperty("displayName", out var name) ? name.GetString() ?? "" : products[0].SeriesId;
            return new TrayFolderSeries(Path.GetFileName(folder), string.IsNullOrWhiteSpace(displayName) ? Path.GetFileName(folder) : displayName, products);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException or ArgumentException or KeyNotFoundException or NullReferenceException)
        {
            // The original exception is kept as the inner exception. The message names the folder
            // so the report callback can show which series was dropped.
            throw new InvalidDataException($"Series folder '{Path.GetFileName(folder)}' was skipped: {ex.Message}", ex);
        }
    }
    /// <summary>
    /// Creates the root only. It writes no series and takes no lock.
    /// </summary>
    internal static void EnsureLibraryDirectory() => EnsureLibraryDirectory(Root);
    internal static void EnsureLibraryDirectory(string root)
        => Directory.CreateDirectory(root);
    internal static void EnsureBuiltIns() => EnsureBuiltIns(Root);
    /// <summary>
    /// Passing true means a full initialisation: migrate the legacy hollow folder, install the
    /// basket example and refresh existing embedded ladder series.
    /// </summary>
    internal static void EnsureBuiltIns(string root) => InstallSupplied(root, true);
    /// <summary>
    /// Passing false only creates series folders that are missing and never modifies existing ones.
    /// </summary>
    internal static void InstallSuppliedModels(string root) => InstallSupplied(root, false);
    private static void InstallSupplied(string root, bool updateExisting)
    {
        // The root must exist before the lock file can be opened inside it.
        Directory.CreateDirectory(root);
        RejectLinkedFolder(root);
        // Opened with FileShare.None, so a second session fails to open this file while it is held
        // instead of waiting. SaveSeries opens the same file, so saves and initialisation cannot
        // overlap.
        using var initializer = new FileStream(
            Path.Combine(root, ".initialise.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Migration runs before the example loop. Otherwise the loop would create a new empty
        // hollow example first, and the migration would then stop on the name conflict.
        if (updateExisting) MigrateLegacyHollow(root);
        // Each tuple is folder name, physical model, and the sheet-tray MODE (0 solid, 1 open, 2
        // hollow). The basket parameters do not use the third value.
        foreach (var def in new[] {
            ("CableTray Basket","WireBasket",1.0),
            ("Simple CableTray Open","SheetTray",1.0),
            ("Simple Cabletray Hollow","SheetTray",2.0),
            ("Simple Cabletray","SheetTray",0.0) })
        {
            if (!updateExisting && IsLegacyBasketExample(def.Item1)) continue;
            var folder = Folder(root, def.Item1);
            // An existing folder is never rebuilt, whether it came from an earlier install or from
            // the user.
            if (Directory.Exists(folder)) continue;
            // A partial/cancelled launch must never occupy a name forever.
            // Build every series sidecar before publishing the whole folder.
            var pending = Folder(root, "pending-" + Guid.NewGuid().ToString("N"));
            // Folder validates the generated name first. The leaf is then prefixed with a dot so
            // ReadSeries ignores the half-built folder.
            pending = Path.Combine(root, "." + Path.GetFileName(pending));
            Directory.CreateDirectory(pending);
            // The template is a Straight with W 200 and H 60. A sheet tray also gets thickness T 2
            // and the tuple's MODE, while a basket gets wire diameter D 4 and its mesh parameters.
            var template = new TrayProductSnapshot("garmevia-cabletray", def.Item1, "template", "1", def.Item2, "Straight", "", "", "",
                def.Item2 == "SheetTray" ? new Dictionary<string, double> { ["W"] = 200, ["H"] = 60, ["T"] = 2, ["MODE"] = def.Item3 }
                                         : new Dictionary<string, double> { ["W"] = 200, ["H"] = 60, ["D"] = 4, ["Q"] = 50, ["S"] = 25, ["P"] = 100, ["E"] = 15, ["BR"] = 10, ["DETAIL"] = 1 }, "Example model dimensions; add your own product description and item number", "Fittings", null);
            // Generates 100x60 and 200x60 sizes with thickness 2 for sheet trays and 4 for
            // baskets. The template's Fittings routing mode makes GenerateSize add bends, tees and
            // crosses to each size.
            var products = GenerateSize(template, 100, 60, def.Item2 == "SheetTray" ? 2 : 4, "100x60", $"{def.Item1} 100 × 60 mm", "")
                .Concat(GenerateSize(template, 200, 60, def.Item2 == "SheetTray" ? 2 : 4, "200x60", $"{def.Item1} 200 × 60 mm", "")).ToList();
            // Derive from the actual template so the reducer keeps the same
            // section parameters as the generated straights.
            var p = template.Parameters.ToDictionary(x => x.Key, x => x.Value); p.Remove("W"); p["W1"] = 200; p["W2"] = 100; p["L"] = 400;
            // The sheet collar C 20 satisfies CreateReducer's rule that L must exceed 2 × C (400 >
            // 40).
            p["ALIGN"] = 0; if (def.Item2 == "SheetTray") p["C"] = 20;
            // The with-copy keeps the template's series, version "1" and model, so ValidateSeries
            // sees a single series.
            products.Add(template with { SizeId = "200x60-to-100x60", Role = "Reducer", Parameters = p, Description = "Reducer 200 → 100 mm, height 60 mm" });
            // The whole series is validated before anything is written to the pending folder.
            ValidateSeries(products);
            CopyModels(pending, def.Item2);
            File.WriteAllText(Path.Combine(pending, SharedFile), Serialize(def.Item1, products), new UTF8Encoding(false));
            // If another session published the same name first, the move throws while the target
            // exists. That session's folder is then kept as it is.
            try { MoveSeriesDirectory(pending, folder); }
            catch (IOException) when (Directory.Exists(folder)) { }
        }
        // Scankab ladder series ship embedded in the plugin.  New folders are
        // created; existing folders are updated only when their on-disk series
        // file still matches a recorded predecessor.
        EnsureScankab(root, updateExisting);
    }
    /// <summary>
    ///   Ship/refresh every Scankab cable ladder series the plugin embeds.
    ///   Discovery is by assembly manifest resource name.
    /// </summary>
    private static void EnsureScankab(string root, bool updateExisting)
    {
        // Every resource whose name starts with the supplier prefix is one complete series
        // document carrying displayName and products.
        var assembly = typeof(TrayFolderLibrary).Assembly;
        foreach (var res in assembly.GetManifestResourceNames().Where(n => n.StartsWith("Scankab.", StringComparison.Ordinal)))
        {
            using var stream = assembly.GetManifestResourceStream(res)!;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            string text = reader.ReadToEnd();
            using var doc = JsonDocument.Parse(text);
            // displayName becomes the folder name through Folder's checks, so an unusable name
            // throws here.
            string name = doc.RootElement.GetProperty("displayName").GetString()!;
            string folder = Folder(root, name);
            if (Directory.Exists(folder))
            {
                if (!updateExisting) continue; // an installed series is only refreshed by a full initialisation
                RejectLinkedFolder(folder);
                string current = Path.Combine(folder, SharedFile);
                // Without a recorded predecessor hash, or without a series.json on disk, the
                // folder is left alone. series.user.json is never touched here, so a local
                // override keeps precedence in ReadFolder.
                if (!doc.RootElement.TryGetProperty("previousSeedSha256", out var first) || !File.Exists(current)) continue;
                // Convert.ToHexString gives upper-case hex, so the comparisons below ignore case
                // when matching the recorded values.
                string hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(current)));
                // The previousSeedSha256s array is only consulted when the single
                // previousSeedSha256 property exists.
                bool predecessor = string.Equals(hash, first.GetString(), StringComparison.OrdinalIgnoreCase) ||
                    (doc.RootElement.TryGetProperty("previousSeedSha256s", out var previous) &&
                     previous.EnumerateArray().Any(value => string.Equals(hash, value.GetString(), StringComparison.OrdinalIgnoreCase)));
                if (!predecessor) continue; // user edit: leave it untouched.
                // This is the same per-folder lock SaveSeries takes, so a save and a refresh of
                // one series cannot interleave.
                using var writeLock = new FileStream(Path.Combine(folder, ".write.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // The file may have been edited between the hash above and
                // taking the lock; skip it when it no longer matches.
                if (Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(current))) != hash) continue;
                // The embedded products are validated before any file in the folder changes. A bad
                // resource throws here.
                var products = ReadEmbeddedProducts(doc, name);
                // Straight-only routing needs only the straight model. CopyModels adds missing
                // files and leaves existing ones unchanged.
                CopyModels(folder, products[0].ModelId,
                    products[0].RoutingMode is "StraightOnly" or "StraightOverlap");
                // Keep a copy of every model that is replaced by a newer
                // shipped template under .versions.
                var versions = Path.Combine(folder, ".versions"); Directory.CreateDirectory(versions);
                // previousModelSha256s maps each model file name to the hashes of its earlier
                // shipped contents.
                if (doc.RootElement.TryGetProperty("previousModelSha256s", out var history))
                {
                    string installedModels = FindModels() ?? throw new InvalidDataException("Cable ladder model templates are missing.");
                    foreach (var expected in history.EnumerateObject())
                    {
                        // Never create, overwrite or retain an artifact whose
                        // filename is not exactly one allowlisted Scankab
                        // template (defence against a forged/edited resource).
                        if (Path.GetFileName(expected.Name) != expected.Name ||
                            !expected.Name.StartsWith("RK_SCANKAB_LADDER_", StringComparison.Ordinal) ||
                            !expected.Name.EndsWith(".py", StringComparison.Ordinal))
                            throw new InvalidDataException("Invalid supplier model filename.");
                        string active = Path.Combine(folder, expected.Name);
                        // A model file that is absent from the folder has nothing to replace or
                        // back up.
                        if (!File.Exists(active)) continue;
                        string modelHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(active)));
                        // Only a model whose content matches a known earlier release is replaced.
                        // An edited model stays as it is.
                        if (expected.Value.EnumerateArray().Any(v => string.Equals(v.GetString(), modelHash, StringComparison.OrdinalIgnoreCase)))
                        {
                            // The snapshot name starts with the content hash, so each distinct old
                            // content is stored once across repeated refreshes.
                            string snapshot = Path.Combine(versions, modelHash + "." + expected.Name);
                            if (!File.Exists(snapshot)) File.Copy(active, snapshot);
                            // Copying into a temp file in the same folder and then moving it with
                            // overwrite swaps the active model in one step.
                            string pending = Path.Combine(folder, ".model-" + Guid.NewGuid().ToString("N") + ".tmp");
                            File.Copy(Path.Combine(installedModels, expected.Name), pending);
                            File.Move(pending, active, true);
                        }
                    }
                }
                // The replaced series.json is kept under its hash. The same content refreshed
                // twice is backed up only once.
                string backup = Path.Combine(versions, "series." + hash + ".base.json");
                if (!File.Exists(backup)) File.Copy(current, backup);
                string tmp = Path.Combine(folder, ".vendor-" + Guid.NewGuid().ToString("N") + ".tmp");
                // The resource text is written as read, not re-serialised, then moved over
                // series.json with overwrite.
                File.WriteAllText(tmp, text, new UTF8Encoding(false));
                File.Move(tmp, current, true);
            }
            else
            {
                var products = ReadEmbeddedProducts(doc, name);
                // The ladder series is built in a hidden dot-prefixed folder and published by one
                // move, like the examples.
                string pending = Path.Combine(root, ".scankab-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(pending);
                CopyModels(pending, products[0].ModelId,
                    products[0].RoutingMode is "StraightOnly" or "StraightOverlap");
                File.WriteAllText(Path.Combine(pending, SharedFile), text, new UTF8Encoding(false));
                try { MoveSeriesDirectory(pending, folder); }
                catch (IOException) when (Directory.Exists(folder)) { /* another session won the race */ }
            }
        }
    }
    /// <summary>
    /// Validates an embedded catalogue. It rejects any product whose series id differs from
    /// displayName or whose routing mode is not one of the three accepted values.
    /// </summary>
    private static TrayProductSnapshot[] ReadEmbeddedProducts(JsonDocument document, string name)
    {
        var products = JsonSerializer.Deserialize<TrayProductSnapshot[]>(document.RootElement.GetProperty("products"), TrayLibraryCatalog.JsonOptions)!;
        ValidateSeries(products);
        // Requiring SeriesId to equal displayName, which is also the folder name, means
        // ReadFolder's folder-name check later passes.
        if (products.Any(p => p.SeriesId != name || p.RoutingMode is not ("StraightOverlap" or "StraightOnly" or "Fittings")))
            throw new InvalidDataException("Invalid embedded stock catalogue.");
        return products;
    }
    /// <summary>
    /// Renames an old "Simple Cabletray" folder whose products all describe a MODE 2 sheet tray to
    /// "Simple Cabletray Hollow". The hidden state folder holds "original", which is the moved old
    /// folder, and "prepared", which is the edited copy waiting to be published.
    /// </summary>
    private static void MigrateLegacyHollow(string root)
    {
        string old = Folder(root, "Simple Cabletray"), hollow = Folder(root, "Simple Cabletray Hollow");
        string state = Path.Combine(root, ".simple-cabletray-hollow-migration");
        string originalBackup = Path.Combine(state, "original");
        string prepared = Path.Combine(state, "prepared");
        if (Directory.Exists(state)) RejectLinkedFolder(state);
        // Keep the original files under a hidden migration directory and only
        // publish the renamed series after it has validated.  An interrupted
        // migration is resumed from its prepared copy; live series are never
        // merged and the original backup is never deleted.
        if (Directory.Exists(originalBackup) && !Directory.Exists(old) && !Directory.Exists(hollow))
        {
            if (!Directory.Exists(prepared))
                throw new InvalidDataException($"CableTray hollow migration needs recovery: original files are preserved in '{originalBackup}'.");
            ValidatePreparedMigration(prepared, "Simple Cabletray Hollow");
            MoveSeriesDirectory(prepared, hollow);
        }
        if (!Directory.Exists(old)) return;
        TrayFolderSeries? series;
        // An unreadable old folder is not migrated and its files stay where they are.
        try { series = ReadFolder(old); } catch (InvalidDataException) { return; }
        // If any product is not a MODE 2 sheet tray, the folder is a genuine Simple Cabletray and
        // stays untouched.
        if (series is null || series.Products.Any(p => p.ModelId != "SheetTray" || TrayLibraryCatalog.N(p, "MODE") != 2)) return;
        if (Directory.Exists(hollow)) throw new InvalidDataException("Cannot migrate Simple Cabletray: Simple Cabletray Hollow already exists. Both folders were preserved; resolve the name conflict before initialising the library.");
        if (Directory.Exists(originalBackup)) throw new InvalidDataException($"Cannot repeat hollow migration while its original backup exists. All series files were preserved in '{state}'.");
        // Leftover state without an original backup comes from an attempt that stopped before
        // moving the live folder. It is renamed aside with a unique suffix, not deleted.
        if (Directory.Exists(state)) MoveSeriesDirectory(state, state + ".interrupted-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(state);
        // A copy, not a move: the live folder stays untouched until the prepared copy has been
        // validated.
        CopyMigrationTree(old, prepared);
        // Both configuration files are rewritten so the override and the baseline agree. A file
        // that is absent is skipped.
        foreach (string name in new[] { SharedFile, UserFile })
        {
            string configuration = Path.Combine(prepared, name);
            if (!File.Exists(configuration)) continue;
            var json = JsonNode.Parse(File.ReadAllText(configuration))?.AsObject() ?? throw new InvalidDataException("Invalid migration configuration.");
            var products = json["products"]?.AsArray() ?? throw new InvalidDataException("Missing migration products.");
            foreach (var product in products)
            {
                // Every product in each file must carry the old series id, SheetTray and MODE 2.
                // Otherwise the migration stops before any live folder moves.
                if (product?["seriesId"]?.GetValue<string>() != "Simple Cabletray" ||
                    product?["modelId"]?.GetValue<string>() != "SheetTray" ||
                    product?["parameters"]?["MODE"]?.GetValue<double>() != 2)
                    throw new InvalidDataException("Both live Simple Cabletray configurations must consistently describe the " +
                        "legacy hollow series; all originals were preserved.");
                product!["seriesId"] = "Simple Cabletray Hollow";
            }
            json["displayName"] = "Simple Cabletray Hollow";
            // Written indented without a BOM. Only seriesId and displayName differ from the copied
            // file.
            File.WriteAllText(configuration, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        }
        ValidatePreparedMigration(prepared, "Simple Cabletray Hollow");
        // Keep a full copy of the updated hollow layout first.  If the second
        // atomic move is interrupted, the next launch publishes the identical
        // prepared copy rather than leaving neither name.
        MoveSeriesDirectory(old, originalBackup);
        MoveSeriesDirectory(prepared, hollow);
    }
    /// <summary>
    /// Reads the override in preference to the baseline, as ReadFolder does. It throws before any
    /// move if the series id, model or MODE is inconsistent.
    /// </summary>
    private static void ValidatePreparedMigration(string prepared, string name)
    {
        RejectLinkedFolder(prepared);
        using var document = JsonDocument.Parse(File.ReadAllText(File.Exists(Path.Combine(prepared, UserFile))
            ? Path.Combine(prepared, UserFile) : Path.Combine(prepared, SharedFile)));
        var products = JsonSerializer.Deserialize<TrayProductSnapshot[]>(
            document.RootElement.GetProperty("products"), TrayLibraryCatalog.JsonOptions);
        ValidateSeries(products!);
        if (products!.Any(p => p.SeriesId != name || p.ModelId != "SheetTray" || TrayLibraryCatalog.N(p, "MODE") != 2))
            throw new InvalidDataException("Prepared hollow migration is inconsistent; original files were preserved.");
    }
    /// <summary>
    /// Recursive copy that refuses reparse-point files and folders. File.Copy without overwrite
    /// throws if a destination file already exists.
    /// </summary>
    private static void CopyMigrationTree(string source, string destination)
    {
        RejectLinkedFolder(source);
        Directory.CreateDirectory(destination);
        foreach (string file in Directory.GetFiles(source)) { RejectLinkedFolder(file); File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), false); }
        foreach (string directory in Directory.GetDirectories(source))
            CopyMigrationTree(directory, Path.Combine(destination, Path.GetFileName(directory)));
    }
    internal static string SaveSeries(string folderName, IReadOnlyList<TrayProductSnapshot> products)
        => SaveSeries(Root, folderName, products);
    /// <summary>
    /// Writes a new series.user.json for the named folder after checking the current files for
    /// concurrent changes. It returns a status message, and returns without writing when nothing
    /// changed.
    /// </summary>
    internal static string SaveSeries(string root, string folderName, IReadOnlyList<TrayProductSnapshot> products)
    {
        // The folder is configuration, not a restored drawing.  Never delete or
        // move unrelated user files; keep a sidecar copy of every replaced
        // series and switch it with one atomic replace.
        string folder = Folder(root, folderName);
        // Null or empty input is rejected before anything touches the disk.
        if (products is null || products.Count == 0) throw new InvalidDataException("Add an explicit size before saving the series.");
        // Every row is forced to the folder's series id. Detach gives an independent copy, so the
        // caller's objects are never modified.
        var normalized = Detach(products.Select(p => p with { SeriesId = folderName }));
        ValidateSeries(normalized);
        Directory.CreateDirectory(root);
        // Lock order is the root lock, then the folder lock, the same order EnsureScankab uses
        // while initialisation holds the root lock.
        using var initializer = new FileStream(
            Path.Combine(root, ".initialise.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        Directory.CreateDirectory(folder);
        RejectLinkedFolder(folder);
        using var writeLock = new FileStream(Path.Combine(folder, ".write.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Read under the lock. Existing files that cannot be read throw here, so a broken folder
        // is not silently overwritten.
        var current = ReadFolder(folder);
        if (current is not null)
        {
            // Another session may have changed the series since the editor
            // opened it.  Never change the physical form of an existing
            // series merely to make its version unique.
            if (normalized[0].ModelId != current.Products[0].ModelId ||
                (normalized[0].ModelId == "SheetTray" &&
                 TrayLibraryCatalog.N(normalized[0], "MODE") != TrayLibraryCatalog.N(current.Products[0], "MODE")))
                throw new InvalidDataException("The series physical form changed after this editor opened (possibly a hollow-series migration). Reopen the series or save under a different folder name; the current files were preserved.");
            // Equal content returns early, so no write happens and no version bump is made.
            if (Equivalent(current.Products, normalized)) return "No changes to this series.";
            var knownVersions = KnownVersions(folder);
            // The editor carries an older version that is already on record, for example "2" while
            // the current version is "3". That means its table predates the current files.
            if (normalized[0].Version != current.Products[0].Version && knownVersions.Contains(normalized[0].Version))
                throw new InvalidDataException("This series changed after the editor opened it. Reopen the series and merge your changes before saving; the current table was preserved.");
            // The editor's version is already used, typically equal to the current one, so the
            // next unused version is chosen. For example "1.4" becomes "1.5", or "1.6" if "1.5"
            // already appears in a backup.
            if (knownVersions.Contains(normalized[0].Version))
            {
                string version = NextVersion(current.Products[0].Version);
                while (knownVersions.Contains(version)) version = NextVersion(version);
                normalized = normalized.Select(p => p with { Version = version }).ToArray();
            }
        }
        // Validated again because the version may have been rewritten above.
        ValidateSeries(normalized);
        string json = Serialize(folderName, normalized);
        string user = Path.Combine(folder, UserFile);
        // The override being replaced is backed up under its content hash first. series.json is
        // never written by a save.
        if (File.Exists(user))
        {
            string versions = Path.Combine(folder, ".versions"); Directory.CreateDirectory(versions);
            string hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(user)));
            string backup = Path.Combine(versions, "series." + hash + ".user.json");
            if (!File.Exists(backup)) File.Copy(user, backup);
        }
        CopyModels(folder, normalized[0].ModelId, normalized[0].RoutingMode is "StraightOverlap" or "StraightOnly");
        // Writing to a temp file in the series folder and moving it with overwrite replaces
        // series.user.json in one step.
        string temp = Path.Combine(folder, ".series." + Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllText(temp, json, new UTF8Encoding(false));
        File.Move(temp, user, true);
        return $"Saved {normalized.Length} components in {folderName}, version {normalized[0].Version}. Existing drawing snapshots are unchanged.";
    }
    /// <summary>
    /// Builds all components for one size from a template. A straight always comes first, followed
    /// by bends, tees and crosses only when the series routes through fittings.
    /// </summary>
    internal static IReadOnlyList<TrayProductSnapshot> GenerateSize(
        TrayProductSnapshot template, double width, double height, double thickness,
        string sizeId, string description, string itemNumber)
    {
        if (template is null || string.IsNullOrWhiteSpace(sizeId)) throw new InvalidDataException("Enter a size name and choose a physical model.");
        // Ladder templates keep all their parameters. Baskets and sheet trays drop any key outside
        // their model's list.
        bool basket = template.ModelId == "WireBasket", ladder = template.ModelId == "CableLadder";
        if (!basket && !ladder && template.ModelId != "SheetTray")
            throw new InvalidDataException("Choose an existing supported cable tray model.");
        var p = template.Parameters.ToDictionary(x => x.Key, x => x.Value);
        if (!ladder)
            foreach (string k in p.Keys.Except(basket
                ? new[] { "W", "H", "D", "Q", "S", "P", "E", "BR", "DETAIL" }
                : new[] { "W", "H", "T", "MODE" }).ToArray()) p.Remove(k);
        // Thickness goes to D for a basket and to T for sheet and ladder templates.
        p["W"] = width; p["H"] = height; p[basket ? "D" : "T"] = thickness;
        // Each generated row gets its own dictionary copy, so later edits to p do not leak into
        // rows already added.
        var rows = new List<TrayProductSnapshot> { Product(template, sizeId, "Straight", description, new Dictionary<string, double>(p), itemNumber) };
        // Ladder and straight-only series get only the straight row.
        if (!ladder && template.RoutingMode is not ("StraightOverlap" or "StraightOnly"))
        {
            // The collar is 20 or twice the thickness, whichever is larger: T 2 gives 20, while T
            // 15 gives 30.
            string label = FormattableString.Invariant($"{width:G} × {height:G} mm"); double fitting = Math.Max(20, 2 * thickness);
            // Basket radius is max(100, 1.5 × max(W, H)), so 200 × 60 gives 300. Sheet radius is
            // max(100, W), so 100 gives 100 and 200 gives 200.
            double radius = basket ? Math.Max(100, 1.5 * Math.Max(width, height)) : Math.Max(100, width);
            // A basket gets 90° only, giving 6 rows per size. A sheet tray gets 45° and 90°,
            // giving 9 rows per size.
            foreach (double angle in basket ? new[] { 90.0 } : new[] { 45.0, 90.0 })
            {
                var bend = new Dictionary<string, double>(p) { ["R"] = radius };
                if (!basket) { bend["ANGLE"] = angle; bend["C"] = fitting; }
                // The invariant format gives ids such as "200x60-H90" and "200x60-V45-down".
                rows.Add(Product(template, sizeId + "-H" + angle.ToString(CultureInfo.InvariantCulture), "HorizontalBend",
                    $"Horizontal bend {angle:G}° {label}", bend));
                foreach (int dir in new[] { 0, 1 })
                {
                    var vert = new Dictionary<string, double>(bend) { ["DIRECTION"] = dir };
                    rows.Add(Product(template, sizeId + "-V" + angle.ToString(CultureInfo.InvariantCulture) + (dir == 0 ? "-up" : "-down"),
                        "VerticalBend", $"Vertical bend {angle:G}° {(dir == 0 ? "up" : "down")} {label}", vert));
                }
            }
            foreach (string role in new[] { "Tee", "Cross" })
            {
                // A cross stores its branch width as WS and a tee stores it as WB. Both equal the
                // main width.
                var branch = new Dictionary<string, double>(p); string key = role == "Cross" ? "WS" : "WB"; branch[key] = width;
                if (basket)
                {
                    // For W 200 and D 4: R is max(75, 16) = 75, and A and B are max(600, 100 + 75
                    // + 4 + 100 = 279) = 600.
                    double branchRadius=Math.Max(75,4*thickness); branch["R"]=branchRadius;
                    branch["A"]=Math.Max(600,width/2+branchRadius+thickness+100);
                    branch["B"]=Math.Max(600,width/2+branchRadius+thickness+100);
                }
                else { branch["C"] = fitting; branch["A"] = Math.Max(600, width + 2 * fitting + 100); branch["B"] = Math.Max(350, width / 2 + fitting + 100); }
                rows.Add(Product(template, sizeId + "-" + role.ToLowerInvariant(), role, (role == "Cross" ? "Four-way cross " : "Tee ") + label, branch));
            }
        }
        // The whole generated set is detached from the template's objects and validated as one
        // series before it is returned.
        var result = Detach(rows); ValidateSeries(result); return result;
    }
    /// <summary>
    ///   Build a straight→straight basket/sheet-tray reducer between two
    ///   straight sizes of the same series.  The reducer is a copy of the
    ///   inlet straight with Role "Reducer" and the W1/W2/L/ALIGN parameters
    ///   (plus the collar C for sheet trays).
    /// </summary>
    internal static TrayProductSnapshot CreateReducer(
        TrayProductSnapshot inletStraight, TrayProductSnapshot outletStraight,
        double length, int alignment, string sizeId, string description, string itemNumber,
        double collar = 20)
    {
        // Both ports must be existing straights and must each pass their own validation before any
        // geometry is built.
        if (inletStraight is null || outletStraight is null ||
            inletStraight.Role != "Straight" || outletStraight.Role != "Straight")
            throw new InvalidDataException("Choose two existing straight sizes for the reducer ports.");
        inletStraight.Validate(); outletStraight.Validate();
        // Ladder, straight-only and straight-overlap series are refused, so reducers exist only
        // for sheet trays and baskets that route through fittings.
        if (inletStraight.ModelId == "CableLadder" || inletStraight.RoutingMode == "StraightOnly")
            throw new InvalidDataException("No verified ladder reducer model or articles are included in this catalogue.");
        if (inletStraight.RoutingMode == "StraightOverlap")
            throw new InvalidDataException("This series changes width directly between stock straights. Choose Reducer while routing; no reducer product is needed.");
        bool basket = inletStraight.ModelId == "WireBasket";
        string[] sectionKeys = basket
            ? new[] { "H", "D", "Q", "S", "P", "E", "BR", "DETAIL" }
            : new[] { "H", "T", "MODE" };
        // The ports must agree on series identity and on every section key. Only W may differ
        // between them.
        if (inletStraight.LibraryId != outletStraight.LibraryId ||
            inletStraight.SeriesId != outletStraight.SeriesId ||
            inletStraight.Version != outletStraight.Version ||
            inletStraight.ModelId != outletStraight.ModelId ||
            inletStraight.Material != outletStraight.Material ||
            inletStraight.Manufacturer != outletStraight.Manufacturer ||
            sectionKeys.Any(k => TrayLibraryCatalog.N(inletStraight, k) !=
                TrayLibraryCatalog.N(outletStraight, k)))
            throw new InvalidDataException("Reducer ports must belong to the same series/version, model, material and manufacturer, with matching " +
                string.Join(", ", sectionKeys) + " dimensions.");
        if (!double.IsFinite(length) || length <= 0)
            throw new InvalidDataException("Reducer length (L) must be a positive finite number in millimetres.");
        // Only the three documented alignment codes are accepted.
        if (alignment is not (0 or 1 or 2)) throw new InvalidDataException("Reducer alignment (ALIGN) must be centred (0), left (1) or right (2).");
        if (string.IsNullOrWhiteSpace(sizeId)) throw new InvalidDataException("Enter a reducer size name.");
        double inlet = TrayLibraryCatalog.N(inletStraight, "W"), outlet = TrayLibraryCatalog.N(outletStraight, "W");
        if (inlet == outlet) throw new InvalidDataException("Reducer inlet width (W1) and outlet width (W2) must differ.");
        // Sheet reducers need L > 2 × C, so C 20 needs L greater than 40. Baskets ignore the
        // collar.
        if (!basket && (!double.IsFinite(collar) || collar <= 0 || length <= 2 * collar))
            throw new InvalidDataException("Sheet reducer collar (C) must be positive, and length (L) must exceed twice C.");
        // Geometry takes only the inlet's section keys plus W1, W2, L and ALIGN. Other template
        // keys are not carried over.
        var geometry = sectionKeys.ToDictionary(k => k, k => TrayLibraryCatalog.N(inletStraight, k));
        geometry["W1"] = inlet; geometry["W2"] = outlet; geometry["L"] = length; geometry["ALIGN"] = alignment;
        if (!basket) geometry["C"] = collar;
        // The with-copy keeps the inlet's series, version, model, material and manufacturer, which
        // is why those were required to match.
        var candidate = inletStraight with {
            Role = "Reducer", SizeId = sizeId.Trim(), Description = description,
            ArticleNumber = itemNumber, Parameters = geometry
        };
        // Check the series-level compatibility rules for the reducer together
        // with both of its ports before detaching it.
        TrayFolderLibrary.ValidateSeries(new[] { inletStraight, outletStraight, candidate });
        return Detach(new[] { candidate })[0];
    }
    /// <summary>
    /// A JSON round trip with the catalog options yields new arrays and dictionaries that share
    /// nothing with the input rows.
    /// </summary>
    private static TrayProductSnapshot[] Detach(IEnumerable<TrayProductSnapshot> rows)
        => JsonSerializer.Deserialize<TrayProductSnapshot[]>(JsonSerializer.Serialize(rows, TrayLibraryCatalog.JsonOptions), TrayLibraryCatalog.JsonOptions)!;
    private static void ValidateSeries(IReadOnlyList<TrayProductSnapshot> rows)
    {
        // The row count must be between 1 and 16384. This also guarantees rows[0] for the checks
        // below.
        if (rows.Count == 0 || rows.Count > 16384) throw new InvalidDataException("A series needs 1–16384 explicit components.");
        foreach (var product in rows) { product.Validate(); }
        // Every row must share library, series, version and model as one tuple.
        if (rows.Select(p => (p.LibraryId, p.SeriesId, p.Version, p.ModelId)).Distinct().Count() != 1)
            throw new InvalidDataException("A folder must contain one product series, model and version.");
        if (rows[0].ModelId == "SheetTray")
        {
            // A row without MODE contributes NaN, which fails the 0/1/2 check. Mixed modes such as
            // 0 and 2 give two distinct values and fail as well.
            double[] modes = rows.Select(p => p.Parameters.TryGetValue("MODE", out double m) ? m : double.NaN).Distinct().ToArray();
            if (modes.Length != 1 || (modes[0] is not (0 or 1 or 2)))
                throw new InvalidDataException("Unsupported folder MODE: " + string.Join(", ", modes.Select(m => m.ToString("G", CultureInfo.InvariantCulture))) +
                    ". A sheet-tray folder must use solid box (MODE 0), open tray (MODE 1) or closed hollow box (MODE 2) consistently.");
        }
        // Catalog-level checks run last, on the resolved choices together with the raw rows.
        TrayLibraryCatalog.ValidateProducts(TrayLibraryCatalog.Resolve(rows), rows);
    }
    /// <summary>
    /// Rows are matched by Identity. Each listed field and every parameter value must then match
    /// exactly, and the row and parameter counts must be equal.
    /// </summary>
    private static bool Equivalent(IReadOnlyList<TrayProductSnapshot> a, IReadOnlyList<TrayProductSnapshot> b)
    {
        if (a.Count != b.Count) return false;
        var old = a.ToDictionary(p => p.Identity);
        return b.All(p => old.TryGetValue(p.Identity, out var previous) &&
            p.Description == previous.Description && p.ArticleNumber == previous.ArticleNumber &&
            p.RoutingMode == previous.RoutingMode && p.Catalog == previous.Catalog &&
            p.Manufacturer == previous.Manufacturer && p.Material == previous.Material &&
            p.Parameters.Count == previous.Parameters.Count && p.Parameters.All(v =>
                previous.Parameters.TryGetValue(v.Key, out double previousValue) && previousValue == v.Value));
    }
    /// <summary>
    /// "1" becomes "2" and "2.9" becomes "2.10". A non-numeric last part such as "1.0a" becomes
    /// "1.0a-updated". NumberStyles.None rejects signs and spaces, and the MaxValue check stops
    /// overflow.
    /// </summary>
    private static string NextVersion(string version)
    {
        var parts = version.Split('.');
        return long.TryParse(parts[^1], NumberStyles.None, CultureInfo.InvariantCulture, out long number) && number < long.MaxValue
            ? string.Join(".", parts.Take(parts.Length - 1).Append((number + 1).ToString(CultureInfo.InvariantCulture))) : version + "-updated";
    }
    /// <summary>
    /// Collects every version string from series.json, series.user.json and every JSON file in
    /// .versions. A file without "products" throws.
    /// </summary>
    private static HashSet<string> KnownVersions(string folder)
    {
        var files = new List<string>();
        foreach (string name in new[] { SharedFile, UserFile })
            if (File.Exists(Path.Combine(folder, name))) files.Add(Path.Combine(folder, name));
        string versions = Path.Combine(folder, ".versions");
        if (Directory.Exists(versions)) files.AddRange(Directory.GetFiles(versions, "*.json"));
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in files)
        {
            using var document = JsonDocument.Parse(File.ReadAllText(file));
            foreach (var product in document.RootElement.GetProperty("products").EnumerateArray())
                result.Add(product.GetProperty("version").GetString() ?? "");
        }
        return result;
    }
    /// <summary>
    /// Writes schemaVersion 1, which ReadFolder requires, with the folder name as displayName. The
    /// output is indented.
    /// </summary>
    private static string Serialize(string name, IReadOnlyList<TrayProductSnapshot> products)
        => JsonSerializer.Serialize(new { schemaVersion = 1, displayName = name, note = "Example geometry unless replaced with your product data; blank items are unspecified.", products }, new JsonSerializerOptions(TrayLibraryCatalog.JsonOptions) { WriteIndented = true });
    /// <summary>
    /// Accepts a single folder name and returns its full path directly under the root, or throws.
    /// </summary>
    private static string Folder(string root, string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 100 || name.StartsWith(".", StringComparison.Ordinal) ||
            name.EndsWith(".", StringComparison.Ordinal) || name.EndsWith(" ", StringComparison.Ordinal) ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new InvalidDataException("Choose a simple series folder name without path separators or Windows filename characters.");
        // Reserved device names are checked on the text before the first dot: "nul.txt" and "COM1"
        // are rejected, but "COM0" and "COM10" are not.
        string reserved = name.Split('.')[0].ToUpperInvariant();
        if (new[] { "CON", "PRN", "AUX", "NUL" }.Contains(reserved) || (reserved.Length == 4 &&
            (reserved.StartsWith("COM", StringComparison.Ordinal) || reserved.StartsWith("LPT", StringComparison.Ordinal)) &&
            reserved[3] is >= '1' and <= '9'))
            throw new InvalidDataException("That name is reserved by Windows. Choose another series folder name.");
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string path = Path.GetFullPath(Path.Combine(fullRoot, name));
        // The combined path's parent must be the root itself, compared case-insensitively, so the
        // name can never resolve elsewhere.
        if (!string.Equals(Path.GetDirectoryName(path), fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The series folder must stay inside the CableTray library.");
        if (Directory.Exists(path)) RejectLinkedFolder(path);
        return path;
    }
    private static void RejectLinkedFolder(string folder)
    {
        // The path must exist, because File.GetAttributes throws for a missing path.
        if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("CableTray series folders cannot redirect outside the library.");
    }
    private static void CopyModels(string folder, string model, bool straightOnly = false)
    {
        // Model family names are prefix plus part. The ladder family has no reducer, and the
        // basket family uses its own 90° part names.
        string prefix = model == "CableLadder" ? "RK_SCANKAB_LADDER_" : model == "WireBasket" ? "RK_CABLE_BASKET_" : "RK_SIMPLE_CABLETRAY_";
        string[] names = model == "CableLadder" ? new[] { "STRAIGHT", "ELBOW", "VERTICAL", "TEE", "CROSS" }.Select(s => prefix + s + ".py").ToArray()
            : model == "WireBasket" ? new[] { "STRAIGHT", "ELBOW90", "VERTICAL90", "TEE", "CROSS", "REDUCER" }.Select(s => prefix + s + ".py").ToArray()
            : new[] { "STRAIGHT", "ELBOW", "VERTICAL", "TEE", "CROSS", "REDUCER" }.Select(s => prefix + s + ".py").ToArray();
        // Straight-only series need just the straight model.
        if (straightOnly) names = new[] { prefix + "STRAIGHT.py" };
        // Returns early when every required file is already present, so no model source is
        // required.
        if (names.All(name => File.Exists(Path.Combine(folder, name)))) return;
        string? source = FindModels() ?? throw new InvalidDataException("The built-in CableTray Python models are missing beside the plugin. Rebuild or reinstall GarmeVia.");
        // Every required source file must exist before any file is copied, so a folder never gets
        // a partial family from an incomplete install.
        if (names.Any(name => !File.Exists(Path.Combine(source, name)))) throw new InvalidDataException("The installed CableTray model family is incomplete; straight, bends, tee, cross and reducer are required.");
        // Only missing files are copied. Existing model files in the folder, edited or not, are
        // never overwritten here.
        foreach (string name in names) { string destination=Path.Combine(folder, name); if (!File.Exists(destination)) File.Copy(Path.Combine(source, name), destination, false); }
    }
    /// <summary>
    /// Looks in two folders beside the plugin assembly, then walks up from the current directory.
    /// It returns the first folder that exists, or null.
    /// </summary>
    private static string? FindModels()
    {
        string? assemblyPath=Path.GetDirectoryName(typeof(TrayFolderLibrary).Assembly.Location);
        foreach (string candidate in new[] {
            Path.Combine(assemblyPath??"", "PythonCatalog", "cable_tray", "models"),
            Path.Combine(assemblyPath??"", "PythonCatalog", "scripts")})
            if (Directory.Exists(candidate)) return candidate;
        for (var d = new DirectoryInfo(Directory.GetCurrentDirectory()); d != null; d = d.Parent)
        {
            string candidate = Path.Combine(d.FullName, "PythonCatalog", "scripts");
            if (Directory.Exists(candidate)) return candidate;
        }
        return null;
    }
    /// <summary>
    /// Copies the template with the given id, role, text, article and parameters. Catalog is
    /// cleared on every generated row.
    /// </summary>
    private static TrayProductSnapshot Product(TrayProductSnapshot template, string id, string role, string text, Dictionary<string, double> parameters, string article = "")
        => template with { SizeId = id, Role = role, Description = text, ArticleNumber = article, Parameters = parameters, Catalog = null };
}
