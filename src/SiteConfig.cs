/*
 * Reads site settings from the server's config object, with a built-in default for every value
 * when the config is missing or incomplete.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TaldeTec
{
    internal class SiteConfig
    {
        public readonly object Raw;

        public SiteConfig(object raw) { Raw = raw; }

        public bool Loaded { get { return Raw != null; } }

        /// <summary>
        /// The value is at least 50: a configured 20 gives 50, and a missing value gives 500.
        /// </summary>
        public int IssueMaxChars { get { return Math.Max(50, J.I(Raw, "issueMaxChars", 500)); } }
        public int FreeScansPerMonth { get { return J.I(Raw, "freeScansPerPcPerMonth", 3); } }
        public int RefundDays { get { return J.I(Raw, "refundDays", 30); } }

        public IDictionary<string, object> Plans { get { return J.D(Raw, "plans"); } }

        public IDictionary<string, object> Plan(string key) { return J.D(Plans, key); }

        public string Url(string key, string fallbackPath)
        {
            string u = J.S(J.D(Raw, "urls"), key);
            // Only https links are taken from config, plus http links on a test site; otherwise
            // the site address plus the fallback path is used.
            return u.StartsWith("https://") || (AppInfo.IsTestSite && u.StartsWith("http://")) ? u : AppInfo.Site + fallbackPath;
        }

        public string ReportUrl(string analysisId)
        {
            string template = Url("report", "/report/{analysisId}");
            // The id is URL-escaped before insertion, so "a b" becomes "a%20b"; a null id leaves
            // an empty segment.
            return template.Replace("{analysisId}", Uri.EscapeDataString(analysisId ?? ""));
        }

        /// <summary>
        /// A missing feature flag counts as off.
        /// </summary>
        public bool Feature(string name) { return J.B(J.D(Raw, "features"), name); }

        public IDictionary<string, object> Update { get { return J.D(Raw, "update"); } }
    }
}
