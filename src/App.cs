/*
 * Runs the whole tray application: it enforces one running copy through a named mutex and event,
 * then builds the settings store, hardware and FPS services, the overlay window and the tray icon.
 * A dispatcher timer drives OnTick, which samples the foreground process, a hardware snapshot and
 * frame statistics into the shared OverlayData that the overlay renderer and the settings preview
 * read. Around that loop it runs timed benchmarks, per-game sessions, FPS-drop and problem toasts,
 * global hotkeys and an optional FPS number in the tray icon. A second, one-minute timer drives
 * license, trial, account and reminder checks. Settings edits come back through OnSettingsChanged,
 * which reapplies sensor needs, run state, overlay look and hotkeys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using AcMonitor.Monitoring;
using AcMonitor.Native;
using AcMonitor.Overlay;
using AcMonitor.Settings;
using AcMonitor.Setup;
using AcMonitor.UI;

namespace AcMonitor;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Invariant culture keeps numbers in toasts and the benchmark CSV independent of the user's
    /// regional format.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Captured when a benchmark starts, so the saved result carries the game and the sync owner
    /// from the start of the run even if they change before it ends.
    /// </summary>
    private string _benchGame = "", _benchSyncOwner = "";
    private readonly ProblemDetector _problems = new();
    /// <summary>
    /// Throttle stamp for RefreshAccount; MinValue lets the first call through.
    /// </summary>
    private DateTime _accLast = DateTime.MinValue;

    /// <summary>
    /// End time of the running benchmark; BenchTick compares it with the current time on every
    /// tick.
    /// </summary>
    private DateTime _benchEnd;
    /// <summary>
    /// Process id the benchmark measures; if the FPS target changes to another pid, the run is
    /// cancelled.
    /// </summary>
    private int _benchPid;
    /// <summary>
    /// Benchmark length copied from settings at start, so a settings edit during a run does not
    /// change its duration or the saved start time.
    /// </summary>
    private int _benchSecs;
    private UpdateWindow _updateWindow;
    /// <summary>
    /// Arms the FPS-drop alert; it becomes true only after FPS climbs back to the threshold plus 3,
    /// so one dip produces one toast.
    /// </summary>
    private bool _fpsWasOk;
    /// <summary>
    /// The overlay's FpsAlert flag stays on until this time, giving a short flash after a drop.
    /// </summary>
    private DateTime _dropFlashUntil;
    /// <summary>
    /// Earliest time another drop toast may appear.
    /// </summary>
    private DateTime _dropCooldown;
    private OverlayWindow _overlay;
    private SettingsWindow _settings;
    private DispatcherTimer _tick;
    private System.Windows.Forms.NotifyIcon _tray;
    private Mutex _mutex;
    /// <summary>
    /// Named auto-reset event that a second launch sets so that this instance opens its settings
    /// window.
    /// </summary>
    private EventWaitHandle _showEvent;
    private bool _trayHintShown;
    /// <summary>
    /// Null while the tracked window is not presenting frames, otherwise whether it covers the
    /// monitor; read only by the diagnostics text.
    /// </summary>
    private bool? _diagnosticCoversMonitor;
    private int _ownPid;
    /// <summary>
    /// Counts ticks that did real work; modulo checks on it run some steps roughly once per second
    /// or once per two seconds.
    /// </summary>
    private int _tickNo;
    /// <summary>
    /// Foreground window from the latest tick, reused by Resolution within the same tick.
    /// </summary>
    private nint _fgHwnd;
    /// <summary>
    /// Time after which OnTick clears the overlay toast text.
    /// </summary>
    private DateTime _toastUntil;
    /// <summary>
    /// Edition seen at the last check; a mismatch with Edition.IsPro is how LicenseTick and
    /// AccountChanged detect that Pro turned on or off.
    /// </summary>
    private bool _wasPro;
    private DispatcherTimer _licTimer;
    /// <summary>
    /// Minutes counted by the license timer; LicenseTick derives its hourly, half-hourly and
    /// ten-minute jobs from it.
    /// </summary>
    private int _licMinutes;
    /// <summary>
    /// Single data object shared with the overlay renderer and passed to the settings preview;
    /// OnTick rewrites it in place.
    /// </summary>
    private readonly OverlayData _data = new();
    /// <summary>
    /// Cache of process names by pid so each tick avoids opening the process again.
    /// </summary>
    private readonly Dictionary<int, string> _names = new();
    /// <summary>
    /// Text describing what the app is doing right now, handed to the perf monitor through a
    /// lambda; volatile so a reader on another thread sees the latest value.
    /// </summary>
    private volatile string _perfState = "";

    // ==================== Бенчмарк ====================
    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint h);
    /// <summary>
    /// Used by TrimMemorySoon to hand unused pages of this process back to the system.
    /// </summary>
    [DllImport("psapi.dll")] private static extern bool EmptyWorkingSet(nint hProcess);

    /// <summary>
    /// The same action starts or stops a run. A run needs live frame data and a tracked process;
    /// otherwise it only explains how to start one. At start it captures duration, game, sync owner
    /// and pid, and calls BenchTick at once so the countdown appears without waiting for the next
    /// timer tick.
    /// </summary>
    public void ToggleBench()
    {
        if (Fps.BenchRunning) { CancelBench(L.T("Бенчмарк остановлен")); return; }
        // A Target of 0 means no process is being tracked.
        if (!_data.Fps.HasData || Fps.Target == 0)
        {
            ShowToast(L.T("Бенчмарк: сначала запустите игру"));
            Toast.Show(L.T("Бенчмарк"), L.T("Запустите игру и нажмите ") + Store.Current.General.KeyBench() + L.T(" прямо в игре."), 0, null, null, 6);
            return;
        }
        _benchSecs = Store.Current.Stats.BenchSeconds;
        _benchGame = _data.Process;
        _benchSyncOwner = HistorySync.CaptureOwner();
        _benchPid = Fps.Target;
        Fps.BeginBench();
        _benchEnd = DateTime.Now.AddSeconds(_benchSecs);
        BenchTick();
    }

    private readonly SessionTracker _session = new();
    public string HotkeyErrors { get; private set; } = "";
    private string _hkSig = "";

    /// <summary>
    /// Called once per OnTick while a run is active. It cancels when the FPS target switched to
    /// another pid and finishes when time is up; otherwise it refreshes the countdown toast with a
    /// 1.5 s life, so it never lapses between ticks. Example: 12.3 s left shows 13, since the value
    /// is rounded up.
    /// </summary>
    private void BenchTick()
    {
        if (!Fps.BenchRunning) return;
        if (Fps.Target != _benchPid)
        {
            CancelBench(L.T("Бенчмарк прерван: игра сменилась"));
            return;
        }
        var left = (_benchEnd - DateTime.Now).TotalSeconds;
        if (left <= 0) { FinishBench(); return; }
        _data.Toast = L.T("● Бенчмарк ") + Math.Ceiling(left).ToString(Inv) + L.T(" с");
        _toastUntil = DateTime.Now.AddSeconds(1.5);
    }

    private void CancelBench(string why)
    {
        // All results are discarded; ending the run is all that is needed here.
        Fps.EndBench(out _, out _, out _, out _, out _, out _);
        ShowToast(why);
    }

    /// <summary>
    /// Collects the final statistics, grades smoothness, saves the run to history (which returns
    /// the path used by the toast button), appends a CSV row in Pro only, then shows a 20-second
    /// toast that can open this exact benchmark.
    /// </summary>
    private void FinishBench()
    {
        Fps.EndBench(out _, out var avg, out var low1, out var low01, out var worst, out var stutters);
        var txt = "AVG " + Int(avg) + " · 1% " + Int(low1) + " · 0.1% " + Int(low01);
        var grade = Grade(avg, low1);
        _data.Toast = "✓ " + txt;
        _toastUntil = DateTime.Now.AddSeconds(10);
        // The start time is rebuilt as now minus the run length, so it is the planned start rather
        // than the moment the key was pressed.
        string benchmarkPath = SessionHistory.SaveBench(_benchGame, DateTime.Now.AddSeconds(-_benchSecs), _benchSecs, avg, low1, low01, worst, stutters, grade, _data.Hw, _benchSyncOwner);

        // Лог ведём только в Pro
        try
        {
            Directory.CreateDirectory(SessionTracker.Folder);
            var path = Path.Combine(SessionTracker.Folder, "benchmarks.csv");
            // Checked before the writer creates the file, so the header row is written only for a
            // brand-new file.
            bool fresh = !File.Exists(path);
            if (Edition.IsPro)
                using (var sw = new StreamWriter(path, true, new System.Text.UTF8Encoding(true)))
                {
                    if (fresh) sw.WriteLine(L.T("Дата;Игра;Длительность, с;FPS средний;1% Low;0.1% Low;Худший кадр, мс;Статтеры;Оценка;Видеокарта;Процессор"));
                    // Semicolon-separated row; the worst-frame value uses a comma decimal, unlike
                    // the toast, and the grade is stored as the untranslated key.
                    sw.WriteLine(string.Join(";",
                        DateTime.Now.ToString("dd.MM.yyyy HH:mm", Inv), _benchGame, _benchSecs.ToString(Inv),
                        Int(avg), Int(low1), Int(low01),
                        Format.Ok(worst) ? worst.ToString("0.0", Inv).Replace('.', ',') : "",
                        stutters.ToString(Inv), grade,
                        _data.Hw != null ? _data.Hw.GpuName : "", _data.Hw != null ? _data.Hw.CpuName : ""));
                }
        }
        catch (Exception ex) { Log(ex); }

        // The grade key is translated only here for display, while the CSV above keeps the raw
        // key.
        Toast.Show(L.T("Бенчмарк завершён · ") + _benchGame, txt + L.T("\nХудший кадр: ") + (Format.Ok(worst) ? worst.ToString("0.0", Inv) + L.T(" мс") : "—") + L.T(" · статтеров: ") + stutters + L.T("\nПлавность: ") + L.T(grade), 2,
            L.T("Открыть историю"), delegate { ShowHistory(benchmarkPath); }, 20);
    }

    /// <summary>
    /// Grades smoothness by the ratio of the 1% low to the average. Example: avg 100 and 1% low 68
    /// give 0.68, which falls in the second band. Invalid inputs or a zero average give a dash. The
    /// returned strings double as translation keys.
    /// </summary>
    private static string Grade(double avg, double low1)
    {
        if (!Format.Ok(avg) || !Format.Ok(low1) || avg <= 0) return "—";
        var r = low1 / avg;
        if (r >= 0.75) return "отлично";
        if (r >= 0.6) return "хорошо";
        if (r >= 0.45) return "средне";
        return "есть рывки";
    }

    /// <summary>
    /// Rounds for display and gives a dash when Format.Ok rejects the value. Math.Round rounds
    /// halves to even, so 72.5 shows as 72 and 73.5 as 74.
    /// </summary>
    private static string Int(double v) { return Format.Ok(v) == false ? "—" : Math.Round(v).ToString("0", Inv); }

    public void ShowHistory()
    {
        ShowHistory(null);
    }

    /// <summary>
    /// A null path opens the history page; a path opens that saved benchmark. The null checks
    /// matter because ShowSettings returns without creating a window while the app is exiting.
    /// </summary>
    private void ShowHistory(string benchmarkPath)
    {
        ShowSettings();
        if (benchmarkPath == null) _settings?.ShowPage("history");
        else _settings?.ShowBenchmark(benchmarkPath);
    }

    // Запомнить игру — ею переключаем пресеты для игр
    public string LastGameExe { get; private set; }

    /// <summary>
    /// Always records the last game exe, even in the free edition. In Pro it picks the game's own
    /// preset (exe compared case-insensitively) or the default game preset. It returns early when
    /// that preset is already the last applied one, so returning to the same game does not reapply
    /// it or toast again.
    /// </summary>
    private void ApplyGameProfile(string exe)
    {
        if (string.IsNullOrEmpty(exe)) return;
        LastGameExe = exe;
        if (!Edition.IsPro) return;
        var s = Store.Current;
        var prof = s.GameProfiles.FirstOrDefault(g => string.Equals(g.Exe, exe, StringComparison.OrdinalIgnoreCase));
        var want = prof != null ? prof.Preset : s.General.DefaultGamePreset;
        if (string.IsNullOrEmpty(want) || want == s.General.LastPreset) return;
        if (!Presets.ApplyNamed(s, want)) return;
        Store.NotifyChanged();
        ShowToast((prof != null ? L.T("Профиль ") + exe : L.T("Пресет для игр")) + ": " + Presets.Display(want));
        if (_settings != null) _settings.RefreshPage();
    }

    public SettingsStore Store { get; private set; }
    public HardwareService Hw { get; private set; }
    public FpsService Fps { get; private set; }
    public string UpdateMessage { get { return _updateMessage ?? L.T("Проверка ещё не выполнялась."); } }
    internal UpdateChecker.Result AvailableUpdate { get; private set; }

    /// <summary>
    /// Concurrent callers share one in-flight check: a second caller awaits the same task instead
    /// of starting another. The field is cleared in finally, so the next call after completion or
    /// failure starts a fresh check. Only the first caller stores the message and the available
    /// update.
    /// </summary>
    public async System.Threading.Tasks.Task<UpdateChecker.Result> CheckForUpdatesAsync()
    {
        if (_updateCheck != null) return await _updateCheck;
        _updateCheck = UpdateChecker.CheckAsync();
        try
        {
            var result = await _updateCheck;
            _updateMessage = result.Message;
            AvailableUpdate = result.HasUpdate ? result : null;
            return result;
        }
        finally
        {
            _updateCheck = null;
        }
    }

    /// <summary>
    /// Runs once at startup, 8 seconds after launch, and rechecks the setting and the exiting flag
    /// after every await because the app may close meanwhile. A real update wins and offers an
    /// in-place install. Otherwise, when the announced release is newer than the running version,
    /// it offers a download link instead.
    /// </summary>
    private async void CheckUpdatesAtStart()
    {
        if (!Store.Current.General.CheckUpdates) return;
        await Task.Delay(8000);
        if (_exiting || !Store.Current.General.CheckUpdates) return;
        var release = await CheckForUpdatesAsync();
        if (_exiting) return;
        var news = await Account.ReleaseAsync();
        if (_exiting || _updateWindow != null) return;
        if (release.HasUpdate)
        {
            // Release notes are shown only when the news entry describes the same version the
            // update check found.
            var notes = news?.Version == release.Latest ? (news.Notes ?? "").Trim() : "";
            // Long notes are cut to 217 characters plus an ellipsis. Example: 300 characters of
            // notes become at most 218 on screen.
            if (notes.Length > 220) notes = notes.Substring(0, 217).TrimEnd() + "…";
            Toast.Show(L.T("Доступно обновление ") + release.Latest, (notes.Length > 0 ? notes + "\n\n" : "") + L.T("У вас версия ") + Edition.Version + ".", 0,
                L.T("Обновить сейчас"), DoUpdate, 25);
        }
        else if (news != null && Version.TryParse(news.Version, out var newer) && newer > Version.Parse(Edition.Version))
        {
            var notes = (news.Notes ?? "").Trim();
            if (notes.Length > 220) notes = notes.Substring(0, 217).TrimEnd() + "…";
            Toast.Show(L.T("Вышла AcMonitor ") + news.Version, (notes.Length > 0 ? notes + "\n\n" : "") + L.T("У вас версия ") + Edition.Version + ".", 0,
                L.T("Скачать"), () =>
                {
                    try { Process.Start(new ProcessStartInfo(news.Url) { UseShellExecute = true }); }
                    catch (Exception ex) { Log(ex); }
                }, 25);
        }
    }

    /// <summary>
    /// Only one update window can exist; a repeat call brings it forward. The installer is
    /// downloaded into a new temp folder, settings are saved, the installer is started with this
    /// process id, and the app exits. The folder is removed unless the installer was launched,
    /// because the running installer still uses its file.
    /// </summary>
    public async void DoUpdate()
    {
        if (_updateWindow != null) { _updateWindow.Activate(); return; }
        var release = AvailableUpdate;
        if (release == null || _exiting) return;
        var window = new UpdateWindow(release.Latest);
        _updateWindow = window;
        // Clearing the field when the window closes lets a later call open a new window.
        window.Closed += (_, __) => { _updateWindow = null; };
        DirectoryInfo folder = null;
        bool launched = false;
        try
        {
            window.Show();
            var cancellation = window.Cancellation;
            folder = Directory.CreateTempSubdirectory("AcMonitor-update-");
            var file = Path.Combine(folder.FullName, "AcMonitor_" + release.Latest + "_Setup.exe");
            using var client = UpdateChecker.CreateClient();
            // The default client timeout would cut off a long download; the window's cancellation
            // token is what stops it instead.
            client.Timeout = Timeout.InfiniteTimeSpan;
            await UpdateChecker.DownloadAsync(client, release, file, new Progress<int>(window.Downloading), cancellation);
            // Catches a cancel that arrived just as the download finished, before anything is
            // installed.
            cancellation.ThrowIfCancellationRequested();
            window.Installing();
            // Saved now because the app exits right after the installer starts.
            Store.SaveNow();
            using var setup = Process.Start(new ProcessStartInfo(file) { UseShellExecute = true, ArgumentList =
            {
                "--install", "--auto", "--lang=" + (L.English ? "en" : "ru"), "--wait-pid=" + Environment.ProcessId.ToString(Inv)
            } });
            // A null process is treated as a failure so the generic error path reports it and the
            // temp folder is removed.
            if (setup == null) throw new InvalidOperationException();
            launched = true;
            window.Finish();
            ExitApp();
        }
        catch (OperationCanceledException) when (window.Cancellation.IsCancellationRequested) { window.Finish(); }
        catch (InvalidDataException ex) { Log(ex); window.Failed(ex.Message); }
        catch (Exception ex) { Log(ex); window.Failed(L.T("Не удалось скачать или запустить обновление. Попробуйте ещё раз.")); }
        finally
        {
            // Tied to launched, so the folder survives exactly when the installer process is
            // running from it.
            if (!launched && folder != null)
            {
                try { folder.Delete(true); }
                catch (IOException ex) { Log(ex); }
                catch (UnauthorizedAccessException ex) { Log(ex); }
            }
        }
    }

    // ==================== Запуск ====================
    protected override void OnStartup(StartupEventArgs e)
    {
        // Installer and uninstaller modes return before the single-instance mutex, so they can run
        // next to a live copy.
        base.OnStartup(e);
        if (Installer.IsUninstallLaunch(e.Args)) { Installer.RunUninstall(this, e.Args); return; }
        if (Installer.IsSetupLaunch(e.Args)) { Installer.RunInstall(this, e.Args); return; }

        // Одна копия программы: повторный запуск только показывает окно настроек
        _mutex = new Mutex(true, "AcMonitor_SingleInstance", out bool owned);
        // A restart launch waits up to 8 seconds for the old process to release the mutex; an
        // abandoned mutex is still acquired by this thread, so it counts as owned.
        if (!owned && e.Args.Any(a => a == "--restart"))
        {
            // перезапуск: ждём, пока старый процесс отпустит мьютекс
            try { owned = _mutex.WaitOne(8000); }
            catch (AbandonedMutexException) { owned = true; }
        }
        if (!owned)
        {
            // A failed signal is ignored, because this copy shuts down either way.
            try { EventWaitHandle.OpenExisting("AcMonitor_Show").Set(); } catch { }
            Shutdown();
            return;
        }
        // Only the owning instance creates the event. The listener is a background thread so it
        // does not keep the process alive; each signal is marshalled to the UI thread, and the
        // loop ends if waiting throws.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "AcMonitor_Show");
        new Thread(() =>
        {
            while (true)
            {
                try { _showEvent.WaitOne(); }
                catch { break; }
                Dispatcher.BeginInvoke(new Action(ShowSettings));
            }
        }) { IsBackground = true, Name = "AcMonitor.Show" }.Start();

        // UI-thread exceptions are marked handled so the app keeps running; all three hooks log
        // and record a crash report, and only the AppDomain one passes true.
        DispatcherUnhandledException += (s, a) =>
        {
            a.Handled = true;
            Log(a.Exception);
            CrashReport.Record(a.Exception, false);
        };
        AppDomain.CurrentDomain.UnhandledException += (s, a) =>
        {
            Log(a.ExceptionObject as Exception);
            CrashReport.Record(a.ExceptionObject as Exception, true);
        };
        TaskScheduler.UnobservedTaskException += (s, a) =>
        {
            Log(a.Exception);
            CrashReport.Record(a.Exception, false);
            // Marking it observed stops the runtime from escalating the faulted task.
            a.SetObserved();
        };

        // Stored to skip our own windows when choosing the FPS target.
        _ownPid = Process.GetCurrentProcess().Id;
        Edition.Init();
        Store = new SettingsStore();
        Store.Load(true);
        // Edition is read only after the store loads, so the first comparison in LicenseTick
        // starts from the real state.
        _wasPro = Edition.IsPro;
        Store.Changed += OnSettingsChanged;
        Hw = new HardwareService();
        Fps = new FpsService();
        // Set before ApplyNeeds and UpdateRunState, which decide whether FPS capture starts.
        Fps.StutterDetector = Store.Current.Stats.StutterDetector;
        ApplyNeeds();
        Hw.Start();
        _overlay = new OverlayWindow();
        // The renderer draws straight from the shared data object that OnTick fills.
        _overlay.Renderer.D = _data;
        _overlay.HotkeyPressed += OnHotkey;
        // The window must be shown before RegisterHotkeys, which needs a non-zero window handle to
        // register against.
        _overlay.Show();
        _overlay.Apply(Store.Current);
        RegisterHotkeys();
        CreateTray();
        Perf.Register(L.T("Интерфейс"));
        if (e.Args.Any(a => string.Equals(a, "--perf", StringComparison.OrdinalIgnoreCase)))
            Perf.Start(() => _perfState);

        // One-minute timer for license and account work; each tick counts one minute in
        // LicenseTick, then runs history sync.
        _licTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMinutes(1) };
        HistorySync.Enabled = () => Store.Current.Stats.SyncHistory;
        _licTimer.Tick += async (_, __) =>
        {
            LicenseTick(true);
            await HistorySync.RunAsync();
        };
        _licTimer.Start();
        // Clock sync, account refresh and trial sync run once at startup instead of waiting for
        // the first timer tick.
        SyncClock();
        RefreshAccount();
        SyncTrial();

        // Tick interval follows the configured update interval; OnSettingsChanged updates it when
        // the setting changes.
        _tick = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(Store.Current.General.UpdateIntervalMs) };
        _tick.Tick += OnTick;
        _tick.Start();
        UpdateRunState();

        // A tray launch stays hidden and frees memory a little later instead of opening the
        // window.
        if (!e.Args.Any(a => string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase))) ShowSettings();
        else TrimMemorySoon();

        // Queued at idle priority so these prompts appear only after the first window has
        // rendered.
        Dispatcher.BeginInvoke(new Action(OfferPawnIo), DispatcherPriority.ApplicationIdle);
        Dispatcher.BeginInvoke(new Action(CheckProEndedWhileClosed), DispatcherPriority.ApplicationIdle);
        Dispatcher.BeginInvoke(new Action(CheckCrashReport), DispatcherPriority.ApplicationIdle);
        Dispatcher.BeginInvoke(new Action(CheckWhatsNew), DispatcherPriority.ApplicationIdle);
        CheckUpdatesAtStart();
        HistorySync.RunAsync();
    }

    /// <summary>
    /// Main sampling loop. It retargets FPS capture to a newly focused foreign process, refreshes
    /// hardware and frame stats, runs alerts, sessions and the benchmark countdown, puts the
    /// hardware service into slow mode when nothing is shown, and shows, hides or refreshes the
    /// overlay. When neither overlay nor settings are visible it skips all of this, including
    /// retargeting.
    /// </summary>
    private void OnTick(object sender, EventArgs e)
    {
        var s = Store.Current;
        bool overlayOn = s.General.OverlayEnabled && !_hiddenByHotkey;
        bool settingsOpen = _settings != null && _settings.IsVisible && _settings.WindowState != WindowState.Minimized;
        if (!overlayOn && !settingsOpen)
        {
            if (_overlay.IsVisible) _overlay.Hide();
            _perfState = L.T("оверлей выключен, настройки закрыты");
            return;
        }
        _tickNo++;

        // Focus on our own windows or an unknown pid leaves the target alone, so opening settings
        // does not steal it from the game. Switching to another process ends the current session
        // first.
        _fgHwnd = Win32.GetForegroundWindow();
        Win32.GetWindowThreadProcessId(_fgHwnd, out uint fgPid);
        if (fgPid != 0 && fgPid != _ownPid && (int)fgPid != Fps.Target)
        {
            EndSession();
            Fps.SetTarget((int)fgPid);
        }

        if (_data.Toast.Length > 0 && DateTime.Now > _toastUntil) _data.Toast = "";
        _data.Hw = Hw.Snapshot;
        _data.Stats.Update(_data.Hw);
        // At least 400 points are requested, capped by the graph buffer. Example: the renderer
        // wants 120 and the buffer holds 600, so 400 are computed.
        int points = Math.Max(_overlay.Renderer.GraphPoints, 400);
        _data.Fps = Fps.Compute(_data.Graph, _data.GraphStutter, Math.Min(points, _data.Graph.Length));
        CheckFpsDrop(s);
        CheckProblems(s);
        // About once a second. Example: a 250 ms interval runs it every 4 ticks, and a 1500 ms
        // interval gives 0, raised to 1, so every tick.
        if (_tickNo % Math.Max(1, 1000 / s.General.UpdateIntervalMs) == 0) UpdateTrayFps(s);
        // Hardware names are written into crash reports once, as soon as the snapshot is ready.
        if (CrashReport.Hardware.Length == 0 && _data.Hw != null && _data.Hw.Ready)
            CrashReport.Hardware = _data.Hw.GpuName + " / " + _data.Hw.CpuName;

        _data.Process = ProcName(Fps.Target);
        _data.Resolution = s.Fps.ApiRes ? Resolution(Fps.Target) : "";

        // Recomputed after retargeting, so it is true on the very tick a new game was picked.
        bool isTarget = fgPid != 0 && fgPid != _ownPid && (int)fgPid == Fps.Target;
        bool fullscreen = isTarget && Win32.IsFullscreen(_fgHwnd);
        bool presenting = isTarget && Fps.IsPresenting(Fps.Target);
        // Updated only while the target has focus, so alt-tabbing away keeps the last known state.
        if (isTarget) _diagnosticCoversMonitor = presenting ? fullscreen : null;
        Fps.UpdateKernelFallback(fullscreen);

        if (_data.Fps.FrameGen)
        {
            bool nvidia = _data.Hw.GpuName.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0;
            var fg = FrameGenDetector.Get(Fps.Target, nvidia);
            // Falls back to a generic label when the detector cannot name the frame-generation
            // type.
            _data.FgType = fg.Length > 0 ? fg : "FG";
        }
        else _data.FgType = "";

        if (_data.Fps.HasData)
        {
            // A new session starts when none is active or the pid changed, and the game profile is
            // applied at that moment. A session without frame data ends after 15 seconds, not
            // immediately.
            if (!_session.Active || _session.Pid != Fps.Target)
            {
                EndSession();
                _session.Begin(Fps.Target, _data.Process);
                ApplyGameProfile(_data.Process);
            }
            _session.Tick(_data.Fps, _data.Hw, _data.FgType);
        }
        else if (_session.Active && (DateTime.Now - _session.LastData).TotalSeconds > 15) EndSession();

        BenchTick();

        bool show = overlayOn;
        // In games-only mode the overlay appears only over a target that is both presenting frames
        // and fullscreen.
        if (show && s.General.ShowWhen == ShowWhen.GamesOnly) show = presenting && fullscreen;
        bool idle = !show && !settingsOpen;
        // Idle means nothing is shown; sensors slow down. Waking on the way out refreshes readings
        // at once instead of after a slow interval.
        if (Hw.Slow != idle)
        {
            Hw.Slow = idle;
            if (!idle) Hw.Wake();
        }
        Fps.UpdatePcl(presenting && fullscreen);

        Interlocked.Increment(ref Perf.Ticks);
        _perfState = L.T(show ? "оверлей виден" : "оверлей скрыт") + (settingsOpen ? L.T(", настройки открыты") : "") +
                     L.T(", окно: ") + _data.Process + (_data.Fps.HasData ? ", FPS " + Math.Round(_data.Fps.Fps) : "");

        if (show)
        {
            if (!_overlay.IsVisible)
            {
                _overlay.Show();
                _overlay.Apply(s);
            }
            _overlay.Renderer.Refresh(false);
            // Re-asserts topmost about every two seconds, using the same interval arithmetic as
            // the tray update.
            if (_tickNo % Math.Max(1, 2000 / s.General.UpdateIntervalMs) == 0) _overlay.KeepOnTop();
        }
        else if (_overlay.IsVisible) _overlay.Hide();

        if (settingsOpen) _settings.UpdatePreview(_data);
    }

    /// <summary>
    /// Failures are cached as an empty name too, so a pid that cannot be opened is not retried each
    /// tick. Past 256 entries the whole cache is cleared instead of evicting single entries.
    /// </summary>
    private string ProcName(int pid)
    {
        if (pid == 0) return "";
        if (_names.TryGetValue(pid, out var name)) return name;
        try
        {
            using var p = Process.GetProcessById(pid);
            name = p.ProcessName + ".exe";
        }
        catch { name = ""; }
        if (_names.Count > 256) _names.Clear();
        _names[pid] = name;
        return name;
    }

    /// <summary>
    /// Reports the client size only when the current foreground window belongs to the given pid.
    /// Example: a client rect from 0,0 to 1920,1080 gives 1920×1080.
    /// </summary>
    private string Resolution(int pid)
    {
        Win32.GetWindowThreadProcessId(_fgHwnd, out uint owner);
        if ((int)owner != pid) return "";
        if (!Win32.GetClientRect(_fgHwnd, out Win32.RECT rc)) return "";
        int w = rc.Right - rc.Left, h = rc.Bottom - rc.Top;
        if (w <= 0 || h <= 0) return "";
        return w + "×" + h;
    }

    /// <summary>
    /// Runs on every Store.NotifyChanged and reapplies everything derived from settings, including
    /// hotkeys, which skip re-registration when the key combination is unchanged.
    /// </summary>
    private void OnSettingsChanged()
    {
        var s = Store.Current;
        _tick.Interval = TimeSpan.FromMilliseconds(s.General.UpdateIntervalMs);
        Fps.StutterDetector = s.Stats.StutterDetector;
        ApplyNeeds();
        UpdateRunState();
        _overlay.Apply(s);
        RegisterHotkeys();
    }

    // Опрашиваем только те датчики, что нужны для показа
    private void ApplyNeeds()
    {
        // Sensor groups are enabled only when something reads them: motherboard sensors only for
        // fan readings, disks only for problem alerts, and the GPU as well for alerts and the tray
        // FPS, whose tooltip shows GPU temperature.
        var s = Store.Current;
        Hw.IntervalMs = s.General.UpdateIntervalMs;
        Hw.NeedGpu = s.Gpu.Show || s.Stats.Show;
        Hw.NeedCpu = s.Cpu.Show || s.Stats.Show;
        Hw.NeedMotherboard = s.Cpu.Show && (s.Cpu.FanRpm || s.Cpu.FanPct);
        Hw.NeedDimm = s.Ram.Show && s.Ram.DimmTemps;
        Hw.NeedGpu = Hw.NeedGpu || s.General.ProblemAlerts || s.General.TrayFps;
        Hw.NeedDisk = s.General.ProblemAlerts;
        Hw.Wake();
    }

    /// <summary>
    /// Pauses hardware polling when neither the overlay nor settings are active and runs FPS
    /// capture only when FPS, the graph or the stutter detector needs it. Here a minimized settings
    /// window still counts as open, unlike in OnTick.
    /// </summary>
    private void UpdateRunState()
    {
        var s = Store.Current;
        bool overlayOn = s.General.OverlayEnabled && !_hiddenByHotkey;
        bool settingsOpen = _settings != null && _settings.IsVisible;
        bool active = overlayOn || settingsOpen;
        Hw.Paused = !active;
        if (active && (s.Fps.Show || s.Graph.Show || s.Stats.StutterDetector)) Fps.Start();
        else Fps.Stop();
        if (!overlayOn && _overlay != null && _overlay.IsVisible) _overlay.Hide();
        UpdateTrayText();
    }

    // Разовое предложение пробного Pro для тех, кто ещё ни разу не пробовал
    private void OfferTrialIfDue()
    {
        // The first call only records the first-run time. After 24 hours, and never during a
        // benchmark, it offers the trial once; TrialOffered is saved before the toast so it is
        // never repeated, even if dismissed.
        var g = Store.Current.General;
        if (g.FirstRunUtc == null)
        {
            g.FirstRunUtc = DateTime.UtcNow;          // первый запуск — запоминаем
            Store.NotifyChanged();
            return;
        }
        if (g.TrialOffered || Edition.IsPro || Trial.Used) return;
        if ((DateTime.UtcNow - g.FirstRunUtc.Value).TotalHours < 24) return;  // дать осмотреться
        if (Fps.BenchRunning) return;     // во время бенчмарка не отвлекаем
        g.TrialOffered = true;
        Store.NotifyChanged();
        Toast.Show(L.T("Попробуйте Pro бесплатно — ") + Trial.Days + L.T(" дня"),
            L.T("Свои цвета и шрифт оверлея, свои пресеты и горячие клавиши, профили игр и скрытие от записи. Один раз на компьютер, без ключа."),
            1, L.T("Попробовать Pro"), async () =>
        {
            var r = await Trial.StartAsync();
            if (r == Trial.StartResult.Ok)
            {
                // Applied immediately instead of on the next license tick.
                OnEditionChanged();       // применяем сразу, не ждём минуту
                Toast.Show(L.T("Пробный Pro включён"), L.T("Все функции Pro открыты до ") + Trial.EndsUtc!.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + ".", 2,
                    L.T("Открыть настройки"), () => ShowSettings(), 10);
            }
            else
                Toast.Show(L.T("Пробный Pro"), r == Trial.StartResult.Used ? L.T("Пробный период на этом компьютере уже был использован.") :
                    L.T("Не удалось связаться с сервером. Пробный период включается онлайн — проверьте интернет и попробуйте ещё раз."), 0, null, null, 8);
        }, 25);
    }

    /// <summary>
    /// Runs only with problem alerts on and live frame data. Each detected problem goes into the
    /// session record; the short text replaces the overlay toast only when no toast is active, so
    /// drop and benchmark messages are not cut off.
    /// </summary>
    private void CheckProblems(AppSettings s)
    {
        if (!s.General.ProblemAlerts) return;
        if (!_data.Fps.HasData) return;
        var a = _problems.Check(_data.Hw, DateTime.Now);
        if (a == null) return;
        _session.AddProblem(a.Text);
        // Показываем короткое текстовое предупреждение в оверлее (не перебиваем просадку и бенчмарк)
        if (_data.Toast.Length == 0 || DateTime.Now > _toastUntil)
        {
            _data.Toast = a.Short;
            _toastUntil = DateTime.Now.AddSeconds(6);
        }
    }

    /// <summary>
    /// Drop alert with hysteresis and a 5 s cooldown. Example with a threshold of 60: after FPS was
    /// at 63 or more, a fall to 55 toasts once; another toast needs FPS back at 63 and a new dip.
    /// Without data the alert disarms, but a running flash still ends on time.
    /// </summary>
    private void CheckFpsDrop(AppSettings s)
    {
        if (!s.Fps.DropAlert || !_data.Fps.HasData || !Format.Ok(_data.Fps.Fps))
        {
            _fpsWasOk = false;
            _data.FpsAlert = DateTime.Now < _dropFlashUntil;
            return;
        }
        var fps = _data.Fps.Fps;
        if (fps < s.Fps.DropBelow)
        {
            if (_fpsWasOk && DateTime.Now > _dropCooldown)
            {
                // Причину берём из уже известных датчиков прямо сейчас
                var why = s.General.ProblemAlerts ? ProblemDetector.Reason(_data.Hw) : "";
                _data.Toast = L.T("▼ Просадка FPS: ") + Math.Round(fps).ToString(Inv) + (why.Length > 0 ? " — " + why : "");
                _toastUntil = DateTime.Now.AddSeconds(2);
                _dropFlashUntil = DateTime.Now.AddSeconds(1.5);
                _dropCooldown = DateTime.Now.AddSeconds(5);
            }
            _fpsWasOk = false;
        }
        else if (fps >= s.Fps.DropBelow + 3) _fpsWasOk = true;
        _data.FpsAlert = DateTime.Now < _dropFlashUntil;
    }

    /// <summary>
    /// The pending report is cleared before the toast, so it is offered once even if the toast is
    /// ignored.
    /// </summary>
    private void CheckCrashReport()
    {
        var report = CrashReport.Pending();
        if (string.IsNullOrEmpty(report)) return;
        CrashReport.Clear();
        Toast.Show(L.T("AcMonitor столкнулся с ошибкой"),
            L.T("В прошлый раз программа закрылась с ошибкой или поймала сбой. Отправьте отчёт автору — это поможет быстро всё исправить. Личных данных в отчёте нет."),
            1, L.T("Скопировать отчёт и открыть Discord"), () => SendReport(report), 30);
    }

    /// <summary>
    /// When the clipboard is busy, a toast offers to retry with the same report and the browser is
    /// not opened.
    /// </summary>
    public void SendReport(string report)
    {
        try { System.Windows.Clipboard.SetText(report); }
        catch
        {
            Toast.Show(L.T("Не удалось скопировать отчёт"), L.T("Буфер обмена занят другой программой. Попробуйте ещё раз."), 1,
                L.T("Повторить"), () => SendReport(report), 30);
            return;
        }
        try { Process.Start(new ProcessStartInfo("https://discord.example/users/000000000000000000") { UseShellExecute = true }); } catch { }
        Toast.Show(L.T("Отчёт скопирован"), L.T("Вставьте его в личные сообщения автору в Discord (Ctrl+V)."), 2, null, null, 10);
    }

    /// <summary>
    /// The first run, with no stored version, records the version silently; only a later version
    /// change after an update shows the notes.
    /// </summary>
    private void CheckWhatsNew()
    {
        var g = Store.Current.General;
        if (g.LastSeenVersion == Edition.Version) return;
        bool updated = !string.IsNullOrEmpty(g.LastSeenVersion);
        g.LastSeenVersion = Edition.Version;
        Store.NotifyChanged();
        if (updated) WhatsNew.Show(null, Edition.Version);
    }

    // ==================== Горячие клавиши ====================
    private const int HotkeyToggle = 1, HotkeyReset = 2, HotkeyPreset = 3, HotkeyBench = 4;

    /// <summary>
    /// Registers the four global hotkeys on the overlay window. A signature of all four
    /// combinations skips the work when nothing changed. Parsing and registration failures are
    /// collected into HotkeyErrors, one line per key.
    /// </summary>
    private void RegisterHotkeys()
    {
        // Returns while suspended or before the overlay has a handle, without touching the
        // signature, so a later call still registers.
        if (_hkSuspended || _overlay == null || _overlay.Handle == IntPtr.Zero) return;
        var g = Store.Current.General;
        var sig = g.KeyToggle() + "|" + g.KeyReset() + "|" + g.KeyPreset() + "|" + g.KeyBench();
        if (sig == _hkSig) return;
        _hkSig = sig;
        UnregisterHotkeys();
        var errs = new List<string>();
        Reg(HotkeyToggle, g.KeyToggle(), L.T("Показать / скрыть оверлей"), errs);
        Reg(HotkeyReset, g.KeyReset(), L.T("Сбросить статистику"), errs);
        Reg(HotkeyPreset, g.KeyPreset(), L.T("Следующий пресет"), errs);
        Reg(HotkeyBench, g.KeyBench(), L.T("Бенчмарк"), errs);
        HotkeyErrors = string.Join("\n", errs);
        UpdateTrayShortcuts();
    }

    private void Reg(int id, string text, string name, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        if (!Hotkey.TryParse(text, out uint mods, out uint vk)) { errors.Add(name + L.T(": не удалось разобрать «") + text + "»"); return; }
        // Each action registers under its own id, which OnHotkey maps back to the action. Empty
        // combinations are skipped without an error.
        if (!Win32.RegisterHotKey(_overlay.Handle, id, mods | 0x4000u /* NOREPEAT */, vk))
            errors.Add(name + L.T(": сочетание ") + text + L.T(" уже занято другой программой"));
    }

    private void UnregisterHotkeys()
    {
        if (_overlay == null || _overlay.Handle == IntPtr.Zero) return;
        Win32.UnregisterHotKey(_overlay.Handle, HotkeyToggle);
        Win32.UnregisterHotKey(_overlay.Handle, HotkeyReset);
        Win32.UnregisterHotKey(_overlay.Handle, HotkeyPreset);
        Win32.UnregisterHotKey(_overlay.Handle, HotkeyBench);
    }

    // Пока открыто окно настроек, чужие комбинации должны перебиваться обычными,
    // поэтому горячие клавиши временно отпускаются.
    private bool _hkSuspended;
    /// <summary>
    /// Clearing the signature on suspend forces a full re-registration on resume, even with
    /// unchanged keys.
    /// </summary>
    public void SuspendHotkeys(bool suspend)
    {
        _hkSuspended = suspend;
        if (suspend) { UnregisterHotkeys(); _hkSig = ""; }
        else RegisterHotkeys();
    }

    // Комбинации — в меню трея подписью, без отдельного пункта.
    private System.Windows.Forms.ToolStripMenuItem _miToggle, _miReset, _miPreset, _miBench;
    /// <summary>
    /// Menu items show the current combination as a caption; the null checks cover calls before the
    /// tray menu exists.
    /// </summary>
    private void UpdateTrayShortcuts()
    {
        var g = Store.Current.General;
        if (_miToggle != null) _miToggle.ShortcutKeyDisplayString = g.KeyToggle();
        if (_miReset != null) _miReset.ShortcutKeyDisplayString = g.KeyReset();
        if (_miPreset != null) _miPreset.ShortcutKeyDisplayString = g.KeyPreset();
        if (_miBench != null) _miBench.ShortcutKeyDisplayString = g.KeyBench();
    }

    /// <summary>
    /// Builds the multi-line diagnostics text from the last tick's state: target, frame rate,
    /// window coverage, overlay visibility, monitor with DPI scale, and the FPS service status when
    /// non-empty.
    /// </summary>
    internal string OverlayDiagnostics()
    {
        var screen = OverlayWindow.SelectedScreen(Store.Current.General.MonitorIndex);
        var display = screen == null ? "—" : screen.DeviceName + " · " + screen.Bounds.Width + " × " + screen.Bounds.Height;
        string dpi = _overlay != null && _overlay.IsVisible ? " · " + Math.Round(VisualTreeHelper.GetDpi(_overlay).DpiScaleX * 100) + "%" : "";
        string target = _data.Process.Length == 0 ? "—" : _data.Process;
        string frames = _data.Fps.HasData ? Math.Round(_data.Fps.Fps).ToString() + " FPS" : L.T("Данные кадров пока не поступают");
        string visibility = !Store.Current.General.OverlayEnabled ? L.T("Выключен в настройках")
            : _hiddenByHotkey ? L.T("Скрыт горячей клавишей")
            : _overlay?.IsVisible ?? false ? L.T("Отображается")
            : Store.Current.General.ShowWhen == ShowWhen.GamesOnly ? L.T("Ожидает игру на весь экран") : L.T("Скрыт");
        string rule = _diagnosticCoversMonitor.HasValue
            ? L.T(_diagnosticCoversMonitor.Value ? "Окно занимает весь экран" : "Оконный режим")
            : "—";
        return L.T("Отслеживаемое окно: ") + target + "\n" + L.T("Кадры: ") + frames + "\n" + L.T("Границы окна: ") + rule +
               "\n" + L.T("Оверлей: ") + visibility + "\n" + L.T("Монитор: ") + display + dpi +
               (string.IsNullOrWhiteSpace(Fps?.Status) ? "" : "\n" + Fps.Status);
    }

    /// <summary>
    /// The session saves a report only when Finish returns a path; no toast is shown during exit.
    /// </summary>
    private void EndSession()
    {
        if (!_session.Active) return;
        var g = Store.Current;
        var path = _session.Finish(Fps, g.Stats.SaveReports, g.Stats.ReportMinSeconds);
        if (path != null && !_exiting)
            Toast.Show(L.T("Сессия сохранена"), _session.Game + L.T(" — итоги и графики в «Истории»."), 2,
                L.T("Открыть историю"), delegate { ShowHistory(); }, 8);
    }

    private void OnHotkey(int id)
    {
        if (id == HotkeyToggle) ToggleOverlay();
        else if (id == HotkeyReset) ResetStats();
        else if (id == HotkeyPreset) NextPreset();
        else if (id == HotkeyBench) ToggleBench();
    }

    /// <summary>
    /// Moves to the preset after the current one, saves through NotifyChanged and refreshes the
    /// open settings page.
    /// </summary>
    public void NextPreset()
    {
        var s = Store.Current;
        var idx = Presets.IndexOf(s, s.General.LastPreset);
        var name = Presets.ApplyByIndex(s, idx + 1);
        Store.NotifyChanged();
        ShowToast(L.T("Пресет: ") + Presets.Display(name));
        if (_settings != null) _settings.RefreshPage();
    }

    /// <summary>
    /// Refreshes the renderer immediately so the text appears without waiting for the next tick.
    /// </summary>
    public void ShowToast(string text)
    {
        _data.Toast = text;
        _toastUntil = DateTime.Now.AddSeconds(2.5);
        _overlay.Renderer.Refresh(false);
    }

    /// <summary>
    /// When the overlay is off in settings, the hotkey turns it on and saves, and NotifyChanged
    /// reaches UpdateRunState through OnSettingsChanged. Otherwise it flips an unsaved hidden flag,
    /// which resets at restart.
    /// </summary>
    private void ToggleOverlay()
    {
        if (!Store.Current.General.OverlayEnabled)
        {
            Store.Current.General.OverlayEnabled = true;
            _hiddenByHotkey = false;
            Store.NotifyChanged();
            return;
        }
        _hiddenByHotkey = !_hiddenByHotkey;
        UpdateRunState();
    }

    /// <summary>
    /// The session is ended first so data up to the reset is saved before counters clear.
    /// </summary>
    private void ResetStats()
    {
        EndSession();
        Fps.ResetSession();
        _data.Stats.Reset();
    }

    // ==================== Трей ====================
    private void CreateTray()
    {
        // The loaded icon is kept in _trayBase so the tray can return to it after showing FPS
        // numbers.
        _tray = new System.Windows.Forms.NotifyIcon();
        try
        {
            var res = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/AcMonitor.ico"));
            if (res != null) _tray.Icon = _trayBase = new System.Drawing.Icon(res.Stream);
        }
        catch { _tray.Icon = System.Drawing.SystemIcons.Application; }

        var menu = TrayMenu.Create();
        menu.Items.Add(TrayMenu.Header("AcMonitor  v" + Edition.Version));
        menu.Items.Add(TrayMenu.Separator());
        menu.Items.Add(TrayMenu.Item(L.T("Открыть настройки"), "", (_, __) => ShowSettings(), false, "\uE713"));
        _miToggle = TrayMenu.Item(L.T("Показать / скрыть оверлей"), "", (_, __) => ToggleOverlay(), false, "\uE890");
        _miReset = TrayMenu.Item(L.T("Сбросить статистику"), "", (_, __) => ResetStats(), false, "\uE72C");
        _miPreset = TrayMenu.Item(L.T("Следующий пресет"), "", (_, __) => NextPreset(), false, "\uE72A");
        menu.Items.Add(_miToggle); menu.Items.Add(_miReset); menu.Items.Add(_miPreset);
        _miBench = TrayMenu.Item(L.T("Бенчмарк"), "", (_, __) => ToggleBench(), false, "\uEC4A");
        menu.Items.Add(_miBench);
        menu.Items.Add(TrayMenu.Item(L.T("История сессий"), "", (_, __) => ShowHistory(), false, "\uE81C"));
        menu.Items.Add(TrayMenu.Separator());
        menu.Items.Add(TrayMenu.Item(L.T("Выход"), "", (_, __) => ExitApp(), true, "\uE7E8"));
        _tray.ContextMenuStrip = menu;
        // Double-click opens settings, the same as the first menu item.
        _tray.DoubleClick += delegate { ShowSettings(); };
        _tray.Visible = true;
        UpdateTrayText();
        UpdateTrayShortcuts();
    }

    /// <summary>
    /// Number currently drawn in the tray icon; empty means the normal icon is shown.
    /// </summary>
    private string _trayFpsShown = "";
    private string _updateMessage;
    /// <summary>
    /// In-flight update check shared by concurrent callers.
    /// </summary>
    private Task<UpdateChecker.Result> _updateCheck;
    private Icon _trayBase;      // обычная иконка трея (приложение) — чтобы вернуться из режима FPS
    private Icon _trayFpsIcon;   // сгенерированная иконка с FPS (освобождается вручную)
    /// <summary>
    /// Throttles online key checks to one per 30 seconds; MinValue lets the first pass.
    /// </summary>
    private DateTime _keyCheckLast = DateTime.MinValue;

    /// <summary>
    /// The tooltip is rebuilt on every call, while the icon is redrawn only when the rounded number
    /// changes. Values are capped at 999 so at most three digits are drawn. When FPS should not be
    /// shown, the normal icon and text are restored once.
    /// </summary>
    private void UpdateTrayFps(AppSettings s)
    {
        if (_tray == null) return;
        bool show = s.General.TrayFps && _data.Fps.HasData && Format.Ok(_data.Fps.Fps);
        if (!show)
        {
            if (_trayFpsShown.Length > 0)
            {
                _tray.Icon = _trayBase ?? System.Drawing.SystemIcons.Application;
                FreeTrayIcon();
                _trayFpsShown = "";
                UpdateTrayText();
            }
            return;
        }

        var fps = Math.Min(999, Math.Round(_data.Fps.Fps));
        var shown = fps.ToString("0", Inv);

        // Подсказка трея: FPS и температуры
        var h = _data.Hw;
        var tip = "FPS " + shown + (_data.Process.Length > 0 ? " · " + _data.Process : "");
        if (h != null && Format.Ok(h.GpuTemp)) tip += L.T("\nГП ") + Math.Round(h.GpuTemp).ToString("0", Inv) + " °C" + (Format.Ok(h.GpuLoad) ? ", " + Math.Round(h.GpuLoad).ToString("0", Inv) + " %" : "");
        if (h != null && Format.Ok(h.CpuTemp)) tip += L.T("\nЦП ") + Math.Round(h.CpuTemp).ToString("0", Inv) + " °C" + (Format.Ok(h.CpuLoad) ? ", " + Math.Round(h.CpuLoad).ToString("0", Inv) + " %" : "");
        // The tooltip is trimmed to 127 characters and the setter is guarded, since a longer
        // tooltip is rejected.
        if (tip.Length > 127) tip = tip.Substring(0, 127);
        try { _tray.Text = tip; } catch { }

        if (shown == _trayFpsShown) return;   // иконку перерисовываем только при смене числа
        _trayFpsShown = shown;

        var sz = System.Windows.Forms.SystemInformation.SmallIconSize;
        // Draws at the system small-icon size, never below 16 pixels.
        int size = Math.Max(16, sz.Width);
        using var bmp = new System.Drawing.Bitmap(size, size);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.Clear(System.Drawing.Color.Transparent);
            using (var path = RoundRect(0, 0, size - 1, size - 1, size / 4f))
            using (var br = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 138, 42)))
                g.FillPath(br, path);

            // Число жирным шрифтом (1–3 цифры)
            var pt = shown.Length >= 3 ? size * 0.50f : size * 0.66f;
            // Three digits use a smaller font. Example: at 16 px, 120 is drawn at 8 px and 60 at
            // about 10.6 px.
            using var font = new System.Drawing.Font("Segoe UI", pt, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
            using var fmt = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
            // The text box extends past the bitmap edges so wide digits are not clipped.
            g.DrawString(shown, font, System.Drawing.Brushes.Black, new System.Drawing.RectangleF(-2, 0, size + 4, size + 1), fmt);
        }
        // The handle from GetHicon is not owned by the Icon, which is why FreeTrayIcon also calls
        // DestroyIcon. The new icon is assigned before the old one is freed, so the tray never
        // shows a destroyed icon.
        var icon = System.Drawing.Icon.FromHandle(bmp.GetHicon());
        _tray.Icon = icon;
        FreeTrayIcon();
        _trayFpsIcon = icon;
    }

    // GDI-дескриптор и объект приложения не должны жить всё время работы.
    private void FreeTrayIcon()
    {
        // Never frees the icon the tray is currently showing.
        if (_trayFpsIcon == null || _tray.Icon == _trayFpsIcon) return;
        var handle = _trayFpsIcon.Handle;
        _trayFpsIcon.Dispose();
        DestroyIcon(handle);
        _trayFpsIcon = null;
    }

    /// <summary>
    /// Builds a rounded rectangle from four corner arcs, clockwise from top-left; each arc spans a
    /// square with a side of twice the radius.
    /// </summary>
    private static System.Drawing.Drawing2D.GraphicsPath RoundRect(float x, float y, float w, float h, float r)
    {
        var p = new System.Drawing.Drawing2D.GraphicsPath();
        float d = r * 2;
        p.AddArc(x, y, d, d, 180, 90);
        p.AddArc(x + w - d, y, d, d, 270, 90);
        p.AddArc(x + w - d, y + h - d, d, d, 0, 90);
        p.AddArc(x, y + h - d, d, d, 90, 90);
        p.CloseFigure();
        return p;
    }

    /// <summary>
    /// Plain status tooltip, used when the FPS tooltip is off.
    /// </summary>
    private void UpdateTrayText()
    {
        if (_tray == null) return;
        bool en = Store.Current.General.OverlayEnabled && !_hiddenByHotkey;
        _tray.Text = L.T("AcMonitor — оверлей ") + (en ? L.T("включён") : L.T("выключен"));
    }

    public App()
    {
    }

    /// <summary>
    /// Creates the window once and reuses it. On close it drops the reference, trims memory,
    /// updates run state, saves settings and shows a one-time hint that the app lives in the tray.
    /// Every opening also refreshes the account and rechecks the key.
    /// </summary>
    public void ShowSettings()
    {
        if (_exiting) return;      // окно уже закрывается — не открываем поверх закрытия
        if (_settings == null)
        {
            _settings = new SettingsWindow(this);
            _settings.Closed += (_, __) =>
            {
                _settings = null;
                TrimMemorySoon();
                UpdateRunState();
                Store.SaveNow();
                if (!_trayHintShown && !_exiting && _tray != null)
                {
                    _trayHintShown = true;
                    Toast.Show(L.T("AcMonitor работает"),
                        L.T("Программа свёрнута в трей. ") +
                        (string.IsNullOrEmpty(Store.Current.General.KeyToggle()) ? L.T("Оверлей включается в меню трея.") : Store.Current.General.KeyToggle() + L.T(" — показать/скрыть оверлей."))
                        , 0, null, null, 6);
                }
            };
            // Hiding or showing the window changes whether sensors and FPS capture run.
            _settings.IsVisibleChanged += (_, __) => UpdateRunState();
        }
        _settings.Show();
        RefreshAccount();      // при каждом входе в программу — без ожидания минуты
        KeyCheck();            // актуален ли Pro прямо сейчас
        if (_settings.WindowState == WindowState.Minimized) _settings.WindowState = WindowState.Normal;
        _settings.Activate();
        UpdateRunState();
        _settings.UpdatePreview(_data);
    }

    // Тихий онлайн-вход: поддерживаем его, продлеваем, подтягиваем Pro после оплаты.
    private async void RefreshAccount()
    {
        // Runs only for a signed-in account and at most once a minute; a changed account goes
        // through AccountChanged with notices allowed.
        if (!Account.SignedIn) return;
        if (DateTime.UtcNow - _accLast < TimeSpan.FromMinutes(1)) return;   // не чаще раза в минуту
        _accLast = DateTime.UtcNow;
        if (await Account.RefreshAsync()) AccountChanged(quiet: false);
    }

    /// <summary>
    /// An edition change in quiet mode is applied directly; otherwise LicenseTick applies it and
    /// can announce that Pro ended. Without a change, the open page is just refreshed.
    /// </summary>
    public void AccountChanged(bool quiet)
    {
        HistorySync.RunAsync();
        if (Edition.IsPro != _wasPro)
        {
            if (quiet) OnEditionChanged(); else LicenseTick(count: false);   // без сообщения про закончившийся Pro
        }
        else if (_settings != null) _settings.RefreshPage();
    }

    public void SetAutostart(bool on)
    {
        // Falls back to the main module's path when the process path is unknown.
        SetAutostartFor(Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName, on);
    }

    /// <summary>
    /// Creates or deletes a scheduled task that starts the app with --tray at logon with the
    /// highest run level. /F replaces an existing task, so the stored path follows a reinstall.
    /// Failures are logged, not reported.
    /// </summary>
    public static void SetAutostartFor(string exe, bool on)
    {
        try
        {
            // /F — заменить существующее, чтобы путь был куда (после переустановки на другой диск)
            string args = on
                ? "/Create /TN \"AcMonitor\" /TR \"\\\"" + exe + "\\\" --tray\" /SC ONLOGON /RL HIGHEST /F"
                : "/Delete /TN \"AcMonitor\" /F";
            var psi = new ProcessStartInfo("schtasks.exe", args) { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden };
            using var p = Process.Start(psi);
            // Waits at most 5 seconds for the scheduler tool.
            p!.WaitForExit(5000);
        }
        catch (Exception ex) { Log(ex); }
    }

    // ==================== PawnIO (датчики процессора) ====================
    private const string PawnIoResource = "AcMonitor.PawnIO_setup.exe";

    /// <summary>
    /// Counts the driver as installed when either its service key or its driver file exists; read
    /// errors count as not installed.
    /// </summary>
    public static bool PawnIoInstalled()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO");
            if (k != null) return true;
        }
        catch { }
        try
        {
            return File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "PawnIO.sys"));
        }
        catch { return false; }
    }

    internal static bool HasEmbeddedPawnIo
    {
        get { return typeof(App).Assembly.GetManifestResourceInfo(PawnIoResource) != null; }
    }

    // Установщик драйвера встроен в сборку — распаковываем его во временную папку
    internal static string PawnIoSetupPath()
    {
        // Unpacks the embedded installer into a new temp folder. CreateNew fails rather than
        // overwrite an existing file, and a partial file is removed on any error. Returns null
        // when the resource is absent or unpacking fails.
        string path = null;
        try
        {
            using var res = typeof(App).Assembly.GetManifestResourceStream(PawnIoResource);
            if (res == null) return null;
            path = Path.Combine(Directory.CreateTempSubdirectory("AcMonitor-pawnio-").FullName, "PawnIO_setup.exe");
            using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            res.CopyTo(file);
            return path;
        }
        catch (Exception ex)
        {
            CleanupPawnIoSetup(path);
            Log(ex);
            return null;
        }
    }

    /// <summary>
    /// Deletes the file and then its folder, which must be empty by then; errors are ignored.
    /// </summary>
    internal static void CleanupPawnIoSetup(string setup)
    {
        if (setup == null) return;
        try
        {
            File.Delete(setup);
            Directory.Delete(Path.GetDirectoryName(setup));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Without an embedded installer it opens the driver's website. Otherwise it runs the installer
    /// silently on a worker thread for up to 3 minutes. Code stays -1 if starting failed and
    /// becomes -2 on a timeout. Success is judged by PawnIoInstalled, not the exit code, and is
    /// followed by a restart after a short pause.
    /// </summary>
    public async Task InstallPawnIo(Action<string> status)
    {
        var setup = PawnIoSetupPath();
        if (setup == null)
        {
            status(L.T("Установщик драйвера не найден — открываю сайт pawnio.eu"));
            try { Process.Start(new ProcessStartInfo("https://pawnio.eu") { UseShellExecute = true }); } catch { }
            return;
        }
        status(L.T("Устанавливаю драйвер датчиков…"));
        int code = -1;
        await Task.Run(() =>
        {
            try
            {
                var psi = new ProcessStartInfo(setup, "-install -silent") { UseShellExecute = false, CreateNoWindow = true };
                using var p = Process.Start(psi);
                p!.WaitForExit(180000);
                code = p.HasExited ? p.ExitCode : -2;
            }
            catch (Exception ex) { Log(ex); }
            finally { CleanupPawnIoSetup(setup); }
        });
        if (PawnIoInstalled())
        {
            status(L.T("Готово! Перезапускаю AcMonitor…"));
            await Task.Delay(800);
            Restart();
        }
        else
            status(L.T("Не удалось установить драйвер (код ") + code + L.T("). Попробуйте установить его с сайта pawnio.eu."));
    }

    private void OfferPawnIo()
    {
        // Asked at most once: a refusal is saved, and nothing is asked when the driver exists or
        // no installer is embedded.
        if (PawnIoInstalled()) return;
        if (Store.Current.General.PawnIoDeclined) return;
        if (!HasEmbeddedPawnIo) return;
        var owner = _settings != null && _settings.IsVisible ? _settings : null;
        if (Dialog.Confirm(owner,
                L.T("Чтобы показывать температуру, потребление и эффективную частоту процессора, нужен драйвер датчиков PawnIO ") +
                L.T("(официальный подписанный драйвер с открытым кодом, его используют LibreHardwareMonitor и FanControl).\n\n") +
                L.T("Установить сейчас? Это займёт несколько секунд, затем AcMonitor перезапустится."),
                L.T("Установить"), L.T("Не сейчас"), false))
            InstallPawnIo(msg => Dispatcher.BeginInvoke(() => Toast.Show("AcMonitor", msg, 0, null, null, 5)));
        else { Store.Current.General.PawnIoDeclined = true; Store.NotifyChanged(); }
    }

    // Мягкий перезапуск: новый процесс ждёт, пока старый освободит мьютекс
    public void Restart()
    {
        // ExitApp reads this flag to release the mutex and start the new process.
        _restart = true;
        ExitApp();
    }

    /// <summary>
    /// Runs only for a valid key: checks the key online, then syncs the trusted clock for keys with
    /// an expiry, and always re-evaluates the license afterwards.
    /// </summary>
    private async void SyncClock()
    {
        if (Edition.Info == null || !Edition.Info.Valid) return;
        await CheckKeyOnline();                       // не привязан ли этот ключ где-то ещё
        if (Edition.Info == null || !Edition.Info.Valid || Edition.Info.ExpiresUtc == null) { LicenseTick(count: false); return; }
        await TrustedClock.SyncAsync();
        LicenseTick(count: false);
    }

    // ==================== Онлайн-проверка ключа ====================
    private async System.Threading.Tasks.Task CheckKeyOnline()
    {
        // Skipped without a key or a configured account service, and at most once per 30 seconds.
        var key = Store.Current.General.ProKey;
        if (string.IsNullOrEmpty(key) || !Account.Configured) return;
        if (DateTime.UtcNow - _keyCheckLast < TimeSpan.FromSeconds(30)) return;
        _keyCheckLast = DateTime.UtcNow;
        var r = await KeyServer.ActivateAsync(key, true);
        // The key may have changed during the request; then the answer no longer applies.
        if (key != Store.Current.General.ProKey) return;   // пока шёл ответ, пользователь сменил ключ
        if (r == KeyServer.Result.Ok && License.IsShortKey(key)) Edition.SetKey(key);
        // A revoked or invalid key is removed; a device-limit answer is announced once per run,
        // without removing the key.
        if (r == KeyServer.Result.Revoked || r == KeyServer.Result.Invalid)
            RemoveKey(r == KeyServer.Result.Revoked ? L.T("Этот ключ заблокирован автором.") : L.T("Ключ недействителен."));
        else if (r == KeyServer.Result.Limit && !_keyLimitShown)
        {
            _keyLimitShown = true;
            Notify(L.T("AcMonitor — ключ на других ПК"),
                L.T("Этот ключ уже активирован на ") + KeyServer.MaxDevices + L.T(" ПК, поэтому здесь Pro выключен. Уберите ключ на одном из компьютеров — Pro вернётся при следующей проверке."), true);
        }
    }

    private bool _keyLimitShown;

    // Проверка после активации/сброса/синхронизации времени — без ожидания минуты.
    private async void KeyCheck()
    {
        // An active trial is resynced as well, even when there is no valid key.
        if (Trial.Active) SyncTrial();             // пробный период — сверяем с сервером
        if (Edition.Info == null || !Edition.Info.Valid) return;
        await CheckKeyOnline();
        LicenseTick(count: false);
    }

    /// <summary>
    /// Clears the key from settings, the edition and the key server state, then reapplies the
    /// edition and tells the user why.
    /// </summary>
    private void RemoveKey(string reason)
    {
        Store.Current.General.ProKey = "";
        Edition.SetKey("");
        KeyServer.Clear();
        OnEditionChanged();
        Toast.Show(L.T("Ключ Pro отключён"),
            reason + L.T(" Если это ошибка — напишите автору в Discord или в Telegram-бот в раздел «Поддержка»."),
            1, L.T("Написать в поддержку"), () => Account.OpenSite("support"), 15);
    }

    // Пробный Pro: сверяем срок с сервером
    private async void SyncTrial() { if (await Trial.SyncAsync()) LicenseTick(count: false); }

    /// <summary>
    /// Called each minute with count true. Example at minute 60: clock save, clock sync and account
    /// refresh run, but not the key check, which is an else branch. Usage stats go at minutes 2,
    /// 17, 32, 47 and so on. After an edition change it returns early, so reminders and the trial
    /// offer wait a minute.
    /// </summary>
    private void LicenseTick(bool count = true)
    {
        if (count)
        {
            _licMinutes++;
            if (_licMinutes % 10 == 0) TrustedClock.Save();   // часы только вперёд, переживают перезапуск
            if (_licMinutes % 60 == 0) SyncClock();                      // сверяем часы раз в час
            else if (_licMinutes % 10 == 0) KeyCheck();         // ключ — чаще: ловим бан/перепривязку и лимит устройств
            if (_licMinutes % 30 == 0) RefreshAccount();        // аккаунт — раз в 30 минут: продление и подтягивание Pro после оплаты
            if (_licMinutes % 15 == 2) UsageStats.SendIfDue(_data.Hw, Store.Current.General.SendStats);   // анонимная статистика — раз в 15 мин со смешением
        }
        if (Edition.IsPro != _wasPro)
        {
            var ended = _wasPro && !Edition.IsPro;
            OnEditionChanged();
            if (ended) Notify(L.T("AcMonitor — Pro закончился"),
                L.T("Функции Pro отключены: цвета и шрифт вернулись к стандартным, свои пресеты, клавиши и скрытие от записи выключены."), true);
            return;
        }
        RemindExpiry();
        OfferTrialIfDue();
    }

    /// <summary>
    /// Waits 2 seconds and gives up if settings reopened or the app is exiting, then runs a full
    /// compacting collection and trims the working set on a worker thread.
    /// </summary>
    private async void TrimMemorySoon()
    {
        await Task.Delay(2000);
        if (_settings != null || _exiting) return;
        await Task.Run(() =>
        {
            try
            {
                GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
                GC.WaitForPendingFinalizers();
                // Неиспользуемые страницы отдаём системе
                EmptyWorkingSet(Process.GetCurrentProcess().Handle);
            }
            catch { }
        });
    }

    /// <summary>
    /// Sends one reminder within 24 hours of the end and one within the last hour. Tags kept in
    /// settings stop repeats after a restart. Tags include the Pro source, so key and trial are
    /// tracked apart. The hour reminder also marks the day one, so a late start does not send both.
    /// </summary>
    private void RemindExpiry()
    {
        var ends = Edition.ProEndsUtc;
        if (ends == null || !Edition.IsPro) return;
        var left = ends.Value - TrustedClock.UtcNow;
        var tag = Edition.ProTag;                     // ключ и пробный помним отдельно
        var title = Edition.IsTrial ? L.T("Пробный Pro") : "Pro";
        // Напоминания храним в настройках: повторный запуск в тот же период не шлёт их заново
        var notices = Store.Current.General.ProNotices;
        if (left <= TimeSpan.FromHours(1))
        {
            if (notices.Contains(tag + ":h")) return;
            notices.Add(tag + ":h");
            if (!notices.Contains(tag + ":d")) notices.Add(tag + ":d");   // час не напоминает про сутки
            Store.NotifyChanged();
            Notify("AcMonitor — " + title + L.T(" закончится через ") + Edition.Left(ends.Value), L.T("Нажмите, чтобы продлить Pro."), true);
        }
        else if (left <= TimeSpan.FromHours(24))
        {
            if (notices.Contains(tag + ":d")) return;
            notices.Add(tag + ":d");
            Store.NotifyChanged();
            Notify("AcMonitor — " + title + L.T(" закончится через ") + Edition.Left(ends.Value), L.T("Нажмите, чтобы продлить Pro."), true);
        }
    }

    /// <summary>
    /// Drops the product prefix from the title and capitalises the first letter. Pro notices get a
    /// button that leads to the bot when the account has it linked, is not permanent, and Pro comes
    /// from the account or is off; otherwise it opens the About page.
    /// </summary>
    private void Notify(string title, string text, bool pro)
    {
        if (title.StartsWith("AcMonitor — ", StringComparison.Ordinal)) title = title.Substring("AcMonitor — ".Length);
        if (title.Length > 0) title = char.ToUpper(title[0]) + title.Substring(1);
        bool bot = pro && Account.HasTelegram && !Account.Forever && (Edition.Source == "acc" || !Edition.IsPro);
        Toast.Show(title, text, pro ? 1 : 0,
            pro ? (bot ? L.T("Продлить в Telegram") : Trial.Used || Edition.Info != null || Account.SignedIn ? L.T("Продлить Pro") : L.T("Получить Pro")) : null,
            pro ? (bot ? new Action(() => Account.OpenBot("buy")) : new Action(ShowAbout)) : null, pro ? 15 : 8);
    }

    // Pro мог кончиться, пока AcMonitor был закрыт — в таймере переключения не было
    private void CheckProEndedWhileClosed()
    {
        // Compares the saved ProSeen with the current edition to catch an expiry while the app was
        // closed; the stored value is then updated so the notice appears once.
        var g = Store.Current.General;
        if (g.ProSeen && !Edition.IsPro)
        {
            var when = Edition.Expired ? " " + Edition.Info!.ExpiresUtc!.Value.ToLocalTime().ToString(L.T("dd.MM.yyyy в HH:mm")) : "";
            Notify(L.T("Pro закончился") + when, L.T("Функции Pro отключены: цвета, шрифт, свои пресеты и клавиши, скрытие от записи. Продлите подписку, чтобы вернуть их."), true);
        }
        if (g.ProSeen != Edition.IsPro) { g.ProSeen = Edition.IsPro; Store.NotifyChanged(); }
    }

    public void ShowAbout()
    {
        // Opens settings first; the null check covers the exit case where no window is created.
        ShowSettings();
        if (_settings != null)
        {
            _settings.ShowPage("about");
            return;
        }
    }

    /// <summary>
    /// Records the new edition, restores standard colours when Pro is off, saves, refreshes the
    /// page and resyncs the clock.
    /// </summary>
    public void OnEditionChanged()
    {
        _wasPro = Edition.IsPro;
        Store.Current.General.ProSeen = _wasPro;
        if (!_wasPro) Store.Current.ApplyEditionColors();
        Store.NotifyChanged();
        if (_settings != null) _settings.RefreshPage();
        SyncClock();          // сверяем с серверным временем
    }

    // Закрытие без зависания: сперва убираем трей и окна, сохраняем настройки,
    // потом освобождаем мьютекс; если идёт перезапуск — новый процесс стартует уже
    // после того, как старый окончательно отпустит глобальную блокировку.
    private bool _exiting;
    /// <summary>
    /// Hides the overlay by hotkey without changing the saved setting.
    /// </summary>
    private bool _hiddenByHotkey;
    private bool _restart;

    public void ExitApp()
    {
        // Set first so async callbacks and the settings close handler stop showing toasts or
        // windows. Each shutdown step is guarded so one failure does not block the rest.
        _exiting = true;
        try { TrustedClock.Save(); } catch { }
        try { _tick.Stop(); } catch { }
        try { EndSession(); } catch { }
        try { UnregisterHotkeys(); } catch { }
        try { Store.SaveNow(); } catch { }
        try { Fps.Dispose(); } catch { }
        try { Hw.Dispose(); } catch { }
        try { if (_tray != null) { _tray.Visible = false; _tray.Dispose(); } } catch { }
        try { if (_settings != null) _settings.Close(); } catch { }
        // On restart the mutex is released explicitly before the new process starts, so the copy
        // waiting on --restart can take it.
        if (_restart) try
        {
            _mutex.ReleaseMutex();
            _mutex.Dispose();
        }
        catch { }
        if (_restart) try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--restart") { UseShellExecute = true });
        }
        catch (Exception ex) { Log(ex); }
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Repeats the FPS and tray disposal in case the app ends without going through ExitApp.
        try { if (Fps != null) Fps.Dispose(); } catch { }
        try { if (_tray != null) { _tray.Visible = false; _tray.Dispose(); } } catch { }
        base.OnExit(e);
    }

    /// <summary>
    /// Appends a timestamped line with the full exception text to the error log in the settings
    /// folder; null is ignored and any write failure is swallowed.
    /// </summary>
    public static void Log(Exception ex)
    {
        if (ex == null)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(SettingsStore.Folder);
            var path = Path.Combine(SettingsStore.Folder, "error.log");
            File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + ex + Environment.NewLine);
        }
        catch
        {
            // логирование не должно ронять приложение
        }
    }
}
