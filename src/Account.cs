/*
 * Wraps parsed JSON from the server in read-only views. Account reads sign-in, plan, scan quota
 * and billing fields, and Issue reads one issue dictionary. ScanResult holds a scan response
 * together with the text and settings that went with it, and Health turns a response into a 0–100
 * score and a word. Every getter reads through J when it is called, so nothing is cached and a
 * missing or mistyped field falls back to its default instead of throwing. ScanResult sorts and
 * counts issues with Issue.Rank and hands the whole response to Health.Score.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TaldeTec
{
    internal class Account
    {
        /// <summary>
        /// The parsed account object as received; it may be null, and then every property returns
        /// its default.
        /// </summary>
        public readonly object Raw;

        public Account(object raw) { Raw = raw; }

        public bool SignedIn { get { return J.B(Raw, "signedIn"); } }
        public string Email { get { return J.S(Raw, "email"); } }
        public string Name { get { return J.S(Raw, "name"); } }
        /// <summary>
        /// PlanLabel is display text that defaults to "Free", while EffectivePlan is a lowercase
        /// key that defaults to "free"; the checks below compare each with an exact, case-sensitive
        /// string.
        /// </summary>
        public string PlanLabel { get { return J.S(Raw, "plan", "Free"); } }
        public string EffectivePlan { get { return J.S(Raw, "effectivePlan", "free"); } }
        public bool IsPaidPlan { get { return EffectivePlan != "free"; } }
        public bool IsFixPass { get { return PlanLabel == "Fix Pass"; } }

        public bool PaidOnThisPc { get { return J.B(Raw, "paidFeaturesOnThisPc"); } }

        /// <summary>
        /// These counts return -1 when the field is absent or not a number, so callers can tell
        /// unknown apart from zero.
        /// </summary>
        public int ScansLeft { get { return J.I(Raw, "scansLeft", -1); } }
        public int ScansLimit { get { return J.I(Raw, "scansLimit", -1); } }
        public int ScansUsed { get { return J.I(Raw, "scansUsed", -1); } }
        public int DevicesUsed { get { return J.I(Raw, "devicesUsed", -1); } }
        public int DevicesLimit { get { return J.I(Raw, "devicesLimit", -1); } }

        public DateTime? PassExpiresAt { get { return J.Date(Raw, "passExpiresAt"); } }
        public DateTime? RenewsAt { get { return J.Date(Raw, "renewsAt"); } }
        public bool CancelsAtPeriodEnd { get { return J.B(Raw, "cancelsAtPeriodEnd"); } }

        public DateTime ScansResetAt
        {
            get
            {
                // A reset time sent by the server wins. Otherwise the result is midnight UTC on
                // the first day of next month, shown in local time; a call on any day of a month
                // gives the first of the following month, and AddMonths rolls December into
                // January of the next year.
                DateTime? r = J.Date(Raw, "scansResetAt");
                if (r != null) return r.Value;
                DateTime now = DateTime.UtcNow;
                return new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1).ToLocalTime();
            }
        }
    }

    /// <summary>
    /// Static readers over one issue dictionary; a value that is not a dictionary yields empty
    /// strings, false, rank 2 and category "Other".
    /// </summary>
    internal static class Issue
    {
        public static string Title(object issue)
        {
            return J.S(issue, "title").Trim();
        }

        public static string Id(object issue)
        {
            return J.S(issue, "issueId").Trim();
        }

        public static string Category(object issue)
        {
            string c = J.S(issue, "category").Trim();
            // A blank or missing category becomes "Other", so grouping never sees an empty key.
            return c.Length > 0 ? c : "Other";
        }

        public static bool Matches(object issue)
        {
            return J.B(issue, "relatedToUserIssue");
        }

        public static bool NeedsRestart(object issue)
        {
            return J.B(issue, "needsRestart");
        }

        public static int Rank(object issue)
        {
            string s = J.S(issue, "severity").ToLowerInvariant();
            // Critical maps to 0 and warning to 1. Anything else, including a missing severity,
            // maps to 2. Case is ignored, so "Warning" ranks 1, and lower ranks sort first.
            return s == "critical" ? 0 : s == "warning" ? 1 : 2;
        }

        public static string Key(object issue)
        {
            string id = Id(issue);
            // The prefixes stop an id and a title with the same text from colliding as keys; a
            // blank id falls back to the title.
            return id.Length > 0 ? "id:" + id : "t:" + Title(issue);
        }

        public static string Estimate(object issue)
        {
            // Three sources are tried in order: a positive minute count, then a server phrase of
            // at most 24 characters, then a guess from the fix plan. For 90 minutes the result is
            // "~1.5 h", and for 45 it is "~45 min".
            int m = J.I(issue, "estimatedMinutes", -1);
            if (m > 0) return m >= 60 ? "~" + Math.Round(m / 60.0, 1) + " h" : "~" + m + " min";
            string s = J.S(issue, "estimatedFixTime").Trim();
            // Hyphens become en dashes, so "5-10 min" displays as "5–10 min".
            if (s.Length > 0 && s.Length <= 24) return s.Replace("-", "–");

            FixPlan plan = FixPlan.From(issue);
            // With no runnable steps the result is an empty string; any slow command among the
            // steps turns the guess into "15–60 min".
            if (!plan.Runnable.Any()) return "";
            return plan.Runnable.Any(c => FixPlan.IsSlowCommand(c.Text)) ? "15–60 min" : "A few min";
        }
    }

    internal class ScanResult
    {
        /// <summary>
        /// The whole parsed scan response; result, analysisId and isPro are read from it on demand.
        /// </summary>
        public object Response;
        public string YouSaid = "";
        public int DaysBack = 7;
        public DateTime When;
        public bool BasicMode;

        public string File;

        public object Result { get { return J.D(Response, "result"); } }
        public string AnalysisId { get { return J.S(Response, "analysisId"); } }
        public bool IsPro { get { return J.B(Response, "isPro"); } }

        public List<object> Issues
        {
            // Entries that are not JSON objects are dropped, so every element passed on is a
            // dictionary.
            get { return J.A(Result, "issues").Where(i => i is System.Collections.Generic.IDictionary<string, object>).ToList(); }
        }

        public List<object> SortedIssues
        {
            get
            {
                // Issues tied to what the user described come first, then issues by severity rank.
                // The original index breaks ties, so equal issues keep the server's order.
                return Issues
                    .Select((x, i) => new { x, i })
                    .OrderBy(o => Issue.Matches(o.x) ? 0 : 1)
                    .ThenBy(o => Issue.Rank(o.x))
                    .ThenBy(o => o.i)
                    .Select(o => o.x)
                    .ToList();
            }
        }

        /// <summary>
        /// Rank is 0, 1 or 2 as in Issue.Rank; each call re-reads and re-filters the issue list.
        /// </summary>
        public int Count(int rank) { return Issues.Count(i => Issue.Rank(i) == rank); }

        public int HealthScore { get { return Health.Score(Response); } }
    }

    internal static class Health
    {
        /// <summary>
        /// A score of 80 and up is healthy, 55 to 79 needs attention, and below 55 needs care soon.
        /// </summary>
        public const int Healthy = 80;
        public const int Attention = 55;

        public static int Score(object response)
        {
            IDictionary<string, object> result = J.D(response, "result");
            // The flat number is tried first. The nested form is tried only when that gives -1,
            // which covers a missing field or an object that cannot convert.
            int score = J.I(result, "healthScore", -1);
            // The score may also come as a nested object with its own "score" field.
            if (score < 0)
            {
                IDictionary<string, object> nested = J.D(result, "healthScore");
                if (nested != null) score = J.I(nested, "score", -1);
            }
            // A score outside 0–100 is treated as unusable, the same as a missing one.
            if (score >= 0 && score <= 100) return score;

            // Without a usable score, derive one from the issue counts.
            List<object> issues = J.A(result, "issues");
            return FromCounts(
                issues.Count(i => Issue.Rank(i) == 0),
                issues.Count(i => Issue.Rank(i) == 1),
                issues.Count(i => Issue.Rank(i) == 2));
        }

        /// <summary>
        /// For 1 critical issue, 2 warnings and 3 suggestions: 100 − 20 − 16 − 6 = 58, which Band
        /// places in the middle band.
        /// </summary>
        public static int FromCounts(int critical, int warning, int info)
        {
            // Critical issues pull the rating down most, suggestions least;
            // the result never drops below 5.
            return Math.Max(5, Math.Min(100, 100 - critical * 20 - warning * 8 - info * 2));
        }

        public static int Band(int score)
        {
            // Returns 0, 1 or 2, and Word maps these to text.
            return score >= Healthy ? 0 : score >= Attention ? 1 : 2;
        }

        public static string Word(int score)
        {
            switch (Band(score))
            {
                case 0: return "Looks healthy";
                case 1: return "Needs attention";
                default: return "Needs care soon";
            }
        }
    }
}
