/*
 * Builds local copies of one or more published tool-palette packages and manages how long those
 * copies stay on disk. Prepare checks each publication's manifest and catalog and merges their
 * palette entries into one catalog. It copies the palette files and icons into a staging folder,
 * confirms the sources did not change meanwhile, and moves the stage into a new GUID-named
 * generation folder under a per-profile subfolder. Each generation's lock file is held open as a
 * lease. CleanupRetired deletes sibling generations whose lock it can open exclusively,
 * RetainExisting leases an earlier generation, and ReleaseLeases closes every lease. Resolve and
 * RejectLinks keep paths inside their root and refuse reparse points.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace GarmeVia;

/// <summary>Caches palette publications in a per-user local folder.</summary>
internal sealed class SharedToolPaletteCache
{
    /// <summary>Normalized local cache root.</summary>
    private readonly string _root;
    /// <summary>Current publication and private local copy for each installed profile.</summary>
    private readonly Dictionary<string, (string Manifest, string Folder)> _sessions = [];
    /// <summary>Open session leases keyed by the active local copy folder.</summary>
    private readonly Dictionary<string, FileStream> _leases = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Guards lease mutation.</summary>
    private readonly object _leaseGate = new();

    /// <summary>Stores the normalized native-storage root.</summary>
    internal SharedToolPaletteCache(string root) { _root = Path.GetFullPath(root); }
    /// <summary>Prepares a single publication location.</summary>
    internal (string Folder, Guid[] PreviousIds) Prepare(string source, string profile) =>
        Prepare(new[] { source }, profile);

    /// <summary>Copies the deduplicated publications required by one profile and returns their replacement ID snapshots.</summary>
    internal (string Folder, Guid[] PreviousIds) Prepare(string[] sources, string profile)
    {
        if (sources.Length == 0) throw new ArgumentException("No palette publications supplied.", nameof(sources));
        // Sources are turned into full paths and collapsed case-insensitively, so the same folder
        // written two ways is merged only once.
        sources = sources.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Each source is loaded once here. The tuple keeps the raw manifest text and the catalog
        // text from before pruning, so both can be compared with the files again just before
        // promotion.
        var package = sources.Select(source =>
        {
            string manifestText = File.ReadAllText(Path.Combine(source, "palette-manifest.json"));
            using JsonDocument manifest = JsonDocument.Parse(manifestText);
            // A manifest without a "publisher" property, or with any other publisher string, stops
            // the whole Prepare call, not just this source.
            if (!manifest.RootElement.TryGetProperty("publisher", out var publisher) || publisher.GetString() != "GarmeVia PaletteBuilder")
                throw new InvalidDataException("The palette catalog is not an GarmeVia publication: " + source);
            XDocument catalog = ReadXml(Path.Combine(source, "AcTpCatalog.atc"));
            if (catalog.Root?.Name != "Catalog" || catalog.Root.Element("Palettes") is null) throw new InvalidDataException("Invalid published palette catalog.");
            string catalogSnapshot = catalog.ToString(SaveOptions.DisableFormatting);
            // ToArray is needed because entries are removed while iterating. Only missing palette
            // files are skipped: an href that escapes the source or crosses a link makes Resolve
            // throw and aborts the call.
            foreach (var entry in catalog.Root.Element("Palettes")!.Elements("Palette").ToArray())
                if (!File.Exists(Resolve(source, Href(entry)))) entry.Remove();
            return (source, manifestText, catalogSnapshot, catalog);
        }).ToArray();
        // The first source's pruned catalog supplies the root element and its other children; only
        // the Palettes list is rebuilt from all sources.
        var combined = new XDocument(package[0].catalog);
        combined.Root!.Element("Palettes")!.RemoveNodes();
        var copied = new List<(string Source, string RelativePath, string Prefix, XElement Entry)>();
        var ids = new HashSet<Guid>();
        for (int p = 0; p < package.Length; p++)
        {
            var (source, _, _, catalog) = package[p];
            var entryIds = new HashSet<Guid>();
            foreach (var entry in catalog.Root!.Element("Palettes")!.Elements("Palette"))
            {
                // A palette ID repeated inside one source throws. An ID already taken by an
                // earlier source is skipped at 59, so if sources A and B both list palette X, only
                // A's entry is kept.
                if (!Guid.TryParse((string?)entry.Element("ItemID")?.Attribute("idValue"), out Guid id) || id == Guid.Empty || !entryIds.Add(id))
                    throw new InvalidDataException("Invalid or duplicate published palette ID.");
                if (!ids.Add(id)) continue;
                // With three sources, an entry from the second source (p = 1) gets the prefix
                // "s1\" on Windows, so "Pal\x.atc" becomes "s1\Pal\x.atc". A single source keeps
                // its paths unchanged.
                string prefix = package.Length == 1 ? "" : "s" + p + Path.DirectorySeparatorChar;
                var target = new XElement(entry);
                target.Element("Url")!.SetAttributeValue("href", prefix + Href(entry));
                combined.Root.Element("Palettes")!.Add(target);
                // The original relative href is kept for reading from the source; the rewritten
                // clone gives the path to write in the copy.
                copied.Add((source, Href(entry), prefix, target));
            }
        }
        XElement[] combinedEntries = combined.Root.Element("Palettes")!.Elements("Palette").ToArray();
        // One source reuses its manifest text verbatim; several sources are wrapped in a new JSON
        // object that lists each path with its manifest text.
        string manifest = package.Length == 1 ? package[0].manifestText : JsonSerializer.Serialize(new
        {
            publisher = "GarmeVia PaletteBuilder",
            sources = package.Select(s => new { path = s.source, manifest = s.manifestText }).ToArray()
        });
        // The key depends on the profile and the source set. The generation hash changes whenever
        // any manifest or pruned catalog text changes.
        string key = Hash(profile + "|" + string.Join("|", sources));
        string generation = Hash(manifest + "|" + string.Join("|", package.Select(s => s.catalog.ToString(SaveOptions.DisableFormatting))));
        // An existing folder is reused only if this instance recorded it with the same generation,
        // its published ID count matches the merged entry count, and every palette file still
        // exists there.
        if (_sessions.TryGetValue(key, out var current) && current.Manifest == generation)
        {
            Guid[] existingIds = SharedToolPaletteVisibility.ReadPublishedIds(current.Folder);
            if (existingIds.Length == combinedEntries.Length && combinedEntries.All(entry => File.Exists(Resolve(current.Folder, Href(entry))))) return (current.Folder, existingIds);
        }
        // The first 16 of the digest's 64 hex characters name the profile subfolder. The
        // ".staging" suffix keeps the stage from parsing as a GUID, so CleanupRetired never picks
        // it up.
        string profileRoot = Path.Combine(_root, key[..16]);
        Directory.CreateDirectory(profileRoot);
        string folder = Path.Combine(profileRoot, Guid.NewGuid().ToString("N")), stage = folder + ".staging";
        try
        {
            Directory.CreateDirectory(stage);
            var combinedIds = new HashSet<Guid>();
            // A tool ID may not reuse any merged palette ID, the combined catalog's root ID, or
            // the ID of any earlier tool in this build.
            var reservedIds = new HashSet<Guid>(ids);
            if (Guid.TryParse((string?)combined.Root.Element("ItemID")?.Attribute("idValue"), out Guid rootId)) reservedIds.Add(rootId);
            foreach (var (source, entryPath, prefix, entry) in copied)
            {
                string path = Href(entry);
                XDocument catalog = ReadXml(Resolve(source, entryPath));
                // Each palette file's own root ItemID must match the ID on its catalog entry. An
                // empty or repeated entry ID throws as well.
                if (!Guid.TryParse((string?)entry.Element("ItemID")?.Attribute("idValue"), out Guid entryId)
                    || !combinedIds.Add(entryId)
                    || entryId == Guid.Empty
                    || !Guid.TryParse((string?)catalog.Root?.Element("ItemID")?.Attribute("idValue"), out Guid innerId)
                    || entryId != innerId)
                    throw new InvalidDataException("The shared palette identity does not match its catalog.");
                foreach (var tool in catalog.Root?.Element("Tools")?.Elements("Tool") ?? Enumerable.Empty<XElement>())
                {
                    if (!Guid.TryParse((string?)tool.Element("ItemID")?.Attribute("idValue"), out Guid toolId) || toolId == Guid.Empty || !reservedIds.Add(toolId))
                        throw new InvalidDataException("Duplicate or invalid tool ID across project/company palettes.");
                }
                foreach (XElement icon in catalog.Descendants("Image"))
                {
                    // Resource images are checked but not copied. Their src must be a bare name
                    // with no '/', '\' or ':' that either ends in ".dll" or is a %...% token of
                    // letters, digits and underscores; "%A_1%" passes, "%A-1%" does not.
                    if (icon.Attribute("resource") is not null)
                    {
                        string bundleIcon = (string?)icon.Attribute("src") ?? "";
                        bool acadHelpIcon = bundleIcon.Length > 2 && bundleIcon[0] == '%' && bundleIcon[^1] == '%' &&
                            bundleIcon[1..^1].All(c => char.IsLetterOrDigit(c) || c == '_');
                        if (string.IsNullOrWhiteSpace((string?)icon.Attribute("resource")) || string.IsNullOrWhiteSpace(bundleIcon) || bundleIcon.IndexOfAny(['/', '\\', ':']) >= 0
                            || !bundleIcon.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && !acadHelpIcon)
                            throw new InvalidDataException("Invalid palette resource icon reference.");
                        continue;
                    }
                    // File icons are copied into the stage under the same prefix. Their src is
                    // rewritten to an absolute path in the final folder, which only exists after
                    // Promote.
                    string icons = (string?)icon.Attribute("src") ?? throw new InvalidDataException("Missing palette icon path.");
                    string iconSource = Resolve(source, icons);
                    // Resolve has already confirmed that iconSource lies under source, so
                    // cutting off the root plus one separator leaves the path relative to the
                    // source.
                    string relative = iconSource[(source.TrimEnd(Path.DirectorySeparatorChar).Length + 1)..];
                    string target = Resolve(stage, prefix + relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(iconSource, target, true);
                    icon.SetAttributeValue("src", Resolve(folder, prefix + relative));
                }
                // The palette file is saved under its prefixed href, so it matches the entry
                // written into the combined catalog.
                string destination = Resolve(stage, path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                catalog.Save(destination);
            }
            // The ID list written next is what ReadPreviousIds returns. CleanupRetired and
            // RetainExisting both require it, together with the lock file, before they touch a
            // folder.
            combined.Save(Path.Combine(stage, "AcTpCatalog.atc"));
            File.WriteAllText(Path.Combine(stage, "palette-manifest.json"), manifest);
            File.WriteAllText(Path.Combine(stage, "rk-known-palette-ids.json"), JsonSerializer.Serialize(combinedIds.ToArray()));
            File.WriteAllText(Path.Combine(stage, "rk-palette-sources.json"), JsonSerializer.Serialize(sources));
            // If a source manifest or catalog was rewritten during the copy, an IOException is
            // thrown before promotion, and the finally block deletes the stage.
            foreach (var expected in package)
                if (File.ReadAllText(Path.Combine(expected.source, "palette-manifest.json")) != expected.manifestText ||
                    ReadXml(Path.Combine(expected.source, "AcTpCatalog.atc")).ToString(SaveOptions.DisableFormatting) != expected.catalogSnapshot)
                    throw new IOException("The publication changed while preparing the local palette copy; retrying later.");
            Promote(stage, folder);
            // The lease opens the lock file with FileShare.Read. While it is held, the exclusive
            // open in CleanupRetired fails, and that is how a generation in use is detected.
            lock (_leaseGate) _leases[folder] = new FileStream(Path.Combine(folder, ".in-use.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            _sessions[key] = (generation, folder);
            return (folder, combinedIds.ToArray());
        }
        finally { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
    }

    /// <summary>Reads the previous generation identities immediately before replacing that generation.</summary>
    internal Guid[] ReadPreviousIds(string? folder)
    {
        // The folder must lie strictly under the cache root. Null, empty or outside paths give an
        // empty array and nothing is read.
        if (string.IsNullOrEmpty(folder) ||
            !Path.GetFullPath(folder).StartsWith(_root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return [];
        string path = Path.Combine(folder, "rk-known-palette-ids.json");
        // A missing ID file, or JSON that deserializes to null, also gives an empty array.
        return File.Exists(path) ? JsonSerializer.Deserialize<Guid[]>(File.ReadAllText(path)) ?? [] : [];
    }

    /// <summary>Atomically promotes a validated copy, retrying only transient contention.</summary>
    private static void Promote(string stage, string final)
    {
        // Attempts 0 to 2 that fail with code 5, 32 or 33 wait 50, 100 and 150 ms. A fourth
        // failure, or any other IOException, propagates to the caller.
        for (int attempt = 0; ; attempt++)
        {
            try { Directory.Move(stage, final); return; }
            // ERROR_ACCESS_DENIED and lock/sharing violations are retryable; permanent errors are not.
            catch (IOException ex) when (attempt < 3 && ((ex.HResult & 0xFFFF) is 5 or 32 or 33))
            { Thread.Sleep(50 * (attempt + 1)); }
        }
    }

    /// <summary>Removes abandoned generations only after acquiring their exclusive lock.</summary>
    internal void CleanupRetired(string current)
    {
        string prefix = _root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(current);
        // Only folders that sit beside current, in the same profile subfolder, are considered, and
        // current must lie under the cache root.
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid local palette cache path.");
        foreach (string folder in Directory.GetDirectories(Path.GetDirectoryName(full)!))
        {
            string candidate = Path.GetFullPath(folder);
            // The candidate is skipped if it is the current folder, lies outside the root, has a
            // name that is not a 32-digit "N" GUID, or lacks either bookkeeping file.
            if (string.Equals(candidate, full, StringComparison.OrdinalIgnoreCase) ||
                !candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                !Guid.TryParseExact(Path.GetFileName(candidate), "N", out _) ||
                !File.Exists(Path.Combine(candidate, "rk-known-palette-ids.json")) ||
                !File.Exists(Path.Combine(candidate, ".in-use.lock"))) continue;
            // Generations this instance leases are skipped without touching their lock.
            lock (_leaseGate) if (_leases.ContainsKey(candidate)) continue;
            // The exclusive open fails while anyone holds a lease. On success the stream closes at
            // the end of the try block, and the folder is then checked for links and deleted.
            try { using var _ = new FileStream(Path.Combine(candidate, ".in-use.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { continue; }
            RejectLinks(candidate);
            Directory.Delete(candidate, true);
        }
    }

    /// <summary>Retains the already installed generation when a startup publisher has no lease yet.</summary>
    internal void RetainExisting(string folder)
    {
        string prefix = _root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Folders outside the root, or without both bookkeeping files, are ignored silently
        // instead of throwing.
        if (!Path.GetFullPath(folder).StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(Path.Combine(folder, "rk-known-palette-ids.json")) ||
            !File.Exists(Path.Combine(folder, ".in-use.lock"))) return;
        RejectLinks(folder);
        // The lock file must already exist (FileMode.Open). A folder that is already leased under
        // this key keeps its existing stream.
        lock (_leaseGate) if (!_leases.ContainsKey(folder)) _leases[folder] = new FileStream(Path.Combine(folder, ".in-use.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
    }

    /// <summary>Rejects links before cleanup might descend through a replaced directory.</summary>
    private static void RejectLinks(string folder)
    {
        // A reparse point on the folder, on any file in it, or on any subfolder at any depth
        // throws before anything is deleted.
        if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Refusing to clean a linked palette cache folder.");
        foreach (string file in Directory.GetFiles(folder)) if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Refusing to clean a linked palette cache file.");
        foreach (string child in Directory.GetDirectories(folder)) RejectLinks(child);
    }

    /// <summary>Closes process leases.</summary>
    internal void ReleaseLeases()
    {
        // Once released, generations leased only by this instance can be deleted by a later
        // CleanupRetired call.
        lock (_leaseGate) { foreach (FileStream stream in _leases.Values) stream.Dispose(); _leases.Clear(); }
    }

    /// <summary>Extracts the shared <c>Url@href</c> value from a palette catalog entry.</summary>
    /// <param name="entry">Palette catalog row.</param>
    /// <returns>Catalog-relative palette folder path.</returns>
    private static string Href(XElement entry) => (string?)entry.Element("Url")?.Attribute("href") ?? throw new InvalidDataException("Missing shared palette file path.");
    /// <summary>Reads XML without permitting DTD or external resolver behavior.</summary>
    /// <param name="file">Path of the XML file.</param>
    /// <returns>Loaded XML document.</returns>
    private static XDocument ReadXml(string file) { string path = file; var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }; using var reader = XmlReader.Create(path, settings); return XDocument.Load(reader); }
    /// <summary>Resolves a cataloged path and rejects traversal outside its source folder.</summary>
    /// <param name="root">Approved source or managed cache folder.</param>
    /// <param name="path">Catalog-relative or absolute path.</param>
    /// <returns>Validated absolute path.</returns>
    private static string Resolve(string root, string path)
    {
        // The trailing separator makes a sibling such as "C:\pubX" fail the prefix check against
        // "C:\pub\", and the root itself fails it too.
        string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // With root "C:\pub", the path "..\x" resolves to "C:\x" and throws. Rooted paths are
        // accepted only if they land inside the root.
        string full = Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(root, path));
        if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Palette files must stay inside their package.");
        // Inspect the path itself as well as every component inside the root, so a linked leaf or a linked
        // directory in the chain is rejected.
        for (string? c = full; c is not null && c.Length >= rootFull.Length; c = Path.GetDirectoryName(c))
            if ((File.Exists(c) || Directory.Exists(c)) && (File.GetAttributes(c) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Palette package links are not supported.");
        // Any resolved path of 260 characters or more throws PathTooLongException, including icon
        // and palette destinations in the final folder.
        if (full.Length >= 260) throw new PathTooLongException("The local palette/icon path exceeds AutoCAD's native path limit.");
        return full;
    }
    /// <summary>Computes a stable fingerprint from text.</summary>
    /// <param name="value">Text to fingerprint.</param>
    /// <returns>Uppercase SHA-256 hexadecimal digest.</returns>
    private static string Hash(string value) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", ""); }
}
