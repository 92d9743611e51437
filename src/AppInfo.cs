/*
 * Holds fixed app constants, works out the site address and data folder, and compares dotted
 * version strings. A local test site can be chosen through environment variables.
 */
using System;
using System.IO;

namespace TaldeTec
{
    internal static class AppInfo
    {
        public const string Version = "3.0.1";
        public const string Publisher = "Jordan Ellery";
        public const string SupportEmail = "support@scanhelp.example";
        public const string ProductionSite = "https://scanhelp.example";

        private static string TestSite()
        {
            string s = Environment.GetEnvironmentVariable("TALDETEC_SITE");
            if (string.IsNullOrEmpty(s)) return null;
            s = s.TrimEnd('/');
            return s.StartsWith("http://localhost:", System.StringComparison.Ordinal) ||
                   s.StartsWith("http://127.0.0.1:", System.StringComparison.Ordinal) ? s : null;
        }

        /// <summary>
        /// Evaluated once when the type initializes, so a later change to the variable has no
        /// effect until restart.
        /// </summary>
        public static readonly string Site = TestSite() ?? ProductionSite;

        public static bool IsTestSite { get { return Site != ProductionSite; } }

        public static string DataDir
        {
            get
            {
                string d = Environment.GetEnvironmentVariable("TALDETEC_DATA");
                // TALDETEC_DATA is used only together with a test site; against production, data
                // always lives under local application data.
                if (string.IsNullOrEmpty(d) || !IsTestSite)
                    d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaldeTec");
                // CreateDirectory runs on every access, so the folder exists before it is
                // returned; it does nothing when the folder is already there.
                Directory.CreateDirectory(d);
                return d;
            }
        }

        public static string Sub(string name)
        {
            string d = Path.Combine(DataDir, name);
            Directory.CreateDirectory(d);
            return d;
        }

        public static string ExePath { get { return System.Windows.Forms.Application.ExecutablePath; } }
        public static string InstallDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        public static int CompareVersions(string a, string b)
        {
            // A leading v is stripped and missing parts count as 0. Comparing "v3.0.1" with "3.0"
            // compares 3,0,1 with 3,0,0 and returns a positive number.
            string[] pa = (a ?? "").Trim().TrimStart('v', 'V').Split('.');
            string[] pb = (b ?? "").Trim().TrimStart('v', 'V').Split('.');
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int x = i < pa.Length ? ParsePart(pa[i]) : 0;
                int y = i < pb.Length ? ParsePart(pb[i]) : 0;
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }

        private static int ParsePart(string s)
        {
            int v = 0, i = 0;
            // Only leading digits count, so "1-beta" reads as 1 and "rc" as 0. Reading stops once
            // the value passes 100,000,000, which keeps it inside int range.
            while (i < s.Length && char.IsDigit(s[i])) { v = v * 10 + (s[i] - '0'); i++; if (v > 100000000) break; }
            return v;
        }
    }
}
