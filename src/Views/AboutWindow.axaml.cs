/*
 * Backs an about dialog that shows the assembly version and can either close itself or open a web
 * page.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using System.Diagnostics;

namespace MX36App.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        var ver = typeof(AboutWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        VersionText.Text = "v" + ver;
    }
    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
    private void Website_Click(object? sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo("https://product-homepage.example") { UseShellExecute = true });
}
