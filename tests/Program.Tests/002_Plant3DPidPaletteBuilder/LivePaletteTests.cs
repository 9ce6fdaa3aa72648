/*
 * Tests the live preview of tool palettes. LivePreviewSession is driven with a host that records
 * each window call, so the order of capture, import, select, remove and restore can be checked.
 * The journal callback receives the ids that are still loaded after each change. A second test
 * runs LivePreviewController on a real project, where the palette file is built but the native
 * call fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Plant3DPidPaletteBuilder.Core;
using Xunit;

namespace Program.Tests.PidPaletteBuilder;

public class LivePaletteTests
{
    /// <summary>A tool palette window that records its calls and fails imports of chosen files.</summary>
    private sealed class RecordingHost : ILivePaletteHost
    {
        /// <summary>
        /// Each host call is logged as a short text line in the order it was made.
        /// </summary>
        public List<string> Calls { get; } = new();
        public HashSet<string> FailingImports { get; } = new();
        public void CaptureState() => Calls.Add("capture");
        public void Import(string path, Guid id)
        {
            Calls.Add("import " + path);
            // Throws after logging, so a failed import still shows up in Calls.
            if (FailingImports.Contains(path)) throw new InvalidOperationException("rejected " + path);
        }
        public void Select(Guid id) => Calls.Add("select " + id);
        public void Remove(Guid id) => Calls.Add("remove " + id);
        public void RestoreState() => Calls.Add("restore");
    }

    [Fact]
    public void The_test_palette_session_replaces_palettes_after_loading_and_restores_the_window_once_all_are_gone()
    {
        var host = new RecordingHost();
        var journal = new List<Guid[]>();
        // Each time the session reports its loaded palette ids, a copy is stored for the asserts.
        var session = new LivePreviewSession(host, ids => journal.Add(ids.ToArray()));
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();

        session.Replace(new[] { (a, "a.xtp") }, a);
        session.Replace(new[] { (b, "b.xtp") }, b);
        // The window state is captured only once, before the first import, and the new palette is
        // imported and selected before the old one is removed.
        Assert.Equal(new[] { "capture", "import a.xtp", "select " + a, "import b.xtp", "select " + b, "remove " + a }, host.Calls);
        Assert.Equal(new[] { b }, journal.Last());

        // A failed import removes only this call's palettes; b stays loaded, so nothing is restored.
        host.Calls.Clear();
        host.FailingImports.Add("c.xtp");
        // The import failure comes out wrapped in an AggregateException.
        Assert.Throws<AggregateException>(() => session.Replace(new[] { (c, "c.xtp") }, c));
        // After c is removed, the palette that is still loaded, b, is selected again.
        Assert.Equal(new[] { "import c.xtp", "remove " + c, "select " + b }, host.Calls);
        Assert.True(session.IsActive);

        host.Calls.Clear();
        session.Stop();
        // Stop removes the remaining palettes and then restores the state captured at the start.
        Assert.Equal(new[] { "remove " + b, "restore" }, host.Calls);
        Assert.False(session.IsActive);
        // A stopped session refuses further Replace calls, even ones with no palettes.
        Assert.Throws<InvalidOperationException>(() => session.Replace(Array.Empty<(Guid, string)>(), a));
    }

    [Fact]
    public void Testing_the_palette_builds_it_and_stops_at_the_hosts_native_palette_manager()
    {
        using var world = new PidPaletteWorld();
        var symbols = PidProjectScanner.Scan().Symbols.ToDictionary(s => s.Key, StringComparer.OrdinalIgnoreCase);
        var controller = new LivePreviewController(world.Project.Folder, new IconRenderer());
        var config = BuilderConfigTests.Config(new Plant3DPidPaletteBuilder.Models.PaletteItemConfig { EntryKind = Plant3DPidPaletteBuilder.Models.PaletteEntryKind.Header, DisplayName = "Pumps" });

        // The tool palette DLL is reached by P/Invoke, which finds nothing here.
        var error = Assert.ThrowsAny<Exception>(() => controller.Update(config, symbols, config.Palettes[0].Id));
        // Any TypeLoadException or a subtype of it passes.
        Assert.IsAssignableFrom<TypeLoadException>(error);
        // The failed update leaves the controller inactive.
        Assert.False(controller.IsActive);
        var preview = Path.Combine(world.Project.Folder, "Related Files", "GarmeVia", "PID Palette Builder", "Live Preview");
        // Exactly one .xtp exists under Live Preview, so the palette was built before the native
        // call failed.
        var built = Directory.GetFiles(preview, "*.xtp", SearchOption.AllDirectories).Single();
        Assert.StartsWith("RK Preview ", Path.GetFileNameWithoutExtension(built));
        // Update does not change the config's group name.
        Assert.Equal("Test P&ID", config.PaletteGroup);
    }
}
