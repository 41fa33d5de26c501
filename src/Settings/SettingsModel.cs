/*
 * Defines the settings tree the app reads: a root holding per-section objects, user presets and
 * game profiles, plus a store for the overlay background photo. Normalize repairs a loaded tree in
 * a fixed order: it replaces null sections and lists, drops incomplete list entries, and then
 * clamps each section, so the Clamp methods can rely on non-null sections. Pro-only values are
 * gated either when they are read (hotkeys, capture hiding) or by overwriting them (colors and
 * font). OverlayPhoto keeps one cached, frozen brush built from a downscaled copy of the chosen
 * image, which it writes into the settings folder.
 */
using System;
using System.Collections.Generic;

namespace AcMonitor.Settings;

/// <summary>Корневая модель настроек. JSON с PascalCase-свойствами.</summary>
public sealed class AppSettings
{
    /// <summary>
    /// Null sections are replaced before the Clamp calls below, which would otherwise throw.
    /// RamSettings has no Clamp and only gets the null check.
    /// </summary>
    public void Normalize()
    {
        General ??= new GeneralSettings();
        Appearance ??= new AppearanceSettings();
        Fps ??= new FpsSettings();
        Gpu ??= new GpuSettings();
        Cpu ??= new CpuSettings();
        Ram ??= new RamSettings();
        Stats ??= new StatsSettings();
        Graph ??= new GraphSettings();
        UserPresets ??= new List<UserPreset>();
        // Presets lists user presets by Name, so an entry with a blank name could never be picked
        // and is removed.
        UserPresets.RemoveAll(p => p == null || string.IsNullOrWhiteSpace(p.Name));
        GameProfiles ??= new List<GameProfile>();
        // A profile needs both an executable and a preset name; an entry missing either is
        // discarded rather than repaired.
        GameProfiles.RemoveAll(p => p == null || string.IsNullOrWhiteSpace(p.Exe) || string.IsNullOrWhiteSpace(p.Preset));
        Stats.Clamp();
        Fps.Clamp();
        General.Clamp();
        Appearance.Clamp();
        Gpu.Clamp();
        Cpu.Clamp();
        Graph.Clamp();
    }

    /// <summary>Без Pro цвета и шрифт оверлея не выбираются — сбрасываем их к дефолтам.</summary>
    public void ApplyEditionColors()
    {
        // In Pro the user's choices stay. Otherwise every color and the font are overwritten with
        // the defaults of a fresh AppSettings, while transparency, corner radius, font size and
        // photo settings stay as set.
        if (Edition.IsPro) return;
        var d = new AppSettings();
        Appearance.BgColor = d.Appearance.BgColor;
        Fps.TextColor = d.Fps.TextColor;
        Fps.ValueColor = d.Fps.ValueColor;
        Gpu.HeaderColor = d.Gpu.HeaderColor;
        Gpu.LabelColor = d.Gpu.LabelColor;
        Gpu.ValueColor = d.Gpu.ValueColor;
        Cpu.HeaderColor = d.Cpu.HeaderColor;
        Cpu.LabelColor = d.Cpu.LabelColor;
        Cpu.ValueColor = d.Cpu.ValueColor;
        Cpu.GraphColor = d.Cpu.GraphColor;
        Ram.HeaderColor = d.Ram.HeaderColor;
        Ram.LabelColor = d.Ram.LabelColor;
        Ram.ValueColor = d.Ram.ValueColor;
        Graph.Color = d.Graph.Color;
        Graph.BgColor = d.Graph.BgColor;
        Appearance.FontName = d.Appearance.FontName;
    }

    /// <summary>
    /// Returns min when v is below it, otherwise max when v is above it. Callers keep min ≤ max;
    /// for example, FpsHigh uses FpsLow + 5 with FpsLow at most 400, so its lower bound is at most
    /// 405, below 500.
    /// </summary>
    internal static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;

