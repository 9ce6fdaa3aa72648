/*
 * Registers one right-click menu extension for every AutoCAD entity, whose items send navigation
 * commands to the active document. AddContextMenu builds the menu once and records the class and
 * menu pair in _objectMenus. RemoveContextMenu unregisters each recorded pair and empties the
 * list, so the two can be called in turn again. Each time the menu pops up, its items are rebuilt
 * from texts supplied by Plant3DDataManager.Commands, and any item whose text is null or blank is
 * left out.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Plant3DDataManager;

namespace GarmeVia.ContextMenu;

internal static class ContextMenuSetup
{
    /// <summary>
    /// Holds the class and menu pairs that were actually registered; a non-empty list is what marks
    /// the menu as already added.
    /// </summary>
    private static readonly List<(RXClass Class, ContextMenuExtension Menu)> _objectMenus = [];

    public static void AddContextMenu()
    {
        // Returning early keeps repeated calls from registering a second extension on the same
        // class.
        if (_objectMenus.Count > 0)
            return;

        try
        {
            AddObjectMenu(RXObject.GetClass(typeof(Autodesk.AutoCAD.DatabaseServices.Entity)));
        }
        catch
        {
            // If looking up the entity class throws, this unregisters and forgets anything already
            // recorded, so the list never holds a half-finished setup.
            RemoveContextMenu();
        }
    }

    public static void RemoveContextMenu()
    {
        foreach (var (runtimeClass, menu) in _objectMenus)
        {
            try
            {
                // Each removal is caught on its own, so one failing pair does not stop the rest
                // from being removed or the list from being cleared.
                Application.RemoveObjectContextMenuExtension(runtimeClass, menu);
            }
            catch
            {
            }
        }

        _objectMenus.Clear();
    }

    private static void AddObjectMenu(RXClass runtimeClass)
    {
        if (runtimeClass == null)
            return;

        try
        {
            var menu = CreateMenu();
            Application.AddObjectContextMenuExtension(runtimeClass, menu);
            // The pair is recorded only after registration succeeds, so RemoveContextMenu never
            // tries to remove a menu that was never added.
            _objectMenus.Add((runtimeClass, menu));
        }
        catch
        {
        }
    }

    private static ContextMenuExtension CreateMenu()
    {
        var menu = new ContextMenuExtension
        {
            Title = Plant3DDataManager.Commands.GetCrossNavigationContextMenuText() ?? ""
        };

        // The empty text is only a placeholder; UpdateMenuItems sets the real text before the item
        // is shown.
        var crossNavigate = new MenuItem("");
        crossNavigate.Click += RunCrossNavigation;
        var interactiveHtml = new MenuItem("Find in Interactive html");
        interactiveHtml.Click += RunInteractiveHtmlNavigation;
        var externalLink = new MenuItem("Find documentation");
        externalLink.Click += RunExternalLinkNavigation;

        // The items are refreshed on every popup so they follow the current texts; the direct call
        // fills the menu before its first popup.
        menu.Popup += (_, _) => UpdateMenuItems(menu, crossNavigate, interactiveHtml, externalLink);
        UpdateMenuItems(menu, crossNavigate, interactiveHtml, externalLink);

        return menu;
    }

    private static void UpdateMenuItems(
        ContextMenuExtension menu,
        MenuItem crossNavigate,
        MenuItem interactiveHtml,
        MenuItem externalLink)
    {
        // Items are re-added in a fixed order, and the title becomes the first non-blank text. For
        // example, a blank cross-navigation text with an HTML text of "Find X" gives the title
        // "Find X" and one item. If all three texts are blank, the menu has no items and keeps its
        // previous title.
        menu.MenuItems.Clear();
        var crossNavigation = Plant3DDataManager.Commands.GetCrossNavigationContextMenuText();
        var htmlNavigation = Plant3DDataManager.Commands.GetInteractiveHtmlContextMenuText();
        var externalLinkMenuText = Plant3DDataManager.Commands.GetExternalLinkContextMenuText();

        if (!string.IsNullOrWhiteSpace(crossNavigation))
        {
            menu.Title = crossNavigation;
            crossNavigate.Text = crossNavigation;
            menu.MenuItems.Add(crossNavigate);
        }

        if (!string.IsNullOrWhiteSpace(htmlNavigation))
        {
            if (menu.MenuItems.Count == 0)
                menu.Title = htmlNavigation;
            interactiveHtml.Text = htmlNavigation;
            menu.MenuItems.Add(interactiveHtml);
        }

        if (!string.IsNullOrWhiteSpace(externalLinkMenuText))
        {
            if (menu.MenuItems.Count == 0)
                menu.Title = externalLinkMenuText;
            externalLink.Text = externalLinkMenuText;
            menu.MenuItems.Add(externalLink);
        }
    }

    /// <summary>
    /// The trailing space ends the command input, so the command runs instead of waiting on the
    /// command line.
    /// </summary>
    private static void RunCrossNavigation(object? sender, EventArgs e) =>
        SendCommand("P3DCROSSNAV_FIND ");

    private static void RunInteractiveHtmlNavigation(object? sender, EventArgs e) =>
        SendCommand("P3DINTERACTIVEHTML_FIND ");

    private static void RunExternalLinkNavigation(object? sender, EventArgs e) =>
        SendCommand("P3DEXTERNALLINK_OPEN ");

    /// <summary>
    /// With no active document nothing is sent; otherwise the string is queued with activation and
    /// without echoing it on the command line.
    /// </summary>
    private static void SendCommand(string command) =>
        Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(command, true, false, false);
}
