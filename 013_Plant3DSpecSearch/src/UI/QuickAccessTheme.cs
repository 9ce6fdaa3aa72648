/*
 * Matches a control's Qa* brushes to the AutoCAD colour theme. Apply reads COLORTHEME, treats 1 as
 * light and anything else, including a failed read, as dark, swaps the light dictionary into or
 * out of the control's merged resources, then copies each Palette* resource it resolves into the
 * paired Qa* key. Attach applies once and returns a shared disposable whose Dispose does nothing.
 */
using System.Globalization;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;

namespace Plant3DSpecSearch.UI;

internal static class QuickAccessTheme
{
    private static readonly string AssemblyName = typeof(QuickAccessTheme).Assembly.GetName().Name!;
    private static readonly Uri LightThemeUri = new(
        $"/{AssemblyName};component/UI/QuickAccessClipperLightTheme.xaml",
        UriKind.Relative);

    public static IDisposable Attach(FrameworkElement control)
    {
        Apply(control);
        return EmptySubscription.Instance;
    }

    public static void Apply(FrameworkElement control)
    {
        var light = false;
        try
        {
            var value = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("COLORTHEME");
            light = Convert.ToInt32(value, CultureInfo.InvariantCulture) == 1;
        }
        catch
        {
        }

        // Walking backwards lets RemoveAt run without skipping entries, and removing every copy
        // first keeps repeated calls from stacking the light dictionary.
        for (var index = control.Resources.MergedDictionaries.Count - 1; index >= 0; index--)
            if (control.Resources.MergedDictionaries[index].Source == LightThemeUri)
                control.Resources.MergedDictionaries.RemoveAt(index);

        if (light)
            control.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = LightThemeUri });

        // FindResource throws when a key is missing, so in the dark case every Palette* key must
        // resolve from the control's remaining dictionaries or its ancestors.
        object LightStyle(string key) => control.FindResource(key);

        (string QuickKey, string LightKey)[] paletteBindings =
        {
            ("QaBackground", "PaletteBackground"),
            ("QaSurface", "PaletteChrome"),
            ("QaInputBackground", "PaletteChrome"),
            ("QaListBackground", "PaletteChrome"),
            ("QaText", "PaletteText"),
            ("QaMuted", "PaletteMuted"),
            ("QaBorder", "PaletteBorder"),
            ("QaHover", "PaletteHover"),
            ("QaSelected", "PaletteSelected"),
            ("QaAccent", "PaletteFocus"),
            ("QaListSelected", "PalettePressed"),
            ("QaListSelectedText", "PaletteText"),
            ("QaCheckBackground", "PaletteChrome"),
            ("QaCheckBorder", "PaletteBorder"),
            ("QaCheckMark", "PaletteText"),
            ("QaInputText", "PaletteText"),
            ("QaArrow", "PaletteMuted")
        };
        // The resolved objects are stored directly, not linked, so a later theme switch shows only
        // after Apply runs again.
        foreach (var binding in paletteBindings)
            control.Resources[binding.QuickKey] = LightStyle(binding.LightKey);
    }

    private sealed class EmptySubscription : IDisposable
    {
        public static EmptySubscription Instance { get; } = new();
        public void Dispose()
        {
        }
    }
}
