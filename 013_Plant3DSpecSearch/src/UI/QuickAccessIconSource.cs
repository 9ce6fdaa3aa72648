using System.Windows.Media;

namespace Plant3DSpecSearch.UI;

/// <summary>
/// The category icons of Spec Bar, drawn by the add-in's ribbon icon factory (024 configures it at
/// start). Until it is configured no icon is made.
/// </summary>
public static class QuickAccessIconSource
{
    private static Func<string, int, ImageSource>? _factory;

    /// <summary>Raised when the factory is set, so open palettes redraw their icons.</summary>
    public static event Action? Changed;

    public static bool IsConfigured => _factory is not null;

    public static void Configure(Func<string, int, ImageSource> factory)
    {
        _factory = factory;
        Changed?.Invoke();
    }

    /// <summary>Null before configuration or when the factory fails for the key.</summary>
    public static ImageSource? Create(string key, int size)
    {
        var factory = _factory;
        if (factory is null) return null;
        try { return factory(key, size); }
        catch { return null; }
    }
}
