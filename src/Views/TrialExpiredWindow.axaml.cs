/*
 * Offers two buttons that both close the window, and WantToActivate records whether the activate
 * button closed it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace MX36App.Views;

public partial class TrialExpiredWindow : Window
{
    /// <summary>
    /// Stays false unless Activate_Click runs, so exiting or closing the window any other way
    /// leaves it false.
    /// </summary>
    public bool WantToActivate { get; private set; }

    public TrialExpiredWindow()
    {
        InitializeComponent();
    }

    private void Activate_Click(object? sender, RoutedEventArgs e)
    {
        // Set before Close so the flag is already true when code reacting to the close reads it.
        WantToActivate = true;
        Close();
    }

    private void Exit_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
