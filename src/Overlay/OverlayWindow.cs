using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using AcMonitor.Settings;
using Forms = System.Windows.Forms;

namespace AcMonitor.Overlay;

/// <summary>
/// Прозрачное окно оверлея поверх игры: без рамки, всегда сверху, пропускает клики,
/// нет в панели задач и в Alt+Tab. Внутри — OverlayRenderer. Окно же принимает
/// WM_HOTKEY для горячих клавиш приложения.
/// </summary>
public sealed class OverlayWindow : Window
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_LAYERED = 0x80000;
    private const int WM_HOTKEY = 0x0312;
    private const uint WDA_NONE = 0x00, WDA_EXCLUDEFROMCAPTURE = 0x11;
    private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;
    private static readonly nint HWND_TOPMOST = -1;

    [DllImport("user32.dll")] private static extern int GetWindowLong(nint hWnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(nint hWnd, int index, int value);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(nint hWnd, uint affinity);

    public OverlayRenderer Renderer { get; } = new();

    /// <summary>HWND окна: создаётся сразу, до первого показа, чтобы можно было регистрировать горячие клавиши.</summary>
    public nint Handle { get; }

    /// <summary>Нажата зарегистрированная горячая клавиша (id из RegisterHotKey).</summary>
    public event Action<int>? HotkeyPressed;

    private AppSettings? _s;

    public OverlayWindow()
    {
        Title = "AcMonitor Overlay";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        IsHitTestVisible = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Content = Renderer;

        Handle = new WindowInteropHelper(this).EnsureHandle();
        SetWindowLong(Handle, GWL_EXSTYLE, GetWindowLong(Handle, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_TOOLWINDOW);
        HwndSource.FromHwnd(Handle)?.AddHook(WndProc);

        // Размер зависит от содержимого: правый/нижний край держим на месте при любом размере.
        SizeChanged += (_, _) => Place();
        // Переезд на монитор с другим масштабом: после смены DPI пересчитываем место.
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(new Action(Place));
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY)
        {
            HotkeyPressed?.Invoke((int)wParam);
            handled = true;
        }
        return 0;
    }

    /// <summary>Применяет настройки: содержимое, монитор, угол с отступами, скрытие от захвата экрана.</summary>
    public void Apply(AppSettings s)
    {
        _s = s;
        Renderer.S = s;
        Renderer.Refresh(true);
        SetWindowDisplayAffinity(Handle, s.General.HideActive() ? WDA_EXCLUDEFROMCAPTURE : WDA_NONE);
        UpdateLayout();
        Place();
    }

    /// <summary>Ставит окно в выбранную ячейку сетки 3×3 монитора; отступы — от ближних краёв, в пикселях экрана.</summary>
    private void Place()
    {
        if (_s is null) return;
        var g = _s.General;
        var b = SelectedScreen(g.MonitorIndex).Bounds;
        var dpi = VisualTreeHelper.GetDpi(this);
        double w = ActualWidth * dpi.DpiScaleX, h = ActualHeight * dpi.DpiScaleY;

        int col = (int)g.Position % 3, row = (int)g.Position / 3;
        double x = col switch
        {
            0 => b.Left + g.OffsetX,
            1 => b.Left + (b.Width - w) / 2,
            _ => b.Right - w - g.OffsetX
        };
        double y = row switch
        {
            0 => b.Top + g.OffsetY,
            1 => b.Top + (b.Height - h) / 2,
            _ => b.Bottom - h - g.OffsetY
        };
        Left = Math.Round(x) / dpi.DpiScaleX;
        Top = Math.Round(y) / dpi.DpiScaleY;
    }

    /// <summary>Возвращает окно наверх стопки «поверх всех» — игры в полноэкранном режиме любят его перекрывать.</summary>
    public void KeepOnTop() =>
        SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);

    /// <summary>Мониторы: основной первым, дальше остальные в порядке системы.</summary>
    public static Forms.Screen[] Screens()
    {
        var all = Forms.Screen.AllScreens;
        return all.Where(x => x.Primary).Concat(all.Where(x => !x.Primary)).ToArray();
    }

    /// <summary>Монитор из настроек; номер больше числа мониторов — последний из них.</summary>
    public static Forms.Screen SelectedScreen(int index)
    {
        var screens = Screens();
        return screens[Math.Clamp(index, 0, screens.Length - 1)];
    }
}
