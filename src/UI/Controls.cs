using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using AcMonitor.Overlay;
using Brushes = System.Windows.Media.Brushes;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using TextBox = System.Windows.Controls.TextBox;

namespace AcMonitor.UI;

// Маленькие контролы окна настроек: рисуются кистями Theme, без стандартных шаблонов WPF.

/// <summary>Переключатель вкл/выкл (мышь, Пробел, Enter).</summary>
public sealed class ToggleSwitch : FrameworkElement
{
    private bool _on;
    public event Action<bool>? Toggled;

    public ToggleSwitch(bool on)
    {
        _on = on;
        Width = 40; Height = 22;
        Focusable = true;
        Cursor = Cursors.Hand;
    }

    private void Flip()
    {
        _on = !_on;
        InvalidateVisual();
        Toggled?.Invoke(_on);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) { Flip(); e.Handled = true; }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key is Key.Space or Key.Enter) { Flip(); e.Handled = true; }
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRoundedRectangle(_on ? Theme.Accent : Theme.FieldOn, _on ? null : new Pen(Theme.Line, 1), new Rect(0, 0, 40, 22), 11, 11);
        dc.DrawEllipse(_on ? Brushes.White : Theme.Sub, null, new Point(_on ? 29 : 11, 11), 8, 8);
    }
}

/// <summary>Ряд кнопок-вариантов с одним выбранным. <c>columns</c> = 0 — одна строка, иначе сетка (3 — сетка положений 3×3).</summary>
public sealed class Segmented : Border
{
    private readonly Border[] _items;
    private int _selected = -1;
    public event Action<int>? SelectionChanged;

    public Segmented(string[] options, int selected, int columns)
    {
        var grid = new UniformGrid();
        if (columns > 0) grid.Columns = columns; else grid.Rows = 1;
        Child = grid;
        Background = Theme.Field; BorderBrush = Theme.Line; BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(9); Padding = new Thickness(3);
        _items = new Border[options.Length];
        for (int i = 0; i < options.Length; i++)
        {
            int index = i;
            var item = _items[i] = new Border
            {
                CornerRadius = new CornerRadius(7), Padding = new Thickness(12, 6, 12, 6), Cursor = Cursors.Hand,
                Child = new TextBlock { Text = options[i], FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Center,
                                        TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = options[i] }
            };
            item.MouseEnter += (_, _) => { if (index != _selected) item.Background = Theme.Hover; };
            item.MouseLeave += (_, _) => { if (index != _selected) item.Background = Brushes.Transparent; };
            item.MouseLeftButtonUp += (_, _) => Select(index, true);
            grid.Children.Add(item);
        }
        Select(selected, false);
    }

    private void Select(int index, bool raise)
    {
        if (raise && index == _selected) return;
        _selected = index;
        for (int i = 0; i < _items.Length; i++)
        {
            bool on = i == index;
            _items[i].Background = on ? Theme.AccentSoft : Brushes.Transparent;
            _items[i].BorderBrush = on ? Theme.Accent : null;
            _items[i].BorderThickness = new Thickness(on ? 1 : 0);
            ((TextBlock)_items[i].Child).Foreground = on ? Theme.Text : Theme.Sub;
        }
        if (raise) SelectionChanged?.Invoke(index);
    }
}

/// <summary>Плоский ползунок с шагом: мышь (перетаскивание) и стрелки клавиатуры.</summary>
public sealed class FlatSlider : FrameworkElement
{
    private readonly double _min, _max, _step;
    private double _value;
    public event Action<double>? ValueChanged;

    public FlatSlider(double min, double max, double step, double value)
    {
        _min = min; _max = max; _step = step;
        _value = Snap(value);
        Width = 200; Height = 22;
        Focusable = true;
        Cursor = Cursors.Hand;
    }

    /// <summary>Ставит значение без события (например, когда его поправил соседний ползунок).</summary>
    public void SetValue(double value) { _value = Snap(value); InvalidateVisual(); }

