/*
 * Declares display-setting enums: units for frequency, memory and temperature, memory text format,
 * overlay mode, photo layout, a 3×3 position grid and show timing.
 */
namespace AcMonitor.Settings;

public enum FreqUnit { MHz, GHz }

public enum MemFormat { UsedTotal, UsedOnly }

public enum MemUnit { GB, MB }

public enum OverlayMode { Full, Line }

public enum OverlayPhotoLayout { Cover, Fit, Stretch }

public enum OverlayPos
{
    TopLeft, TopCenter, TopRight,
    MiddleLeft, Center, MiddleRight,
    BottomLeft, BottomCenter, BottomRight
}

public enum ShowWhen { Always, GamesOnly }

public enum TempUnit { Celsius, Fahrenheit }
