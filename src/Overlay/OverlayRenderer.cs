/*
 * Draws a monitoring overlay as a WPF element from a settings object S and a readings object D.
 * Refresh calls Run, which lays out either a stacked panel of blocks or a one-line strip into a
 * temporary DrawingGroup. While it draws, every text, bar and graph sample is mixed into a running
 * hash. When the hash equals the previous one and the call is not forced, the new drawing is
 * discarded. Otherwise a solid or photo background is put under it, the result is frozen for
 * OnRender, and the element is re-measured if its size changed. Layout state lives in fields set
 * by Run, so the block helpers and Text/Measure work only inside a Run call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AcMonitor.Monitoring;
using AcMonitor.Settings;
using Media = System.Windows.Media;
using MFormat = AcMonitor.Monitoring.Format;

namespace AcMonitor.Overlay;

/// <summary>
/// Текстовый оверлей мониторинга. В графическом режиме под строками
/// рисуется график кадровой частоты. Вся отрисовка — на UI-потоке.
///
/// Картинка строится один раз и уходит в DrawingGroup: пока показания не меняются, UI
/// поток ничего не рисует, а композитор перерисовывает закэшированные векторы.
/// </summary>
public sealed class OverlayRenderer : FrameworkElement
{
    /// <summary>
    /// Culture passed to FormattedText for shaping text; numbers are formatted separately with Inv.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The cropped logo is decoded once per process on first use and shared by all instances; it is
    /// frozen in LoadBrandLogo.
    /// </summary>
    private static readonly Lazy<BitmapSource> BrandLogo = new(LoadBrandLogo);

    /// <summary>
    /// Must be assigned before Refresh does anything; while S or D is null, Refresh returns without
    /// drawing.
    /// </summary>
    public AppSettings S = null!;
    public OverlayData D = null!;

    /// <summary>
    /// Set by Run to the width of the graph area in whole pixels, with a floor of 10; RunLine
    /// resets it to 0. GraphBlock also uses it to space samples.
    /// </summary>
    public int GraphPoints { get; private set; }

    /// <summary>
    /// Ширина контейнера (в пикселях экрана) по которой построчный рендер переносит
    /// строки статистики. 0 — переноса нет, строки в одну линию.
    /// </summary>
    public double WrapWidth { get; set; }

    /// <summary>
    /// Size of the last built picture, returned by MeasureOverride; it changes only in Refresh.
    /// </summary>
    private Size _size;
    /// <summary>
    /// Frozen final picture (background plus content) that OnRender replays; it stays null until
    /// the first build that is not skipped.
    /// </summary>
    private DrawingGroup? _drawing;
    private DrawingGroup? _logoDrawing;
    /// <summary>
    /// Running hash filled during Run by Text, BrandHeader, CoreBars and GraphBlock; _lastHash
    /// holds the hash of the picture currently shown.
    /// </summary>
    private int _hash;
    private int _lastHash;
    /// <summary>
    /// Brush cache keyed by hex string, so the same hex always returns the same frozen instance,
    /// and Text's reference-identity hash stays stable between frames.
    /// </summary>
    private readonly Dictionary<string, SolidColorBrush> _brushes = new();

    // Типы кэшируются: собирая тип заново на каждом рендере получишь свежие инстансы
    private Typeface? _tf, _tfBold;
    /// <summary>
    /// Font name the cached typefaces were built for; Run rebuilds them only when this differs.
    /// </summary>
    private string? _tfName;
    /// <summary>
    /// Drawing context of the current Run; helpers check it for null before drawing, but they still
    /// measure and hash.
    /// </summary>
    private DrawingContext? _dc;
    /// <summary>
    /// Layout cursor and metrics for the current Run: _y is the top of the next line, _x0/_x1 are
    /// the left and right content edges, _fs is the base font size, _lineH the line step and _scale
    /// the UI scale factor.
    /// </summary>
    private double _y, _x0, _x1, _fs, _lineH, _scale;
    /// <summary>
    /// True until the first block starts; BeginBlock uses it to skip the spacing before the first
    /// block.
    /// </summary>
    private bool _firstBlock;
    /// <summary>
    /// Device pixels per DIP, read in Run and passed to every FormattedText; it is also mixed into
    /// the hash so a DPI change forces a rebuild.
    /// </summary>
    private double _ppd = 1.0;

    public OverlayRenderer()
    {
        // Pixel snapping keeps the thin separator and graph lines crisp, and the overlay takes no
        // mouse input.
        SnapsToDevicePixels = true;
        IsHitTestVisible = false;
        // Дисплейный режим текста со сглаживанием в оттенках серого.
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.Grayscale);
        RenderOptions.SetEdgeMode(this, EdgeMode.Unspecified);
    }

    /// <summary>
    /// Пересобирает картинку. force=true — по таймеру: не полагаться только на хэш,
    /// чтобы опрошенные на ходу параметры (цвета, вкл/выкл строк) обязательно дошли
    /// до экрана, даже если что-то из них не вошло в хэш.
    /// </summary>
    public void Refresh(bool force = false)
    {
        // Without both inputs, Run has no settings or readings to read.
        if (S is null || D is null) return;

        // Content goes into a throwaway group first, because only after Run finishes is the hash
        // known and it can be decided whether to keep the result.
        var tmp = new DrawingGroup();

        // Хэш копится в Run параллельно с отрисовкой во временную группу
        _hash = 17;
        Size sz;
        using (var dc = tmp.Open())
        {
            // Run always executes in full, so a skipped refresh still costs one layout and
            // measurement pass; the skip only saves composing and invalidating.
            sz = Run(dc);
        }

        // Size, font name and DPI are mixed separately because they affect the output without
        // passing through Text's hashing.
        int h = Mix(_hash, sz.Width);
        h = Mix(h, sz.Height);
        h = Mix(h, StringComparer.Ordinal.GetHashCode(_tfName!));   // смена шрифта = полный rebuild
        h = Mix(h, _ppd);                                      // новый монитор = новый DPI

        // Подложка тоже входит в хэш, иначе её изменения отсекались бы пропуском по хэшу.
        var ap = S.Appearance;
        // The photo brush is used only when the setting is on and Edition.IsPro is true; otherwise
        // the plain colour path is taken.
        var photo = ap.UseBackgroundPhoto && Edition.IsPro ? OverlayPhoto.Brush : null;
        // The brush's own hash, so a different photo brush instance produces a different hash.
        h = Mix(h, photo?.GetHashCode() ?? 0);
        // Layout, scale, offset and dimming matter only when a photo is drawn, so they are hashed
        // only then.
        if (photo is not null)
        {
            h = Mix(h, (int)ap.BackgroundPhotoLayout);
            h = Mix(h, ap.BackgroundPhotoScale);
            h = Mix(h, ap.BackgroundPhotoX);
            h = Mix(h, ap.BackgroundPhotoY);
            h = Mix(h, ap.BackgroundPhotoDimming);
        }
        h = Mix(h, ap.BgTransparency);
        h = Mix(h, ap.CornerRadius);
        h = Mix(h, ap.BgColor?.GetHashCode() ?? 0);

        // Skip only if a picture already exists; force, used on the first measure and by timer
        // refreshes, always rebuilds.
        if (!force && _drawing is not null && h == _lastHash)
        {
            Interlocked.Increment(ref Perf.RenderSkips);
            return; // данные те же — пересобирать нечего
        }

        Interlocked.Increment(ref Perf.Renders);
        // The hash is stored before the build, so the next call compares against this picture.
        _lastHash = h;

        var full = new DrawingGroup();
        using (var dc = full.Open())
        {
            // The background is drawn first so it sits under the content replayed from tmp.
            DrawBackground(dc, sz, photo);
            dc.DrawDrawing(tmp);
        }
        // Freezing makes the picture read-only, so OnRender and the compositor can reuse it
        // without copying.
        full.Freeze();

        _drawing = full;
        // A re-measure is requested only on a real size change; colour or text changes need just
        // InvalidateVisual.
        if (sz != _size)
        {
            _size = sz;
            InvalidateMeasure();
        }
        InvalidateVisual();
    }

    /// <summary>
    /// unchecked lets h*31 wrap on overflow instead of throwing, so long chains of Mix calls stay
    /// valid.
    /// </summary>
    private static int Mix(int h, double v) => unchecked(h * 31 + v.GetHashCode());
    private static int Mix(int h, int v) => unchecked(h * 31 + v);

    protected override Size MeasureOverride(Size availableSize)
    {
        // Layout may ask for a size before any Refresh; building here with force=true makes the
        // first measure return a real size rather than the default empty size.
        if (_drawing is null) Refresh(true); // первый кадр: размер нужен до отрисовки
        return _size;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // No drawing happens here; the cached frozen group is replayed as is.
        if (_drawing is not null) dc.DrawDrawing(_drawing); // готовая картинка, без пересборки
    }

    // ------------------------------------------------------------ отрисовка

    private Size Run(DrawingContext dc)
    {
        // Helpers draw through _dc, so it must be set before any block runs.
        _dc = dc;
        _ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // A blank font name falls back to Segoe UI; both the normal and bold typefaces are rebuilt
        // only when the name changes.
        string fontName = string.IsNullOrWhiteSpace(S.Appearance.FontName) ? "Segoe UI" : S.Appearance.FontName;
        if (_tfName != fontName)
        {
            _tfName = fontName;
            var ff = new FontFamily(_tfName);
            _tf = new Typeface(ff, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            _tfBold = new Typeface(ff, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        }

        // Example at scale 100% and font 100%: _fs = 12, _lineH = ceil(16.56) = 17.
        _scale = S.General.ScalePercent / 100.0;
        _fs = 12.0 * _scale * S.Appearance.FontSizePercent / 100.0;
        _lineH = Math.Ceiling(_fs * 1.38);

        // Line mode uses its own layout and returns its own size, without pad, width or blocks.
        if (S.General.Mode == OverlayMode.Line)
            return RunLine();

        // Example at scale 1 and width 100%: pad 9, w 210, _x0 9, _x1 201, GraphPoints 192.
        double pad = Math.Round(9.0 * _scale);
        double w = Math.Round(210.0 * _scale * S.General.WidthPercent / 100.0);
        _x0 = pad;
        _x1 = w - pad;
        GraphPoints = Math.Max(10, (int)(_x1 - _x0));
        _y = pad;
        _firstBlock = true;

        // Тост — отдельная строка над «брендированной шапкой»
        if (!string.IsNullOrEmpty(D.Toast))
        {
            // The toast starts the first block, so the header after it gets block spacing.
            BeginBlock(false);
            // The width is clamped to the content width so centring never starts left of _x0; Text
            // trims overlong text with an ellipsis.
            double sz = Math.Min(Measure(D.Toast, _fs * 0.95, true), _x1 - _x0);
            Text(D.Toast, (_x0 + _x1 - sz) / 2.0, _y, _fs * 0.95, Brush("#FF8A2A"), bold: true, maxWidth: _x1 - _x0);
            _y += _lineH;
        }

        // The header is always drawn; the other blocks follow in a fixed order, each behind its
        // Show switch.
        BrandHeader();
        if (S.Fps.Show) FpsBlock();
        if (S.Gpu.Show) GpuBlock();
        if (S.Cpu.Show) CpuBlock();
        if (S.Ram.Show) RamBlock();
        if (S.Stats.Show) StatsBlock();
        if (S.Graph.Show) GraphBlock();

        if (_firstBlock)
            _y += _lineH; // все блоки выключены — не схлопываем оверлей до одного отступа

        // Height is the cursor plus bottom padding, minus 2*scale to tighten the last line's
        // leading; e.g. _y 120 at scale 1 gives ceil(120 + 9 - 2) = 127.
        return new Size(w, Math.Ceiling(_y + pad - 2 * _scale));
    }

    /// <summary>Шапка: логотип и, если включено, часы.</summary>
    private void BrandHeader()
    {
        // The header counts as a block, so with the toast above it a separator or gap comes before
        // it.
        BeginBlock(false);
        double fs = _fs * 0.95;
        var logo = BrandLogo.Value;
        // Logo height is capped at 12*scale and at the line height; width follows the bitmap
        // aspect ratio, and the logo is centred vertically in the line.
        double height = Math.Min(_lineH, 12.0 * _scale);
        double width = height * logo.PixelWidth / logo.PixelHeight;
        var bounds = new Rect(_x0, _y + (_lineH - height) / 2.0, width, height);
        // The logo group is rebuilt only when its placement rectangle changes; otherwise the same
        // frozen group is reused.
        if (_logoDrawing is null || _logoDrawing.Bounds != bounds)
        {
            var logoGroup = new DrawingGroup();
            RenderOptions.SetBitmapScalingMode(logoGroup, BitmapScalingMode.HighQuality);
            logoGroup.Children.Add(new ImageDrawing(logo, bounds));
            logoGroup.Freeze();
            _logoDrawing = logoGroup;
        }

        _dc?.DrawDrawing(_logoDrawing);
        // The logo is not drawn through Text, so its height is mixed in by hand to keep it in the
        // hash.
        _hash = Mix(_hash, height);

        if (S.General.ShowTime)
        {
            // The clock string goes through Text and so into the hash, which means each new second
            // changes the hash and forces a rebuild.
            string clock = DateTime.Now.ToString("HH:mm:ss", Inv);
            double start = _x0 + width + 6.0 * _scale;
            double available = _x1 - start;
            // If the logo already fills the content width, the clock is dropped.
            if (available > 0)
            {
                double clockWidth = Measure(clock, fs, true);
                // The font is shrunk in proportion when the clock does not fit; e.g. 40 px
                // available and 50 px measured gives fs*0.8. The text is then measured again at
                // the new size.
                double clockFs = fs * Math.Min(1.0, available / clockWidth);
                clockWidth = Measure(clock, clockFs, true);
                // The clock is centred in the whole content width but never placed left of the gap
                // after the logo.
                double x = Math.Max(start, (_x0 + _x1 - clockWidth) / 2.0);
                Text(clock, x, _y, clockFs, Brush("#C9CDD3"), bold: true);
            }
        }

        _y += _lineH;
    }

    private static BitmapSource LoadBrandLogo()
    {
        // Loads the packed asset and keeps only the given pixel rectangle of it.
        var logo = new CroppedBitmap(
            new BitmapImage(new Uri("pack://application:,,,/AcMonitor;component/Assets/OverlayLogo.png")),
            new Int32Rect(16, 450, 1208, 410));
        // Frozen so the bitmap can be shared through the static Lazy.
        logo.Freeze();
        return logo;
    }

    private static Rect PhotoBounds(Rect bounds, double radius, BitmapSource image, AppearanceSettings appearance)
    {
        // Computes where the photo goes inside the overlay. Fit scales it to fit inside, Stretch
        // uses the target size, and any other layout scales it to cover. Then the extra scale is
        // applied, and the X/Y percentages move it from centre by up to the overhang.
        var layout = appearance.BackgroundPhotoLayout;
        var target = bounds;
        if (layout == OverlayPhotoLayout.Fit)
        {
            // вписанное фото отодвигается от скруглённых углов (r/3)
            var inset = radius / 3.0;
            // Example: radius 9 gives an inset of 3, so a 210x100 target becomes 204x94 at (3,3).
            target.Inflate(-inset, -inset);
        }

        double w = target.Width, h = target.Height;
        if (layout != OverlayPhotoLayout.Stretch)
        {
            // Fit takes the smaller ratio so the whole image shows; the other mode takes the
            // larger ratio so the image covers the target and is cropped by the clip.
            var ratio = layout == OverlayPhotoLayout.Fit
                ? Math.Min(w / image.PixelWidth, h / image.PixelHeight)
                : Math.Max(w / image.PixelWidth, h / image.PixelHeight);
            w = image.PixelWidth * ratio;
            h = image.PixelHeight * ratio;
        }

        double extraScale = appearance.BackgroundPhotoScale / 100.0;
        w *= extraScale;
        h *= extraScale;
        // rest is the centring offset; it is negative when the image overhangs.
        double restX = (target.Width - w) / 2.0;
        double restY = (target.Height - h) / 2.0;
        // Movement uses |rest|, so ±100% aligns an edge. Example: cover a 1000x500 image into
        // 210x100 gives ratio 0.21, size 210x105, restY -2.5; Y=100 gives top 0, Y=-100 gives top
        // -5 (bottom aligned).
        double travelX = Math.Abs(restX) * appearance.BackgroundPhotoX / 100.0;
        double travelY = Math.Abs(restY) * appearance.BackgroundPhotoY / 100.0;
        return new Rect(target.Left + restX + travelX, target.Top + restY + travelY, w, h);
    }

    private void DrawBackground(DrawingContext dc, Size size, ImageBrush? photo)
    {
        var ap = S.Appearance;
        // BgTransparency is a percentage; 100 or more gives opacity 0 or less and nothing is
        // drawn.
        double opacity = 1.0 - ap.BgTransparency / 100.0;
        if (size.Width <= 0 || size.Height <= 0 || opacity <= 0)
            return;

        // The corner radius is scaled and capped at half the shorter side, so corners never
        // overlap.
        double radius = Math.Min(ap.CornerRadius * _scale, Math.Min(size.Width, size.Height) / 2.0);
        var bounds = new Rect(0, 0, size.Width, size.Height);
        var color = ParseColor(ap.BgColor, Color.FromRgb(11, 13, 16));

        // Photo path: the whole stack is drawn under one opacity layer. A solid backing fills
        // transparent photo areas, then the image is clipped to the rounded shape and darkened
        // with black at the dimming percentage.
        if (photo?.ImageSource is BitmapSource image)
        {
            var imageBounds = PhotoBounds(bounds, radius, image, ap);
            dc.PushOpacity(opacity);
            var backing = new SolidColorBrush(color);
            backing.Freeze();
            dc.DrawRoundedRectangle(backing, null, bounds, radius, radius);
            dc.PushClip(new RectangleGeometry(bounds, radius, radius));
            dc.DrawImage(image, imageBounds);
            if (ap.BackgroundPhotoDimming > 0)
            {
                dc.PushOpacity(ap.BackgroundPhotoDimming / 100.0);
                dc.DrawRectangle(Brushes.Black, null, imageBounds);
                dc.Pop();
            }
            // The two pops close the clip and the outer opacity, in the reverse order they were
            // pushed.
            dc.Pop();
            dc.Pop();
            return;
        }

        // Without a photo, opacity is folded into the colour alpha; e.g. A 255 with 20%
        // transparency gives 204.
        color.A = (byte)Math.Round(color.A * opacity);
        if (color.A == 0) return;
        var bg = new SolidColorBrush(color);
        bg.Freeze();
        dc.DrawRoundedRectangle(bg, null, bounds, radius, radius);
    }

    private void BeginBlock(bool header)
    {
        // The first block gets no spacing. Later blocks get 3*scale, a line, then 4*scale (7 in
        // total) when separators are on, or 5*scale without them.
        if (!_firstBlock)
        {
            if (S.General.Separators)
            {
                _y += 3.0 * _scale;
                if (_dc is not null)
                {
                    // The pen is at least 1 px wide so the line stays visible below 100% scale.
                    var pen = new Pen(Brush("#26FFFFFF"), Math.Max(1.0, _scale));
                    pen.Freeze();
                    double ly = Math.Round(_y) + 0.5; // линия по центру пикселя
                    _dc.DrawLine(pen, new Point(_x0, ly), new Point(_x1, ly));
                }
                _y += 4.0 * _scale;
            }
            else
            {
                _y += 5.0 * _scale;
            }
        }
        _firstBlock = false;
    }

    private void FpsBlock()
    {
        var f = S.Fps;
        var m = D.Fps;
        var tb = Brush(f.TextColor);
        var vb = Brush(f.ValueColor);

        // When no line of the FPS block is enabled, it returns before BeginBlock, so no empty gap
        // or separator is drawn.
        if (!(f.Fps || f.Avg || f.Low1 || f.Low01 || f.Latency || f.Process || f.ApiRes || S.Stats.StutterDetector))
            return;

        BeginBlock(true);

        if (f.Fps)
        {
            double big = _fs * 2.0;
            double bigFs = _fs * 1.3;
            // Both the label and the number start from the same _y; the label's top is pushed down
            // so it lines up near the bottom of the larger digits.
            double bigBase = _y + (big - bigFs) * 0.62; // FPS привязан к кеглю 1.3, цифры к 2.0
            // Text returns the label's width, which places the frame-generation chip just after
            // it.
            double afterFps = Text("FPS", _x0, bigBase, bigFs, tb, bold: true);

            // Значок генерации кадров рядом с подписью FPS
            if (m.HasData && m.FrameGen)
            {
                // Shows the frame-generation type reported in D, or the generic label when it is
                // empty.
                string fg = string.IsNullOrEmpty(D.FgType) ? "FG" : D.FgType;
                double chipFs = _fs * 0.78;
                double chipW = Measure(fg, chipFs, true);
                // The chip is the text width plus 8*scale, with height 1.45 times its font; it is
                // centred on the label's middle, and the text is centred inside it with half-pixel
                // offsets to match the border.
                double chipH = Math.Round(chipFs * 1.45);
                double x = Math.Round(_x0 + afterFps + 6.0 * _scale);
                double cy = Math.Round(bigBase + bigFs * 1.33 / 2.0 - chipH / 2.0);
                if (_dc is not null)
                {
                    _dc.DrawRoundedRectangle(
                        Brush("#3376B900"),
                        new Pen(Brush("#9976B900"), 1.0),
                        new Rect(x + 0.5, cy + 0.5, Math.Round(chipW + 8.0 * _scale), chipH),
                        3.0 * _scale, 3.0 * _scale);
                }
                Text(fg, x + (Math.Round(chipW + 8.0 * _scale) - chipW) / 2.0 + 0.5,
                     cy + (chipH - chipFs * 1.33) / 2.0 + 0.5, chipFs, Brush("#9BE35A"), bold: true);
            }

            // The big value is right-aligned at _x1, and its colour comes from FpsBrush. The
            // cursor then moves by about 1.22 times the big size.
            Text(m.HasData ? MFormat.Int(m.Fps) : "—", _x1, _y, big, FpsBrush(m, vb), bold: true, alignRight: true);
            _y += Math.Ceiling(big * 1.22);
        }

        // Реальные кадры рендера при генерации кадров
        if (m.HasData && m.FrameGen)
        {
            string fgr = MFormat.Int(m.RenderFps);
            string fgLine = L.T("Реальные кадры: ") + fgr;
            // When the full caption does not fit the content width, the shorter caption is used.
            if (Measure(fgLine, _fs * 0.88, false) > _x1 - _x0)
                fgLine = L.T("Реальные: ") + fgr;
            SmallLine(fgLine, Brush("#9BE35A"));
        }

        var stats = new List<string>(3);
        if (f.Avg) stats.Add("AVG: " + (m.HasData ? MFormat.Int(m.Avg) : "—"));
        if (f.Low1) stats.Add("1% Low: " + (m.HasData ? MFormat.Int(m.Low1) : "—"));
        if (f.Low01) stats.Add("0.1% Low: " + (m.HasData ? MFormat.Int(m.Low01) : "—"));
        if (stats.Count > 0)
        {
            // The stats are joined with three spaces. If the line is too wide and there is more
            // than one stat, the last one moves to a second line: e.g. AVG, 1% and 0.1% become
            // "AVG … 1% Low …" and then "0.1% Low …".
            string full = string.Join("   ", stats);
            if (stats.Count > 1 && Measure(full, _fs * 0.88, false) > _x1 - _x0)
            {
                // показатели не влезают в одну строку: разбиваем
                SmallLine(string.Join("   ", stats.GetRange(0, stats.Count - 1)), tb);
                SmallLine(stats[stats.Count - 1], tb);
            }
            else
                SmallLine(full, tb);
        }
        // The latency line is hidden, not shown as a dash, when there is no data or the value is
        // invalid.
        if (f.Latency && m.HasData && MFormat.Ok(m.Latency))
            SmallLine("Latency: " + MFormat.Ms(m.Latency), tb);
        // Without data, the text shows 0, but the colour still follows m.Stutters.
        if (S.Stats.StutterDetector)
            SmallLine(L.T("Статтеры: ") + (m.HasData ? m.Stutters.ToString(Inv) : "0"), m.Stutters > 0 ? Brush("#FF5A4D") : tb);
        if (f.Process)
            SmallLine(L.T("Окно: ") + (string.IsNullOrEmpty(D.Process) ? "—" : D.Process), tb);
        if (f.ApiRes)
        {
            string api = string.IsNullOrEmpty(m.Api) ? "—" : m.Api;
            // The resolution is appended only when D has one.
            SmallLine("API: " + api + (string.IsNullOrEmpty(D.Resolution) ? "" : " · " + D.Resolution), tb);
        }
    }

    /// <summary>Маленькая строка блока (вспомогательные значения)</summary>
    private void SmallLine(string s, Media::Brush b)
    {
        // Small lines use 0.88 of the base font and step by their own height, not by _lineH.
        double fs = _fs * 0.88;
        // Длинный текст обрезается многоточием, без переноса
        Text(s, _x0, _y, fs, b, false, false, _x1 - _x0);
        _y += Math.Ceiling(fs * 1.38);
    }

    private void GpuBlock()
    {
        var g = S.Gpu;
        var hw = D.Hw;
        var gen = S.General;
        var lb = Brush(g.LabelColor);
        var vb = Brush(g.ValueColor);

        // The GPU block always draws its header once shown; the short name or custom name is used,
        // with a fallback title when that is empty.
        BeginBlock(true);
        Header(Format.ShortName(hw.GpuName, g.CustomName), L.T("Видеокарта"), Brush(g.HeaderColor));

        if (g.Load) Row(L.T("Загрузка"), MFormat.Pct(hw.GpuLoad), lb, g.LoadColoring ? LoadBrush(hw.GpuLoad, vb) : vb);
        if (g.Temp) Row(L.T("Температура"), MFormat.Temp(hw.GpuTemp, gen), lb, TempBrush(hw.GpuTemp, g.TempWarn, g.TempCrit, vb));
        // Hotspot uses the GPU thresholds raised by 10 degrees, and memory temperature raises them
        // by 15.
        if (g.Hotspot) Row("Hotspot", MFormat.Temp(hw.GpuHotspot, gen), lb, TempBrush(hw.GpuHotspot, g.TempWarn + 10, g.TempCrit + 10, vb));
        // Memory temperature and voltage are shown while sensors are not ready, and after that
        // only if a valid value was read, so unsupported sensors disappear.
        if (g.MemTemp && (!hw.Ready || MFormat.Ok(hw.GpuMemTemp)))
            Row(L.T("Темп. памяти"), MFormat.Temp(hw.GpuMemTemp, gen), lb, TempBrush(hw.GpuMemTemp, g.TempWarn + 15, g.TempCrit + 15, vb));
        if (g.Clock) Row(L.T("Частота"), MFormat.Freq(hw.GpuClock, gen), lb, vb);
        if (g.MemClock) Row(L.T("Память"), MFormat.Freq(hw.GpuMemClock, gen), lb, vb);
        if (g.Voltage && (!hw.Ready || MFormat.Ok(hw.GpuVoltage)))
            Row(L.T("Напряжение"), MFormat.Volts(hw.GpuVoltage), lb, vb);
        if (g.Power) Row(L.T("Потребление"), MFormat.Watts(hw.GpuPower), lb, vb);
        if (g.FanRpm) Row(L.T("Вентилятор"), MFormat.Rpm(hw.GpuFanRpm), lb, vb);
        if (g.FanPct) Row(L.T("Вентилятор, %"), MFormat.Pct(hw.GpuFanPct), lb, vb);
        // The last argument false selects the full used/total memory format; line mode passes true
        // here.
        if (g.Vram) Row(L.T("Видеопамять"), MFormat.Mem(hw.VramUsedMb, hw.VramTotalMb, gen, false), lb, vb);
    }

    private void CpuBlock()
    {
        var c = S.Cpu;
        var hw = D.Hw;
        var gen = S.General;
        var lb = Brush(c.LabelColor);
        var vb = Brush(c.ValueColor);

        BeginBlock(true);
        Header(Format.ShortName(hw.CpuName, c.CustomName), L.T("Процессор"), Brush(c.HeaderColor));

        if (c.Load) Row(L.T("Загрузка"), MFormat.Pct(hw.CpuLoad), lb, c.LoadColoring ? LoadBrush(hw.CpuLoad, vb) : vb);
        if (c.Temp) Row(L.T("Температура"), MFormat.Temp(hw.CpuTemp, gen), lb, TempBrush(hw.CpuTemp, c.TempWarn, c.TempCrit, vb));

        // One row per entry in CcdTemps, numbered from 1, all using the CPU thresholds.
        if (c.CcdTemps)
            for (int i = 0; i < hw.CcdTemps.Length; i++)
                Row(L.T("Темп. CCD") + (i + 1).ToString(Inv), MFormat.Temp(hw.CcdTemps[i], gen), lb, TempBrush(hw.CcdTemps[i], c.TempWarn, c.TempCrit, vb));

        if (c.Clock) Row(L.T("Частота"), MFormat.Freq(hw.CpuClock, gen), lb, vb);
        if (c.EffClock) Row(L.T("Эфф. частота"), MFormat.Freq(hw.CpuEffClock, gen), lb, vb);
        if (c.Power) Row(L.T("Потребление"), MFormat.Watts(hw.CpuPower), lb, vb);
        if (c.FanRpm) Row(L.T("Вентилятор"), MFormat.Rpm(hw.CpuFanRpm), lb, vb);
        if (c.FanPct) Row(L.T("Вентилятор, %"), MFormat.Pct(hw.CpuFanPct), lb, vb);

        // The length checks keep n at 1 or more in CoreBars and CoreClockGrid, so the bar width
        // division always has a positive divisor.
        if (c.CoreLoadGraph && hw.CoreLoads.Length > 0)
            CoreBars(hw.CoreLoads, Brush(c.GraphColor));
        if (c.CoreClocks && hw.CoreClocks.Length > 0)
            CoreClockGrid(hw.CoreClocks, lb, vb);
    }

    private void RamBlock()
    {
        var r = S.Ram;
        var hw = D.Hw;
        var lb = Brush(r.LabelColor);
        var vb = Brush(r.ValueColor);

        BeginBlock(true);
        Header(L.T("ОЗУ"), L.T("ОЗУ"), Brush(r.HeaderColor));

        // UsedOnly in the settings switches the memory text to the used-only form.
        if (r.Used) Row(L.T("Использовано"), MFormat.Mem(hw.RamUsedMb, hw.RamInstalledMb, S.General, r.Format == MemFormat.UsedOnly), lb, vb);
        if (r.Load) Row(L.T("Загрузка"), MFormat.Pct(hw.RamLoad), lb, vb);
        if (r.Speed) Row(L.T("Скорость"), MFormat.Ok(hw.RamSpeed) ? MFormat.Int(hw.RamSpeed) + L.T(" МГц") : "—", lb, vb);

        if (r.DimmTemps)
        {
            // A single placeholder row stands in for all modules when no DIMM temperatures are
            // reported.
            if (hw.DimmTemps.Length == 0)
                Row(L.T("Темп. плашек"), "—", lb, vb);
            for (int i = 0; i < hw.DimmTemps.Length; i++)
                Row(L.T("Темп. DIMM ") + (i + 1).ToString(Inv), MFormat.Temp(hw.DimmTemps[i], S.General), lb, vb);
        }
    }

    private void StatsBlock()
    {
        var st = S.Stats;
        var ss = D.Stats;
        // Returns before BeginBlock when no min/max row is enabled, so the block leaves no gap.
        if (!(st.GpuTemp || st.CpuTemp || st.Hotspot || st.GpuPower || st.CpuPower))
            return;

        var lb = Brush("#D6D9DE");
        var vb = Brush("#FFB020");

        BeginBlock(true);
        Header(L.T("Мин / Макс"), L.T("Статистика"), Brush("#FFB020"));

        if (st.GpuTemp) Row(L.T("Темп. GPU"), MinMaxT(ss.GpuTempMin, ss.GpuTempMax), lb, vb);
        if (st.CpuTemp) Row(L.T("Темп. CPU"), MinMaxT(ss.CpuTempMin, ss.CpuTempMax), lb, vb);
        if (st.Hotspot) Row("Hotspot", MinMaxT(ss.HotMin, ss.HotMax), lb, vb);
        if (st.GpuPower) Row(L.T("Потр. GPU"), MinMaxW(ss.GpuPowMin, ss.GpuPowMax), lb, vb);
        if (st.CpuPower) Row(L.T("Потр. CPU"), MinMaxW(ss.CpuPowMin, ss.CpuPowMax), lb, vb);
    }

    private string MinMaxT(double a, double b)
    {
        if (!MFormat.Ok(a)) return "—";
        // Only the minimum is checked for validity; both values go through TempValue, so the unit
        // follows the settings, and they are rounded to whole degrees.
        string u = S.General.TempUnit == TempUnit.Fahrenheit ? " °F" : " °C";
        return Math.Round(MFormat.TempValue(a, S.General)).ToString("0", Inv) + " / "
             + Math.Round(MFormat.TempValue(b, S.General)).ToString("0", Inv) + u;
    }

    /// <summary>
    /// Watts are not converted; the pair is rounded, or a dash is shown if the minimum is invalid.
    /// </summary>
    private static string MinMaxW(double a, double b) =>
        MFormat.Ok(a) ? Math.Round(a).ToString("0", Inv) + " / " + Math.Round(b).ToString("0", Inv) + L.T(" Вт") : "—";

    /// <summary>График кадровых интервалов с заливкой, шкала фиксированная</summary>
    private void GraphBlock()
    {
        // Draws a fixed-scale frame-time area graph under a background rectangle, with optional
        // stutter ticks and a frame-time badge, then moves the cursor below it.
        var g = S.Graph;
        BeginBlock(false);

        // Graph height comes from the settings in DIPs and is scaled and rounded.
        double gh = Math.Round(g.Height * _scale);
        double top = _y;
        double bottom = _y + gh;

        if (_dc is not null)
        {
            var rect = new Rect(_x0, top, _x1 - _x0, gh);
            var bgB = Brush(g.BgColor);
            _dc.DrawRectangle(bgB, null, rect);

            // At least two samples are needed to form a line; with fewer, only the background and
            // badge are drawn.
            int n = D.Fps.GraphCount;
            var line = ParseColor(g.Color, Color.FromRgb(255, 77, 77));
            if (n > 1)
            {
                double scaleMs = g.MaxFrameTime;
                // The newest sample sits at _x1. With fewer samples than GraphPoints the left side
                // stays empty. Example: width 192, GraphPoints 192, n 50 gives step ≈1.005 and
                // baseX ≈151.7. With more samples, step shrinks so all of them fit.
                double step = (_x1 - _x0) / (Math.Max(GraphPoints, n) - 1);
                double baseX = _x1 - step * (n - 1);

                var geo = new StreamGeometry();
                using (var gc = geo.Open())
                {
                    // The figure is closed and filled: it starts at the bottom below the first
                    // sample and ends at the bottom right.
                    gc.BeginFigure(new Point(baseX, bottom), true, true);
                    // The geometry bypasses Text, so the sample count and every sample value are
                    // mixed in here to keep graph changes in the hash.
                    _hash = Mix(_hash, n);
                    for (int i = 0; i < n; i++)
                    {
                        double ms = D.Graph[i];
                        // Values are capped at the top of the scale; e.g. MaxFrameTime 50 and 25
                        // ms reach half height, and 80 ms stays at full height.
                        double v = Math.Min(ms / scaleMs, 1.0);
                        _hash = Mix(_hash, ms.GetHashCode());
                        gc.LineTo(new Point(baseX + step * i, bottom - v * gh), true, false);
                    }
                    gc.LineTo(new Point(_x1, bottom), true, false);
                }
                geo.Freeze();

                // Color is a struct, so changing fill.A leaves the line colour untouched; e.g.
                // FillOpacity 40 gives alpha 102.
                var fill = line;
                fill.A = (byte)Math.Round(255 * g.FillOpacity / 100.0);
                var fillB = new SolidColorBrush(fill);
                fillB.Freeze();
                var pen = new Pen(new SolidColorBrush(line), Math.Max(1.0, _scale));
                pen.Freeze();

                // The clip keeps the pen stroke and ticks inside the graph rectangle; the Pop
                // below ends it.
                _dc.PushClip(new RectangleGeometry(rect));
                _dc.DrawGeometry(fillB, pen, geo);
                if (S.Stats.StutterDetector)
                {
                    var sp = new Pen(Brush("#FFD24D"), Math.Max(1.0, _scale));
                    sp.Freeze();
                    // GraphStutter must have at least n entries; each flagged sample gets a
                    // 4*scale tick at the top edge, at the same x as its point.
                    for (int i = 0; i < n; i++)
                        if (D.GraphStutter[i])
                        {
                            double x = baseX + step * i;
                            _dc.DrawLine(sp, new Point(x, top), new Point(x, top + 4.0 * _scale));
                        }
                }
                _dc.Pop();
            }

            // Плашка времени кадра на графике, точка — цвет графика
            if (g.ShowFrameTime)
            {
                // A dash is shown without data or when the last frame time is invalid; otherwise
                // one decimal place is shown.
                string ft = MFormat.Ok(D.Fps.LastFrameTime) && D.Fps.HasData
                    ? D.Fps.LastFrameTime.ToString("0.0", Inv) + " ms" : "— ms";
                // The badge font never drops below 10, so it stays readable at small scales.
                double ftFs = Math.Max(10.0, _fs * 0.92);
                double ftW = Measure(ft, ftFs, true);

                double padX = 5.0 * _scale;
                double padY = 2.0 * _scale;
                double dot = Math.Max(5.0, 6.0 * _scale);
                double gap = 4.0 * _scale;
                // The badge width is the dot, the gap, the text and padding on both sides; it sits
                // 3*scale inside the graph's top-left corner.
                double plateW = dot + gap + ftW + padX * 2.0;
                double plateH = Math.Ceiling(ftFs * 1.32) + padY * 2.0;
                double px = _x0 + 3.0 * _scale;
                double py = top + 3.0 * _scale;

                _dc.DrawRoundedRectangle(Brush("#D90B0D10"), null,
                    new Rect(px, py, plateW, plateH), 4.0 * _scale, 4.0 * _scale);
                var dotB = new SolidColorBrush(line);
                dotB.Freeze();
                // A rounded rectangle with radius dot/2 draws the dot as a circle in the line
                // colour.
                _dc.DrawRoundedRectangle(dotB, null,
                    new Rect(px + padX, py + (plateH - dot) / 2.0, dot, dot), dot / 2.0, dot / 2.0);
                Text(ft, px + padX + dot + gap, py + padY, ftFs, Brushes.White, bold: true);
            }
        }

        // The cursor is placed just below the graph, without a full line step.
        _y = bottom + 2.0 * _scale;
    }

    /// <summary>Загрузка ядер — вертикальные полоски на полупрозрачном фоне</summary>
    private void CoreBars(double[] loads, Media::Brush color)
    {
        int n = loads.Length;
        // Example at scale 1 with 8 cores on 192 px: gap 2, barW = (192 - 14) / 8 = 22.25, height
        // 18.
        double gap = Math.Max(1.0, Math.Round(2.0 * _scale));
        double barW = (_x1 - _x0 - gap * (n - 1)) / n;
        double h = Math.Round(18.0 * _scale);
        _y += 2.0 * _scale;

        if (_dc is not null)
        {
            // The track colour is the bar colour at alpha 45, or DodgerBlue when the brush is not
            // a SolidColorBrush.
            var sb = color as SolidColorBrush;
            var bg = sb?.Color ?? Colors.DodgerBlue;
            bg.A = 45;
            var bgB = new SolidColorBrush(bg);
            bgB.Freeze();

            for (int i = 0; i < n; i++)
            {
                double x = _x0 + i * (barW + gap);
                _dc.DrawRectangle(bgB, null, new Rect(x, _y, barW, h));
                // Loads are clamped to 0–100 and invalid values count as 0.
                double v = Format.Ok(loads[i]) ? Math.Max(0.0, Math.Min(100.0, loads[i])) / 100.0 : 0.0;
                // Bar height is hashed in whole pixels, so changes smaller than a pixel do not
                // force a rebuild.
                _hash = Mix(_hash, Math.Round(v * h));
                if (v > 0)
                    _dc.DrawRectangle(color, null, new Rect(x, _y + h * (1 - v), barW, h * v));
            }
        }
        _y += h + 3.0 * _scale;
    }

    private void CoreClockGrid(double[] clocks, Media::Brush lb, Media::Brush vb)
    {
        // Cores are laid out left to right in three columns. The cursor moves at the start of each
        // new row and once more after the last one; e.g. 8 cores give rows of 3, 3 and 2.
        const int cols = 3;
        double colW = (_x1 - _x0) / cols;
        double fs = _fs * 0.82;
        double rowH = Math.Ceiling(fs * 1.4);
        bool ghz = S.General.FreqUnit == FreqUnit.GHz;

        for (int i = 0; i < clocks.Length; i++)
        {
            int col = i % cols;
            if (col == 0 && i > 0) _y += rowH;
            double x = _x0 + col * colW;

            string label = "C" + (i + 1).ToString(Inv) + " ";
            // The trailing space in the label is part of the width Text returns, so the value
            // starts after a gap.
            double lw = Text(label, x, _y, fs, lb);
            // In GHz mode MHz is divided by 1000 with two decimals (4750 gives 4.75); otherwise
            // whole MHz is shown.
            string val = Format.Ok(clocks[i])
                ? (ghz ? (clocks[i] / 1000.0).ToString("0.00", Inv) : Math.Round(clocks[i]).ToString("0", Inv))
                : "—";
            Text(val, x + lw, _y, fs, vb, bold: true);
        }
        _y += rowH;
    }

    /// <summary>Строка-панель: FPS | GPU | CPU | RAM | время — одна строка, полупрозрачный фон</summary>
    private Size RunLine()
    {
        // Малый отступ для компактной панельки
        double pad = Math.Round(7.0 * _scale);
        // Builds the strip as a list of text/brush segments. The add lambda puts a separator
        // before every segment but the first, then the list is drawn on one row or wrapped.
        GraphPoints = 0;

        var seg = new List<KeyValuePair<string, Media::Brush>>();
        var sep = Brush("#66FFFFFF");
        var hw = D.Hw;
        var gen = S.General;

        Action<string, Media::Brush> add = (t, b) =>
        {
            if (seg.Count > 0) seg.Add(new KeyValuePair<string, Media::Brush>("  |  ", sep));
            seg.Add(new KeyValuePair<string, Media::Brush>(t, b));
        };

        if (S.Fps.Show)
        {
            var m = D.Fps;
            var parts = new List<string>();
            // With frame generation, the rendered frame count follows in brackets.
            if (S.Fps.Fps) parts.Add("FPS " + (m.HasData ? MFormat.Int(m.Fps) + (m.FrameGen ? " (" + MFormat.Int(m.RenderFps) + ")" : "") : "—"));
            if (S.Fps.Avg) parts.Add("AVG " + (m.HasData ? MFormat.Int(m.Avg) : "—"));
            if (S.Fps.Low1) parts.Add("1% " + (m.HasData ? MFormat.Int(m.Low1) : "—"));
            if (S.Fps.Low01) parts.Add("0.1% " + (m.HasData ? MFormat.Int(m.Low01) : "—"));
            if (S.Fps.Latency && m.HasData && MFormat.Ok(m.Latency)) parts.Add(MFormat.Ms(m.Latency));
            // The FPS segment appears only if some FPS item is enabled, and it uses the same
            // colour rules as the panel.
            if (parts.Count > 0)
                add(string.Join("  ", parts), FpsBrush(m, Brush(S.Fps.ValueColor)));
        }

        // Сегмент окрашивается только по критической температуре.
        if (S.Gpu.Show)
        {
            // The GPU and CPU segments always carry their label, even with no values enabled.
            var parts = new List<string> { "GPU" };
            if (S.Gpu.Load) parts.Add(MFormat.Pct(hw.GpuLoad));
            if (S.Gpu.Temp) parts.Add(MFormat.Temp(hw.GpuTemp, gen));
            if (S.Gpu.Clock) parts.Add(MFormat.Freq(hw.GpuClock, gen));
            if (S.Gpu.Power) parts.Add(MFormat.Watts(hw.GpuPower));
            if (S.Gpu.Vram) parts.Add(MFormat.Mem(hw.VramUsedMb, hw.VramTotalMb, gen, true));
            add(string.Join(" ", parts),
                S.Gpu.Temp ? TempBrush(hw.GpuTemp, 999, S.Gpu.TempCrit, Brush(S.Gpu.ValueColor)) : Brush(S.Gpu.ValueColor));
        }

        if (S.Cpu.Show)
        {
            var parts = new List<string> { "CPU" };
            if (S.Cpu.Load) parts.Add(MFormat.Pct(hw.CpuLoad));
            if (S.Cpu.Temp) parts.Add(MFormat.Temp(hw.CpuTemp, gen));
            if (S.Cpu.Clock) parts.Add(MFormat.Freq(hw.CpuClock, gen));
            if (S.Cpu.Power) parts.Add(MFormat.Watts(hw.CpuPower));
            add(string.Join(" ", parts),
                S.Cpu.Temp ? TempBrush(hw.CpuTemp, 999, S.Cpu.TempCrit, Brush(S.Cpu.ValueColor)) : Brush(S.Cpu.ValueColor));
        }

        if (S.Ram.Show)
            add("RAM " + MFormat.Mem(hw.RamUsedMb, hw.RamInstalledMb, gen, S.Ram.Format == MemFormat.UsedOnly), Brush(S.Ram.ValueColor));

        if (S.General.ShowTime)
            add(DateTime.Now.ToString("HH:mm", Inv), Brush("#AEB4BD"));

        // The toast goes in front without a separator, with three trailing spaces as padding;
        // LineWrapped still adds a separator after it.
        if (!string.IsNullOrEmpty(D.Toast))
            seg.Insert(0, new KeyValuePair<string, Media::Brush>(D.Toast + "   ", Brush("#FF8A2A")));

        // The fallback label keeps the strip from having zero width.
        if (seg.Count == 0)
            add("AcMonitor", Brush("#AEB4BD"));

        if (WrapWidth > 0)
            return LineWrapped(seg, pad, sep);

        // Starts at the left padding; each Text call returns its width, which moves x along the
        // row.
        double width = pad;
        double total = 0;
        foreach (var kv in seg) total += Measure(kv.Key, _fs, false);
        // Width is the sum of measured segments plus padding on both sides; height is one line
        // plus padding, minus 2*scale.
        var size = new Size(Math.Ceiling(total + 2.0 * pad), Math.Ceiling(_lineH + 2.0 * pad - 2 * _scale));

        if (_dc is not null)
            foreach (var kv in seg)
                width += Text(kv.Key, width, pad - _scale, _fs, kv.Value);

        return size;
    }

    /// <summary>Перенос статистики по целым словам: ни один сегмент не режется пополам</summary>
    private Size LineWrapped(List<KeyValuePair<string, Media::Brush>> seg, double pad, Media::Brush sep)
    {
        // WrapWidth is scaled by at least 0.5. Segments are packed greedily, and a segment moves
        // to a new line when the separator plus the segment would pass maxW on a non-empty line.
        double maxW = WrapWidth * Math.Max(0.5, _scale);
        double sepW = Measure("  |  ", _fs, false);

        var lines = new List<List<KeyValuePair<string, Media::Brush>>> { new() };
        var widths = new List<double> { 0 };

        foreach (var kv in seg)
        {
            // Separators from RunLine are dropped and added again per line, so no line starts or
            // ends with one.
            if (kv.Key == "  |  ") continue; // разделитель ставится при формировании строки
            double segW = Measure(kv.Key, _fs, false);
            int li = lines.Count - 1;
            // A segment wider than maxW on an empty line is still placed alone and never split.
            // Example: maxW 300, sepW 20, widths 120, 100, 90: the first line reaches 240, then
            // 240 + 20 + 90 = 350 starts line two.
            if (lines[li].Count > 0 && widths[li] + sepW + segW > maxW)
            {
                lines.Add(new List<KeyValuePair<string, Media::Brush>>());
                widths.Add(0);
                li++;
            }
            if (lines[li].Count > 0)
            {
                lines[li].Add(new KeyValuePair<string, Media::Brush>("  |  ", sep));
                widths[li] += sepW;
            }
            lines[li].Add(kv);
            widths[li] += segW;
        }

        double rowW = 0;
        foreach (double r in widths) rowW = Math.Max(rowW, r);
        // Width follows the widest line; height grows by _lineH for each line.
        var size = new Size(Math.Ceiling(rowW + 2.0 * pad),
                            Math.Ceiling(_lineH * lines.Count + 2.0 * pad - 2 * _scale));

        if (_dc is not null)
            for (int li = 0; li < lines.Count; li++)
            {
                double x = pad;
                foreach (var kv in lines[li])
                    x += Text(kv.Key, x, pad - _scale + li * _lineH, _fs, kv.Value);
            }

        return size;
    }

    private void Header(string name, string fallback, Media::Brush b)
    {
        // The header uses 1.05 of the base font in bold, trimmed to the content width, with the
        // fallback title when the name is empty.
        Text(string.IsNullOrEmpty(name) ? fallback : name, _x0, _y, _fs * 1.05, b, bold: true, maxWidth: _x1 - _x0);
        _y += Math.Ceiling(_fs * 1.05 * 1.42);
    }

    private void Row(string label, string value, Media::Brush lb, Media::Brush vb)
    {
        // The value is drawn first because its width sets how much room the label has.
        double vw = Text(value, _x1, _y, _fs, vb, bold: false, alignRight: true);
        // The label is trimmed to the space left minus a 6 px gap, but never below 10 px.
        Text(label, _x0, _y, _fs, lb, false, false, Math.Max(10.0, _x1 - _x0 - vw - 6.0));
        _y += _lineH;
    }

    private double Measure(string s, double size, bool bold)
    {
        // Uses the same culture, typeface, size and DPI as Text, so measured widths match drawn
        // widths. It relies on the typefaces that Run sets up.
        var ft = new FormattedText(s, Ru, FlowDirection.LeftToRight,
                                   bold ? _tfBold! : _tf!, size, Brushes.White, _ppd);
        return ft.WidthIncludingTrailingWhitespace;
    }

    private double Text(string s, double x, double y, double size, Media::Brush b,
                        bool bold = false, bool alignRight = false, double maxWidth = 0)
    {
        // Returns the text width including trailing spaces, which callers use to chain segments
        // along x.
        var ft = new FormattedText(s ?? "", Ru, FlowDirection.LeftToRight,
                                   bold ? _tfBold! : _tf!, size, b, _ppd);
        // With a max width the text is kept to one line and trimmed with an ellipsis.
        if (maxWidth > 0)
        {
            ft.MaxTextWidth = maxWidth;
            ft.MaxLineCount = 1;
            ft.Trimming = TextTrimming.CharacterEllipsis;
        }

        double w = ft.WidthIncludingTrailingWhitespace;
        if (_dc is not null)
            _dc.DrawText(ft, new Point(alignRight ? x - w : x, y));

        // Everything that changes the drawn glyphs is hashed: text, size, weight, rounded position
        // and brush identity. Colour changes reach the hash only through a different brush
        // instance, which the hex-keyed cache provides.
        _hash = Mix(_hash, (s ?? "").GetHashCode());
        _hash = Mix(_hash, size);
        _hash = Mix(_hash, bold ? 1 : 0);
        _hash = Mix(_hash, Math.Round(x));
        _hash = Mix(_hash, Math.Round(y));
        _hash = Mix(_hash, RuntimeHelpers.GetHashCode(b));
        return w;
    }

    private Media::Brush FpsBrush(FpsMetrics m, Media::Brush normal)
    {
        // The alert colour overrides everything. Without colouring or valid data the normal brush
        // is used; otherwise red below FpsLow, amber below FpsHigh, green at or above it (e.g.
        // 30/60: 45 fps is amber).
        if (D.FpsAlert) return Brush("#FF3B3B");
        if (!S.Fps.ColorByValue || !m.HasData || !MFormat.Ok(m.Fps)) return normal;
        if (m.Fps < S.Fps.FpsLow) return Brush("#FF4D4D");
        if (m.Fps < S.Fps.FpsHigh) return Brush("#FFB020");
        return Brush("#3DDC84");
    }

    private Media::Brush TempBrush(double t, int warn, int crit, Media::Brush normal)
    {
        // Invalid readings keep the normal colour. Critical is checked before warning, so a value
        // above both shows as critical.
        if (!MFormat.Ok(t)) return normal;
        if (t >= crit)
        {
            if (S.General.HeatBlink)
                return DateTime.Now.Millisecond >= 500 ? Brush("#55FF3B3B") : Brush("#FF3B3B");
            return Brush("#FF4D4D");
        }
        if (t >= warn) return Brush("#FFB020");
        return normal;
    }

    private Media::Brush LoadBrush(double load, Media::Brush normal)
    {
        // Load colouring is fixed: 90% and above red, 70% and above amber, and green below that,
        // including 0.
        if (!MFormat.Ok(load)) return normal;
        if (load >= 90) return Brush("#FF5A4D");
        if (load >= 70) return Brush("#FFB020");
        return Brush("#3DDC84");
    }

    private Media::Brush Brush(string hex)
    {
        // A null hex is treated as white, so it shares the white cache entry.
        if (hex is null) hex = "#FFFFFF";
        if (_brushes.TryGetValue(hex, out var b)) return b;
        // Unparsable strings fall back to white but are cached under their own key, so parsing is
        // tried only once per string.
        b = new SolidColorBrush(ParseColor(hex, Colors.White));
        b.Freeze();
        _brushes[hex] = b;
        return b;
    }

    public static Color ParseColor(string hex, Color fallback)
    {
        try
        {
            // Accepts anything WPF's ColorConverter accepts; an exception or a non-Color result
            // returns the fallback.
            object? c = ColorConverter.ConvertFromString(hex);
            if (c is Color col) return col;
        }
        catch { }
        return fallback;
    }
}
