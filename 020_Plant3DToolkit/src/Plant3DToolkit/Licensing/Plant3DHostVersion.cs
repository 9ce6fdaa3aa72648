using System;

namespace Plant3DToolkit.Licensing
{
    /// <summary>
    /// The Plant 3D release year of the running host, from the host application's version
    /// (Application.Version: 24.3 is 2024, 25.0 is 2025, 25.1 is 2026, 26.0 is 2027).
    /// </summary>
    public static class Plant3DHostVersion
    {
        /// <summary>
        /// Null when the host's version cannot be read or is not a known release.
        /// </summary>
        public static int? GetCurrentYear()
        {
            Version version;
            try
            {
                version = Autodesk.AutoCAD.ApplicationServices.Core.Application.Version;
            }
            catch
            {
                return null;
            }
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
    }
}
