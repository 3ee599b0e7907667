using Avalonia;
using Avalonia.Headless;
using System.Runtime.CompilerServices;
using MX36App;

[assembly: AvaloniaTestApplication(typeof(MX36App.Tests.TestSetup))]
// Every test that talks to a stand-in uses its fixed port, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MX36App.Tests;

public static class TestSetup
{
    /// <summary>Where settings and licence state go in the tests: a fresh folder, never the real user's.</summary>
    public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "mx36-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void PointAppDataAtTempFolder() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", DataFolder);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Lets the UI dispatcher run until the condition holds or the time runs out.</summary>
    public static async Task<bool> WaitUntil(Func<bool> condition, int timeoutMs = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > end) return false;
            await Task.Delay(20);
        }
        return true;
    }
}
