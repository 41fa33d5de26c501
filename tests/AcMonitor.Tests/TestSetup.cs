using System.Runtime.CompilerServices;

// Many product classes keep process-wide state (settings, language, licence): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AcMonitor.Tests;

internal static class TestSetup
{
    /// <summary>
    /// The process id in the name keeps concurrent test runs apart.
    /// </summary>
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "acmonitor-tests-" + Environment.ProcessId);

    // The product writes under the user's folders: point them at a fresh temporary folder first.
    [ModuleInitializer]
    internal static void Init()
    {
        // GetFolderPath gives "" for a folder that does not exist yet: create them.
        Environment.SetEnvironmentVariable("HOME", Home);
        // No test reaches the real account server: by default it is a closed port on this machine.
        Environment.SetEnvironmentVariable("ACMONITOR_SERVER", "http://127.0.0.1:1");
        // Module initialization runs before any test, so the product only ever sees these folders.
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
        // On Linux, LocalApplicationData and ApplicationData follow XDG_DATA_HOME and
        // XDG_CONFIG_HOME.
        foreach (var (name, sub) in new[] { ("XDG_DATA_HOME", "data"), ("XDG_CONFIG_HOME", "config") })
            Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(Home, sub)).FullName);
    }
}
