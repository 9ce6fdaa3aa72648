/*
 * Exercises the data manager's services against a shared test world: the cache store, cross-scope
 * navigation by tag, grid search and saved views, the pipeline iso scan, link and viewer address
 * building, the property diagnostic report, zooming in a twisted view and layered settings. Each
 * test opens its own DataManagerWorld in a using block so it is disposed afterwards. Tests that
 * write files, swap the output writer or set environment variables undo this in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Plant3DDataManager.Core;
using Plant3DDataManager.Models;
using Plant3DToolkit.UI;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.DataManager;

public class DataManagerServiceTests
{
    [Fact]
    public void The_cache_serves_a_second_load_and_a_wider_cache_serves_a_narrower_class_selection()
    {
        using var world = new DataManagerWorld();
        var context = world.Context(ProjectScope.Piping);
        var loaded = world.Load(ProjectScope.Piping);
        var refreshedAt = DateTimeOffset.UtcNow;
        // A later Load with another load scope returns null, so the load scope is part of what a
        // saved entry must match.
        DataManagerCacheStore.Save(context, DataManagerLoadScope.FullProject, null, loaded, refreshedAt);

        var cached = DataManagerCacheStore.Load(context, DataManagerLoadScope.FullProject, null);
        Assert.NotNull(cached);
        // ToResult turns the cached entry back into rows; both sides are sorted by RowId because
        // only the set of id, class, tag and drawing is compared, not the row order.
        var again = DataManagerCacheStore.ToResult(context, cached);
        Assert.Equal(loaded.Rows.Select(r => (r.RowId, r.ClassName, r.DisplayTag, r.DrawingPath)).OrderBy(r => r.RowId),
            again.Rows.Select(r => (r.RowId, r.ClassName, r.DisplayTag, r.DrawingPath)).OrderBy(r => r.RowId));
        Assert.Equal("Feed pump", again.Rows.Single(r => r.RowId == world.Pump)["Description"]);
        // Field access survives the round trip: Capacity is still editable on the restored row.
        Assert.True(again.Rows.Single(r => r.RowId == world.Pump).Fields["Capacity"].IsEditable);

        // A class filter passed to Load narrows a cache saved without any class selection down to
        // the Pump row.
        var pumpsOnly = DataManagerCacheStore.Load(context, DataManagerLoadScope.FullProject, null,
            new HashSet<string>(new[] { "Pump" }, StringComparer.OrdinalIgnoreCase).AsReadOnlySet());
        Assert.Equal(new[] { world.Pump }, pumpsOnly.Rows.Select(r => r.RowId));
        // A cache of another load scope is not served.
        Assert.Null(DataManagerCacheStore.Load(context, DataManagerLoadScope.CurrentDrawing, null));
    }

    [Fact]
    public void Cross_navigation_finds_the_counterpart_by_tag_and_opens_its_drawing()
    {
        using var world = new DataManagerWorld();

        // Navigate reads the target scope and tag from a JSON element; on a match it returns the
        // drawing path and also makes that drawing the active document.
        var found = (BrowserNavigationResult)BrowserNavigationService.Navigate(
            JsonDocument.Parse("{\"targetScope\":\"PnId\",\"tag\":\"P-101\"}").RootElement);

        Assert.True(found.Success, found.Message);
        Assert.Equal(world.PidDrawing, found.DrawingPath);
        Assert.Equal(world.PidDrawing, AcApp.DocumentManager.MdiActiveDocument.Name);

        var missing = (BrowserNavigationResult)BrowserNavigationService.Navigate(
            JsonDocument.Parse("{\"targetScope\":\"PnId\",\"tag\":\"P-999\"}").RootElement);
        // An unknown tag comes back as a result with the NOT_FOUND code, while an unknown scope
        // name throws ArgumentException instead of returning a result.
        Assert.Equal("NOT_FOUND", missing.Code);
        Assert.Throws<ArgumentException>(() => BrowserNavigationService.Navigate(
            JsonDocument.Parse("{\"targetScope\":\"Other\",\"tag\":\"P-101\"}").RootElement));
    }

    [Fact]
    public void Search_with_a_column_scope_finds_rows_and_a_saved_view_comes_back_by_name()
    {
        using var world = new DataManagerWorld();
        var rows = world.Load(ProjectScope.Piping, "Pipe").Rows;
        // The scope limits search to the $Tag column and carries the signature s1, which
        // SearchIndexFor receives so each row's index is built for that signature.
        var scope = new GridSearchScope(new HashSet<string> { "$Tag" }, new Dictionary<string, string>(), "s1");
        // Find parses the query once per row, then tests the row with two callbacks: one gives the
        // row's joined-values index, the other gives a single field's value for field terms such
        // as material:ss.
        IEnumerable<DataManagerRow> Find(string query) => rows.Where(row => GridSearchHelper.MatchesSearchQuery(
            row, GridSearchHelper.ParseSearchQuery(query), scope,
            (r, _) => new[] { r.SearchIndexFor(scope.Signature, () => string.Join("\n", r.Values.Values)) },
            (r, field, _) => new[] { r[field] }));

        // The lowercase term material:ss matches the SS value, so field terms compare without
        // regard to case; exactly one Pipe row carries it.
        Assert.Equal(new[] { "SS" }, Find("material:ss").Select(r => r["Material"]));
        // A bare term is checked against the joined-values index, in which two Pipe rows hold
        // L-100.
        Assert.Equal(2, Find("L-100").Count());

        // A random name keeps this view file apart from others in the shared view folder; the
        // finally block deletes the file the name maps to.
        var name = "Test view " + Guid.NewGuid().ToString("N");
        var path = Path.Combine(DataManagerViewStore.GetFolder(ProjectScope.Piping), name + ".view.json");
        try
        {
            DataManagerViewStore.Save(ProjectScope.Piping, new DataManagerViewSettings
            {
                Version = 1,
                Name = name,
                SelectedClasses = ["Pipe"],
                SelectedFields = ["Material"],
                Columns = [new ColumnLayoutSettings { Key = "Material", DisplayIndex = 2, Width = 90 }]
            });

            // The name may come back upper-cased, so either form is accepted; the saved view is
            // expected to have Version raised from 1 to 2, a SavedAt time and an empty
            // HiddenDefaultColumns list that the given settings never set.
            var view = Assert.Single(DataManagerViewStore.Load(ProjectScope.Piping), v => v.Name == name.ToUpperInvariant() || v.Name == name);
            Assert.Equal(2, view.Version);
            Assert.NotNull(view.SavedAt);
            Assert.Equal(new[] { "Material" }, view.SelectedFields);
            Assert.Equal(90, view.Columns.Single().Width);
            Assert.Empty(view.HiddenDefaultColumns);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void The_iso_scan_reports_open_ends_and_markers_connected_to_a_group()
    {
        using var world = new DataManagerWorld();
        var groups = world.Load(ProjectScope.PipingPipelineGroups).Rows;

        // Scan works from the group rows alone and returns statuses looked up by group row id.
        var statuses = PipelineIsoStatusScanner.Scan(groups);

        var l100 = statuses[world.GroupL100];
        var l200 = statuses[world.GroupL200];
        Assert.True(l100.HasOpenEnd);
        Assert.False(l100.HasOpenEndComment);
        Assert.True(l100.HasFlowArrow);
        Assert.False(l200.HasFlowArrow);
        Assert.False(l100.HasLocationPoint);
    }

    [Fact]
    public void Link_and_viewer_addresses_follow_their_contracts()
    {
        // A {value} placeholder is replaced by the escaped value, so the space becomes %20; a base
        // without a placeholder gets the value appended, and a non-http scheme is refused.
        Assert.True(ExternalLinkNavigationContract.TryBuildUrl("https://docs.example.com/item?id={value}", "P 101", out var url, out _));
        Assert.Equal("https://docs.example.com/item?id=P%20101", url.AbsoluteUri);
        Assert.True(ExternalLinkNavigationContract.TryBuildUrl("https://docs.example.com/tags/", "P-101", out url, out _));
        Assert.Equal("https://docs.example.com/tags/P-101", url.AbsoluteUri);
        Assert.False(ExternalLinkNavigationContract.TryBuildUrl("ftp://docs.example.com/", "P-101", out _, out _));
        // Enabled settings with a menu text and base address still fail, with a message that
        // mentions a property; disabled settings pass with nothing else filled in.
        Assert.False(ExternalLinkNavigationContract.TryValidate(
            new ExternalLinkNavigationSettings { Enabled = true, MenuText = "Docs", BaseUrl = "https://x/" }, out var message));
        Assert.Contains("property", message);
        Assert.True(ExternalLinkNavigationContract.TryValidate(new ExternalLinkNavigationSettings { Enabled = false }, out _));

        var html = Path.Combine(Path.GetTempPath(), "pid.html");
        // Surrounding quotes are stripped and the path is returned unchanged; a non-.html file and
        // a web address are both refused.
        Assert.True(InteractiveHtmlNavigationContract.TryNormalizeHtmlPath("\"" + html + "\"", out var normalized, out _));
        Assert.Equal(html, normalized);
        Assert.False(InteractiveHtmlNavigationContract.TryNormalizeHtmlPath(Path.Combine(Path.GetTempPath(), "pid.pdf"), out _, out _));
        Assert.False(InteractiveHtmlNavigationContract.TryNormalizeHtmlPath("https://example.com/pid.html", out _, out _));
        // BuildViewerUri trims the tag and escapes it into a tag= fragment, so " P-101/A\n"
        // becomes P-101%2FA.
        Assert.Equal("tag=P-101%2FA", InteractiveHtmlNavigationContract.BuildViewerUri(html, " P-101/A\n").Fragment.TrimStart('#'));
    }

    [Fact]
    public void The_property_diagnostic_writes_a_report_of_the_picked_member_and_its_line_group()
    {
        using var world = new DataManagerWorld();
        var document = AcApp.DocumentManager.OpenForHost(world.DrawingA);
        // The pipe's handle is looked up in the drawing's database and set as the implied
        // selection, so the diagnostic works on that picked object.
        document.Database.TryGetObjectId(new Autodesk.AutoCAD.DatabaseServices.Handle(world.Handle(world.PipeA)), out var pipe);
        document.Editor.SetImpliedSelection(new[] { pipe });
        var output = new System.Text.StringBuilder();
        // The host output writer is swapped for one that collects text and is put back in finally,
        // so later tests write to the usual output again.
        var write = Autodesk.AutoCAD.StandIn.HostIO.Write;
        Autodesk.AutoCAD.StandIn.HostIO.Write = text => output.Append(text);
        try
        {
            PipelinePropertyDiagnostics.Run(document.Editor);
        }
        finally
        {
            Autodesk.AutoCAD.StandIn.HostIO.Write = write;
        }

        // The report's path is the single output line ending in .txt; the file is deleted before
        // the assertions run, so it is removed even if they fail.
        var file = output.ToString().Split('\n').Select(line => line.Trim()).Single(line => line.EndsWith(".txt"));
        var report = File.ReadAllText(file);
        File.Delete(file);
        Assert.Contains($"RowId: {world.PipeA}", report);
        Assert.Contains("L-100", report);
    }

    [Fact]
    public void A_pid_row_zoomed_in_a_twisted_view_is_centred_on_its_object()
    {
        using var world = new DataManagerWorld();
        var row = world.Load(ProjectScope.PnId, "Pump").Rows.Single(r => r.RowId == world.PidPump);
        var document = AcApp.DocumentManager.OpenForHost(world.PidDrawing);
        using (var view = document.Editor.GetCurrentView())
        {
            // A quarter-turn twist is set before zooming, so the zoom has to take the twist into
            // account to centre the object.
            view.ViewTwist = Math.PI / 2;
            document.Editor.SetCurrentView(view);
        }

        Assert.True(DrawingNavigationService.OpenAndZoomTo(row).Success);
        // The assertions read the view only after the idle event has been raised, so they expect
        // the zoom to be in place by then.
        AcApp.RaiseIdle();

        // The pump's line runs from (0,0) to (4,0); the twist turns its middle (2,0) to (0,2) on screen.
        using var zoomed = document.Editor.GetCurrentView();
        Assert.Equal(0, zoomed.CenterPoint.X, 6);
        Assert.Equal(2, zoomed.CenterPoint.Y, 6);
    }

    [Fact]
    public void Settings_saved_after_a_load_keep_one_copy_of_shared_entries_and_the_user_zoom_choice()
    {
        var saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var home = Path.Combine(Path.GetTempPath(), "gv-dm-" + Guid.NewGuid().ToString("N"));
        // The settings go to ApplicationData, which Mono takes from XDG_CONFIG_HOME.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        try
        {
            // ApplicationData now resolves under the temporary home, so the files written here
            // leave the real settings untouched.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarmeVia");
            Directory.CreateDirectory(folder);
            // The shared file hides the Valves family and turns zoom on; the user file turns zoom
            // off for the same scope.
            File.WriteAllText(Path.Combine(folder, "Plant3DDataManager.json"),
                "{\"Scopes\":{\"Piping\":{\"HiddenFamilies\":[\"Valves\"],\"ZoomOnSelect\":true}}}");
            File.WriteAllText(Path.Combine(folder, "Plant3DDataManager.user.json"),
                "{\"LastScope\":\"Piping\",\"Window\":{\"Left\":10,\"Top\":10,\"Width\":800,\"Height\":600},\"Scopes\":{\"Piping\":{\"ZoomOnSelect\":false}}}");

            // Loading merges both files and saving writes them back; loading again must still give
            // a single Valves entry and the user's zoom choice over the shared one.
            DataManagerSettingsStore.Save(null, DataManagerSettingsStore.Load(null));
            var piping = DataManagerSettingsStore.Load(null).Scopes["Piping"];

            Assert.Equal(new[] { "Valves" }, piping.HiddenFamilies);
            Assert.False(piping.ZoomOnSelect);
        }
        finally
        {
            // The variable is restored before the temporary folder is removed, also when it was
            // unset and saved is null.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            Directory.Delete(home, true);
        }
    }
}
