/*
 * Covers four areas that hold process-wide state: the changelog entry for the running version, the
 * Pro time-left text under a refused key, the performance log's reset and timed lines, and promo
 * refusal. Each test that changes shared state restores it in finally. The key is cleared, the
 * Perf timer is disposed and its field nulled by reflection, and the account file is deleted and
 * reloaded so the signed-out state returns.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using AcMonitor.Settings;

namespace AcMonitor.Tests;

public class MoreJobsTests
{
    [Fact]
    public void WhatsNewHasTheRunningVersionsEntryInBothLanguages()
    {
        // App.CheckWhatsNew shows WhatsNew for Edition.Version, which looks it up with Changelog.For
        var entry = Changelog.For(Edition.Version);
        Assert.NotNull(entry);
        Assert.Same(Changelog.Versions[0], entry);             // the newest entry is the running build
        // The entry lists the same number of lines in Russian and English.
        Assert.Equal(entry.Ru.Length, entry.En.Length);
        Assert.Null(Changelog.For("0.0.0"));
    }

    [Fact]
    public void ExpiryReminderHasNothingToRemindWithoutProAndCountsTimeLeft()
    {
        L.Set("ru");
        try
        {
            Edition.SetKey("ACM-NOT-A-KEY");                    // refused key: Free, no end date, no reminder tag
            Assert.False(Edition.Info.Valid);
            Assert.False(Edition.IsPro);
            Assert.False(Edition.Expired);
            Assert.Null(Edition.ProEndsUtc);
            Assert.Equal("", Edition.ProTag);
            Assert.StartsWith("Ключ не принят: ", Edition.StatusText());

            // The 30 seconds of slack absorb the time that passes before each Left call; a target
            // that is now plus 30 seconds reads as one minute, and a minute before it reads as
            // expired.
            var now = TrustedClock.UtcNow.AddSeconds(30);
            Assert.Equal("2 дн. 3 ч", Edition.Left(now.AddDays(2).AddHours(3)));
            Assert.Equal("1 ч 30 мин", Edition.Left(now.AddMinutes(90)));
            Assert.Equal("1 мин", Edition.Left(now));
            Assert.Equal("срок истёк", Edition.Left(now.AddMinutes(-1)));
        }
        finally { Edition.SetKey(""); }
    }

    [Fact]
    public async Task PerfLogStartsFreshWhenTooBigThenWritesTimedLines()
    {
        L.Set("ru");
        // The timer lives in a private static field, so the test fires it by hand instead of
        // waiting for the tick.
        var timer = typeof(Perf).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Static)!;
        Directory.CreateDirectory(SettingsStore.Folder);
        // The log is made larger than the size Start accepts, so Start has to discard it before
        // writing its header.
        File.WriteAllText(Perf.LogPath, "old-run" + new string('x', 600 * 1024));
        try
        {
            // The lambda supplies the state text that each timed line ends with after "| ".
            Perf.Start(() => "state-t8");
            var head = File.ReadAllText(Perf.LogPath);
            Assert.DoesNotContain("old-run", head);             // over 512 KB: the old log is dropped
            Assert.Contains("AcMonitor " + Edition.Version + ", ядер: " + Environment.ProcessorCount + " ===", head);
            ((Timer)timer.GetValue(null)!).Change(0, Timeout.Infinite);   // the 10-second tick, now
            // This polls up to 100 times at 50 ms, about five seconds, for the timer callback to
            // append its line.
            for (int i = 0; i < 100 && !File.ReadAllText(Perf.LogPath).Contains("| state-t8"); i++) await Task.Delay(50);
            var line = File.ReadAllLines(Perf.LogPath)[^1];
            Assert.Contains("ЦП ", line);
            Assert.Contains("| state-t8", line);
        }
        finally
        {
            ((Timer?)timer.GetValue(null))?.Dispose();
            // Clearing the field leaves no disposed timer behind for a later Start.
            timer.SetValue(null, null);
            File.Delete(Perf.LogPath);
        }
    }

    [Fact]
    public void PromoIsRefusedWithoutAServerSignedOfferAndGrantsNothing()
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AcMonitor", "account.dat");
        // This produces Base64url without padding, the form both parts of the offer are written
        // in.
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        try
        {
            Account.Load();                                     // signed out: no offer held
            // While signed out no offer is held, so the check reports unavailable; a code
            // containing a space and "!" is refused as Invalid.
            Assert.Equal(Author.PromoResult.CheckUnavailable, Account.ApplyIntroductoryPromo("welcome10", out var percent));
            Assert.Equal(Author.PromoResult.Invalid, Account.ApplyIntroductoryPromo("no spaces!", out _));

            // an offer not signed by the server (edited session file) is refused by its signature
            var offer = B64(Encoding.UTF8.GetBytes("1|WELCOME10|50|4102444800|0")) + "." + B64(new byte[64]);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The session file is a JSON map holding a token and an offer, passed through
            // Account.Mask with the "account" label so that Load reads it back.
            File.WriteAllBytes(file, Account.Mask(JsonSerializer.SerializeToUtf8Bytes(
                new Dictionary<string, string> { ["token"] = "t8", ["offer"] = offer }), "account"));
            Account.Load();
            Assert.Equal(Author.PromoResult.BadSignature, Account.ApplyIntroductoryPromo("WELCOME10", out percent));
            // A refused promo gives a percent of zero and leaves the edition Free.
            Assert.Equal(0, percent);
            Assert.False(Edition.IsPro);
        }
        finally
        {
            File.Delete(file);
            Account.Load();
        }
    }
}
