/*
 * Shows a dialog that compares two saved scans picked from two drop-downs, with the change in
 * health score and the findings that disappeared, appeared or remained. The constructor sorts the
 * history newest first and builds both combos over that same order. It then calls Compare, which
 * runs again whenever either selection changes. Compare clears the result stack, loads both scans,
 * puts the earlier one first and matches findings by lower-cased title. It then hands each of the
 * three buckets to Group to render.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace TaldeTec
{
    /// <summary>
    /// Two scans compared.
    /// </summary>
    internal class CompareDialog : DialogBase
    {
        /// <summary>
        /// History sorted newest first. Each combo item's index maps straight into this list, so
        /// both must keep the same order.
        /// </summary>
        private readonly List<HistoryItem> scans;
        private readonly ComboBox older;
        private readonly ComboBox newer;
        private readonly Stack result;

        public CompareDialog(List<HistoryItem> scans) : base("Compare scans", 720)
        {
            // Sorts a copy, so index 0 is the latest scan and the caller's list keeps its own
            // order.
            this.scans = scans.OrderByDescending(s => s.When).ToList();

            Body.Add(UI.L("Compare two scans", 14, true));
            Body.Add(UI.L("See which findings are new, which are gone and which are still there.", 9.5f, false, UI.Muted));

            Row pick = new Row { Gap = UI.P(10) };
            // From starts on the second newest scan (index 1) and to starts on the newest (index
            // 0), so the dialog opens on the latest change.
            older = MakeCombo(1);
            newer = MakeCombo(0);
            pick.Add(UI.L("From", 9.5f));
            pick.Add(older);
            pick.Add(UI.L("to", 9.5f));
            pick.Add(newer);
            Body.Add(pick);

            // Assigned before the handlers are wired and before the first Compare call, because
            // Compare writes into it.
            result = Body.Add(new Stack { Gap = UI.P(8) });
            older.SelectedIndexChanged += (s, e) => Compare();
            newer.SelectedIndexChanged += (s, e) => Compare();
            Compare();

            Footer.AlignRight = true;
            Footer.Add(new Btn("Close")).Click += (s, e) => Close();
        }

        private ComboBox MakeCombo(int index)
        {
            ComboBox c = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = UI.P(270),
                Font = UI.F(9),
                BackColor = UI.C.Input,
                ForeColor = UI.Text,
                FlatStyle = FlatStyle.Flat
            };
            foreach (HistoryItem s in scans)
            {
                c.Items.Add(s.When.ToString("MMM d, yyyy h:mm tt") + " · health " + s.Score);
            }
            // Math.Min keeps the index in range. With one scan, both combos pick index 0. With
            // none, it becomes -1, meaning no selection, and Compare then returns early.
            c.SelectedIndex = Math.Min(index, scans.Count - 1);
            c.Tag = "natural";
            return c;
        }

        private void Compare()
        {
            // Also covers calls made while a combo has no selection.
            if (older == null || newer == null || older.SelectedIndex < 0 || newer.SelectedIndex < 0) { return; }
            // Copies the children to a list first, because removing from the collection while
            // enumerating it would break the loop. Each removed control is disposed, since it is
            // never reused.
            foreach (Control c in result.Controls.Cast<Control>().ToList())
            {
                result.Controls.Remove(c);
                c.Dispose();
            }

            ScanResult a = History.LoadScan(scans[older.SelectedIndex]);
            ScanResult b = History.LoadScan(scans[newer.SelectedIndex]);
            // If either scan fails to load, one error line is shown instead of a partial
            // comparison.
            if (a == null || b == null)
            {
                result.Add(UI.L("One of these scans couldn't be read.", 9.5f, false, UI.C.Red));
                Fit();
                return;
            }

            // Older scan first, whatever the user picked.
            if (a.When > b.When)
            {
                ScanResult t = a;
                a = b;
                b = t;
            }

            // Findings are matched by title, ignoring case, so a finding whose title changes
            // counts as both gone and new. Duplicate titles collapse in the key sets, but every
            // issue object is still listed.
            Func<object, string> key = (i) => Issue.Title(i).ToLowerInvariant();
            HashSet<string> aKeys = new HashSet<string>(a.Issues.Select(key));
            HashSet<string> bKeys = new HashSet<string>(b.Issues.Select(key));

            List<object> gone = a.Issues.Where(i => !bKeys.Contains(key(i))).ToList();
            List<object> added = b.Issues.Where(i => !aKeys.Contains(key(i))).ToList();
            // Items that are still there come from the newer scan, so they show its current
            // details.
            List<object> still = b.Issues.Where(i => aKeys.Contains(key(i))).ToList();

            // Example: going from 62 to 70 gives a change of 8 and shows ▲ 8 in green. Going from
            // 70 to 62 shows ▼ 8 in red. Equal scores show no change, in green.
            int change = b.HealthScore - a.HealthScore;
            Card sum = new Card { Fill = UI.C.BlueSoft, Edge = UI.C.BlueEdge, Radius = 10, Padding = new Padding(UI.P(16), UI.P(10), UI.P(16), UI.P(10)) };
            sum.Add(UI.LS("Health " + a.HealthScore + " → " + b.HealthScore + (change == 0 ? " (no change)" : (change > 0 ? "  ▲ " + change : "  ▼ " + (-change))), 11, change >= 0 ? UI.C.Green : UI.C.Red));
            result.Add(sum);

            Group("Gone since " + a.When.ToString("MMM d"), gone, UI.C.Green, UI.C.GreenSoft, "check");
            Group("New", added, UI.C.Red, UI.C.RedSoft, "alert");
            Group("Still there", still, UI.Muted, UI.C.GraySoft, "clock");

            // During the constructor the handle does not exist yet, so sizing waits. Later reruns
            // resize the dialog to fit the new content.
            if (IsHandleCreated) { Fit(); }
        }

        /// <summary>
        /// Adds a heading with the item count, then one row per issue ordered by Issue.Rank. Each
        /// row has the group's icon and a severity badge derived from that same rank.
        /// </summary>
        private void Group(string title, List<object> items, Color fore, Color back, string icon)
        {
            Label head = result.Add(UI.Kicker(title + " · " + items.Count));
            head.Padding = new Padding(0, UI.P(8), 0, 0);
            // An empty group still gets its heading, followed by None.
            if (items.Count == 0)
            {
                result.Add(UI.L("None", 9, false, UI.Muted));
                return;
            }
            foreach (object i in items.OrderBy(Issue.Rank))
            {
                Row row = new Row { Gap = UI.P(10) };
                row.Add(new IconBox(icon, fore, back, 22) { Circle = true });
                row.Add(Layouts.Flex(UI.L(Issue.Title(i), 9.5f)));
                string word;
                Color fg, bg;
                UI.Severity(Issue.Rank(i), out word, out fg, out bg);
                row.Add(new Badge(word, fg, bg));
                result.Add(row);
            }
        }
    }
}
