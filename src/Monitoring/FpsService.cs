/*
 * Measures the frame rate of one target process from Windows event tracing. A background thread
 * runs a real-time ETW session that receives Present events from DXGI and D3D9, and on request
 * also kernel Present-Info events and PCL-Stats markers; a second thread flushes the session every
 * 100 ms. OnEvent turns consecutive presents of the busiest swapchain into frame intervals and
 * stores them in a ring, a session histogram and an optional benchmark histogram. OnPcl records
 * render timestamps and simulation-to-present latency. SetTarget, ResetSession, Compute,
 * SessionSummary and the bench methods read or reset that state from other threads under _lock,
 * and nothing arrives until Start has brought a session up.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Diagnostics.Tracing.Session;

namespace AcMonitor.Monitoring
{
    public sealed class FpsService : IDisposable
    {
        static readonly Guid DxgiProvider   = new Guid("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
        static readonly Guid D3D9Provider   = new Guid("783ACA0A-790E-4D7F-8451-AA850511C6B9");
        static readonly Guid PclProvider    = new Guid("0D216F06-82A6-4D49-BC4F-8F38AE56EFAB");  // PCL-Stats (PC Latency Stats)
        static readonly Guid DxgKrnlProvider = new Guid("802EC45A-1E99-4B83-9920-87C98277BA9D"); // DXGKrnl — Present-Info (виден GPU-планировщику, минуя пути API)
        /// <summary>
        /// Kernel Present-Info is the only ID enabled for the kernel provider in
        /// UpdateKernelFallback and the only one OnEvent accepts from it.
        /// </summary>
        const int KrnlPresentInfo = 184;                         // Microsoft_Windows_DxgKrnl/Windows::Present_Info

        /// <summary>
        /// These IDs are both passed as the provider filter and rechecked in OnEvent, because
        /// EnableFiltered may fall back to enabling the whole provider.
        /// </summary>
        const int DxgiPresentStart    = 42;
        const int DxgiPresentMpoStart = 55;
        const int D3D9PresentStart    = 1;
        const int PclSimStart = 0, PclPresentStart = 4;          // PCL-Stats Marker: Simulation_Start=0, Present_Start=4

        const string SessionName = "AcMonitor_FPS";
        /// <summary>
        /// When the ring is full the oldest interval is overwritten, so the per-second FPS, the
        /// lows and the graph in Compute only ever see the newest 8192 frames.
        /// </summary>
        const int Cap = 8192;

        // кольцо интервалов кадров (мс) + момент конца кадра (мс от старта сессии) — три параллельных массива
        readonly float[]  _ft = new float[Cap];
        /// <summary>
        /// Time of the present that closed each interval, in milliseconds relative to the session;
        /// Compute compares these with the newest one to find the last second.
        /// </summary>
        readonly double[] _et = new double[Cap];
        readonly bool[]   _stut = new bool[Cap];                 // кадр отмечен, если был резко дольше текущего EMA-ритма
        /// <summary>
        /// Scratch buffer reused by Compute so that sorting allocates nothing; its length limits
        /// the live 1% and 0.1% lows to the newest 4096 intervals.
        /// </summary>
        readonly float[]  _sort = new float[4096];
        readonly object   _lock = new object();
        /// <summary>
        /// _head is the next slot to write and _count the number of valid slots, up to Cap; the
        /// newest entry is at (_head - 1 + Cap) % Cap.
        /// </summary>
        int _head, _count;
        /// <summary>
        /// Event callbacks read the target outside the lock as a cheap early filter, then check it
        /// again under the lock because SetTarget may change it in between.
        /// </summary>
        volatile int _target;

        // сессия измерения: среднее, худшие p99/p99.9 — по гистограмме (память не растёт, строится мгновенно)
        double _sessSum = 0; long _sessFrames = 0; int _stutters;
        /// <summary>
        /// Zero means no interval has been seen since the last reset, and the next interval seeds
        /// the average.
        /// </summary>
        double _ema;
        string _api = "";
        readonly Dictionary<ulong, double> _lastPresent = new Dictionary<ulong, double>(); // последний Present по каждому свопчейну
        /// <summary>
        /// Present counts per swapchain in the current 0.5 s window; the map is cleared each time
        /// the main swapchain is re-chosen.
        /// </summary>
        readonly Dictionary<ulong, int> _scCount = new Dictionary<ulong, int>();
        /// <summary>
        /// Updated for every process, not only the target, and never cleared by a reset;
        /// IsPresenting reads it without taking the lock.
        /// </summary>
        readonly ConcurrentDictionary<int, long> _lastSeen = new ConcurrentDictionary<int, long>();
        ulong _mainSc;                                           // свопчейн, дающий FPS; выбирается раз в 0.5 с
        double _scWindowStart;
        /// <summary>
        /// Stopwatch time of the last target present; after 3 s without one, Compute returns empty
        /// metrics.
        /// </summary>
        long _lastReceive;

        // маркеры PCL-Stats: частота рендера и задержка "симуляция→present"
        const int RCap = 2048;
        /// <summary>
        /// PCL Present_Start timestamps and their latency; the latency is NaN when no
        /// Simulation_Start was seen for that frame.
        /// </summary>
        readonly double[] _rt = new double[RCap];
        readonly float[]  _rlat = new float[RCap];
        int _rHead, _rCount;
        /// <summary>
        /// Clearing everything once there are more than 512 entries keeps unmatched
        /// Simulation_Start frames from growing the map.
        /// </summary>
        readonly Dictionary<ulong, double> _simStart = new Dictionary<ulong, double>();
        double _fgUntil;                                         // удерживаем "FG ON" 3 с после последнего подозрительного окна — чтобы не мигал
        /// <summary>
        /// UpdateKernelFallback wants the kernel provider only after 3 s without an API present.
        /// </summary>
        long _lastApiReceive;
        /// <summary>
        /// The large negative start lets kernel events pass the 2 s check in OnEvent until the
        /// first API present arrives.
        /// </summary>
        double _lastApiPresentT = -1e9;
        /// <summary>
        /// The On flags record what the pool work items actually enabled on the session; the Wanted
        /// flags record the last requested state, so a repeated request with the same value does
        /// nothing.
        /// </summary>
        volatile bool _kernelOn;
        bool _kernelWanted;
        volatile bool _pclOn;
        bool _pclWanted;
        double _sessMaxFt;          // макс. интервал с момента сброса сессии
        /// <summary>
        /// Bins 0 to 1999 cover 0 to 199.9 ms in 0.1 ms steps, and bin 2000 collects every interval
        /// of 200 ms or more; a 16.67 ms frame lands in bin 166.
        /// </summary>
        readonly int[] _hist = new int[2001];                    // интервалы кадров, бины 0.1 мс до 200 мс

        // тестовый режим: отдельное измерение на длину прогона бенчмарка
        bool _bench;
        /// <summary>
        /// These mirror the session figures but grow only while _bench is true.
        /// </summary>
        double _bSum, _bMax; long _bFrames; int _bStut;
        readonly int[] _bHist = new int[2001];

        /// <summary>
        /// Published so that Stop, FlushLoop and the Update methods can reach the live session; it
        /// is null between sessions.
        /// </summary>
        TraceEventSession _session;
        Thread _thread;
        volatile bool _stopping;
        public bool StutterDetector { get; set; }

        public FpsService() { Status = L.T("Не запущен"); }
        public string Status { get; private set; }
        public int Target { get { return _target; } }

        public void Start()
        {
            // After Stop, a new thread is created even if the old one is still alive, and the old
            // Loop then exits because _thread no longer refers to it.
            if (_thread != null && _thread.IsAlive && !_stopping) { return; }
            _stopping = false;
            _thread = new Thread(Loop) { IsBackground = true, Name = "AcMonitor.FPS", Priority = ThreadPriority.AboveNormal };
            _thread.Start();
        }

        public void Stop()
        {
            // The flag is set before the session is disposed so that, once Process returns, Loop
            // exits instead of retrying. Clearing the provider flags lets the next
            // UpdateKernelFallback or UpdatePcl request enable them again on a fresh session.
            _stopping = true;
            try { if (_session != null) { _session.Dispose(); } } catch { /* закрытие сессии */ }
            _session = null;
            _kernelOn = false; _kernelWanted = false;
            _pclOn = false; _pclWanted = false;
            Status = L.T("Остановлен");
        }

        void Loop()
        {
            int fails = 0;
            // Each pass creates one session, blocks in Process until it ends, then retries, until
            // Stop is called or a newer Start replaces _thread.
            while (!_stopping && _thread == Thread.CurrentThread)
            {
                try
                {
                    // A null result counts as not elevated, and the loop then ends for good
                    // without retrying.
                    if (!(TraceEventSession.IsElevated() ?? false))
                    {
                        Status = L.T("Для FPS нужны права администратора — перезапустите AcMonitor");
                        return;
                    }

                    // предохранитель на случай аварийного завершения AcMonitor: старая сессия с тем же именем могла остаться
                    try { var old = TraceEventSession.GetActiveSession(SessionName); if (old != null) { old.Stop(true); } } catch { /* сессии может не быть */ }

                    using (var session = new TraceEventSession(SessionName, TraceEventSessionOptions.Create))
                    {
                        // Disposing the session, here or in Stop, also stops the named trace,
                        // which is what unblocks Process.
                        session.StopOnDispose = true;
                        session.BufferSizeMB = 8;
                        _session = session;

                        // Only the present-start events of DXGI and D3D9 are enabled at first;
                        // kernel and PCL are added later on request, so their flags are reset for
                        // each new session.
                        EnableFiltered(session, DxgiProvider, new List<int> { DxgiPresentStart, DxgiPresentMpoStart });
                        EnableFiltered(session, D3D9Provider, new List<int> { D3D9PresentStart });
                        _kernelOn = false; _kernelWanted = false; _pclOn = false; _pclWanted = false;
                        session.Source.AllEvents += OnEvent;
                        // Dynamic events reach OnPcl, which filters by provider itself; OnEvent
                        // does its own provider and ID checks as well.
                        session.Source.Dynamic.All += OnPcl;

                        Status = L.T("Работает (трассировка Windows)");
                        // Reset once a session is running, so the backoff starts again at 1 s
                        // after a later failure.
                        fails = 0;
                        Perf.Register(L.T("FPS-события"));
                        // The flush thread receives this exact session object and exits once
                        // _session no longer refers to it.
                        new Thread(() => { Perf.Register(L.T("FPS-сброс")); FlushLoop(session); })
                        { IsBackground = true, Name = "AcMonitor.FPS.Flush", Priority = ThreadPriority.AboveNormal }.Start();
                        session.Source.Process(); // блокируется, пока сессию не остановят
                    }
                }
                catch (Exception ex) { fails++; Status = L.T("Ошибка трассировки: ") + ex.Message; }
                if (_thread != Thread.CurrentThread) { return; } // Stop и новый Start: дальше работает только новый цикл
                // Clearing the reference ends the old flush thread and makes the Update methods
                // skip their work until a new session exists.
                _session = null;
                // Otherwise the sleep below waits 1000 ms times the failure count, with at least 1
                // s even after a clean end; three failures wait 3 s, and the wait is capped at 30
                // s.
                if (_stopping) { return; }
                // сессия оборвалась — переподнимаем с нарастающей паузой
                Thread.Sleep(Math.Min(30000, 1000 * Math.Max(1, fails)));
            }
        }

        // фильтр по ID событий — меньше нагрузка на обработку; если не поддерживается — включаем провайдер целиком
        static void EnableFiltered(TraceEventSession s, Guid provider, List<int> ids)
        {
            try
            {
                // All keywords are enabled, filtered to the given event IDs; if that call throws,
                // the provider is enabled without the filter and OnEvent does the filtering.
                s.EnableProvider(provider, Microsoft.Diagnostics.Tracing.TraceEventLevel.Informational, ulong.MaxValue,
                    new TraceEventProviderOptions { EventIDsToEnable = ids });
            }
            catch { s.EnableProvider(provider, Microsoft.Diagnostics.Tracing.TraceEventLevel.Informational); }
        }

        // события могут задерживаться во внутренних буферах ETW: раз в 100 мс просим ядро сбросить их
        // (ControlTrace с кодом FLUSH), чтобы кадры доходили до колбэка без задержки
        [DllImport("advapi32.dll", EntryPoint = "ControlTraceW", CharSet = CharSet.Unicode)]
        private static extern int ControlTrace(ulong handle, string name, IntPtr properties, uint code);

        void FlushLoop(TraceEventSession s)
        {
            // One unmanaged block is reused on every pass and is freed in finally whether the loop
            // ends normally or throws.
            var pw = Marshal.AllocHGlobal(2168);
            try
            {
                while (!_stopping && _session == s)
                {
                    // The block is rebuilt from zero on every pass so that nothing from the
                    // previous call carries over.
                    for (int i = 0; i < 2168; i++) { Marshal.WriteByte(pw, i, 0); }
                    // The first field holds the size of the whole block.
                    Marshal.WriteInt32(pw, 0, 2168);
                    Marshal.WriteInt32(pw, 44, 0x20000);  // Wnode.Flags = WNODE_FLAG_TRACED_GUID
                    Marshal.WriteInt32(pw, 116, 120);     // LoggerNameOffset
                    // The session is addressed by name with a zero handle; the result is ignored,
                    // so a failed flush is simply retried 100 ms later.
                    ControlTrace(0, SessionName, pw, 3);
                    Thread.Sleep(100);
                }
            }
            catch { /* закрытие сессии */ }
            finally { Marshal.FreeHGlobal(pw); }
        }

        void OnPcl(Microsoft.Diagnostics.Tracing.TraceEvent e)
        {
            // Every PCL event is counted before the process filter, so the counter includes events
            // from other processes.
            if (e.ProviderGuid != PclProvider) { return; }
            System.Threading.Interlocked.Increment(ref Perf.PclEvents);
            if (e.ProcessID != _target) { return; }
            int marker; ulong frameId;
            try
            {
                // If Marker or FrameID is missing or cannot be converted, the event is dropped.
                var m = e.PayloadByName("Marker"); var f = e.PayloadByName("FrameID");
                if (m == null || f == null) { return; }
                marker = Convert.ToInt32(m); frameId = Convert.ToUInt64(f);
            }
            catch { return; }
            double ts = e.TimeStampRelativeMSec;
            lock (_lock)
            {
                // Checked again under the lock because SetTarget may have switched target after
                // the first check.
                if (e.ProcessID != _target) { return; }
                if (marker == PclSimStart)
                {
                    if (_simStart.Count > 512) { _simStart.Clear(); }
                    _simStart[frameId] = ts;
                }
                else if (marker == PclPresentStart)
                {
                    double simTs; float lat = float.NaN;
                    // A Simulation_Start at 1000.0 ms and its Present_Start at 1012.5 ms give 12.5
                    // ms latency. The entry is removed so each start pairs only once; without a
                    // match, NaN is stored but the timestamp still counts toward the render rate.
                    if (_simStart.TryGetValue(frameId, out simTs)) { lat = (float)(ts - simTs); _simStart.Remove(frameId); }
                    _rt[_rHead] = ts;
                    _rlat[_rHead] = lat;
                    _rHead = (_rHead + 1) % RCap;
                    if (_rCount < RCap) { _rCount++; }
                }
            }
        }

        /// <summary>
        /// Accepts only present events from the three providers, filters to the target, picks the
        /// main swapchain, then records the interval, stutter flag and histogram counts under
        /// _lock.
        /// </summary>
        void OnEvent(Microsoft.Diagnostics.Tracing.TraceEvent e)
        {
            System.Threading.Interlocked.Increment(ref Perf.DxEvents);
            string api;
            int id = (int)e.ID;
            if (e.ProviderGuid == DxgiProvider)
            {
                if (id != DxgiPresentStart && id != DxgiPresentMpoStart) { return; }
                api = "DXGI";
            }
            else if (e.ProviderGuid == D3D9Provider)
            {
                if (id != D3D9PresentStart) { return; }
                api = "D3D9";
            }
            else if (e.ProviderGuid == DxgKrnlProvider)
            {
                if (id != KrnlPresentInfo) { return; }
                api = "Vulkan/OpenGL";
            }
            else { return; }

            // Only the kernel path sets api to "Vulkan/OpenGL", so a first letter of 'V' marks a
            // kernel event.
            bool krnl = api.Length > 4 && api[0] == 'V';
            int pid = e.ProcessID;
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            // Recorded for every process before the target filter, so IsPresenting can report
            // processes that are not the target.
            _lastSeen[pid] = now;
            if (pid != _target) { return; }
            _lastReceive = now;

            // Kernel events carry no swapchain pointer here, so they all share key 1; API events
            // fall back to key 0 when their data cannot be read.
            ulong scKey = krnl ? 1UL : 0;
            if (!krnl)
            {
                // ключ свопчейна — первое поле-указатель в данных события; у 32-битных процессов указатель занимает 4 байта
                try
                {
                    var d = e.EventData();
                    if (d != null)
                    {
                        if (e.PointerSize == 8 && d.Length >= 8) { scKey = BitConverter.ToUInt64(d, 0); }
                        else if (d.Length >= 4) { scKey = BitConverter.ToUInt32(d, 0); }
                    }
                }
                catch { /* нет данных — ключ остаётся 0 */ }
            }

            double t = e.TimeStampRelativeMSec;
            lock (_lock)
            {
                if (pid != _target) { return; }

                // kernel Present-Info — только запасной путь: пока API-present приходил за последние 2 с, его не учитываем
                if (krnl) { if (t - _lastApiPresentT < 2000.0) { return; } }
                else { _lastApiPresentT = t; _lastApiReceive = now; }

                // The label is set by the first event after a reset; an API event replaces a
                // kernel ("V…") label, but a kernel event never replaces an API label.
                if (_api.Length == 0 || (!krnl && _api[0] == 'V')) { _api = api; }

                int cnt; _scCount.TryGetValue(scKey, out cnt); _scCount[scKey] = cnt + 1;
                // The first swapchain seen becomes the main one until the first window check.
                if (_mainSc == 0) { _mainSc = scKey; }
                // Once more than 500 ms of event time has passed, the swapchain with the most
                // presents in the window becomes the main one; with 60 presents on A and 2 on B, A
                // wins. After a reset the window start is 0, so the first event re-chooses at once
                // from its own count.
                if (t - _scWindowStart > 500)
                {
                    int best = -1; ulong bestKey = _mainSc;
                    foreach (var kv in _scCount) { if (kv.Value > best) { best = kv.Value; bestKey = kv.Key; } }
                    _mainSc = bestKey;
                    _scCount.Clear(); _scWindowStart = t;
                }

                // интервал считаем только внутри одного свопчейна и только главного
                double prev;
                // The last present is stored for every swapchain, so after the main one switches,
                // its first interval is measured from its own previous present and never across
                // swapchains.
                bool hadPrev = _lastPresent.TryGetValue(scKey, out prev);
                _lastPresent[scKey] = t;
                if (scKey != _mainSc || !hadPrev) { return; }
                double ft = t - prev;
                // Non-positive intervals and gaps of 5 s or more are dropped without touching any
                // statistics.
                if (!(ft > 0 && ft < 5000)) { return; }

                // фриз: после первых 60 кадров кадр в 2.5 раза и более чем на 12 мс дольше текущего EMA-ритма
                bool stut = false;
                if (_ema <= 0) { _ema = ft; }
                else
                {
                    // The check uses the average before it is updated. With the average at 16 ms,
                    // a 45 ms frame counts (45 > 40 and 29 > 12) and moves the average to 16·0.95
                    // + 45·0.05 = 17.45 ms; a 30 ms frame does not count.
                    if (_sessFrames > 60 && ft > _ema * 2.5 && ft - _ema > 12.0) { stut = true; _stutters++; }
                    _ema = _ema * 0.95 + ft * 0.05;
                }
                _ft[_head] = (float)ft;
                _et[_head] = t;
                _stut[_head] = stut;
                _head = (_head + 1) % Cap;
                if (_count < Cap) { _count++; }

                _sessSum += ft; _sessFrames++;
                // Example: 33.4 ms gives bin 334; anything of 200 ms or more is clamped into the
                // last bin.
                int bin = (int)(ft * 10.0);
                if (bin > 2000) { bin = 2000; }
                _hist[bin]++;
                if (ft > _sessMaxFt) { _sessMaxFt = ft; }
                if (_bench)
                {
                    _bSum += ft; _bFrames++; _bHist[bin]++;
                    if (ft > _bMax) { _bMax = ft; }
                    if (stut) { _bStut++; }
                }
            }
        }

        public void SetTarget(int pid)
        {
            // Comparing outside the lock skips unchanged calls; a new pid wipes all session
            // statistics.
            if (pid == _target) { return; }
            lock (_lock)
            {
                _target = pid;
                ResetNoLock();
            }
        }

        public void ResetSession()
        {
            lock (_lock) { ResetNoLock(); }
        }

        /// <summary>
        /// The caller must hold _lock. Bench counters, _lastSeen and the receive timestamps are
        /// left as they are; with _count at 0, Compute reports no data until new frames arrive.
        /// </summary>
        void ResetNoLock()
        {
            _head = 0; _count = 0;
            _sessSum = 0; _sessFrames = 0; _stutters = 0; _ema = 0; _api = "";
            _lastPresent.Clear();
            _scCount.Clear(); _mainSc = 0; _scWindowStart = 0;
            _rHead = 0; _rCount = 0; _simStart.Clear(); _fgUntil = 0;
            Array.Clear(_hist, 0, _hist.Length);
            _sessMaxFt = 0;
            _lastApiPresentT = -1e9;
        }

        public void UpdateKernelFallback(bool foregroundFullscreen)
        {
            // Kernel events are wanted only when a fullscreen window is in front, a target is set,
            // and no API present has arrived for 3 s. Only a change of that state queues work,
            // which runs on the thread pool against the session captured here; errors are ignored.
            bool apiAlive = System.Diagnostics.Stopwatch.GetTimestamp() - _lastApiReceive < 3L * System.Diagnostics.Stopwatch.Frequency;
            bool want = foregroundFullscreen && _target != 0 && !apiAlive;
            if (want == _kernelWanted) { return; }
            _kernelWanted = want;
            var s = _session;
            if (s == null) { return; }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    if (want && !_kernelOn)
                    {
                        var opts = new TraceEventProviderOptions { EventIDsToEnable = new List<int> { KrnlPresentInfo } };
                        s.EnableProvider(DxgKrnlProvider, Microsoft.Diagnostics.Tracing.TraceEventLevel.Informational, 0x8000001UL, opts);
                        _kernelOn = true;
                    }
                    else if (!want && _kernelOn)
                    {
                        s.DisableProvider(DxgKrnlProvider);
                        _kernelOn = false;
                    }
                }
                catch { /* рестарт сессии */ }
            });
        }

        public void UpdatePcl(bool want)
        {
            // Same pattern as the kernel fallback: only a change queues work on the pool, and the
            // provider is enabled at Verbose level with all keywords.
            if (want == _pclWanted) { return; }
            _pclWanted = want;
            var s = _session;
            if (s == null) { return; }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    if (want && !_pclOn)
                    {
                        s.EnableProvider(PclProvider, Microsoft.Diagnostics.Tracing.TraceEventLevel.Verbose, ulong.MaxValue);
                        _pclOn = true;
                    }
                    else if (!want && _pclOn)
                    {
                        s.DisableProvider(PclProvider);
                        _pclOn = false;
                    }
                }
                catch { /* рестарт сессии */ }
            });
        }

        // сумма и кадры сессии — один свопчейн; худшие 1% и 0.1% FPS — по перцентилям гистограммы интервалов
        public void SessionSummary(out long frames, out double avgFps, out double low1, out double low01,
                                   out double worstMs, out int stutters)
        {
            // All six values are read under one lock, so they come from the same moment. An
            // average over 600 frames and 10000 ms gives 60 FPS; with no frames it is NaN.
            lock (_lock)
            {
                frames = _sessFrames;
                stutters = _stutters;
                worstMs = _sessMaxFt;
                avgFps = _sessFrames > 0 ? 1000d * _sessFrames / _sessSum : double.NaN;
                low1 = Percentile(0.99);     // 99-й перцентиль интервала кадра
                low01 = Percentile(0.999);   // 99.9-й перцентиль
            }
        }

        double Percentile(double q) { return Percentile(_hist, _sessFrames, q); }

        /// <summary>
        /// Returns the FPS at the centre of the first bin whose running count reaches
        /// ceil(frames·q). With 1000 frames and q 0.99 the target count is 990; if that is reached
        /// in bin 250, the interval is 25.05 ms and the result is about 39.9 FPS. Bin 2000 always
        /// yields about 5 FPS; NaN means no frames.
        /// </summary>
        static double Percentile(int[] hist, long frames, double q)
        {
            if (frames <= 0) { return double.NaN; }
            long target = (long)Math.Ceiling(frames * q), acc = 0;
            for (int i = 0; i < hist.Length; i++)
            {
                acc += hist[i];
                if (acc >= target) { return 1000.0 / Math.Max(0.1, (i + 0.5) / 10.0); }
            }
            return double.NaN;
        }

        public bool BenchRunning { get { return _bench; } }

        public void BeginBench()
        {
            // Only the bench counters are cleared; session statistics keep running alongside.
            lock (_lock)
            {
                Array.Clear(_bHist, 0, _bHist.Length);
                _bSum = 0; _bMax = 0; _bFrames = 0; _bStut = 0;
                _bench = true;
            }
        }

        public void EndBench(out long frames, out double avgFps, out double low1, out double low01,
                             out double worstMs, out int stutters)
        {
            // Accumulation stops here, and the figures are computed the same way as in
            // SessionSummary but from bench frames only.
            lock (_lock)
            {
                _bench = false;
                frames = _bFrames; stutters = _bStut; worstMs = _bMax;
                avgFps = _bFrames > 0 ? 1000d * _bFrames / _bSum : double.NaN;
                low1 = Percentile(_bHist, _bFrames, 0.99);
                low01 = Percentile(_bHist, _bFrames, 0.999);
            }
        }

        // процесс присылал Present за последние 3 с
        public bool IsPresenting(int pid)
        {
            long t;
            // A pid of 0 is never reported as presenting; any process with a present from a
            // tracked provider in the last 3 s is.
            return pid != 0 && _lastSeen.TryGetValue(pid, out t) && System.Diagnostics.Stopwatch.GetTimestamp() - t < 3L * System.Diagnostics.Stopwatch.Frequency;
        }

        public FpsMetrics Compute(float[] graph, bool[] graphStutter, int graphPoints)
        {
            // Every figure starts as NaN with HasData false, so an early return shows no data
            // instead of stale values.
            var m = new FpsMetrics { Fps = double.NaN, RenderFps = double.NaN, Avg = double.NaN, Low1 = double.NaN, Low01 = double.NaN, Latency = double.NaN, LastFrameTime = double.NaN, Api = "" };
            lock (_lock)
            {
                // An empty result is returned when the ring is empty or no target present has
                // arrived for 3 s.
                if (_count == 0 || System.Diagnostics.Stopwatch.GetTimestamp() - _lastReceive > 3L * System.Diagnostics.Stopwatch.Frequency) { return m; }

                int lastIdx = (_head - 1 + Cap) % Cap;
                double last = _et[lastIdx];

                // клиентский FPS — по кадрам за последнюю секунду
                double sum = 0; int n = 0;
                // Walks back from the newest frame while its end time is within 1000 ms of the
                // newest; 120 intervals summing to 1000 ms give 120 FPS.
                for (int k = 0; k < _count; k++)
                {
                    int idx = (_head - 1 - k + Cap) % Cap;
                    if (last - _et[idx] > 1000) { break; }
                    sum += _ft[idx]; n++;
                }
                if (n == 0) { return m; }

                m.HasData = true;
                m.Fps = 1000.0 * n / sum;

                if (_rCount > 0)
                {
                    double newest = _rt[(_rHead - 1 + RCap) % RCap];
                    // PCL data is used only when the newest render marker is within 1.5 s of the
                    // newest present.
                    if (last - newest < 1500)
                    {
                        int rn = 0; double latSum = 0; int latN = 0;
                        double first = newest;
                        for (int k = 0; k < _rCount; k++)
                        {
                            int idx = (_rHead - 1 - k + RCap) % RCap;
                            if (last - _rt[idx] > 1000) { break; }
                            rn++; first = _rt[idx];
                            if (!float.IsNaN(_rlat[idx])) { latSum += _rlat[idx]; latN++; }
                        }
                        // rn markers span rn−1 intervals: 61 markers over 1000 ms give 60 FPS.
                        // Latency is the mean of the paired markers only.
                        if (rn > 1 && newest > first) { m.RenderFps = 1000.0 * (rn - 1) / (newest - first); }
                        if (latN > 0) { m.Latency = latSum / latN; }
                    }
                }

                // FG ON: частота present заметно выше частоты рендера — признак держим 3 с
                if (Format.Ok(m.RenderFps) && m.Fps > m.RenderFps * 1.35) { _fgUntil = last + 3000; }
                // With 110 present FPS against 60 render FPS the ratio is 1.83, above 1.35, so the
                // flag is set and stays on until 3 s of event time have passed.
                m.FrameGen = Format.Ok(m.RenderFps) && last < _fgUntil;
                m.Avg = _sessFrames > 0 ? 1000.0 * _sessFrames / _sessSum : double.NaN;
                m.LastFrameTime = _ft[lastIdx];
                m.Stutters = _stutters;
                m.Api = _api;
                // Sorting the newest intervals in ascending order puts the 99% and 99.9% positions
                // on the slowest frames; with 4096 intervals these are indices 4055 and 4091, and
                // Min keeps a single interval at index 0.
                int cn = Math.Min(_count, _sort.Length);
                for (int k = 0; k < cn; k++) { _sort[k] = _ft[(_head - 1 - k + Cap) % Cap]; }
                Array.Sort(_sort, 0, cn);
                m.Low1 = 1000.0 / _sort[Math.Min(cn - 1, (int)(cn * 0.99))];
                m.Low01 = 1000.0 / _sort[Math.Min(cn - 1, (int)(cn * 0.999))];

                if (graph != null)
                {
                    // The graph is filled from oldest to newest, ending at the newest frame;
                    // graphStutter is optional.
                    int gn = Math.Min(Math.Min(graphPoints, graph.Length), _count);
                    for (int k = 0; k < gn; k++)
                    {
                        int idx = (_head - gn + k + Cap) % Cap;
                        graph[k] = _ft[idx];
                        if (graphStutter != null) { graphStutter[k] = _stut[idx]; }
                    }
                    m.GraphCount = gn;
                }
            }
            return m;
        }

        public void Dispose() { Stop(); }
    }
}
