using System.IO;
using System.Net.Http;
using Microsoft.Win32;

namespace AcMonitor;

/// <summary>
/// Историческая нижняя граница текущего времени на устройстве. Перевод системных часов назад
/// не уменьшает её, поэтому не продлевает ключ и пробный период.
/// </summary>
public static class TrustedClock
{
    /// <summary>Большее из системного времени и сохранённой границы.</summary>
    public static DateTime UtcNow => new(Math.Max(DateTime.UtcNow.Ticks, Interlocked.Read(ref _floorTicks)), DateTimeKind.Utc);

    /// <summary>Системное время существенно отстаёт от сохранённой границы.</summary>
    public static bool ClockRolledBack => Interlocked.Read(ref _floorTicks) - DateTime.UtcNow.Ticks > TimeSpan.FromMinutes(10).Ticks;
    /// <summary>
    /// This is read with Interlocked.Read so a 64-bit value is never seen half-written, and written
    /// only in Raise.
    /// </summary>
    private static long _floorTicks;

    private const string RegPath = @"Software\AcMonitor";
    private const string RegName = "SyncMark";
    /// <summary>XOR лишь скрывает число от быстрого просмотра.</summary>
    private const long Mask = 6491872796907704161L;
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AcMonitor", "sync.dat");
    private static readonly object _lock = new();

    /// <summary>Поднять границу до известного момента времени. Никогда не понижает.</summary>
    public static void Observe(DateTime utc)
    {
        // Local and Unspecified times are ignored, not converted.
        if (utc.Kind != DateTimeKind.Utc) return;
        // Значения дальше двух дней в будущем не принимаются.
        if (utc < DateTime.UtcNow.AddDays(2)) Raise(utc.Ticks);
    }

    /// <summary>Прочитать самую позднюю метку из реестра и dat-файла.</summary>
    public static void Load()
    {
        long marked = 0;
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RegPath);
            // Only a QWord value is read. Taking the maximum of both stores means deleting one
            // does not lower the floor.
            if (k?.GetValue(RegName) is long v) marked = Math.Max(marked, v ^ Mask);
        }
        catch { }
        try
        {
            // A file shorter than 8 bytes throws and is ignored.
            if (File.Exists(FilePath))
                marked = Math.Max(marked, BitConverter.ToInt64(File.ReadAllBytes(FilePath), 0) ^ Mask);
        }
        catch { }
        // Метка дальше полувека в будущем — глюк: молча не учитываем.
        if (marked > DateTime.UtcNow.AddYears(50).Ticks) marked = 0;
        Raise(marked);
        // Writes the combined maximum back, so both stores hold the same mark.
        Save();
    }

    /// <summary>Записать текущую границу в реестр и файл.</summary>
    public static void Save()
    {
        // This is the larger of system time and the floor, so a clock set back never lowers what
        // is stored.
        var t = UtcNow.Ticks;
        Raise(t);                     // граница не ниже текущего системного времени
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RegPath);
            k.SetValue(RegName, t ^ Mask, RegistryValueKind.QWord);
        }
        catch { }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllBytes(FilePath, BitConverter.GetBytes(t ^ Mask));
        }
        catch { }
    }

    /// <summary>Поднять границу по заголовку Date ответа HTTPS-сервера.</summary>
    public static async Task SyncAsync()
    {
        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var req = new HttpRequestMessage(HttpMethod.Head, "https://github.com/");
            http.DefaultRequestHeaders.UserAgent.ParseAdd("AcMonitor/" + Edition.Version);
            var resp = await http.SendAsync(req).ConfigureAwait(false);
            if (resp.Headers.Date is { } d)
            {
                // Unlike Observe, no future limit is applied to the server's Date.
                Raise(d.UtcDateTime.Ticks);
                Save();
            }
        }
        catch { /* офлайн */ }
    }

    private static void Raise(long ticks)
    {
        lock (_lock)
        {
            // The lock makes the compare-and-set atomic among writers, so the floor never drops.
            if (ticks > _floorTicks) Interlocked.Exchange(ref _floorTicks, ticks);
        }
    }
}
