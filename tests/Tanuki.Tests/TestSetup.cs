using System.Runtime.CompilerServices;
using Xunit;

// The services share one data folder per test run (AppPaths resolves it once), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tanuki.Tests;

internal static class TestSetup
{
    /// <summary>A data folder of the run's own, and the web stand-in that .ci/run starts (port 8765 unless set).</summary>
    public static readonly string DataDir = Path.Combine(Path.GetTempPath(), "tanuki-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("TANUKI_DATA_DIR", DataDir);
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TANUKI_WEB_STANDIN")))
            Environment.SetEnvironmentVariable("TANUKI_WEB_STANDIN", "http://127.0.0.1:8765");
    }
}
