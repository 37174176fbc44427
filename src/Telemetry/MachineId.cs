/*
 * Produces a per-machine identifier from the Windows MachineGuid registry value. The value is
 * upper-cased and hashed with SHA-256, and the first 8 bytes become 16 lowercase hex characters
 * after an "M", giving 17 characters. Any failure is logged and yields null.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Fennetec.Addin.SW.Telemetry
{
    /// <summary>
    /// Anonymous, stable per-machine identifier. Cached after the first read.
    /// Computed as SHA256(MachineGuid), first 8 bytes in hex, prefixed "M".
    /// </summary>
    public static class MachineId
    {
        /// <summary>
        /// Holds the computed id. Because null is never cached, a failed lookup is retried on every
        /// Get call.
        /// </summary>
        private static string _cached;

        public static string Get()
        {
            if (_cached != null) return _cached;
            _cached = Compute();
            return _cached;
        }

        private static string Compute()
        {
            try
            {
                // Hashed machine GUID
                string guid = ReadMachineGuid();
                if (string.IsNullOrEmpty(guid))
                {
                    Log.Warn("MachineId: MachineGuid not found");
                    return null;
                }

                using (var sha = SHA256.Create())
                {
                    // Upper-casing makes GUID strings that differ only in letter case hash to the
                    // same id.
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(guid.ToUpperInvariant()));
                    // Capacity 17: one prefix character plus two hex digits for each of the 8 hash
                    // bytes.
                    var sb = new StringBuilder("M".Length + 16);
                    sb.Append("M");
                    for (int i = 0; i < 8; i++)
                        sb.Append(hash[i].ToString("x2"));
                    return sb.ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Error($"MachineId: failed to compute: {ex.Message}");
                return null;
            }
        }

        private static string ReadMachineGuid()
        {
            // HKLM\SOFTWARE\Microsoft\Cryptography!MachineGuid
            using (var hklm = Microsoft.Win32.RegistryKey
                .OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
            using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                // Returns null when the key is missing or the value is not a string.
                return key?.GetValue("MachineGuid") as string;
            }
        }
    }
}
