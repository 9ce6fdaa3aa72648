using System;
using System.Linq;
using System.Reflection;

namespace Plant3DToolkit.Licensing
{
    /// <summary>
    /// The Plant 3D release year of the running host, from the host application's version
    /// (Application.Version: 24.3 is 2024, 25.0 is 2025, 25.1 is 2026, 26.0 is 2027).
    /// </summary>
    public static class Plant3DHostVersion
    {
        private static readonly string[] ApplicationTypeNames =
        {
            "Autodesk.AutoCAD.ApplicationServices.Core.Application",
            "Autodesk.AutoCAD.ApplicationServices.Application"
        };

        /// <summary>
        /// Null when the host's version cannot be read or is not a known release.
        /// </summary>
        public static int? GetCurrentYear()
        {
            var version = ReadHostVersion();
            if (version == null) return null;
            return (version.Major, version.Minor) switch
            {
                (24, 3) => 2024,
                (25, 0) => 2025,
                (25, 1) => 2026,
                (26, 0) => 2027,
                _ => null
            };
        }

        /// <summary>
        /// Reads the static Version property of the host's Application class by name, so a host
        /// without one (or a failing one) gives null.
        /// </summary>
        private static Version ReadHostVersion()
        {
            try
            {
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    foreach (var name in ApplicationTypeNames)
                    {
                        var type = assembly.GetType(name, false);
                        var property = type?.GetProperty("Version", BindingFlags.Public | BindingFlags.Static);
                        if (property?.GetValue(null) is Version version) return version;
                    }
                }
            }
            catch
            {
            }
            return null;
        }
    }
}
