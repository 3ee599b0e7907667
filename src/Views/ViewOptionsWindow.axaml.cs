/*
 * Edits view options in a dialog: the constructor binds the metering view model and shows the
 * saved update-check setting, and Close_Click copies that checkbox and the view model's five
 * visibility flags into the settings object, saves it, then closes.
 */
using Avalonia.Controls;
using MX36App.Models;
using MX36App.ViewModels;

namespace MX36App.Views;

public partial class ViewOptionsWindow : Window
{
    readonly AppSettings _settings;

    public ViewOptionsWindow(MeteringViewModel vm, AppSettings settings)
    {
        InitializeComponent();
        DataContext = vm;
        _settings  = settings;
        CheckForUpdatesBox.IsChecked = settings.CheckForUpdates;
    }

    void Close_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Relies on DataContext still holding the view model assigned in the constructor.
        var vm = (MeteringViewModel)DataContext!;
        // IsChecked is nullable, so an unset or indeterminate checkbox is saved as false.
        _settings.CheckForUpdates = CheckForUpdatesBox.IsChecked == true;
        _settings.ShowMicInMeter      = vm.ShowMicInMeter;
        _settings.ShowMicControls     = vm.ShowMicControls;
        _settings.ShowLineInMeters    = vm.ShowLineInMeters;
        _settings.ShowLineInControls  = vm.ShowLineInControls;
        _settings.ShowDanteAuxMeter   = vm.ShowDanteAuxMeter;
        _settings.Save();
        Close();
    }
}