    private double Snap(double v) => Math.Clamp(_min + Math.Round((v - _min) / _step) * _step, _min, _max);

    private void Set(double v)
    {
        v = Snap(v);
        if (v == _value) return;
        _value = v;
        InvalidateVisual();
        ValueChanged?.Invoke(v);
    }

    private double FromX(double x) => _min + (_max - _min) * Math.Clamp((x - 8) / Math.Max(1, ActualWidth - 16), 0, 1);

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        CaptureMouse();
        Set(FromX(e.GetPosition(this).X));
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (IsMouseCaptured) Set(FromX(e.GetPosition(this).X));
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) => ReleaseMouseCapture();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key is Key.Left or Key.Down) Set(_value - _step);
        else if (e.Key is Key.Right or Key.Up) Set(_value + _step);
        else return;
        e.Handled = true;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, y = ActualHeight / 2;
        double x = 8 + (w - 16) * (_max > _min ? (_value - _min) / (_max - _min) : 0);
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        dc.DrawRoundedRectangle(Theme.Line, null, new Rect(8, y - 2, Math.Max(0, w - 16), 4), 2, 2);
        dc.DrawRoundedRectangle(Theme.Accent, null, new Rect(8, y - 2, Math.Max(0, x - 8), 4), 2, 2);
        dc.DrawEllipse(Brushes.White, new Pen(Theme.Accent, 2), new Point(x, y), 7, 7);
    }
}

/// <summary>Описание чипа-переключателя для <c>Chips</c>.</summary>
public sealed class ChipDef
{
    public string Text { get; set; } = "";
    public Func<bool> Get { get; set; } = null!;
    public Action<bool> Set { get; set; } = null!;
}

/// <summary>Чип-переключатель: во включённом состоянии окрашен акцентом и слегка светится.</summary>
public sealed class Chip : Border
{
    private bool _on;
    private readonly Color _accent;
    private readonly TextBlock _text;
    public event Action<bool>? Toggled;

    public Chip(string text, bool on, Color accent)
    {
        _on = on; _accent = accent;
        _text = new TextBlock { Text = text, FontSize = 12.5 };
        Child = _text;
        CornerRadius = new CornerRadius(14); Padding = new Thickness(12, 5, 12, 5);
        Margin = new Thickness(0, 0, 6, 6); BorderThickness = new Thickness(1);
        Cursor = Cursors.Hand;
        MouseLeftButtonUp += (_, _) => { _on = !_on; Paint(); Toggled?.Invoke(_on); };
        Paint();
    }

    private void Paint()
    {
        Background = _on ? new SolidColorBrush(Color.FromArgb(0x26, _accent.R, _accent.G, _accent.B)) : Theme.Field;
        BorderBrush = _on ? new SolidColorBrush(Color.FromArgb(0x80, _accent.R, _accent.G, _accent.B)) : Theme.Line;
        _text.Foreground = _on ? new SolidColorBrush(_accent) : Theme.Sub;
        Effect = _on ? new DropShadowEffect { Color = _accent, BlurRadius = 10, ShadowDepth = 0, Opacity = 0.35 } : null;
    }
}

/// <summary>Всплывающий выбор цвета: палитра, «Свой цвет» (HEX с альфой) и прозрачность.</summary>
public static class ColorPicker
{
    private static readonly string[] Palette =
    {
        "#FFFFFF", "#D6D9DE", "#AEB4BE", "#8A919C", "#4A515C", "#1D222A", "#0B0D10", "#000000",
        "#FF8A2A", "#FFB020", "#FF4D4D", "#FF5C5C", "#3DDC84", "#5EE6C8", "#4EA3FF", "#B48CFF",
    };

