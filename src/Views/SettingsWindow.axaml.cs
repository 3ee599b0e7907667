/*
 * Settings window whose XAML bindings resolve against a view model built around the given client.
 */
using Avalonia.Controls;
using MX36App.Protocol;
using MX36App.ViewModels;

namespace MX36App.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow(Mx36Client client)
    {
        InitializeComponent();
        // Each window instance gets its own view model.
        DataContext = new SettingsViewModel(client);
    }

    private void Close_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
