using System.Runtime.CompilerServices;

// The game keeps its state in statics (GameState, the clock, the services), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WelneLia.Tests;

static class TestEnvironment
{
    /// <summary>
    /// Saves, preferences and the session file go under the user's data folders: the tests get
    /// their own, and send no first-open record.
    /// </summary>
    [ModuleInitializer]
    internal static void Isolate()
    {
        string root = Path.Combine(Path.GetTempPath(), "welnelia-tests-" + Environment.ProcessId);
        // GetFolderPath answers "" for a folder that doesn't exist, so both are made first.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);
        Environment.SetEnvironmentVariable("TELNELIN_ANALYTICS", "0");
    }
}
