/*
 * Tests the revision manager against in-memory drawings that hold a title block "TB" with
 * DRAWING_NO and three rows of REV, DATE and DESC attributes. Configure does what the
 * configuration step saves: it detects the revision rows on the selected block. AddAndSync numbers
 * the new records, syncs the block and writes the history, all in one transaction. The tests cover
 * a save and reload, drift after a hand edit, import and its errors, slot placement, value
 * formatting, refusal of foreign history records, and which configuration file takes precedence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Plant3DRevisionManager.Config;
using Plant3DRevisionManager.Core;
using Plant3DRevisionManager.Dwg;
using Xunit;

namespace Program.Tests.RevisionManager;

public class RevisionManagerTests
{
    /// <summary>
    /// Three revision rows of REV, DATE and DESC (slots 1 to 3) plus the drawing number.
    /// </summary>
    private static readonly string[] Tags = { "DRAWING_NO", "REV1", "DATE1", "DESC1", "REV2", "DATE2", "DESC2", "REV3", "DATE3", "DESC3" };

    private static Database TitleBlockDrawing(Dictionary<string, string>? values = null)
        => RevisionDrawing.Create("TB", Tags.ToDictionary(t => t, t => values != null && values.TryGetValue(t, out var v) ? v : t == "DRAWING_NO" ? "P-100" : ""));

    /// <summary>What Configure saves: the revision rows detected on the picked title block.</summary>
    private static RevisionProjectConfig Configure(Database database, RevisionNumberingScheme scheme = RevisionNumberingScheme.Alphabetic,
        NewestRevisionPlacement placement = NewestRevisionPlacement.Top)
    {
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        // ReadSelected gives null for a reference that is not in paper space. The ! assumes the
        // picked reference is in paper space.
        var selected = TitleBlockService.ReadSelected(transaction, RevisionDrawing.ReferenceId(database, "TB"))!;
        var config = new RevisionProjectConfig { NumberingScheme = scheme };
        config.Profiles.Add(new TitleBlockProfile
        {
            EffectiveBlockName = selected.EffectiveBlockName,
            NewestRevisionPlacement = placement,
            Rows = RevisionAttributePatternDetector.Detect(selected.AttributeTags, config.Fields).ToList()
        });
        // The config is normalized before it is returned, as in the configuration step.
        RevisionConfigStore.Normalize(config);
        return config;
    }

    /// <summary>What Add & Sync does with the editor's record: number it, add it, sync and write in one transaction.</summary>
    private static RevisionSyncResult AddAndSync(Database database, RevisionProjectConfig config, params (string Date, string Description)[] revisions)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        var data = RevisionRepository.Read(database, transaction);
        foreach (var (date, description) in revisions)
        {
            // The next sequence is based on the records added so far. Each new record is added
            // before the next call, so two new revisions on an empty history get 1 and 2,
            // formatted as A and B.
            int sequence = RevisionNumbering.GetNextSequence(data.Revisions);
            var record = new RevisionRecord { Sequence = sequence, RevisionCode = RevisionNumbering.Format(sequence, config.NumberingScheme) };
            record.SetValue("date", date);
            record.SetValue("description", description);
            data.Revisions.Add(record);
        }
        data.NumberingScheme = config.NumberingScheme;
        // Sync runs before the history is written, and nothing is committed until both are done.
        var result = TitleBlockService.Sync(database, transaction, config, data);
        RevisionRepository.Write(database, transaction, data);
        transaction.Commit();
        return result;
    }

    [Fact]
    public void Add_and_sync_writes_the_title_block_and_the_history_which_read_back_from_the_saved_drawing()
    {
        var path = RevisionDrawing.TempFile("A-001.dwg");
        using (var database = TitleBlockDrawing())
        {
            var config = Configure(database);
            // The detector finds the three rows as slots 1, 2 and 3.
            Assert.Equal(new[] { 1, 2, 3 }, config.Profiles[0].Rows.Select(r => r.Slot));
            var result = AddAndSync(database, config, ("2024-03-05", "Issued for review"), ("2024-04-01", "Issued for construction"));
            Assert.Equal(1, result.BlocksMatched);
            // Two revisions × three attributes = 6 updates; the third row stays empty.
            Assert.Equal(6, result.AttributesUpdated);
            Assert.Empty(result.MissingMappings);
            database.SaveAs(path, DwgVersion.Current);
        }

        using var reopened = RevisionDrawing.Open(path);
        var attributes = RevisionDrawing.Attributes(reopened, "TB");
        // The stored ISO date (yyyy-MM-dd) appears in the block as dd.MM.yyyy when the field has
        // no DisplayFormat.
        Assert.Equal(("A", "05.03.2024", "Issued for review"), (attributes["REV1"], attributes["DATE1"], attributes["DESC1"]));
        Assert.Equal(("B", "01.04.2024", "Issued for construction"), (attributes["REV2"], attributes["DATE2"], attributes["DESC2"]));
        Assert.Equal("", attributes["REV3"]);
        Assert.Equal("P-100", attributes["DRAWING_NO"]);
        using var transaction = reopened.TransactionManager.StartOpenCloseTransaction();
        var data = RevisionRepository.Read(reopened, transaction);
        Assert.Equal(RevisionNumberingScheme.Alphabetic, data.NumberingScheme);
        Assert.Equal(new[] { "A", "B" }, data.Revisions.Select(r => r.RevisionCode));
        // After A and B, the next sequence to use is 3.
        Assert.Equal(3, data.NextSequence);
        Assert.Equal("Layout1", Assert.Single(data.Snapshots).LayoutName);
        // Configuring again from the reopened drawing and comparing finds no drift.
        Assert.Empty(TitleBlockService.FindDrift(reopened, transaction, Configure(reopened), data));
    }

    [Fact]
    public void A_hand_edit_of_a_synced_attribute_is_reported_as_drift_and_import_takes_it_into_the_history()
    {
        using var database = TitleBlockDrawing();
        var config = Configure(database);
        AddAndSync(database, config, ("2024-03-05", "First issue"), ("2024-04-01", "Second issue"));
        // Changes the block directly, without going through the revision history.
        RevisionDrawing.SetAttribute(database, "TB", "DESC2", "Changed by hand");

        using var transaction = database.TransactionManager.StartTransaction();
        var data = RevisionRepository.Read(database, transaction);
        var drift = Assert.Single(TitleBlockService.FindDrift(database, transaction, config, data));
        // The drift points at slot 2's description and carries both the stored and the current
        // value.
        Assert.Equal((2, "Description", "Second issue", "Changed by hand"), (drift.Slot, drift.FieldLabel, drift.StoredValue, drift.CurrentValue));

        // The import adds no new record and reports no errors, but it copies the hand-edited
        // description into revision B. B's date keeps its stored ISO form.
        int imported = TitleBlockService.ImportFirstMappedBlock(database, transaction, config, data, out var errors);
        Assert.Equal(0, imported);
        Assert.Empty(errors);
        Assert.Equal("Changed by hand", data.Revisions.Single(r => r.RevisionCode == "B").GetValue("description"));
        Assert.Equal("2024-04-01", data.Revisions.Single(r => r.RevisionCode == "B").GetValue("date"));
        // Once history and block agree after the sync, no drift remains.
        TitleBlockService.Sync(database, transaction, config, data);
        Assert.Empty(TitleBlockService.FindDrift(database, transaction, config, data));
    }

    [Fact]
    public void Import_of_an_unmanaged_title_block_takes_valid_rows_and_reports_bad_dates_codes_and_repeats()
    {
        // Row 1 is valid, row 2 has a date that cannot be parsed, and row 3 repeats revision code
        // 1.
        using var database = TitleBlockDrawing(new Dictionary<string, string>
        {
            ["REV1"] = "1", ["DATE1"] = "05.03.2024", ["DESC1"] = "First",
            ["REV2"] = "2", ["DATE2"] = "not a date", ["DESC2"] = "Second",
            ["REV3"] = "1", ["DATE3"] = "06.03.2024", ["DESC3"] = "Repeat"
        });
        // With the numeric scheme, the code "1" parses as sequence 1.
        var config = Configure(database, RevisionNumberingScheme.Numeric);
        using var transaction = database.TransactionManager.StartTransaction();
        // The block shows revision data even though the stored history is still empty.
        Assert.True(TitleBlockService.HasVisibleRevisionData(database, transaction, config));
        var data = RevisionRepository.Read(database, transaction);
        Assert.Empty(data.Revisions);

        int imported = TitleBlockService.ImportFirstMappedBlock(database, transaction, config, data, out var errors);
        // Only row 1 is imported; rows 2 and 3 each add one error that names the row.
        Assert.Equal(1, imported);
        var record = Assert.Single(data.Revisions);
        Assert.Equal((1, "2024-03-05", "First"), (record.Sequence, record.GetValue("date"), record.GetValue("description")));
        Assert.Equal(2, errors.Count);
        Assert.Contains(errors, e => e.StartsWith("Row 2, Date:"));
        Assert.Contains(errors, e => e.StartsWith("Row 3: revision '1' appears more than once"));

        // Under the alphabetic scheme the numeric codes do not parse, and an error says so.
        var letters = Configure(database, RevisionNumberingScheme.Alphabetic);
        TitleBlockService.ImportFirstMappedBlock(database, transaction, letters, new RevisionDocumentData(), out errors);
        Assert.Contains(errors, e => e.Contains("does not match the configured numbering system"));
    }

    [Fact]
    public void Only_a_paper_space_reference_can_be_picked_as_title_block()
    {
        using var paper = TitleBlockDrawing();
        using (var transaction = paper.TransactionManager.StartOpenCloseTransaction())
        {
            var selected = TitleBlockService.ReadSelected(transaction, RevisionDrawing.ReferenceId(paper, "TB"))!;
            Assert.Equal("TB", selected.EffectiveBlockName);
            // The tags come back sorted, ignoring case, by the current culture.
            Assert.Equal(Tags.OrderBy(t => t, StringComparer.CurrentCultureIgnoreCase), selected.AttributeTags);
        }
        // The same block, but with its reference in model space: ReadSelected returns null for it.
        using var model = RevisionDrawing.Create("TB", new Dictionary<string, string> { ["REV1"] = "" }, paperSpace: false);
        using (var transaction = model.TransactionManager.StartOpenCloseTransaction())
            Assert.Null(TitleBlockService.ReadSelected(transaction, RevisionDrawing.ReferenceId(model, "TB")));
        // A mapping to a model-space block matches nothing on sync.
        Assert.Equal(0, AddAndSync(model, Configure(paper), ("2024-01-01", "x")).BlocksMatched);
    }

    [Fact]
    public void The_newest_revisions_fill_the_slots_from_the_top_or_the_bottom()
    {
        // Five records with sequences 1 to 5, to be placed into three slots.
        var revisions = Enumerable.Range(1, 5).Select(i => new RevisionRecord { Sequence = i }).ToList();
        // Top puts the newest three in ascending order (3, 4, 5), Bottom reverses them (5, 4, 3),
        // and zero slots gives nothing.
        Assert.Equal(new[] { 3, 4, 5 }, RevisionSlotPlanner.SelectForAscendingSlots(revisions, 3, NewestRevisionPlacement.Top).Select(r => r.Sequence));
        Assert.Equal(new[] { 5, 4, 3 }, RevisionSlotPlanner.SelectForAscendingSlots(revisions, 3, NewestRevisionPlacement.Bottom).Select(r => r.Sequence));
        Assert.Empty(RevisionSlotPlanner.SelectForAscendingSlots(revisions, 0, NewestRevisionPlacement.Top));

        using var database = TitleBlockDrawing();
        // Bottom placement with two records in three slots: B goes in row 1, A in row 2, and row 3
        // stays empty.
        AddAndSync(database, Configure(database, placement: NewestRevisionPlacement.Bottom), ("2024-01-01", "Old"), ("2024-02-01", "New"));
        var attributes = RevisionDrawing.Attributes(database, "TB");
        Assert.Equal(("B", "A", ""), (attributes["REV1"], attributes["REV2"], attributes["REV3"]));
    }

    [Fact]
    public void Values_are_formatted_for_the_title_block_and_normalized_back_on_import()
    {
        // A date is written with its DisplayFormat, or as dd.MM.yyyy when the field has none.
        var date = new RevisionFieldDefinition { Type = RevisionFieldType.Date, DisplayFormat = "yyyy/MM/dd" };
        // A boolean field writes its TrueText or its FalseText.
        var flag = new RevisionFieldDefinition { Type = RevisionFieldType.Boolean, TrueText = "X", FalseText = "" };
        Assert.Equal("2024/03/05", RevisionValueFormatter.ForAttribute(date, "2024-03-05"));
        Assert.Equal("05.03.2024", RevisionValueFormatter.ForAttribute(new RevisionFieldDefinition { Type = RevisionFieldType.Date }, "2024-03-05"));
        Assert.Equal(("X", ""), (RevisionValueFormatter.ForAttribute(flag, "True"), RevisionValueFormatter.ForAttribute(flag, "False")));

        // Import turns the display form back into ISO. A blank value becomes empty, and text that
        // is not a date fails.
        Assert.True(RevisionValueFormatter.TryNormalizeImported(date, "2024/03/05", out var stored));
        Assert.Equal("2024-03-05", stored);
        Assert.True(RevisionValueFormatter.TryNormalizeImported(date, " ", out stored));
        Assert.Equal("", stored);
        Assert.False(RevisionValueFormatter.TryNormalizeImported(date, "soon", out _));
        // The lowercase "x" is still recognised as TrueText and stored as "True"; text matching
        // neither option fails.
        Assert.True(RevisionValueFormatter.TryNormalizeImported(flag, "x", out stored));
        Assert.Equal(bool.TrueString, stored);
        Assert.False(RevisionValueFormatter.TryNormalizeImported(flag, "maybe", out _));

        // With A counting as 1, AB is 1 × 26 + 2 = 28. Parsing "ab" in lowercase gives 28 as well.
        Assert.Equal("AB", RevisionNumbering.Format(28, RevisionNumberingScheme.Alphabetic));
        Assert.True(RevisionNumbering.TryParse("ab", RevisionNumberingScheme.Alphabetic, out int sequence) && sequence == 28);
    }

    [Fact]
    public void A_foreign_or_newer_history_record_is_refused()
    {
        using var database = TitleBlockDrawing();
        AddAndSync(database, Configure(database), ("2024-01-01", "x"));
        using var transaction = database.TransactionManager.StartTransaction();
        // The history lives at named-objects dictionary → GARMEVIA → REVISION_MANAGER → the
        // HISTORY_V1 Xrecord.
        var nod = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
        var feature = (DBDictionary)transaction.GetObject(((DBDictionary)transaction.GetObject(nod.GetAt("GARMEVIA"), OpenMode.ForRead)).GetAt("REVISION_MANAGER"), OpenMode.ForRead);
        var record = (Xrecord)transaction.GetObject(feature.GetAt("HISTORY_V1"), OpenMode.ForWrite);

        // The right marker with Version 2 is refused with a message containing "newer"; an unknown
        // marker is refused too.
        record.Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, "GARMEVIA_REVISION_JSON_V1"), new TypedValue((int)DxfCode.Text, "{\"Version\":2}"));
        Assert.Contains("newer", Assert.Throws<InvalidDataException>(() => RevisionRepository.Read(database, transaction)).Message);
        record.Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, "SOMETHING_ELSE"));
        Assert.Throws<InvalidDataException>(() => RevisionRepository.Read(database, transaction));
    }

    [Fact]
    public void The_user_configuration_wins_over_the_shared_one_that_the_location_file_names()
    {
        // A private XDG_CONFIG_HOME keeps the configuration files in a temp folder; the finally
        // block restores the old value.
        string home = Path.Combine(Path.GetTempPath(), "gv-appdata-" + Guid.NewGuid().ToString("N"));
        string? saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        try
        {
            string shared = Path.Combine(home, "share", "Admin", "Plant3DRevisionManager.json");
            // Before anything is written, the user path is under home, there is no admin
            // configuration, and the effective configuration has no profiles.
            Assert.StartsWith(home, RevisionConfigStore.GetUserPath(null));
            Assert.False(RevisionConfigStore.HasAdminConfiguration(null));
            Assert.Empty(RevisionConfigStore.LoadEffective(null).Profiles);

            var admin = new RevisionProjectConfig { NumberingScheme = RevisionNumberingScheme.Numeric };
            admin.Profiles.Add(new TitleBlockProfile { EffectiveBlockName = " TB " });
            // The admin configuration is exported to the shared path, and the block name " TB "
            // comes back trimmed to "TB" when it is loaded.
            RevisionConfigStore.ExportAdminCandidate(null, admin, shared);
            Directory.CreateDirectory(Path.Combine(home, "GarmeVia"));
            // The location file names the shared configuration. Backslashes are doubled so that a
            // Windows path stays valid JSON.
            File.WriteAllText(Path.Combine(home, "GarmeVia", "Plant3DRevisionManager.location.json"), "{\"ConfigPath\":\"" + shared.Replace("\\", "\\\\") + "\"}");
            Assert.Equal(shared, RevisionConfigStore.GetSharedPath(null));
            Assert.True(RevisionConfigStore.HasAdminConfiguration(null));
            Assert.Equal("TB", Assert.Single(RevisionConfigStore.LoadEffective(null).Profiles).EffectiveBlockName);

            // The user's saved draft has no system fields and the alphabetic scheme. The effective
            // configuration takes the user's scheme over the admin's numeric one, and still starts
            // with a system field.
            var draft = RevisionConfigStore.LoadEditableDraft(null);
            draft.NumberingScheme = RevisionNumberingScheme.Alphabetic;
            draft.Fields.RemoveAll(f => f.IsSystem);
            RevisionConfigStore.SaveUser(null, draft);
            var effective = RevisionConfigStore.LoadEffective(null);
            Assert.Equal(RevisionNumberingScheme.Alphabetic, effective.NumberingScheme);
            Assert.True(effective.Fields[0].IsSystem);

            // A corrupt user file makes loading throw instead of silently falling back to the
            // shared configuration.
            File.WriteAllText(RevisionConfigStore.GetUserPath(null), "{ not json");
            Assert.Throws<InvalidDataException>(() => RevisionConfigStore.LoadEffective(null));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            // Only IOException is caught when cleaning up; other delete errors still surface.
            try { Directory.Delete(home, true); } catch (IOException) { }
        }
    }
}
