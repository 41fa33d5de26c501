using System.Globalization;
using System.Text.RegularExpressions;
using AcMonitor.Settings;

namespace AcMonitor.Monitoring;

/// <summary>Форматирование показаний для оверлея. Нет данных (NaN) — «—».</summary>
public static class Format
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    const string None = "—";

    /// <summary>Число пригодно к показу: не NaN и не бесконечность.</summary>
    public static bool Ok(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

    /// <summary>
    /// Numbers use the invariant culture, so the decimal separator is always "." whatever the UI
    /// locale.
    /// </summary>
    public static string Int(double v) => Ok(v) ? Math.Round(v).ToString("0", Inv) : None;
    public static string Ms(double v) => Ok(v) ? v.ToString("0.0", Inv) + L.T(" мс") : None;
    public static string Pct(double v) => Ok(v) ? Math.Round(v).ToString("0", Inv) + " %" : None;
    public static string Volts(double v) => Ok(v) ? v.ToString("0.000", Inv) + L.T(" В") : None;
    public static string Watts(double v) => Ok(v) ? Math.Round(v).ToString("0", Inv) + L.T(" Вт") : None;
    public static string Rpm(double v) => Ok(v) ? Math.Round(v).ToString("0", Inv) + L.T(" об/мин") : None;

    /// <summary>Температура в единицах из настроек (датчики дают °C).</summary>
    public static double TempValue(double c, GeneralSettings g) => g.TempUnit == TempUnit.Fahrenheit ? c * 9.0 / 5.0 + 32.0 : c;

    public static string Temp(double c, GeneralSettings g) =>
        Ok(c) ? Math.Round(TempValue(c, g)).ToString("0", Inv) + (g.TempUnit == TempUnit.Fahrenheit ? " °F" : " °C") : None;

    public static string Freq(double mhz, GeneralSettings g)
    {
        if (!Ok(mhz)) return None;
        // Example: 4750 MHz gives "4.75" in GHz mode and "4750" in MHz mode.
        return g.FreqUnit == FreqUnit.GHz
            ? (mhz / 1000.0).ToString("0.00", Inv) + L.T(" ГГц")
            : Math.Round(mhz).ToString("0", Inv) + L.T(" МГц");
    }

    /// <summary>Занято / всего (или только занято); нет объёма — только занято.</summary>
    public static string Mem(double usedMb, double totalMb, GeneralSettings g, bool usedOnly)
    {
        if (!Ok(usedMb)) return None;
        // The total is shown only when it is finite and positive; a zero total from a sensor would
        // be meaningless.
        bool total = !usedOnly && Ok(totalMb) && totalMb > 0;
        if (g.MemUnit == MemUnit.MB)
            return Math.Round(usedMb).ToString("0", Inv) + (total ? " / " + Math.Round(totalMb).ToString("0", Inv) : "") + L.T(" МБ");
        // In GB, used keeps one decimal and total is rounded. Example: 6144 of 16384 MB gives "6.0
        // / 16".
        return (usedMb / 1024.0).ToString("0.0", Inv) + (total ? " / " + Math.Round(totalMb / 1024.0).ToString("0", Inv) : "") + L.T(" ГБ");
    }

    // Марки и служебные слова в названиях устройств: «NVIDIA GeForce RTX 4070» → «RTX 4070»,
    // «AMD Ryzen 7 5800X3D 8-Core Processor» → «Ryzen 7 5800X3D», «12th Gen Intel(R) Core(TM) i7-12700K» → «Core i7-12700K».
    static readonly Regex Noise = new(
        @"\((?:R|TM|C)\)|®|™|\b(?:NVIDIA|GeForce|AMD|Intel|Processor|CPU|\d+th Gen|\d+-Cores?)\b|\bwith Radeon Graphics\b|@.*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Название блока: своё из настроек, иначе имя устройства без марки; "" — пусть вызывающий подставит своё.</summary>
    public static string ShortName(string hardwareName, string customName)
    {
        if (!string.IsNullOrWhiteSpace(customName)) return customName.Trim();
        if (string.IsNullOrWhiteSpace(hardwareName)) return "";
        // Removed words become spaces, then runs of whitespace collapse to one.
        string s = Regex.Replace(Noise.Replace(hardwareName, " "), @"\s+", " ").Trim();
        // If stripping leaves nothing, such as a name made only of brand words, the trimmed raw
        // name is used.
        return s.Length > 0 ? s : hardwareName.Trim();
    }
}
