/*
 * Drives SessionTracker and SessionHistory against the reports folder, which both the constructor
 * and Dispose delete. Play runs a session as the app does: Begin, a Tick per FPS sample, then
 * Finish. In these tests Finish returns "" when only history was written and null when nothing was
 * saved. The history tests check that Free shows the newest five sessions and five benchmarks, and
 * that benchmark notes are trimmed, length-limited and cleared.
 */
using AcMonitor.Monitoring;

namespace AcMonitor.Tests;

// Each test starts and ends with an empty reports folder (the history lives inside it).
public class SessionTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so calling Dispose here clears anything a stopped
    /// run left behind.
    /// </summary>
    public SessionTests() => Dispose();
    public void Dispose() { if (Directory.Exists(SessionTracker.Folder)) Directory.Delete(SessionTracker.Folder, true); }

    /// <summary>
    /// Its GPU name and temperature reappear in the saved record.
    /// </summary>
    private static readonly HwSnapshot Hw = new() { Ready = true, GpuName = "RTX 4070", CpuName = "Ryzen 7", GpuTemp = 70, CpuTemp = 60 };

    // As App drives it: Begin on the first frames, Tick per update, Finish with Stats.SaveReports and ReportMinSeconds.
    private static string? Play(string game, bool frames, bool save, int minSeconds)
    {
        var s = new SessionTracker();
        s.Begin(42, game);
        foreach (var fps in new[] { 100.0, 140.0 })
            s.Tick(new FpsMetrics { HasData = frames, Fps = fps }, Hw, "");
        return s.Finish(new FpsService(), save, minSeconds);
    }

    [Fact]
    public void FinishedSessionGoesToHistoryWithItsGraphAndNoProReportsInFree()
    {
        // Durations come from DateTime.Now: the minimum is Finish's parameter, 0 lets a short run count.
        Assert.Equal("", Play("Witcher3.exe", true, true, 0));

        var r = Assert.Single(SessionHistory.Load());
        Assert.Equal(("session", "Witcher3.exe", "RTX 4070", 70.0), (r.Kind, r.Game, r.GpuName, r.GpuTempMax));
        var point = Assert.Single(r.Points);
        // The single graph point holds the mean of the two samples, 120, at index 1.
        Assert.Equal(120f, point[1]);
        Assert.Empty(Directory.GetFiles(SessionTracker.Folder)); // no TXT report and no sessions.csv
    }

    [Fact]
    public void ShortSessionReportsOffOrNoFramesWriteNothing()
    {
        var minSeconds = new AcMonitor.Settings.AppSettings().Stats.ReportMinSeconds;
        // The default minimum duration is longer than this instant run, so nothing is saved.
        Assert.Null(Play("a.exe", true, true, minSeconds));
        Assert.Null(Play("b.exe", true, false, 0));
        Assert.Null(Play("c.exe", false, true, 0));
        // None of the three runs created the reports folder.
        Assert.False(Directory.Exists(SessionTracker.Folder));
    }

    [Fact]
    public void FreeHistoryShowsNewestFiveSessionsAndFiveBenchmarks()
    {
        var t0 = new DateTime(2026, 4, 1, 20, 0, 0);
        // Seven benchmarks a minute apart, averaging 90 to 96, plus six sessions offset by 30
        // seconds, give every record its own start.
        for (int i = 0; i < 7; i++)
            SessionHistory.SaveBench("g.exe", t0.AddMinutes(i), 30, 90 + i, 60, 50, 25, 0, "A", Hw, "");
        for (int i = 0; i < 6; i++)
            SessionHistory.Save(new SessionRecord { Game = "g.exe", Start = t0.AddMinutes(i).AddSeconds(30), Seconds = 600 }, "");

        // Free keeps the newest five of each kind and hides three: two benchmarks and one session,
        // so the oldest session shown starts at minute one.
        var shown = SessionHistory.LoadFor(false, out int hidden);
        Assert.Equal(3, hidden);
        Assert.Equal([96, 95, 94, 93, 92], shown.Where(r => r.Kind == "bench").Select(r => r.Avg));
        Assert.Equal(t0.AddMinutes(1).AddSeconds(30), shown.Where(r => r.Kind == "session").Min(r => r.Start));
        Assert.Equal(10, shown.Count);
        // With Pro all 13 records come back and none is hidden.
        Assert.Equal(13, SessionHistory.LoadFor(true, out hidden).Count);
        Assert.Equal(0, hidden);
    }

    [Fact]
    public void BenchmarkNoteIsStoredClearedAndRefusedWhenTooLongOrNotABenchmark()
    {
        var start = new DateTime(2026, 4, 2, 21, 0, 0);
        SessionHistory.SaveBench("g.exe", start, 30, 90, 60, 50, 25, 0, "A", Hw, "");
        SessionHistory.Save(new SessionRecord { Game = "g.exe", Start = start.AddMinutes(1), Seconds = 600 }, "");
        // This rereads from disk so that each check sees the stored value.
        SessionRecord Bench() => SessionHistory.Load().Single(r => r.Kind == "bench");

        // Surrounding spaces are trimmed before the note is stored.
        Assert.True(SessionHistory.SaveBenchmarkNote(Bench(), "  Ultra, DLSS Quality  "));
        Assert.Equal("Ultra, DLSS Quality", Bench().BenchmarkNote);
        var longest = new string('x', SessionHistory.BenchmarkNoteLimit);
        Assert.True(SessionHistory.SaveBenchmarkNote(Bench(), longest));
        // A note one character over BenchmarkNoteLimit is refused, and the stored note stays as it
        // was.
        Assert.False(SessionHistory.SaveBenchmarkNote(Bench(), longest + "x"));
        Assert.Equal(longest, Bench().BenchmarkNote);
        // A blank note clears the stored note to null.
        Assert.True(SessionHistory.SaveBenchmarkNote(Bench(), " "));
        Assert.Null(Bench().BenchmarkNote);

        var session = SessionHistory.Load().Single(r => r.Kind == "session");
        // Notes are refused on session records, and nothing is written.
        Assert.False(SessionHistory.SaveBenchmarkNote(session, "note"));
        Assert.Null(SessionHistory.Load().Single(r => r.Kind == "session").BenchmarkNote);
    }
}
