/*
 * Holds the plugin's local settings: format version, last scope, window layout and per-scope
 * settings keyed by scope name without regard to case. It also holds the zoom and preview limits
 * that DataManagerSettingsStore normalizes against.
 */
using System.Collections.Generic;

using Plant3DDataManager.Models;

namespace Plant3DDataManager.Core;

/// <summary>
/// Local settings.
/// </summary>
internal sealed class DataManagerSettings
{
    public const int DefaultPreviewRowLimit = 250;
    public const double DefaultZoomFactor = 20;
    public const double MinZoomFactor = 2;
    public const double MaxZoomFactor = 100;

    public int Version { get; set; } = 2;

    public string LastScope { get; set; } = "";

    public WindowLayoutSettings Window { get; set; } = new();

    public Dictionary<string, ScopeSettings> Scopes { get; set; } = new(System.StringComparer.OrdinalIgnoreCase);

    public ScopeSettings For(ProjectScope scope)
    {
        // Creates and stores an empty entry under the scope's ToString text on first use, so
        // callers can change the returned object in place.
        string key = scope.ToString();
        if (!Scopes.TryGetValue(key, out ScopeSettings? existing))
        {
            existing = new ScopeSettings();
            Scopes[key] = existing;
        }

        return existing;
    }
}

internal sealed class ColumnLayoutSettings
{
    public string Key { get; set; } = "";

    public int DisplayIndex { get; set; }

    public double Width { get; set; }
}