    public GeneralSettings General { get; set; } = new();
    public AppearanceSettings Appearance { get; set; } = new();
    public FpsSettings Fps { get; set; } = new();
    public GpuSettings Gpu { get; set; } = new();
    public CpuSettings Cpu { get; set; } = new();
    public RamSettings Ram { get; set; } = new();
    public StatsSettings Stats { get; set; } = new();
    public GraphSettings Graph { get; set; } = new();
    public List<UserPreset> UserPresets { get; set; } = new();
    public List<GameProfile> GameProfiles { get; set; } = new();
}

public sealed class GeneralSettings
{
    /// <summary>
    /// These defaults are what the Key methods below return whenever Edition.IsPro is false,
    /// whatever is stored in the Hotkey properties.
    /// </summary>
    public const string DefaultToggle = "Ctrl+Shift+O";
    public const string DefaultReset = "Ctrl+Shift+R";
    public const string DefaultPreset = "Ctrl+Shift+P";
    public const string DefaultBench = "Ctrl+Shift+B";

    public ShowWhen ShowWhen { get; set; }
    public OverlayMode Mode { get; set; }
    public TempUnit TempUnit { get; set; }
    public FreqUnit FreqUnit { get; set; }
    public MemUnit MemUnit { get; set; }
    public OverlayPos Position { get; set; }
    /// <summary>Сколько строк видно: -1 = все.</summary>
    public int LineLevel { get; set; } = -1;
    /// <summary>Горячие клавиши — свободны только в Pro.</summary>
    public string HotkeyToggle { get; set; } = DefaultToggle;
    public string HotkeyReset { get; set; } = DefaultReset;
    public string HotkeyPreset { get; set; } = DefaultPreset;
    /// <summary>Ключ Pro.</summary>
    public string ProKey { get; set; } = "";
    /// <summary>Проверять обновления при запуске.</summary>
    public bool CheckUpdates { get; set; } = true;
    /// <summary>Отправлять анонимную статистику.</summary>
    public bool SendStats { get; set; } = true;
    /// <summary>Предупреждать о проблемах.</summary>
    public bool ProblemAlerts { get; set; } = true;
    /// <summary>Показанные Pro-напоминания — чтобы не повторяться (хранятся последние 30).</summary>
    public List<string> ProNotices { get; set; } = new();
    /// <summary>Температурные значения мигают в угрожающем диапазоне.</summary>
    public bool HeatBlink { get; set; } = true;
    public string HotkeyBench { get; set; } = DefaultBench;
    /// <summary>Пресет по умолчанию для запущенной игры.</summary>
    public string DefaultGamePreset { get; set; } = "";
    public string LastSeenVersion { get; set; } = "";

    /// <summary>
    /// The stored hotkey is used only in Pro. Otherwise the constant default is returned, so a
    /// custom key saved earlier stays in the file but has no effect.
    /// </summary>
    public string KeyToggle() => Edition.IsPro ? HotkeyToggle : DefaultToggle;
    public string KeyReset() => Edition.IsPro ? HotkeyReset : DefaultReset;
    public string KeyPreset() => Edition.IsPro ? HotkeyPreset : DefaultPreset;
    public string KeyBench() => Edition.IsPro ? HotkeyBench : DefaultBench;

    /// <summary>Hide from screen capture — сохраняем настройку, но принудительно выключаем без Pro.</summary>
    public bool HideActive() => HideFromCapture && Edition.IsPro;

    public void Clamp()
    {
        WidthPercent = AppSettings.Clamp(WidthPercent, 60, 200);
        ScalePercent = AppSettings.Clamp(ScalePercent, 50, 200);
        // Only four intervals are valid. Any other value, for example 300, resets to 250 rather
        // than snapping to the nearest valid one.
        if (UpdateIntervalMs != 100 && UpdateIntervalMs != 250 && UpdateIntervalMs != 500 && UpdateIntervalMs != 1000)
            UpdateIntervalMs = 250;
        OffsetX = AppSettings.Clamp(OffsetX, 0, 2000);
        OffsetY = AppSettings.Clamp(OffsetY, 0, 2000);
        if (MonitorIndex < 0) MonitorIndex = 0;
        HotkeyToggle ??= "";
        HotkeyReset ??= "";
        HotkeyPreset ??= "";
        HotkeyBench ??= "";
        DefaultGamePreset ??= "";
        // Any other value, including null, becomes the empty string.
        if (Language != "ru" && Language != "en") Language = "";
        ProKey ??= "";
        ProNotices ??= new List<string>();
        // Removes from the front, so with 35 entries the first 5 go and the last 30 stay.
        if (ProNotices.Count > 30) ProNotices.RemoveRange(0, ProNotices.Count - 30);
    }

