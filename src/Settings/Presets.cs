/*
 * Applies named display presets to AppSettings by switching the boolean metric flags of the six
 * sections through reflection. Positions, colors, thresholds and behaviour flags are left alone.
 * Every built-in and line preset first calls Clear, which sets the overlay mode and turns every
 * shown flag off, then calls On for the sections and metrics it wants. All builds one ordered
 * list: Builtin, then Lines, then, when Edition.IsPro is true, wrappers around the user's saved
 * presets. Names, indices and lookups all go through that list, and ApplyNamed records the chosen
 * name in LastPreset.
 */
using System;
using System.Reflection;

namespace AcMonitor.Settings;

/// <summary>
/// Every preset built in this file sets Apply, and ApplyNamed calls it without a null check; the
/// wrappers made for user presets leave Description null.
/// </summary>
public sealed class Preset
{
    public string Name = null!;
    public string Description = null!;
    public Action<AppSettings>? Apply;
}

/// <summary>Готовые пресеты, пресеты строки и (в Pro) свои пресеты пользователя.
/// Пресет меняет только состав показателей и режим оверлея: положение, масштаб, шрифт и цвета не трогает.</summary>
public static class Presets
{
    public const string LinePrefix = "Строка — ";

    /// <summary>
    /// The third entry copies the shown flags of a fresh AppSettings, so it follows the class
    /// defaults; for example, Stats stays hidden because StatsSettings.Show defaults to false.
    /// </summary>
    public static readonly Preset[] Builtin =
    {
        new() { Name = "Только FPS", Description = "Одна большая цифра FPS — ничего лишнего",
                Apply = s => { Clear(s, OverlayMode.Full); On(s.Fps, "Fps"); } },
        new() { Name = "Минимальный", Description = "FPS, 1% Low и температуры с загрузкой GPU/CPU",
                Apply = s => { Clear(s, OverlayMode.Full); On(s.Fps, "Fps Low1"); On(s.Gpu, "Load Temp"); On(s.Cpu, "Load Temp"); } },
        new() { Name = "Стандартный", Description = "Сбалансированный набор на каждый день",
                Apply = s => { Clear(s, OverlayMode.Full); Copy(Sections(s), Sections(new AppSettings())); } },
        new() { Name = "Подробный", Description = "Все датчики, ядра, статистика и график",
                Apply = s => { Clear(s, OverlayMode.Full); Copy(Sections(s), null, true); } },
        new() { Name = "FPS+", Description = "FPS, провалы, статтеры, мин/макс и график кадров",
                Apply = s => { Clear(s, OverlayMode.Full); On(s.Fps, FpsDetails); On(s.Stats, "GpuTemp CpuTemp GpuPower CpuPower StutterDetector"); On(s.Graph, ""); } },
        new() { Name = "Строка", Description = "Всё главное в одну компактную строку",
                Apply = s => { Clear(s, OverlayMode.Line); On(s.Fps, "Fps Low1"); On(s.Gpu, "Load Temp"); On(s.Cpu, "Load Temp"); On(s.Ram, "Used"); } },
    };

    /// <summary>Состав строки: от одного FPS до полной детализации.</summary>
    public static readonly Preset[] Lines =
    {
        new() { Name = LinePrefix + "Только FPS", Description = "Только значение частоты кадров",
                Apply = s => { Clear(s, OverlayMode.Line); On(s.Fps, "Fps"); } },
        new() { Name = LinePrefix + "Минимальный", Description = "Частота кадров с детализацией",
                Apply = s => { Clear(s, OverlayMode.Line); On(s.Fps, FpsDetails); } },
        new() { Name = LinePrefix + "Стандартный", Description = "Частота кадров с детализацией, загруженность ЦП и ГП",
                Apply = s => { Clear(s, OverlayMode.Line); On(s.Fps, FpsDetails); On(s.Gpu, "Load"); On(s.Cpu, "Load"); } },
        new() { Name = LinePrefix + "Подробный", Description = "Частота кадров, загруженность ЦП, ГП и ОП с детализацией",
                Apply = s => { Clear(s, OverlayMode.Line); On(s.Fps, FpsDetails); On(s.Gpu, "Load Temp Clock Power Vram"); On(s.Cpu, "Load Temp Clock Power"); On(s.Ram, "Used Load"); } },
    };

