using Plant3DColorRules;

namespace Plant3DToolkit.UI
{
    /// <summary>The Color Rules' half of the display-tool check (built with 015).</summary>
    internal static partial class DisplayToolConflict
    {
        static partial void ColorRulesActive(ref bool active) => active = ColorRuleService.IsActive;

        static partial void TurnOffColorRules() => ColorRuleService.Off();
    }
}
