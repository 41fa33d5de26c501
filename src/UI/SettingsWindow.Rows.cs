/*
 * Builds the settings pages for the RAM, statistics and frame-time graph blocks out of small row
 * builders, each of which binds one control to a settings property through a getter and a setter.
 * A page calls SetPageTitle, creates titled groups with Card, and fills them with rows from
 * RowToggle, RowSeg, RowSlider, RowColor and the like. Every builder that takes a setter also
 * installs a handler that writes through that setter and then calls Changed, so the settings
 * object S is the state all these controls share. Row lays out each of them as a label in a
 * stretching column with the control in an auto-sized column on the right. Colour rows and
 * LockNote check Edition.IsPro, and without Pro they show a key marker and a route to the "about"
 * page instead of an editor.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AcMonitor.Monitoring;
using AcMonitor.Settings;

namespace AcMonitor.UI;

public sealed partial class SettingsWindow : System.Windows.Window
{
    // --- Блоки ------------------------------------------------------------
    private void PageRam()
    {
        SetPageTitle(L.T("ОЗУ"), L.T("Оперативная память"));
        // The chip gets a lambda rather than a finished string, so the text is built from
        // _app.Hw.Snapshot whenever HardwareChip invokes it. For example, RamInstalledMb 16384
        // becomes 16384 / 1024 = 16, shown as "16 ГБ", and RamSpeed 5600 appends " · 5600 МГц".
        // When Format.Ok rejects the size a dash is shown, and when it rejects the speed that part
        // is left empty.
        HardwareChip(() => { var r = _app.Hw.Snapshot;
            var cap = Format.Ok(r.RamInstalledMb) ? Math.Round(r.RamInstalledMb / 1024.0) + L.T(" ГБ") : "—";
            var sp = Format.Ok(r.RamSpeed) ? " · " + Math.Round(r.RamSpeed) + L.T(" МГц") : "";
            return cap + sp; });

        var main = Card(L.T("Основные параметры"));
        main.Children.Add(
            RowToggle(L.T("Показывать блок ОЗУ"), () => S.Ram.Show, v => S.Ram.Show = v));

        // ConvertFromString returns an object, so it is cast to Color. The colour is the accent
        // for this page's chips.
        var purple = (Color)ColorConverter.ConvertFromString("#B48CFF");
        main.Children.Add(Chips(purple,
            Ch(L.T("Использовано"), () => S.Ram.Used, v => S.Ram.Used = v),
            Ch(L.T("Загрузка"), () => S.Ram.Load, v => S.Ram.Load = v),
            Ch(L.T("Показывать скорость в мегагерцах"), () => S.Ram.Speed, v => S.Ram.Speed = v),
            Ch(L.T("Температуры плашек ОЗУ"), () => S.Ram.DimmTemps, v => S.Ram.DimmTemps = v)));
        // The note is informational only; the chip above toggles S.Ram.DimmTemps regardless of
        // whether a sensor exists.
        main.Children.Add(Note(L.T("Температуры плашек доступны только у памяти с датчиком (обычно DDR5) и при доступе к шине SMBus.")));


        // The selected index is cast straight to MemFormat, so the option order must follow the
        // enum's numeric order, with index 0 meaning "used / total".
        main.Children.Add(
            RowSeg(L.T("Формат памяти"), new[] { L.T("Использовано / всего"), L.T("Только использовано") }, () => (int)S.Ram.Format,
                v => S.Ram.Format = (MemFormat)v));

        var look = Card(L.T("Внешний вид"));
        look.Children.Add(RowColor(L.T("Цвет заголовка"), () => S.Ram.HeaderColor, v => S.Ram.HeaderColor = v));
        look.Children.Add(RowColor(L.T("Цвет подписей"), () => S.Ram.LabelColor, v => S.Ram.LabelColor = v));
        look.Children.Add(RowColor(L.T("Цвет значений"), () => S.Ram.ValueColor, v => S.Ram.ValueColor = v));
        // The default text is used here, and the note only appears in the non-Pro edition.
        LockNote(look);
    }

    private void PageStats()
    {
        SetPageTitle(L.T("Статистика"), L.T("Минимумы и максимумы за сессию"));
        var main = Card(L.T("Состав блока"));
        main.Children.Add(
            RowToggle(L.T("Показывать блок статистики"), () => S.Stats.Show, v => S.Stats.Show = v));

        var amber = (Color)ColorConverter.ConvertFromString("#FFB020");
        main.Children.Add(Chips(amber,
            Ch(L.T("Температура GPU"), () => S.Stats.GpuTemp, v => S.Stats.GpuTemp = v),
            Ch(L.T("Температура CPU"), () => S.Stats.CpuTemp, v => S.Stats.CpuTemp = v),
            Ch(L.T("Температура горячей точки ГП"), () => S.Stats.Hotspot, v => S.Stats.Hotspot = v),
            Ch(L.T("Потребление GPU"), () => S.Stats.GpuPower, v => S.Stats.GpuPower = v),
            Ch(L.T("Потребление CPU"), () => S.Stats.CpuPower, v => S.Stats.CpuPower = v)));

        // The reset key is read once, while the page is built. If KeyReset returns null or empty,
        // only the tray menu item is mentioned; otherwise the key is named alongside it.
        main.Children.Add(Note(L.T("Сессия — время в одной игре. Сбросить вручную — ") + (string.IsNullOrEmpty(S.General.KeyReset()) ? L.T("пункт в меню трея") : S.General.KeyReset() + L.T(" или пункт в меню трея")) + "."));

        var reports = Card(L.T("Отчёты сессий"));
        reports.Children.Add(RowToggle(L.T("Сохранять отчёт после игры"), () => S.Stats.SaveReports, v => S.Stats.SaveReports = v,
            L.T("Когда вы выходите из игры (или переключаетесь на другую), AcMonitor сохраняет отчёт: средний FPS, 1% и 0.1% Low, реальные кадры, статтеры, температуры и потребление.")));
        // The slider runs 30–600 in steps of 30, and the setter truncates the slider's double to
        // int.
        reports.Children.Add(RowSlider(L.T("Не сохранять короче"), 30, 600, 30, L.T(" с"), () => S.Stats.ReportMinSeconds, v => S.Stats.ReportMinSeconds = (int)v));
        reports.Children.Add(Note(L.T("В папке отчётов сохраняются файлы по играм и общая таблица sessions.csv для сравнения настроек графики.")));
        // The buttons sit in a horizontal panel so that more actions could line up on one row
        // under the reports card.
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 0, 0, 8) };
        actions.Children.Add(ActionButton(L.T("Открыть папку отчётов"), true, () => OpenFolder(SessionTracker.Folder)));
        reports.Children.Add(actions);
        // The limit is concatenated into the message, so the note always shows the current
        // SessionHistory.FreeLimit value.
        LockNote(reports, L.T("Файлы отчётов и таблицы sessions.csv и benchmarks.csv сохраняются в Pro. Без Pro сессии видны в «Истории» — последние ") + SessionHistory.FreeLimit + ".");

        var bench = Card(L.T("Бенчмарк"));
        // The stored seconds map to a segment as 30 → 0 and 120 → 2, and any other value → 1. A
        // stored 45 would therefore display as "60 с". The setter maps the index back through {
        // 30, 60, 120 }, so choosing index 2 stores 120.
        bench.Children.Add(
            RowSeg(L.T("Длительность замера"), new[] { L.T("30 с"), L.T("60 с"), L.T("120 с") }, () => S.Stats.BenchSeconds == 30 ? 0 : S.Stats.BenchSeconds == 120 ? 2 : 1,
                v => S.Stats.BenchSeconds = new[] { 30, 60, 120 }[v]));
        bench.Children.Add(Note(L.T("В игре нажмите ") + (string.IsNullOrEmpty(S.General.KeyBench()) ? L.T("клавишу бенчмарка") : S.General.KeyBench()) + L.T(" (или «Бенчмарк» в меню трея) — в оверлее пойдёт обратный отсчёт. В конце покажутся средний FPS, 1% и 0.1% Low, худший кадр и оценка плавности. ") + L.T("Повторное нажатие — отмена. Все замеры сохраняются в «Истории» и в benchmarks.csv.")));
        var actRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(-8, 0, 0, 8) };
        actRow.Children.Add(ActionButton(L.T("Открыть историю"), false, () => ShowPage("history")));
        bench.Children.Add(actRow);

        var det = Card(L.T("Детектор статтеров"));
        // The handler writes both the saved setting and _app.Fps.StutterDetector, so the detector
        // starts or stops immediately instead of waiting for settings to be re-read.
        det.Children.Add(
            RowToggle(L.T("Включить"), () => S.Stats.StutterDetector, v => { S.Stats.StutterDetector = v; _app.Fps.StutterDetector = v; }));
        det.Children.Add(Note(L.T("Детектор статтеров — экспериментальная функция. Кадр считается статтером, если он в 2.5 раза дольше среднего и длиннее его на 12 мс. Отметки появляются на графике времени кадра.")));
    }

    private void PageGraph()
    {
        SetPageTitle(L.T("График времени кадра"), L.T("Непрерывный силуэт кадров"));
        var main = Card(L.T("Основные параметры"));
        main.Children.Add(
            RowToggle(L.T("Показывать график"), () => S.Graph.Show, v => S.Graph.Show = v));
        // Height ranges from 20 to 200 px and fill opacity from 0 to 100 %, both in whole steps
        // and truncated to int on write.
        main.Children.Add(RowSlider(L.T("Высота"), 20, 200, 1, " px", () => S.Graph.Height, v => S.Graph.Height = (int)v));
        main.Children.Add(RowSlider(L.T("Прозрачность заливки"), 0, 100, 1, " %", () => S.Graph.FillOpacity, v => S.Graph.FillOpacity = (int)v));
        // Frame time is capped at 10–200 ms, and the tooltip explains that longer frames are
        // clipped at this ceiling.
        main.Children.Add(RowSlider(L.T("Максимальное время кадра"), 10, 200, 1, L.T(" мс"), () => S.Graph.MaxFrameTime, v => S.Graph.MaxFrameTime = (int)v,
            L.T("Верхняя граница графика. Кадры дольше этого значения упираются в потолок.")));

        main.Children.Add(
            RowToggle(L.T("Показывать время кадра"), () => S.Graph.ShowFrameTime, v => S.Graph.ShowFrameTime = v));


        var look = Card(L.T("Внешний вид"));
        look.Children.Add(RowColor(L.T("Цвет графика"), () => S.Graph.Color, v => S.Graph.Color = v));
        look.Children.Add(RowColor(L.T("Фон"), () => S.Graph.BgColor, v => S.Graph.BgColor = v));
        LockNote(look);
    }

    /// <summary>Карточка-группа строк. Добавляется на страницу или во вложенную панель <paramref name="parent"/>.</summary>
    private StackPanel Card(string title, Panel parent = null)
    {
        // Card returns the inner body, not the border, so callers add rows inside the framed area.
        // The title is upper-cased with the invariant culture.
        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = title.ToUpperInvariant(), FontSize = 11.5, Foreground = Theme.Sub, Margin = new System.Windows.Thickness(0, 10, 0, 6) });
        var border = new System.Windows.Controls.Border
        {
            Background = Theme.Card,
            BorderBrush = Theme.Line,
            BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(12),
            // Один горизонтальный отступ, иначе ToggleSwitch зажимает правую кромку.
            Padding = new System.Windows.Thickness(16, 2, 16, 8),
            Margin = new System.Windows.Thickness(0, 0, 0, 12),
            Child = body
        };
        (parent ?? _page).Children.Add(border);
        // By this point the border has been appended to parent, or to _page when no parent was
        // given.
        return body;
    }

    private System.Windows.Controls.Grid Row(string label, System.Windows.UIElement control, string tip = null)
    {
        // The first column takes the remaining width with a star size for the label, and the
        // second sizes itself to the control. This keeps every control pinned to the right edge.
        var grid = new System.Windows.Controls.Grid { MinHeight = 42 };
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

        // Подпись + «?»
        var text = new TextBlock
        {
            FontSize = 13.5,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 0, 16, 0)
        };
        text.Inlines.Add(new System.Windows.Documents.Run(label));
        // The help dot goes inline in the label's text, so it follows the last word even when the
        // label wraps.
        if (tip != null)
        {
            text.Inlines.Add(new System.Windows.Documents.InlineUIContainer(Help(tip))
                { BaselineAlignment = System.Windows.BaselineAlignment.Center });
        }
        grid.Children.Add(text);

        // Only FrameworkElement exposes alignment and margin, so any other UIElement is placed as
        // it is.
        if (control is System.Windows.FrameworkElement fe)
        {
            fe.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            fe.Margin = new System.Windows.Thickness(0, 5, 0, 5);
        }
        System.Windows.Controls.Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }

    /// <summary>Кружок «?» с подсказкой. Подсказка появляется сразу, как только курсор
    /// оказался над кружком, — без ожидания стандартных 500 мс.</summary>
    private System.Windows.UIElement Help(string tip)
    {
        // A 16×16 border with a corner radius of 8 renders as a circle.
        var dot = new System.Windows.Controls.Border
        {
            Width = 16, Height = 16,
            CornerRadius = new System.Windows.CornerRadius(8),
            BorderBrush = B("#4A515C"), BorderThickness = new System.Windows.Thickness(1),
            Margin = new System.Windows.Thickness(7, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Help,
            Child = new TextBlock
            {
                Text = "?", FontSize = 10, Foreground = Theme.Sub,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            }
        };
        var pop = new System.Windows.Controls.ToolTip
        {
            Content = new TextBlock { Text = tip, TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 320, Foreground = Theme.Text },
            Background = B("#1F242C"), BorderBrush = Theme.Line,
            Padding = new System.Windows.Thickness(10, 8, 10, 8)
        };
        dot.ToolTip = pop;
        // The tooltip's initial delay is lowered to 150 ms on the dot itself, so only this element
        // is affected.
        System.Windows.Controls.ToolTipService.SetInitialShowDelay(dot, 150);
        return dot;
    }

    /// <summary>
    /// A clickable "Pro" badge that opens the "about" page on mouse-up.
    /// </summary>
    private System.Windows.Controls.Border ProChip()
    {
        var chip = new System.Windows.Controls.Border
        {
            Padding = new System.Windows.Thickness(10, 4, 10, 4),
            CornerRadius = new System.Windows.CornerRadius(8),
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = B("#14FF7A1A"), BorderBrush = B("#55FF7A1A"),
            BorderThickness = new System.Windows.Thickness(1),
            Child = new TextBlock { Text = "🔑 Pro", Foreground = Theme.Key, FontSize = 12.5, FontWeight = System.Windows.FontWeights.SemiBold }
        };
        chip.ToolTip = L.T("Доступно в Pro-версии");
        chip.MouseLeftButtonUp += (_, _) => ShowPage("about");
        return chip;
    }

    private System.Windows.Controls.Grid RowToggle(string label, Func<bool> get, Action<bool> set, string tip = null)
    {
        // The switch is initialised from get() only once. Later changes to the setting made
        // elsewhere are not reflected until the page is rebuilt.
        var sw = new ToggleSwitch(get());
        sw.Toggled += v => { set(v); Changed(); };
        return Row(label, sw, tip);
    }

    private System.Windows.Controls.Grid RowSeg(string label, string[] options, Func<int> get, Action<int> set, string tip = null)
    {
        // The initial selection comes from get(). Each selection change writes the index and calls
        // Changed.
        var seg = new Segmented(options, get(), 0);
        seg.SelectionChanged += i => { set(i); Changed(); };
        return Row(label, seg, tip);
    }

    private System.Windows.Controls.Grid RowGrid(string label, string[] options, Func<int> get, Action<int> set)
    {
        var seg = new Segmented(options, get(), 3) { Width = 330 };
        seg.SelectionChanged += i => { set(i); Changed(); };
        // Row adds the label first, so Children[0] is the label TextBlock. It is top-aligned with
        // a top margin so that it lines up with the first line of a taller multi-row Segmented
        // rather than its centre.
        var grid = Row(label, seg, null);
        ((System.Windows.FrameworkElement)grid.Children[0]).VerticalAlignment = System.Windows.VerticalAlignment.Top;
        ((System.Windows.FrameworkElement)grid.Children[0]).Margin = new System.Windows.Thickness(0, 12, 12, 0);
        return grid;
    }

    private System.Windows.Controls.Grid RowSlider(string label, double min, double max, double step, string suffix,
        Func<int> get, Action<double> set, string tip = null)
    {
        // Ползунок с прижатой к его правому краю подписью значения: иначе на узкой строке
        // (когда ползунков два в ряд) «50 %» выталкивается за пределы поля ввода.
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // get() is read twice, once for the slider position and once for the initial label. After
        // that the label follows the slider value instead of the setting.
        var slider = new FlatSlider(min, max, step, get());
        var value = new TextBlock
        {
            Text = $"{get()}{suffix}", Width = 62,
            TextAlignment = System.Windows.TextAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            FontSize = 13.5
        };
        slider.ValueChanged += v =>
        {
            set(v);
            // The value is truncated to int for display, matching the int truncation the callers'
            // setters apply.
            value.Text = $"{(int)v}{suffix}";
            Changed();
        };
        row.Children.Add(slider);
        row.Children.Add(value);
        return Row(label, row, tip);
    }

    /// <summary>Пара ползунков порогов температуры: предупреждение и критическая.</summary>
    private void TempThresholds(System.Windows.Controls.StackPanel card,
        Func<int> getWarn, Action<int> setWarn, Func<int> getCrit, Action<int> setCrit)
    {
        // Both sliders span 40–115 °C in 1° steps. The handlers below keep warning strictly below
        // critical.
        var ws = new FlatSlider(40, 115, 1, getWarn());
        var cs = new FlatSlider(40, 115, 1, getCrit());
        ws.Width = cs.Width = 180;

        // The label colours match the highlight colours named in the tooltips: amber for the
        // warning level and red for the critical level.
        var wv = new TextBlock { Text = $"{getWarn()} °C", Width = 62, TextAlignment = System.Windows.TextAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center, FontSize = 13.5, Foreground = B("#FFB020") };
        var cv = new TextBlock { Text = $"{getCrit()} °C", Width = 62, TextAlignment = System.Windows.TextAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center, FontSize = 13.5, Foreground = B("#FF4D4D") };

        ws.ValueChanged += v =>
        {
            // Warning is capped at 114 so that critical can always be warning + 1 within the 115
            // maximum. For example, with critical at 90, dragging warning to 95 sets critical to
            // 96 and moves its slider and label to match.
            int warn = Math.Min((int)v, 114);
            setWarn(warn); wv.Text = $"{warn} °C";
            if (getCrit() <= warn) { setCrit(warn + 1); cs.SetValue(warn + 1); cv.Text = $"{warn + 1} °C"; }
            Changed();
        };

        cs.ValueChanged += v =>
        {
            // Critical is floored at 41 so that warning can always be critical − 1 within the 40
            // minimum. For example, dragging critical down to 40 stores 41 and, if warning is 41
            // or more, pushes warning down to 40.
            int crit = Math.Max((int)v, 41);
            setCrit(crit); cv.Text = $"{crit} °C";
            if (getWarn() >= crit) { setWarn(crit - 1); ws.SetValue(crit - 1); wv.Text = $"{crit - 1} °C"; }
            Changed();
        };

        var wp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        wp.Children.Add(ws); wp.Children.Add(wv);
        var cp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        cp.Children.Add(cs); cp.Children.Add(cv);

        card.Children.Add(Row(L.T("Температура предупреждения"), wp, L.T("С этой температуры значение подсвечивается жёлтым.")));
        card.Children.Add(Row(L.T("Температура критическая"), cp, L.T("С этой температуры значение подсвечивается красным.")));
    }

    /// <summary>
    /// Builds a read-only row: a dimmed text value with no handler and no Changed call.
    /// </summary>
    private System.Windows.Controls.Grid RowInfo(string label, string value)
        => Row(label, new TextBlock { Text = value, Foreground = Theme.Sub, FontSize = 12.5 }, null);
    private System.Windows.Controls.Grid RowText(string label, Func<string> get, Action<string> set)
    {
        var tb = new System.Windows.Controls.TextBox
        {
            Text = get(), Width = 220, Padding = new System.Windows.Thickness(8, 5, 8, 5),
            FontSize = 13, Background = Theme.Field, Foreground = Theme.Text,
            BorderBrush = Theme.Line, CaretBrush = System.Windows.Media.Brushes.White,
            BorderThickness = new System.Windows.Thickness(1), VerticalContentAlignment = System.Windows.VerticalAlignment.Center
        };
        // Every keystroke writes the whole text through the setter and calls Changed; there is no
        // commit-on-leave step.
        tb.TextChanged += (_, _) => { set(tb.Text); Changed(); };
        return Row(label, tb, null);
    }

    private System.Windows.Controls.Grid RowColor(string label, Func<string> get, Action<string> set)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The swatch shows the stored colour string parsed by OverlayRenderer.ParseColor, with
        // Colors.White passed as the fallback.
        var sw = new System.Windows.Controls.Border
        {
            Width = 30, Height = 20, CornerRadius = new System.Windows.CornerRadius(5),
            BorderBrush = B("#4A515C"), BorderThickness = new System.Windows.Thickness(1),
            Background = new SolidColorBrush(AcMonitor.Overlay.OverlayRenderer.ParseColor(get(), Colors.White)),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        row.Children.Add(sw);

        // Without Pro the method returns before any click handler is attached, so the swatch is
        // dimmed to 0.75 opacity, shows a key icon, and cannot be edited.
        if (!Edition.IsPro)
        {
            row.Children.Add(new TextBlock
            {
                Text = "🔑", Margin = new System.Windows.Thickness(8, 0, 0, 0),
                Foreground = Theme.Key, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                ToolTip = L.T("Доступно в Pro-версии")
            });
            sw.Opacity = 0.75;
            return Row(label, row, null);
        }

        sw.Cursor = System.Windows.Input.Cursors.Hand;
        sw.MouseLeftButtonUp += (_, _) =>
        {
            // The picker is anchored to the swatch and reads the current value through get. Its
            // callback stores the new string, repaints the swatch from it, and calls Changed.
            ColorPicker.Open(sw, get, v =>
            {
                set(v);
                sw.Background = new SolidColorBrush(AcMonitor.Overlay.OverlayRenderer.ParseColor(v, Colors.White));
                Changed();
            });
        };
        return Row(label, row, null);
    }

    /// <summary>Пояснение про Pro-настройки с кнопкой перехода к Pro.</summary>
    private void LockNote(StackPanel card, string text = "Настройка цветов доступна в Pro.")
    {
        // In Pro nothing is added to the card.
        if (Edition.IsPro) return;

        // Пояснение и кнопка — на одной строке: сначала текст, дальше сразу кнопка.
        var grid = new System.Windows.Controls.Grid();
        // The first column takes the remaining width, so the text wraps while the button keeps its
        // natural size on the right.
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

        grid.Children.Add(new TextBlock
        {
            Text = "🔑  " + L.T(text), Foreground = Theme.Key,
            FontSize = 12.5, TextWrapping = System.Windows.TextWrapping.Wrap,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        // The button label depends on Trial.Used. Either way, clicking opens the "about" page.
        var btn = ActionButton(Trial.Used ? L.T("Получить Pro") : L.T("Попробовать Pro"), true, () => ShowPage("about"));
        System.Windows.Controls.Grid.SetColumn(btn, 1);
        grid.Children.Add(btn);

        // The tinted background and border use the same colour strings as ProChip, so the note
        // matches the badge.
        card.Children.Add(new System.Windows.Controls.Border
        {
            Margin = new System.Windows.Thickness(0, 8, 0, 6),
            Padding = new System.Windows.Thickness(10, 8, 10, 8),
            CornerRadius = new System.Windows.CornerRadius(8),
            Background = B("#14FF7A1A"), BorderBrush = B("#55FF7A1A"), BorderThickness = new System.Windows.Thickness(1),
            Child = grid
        });
    }
}
