/*
 * Appends a line to perf.log every 10 seconds. Each line gives the process's CPU share, per-thread
 * CPU for threads that named themselves through Register, memory figures, per-second rates of the
 * public counters and an optional state text. Start must be called once: it writes a header, sets
 * the CPU and time baselines and starts the timer. Write then runs on each timer callback,
 * measuring the real interval with Stopwatch and zeroing the counters with Interlocked.Exchange,
 * so increments from other threads are not lost.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace AcMonitor;

/// <summary>
/// Самонаблюдение: раз в 10 секунд дописывает в журнал загрузку ЦП, память и счётчики событий.
/// </summary>
public static class Perf
{
    /// <summary>
    /// Maps native thread id to name; Register fills it from the calling thread.
    /// </summary>
    private static readonly ConcurrentDictionary<int, string> _threads = new();
    /// <summary>
    /// Per-thread CPU time at the previous sample, keyed by OS thread id.
    /// </summary>
    private static readonly ConcurrentDictionary<int, TimeSpan> _last = new();
    private static System.Threading.Timer? _timer;
    private static Func<string>? _state;
    private static TimeSpan _lastTotal;
    private static long _lastStamp;

    /// <summary>
    /// Native thread id, which is what ProcessThread.Id reports, unlike the managed thread id.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern int GetCurrentThreadId();

    public static string LogPath => Path.Combine(Settings.SettingsStore.Folder, "perf.log");

    // Счётчики событий и отрисовок: обнуляются при каждой записи в журнал
    public static long DxEvents, PclEvents, Renders, RenderSkips, HwPolls, Ticks;

    public static void Register(string name)
    {
        try { _threads[GetCurrentThreadId()] = name; } catch { }
    }

    public static void Start(Func<string> state)
    {
        _state = state;
        try
        {
            Directory.CreateDirectory(Settings.SettingsStore.Folder);
            // Once the log passes 512 KB it is deleted outright rather than trimmed.
            if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 512 * 1024) File.Delete(LogPath);
            File.AppendAllText(LogPath,
                Environment.NewLine + $"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss}  AcMonitor {Edition.Version}" + L.T(", ядер: ") + Environment.ProcessorCount + " ===" + Environment.NewLine,
                System.Text.Encoding.UTF8);
        }
        catch { }
        // Baselines, so the first Write measures only its own interval.
        using (var p = System.Diagnostics.Process.GetCurrentProcess()) _lastTotal = p.TotalProcessorTime;
        _lastStamp = System.Diagnostics.Stopwatch.GetTimestamp();
        // First write after 10 seconds, then every 10 seconds.
        _timer = new System.Threading.Timer(_ => Write(), null, 10000, 10000);
    }

    private static void Write()
    {
        // Any failure while sampling or writing is swallowed, so one bad sample does not end the
        // timer's work.
        try
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            double interval = (double)(now - _lastStamp) / System.Diagnostics.Stopwatch.Frequency;
            _lastStamp = now;
            double cores = Environment.ProcessorCount;

            var sb = new System.Text.StringBuilder();
            sb.Append(DateTime.Now.ToString("HH:mm:ss")).Append("  ");

            using (var p = System.Diagnostics.Process.GetCurrentProcess())
            {
                var total = p.TotalProcessorTime;
                // CPU percent of the whole machine. For example, 0.8 s of CPU over a 10 s interval
                // on 8 cores gives 0.8 / 10 / 8 * 100 = 1%.
                double cpu = (total - _lastTotal).TotalSeconds / interval / cores * 100;
                _lastTotal = total;

                sb.Append(L.T("ЦП ")).Append($"{cpu:0.00}%  [");
                double accounted = 0;
                foreach (System.Diagnostics.ProcessThread t in p.Threads)
                {
                    TimeSpan cur;
                    try { cur = t.TotalProcessorTime; } catch { continue; }
                    if (!_last.TryGetValue(t.Id, out var prevT)) prevT = cur; // первый замер потока: его прежнее время не относится к интервалу
                    _last[t.Id] = cur;
                    // Only registered threads are listed; all other threads fall into 'others'.
                    if (_threads.TryGetValue(t.Id, out var name))
                    {
                        double tcpu = (cur - prevT).TotalSeconds / interval / cores * 100;
                        accounted += tcpu;
                        sb.Append($"{name} {tcpu:0.00}% ");
                    }
                }
                // 'Others' is the process total minus the listed threads, clamped at 0.
                sb.Append(L.T("прочие ")).Append($"{Math.Max(0, cpu - accounted):0.00}%]  ");
                sb.Append(L.T("память ")).Append(p.PrivateMemorySize64 / 1048576)
                  .Append(L.T(" МБ (раб. набор ")).Append(p.WorkingSet64 / 1048576)
                  .Append(L.T(", куча ")).Append(GC.GetTotalMemory(false) / 1048576).Append(")  ");
            }

            // Exchange reads and zeroes each counter in one atomic step, turning counts since the
            // last write into per-second rates.
            sb.Append(L.T("событий/с: DX ")).Append($"{Interlocked.Exchange(ref DxEvents, 0) / interval:0}, Reflex {Interlocked.Exchange(ref PclEvents, 0) / interval:0}");
            sb.Append(L.T("  отрисовок/с ")).Append($"{Interlocked.Exchange(ref Renders, 0) / interval:0.0}").Append(L.T(" (пропущено ")).Append($"{Interlocked.Exchange(ref RenderSkips, 0) / interval:0.0})");
            sb.Append(L.T("  опросов датчиков/с ")).Append($"{Interlocked.Exchange(ref HwPolls, 0) / interval:0.0}").Append(L.T("  тиков/с ")).Append($"{Interlocked.Exchange(ref Ticks, 0) / interval:0.0}");

            // Copied to a local before the null check and the call.
            var state = _state;
            if (state is not null) sb.Append("  | ").Append(state());

            File.AppendAllText(LogPath, sb.ToString() + Environment.NewLine, System.Text.Encoding.UTF8);
        }
        catch { }
    }
}
