using System;

namespace AcMonitor.Settings;

public sealed class Preset
{
    public string Name = null!;
    public string Description = null!;
    public Action<AppSettings>? Apply;
}