    public int WidthPercent { get; set; } = 100;
    public int ScalePercent { get; set; } = 100;
    public int UpdateIntervalMs { get; set; } = 250;
    public int OffsetX { get; set; } = 10;
    public int OffsetY { get; set; } = 10;
    public bool OverlayEnabled { get; set; } = true;
    /// <summary>Язык интерфейса: "" = по системе, "ru" или "en".</summary>
    public string Language { get; set; } = "";
    public bool ShowTime { get; set; } = true;
    public bool Separators { get; set; } = true;
    public string LastPreset { get; set; } = "";
    public int MonitorIndex { get; set; }
    /// <summary>Hide from screen capture (OBS/recordings).</summary>
    public bool HideFromCapture { get; set; }
    public bool PawnIoDeclined { get; set; }
    public bool Autostart { get; set; }
    /// <summary>Показывать FPS в подсказке иконки в трее.</summary>
    public bool TrayFps { get; set; }
    /// <summary>Pro-фичи видели хотя бы раз.</summary>
    public bool ProSeen { get; set; }
    /// <summary>Когда впервые запустили.</summary>
    public System.DateTime? FirstRunUtc { get; set; }
    /// <summary>Pro-триал уже предложен.</summary>
    public bool TrialOffered { get; set; }
}

public sealed class AppearanceSettings
{
    public string BgColor { get; set; } = "#0B0D10";
    public bool UseBackgroundPhoto { get; set; }
    public const int MinBackgroundPhotoScale = 25;
    public const int MaxBackgroundPhotoScale = 250;
    public int BackgroundPhotoScale { get; set; } = 100;
    public OverlayPhotoLayout BackgroundPhotoLayout { get; set; }
    public int BackgroundPhotoX { get; set; }
    public int BackgroundPhotoY { get; set; }
    public int BackgroundPhotoDimming { get; set; } = 65;
    public int BgTransparency { get; set; } = 10;
    public int CornerRadius { get; set; } = 10;
    public string FontName { get; set; } = "Segoe UI";
    public int FontSizePercent { get; set; } = 100;

    /// <summary>Return a loaded photo to its original fitted presentation.</summary>
    public void ResetPhotoFraming()
    {
        BackgroundPhotoLayout = OverlayPhotoLayout.Fit;
        BackgroundPhotoScale = 100;
        BackgroundPhotoX = 0;
        BackgroundPhotoY = 0;
    }

    public void Clamp()
    {
        // A layout value not defined in OverlayPhotoLayout becomes Cover.
        if (!System.Enum.IsDefined(BackgroundPhotoLayout)) BackgroundPhotoLayout = OverlayPhotoLayout.Cover;
        // Photo offsets stay within -100 to 100, scale within the 25–250 constants, and dimming at
        // most 90, so a stored 95 becomes 90.
        BackgroundPhotoX = AppSettings.Clamp(BackgroundPhotoX, -100, 100);
        BackgroundPhotoY = AppSettings.Clamp(BackgroundPhotoY, -100, 100);
        BackgroundPhotoDimming = AppSettings.Clamp(BackgroundPhotoDimming, 0, 90);
        BgTransparency = AppSettings.Clamp(BgTransparency, 0, 100);
        BackgroundPhotoScale = AppSettings.Clamp(
            BackgroundPhotoScale, MinBackgroundPhotoScale, MaxBackgroundPhotoScale);
        CornerRadius = AppSettings.Clamp(CornerRadius, 0, 32);
        FontSizePercent = AppSettings.Clamp(FontSizePercent, 70, 160);
        // Из внешней правки JSON шрифт может прийти пустой строкой.
        if (string.IsNullOrWhiteSpace(FontName)) FontName = "Segoe UI";
    }
}

