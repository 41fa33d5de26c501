/*
 * Polls PC hardware sensors through LibreHardwareMonitor on its own background thread and
 * publishes each round as a new HwSnapshot that other threads read through Snapshot. Start
 * launches Loop, which opens the Computer, reads one-time values from WMI and the Win32 memory
 * API, maps sensors, then keeps calling Poll. Poll refreshes only the hardware whose Need flags
 * are set, re-maps when the motherboard or storage toggles change, and hands off to Build, which
 * turns the mapped sensors into numbers. Callers steer the thread only through the public volatile
 * fields and Wake; Dispose stops the loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using AcMonitor.Native;
using LibreHardwareMonitor.Hardware;

namespace AcMonitor.Monitoring
{
    public sealed class HardwareService : IDisposable
    {
        /// <summary>
        /// Null when Open threw; Map and Poll check for null, so snapshots then carry only memory
        /// figures.
        /// </summary>
        private Computer _pc;
        /// <summary>
        /// Cleared by Dispose; Loop checks it once per round, so the thread exits after its current
        /// wait.
        /// </summary>
        private volatile bool _run = true;
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private Thread _thread;
        /// <summary>
        /// Build fills a fresh object before it is stored here, so readers never see a half-filled
        /// snapshot.
        /// </summary>
        private volatile HwSnapshot _snap = new HwSnapshot();
        public HwSnapshot Snapshot { get { return _snap; } }
        public string Status { get; private set; }
        /// <summary>
        /// Values under 1000 are raised to 1000 by Loop, and Slow overrides it with 3000.
        /// </summary>
        public volatile int IntervalMs = 250;
        public volatile bool Slow;
        public volatile bool NeedCpu = true;
        public volatile bool NeedGpu = true;
        public volatile bool NeedMotherboard;
        public volatile bool NeedDimm;
        public volatile bool NeedDisk;
        public volatile bool Paused;
        private IHardware _cpu;          // пакет (для имени)
        private readonly List<IHardware> _cpus = new List<IHardware>(); // все пакеты (двухпроцессорные системы)
        private IHardware _gpu;
        private readonly List<IHardware> _boards = new List<IHardware>();
        private readonly List<IHardware> _dimms = new List<IHardware>();
        /// <summary>
        /// Resolved by Map; a sensor that was not found stays null, and V turns null into NaN.
        /// </summary>
        private ISensor sGpuLoad, sGpuTemp, sGpuHot, sGpuMemTemp, sGpuClock, sGpuMemClock, sGpuVolt, sGpuPower, sGpuFan, sGpuFanPct, sVramUsed, sVramTotal;
        private ISensor sCpuLoad, sCpuTemp, sCpuPower, sCpuEffAvg, sCpuFan, sCpuFanPct;
        /// <summary>
        /// These start as empty arrays rather than null, so Vals and the loops in Build work even
        /// if Map returned early.
        /// </summary>
        private ISensor[] sCcd = new ISensor[0], sCoreClock = new ISensor[0], sCoreEff = new ISensor[0], sDimmTemps = new ISensor[0];
        /// <summary>
        /// One inner array per core number, holding every load sensor with that number from every
        /// package.
        /// </summary>
        private ISensor[][] sCoreLoads = new ISensor[0][];
        private ISensor[] sDiskTemps = new ISensor[0];
        /// <summary>
        /// Parallel to sDiskTemps: the name at an index belongs to the temperature sensor at the
        /// same index.
        /// </summary>
        private string[] _diskNames = new string[0];
        private readonly List<IHardware> _disks = new List<IHardware>();
        private bool _diskEnabled;
        /// <summary>
        /// Tick count of the last disk refresh; zero forces a refresh on the next poll.
        /// </summary>
        private long _diskLast;
        private double _ramSpeed = double.NaN;
        private double _ramInstalledMb = double.NaN;
        private double _cpuMaxClock = double.NaN;
        private PerformanceCounter _perfCpu;
        private bool _perfFailed;
        /// <summary>
        /// Counts polls; it drives Ready, the early re-map, and the CpuSensorsLimited delay.
        /// </summary>
        private int _updates;
        private bool _boardEnabled;
        public HardwareService()
        {
            // Replaced in Loop once Open succeeds or fails.
            Status = L.T("Инициализация датчиков…");
        }
        public void Start()
        {
            // A background thread does not keep the process alive, and the lower priority keeps
            // polling from competing with foreground work.
            _thread = new Thread(Loop);
            _thread.IsBackground = true;
            _thread.Name = "AcMonitor.Hardware";
            _thread.Priority = ThreadPriority.BelowNormal;
            _thread.Start();
        }
        /// <summary>
        /// Ends the current wait early, so a changed Need flag takes effect on the next poll
        /// instead of after a full period.
        /// </summary>
        public void Wake() { _wake.Set(); }
        private void Loop()
        {
            Perf.Register(L.T("Датчики"));

            try
            {
                // Motherboard sensors start disabled; Poll enables them only when NeedMotherboard
                // is set.
                _pc = new Computer { IsCpuEnabled = true, IsGpuEnabled = true, IsMemoryEnabled = true, IsMotherboardEnabled = false }; // материнская плата и диски включаются позже, см. NeedMotherboard/NeedDisk
                _pc.Open();
                Status = L.T("Датчики работают");
            }
            catch (Exception ex) { Status = L.T("Ошибка датчиков: ") + ex.Message; _pc = null; }
            // Runs even when Open failed, since it uses only WMI and the Win32 API.
            ReadStatic();
            Map();
            long lastMap = Environment.TickCount64;
            while (_run)
            {
                var sw = Stopwatch.StartNew();
                if (!Paused)
                {
                    // A failing poll is swallowed so the thread keeps running; if Build throws,
                    // _snap keeps its previous value.
                    try { Poll(); } catch { }
                    // Повторное сопоставление датчиков: после второго опроса или раз в минуту.
                    if (_updates == 2 || Environment.TickCount64 - lastMap > 60000)
                    {
                        // Poll increments _updates, so this re-map happens right after the second
                        // poll and afterwards at most once a minute.
                        Map();
                        lastMap = Environment.TickCount64;
                    }
                }
                // Example: IntervalMs 250 gives a period of 1000 ms, and Slow gives 3000 ms
                // whatever IntervalMs says.
                int period = Slow ? 3000 : Math.Max(1000, IntervalMs);
                // Poll time is subtracted to keep the cadence: a 120 ms poll with a 1000 ms period
                // waits 880 ms. The wait never drops below 50 ms, and a paused service rechecks
                // every second.
                int wait = Paused ? 1000 : Math.Max(50, period - (int)sw.ElapsedMilliseconds);
                _wake.WaitOne(wait);
            }
        }
        private void Poll()
        {
            if (_pc != null)
            {
                // The requested flag is compared with the applied one, so the Computer is
                // reconfigured only on a change. Map must follow because the list of Motherboard
                // hardware changes with the flag.
                if (NeedMotherboard != _boardEnabled)
                {
                    _boardEnabled = NeedMotherboard;
                    _pc.IsMotherboardEnabled = _boardEnabled;
                    Map();
                }
                // Every package is updated because Map draws CPU sensors from all of them.
                if (NeedCpu) foreach (IHardware c in _cpus) c.Update();
                if (NeedGpu && _gpu != null) _gpu.Update();
                if (_boardEnabled) foreach (IHardware b in _boards)
                {
                    b.Update();
                    // Fan sensors are read from the sub-hardware, which is where Map looks for the
                    // CPU fan.
                    foreach (IHardware s in b.SubHardware) s.Update();
                }
                if (NeedDimm) foreach (IHardware d in _dimms) d.Update();
                if (NeedDisk != _diskEnabled)
                {
                    _diskEnabled = NeedDisk;
                    // A failed toggle is ignored; Map still runs over whatever hardware is listed.
                    try { _pc.IsStorageEnabled = _diskEnabled; } catch { }
                    Map();
                    // Resetting to zero makes the disks refresh in this same poll rather than 30
                    // seconds later.
                    _diskLast = 0;
                }
                // Disks refresh at most once per 30 seconds whatever the poll period, and each
                // sits in its own try so one failing drive does not stop the rest.
                if (_diskEnabled && Environment.TickCount64 - _diskLast > 30000)
                {
                    _diskLast = Environment.TickCount64;
                    foreach (IHardware d in _disks) try { d.Update(); } catch { }
                }
            }
            // Counted even when _pc is null, so Ready turns true with memory data alone.
            _updates++;
            Interlocked.Increment(ref Perf.HwPolls);
            _snap = Build();
        }
        private void ReadStatic()
        {
            try
            {
                ulong kb;
                // The API reports kilobytes: 16777216 KB becomes 16384 MB.
                if (Win32.GetPhysicallyInstalledSystemMemory(out kb)) _ramInstalledMb = kb / 1024.0;
            }
            catch { }
            try
            {
                // ConfiguredClockSpeed is preferred; ToD returns 0 for a missing value, which
                // falls back to Speed.
                double best = 0; // при неодинаковых плашках — максимальная скорость
                using (var s = new ManagementObjectSearcher("SELECT ConfiguredClockSpeed, Speed FROM Win32_PhysicalMemory"))
                {
                    foreach (ManagementBaseObject o in s.Get())
                    {
                        double v = ToD(o["ConfiguredClockSpeed"]);
                        if (v <= 0) v = ToD(o["Speed"]);
                        if (v > best) best = v;
                    }
                }
                // Left as NaN when no module reported a speed.
                if (best > 0) _ramSpeed = best;
            }
            catch { }
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT MaxClockSpeed FROM Win32_Processor"))
                    foreach (ManagementBaseObject o in s.Get())
                    {
                        double v = ToD(o["MaxClockSpeed"]);
                        // The first processor with a positive value wins, and the rest are not
                        // read.
                        if (v > 0) { _cpuMaxClock = v; break; }
                    }
            }
            catch { }
        }
        /// <summary>
        /// Estimates the current clock as the maximum clock scaled by the performance percentage:
        /// 3600 MHz at 125 gives 4500 MHz.
        /// </summary>
        private double PerfClock()
        {
            if (_perfFailed || double.IsNaN(_cpuMaxClock)) return double.NaN;
            try
            {
                if (_perfCpu == null)
                {
                    _perfCpu = new PerformanceCounter("Processor Information", "% Processor Performance", "_Total", true);
                    // The first NextValue of a rate counter has no earlier sample to compare
                    // against, so this call only primes it. Real values arrive from the next poll
                    // on.
                    _perfCpu.NextValue();
                    return double.NaN;
                }
                double p = _perfCpu.NextValue();
                // A reading of zero or below is treated as missing.
                return p > 0 ? _cpuMaxClock * p / 100.0 : double.NaN;
            }
            catch
            {
                _perfFailed = true; // после ошибки счётчик больше не опрашиваем
                return double.NaN;
            }
        }
        /// <summary>
        /// Keeps a value only if Format.Ok accepts it and it is above zero, so zero readings show
        /// as missing.
        /// </summary>
        private static double Pos(double v) { return Format.Ok(v) && v > 0 ? v : double.NaN; }
        /// <summary>
        /// Gives 0 for null or unconvertible values, and callers treat anything at or below 0 as
        /// missing.
        /// </summary>
        private static double ToD(object o)
        {
            if (o == null) return 0;
            try { return Convert.ToDouble(o); } catch { return 0; }
        }
        private void Map()
        {
            if (_pc == null) return;
            // The lists are cleared and rebuilt, so Map can run any number of times.
            _cpus.Clear(); _boards.Clear(); _dimms.Clear(); _disks.Clear();
            IHardware gGpu = null, aGpu = null, iGpu = null;
            foreach (IHardware h in _pc.Hardware)
            {
                switch (h.HardwareType)
                {
                    case HardwareType.Cpu:
                        _cpus.Add(h); // каждый пакет — отдельное устройство верхнего уровня
                        break;
                    case HardwareType.GpuNvidia: if (gGpu == null) gGpu = h; break;
                    case HardwareType.GpuAmd: if (aGpu == null) aGpu = h; break;
                    case HardwareType.GpuIntel: if (iGpu == null) iGpu = h; break;
                    case HardwareType.Motherboard: _boards.Add(h); break;
                    case HardwareType.Memory:
                        if (h.Sensors.Any(s => s.SensorType == SensorType.Temperature)) _dimms.Add(h); // только плашки с термодатчиком
                        break;
                    case HardwareType.Storage: _disks.Add(h); break;
                }
            }
            // NVIDIA wins over AMD, and AMD over Intel, keeping the first device of each vendor: a
            // machine with an Intel iGPU and an NVIDIA card maps the NVIDIA one.
            _gpu = gGpu ?? aGpu ?? iGpu;
            _cpu = _cpus.FirstOrDefault();
            // Датчики GPU
            if (_gpu != null)
            {
                ISensor[] s = _gpu.Sensors;
                // Find tries the names in the order given, so an earlier name wins even if a later
                // one appears first in the array.
                sGpuLoad = Find(s, SensorType.Load, "GPU Core", "D3D 3D");
                sGpuTemp = Find(s, SensorType.Temperature, "GPU Core", "GPU Temperature");
                sGpuHot = FindContains(s, SensorType.Temperature, "Hot Spot", "Hotspot");
                // The plain "Memory" fallback matches only when no "Memory Junction" sensor
                // exists.
                sGpuMemTemp = FindContains(s, SensorType.Temperature, "Memory Junction", "Memory");
                sGpuClock = Find(s, SensorType.Clock, "GPU Core");
                sGpuMemClock = Find(s, SensorType.Clock, "GPU Memory");
                sGpuVolt = Find(s, SensorType.Voltage, "GPU Core");
                sGpuPower = Find(s, SensorType.Power, "GPU Package", "GPU Power", "GPU Core");
                sGpuFan = FirstOf(s, SensorType.Fan);
                sGpuFanPct = FirstOf(s, SensorType.Control);
                sVramUsed = Find(s, SensorType.SmallData, "GPU Memory Used", "D3D Dedicated Memory Used");
                sVramTotal = Find(s, SensorType.SmallData, "GPU Memory Total", "D3D Dedicated Memory Total");
            }
            // Датчики CPU — ИЗ ВСЕХ ПАКЕТОВ (два пакета = два отдельных датчика с одинаковыми именами)
            if (_cpu != null)
            {
                // Packages are concatenated in _cpus order, so for names both packages share, Find
                // returns the first package's sensor.
                ISensor[] all = _cpus.SelectMany(c => c.Sensors).ToArray();
                sCpuLoad = Find(all, SensorType.Load, "CPU Total");
                sCpuTemp = Find(all, SensorType.Temperature,
                    "Core (Tctl/Tdie)", "CPU Package", "Core (Tctl)", "Core (Tdie)", "Core Max", "Core Average", "Package");
                sCpuPower = Find(all, SensorType.Power, "Package", "CPU Package");
                sCpuEffAvg = FindContains(all, SensorType.Clock, "Average Effective");
                // Matches names such as "CCD1" and "CCD 2", ordered by the name string.
                sCcd = all.Where(x => x.SensorType == SensorType.Temperature && System.Text.RegularExpressions.Regex.IsMatch(x.Name, @"^CCD\s?\d", RegexOptions.IgnoreCase))
                    .OrderBy(x => x.Name).ToArray();
                var coreClock = new System.Text.RegularExpressions.Regex(@"^(?:CPU )?Core #(\d+)$", RegexOptions.IgnoreCase);
                // Sorted by the parsed number, so "Core #10" comes after "Core #2" instead of
                // before it as plain string order would put it.
                sCoreClock = all.Where(x => x.SensorType == SensorType.Clock && coreClock.IsMatch(x.Name))
                    .OrderBy(x => CoreNum(x.Name)).ToArray();
                // Names containing "Average" are excluded so the package-wide average is not
                // counted as a core.
                sCoreEff = all.Where(x => x.SensorType == SensorType.Clock && x.Name.IndexOf("Effective", StringComparison.OrdinalIgnoreCase) >= 0 && x.Name.IndexOf("Average", StringComparison.OrdinalIgnoreCase) < 0)
                    .ToArray(); // эффективные частоты отдельных ядер
                var coreLoad = new System.Text.RegularExpressions.Regex(@"^CPU Core #(\d+)", RegexOptions.IgnoreCase);
                // The pattern has no end anchor, so "CPU Core #1 Thread #2" joins group 1 along
                // with "CPU Core #1" from a second package; Build averages each group.
                sCoreLoads = all.Where(x => x.SensorType == SensorType.Load && coreLoad.IsMatch(x.Name))
                    .GroupBy(x => CoreNum(x.Name)).OrderBy(g => g.Key).Select(g => g.ToArray()).ToArray();
            }
            // Вентилятор CPU на плате: сначала датчик с "CPU" в имени, иначе первый найденный
            sCpuFan = null; sCpuFanPct = null;
            // The CPU-named preference applies within one sub-hardware only: the first
            // sub-hardware that has any fan fixes the choice, and later ones are ignored.
            foreach (IHardware b in _boards)
                foreach (IHardware sh in b.SubHardware)
                {
                    ISensor[] s = sh.Sensors;
                    if (sCpuFan == null) sCpuFan = FindContains(s, SensorType.Fan, "CPU") ?? FirstOf(s, SensorType.Fan);
                    if (sCpuFanPct == null) sCpuFanPct = FindContains(s, SensorType.Control, "CPU") ?? FirstOf(s, SensorType.Control);
                }
            // Map already kept only modules that have a temperature sensor.
            sDimmTemps = _dimms.SelectMany(d => d.Sensors).Where(x => x.SensorType == SensorType.Temperature).ToArray();
            var dt = new List<ISensor>(); var dn = new List<string>();
            foreach (IHardware d in _disks)
            {
                // One temperature per disk; disks without one are skipped in both lists, which
                // keeps names and sensors aligned.
                ISensor t = d.Sensors.FirstOrDefault(x => x.SensorType == SensorType.Temperature);
                if (t != null) { dt.Add(t); dn.Add(d.Name); }
            }
            sDiskTemps = dt.ToArray(); _diskNames = dn.ToArray();
        }
        /// <summary>
        /// Parses the first "#digits": "CPU Core #3 Thread #1" gives 3, and a name with no match
        /// gives 0.
        /// </summary>
        private static int CoreNum(string name)
        {
            var m = System.Text.RegularExpressions.Regex.Match(name, @"#(\d+)");
            int n; return m.Success && int.TryParse(m.Groups[1].Value, out n) ? n : 0;
        }
        private static ISensor Find(ISensor[] s, SensorType t, params string[] names)
        {
            foreach (string n in names)
                foreach (ISensor x in s)
                    if (x.SensorType == t && string.Equals(x.Name, n, StringComparison.OrdinalIgnoreCase)) return x;
            return null;
        }
        private static ISensor FindContains(ISensor[] s, SensorType t, params string[] parts)
        {
            foreach (string p in parts)
                foreach (ISensor x in s)
                    if (x.SensorType == t && x.Name.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0) return x;
            return null;
        }
        private static ISensor FirstOf(ISensor[] s, SensorType t)
        {
            foreach (ISensor x in s) if (x.SensorType == t) return x;
            return null;
        }
        /// <summary>
        /// Null sensors, absent values, NaN and infinity all become NaN, so callers test only
        /// IsNaN.
        /// </summary>
        private static double V(ISensor s)
        {
            if (s == null) return double.NaN;
            float? v = s.Value;
            return v.HasValue && !float.IsNaN(v.Value) && !float.IsInfinity(v.Value) ? v.Value : double.NaN;
        }
        private static double[] Vals(ISensor[] arr)
        {
            // Empty input returns the shared HwSnapshot.Empty, and the loops in Build that rewrite
            // these arrays then do nothing.
            if (arr.Length == 0) return HwSnapshot.Empty;
            var r = new double[arr.Length];
            for (int i = 0; i < arr.Length; i++) r[i] = V(arr[i]);
            return r;
        }
        private HwSnapshot Build()
        {
            var r = new HwSnapshot();
            // False only before the first poll completes.
            r.Ready = _updates > 0;
            if (_gpu != null)
            {
                r.GpuName = _gpu.Name;
                r.GpuLoad = V(sGpuLoad);
                r.GpuTemp = V(sGpuTemp);
                r.GpuHotspot = V(sGpuHot);
                r.GpuMemTemp = V(sGpuMemTemp);
                r.GpuClock = V(sGpuClock);
                r.GpuMemClock = V(sGpuMemClock);
                r.GpuVoltage = V(sGpuVolt);
                r.GpuPower = V(sGpuPower);
                r.GpuFanRpm = V(sGpuFan);
                r.GpuFanPct = V(sGpuFanPct);
                r.VramUsedMb = V(sVramUsed);
                r.VramTotalMb = V(sVramTotal);
            }
            if (_cpu != null)
            {
                r.CpuName = _cpu.Name;
                r.CpuLoad = V(sCpuLoad);
                r.CpuTemp = Pos(V(sCpuTemp));
                r.CpuPower = Pos(V(sCpuPower));
                r.CcdTemps = Vals(sCcd);
                r.CoreClocks = Vals(sCoreClock);
                double best = double.NaN;
                foreach (double v in r.CoreClocks)
                    if (!double.IsNaN(v) && (double.IsNaN(best) || v > best)) best = v; // максимум по всем ядрам
                r.CpuClock = Pos(best);
                // The performance counter is used only when no per-core clock produced a positive
                // value.
                if (double.IsNaN(r.CpuClock)) r.CpuClock = PerfClock();
                double cea = V(sCpuEffAvg); // штатный «Average Effective»; если его нет — среднее по ядрам вручную
                if (double.IsNaN(cea) && sCoreEff.Length > 0)
                { double s = 0; int n = 0; foreach (ISensor e in sCoreEff) { double v = V(e); if (!double.IsNaN(v)) { s += v; n++; } } if (n > 0) cea = s / n; }
                r.CpuEffClock = Pos(cea);
                var loads = new double[sCoreLoads.Length]; // загрузка ядра = среднее по датчикам его группы
                // A group reading 40 and 60 gives 50, and a group with no valid reading gives NaN.
                for (int i = 0; i < sCoreLoads.Length; i++) { double sum = 0; int cnt = 0; foreach (ISensor x in sCoreLoads[i]) { double v = V(x); if (!double.IsNaN(v)) { sum += v; cnt++; } } loads[i] = cnt > 0 ? sum / cnt : double.NaN; }
                r.CoreLoads = loads;
                // Raised only after more than three polls, so a temperature still missing during
                // warm-up is not flagged.
                r.CpuSensorsLimited = _updates > 3 && double.IsNaN(r.CpuTemp);
                // Pos runs only after CpuClock was computed, so zero core clocks never win the
                // maximum and instead fall through to the counter.
                for (int k = 0; k < r.CcdTemps.Length; k++) r.CcdTemps[k] = Pos(r.CcdTemps[k]);
                for (int k = 0; k < r.CoreClocks.Length; k++) r.CoreClocks[k] = Pos(r.CoreClocks[k]);
            }
            r.CpuFanRpm = V(sCpuFan);
            r.CpuFanPct = V(sCpuFanPct);
            var mem = new Win32.MEMORYSTATUSEX();
            // GlobalMemoryStatusEx requires dwLength to be set to the structure size before the
            // call.
            mem.dwLength = (uint)Marshal.SizeOf(typeof(Win32.MEMORYSTATUSEX));
            if (Win32.GlobalMemoryStatusEx(ref mem))
            {
                r.RamTotalMb = mem.ullTotalPhys / 1048576.0;
                // Used memory is total minus available: 32768 MB total with 20480 MB available
                // gives 12288 MB.
                r.RamUsedMb = (mem.ullTotalPhys - mem.ullAvailPhys) / 1048576.0;
                r.RamLoad = mem.dwMemoryLoad;
            }
            // When the installed size could not be read, the visible total stands in.
            r.RamInstalledMb = double.IsNaN(_ramInstalledMb) ? r.RamTotalMb : _ramInstalledMb;
            r.RamSpeed = _ramSpeed;
            r.DimmTemps = Vals(sDimmTemps);
            for (int i = 0; i < sDiskTemps.Length; i++)
            {
                double v = Pos(V(sDiskTemps[i]));
                // The hottest disk wins and its name is taken from the parallel array: disks at 38
                // and 45 give 45 with the second disk's name.
                if (!double.IsNaN(v) && (double.IsNaN(r.DiskTempMax) || v > r.DiskTempMax)) { r.DiskTempMax = v; r.DiskName = _diskNames[i]; }
            }
            return r;
        }
        public void Dispose()
        {
            _run = false;
            _wake.Set();
            bool stopped = true;
            // Waits up to 1.5 seconds; a thread still running leaves stopped false.
            try { if (_thread != null) stopped = _thread.Join(1500); } catch { }
            // This line also falls through when Join threw.
            try { if (_pc != null && stopped) _pc.Close(); } catch { } // датчики ещё опрашиваются: не закрываем их из-под потока
            try { if (_perfCpu != null) _perfCpu.Dispose(); } catch { }
        }
    }
}
