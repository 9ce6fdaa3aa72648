/*
 * Gives ribbon items help links and opens the matching guide topic when key code 0x70 is pressed
 * while one of their tooltips is showing. Attach turns plain-string tooltips into RibbonToolTip
 * objects and computes a help Uri from the item id. It records each tooltip with its Uri in
 * Sources and subscribes the event handlers once. OnOpened and OnClosed track the Uri of the
 * visible tooltip in currentSource. OnMessage launches that Uri on key-down and swallows the
 * following key-up and help messages for a time window. Shutdown unsubscribes and resets the
 * shared state.
 */
using System.Reflection;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Internal.Windows;
using Autodesk.Windows;
using System.Windows.Threading;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DToolkit.UI;

internal static class RibbonContextHelp
{
    /// <summary>
    /// The weak table lets tooltips be collected without their entries keeping them alive.
    /// </summary>
    private static readonly ConditionalWeakTable<RibbonToolTip, Uri> Sources = new();
    private static bool subscribed;
    private static Uri? currentSource;
    /// <summary>
    /// Key-up and help messages arriving before this time are swallowed; MinValue means nothing is
    /// suppressed.
    /// </summary>
    private static DateTime suppressHelpUntil = DateTime.MinValue;

    internal static void AttachPartialGuide(RibbonControl ribbon)
    {
        foreach (var tab in ribbon.Tabs)
        foreach (var panel in tab.Panels)
        {
            if (panel.Source == null)
                continue;

            foreach (var item in panel.Source.Items)
                AttachPartialGuideItem(item);
        }
    }

    private static void AttachPartialGuideItem(RibbonItem item)
    {
        // Matches any command item whose parameter contains this command name, ignoring case, and
        // gives it a fixed user-guide tooltip.
        if (item is RibbonCommandItem command &&
            command.CommandParameter?.ToString()?.IndexOf("P3DUTIL_USERGUIDE", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            item.ToolTip = new RibbonToolTip
            {
                Title = "GarmeVia User Guide",
                Content = "Open the GarmeVia user guide with a walkthrough of every tool.",
                IsHelpEnabled = true
            };
            // Attach assigns a topic from the item id and subscribes the handlers; the next lines
            // then override that topic with the user-guide topic.
            Attach(item);
            item.HelpSource = Source("user-guide");
            // Remove comes before Add because ConditionalWeakTable.Add throws when the key is
            // already present.
            Sources.Remove((RibbonToolTip)item.ToolTip);
            Sources.Add((RibbonToolTip)item.ToolTip, item.HelpSource);
        }

        if (item is RibbonListButton list)
        {
            foreach (var child in list.Items)
                AttachPartialGuideItem(child);
        }

        if (item is RibbonRowPanel row)
        {
            foreach (var child in row.Items)
                AttachPartialGuideItem(child);
        }
    }

    internal static void Attach(RibbonItem item)
    {
        if (item is RibbonSeparator)
            return;

        if (item.ToolTip is string text)
        {
            // Text split at its first blank line becomes title and body, so "Pipes\n\nEdit pipes"
            // gives the title "Pipes". Text with no blank line becomes the body, and the title
            // comes from the item text with newlines replaced by spaces.
            var parts = text.Split(new[] { "\n\n" }, 2, StringSplitOptions.None);
            item.ToolTip = new RibbonToolTip
            {
                Title = parts.Length == 2 ? parts[0] : (item.Text ?? "GarmeVia").Replace("\n", " "),
                Content = parts.Length == 2 ? parts[1] : text,
                IsHelpEnabled = true
            };
        }

        item.HelpSource = Source(item.Id ?? "");
        item.HelpTopic = "";
        if (item.ToolTip is RibbonToolTip tip)
        {
            tip.IsHelpEnabled = true;
            Sources.Remove(tip);
            Sources.Add(tip, item.HelpSource);
            // The handlers are subscribed only on the first tooltip, however many items are
            // attached.
            if (!subscribed)
            {
                ComponentManager.ToolTipOpened += OnOpened;
                ComponentManager.ToolTipClosed += OnClosed;
                Application.PreTranslateMessage += OnMessage;
                subscribed = true;
            }
        }

        if (item is RibbonListButton list)
        {
            foreach (var child in list.Items)
                Attach(child);
        }

        if (item is RibbonRowPanel row)
        {
            foreach (var child in row.Items)
                Attach(child);
        }
    }

    internal static void Shutdown()
    {
        if (!subscribed)
            return;
        ComponentManager.ToolTipOpened -= OnOpened;
        ComponentManager.ToolTipClosed -= OnClosed;
        Application.PreTranslateMessage -= OnMessage;
        currentSource = null;
        suppressHelpUntil = DateTime.MinValue;
        subscribed = false;
    }

    private static void OnOpened(object? sender, EventArgs args)
    {
        currentSource = null;
        // Clearing first means a tooltip with no known Uri leaves nothing for the key handler to
        // open.
        if (sender is not ToolTip tooltip || tooltip.Content is not RibbonToolTip item)
            return;
        if (Sources.TryGetValue(item, out var source))
            currentSource = source;
        else if (string.Equals(item.Command?.ToString()?.Trim(), "P3DUTIL_USERGUIDE", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(item.Title, "GarmeVia User Guide", StringComparison.Ordinal))
            currentSource = Source("user-guide");
    }

    private static void OnClosed(object? sender, EventArgs args) =>
        currentSource = null;

    private static void OnMessage(object? sender, PreTranslateMessageEventArgs args)
    {
        const uint KeyDown = 0x0100;
        const uint KeyUp = 0x0101;
        const uint Help = 0x004D;

        // After a handled key-down, the key-up and help messages inside the window are marked
        // handled so the host does not act on them as well.
        if (args.Message.message == KeyUp &&
            args.Message.wParam.ToInt64() == 0x70 &&
            DateTime.UtcNow < suppressHelpUntil)
        {
            args.Handled = true;
            return;
        }

        if (args.Message.message == Help && DateTime.UtcNow < suppressHelpUntil)
        {
            args.Handled = true;
            return;
        }

        if (args.Message.message != KeyDown || args.Message.wParam.ToInt64() != 0x70)
            return;

        // With no tooltip showing, suppression is cleared and the key is left for the host to
        // handle.
        if (currentSource == null)
        {
            suppressHelpUntil = DateTime.MinValue;
            return;
        }
        if (args.Handled)
            return;
        // The window is set before launching and reset to MinValue on any failure, so later
        // presses are not swallowed.
        suppressHelpUntil = DateTime.UtcNow.AddSeconds(30);
        args.Handled = true;
        try
        {
            var target = currentSource;
            if (target.IsFile)
            {
                // For a local guide, a per-topic page is preferred when it exists. For example,
                // .../USER_GUIDE.html#tags becomes .../HelpTopics/tags.html; otherwise the guide
                // with its fragment is used.
                var file = Path.Combine(
                    Path.GetDirectoryName(target.LocalPath) ?? "",
                    "HelpTopics",
                    target.Fragment.TrimStart('#') + ".html");
                if (File.Exists(file))
                    target = new Uri(file);
            }
            var address = target.AbsoluteUri;
            // Starting the process is queued at Background priority, so this message handler
            // returns before the browser launch runs.
            Dispatcher.CurrentDispatcher.BeginInvoke(
                DispatcherPriority.Background,
                () =>
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
                    }
                    catch (Exception)
                    {
                        suppressHelpUntil = DateTime.MinValue;
                    }
                });
        }
        catch (Exception)
        {
            suppressHelpUntil = DateTime.MinValue;
            // On failure the message is unmarked so the host processes the key normally.
            args.Handled = false;
        }
    }

