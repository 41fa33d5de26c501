using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using AcMonitor.Monitoring;
using AcMonitor.Overlay;
using AcMonitor.Settings;
using WpfColor = System.Windows.Media.Color;
using WpfMouse = System.Windows.Input.Mouse;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using ComboBox = System.Windows.Controls.ComboBox;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Windows.Threading.DispatcherTimer;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace AcMonitor.UI;

public sealed partial class SettingsWindow : Window
{
    // ---- helpers reused by every page builder ----

    void PawnIoCard()
    {
        var c = Card(L.T("Температура процессора"));
        c.Children.Add(Note(L.T("Температура, потребление и частоты по ядрам процессора хранятся внутри процессора — Windows отдаёт их только через драйвер. ") +
            L.T("AcMonitor использует PawnIO: маленький официальный подписанный драйвер с открытым кодом (его же используют LibreHardwareMonitor и FanControl). Ставится один раз.")));
        var status = new TextBlock { Foreground = Theme.Key, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                                     Margin = new Thickness(0, 4, 0, 4), Visibility = Visibility.Collapsed };
        // Plain accent button with a real hit area — the Border + Padding + ModernButton combination kept
        // the text working but stopped click routing to the Border itself, so the button looked dead.
        var btn = new Border {
            Padding = new Thickness(16, 9, 16, 9), Margin = new Thickness(0, 4, 0, 8),
            CornerRadius = new CornerRadius(8), Background = Theme.Accent, Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock { Text = L.T("Включить температуру процессора"), Foreground = Brushes.White,
                                    FontWeight = FontWeights.SemiBold, FontSize = 13 }
        };
        // Ignores clicks while an install is still running.
        bool busy = false;
        btn.MouseLeftButtonUp += async (_, _) => {
            if (busy) return;
            busy = true; btn.Opacity = .5;
            // Status lines come from a background thread — hop to the UI dispatcher before touching them.
            await _app.InstallPawnIo(msg => Dispatcher.BeginInvoke(() => { status.Text = msg; status.Visibility = Visibility.Visible; }));
            busy = false; btn.Opacity = 1;   // не вышло — кнопку можно нажать снова
        };
        c.Children.Add(btn);
        c.Children.Add(status);
    }

    TextBlock Note(string text) => new() { Text = text, Foreground = Theme.Sub, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                                           Margin = new Thickness(0, 6, 0, 8) };

    static ChipDef Ch(string text, Func<bool> get, Action<bool> set) => new() { Text = text, Get = get, Set = set };

    /// <summary>A wrapping row of accent toggle chips. <paramref name="accent"/> colours the ON state and the panel glow of any toggled chip.</summary>
    WrapPanel Chips(WpfColor accent, params ChipDef[] defs)
    {
        var p = new WrapPanel { Margin = new Thickness(0, 6, 0, 6) };
        foreach (var d in defs)
        {
            // Each chip starts from the current value. Every toggle writes it back through Set and
            // marks the settings changed.
            var chip = new Chip(d.Text, d.Get(), accent);
            chip.Toggled += v => { d.Set(v); Changed(); };
            p.Children.Add(chip);
        }
        return p;
    }

