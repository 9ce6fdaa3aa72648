/*
 * Decides whether a drawing kind can be created. It checks, in order, the effective stored
 * configuration, the name pattern, the plant project folders and the optional template file. Any
 * failed step, or any exception from resolving the project or checking the file, yields false.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Plant3DDrawingRegister.Config;
using Plant3DDrawingRegister.Core;

namespace Plant3DDrawingRegister;

public static class DrawingRegisterAvailability
{
    public static bool IsUserInterfaceEnabled => true;

    public static bool HasCompleteConfiguration(Document document, DrawingKind kind = DrawingKind.PnId)
    {
        var effective = DrawingRegisterConfigStore.LoadEffective(document);
        var config = effective?.For(kind);
        if (config is null || !config.Enabled) return false;
        // Only whether a pattern can be built matters here; its outputs are discarded.
        if (!DrawingNamePattern.TryCreate(config, out _, out _)) return false;

        try
        {
            var context = PlantProjectContext.Resolve(kind);
            if (context.Folders.Count == 0) return false;
            // A blank template path passes; only a path that names a missing file fails.
            if (!string.IsNullOrWhiteSpace(config.TemplatePath) && !File.Exists(config.TemplatePath))
                return false;
        }
        catch { return false; }

        return true;
    }

    /// <summary>
    /// Any stops at the first kind that passes, and each kind reloads the configuration.
    /// </summary>
    public static bool HasAnyCompleteConfiguration(Document document) =>
        Enum.GetValues<DrawingKind>().Any(kind => HasCompleteConfiguration(document, kind));
}