    private static Uri Source(string id)
    {
        var topic = Topic(id);
        var assembly = typeof(RibbonContextHelp).Assembly;
        var folder = Path.GetDirectoryName(assembly.Location);
        var guide = Path.Combine(folder ?? "", "USER_GUIDE.html");
        // A guide file beside the assembly is preferred; otherwise a web address with the same
        // topic fragment is used.
        return File.Exists(guide)
            ? new Uri(new Uri(guide).AbsoluteUri + "#" + topic)
            : new Uri("https://garmevia.example/quick-guide/#" + topic);
    }

    /// <summary>
    /// The first matching substring wins, so order matters. "pipeline-spec" reaches "spec" and
    /// gives pipe-specs before the weld test, and "tag-sync" gives data-bridge before the tag test.
    /// </summary>
    private static string Topic(string id)
    {
        id = id.ToLowerInvariant();
        if (id.Contains("basket") || id.Contains("cabletray")) return "cable-basket";
        if (id.Contains("data-validator")) return "data-validator";
        if (id.Contains("data-manager")) return "data-manager";
        if (id.Contains("bridge") || id.Contains("sync")) return "data-bridge";
        if (id.Contains("tag")) return "tags";
        if (id.Contains("quick-properties")) return "quick-edit";
        if (id.Contains("symbol-browser") || id.Contains("palette-builder")) return "symbol-browser";
        if (id.Contains("connector") || id.Contains("pid-link")) return "connectors";
        if (id.Contains("spec")) return "pipe-specs";
        if (id.Contains("weld") || id.Contains("pipeline") || id.Contains("iso")) return "weld-manager";
        if (id.Contains("drawing") || id.Contains("revision")) return "drawing-register";
        if (id.Contains("user-guide") || id.Contains("license")) return "start";
        return "utilities";
    }
}