    public static void Open(FrameworkElement anchor, Func<string> get, Action<string> set)
    {
        var cur = OverlayRenderer.ParseColor(get(), Colors.White);
        static string Hex(Color c) => c.A == 255 ? $"#{c.R:X2}{c.G:X2}{c.B:X2}" : $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

        var body = new StackPanel { Width = 232 };
        var palette = new WrapPanel();
        var hex = new TextBox
        {
            Text = Hex(cur), Height = 30, FontFamily = new FontFamily("Consolas"), FontSize = 13,
            Padding = new Thickness(8, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center,
            Background = Theme.Field, Foreground = Theme.Text, BorderBrush = Theme.Line, CaretBrush = Theme.Text,
            ToolTip = L.T("HEX-код: #RRGGBB или #AARRGGBB (с прозрачностью). Enter — применить.")
        };
        var alpha = new FlatSlider(0, 100, 1, (255 - cur.A) * 100 / 255.0) { Width = 232 };
        var alphaText = new TextBlock { Foreground = Theme.Sub, FontSize = 12, Margin = new Thickness(0, 8, 0, 0) };

        int Pct(Color c) => (int)Math.Round((255 - c.A) * 100 / 255.0);
        void Apply(Color c, bool fromHex = false)
        {
            cur = c;
            if (!fromHex) hex.Text = Hex(c);
            hex.BorderBrush = Theme.Line;
            alpha.SetValue(Pct(c));
            alphaText.Text = L.T("Прозрачность") + ": " + Pct(c) + " %";
            foreach (Border sw in palette.Children)
                sw.BorderBrush = ((SolidColorBrush)sw.Background).Color == Color.FromRgb(c.R, c.G, c.B) ? Theme.Accent : Theme.Line;
            set(Hex(c));
        }

        foreach (var p in Palette)
        {
            var c = (Color)ColorConverter.ConvertFromString(p);
            var sw = new Border
            {
                Width = 22, Height = 22, Margin = new Thickness(0, 0, 7, 7), CornerRadius = new CornerRadius(5),
                Background = new SolidColorBrush(c), BorderThickness = new Thickness(2), Cursor = Cursors.Hand, ToolTip = p,
                BorderBrush = c == Color.FromRgb(cur.R, cur.G, cur.B) ? Theme.Accent : Theme.Line
            };
            sw.MouseLeftButtonUp += (_, _) => Apply(Color.FromArgb(cur.A, c.R, c.G, c.B));
            palette.Children.Add(sw);
        }
        body.Children.Add(palette);

        var custom = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
        var toggle = new TextBlock { Text = L.T("Свой цвет ▾"), Foreground = Theme.Key, FontSize = 12.5, Cursor = Cursors.Hand, Margin = new Thickness(0, 2, 0, 0) };
        toggle.MouseLeftButtonUp += (_, _) =>
        {
            bool open = custom.Visibility != Visibility.Visible;
            custom.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            toggle.Text = L.T(open ? "Свой цвет ▴" : "Свой цвет ▾");
        };
        hex.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            var t = hex.Text.Trim();
            if (!t.StartsWith('#')) t = "#" + t;
            if (Regex.IsMatch(t, "^#([0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$")) Apply((Color)ColorConverter.ConvertFromString(t), true);
            else hex.BorderBrush = Theme.B("#FF4D4D");
        };
        alpha.ValueChanged += v => Apply(Color.FromArgb((byte)Math.Round(255 - v * 255 / 100), cur.R, cur.G, cur.B));
        custom.Children.Add(hex);
        custom.Children.Add(alphaText);
        custom.Children.Add(alpha);
        body.Children.Add(toggle);
        body.Children.Add(custom);
        alphaText.Text = L.T("Прозрачность") + ": " + Pct(cur) + " %";

        new Popup
        {
            PlacementTarget = anchor, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true,
            Child = new Border
            {
                Child = body, Background = Theme.Card, BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 12, 12, 10), Margin = new Thickness(0, 4, 0, 0)
            }
        }.IsOpen = true;
    }
}

/// <summary>Асинхронная работа кнопки: ошибки — в лог, затем <c>onDone</c> (на потоке интерфейса).</summary>
public static class Async
{
    public static async void Run(Func<Task> work, Action? onDone = null)
    {
        try { await work(); }
        catch (Exception ex) { App.Log(ex); }
        onDone?.Invoke();
    }
}
