using System;
using System.Windows;

namespace Plant3DToolkit.UI
{
    /// <summary>
    /// The Clipper and the Color Rules both change how the model is drawn through display
    /// overrules, and the two overrules clash. Only one of them is on at a time: turning one on
    /// asks to turn the other off.
    /// </summary>
    /// <remarks>
    /// Each tool's half of the check lives with the tool (DisplayToolConflict.ColorRules.cs in 015,
    /// DisplayToolConflict.Clipper.cs in 019) and fills in the partial methods below; a tool that is
    /// not part of the add-in counts as off.
    /// </remarks>
    internal static partial class DisplayToolConflict
    {
        /// <summary>
        /// Asks, when the other display tool is on, whether to turn it off. Returns null when the
        /// user declines; otherwise an action that the caller runs once its own display is ready,
        /// and that turns the other tool off.
        /// </summary>
        /// <param name="markConfigured">
        /// True when the Color Rules are being configured as the model's display (the Clipper is
        /// the other tool); false when the Clipper is (the Color Rules are the other tool).
        /// </param>
        public static Action? Confirm(bool markConfigured)
        {
            bool otherActive = false;
            if (markConfigured)
                ClipperActive(ref otherActive);
            else
                ColorRulesActive(ref otherActive);
            if (!otherActive)
                return () => { };

            string message = markConfigured
                ? "Clipper is isolating part of the model. Color Rules cannot be shown while clipping is on.\n\n"
                    + "Turn clipping off and apply the Color Rules? Your box and saved views are retained."
                : "Color Rules are coloring the model. Clipper cannot clip while Color Rules are on.\n\n"
                    + "Turn the Color Rules off and apply the clipping?";
            if (!Ask(message))
                return null;

            return markConfigured
                ? () => TurnOffClipper()
                : () => TurnOffColorRules();
        }

        /// <summary>
        /// The question, in a method of its own: the message box is WPF, and a method that names a
        /// WPF type cannot run where WPF is missing (the stand-in host), even when the other tool is off.
        /// </summary>
        static bool Ask(string message) =>
            MessageBox.Show(message, "GarmeVia", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

        /// <summary>Sets active when the Clipper clips any drawing (019).</summary>
        static partial void ClipperActive(ref bool active);

        /// <summary>Turns clipping off in every drawing (019: ClipperService.RestoreAll).</summary>
        static partial void TurnOffClipper();

        /// <summary>Sets active when a color set is applied (015).</summary>
        static partial void ColorRulesActive(ref bool active);

        /// <summary>Turns the Color Rules off (015: ColorRuleService.Off).</summary>
        static partial void TurnOffColorRules();
    }
}
