/*
 * Exercises queueing a symbol insertion from the symbol browser, the checks that refuse one, a
 * drop onto the drawing, and the browser's filtering and saved settings. A successful Queue sends
 * one command string to the document and marks an insertion pending. The pending state outlives a
 * single call, so the tests that queue clear it in a finally block with CancelPending; a failing
 * assertion then cannot leave it set for the next test. Symbols come from a scan without
 * fingerprints.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.StandIn;
using Plant3DPidPaletteBuilder.Core;
using Plant3DPidPaletteBuilder.Models;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.PidPaletteBuilder;

public class SymbolBrowserTests
{
    /// <summary>
    /// Single throws unless exactly one scanned symbol has the style name, so a renamed or
    /// duplicated style fails the test right here.
    /// </summary>
    private static PidSymbol Symbol(string style) => PidProjectScanner.Scan(false).Symbols.Single(s => s.StyleName == style);

    /// <summary>
    /// RKPIDBROWSERINSERT's own work (ExecutePending) hands the drawing window to the host's tool
    /// as a WPF interop window, so it does not run here; the queueing that sends it does.
    /// </summary>
    [Fact]
    public void An_insertion_is_queued_as_RKPIDBROWSERINSERT_once_and_module_end_cancels_it()
    {
        using var world = new PidPaletteWorld();
        // Queue needs an open, registered P&ID drawing, so one is opened before the project path
        // is read.
        world.OpenRegisteredDrawing();
        var project = SymbolBrowserInsertion.CurrentProjectPath();
        try
        {
            // Clearing the sent strings first lets Single below prove that this one Queue call
            // sent exactly one command.
            Document.SentStrings.Clear();
            SymbolBrowserInsertion.Queue(project, Symbol("Centrifugal Pump Style"));
            Assert.True(SymbolBrowserInsertion.IsPending);
            Assert.Equal("RKPIDBROWSERINSERT ", Document.SentStrings.Single());
            // Only one insertion may be queued at a time; a second Queue throws while the first is
            // still pending.
            Assert.Equal("An insertion is already queued.",
                Assert.Throws<InvalidOperationException>(() => SymbolBrowserInsertion.Queue(project, Symbol("Centrifugal Pump Style"))).Message);
            // Terminate, the module-end call, drops the pending insertion without running it.
            SymbolBrowserInsertion.Terminate();
            Assert.False(SymbolBrowserInsertion.IsPending);
        }
        finally { SymbolBrowserInsertion.CancelPending(); }
    }

    [Fact]
    public void Queue_refuses_missing_blocks_missing_tag_formats_unregistered_drawings_and_a_changed_project()
    {
        using var world = new PidPaletteWorld();
        var project = SymbolBrowserInsertion.CurrentProjectPath();
        // A new document that is not a registered drawing of the project is refused before the
        // symbol is even looked at.
        AcApp.DocumentManager.NewForHost();
        Assert.Equal("Open a registered P&ID drawing in this project first.",
            Assert.Throws<InvalidOperationException>(() => SymbolBrowserInsertion.Queue(project, Symbol("Centrifugal Pump Style"))).Message);
        world.OpenRegisteredDrawing();
        Assert.Equal("The symbol block is missing from the project.",
            Assert.Throws<InvalidOperationException>(() => SymbolBrowserInsertion.Queue(project, Symbol("Gate Valve Style"))).Message);
        // The line style has its block, but its tagged class lacks a tag format, so Queue refuses
        // with the symbol's own tagging message.
        var line = Symbol("Primary Line");
        Assert.Equal(line.TaggingMessage, Assert.Throws<InvalidOperationException>(() => SymbolBrowserInsertion.Queue(project, line)).Message);
        // A project path other than the current one is refused, even for a symbol that would
        // otherwise queue.
        Assert.StartsWith("The project changed",
            Assert.Throws<InvalidOperationException>(() => SymbolBrowserInsertion.Queue(project + "-other", Symbol("Centrifugal Pump Style"))).Message);
        // None of the refusals above left an insertion pending.
        Assert.False(SymbolBrowserInsertion.IsPending);
    }

    [Fact]
    public void A_symbol_dropped_on_the_drawing_queues_its_insertion()
    {
        using var world = new PidPaletteWorld();
        world.OpenRegisteredDrawing();
        // The using declaration disposes the drag helper at the end of the test.
        using var drag = new SymbolBrowserDragDrop();
        try
        {
            // Begin returns true once the drop has queued the insertion.
            Assert.True(drag.Begin(SymbolBrowserInsertion.CurrentProjectPath(), Symbol("Centrifugal Pump Style")));
            Assert.True(SymbolBrowserInsertion.IsPending);
            // With an insertion queued the drawing refuses a second drop before the drag starts.
            Assert.Throws<InvalidOperationException>(() => drag.Begin(SymbolBrowserInsertion.CurrentProjectPath(), Symbol("Centrifugal Pump Style")));
        }
        finally { SymbolBrowserInsertion.CancelPending(); }
    }

    [Fact]
    public void Browsing_filters_by_class_tree_and_search_words_and_favourites_persist_per_project()
    {
        using var world = new PidPaletteWorld();
        var scan = PidProjectScanner.Scan(false);
        var catalog = new SymbolBrowserCatalog(scan);
        var pump = scan.Symbols.Single(s => s.StyleName == "Centrifugal Pump Style");
        // The pump sits under Equipment through Pump, so it counts as in Equipment only when child
        // classes are included.
        Assert.True(catalog.InClass(pump, "Equipment", includeChildren: true));
        Assert.False(catalog.InClass(pump, "Equipment", includeChildren: false));
        // An empty class name selects every symbol, with or without children.
        Assert.True(catalog.InClass(pump, "", includeChildren: false));
        // Search words are split on whitespace, so extra spaces do no harm, and are compared
        // without regard to case; every word must match, so "pump valve" fails on valve.
        Assert.True(SymbolBrowserCatalog.Matches(pump, "pump  EQUIPMENT"));
        Assert.False(SymbolBrowserCatalog.Matches(pump, "pump valve"));

        var settings = SymbolBrowserSettings.Load(world.Project.Folder);
        settings.Favorites.Add(pump.Key);
        // Remembering k0 to k34 and then K3 leaves K3 first and k34 second, and the saved list is
        // capped at 30 entries.
        for (int i = 0; i < 35; i++) settings.Remember("k" + i);
        settings.Remember("K3");
        settings.Save(world.Project.Folder);
        var loaded = SymbolBrowserSettings.Load(world.Project.Folder);
        Assert.Equal(new[] { pump.Key }, loaded.Favorites);
        Assert.Equal(30, loaded.Recent.Count);
        Assert.Equal(new[] { "K3", "k34" }, loaded.Recent.Take(2));
        Assert.StartsWith(Path.Combine(world.Project.Folder, "Related Files", "GarmeVia", "Symbol Browser"), SymbolBrowserSettings.FilePath(world.Project.Folder));
        // A settings file with Version 2 is refused on load with InvalidDataException instead of
        // being read.
        File.WriteAllText(SymbolBrowserSettings.FilePath(world.Project.Folder), "{\"Version\":2}");
        Assert.Throws<InvalidDataException>(() => SymbolBrowserSettings.Load(world.Project.Folder));
    }
}
