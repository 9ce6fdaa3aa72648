// .NET 8 members that net48 and the Polyfill package lack, as C# 14 extension members (see DESIGN.md).
using System.IO;

namespace System
{
    internal static class DoubleConstantsCompatibility
    {
        extension(double)
        {
            public static double Pi => Math.PI;
            public static double Tau => 2 * Math.PI;
        }
    }

    internal static class MathTauCompatibility
    {
        extension(Math)
        {
            public static double Tau => 2 * Math.PI;
        }
    }

    internal static class PathCompatibility
    {
        extension(Path)
        {
            /// <summary>
            /// A path fixed to a drive or share: "C:\x", "\\server\share", or on Unix-like hosts a
            /// path from "/". "C:x" and "\x" are relative to a current drive or folder.
            /// </summary>
            public static bool IsPathFullyQualified(string path)
            {
                if (path is null) throw new ArgumentNullException(nameof(path));
                if (path.Length >= 2 && (path[0] == '\\' || path[0] == '/') && (path[1] == '\\' || path[1] == '/')) return true;
                if (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/')) return true;
                return Path.DirectorySeparatorChar == '/' && path.Length >= 1 && path[0] == '/';
            }
        }
    }
}
