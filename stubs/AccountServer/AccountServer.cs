// Stand-in for the AcMonitor account, licence, trial and sign-in server (Edition.Server). The real one
// is an online service that cannot be had here. The app is pointed at this one by one setting:
// ACMONITOR_SERVER=http://127.0.0.1:<port>. Plain HttpListener, bound to 127.0.0.1 only.
//
// It answers exactly the requests that Account, KeyServer, Trial, HistorySync and UsageStats send, with
// no canned records: it keeps what it is sent (sign-ins, registrations, history records, deletions,
// usage pings) in memory and answers from that.
// It is a licence server without a signing key: keys are always refused ("invalid"), trials get a state
// Trial does not accept ("unavailable"), and it never sends a pass, so Pro never switches on through it.
// Sign-in and registration work (a session token is not a licence):
//  - browser sign-in: the app asks /api/login/start and polls /api/login/poll; the "site" confirms the
//    code. A test calls Confirm(code, email) (PendingLogins lists the codes); a person opens
//    GET /login?code=<code>&email=<e-mail> (the URL is printed).
//  - registration: the code that would be e-mailed is kept in Codes[email] and printed.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AcMonitor.Stubs;

public sealed class AccountServer : IDisposable
{
    const int MaxDevices = 3;
    static readonly TimeSpan CodeLife = TimeSpan.FromMinutes(10);

    sealed record Session(string Owner, string Email, string Machine);
    sealed class Login { public string Code = "", Machine = "", Email = ""; public DateTime Created = DateTime.UtcNow; }
    sealed class Registration { public string Email = "", Code = ""; public DateTime Created = DateTime.UtcNow; }

    readonly HttpListener _http = new();
    readonly object _gate = new();
    readonly Dictionary<string, string> _owners = new();                  // e-mail → owner id
    readonly Dictionary<string, Session> _sessions = new();               // token → session
    readonly Dictionary<string, Login> _logins = new();                   // request → browser sign-in
    readonly Dictionary<string, Registration> _registrations = new();     // challenge → registration
    readonly Dictionary<string, string> _codes = new();                   // e-mail → code "sent" by mail
    readonly Dictionary<string, Dictionary<string, JsonElement>> _history = new();   // owner → id → record
    readonly List<string> _deleted = new();
    readonly List<Dictionary<string, string>> _pings = new();

    public AccountServer(int port) => Url = "http://127.0.0.1:" + port;

    public string Url { get; }

    public AccountServer Start()
    {
        _http.Prefixes.Add(Url + "/");
        _http.Start();
        _ = Task.Run(Loop);
        return this;
    }

    public void Dispose() { if (_http.IsListening) _http.Stop(); _http.Close(); }

    // ---------------------------------------------------------------- read access for tests

    /// <summary>Codes of browser sign-ins that wait for the site's confirmation.</summary>
    public IReadOnlyList<string> PendingLogins { get { lock (_gate) return _logins.Values.Where(l => l.Email == "").Select(l => l.Code).ToList(); } }
    /// <summary>Registration codes "e-mailed", by address.</summary>
    public IReadOnlyDictionary<string, string> Codes { get { lock (_gate) return new Dictionary<string, string>(_codes); } }
    /// <summary>Owner id of the account with this e-mail, or null.</summary>
    public string? OwnerOf(string email) { lock (_gate) return _owners.GetValueOrDefault(email); }
    /// <summary>History records kept for an owner.</summary>
    public IReadOnlyList<JsonElement> History(string owner) { lock (_gate) return _history.TryGetValue(owner, out var h) ? h.Values.ToList() : []; }
    /// <summary>Ids of the history records the app asked to delete.</summary>
    public IReadOnlyList<string> Deleted { get { lock (_gate) return _deleted.ToList(); } }
    /// <summary>Usage pings received.</summary>
    public IReadOnlyList<IReadOnlyDictionary<string, string>> Pings { get { lock (_gate) return _pings.ToList(); } }
    /// <summary>Signed-in sessions: how many this account has.</summary>
    public int SessionsOf(string owner) { lock (_gate) return _sessions.Values.Count(s => s.Owner == owner); }

