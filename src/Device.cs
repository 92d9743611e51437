/*
 * Derives a stable per-machine identifier and keeps the session token on disk, encrypted for the
 * current Windows user. Hash starts from the machine GUID in the registry, or else a GUID saved in
 * the data folder, and returns a SHA-256 digest of it rather than the GUID itself. TokenStore
 * keeps the token in one file protected with DPAPI plus extra entropy.
 */
using System;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Linq;

namespace TaldeTec
{
    internal static class Device
    {
        private static string hash;

        public static string Hash
        {
            get
            {
                // Computed on first use and cached for the rest of the process.
                if (hash != null) return hash;
                string guid = null;
                try
                {
                    // The 64-bit registry view is requested explicitly, so a 32-bit process still
                    // reads the real machine GUID instead of a redirected key.
                    using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                                      .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                        if (k != null) guid = k.GetValue("MachineGuid") as string;
                }
                catch { }
                // The fallback order is the saved id file, then a new GUID written to that file so
                // later runs reuse it. If the write fails, the next run makes yet another id.
                if (string.IsNullOrEmpty(guid))
                {
                    string fallback = Path.Combine(AppInfo.DataDir, "device.id");
                    try { if (File.Exists(fallback)) guid = File.ReadAllText(fallback).Trim(); } catch { }
                    if (string.IsNullOrEmpty(guid))
                    {
                        guid = Guid.NewGuid().ToString();
                        try { File.WriteAllText(fallback, guid); } catch { }
                    }
                }
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] d = sha.ComputeHash(Encoding.UTF8.GetBytes("taldetec:" + guid));
                    // Yields 64 lowercase hex characters.
                    hash = string.Concat(d.Select(x => x.ToString("x2")));
                }
                return hash;
            }
        }

        public static string Name
        {
            get
            {
                string n = Environment.MachineName ?? "Windows PC";
                // Machine names longer than 60 characters are cut to their first 60.
                return n.Length > 60 ? n.Substring(0, 60) : n;
            }
        }
    }

    internal static class TokenStore
    {
        /// <summary>
        /// Passed as optional entropy, so Protect and Unprotect must use the same bytes.
        /// </summary>
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("TaldeTec.v2.session");

        private static string FilePath { get { return Path.Combine(AppInfo.DataDir, "session.bin"); } }

        public static string Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                // CurrentUser scope means only the same Windows user can decrypt. A missing,
                // corrupt or foreign file returns null, and callers get no token.
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Salt, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch { return null; }
        }

        public static void Save(string token)
        {
            // Unlike Load and Clear, this catches nothing, so write or encryption errors reach the
            // caller.
            byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Salt, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(FilePath, enc);
        }

        public static void Clear()
        {
            try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
        }
    }
}
