using System.Runtime.InteropServices;

namespace AcMonitor.Native;

/// <summary>Вызовы Win32, которые нужны приложению и датчикам.</summary>
internal static class Win32
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>
    /// Field order and sizes mirror the native struct. The caller sets dwLength to its size before
    /// GlobalMemoryStatusEx.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public uint cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// With this flag, a window on no monitor yields 0, which is treated as not fullscreen.
    /// </summary>
    private const uint MONITOR_DEFAULTTONULL = 0;

    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);
    [DllImport("user32.dll")] public static extern bool GetClientRect(nint hWnd, out RECT rect);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hWnd, out RECT rect);
    /// <summary>
    /// SetLastError lets the reason for a failed registration be read through
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] public static extern bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(nint hWnd, int id);
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hWnd, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO info);
    [DllImport("kernel32.dll")] public static extern bool GetPhysicallyInstalledSystemMemory(out ulong totalKb);
    [DllImport("kernel32.dll", SetLastError = true)] public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    /// <summary>Окно закрывает весь свой монитор (полноэкранная игра или окно без рамки на весь экран).</summary>
    public static bool IsFullscreen(nint hWnd)
    {
        if (hWnd == 0 || !GetWindowRect(hWnd, out RECT w)) return false;
        nint mon = MonitorFromWindow(hWnd, MONITOR_DEFAULTTONULL);
        if (mon == 0) return false;
        // GetMonitorInfo reads cbSize to know which struct it was given, so it is set before the
        // call.
        var mi = new MONITORINFO { cbSize = (uint)Marshal.SizeOf<MONITORINFO>() };
        if (!GetMonitorInfo(mon, ref mi)) return false;
        RECT m = mi.rcMonitor;
        // Compares with rcMonitor, not rcWork, so the window must cover the taskbar area too. A
        // window larger than its monitor also counts.
        return w.Left <= m.Left && w.Top <= m.Top && w.Right >= m.Right && w.Bottom >= m.Bottom;
    }
}
