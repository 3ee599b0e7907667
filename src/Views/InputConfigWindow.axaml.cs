/*
 * Lets the user pick an input type and a failback source for one input panel, working on local
 * copies of the panel's two indexes. The type buttons and the failback combo update those copies
 * and redraw the selection. Only Apply writes both back to the panel view model before closing,
 * while Cancel closes without writing.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MX36App.ViewModels;

namespace MX36App.Views;

public partial class InputConfigWindow : Window
{
    private readonly InputPanelViewModel _panel;

    // Failback options per input type: Analog=None, AES=Analog/Dante/None, Dante=AES/Analog/None
    // Index into the type buttons: 0=Analog, 1=AES, 2=Dante
    private static readonly string[][] FailbackOptionsByType =
    [
        ["None"],                              // Analog
        ["Analog", "Dante", "None"],           // AES
        ["AES",   "Analog", "None"]            // Dante
    ];

    // Mutable copies — only written to ViewModel on Apply
    private int _inputTypeIndex;
    private int _failbackIndex;

    public InputConfigWindow(InputPanelViewModel panel)
    {
        InitializeComponent();
        _panel = panel;

        TitleText.Text = $"Input configuration — {panel.Label}";
        _inputTypeIndex = panel.InputTypeIndex;
        _failbackIndex  = panel.FailbackIndex;

        RefreshTypeButtons();
        RefreshFailback();

        NoteText.Text = "";
    }

    // ------------------------------------------------------------------ //
    //  Input type selection
    // ------------------------------------------------------------------ //

    private void TypeBtn_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string tag) return;
        // The button tag must be 0, 1 or 2, since it also selects the row of FailbackOptionsByType
        // used by RefreshFailback.
        _inputTypeIndex = int.Parse(tag);
        // A failback index points into the per-type list, so the same number names a different
        // source after a type change: index 0 is Analog under AES but AES under Dante.
        _failbackIndex  = 0;   // reset failback when type changes

        RefreshTypeButtons();
        RefreshFailback();
    }

    private void RefreshTypeButtons()
    {
        SetSelected(BtnAnalog, _inputTypeIndex == 0);
        SetSelected(BtnAes,    _inputTypeIndex == 1);
        SetSelected(BtnDante,  _inputTypeIndex == 2);

        FailbackPanel.IsVisible = _inputTypeIndex != 0;  // hide failback for Analog
    }

    private void RefreshFailback()
    {
        string[] options = FailbackOptionsByType[_inputTypeIndex];
        FailbackCombo.ItemsSource = options;
        // Clamped so an index carried over from a longer list still shows a valid item; for
        // example, index 2 with Analog's single option shows index 0.
        FailbackCombo.SelectedIndex = Math.Clamp(_failbackIndex, 0, options.Length - 1);
    }

    private static void SetSelected(Button btn, bool selected)
    {
        if (selected) btn.Classes.Add("selected");
        else          btn.Classes.Remove("selected");
    }

    // ------------------------------------------------------------------ //
    //  Failback selection
    // ------------------------------------------------------------------ //

    private void Failback_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A negative index means nothing is selected, as when the item list is replaced, and is
        // ignored so the stored choice is not lost.
        if (FailbackCombo.SelectedIndex >= 0)
            _failbackIndex = FailbackCombo.SelectedIndex;
    }

    // ------------------------------------------------------------------ //
    //  Apply / Cancel
    // ------------------------------------------------------------------ //

    private void Apply_Click(object? sender, RoutedEventArgs e)
    {
        _panel.InputTypeIndex = _inputTypeIndex;
        _panel.FailbackIndex  = _failbackIndex;
        Close();
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close();
}
