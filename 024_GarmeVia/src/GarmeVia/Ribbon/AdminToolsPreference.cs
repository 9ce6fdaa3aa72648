/*
 * Remembers which of two admin-tool commands the Ribbon last showed, per project and per Windows
 * user, in a small JSON sidecar file. Load reads the sidecar once per project path and caches the
 * result. Get and Remember both go through that cache, and Remember writes back through a
 * temporary file. If a sidecar cannot be read or validated, the default is used in memory and
 * every later write for that project is blocked for the rest of the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarmeVia.Ribbon
{
    /// <summary>
    /// Interface-only ribbon state, kept per project and per user.
    /// It never participates in drawing state.
    /// </summary>
    internal static class AdminToolsPreference
    {
        internal const string DefaultCommand = "RKPIDBROWSER";

        /// <summary>
        /// Maps aliases onto the two canonical commands, ignoring case: "rksymbolbrowser" gives
        /// RKPIDBROWSER, "RKP3DPIDPALETTE" gives RKPIPALLETTEBUILDER, and anything unknown gives
        /// null, which callers treat as invalid.
        /// </summary>
        internal static string Normalize(string command)
            => command.ToUpperInvariant() switch
            {
                DefaultCommand or "RKSYMBOLBROWSER" => DefaultCommand,
                "RKPIPALLETTEBUILDER" or "RKP3DPIDPALETTE" or "RKPIDPALETTEFROMSELECTION" => "RKPIPALLETTEBUILDER",
                _ => null,
            };

        private static string FilePath(string projectPath)
        {
            using SHA256 sha = SHA256.Create();
            string user = Environment.UserDomainName + "\\" + Environment.UserName;
            string sidecar = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(user))).Replace("-", "").Substring(0, 16);
            return Path.Combine(projectPath, "Related Files", "GarmeVia", "Ribbon", sidecar + ".user.json");
        }

        private sealed class State
        {
            public int Version { get; set; } = 1;
            public string Command { get; set; } = DefaultCommand;
            /// <summary>
            /// Held in memory only, so the flag set by a failed read is never written into the
            /// file.
            /// </summary>
            [JsonIgnore]
            public bool CanSave { get; set; } = true;
        }

        /// <summary>
        /// Keyed by project path ignoring case, so differently cased spellings of one path share a
        /// single state.
        /// </summary>
        private static readonly Dictionary<string, State> States = new(StringComparer.OrdinalIgnoreCase);

        private static State Load(string projectPath)
        {
            if (States.TryGetValue(projectPath, out State state))
                return state;

            state = new State();
            try
            {
                string path = FilePath(projectPath);
                // An empty project path means there is no project folder, so nothing is read and
                // the default stays.
                if (projectPath.Length != 0 && File.Exists(path))
                {
                    State stored = JsonSerializer.Deserialize<State>(File.ReadAllText(path))
                        ?? throw new InvalidDataException();
                    // Only version 1 with a recognised command is accepted. A missing command
                    // becomes "", so Normalize returns null instead of being handed null.
                    string command = stored.Version == 1
                        && Normalize(stored.Command ?? "") is { } normalized
                            ? normalized
                            : throw new InvalidDataException();
                    state.Command = command;
                }
            }
            catch
            {
                // An unreadable sidecar must never replace or reset a newer
                // lock-holder's preference. Use the safe default in memory only.
                state.CanSave = false;
            }

            // Cached even after a failed read, so the file is not read again this session.
            States[projectPath] = state;
            return state;
        }

        internal static string Get(string projectPath) => Load(projectPath).Command;

        internal static void Remember(string projectPath, string command)
        {
            if (Normalize(command) is not { } normalized)
                return;

            State state = Load(projectPath);
            // The in-memory choice changes even when the write below is skipped, so Get returns it
            // for the rest of the session.
            state.Command = normalized;
            if (projectPath.Length == 0 || !state.CanSave)
                return;

            string path = FilePath(projectPath);
            // The unique temporary name keeps two writers from sharing one temp file. The content
            // is written in full before it takes the real file's place.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // This preference sidecar lives under the project's Related Files folder.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(temp, JsonSerializer.Serialize(state));
                if (File.Exists(path))
                    File.Replace(temp, path, path + ".bak");
                else
                    File.Move(temp, path);
            }
            catch
            {
                // This is a low-value interface preference. Never let a lock,
                // permission or network-share failure disturb drawing work.
            }
            finally
            {
                // Deletes the temp file only when the replace or move left it behind.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch { }
            }
        }
    }
}
