using System.Runtime.CompilerServices;

// Many product classes keep process-wide state (settings, language, licence): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AcMonitor.Tests;

internal static class TestSetup
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "acmonitor-tests-" + Environment.ProcessId);

    // The product writes under the user's folders: point them at a fresh temporary folder first.
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
    }
}
