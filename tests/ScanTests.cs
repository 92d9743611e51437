using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TaldeTec.Tests
{
    public class ScanTests
    {
        [Fact]
        public void ScanIsCollectedUploadedAndAnalysed()
        {
            int last = -1;
            string zip = new ScanRun().Run(false, 7, (done, area) => last = done);
            try
            {
                Assert.Equal(13, last);
                using (ZipArchive z = ZipFile.OpenRead(zip))
                {
                    string[] names = { "windows", "crashes", "appcrashes", "eventlog", "drivers", "diskhealth", "storage",
                                       "startup", "security", "network", "memory", "services", "updates", "scan" };
                    Assert.Equal(names.Select(n => n + ".json").OrderBy(n => n), z.Entries.Select(e => e.FullName).OrderBy(n => n));
                    foreach (ZipArchiveEntry e in z.Entries)
                        using (var r = new StreamReader(e.Open())) Assert.NotNull(J.Parse(r.ReadToEnd()) as System.Collections.Generic.IDictionary<string, object>);
                    using (var r = new StreamReader(z.GetEntry("scan.json").Open()))
                    {
                        object scan = J.Parse(r.ReadToEnd());
                        Assert.Equal(7, J.I(scan, "daysBack"));
                        Assert.False(J.B(scan, "elevated", true));
                    }
                }

                ApiResult up = Api.Call("POST", "/api/app/upload-url", Api.Body("deviceHash", Device.Hash));
                Assert.True(up.Ok);
                Assert.Null(Api.Put(J.S(up.Body, "uploadUrl"), zip, J.S(up.Body, "contentType"), null));
                ApiResult res = Api.Call("POST", "/api/app/analyze", Api.Body("cloud_storage_path", J.S(up.Body, "cloud_storage_path"),
                    "deviceHash", Device.Hash, "deviceName", Device.Name, "issue", "My PC is slow"), 180);
                Assert.True(res.Ok);
                var result = new ScanResult { Response = res.Body };
                Assert.InRange(result.HealthScore, 0, 100);
                Assert.NotEmpty(result.Issues);
            }
            finally { File.Delete(zip); }
        }

        [Fact]
        public void CancelStopsTheScan()
        {
            var run = new ScanRun();
            var started = new ManualResetEventSlim();
            var asked = new ManualResetEventSlim();
            // The first report waits for the Cancel, so the collector can't finish in between.
            Task<string> task = Task.Run(() => run.Run(false, 7, (done, area) => { started.Set(); asked.Wait(30000); }));
            Assert.True(started.Wait(30000));
            run.Cancel();
            asked.Set();
            var ex = Assert.Throws<AggregateException>(() => task.Wait(30000));
            Assert.IsType<OperationCanceledException>(ex.InnerException);
        }
    }
}
