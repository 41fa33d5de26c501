/*
 * Turns sensor snapshots into at most one alert per call. Five threshold rules, built once in the
 * constructor, each remember when their condition started (Since) and when they may alert again
 * (Next). Check must be called repeatedly with the current time so hold times and the ten-minute
 * cooldown advance. Reason applies similar thresholds statelessly to name the current bottleneck.
 */
using System.Globalization;

namespace AcMonitor.Monitoring;

// Hardware problem detector: reads the HwSnapshot data and turns thresholds
// with a hold time and a repeat cooldown into human-readable notifications.
public sealed class ProblemDetector
{
    /// <summary>
    /// Since is MinValue while the condition is not met; Next is the earliest time the rule may
    /// alert again.
    /// </summary>
    private sealed class Rule
    {
        public Func<HwSnapshot, bool> Bad = _ => false;
        public Func<HwSnapshot, string> Short = _ => "";
        public Func<HwSnapshot, string> Text = _ => "";
        public double HoldSec;
        public DateTime Since = DateTime.MinValue;
        public DateTime Next = DateTime.MinValue;
    }

    public sealed class Alert
    {
        public string Short = "";
        public string Text = "";
    }

    private readonly List<Rule> _rules = [];
    private static readonly TimeSpan Repeat = TimeSpan.FromMinutes(10);

    public ProblemDetector()
    {
        Add(10, h => Ok(h.CpuTemp) && h.CpuTemp >= 95,
            h => L.T("⚠ ЦП ") + R(h.CpuTemp) + " °C",
            h => L.T("Процессор ") + R(h.CpuTemp) + L.T(" °C — частота снижается (троттлинг). Проверьте охлаждение."));
        // && binds tighter than ||. The value shown is the hotspot when the hotspot triggered,
        // otherwise the core temperature: core 80, hotspot 106 shows 106.
        Add(10, h => Ok(h.GpuTemp) && h.GpuTemp >= 87 || Ok(h.GpuHotspot) && h.GpuHotspot >= 105,
            h => L.T("⚠ ГП ") + R(Ok(h.GpuHotspot) && h.GpuHotspot >= 105 ? h.GpuHotspot : h.GpuTemp) + " °C",
            h => L.T("Видеокарта ") + R(Ok(h.GpuHotspot) && h.GpuHotspot >= 105 ? h.GpuHotspot : h.GpuTemp) + L.T(" °C — возможен троттлинг. Проверьте обдув корпуса."));
        // VramPct is -1 when either value is unknown, so this never fires without both readings.
        Add(5, h => VramPct(h) >= 95,
            h => L.T("⚠ VRAM ") + R(VramPct(h)) + "%",
            h => L.T("Видеопамять заполнена: ") + R(VramPct(h)) + L.T("% — снизьте качество текстур, иначе будут фризы."));
        Add(10, h => Ok(h.RamLoad) && h.RamLoad >= 90,
            h => L.T("⚠ ОЗУ ") + R(h.RamLoad) + "%",
            h => L.T("Оперативная память занята на ") + R(h.RamLoad) + L.T("% — закройте лишние программы (браузер)."));
        // A hold of zero fires on the first tick at or above 70 °C.
        Add(0, h => Ok(h.DiskTempMax) && h.DiskTempMax >= 70,
            h => L.T("⚠ SSD ") + R(h.DiskTempMax) + " °C",
            h => (h.DiskName.Length > 0 ? h.DiskName : L.T("Накопитель")) + ": " + R(h.DiskTempMax) + L.T(" °C — SSD может замедлиться от перегрева."));
    }

    private void Add(double hold, Func<HwSnapshot, bool> bad,
        Func<HwSnapshot, string> brief, Func<HwSnapshot, string> text)
        => _rules.Add(new Rule { HoldSec = hold, Bad = bad, Short = brief, Text = text });

    // One notification per tick at most — a pileup is unreadable.
    public Alert? Check(HwSnapshot? h, DateTime now)
    {
        if (h == null || !h.Ready)
            return null;
        Alert? alert = null;
        foreach (var rule in _rules)
        {
            bool bad;
            // A throwing predicate counts as not bad, which also resets its hold timer.
            try { bad = rule.Bad(h); }
            catch { bad = false; }
            if (!bad) { rule.Since = DateTime.MinValue; continue; }
            if (rule.Since == DateTime.MinValue)
                rule.Since = now;
            // Rules after the one that alerted still update Since and keep their cooldown, so they
            // can alert on a later tick. Example: CPU at 96 °C from t=0 alerts at t=10 s, then
            // stays silent until t=10 min 10 s even if it never cools.
            if (alert == null && (now - rule.Since).TotalSeconds >= rule.HoldSec && now >= rule.Next)
            {
                alert = new Alert { Short = rule.Short(h), Text = rule.Text(h) };
                rule.Next = now + Repeat;
            }
        }
        return alert;
    }

    // What throttles the game right now: a real (not estimated) hardware bottleneck
    // from the same rules. Empty when nothing obvious is wrong.
    public static string Reason(HwSnapshot? h)
    {
        if (h == null || !h.Ready)
            return "";
        // Checked in priority order: VRAM, RAM, CPU heat, GPU heat, GPU load, then CPU load; the
        // first match wins. Unlike the GPU alert, the hotspot is not considered here.
        if (VramPct(h) >= 95) return L.T("видеопамять ") + R(VramPct(h)) + "%";
        if (Ok(h.RamLoad) && h.RamLoad >= 90) return L.T("ОЗУ ") + R(h.RamLoad) + "%";
        if (Ok(h.CpuTemp) && h.CpuTemp >= 95) return L.T("перегрев ЦП ") + R(h.CpuTemp) + " °C";
        if (Ok(h.GpuTemp) && h.GpuTemp >= 87) return L.T("перегрев ГП ") + R(h.GpuTemp) + " °C";
        if (Ok(h.GpuLoad) && h.GpuLoad >= 96) return L.T("упор в видеокарту");
        // Unknown core loads are skipped; with none known, maxCore stays 0.
        double maxCore = 0;
        foreach (double load in h.CoreLoads)
            if (Ok(load) && load > maxCore) maxCore = load;
        // A busy core counts only when GPU load is known and below 80. One core at 98 with the GPU
        // at 60 gives the processor reason, but an unknown GPU load does not.
        if (Ok(h.CpuLoad) && h.CpuLoad >= 90 || maxCore >= 97 && Ok(h.GpuLoad) && h.GpuLoad < 80)
            return L.T("упор в процессор");
        return "";
    }

    /// <summary>
    /// Used percentage, e.g. 7600 of 8000 MB gives 95.
    /// </summary>
    private static double VramPct(HwSnapshot h)
        => Ok(h.VramUsedMb) && Ok(h.VramTotalMb) && h.VramTotalMb > 0 ? h.VramUsedMb * 100.0 / h.VramTotalMb : -1;

    private static bool Ok(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

    /// <summary>
    /// Math.Round rounds halves to even, so 94.5 shows as 94.
    /// </summary>
    private static string R(double v) => Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
}
