using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TaldeTec.Tests
{
    /// <summary>History and Settings share the test data folder with other history writers, so
    /// they run in one collection and start from Clear().</summary>
    [Collection("history")]
    public class HistoryTests
    {
        private static ScanResult Scan(DateTime when, int score = 72)
        {
            return new ScanResult
            {
                Response = J.Parse("{\"analysisId\":\"a-" + when.Ticks + "\",\"result\":{\"healthScore\":" + score +
                                   ",\"issues\":[{\"title\":\"Low disk\",\"severity\":\"warning\"}]}}"),
                YouSaid = "it is slow",
                When = when,
                DaysBack = 30,
            };
        }

        [Fact]
        public void ScansListNewestFirstCappedAndReloadAsSaved()
        {
            History.Clear();
            DateTime now = DateTime.Now;
            foreach (int d in new[] { 3, 1, 2 }) History.SaveScan(Scan(now.AddDays(-d), 60 + d));
            var rows = History.List(2);
            Assert.Equal(new[] { now.AddDays(-1), now.AddDays(-2) }, rows.Select(r => r.When));
            Assert.Equal(61, rows[0].Score);
            Assert.Contains("1 finding", rows[0].Title);

            // The unlock re-save: same time, a new file, and the old one can then be deleted.
            var first = Scan(now.AddDays(-1));
            History.SaveScan(first);
            var again = Scan(now.AddDays(-1));
            History.SaveScan(again);
            Assert.NotEqual(first.File, again.File);
            File.Delete(first.File);
            var back = History.LoadScan(History.List(1)[0]);
            Assert.Equal(again.File, back.File);
            Assert.Equal(now.AddDays(-1), back.When);
            Assert.Equal("it is slow", back.YouSaid);
            Assert.Equal(30, back.DaysBack);
            Assert.Equal(4, History.List(10).Count);
        }

        [Fact]
        public void FixedSinceCountsOnlyLaterFixesAndTheirFixedKeys()
        {
            History.Clear();
            History.SaveFix("Before", "All 1 step finished", "fixed", new List<string> { "a" }, "log", new List<string> { "k1" }, "");
            Thread.Sleep(30);
            DateTime scanned = DateTime.Now;
            Thread.Sleep(30);
            History.SaveFix("After", "1 of 2 steps finished", "partial", new List<string> { "a", "b" }, "log", new List<string> { "k2" }, "");
            Assert.Equal(new[] { "k2" }, History.FixedSince(scanned));
            Assert.Equal(2, History.FixedSince(DateTime.MinValue).Count);

            var fix = History.List(5)[0];
            Assert.Equal("partial", fix.Outcome);
            var f = History.Load(fix.File);
            Assert.Equal(new[] { "a", "b" }, J.Strings(f, "commands"));
            Assert.Equal("After", J.S(f, "title"));
        }

        [Fact]
        public void PruneRemovesOnlyEntriesOlderThanTheDays()
        {
            History.Clear();
            History.SaveScan(Scan(DateTime.Now.AddDays(-100)));
            History.SaveScan(Scan(DateTime.Now.AddDays(-10)));
            History.Prune(0);
            Assert.Equal(2, History.List(10).Count);
            History.Prune(30);
            var left = History.List(10);
            Assert.Single(left);
            Assert.True(left[0].When > DateTime.Now.AddDays(-11));
            Assert.True(History.SizeBytes() > 0);
        }

        [Fact]
        public void UnreadableEntryIsSkippedAndLoadsAsNull()
        {
            History.Clear();
            History.SaveScan(Scan(DateTime.Now));
            var row = History.List(10)[0];
            File.WriteAllText(row.File, "{ not json");
            Assert.Empty(History.List(10));
            Assert.Null(History.LoadScan(row));
            Assert.Null(History.Load(row.File));
        }

        [Fact]
        public void SettingsSurviveAReloadAndABrokenFileGivesDefaults()
        {
            File.WriteAllText(Path.Combine(AppInfo.DataDir, "settings.json"), "not json");
            var s = Settings.Load();
            Assert.Equal(7, s.DaysBack);
            Assert.True(s.RestorePoint);
            Assert.Equal(DateTime.MinValue, s.LastReminder);

            DateTime reminded = DateTime.Now.AddDays(-3);
            s.ReminderDays = 14; s.KeepHistoryDays = 90; s.Theme = "dark"; s.LastReminder = reminded; s.SkippedVersion = "3.2.0";
            s.Save();
            var t = Settings.Load();
            Assert.Equal(new object[] { 14, 90, "dark", reminded, "3.2.0" },
                new object[] { t.ReminderDays, t.KeepHistoryDays, t.Theme, t.LastReminder, t.SkippedVersion });
            // Leave the defaults for the other tests.
            new Settings().Save();
        }
    }
}
