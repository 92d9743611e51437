/*
 * Builds two modal windows, one for a single scan finding and one for a set of fix plans.
 * DetailsDialog reads one issue object and lays out, in this order: badges, the title, an optional
 * note on why there is no fix, the cause, numbered actions, a step-by-step guide with commands,
 * and web links. Its Fix it button sets WantsFix before closing, so the caller reads that flag
 * once the dialog ends. FixConfirmDialog gathers the runnable commands of every plan, counts the
 * held-back and slow ones, lists distinct finding titles, and hides the full numbered command text
 * behind a toggle. The caller then reads Approved and RestorePoint. Both put content into Body and
 * buttons into Footer, which come from DialogBase.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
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
        /// Stays false unless Fix it is clicked. Close, Escape and the window's close box all leave
        /// it false, so the caller can treat false as "do nothing".
        /// </summary>
        public Boolean WantsFix;

        /// <summary>
        /// canFix decides both the Fix it button and whether the estimated time is shown. A
        /// noFixNote that is not null or empty adds a blue note card under the title.
        /// </summary>
        public DetailsDialog(Object issue, Boolean canFix, String noFixNote = null)
            : base("Details", 680)
        {
            String word;
            Color fore;
            Color back;
            // The issue's rank becomes a label word and a foreground and background colour through
            // the three out parameters.
            UI.Severity(Issue.Rank(issue), out word, out fore, out back);
            Row badges = Body.Add(new Row { Gap = UI.P(8) });
            badges.Add(new Badge(word, fore, back, null, 8f));
            badges.Add(UI.L(Issue.Category(issue), 8.5f, false, UI.Muted));
            if (Issue.Matches(issue))
            {
                badges.Add(new Badge("Matches what you described", UI.C.Link, UI.C.BlueSoft, "check", 8f));
            }
            String time = Issue.Estimate(issue);
            badges.Add(Layouts.Filler());
            // An empty estimate, or a dialog opened with canFix false, shows no time at all.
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
                Row noteRow = new Row { Gap = UI.P(10), CenterV = false };
                noteRow.Add(new IconBox("info", UI.C.Link, UI.Card, 22) { Circle = true });
                noteRow.Add(Layouts.Flex(UI.L(noFixNote, 9f, false, UI.C.Text2)));
                explain.Add(noteRow);
                Body.Add(explain);
            }

            Section("Likely cause");
            // A missing description gives an empty label, so the "Likely cause" heading appears
            // for every issue.
            Body.Add(UI.L(J.S(issue, "description", String.Empty), 9.5f, false, UI.C.Text2));

            List<String> actions = J.Strings(issue, "resolution");
            if (actions.Count > 0)
            {
                Section("What to do");
                // Each action gets a dot numbered i + 1, all in the "active" state, so three
                // actions show dots 1, 2 and 3.
                for (int i = 0; i < actions.Count; i++)
                {
                    Row step = new Row { Gap = UI.P(10), CenterV = false };
                    step.Add(new StepDot(22) { Number = (i + 1).ToString(), State = "active" });
                    step.Add(Layouts.Flex(UI.L(actions[i])));
                    Body.Add(step);
                }
            }

            // The guide steps and the helpful links both come from this one nested object.
            IDictionary<String, Object> detail = J.D(issue, "detailedResolution");
            List<Object> steps = J.A(detail, "steps");
            if (steps.Count > 0)
            {
                Section("Step-by-step guide");
                // n numbers the guide separately from the actions above. n++ inside the string
                // uses the value before the increment, so the first title reads "1. ".
                Int32 n = 1;
                foreach (Object step in steps)
                {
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
                        // The second argument is capped at 6: two commands pass 2, nine pass 6.
                        // Every command is still in the box's text, one per line.
                        Body.Add(Widgets.CodeCard(String.Join(Environment.NewLine, commands), Math.Min(6, commands.Count), out box));
                        // A command this program won't run is still shown, with the reason why.
                        foreach (String line in commands)
                        {
                            // A null reason means the command is allowed. Any other value is
                            // spliced in after "because it", so it has to read as the rest of that
                            // sentence.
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
                    // Only http and https addresses become buttons. Anything else, including an
                    // empty url, is skipped silently. The check is case-sensitive, so an
                    // upper-case scheme is skipped too.
                    if (!url.StartsWith("https://") && !url.StartsWith("http://"))
                    {
                        continue;
                    }
                    // The button text falls back to the url when the link has no title.
                    Btn openLink = new Btn(Widgets.Trunc(J.S(link, "title", url), 80), Btn.Kind.Ghost, "external", false);
                    // url is a new local in each pass of the loop, so each button opens its own
                    // link.
                    openLink.Click += delegate { Api.OpenUrl(url); };
                    Body.Add(openLink);
                }
            }
            Body.Add(UI.L("Findings are likely causes, not certainties.", 8.5f, false, UI.Muted));

            Footer.AlignRight = true;
            Footer.Add(new Btn("Close", Btn.Kind.Secondary, null, false)).Click += delegate { Close(); };
            if (canFix)
            {
                Footer.Add(new Btn("Fix it", Btn.Kind.Primary, null, false)).Click += delegate
                {
                    // The flag is set before Close so it is already true when the caller's wait
                    // for the dialog returns.
                    WantsFix = true;
                    Close();
                };
            }
        }
    }

    /// <summary>
    /// Asks before the chosen fixes run anything, and shows the exact commands they would run.
    /// </summary>
    internal class FixConfirmDialog : DialogBase
    {
        public Boolean Approved;
        public Boolean RestorePoint;

        /// <summary>
        /// The title reads in the singular only when exactly one plan is passed, and plans must not
        /// be null because its Count is read in the base call.
        /// </summary>
        public FixConfirmDialog(List<FixPlan> plans, Boolean restorePointDefault)
            : base(plans.Count == 1 ? "Run this fix?" : "Run these fixes?", 640)
        {
            // all keeps every plan's runnable commands in plan order. blocked adds up each plan's
            // held-back commands through LINQ Count(), which accepts any sequence.
            List<FixCommand> all = new List<FixCommand>();
            Int32 blocked = 0;
            foreach (FixPlan plan in plans)
            {
                all.AddRange(plan.Runnable);
                blocked += plan.Blocked.Count();
            }
            Int32 slow = 0;
            foreach (FixCommand c in all)
            {
                // Only runnable commands are tested, so a slow command that is held back never
                // raises the warning.
                if (FixPlan.IsSlowCommand(c.Text))
                {
                    slow++;
                }
            }
            // This counts commands, not plans: two plans with 3 and 2 runnable commands give "5
            // repairs" for 2 problems.
            Int32 repairs = all.Count;
            // Distinct finding titles, in the order chosen.
            List<String> titles = new List<String>();
            foreach (FixPlan plan in plans)
            {
                // Null or empty titles are skipped, and Contains keeps only the first of any
                // repeat, so two plans for the same finding list it once.
                if (!String.IsNullOrEmpty(plan.IssueTitle) && !titles.Contains(plan.IssueTitle))
                {
                    titles.Add(plan.IssueTitle);
                }
            }

            Body.Add(UI.L("Here's what you're about to let this program run", 14f, true));
            Body.Add(UI.L("Everything below is written down in full. When you say so, it's run exactly as written — read it first if you'd rather check each line yourself.", 9.5f, false, UI.C.Text2));
            // Without finding titles, a plural count of problems is shown instead of a list.
            Body.Add(UI.L(Widgets.Plural(repairs, "repair") + " for " + (titles.Count == 0 ? Widgets.Plural(plans.Count, "problem") : "these problems:"), 9.5f, false, UI.C.Text2));

            Card facts = new Card
            {
                Fill = UI.C.Bg, Radius = 8, Padding = new Padding(UI.P(18), UI.P(10), UI.P(18), UI.P(12)),
                Gap = UI.P(6)
            };
            if (titles.Count > 0)
            {
                // The titles are shown on one line, separated by bullets.
                facts.Add(UI.L(String.Join(" • ", titles.ToArray()), 9f, false, UI.C.Text2));
            }
            // The facts card is added even with no titles, because the restore point checkbox goes
            // into it further down.
            Body.Add(facts);

            // Every command this program will run, numbered, behind a toggle.
            Card code;
            TextBox codeBox;
            code = new Card
            {
                Fill = UI.C.CodeBg, Radius = 8, Padding = new Padding(UI.P(14), UI.P(10), UI.P(14), UI.P(12)), Visible = false
            };
            List<String> lines = new List<String>();
            for (int i = 0; i < all.Count; i++)
            {
                // Numbering starts at 1 and is followed by two spaces, giving lines such as "1  "
                // followed by the command text.
                lines.Add((i + 1) + "  " + all[i].Text);
            }
            codeBox = Widgets.Code(String.Join(Environment.NewLine, lines.ToArray()), 10);
            // Dock is cleared so that the explicit Height set two lines down takes effect.
            codeBox.Dock = DockStyle.None;
            codeBox.BackColor = UI.C.CodeBg;
            // The height is fixed from 11 * 20 plus 8 above and below, whatever the number of
            // commands.
            codeBox.Height = UI.P(11 * 20) + UI.P(8) * 2;
            code.Add(codeBox);
            Btn toggle = new Btn("View the exact commands (" + all.Count + ")",
                Btn.Kind.Ghost, "chevron-right");
            // Visibility, icon and label change together, then Fit resizes the window to the
            // content's new height.
            toggle.Click += delegate
            {
                code.Visible = !code.Visible;
                toggle.Icon = code.Visible ? "chevron-down" : "chevron-right";
                toggle.Text = (code.Visible ? "Hide" : "View") + " the exact commands (" + all.Count + ")";
                Fit();
            };
            Body.Add(toggle);
            Body.Add(code);
            // A warning appears only when a Windows repair scan or disk check is among the steps.
            if (slow > 0)
            {
                // One slow step reads "One step"; three read "3 steps".
                Body.Add(UI.L((slow == 1 ? "One step" : slow + " steps") + " can take 15 to 60 minutes without any visible progress.", 8.5f, false, UI.C.Amber));
            }
            if (blocked > 0)
            {
                // Reuses the rank 1 (medium) severity colours for the held-back badge.
                UI.Severity(1, out String held, out Color heldFore, out Color heldBack);
                Body.Add(new Badge(blocked + " held back from running automatically", heldFore, heldBack, null, 8f));
                Body.Add(UI.L("Some steps aren't safe for the app to run by itself — they could do harm, or need a path or name filled in. "
                    + "Details shows each one with the reason, so you can do it yourself if you're sure.", 8.5f, false, UI.C.Text2));
            }
            Body.Add(UI.L("None of these commands changes the system until you let it run, and Windows may ask for permission once more after this.", 8.5f, false, UI.C.Amber));

            // Copied once up front, so an untouched box still reports the caller's default.
            CheckBox restore = new CheckBox
            {
                Text = "Create a restore point first", AutoSize = true, Checked = restorePointDefault,
                Font = UI.F(9f), ForeColor = UI.C.Text2
            };
            RestorePoint = restore.Checked;
            // After the initial copy, every change of the box is written straight to the field.
            restore.CheckedChanged += delegate { RestorePoint = restore.Checked; };
            // The checkbox sits inside the facts card under the titles, since that card is already
            // in Body.
            facts.Add(restore);

            Footer.AlignRight = true;
            Footer.Add(new Btn("Cancel", Btn.Kind.Secondary, null, false)).Click += delegate { Close(); };
            // The label reads "Run the fix" for one plan, or for example "Run 3 fixes" for three.
            Footer.Add(new Btn(plans.Count == 1 ? "Run the fix" : "Run " + plans.Count + " fixes", Btn.Kind.Primary, null, false)).Click += delegate
            {
                // Approved is set before Close, so it is already true when the caller's wait
                // returns.
                Approved = true;
                Close();
            };

            // Sizes the window for the first time; DialogBase.OnLoad calls Fit again when the
            // dialog is shown.
            Fit();
        }
    }
}
