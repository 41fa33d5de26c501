using AcMonitor.Monitoring;

namespace AcMonitor.Overlay;

/// <summary>
/// Показания для оверлея: App заполняет их на каждом тике, OverlayRenderer только читает.
/// </summary>
public sealed class OverlayData
{
    // Самая широкая панель: 210 px × ширина 200 % × масштаб 200 % — около 800 точек графика.
    private const int GraphCapacity = 1024;

    /// <summary>Короткое сообщение над оверлеем (бенчмарк, просадка, проблема); "" — нет.</summary>
    public string Toast = "";
    public string Process = "";
    public string Resolution = "";
    /// <summary>Тип генерации кадров (DLSS FG, FSR FG…), "" — генерации нет.</summary>
    public string FgType = "";
    public FpsMetrics Fps;
    public HwSnapshot Hw = new();
    public SessionStats Stats = new();
    /// <summary>Времена кадров (мс) для графика; заполнено Fps.GraphCount точек.</summary>
    public float[] Graph = new float[GraphCapacity];
    /// <summary>Отметки статтеров для тех же точек графика.</summary>
    public bool[] GraphStutter = new bool[GraphCapacity];
    /// <summary>Мигание FPS красным после резкой просадки.</summary>
    public bool FpsAlert;
}

/// <summary>Минимумы и максимумы датчиков за сессию (блок «Мин / Макс»). NaN — значений ещё не было.</summary>
public sealed class SessionStats
{
    public double GpuTempMin = double.NaN, GpuTempMax = double.NaN;
    public double CpuTempMin = double.NaN, CpuTempMax = double.NaN;
    public double HotMin = double.NaN, HotMax = double.NaN;
    public double GpuPowMin = double.NaN, GpuPowMax = double.NaN;
    public double CpuPowMin = double.NaN, CpuPowMax = double.NaN;

    /// <summary>Учитывает свежий снимок датчиков; отсутствующие показания (NaN) пропускаются.</summary>
    public void Update(HwSnapshot hw)
    {
        Track(hw.GpuTemp, ref GpuTempMin, ref GpuTempMax);
        Track(hw.CpuTemp, ref CpuTempMin, ref CpuTempMax);
        Track(hw.GpuHotspot, ref HotMin, ref HotMax);
        Track(hw.GpuPower, ref GpuPowMin, ref GpuPowMax);
        Track(hw.CpuPower, ref CpuPowMin, ref CpuPowMax);
    }

    /// <summary>Сброс статистики (горячая клавиша / пункт трея).</summary>
    public void Reset()
    {
        GpuTempMin = GpuTempMax = CpuTempMin = CpuTempMax = double.NaN;
        HotMin = HotMax = GpuPowMin = GpuPowMax = CpuPowMin = CpuPowMax = double.NaN;
    }

    private static void Track(double v, ref double min, ref double max)
    {
        if (double.IsNaN(v)) return;
        if (double.IsNaN(min) || v < min) min = v;
        if (double.IsNaN(max) || v > max) max = v;
    }
}
