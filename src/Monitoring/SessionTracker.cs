/*
 * Follows one game process at a time. Begin resets every accumulator, Tick is called repeatedly
 * with the latest FPS and hardware readings, and Finish closes the session, asks FpsService for
 * frame totals and writes the results. Running figures are kept in Stat objects that skip values
 * Format.Ok rejects, while a second set of Stat buckets averages readings over roughly 5-second
 * windows into graph points. Finish writes a TXT report and a CSV row only in Pro, then saves a
 * SessionRecord through SessionHistory, so a report file locked by another program does not stop
 * the history entry.
 */
using System.IO;
using System.Globalization;
using System.Text;

namespace AcMonitor.Monitoring;

/// <summary>
/// Keeps a running sum, count, minimum and maximum of accepted values; adding 60 and then 40 gives
/// N=2, Min=40, Max=60, Avg=50.
/// </summary>
public sealed class Stat
{
    public double Sum;
    public int N;
    public double Min = double.NaN;
    /// <summary>
    /// Min and Max stay NaN until the first accepted value arrives.
    /// </summary>
    public double Max = double.NaN;
    public void Add(double v)
    {
        if (!Format.Ok(v)) return;
        Sum += v;
        N++;
        if (double.IsNaN(Min) || v < Min) Min = v;
        if (double.IsNaN(Max) || v > Max) Max = v;
    }
    /// <summary>
    /// Returns NaN when nothing was added; the formatting helpers pass such values through
    /// Format.Ok.
    /// </summary>
    public double Avg => N > 0 ? Sum / N : double.NaN;
}

