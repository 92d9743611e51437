using System;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using Xunit;

namespace TaldeTec.Tests
{
    /// <summary>
    /// The app's own API code (Api, ApiResult, Account, SiteConfig) against the stand-in site that
    /// TestSite starts. Tokens are passed explicitly so the shared Api.Token is never touched.
    /// </summary>
    public class SiteTests
    {
        private static ApiResult Call(string method, string path, object body = null, string token = null)
        {
            return Api.Call(method, path, body, 20, token != null, token);
        }

        /// <summary>Sign-in as the app does it, with the browser's part done by a WebClient.</summary>
        internal static ApiResult SignIn(string email, out string deviceCode)
        {
            ApiResult start = Call("POST", "/api/app/auth/start");
            Assert.True(start.Ok);
            deviceCode = J.S(start.Body, "deviceCode");
            string code = J.S(start.Body, "userCode");
            Assert.Equal("pending", J.S(Call("POST", "/api/app/auth/poll", Api.Body("deviceCode", deviceCode)).Body, "status"));
            using (var browser = new WebClient())
            {
                Assert.Contains(code, browser.DownloadString(J.S(start.Body, "verifyUrl")));
                browser.UploadValues(TestSite.Url + "/verify", new NameValueCollection { { "code", code }, { "email", email } });
            }
            return Call("POST", "/api/app/auth/poll", Api.Body("deviceCode", deviceCode));
        }

        internal static string Token(string email)
        {
            string unused;
            return J.S(SignIn(email, out unused).Body, "token");
        }

        internal static string Unique(string what) { return what + Guid.NewGuid().ToString("N").Substring(0, 8); }

        [Fact]
        public void ConfigLoadsIntoSiteConfig()
        {
            ApiResult r = Call("GET", "/api/app/config");
            var config = new SiteConfig(r.Body);
            Assert.True(r.Ok && config.Loaded);
            Assert.Equal(3, config.FreeScansPerMonth);
            Assert.Equal("Fix Pass", J.S(config.Plan("fixPass"), "name"));
            Assert.Equal(3, J.I(config.Plan("pro"), "pcLimit"));
            Assert.Equal(TestSite.Url + "/pricing", config.Url("pricing", "/elsewhere"));
            Assert.Equal(TestSite.Url + "/report/a%20b", config.ReportUrl("a b"));
            Assert.True(config.Feature("daysBack"));
        }

        [Fact]
        public void SignInApprovesOnceThenTheCodeIsUsed()
        {
            string deviceCode;
            ApiResult approved = SignIn("Sign.In@example.com", out deviceCode);
            Assert.Equal("approved", J.S(approved.Body, "status"));
            Assert.NotEqual("", J.S(approved.Body, "token"));
            var account = new Account(approved.Body);
            Assert.True(account.SignedIn);
            Assert.Equal("sign.in@example.com", account.Email);
            Assert.False(account.IsPaidPlan || account.PaidOnThisPc);

            ApiResult again = Call("POST", "/api/app/auth/poll", Api.Body("deviceCode", deviceCode));
            Assert.False(again.Ok);
            Assert.Equal("used", J.S(again.Body, "status"));
            Assert.Equal(404, Call("POST", "/api/app/auth/poll", Api.Body("deviceCode", "no-such-code")).Status);
        }

        [Fact]
        public void UnlinkingThisPcEndsItsSignIn()
        {
            string token = Token(Unique("pcs") + "@example.com");
            Assert.True(Call("POST", "/api/app/upload-url", Api.Body("deviceHash", Unique("hash")), token).Ok);
            var devices = J.A(Call("GET", "/api/app/devices", null, token).Body, "devices");
            Assert.True(J.B(devices.Single(), "isThisPc"));

            Assert.True(Call("DELETE", "/api/app/devices", Api.Body("id", J.S(devices[0], "id")), token).Ok);
            ApiResult me = Call("GET", "/api/app/me", null, token);
            Assert.Equal(401, me.Status);
            Assert.Equal("Your sign-in on this PC has ended. Please sign in again.", me.Message);
        }

        [Fact]
        public void SignOutEndsTheToken()
        {
            string token = Token(Unique("out") + "@example.com");
            Assert.True(new Account(Call("GET", "/api/app/me", null, token).Body).SignedIn);
            Assert.True(Call("POST", "/api/app/auth/logout", Api.Body(), token).Ok);
            Assert.Equal(401, Call("GET", "/api/app/me", null, token).Status);
        }

        [Fact]
        public void UnlockNeedsAPaidPlanOnThisPc()
        {
            string email = Unique("paid") + "@example.com", token = Token(email), hash = Unique("hash");
            string zip = TestSite.Zip("scan.json", "{\"computerName\":\"TEST-PC\",\"daysBack\":7}",
                                      "storage.json", "{\"volumes\":[{\"name\":\"C:\",\"sizeGb\":200,\"freeGb\":3}]}");
            Func<bool, ApiResult> analyze = unlock =>
            {
                ApiResult link = Call("POST", "/api/app/upload-url", Api.Body("deviceHash", hash), token);
                Assert.Null(Api.Put(J.S(link.Body, "uploadUrl"), zip, J.S(link.Body, "contentType"), null));
                var body = Api.Body("cloud_storage_path", J.S(link.Body, "cloud_storage_path"), "deviceHash", hash,
                                    "deviceName", "TEST-PC", "issue", "my disk is full", "unlock", unlock);
                return Call("POST", "/api/app/analyze", body, token);
            };

            var free = new ScanResult { Response = analyze(false).Body };
            Assert.False(free.IsPro);
            object disk = free.Issues.Single(i => Issue.Id(i) == "low-disk-space-C");
            Assert.True(Issue.Matches(disk));
            Assert.Equal("clear-temp", FixPlan.From(disk).Runnable.First().Action.Id);
            Assert.Equal(403, analyze(true).Status);

            TestSite.SetPlan(email, "pro");
            Assert.True(new Account(Call("GET", "/api/app/me", null, token).Body).PaidOnThisPc);
            Assert.True(J.B(analyze(true).Body, "isPro"));
        }

        [Fact]
        public void UnreadableScanGetsTheSitesMessage()
        {
            string hash = Unique("hash"), junk = Path.Combine(TestSite.DataDir, Unique("junk") + ".zip");
            File.WriteAllText(junk, "not a zip");
            ApiResult link = Call("POST", "/api/app/upload-url", Api.Body("deviceHash", hash));
            Assert.Null(Api.Put(J.S(link.Body, "uploadUrl"), junk, J.S(link.Body, "contentType"), null));
            ApiResult r = Call("POST", "/api/app/analyze", Api.Body("cloud_storage_path", J.S(link.Body, "cloud_storage_path"), "deviceHash", hash));
            Assert.Equal(422, r.Status);
            Assert.Equal("The website couldn't read the scan file. Please scan again.", r.Message);
        }
    }
}
