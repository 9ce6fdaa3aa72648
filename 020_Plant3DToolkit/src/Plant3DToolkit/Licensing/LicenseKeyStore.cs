using System;
using System.IO;

namespace Plant3DToolkit.Licensing
{
    /// <summary>
    /// Keeps the licence key in one file per user under local app data
    /// (%LOCALAPPDATA%\{appName}\license.key). Instances with the same appName share the key.
    /// </summary>
    public sealed class LicenseKeyStore
    {
        private readonly string _path;

        public LicenseKeyStore(string appName)
        {
            _path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                appName,
                "license.key");
        }

        public bool HasKey => !string.IsNullOrWhiteSpace(ReadKey());

        /// <summary>
        /// A missing or unreadable file gives null.
        /// </summary>
        public string ReadKey()
        {
            try
            {
                if (!File.Exists(_path)) return null;
                var key = File.ReadAllText(_path).Trim();
                return key.Length == 0 ? null : key;
            }
            catch
            {
                return null;
            }
        }

        public void SaveKey(string licenseKey)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, licenseKey.Trim());
        }

        public void DeleteKey()
        {
            if (File.Exists(_path)) File.Delete(_path);
        }
    }
}
