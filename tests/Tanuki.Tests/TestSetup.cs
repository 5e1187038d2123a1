using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Xunit;

// The services share one data folder per test run (AppPaths resolves it once), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// Avalonia tests run on the app itself (its resources and theme), drawn with Skia so that images really decode.
[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Tanuki.Tests.TestSetup))]

namespace Tanuki.Tests;

public static class TestSetup
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>A data folder of the run's own, and the web stand-in that .ci/run starts (port 8765 unless set).</summary>
    public static readonly string DataDir = Path.Combine(Path.GetTempPath(), "tanuki-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("TANUKI_DATA_DIR", DataDir);
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TANUKI_WEB_STANDIN")))
            Environment.SetEnvironmentVariable("TANUKI_WEB_STANDIN", "http://127.0.0.1:8765");
    }

    /// <summary>A 1x1 PNG.</summary>
    public static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    /// <summary>Waits for a condition the app reaches asynchronously; fails after `seconds`.</summary>
    public static async Task Until(Func<bool> done, int seconds = 60)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(20))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }
}
