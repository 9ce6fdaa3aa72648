/*
 * Reads, installs and saves a support catalog library kept as one folder per family under the
 * root's "Supports" folder, falling back to the embedded catalog while that folder is absent. Read
 * collects families through ReadFamily, which prefers the user file over the shared file and uses
 * a SHA-256 hex hash of the file bytes as the family's revision. InstallBuiltIns and Save take an
 * exclusive lock on the library-wide lock file, check article identities across every family
 * folder, and then write through a temporary path. Save also refuses edits when the family's
 * revision has changed since the caller read it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Plant3DToolkit.CableTray;

namespace Plant3DCableBasket.Supports;

/// <summary>Installed, editable, source-attributed support library.</summary>
internal static class SupportLibrary
{
  internal const string SharedFile = "support.json";
  internal const string UserFile = "support.user.json";

  internal static string Root => new CableTrayLibraryLocation().Folder;

  internal static IReadOnlyList<SupportLibraryFamily> Read(string root, Action<string>? report = null)
  {
    string supports = Path.Combine(root, "Supports");
    FileAttributes attrs;
    try { attrs = File.GetAttributes(supports); }
    catch (FileNotFoundException) { return BuiltIns(); }
    catch (DirectoryNotFoundException) { return BuiltIns(); }
    if ((attrs & FileAttributes.Directory) == 0)
      throw new InvalidDataException("The Supports library path is a file, not a folder.");
    RejectLinks(supports);
    var families = new List<SupportLibraryFamily>();
    // Dot-prefixed folders are skipped, which includes leftover ".install-" folders from
    // InstallBuiltIns. The case-insensitive sort gives a stable family order.
    foreach (string folder in Directory.GetDirectories(supports).Where(p => !Path.GetFileName(p).StartsWith(".", StringComparison.Ordinal)).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
    {
      // ReadFamily returns null for a folder with neither catalog file, so that folder is left out
      // silently. Without a reporter, the error propagates and aborts the whole read.
      try { if (ReadFamily(folder) is { } f) families.Add(f); }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
      {
        if (report == null) throw;
        report($"Support family '{Path.GetFileName(folder)}' was skipped: {ex.Message}");
      }
    }
    // Identities are compared ordinally, so "A1" and "a1" do not collide. Skipped families are not
    // counted, and a duplicate throws even when a reporter is given.
    var duplicates = families.SelectMany(f => f.Catalog.Products).GroupBy(p => p.Id, StringComparer.Ordinal).FirstOrDefault(g => g.Count() > 1);
    if (duplicates != null) throw new InvalidDataException($"Duplicate support article identity: {duplicates.Key}. Resolve the duplicate family folders.");
    return families;
  }

  /// <summary>
  /// Splits the embedded catalog into one family per family that has at least one placement-enabled
  /// product, keeping only those products and the single source entry whose familyId matches.
  /// Single throws if there is no such entry or more than one. The revision "embedded" is what Save
  /// rejects.
  /// </summary>
  internal static IReadOnlyList<SupportLibraryFamily> BuiltIns()
  {
    SupportCatalogData catalog = SupportCatalog.LoadEmbedded();
    return catalog.Families.Where(f => catalog.Products.Any(p => p.FamilyId == f.Id && p.PlacementEnabled)).Select(f =>
    {
      SupportProduct[] products = catalog.Products.Where(p => p.FamilyId == f.Id && p.PlacementEnabled).ToArray();
      JsonElement oldSource = catalog.Sources.EnumerateArray().Single(s => s.GetProperty("familyId").GetString() == f.Id);
      var data = catalog with { Families = [f with { ProductCount = products.Length }], Products = products, Sources = JsonSerializer.SerializeToElement(new[] { oldSource }) };
      return new SupportLibraryFamily(f.Id, data, "embedded");
    }).ToArray();
  }

  internal static void InstallBuiltIns(string root)
  {
    string supports = Path.Combine(root, "Supports");
    // Checked before and after creation so a link in any existing ancestor, or one created at the
    // Supports path itself, is refused.
    RejectLinks(supports);
    Directory.CreateDirectory(supports);
    RejectLinks(supports);
    RejectFileLink(Path.Combine(supports, ".library.lock"));
    using var lck = new FileStream(Path.Combine(supports, ".library.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    // Read runs without a reporter, so any unreadable family aborts installation before anything
    // is written.
    HashSet<string> existingIds = Read(root).SelectMany(f => f.Catalog.Products).Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
    foreach (SupportLibraryFamily family in BuiltIns())
    {
      string folder = FamilyFolder(root, family.Folder);
      // An existing family folder is never overwritten, even when its contents differ from the
      // built-in.
      if (Directory.Exists(folder)) continue;
      if (family.Catalog.Products.Any(p => existingIds.Contains(p.Id)))
        throw new InvalidDataException($"Cannot install {family.Name}: its article identities already exist in another family folder.");
      // The dot prefix keeps a half-written temp folder out of Read. Moving it into place makes
      // the family folder appear with its catalog file already complete.
      string temp = Path.Combine(supports, ".install-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(temp);
      File.WriteAllText(Path.Combine(temp, SharedFile), JsonSerializer.Serialize(family.Catalog, Json), new UTF8Encoding(false));
      Directory.Move(temp, folder);
      // Later built-ins are checked against the ones installed earlier in this loop.
      existingIds.UnionWith(family.Catalog.Products.Select(p => p.Id));
    }
  }

  /// <summary>
  /// Locks are taken in the same order as InstallBuiltIns, library lock first and then the
  /// per-folder write lock, and both are held until return.
  /// </summary>
  internal static string Save(string root, SupportLibraryFamily original, IReadOnlyList<SupportProduct> products)
  {
    if (original.Revision == "embedded") throw new InvalidDataException("Install the support families before saving edits.");
    string folder = FamilyFolder(root, original.Folder);
    RejectLinks(folder);
    string libraryLock = Path.Combine(root, "Supports", ".library.lock");
    RejectFileLink(libraryLock);
    using var libraryStream = new FileStream(libraryLock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    RejectFileLink(Path.Combine(folder, ".write.lock"));
    using var stream = new FileStream(Path.Combine(folder, ".write.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    // The revision is the hash of the bytes just read, so any change to the active file since the
    // editor loaded gives a mismatch.
    SupportLibraryFamily latest = ReadFamily(folder) ?? throw new InvalidDataException("This support family was removed. Reload the library.");
    if (latest.Revision != original.Revision) throw new InvalidDataException("This support family changed after the editor opened. Reload before saving; your edits are still shown.");
    // Compared with default serializer options, so identical products return early without
    // creating a version or a backup.
    if (JsonSerializer.Serialize(latest.Catalog.Products) == JsonSerializer.Serialize(products)) return "No changes to this support family.";
    string version = "user-" + Guid.NewGuid().ToString("N");
    // Every product gets the same fresh "user-" version, and Distinct keeps the warning from
    // piling up over repeated saves.
    SupportProduct[] changed = products.Select(p => p with { Version = version, SourceWarnings = (p.SourceWarnings ?? Array.Empty<string>()).Append("User-edited library variant; check dimensions against the supplier drawing.").Distinct().ToArray() }).ToArray();
    string text = JsonSerializer.Serialize(latest.Catalog with { Version = version, Families = latest.Catalog.Families.Select(f => f with { ProductCount = changed.Length }).ToArray(), Products = changed }, Json);
    // Parsing the final text first means an invalid catalog throws before anything on disk is
    // touched.
    SupportCatalog.Parse(text);
    var siblingIds = Read(root).Where(f => f.Folder != original.Folder).SelectMany(f => f.Catalog.Products).Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
    if (changed.Any(p => siblingIds.Contains(p.Id))) throw new InvalidDataException("An article number already exists in another support family. Choose a unique article number; nothing was saved.");
    string file = Path.Combine(folder, UserFile);
    string temp = Path.Combine(folder, ".save-" + Guid.NewGuid().ToString("N"));
    RejectFileLink(file);
    if (File.Exists(file))
    {
      string versions = Path.Combine(folder, ".versions");
      Directory.CreateDirectory(versions);
      RejectLinks(versions);
      // The backup is named after the hash of the user file being replaced and is written only
      // once per revision.
      string backup = Path.Combine(versions, latest.Revision + ".user.json");
      if (!File.Exists(backup)) File.Copy(file, backup);
    }
    try
    {
      File.WriteAllText(temp, text, new UTF8Encoding(false));
      // The temp file sits in the same folder as the target for the replace or move. The finally
      // block removes it if either step fails.
      if (File.Exists(file)) File.Replace(temp, file, null);
      else File.Move(temp, file);
    }
    finally { if (File.Exists(temp)) File.Delete(temp); }
    return "Saved support family. Existing drawing supports retain their saved article version.";
  }

  internal static string FamilyFolder(string root, string name)
  {
    // "a/b" fails because Path.GetFileName returns "b". A leading dot rules out ".", ".." and the
    // library's own hidden entries.
    if (string.IsNullOrWhiteSpace(name) || name != Path.GetFileName(name) || name.StartsWith(".", StringComparison.Ordinal) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
      throw new InvalidDataException("Use a single support family folder name.");
    return Path.Combine(Path.GetFullPath(root), "Supports", name);
  }

  private static SupportLibraryFamily? ReadFamily(string folder)
  {
    RejectLinks(folder);
    // A user file takes precedence over the shared file. IsFile throws if either name is a
    // directory.
    string file = IsFile(Path.Combine(folder, UserFile)) ? Path.Combine(folder, UserFile) : Path.Combine(folder, SharedFile);
    if (!IsFile(file)) return null;
    RejectFileLink(file);
    // Files over 8 MiB are refused before they are read into memory.
    if (new FileInfo(file).Length > 8388608) throw new InvalidDataException("Support family exceeds the supported size.");
    byte[] bytes = File.ReadAllBytes(file);
    // The hash covers the raw bytes including any BOM. Only the parsed text has the BOM trimmed.
    SupportCatalogData data = SupportCatalog.Parse(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
    if (data.Families.Count != 1) throw new InvalidDataException("A support folder must contain exactly one family.");
    return new SupportLibraryFamily(Path.GetFileName(folder), data, Convert.ToHexString(SHA256.HashData(bytes)));
  }

  private static void RejectFileLink(string file)
  {
    // A file that does not exist passes, so this can guard lock files before they are created.
    if (File.Exists(file) && ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0))
      throw new InvalidDataException("Support library files must not be symbolic links.");
  }

  private static bool IsFile(string file)
  {
    try
    {
      // Returns false only when the path is missing. A directory with that name throws instead.
      if ((File.GetAttributes(file) & FileAttributes.Directory) != 0) throw new InvalidDataException($"Expected a support catalog file: {Path.GetFileName(file)}");
      return true;
    }
    catch (FileNotFoundException) { return false; }
    catch (DirectoryNotFoundException) { return false; }
  }

  private static void RejectLinks(string folder)
  {
    // Walks from the full path up to the drive root. Missing ancestors are skipped, so the folder
    // may not exist yet.
    for (var current = new DirectoryInfo(Path.GetFullPath(folder)); current != null; current = current.Parent)
      if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
        throw new InvalidDataException("Support library folders must not be symbolic links or junctions.");
  }

  /// <summary>
  /// Used for every catalog file written here. The comparison in Save deliberately serializes with
  /// the default options.
  /// </summary>
  private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}
