using System.Text.Json;
using LicenseServer;
using Microsoft.AspNetCore.Builder;
using MX36App.License;
using MX36App.Models;
using MX36App.ViewModels;

namespace MX36App.Tests;

/// <summary>Runs against the licence server and release feed stand-in, started on a free loopback port.</summary>
public sealed class LicenseAndUpdateTests : IAsyncLifetime
{
    private WebApplication? _standIn;
    private static string MxFolder => Path.Combine(TestSetup.DataFolder, "MX36Suite");

    public async ValueTask InitializeAsync()
    {
        if (Directory.Exists(MxFolder)) Directory.Delete(MxFolder, true);
        _standIn = StandIn.Build(["--urls", "http://127.0.0.1:0"], Path.Combine(AppContext.BaseDirectory, "releases.json"));
        await _standIn.StartAsync();
        var url = _standIn.Urls.First();
        Environment.SetEnvironmentVariable("MX36_LICENSE_URL", url);
        Environment.SetEnvironmentVariable("MX36_RELEASES_URL", url + "/releases.json");
    }

    public async ValueTask DisposeAsync() => await _standIn!.DisposeAsync();

    private static void WriteState(object state)
    {
        Directory.CreateDirectory(MxFolder);
        File.WriteAllText(Path.Combine(MxFolder, "license.json"), JsonSerializer.Serialize(state));
    }

    [Fact]
    public async Task FreshStartIsA3DayTrialAndATrialStarted4DaysAgoHasExpired()
    {
        var fresh = new LicenseManager();
        await fresh.InitializeAsync("1.0.0");
        Assert.Equal(LicenseStatus.Trial, fresh.Status);
        Assert.Equal(3, fresh.TrialDaysRemaining);
        Assert.True(fresh.IsAppAllowed);

        WriteState(new { TrialStart = DateTime.UtcNow.AddDays(-4) });
        var old = new LicenseManager();
        await old.InitializeAsync("1.0.0");
        Assert.Equal(LicenseStatus.TrialExpired, old.Status);
        Assert.False(old.IsAppAllowed);
        Assert.Equal("Trial expired — activation required", new LicenseViewModel(old, "1.0.0").StatusText);
    }

    [Fact]
    public async Task AStoredKeyTheServerDoesNotConfirmGetsAGracePeriodThenExpires()
    {
        WriteState(new { Key = "K", Token = "T", LastVerified = DateTime.UtcNow.AddDays(-2) });
        var recent = new LicenseManager();
        await recent.InitializeAsync("1.0.0");
        Assert.Equal(LicenseStatus.GracePeriod, recent.Status);
        Assert.True(recent.IsAppAllowed);

        WriteState(new { Key = "K", Token = "T", LastVerified = DateTime.UtcNow.AddDays(-8) });
        var stale = new LicenseManager();
        await stale.InitializeAsync("1.0.0");
        Assert.Equal(LicenseStatus.Expired, stale.Status);
        Assert.False(stale.IsAppAllowed);
    }

    [Fact]
    public async Task ActivationShowsTheServersRefusalAndAnEmptyKeyIsRefusedFirst()
    {
        var license = new LicenseManager();
        await license.InitializeAsync("1.0.0");
        var vm = new LicenseViewModel(license, "1.0.0");

        await vm.ActivateCommand.ExecuteAsync(null);
        Assert.Equal("Enter your license key.", vm.ErrorText);

        vm.KeyInput = "MX36-AAAA-BBBB-CCCC-DDDD";
        await vm.ActivateCommand.ExecuteAsync(null);
        Assert.Contains("refuses every request", vm.ErrorText);
        Assert.Equal("MX36-AAAA-BBBB-CCCC-DDDD", vm.KeyInput);
        Assert.Equal(LicenseStatus.Trial, license.Status);
        Assert.True(vm.ShowActivateSection);

        await vm.DeactivateCommand.ExecuteAsync(null);
        Assert.Contains("could not be reached", vm.WarningText);
    }

    [Fact]
    public async Task OfflineLicenceFilesAreRefusedWithTheirReason()
    {
        var license = new LicenseManager();
        await license.InitializeAsync("1.0.0");
        string File(string name, string text)
        {
            var path = Path.Combine(TestSetup.DataFolder, name);
            System.IO.File.WriteAllText(path, text);
            return path;
        }
        string Lic(string hwid, DateTime until) => JsonSerializer.Serialize(new
        {
            key = "MX36-OFFL-INE0-0000-0001", hwid, validUntil = until.ToString("O"),
            signature = Convert.ToBase64String(new byte[64]),
        });

        Assert.Equal("The license file could not be read.", license.ImportOfflineLicense(Path.Combine(TestSetup.DataFolder, "missing.mx36lic")));
        Assert.Equal("The license file is not valid.", license.ImportOfflineLicense(File("bad.mx36lic", "{ not json")));
        Assert.Equal("This license file was made for another machine.",
            license.ImportOfflineLicense(File("other.mx36lic", Lic("00000000000000000000000000000000", DateTime.UtcNow.AddDays(30)))));
        Assert.Equal("This license file has expired.",
            license.ImportOfflineLicense(File("old.mx36lic", Lic(license.Hwid, DateTime.UtcNow.AddDays(-1)))));
        Assert.Equal("The license file's signature is not valid.",
            license.ImportOfflineLicense(File("forged.mx36lic", Lic(license.Hwid, DateTime.UtcNow.AddDays(30)))));
        Assert.Equal(LicenseStatus.Trial, license.Status);
    }

    [Fact]
    public async Task UpdateCheckFindsTheNewerReleaseUnlessOffOrCheckedWithin24Hours()
    {
        var settings = new AppSettings();
        var update = await UpdateChecker.CheckAsync(settings);
        Assert.Equal("1.1.0", update?.Version);
        Assert.True(DateTime.UtcNow - settings.LastUpdateCheck < TimeSpan.FromMinutes(1));
        Assert.Null(await UpdateChecker.CheckAsync(settings));
        Assert.NotNull(await UpdateChecker.CheckAsync(settings, forceCheck: true));

        var off = new AppSettings { CheckForUpdates = false };
        Assert.Null(await UpdateChecker.CheckAsync(off));
        Assert.NotNull(await UpdateChecker.CheckAsync(off, forceCheck: true));
    }
}
