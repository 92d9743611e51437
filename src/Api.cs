/*
 * Sends requests to the site over HttpWebRequest and turns each outcome into an ApiResult or an
 * error string, so failures reach callers as values. Call wraps CallOnce and retries GET requests.
 * CallOnce builds the request, sends an optional JSON body and parses the reply, including error
 * replies. Put and Download stream files in 80 KB chunks with percent progress and a cancel check
 * before each chunk, and return null on success. The shared Token is read on every call, so
 * setting it after sign-in applies to all later requests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace TaldeTec
{
    internal static class Api
    {
        /// <summary>
        /// Volatile, so a token written on one thread is seen by requests started on another.
        /// </summary>
        public static volatile string Token;

        static Api()
        {
            // TLS 1.2 is added to the protocols already enabled. Each setting is wrapped on its
            // own, so a failure cannot escape the static constructor and leave Api unusable.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            // With Expect: 100-continue off, a request body is sent at once instead of after an
            // interim reply.
            try { ServicePointManager.Expect100Continue = false; } catch { }
        }

        public static string UserAgent
        {
            get { return "TaldeTec-App/" + AppInfo.Version + " (Windows NT " + Environment.OSVersion.Version + ")"; }
        }

        public static ApiResult Call(string method, string path, object body = null, int timeoutSec = 30, bool auth = true, string tokenOverride = null)
        {
            // Only GET gets three attempts; every other method gets one, since repeating it could
            // repeat its effect on the server.
            int attempts = method == "GET" ? 3 : 1;
            ApiResult res = null;
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                // An explicit token override takes precedence over the shared Token.
                res = CallOnce(method, path, body, timeoutSec, auth, tokenOverride ?? Token);
                // Retries cover no response at all (status 0), 429 and 5xx; other statuses,
                // including the remaining 4xx, return at once.
                bool retryable = res.Offline || res.Status == 429 || res.Status >= 500;
                if (!retryable || attempt == attempts - 1) break;
                // The wait is 800 ms after the first failure and 3200 ms after the second; the
                // last attempt returns without sleeping.
                Thread.Sleep(800 * (attempt + 1) * (attempt + 1));
            }
            return res;
        }

        private static ApiResult CallOnce(string method, string path, object body, int timeoutSec, bool auth, string token)
        {
            ApiResult res = new ApiResult();
            var sw = Stopwatch.StartNew();
            try
            {
                // The path is appended to Site unchanged, and Site has no trailing slash, so the
                // path must start with "/".
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(AppInfo.Site + path);
                req.Method = method;
                req.UserAgent = UserAgent;
                req.Accept = "application/json";
                req.Timeout = timeoutSec * 1000;
                req.ReadWriteTimeout = timeoutSec * 1000;
                // Authorization is sent only when auth is true and a token exists; otherwise the
                // request goes without sign-in.
                if (auth && !string.IsNullOrEmpty(token))
                    req.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(J.Write(body));
                    req.ContentType = "application/json";
                    // ContentLength is the UTF-8 byte count rather than the string length, so
                    // non-ASCII text is measured correctly.
                    req.ContentLength = data.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    Read(resp, res);
            }
            catch (WebException ex)
            {
                // Non-2xx replies arrive as a WebException. When a response is attached, its
                // status and JSON body are kept, so ApiResult.Message can show the server's own
                // message.
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                // With no response, such as a DNS failure, timeout or refused connection, Status
                // stays 0. ApiResult reports that as Offline, and Call retries it.
                if (resp != null)
                {
                    // An error body that fails to read, such as a connection dropped mid-body,
                    // keeps the status and gives the read's own error text.
                    try { using (resp) Read(resp, res); }
                    catch (Exception readEx) { res.Error = readEx.Message; }
                }
                else
                    res.Error = ex.Message;
            }
            catch (Exception ex) { res.Error = ex.Message; }
            res.Milliseconds = sw.ElapsedMilliseconds;
            // Only failures are logged, with either the error text or the server's error code.
            if (!res.Ok)
                Log.Info(method + " " + path + " -> " + res.Status + " " + (res.Error ?? res.Code));
            return res;
        }

        private static void Read(HttpWebResponse resp, ApiResult res)
        {
            // Body is null when the reply is empty or not valid JSON, because J.Parse swallows
            // parse errors.
            res.Status = (int)resp.StatusCode;
            using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                res.Body = J.Parse(reader.ReadToEnd());
        }

        /// <summary>
        /// Returns null on success, "cancelled", or a readable failure message. The length is set
        /// from the file up front and write buffering is off, so the file streams out instead of
        /// being held in memory.
        /// </summary>
        public static string Put(string url, string file, string contentType, Action<int> progress, Func<bool> cancelled = null)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "PUT";
                req.ContentType = contentType;
                req.Timeout = 300000;
                req.ReadWriteTimeout = 300000;
                req.AllowWriteStreamBuffering = false;
                long len = new FileInfo(file).Length;
                req.ContentLength = len;
                using (FileStream fs = File.OpenRead(file))
                using (Stream s = req.GetRequestStream())
                {
                    byte[] buf = new byte[81920];
                    long sent = 0;
                    int n;
                    while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                    {
                        if (cancelled != null && cancelled()) { req.Abort(); return "cancelled"; }
                        s.Write(buf, 0, n);
                        sent += n;
                        // Gives the percent sent: 40,960 of 81,920 bytes gives 50. Math.Max guards
                        // the division, and an empty file never enters the loop at all.
                        if (progress != null) progress((int)(sent * 100 / Math.Max(1L, len)));
                    }
                }
                // The response is fetched and disposed only to get the server's status; a non-2xx
                // status comes back through the WebException branch.
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) { }
                return null;
            }
            catch (WebException ex)
            {
                var resp = ex.Response as HttpWebResponse;
                return resp != null ? "Upload failed (" + (int)resp.StatusCode + ")." : "Upload failed: " + ex.Message;
            }
            catch (Exception ex) { return "Upload failed: " + ex.Message; }
        }

        /// <summary>
        /// Uses the same return convention as Put, with a 60 s timeout for the response and 120 s
        /// for each read.
        /// </summary>
        public static string Download(string url, string dest, Action<int> progress, Func<bool> cancelled)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.UserAgent = UserAgent;
                req.Timeout = 60000;
                req.ReadWriteTimeout = 120000;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (FileStream fs = File.Create(dest))
                {
                    long total = resp.ContentLength;
                    long got = 0;
                    byte[] buf = new byte[81920];
                    int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        if (cancelled != null && cancelled()) return "cancelled";
                        fs.Write(buf, 0, n);
                        got += n;
                        // Progress is reported only when the server sent a length; with an unknown
                        // length (-1) no percentages are reported.
                        if (progress != null && total > 0) progress((int)(got * 100 / total));
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                return "Download failed: " + ex.Message;
            }
        }

        public static void OpenUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            Uri uri;
            // Only absolute http or https addresses are opened; anything else, including file
            // paths and other schemes, is ignored without a message.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != "https" && uri.Scheme != "http")) return;
            try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Error(ex, "OpenUrl"); }
        }

        public static Dictionary<string, object> Body(params object[] kv)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            // Arguments are read as key, value pairs, so Body("a", 1, "b", 2) gives {a:1, b:2}. A
            // trailing key with no value is dropped, a repeated key keeps its last value, and a
            // non-string key throws.
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }
    }
}
