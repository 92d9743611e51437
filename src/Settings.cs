using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TaldeTec
{
    /// <summary>
    /// The person's choices from the Settings page, kept in settings.json in the data folder.
    /// </summary>
    internal class Settings
    {
        // Defaults follow the Settings page: a 7-day scan, no reminder, history kept forever, a
        // restore point before fixes ("Recommended"), the Windows theme and update notices on.
        // Crash reports are opt-in: the page asks before anything leaves the PC.
        public int DaysBack = 7, ReminderDays, KeepHistoryDays;
        public DateTime LastReminder = DateTime.MinValue;
        public bool RestorePoint = true, CrashReports, CheckUpdates = true;
        public string Theme = "system", SkippedVersion = string.Empty;

        private static readonly object Gate = new object();
        private static Settings current;

        private static string FilePath { get { return Path.Combine(AppInfo.DataDir, "settings.json"); } }

        /// <summary>
        /// The app's one shared copy, read from disk the first time it is asked for. The pages
        /// change it and call Save, so it never needs reading again while the app runs.
        /// </summary>
        public static Settings Current
        {
            get
            {
                lock (Gate)
                {
                    if (current == null) current = Load();
                    return current;
                }
            }
        }

        /// <summary>
        /// A fresh copy from disk, for the reminder run, which is its own short-lived process. A
        /// missing or unreadable file, or a missing value, gives the default.
        /// </summary>
        public static Settings Load()
        {
            Settings s = new Settings();
            object o = null;
            try
            {
                if (File.Exists(FilePath)) o = J.Parse(File.ReadAllText(FilePath));
            }
            catch (Exception e) { Log.Error(e, "read settings"); }
            if (!(o is IDictionary<string, object>)) return s;
            s.DaysBack = J.I(o, "daysBack", s.DaysBack);
            s.ReminderDays = J.I(o, "reminderDays", s.ReminderDays);
            s.KeepHistoryDays = J.I(o, "keepHistoryDays", s.KeepHistoryDays);
            s.LastReminder = J.Date(o, "lastReminder") ?? DateTime.MinValue;
            s.RestorePoint = J.B(o, "restorePoint", s.RestorePoint);
            s.CrashReports = J.B(o, "crashReports", s.CrashReports);
            s.CheckUpdates = J.B(o, "checkUpdates", s.CheckUpdates);
            s.Theme = J.S(o, "theme", s.Theme);
            s.SkippedVersion = J.S(o, "skippedVersion", s.SkippedVersion);
            return s;
        }

        public void Save()
        {
            var o = new Dictionary<string, object>
            {
                { "daysBack", DaysBack },
                { "reminderDays", ReminderDays },
                { "keepHistoryDays", KeepHistoryDays },
                // Never reminded is left empty: MinValue written with a time zone could not be
                // read back as the same moment.
                { "lastReminder", LastReminder == DateTime.MinValue ? string.Empty : LastReminder.ToString("o", CultureInfo.InvariantCulture) },
                { "restorePoint", RestorePoint },
                { "crashReports", CrashReports },
                { "checkUpdates", CheckUpdates },
                { "theme", Theme ?? "system" },
                { "skippedVersion", SkippedVersion ?? string.Empty },
            };
            File.WriteAllText(FilePath, J.Write(o));
        }
    }
}