    /// <summary>The site: the person signed in as this e-mail confirms the code the app shows.</summary>
    public bool Confirm(string code, string email)
    {
        lock (_gate)
        {
            var login = _logins.Values.FirstOrDefault(l => l.Code == code && l.Email == "" && DateTime.UtcNow - l.Created < CodeLife);
            if (login == null || email.Trim() == "") return false;
            login.Email = email.Trim();
            return true;
        }
    }

    // ---------------------------------------------------------------- HTTP

    async Task Loop()
    {
        while (_http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    void Handle(HttpListenerContext ctx)
    {
        try
        {
            string path = ctx.Request.Url!.AbsolutePath;
            if (ctx.Request.HttpMethod == "GET" && path == "/login")
            {
                string code = ctx.Request.QueryString["code"] ?? "", email = ctx.Request.QueryString["email"] ?? "";
                bool ok = Confirm(code, email);
                Write(ctx, ok ? 200 : 400, "text/plain", ok
                    ? $"Signed in as {email}. Return to AcMonitor."
                    : "Unknown or expired code, or no e-mail: open /login?code=<code>&email=<e-mail>.");
                return;
            }
            object? reply;
            int status = 200;
            try
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                var body = JsonSerializer.Deserialize<JsonElement>(reader.ReadToEnd());
                if (ctx.Request.HttpMethod != "POST" || body.ValueKind != JsonValueKind.Object) throw new FormatException();
                lock (_gate) reply = Answer(path, body);
                if (reply is null) { status = 404; reply = new { state = "unknown" }; }
            }
            catch (Exception ex) when (ex is JsonException or FormatException) { status = 400; reply = new { state = "bad" }; }
            Write(ctx, status, "application/json", JsonSerializer.Serialize(reply));
        }
        catch { try { ctx.Response.Abort(); } catch { } }
    }

    static void Write(HttpListenerContext ctx, int status, string type, string text)
    {
        var data = Encoding.UTF8.GetBytes(text);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type + "; charset=utf-8";
        ctx.Response.ContentLength64 = data.Length;
        ctx.Response.OutputStream.Write(data);
        ctx.Response.Close();
    }

    static string S(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    static string Random(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
    static string Digits() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    // Under _gate. null: unknown path.
    object? Answer(string path, JsonElement b)
    {
        switch (path)
        {
            // licence server: no signing key, so no key and no trial is ever granted
            case "/api/key/activate":
            case "/api/key/refresh": return new { state = "invalid" };
            case "/api/key/release": return new { state = "ok" };
            case "/api/trial": return new { state = "unavailable" };
            case "/api/release": return new { state = "none" };        // no release news is known here

            case "/api/ping":
                _pings.Add(b.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String)
                    .ToDictionary(p => p.Name, p => p.Value.GetString()!));
                return new { state = "ok" };

            case "/api/login/start":
            {
                var login = new Login { Code = Digits(), Machine = S(b, "machine") };
                string request = Random(16);
                _logins[request] = login;
                Console.WriteLine($"sign-in code {login.Code}: confirm at {Url}/login?code={login.Code}&email=<e-mail>");
                return new { state = "ok", code = login.Code, request };
            }
            case "/api/login/poll":
            {
                if (!_logins.TryGetValue(S(b, "request"), out var login) || DateTime.UtcNow - login.Created >= CodeLife)
                {
                    _logins.Remove(S(b, "request"));
                    return new { state = "expired" };
                }
                if (login.Email == "") return new { state = "wait" };
                _logins.Remove(S(b, "request"));
                return SignIn(login.Email, login.Machine);
            }

            case "/api/register":
            {
                string email = S(b, "email").Trim();
                if (email.Length > 100 || email.IndexOf('@') < 1) return new { state = "invalid" };
                var pending = _registrations.FirstOrDefault(r => r.Value.Email == email && DateTime.UtcNow - r.Value.Created < CodeLife);
                if (pending.Value != null) return new { state = "retry", email, challenge = pending.Key };
                string challenge = Random(16), code = Digits();
                _registrations[challenge] = new Registration { Email = email, Code = code };
                _codes[email] = code;
                Console.WriteLine($"registration code for {email}: {code}");
                return new { state = "sent", email, challenge };
            }
            case "/api/register/confirm":
            {
                string challenge = S(b, "challenge");
                if (!_registrations.TryGetValue(challenge, out var reg) || DateTime.UtcNow - reg.Created >= CodeLife)
                {
                    _registrations.Remove(challenge);
                    return new { state = "expired" };
                }
                if (S(b, "code") != reg.Code) return new { state = "wrong" };
                _registrations.Remove(challenge);
                _codes.Remove(reg.Email);
                return SignIn(reg.Email, S(b, "machine"));
            }
        }

        // everything else belongs to a signed-in session
        if (!path.StartsWith("/api/", StringComparison.Ordinal)) return null;
        string token = S(b, "token");
        var session = _sessions.GetValueOrDefault(token);
        switch (path)
        {
            case "/api/account":
                return session == null ? new { state = "logout" } : new { state = "ok", name = session.Email };
            case "/api/logout":
                _sessions.Remove(token);
                return new { state = "ok" };
            case "/api/profile":
                if (session == null) return new { state = "logout" };
                return new { state = "ok", name = session.Email, devices = new { connected = Machines(session.Owner).Count, limit = MaxDevices } };
            case "/api/history/upload":
            {
                if (session == null) return new { state = "logout" };
                if (session.Owner != S(b, "owner")) return new { state = "forbidden" };
                var accepted = new List<string>();
                var rejected = new List<string>();
                var kept = _history.TryGetValue(session.Owner, out var h) ? h : _history[session.Owner] = new();
                if (b.TryGetProperty("records", out var records) && records.ValueKind == JsonValueKind.Array)
                    foreach (var r in records.EnumerateArray())
                    {
                        if (r.ValueKind != JsonValueKind.Object || S(r, "id") == "") continue;
                        bool valid = r.TryGetProperty("startUnix", out var start) && start.ValueKind == JsonValueKind.Number
                                     && S(r, "kind") is "session" or "bench";
                        if (valid) kept[S(r, "id")] = r.Clone();
                        (valid ? accepted : rejected).Add(S(r, "id"));
                    }
                return new { state = "ok", accepted, rejected };
            }
            case "/api/history/delete":
            {
                if (session == null) return new { state = "logout" };
                if (session.Owner != S(b, "owner")) return new { state = "forbidden" };
                var deleted = new List<string>();
                if (b.TryGetProperty("ids", out var ids) && ids.ValueKind == JsonValueKind.Array)
                    foreach (var id in ids.EnumerateArray().Where(i => i.ValueKind == JsonValueKind.String).Select(i => i.GetString()!))
                    {
                        _history.GetValueOrDefault(session.Owner)?.Remove(id);
                        _deleted.Add(id);
                        deleted.Add(id);
                    }
                return new { state = "ok", deleted };
            }
        }
        return null;
    }

    List<string> Machines(string owner) => _sessions.Values.Where(s => s.Owner == owner).Select(s => s.Machine).Distinct().ToList();

    // A new session for this PC; a PC beyond the account's limit is refused.
    object SignIn(string email, string machine)
    {
        if (!_owners.TryGetValue(email, out var owner)) _owners[email] = owner = Random(12);
        var machines = Machines(owner);
        if (!machines.Contains(machine) && machines.Count >= MaxDevices) return new { state = "limit" };
        foreach (var old in _sessions.Where(s => s.Value.Owner == owner && s.Value.Machine == machine).Select(s => s.Key).ToList())
            _sessions.Remove(old);
        string token = Random(24);
        _sessions[token] = new Session(owner, email, machine);
        return new { state = "ok", token, owner, name = email };
    }
}
