// Stand-in for LibreHardwareMonitorLib (namespace LibreHardwareMonitor.Hardware).
// The real package is not served by this project's NuGet registry, and it reads sensor
// chips (CPU, GPU, motherboard, memory, drives) through a kernel driver: a device that
// cannot be had here. This stand-in holds only what AcMonitor's HardwareService uses and
// finds no hardware: after Open() the Hardware list is empty, so every sensor reads "—".
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Cpu, GpuNvidia, GpuAmd, GpuIntel, Motherboard, Memory, Storage }

public enum SensorType { Voltage, Clock, Temperature, Load, Fan, Control, Power, SmallData }

public interface ISensor
{
    SensorType SensorType { get; }
    string Name { get; }
    float? Value { get; }
}

public interface IHardware
{
    HardwareType HardwareType { get; }
    string Name { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

public class Computer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }

    /// <summary>Found devices: none, there is no driver to read them through.</summary>
    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    public void Open() { }
    public void Close() { }
}
