using System.Net.Http;
using Microsoft.Win32;

namespace AcMonitor;

/// <summary>
/// ANONYMOUS usage stats: at most once a day a tiny ping goes to the account server — a hashed
/// machine id (privacy: never the raw GUID), app version, GPU, CPU, language, OS and licence kind.
/// It rides the normal account request (Account.PostAsync), so no separate web key or setup.
/// Nothing is sent when the caller passes enabled = false.
/// </summary>
public static class UsageStats
{
    static readonly string StampFile = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AcMonitor", "stats.txt");
    /// <summary>
    /// A plain bool with no locking. It only prevents a second ping while one is awaiting.
    /// </summary>
    static bool _busy;

    /// <summary>Cheap — does nothing when already pinged today.</summary>
    public static async void SendIfDue(Monitoring.HwSnapshot hw, bool enabled)
    {
        if (_busy || !Account.Configured || !enabled || hw == null || !hw.Ready) return;
        // The day is UTC, so the once-a-day boundary is UTC midnight rather than local midnight.
        string today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        // An unreadable stamp file counts as "not sent today".
        try { if (System.IO.File.Exists(StampFile) && System.IO.File.ReadAllText(StampFile).Trim() == today) return; }
        catch { }
        _busy = true;
        try
        {
            var fields = new Dictionary<string, string>
            {
                ["id"]  = AnonId(),                          // one-way hash — see AnonId()
                ["ver"] = Edition.Version,
                ["gpu"] = hw.GpuName ?? "",
                ["cpu"] = hw.CpuName ?? "",
                ["lang"] = L.English ? "en" : "ru",          // interface language
                ["os"]  = OsName(),
                ["pro"] = ProKind()                          // free | key | trial | sub
            };
            // ConfigureAwait(true) resumes on the caller's context, so the _busy reset in finally
            // runs there too.
            var resp = await Account.PostAsync("/api/ping", fields).ConfigureAwait(true);
            // The stamp is written only after a non-null response, so a failed ping is retried on
            // the next call.
            if (resp != null)
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(StampFile)!);
                System.IO.File.WriteAllText(StampFile, today);
            }
        }
        catch { }     // best-effort; never surface to the user
        finally { _busy = false; }
    }

    /// <summary>Irreversible but STABLE 32-hex-char id: SHA-256("AcMonitor/Stats/v1|" + machine GUID), first 16
    /// bytes, written as lowercase hexadecimal.</summary>
    static string AnonId()
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        byte[] d = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("AcMonitor/Stats/v1|" + Account.MachineId));
        var sb = new System.Text.StringBuilder(32);
        // 16 of the 32 hash bytes, two lowercase hex chars each, give the 32-character id.
        for (int i = 0; i < 16; i++) sb.Append(d[i].ToString("x2"));
        return sb.ToString();
    }

    static string ProKind()
    {
        // Order sets precedence: a subscription is reported over a key, and a key over a trial.
        if (Account.ProActive) return "sub";
        if (Edition.KeyActive) return "key";
        if (Trial.Active) return "trial";
        return "free";
    }

    static string OsName()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // Build 22000 or higher is reported as Windows 11. A missing DisplayVersion leaves a
            // trailing space.
            if (k != null && int.TryParse(Convert.ToString(k.GetValue("CurrentBuildNumber")), out int build))
                return (build >= 22000 ? "Windows 11" : "Windows 10") + " " + Convert.ToString(k.GetValue("DisplayVersion") ?? "");
        }
        catch { }
        return "Windows";
    }
}
