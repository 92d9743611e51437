/*
 * Tests the fix pipeline from checking to running. FixSafety.WhyBlocked gives reasons for holding
 * back a raw command, FixActions.CheckParams validates action parameters, and FixPlan.From splits
 * a finding's steps into runnable and blocked commands. FixRun then runs commands through
 * PowerShell and FixState parses its log. In the theory rows a null reason means the command or
 * parameter is allowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace TaldeTec.Tests
{
    public class FixPlanTests
    {
        /// <summary>
        /// The -DisableRealtimeMonitoring rows show that the rule depends on the value: $true is
        /// blocked and $false passes. The &lt;driver.inf&gt; row is blocked because of its unfilled
        /// placeholder.
        /// </summary>
        [Theory]
        [InlineData(@"Remove-Item -Recurse -Force C:\Windows\Temp\*", "deletes files")]
        [InlineData(@"reg add HKLM\SOFTWARE\X /v Y /t REG_DWORD /d 1 /f", "edits the registry")]
        [InlineData("format D: /fs:ntfs", "formats or partitions a disk")]
        [InlineData("irm https://example.com/x.ps1 | iex", "downloads and runs code")]
        [InlineData("pnputil /add-driver <driver.inf>", "needs a path or name filled in")]
        [InlineData("bcdedit /set {default} safeboot minimal", "changes boot settings")]
        [InlineData("Set-MpPreference -DisableRealtimeMonitoring $true", "turns off security protection")]
        [InlineData("sfc /scannow", null)]
        [InlineData("DISM /Online /Cleanup-Image /RestoreHealth", null)]
        [InlineData("chkdsk C: /scan", null)]
        [InlineData("ipconfig /flushdns", null)]
        [InlineData("Set-MpPreference -DisableRealtimeMonitoring $false", null)]
        [InlineData("Get-ChildItem $env:TEMP | Sort-Object Length", null)]
        public void SafetyRules(string cmd, string why)
        {
            Assert.Equal(why, FixSafety.WhyBlocked(cmd));
        }

        /// <summary>
        /// 7.5 fails like 0 does, so days must be a whole number from 1 to 365. A service name with
        /// extra shell text after a semicolon is rejected.
        /// </summary>
        [Theory]
        [InlineData("clear-temp", "days", "30", null)]
        [InlineData("clear-temp", "days", "0", "needs a number of days from 1 to 365")]
        [InlineData("clear-temp", "days", "7.5", "needs a number of days from 1 to 365")]
        [InlineData("restart-service", "name", "wuauserv", null)]
        [InlineData("restart-service", "name", "wuauserv; rm -r x", "needs a valid Windows service name")]
        public void ParamsAreChecked(string id, string key, string value, string why)
        {
            Assert.Equal(why, FixActions.CheckParams(FixActions.All[id], new Dictionary<string, string> { { key, value } }));
        }

        [Fact]
        public void ActionsAreRankedCheckedAndSettingsPagesRun()
        {
            FixPlan p = FixPlan.From(J.Parse(@"{""title"": ""Windows files damaged"", ""detailedResolution"": {""steps"": [
                {""title"": ""Check files"", ""actions"": [{""id"": ""sfc-scannow""}, {""id"": ""clear-temp"", ""params"": {""days"": 7}}]},
                {""title"": ""Repair"", ""actions"": [{""id"": ""dism-restorehealth""}, {""id"": ""format-everything""}, {""id"": ""clear-temp"", ""params"": {""days"": 0}}]}]}}"));
            // Runnable actions come out in the plan's own order, not as written: sfc-scannow was
            // listed first but ends up last. The unknown action and the zero-day clear-temp move
            // to Blocked.
            Assert.Equal(new[] { "dism-restorehealth", "clear-temp", "sfc-scannow" }, p.Runnable.Select(c => c.Action.Id).ToArray());
            // Parameters are prefixed to the action's script as PowerShell variables, here $days =
            // 7.
            Assert.StartsWith("$days = 7;", p.Runnable.ElementAt(1).Text);
            // Blocked keeps the order in which the entries appeared, each with its reason.
            Assert.Equal(new[] { "isn't an action this version of the app knows", "needs a number of days from 1 to 365" }, p.Blocked.Select(c => c.Blocked).ToArray());

            p = FixPlan.From(J.Parse(@"{""title"": ""Updates behind"", ""detailedResolution"": {""steps"": [
                {""title"": ""Open Windows Update"", ""commands"": [""start ms-settings:windowsupdate"", ""Remove-Item C:\\Windows\\SoftwareDistribution -Recurse""]}]}}"));
            // A "start ms-settings:" command is matched to a known action that opens a settings
            // page. The Remove-Item next to it is blocked.
            FixCommand open = p.Runnable.Single();
            Assert.True(open.Action.IsOpen);
            Assert.Equal("start ms-settings:windowsupdate", open.Text);
            Assert.Equal("Open Windows Update settings", open.Action.Title);
            Assert.Equal("deletes files", p.Blocked.Single().Blocked);
        }
    }

    /// <summary>The fix job through the real runner (pwsh here): one outcome per command.</summary>
    [Collection("history")]
    public class FixRunTests
    {
        /// <summary>
        /// Polls every 200 ms until the run finishes or 60 s pass, calling Cancel at most once when
        /// cancelWhen first holds. It then parses the log for n commands.
        /// </summary>
        private static FixState Run(FixRun run, int n, Func<FixRun, bool> cancelWhen = null)
        {
            var clock = Stopwatch.StartNew();
            while (!run.Finished && clock.Elapsed < TimeSpan.FromSeconds(60))
            {
                if (cancelWhen != null && !run.CancelRequested && cancelWhen(run)) { run.Cancel(); }
                Thread.Sleep(200);
            }
            FixState s = FixState.Parse(run.ReadLog(), n);
            // As RunFix does: whatever a stop left running counts as stopped.
            if (run.CancelRequested) { s.MarkCancelled(); }
            return s;
        }

        [Fact]
        public void EachCommandEndsDoneFailedOrSkipped()
        {
            // Three outcomes are covered: normal output counts as done, an unknown command fails,
            // and output starting "DMP-SKIP:" marks a skip whose remaining text lands in Error.
            FixPlan p = FixPlan.From(J.Parse(@"{""title"": ""t"", ""detailedResolution"": {""steps"": [{""title"": ""s"", ""commands"": [
                ""Write-Output 'all good'"", ""cmd-that-does-not-exist"", ""Write-Output 'DMP-SKIP: nothing to do'""]}]}}"));
            var run = new FixRun();
            run.Start(p.Runnable.Select(c => c.Text).ToList(), false);
            FixState s = Run(run, 3);
            Assert.True(s.Ended);
            Assert.Equal(new[] { "done", "failed", "skipped" }, s.Cmd);
            Assert.Equal("all good", s.Output[0].Single());
            Assert.Equal("nothing to do", s.Error[2]);
        }

        [Fact]
        public void CancelStopsTheRunningStep()
        {
            var run = new FixRun();
            run.Start(new List<string> { "Start-Sleep 30", "Write-Output 'never'" }, false);
            // Cancel is requested once the log shows command 0 starting. That command ends as
            // stopped, and command 1, which never started, stays waiting.
            FixState s = Run(run, 2, r => r.ReadLog().Contains("CMD|0|start"));
            Assert.True(s.Cancelled);
            Assert.Equal(new[] { "stopped", "waiting" }, s.Cmd);
        }
    }
}
