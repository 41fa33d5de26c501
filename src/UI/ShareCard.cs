/*
 * Builds a fixed-size WPF visual that summarizes one recorded session, renders it off-screen to a
 * PNG file and copies the same bitmap to the clipboard. Make is the entry point. It calls Build to
 * assemble the element tree, forces a layout pass because the tree is never shown in a window, and
 * then renders it at double resolution. Build stacks a header, a row of number tiles, a chart and
 * a footer, and hands each tile to Num, which adds a percentage delta from Pct when a comparison
 * session is given. Small helpers format values and durations, build file names and create frozen
 * brushes.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AcMonitor.Monitoring;

namespace AcMonitor.UI;

/// <summary>Карточка сессии 1200×675 (16:9): средний FPS, 1%/0.1% lows, сравнение с прошлой сессией,
/// вердикт, мини-график, температуры и железо. Сохраняется в PNG и кладётся в буфер обмена.</summary>
public static class ShareCard
{
    /// <summary>
    /// W and H are device-independent units; Make renders the bitmap at twice these sizes.
    /// </summary>
    public const double W = 1200, H = 675;
    public static readonly string Folder = Path.Combine(SessionTracker.Folder, "Картинки");
    /// <summary>
    /// Invariant culture keeps dates and numbers in file names and card text the same on every
    /// locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Сохраняет карточку PNG, кладёт в буфер обмена. Возвращает путь.</summary>
    public static string Make(SessionRecord r, SessionRecord? cmp, string verdict)
    {
        var card = Build(r, cmp, verdict);
        // The tree is never attached to a window, so without explicit Measure, Arrange and
        // UpdateLayout its elements would have no size and the render would come out blank.
        card.Measure(new Size(W, H));
        card.Arrange(new Rect(0, 0, W, H));
        card.UpdateLayout();

        // 2400×1350 pixels at 192 DPI is twice the 96 DPI baseline, so layout units still map onto
        // W×H while the image is twice as sharp.
        var rtb = new RenderTargetBitmap((int)(W * 2), (int)(H * 2), 192, 192, PixelFormats.Pbgra32);
        rtb.Render(card);
        // Freezing makes the bitmap read-only before the encoder and the clipboard both use it.
        rtb.Freeze();

        Directory.CreateDirectory(Folder);
        // Names have the form title_yyyy-MM-dd_HH-mm.png, so two sessions of the same game started
        // in the same minute share a name, and File.Create overwrites the earlier file.
        var name = Safe(GameTitle(r.Game)) + "_" + r.Start.ToString("yyyy-MM-dd_HH-mm", Inv) + ".png";
        var path = Path.Combine(Folder, name);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        using (var fs = File.Create(path)) enc.Save(fs);

        // The file is already written at this point, so a clipboard failure is ignored and the
        // returned path stays valid.
        try { Clipboard.SetImage(rtb); } catch { /* буфер занят — неважно */ }
        return path;
    }

    private static FrameworkElement Build(SessionRecord r, SessionRecord? cmp, string verdict)
    {
        // Kind "bench" adds a header suffix and can swap the fourth tile for the grade.
        var bench = r.Kind == "bench";
        var root = new Grid { Width = W, Height = H, Background = Br("#0F1217") };

        // цветная полоса-маркер по левому краю
        root.Children.Add(new Border { Width = 8, HorizontalAlignment = HorizontalAlignment.Left, Background = Br("#FF8A2A") });

        // The header, tiles and footer rows size to their content, and the chart row takes
        // whatever height is left.
        var pad = new Grid { Margin = new Thickness(56, 44, 56, 36) };
        pad.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // заголовок
        pad.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // карточки цифр
        pad.RowDefinitions.Add(new RowDefinition()); // график
        pad.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // вердикт/железо/бренд
        root.Children.Add(pad);

        // --- заголовок ---
        var head = new StackPanel();
        head.Children.Add(new TextBlock {
            Text = GameTitle(r.Game) + (bench ? L.T("  ·  бенчмарк") : ""),
            FontFamily = new FontFamily("Segoe UI Semibold"), FontSize = 44,
            Foreground = Br("#F2F3F5"), TextTrimming = TextTrimming.CharacterEllipsis });
        var sub = r.Start.ToString("dd.MM.yyyy HH:mm", Inv) + "   " + Dur(r.Seconds);
        // Frame-generation text is appended only when Real is non-negative and Fg is non-empty;
        // negative numbers mean "not available" throughout, as V also shows.
        if (r.Real >= 0 && r.Fg.Length > 0) sub += "   " + r.Fg + L.T(", реальных кадров ") + V(r.Real);
        head.Children.Add(new TextBlock { Text = sub, FontSize = 20,
            Foreground = Br("#8E96A3"), Margin = new Thickness(0, 4, 0, 0) });
        pad.Children.Add(head);

        // --- ключевые цифры ---
        // средний FPS, лоу 1%/0.1%; на бенче — оценка плавности, иначе худший кадр.
        var nums = new Grid { Margin = new Thickness(0, 24, 0, 16) };
        // The first column gets 1.35 star against 1 for each of the others, so it takes 1.35/4.35
        // ≈ 31% of the width for the larger average figure.
        for (int i = 0; i < 4; i++)
            nums.ColumnDefinitions.Add(new ColumnDefinition
            { Width = i == 0 ? new GridLength(1.35, GridUnitType.Star) : new GridLength(1, GridUnitType.Star) });
        nums.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        nums.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // A delta appears only when a comparison exists, and Pct still returns null when either
        // value is zero or negative.
        Num(nums, 0, L.T("Средний FPS"), V(r.Avg), "#FF8A2A", 92, cmp == null ? null : Pct(r.Avg, cmp.Avg));
        Num(nums, 1, "1% Low", V(r.Low1), "#FFB020", 56, cmp == null ? null : Pct(r.Low1, cmp.Low1));
        Num(nums, 2, "0.1% Low", V(r.Low01), "#FF6B5C", 56, cmp == null ? null : Pct(r.Low01, cmp.Low01));
        // The grade is shown only on a bench with a non-empty grade; otherwise the worst frame
        // time appears in ms, or a dash when it is negative.
        if (bench && !string.IsNullOrEmpty(r.Grade))
            Num(nums, 3, L.T("Плавность"), L.T(r.Grade), "#3DDC84", 44, null);
        else
            Num(nums, 3, L.T("Худший кадр"), r.Worst >= 0 ? r.Worst.ToString("0.0", Inv) + L.T(" мс") : "—", "#B48CFF", 44, null);
        Grid.SetRow(nums, 1);
        pad.Children.Add(nums);

        // --- график: при сравнении обе сессии разными цветами, иначе — один ---
        FrameworkElement chart;
        // A line needs at least two points; with fewer, an empty Border fills row 2 instead.
        if (r.Points.Count >= 2)
        {
            var g = new Grid();
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition());

            // Both series are drawn only if the comparison also has two or more points; otherwise
            // a single series is drawn even when cmp is given.
            var both = cmp != null && cmp.Points.Count >= 2;
            var legend = new TextBlock { FontSize = 17, Foreground = Br("#8E96A3"), Margin = new Thickness(0, 0, 0, 8) };
            legend.Inlines.Add(new Run(L.T("FPS по времени")));
            if (both)
            {
                legend.Inlines.Add(new Run("    ●") { Foreground = Br("#FF8A2A") }); legend.Inlines.Add(new Run(" " + L.T("эта сессия")));
                legend.Inlines.Add(new Run("    ●") { Foreground = Br("#4EA3FF") }); legend.Inlines.Add(new Run(" " + L.T("сравнение")));
            }
            g.Children.Add(legend);

            // The merged point set is plotted as series 1 and 2 in the two legend colours; the
            // single-session branch plots series 1 only.
            var lc = both
                ? new LineChart(SettingsWindow.MergePoints(r.Points, cmp!.Points), new[] { 1, 2 }, new[] { "#FF8A2A", "#4EA3FF" }, "", false, null)
                : new LineChart(r.Points, new[] { 1 }, new[] { "#FF8A2A" }, "", true, null);
            Grid.SetRow(lc, 1);
            g.Children.Add(lc);
            chart = g;
        }
        else chart = new Border();
        Grid.SetRow(chart, 2);
        pad.Children.Add(chart);

        // --- вердикт · доп.инфо · железо · бренд ---
        var foot = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };

        // Temperatures are listed only when non-negative, and the stutter count only when it is
        // positive.
        var extras = new System.Collections.Generic.List<string>();
        if (r.GpuTempMax >= 0) extras.Add(L.T("ГП до ") + V(r.GpuTempMax) + " °C");
        if (r.CpuTempMax >= 0) extras.Add(L.T("ЦП до ") + V(r.CpuTempMax) + " °C");
        if (r.Stutters > 0) extras.Add(L.T("статтеров: ") + r.Stutters);
        if (!string.IsNullOrEmpty(verdict))
            foot.Children.Add(new TextBlock { Text = verdict, FontSize = 19, FontFamily = new FontFamily("Segoe UI Semibold"),
                Foreground = Br("#F2F3F5"), Margin = new Thickness(0, 0, 0, 6), TextTrimming = TextTrimming.CharacterEllipsis });
        if (extras.Count > 0)
            foot.Children.Add(new TextBlock { Text = string.Join("     ", extras), FontSize = 18, Foreground = Br("#C9CED6") });

        var hw = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        hw.ColumnDefinitions.Add(new ColumnDefinition());
        hw.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Trim drops the separator left by an empty name, e.g. GPU "" and CPU "X" give "  +  X",
        // which becomes "X".
        var hwText = string.Join("  +  ", new[] { r.GpuName, r.CpuName }).Trim(' ', '+');
        hw.Children.Add(new TextBlock { Text = hwText, FontSize = 16,
            Foreground = Br("#8E96A3"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });

        var brand = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, 0, 0, 0) };
        try
        {
            // The logo comes from an application resource; if loading throws, it is skipped and
            // the text branding is still drawn.
            var img = new BitmapImage(new Uri("pack://application:,,,/Assets/AcMonitor.png"));
            brand.Children.Add(new Image { Source = img, Width = 26, Height = 26, Margin = new Thickness(0, 0, 8, 0) });
        }
        catch { }
        brand.Children.Add(new TextBlock { Text = "AcMonitor", FontSize = 20, FontFamily = new FontFamily("Segoe UI Semibold"),
            Foreground = Br("#F2F3F5"), VerticalAlignment = VerticalAlignment.Center });
        brand.Children.Add(new TextBlock { Text = "  fps-overlay.example", FontSize = 16,
            Foreground = Br("#8E96A3"), VerticalAlignment = VerticalAlignment.Center });
        // The brand sits in the auto-width column, so when space runs short, the hardware text in
        // the star column is what gets trimmed.
        Grid.SetColumn(brand, 1);
        hw.Children.Add(brand);
        foot.Children.Add(hw);

        Grid.SetRow(foot, 3);
        pad.Children.Add(foot);
        return root;
    }

    // подпись, число и дельта «+N%» относительно прошлой сессии
    private static void Num(Grid grid, int col, string label, string value, string color, double size, double? pct)
    {
        // The label goes in row 0 and the value in row 1 of the same column.
        var l = new TextBlock { Text = label, FontSize = 18, Foreground = Br("#8E96A3") };
        Grid.SetColumn(l, col);
        grid.Children.Add(l);

        var v = new TextBlock { FontSize = size, FontFamily = new FontFamily("Segoe UI"), FontWeight = FontWeights.Bold, // Segoe — без него кириллица падает на Calibri
            Foreground = Br(color), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -2, 0, 0) };
        v.Inlines.Add(new Run(value));
        // Deltas under half a percent are hidden, so a rounded "+0%" never appears; 0.4 is hidden,
        // 0.6 shows as "+1%".
        if (pct != null && Math.Abs(pct.Value) >= 0.5)
        {
            // The sign is picked first and the magnitude rounded separately, so −12.6 becomes
            // "−13%" in red with a typographic minus.
            v.Inlines.Add(new Run("  " + (pct.Value > 0 ? "+" : "−") + Math.Round(Math.Abs(pct.Value)).ToString("0", Inv) + "%")
                { FontSize = 24, Foreground = Br(pct.Value > 0 ? "#3DDC84" : "#FF5C5C") });
        }
        Grid.SetColumn(v, col);
        Grid.SetRow(v, 1);
        grid.Children.Add(v);
    }

    // относительный % a к b (a — текущее, b — прошлое); null, если сравнивать нечего
    private static double? Pct(double a, double b) => a > 0 && b > 0 ? (a - b) / b * 100 : null;

    /// <summary>
    /// An empty exe gives the localized fallback; a path whose name without extension is empty,
    /// such as ".exe", is returned unchanged.
    /// </summary>
    public static string GameTitle(string exe)
        => string.IsNullOrEmpty(exe) ? L.T("Игра") : Path.GetFileNameWithoutExtension(exe) is { Length: > 0 } n ? n : exe;

    private static string Safe(string s)
    {
        // Each invalid file-name character becomes an underscore, and the result is cut to 60
        // characters.
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Length > 60 ? s[..60] : s;
    }

    /// <summary>
    /// Negative values print as a dash; otherwise the value is rounded to a whole number, e.g. 59.6
    /// gives "60".
    /// </summary>
    private static string V(double v) => v < 0 ? "—" : Math.Round(v).ToString("0", Inv);

    private static string Dur(double sec)
    {
        // Negative durations are clamped to zero. For example, 3725 s gives "1 h 2 min" with
        // seconds dropped, 125 s gives "2 min 5 s", and 45 s gives "45 s".
        var t = TimeSpan.FromSeconds(Math.Max(0, sec));
        return t.TotalHours >= 1 ? ((int)t.TotalHours) + L.T(" ч ") + t.Minutes + L.T(" мин")
             : t.Minutes > 0     ? t.Minutes + L.T(" мин ") + t.Seconds + L.T(" с")
                                 : t.Seconds + L.T(" с");
    }

    /// <summary>
    /// ConvertFromString accepts strings such as "#RRGGBB" and throws on malformed ones; the brush
    /// is frozen so it is read-only once it is used on the card.
    /// </summary>
    private static SolidColorBrush Br(string c) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(c)); b.Freeze(); return b; }
}
