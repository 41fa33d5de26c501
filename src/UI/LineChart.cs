/*
 * Draws a time-series line chart as a custom WPF element: each chosen column of the sample arrays,
 * where index 0 holds the time in seconds and negative values mark missing readings, becomes one
 * coloured line, optionally with a translucent area beneath. Problem seconds from an optional
 * session become warning markers whose tooltip text is built once in the constructor. OnRender
 * scales both axes from the data and stores the plot rectangle and time span. OnMouseMove reuses
 * them through MarkerX, so hover tooltips work only after a render.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using AcMonitor.Monitoring;

namespace AcMonitor.UI;

public sealed class LineChart : FrameworkElement
{
    private static readonly Typeface Tf = new("Segoe UI");
    private static readonly Pen Grid = MakePen("#232831", 1);
    private static readonly Pen Warning = MakePen("#FFB020", 1);
    private readonly List<float[]> _pts;
    private readonly int[] _cols;
    private readonly Pen[] _pens;
    private readonly SolidColorBrush[] _fills;
    private readonly string _unit;
    private readonly bool _fill;
    /// <summary>
    /// One entry per distinct non-negative second, with every problem name for that second joined
    /// into its tooltip text.
    /// </summary>
    private readonly (int Second, string Text)[] _warnings;
    private Rect _plot;
    /// <summary>
    /// Stays 0 until a render with data sets it, which keeps OnMouseMove inert before then.
    /// </summary>
    private double _timeMax;

    public LineChart(List<float[]> points, int[] columns, string[] colors, string unit, bool fill, SessionRecord? warningSession = null)
    {
        _pts = points; _cols = columns; _unit = unit; _fill = fill;
        // ProblemSeconds pairs a problem name (Key) with its second (Value). Negative seconds are
        // dropped, and a missing session or dictionary gives an empty array.
        _warnings = warningSession?.ProblemSeconds?
            .Where(problem => problem.Value >= 0)
            .GroupBy(problem => problem.Value)
            .Select(group => (group.Key, WarningText(group.Key, group.Select(problem => problem.Key), warningSession.Points)))
            .ToArray() ?? [];
        _pens = colors.Select(c => MakePen(c, 1.8)).ToArray();
        // These use the pen colours with alpha 40 of 255, so filled areas stay faint under
        // overlapping lines.
        _fills = colors.Select(c => { var fillColor = (Color)ColorConverter.ConvertFromString(c); fillColor.A = 40; var brush = new SolidColorBrush(fillColor); brush.Freeze(); return brush; }).ToArray();
    }

    private static string WarningText(int second, IEnumerable<string> warnings, List<float[]> samples)
    {
        // Formats the time as minutes:seconds, so 125 becomes "2:05", then lists one warning per
        // line.
        string text = $"{second / 60}:{second % 60:00}\n" + string.Join("\n", warnings);
        // MinBy returns null for an empty list, and then only the time and warnings are shown.
        float[]? sample = samples.MinBy(point => Math.Abs(point[0] - second));
        if (sample is null)
            return text;

        List<string> values = [];
        // The list patterns read columns 1, 2 and 3 only when the array is long enough, and
        // negative readings count as absent.
        if (sample is [_, var fps, ..] && fps >= 0)
            values.Add($"{fps:0.#} FPS");
        if (sample is [_, _, var gpu, ..] && gpu >= 0)
            values.Add($"GPU {gpu:0.#} °C");
        if (sample is [_, _, _, var cpu, ..] && cpu >= 0)
            values.Add($"CPU {cpu:0.#} °C");
        return values.Count == 0 ? text : text + "\n" + L.T("Ближайшая точка") + ": " + string.Join(" · ", values);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_warnings.Length == 0 || _timeMax <= 0)
            return;
        var position = e.GetPosition(this);
        string? tooltip = null;
        if (_plot.Contains(position))
        {
            var nearest = _warnings.MinBy(warning => Math.Abs(MarkerX(warning.Second) - position.X));
            // Only the single closest marker is considered, and only if its line lies within 6
            // pixels horizontally.
            if (Math.Abs(MarkerX(nearest.Second) - position.X) <= 6)
                tooltip = nearest.Text;
        }
        // Assigning only on change avoids resetting the tooltip on every mouse move.
        if (!Equals(ToolTip, tooltip))
            ToolTip = tooltip;
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        ToolTip = null;
    }

    private double MarkerX(int second) => _plot.Left + _plot.Width * second / _timeMax;

    private static Pen MakePen(string c, double w)
    {
        var pen = new Pen(new SolidColorBrush((Color)ColorConverter.ConvertFromString(c)), w) { LineJoin = PenLineJoin.Round };
        pen.Freeze();
        return pen;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        const double left = 34, bottom = 18, top = 6;
        double plotW = Math.Max(10, w - left - 4), plotH = Math.Max(10, h - bottom - top);
        dc.DrawRoundedRectangle(Theme.Field, null, new Rect(0, 0, w, h), 8, 8);

        double max = 0, yMin = double.MaxValue;
        foreach (var p in _pts)
            foreach (var c in _cols)
                if (p.Length > c && p[c] >= 0) { max = Math.Max(max, p[c]); yMin = Math.Min(yMin, p[c]); }
        // This also covers an empty point list, which leaves max at 0 and so protects the _pts[^1]
        // read below.
        if (max <= 0) return;
        // Filled charts start at zero. Otherwise the floor is a multiple of 10 below the lowest
        // value: yMin 42 and max 87 give lo 30 and yhi ceil(95.7/10)*10 = 100.
        double lo = _fill ? 0 : Math.Max(0, Math.Floor((yMin - 5) / 10) * 10);
        double yhi = Math.Ceiling(max * 1.1 / 10) * 10;
        // Keeps the span at least 10, so the divisions by (yhi - lo) below stay finite.
        if (yhi - lo < 10) yhi = lo + 10;
        // The axis ends at the last sample's time, at least 1 second. It is extended so that
        // warnings after the last sample still fit.
        double t = Math.Max(1, _pts[^1][0]);
        if (_warnings.Length > 0)
            t = Math.Max(t, _warnings.Max(warning => warning.Second));

        _plot = new Rect(left, top, plotW, plotH);
        _timeMax = t;
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        const int gridSteps = 3;
        for (int i = 0; i <= gridSteps; i++)
        {
            double value = lo + (yhi - lo) * i / gridSteps, y = top + plotH - plotH * i / gridSteps;
            dc.DrawLine(Grid, new(left, y), new(left + plotW, y));
            var ft = new FormattedText(Math.Round(value).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + _unit,
                System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Tf, 10, Theme.Sub, pixelsPerDip);
            dc.DrawText(ft, new(left - ft.Width - 5, y - ft.Height / 2));
        }

        const int timeSteps = 4;
        for (int i = 0; i <= timeSteps; i++)
        {
            double seconds = t * i / timeSteps;
            // Spans of an hour or more switch to hours:minutes, so 3725 seconds gives "1:02" plus
            // the suffix.
            string label = seconds >= 3600
                ? $"{(int)(seconds / 3600)}:{(int)(seconds % 3600 / 60):00}" + L.T(" ч")
                : $"{(int)(seconds / 60)}:{(int)(seconds % 60):00}";
            var ft = new FormattedText(label, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, Tf, 10, Theme.Sub, pixelsPerDip);
            double x = left + plotW * i / timeSteps;
            // The first label is left-aligned and the last right-aligned so neither spills past
            // the plot edges. The rest are centred on their tick.
            dc.DrawText(ft, new(x - (i == 0 ? 0 : i == timeSteps ? ft.Width : ft.Width / 2), top + plotH + 3));
        }

        for (int seriesIndex = 0; seriesIndex < _cols.Length; seriesIndex++)
        {
            int c = _cols[seriesIndex];
            var geo = new StreamGeometry();
            var fill = new StreamGeometry();
            using (var gc = geo.Open())
            using (var fc = fill.Open())
            {
                bool first = false;
                double lastX = left;
                foreach (var p in _pts)
                {
                    if (p.Length <= c || p[c] < 0) continue;
                    double x = left + plotW * p[0] / t;
                    // Values below lo are clamped to the bottom edge.
                    double y = top + plotH - plotH * (Math.Max(lo, p[c]) - lo) / (yhi - lo);
                    if (!first)
                    {
                        gc.BeginFigure(new(x, y), false, false);
                        // The fill figure starts on the baseline, rises to the first point and
                        // follows the line. At the last x it is closed back down to the baseline.
                        // Its segments are unstroked, so only the area is painted.
                        fc.BeginFigure(new(x, top + plotH), true, true);
                        fc.LineTo(new(x, y), false, false);
                        first = true;
                    }
                    else
                    {
                        gc.LineTo(new(x, y), true, true);
                        fc.LineTo(new(x, y), false, false);
                    }
                    lastX = x;
                }
                if (first) fc.LineTo(new(lastX, top + plotH), false, false);
            }
            geo.Freeze(); fill.Freeze();
            if (_fill) dc.DrawGeometry(_fills[seriesIndex], null, fill);
            dc.DrawGeometry(null, _pens[seriesIndex], geo);
        }

        foreach (var warning in _warnings)
        {
            double x = MarkerX(warning.Second);
            dc.DrawLine(Warning, new(x, top), new(x, top + plotH));
            dc.DrawEllipse(Warning.Brush, null, new(x, top + 3), 3, 3);
        }
    }
}