/// <summary>Background photo of the overlay: decoded on demand, kept as a copy in the settings folder.</summary>
internal static class OverlayPhoto
{
    // Картинка фона сохраняется в папку настроек (см. Set), чтобы
    // собственная копия переживала удаление или смену исходного файла.
    private static readonly string FilePath =
        System.IO.Path.Combine(SettingsStore.Folder, "overlay-background.png");

    /// <summary>
    /// _brush caches the built brush and _loaded records that loading was already attempted. Once
    /// _loaded is true, the getter returns _brush as it is, even null, so a missing or failed file
    /// is not read again until Set or Clear changes the state.
    /// </summary>
    private static System.Windows.Media.ImageBrush? _brush;
    private static bool _loaded;

    /// <summary>Готовая замороженная кисть или null. Декод и чтение метаданных
    /// EXIF выполняются лениво при первом обращении к кисти; ошибка чтения
    /// запоминается — кисть остаётся null.</summary>
    public static System.Windows.Media.ImageBrush? Brush
    {
        get
        {
            if (_loaded) return _brush;
            // This is set before the attempt, so if an exception that IsImageError rejects escapes
            // the getter, later reads still return null instead of retrying.
            _loaded = true;
            try
            {
                // A missing file is not an error: _brush stays null and nothing is logged.
                if (System.IO.File.Exists(FilePath)) _brush = CreateBrush(ReadImage(FilePath));
            }
            catch (Exception ex) when (IsImageError(ex))
            {
                App.Log(ex);
            }
            return _brush;
        }
    }

    /// <summary>Читает выбранный файл и собирает кисть, и только затем сохраняет
    /// копию в папку настроек и заменяет кэшированную кисть.</summary>
    public static void Set(string path)
    {
        // Исправляем ориентацию фото с камеры ДО сохранения: WPF-код EXIF не
        // учитывает (фото портретного телефона обычно ложится на сторону).
        var img = ReadImage(path);
        // Reading and brush creation come first, so a rejected image throws before the stored copy
        // or the cached brush is touched. If SaveImage then throws, the old brush stays too.
        var b = CreateBrush(img);
        SaveImage(img, FilePath);
        _brush = b;
        _loaded = true;
    }

    /// <summary>
    /// Encodes to a uniquely named temp file in the same folder, then moves it over the target with
    /// overwrite. The target is replaced only after the encode has finished, and a failed encode
    /// leaves the old file in place.
    /// </summary>
    private static void SaveImage(System.Windows.Media.Imaging.BitmapSource image, string path)
    {
        var folder = System.IO.Path.GetDirectoryName(path)!;
        System.IO.Directory.CreateDirectory(folder);
        var tempPath = System.IO.Path.Combine(
            folder, "overlay-background-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // CreateNew fails rather than overwriting if a file with the temp name already exists.
            using (var stream = new System.IO.FileStream(
                tempPath, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write))
            {
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
                encoder.Save(stream);
            }
            System.IO.File.Move(tempPath, path, true);
        }
        finally
        {
            // After a successful move the temp path no longer exists and File.Delete does nothing.
            // After a failure it removes the partial file. Only IO and access errors from this
            // delete are logged and swallowed.
            try { System.IO.File.Delete(tempPath); }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            { App.Log(ex); }
        }
    }

    /// <summary>
    /// File.Delete does not throw for a missing file. Setting _loaded stops the getter from looking
    /// for the file again.
    /// </summary>
    public static void Clear()
    {
        System.IO.File.Delete(FilePath);
        _brush = null;
        _loaded = true;
    }

    /// <summary>
    /// These exception types count as a bad or unreadable image. The Brush getter logs them and
    /// returns; any other exception propagates.
    /// </summary>
    public static bool IsImageError(Exception ex) =>
        ex is System.IO.IOException or UnauthorizedAccessException
            or System.IO.InvalidDataException or FormatException
            or NotSupportedException or ArgumentException
            or InvalidOperationException or System.Runtime.InteropServices.COMException;