/// <summary>
/// Собирает замеры игровой сессии: запущена игра → сессия пишется сама, игра закрылась → данные сохранены.
/// В Pro сохраняет TXT-отчёт с FPS и температурами + строку в CSV; каждая сессия также попадает в историю.
/// </summary>
public sealed class SessionTracker
{
    /// <summary>
    /// Resolves to Documents/AcMonitor/Отчёты; TXT reports, sessions.csv and the history subfolder
    /// all live here.
    /// </summary>
    public static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "AcMonitor", "Отчёты");

    public bool Active { get; private set; }
    public int Pid { get; private set; }
    public string Game { get; private set; }
    public DateTime Start { get; private set; }
    /// <summary>Последний кадр, попавший в сессию: это и есть её реальный конец.</summary>
    public DateTime LastData { get; private set; }

    /// <summary>
    /// Whole-session statistics, replaced in Begin; _real receives values only while frame
    /// generation is on.
    /// </summary>
    Stat _fps, _real, _gpuLoad, _gpuTemp, _gpuHot, _gpuPow, _cpuLoad, _cpuTemp, _cpuPow, _ram, _lat;
    /// <summary>
    /// The installed RAM from the last ready snapshot; it stays NaN if no ready snapshot arrives.
    /// </summary>
    double _ramTotal;
    List<float[]> _points;   // История: среднее за 5 с [сек,FPS,tGpu,tCpu,loadGpu,loadCpu]; -1 = нет данных
    /// <summary>
    /// The current bucket: FlushBucket averages it into one point in _points.
    /// </summary>
    Stat _bFps, _bGpuT, _bCpuT, _bGpuL, _bCpuL;
    DateTime _bucketStart;
    string _fg = "", _gpuName = "", _cpuName = "", _api = "";
    List<string> _problems = new List<string>();
    /// <summary>
    /// This is null until Begin, and AddProblem's Active check keeps it from being used earlier.
    /// </summary>
    Dictionary<string, int> _problemSeconds;
    /// <summary>
    /// The owner is captured at Begin and passed to SessionHistory.Save at Finish.
    /// </summary>
    string _syncOwner = "";

    /// <summary>Отметка о проблеме (тротлинг, задержки, перегрев…) — попадает в сохранённую историю рядом с графиком.</summary>
    public void AddProblem(string text)
    {
        // Duplicates are ignored and at most 8 distinct problems are kept, so each problem keeps
        // the time it was first seen.
        if (!Active || string.IsNullOrEmpty(text) || _problems.Contains(text) || _problems.Count >= 8) return;
        _problems.Add(text);
        // Whole seconds from Start, never negative; a problem 95.7 s in is stored as 95.
        _problemSeconds[text] = Math.Max(0, (int)(DateTime.Now - Start).TotalSeconds);
    }

    public void Begin(int pid, string game)
    {
        // LastData starts equal to Start, so a session without data has zero duration and Finish
        // discards it.
        Active = true; Pid = pid; Game = game ?? ""; Start = DateTime.Now; LastData = Start;
        _syncOwner = HistorySync.CaptureOwner();
        _fps = new Stat(); _real = new Stat(); _gpuLoad = new Stat(); _gpuTemp = new Stat();
        _gpuHot = new Stat(); _gpuPow = new Stat(); _cpuLoad = new Stat(); _cpuTemp = new Stat(); _cpuPow = new Stat();
        _ram = new Stat(); _lat = new Stat(); _ramTotal = double.NaN; _fg = ""; _api = "";
        _points = new List<float[]>();
        _problems = new List<string>();
        _problemSeconds = new Dictionary<string, int>();
        NewBucket(Start);
    }

    void NewBucket(DateTime at) { _bucketStart = at; _bFps = new Stat(); _bGpuT = new Stat(); _bCpuT = new Stat(); _bGpuL = new Stat(); _bCpuL = new Stat(); }

    /// <summary>
    /// A bucket average is rounded to 0.1, and an empty bucket gives -1, the "no data" value in
    /// points.
    /// </summary>
    static float P(Stat s) => s.N > 0 ? (float)Math.Round(s.Avg, 1) : -1f;

    void FlushBucket()
    {
        // An empty bucket adds no point.
        if (_bFps.N == 0) return;
        // The time is the bucket start in whole seconds after Start; a bucket opened 10.4 s in is
        // stored as 10.
        _points.Add(new[] { (float)Math.Round((_bucketStart - Start).TotalSeconds), P(_bFps), P(_bGpuT), P(_bCpuT), P(_bGpuL), P(_bCpuL) });
        // Долгая сессия: оставляем каждую вторую точку, чтобы история не разрасталась.
        if (_points.Count > 2400)
        {
            // From 2401 points this keeps indices 0, 2, …, 2400, which is 1201 points; later
            // points are added one per bucket, so spacing is uneven until the next halving.
            var keep = new List<float[]>(_points.Count / 2 + 1);
            for (int i = 0; i < _points.Count; i += 2) keep.Add(_points[i]);
            _points = keep;
        }
    }

    /// <summary>Копит замеры, если игра под сессией.</summary>
    public void Tick(FpsMetrics m, HwSnapshot h, string fgType)
    {
        // Ticks without FPS data neither extend LastData nor count toward any statistic.
        if (!Active || !m.HasData) return;
        LastData = DateTime.Now;
        _fps.Add(m.Fps);
        if (m.FrameGen)
        {
            _real.Add(m.RenderFps);
            // A named fgType always wins; without one, "FG" is stored only if nothing was recorded
            // before.
            if (!string.IsNullOrEmpty(fgType)) _fg = fgType;
            else if (_fg.Length == 0) _fg = "FG";
        }
        _lat.Add(m.Latency);
        // The bucket rolls over on the first tick at least 5 s after it opened, and the new bucket
        // starts at that tick, so buckets can run a little past 5 s; the current tick lands in the
        // new bucket.
        if ((LastData - _bucketStart).TotalSeconds >= 5) { FlushBucket(); NewBucket(LastData); }
        _bFps.Add(m.Fps);
        // Hardware values enter a bucket only from a ready snapshot; otherwise that point's
        // temperatures and loads stay -1.
        if (h != null && h.Ready) { _bGpuT.Add(h.GpuTemp); _bCpuT.Add(h.CpuTemp); _bGpuL.Add(h.GpuLoad); _bCpuL.Add(h.CpuLoad); }
        if (!string.IsNullOrEmpty(m.Api)) _api = m.Api;
        if (h != null && h.Ready)
        {
            _gpuName = h.GpuName;
            _cpuName = h.CpuName;
            _gpuLoad.Add(h.GpuLoad); _gpuTemp.Add(h.GpuTemp); _gpuHot.Add(h.GpuHotspot); _gpuPow.Add(h.GpuPower);
            _cpuLoad.Add(h.CpuLoad); _cpuTemp.Add(h.CpuTemp); _cpuPow.Add(h.CpuPower);
            _ram.Add(h.RamUsedMb);
            _ramTotal = h.RamInstalledMb;
        }
    }

    /// <summary>Закрывает сессию и пишет отчёт. write=false (в настройках отключено) — только гасит трекер.</summary>
    public string Finish(FpsService fps, bool write, int minSeconds)
    {
        // A second call returns null, because the first call already cleared Active.
        if (!Active) return null;
        Active = false;
        // The duration ends at the last tick with data rather than at this call, so the time after
        // frames stopped is not counted.
        var dur = LastData - Start;
        // Early exits touch neither disk nor history; with minSeconds 60, a session with 45 s of
        // data writes nothing.
        if (!write || dur.TotalSeconds < minSeconds || _fps.N == 0) return null;

        long frames;
        double avg, low1, low01, worst;
        int stutters;
        // Frame count, lows, worst frame and stutters come from the FPS service, not from the
        // per-tick Stats kept here.
        fps.SessionSummary(out frames, out avg, out low1, out low01, out worst, out stutters);

        try
        {
            Directory.CreateDirectory(Folder);
            string safe = MakeSafe(Path.GetFileNameWithoutExtension(Game));
            bool pro = Edition.IsPro;  // TXT-отчёт и CSV — только в Pro.
            // In Free the path is an empty string; that value is returned and stored as Report.
            string report = pro ? Path.Combine(Folder, Start.ToString("yyyy-MM-dd_HH-mm", Inv) + "_" + safe + ".txt") : "";

            // The text is built even in Free, where it is never written to a file.
            var sb = new StringBuilder();
            sb.AppendLine(L.T("AcMonitor — отчёт сессии"));
            sb.AppendLine("=========================");
            sb.AppendLine(L.T("Игра:          ") + Game + (_api.Length > 0 ? "  (" + _api + ")" : ""));
            sb.AppendLine(L.T("Начало:        ") + Start.ToString("dd.MM.yyyy HH:mm:ss", Inv));
            sb.AppendLine(L.T("Длительность:  ") + Dur(dur));
            sb.AppendLine(L.T("Видеокарта:    ") + _gpuName);
            sb.AppendLine(L.T("Процессор:     ") + _cpuName);
            sb.AppendLine();
            sb.AppendLine("FPS");
            sb.AppendLine(L.T("  Средний:          ") + I(avg));
            sb.AppendLine("  1% Low:           " + I(low1));
            sb.AppendLine("  0.1% Low:         " + I(low01));
            // These are the minimum and maximum of the Fps values passed to Tick, not of single
            // frames.
            sb.AppendLine(L.T("  Мин / макс (1 с): ") + I(_fps.Min) + " / " + I(_fps.Max));
            if (_real.N > 0) sb.AppendLine(L.T("  Реальные кадры:   ") + I(_real.Avg) + L.T(" в среднем (генерация кадров: ") + _fg + ")");
            if (_lat.N > 0) sb.AppendLine("  Latency:          " + F1(_lat.Avg) + L.T(" мс в среднем"));
            sb.AppendLine(L.T("  Кадров всего:     ") + frames.ToString(Inv));
            sb.AppendLine(L.T("  Худший кадр:      ") + F1(worst) + L.T(" мс"));
            sb.AppendLine(L.T("  Статтеров:        ") + stutters.ToString(Inv));
            sb.AppendLine();
            sb.AppendLine(L.T("Видеокарта"));
            sb.AppendLine(L.T("  Загрузка:         ") + I(_gpuLoad.Avg) + L.T(" % в среднем"));
            sb.AppendLine(L.T("  Температура:      ") + MinMax(_gpuTemp, " °C"));
            if (_gpuHot.N > 0) sb.AppendLine("  Hotspot:          " + MinMax(_gpuHot, " °C"));
            sb.AppendLine(L.T("  Потребление:      ") + MinMax(_gpuPow, L.T(" Вт")));
            sb.AppendLine();
            sb.AppendLine(L.T("Процессор"));
            sb.AppendLine(L.T("  Загрузка:         ") + I(_cpuLoad.Avg) + L.T(" % в среднем"));
            sb.AppendLine(L.T("  Температура:      ") + MinMax(_cpuTemp, " °C"));
            sb.AppendLine(L.T("  Потребление:      ") + MinMax(_cpuPow, L.T(" Вт")));
            sb.AppendLine();
            sb.AppendLine(L.T("ОЗУ"));
            // RAM is tracked in MB and shown in GB: 12288 MB used of 32768 MB shows as 12.0 / 32.
            sb.AppendLine(L.T("  Максимум:         ") + (Format.Ok(_ram.Max) ? (_ram.Max / 1024.0).ToString("0.0", Inv) : "—") + " / " + (Format.Ok(_ramTotal) ? Math.Round(_ramTotal / 1024.0).ToString("0", Inv) : "—") + L.T(" ГБ"));
            sb.AppendLine();
            sb.AppendLine("AcMonitor v" + Edition.Version + " · by Ixvarel");

            // занятый другой программой TXT или CSV не отменяет запись сессии в историю
            try
            {
                if (pro) File.WriteAllText(report, sb.ToString(), new UTF8Encoding(true));

                // CSV: один ряд на сессию
                string csv = Path.Combine(Folder, "sessions.csv");
                // Whether the header is needed is checked before the writer creates the file.
                bool fresh = !File.Exists(csv);
                if (pro)
                using (var w = new StreamWriter(csv, true, new UTF8Encoding(true)))
                {
                    if (fresh) w.WriteLine(L.T("Дата;Игра;Длительность, мин;FPS средний;1% Low;0.1% Low;FPS мин;FPS макс;Реальные кадры;Генерация;Статтеры;GPU темп. макс;GPU Вт средн.;CPU темп. макс;CPU Вт средн."));
                    w.WriteLine(string.Join(";",
                        Start.ToString("dd.MM.yyyy HH:mm", Inv), Game,
                        dur.TotalMinutes.ToString("0.0", Inv).Replace('.', ','),
                        I(avg), I(low1), I(low01), I(_fps.Min), I(_fps.Max),
                        _real.N > 0 ? I(_real.Avg) : "", _fg, stutters.ToString(Inv),
                        I(_gpuTemp.Max), I(_gpuPow.Avg), I(_cpuTemp.Max), I(_cpuPow.Avg)));
                }
            }
            catch (Exception ex) { App.Log(ex); }

            // Flushes the partly filled last bucket so the graph reaches the final seconds of the
            // session.
            FlushBucket();
            // Та же сессия — в историю (с графиком); сбои не мешают CSV/TXT-отчётам
            // NaN не JSON: все числа приводим к -1 (нет данных).
            SessionHistory.Save(new SessionRecord
            {
                Game = Game, Start = Start, Seconds = Math.Round(dur.TotalSeconds),
                Avg = SessionHistory.N(avg), Low1 = SessionHistory.N(low1), Low01 = SessionHistory.N(low01),
                Worst = SessionHistory.N(worst), Stutters = stutters,
                Real = _real.N > 0 ? SessionHistory.N(_real.Avg) : -1,
                Fg = _fg,
                GpuTempMax = SessionHistory.N(_gpuTemp.Max), CpuTempMax = SessionHistory.N(_cpuTemp.Max),
                GpuLoadAvg = SessionHistory.N(_gpuLoad.Avg), CpuLoadAvg = SessionHistory.N(_cpuLoad.Avg),
                GpuName = _gpuName, CpuName = _cpuName, Report = report, Points = _points,
                Problems = _problems, ProblemSeconds = _problemSeconds.Count > 0 ? _problemSeconds : null
            }, _syncOwner);
            // Returns the TXT path in Pro or an empty string in Free; null comes only from early
            // exits or a failure outside the inner try.
            return report;
        }
        catch { return null; }
    }

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Rounds to a whole number; values that Format.Ok rejects are shown as a dash.
    /// </summary>
    static string I(double v) => Format.Ok(v) ? Math.Round(v).ToString("0", Inv) : "—";
    static string F1(double v) => Format.Ok(v) ? v.ToString("0.0", Inv) : "—";
    static string MinMax(Stat s, string unit)
        => s.N == 0 ? "—" : I(s.Min) + "–" + I(s.Max) + unit + L.T(" (в среднем ") + I(s.Avg) + ")";
    /// <summary>
    /// 3725 s gives 1 ч 2 мин, and 125 s gives 2 мин 5 с.
    /// </summary>
    static string Dur(TimeSpan t) => t.TotalHours >= 1
        ? ((int)t.TotalHours) + L.T(" ч ") + t.Minutes + L.T(" мин")
        : t.Minutes + L.T(" мин ") + t.Seconds + L.T(" с");
    /// <summary>
    /// Uses the same cleaning as SessionHistory.Safe, but with a 60-character limit.
    /// </summary>
    static string MakeSafe(string s)
    {
        if (string.IsNullOrEmpty(s)) return "game";
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Length > 60 ? s.Substring(0, 60) : s;
    }
}
