using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TaldeTec
{
    /// <summary>Composite pieces built on the controls and layouts — of these, <c>InfoLine</c> is
    /// the one the whole app reads as: an icon, a title over a line of detail, and an action.</summary>
    internal static class Widgets
    {
        /// <summary>A monospace read-only text box — for log tails and detected values.</summary>
        public static TextBox Code(string text, int lines)
        {
            TextBox t = new TextBox
            {
                Multiline = true, ReadOnly = true, WordWrap = true, Font = UI.Mono,
                BackColor = UI.C.CodeBg, ForeColor = UI.C.CodeText, BorderStyle = BorderStyle.None,
                Text = (text ?? string.Empty).Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
            };
            // the height is set from the monospace font's line height
            int line = TextRenderer.MeasureText("Ag", UI.Mono).Height;
            t.Height = line * lines + UI.P(14);
            // A vertical bar appears when there are more lines than shown, or any line is over 80
            // characters, since word wrap will fold it onto extra rows.
            t.ScrollBars = (text ?? string.Empty).Split('\n').Length > lines || (text ?? string.Empty).Split('\n').Any(x => x.Length > 80)
                ? ScrollBars.Vertical : ScrollBars.None;
            return t;
        }

        /// <summary>Copies text; another program holding the clipboard is not worth an error.</summary>
        public static void CopyToClipboard(string text)
        {
            try { Clipboard.SetText(text); } catch { }
        }

        /// <summary>A code box on its own recessed panel in the code background colour.</summary>
        public static Card CodeCard(string text, int lines, out TextBox box)
        {
            Card card = new Card
            {
                Fill = UI.C.CodeBg, Edge = UI.C.CodeBg, Radius = 8,
                Padding = new Padding(UI.P(12), UI.P(9), UI.P(6), UI.P(9)), Gap = 0,
            };
            // The box is handed back through out so callers can update its text later.
            box = card.Add(Code(text, lines));
            return card;
        }

        /// <summary>One row of a panel's setting list: icon · title + detail · action.</summary>
        public static Row InfoLine(string icon, Color iconFore, Color iconBack, string title, string sub,
            Control right = null)
        {
            Row line = new Row { Gap = UI.P(14), Padding = new Padding(0, UI.P(9), 0, UI.P(9)) };
            if (icon != null) line.Add(new IconBox(icon, iconFore, iconBack, 30));
            Stack txt = new Stack { Gap = UI.P(1) };
            txt.Add(UI.LS(title, 9.5f));
            if (!string.IsNullOrEmpty(sub)) txt.Add(UI.L(sub, 8.5f, false, UI.Muted));
            line.Add(txt.Flex());
            if (right != null) line.Add(right);
            return line;
        }

        /// <summary>A Settings row — title with a muted detail line under it on the left, the action on
        /// the right.</summary>
        public static Row Setting(string title, string sub, Control right)
        {
            Row line = new Row { Gap = UI.P(16), Padding = new Padding(0, UI.P(11), 0, UI.P(11)) };
            Stack txt = new Stack { Gap = UI.P(2) };
            txt.Add(UI.LS(title, 9.5f));
            if (!string.IsNullOrEmpty(sub)) txt.Add(UI.L(sub, 8.5f, false, UI.Muted));
            line.Add(txt.Flex());
            if (right != null) line.Add(right);
            return line;
        }

        /// <summary>Relative time for a row — "Today, 9:42 AM" beats "1d ago" for something kept for years.</summary>
        public static string Ago(DateTime when)
        {
            // MinValue means never, which shows as blank.
            if (when == DateTime.MinValue) return string.Empty;
            TimeSpan t = DateTime.Now - when;
            // Today and yesterday are judged by calendar date, not a 24-hour window.
            if (when.Date == DateTime.Today) return "Today, " + when.ToString("h:mm tt");
            if (when.Date == DateTime.Today.AddDays(-1)) return "Yesterday, " + when.ToString("h:mm tt");
            // Under 300 days the year is left off; older entries show it instead of the time.
            if (t.TotalDays < 300) return when.ToString("MMM d, h:mm tt");
            return when.ToString("MMM d, yyyy");
        }

        /// <summary>A scan's length — seconds under a minute, minutes and seconds under an hour,
        /// then hours and minutes.</summary>
        public static string Duration(TimeSpan t)
        {
            // Negative spans show as 0s.
            if (t.TotalSeconds < 60) return Math.Max(0, (int)t.TotalSeconds) + "s";
            // e.g. 125 seconds gives "2m 5s"; 3,725 seconds falls through to "1h 2m".
            if (t.TotalMinutes < 60) return (int)t.TotalMinutes + "m " + t.Seconds + "s";
            return (int)t.TotalHours + "h " + t.Minutes + "m";
        }

        /// <summary>An elapsed time as M:SS — 0:05, 1:09.</summary>
        public static string Clock(TimeSpan t)
        {
            // Minutes are not wrapped at the hour, so 75 minutes reads 75:00.
            return (int)t.TotalMinutes + ":" + t.Seconds.ToString("00");
        }

        /// <summary>Ellipsis truncation — for one-line labels that must not reflow their card.</summary>
        public static string Trunc(string s, int n)
        {
            s = (s ?? string.Empty).Trim();
            // The result is at most n characters including the ellipsis; n must be at least 1 when
            // s is longer, or Substring throws.
            return s.Length <= n ? s : s.Substring(0, n - 1).TrimEnd() + "…";
        }

        /// <summary>"1 issue" / "3 issues".</summary>
        public static string Plural(int n, string one, string many = null)
        {
            // Without a plural form an s is appended, so 0 gives "0 issues".
            return n + " " + (n == 1 ? one : many ?? one + "s");
        }

        /// <summary>"$1" instead of "$1.00" for whole amounts; anything else gets two decimals.</summary>
        public static string Money(decimal v)
        {
            System.Globalization.CultureInfo c = System.Globalization.CultureInfo.InvariantCulture;
            // The invariant culture keeps a dot as the separator in every locale; e.g. 4.5 gives
            // "$4.50".
            return "$" + (v == Math.Floor(v) ? v.ToString("0", c) : v.ToString("0.00", c));
        }
    }
}
