/*
 * Supplies the palette's colors for AutoCAD's current theme. Each color property re-evaluates
 * IsDark, which reads COLORTHEME on every access, so colors follow a theme switch without any
 * caching. Some colors depend on the theme and others are fixed in both. The light-theme values
 * lean on Windows SystemColors where they can.
 */
using System;
using System.Drawing;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Plant3DQuickEdit.UI
{
    /// <summary>
    /// Reads AutoCAD's active UI theme via COLORTHEME and exposes the dark and light
    /// colors used by the palette. Falls back to light theme if the system variable
    /// can't be read.
    /// </summary>
    public static class ThemeHelper
    {
        /// <summary>
        /// Only a COLORTHEME value of 0 counts as dark, and every other value selects the light
        /// colors.
        /// </summary>
        public static bool IsDark
        {
            get
            {
                try
                {
                    // The system variable is read on each get, so a caller painting many cells
                    // reads it once per color access.
                    return Convert.ToInt32(Application.GetSystemVariable("COLORTHEME")) == 0;
                }
                catch { return false; }
            }
        }

        // ----- Base levels ------------------------------------------------
        public static Color Background => IsDark ? D(61, 72, 86) : SystemColors.Window;
        public static Color PanelColor => IsDark ? D(52, 62, 75) : D(240, 240, 240);
        /// <summary>
        /// HeaderColor is dark in both themes, which is why HeaderText can stay white.
        /// </summary>
        public static Color HeaderColor => IsDark ? D(42, 50, 61) : D(50, 50, 50);

        // ----- Section header ---------------------------------------------
        public static Color SectionHeaderBack => IsDark ? D(56, 67, 81) : D(230, 235, 241);
        public static Color SectionHeaderText  => IsDark ? Color.White : SystemColors.WindowText;

        // ----- Text -------------------------------------------------------
        public static Color TextColor => IsDark ? Color.White : SystemColors.WindowText;
        public static Color MutedText => IsDark ? D(186, 196, 207) : Color.Gray;
        /// <summary>
        /// This is white in both themes and is meant to sit on HeaderColor.
        /// </summary>
        public static Color HeaderText => Color.White;

        // ----- Grid -------------------------------------------------------
        public static Color GridLine => IsDark ? D(48, 57, 69) : D(220, 220, 220);
        public static Color AltRow => IsDark ? D(57, 68, 82) : D(248, 248, 248);
        /// <summary>
        /// In the dark theme this RGB equals AcquiredCell, so the two kinds of cell look the same
        /// there.
        /// </summary>
        public static Color ReadOnlyCell => IsDark ? D(67, 79, 94) : D(245, 245, 245);
        public static Color SelectionBack => IsDark ? D(0, 122, 204) : SystemColors.Highlight;
        /// <summary>
        /// This is white in both themes, to sit on SelectionBack.
        /// </summary>
        public static Color SelectionText => Color.White;

        // ----- Tab / Apply button ----------------------------------------
        public static Color AccentBackground => D(26, 107, 181);
        /// <summary>
        /// This is the hover shade used in place of AccentBackground.
        /// </summary>
        public static Color AccentBackgroundHover => D(21, 90, 154);
        public static Color AccentForeground => Color.White;

        // ----- Active row / Numbering ------------------------------------
        /// <summary>Accent border drawn around the active cell.</summary>
        public static Color ActiveCellBorder => D(77, 166, 255);
        /// <summary>Fill painted behind the active cell.</summary>
        public static Color ActiveCellFill => IsDark ? D(65, 88, 112) : D(232, 241, 251);
        /// <summary>"(varies)" label color.</summary>
        public static Color VariesColor => IsDark ? D(180, 186, 194) : Color.Gray;

        // ----- Flat toolbar / numbering buttons --------------------------
        public static Color ButtonBack => IsDark ? D(63, 73, 86) : SystemColors.Control;
        public static Color ButtonHoverBack => IsDark ? D(74, 86, 102) : D(229, 241, 251);
        public static Color ButtonText => IsDark ? Color.White : SystemColors.ControlText;

        public static Color EditorBack => IsDark ? D(49, 59, 72) : SystemColors.Window;

        // ----- Acquired property / Overridden cell -----------------------
        public static Color AcquiredCell => IsDark ? D(67, 79, 94) : D(230, 230, 245);
        public static Color AcquiredText => IsDark ? D(202, 210, 220) : D(100, 100, 130);
        public static Color OverriddenCell => IsDark ? D(111, 96, 42) : D(255, 255, 180);
        public static Color OverriddenText => IsDark ? Color.White : D(80, 70, 0);

        /// <summary>
        /// FromArgb with three components gives a fully opaque color. It would throw for a
        /// component outside 0–255, and every literal passed here is within that range.
        /// </summary>
        private static Color D(int r, int g, int b) => Color.FromArgb(r, g, b);
    }
}