    private static System.Windows.Media.Imaging.BitmapSource ReadImage(string path)
    {
        using var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
        // Rejects files over 32 MiB (33,554,432 bytes) before any decoding.
        if (stream.Length > 32L * 1024 * 1024)
            throw new System.IO.InvalidDataException();
        // With delayed creation and no caching, the format, first-frame size and metadata can be
        // checked before the full decode further down.
        var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(stream,
            System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
            System.Windows.Media.Imaging.BitmapCacheOption.None);
        // Принимаем только JPEG, PNG и BMP.
        if (decoder is not (System.Windows.Media.Imaging.JpegBitmapDecoder
            or System.Windows.Media.Imaging.PngBitmapDecoder
            or System.Windows.Media.Imaging.BmpBitmapDecoder))
            throw new System.IO.InvalidDataException();
        // The first frame must have positive sides and at most 50 million pixels: 8000×6000 (48
        // million) passes, 10000×6000 (60 million) is rejected. The long product keeps large sides
        // from overflowing int.
        if (decoder.Frames.Count == 0 ||
            decoder.Frames[0] is not { PixelWidth: > 0, PixelHeight: > 0 } frame ||
            (long)frame.PixelWidth * frame.PixelHeight > 50_000_000)
            throw new System.IO.InvalidDataException();
        // EXIF читаем в кадре и поворачиваем собственной трансформацией, иначе
        // информация ориентации теряется вместе с декодом.
        var orientation = decoder is System.Windows.Media.Imaging.JpegBitmapDecoder
            ? ExifTransform(frame) : null;
        // The decoder has already read from the stream, so it is rewound for BitmapImage to decode
        // from the start.
        stream.Position = 0;
        var img = new System.Windows.Media.Imaging.BitmapImage();
        img.BeginInit();
        img.StreamSource = stream;
        // Потоком владеем мы (using закроет), поэтому OnLoad: декодируем сразу,
        // пока поток ещё открыт.
        img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        // Большая сторона ≤ 1024.
        if (frame.PixelWidth >= frame.PixelHeight && frame.PixelWidth > 1024)
            img.DecodePixelWidth = 1024;
        else if (frame.PixelHeight > 1024)
            img.DecodePixelHeight = 1024;
        img.EndInit();
        // Freezing makes the bitmap read-only and shareable across threads. The rotation below
        // wraps this downscaled bitmap, not the full-size file.
        img.Freeze();
        if (orientation == null) return img;
        var rotated = new System.Windows.Media.Imaging.TransformedBitmap(img, orientation);
        rotated.Freeze();
        return rotated;
    }

    /// <summary>Трансформация по EXIF Orientation (0x0112) или null, если
    /// вращать не нужно.</summary>
    private static System.Windows.Media.Transform? ExifTransform(
        System.Windows.Media.Imaging.BitmapFrame frame)
    {
        if (frame.Metadata is not System.Windows.Media.Imaging.BitmapMetadata md ||
            !md.ContainsQuery("/app1/ifd/{ushort=274}")) return null;
        var value = md.GetQuery("/app1/ifd/{ushort=274}");
        // Values 2 and 4 mirror horizontally and vertically. 3, 6 and 8 rotate by 180, 90 and 270
        // degrees. 5 swaps x and y, and 7 maps (x, y) to (-y, -x). A value of 1, any other number,
        // or a value that is not a ushort gives null.
        return value is ushort o ? o switch
        {
            2 => new System.Windows.Media.ScaleTransform(-1, 1),
            3 => new System.Windows.Media.RotateTransform(180),
            4 => new System.Windows.Media.ScaleTransform(1, -1),
            5 => new System.Windows.Media.MatrixTransform(0, 1, 1, 0, 0, 0),
            6 => new System.Windows.Media.RotateTransform(90),
            7 => new System.Windows.Media.MatrixTransform(0, -1, -1, 0, 0, 0),
            8 => new System.Windows.Media.RotateTransform(270),
            _ => null,
        } : null;
    }

    private static System.Windows.Media.ImageBrush CreateBrush(
        System.Windows.Media.Imaging.BitmapSource image)
    {
        var b = new System.Windows.Media.ImageBrush(image);
        // UniformToFill заполняет область без искажения пропорций, лишнее обрезается.
        b.Stretch = System.Windows.Media.Stretch.UniformToFill;
        // Frozen like the bitmap, so the single cached brush can be shared.
        b.Freeze();
        return b;
    }
}

