/*
 * Hooks view-model events once a view model is attached, gates startup on the license state and
 * opens each secondary dialog modally over this window. On open it initializes licensing with the
 * app version minus its leading "v", offers activation when the trial has expired, closes the
 * window if the app is still not allowed, and then starts an update check without waiting for it.
 * Scan and connection-loss events from the view model, and the menu clicks, each open a dialog. A
 * device chosen in the scan dialog is stored on the view model before the connect command runs.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using MX36App.Models;
using MX36App.ViewModels;

namespace MX36App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Handlers are added on every change to a MainWindowViewModel and are not removed here, so
        // setting the same view model again would run each handler twice per event.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm)
            {
                vm.ScanStarted      += OnScanStarted;
                vm.ConnectionLost   += OnConnectionLost;
            }
        };
    }

    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (DataContext is not MainWindowViewModel vm) return;

        // TrimStart removes every leading 'v', so "v1.2.0" becomes "1.2.0".
        var version = vm.AppVersion.TrimStart('v');

        await vm.License.InitializeAsync(version);

        // Declining activation in the expired-trial dialog closes the window and skips both the
        // license dialog and the update check.
        if (vm.License.Status == MX36App.License.LicenseStatus.TrialExpired)
        {
            var expired = new TrialExpiredWindow();
            await expired.ShowDialog(this);
            if (!expired.WantToActivate)
            {
                Close();
                return;
            }
        }

        // This is also reached after choosing to activate from the expired-trial dialog, and the
        // window stays open only if the license dialog leaves the app allowed.
        if (!vm.License.IsAppAllowed)
        {
            var w = new LicenseWindow(vm.License, version);
            await w.ShowDialog(this);
            if (!vm.License.IsAppAllowed)
                Close();
        }

        // The task is discarded so startup does not wait on the check, and an exception from it is
        // not observed here.
        _ = CheckForUpdatesAsync();
    }

    private async Task CheckForUpdatesAsync()
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var update = await UpdateChecker.CheckAsync(vm.Settings);
        if (update is null) return;

        // Showing the dialog through the UI dispatcher keeps it on the UI thread wherever the
        // check resumed.
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var win = new UpdateNotificationWindow(update, vm.Settings);
            await win.ShowDialog(this);
        });
    }

    private async void OnScanStarted()
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var picker = new DevicePickerWindow(vm);
        await picker.ShowDialog(this);

        // A null selection means the picker closed without a choice, and no connection is
        // attempted.
        if (picker.SelectedIp is not null)
        {
            vm.SelectedIp = picker.SelectedIp;
            await vm.ConnectCommand.ExecuteAsync(null);
        }
    }

    private async void OnConnectionLost(string ip)
    {
        await new ConnectionLostWindow(ip).ShowDialog(this);
    }

    private async void ViewOptions_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
            await new ViewOptionsWindow(vm.Metering, vm.Settings).ShowDialog(this);
    }

    private async void CheckUpdates_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        // Unlike the startup check, this passes forceCheck as true, and a null result shows a
        // small confirmation window instead of doing nothing.
        var update = await UpdateChecker.CheckAsync(vm.Settings, forceCheck: true);
        if (update is not null)
        {
            await new UpdateNotificationWindow(update, vm.Settings).ShowDialog(this);
        }
        else
        {
            // No update available — show a small confirmation
            var win = new Window
            {
                Title = "MX36 Suite",
                Width  = 320,
                Height = 140,
                CanResize = false,
                Background = new SolidColorBrush(Color.Parse("#0e1929")),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            var okBtn = new Button
            {
                Content = "OK",
                HorizontalAlignment = HorizontalAlignment.Right,
                Background = new SolidColorBrush(Color.Parse("#2a3a4a")),
                Foreground = Brushes.White,
                Padding = new Avalonia.Thickness(20, 8),
            };
            okBtn.Click += (_, _) => win.Close();
            win.Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(24),
                Spacing = 16,
                Children =
                {
                    new TextBlock
                    {
                        Text = "You are running the latest version.",
                        Foreground = Brushes.White,
                        FontSize = 13,
                        TextWrapping = TextWrapping.Wrap,
                    },
                    okBtn,
                },
            };
            await win.ShowDialog(this);
        }
    }

    private void Settings_Click(object? sender, RoutedEventArgs e)
    {
        // Unlike the other handlers, this does not await the dialog, so it returns as soon as the
        // settings window opens.
        if (DataContext is MainWindowViewModel vm)
            new SettingsWindow(vm.Client).ShowDialog(this);
    }

    private async void License_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        // The version is derived the same way as at startup.
        var version = vm.AppVersion.TrimStart('v');
        await new LicenseWindow(vm.License, version).ShowDialog(this);
    }

    private async void About_Click(object? sender, RoutedEventArgs e)
    {
        await new AboutWindow().ShowDialog(this);
    }
}
