/*
 * Keeps the hosted WPF panel's colours in step with AutoCAD's COLORTHEME system variable. A
 * system-variable-change handler filters for COLORTHEME and queues ApplyAutoCadTheme on the
 * control's Dispatcher. That method reads the variable, picks a light or dark palette, and
 * replaces named brushes in the control's own Resources. The file also declares small helper types
 * and constants.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Plant3DDataManager.Models;

namespace Plant3DDataManager.UI;

public partial class DataManagerWindow : UserControl
{
    private static readonly string[] InitiallyHiddenIsoColumns =
    [
        "$IsoLocationPointStatus",
        "$IsoFloorSymbolStatus",
        "$IsoBreakPointStatus"
    ];

    private void OnSystemVariableChanged(object? sender, Autodesk.AutoCAD.ApplicationServices.SystemVariableChangedEventArgs e)
    {
        if (string.Equals(e.Name, "COLORTHEME", StringComparison.OrdinalIgnoreCase))
        {
            // Queued at Background priority, so the brushes are rebuilt later on the control's
            // Dispatcher thread rather than inside the AutoCAD event.
            Dispatcher.BeginInvoke(new Action(ApplyAutoCadTheme), DispatcherPriority.Background);
        }
    }

    private void ApplyAutoCadTheme()
    {
        bool isLightTheme;
        try
        {
            // Only a COLORTHEME value of 0 selects the light palette; any other integer selects
            // the dark one.
            isLightTheme = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("COLORTHEME")) == 0;
        }
        catch
        {
            // If reading or converting the variable throws, the light palette is used.
            isLightTheme = true;
        }

        SetBrush("DmChromeBrush", isLightTheme ? Color.FromRgb(0xE1, 0xE6, 0xEC) : Color.FromRgb(0xEE, 0xF1, 0xF4));
        SetBrush("DmPanelBrush", isLightTheme ? Color.FromRgb(0xF6, 0xF8, 0xFA) : Color.FromRgb(0xF8, 0xF9, 0xFA));
        SetBrush("DmSurfaceBrush", isLightTheme ? Color.FromRgb(0xE5, 0xE9, 0xEE) : Color.FromRgb(0xEC, 0xEF, 0xF3));
        // The inset brush is white in both themes.
        SetBrush("DmInsetBrush", Colors.White);
        SetBrush("DmBorderBrush", isLightTheme ? Color.FromRgb(0xAE, 0xB8, 0xC4) : Color.FromRgb(0xC3, 0xCB, 0xD5));
        SetBrush("DmGridLineBrush", isLightTheme ? Color.FromRgb(0xCC, 0xD4, 0xDE) : Color.FromRgb(0xD8, 0xDE, 0xE6));
        // From here on, each brush gets the same colour whatever the theme.
        SetBrush("DmTextBrush", Color.FromRgb(0x1F, 0x28, 0x33));
        SetBrush("DmMutedTextBrush", Color.FromRgb(0x52, 0x5C, 0x6A));
        SetBrush("DmAccentBrush", Color.FromRgb(0x1A, 0x6B, 0xB5));
        SetBrush("DmAccentHoverBrush", Color.FromRgb(0x15, 0x5A, 0x9A));
        SetBrush("DmWarningBrush", Color.FromRgb(0x9B, 0x3A, 0x25));
        SetBrush("DmEditableBrush", Color.FromRgb(0xE5, 0xF7, 0xEB));
        SetBrush("DmLockedBrush", Color.FromRgb(0xF1, 0xF4, 0xF7));
    }

    private void SetBrush(string key, Color color)
    {
        // Each call stores a new brush under the key, so elements that look the key up dynamically
        // switch to the new colour.
        Resources[key] = new SolidColorBrush(color);
    }

    private readonly record struct DefaultColumnOption(string Key, string Label);
    
    private readonly record struct StatusZoomRequest(DataManagerRow Row, string Field);

    /// <summary>
    /// Mutable counters exposed as public fields that start at zero and are meant to be incremented
    /// in place.
    /// </summary>
    private sealed class FieldStats
    {
        public int Count;
        public int EditableCount;
        public int LockedCount;
        public int TagCommandCount;
    }

    private static readonly TimeSpan StaleDataThreshold = TimeSpan.FromHours(1);
}
