/*
 * Shows an available update's version, release date and notes, and offers download or postpone.
 * Both buttons first apply the opt-out checkbox, saving the disabled update check before the
 * window closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using MX36App.Models;
using System;
using System.Diagnostics;

namespace MX36App.Views;

public partial class UpdateNotificationWindow : Window
{
    private readonly AppSettings   _settings;

    public UpdateNotificationWindow(UpdateInfo info, AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;

        VersionText.Text = $"MX36 Suite v{info.Version} is available";
        DateText.Text    = $"Released {info.Date}";
        // Blank or whitespace-only notes get a fallback message.
        NotesText.Text   = string.IsNullOrWhiteSpace(info.Notes) ? "No release notes available." : info.Notes;
    }

    private void Download_Click(object? _, RoutedEventArgs e)
    {
        ApplyDontCheck();
        // UseShellExecute makes the system open the address in the default handler instead of
        // running it as an executable.
        Process.Start(new ProcessStartInfo("https://app-updates.example/download") { UseShellExecute = true });
        Close();
    }

    private void Later_Click(object? _, RoutedEventArgs e)
    {
        ApplyDontCheck();
        Close();
    }

    private void ApplyDontCheck()
    {
        // IsChecked is a nullable bool, so an indeterminate null counts as unchecked.
        if (DontCheckAgain.IsChecked == true)
        {
            _settings.CheckForUpdates = false;
            _settings.Save();
        }
    }
}