/// <summary>Именованный набор настроек (Pro).</summary>
public sealed class UserPreset
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Mode and these six sections are what a user preset carries. Presets copies only their shown
    /// bool flags, pairing the sections by position with those of AppSettings.
    /// </summary>
    public OverlayMode Mode { get; set; }
    public FpsSettings Fps { get; set; } = new();
    public GpuSettings Gpu { get; set; } = new();
    public CpuSettings Cpu { get; set; } = new();
    public RamSettings Ram { get; set; } = new();
    public StatsSettings Stats { get; set; } = new();
    public GraphSettings Graph { get; set; } = new();
}

/// <summary>Привязка процесса игры к пресету.</summary>
public sealed class GameProfile
{
    public string Exe { get; set; } = "";
    /// <summary>Имя пресета.</summary>
    public string Preset { get; set; } = "";
}

/// <summary>
/// Every bool here except ColorByValue and DropAlert is a metric that presets switch on or off.
/// </summary>
public sealed class FpsSettings
{
    public bool Show { get; set; } = true;
    public bool Fps { get; set; } = true;
    public bool Avg { get; set; } = true;
    public bool Low1 { get; set; } = true;
    public bool Low01 { get; set; } = true;
    public bool Latency { get; set; } = true;
    public bool ApiRes { get; set; }
    public bool Process { get; set; } = true;
    public string TextColor { get; set; } = "#FFFFFF";
    public string ValueColor { get; set; } = "#FF8A2A";
    public bool ColorByValue { get; set; }

    /// <summary>Пороги цвета FPS: нижний и верхний.</summary>
    public int FpsLow { get; set; } = 60;
    public int FpsHigh { get; set; } = 120;
    /// <summary>Порог алерта о падении FPS.</summary>
    public int DropBelow { get; set; } = 60;
    /// <summary>Алерт о падении FPS ниже цели.</summary>
    public bool DropAlert { get; set; }
    public void Clamp()
    {
        DropBelow = AppSettings.Clamp(DropBelow, 10, 300);
        FpsLow = AppSettings.Clamp(FpsLow, 10, 400);
        // FpsHigh is clamped after FpsLow so it stays at least 5 above it: FpsLow 450 becomes 400,
        // and then FpsHigh 100 becomes 405.
        FpsHigh = AppSettings.Clamp(FpsHigh, FpsLow + 5, 500);
    }
}

/// <summary>
/// Presets switch every bool here except LoadColoring.
/// </summary>
public sealed class GpuSettings
{
    public bool Show { get; set; } = true;
    public bool Load { get; set; } = true;
    public bool Temp { get; set; } = true;
    public bool Clock { get; set; } = true;
    public bool Power { get; set; } = true;
    public bool MemClock { get; set; } = true;
    public bool Vram { get; set; } = true;
    public string HeaderColor { get; set; } = "#3DDC84";
    public string LabelColor { get; set; } = "#D6D9DE";
    public string ValueColor { get; set; } = "#3DDC84";
    public bool Voltage { get; set; }
    public bool FanRpm { get; set; }
    public bool FanPct { get; set; }
    public bool Hotspot { get; set; }
    public bool MemTemp { get; set; }
    public bool LoadColoring { get; set; }
    /// <summary>Пороги цвета температуры (Pro): warn — жёлтый, crit — красный.</summary>
    public int TempWarn { get; set; } = 75;
    public int TempCrit { get; set; } = 85;
    /// <summary>Своё имя строки (Pro). Пусто — обычное имя железа.</summary>
    public string CustomName { get; set; } = "";
    public void Clamp()
    {
        TempWarn = AppSettings.Clamp(TempWarn, 40, 114);
        // TempCrit is clamped after TempWarn so it stays above it. Because TempWarn tops out at
        // 114, TempCrit's range is never empty: TempWarn 120 becomes 114 and TempCrit is then
        // forced to 115.
        TempCrit = AppSettings.Clamp(TempCrit, TempWarn + 1, 115);
        CustomName ??= "";
    }
}