    /// <summary>
    /// The accent "machine" chip, added to the page; its text is re-read on every preview refresh.
    /// </summary>
    void HardwareChip(Func<string> text)
    {
        // Only one live chip is tracked. A later call replaces the one UpdatePreview refreshes.
        _liveChip = new TextBlock { Text = text(), FontSize = 12.5, Foreground = B("#CFD3D9") };
        _liveChipText = text;
        _page.Children.Add(new Border { Child = _liveChip, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 12), Padding = new Thickness(12, 5, 12, 5), CornerRadius = new CornerRadius(14),
            Background = B("#1D222A"), BorderBrush = Theme.Line, BorderThickness = new Thickness(1) });
    }

    /// <summary>Adds a status line the live preview keeps refreshed (e.g. PawnIO state).</summary>
    void StatusLine(Func<string> text)
    {
        // Only one live status line is tracked. The last one added, here or in HistorySyncCard, is
        // the one that gets refreshed.
        _liveStatus = new TextBlock { Text = text(), FontSize = 12.5, Foreground = Theme.Key, TextWrapping = TextWrapping.Wrap,
                                      Margin = new Thickness(0, 0, 0, 10) };
        _liveStatusText = text;
        // An empty status takes no space.
        _liveStatus.Visibility = string.IsNullOrEmpty(_liveStatus.Text) ? Visibility.Collapsed : Visibility.Visible;
        _page.Children.Add(_liveStatus);
    }

    void ExportSettings()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = L.T("Настройки AcMonitor (*.json)|*.json"), FileName = "AcMonitor-settings.json" };
        // ShowDialog returns bool?. Both cancel and null leave without exporting.
        if (dlg.ShowDialog(this) != true) return;
        try { _app.Store.Export(dlg.FileName); }
        catch (Exception ex) { Dialog.Info(this, L.T("Не удалось сохранить: ") + ex.Message); }
    }

    void ImportSettings()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = L.T("Настройки AcMonitor (*.json)|*.json") };
        if (dlg.ShowDialog(this) != true) return;
        // After the import, autostart is applied from the imported settings. The page is rebuilt
        // so its controls read the new S.
        try { _app.Store.Import(dlg.FileName); _app.SetAutostart(S.General.Autostart); ShowPage(_current); }
        catch (Exception ex) { Dialog.Info(this, L.T("Не удалось загрузить: ") + ex.Message); }
    }

    void ResetSettings()
    {
        if (!Dialog.Confirm(this, L.T("Сбросить все настройки к стандартным?"), L.T("Сбросить"), L.T("Отмена"))) return;
        // Reset also turns autostart off and rebuilds the page from the reset settings.
        _app.Store.Reset(); _app.SetAutostart(false); ShowPage(_current);
    }

    /// <summary>Renders a sample overlay using the current (unsaved) settings — driven by the app's ~60 fps loop.</summary>
    public void UpdatePreview(OverlayData live)
    {
        // Never render while the window is hidden or minimized to the taskbar — a 60 fps loop for an invisible window is waste.
        if (!IsVisible || WindowState == WindowState.Minimized) return;

        // Use what the agent is actually measuring when it has an FPS reading (a game is running); otherwise fake a live loop.
        OverlayData d = live;
        // The demo data is used only while no FPS reading is present.
        if (!live.Fps.HasData)
        {
            _demo.Hw = live.Hw;            // keep the real CPU/GPU/RAM readings even in the demo loop
            _demo.Stats = live.Stats;
            _demo.Process = "game.exe";
            _demo.Resolution = "1920×1080";
            var fps = new FpsMetrics { HasData = true, Fps = 147, Avg = 142, Low1 = 90, Low01 = 74, Latency = 17.8, LastFrameTime = 6.8, Api = "DXGI", Stutters = 0 };
            // Fill as many graph points as the preview canvas shows (at least 10).
            int count = Math.Min(_demo.Graph.Length, Math.Max(10, _preview.GraphPoints));
            fps.GraphCount = count;
            double phase = Environment.TickCount64 / 120.0;   // advances one step per 120 ms
            for (int i = 0; i < count; i++)
            {
                double t = i + phase;
                // The frame time swings 6.8 ± 0.6 ms. Wherever i + ⌊phase⌋ is a multiple of 47, a
                // 9 ms spike (about 15.8 ms) is added. As phase grows, the spike slides toward
                // lower indices.
                double ft = 6.8 + Math.Sin(t * 0.35) * 0.6 + ((i + (int)phase) % 47 == 0 ? 9 : 0);
                _demo.Graph[i] = (float)ft;
                // The demo never marks stutters.
                _demo.GraphStutter[i] = false;
            }
            _demo.Fps = fps;
            d = _demo;
        }
        // Assigned every frame, so settings that were just imported or reset show at once.
        _preview.S = S;
        _preview.D = d;
        _preview.Refresh(true);

        // Keep the Controls-page "is Tab free?" line honest while the window stays open. Every eighth frame is plenty.
        if (_hkErrors != null && (_tickHint++ % 8 == 0)) RefreshHotkeyInfo();

        // Keep the live chip and status line current.
        if (_liveChip != null && _liveChipText != null) _liveChip.Text = _liveChipText();
        if (_liveStatus != null && _liveStatusText != null)
        {
            _liveStatus.Text = _liveStatusText();
            _liveStatus.Visibility = string.IsNullOrEmpty(_liveStatus.Text) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>Reopen the window directly on the History page, force a fresh load, and — if the benchmark just saved a report — select that session.</summary>
    internal void ShowBenchmark(string? savedPath)
    {
        // A null list forces PageHistory to reload it. The search is cleared so a filter cannot
        // hide the saved session.
        _hist = null; _histSearch = "";
        // Read once by PageHistory and then cleared.
        _histPreferredPath = savedPath;
        ShowPage("history");
    }

    void HistorySyncCard()
    {
        var c = Card(L.T("Синхронизация истории"));
        c.Children.Add(RowToggle(L.T("Сохранять копию истории в профиле"), () => S.Stats.SyncHistory, v =>
        {
            S.Stats.SyncHistory = v;
            // Posted to the dispatcher so sync starts after the toggle handler returns. It only
            // starts when the toggle is switched on.
            if (v) Dispatcher.BeginInvoke(new Action(async () => await HistorySync.RunAsync()));
        }));
        // Tracked as the live status line so UpdatePreview refreshes the sync status. Unlike
        // StatusLine, it stays visible when empty.
        _liveStatus = new TextBlock { Text = HistorySync.Status(), Foreground = Theme.Key, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 8) };
        _liveStatusText = HistorySync.Status;
        c.Children.Add(_liveStatus);
        // The −8 margin cancels ActionButton's 8 px left margin, so the first button lines up with
        // the card edge.
        var row = new WrapPanel { Margin = new Thickness(-8, 0, 0, 6) };
        row.Children.Add(ActionButton(L.T("История на сайте"), false, () => Account.OpenSite("profile#sessions")));
        row.Children.Add(ActionButton(L.T("Синхронизировать сейчас"), false, async () =>
        {
            // An empty second credential gets the same prompt as sync being switched off.
            if (!S.Stats.SyncHistory || Account.HistoryCredentials().Item2 == "")
                Dialog.Info(this, L.T("Включите синхронизацию и войдите в профиль AcMonitor."));
            else await HistorySync.RunAsync();
        }));
        row.Children.Add(ActionButton(L.T("Загрузить прошлые сессии"), false, async () =>
        {
            if (!S.Stats.SyncHistory || Account.HistoryCredentials().Item2 == "") { Dialog.Info(this, L.T("Включите синхронизацию и войдите в профиль AcMonitor.")); return; }
            if (Dialog.Confirm(this, L.T("Загрузить сохранённую историю этого ПК в текущий профиль AcMonitor?"), L.T("Загрузить"), L.T("Отмена"), false))
                await HistorySync.QueueExistingAsync();
        }));
        c.Children.Add(row);
    }

    // ---------------- History page ----------------
    void PageHistory()
    {
        SetPageTitle(L.T("История и бенчмарки"), L.T("Сыгранные сессии и замеры — с графиками FPS и температур"));
        // The edition decides which sessions belong here — reload when it has changed since we last read the list.
        if (_hist == null || _histPro != Edition.IsPro)
        {
            _histPro = Edition.IsPro;
            _hist = SessionHistory.LoadFor(_histPro, out _histHidden);
        }
        if (_histPreferredPath != null)
        {
            // Paths are compared without regard to case. If nothing matches, no session is
            // selected. The comparison is cleared either way.
            _histSel = _hist.Find(r => string.Equals(r.FilePath, _histPreferredPath, StringComparison.OrdinalIgnoreCase));
            _histCmp = null;
            _histPreferredPath = null;
        }

        var searchCard = Card(L.T("Поиск по названию игры"));
        var filterRow = new DockPanel { Margin = new Thickness(0, 0, 0, 3) };
        var search = HistoryInput(L.T("Поиск по названию игры"), _histSearch, 100);
        var results = new StackPanel();
        // Clearing the box raises TextChanged with empty text, which renders the list immediately.
        var clear = AboutButton(L.T("Сбросить поиск"), false, () => { search.Clear(); search.Focus(); });
        clear.Margin = new Thickness(8, 0, 0, 0); clear.IsEnabled = _histSearch.Length > 0;
        DockPanel.SetDock(clear, Dock.Right);
        filterRow.Children.Add(clear); filterRow.Children.Add(search);
        searchCard.Children.Add(filterRow);
        HistorySyncCard();
        // Added after the sync card, so the results appear below it.
        _page.Children.Add(results);
        // Debounce: each keystroke restarts the 180 ms timer, so rendering happens only after
        // typing pauses. Empty text skips the wait.
        var delay = new Timer { Interval = TimeSpan.FromMilliseconds(180) };
        delay.Tick += (_, _) => { delay.Stop(); RenderHistory(results); };
        search.TextChanged += (_, _) => { _histSearch = search.Text; clear.IsEnabled = _histSearch.Length > 0; delay.Stop(); if (_histSearch.Length == 0) RenderHistory(results); else delay.Start(); };
        // Stopped on unload so a pending tick does not render into a page that has been replaced.
        search.Unloaded += (_, _) => delay.Stop();
        // The first render uses the search text restored from _histSearch.
        RenderHistory(results);
    }
}
