/*
 * Derives machine fingerprints as 64-character uppercase hex SHA-256 digests. The primary ID
 * hashes the Windows MachineGuid alone. The legacy ID hashes the MachineGuid, machine name and
 * user domain joined by "|", skipping blank parts. GetMachineIds returns both IDs without
 * duplicates, so a machine registered under either form can still be matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace Plant3DToolkit.Licensing
{
    public static class HardwareIdProvider
    {
        public static string GetMachineId()
        {
            string machineGuid = ReadMachineGuid();
            if (!string.IsNullOrWhiteSpace(machineGuid))
                return ComputeHash(machineGuid);

            // With no readable MachineGuid, the legacy hash covers only the machine name and
            // domain. In that case both IDs are equal, and GetMachineIds returns a single entry.
            return GetLegacyMachineId();
        }

        public static IReadOnlyList<string> GetMachineIds()
        {
            return new[] { GetMachineId(), GetLegacyMachineId() }
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        public static string GetLegacyMachineId()
        {
            string[] parts = new[] {
                ReadMachineGuid(),
                Environment.MachineName,
                Environment.UserDomainName
            };
            return ComputeHash(string.Join("|", parts.Where(p => !string.IsNullOrWhiteSpace(p))));
        }

        private static string ComputeHash(string value)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Any registry failure or missing value yields "" instead of an exception, which sends
        /// callers to the legacy path.
        /// </summary>
        private static string ReadMachineGuid()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Cryptography"))
                {
                    return key?.GetValue("MachineGuid")?.ToString()?.Trim() ?? "";
                }
            }
            catch { return ""; }
        }
    }
}