public sealed class CpuSettings
{
    public bool Show { get; set; } = true;
    public bool Load { get; set; } = true;
    public bool Temp { get; set; } = true;
    public bool Clock { get; set; } = true;
    public bool Power { get; set; } = true;
    public string HeaderColor { get; set; } = "#4EA3FF";
    public string LabelColor { get; set; } = "#D6D9DE";
    public string ValueColor { get; set; } = "#4EA3FF";
    public bool FanRpm { get; set; }
    public bool FanPct { get; set; }
    public bool CcdTemps { get; set; }
    public bool EffClock { get; set; }
    public string GraphColor { get; set; } = "#4EA3FF";
    public bool CoreLoadGraph { get; set; }
    public bool CoreClocks { get; set; }
    public bool LoadColoring { get; set; }
    /// <summary>Пороги цвета температуры (Pro): warn — жёлтый, crit — красный.</summary>
    public int TempWarn { get; set; } = 75;
    public int TempCrit { get; set; } = 85;
    /// <summary>Своё имя строки (Pro). Пусто — обычное имя железа.</summary>
    public string CustomName { get; set; } = "";
    public void Clamp()
    {
        TempWarn = AppSettings.Clamp(TempWarn, 40, 114);
        // Same order as the GPU section, so TempCrit always ends at least one degree above
        // TempWarn.
        TempCrit = AppSettings.Clamp(TempCrit, TempWarn + 1, 115);
        CustomName ??= "";
    }
}

/// <summary>
/// Has no Clamp; Normalize only replaces the section when it is null. All its bools are
/// preset-controlled metrics.
/// </summary>
public sealed class RamSettings
{
    public bool Show { get; set; } = true;
    public bool Used { get; set; } = true;
    public bool Load { get; set; } = true;
    public bool Speed { get; set; } = true;
    public string HeaderColor { get; set; } = "#B48CFF";
    public string LabelColor { get; set; } = "#D6D9DE";
    public string ValueColor { get; set; } = "#B48CFF";
    public bool DimmTemps { get; set; }
    public MemFormat Format { get; set; }
}

/// <summary>
/// Show defaults to false, so the preset that copies the defaults leaves this section hidden.
/// Presets do not change SaveReports or SyncHistory.
/// </summary>
public sealed class StatsSettings
{
    public bool Show { get; set; }
    public bool GpuTemp { get; set; } = true;
    public bool CpuTemp { get; set; } = true;
    public bool GpuPower { get; set; } = true;
    public bool CpuPower { get; set; } = true;
    public bool Hotspot { get; set; }
    /// <summary>Сохранять отчёты.</summary>
    public bool SaveReports { get; set; } = true;
    /// <summary>Минимальная длительность для отчёта, в секундах.</summary>
    public int ReportMinSeconds { get; set; } = 60;
    /// <summary>Длительность бенчмарка в секундах: 30, 60 или 120.</summary>
    public int BenchSeconds { get; set; } = 60;
    public bool StutterDetector { get; set; }
    public bool SyncHistory { get; set; }
    public void Clamp()
    {
        // Only three durations are valid; any other value, for example 90, resets to 60.
        if (BenchSeconds != 30 && BenchSeconds != 60 && BenchSeconds != 120)
            BenchSeconds = 60;
    }
}

/// <summary>
/// Show is the only bool presets change here, since ShowFrameTime is excluded.
/// </summary>
public sealed class GraphSettings
{
    public bool Show { get; set; } = true;
    public int Height { get; set; } = 50;
    public int FillOpacity { get; set; } = 45;
    public string Color { get; set; } = "#FF4D4D";
    public string BgColor { get; set; } = "#14FFFFFF";
    /// <summary>Верх шкалы графика времени кадра (ms).</summary>
    public int MaxFrameTime { get; set; } = 50;
    /// <summary>Показывать подпись времени кадра.</summary>
    public bool ShowFrameTime { get; set; } = true;
    public void Clamp()
    {
        // For example, a stored Height of 500 becomes 200, and a MaxFrameTime of 5 becomes 10.
        Height = AppSettings.Clamp(Height, 20, 200);
        FillOpacity = AppSettings.Clamp(FillOpacity, 0, 100);
        MaxFrameTime = AppSettings.Clamp(MaxFrameTime, 10, 200);
    }
}
