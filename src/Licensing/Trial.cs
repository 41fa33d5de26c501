/*
 * Tracks a three-day trial whose start moment is kept in four copies: two registry values and two
 * files. Each copy holds Base64 of the start ticks plus an 8-byte HMAC tag keyed by a pepper and
 * the machine id. Load reads all copies once, keeps the earliest decoded start, and rewrites every
 * copy when one was missing. StartAsync begins the trial locally when no account server is
 * configured and otherwise asks the server. Server starts, from StartAsync or SyncAsync, are
 * applied by ApplyServer only from a signed token bound to this machine, and the earlier start
 * always wins.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace AcMonitor;

/// <summary>
/// Пробный период: метка старта в четырёх копиях на машине и общий серверный срок.
/// </summary>
public static class Trial
{
    public const int Days = 3;

    private const string RegPath = @"Software\AcMonitor";
    private const string RegName = "Cfg1";

    private static string FileA => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AcMonitor", "cache.bin");
    private static string FileB => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AcMonitor", "state.bin");

    private static readonly byte[] Pepper = Encoding.ASCII.GetBytes("TRIAL_PEPPER_PLACEHOLDER");
    private static readonly byte[] ServerDomain = Encoding.ASCII.GetBytes("AcMonitor/Trial/v1|");

    /// <summary>
    /// Null until a start is loaded or set; Used, EndsUtc and Active all read it.
    /// </summary>
    private static DateTime? _start;
    /// <summary>
    /// Makes Load run only once per process; StartAsync and SyncAsync call it first.
    /// </summary>
    private static bool _loaded;

    public static bool Used => _start.HasValue;
    public static DateTime? EndsUtc => _start?.AddDays(Days);
    /// <summary>
    /// TrustedClock.UtcNow never drops below its stored floor, so setting the system clock back
    /// does not extend the trial.
    /// </summary>
    public static bool Active => _start is { } s && TrustedClock.UtcNow < s.AddDays(Days);

    /// <summary>Прочитать копии и согласовать их без обращения к сети.</summary>
    public static void Load()
    {
        if (_loaded) return;
        _loaded = true;

        DateTime? min = null;
        bool fix = false;
        foreach (var v in ReadAll())
        {
            // A missing or unreadable copy does not count toward the minimum, but it marks the set
            // for rewriting.
            if (v is null) { fix = true; continue; }
            // Decode never throws. A damaged or foreign copy comes back as 1 January 2026 UTC,
            // which then wins as the earliest start.
            var t = Decode(v);
            if (min is null || t < min.Value) min = t;
        }
        _start = min;
        // Copies are rewritten only when a start exists; if no start was found, nothing is
        // written.
        if (_start.HasValue && fix) WriteAll(_start.Value);
    }

    public enum StartResult { Ok, Used, NoServer }

    /// <summary>Запустить пробный период самой ранней применённой копией или общим серверным сроком.</summary>
    public static async Task<StartResult> StartAsync()
    {
        Load();
        // A trial that has already ended reports Used.
        if (Used) return Active ? StartResult.Ok : StartResult.Used;   // срок уже есть: заново не начинается никогда

        if (!Account.Configured)                 // учётка не включена в сборке: офлайн-режим
        {
            // Without a server, the trial starts at the trusted current time and is stored at
            // once.
            _start = TrustedClock.UtcNow;
            WriteAll(_start.Value);
            return StartResult.Ok;
        }

        var r = await Account.PostAsync("/api/trial", new Dictionary<string, string>
        {
            ["machine"] = Account.MachineId, ["name"] = Account.PcName, ["start"] = "1",
        });
        // A null reply from PostAsync is treated as no reachable server.
        if (r is null) return StartResult.NoServer;

        var state = Account.Str(r.Value, "state");
        // Both 'ok' and 'used' states are accepted, but only when the signed pass token applies.
        if ((state is "ok" or "used") && ApplyServer(Account.Str(r.Value, "pass")))
            return Active ? StartResult.Ok : StartResult.Used;
        return StartResult.NoServer;
    }

    /// <summary>Подтянуть самый ранний серверный старт истории. True — срок или активность изменились.</summary>
    public static async Task<bool> SyncAsync()
    {
        Load();
        // Nothing to sync when no server is configured or once the trial has ended.
        if (!Account.Configured || (Used && !Active)) return false;

        bool was = Active;
        var r = await Account.PostAsync("/api/trial", new Dictionary<string, string> { ["machine"] = Account.MachineId });
        // Only a 'used' reply carries a start worth applying.
        if (r is null || Account.Str(r.Value, "state") != "used") return false;

        var before = _start;
        if (!ApplyServer(Account.Str(r.Value, "pass"))) return false;
        // True when the start moved earlier or the trial switched between active and ended.
        return before != _start || was != Active;
    }

    /// <summary>Серверный старт принимается только в заверенной подписью общей истории устройства.</summary>
    private static bool ApplyServer(string? token)
    {
        try
        {
            // A null result rejects the token. Any exception while parsing below also yields
            // false.
            var inner = Account.VerifySigned(token, ServerDomain);
            if (inner is null) return false;

            var parts = inner.Split('|');
            // The inner text has four '|'-separated fields: '1', this machine id, the start time
            // and the server time, the last two as Unix values.
            if (parts.Length != 4 || parts[0] != "1" || parts[1] != Account.MachineId) return false;

            // The server time raises the trusted clock floor before the start is compared with it.
            TrustedClock.Observe(Account.FromUnix(long.Parse(parts[3])));
            var ts = Account.FromUnix(long.Parse(parts[2]));
            // Старт у одного устройства принадлежит его общей истории. Самый ранний старт побеждает.
            if (_start is { } cur && cur < ts) ts = cur;
            _start = ts;
            // Persists the chosen start to all four copies.
            WriteAll(ts);
            return true;
        }
        catch { return false; }
    }

    // ---------------- Копии ----------------

    private static string?[] ReadAll()
    {
        // Slots are: 0 user registry, 1 machine registry (64-bit view), 2 local app data file, 3
        // common app data file. A slot stays null when its store is absent or unreadable.
        var raw = new string?[4];
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RegPath);
            if (k is not null) raw[0] = k.GetValue(RegName) as string;
        }
        catch { }
        try
        {
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(RegPath);
            if (k is not null) raw[1] = k.GetValue(RegName) as string;
        }
        catch { }
        try { if (File.Exists(FileA)) raw[2] = File.ReadAllText(FileA).Trim(); } catch { }
        try { if (File.Exists(FileB)) raw[3] = File.ReadAllText(FileB).Trim(); } catch { }
        return raw;
    }

    private static void WriteAll(DateTime startUtc)
    {
        var v = Encode(startUtc);
        // Each store is written in its own try, so a failure in one does not stop the others.
        try { using var k = Registry.CurrentUser.CreateSubKey(RegPath); k.SetValue(RegName, v); } catch { }
        try { using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(RegPath); k.SetValue(RegName, v); } catch { }
        try { Directory.CreateDirectory(Path.GetDirectoryName(FileA)!); File.WriteAllText(FileA, v); } catch { }
        try { Directory.CreateDirectory(Path.GetDirectoryName(FileB)!); File.WriteAllText(FileB, v); } catch { }
    }

    /// <summary>Метка = дата(8 байт) + отпечаток привязки к ПК(8 байт), всё в Base64.</summary>
    private static string Encode(DateTime startUtc)
    {
        // BitConverter uses the machine's byte order, and Decode reads it back the same way.
        var ticks = BitConverter.GetBytes(startUtc.Ticks);
        var buf = new byte[16];
        Buffer.BlockCopy(ticks, 0, buf, 0, 8);
        // The tag covers the tick bytes and, through the HMAC key, this machine's id, so a copy
        // taken from another machine fails Decode.
        Buffer.BlockCopy(Mac(ticks), 0, buf, 8, 8);
        return Convert.ToBase64String(buf);
    }

    /// <summary>Декодирует метку или 01 января 2026 UTC вместо ошибки.</summary>
    private static DateTime Decode(string v)
    {
        // Every rejection below returns this floor date instead of failing.
        var floor = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        try
        {
            var buf = Convert.FromBase64String(v);
            if (buf.Length != 16) return floor;
            var ticks = new byte[8]; var mac = new byte[8];
            Buffer.BlockCopy(buf, 0, ticks, 0, 8);
            Buffer.BlockCopy(buf, 8, mac, 0, 8);
            if (!CryptographicOperations.FixedTimeEquals(Mac(ticks), mac)) return floor;   // не наша метка
            var t = BitConverter.ToInt64(ticks, 0);
            // Ticks below the floor or beyond DateTime's range also fall back to the floor.
            if (t < floor.Ticks || t > DateTime.MaxValue.Ticks) return floor;
            var dt = new DateTime(t, DateTimeKind.Utc);
            if (dt > TrustedClock.UtcNow.AddDays(1)) return floor;       // «в будущее» — поднимешь часы, не сбежишь
            return dt;
        }
        catch { return floor; }
    }

    private static byte[] Mac(byte[] data)
    {
        // The key is the pepper followed by the UTF-8 machine id, and only the first 8 bytes of
        // the HMAC-SHA256 are kept.
        using var h = new HMACSHA256(Combine(Pepper, Encoding.UTF8.GetBytes(MachineId())));
        var full = h.ComputeHash(data);
        var tag = new byte[8];
        Buffer.BlockCopy(full, 0, tag, 0, 8);
        return tag;
    }

    /// <summary>
    /// Uses the Windows MachineGuid from the 64-bit registry view, falling back to the computer
    /// name when it cannot be read.
    /// </summary>
    internal static string MachineId()
    {
        try
        {
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (k?.GetValue("MachineGuid") is string g) return g;
        }
        catch { }
        return Environment.MachineName;
    }

    private static byte[] Combine(byte[] a, byte[] b) { var r = new byte[a.Length + b.Length]; Buffer.BlockCopy(a, 0, r, 0, a.Length); Buffer.BlockCopy(b, 0, r, a.Length, b.Length); return r; }
}
