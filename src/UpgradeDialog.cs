/*
 * Builds the dialog that asks the user to pick a paid plan, plus a small dialog that shows text in
 * a scrolling box with a copy button. UpgradeDialog reads two plans from the site config. If
 * either is missing, it offers only a link to the pricing page; otherwise it builds two plan
 * cards. Picking a card or its button highlights that card, opens the pricing page, reveals a
 * one-time note and raises PlanOpened. Signed-out users also get a sign-in button that closes the
 * dialog with WantsSignIn set for the caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace TaldeTec
{
    /// <summary>
    /// Asks the user to choose a paid plan. On taldetec.com.
    /// </summary>
    internal class UpgradeDialog : DialogBase
    {
        /// <summary>
        /// Set only by the footer Sign in button. The caller reads it after the dialog closes.
        /// </summary>
        public bool WantsSignIn;
        /// <summary>
        /// cards and ctas are parallel lists: index i in both belongs to the same plan, and Select
        /// relies on that.
        /// </summary>
        private readonly System.Collections.Generic.List<Card> cards = new System.Collections.Generic.List<Card>();
        private readonly System.Collections.Generic.List<Btn> ctas = new System.Collections.Generic.List<Btn>();
        /// <summary>
        /// Note revealed after a plan is opened. It stays null when the plans could not be loaded.
        /// </summary>
        private Label opened;

        public UpgradeDialog(SiteConfig config, int issueCount, bool signedIn, string pricingUrl)
            : base("Unlock fixes", 760)
        {
            Body.Add(UI.L("Unlock fixes for your PC", 16, true));
            // The wording follows the count: 1 gives "the issue", 3 gives "the 3 issues", and 0
            // gives the generic line.
            Body.Add(UI.L((issueCount > 0
                ? "Your scan is free. To have the app fix " + (issueCount == 1 ? "the issue" : "the " + issueCount + " issues") + " it found, choose a plan. "
                : "Choose a plan for in-app fixes and more scans. ")
                + "Payment happens securely on taldetec.com.", 10, false, UI.Muted));

            IDictionary<string, object> fix = config.Plan("fixPass");
            IDictionary<string, object> pro = config.Plan("pro");
            // The grid needs both plans. If either is missing, only a link out is offered.
            if (fix == null || pro == null)
            {
                Body.Add(UI.L("We couldn't load the plans right now. You can see them on taldetec.com.", 10));
                Btn go = Body.Add(new Btn("See plans on taldetec.com", Btn.Kind.Primary, "external"));
                go.Click += (s, e) => { Api.OpenUrl(pricingUrl); Close(); };
            }
            else
            {
                Grid grid = new Grid { Columns = 2, Gap = UI.P(16) };

                int fixDays = J.I(fix, "durationDays", 7);
                int fixPcs = J.I(fix, "pcLimit", 1);
                string fixName = J.S(fix, "name", "Fix Pass");
                // This first card is passed as popular, so it starts with the blue edge, the badge
                // and a primary button.
                grid.Add(PlanCard(fixName, Widgets.Money(J.M(fix, "price")), "once", fixDays + " days of full access · no subscription",
                    new[]
                    {
                        "In-app fixes you review first",
                        "Fix several findings in one go",
                        "Step-by-step fix guides",
                        "Up to " + J.I(fix, "analyses", 30) + " scans",
                        "Use on " + Widgets.Plural(fixPcs, "PC")
                    }, "Get " + fixName, true, pricingUrl));

                decimal annual = J.M(pro, "annual");
                string savings = J.S(pro, "annualSavings");
                string proName = J.S(pro, "name", "Pro");
                // The annual price and savings go into the subtitle, and the savings part is
                // dropped when its text is empty.
                grid.Add(PlanCard(proName, Widgets.Money(J.M(pro, "monthly")), "/ month",
                    "or " + Widgets.Money(annual) + " / year" + (savings.Length > 0 ? " (save " + savings + ")" : "") + " · cancel any time",
                    new[]
                    {
                        "Everything in " + fixName + ", any time",
                        J.I(pro, "analysesPerMonth", 30) + " scans every month",
                        "Use on up to " + J.I(pro, "pcLimit", 3) + " PCs",
                        "Report history on your dashboard"
                    }, "Choose " + proName, false, pricingUrl));

                Body.Add(grid);

                Label facts = UI.L("✓ " + config.RefundDays + "-day refund     ✓ No surprise renewals     ✓ You approve every change", 9, false, UI.Muted);
                facts.TextAlign = ContentAlignment.MiddleCenter;
                Body.Add(facts);

                opened = Body.Add(UI.LS(signedIn
                    ? "✓ Opened taldetec.com in your browser. Pay there, then come back — your fixes unlock by themselves."
                    : "✓ Opened taldetec.com in your browser. After paying, come back and click Sign in below with the same account.", 9.5f, UI.C.Link));
                // Hidden until the first plan pick inside PlanCard.
                opened.Visible = false;
            }

            Body.Add(UI.L(signedIn
                ? "After paying, come back here. Your fixes unlock for these results without a new scan."
                : "After paying, come back here and sign in. Your fixes unlock for these results without a new scan.", 9, false, UI.Muted));

            // Only signed-out users get the sign-in prompt. Their note tells them to sign in after
            // paying.
            if (!signedIn)
            {
                Footer.Add(UI.L("Already paid?", 9, false, UI.Muted));
                Btn signIn = Footer.Add(new Btn("Sign in", Btn.Kind.Ghost));
                signIn.Click += (s, e) => { WantsSignIn = true; Close(); };
            }
            // The filler pushes Maybe later over to the right.
            Footer.Add(Layouts.Filler());
            Btn later = Footer.Add(new Btn("Maybe later"));
            later.Click += (s, e) => Close();
        }

        /// <summary>
        /// Raised on every plan pick, after the browser has been asked to open the page.
        /// </summary>
        public event Action PlanOpened;

        /// <summary>
        /// Builds one plan card and records it and its button in the parallel lists. The whole card
        /// surface opens the plan, not just the button.
        /// </summary>
        private Card PlanCard(string name, string price, string per, string sub, string[] features, string cta, bool popular, string url)
        {
            Card c = new Card { Edge = popular ? UI.C.Blue : UI.Border, Radius = 12, Gap = UI.P(6) };

            Row head = new Row { Gap = UI.P(8) };
            head.Add(UI.L(name, 11.5f, true));
            if (popular) { head.Add(new Badge("Most popular", Color.White, UI.C.Blue)); }
            c.Add(head);

            Row priceRow = new Row();
            priceRow.Gap = UI.P(4);
            priceRow.CenterV = false;
            priceRow.Add(UI.L(price, 22, true));
            Label p = priceRow.Add(UI.L(per, 9, false, UI.Muted));
            p.Padding = new Padding(0, UI.P(16), 0, 0);
            c.Add(priceRow);
            c.Add(UI.L(sub, 8.5f, false, UI.Muted));

            foreach (string f in features)
            {
                Row fr = new Row { Gap = UI.P(8) };
                fr.Add(new IconBox("check", UI.C.Green, UI.C.GreenSoft, 18) { Circle = true });
                fr.Add(Layouts.Flex(UI.L(f, 9.5f)));
                c.Add(fr);
            }

            c.Add(Layouts.Spacer(4));
            Btn btn = c.Add(new Btn(cta, popular ? Btn.Kind.Primary : Btn.Kind.Secondary, "external"));

            cards.Add(c);
            ctas.Add(btn);

            // Shared by the button and the card surface, so both do exactly the same thing.
            Action pick = () =>
            {
                Select(c);
                Api.OpenUrl(url);
                // The note is shown only once, and Fit resizes the dialog for the extra line.
                if (opened != null && !opened.Visible) { opened.Visible = true; Fit(); }
                if (PlanOpened != null) { PlanOpened(); }
            };
            btn.Click += (s, e) => pick();
            Clickable(c, pick);
            return c;
        }

        /// <summary>
        /// Wires left clicks on the control and all its descendants to pick. Buttons are skipped
        /// because their Click already calls pick, which would otherwise fire twice.
        /// </summary>
        private void Clickable(Control ctl, Action pick)
        {
            if (ctl is Btn) { return; }
            ctl.Cursor = Cursors.Hand;
            ctl.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) { pick(); } };
            foreach (Control child in ctl.Controls) { Clickable(child, pick); }
        }

        /// <summary>
        /// Gives the chosen card the blue edge and a primary button, and resets every other card to
        /// the plain border and a secondary button.
        /// </summary>
        private void Select(Card chosen)
        {
            for (int i = 0; i < cards.Count; i++)
            {
                bool on = cards[i] == chosen;
                cards[i].Edge = on ? UI.C.Blue : UI.Border;
                cards[i].Invalidate();
                ctas[i].Style = on ? Btn.Kind.Primary : Btn.Kind.Secondary;
                ctas[i].Invalidate();
            }
        }
    }

    /// <summary>
    /// A window that shows some plain text – a manual, a summary.
    /// </summary>
    internal class TextDialog : DialogBase
    {
        public TextDialog(string title, string heading, string text)
            : base(title, 720)
        {
            Body.Add(UI.L(heading, 12, true));
            TextBox tb;
            Body.Add(Widgets.CodeCard(text, 20, out tb));
            // Adds vertical scrolling to the text box the card hands back, so long text can be
            // read inside the fixed card.
            tb.ScrollBars = ScrollBars.Vertical;

            Footer.AlignRight = true;
            // Errors from setting the clipboard, such as another program holding it, are ignored
            // so Copy cannot bring the dialog down.
            Footer.Add(new Btn("Copy", Btn.Kind.Secondary, "copy"))
                .Click += (s, e) => { try { Clipboard.SetText(text); } catch (Exception) { } };
            Footer.Add(new Btn("Close")).Click += (s, e) => Close();
        }
    }
}
