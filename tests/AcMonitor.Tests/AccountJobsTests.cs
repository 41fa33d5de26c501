/*
 * Drives the app's account, licence, trial, history-sync and usage-ping code end to end against an
 * in-memory AccountServer on a free loopback port, reached through ACMONITOR_SERVER. The
 * constructor points that variable at the server and loads account state, and Dispose signs out,
 * stops the server and puts the variable back. The server answers on pool threads, so tests wait
 * on its state with Until instead of checking it at once. Several tests briefly repoint
 * ACMONITOR_SERVER or PATH and restore them afterwards.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AcMonitor.Monitoring;
using AcMonitor.Settings;
using AcMonitor.Stubs;
using AcMonitor.Updates;

namespace AcMonitor.Tests;

// The account jobs end to end: the program's own classes against the account stand-in (stubs/AccountServer),
// a fresh one per test on a free loopback port, reached through ACMONITOR_SERVER.
public sealed class AccountJobsTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the server is already listening when
    /// the constructor hands its URL to the app.
    /// </summary>
    private readonly AccountServer _server = new AccountServer(FreePort()).Start();
    /// <summary>
    /// Captured before the constructor overwrites it; Dispose writes it back, and a null value
    /// removes the variable again.
    /// </summary>
    private readonly string? _before = Environment.GetEnvironmentVariable("ACMONITOR_SERVER");
    private static readonly string AppData =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AcMonitor");

    public AccountJobsTests()
    {
        Environment.SetEnvironmentVariable("ACMONITOR_SERVER", _server.Url);
        L.Set("ru");
        Account.Load();
    }

    public void Dispose()
    {
        // Signs out before the server stops, so a session a test created is not left in Account's
        // state for the next test.
        Account.SignOut();
        _server.Dispose();
        Environment.SetEnvironmentVariable("ACMONITOR_SERVER", _before);
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port; the listener is stopped at once so the returned
        // port can be bound by AccountServer or an HttpListener.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private static async Task Until(Func<bool> done)
    {
        // Up to 100 polls 50 ms apart, about five seconds; the final assert checks once more, so a
        // timeout fails the test.
        for (int i = 0; i < 100 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [Fact]
    public async Task KeyRefusedByTheServerLeavesTheFreeEdition()
    {
        var key = License.NewShortKey();
        Assert.True(Edition.CheckKey(key).Valid);          // well-formed: the page sends it to the server
        // The server answers every key activation with "invalid", so a well-formed key is still
        // refused and nothing is saved.
        Assert.Equal(KeyServer.Result.Invalid, await KeyServer.ActivateAsync(key, false));
        Assert.False(File.Exists(Path.Combine(AppData, "key.dat")));
        Assert.Null(KeyServer.Pass);
        Assert.False(Edition.IsPro);
        // Expects the Russian status for the free edition, since the constructor selected "ru".
        Assert.StartsWith("Бесплатная версия.", Edition.StatusText());
        // an empty field is refused before any request: with nothing listening it is Invalid, not NoServer
        Environment.SetEnvironmentVariable("ACMONITOR_SERVER", "http://127.0.0.1:" + FreePort());
        Assert.Equal(KeyServer.Result.Invalid, await KeyServer.ActivateAsync("  ", false));
        // The same well-formed key does reach the network, and with no listener on the fresh port
        // the result is NoServer.
        Assert.Equal(KeyServer.Result.NoServer, await KeyServer.ActivateAsync(key, false));
    }

    [Fact]
    public async Task TrialDoesNotStartThroughTheStandIn()
    {
        // The server answers /api/trial with "unavailable", which the test expects Trial to report
        // as NoServer.
        Assert.Equal(Trial.StartResult.NoServer, await Trial.StartAsync());
        Assert.False(Trial.Used);
        Assert.False(Edition.IsPro);
        // the setting only replaces the address: slashes alone leave the real server (and its checks) in force
        Environment.SetEnvironmentVariable("ACMONITOR_SERVER", "/");
        Assert.True(Account.Configured);
    }

    [Fact]
    public async Task BrowserSignInKeepsTheSessionUntilSignOut()
    {
        // Process.Start(url) on Linux needs an xdg-open: a do-nothing one, first on PATH
        var bin = Directory.CreateTempSubdirectory("t6-bin").FullName;
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\nexit 0\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // The folder goes first, with ':' as the Unix separator, so the do-nothing xdg-open is
        // found before any real one.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            // Not awaited yet: the sign-in keeps polling the server until the code shown to the
            // user is confirmed.
            var signIn = Account.StartAsync();
            await Until(() => _server.PendingLogins.Count > 0);
            // Confirming attaches the e-mail to the pending sign-in, so the app's next poll
            // receives a session token.
            Assert.True(_server.Confirm(_server.PendingLogins[0], "a@b.c"));
            // An empty string is what a successful sign-in returns.
            Assert.Equal("", await signIn);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(bin, true);
        }
        var (token, owner) = Account.HistoryCredentials();
        Assert.True(Account.SignedIn);
        Assert.Equal("a@b.c", Account.Name);
        // The owner id comes from the server, which creates one per e-mail on first sign-in.
        Assert.Equal(_server.OwnerOf("a@b.c"), owner);
        Assert.NotEqual("", token);
        Assert.False(Account.PassValid);                   // a session is not a licence
        Assert.False(Account.ProActive);
        Assert.False(Edition.IsPro);
        Account.Load();                                    // the session outlives a restart
        Assert.Equal((token, owner), Account.HistoryCredentials());

        Account.SignOut();
        Assert.False(Account.SignedIn);
        Assert.Equal(("", ""), Account.HistoryCredentials());
        // Waits because the server only drops the session once the logout request reaches it.
        await Until(() => _server.SessionsOf(owner) == 0);
        // Reloading after sign-out must not bring the stored session back.
        Account.Load();
        Assert.False(Account.SignedIn);
    }

    [Fact]
    public async Task RegistrationByEmailIsCompletedByTheMailedCode()
    {
        // An address without '@' is refused with the Russian message asking for a valid e-mail.
        Assert.Equal("Введите корректный адрес почты.", (await Account.StartRegistrationAsync("no-address")).Message);
        var sent = await Account.StartRegistrationAsync("new@b.c");
        Assert.True(sent.Sent);
        Assert.Equal("new@b.c", sent.Email);
        string code = _server.Codes["new@b.c"];
        // With a registration pending, the same call takes a six-digit code; the test picks one
        // that differs from the mailed code, e.g. "111111" when the mailed code is "000000".
        var wrong = await Account.StartRegistrationAsync(code == "000000" ? "111111" : "000000");
        Assert.False(wrong.Complete);
        Assert.Equal("Введите правильный код из 6 цифр.", wrong.Message);
        Assert.False(Account.SignedIn);
        Assert.True((await Account.StartRegistrationAsync(code)).Complete);
        Assert.True(Account.SignedIn);
        Assert.Equal("new@b.c", Account.Name);
        Assert.Equal(_server.OwnerOf("new@b.c"), Account.HistoryCredentials().Owner);
    }

    [Fact]
    public async Task HistorySyncUploadsSavedRecordsAndDeletesRemovedOnes()
    {
        var store = new SettingsStore();
        // The delegate reads the store on each call, so setting SyncHistory later switches sync on
        // without assigning Enabled again.
        HistorySync.Enabled = () => store.Current.Stats.SyncHistory;   // as App joins them
        var saved = new List<string>();
        string owner = "";
        try
        {
            await Account.StartRegistrationAsync("h@b.c");
            Assert.True((await Account.StartRegistrationAsync(_server.Codes["h@b.c"])).Complete);
            Assert.Equal("Синхронизация отключена.", HistorySync.Status());
            store.Current.Stats.SyncHistory = true;
            owner = HistorySync.CaptureOwner();
            Assert.Equal(_server.OwnerOf("h@b.c"), owner);

            var start = DateTime.Now.AddHours(-1);
            // Both Save calls return the record's file path, which the finally block deletes.
            saved.Add(SessionHistory.Save(new SessionRecord { Game = "t6.exe", Start = start, Seconds = 600, Avg = 60, Points = [[0, 60]] }, owner));
            saved.Add(SessionHistory.SaveBench("t6.exe", start.AddMinutes(20), 60, 90, 70, 60, 20, 2, "A", new HwSnapshot(), owner));
            Assert.Equal("Есть сессии в очереди.", HistorySync.Status());
            await HistorySync.RunAsync();
            Assert.Equal("История синхронизирована.", HistorySync.Status());
            // The server keeps both records, since each has an id, a numeric startUnix and kind
            // "session" or "bench".
            Assert.Equal(["bench", "session"], _server.History(owner).Select(r => r.GetProperty("kind").GetString()).Order());

            var bench = SessionHistory.Load(5000).Single(r => r.FilePath == saved[1]);
            // The note is saved on this PC and uploaded; an empty error means the server copy is
            // up to date as well.
            Assert.Equal(new HistorySyncResult(true, ""), await HistorySync.ApplyNotesAsync(new HistoryNoteChange([bench], "ровно"), owner));
            Assert.Equal("ровно", _server.History(owner).Single(r => r.GetProperty("kind").GetString() == "bench").GetProperty("note").GetString());
            // a note saved while its record's upload waits for the reply goes out after it, not dropped with it
            using (var held = new HttpListener())
            {
                // This listener never answers by itself, so the upload carrying note "A" stays
                // pending until Accept replies.
                string url = "http://127.0.0.1:" + FreePort();
                held.Prefixes.Add(url + "/");
                held.Start();
                Environment.SetEnvironmentVariable("ACMONITOR_SERVER", url);
                var first = HistorySync.ApplyNotesAsync(new HistoryNoteChange([bench], "A"), owner);
                var upload = await held.GetContextAsync();
                // Note "B" is saved while the "A" upload still waits for its reply.
                await HistorySync.ApplyNotesAsync(new HistoryNoteChange([bench], "B"), owner);
                var second = held.GetContextAsync();
                Assert.Equal("A", Accept(upload));
                // The upload carrying "B" reaches the listener before the first call finishes, so
                // the first call does not complete with "B" unsent.
                Assert.Same(second, await Task.WhenAny(second, first));
                Assert.Equal("B", Accept(await second));
                Assert.Equal(new HistorySyncResult(true, ""), await first);
                // Points the app back at the account server for the rest of the test.
                Environment.SetEnvironmentVariable("ACMONITOR_SERVER", _server.Url);
            }
            // Removing a record deletes its local file and queues a delete, which the next
            // RunAsync sends.
            Assert.True(HistorySync.Remove(bench, owner));
            Assert.False(File.Exists(saved[1]));
            await HistorySync.RunAsync();
            Assert.Equal("session", _server.History(owner).Single().GetProperty("kind").GetString());
            Assert.Single(_server.Deleted);
            Assert.Equal("История синхронизирована.", HistorySync.Status());

            Account.SignOut();
            Assert.Equal("Войдите в профиль AcMonitor, чтобы синхронизировать историю.", HistorySync.Status());
        }
        finally
        {
            HistorySync.Enabled = () => false;
            foreach (var f in saved) File.Delete(f);
            // The sync queue folder is named by the lowercase hex SHA-256 of the owner id; it is
            // skipped when the owner was never captured.
            var queue = Path.Combine(SettingsStore.Folder, "history-sync",
                Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(owner))));
            if (owner != "" && Directory.Exists(queue)) Directory.Delete(queue, true);
        }
    }

    // Answers a held history upload as the server does: every record accepted. Returns the record's note.
    private static string? Accept(HttpListenerContext ctx)
    {
        // Reads the held request body and replies with every record id accepted; Single requires
        // exactly one record per upload.
        var records = JsonSerializer.Deserialize<JsonElement>(new StreamReader(ctx.Request.InputStream).ReadToEnd())
            .GetProperty("records").EnumerateArray().ToArray();
        ctx.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(
            new { state = "ok", accepted = records.Select(r => r.GetProperty("id").GetString()) }));
        ctx.Response.Close();
        return records.Single().GetProperty("note").GetString();
    }

    [Fact]
    public async Task UsagePingGoesOnceADayAndNotWhenTheSettingIsOff()
    {
        var settings = new SettingsStore().Current.General;
        var hw = new HwSnapshot { Ready = true, GpuName = "GPU", CpuName = "CPU" };
        var stamp = Path.Combine(Directory.CreateDirectory(AppData).FullName, "stats.txt");
        // Without the day's stamp a ping is due at once.
        File.Delete(stamp);
        try
        {
            settings.SendStats = false;
            UsageStats.SendIfDue(hw, settings.SendStats);
            // A fixed wait, because the absence of a ping cannot be polled for.
            await Task.Delay(300);
            Assert.Empty(_server.Pings);

            settings.SendStats = true;
            UsageStats.SendIfDue(hw, settings.SendStats);
            await Until(() => _server.Pings.Count == 1);
            await Task.Delay(300);                             // the day's stamp is written after the reply
            UsageStats.SendIfDue(hw, settings.SendStats);      // already sent today
            await Task.Delay(300);
            var ping = Assert.Single(_server.Pings);
            Assert.Matches("^[0-9a-f]{32}$", ping["id"]);       // a hash, never the machine id
            // No Pro is active through this server, so the ping reports "free".
            Assert.Equal("free", ping["pro"]);

            File.WriteAllText(stamp, "2000-01-01");            // sent on another day: due again
            UsageStats.SendIfDue(hw, settings.SendStats);
            await Until(() => _server.Pings.Count == 2);
        }
        finally { File.Delete(stamp); }
    }
}
