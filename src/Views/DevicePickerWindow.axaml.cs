/*
 * Shows the devices found by the view model's scan and returns the chosen entry's IP through
 * SelectedIp. The list is bound directly to DiscoveredDevices, and both collection changes and
 * IsScanning changes funnel into UpdateState, which refreshes the spinner, the labels, the list
 * visibility and the Connect button. Connect, Cancel and closing each detach these handlers and
 * cancel the scan.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using MX36App.ViewModels;

namespace MX36App.Views;

public partial class DevicePickerWindow : Window
{
    private readonly MainWindowViewModel _vm;

    /// <summary>
    /// Stays null unless Connect is pressed while a string item is selected.
    /// </summary>
    public string? SelectedIp { get; private set; }

    public DevicePickerWindow(MainWindowViewModel vm)
    {
        InitializeComponent();
        _vm = vm;

        DeviceList.ItemsSource = vm.DiscoveredDevices;

        // These handlers must be removed on close, or the view model's events keep referencing
        // this window.
        vm.DiscoveredDevices.CollectionChanged += OnDevicesChanged;
        vm.PropertyChanged += OnVmPropertyChanged;

        DeviceList.SelectionChanged += (_, _) =>
            ConnectButton.IsEnabled = DeviceList.SelectedItem is not null;

        UpdateState();
    }

    private void OnDevicesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Refreshing first makes the list visible when the first device arrives; the auto-select
        // below then enables Connect through the SelectionChanged handler.
        UpdateState();

        // Auto-select first device as soon as one appears
        if (DeviceList.SelectedItem is null && DeviceList.ItemCount > 0)
            DeviceList.SelectedIndex = 0;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only scanning state and the device count feed the display, so other property changes are
        // ignored.
        if (e.PropertyName is nameof(MainWindowViewModel.IsScanning))
            UpdateState();
    }

    private void UpdateState()
    {
        bool scanning = _vm.IsScanning;
        int  count    = _vm.DiscoveredDevices.Count;

        // Spinner visible only while scanning
        SpinnerDot.IsVisible = scanning;

        // Status label
        StatusText.Text       = scanning ? "Scanning for devices…"
                              : count == 0 ? "No devices found."
                              : "Select a device:";
        // Scanning and a filled list share one colour; a separate colour marks only the empty
        // result.
        StatusText.Foreground = scanning              ? new SolidColorBrush(Color.Parse("#8ab4cc"))
                              : count == 0            ? new SolidColorBrush(Color.Parse("#aa6655"))
                              :                        new SolidColorBrush(Color.Parse("#8ab4cc"));

        // Empty hint vs list
        EmptyText.IsVisible  = count == 0;
        DeviceList.IsVisible = count > 0;

        // Count label
        CountText.Text = count == 1 ? "1 device found"
                       : count > 1  ? $"{count} devices found"
                       : "";

        ConnectButton.IsEnabled = DeviceList.SelectedItem is not null;
    }

    private void Connect_Click(object? sender, RoutedEventArgs e)
    {
        // Text after the last '(' is kept with trailing ')' removed, so "Amp (host)" gives "host".
        // A non-string item leaves SelectedIp null.
        if (DeviceList.SelectedItem is string s)
        {
            // Format: "COMMENT (IP)" — extract IP if present, else use whole string
            SelectedIp = s.Contains('(')
                ? s[(s.LastIndexOf('(') + 1)..].TrimEnd(')')
                : s;
            SelectedIp = SelectedIp.Trim();
        }

        // Clean up subscriptions before closing
        _vm.DiscoveredDevices.CollectionChanged -= OnDevicesChanged;
        _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm.CancelScanCommand.Execute(null);

        // Close also runs OnClosed, which repeats the unsubscribe; removing a handler that is no
        // longer attached has no effect in C#.
        Close();
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        _vm.DiscoveredDevices.CollectionChanged -= OnDevicesChanged;
        _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm.CancelScanCommand.Execute(null);
        Close();
    }

    // Closing with the window's own control cleans up as Cancel does.
    protected override void OnClosed(EventArgs e)
    {
        _vm.DiscoveredDevices.CollectionChanged -= OnDevicesChanged;
        _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm.CancelScanCommand.Execute(null);
        base.OnClosed(e);
    }
}
