/*
 * Builds the fix-result page, the Fixes page and the History page, and loads the newest saved
 * scan. FixDone takes the per-command states from a fix run and works out a status for each
 * finding and for the run as a whole. It saves one history entry, drops fully fixed findings from
 * the selection, then draws the outcome with follow-up actions. ShowFixes and ShowHistory read
 * history through SafeHistory, so a read failure is logged and shows as an empty list. ShowHistory
 * stores the chart, labels and list in fields that FillChart and FillHistory fill later from the
 * shared range, filter and search fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace TaldeTec {
  partial class MainForm {
    /// <summary>
    /// Expects groupOf, st.Cmd and st.Error to be at least cmds.Count long. groupOf[i] is the index
    /// in plans of the finding that command i belongs to. st.Cmd[i] holds that command's state as a
    /// string such as "done", "failed", "stopped", "waiting" or "working".
    /// </summary>
    void FixDone(ScanResult scan, List<FixPlan> plans, List<FixCommand> cmds, List<int> groupOf, FixState st, bool restorePoint, string display) {
      int ok = st.Cmd.Count(x => x == "done");
      bool cancelled = st.Cancelled;
      // Full success needs every command done, the run marked ended, and no cancel; any one of
      // these missing makes the result non-green.
      bool allOk = ok == cmds.Count && st.Ended && !cancelled;
      var issueStatus = new string[plans.Count];
      var finishedKeys = new List<string>();
      for (int g = 0; g < plans.Count; g++) {
        // A plan with no commands has got == members.Count == 0, so it is reported as "fixed".
        var members = Enumerable.Range(0, cmds.Count).Where(i => groupOf[i] == g).ToList();
        int got = members.Count(i => st.Cmd[i] == "done");
        // A stop counts as "cancelled", not "failed": nothing went wrong, they chose to stop.
        bool halted = members.Any(i => st.Cmd[i] == "stopped" || (cancelled && st.Cmd[i] == "waiting"));
        // The checks run in order: fixed, then cancelled, then partial, then failed. For example,
        // with three steps where one is done and one stopped, got is 1 of 3 and halted is true, so
        // the finding is "cancelled", not "partial".
        issueStatus[g] = got == members.Count ? "fixed" : halted ? "cancelled" : got > 0 ? "partial" : "failed";
        // Only fully fixed findings are recorded as finished; partial or cancelled ones stay
        // selectable for another run.
        if (issueStatus[g] == "fixed") finishedKeys.Add(plans[g].IssueKey);
        PostFixResult(scan, plans[g].Issue, issueStatus[g], got, members.Count);
      }
      // The run-level status follows the same order as the per-finding one, so a cancel outranks
      // partial success even when some steps finished.
      string status = allOk ? "fixed" : cancelled ? "cancelled" : ok > 0 ? "partial" : "failed";
      string summary = allOk ? "All " + Widgets.Plural(cmds.Count, "step") + " finished"
                             : ok == 0 ? "No steps finished" : ok + " of " + cmds.Count + " steps finished";
      // Example: cancelled after 2 of 5 steps with a restore point gives "Cancelled by you · 2 of
      // 5 steps finished · restore point created".
      if (cancelled) summary = "Cancelled by you · " + summary;
      // The three endings cover three cases: a restore point was made; one was asked for but not
      // made; or it was switched off for this fix.
      summary += st.Restore == "done" ? " · restore point created" : restorePoint ? " · no restore point" : " · restore point turned off";

      var logForHistory = new StringBuilder();
      // Numbers the steps from 1, to match the step rows below. Steps left "waiting" or "working"
      // are logged as "Didn't run", and the display text is appended after a blank line.
      for (int i = 0; i < cmds.Count; i++)
        logForHistory.AppendLine((i + 1) + ". " + cmds[i].Text + "  →  " +
          (st.Cmd[i] == "done" ? "OK" : st.Cmd[i] == "failed" ? "Didn't work: " + st.Error[i] : st.Cmd[i] == "stopped" ? "Cancelled by you" : "Didn't run"));
      logForHistory.AppendLine();
      logForHistory.Append(display);
      // With several findings the title lists them all, each cut to 40 characters.
      string histTitle = plans.Count == 1 ? plans[0].IssueTitle : plans.Count + " findings: " + string.Join(", ", plans.Select(x => Widgets.Trunc(x.IssueTitle, 40)));
      // A failed save is only logged, so the result page is still shown. Without a scan, an empty
      // analysis id is stored.
      try { History.SaveFix(histTitle, summary, status, cmds.Select(c => c.Text).ToList(), logForHistory.ToString(), finishedKeys, scan == null ? "" : scan.AnalysisId); } catch (Exception ex) { Log.Error(ex, "save fix"); }
      HistoryChanged();
      // Removing the finished keys keeps fixed findings from being picked again by a later run.
      foreach (var k in finishedKeys) selectedKeys.Remove(k);

      var page = NewPage("fixed", "fixes");
      var center = new Stack { Gap = UI.P(14), Padding = new Padding(UI.P(90), UI.P(18), UI.P(90), 0) };
      var resultColor = allOk ? UI.C.Green : cancelled ? UI.C.Muted : UI.C.Amber;
      // The ring is always full; the outcome shows only in its colour and centre glyph: green
      // check, muted dash for cancelled, amber "!" otherwise.
      var burst = new Ring(104) { Value = 100, Bar = resultColor, Track = UI.Mix(resultColor, UI.Bg, 0.8f), Center = allOk ? "✓" : cancelled ? "–" : "!", CenterSize = 28, TextColor = resultColor, Thickness = 9 };
      var ringRow = new Row { Center = true };
      ringRow.Add(burst);
      center.Add(ringRow);
      var head = center.Add(UI.L(cancelled ? "Fix cancelled" : allOk ? (plans.Count > 1 ? "All fixes applied" : "Fix applied") : ok == 0 ? "The fix didn't work" : "Part of the fix worked", 19, true));
      head.TextAlign = ContentAlignment.MiddleCenter;
      // A restart is suggested when any finding needs one or any command counts as slow; this
      // picks the wording and makes the Restart button primary after a full success.
      bool restart = plans.Any(x => Issue.NeedsRestart(x.Issue)) || cmds.Any(c => FixPlan.IsSlowCommand(c.Text));
      var sub = center.Add(UI.L(cancelled ? "You cancelled this fix. " + (ok > 0 ? "Steps that finished before that are kept. " : "") + "You can run it again any time from your results."
        : allOk ? (restart ? "Every step finished. Restart your PC to finish the changes, then scan again to confirm the problem is gone."
                           : "Every step finished. Some changes need a restart. Then scan again to confirm the problem is gone.")
        : "Some steps didn't finish. You can see what happened below, try the step-by-step guide, or scan again.", 10, color: UI.Muted));
      sub.TextAlign = ContentAlignment.MiddleCenter;
      var buttons = new Row { Gap = UI.P(10), Center = true };
      buttons.Add(new Btn("Scan again to confirm", Btn.Kind.Primary, "refresh")).Click += (s, e) => Go("home");
      buttons.Add(new Btn("Restart now", restart && allOk ? Btn.Kind.Primary : Btn.Kind.Secondary)).Click += (s, e) => {
        // Nothing runs unless the user confirms; shutdown.exe with "/r /t 5" restarts after a
        // five-second delay, and a launch error is shown to the user.
        if (Confirm("Restart your PC now? Save your work in other apps first.", "Restart"))
          try { Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 5") { CreateNoWindow = true, UseShellExecute = false }); } catch (Exception ex) { ShowError(ex.Message); }
      };
      buttons.Add(new Btn("Back to results", Btn.Kind.Secondary)).Click += (s, e) => Go("results");
      center.Add(buttons);

      var card = new Card { Gap = 0, Padding = new Padding(UI.P(20), UI.P(14), UI.P(20), UI.P(12)) };
      card.Add(UI.Kicker("What happened"));
      for (int g = 0; g < plans.Count; g++) {
        // Per-finding headings and badges appear only when the run covered more than one finding;
        // with one finding the steps follow the kicker directly.
        if (plans.Count > 1) {
          var findingRow = new Row { Gap = UI.P(8), Padding = new Padding(0, UI.P(10), 0, UI.P(2)) };
          findingRow.Add(UI.LS(plans[g].IssueTitle, 9.5f).Flex());
          var findingStatus = issueStatus[g];
          findingRow.Add(findingStatus == "fixed" ? new Badge("Fixed", UI.C.Green, UI.C.GreenSoft, "check") :
                   findingStatus == "partial" ? new Badge("Partly fixed", UI.C.Amber, UI.C.AmberSoft) :
                   findingStatus == "cancelled" ? new Badge("Cancelled", UI.Muted, UI.C.GraySoft) :
                   new Badge("Didn't work", UI.C.Red, UI.C.RedSoft));
          card.Add(findingRow);
        }
        for (int i = 0; i < cmds.Count; i++) {
          if (groupOf[i] != g) continue;
          // A step with no title is labelled "Step n", counting from 1. The detail shows the error
          // cut to 160 characters for failures, or the command text cut to 90 characters for steps
          // that ran or are still marked working.
          var step = new StepRow(string.IsNullOrEmpty(cmds[i].StepTitle) ? "Step " + (i + 1) : cmds[i].StepTitle,
            st.Cmd[i] == "failed" ? Widgets.Trunc(st.Error[i], 160) : st.Cmd[i] == "stopped" ? "Cancelled by you" : st.Cmd[i] == "waiting" ? "Didn't run" : Widgets.Trunc(cmds[i].Text, 90),
            (i + 1).ToString(), true);
          // A step still "working" when the page is drawn is shown as failed, and a "waiting" step
          // as skipped; all other states pass through unchanged.
          step.SetState(st.Cmd[i] == "working" ? "failed" : st.Cmd[i] == "waiting" ? "skipped" : st.Cmd[i]);
          card.Add(step);
        }
      }
      var foot = new Row { Gap = UI.P(10), Padding = new Padding(0, UI.P(8), 0, 0) };
      foot.Add(UI.L(st.Restore == "done" ? "Restore point “Before TaldeTec fix” is available if anything feels wrong."
        : restorePoint ? "Windows didn't create a restore point this time (it can skip them, for example if one was made in the last 24 hours)."
        : "You turned the restore point off for this fix.", 8.5f, color: UI.Muted).Flex());
      // The System Restore button is offered only when a restore point was actually created for
      // this run.
      if (st.Restore == "done")
        foot.Add(new Btn("Undo with System Restore", Btn.Kind.Ghost, "restore")).Click += (s, e) => { try { Process.Start("rstrui.exe"); } catch (Exception ex) { ShowError(ex.Message); } };
      foot.Add(new Btn("Full log", Btn.Kind.Ghost)).Click += (s, e) => { using (var dlg = new TextDialog("Fix log", histTitle, logForHistory.ToString())) dlg.ShowDialog(this); };
      card.Add(foot);
      center.Add(card);

      // If any failed step's error contains one of these two codes, a repair card is added that
      // says rerunning the fix won't help.
      if (Enumerable.Range(0, cmds.Count).Any(i => st.Cmd[i] == "failed" && st.Error[i] != null && (st.Error[i].Contains("0x800F0915") || st.Error[i].Contains("0x800F081F")))) {
        var repair = new Card { Gap = UI.P(6), Padding = new Padding(UI.P(20), UI.P(14), UI.P(20), UI.P(14)) };
        repair.Add(UI.Kicker("Next step: let Windows repair itself"));
        repair.Add(UI.L("Windows couldn't download its repair files, so running this fix again won't help. Windows 11 has a built-in repair that reinstalls Windows and keeps your apps and files. It takes about an hour and restarts a few times.", 9.5f));
        repair.Add(UI.L("In Settings > System > Recovery, choose “Fix problems using Windows Update”, then Reinstall now. On Windows 10, use Microsoft's Media Creation Tool and choose to keep files and apps.", 9, color: UI.Muted));
        var repairRow = new Row { Gap = UI.P(10) };
        repairRow.Add(new Btn("Open Windows repair", Btn.Kind.Primary)).Click += (s, e) => { try { Process.Start("ms-settings:recovery"); } catch (Exception ex) { ShowError(ex.Message); } };
        repair.Add(repairRow);
        center.Add(repair);
      }

      if (scan != null) {
        var fixedKeys = FixedKeys();
        // Suggests the first finding, in the scan's sorted order, that is not already fixed, is
        // not part of this run, and has at least one runnable step.
        var next = scan.SortedIssues.FirstOrDefault(i => !fixedKeys.Contains(Issue.Key(i)) && plans.All(p => p.IssueKey != Issue.Key(i)) && FixPlan.From(i).Runnable.Any());
        if (next != null) {
          var nextRow = new Row { Center = true };
          nextRow.Add(new Btn("Next: fix “" + Widgets.Trunc(Issue.Title(next), 50) + "”", Btn.Kind.Ghost, "arrow-right")).Click += (s, e) => StartFix(new List<object> { next });
          center.Add(nextRow);
        }
      }
      page.Add(center);
      EndPage();
    }

    /// <summary>
    /// Lists findings from the last scan that can still be fixed, then up to 40 fix entries from
    /// the saved history.
    /// </summary>
    void ShowFixes() {
      var page = NewPage("fixes", "fixes", "Fixes", "Fix what your last scan found, and see every fix the app ran on this PC.");
      var done = FixedKeys();
      if (last != null) {
        // A finding counts as ready when it is not in FixedKeys and its plan has at least one
        // runnable step.
        var ready = last.SortedIssues.Where(i => !done.Contains(Issue.Key(i)) && FixPlan.From(i).Runnable.Any()).ToList();
        var card = new Card { Gap = UI.P(2), Padding = new Padding(UI.P(20), UI.P(14), UI.P(20), UI.P(12)) };
        var head = new Row { Gap = UI.P(10) };
        head.Add(UI.Kicker("Ready to fix · from your scan on " + last.When.ToString("MMM d")).Flex());
        // "Fix all" appears only for paid results with two or more ready findings; it passes the
        // whole ready list, including rows beyond the eight shown.
        if (ResultsPaid && ready.Count > 1)
          head.Add(new Btn("Fix all " + ready.Count, Btn.Kind.Primary, "wrench")).Click += (s, e) => StartFix(ready);
        card.Add(head);
        if (ready.Count == 0)
          card.Add(UI.L(last.Issues.Count == 0 ? "Your last scan found nothing to fix." : (ResultsPaid || last.IsPro ? "Everything the app can fix from this scan is done. Scan again to check your PC." : "Fixes from this scan unlock with Fix Pass or Pro."), 9.5f, color: UI.Muted));
        foreach (var i in ready.Take(8)) {
          string word; Color fg, bg;
          UI.Severity(Issue.Rank(i), out word, out fg, out bg);
          var row = new Row { Gap = UI.P(12), Padding = new Padding(0, UI.P(8), 0, UI.P(8)) };
          row.Add(new Badge(word, fg, bg));
          var title = row.Add(UI.LS(Issue.Title(i), 9.5f).Flex());
          title.Ellipsis = true;
          row.Add(UI.L(Issue.Estimate(i), 8.5f, color: UI.Muted));
          object item = i;
          // Unpaid users get the upgrade prompt, given the scan's issue count, instead of a fix
          // run.
          row.Add(new Btn("Fix it", ResultsPaid ? Btn.Kind.Secondary : Btn.Kind.Primary)).Click += (s, e) => { if (ResultsPaid) StartFix(new List<object> { item }); else ShowUpgrade(last.Issues.Count); };
          card.Add(new Divider()); card.Add(row);
        }
        page.Add(card);
      }
      // Keeps only "fix" entries, in the order SafeHistory returns them, capped at 40 rows.
      var fixes = SafeHistory().Where(h => h.Kind == "fix").Take(40).ToList();
      page.Add(UI.Kicker("Fix history"));
      if (fixes.Count == 0) {
        var empty = new Card { Gap = UI.P(12), Padding = new Padding(UI.P(22), UI.P(18), UI.P(22), UI.P(18)) };
        empty.Add(UI.L("No fixes yet. After a scan, choose “Fix it” on a finding. You'll see exactly what will run before anything changes.", 10, color: UI.Muted));
        var go = new Row { Gap = UI.P(10) };
        go.Add(new Btn(last != null ? "Go to results" : "Scan my PC", Btn.Kind.Primary)).Click += (s, ev) => Go(last != null ? "results" : "home");
        empty.Add(go);
        page.Add(empty);
      }
      var col = new Stack { Gap = UI.P(8) };
      foreach (var f in fixes) col.Add(HistoryRow(f));
      page.Add(col);
      EndPage();
    }

    /// <summary>
    /// Any exception while listing history is logged and turned into an empty list, so the pages
    /// still render.
    /// </summary>
    static List<HistoryItem> SafeHistory() { try { return History.List(200); } catch (Exception ex) { Log.Error(ex, "history"); return new List<HistoryItem>(); } }

    void LoadLatestScan() {
      // Takes the first "scan" entry in the list. If there is none, or loading throws, last keeps
      // its old value; the nav counts are updated either way.
      try { var latest = SafeHistory().FirstOrDefault(x => x.Kind == "scan"); if (latest != null) last = History.LoadScan(latest); } catch (Exception ex) { Log.Error(ex, "load latest scan"); }
      UpdateNavCounts();
    }

    /// <summary>
    /// Sets chartValue, chartDelta, chart and historyList, which FillChart and FillHistory write
    /// into later.
    /// </summary>
    void ShowHistory() {
      var actions = new List<Control>();
      var compare = new Btn("Compare scans", Btn.Kind.Secondary);
      compare.Click += (s, e) => CompareScans();
      actions.Add(compare);
      if (signedIn) { var dash = new Btn("Dashboard", Btn.Kind.Secondary, "external"); dash.Click += (s, e) => Api.OpenUrl(config.Url("dashboard", "/dashboard")); actions.Add(dash); }
      var page = NewPage("history", "history", "History", signedIn ? "Scans and fixes are kept on this PC. Signed-in reports are also on your dashboard." : "Scans and fixes are kept on this PC only.", actions.ToArray());

      var chartCard = new Card { Gap = UI.P(4), Padding = new Padding(UI.P(20), UI.P(16), UI.P(20), UI.P(12)) };
      var head = new Row { Gap = UI.P(10), CenterV = false };
      var info = new Stack { Gap = UI.P(2) };
      info.Add(UI.Kicker("PC health score"));
      var value = new Row { Gap = UI.P(8) };
      chartValue = value.Add(UI.L("—", 18, true));
      chartDelta = value.Add(UI.LS("", 9.5f, UI.C.Green));
      info.Add(value);
      head.Add(info.Flex());
      var ranges = head.Add(new Segmented("30 days", "90 days", "All") { Compact = true });
      ranges.Measure();
      ranges.Selected = historyRange;
      // The chosen range is stored in historyRange so it survives a page rebuild; only the chart
      // is refilled.
      ranges.Changed += i => { historyRange = i; FillChart(); };
      chartCard.Add(head);
      chart = chartCard.Add(new LineChart());
      var legend = new Row { Gap = UI.P(6) };
      legend.Add(UI.L("▲", 8, true, UI.C.Green));
      legend.Add(UI.L("Fix applied", 8.5f, color: UI.Muted));
      legend.Add(Layouts.Filler());
      legend.Add(UI.L("One point per day · hover for details", 8.5f, color: UI.Muted));
      chartCard.Add(legend);
      page.Add(chartCard);

      var bar = new Row { Gap = UI.P(10) };
      var all = SafeHistory();
      // The tab counts are taken once, when the page is built, from the same list used to decide
      // whether the footer is shown.
      var seg = bar.Add(new Segmented("All", "Scans", "Fixes").WithCounts(all.Count, all.Count(x => x.Kind == "scan"), all.Count(x => x.Kind == "fix")));
      seg.Selected = historyFilter;
      seg.Changed += i => { historyFilter = i; FillHistory(); };
      var search = bar.Add(new InputBox("Search history", "search").Flex());
      search.Box.Text = historySearch;
      // Each keystroke saves the text to historySearch and refills the list.
      search.Box.TextChanged += (s, e) => { historySearch = search.Box.Text; FillHistory(); };
      page.Add(bar);
      historyList = page.Add(new Stack { Gap = UI.P(8) });
      FillHistory();
      // The folder and clear buttons appear only when some history exists.
      if (all.Count > 0) {
        var foot = new Row { Gap = UI.P(14) };
        // The folder path is quoted so paths with spaces open correctly; launch errors are ignored
        // here.
        foot.Add(new Btn("Open the history folder", Btn.Kind.Ghost, "folder")).Click += (s, e) => { try { Process.Start("explorer.exe", "\"" + AppInfo.Sub("history") + "\""); } catch { } };
        foot.Add(new Btn("Clear history", Btn.Kind.Ghost, "trash")).Click += (s, e) => ClearHistory();
        page.Add(foot);
      }
      EndPage();
      // The chart is filled after the page is finished, using the historyRange set above.
      FillChart();
      LoadWebsiteHistory();
    }

    /// <summary>
    /// Clears only the local history, and only after confirmation. last is reset so no page keeps
    /// showing the deleted scan, then the current page is rebuilt.
    /// </summary>
    void ClearHistory() {
      if (!Confirm("Delete all saved scans and fix logs from this PC?\n\nReports on your taldetec.com dashboard aren't affected.", "Clear history")) return;
      History.Clear();
      last = null; HistoryChanged(); Go(current);
    }
  }
}
