using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TaldeTec
{
    /// <summary>
    /// What update.json says is available, and whether it may be installed from here.
    /// </summary>
    internal class UpdateInfo
    {
        /// <summary>
        /// Every field starts empty, so the Length checks never see null.
        /// </summary>
        public string Latest = string.Empty, MinSupported = string.Empty, DownloadUrl = string.Empty, Sha256 = string.Empty, NotesUrl = string.Empty;

        // Newer than this build, and the address/hash came from checkup.example.
        public bool Available { get { return Latest.Length > 0 && AppInfo.CompareVersions(Latest, AppInfo.Version) > 0 && Installable; } }

        // This build is too old to be supported any more. Set by hand in update.json.
        public bool Required { get { return MinSupported.Length > 0 && AppInfo.CompareVersions(AppInfo.Version, MinSupported) < 0; } }

        // Never true off the publisher's domain: update.json is fetched over HTTPS too,
        // but "the file we were pointed at is signed" only means something if the pointer itself is trusted.
        public bool Installable { get { return Updater.AllowedUrl(DownloadUrl) && Updater.IsSha256(Sha256); } }

        /// <summary>
        /// A null config or missing Update section yields empty fields, so Available, Required and
        /// Installable are all false.
        /// </summary>
        public static UpdateInfo From(SiteConfig config)
        {
            var u = config == null ? null : config.Update;
            return new UpdateInfo
            {
                Latest = J.S(u, "latestVersion", string.Empty).Trim(),
                MinSupported = J.S(u, "minSupportedVersion", string.Empty).Trim(),
                DownloadUrl = J.S(u, "downloadUrl", string.Empty).Trim(),
                Sha256 = J.S(u, "sha256", string.Empty).Trim().ToLowerInvariant(),
                NotesUrl = J.S(u, "releaseNotesUrl", string.Empty).Trim(),
            };
        }
    }

    /// <summary>
    /// Download then run of a signed build. Nothing here acts on its own; the UI asks and, after a progress prompt, runs it.
    /// </summary>
    internal static class Updater
    {
        // Where updates are allowed to come from. Nothing else: update.json is fetched over HTTPS
        // too, so without this check a compromised or impersonated site could point the app at
        // anywhere it likes.
        public static bool AllowedUrl(string url)
        {
            // On the test site anything under that site is accepted, so that a test install can be
            // pointed at the previous release and walked through updating.
            return AllowedUrl(url, AppInfo.IsTestSite ? AppInfo.Site : null);
        }

        /// <summary>
        /// With a test site, only URLs under that site with a trailing "/" pass, so a host that
        /// merely starts with the site name fails.
        /// </summary>
        internal static bool AllowedUrl(string url, string testSite)
        {
            Uri u;
            if (!Uri.TryCreate(url ?? string.Empty, UriKind.Absolute, out u)) return false;
            if (testSite != null) return url.StartsWith(testSite + "/", StringComparison.Ordinal);
            // The host must match exactly, over https, and the path must end in .exe.
            return u.Scheme == "https" && (u.Host == "checkup.example" || u.Host == "www.checkup.example") && u.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts lowercase hex only, which is why From lowercases the published hash.
        /// </summary>
        public static bool IsSha256(string s) { return s != null && s.Length == 64 && s.All(delegate(char c) { return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'); }); }

        public static string FileSha256(string path)
        {
            using (SHA256 h = SHA256.Create())
            using (FileStream f = File.OpenRead(path)) return string.Concat(h.ComputeHash(f).Select(delegate(byte b) { return b.ToString("x2"); }));
        }

        /// <summary>Downloads the update and returns where it landed, or throws. Nothing is launched from here.</summary>
        public static string DownloadAndVerify(UpdateInfo info, Action<int> progress, Func<bool> cancelled)
        {
            if (!info.Installable) throw new InvalidOperationException("This update can't be installed from the app. Download it from checkup.example instead.");
            // Clear out anything an earlier attempt left behind first, otherwise the folder
            // grows by one installer every time someone retries a failed update.
            string dir = AppInfo.Sub("update");
            // Files that can't be deleted, such as locked ones, are left in place and the download
            // goes ahead.
            foreach (string old in Directory.GetFiles(dir)) { try { File.Delete(old); } catch { } }
            // Safe keeps only letters, digits, dots and dashes, so the version can't add path
            // separators to the file name.
            string dest = Path.Combine(dir, "TaldeTec-Setup-" + Safe(info.Latest) + ".exe");
            string err = Api.Download(info.DownloadUrl, dest, progress, cancelled);
            // Api.Download returns null on success, "cancelled" when stopped, and otherwise an
            // error message.
            if (err == "cancelled") throw new OperationCanceledException();
            if (err != null) throw new InvalidOperationException(err + " Check your internet connection and try again.");
            // Check against what the server said the file is supposed to hash to, not just that
            // Authenticode is happy with it. The signature check only looks for a name like "Rowan Pellbrook",
            // so on its own any installer signed with a certificate carrying that name would pass.
            string actual = FileSha256(dest);
            // A file whose hash doesn't match is deleted before throwing, so it is never returned.
            if (actual != info.Sha256) { TryDelete(dest); throw new InvalidOperationException("The downloaded update didn't match the version published on checkup.example, so it wasn't installed."); }
            // A test site serves the previous *public* release, which isn't signed by the publisher,
            // so the signature check can't apply there. The hash check above already proves the exact
            // file that was published is what arrived.
            string why;
            if (!AppInfo.IsTestSite && !SignedByPublisher(dest, out why)) { TryDelete(dest); throw new InvalidOperationException("The downloaded update isn't signed by Rowan Pellbrook (" + why + "), so it wasn't installed."); }
            // Only a file that passed every check above is returned.
            return dest;
        }

        /// <summary>Runs the installer <b>elevated</b>, and only elevated.</summary>
        public static void Launch(string installer)
        {
            // Elevated, not a silent downgrade if the prompt is declined: the installer writes into
            // the install directory, which is read-only to a normal process once it lives under
            // Program Files.
            Process.Start(new ProcessStartInfo { FileName = installer, Arguments = "/S /RELAUNCH", UseShellExecute = true, Verb = "runas" });
        }

        private static string Safe(string v) { return new string((v ?? string.Empty).Where(delegate(char c) { return char.IsLetterOrDigit(c) || c == '.' || c == '-'; }).ToArray()); }

        private static void TryDelete(string p) { try { File.Delete(p); } catch { } }

        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>True only if the file carries a valid Authenticode signature whose certificate says "Rowan Pellbrook".</summary>
        public static bool SignedByPublisher(string path, out string why)
        {
            why = string.Empty;
            int result = VerifyTrust(path);
            // Any nonzero result counts as failure, including the -1 returned when the call itself
            // throws.
            if (result != 0) { why = "Windows couldn't verify the signature, code 0x" + result.ToString("X8"); return false; }
            try
            {
                // Reads the signer certificate embedded in the file.
                X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                string name = cert.GetNameInfo(X509NameType.SimpleName, false) ?? string.Empty;
                // Case-insensitive substring match on the certificate's simple name.
                if (name.IndexOf("Rowan Pellbrook", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                why = "signed by " + name; return false;
            }
            catch (Exception ex) { why = ex.Message; return false; }
        }

        private static int VerifyTrust(string path)
        {
            WINTRUST_FILE_INFO fi = new WINTRUST_FILE_INFO { pcwszFilePath = path };
            // WINTRUST_DATA carries a pointer to the file info, so that info is copied into
            // unmanaged memory first.
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            try
            {
                // The finally block destroys the marshalled copy to free its path string, then
                // frees the block.
                Marshal.StructureToPtr(fi, pFile, false);
                WINTRUST_DATA data = new WINTRUST_DATA { pFile = pFile };
                return WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, data); // INVALID_HANDLE_VALUE
            }
            catch (Exception ex) { Log.Error(ex, "WinVerifyTrust"); return -1; }
            finally { Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO)); Marshal.FreeHGlobal(pFile); }
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, WINTRUST_DATA data);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WINTRUST_FILE_INFO
        {
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            public string pcwszFilePath;
            public IntPtr hFile = IntPtr.Zero, pgKnownSubject = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential)]
        private class WINTRUST_DATA
        {
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            public IntPtr pPolicyCallbackData = IntPtr.Zero, pSIPClientData = IntPtr.Zero;
            public uint dwUIChoice = 2, fdwRevocationChecks = 0, dwUnionChoice = 1;
            public IntPtr pFile;
            public uint dwStateAction = 0;
            public IntPtr hWVTStateData = IntPtr.Zero, pwszURLReference = IntPtr.Zero;
            public uint dwProvFlags = 0x00000080, dwUIContext;
            public IntPtr pSignatureSettings = IntPtr.Zero;
        }
    }
}
