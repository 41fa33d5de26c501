/*
 * Tests two pieces of process-wide state that share the settings folder. TrustedClock keeps a
 * floor that only moves forward and does not follow readings far ahead. CrashReport appends error
 * and crash entries to a pending file and offers them until Clear, which keeps the shown text in
 * crash_last.txt. The clock test saves the private static floor by reflection and restores it
 * afterwards. The crash tests delete the three report files before and after each run.
 */
using System.Reflection;
using AcMonitor.Settings;

namespace AcMonitor.Tests;

public class ClockCrashTests
{
    [Fact]
    public void TrustedClockOnlyMovesForwardAndIgnoresFarFutureOrLocalTimes()
    {
        // The floor is static for the whole process, so the old value is read here and the finally
        // block puts it back; otherwise a raised floor would affect later tests.
        var floor = typeof(TrustedClock).GetField("_floorTicks", BindingFlags.NonPublic | BindingFlags.Static)!;
        var saved = floor.GetValue(null);
        try
        {
            var ahead = DateTime.UtcNow.AddHours(1);
            TrustedClock.Observe(ahead);
            Assert.True(TrustedClock.UtcNow >= ahead);
            // Once the floor has passed the system clock, ClockRolledBack is expected to report
            // true.
            Assert.True(TrustedClock.ClockRolledBack);
            // A reading a day in the past must not lower the floor.
            TrustedClock.Observe(DateTime.UtcNow.AddDays(-1));
            Assert.True(TrustedClock.UtcNow >= ahead);
            // A reading three days ahead and a Local-kind reading five hours ahead are both
            // expected to be ignored, so the floor stays under two hours ahead.
            TrustedClock.Observe(DateTime.UtcNow.AddDays(3));
            TrustedClock.Observe(DateTime.Now.AddHours(5));
            Assert.True(TrustedClock.UtcNow < DateTime.UtcNow.AddHours(2));
        }
        finally { floor.SetValue(null, saved); }
    }

    /// <summary>
    /// These are the files CrashReport reads and writes; Clean deletes them so each test starts
    /// with nothing pending.
    /// </summary>
    private static readonly string[] Files = { "crash.txt", "crash_last.txt", "error.log" };

    private static void Clean()
    {
        // The folder is created first because File.Delete throws on a missing directory but does
        // nothing for a missing file.
        Directory.CreateDirectory(SettingsStore.Folder);
        foreach (var f in Files) File.Delete(Path.Combine(SettingsStore.Folder, f));
    }

    [Fact]
    public void CrashesAreRecordedShownOnceThenKeptForCopy()
    {
        Clean();
        try
        {
            Assert.Null(CrashReport.Pending());
            // This records one non-fatal entry and then one fatal entry, which the pending text
            // tags "· error" and "· CRASH".
            CrashReport.Record(new InvalidOperationException("first-fault"), false);
            CrashReport.Record(new Exception("second-fault"), true);
            var text = CrashReport.Pending()!;
            Assert.Contains("· error", text);
            Assert.Contains("first-fault", text);
            Assert.Contains("· CRASH", text);
            Assert.Contains("second-fault", text);
            // Clear empties the pending report and leaves the shown text in crash_last.txt.
            CrashReport.Clear();
            Assert.Null(CrashReport.Pending());
            Assert.Equal(text, File.ReadAllText(Path.Combine(SettingsStore.Folder, "crash_last.txt")));

            // много накопилось — новые записи не добавляются
            var pending = Path.Combine(SettingsStore.Folder, "crash.txt");
            File.WriteAllText(pending, new string('x', 65 * 1024));
            CrashReport.Record(new Exception("third-fault"), true);
            Assert.DoesNotContain("third-fault", CrashReport.Pending());
        }
        finally { Clean(); }
    }

    [Fact]
    public void ManualReportCarriesTheTailOfErrorLog()
    {
        Clean();
        try
        {
            // When there is no error.log, the manual report states that it is empty instead of
            // failing.
            Assert.Contains("error.log: empty", CrashReport.Manual());
            // About 7 KB of old text sits ahead of the new entry, and only the log's tail reaches
            // the report, so "old-head" drops out.
            File.WriteAllText(Path.Combine(SettingsStore.Folder, "error.log"), "old-head" + new string('.', 7000));
            App.Log(new Exception("latest-fault"));
            var report = CrashReport.Manual();
            Assert.Contains("--- error.log (end) ---", report);
            Assert.Contains("latest-fault", report);
            Assert.DoesNotContain("old-head", report);
        }
        finally { Clean(); }
    }
}
