using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;

[assembly: Xunit.TestFramework("TaldeTec.Tests.SiteFramework", "TaldeTec.Tests")]

namespace TaldeTec.Tests
{
    /// <summary>Starts the stand-in site before xunit looks at any test.</summary>
    public class SiteFramework : Xunit.Sdk.XunitTestFramework
    {
        public SiteFramework(Xunit.Abstractions.IMessageSink sink) : base(sink) { TestSite.Start(); }
    }

    /// <summary>
    /// Starts the stand-in site (stubs/site.py) once for the whole test run and points the app at it
    /// and at a fresh data folder, before any test touches AppInfo.
    /// </summary>
    internal static class TestSite
    {
        public static string Root, Url, DataDir, UpdateFile;
        private static Process site;

        /// <summary>A scan zip in the collector's format, from pairs of file name and JSON text.</summary>
        internal static string Zip(params string[] nameAndJson)
        {
            string zip = Path.Combine(DataDir, Guid.NewGuid().ToString("N") + ".zip");
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
                for (int i = 0; i + 1 < nameAndJson.Length; i += 2)
                    using (var w = new StreamWriter(z.CreateEntry(nameAndJson[i]).Open())) w.Write(nameAndJson[i + 1]);
            return zip;
        }

        /// <summary>The stand-in's test-only call that sets an account's plan.</summary>
        internal static void SetPlan(string email, string plan)
        {
            using (var web = new WebClient()) web.UploadString(Url + "/__test__/plan", "{\"email\":\"" + email + "\",\"plan\":\"" + plan + "\"}");
        }

        internal static void Start()
        {
            if (site != null) return;
            Root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(Root, "stubs", "site.py"))) Root = Path.GetDirectoryName(Root.TrimEnd('/', '\\'));
            DataDir = Path.Combine(Path.GetTempPath(), "taldetec-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Url = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("TALDETEC_SITE", Url);
            Environment.SetEnvironmentVariable("TALDETEC_DATA", DataDir);
            // The site offers this file as a newer version, for the update tests.
            UpdateFile = Path.Combine(DataDir, "TaldeTec-Setup.exe");
            File.WriteAllText(UpdateFile, "installer " + Guid.NewGuid());
            site = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", "site.py") + "\" --port " + port
                + " --offer-update \"" + UpdateFile + "\" --parent-pid " + Process.GetCurrentProcess().Id)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true });
            site.OutputDataReceived += (s, e) => { };
            site.ErrorDataReceived += (s, e) => { };
            site.BeginOutputReadLine();
            site.BeginErrorReadLine();
            for (int i = 0; i < 100; i++)
            {
                try { using (var c = new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }
    }
}
