/*
 * Runs the chosen fixes and reports how each one turned out. StartFix keeps only the issues that
 * have runnable commands and re-checks the account with GET /api/app/me. If the plan is still paid
 * and the user approves the confirm dialog, it calls RunFix. RunFix flattens every plan into one
 * command list, starts a FixRun and builds a progress page. A 700 ms uiTimer then re-parses the
 * run log with FixState.Parse until the run finishes and hands the result to FixDone. The busy
 * flag keeps a second fix from starting while one runs, and PostFixResult sends each analysis,
 * issue and status combination at most once through the shared fixesSent set.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;

namespace TaldeTec {
  partial class MainForm : Form {
    /// <summary>
    /// Quietly does nothing when there is no API token, the scan has no analysis id or the issue
    /// has no title.
    /// </summary>
    private void PostFixResult(ScanResult scan, object issue, string status, int stepsOk, int stepsTotal) {
      var analysisId = scan == null ? string.Empty : scan.AnalysisId;
      var title = Issue.Title(issue);
      if (string.IsNullOrEmpty(Api.Token) || analysisId.Length == 0 || title.Length == 0) return;
      // The dedupe key joins analysis, issue and status, so the same issue can still report a
      // different status later.
      var key = analysisId + "|" + Issue.Key(issue) + "|" + status;
      // The set is locked because the thread-pool callback below may remove this key at the same
      // time. When Add returns false, the key was already sent or is still in flight.
      lock (fixesSent) { if (!fixesSent.Add(key)) return; }
      var body = Api.Body("analysisId", analysisId, "issueTitle", title, "status", status,
                          "at", DateTime.UtcNow.ToString("o"));
      var issueId = Issue.Id(issue);
      if (issueId.Length > 0) body["issueId"] = issueId;
      if (stepsTotal > 0) {
        // Step counts are capped at 100 before sending, so 150 of 200 is sent as 100 of 100.
        body["stepsOk"] = Math.Min(100, stepsOk);
        body["stepsTotal"] = Math.Min(100, stepsTotal);
      }
      ThreadPool.QueueUserWorkItem(_ => {
        var r = Api.Call("POST", "/api/app/fix-result", body, 20, true, null);
        // A failed post removes the key so a later call with the same key can send again. A 404 is
        // treated as final, so its key stays recorded.
        if (!r.Ok && r.Status != 404) { lock (fixesSent) fixesSent.Remove(key); }
      });
    }

    /// <summary>
    /// Checks locally whether a fix can start, refreshes the account on a background call, then
    /// asks for confirmation before running the fix.
    /// </summary>
    private void StartFix(List<object> issues) {
      if (busy || issues == null || issues.Count == 0) return;
      // The paid check runs here before any network call. The upgrade prompt gets the last scan's
      // issue count, or 0 when there is no scan.
      if (!Paid) { ShowUpgrade(last != null ? last.Issues.Count : 0); return; }
      // Plans with no runnable command are dropped. If none are left, the first issue's details
      // are shown instead.
      var plans = issues.Select<object, FixPlan>(FixPlan.From).Where(p => p.Runnable.Any()).ToList();
      if (plans.Count == 0) { ShowDetails(issues[0], false); return; }
      // Takes the current scan now so the callback and the run use this one even if last changes
      // later.
      var scan = last;
      Bg<ApiResult>(() => {
        return Api.Call("GET", "/api/app/me", null, 20, true, null);
      }, r => {
        // A 401 means the server no longer accepts this sign-in, so local sign-in state is cleared
        // and the fix stops.
        if (r.Status == 401) {
          SignedOutLocally();
          ShowError("Your sign-in on this PC has ended. Please sign in again.");
          ShowSignIn();
          return;
        }
        // Only a successful reply replaces the account. Failures that are not offline fall through
        // to the paid check with the earlier account.
        if (r.Ok) {
          me = new Account(r.Body);
          signedIn = me.SignedIn;
          UpdatePlanBox();
          accountBox.Invalidate();
        } else if (r.Offline) {
          ShowError("We couldn't reach taldetec.com to check your plan. Check your internet connection and try again.");
          return;
        }
        // Paid is checked again because the refreshed account may have changed the plan.
        if (!Paid) { ShowUpgrade(scan.Issues.Count); return; }
        using (var dialog = new FixConfirmDialog(plans, Settings.Current.RestorePoint)) {
          dialog.ShowDialog(this);
          if (dialog.Approved) RunFix(scan, plans, dialog.RestorePoint);
        }
      });
    }

    /// <summary>
    /// Flattens the plans into one command list, starts the run, builds the progress page and
    /// drives it from a polling timer until FixDone.
    /// </summary>
    private void RunFix(ScanResult scan, List<FixPlan> plans, bool restorePoint) {
      TextBox log;
      var cmds = new List<FixCommand>();
      // Runs parallel to cmds and holds each command's plan index. Plans with 2 and 1 runnable
      // commands give {0, 0, 1}.
      var groupOf = new List<int>();
      for (var group = 0; group < plans.Count; ++group) {
        foreach (var cmd in plans[group].Runnable) { cmds.Add(cmd); groupOf.Add(group); }
      }
      var run = new FixRun();
      // If Start throws, the method returns before busy is set or the page changes. A refused UAC
      // prompt gets a gentler message and is not logged.
      try {
        run.Start(cmds.Select(c => c.Text).ToList(), restorePoint);
      } catch (Exception ex) {
        if (PowerShell.IsUacCancel(ex)) {
          ShowError("Windows permission wasn't given, so nothing was changed. Choose Fix it again when you're ready.");
        } else {
          Log.Error(ex, "fix start");
          ShowError("The fix couldn't start: " + ex.Message);
        }
        return;
      }
      busy = true;
      HideActionBar();
      var slow = cmds.Any(c => FixPlan.IsSlowCommand(c.Text));
      var cancelBtn = new Btn("Cancel fix", Btn.Kind.Danger, "x", false);
      var title = plans.Count == 1 ? "Fixing: " + Widgets.Trunc(plans[0].IssueTitle, 60) : "Fixing " + plans.Count + " findings";
      var page = NewPage("fixing", "fixes", title,
                         slow ? "Please don't turn off your PC. One of these steps can take a long time."
                              : "Please don't turn off your PC. You can keep working while this runs.",
                         cancelBtn);
      if (slow) {
        var warn = new Card { Fill = UI.C.AmberSoft, Edge = UI.Mix(UI.C.Amber, UI.C.AmberSoft, .6f), Accent = UI.C.Amber,
                              Radius = 12, Gap = UI.P(4), Padding = new Padding(UI.P(24), UI.P(12), UI.P(24), UI.P(12)) };
        warn.Add(UI.L("This can take 15 to 60 minutes", 11.5f, true, UI.C.AmberText));
        warn.Add(UI.L("Windows repair scans (DISM and SFC) are slow and can sit at the same percent for a long time. " +
                      "That's normal — it's still working. Keep your PC plugged in and don't restart until it says it's done.",
                      9, false, UI.C.AmberText));
        page.Add(warn);
      }
      var card = new Card { Padding = new Padding(UI.P(22), UI.P(16), UI.P(22), UI.P(16)), Gap = UI.P(8) };
      var top = new Row { Gap = UI.P(10) };
      var texts = new Stack { Gap = UI.P(2) };
      var status = texts.Add(UI.LS(restorePoint ? "Creating a restore point…" : "Starting…", 11.5f));
      var statusSub = texts.Add(UI.L(string.Empty, 8.5f, false, UI.Muted));
      top.Add(texts.Flex());
      var pctL = top.Add(UI.L("0%", 18, true));
      card.Add(top);
      var bar = card.Add(new Bar(10) { Gradient = true });
      var foot = new Row { Gap = UI.P(10) };
      var elapsed = foot.Add(UI.L("Elapsed 0:00", 8.5f, false, UI.Muted).Flex());
      foot.Add(UI.L("Every step is saved to History", 8.5f, false, UI.Muted));
      card.Add(foot);
      page.Add(card);

      var grid = new Grid { Columns = 2, Gap = UI.P(14), Weights = new[] { .9f, 1.1f } };
      var steps = grid.Add(new Card { Gap = 0, Padding = new Padding(UI.P(20), UI.P(8), UI.P(20), UI.P(10)) });
      var restore = steps.Add(new StepRow(restorePoint ? "Restore point" : "Restore point turned off",
                                          restorePoint ? "Trying to create “Before TaldeTec fix”" : "You chose to skip it for this fix",
                                          string.Empty, false));
      restore.SetState(restorePoint ? "working" : "skipped");
      var rows = new List<StepRow>();
      for (var index = 0; index < cmds.Count; ++index) {
        // With several plans, a heading is inserted before the first command of each plan, found
        // where groupOf changes value.
        if (plans.Count > 1 && (index == 0 || groupOf[index] != groupOf[index - 1])) {
          var kicker = steps.Add(UI.Kicker(Widgets.Trunc(plans[groupOf[index]].IssueTitle, 50)));
          kicker.Padding = new Padding(0, UI.P(10), 0, UI.P(2));
        }
        var stepTitle = string.IsNullOrEmpty(cmds[index].StepTitle) ? "Step " + (index + 1) : cmds[index].StepTitle;
        rows.Add(steps.Add(new StepRow(stepTitle, Widgets.Trunc(cmds[index].Text, 70), (index + 1).ToString(), false)));
      }
      // The log card height is 3 per command plus 4, clamped to 14 through 26. For example, 2
      // commands give 14 and 8 commands give 26.
      grid.Add(Widgets.CodeCard(string.Empty, Math.Max(14, Math.Min(26, cmds.Count * 3 + 4)), out log));
      page.Add(grid);
      EndPage();

      // Clicks are ignored once a cancel was requested or the run finished. A false return from
      // Cancel leaves the run going and shows an error.
      cancelBtn.Click += (s, e) => {
        if (run.CancelRequested || run.Finished) return;
        if (!Confirm("Cancel this fix?\n\nThe step that's running now will be stopped and the rest won't run. " +
                     "Steps that already finished stay done.\n\nStopping a Windows repair scan (DISM or SFC) partway " +
                     "is safe. Windows just won't finish that repair.", "Cancel fix")) return;
        if (run.Cancel()) {
          cancelBtn.Enabled = false;
          cancelBtn.Text = "Cancelling…";
          status.Text = "Cancelling… this can take a few seconds.";
        } else {
          ShowError("The fix couldn't be cancelled. You can close it from Task Manager or restart your PC.");
        }
      };

      var started = DateTime.Now;
      // At records the first time each key is asked for and returns that same time afterwards.
      // Step times are therefore when the timer first saw a state, up to one tick late.
      var seen = new Dictionary<string, DateTime>();
      Func<string, DateTime> At = k => {
        DateTime when;
        if (!seen.TryGetValue(k, out when)) { when = DateTime.Now; seen[k] = when; }
        return when;
      };
      // A lastLen of -1 makes the first tick parse even an empty log. A running value of -1 means
      // no step is in progress.
      int lastLen = -1, running = -1;
      // Stops any earlier timer before uiTimer is replaced, so only one tick handler drives the
      // page.
      StopTimer();
      uiTimer = new System.Windows.Forms.Timer { Interval = 700 };
      uiTimer.Tick += (s, e) => {
        elapsed.Text = "Elapsed " + Widgets.Clock(DateTime.Now - started);
        DateTime stepStart;
        // The running step's clock updates every tick even when the log is unchanged. It uses the
        // step index from the last parse.
        if (running >= 0 && running < rows.Count && seen.TryGetValue("start" + running, out stepStart)) {
          var spent = DateTime.Now - stepStart;
          rows[running].Time.Text = Widgets.Clock(spent);
          // After 2 minutes on a slow step, a reassuring line replaces the step counter until the
          // next parse rewrites it.
          if (FixPlan.IsSlowCommand(cmds[running].Text) && spent.TotalMinutes >= 2 && !run.CancelRequested)
            statusSub.Text = "Still working — about " + (int)spent.TotalMinutes +
                             " min so far on this step. Slow repair steps often take 10–30 minutes; that's normal.";
        }
        // Finished is read after the log, so output written in between is picked up by the re-read
        // at the end.
        var text = run.ReadLog();
        var finished = run.Finished;
        if (text.Length != lastLen) {
          lastLen = text.Length;
          var state = FixState.Parse(text, cmds.Count);
          if (restorePoint) {
            restore.SetState(state.Restore == "done" ? "done" : state.Restore == "skipped" ? "skipped" : "working");
            if (state.Restore == "skipped") restore.SetSub("Windows skipped it: " + Widgets.Trunc(state.RestoreMsg, 90));
            else if (state.Restore == "done") {
              restore.Title.Text = "Restore point created";
              restore.SetSub("“Before TaldeTec fix” · " + At("restore").ToString("h:mm tt"));
            }
          }
          for (var index = 0; index < rows.Count; ++index) {
            var step = state.Cmd[index];
            if (step == "working") At("start" + index);
            // A duration is shown only if this step's start was recorded. A step that went from
            // waiting to done within one tick has no start yet.
            if (step == "done" || step == "failed" || step == "stopped") {
              var end = At("end" + index);
              DateTime begin;
              if (seen.TryGetValue("start" + index, out begin)) rows[index].Time.Text = Widgets.Duration(end - begin);
            }
            // State and sub text are set only on a change, so the texts are not reset on every
            // parse.
            if (rows[index].State != step) {
              rows[index].SetState(step);
              if (step == "working" && FixPlan.IsSlowCommand(cmds[index].Text)) rows[index].SetSub("Working · slow step, can take 10–30 min");
              else if (step == "failed") rows[index].SetSub("Didn't work: " + Widgets.Trunc(state.Error[index], 130));
              else if (step == "stopped") rows[index].SetSub("Cancelled by you");
              else if (step == "done") rows[index].SetSub(Widgets.Trunc(cmds[index].Text, 70));
            }
          }
          // The restore point counts as one unit out of cmds.Count + 1, and it counts as done when
          // turned off. With 3 commands, restore done and 1 finished, this gives 2 * 100 / 4 =
          // 50%.
          var doneSteps = state.Finished + (restorePoint && state.Restore == "working" ? 0 : 1);
          var percent = doneSteps * 100 / (cmds.Count + 1);
          bar.Value = percent;
          bar.Invalidate();
          pctL.Text = percent + "%";
          running = state.Working;
          // While cancelling, the status lines are left alone so "Cancelling…" stays visible.
          if (!run.CancelRequested) {
            status.Text = restorePoint && state.Restore == "working" ? "Creating a restore point…"
                        : running >= 0 ? Widgets.Trunc(rows[running].Title.Text, 60) + "…" : "Finishing up…";
            statusSub.Text = running >= 0
              ? (plans.Count > 1 ? "Fix " + (groupOf[running] + 1) + " of " + plans.Count + " · " : string.Empty) +
                "step " + (running + 1) + " of " + cmds.Count +
                (FixPlan.IsSlowCommand(cmds[running].Text) ? " · this step is slow and can sit at one percent for a while — that's normal" : string.Empty)
              : string.Empty;
          }
          // The whole log is rebuilt on each change and scrolled to the end.
          log.Text = FixDisplay(state, cmds, restorePoint, At);
          log.SelectionStart = log.Text.Length;
          log.ScrollToCaret();
          Relayout();
        }
        if (finished) {
          StopTimer();
          busy = false;
          // The log is parsed again so the result includes output written after this tick's read.
          var result = FixState.Parse(run.ReadLog(), cmds.Count);
          if (run.CancelRequested) result.MarkCancelled();
          FixDone(scan, plans, cmds, groupOf, result, restorePoint, FixDisplay(result, cmds, restorePoint, At));
        }
      };
      uiTimer.Start();
    }

    /// <summary>
    /// Builds the log text: a timestamped line per started command, its output indented below, then
    /// a closing mark. Waiting commands are left out.
    /// </summary>
    private static string FixDisplay(FixState state, IList<FixCommand> cmds, bool restorePoint, System.Func<string, DateTime> at) {
      var builder = new System.Text.StringBuilder();
      if (restorePoint) {
        // The restore line's time comes from the first time this text was built, not from the run.
        builder.AppendLine(at("restore-start").ToString("h:mm:ss tt") + "  Restore point “Before TaldeTec fix”");
        if (state.Restore == "done") builder.AppendLine("             ✓ created");
        else if (state.Restore == "skipped") builder.AppendLine("             – skipped by Windows: " + state.RestoreMsg);
      }
      for (var index = 0; index < cmds.Count; ++index) {
        if (state.Cmd[index] == "waiting") continue;
        builder.AppendLine(at("start" + index).ToString("h:mm:ss tt") + "  " + cmds[index].Text);
        foreach (var item in state.Output[index]) builder.AppendLine("             " + item);
        if (state.Cmd[index] == "done") builder.AppendLine("             ✓ done");
        else if (state.Cmd[index] == "failed") builder.AppendLine("             ✗ didn't work: " + state.Error[index]);
        else if (state.Cmd[index] == "stopped") builder.AppendLine("             – cancelled by you");
      }
      if (state.Cancelled) builder.AppendLine("Fix cancelled by you.");
      return builder.ToString();
    }
  }
}
