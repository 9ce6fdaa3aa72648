/*
 * Loads, checks and saves explicit cable tray product tables kept as JSON files in the project's
 * library folder, and turns them into selectable straight specs with their bends and junction
 * fittings. Read parses each *.json file, checks the schema version and passes the combined rows
 * to Resolve. Resolve groups the rows into series-version tables, hashes each table and builds one
 * choice for each Straight row, with the bends that fit it. Save resolves the submitted rows and
 * has ValidateProducts confirm that each product is reached by some straight, bend, junction or
 * side attachment. It then refuses to alter or extend stored series versions and writes only the
 * new rows to a fresh file named by a content hash.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Plant3DCableBasket.Display;
using Plant3DCableBasket.Routing;

namespace Plant3DCableBasket.Resolution;

/// <summary>Explicit straight and fitting families stored in the project's library files.</summary>
internal static class TrayLibraryCatalog
{
    /// <summary>
    /// Shared by every read, write, hash and deep copy here. The camelCase naming therefore shapes
    /// both the saved files and every table hash computed in Resolve.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Read treats a missing folder as an empty library, and Save creates it.
    /// </summary>
    internal static string Folder(string project) => Path.Combine(
        project, "Related Files", "GarmeVia", "CableTray", "Library");

    /// <summary>
    /// Files are merged in case-insensitive name order, so the combined row list is deterministic.
    /// A file over the size limit, a missing schemaVersion or products property, or a version other
    /// than 1 aborts the whole read rather than skipping that file.
    /// </summary>
    internal static IReadOnlyList<DirectTraySpecChoice> Read(string project)
    {
        string folder = Folder(project);
        if (!Directory.Exists(folder))
        {
            return Array.Empty<DirectTraySpecChoice>();
        }
        List<TrayProductSnapshot> products = new();
        foreach (string file in Directory.GetFiles(folder, "*.json")
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            // The limit is 8 × 1024 × 1024 = 8,388,608 bytes, checked on the file size on disk
            // before any text is loaded.
            if (new FileInfo(file).Length > 8 * 1024 * 1024)
            {
                throw new InvalidDataException(
                    $"Library file is too large: {Path.GetFileName(file)}");
            }
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(file));
            var root = document.RootElement;
            if (root.GetProperty("schemaVersion").GetInt32() != 1)
            {
                throw new InvalidDataException("Unsupported CableTray library version.");
            }
            // A JSON null products value adds nothing instead of failing.
            products.AddRange(root.GetProperty("products")
                .Deserialize<TrayProductSnapshot[]>(JsonOptions) ??
                Array.Empty<TrayProductSnapshot>());
        }
        // Rows from all files are resolved together, so an identity repeated across two files
        // fails the whole read.
        return Resolve(products);
    }

    /// <summary>
    /// Returns a status message. The checks run in this order: size, schema, resolution, product
    /// coverage, then immutability against what is already on disk. Nothing is written until all of
    /// them pass.
    /// </summary>
    internal static string Save(string project, string json)
    {
        // Here the limit applies to the string's character count, not to encoded bytes.
        if (json.Length > 8 * 1024 * 1024)
        {
            throw new InvalidDataException("The library is too large.");
        }
        using JsonDocument parsed = JsonDocument.Parse(json);
        if (parsed.RootElement.GetProperty("schemaVersion").GetInt32() != 1)
        {
            throw new InvalidDataException("Unsupported library format.");
        }
        // Unlike Read, this rejects a null products value.
        TrayProductSnapshot[] rows = parsed.RootElement.GetProperty("products")
            .Deserialize<TrayProductSnapshot[]>(JsonOptions) ??
            throw new InvalidDataException("Product rows are missing.");
        IReadOnlyList<DirectTraySpecChoice> resolved = Resolve(rows);
        // Choices come only from Straight rows, so a table that holds only fittings resolves to
        // nothing.
        if (resolved.Count == 0)
        {
            throw new InvalidDataException(
                "Add at least one explicit straight size before saving.");
        }
        // Throws if any submitted row is not used by a resolved straight, bend, junction or side
        // attachment.
        ValidateProducts(resolved, rows);

        string folder = Folder(project);
        // The lock file is opened with FileShare.None and held until the method returns. A
        // concurrent Save from another process therefore fails to open it instead of writing at
        // the same time, and the stored products read below are read under that lock.
        Directory.CreateDirectory(folder);
        using FileStream guard = new(Path.Combine(folder, ".library-write.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Stored products are indexed by Identity. DistinctBy keeps ToDictionary from throwing
        // when the same identity is reached through more than one choice.
        Dictionary<string, TrayProductSnapshot> existing = Read(project)
            .SelectMany(c => c.Spec.LibraryProducts ?? Array.Empty<TrayProductSnapshot>())
            .DistinctBy(p => p.Identity)
            .ToDictionary(p => p.Identity, p => p);
        foreach (TrayProductSnapshot product in rows)
        {
            // A row whose Identity is already stored must match the stored row field by field,
            // including every parameter key and its exact value. An identical resubmission passes
            // and is not written again.
            if (existing.TryGetValue(product.Identity, out TrayProductSnapshot? old) &&
                (old.ArticleNumber != product.ArticleNumber ||
                 old.Manufacturer != product.Manufacturer ||
                 old.Material != product.Material ||
                 old.Description != product.Description ||
                 old.RoutingMode != product.RoutingMode ||
                 old.Catalog != product.Catalog ||
                 old.Parameters.Count != product.Parameters.Count ||
                 old.Parameters.Any(p => !product.Parameters.TryGetValue(p.Key, out double v) ||
                                         v != p.Value)))
            {
                throw new InvalidDataException(
                    "An existing product version is immutable. Save the reviewed table as a new series version.");
            }
        }
        // Only rows with identities that are not yet stored are written.
        TrayProductSnapshot[] added = rows
            .Where(p => !existing.ContainsKey(p.Identity)).ToArray();
        // A new row may not join a library, series and version that already has stored rows.
        // Example: with Basket v1 stored, a new 300 mm Basket v1 straight is rejected, while the
        // same row under v2 is accepted.
        if (added.Any(p => existing.Values.Any(old =>
            old.LibraryId == p.LibraryId && old.SeriesId == p.SeriesId &&
            old.Version == p.Version)))
        {
            throw new InvalidDataException(
                "Adding sizes or fittings changes a series table. Save it as a new reviewed series version.");
        }
        // Resubmitting a saved table unchanged ends here, with no file written.
        if (added.Length == 0)
        {
            return "No product changes. Saved routes keep their snapshots.";
        }
        // Only the added rows are serialized. The SHA-256 of this exact payload becomes part of
        // the file name.
        string payload = JsonSerializer.Serialize(
            new { SchemaVersion = 1, Products = added }, JsonOptions);
        string hash = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(payload)));
        // The user segment is the first 12 hex characters of a SHA-256 of the OS user name, so the
        // name itself never appears in the file name.
        string user = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(Environment.UserName))).Substring(0, 12);
        string path = Path.Combine(folder, $"library.{user}.{hash}.user.json");
        // The payload goes first to a uniquely named .tmp file, which the *.json filter in Read
        // skips. CreateNew fails rather than overwrite. The rename below then makes the complete
        // file visible in one step.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write,
            FileShare.None))
        using (StreamWriter writer = new(stream, new UTF8Encoding(false)))
        {
            // Written as UTF-8 without a byte order mark.
            writer.Write(payload);
        }
        File.Move(temporary, path);
        return $"Saved {added.Length} explicit product rows. Reopen Draw to use the new series version. Existing routes retain their original snapshot.";
    }

    /// <summary>
    /// Produces one choice for each Straight row, sorted by series name, then width, then height.
    /// Bend rows become bend parts on each straight they fit. Tees, crosses and reducers are not
    /// turned into parts here; they travel in the table passed to each spec.
    /// </summary>
    internal static IReadOnlyList<DirectTraySpecChoice> Resolve(
        IEnumerable<TrayProductSnapshot> source)
    {
        // The JSON round trip makes a detached copy of the rows, normalized the same way a file
        // load would be, so the validation and hashing below see the serialized form.
        TrayProductSnapshot[] products = JsonSerializer.Deserialize<TrayProductSnapshot[]>(
            JsonSerializer.Serialize(source, JsonOptions), JsonOptions)!;
        // At most 16,384 rows may be resolved in one call.
        if (products.Length > 16384)
        {
            throw new InvalidDataException("The library exceeds 16384 explicit product rows.");
        }
        foreach (TrayProductSnapshot product in products)
        {
            product.Validate();
        }
        // Any two rows with equal Identity abort the resolve.
        if (products.GroupBy(p => p.Identity).Any(g => g.Count() != 1))
        {
            throw new InvalidDataException("Duplicate library product identity and version.");
        }
        // A table is keyed by library, series, version and model. Each straight is matched only
        // against fittings from its own table.
        Dictionary<(string, string, string, string), TrayProductSnapshot[]> byTable =
            products.GroupBy(p => (p.LibraryId, p.SeriesId, p.Version, p.ModelId))
                .ToDictionary(g => g.Key, g => g.ToArray());
        // Every row in a table must carry the same RoutingMode.
        if (byTable.Values.Any(table => table.Select(p => p.RoutingMode).Distinct().Count() != 1))
        {
            throw new InvalidDataException("Every series version must use one routing mode consistently.");
        }
        // Each table's hash is a SHA-256 over its rows serialized in their input order, so
        // reordering the rows or changing any value changes the hash. All straights in a table
        // share it.
        Dictionary<(string, string, string, string), string> tableHashes = byTable.ToDictionary(
            t => t.Key,
            t => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(JsonSerializer.Serialize(t.Value, JsonOptions)))));
        var choices = new List<DirectTraySpecChoice>();
        foreach (TrayProductSnapshot straight in products.Where(p => p.Role == "Straight"))
        {
            var key = (straight.LibraryId, straight.SeriesId, straight.Version,
                straight.ModelId);
            TrayProductSnapshot[] table = byTable[key];
            string name = SeriesName(straight);
            TrayProfile profile = Profile(straight);
            // A bend joins a straight only if Compatible holds and the bend's W equals the
            // straight's profile width.
            DirectTrayBendPart[] bends = table.Where(p => p.Role is "HorizontalBend" or "VerticalBend")
                .Where(p => Compatible(straight, p) && N(p, "W") == profile.WidthMm)
                .Select(p =>
                {
                    bool vertical = p.Role == "VerticalBend";
                    // Only vertical bends are checked for direction: 0 means up and 1 means down.
                    if (vertical && N(p, "DIRECTION") != 0 && N(p, "DIRECTION") != 1)
                    {
                        throw new InvalidDataException("Bend direction must be up (0) or down (1).");
                    }
                    // Sheet tray bends need R of at least 2 and a positive collar C.
                    if (p.ModelId == "SheetTray" && (N(p, "R") < 2 || N(p, "C") <= 0))
                    {
                        throw new InvalidDataException("Sheet bends require an inside radius of at least 2 mm and positive collars.");
                    }
                    // Wire basket bends use R as given. Other bends add half the height for
                    // vertical bends or half the width for horizontal ones. Example: a horizontal
                    // sheet bend with R 50 and width 200 gives 50 + 100 = 150.
                    double radius = N(p, "R") + (p.ModelId == "WireBasket" ? 0 : (vertical
                        ? profile.HeightMm : profile.WidthMm) / 2);
                    // For vertical sheet bends with FIT_SHAPE 2 or 4, the radius becomes R + FIT_H
                    // − H/2. Example: R 50, FIT_H 80 and H 60 give 50 + 80 − 30 = 100.
                    if (vertical && p.ModelId == "SheetTray" &&
                        p.Parameters.TryGetValue("FIT_SHAPE", out double fitShape) &&
                        (fitShape == 2 || fitShape == 4))
                    {
                        radius = N(p, "R") + N(p, "FIT_H") - profile.HeightMm / 2;
                    }
                    // Wire basket bends are fixed at 90 degrees with a zero collar. Horizontal
                    // bends carry direction 0.
                    return new DirectTrayBendPart(Part(p), vertical,
                        vertical ? (int)N(p, "DIRECTION") : 0,
                        p.ModelId == "WireBasket" ? 90 : N(p, "ANGLE"), radius,
                        p.ModelId == "WireBasket" ? 0 : N(p, "C"));
                }).ToArray();
            string tableHash = tableHashes[key];
            DirectTraySpec spec = new(name, tableHash, Part(straight), bends, table);
            spec.ValidateProfile(profile);
            // The label reads width × height, then the description or SizeId, then the article
            // number when one is present. G formatting drops trailing zeros, as in "200 × 60 mm ·
            // B200 · Item 123".
            choices.Add(new DirectTraySpecChoice(profile, spec,
                $"{profile.WidthMm:G} × {profile.HeightMm:G} mm · {(string.IsNullOrWhiteSpace(straight.Description) ? straight.SizeId : straight.Description)}" +
                (string.IsNullOrWhiteSpace(straight.ArticleNumber)
                    ? "" : " · Item " + straight.ArticleNumber)));
        }
        // Sorting by name keeps each series version together, then orders its sizes by width and
        // height.
        return choices.OrderBy(c => c.Spec.Name).ThenBy(c => c.Profile.WidthMm)
            .ThenBy(c => c.Profile.HeightMm).ToArray();
    }

    /// <summary>
    /// Resolves one product on its own for preview. A straight resolves directly. A fitting is
    /// resolved together with synthetic straights copied from its own section parameters, so the
    /// result has straights of its port widths whose table contains the fitting.
    /// </summary>
    internal static IReadOnlyList<DirectTraySpecChoice> PreviewChoices(
        TrayProductSnapshot product)
    {
        if (product.Role == "Straight")
        {
            return Resolve(new[] { product });
        }
        string[] sectionKeys = SectionKeys(product.ModelId);
        // Reducers take their inlet width from W1; all other fittings use W.
        double inletWidth = N(product, product.Role == "Reducer" ? "W1" : "W");
        List<double> widths = new() { inletWidth };
        if (product.Role is "Tee" or "Cross" or "Reducer")
        {
            // The second width comes from W2 for reducers, WS for crosses and WB for tees. Bends
            // keep only the inlet width.
            widths.Add(N(product, product.Role == "Reducer" ? "W2" : product.Role == "Cross" ? "WS" : "WB"));
        }
        var temporary = new List<TrayProductSnapshot> { product };
        // Widths are deduplicated, so a tee whose branch width equals its main width yields one
        // synthetic straight.
        foreach (double width in widths.Distinct())
        {
            Dictionary<string, double> sections = sectionKeys
                .ToDictionary(key => key, key => N(product, key));
            // SectionKeys never contains W, so the width is set here. The SizeId is numbered by
            // list position, so no two synthetic rows share one.
            sections["W"] = width;
            temporary.Add(product with
            {
                Role = "Straight", SizeId = "__preview-port-" + temporary.Count,
                Parameters = sections, ArticleNumber = "",
                Description = "Temporary preview port section", Catalog = null
            });
        }
        return Resolve(temporary);
    }

    /// <summary>
    /// Lists the tee, cross and reducer definitions reachable from an inlet choice, limited to
    /// sections with the same series name. Passing resolvedSections avoids a second Resolve.
    /// Straight-only specs get no definitions, overlap specs build joints from overlapping
    /// straights, and all other specs use explicit fitting rows.
    /// </summary>
    internal static IReadOnlyList<TrayJunctionDefinition> Junctions(
        DirectTraySpecChoice inlet,
        IReadOnlyList<DirectTraySpecChoice>? resolvedSections = null)
    {
        IReadOnlyList<TrayProductSnapshot> library = inlet.Spec.LibraryProducts ??
            throw new InvalidDataException("The route has no saved library products.");
        TrayProductSnapshot main = inlet.Spec.Straight.Product;
        DirectTraySpecChoice[] sections = (resolvedSections ?? Resolve(library))
            .Where(c => c.Spec.Name == inlet.Spec.Name).ToArray();
        var result = new List<TrayJunctionDefinition>();
        if (inlet.Spec.StraightOnly)
        {
            return result;
        }
        if (inlet.Spec.StraightOverlap)
        {
            // Overlap suffices only between panels of one manufacturer and material.
            foreach (DirectTraySpecChoice host in sections.Where(c =>
                c.Spec.StraightOverlap && c.Profile.HeightMm == inlet.Profile.HeightMm &&
                c.Spec.Straight.Material == inlet.Spec.Straight.Material &&
                c.Spec.Straight.Product.Manufacturer == main.Manufacturer))
            {
                // Example: a host of width 300 and an inlet of width 200 give a main half length
                // of 160 and a branch reach of 110.
                double mainHalfLength = host.Profile.WidthMm / 2 + 10;
                double branchReach = inlet.Profile.WidthMm / 2 + 10;
                // The candidate hosts include the inlet itself, so an equal-width host yields a
                // tee and a cross, while only a narrower host adds a reducer below.
                if (host.Profile.WidthMm <= inlet.Profile.WidthMm)
                {
                    foreach (TrayJunctionKind kind in new[]
                        { TrayJunctionKind.Tee, TrayJunctionKind.Cross })
                    {
                        result.Add(new TrayJunctionDefinition(kind, inlet.Spec.Straight,
                            inlet.Profile, inlet.Profile, host.Profile,
                            inlet.Spec, inlet.Spec, host.Spec, mainHalfLength,
                            branchReach, 0, 0, 0, 0));
                    }
                }
                // A reducer is offered only when the widths differ; the host is its outlet.
                if (host.Profile.WidthMm != inlet.Profile.WidthMm)
                {
                    result.Add(new TrayJunctionDefinition(TrayJunctionKind.Reducer,
                        inlet.Spec.Straight, inlet.Profile, host.Profile, null,
                        inlet.Spec, host.Spec, null, 0, 0, 0, 0, 0, 0));
                }
            }
            foreach (TrayJunctionDefinition junction in result)
            {
                junction.Validate();
            }
            return result;
        }
        foreach (TrayProductSnapshot fitting in library.Where(p => p.Role is
            "Tee" or "Cross" or "Reducer"))
        {
            bool endReducer = fitting.Role == "Reducer";
            if (!Compatible(main, fitting))
            {
                continue;
            }
            // The fitting's inlet width (W1 for reducers, W otherwise) must equal the inlet
            // profile width exactly.
            if (N(fitting, endReducer ? "W1" : "W") != inlet.Profile.WidthMm)
            {
                continue;
            }
            double target = N(fitting, endReducer ? "W2" : fitting.Role == "Cross" ? "WS" : "WB");
            // One definition is produced for each compatible section of the target width, so
            // several matching straights yield several definitions.
            foreach (DirectTraySpecChoice targetChoice in sections.Where(c =>
                c.Profile.WidthMm == target && Compatible(main, c.Spec.Straight.Product)))
            {
                bool wire = fitting.ModelId == "WireBasket";
                // For tees and crosses, A is halved except on wire baskets, and B is the branch
                // reach. Reducers take their length from L and an offset from ALIGN: 0 centres
                // them, and 1 or 2 shifts by ± half the width difference, so 300 to 200 gives ±50.
                // R is used for wire, ladder and FIT_H sheet branches, and wire fittings get no
                // collar.
                var junction = new TrayJunctionDefinition(endReducer ? TrayJunctionKind.Reducer :
                    fitting.Role == "Cross" ? TrayJunctionKind.Cross : TrayJunctionKind.Tee,
                    Part(fitting), inlet.Profile,
                    endReducer ? targetChoice.Profile : inlet.Profile,
                    endReducer ? null : targetChoice.Profile,
                    inlet.Spec, endReducer ? targetChoice.Spec : inlet.Spec,
                    endReducer ? null : targetChoice.Spec,
                    endReducer ? 0 : N(fitting, "A") / (wire ? 1 : 2),
                    endReducer ? 0 : N(fitting, "B"),
                    endReducer ? N(fitting, "L") : 0,
                    endReducer ? N(fitting, "ALIGN") switch
                    {
                        0 => 0,
                        1 => (inlet.Profile.WidthMm - target) / 2,
                        2 => -(inlet.Profile.WidthMm - target) / 2,
                        _ => throw new InvalidDataException("Reducer alignment must be centred, left or right.")
                    } : 0,
                    !endReducer && (wire || fitting.ModelId == "CableLadder" ||
                                    (fitting.ModelId == "SheetTray" && fitting.Parameters.ContainsKey("FIT_H"))) ?
                        N(fitting, "R") : 0, wire ? 0 : N(fitting, "C"));
                junction.Validate();
                result.Add(junction);
            }
        }
        return result;
    }

    /// <summary>
    /// Returns TrayNetworkMath's result unchanged. A null result means there is no attachment part,
    /// and ValidateProducts then records nothing for that pair.
    /// </summary>
    internal static DirectTrayPart? SideAttachment(DirectTraySpec mainSpec,
        TrayProfile branchProfile, DirectTraySpec branchSpec)
    {
        return TrayNetworkMath.SideAttachment(mainSpec, branchProfile, branchSpec);
    }

    /// <summary>
    /// Collects the Identity of every part the resolved choices can use, then throws with a list of
    /// each submitted product that none of them reached. Bend and junction geometry is built along
    /// the way and discarded, so any exception from those builders also fails the check.
    /// </summary>
    internal static void ValidateProducts(
        IReadOnlyList<DirectTraySpecChoice> choices,
        IReadOnlyList<TrayProductSnapshot> products)
    {
        var resolved = new HashSet<string>(
            choices.Select(c => c.Spec.Straight.Identity), StringComparer.Ordinal);
        foreach (DirectTraySpecChoice choice in choices)
        {
            foreach (DirectTrayBendPart bend in choice.Spec.Bends)
            {
                resolved.Add(bend.Part.Identity);
                // Bend meshes are built only for ladder profiles or sheet tray straights. Wire
                // basket bends are still counted as used.
                if (choice.Profile.Ladder is null &&
                    choice.Spec.Straight.Product?.ModelId != "SheetTray")
                {
                    continue;
                }
                // The bend is placed at the origin with unit axes, and its angle is converted to
                // radians. Vertical bends pass +1 for direction 0 and −1 otherwise, then 0.
                // Horizontal bends pass 0, then 1.
                var shape = new TrayFittingShape(
                    new TrayDisplayVector(0, 0, 0), new TrayDisplayVector(1, 0, 0),
                    new TrayDisplayVector(0, 1, 0), new TrayDisplayVector(0, 0, 1),
                    bend.Radius, bend.AngleDegrees * Math.PI / 180, bend.Collar,
                    bend.Vertical ? (bend.Direction == 0 ? 1 : -1) : 0,
                    bend.Vertical ? 0 : 1);
                _ = TrayRoutePreviewMesh.Build(choice.Profile, new DirectTrayPlan(
                    Array.Empty<TrayDisplayFrame>(), new[] { shape },
                    new[] { bend.Part }, null, null), TrayGraphicsMode.Detailed);
            }
            // Passing choices keeps Junctions from resolving the library again for each choice.
            foreach (TrayJunctionDefinition junction in Junctions(choice, choices))
            {
                resolved.Add(junction.Part.Identity);
                _ = TrayJunctionGeometry.Build(new TrayJunction(junction,
                    new TrayDisplayVector(0, 0, 0), new TrayDisplayVector(1, 0, 0),
                    new TrayDisplayVector(0, 1, 0), new TrayDisplayVector(0, 0, 1)));
            }
            // Every sheet-branch choice is paired with every other one, including itself.
            if (choice.Spec.SheetBranch)
            {
                foreach (DirectTraySpecChoice branch in choices.Where(c => c.Spec.SheetBranch))
                {
                    DirectTrayPart? attachment = SideAttachment(choice.Spec,
                        branch.Profile, branch.Spec);
                    if (attachment is not null)
                    {
                        resolved.Add(attachment.Identity);
                    }
                }
            }
        }
        // Missing rows are listed as role, size, series and version, for example "Tee T300 (Basket
        // v1)".
        TrayProductSnapshot[] missing = products
            .Where(p => !resolved.Contains(p.Identity)).ToArray();
        if (missing.Length > 0)
        {
            throw new InvalidDataException("These explicit products have no compatible straight port sizes or physical fitting contract: " +
                string.Join("; ", missing.Select(p => $"{p.Role} {p.SizeId} ({p.SeriesId} v{p.Version})")));
        }
    }

    /// <summary>
    /// Junctions matches sections by this string, so tables that differ only in version stay apart.
    /// </summary>
    private static string SeriesName(TrayProductSnapshot p) =>
        p.SeriesId + " · " + p.ModelId + " · " + p.LibraryId + " · v" + p.Version;

    /// <summary>
    /// The part name is a fixed prefix chosen by model plus a suffix chosen by role. SideTee shares
    /// TEE, an unknown role throws, and a blank description falls back to SizeId.
    /// </summary>
    private static DirectTrayPart Part(TrayProductSnapshot p) => new(
        SeriesName(p), "", 0,
        (p.ModelId == "CableLadder" ? "RK_SCANKAB_LADDER_" :
            p.ModelId == "SheetTray" ? "RK_SIMPLE_CABLETRAY_" : "RK_CABLE_BASKET_") + (p.Role switch
    {
        "Straight" => "STRAIGHT",
        "HorizontalBend" => p.ModelId == "WireBasket" ? "ELBOW90" : "ELBOW",
        "VerticalBend" => p.ModelId == "WireBasket" ? "VERTICAL90" : "VERTICAL",
        "Tee" or "SideTee" => "TEE",
        "Cross" => "CROSS",
        "Reducer" => "REDUCER",
        _ => throw new InvalidDataException("Unsupported library role.")
    }), string.IsNullOrWhiteSpace(p.Description) ? p.SizeId : p.Description,
        p.Material, p.ArticleNumber, null, p);

    /// <summary>
    /// Ladders take their own path. Wire baskets require DETAIL to be 0 or 1, and sheet trays
    /// require MODE to be 0, 1 or 2.
    /// </summary>
    private static TrayProfile Profile(TrayProductSnapshot p)
    {
        if (p.ModelId == "CableLadder")
        {
            return LadderProfile(p);
        }
        bool wire = p.ModelId == "WireBasket";
        if (wire ? N(p, "DETAIL") is not (0 or 1)
                 : N(p, "MODE") is not (0 or 1 or 2))
        {
            throw new InvalidDataException(
                "Tray form must be solid, open or closed box; wire detail must be 0 or 1.");
        }
        // Example: W 200, H 60 and T 2 pass, while T 100 fails because 2 × 100 ≥ 200.
        if (!wire && (2 * N(p, "T") >= N(p, "W") || N(p, "T") >= N(p, "H")))
        {
            throw new InvalidDataException(
                "Sheet thickness must leave a positive physical opening.");
        }
        // Sheet trays pass T as the third dimension, set the following flag for MODE 1 or 2, and
        // set the later flag only for MODE 2. Wire baskets pass D and always set the first flag.
        var profile = new TrayProfile(
            p.ModelId, N(p, "W"), N(p, "H"), N(p, wire ? "D" : "T"),
            wire || N(p, "MODE") is 1 or 2,
            wire ? new WireBasketSection(N(p, "D"), N(p, "Q"), N(p, "S"),
                N(p, "P"), N(p, "E"), N(p, "BR"), N(p, "DETAIL") == 1) : null,
            !wire && N(p, "MODE") == 2, null);
        profile.Validate();
        return profile;
    }

    internal static TrayProfile LadderProfile(TrayProductSnapshot p)
    {
        // The ladder section is built from the full parameter dictionary, not only from
        // SectionKeys.
        var profile = new TrayProfile("CableLadder", N(p, "W"), N(p, "H"),
            N(p, "T"), true, null, false,
            CableLadderSection.FromParameters(p.Parameters));
        profile.Validate();
        return profile;
    }

    /// <summary>
    /// Requires exact equality of model, material, manufacturer and every section key. W is not a
    /// section key, so callers match width separately. A section key missing on either side throws
    /// through N rather than returning false.
    /// </summary>
    private static bool Compatible(TrayProductSnapshot a, TrayProductSnapshot b) =>
        a.ModelId == b.ModelId && a.Material == b.Material &&
        a.Manufacturer == b.Manufacturer &&
        SectionKeys(a.ModelId).All(k => N(a, k) == N(b, k));

    /// <summary>
    /// The per-model dimensions that must match for two products to join. None of the lists
    /// includes W.
    /// </summary>
    internal static string[] SectionKeys(string model) => model == "CableLadder"
        ? new[] { "H", "T", "RAIL_W", "RAIL_H", "RW", "RTW", "RH",
                  "DROP", "P", "E", "RT", "LOWER_D", "BP", "BW", "SOLID" }
        : model == "WireBasket"
            ? new[] { "H", "D", "Q", "S", "P", "E", "BR", "DETAIL" }
            : new[] { "H", "T", "MODE" };

    /// <summary>
    /// A missing, NaN or infinite value throws, naming the role, size and key. The only default is
    /// SOLID on ladders, which reads as 0.
    /// </summary>
    internal static double N(TrayProductSnapshot p, string key) =>
        p.Parameters.TryGetValue(key, out double v) && double.IsFinite(v) ? v : key == "SOLID" && p.ModelId == "CableLadder" ? 0 :
            throw new InvalidDataException($"{p.Role} '{p.SizeId}' requires dimension {key}.");
}