    private const string FpsDetails = "Fps Avg Low1 Low01 Latency";

    // Флаги разделов, которые не показатели, а поведение: их пресет не меняет.
    private static readonly string[] NotShown = { "ColorByValue", "DropAlert", "LoadColoring", "SaveReports", "SyncHistory", "ShowFrameTime" };

    /// <summary>
    /// Only writable bool properties count as metrics, so colors, numbers and enums are never
    /// touched. GraphSettings ends up with Show as its only shown flag.
    /// </summary>
    private static IEnumerable<PropertyInfo> Shown(object section) => section.GetType().GetProperties()
        .Where(p => p.PropertyType == typeof(bool) && p.CanWrite && !NotShown.Contains(p.Name));

    /// <summary>
    /// Both overloads list the sections in the same order, because Copy pairs them by index and
    /// reads a property found on one object from the other.
    /// </summary>
    private static object[] Sections(AppSettings s) => new object[] { s.Fps, s.Gpu, s.Cpu, s.Ram, s.Stats, s.Graph };
    private static object[] Sections(UserPreset p) => new object[] { p.Fps, p.Gpu, p.Cpu, p.Ram, p.Stats, p.Graph };

    /// <summary>Показатели из <paramref name="from"/>, а без него — все равны <paramref name="all"/>.</summary>
    private static void Copy(object[] to, object[]? from, bool all = false)
    {
        // When from is null, every shown flag becomes all. Otherwise each flag is copied from the
        // section at the same index, and a null section in from also falls back to all.
        for (int i = 0; i < to.Length; i++)
            foreach (var p in Shown(to[i]))
                p.SetValue(to[i], from?[i] is { } f ? p.GetValue(f) : all);
    }

    private static void Clear(AppSettings s, OverlayMode mode)
    {
        s.General.Mode = mode;
        Copy(Sections(s), null);
    }

    /// <summary>Включить раздел и перечисленные в нём показатели.</summary>
    private static void On(object section, string names)
    {
        // An empty names string splits into one empty entry that matches no property, so
        // On(s.Graph, "") only sets Show. Unknown names are ignored without error.
        var list = names.Split(' ');
        foreach (var p in Shown(section))
            if (p.Name == "Show" || list.Contains(p.Name)) p.SetValue(section, true);
    }

    /// <summary>
    /// The list is rebuilt on every call, so added or removed user presets show up at once. A user
    /// preset that reuses a built-in name is never applied, because FirstOrDefault in ApplyNamed
    /// returns the earlier built-in entry.
    /// </summary>
    private static IEnumerable<Preset> All(AppSettings s) => Builtin.Concat(Lines).Concat(Edition.IsPro
        ? s.UserPresets.Select(u => new Preset { Name = u.Name, Apply = t => { t.General.Mode = u.Mode; Copy(Sections(t), Sections(u)); } })
        : Enumerable.Empty<Preset>());

    public static List<string> AllNames(AppSettings s) => All(s).Select(p => p.Name).ToList();

    /// <summary>Имя для показа: готовые переводятся, свои — как есть.</summary>
    public static string Display(string name)
    {
        if (Builtin.Any(p => p.Name == name)) return L.T(name);
        if (Lines.Any(p => p.Name == name)) return L.T(LinePrefix) + L.T(name.Substring(LinePrefix.Length));
        return name;
    }

    public static int IndexOf(AppSettings s, string name) => AllNames(s).IndexOf(name);

    public static bool ApplyNamed(AppSettings s, string name)
    {
        var p = All(s).FirstOrDefault(x => x.Name == name);
        if (p == null) return false;
        p.Apply!(s);
        s.General.LastPreset = p.Name;
        return true;
    }

    /// <summary>Пресет по номеру в общем списке (по кругу); возвращает его имя.</summary>
    public static string ApplyByIndex(AppSettings s, int i)
    {
        var names = AllNames(s);
        // Wraps any index into range, including negatives. With ten names (six built-in, four
        // line) and no user presets, i = -1 gives (-1 % 10 + 10) % 10 = 9, the last entry, and i =
        // 10 gives 0. The count is never zero because Builtin is fixed.
        string name = names[(i % names.Count + names.Count) % names.Count];
        ApplyNamed(s, name);
        return name;
    }
}
