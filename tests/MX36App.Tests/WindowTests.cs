/*
 * Checks persisted settings and a window's displayed text in headless Avalonia. The settings tests
 * work on a settings.json under TestSetup.DataFolder. Because a new MainWindowViewModel loads its
 * settings from that file, creating a second one shows what the first one saved.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using MX36App.Models;
using MX36App.ViewModels;
using MX36App.Views;

namespace MX36App.Tests;

public class WindowTests
{
    /// <summary>
    /// Lives under DataFolder because TestSetup points XDG_CONFIG_HOME there before any test runs.
    /// </summary>
    private static string SettingsFile => Path.Combine(TestSetup.DataFolder, "MX36Suite", "settings.json");

    [AvaloniaFact]
    public void ChoicesSavedOnCloseComeBackAtTheNextStart()
    {
        // Deleting the file first keeps choices saved by an earlier test from leaking into this
        // one.
        if (File.Exists(SettingsFile)) File.Delete(SettingsFile);
        var vm = new MainWindowViewModel();
        var window = new ViewOptionsWindow(vm.Metering, vm.Settings);
        window.Show();

        vm.Metering.ShowMicInMeter = false;
        vm.Metering.ShowLineInControls = false;
        window.FindControl<CheckBox>("CheckForUpdatesBox")!.IsChecked = false;
        // Raising Click on the Close button runs the same path as a user click, which is where the
        // choices get saved.
        window.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Close")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        var next = new MainWindowViewModel();
        Assert.False(next.Settings.CheckForUpdates);
        Assert.False(next.Metering.ShowMicInMeter);
        Assert.False(next.Metering.ShowLineInControls);
        // Options the test never touched must still load as true.
        Assert.True(next.Metering.ShowDanteAuxMeter && next.Metering.ShowMicControls);
    }

    [Fact]
    public void AnUnreadableSettingsFileLoadsTheDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        // Invalid JSON must make Load return defaults instead of throwing.
        File.WriteAllText(SettingsFile, "{ broken");

        var settings = AppSettings.Load();

        Assert.True(settings.CheckForUpdates && settings.ShowMicInMeter && settings.ShowLineInControls);
        Assert.Equal(default, settings.LastUpdateCheck);
    }

    [AvaloniaFact]
    public void AboutShowsTheAppVersion()
    {
        var about = new AboutWindow();
        Assert.Equal(new MainWindowViewModel().AppVersion, about.FindControl<TextBlock>("VersionText")!.Text);
    }
}
