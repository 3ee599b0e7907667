using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MX36App.License;
using MX36App.Models;
using MX36App.Protocol;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace MX36App.ViewModels;

/// <summary>
/// Root ViewModel for the MX36 console switcher desktop application.
/// Manages device connection, network adapter selection, and device discovery.
/// An empty <see cref="NetworkAdapters"/> list is tolerated here.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    private readonly Mx36Client _client = new();
    private CancellationTokenSource? _discoveryCts;

    /// <summary>License manager.</summary>
    public LicenseManager License { get; } = new();

    /// <summary>Persistent per-user app settings.</summary>
    public AppSettings Settings { get; } = AppSettings.Load();

    /// <summary>Meter view model.</summary>
    public MeteringViewModel Metering { get; }

    /// <summary>Network adapters discovered on this machine. May be empty — callers must handle that.</summary>
    public ObservableCollection<NetworkAdapterInfo> NetworkAdapters { get; } = new();

    [ObservableProperty] private NetworkAdapterInfo? _selectedAdapter;
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private string _connectionStatus = "Not connected";
    [ObservableProperty] private bool _isScanning;
    [ObservableProperty] private string _selectedIp = string.Empty;
    [ObservableProperty] private string _deviceLabel = "MX36 Console Switcher";

    // -----------------------------------------------------------------------
    // Discovered devices — populated by a scan
    // -----------------------------------------------------------------------
    public ObservableCollection<string> DiscoveredDevices { get; } = new();
    public bool HasDiscoveredDevices => DiscoveredDevices.Count > 0;

    /// <summary>Settings are only available when connected or in demo mode.</summary>
    public bool CanOpenSettings => IsConnected || Metering.IsDemoMode;

    /// <summary>App version string from assembly.</summary>
    public string AppVersion =>
        "v" + (typeof(MainWindowViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");

    public Mx36Client Client => _client;

    public MainWindowViewModel()
    {
        Metering = new MeteringViewModel(_client);
        ApplyViewSettings();
        _client.StateChanged  += OnStateChanged;
        _client.MeterUpdated  += OnMeterUpdated;
        RefreshAdapters();
        DiscoveredDevices.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasDiscoveredDevices));

        // Re-evaluate CanOpenSettings and CanScan when demo mode changes.
        Metering.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MeteringViewModel.IsDemoMode))
            {
                OnPropertyChanged(nameof(CanOpenSettings));
                OnPropertyChanged(nameof(CanScan));
            }
        };
    }

    /// <summary>Applies persisted display-visibility settings to the MeteringViewModel.</summary>
    private void ApplyViewSettings()
    {
        Metering.ShowMicInMeter      = Settings.ShowMicInMeter;
        Metering.ShowMicControls     = Settings.ShowMicControls;
        Metering.ShowLineInMeters    = Settings.ShowLineInMeters;
        Metering.ShowLineInControls  = Settings.ShowLineInControls;
        Metering.ShowDanteAuxMeter   = Settings.ShowDanteAuxMeter;
    }

    // -----------------------------------------------------------------------
    // Connection lifecycle events
    // -----------------------------------------------------------------------

    /// <summary>Fired when a scan begins.</summary>
    public event Action? ScanStarted;

    /// <summary>Fired when the connection enters the error state.</summary>
    public event Action<string>? ConnectionLost;

    private void OnStateChanged(object? sender, ConnectionState state)
    {
        Dispatcher.UIThread.Post(() =>
        {
            IsConnected    = state == ConnectionState.Connected;
            ConnectionStatus = state switch
            {
                ConnectionState.Connected  => $"Connected  {_client.ConnectedIp}",
                ConnectionState.Connecting => $"Connecting to {_client.ConnectedIp}...",
                ConnectionState.Error      => "Connection lost",
                _                          => "Not connected"
            };
            if (state == ConnectionState.Connected)
                Metering.DisableDemoMode();
            if (state == ConnectionState.Error)
                ConnectionLost?.Invoke(_client.ConnectedIp);
        });
    }

    private void OnMeterUpdated(object? sender, MeterData data)
        => Dispatcher.UIThread.Post(() => Metering.ApplyMeterData(data), DispatcherPriority.Render);

    [RelayCommand]
    private void RefreshAdapters()
    {
        NetworkAdapters.Clear();
        foreach (var a in NetworkAdapterInfo.GetAll())
            NetworkAdapters.Add(a);

        // Select first adapter by default — safe even if the list is empty
        SelectedAdapter = NetworkAdapters.Count > 0 ? NetworkAdapters[0] : null;
    }

    [RelayCommand]
    private async Task ScanAsync()
    {
        _discoveryCts?.Cancel();
        _discoveryCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));

        IsScanning = true;
        DiscoveredDevices.Clear();
        ScanStarted?.Invoke();

        var progress = new Progress<string>(entry =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                // entry format: "ip|friendlyName" — display friendly name with the IP
                var parts = entry.Split('|', 2);
                string deviceIp       = parts[0];
                string friendlyName   = parts.Length > 1 && parts[1] != deviceIp ? parts[1] : "";
                string displayEntry   = friendlyName.Length > 0
                    ? $"{friendlyName}  ({deviceIp})"
                    : deviceIp;

                if (!DiscoveredDevices.Contains(displayEntry))
                    DiscoveredDevices.Add(displayEntry);
            });
        });

        try
        {
            await DeviceDiscovery.ScanAsync(progress, _discoveryCts.Token, SelectedAdapter);
        }
        catch (OperationCanceledException) { }

        IsScanning = false;
    }

    [RelayCommand]
    private void CancelScan()
    {
        _discoveryCts?.Cancel();
        IsScanning = false;
    }

    [RelayCommand]
    private async Task ConnectAsync()
    {
        if (string.IsNullOrWhiteSpace(SelectedIp)) return;
        await _client.ConnectAsync(SelectedIp);
    }

    [RelayCommand]
    private void Disconnect() => _client.Disconnect();

    ~MainWindowViewModel() => _client.Dispose();

    /// <summary>Scan is blocked while demo mode is active — no real device is reachable.</summary>
    public bool CanScan => !IsScanning && !Metering.IsDemoMode;

    // -----------------------------------------------------------------------
    // Property-changed hooks to fire derived CanOpenSettings / CanScan observers
    // -----------------------------------------------------------------------
    partial void OnIsConnectedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanOpenSettings));
        OnPropertyChanged(nameof(CanScan));
    }

    partial void OnIsScanningChanged(bool value)
    {
        OnPropertyChanged(nameof(CanScan));
    }
}
