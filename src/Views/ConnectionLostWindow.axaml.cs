/*
 * Shows a dialog telling the user that the connection to the given address dropped and the app is
 * disconnected; OK closes it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MX36App.Views;

public partial class ConnectionLostWindow : Window
{
    public ConnectionLostWindow(string ip)
    {
        InitializeComponent();
        MessageText.Text = $"The connection to {ip} was lost unexpectedly.\n\nThe app has returned to disconnected mode.";
    }
    private void Ok_Click(object? sender, RoutedEventArgs e) => Close();
}
