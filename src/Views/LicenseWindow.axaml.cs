/*
 * Code-behind for the license dialog. The constructor wraps the license manager and version in a
 * LicenseViewModel set as DataContext, which each handler reads back to copy the hardware id,
 * import an offline license file or open the purchase page.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using MX36App.ViewModels;
using System;

namespace MX36App.Views;

public partial class LicenseWindow : Window
{
    public LicenseWindow(MX36App.License.LicenseManager license, string appVersion)
    {
        InitializeComponent();
        DataContext = new LicenseViewModel(license, appVersion);
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
    private async void CopyHwid_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LicenseViewModel vm) return;
        // Clipboard is null when the window has no top level, so the copy is skipped.
        var clipboard = GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
            await clipboard.SetTextAsync(vm.Hwid);
    }

    private async void ImportOffline_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LicenseViewModel vm) return;
        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Select offline license file",
            FileTypeFilter = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType("MX36 License")
                {
                    Patterns = new[] { "*.mx36lic" }
                }
            },
            AllowMultiple = false
        });
        // Cancelling the picker returns an empty list.
        if (files.Count == 0) return;
        // Items without a local file path yield null and import nothing.
        var path = files[0].TryGetLocalPath();
        if (path is null) return;
        var err = vm.ImportOfflineLicense(path);
        // A non-null result is treated as an error message; null leaves ErrorText unchanged.
        if (err is not null) vm.ErrorText = err;
    }

    private void Buy_Click(object? sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the operating system open the address in its default handler
        // instead of running it as a program.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://license-portal.example/buy") { UseShellExecute = true });
    }
}
