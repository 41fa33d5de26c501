/*
 * Serializable summary of one recorded session or benchmark: timings, frame statistics, device
 * peaks and a per-point series. HistorySync builds its upload document from it, rejecting a Start
 * before 2000 or a Seconds outside 0–604800.
 */
using System.Text.Json.Serialization;

namespace AcMonitor.Monitoring;

public sealed class SessionRecord
{
    public string FilePath = null!;
    public DateTime Start { get; set; }
    public double Seconds { get; set; }
    public string Kind { get; set; } = "session";
    public string Game { get; set; } = "";
    public double Avg { get; set; } = -1;
    public double Low1 { get; set; } = -1;
    public double Low01 { get; set; } = -1;
    public double Worst { get; set; } = -1;
    public double Real { get; set; } = -1;
    public string Fg { get; set; } = "";
    // Peak temperatures over the session and the average load of both devices.
    public double GpuTempMax { get; set; } = -1;
    public double CpuTempMax { get; set; } = -1;
    public double GpuLoadAvg { get; set; } = -1;
    public double CpuLoadAvg { get; set; } = -1;
    public string GpuName { get; set; } = "";
    public string CpuName { get; set; } = "";
    public int Stutters { get; set; }
    public string Grade { get; set; } = "";
    public string Report { get; set; } = "";
    /// <summary>
    /// HistorySync reads element 1 of each point as the charted value and skips points with fewer
    /// than two elements.
    /// </summary>
    public List<float[]> Points { get; set; } = [];
    public List<string> Problems { get; set; } = [];
    /// <summary>
    /// A null note is left out of the written JSON rather than written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BenchmarkNote { get; set; }
    public Dictionary<string, int>? ProblemSeconds { get; set; }
}
