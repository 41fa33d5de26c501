/*
 * Holds one reading of GPU, CPU, memory and disk sensors in plain fields. Numbers start as NaN for
 * unknown and arrays as the shared Empty, and ProblemDetector reads nothing until Ready is set.
 */
namespace AcMonitor.Monitoring;

public sealed class HwSnapshot
{
    /// <summary>
    /// A single zero-length array shared by every snapshot as the default for the per-core, per-CCD
    /// and per-DIMM readings.
    /// </summary>
    public static readonly double[] Empty = [];

    public string GpuName = "";
    public bool CpuSensorsLimited;
    public bool Ready;
    public double GpuLoad = double.NaN, GpuTemp = double.NaN, GpuHotspot = double.NaN, GpuMemTemp = double.NaN;
    public double GpuClock = double.NaN, GpuMemClock = double.NaN, GpuVoltage = double.NaN, GpuPower = double.NaN;
    public double GpuFanRpm = double.NaN, GpuFanPct = double.NaN;
    public double VramUsedMb = double.NaN, VramTotalMb = double.NaN;
    public string CpuName = "";
    public double CpuLoad = double.NaN, CpuTemp = double.NaN, CpuClock = double.NaN, CpuEffClock = double.NaN;
    public double CpuPower = double.NaN, CpuFanRpm = double.NaN, CpuFanPct = double.NaN;
    public double[] CcdTemps = Empty;
    public double[] CoreLoads = Empty, CoreClocks = Empty;
    public double RamUsedMb = double.NaN, RamTotalMb = double.NaN, RamInstalledMb = double.NaN;
    public double RamLoad = double.NaN, RamSpeed = double.NaN;
    public double[] DimmTemps = Empty;
    public double DiskTempMax = double.NaN;
    public string DiskName = "";
}
