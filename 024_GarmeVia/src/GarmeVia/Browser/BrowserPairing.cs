#nullable enable
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace GarmeVia
{
    /// <summary>
    /// The connection key that pairs the browser extension with this Plant session. The key is made
    /// here, kept in one file per Windows user, and sent by the extension with every request to
    /// BrowserBridgeServer. It is independent of the licence: reading it never touches licence state.
    /// </summary>
    internal static class BrowserPairing
    {
        private const string ApplicationName = "GarmeVia";
        private static readonly object SyncRoot = new();
        private static string? _key;

        private static string KeyPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ApplicationName,
            "browser-connection.key");

        /// <summary>
        /// The current key; the first read makes one when none is stored yet. 014's settings window
        /// reads it by reflection to show and copy it.
        /// </summary>
        public static string Key
        {
            get
            {
                lock (SyncRoot)
                {
                    if (_key != null) return _key;
                    try
                    {
                        if (File.Exists(KeyPath))
                        {
                            string stored = File.ReadAllText(KeyPath).Trim();
                            if (IsWellFormed(stored)) return _key = stored;
                        }
                    }
                    catch (Exception ex)
                    {
                        ToolkitLog.Error("Browser connection key read", ex);
                    }
                    return _key = CreateAndStoreLocked();
                }
            }
        }

        /// <summary>
        /// Writes the key and the pairing steps to the command line. With resetKey a new key
        /// replaces the old one, so a browser paired with the old key is refused from now on.
        /// </summary>
        public static void Show(bool resetKey)
        {
            string key;
            if (resetKey)
            {
                lock (SyncRoot)
                    key = _key = CreateAndStoreLocked();
            }
            else
            {
                key = Key;
            }

            var editor = Application.DocumentManager.MdiActiveDocument?.Editor;
            if (editor == null) return;
            if (resetKey)
                editor.WriteMessage("\nA new browser connection key was created. Browsers paired with the old key are disconnected.");
            editor.WriteMessage("\nBrowser connection key: " + key);
            editor.WriteMessage("\nPaste the key in the ACC Bridge extension and click Pair.");
            editor.WriteMessage($"\nBrowser connection: {BrowserBridgeServer.Endpoint} ({(BrowserBridgeServer.IsRunning ? "running" : "stopped")})\n");
        }

        /// <summary>
        /// Compares in constant time, so the reply time tells nothing about how much of a guessed
        /// key was right.
        /// </summary>
        internal static bool Matches(string? candidate)
        {
            if (string.IsNullOrEmpty(candidate)) return false;
            byte[] expected = Encoding.UTF8.GetBytes(Key);
            byte[] actual = Encoding.UTF8.GetBytes(candidate!.Trim());
            int difference = expected.Length ^ actual.Length;
            for (int i = 0; i < expected.Length; i++)
                difference |= expected[i] ^ (i < actual.Length ? actual[i] : 0);
            return difference == 0;
        }

        private static bool IsWellFormed(string key)
        {
            if (key.Length != 64) return false;
            foreach (char c in key)
                if (!Uri.IsHexDigit(c)) return false;
            return true;
        }

        /// <summary>
        /// 32 random bytes as 64 hex digits. A key that cannot be stored still serves this session.
        /// </summary>
        private static string CreateAndStoreLocked()
        {
            byte[] bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            string key = BitConverter.ToString(bytes).Replace("-", "");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
                File.WriteAllText(KeyPath, key);
            }
            catch (Exception ex)
            {
                ToolkitLog.Error("Browser connection key write", ex);
            }
            return key;
        }
    }
}
