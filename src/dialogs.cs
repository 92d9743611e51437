using System;
using System.Collections.Generic;
using System.Drawing;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace TaldeTec
{
    /// <summary>
    /// The details of one problem: its likely cause, what to do, the step-by-step guide with its
    /// commands, and helpful links.
    /// </summary>
    internal class DetailsDialog : DialogBase
    {
        /// <summary>
        /// True only when the person clicked Fix it. Closing in any other way leaves it false.
        /// </summary>
        public Boolean WantsFix;

        public DetailsDialog(Object issue, Boolean canFix, String noFixNote = null)
            : base("Details", 680)
        {
            String rank;
            Color tint;
            Color text;
            UI.Severity(Issue.Rank(issue), out rank, out tint, out text);
            Row badges = Body.Add(new Row { Gap = UI.P(8) });
            badges.Add(new Badge(rank, tint, text, null, 8f));
            badges.Add(UI.L(Issue.Category(issue), 8.5f, false, UI.Muted));
            if (Issue.Matches(issue))
            {
                badges.Add(new Badge("Matches what you described", UI.C.Link, UI.C.BlueSoft, "check", 8f));
            }
            String time = Issue.Estimate(issue);
            badges.Add(Layouts.Filler());
            // The time estimate is shown only when a fix is offered.
            if (time.Length > 0 && canFix)
            {
                badges.Add(UI.L("Estimated time · " + time, 8.5f, false, UI.Muted));
            }

            Body.Add(UI.L(Issue.Title(issue), 14f, true));

            // Why this problem has no fix.
            if (!String.IsNullOrEmpty(noFixNote))
            {
                Card explain = new Card
                {
                    Fill = UI.C.BlueSoft, Edge = UI.C.BlueEdge, Accent = UI.C.Blue, Radius = 8,
                    Padding = new Padding(UI.P(16), UI.P(10), UI.P(14), UI.P(10))
                };
                Row also = new Row { Gap = UI.P(10), CenterV = false };
                also.Add(new IconBox("info", UI.C.Link, UI.Card, 22) { Circle = true });
                also.Add(Layouts.Flex(UI.L(noFixNote, 9f, false, UI.C.Text2)));
                explain.Add(also);
                Body.Add(explain);
            }

            Section("Likely cause");
            Body.Add(UI.L(J.S(issue, "description", String.Empty), 9.5f, false, UI.C.Text2));

            // The "What to do" steps are numbered from 1 in the order given.
            List<String> actions = J.Strings(issue, "resolution");
            if (actions.Count > 0)
            {
                Section("What to do");
                for (int i = 0; i < actions.Count; i++)
                {
                    Row step = new Row { Gap = UI.P(10), CenterV = false };
                    step.Add(new StepDot(22) { Number = (i + 1).ToString(), State = "active" });
                    step.Add(Layouts.Flex(UI.L(actions[i])));
                    Body.Add(step);
                }
            }

            IDictionary<String, Object> detail = J.D(issue, "detailedResolution");
            List<Object> steps = J.A(detail, "steps");
            if (steps.Count > 0)
            {
                Section("Step-by-step guide");
                Int32 n = 1;
                foreach (Object step in steps)
                {
                    // The guide's numbering runs 1, 2, 3 across all steps, separate from the "What
                    // to do" numbers.
                    Body.Add(UI.LS(n++ + ". " + J.S(step, "title", String.Empty), 10f));
                    String description = J.S(step, "description", String.Empty);
                    if (description.Length > 0)
                    {
                        Body.Add(UI.L(description, 9.5f, false, UI.Muted));
                    }
                    List<String> commands = J.Strings(step, "commands");
                    if (commands.Count > 0)
                    {
                        TextBox box;
                        // The code box shows at most 6 lines at once, even when a step has more
                        // commands.
                        Body.Add(Widgets.CodeCard(String.Join(Environment.NewLine, commands), Math.Min(6, commands.Count), out box));
                        // A command this program won't run is still shown, with the reason why.
                        foreach (String line in commands)
                        {
                            // A null reason means the command isn't held back, and no warning is
                            // shown.
                            String why = FixSafety.WhyBlocked(line);
                            if (why != null)
                            {
                                Body.Add(UI.L("The app won't run “" + Widgets.Trunc(line, 50) + "” for you because it " + why + ". Do it yourself only if you're sure.", 8.5f, false, UI.C.Amber));
                            }
                        }
                    }
                }
            }
            List<Object> links = J.A(detail, "resourceLinks");
            if (links.Count > 0)
            {
                Section("Helpful links");
                foreach (Object link in links)
                {
                    String url = J.S(link, "url", String.Empty);
                    // Only http and https links become buttons. Any other scheme is skipped rather
                    // than opened.
                    if (!url.StartsWith("https://") && !url.StartsWith("http://"))
                    {
                        continue;
                    }
                    // Falls back to the URL when the link has no title, cut to 80 characters.
                    Btn openLink = new Btn(Widgets.Trunc(J.S(link, "title", url), 80), Btn.Kind.Ghost, "external", false);
                    openLink.Click += delegate { Api.OpenUrl(url); };
                    Body.Add(openLink);
                }
            }
            Body.Add(UI.L("Findings are likely causes, not certainties.", 8.5f, false, UI.Muted));

            Footer.AlignRight = true;
            // Close is always offered. Fix it appears only when canFix is true.
            Footer.Add(new Btn("Close", Btn.Kind.Secondary, null, false)).Click += delegate { Close(); };
            if (canFix)
            {
                Footer.Add(new Btn("Fix it", Btn.Kind.Primary, null, false)).Click += delegate
                {
                    WantsFix = true;
                    Close();
                };
            }
        }
    }

    /// <summary>
    /// Asks before a sweep's fix runs anything, and shows the exact commands it would run.
    /// </summary>
    internal class FixConfirmDialog : DialogBase
    {
        /// <summary>
        /// Approved is set only by the footer button. Escape or Cancel leave it false.
        /// </summary>
        public Boolean Approved;
        public Boolean RestorePoint;

        public FixConfirmDialog(FixPlan plan, Boolean lessonsAvailable, String sweepTitle)
            : base("Run this sweep?", 640)
        {
            // Every count and list below covers only the commands that will run, not the ones held
            // back.
            List<FixCommand> all = plan.Runnable;
            Int32 slow = 0;
            foreach (FixCommand c in all)
            {
                if (FixPlan.IsSlowCommand(c.Text))
                {
                    slow++;
                }
            }
            Int32 repairs = plan.Count;
            Int32 blocked = plan.Blocked.Count;
            // Distinct step titles, in the order first seen.
            List<String> sent = new List<String>();
            foreach (FixCommand c in all)
            {
                if (!String.IsNullOrEmpty(c.StepTitle) && !sent.Contains(c.StepTitle))
                {
                    sent.Add(c.StepTitle);
                }
            }

            Body.Add(UI.L("Here's what you're about to let this program run", 14f, true));
            Body.Add(UI.L("Everything below is written down in full. When you say so, it's run exactly as written — read it first if you'd rather check a single line than trust the "
                + plan.Solutions + " sweep it came from.", 9.5f, false, UI.C.Text2));
            // Without step titles, a plural count of problems is shown instead of a list.
            Body.Add(UI.L(repairs + " repairs for " + (sent.Count == 0 ? Issue.Plural(plan.Solutions, "problem").ToLower() : "these problems:"), 9.5f, false, UI.C.Text2));

            Card facts = new Card
            {
                Fill = UI.C.Bg, Radius = 8, BorderWidth = 1, Padding = new Padding(18, 10, 18, 12),
                Gap = 6
            };
            if (sent.Count > 0)
            {
                facts.Add(UI.L(String.Join(" • ", sent.ToArray()), 9f, false, UI.C.Text2));
            }
            Body.Add(facts);

            // Every command this program will run, numbered, behind a toggle.
            Card code;
            TextBox codeBox;
            code = new Card
            {
                Fill = UI.Console, Radius = 8, Padding = new Padding(14, 10, 14, 12), Visible = false
            };
            List<String> lines = new List<String>();
            for (int i = 0; i < all.Count; i++)
            {
                // Numbered from 1, with two spaces before each command, matching the count on the
                // toggle.
                lines.Add((i + 1) + "  " + all[i].Text);
            }
            codeBox = Widgets.MakeCode(String.Join(Environment.NewLine, lines.ToArray()), 10);
            codeBox.Dock = DockStyle.None;
            codeBox.BackColor = UI.Console;
            // Room for 11 lines of 20 px plus 8 px above and below. At 100% scale that is 220 + 16
            // = 236 px.
            codeBox.Height = UI.P(11 * 20) + UI.P(8) * 2;
            code.Add(codeBox);
            Btn toggle = new Btn("View the exact commands (" + all.Count + ")",
                Btn.Kind.Ghost, "chevron-right");
            toggle.Click += delegate
            {
                code.Visible = !code.Visible;
                toggle.Icon = code.Visible ? "chevron-down" : "chevron-right";
                toggle.Text = (code.Visible ? "Hide" : "View") + " the exact commands (" + all.Count + ")";
                // Showing or hiding the commands changes the content height, so the window is
                // resized and re-centred.
                Fit();
            };
            Body.Add(toggle);
            Body.Add(code);
            // Slowest is in minutes. A warning appears only when one step may take more than 8.
            if (plan.Slowest > 8)
            {
                Boolean reinstall = false;
                foreach (FixCommand c in all)
                {
                    if (FixPlan.IsReinstallCommand(c.Text))
                    {
                        reinstall = true;
                    }
                }
                Body.Add(UI.L(reinstall
                        ? "It will download and install Windows' components again, so this can take a while and depends on how fast the download is."
                        : "This one step can take up to " + plan.Slowest + " minutes without any visible progress.", 8.5f, false, UI.C.Amber));
            }
            if (repairs == 0)
            {
                Body.Add(UI.L("Writing it down cannot repair what it would have run. Scan again if a problem is still there.", 8.5f, false, UI.C.Text2));
            }
            if (blocked > 0)
            {
                // Reuses the "Medium" severity colours for the held-back badge.
                UI.Severity("Medium", out String held, out Color heldTint, out Color heldText);
                Body.Add(new Badge(blocked + " held back from running automatically", heldTint, heldText, null, 8f));
                Body.Add(UI.L("Some commands in these sweeps aren't precise enough for the app to run by itself — they need the exact path or file name it names. "
                    + "Written down below is every command exactly as the sweep has it.", 8.5f, false, UI.C.Text2));
            }
            Body.Add(UI.L("Writing things down, applying a setting, or removing updates doesn't run anything."
                + (slow > 0 ? " Some repair downloads can take a while." : " The steps aren't applied automatically."), 8.5f, false, UI.C.Text2));

            Int32 held0 = 0;
            foreach (FixCommand c in all)
            {
                if (FixPlan.ReferencesAny(c.Text, "security identifiers", "trustworthy", "[string]::"))
                {
                    held0++;
                }
            }
            Body.Add(held0 == 0
                ? UI.L("None of the commands in this one changes the system until you let it run, and you will be asked once more after this.", 8.5f, false, UI.C.Amber)
                : UI.L(held0 == 1
                    ? "One of the commands in this one is permanent — it changes the system itself (writing down a system image). Your system drive needs about " + plan.PermanentDriveGb + " GB free."
                    : held0 + " of the commands in this one are permanent — they change the system itself (writing down a system image). Your system drive needs about " + plan.PermanentDriveGb + " GB free; the other writes only need about " + plan.DriveMb + " MB.", 8.5f, false, UI.C.Amber));

            // The one thing with a real cost if it goes wrong — so the confirmation offers a restore point.
            if (plan.HasPermanent && PermanentSafetyNet.Available())
            {
                String had = PermanentSafetyNet.Existing();
                facts.Add(had != null
                    ? UI.L("Restore points already exist on this PC, so these repairs are unlikely to find more space to write into.", 8.5f, false, UI.C.Amber)
                    : UI.L("Create a restore point first so you can step back out of this. A single one can take up to " + PermanentSafetyNet.MaximumMinutes + " minutes, and the limit on how many this computer keeps will rotate old ones out.", 8.5f, false, UI.C.Text2));
                // Ticked by default only when no restore point exists yet.
                CheckBox restore = new CheckBox
                {
                    Text = "Create a restore point first", AutoSize = true, Checked = had == null,
                    Font = UI.F(9f), ForeColor = UI.C.Text2
                };
                // Copied once up front, so an untouched box still reports its default.
                RestorePoint = restore.Checked;
                restore.CheckedChanged += delegate { RestorePoint = restore.Checked; };
                facts.Add(restore);
            }

            if (lessonsAvailable)
            {
                Card lessons = new Card { Fill = UI.C.BlueSoft, Edge = UI.C.BlueEdge, Accent = UI.C.Blue, Radius = 8, Padding = new Padding(16, 10, 14, 10) };
                Row lessonsRow = new Row { Gap = 10, CenterV = true };
                lessonsRow.Add(UI.L(sweepTitle + " — the steps behind this, in plain language", 9f));
                Btn show = new Btn("Explain it", Btn.Kind.Blue);
                // The lessons window is placed from this dialog's location.
                show.Click += delegate { Widgets.ShowLessons(Location, sweepTitle, sent); };
                lessonsRow.Add(show).Margin = new Padding(0, 0, 0, 0);
                lessons.Add(lessonsRow);
                Body.Add(lessons);
            }

            Footer.AlignRight = true;
            Label keep = new Label
            {
                AutoSize = false,
                Text = "Keeps the problems in place" + Environment.NewLine + "the scan already reported",
                TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Left,
                Width = UI.S(210), ForeColor = UI.C.Muted, Font = UI.F(8f),
                Padding = new Padding(18, 0, 0, 0)
            };
            Footer.Add(keep);
            Footer.Add(new Btn("Keep everything", Btn.Kind.Blue, null, false)).Click += delegate
            {
                Approved = true;
                Close();
            };
            Footer.Add(new Btn("Cancel", Btn.Kind.Secondary, null, false)).Click += delegate { Close(); };

            // This first fit happens before an owner is set. OnLoad fits again to centre over the
            // owner.
            Fit();
        }
    }
}
