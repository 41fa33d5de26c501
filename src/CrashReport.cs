using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using AcMonitor.Settings;

namespace AcMonitor;

/// <summary>
/// Отчёты об ошибках: запись в crash.txt при сбое, чтение их при следующем запуске
/// и сборка отчёта вручную из окна настроек.
/// </summary>
public static class CrashReport
{
    /// <summary>
    /// Entries collected since the last send. Clear moves them to crash_last.txt so the manual copy
    /// button still has the previous batch.
    /// </summary>
    private static string PendingPath => Path.Combine(SettingsStore.Folder, "crash.txt");
    private static string LastPath => Path.Combine(SettingsStore.Folder, "crash_last.txt");

    /// <summary>
    /// When empty, the HW line is left out of both the crash and the manual report.
    /// </summary>
    public static string Hardware = "";

    /// <summary>Добавить запись в конец crash.txt — тихо, ничего не показывая.</summary>
    public static void Record(Exception ex, bool fatal)
    {
        if (ex == null) return;
        // Every failure is swallowed, so Record never throws from inside an error handler.
        try
        {
            Directory.CreateDirectory(SettingsStore.Folder);
            // чтобы файл не рос до бесконечности: если накопилось много, отчёты новые не добавляем
            if (File.Exists(PendingPath) && new FileInfo(PendingPath).Length > 64 * 1024) return;
            File.AppendAllText(PendingPath, Build(ex, fatal) + Environment.NewLine, new UTF8Encoding(false));
        }
        catch { }
    }

    /// <summary>Текст одной записи: версия, редакция, ОС, железо, стек.</summary>
    public static string Build(Exception ex, bool fatal)
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== AcMonitor " + Edition.Version + (Edition.IsPro ? " Pro" : " Free") +
                      (fatal ? " · CRASH" : " · error") + " · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ===");
        sb.AppendLine("OS: " + RuntimeInformation.OSDescription + " · " + RuntimeInformation.OSArchitecture + " · .NET " + Environment.Version);
        sb.AppendLine("Lang: " + (L.English ? "en" : "ru"));
        if (!string.IsNullOrEmpty(Hardware)) sb.AppendLine("HW: " + Hardware);
        sb.AppendLine(ex.ToString());
        return sb.ToString();
    }

    /// <summary>Несколько отчётов из прошлой сессии — или null, если их нет.</summary>
    public static string Pending()
    {
        try { return File.Exists(PendingPath) ? File.ReadAllText(PendingPath, Encoding.UTF8) : null; }
        catch { return null; }
    }

    /// <summary>Отправили — сбой в таком виде больше не шлём; файл остаётся для кнопки «Скопировать отчёт».</summary>
    public static void Clear()
    {
        try
        {
            // The old file goes first because File.Move without overwrite throws when the target
            // exists; otherwise the move would fail and crash.txt would stay pending.
            if (File.Exists(LastPath)) File.Delete(LastPath);
            if (File.Exists(PendingPath)) File.Move(PendingPath, LastPath);
        }
        catch { }
    }

    /// <summary>Отчёт вручную из окна настроек: версия, редакция, ОС, железо и хвост error.log.</summary>
    public static string Manual()
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== AcMonitor " + Edition.Version + (Edition.IsPro ? " Pro" : " Free") + " · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ===");
        sb.AppendLine("OS: " + RuntimeInformation.OSDescription + " · " + RuntimeInformation.OSArchitecture + " · .NET " + Environment.Version);
        if (!string.IsNullOrEmpty(Hardware)) sb.AppendLine("HW: " + Hardware);
        try
        {
            var log = Path.Combine(SettingsStore.Folder, "error.log");
            if (File.Exists(log))
            {
                var s = File.ReadAllText(log);
                sb.AppendLine("--- error.log (end) ---");
                // Only the last 6000 characters are kept: a 10,000-character log contributes
                // characters 4000 to 9999.
                sb.AppendLine(s.Length > 6000 ? s[^6000..] : s);
            }
            else sb.AppendLine("error.log: empty");
        }
        catch { }
        return sb.ToString();
    }
}
