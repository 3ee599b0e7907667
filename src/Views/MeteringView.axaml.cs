/*
 * Handles a metering view's configure-input buttons: the button's Tag picks one of the view
 * model's input panels, and a modal configuration window opens for it.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MX36App.ViewModels;

namespace MX36App.Views;

public partial class MeteringView : UserControl
{
    public MeteringView()
    {
        InitializeComponent();
    }

    private async void ConfigInput_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
            return;

        // A Tag of "B" or "C" picks that panel; any other Tag, including none, falls back to input
        // A.
        if (DataContext is not MeteringViewModel vm)
            return;

        // Select the appropriate input panel based on button Tag
        InputPanelViewModel panelVm = (button.Tag as string) switch
        {
            "B" => vm.InputB,
            "C" => vm.InputC,
            _ => vm.InputA
        };

        var configWindow = new InputConfigWindow(panelVm);

        // If the top level isn't a Window, the config window is created but never shown.
        if (TopLevel.GetTopLevel(this) is Window parentWindow)
        {
            await configWindow.ShowDialog(parentWindow);
        }
    }
}
