using System.Net;
using System.Net.Sockets;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MX36App.Models;
using MX36App.Protocol;

namespace MX36App.ViewModels;

/// <summary>
/// Device settings: reads the unit's configuration block, lets it be edited and writes it back.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private readonly Mx36Client _client;
    // The last block read; Apply writes into it so the bytes it does not model are kept.
    private Mx36Config? _config;

    public SettingsViewModel(Mx36Client client) => _client = client;

    public bool IsConnected => _client.State == ConnectionState.Connected;

    // Index = Channel34Mode value
    public string[] AesModes { get; } = ["Normal (in use)", "Ignore", "Copy of 1 & 2", "Mono sum of 1 & 2"];
    public string[] AnalogTypes => AesModes;
    public string[] ExtSyncModes { get; } = ["Internal", "External"];
    // In DanteAuxMode's order
    public string[] DanteAuxModes { get; } = ["Ignored", "Routed to main outputs", "Follow remote control"];
    public string[] IpModes { get; } = ["DHCP", "Static"];

    [ObservableProperty] private int _aes34A, _aes34B, _aes34C;
    [ObservableProperty] private int _ain34A, _ain34B, _ain34C;
    [ObservableProperty] private int _net34A, _net34B, _net34C;
    [ObservableProperty] private int _extSyncMode;
    [ObservableProperty] private int _netAuxMode;
    [ObservableProperty] private bool _gpiCh1, _gpiCh2, _gpiCh3, _gpiCh4;
    [ObservableProperty] private bool _gpiStereo12, _gpiMono34;
    [ObservableProperty] private decimal? _evacHoldSec;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsNetCtlManual))] private int _netCtlMode;
    [ObservableProperty] private string _netCtlIp = "";
    [ObservableProperty] private string _netCtlSn = "";
    [ObservableProperty] private string _netDanteIp = "";
    [ObservableProperty] private string _netDanteSn = "";
    [ObservableProperty] private string _statusMessage = "";

    public bool IsNetCtlManual => NetCtlMode == 1;

    private static readonly DanteAuxMode[] AuxModeOrder =
        [DanteAuxMode.Ignored, DanteAuxMode.RoutedToMainOutputs, DanteAuxMode.FollowRemoteControl];

    [RelayCommand]
    private async Task ReadFromDeviceAsync()
    {
        StatusMessage = "Reading…";
        var c = await _client.ReadConfigAsync();
        if (c is null) { StatusMessage = "Read failed."; return; }
        _config = c;

        Aes34A = (int)c.AesChannel34A; Aes34B = (int)c.AesChannel34B; Aes34C = (int)c.AesChannel34C;
        Ain34A = (int)c.AnalogChannel34A; Ain34B = (int)c.AnalogChannel34B; Ain34C = (int)c.AnalogChannel34C;
        Net34A = (int)c.DanteChannel34A; Net34B = (int)c.DanteChannel34B; Net34C = (int)c.DanteChannel34C;
        ExtSyncMode = c.AesSync == AesSyncMode.External ? 1 : 0;
        NetAuxMode = Array.IndexOf(AuxModeOrder, c.DanteAux);
        GpiCh1 = c.Gpi1Channel1; GpiCh2 = c.Gpi1Channel2; GpiCh3 = c.Gpi1Channel3; GpiCh4 = c.Gpi1Channel4;
        GpiStereo12 = c.Gpi2Stereo12; GpiMono34 = c.Gpi2Mono34;
        EvacHoldSec = c.EvacLevel;
        NetCtlMode = c.ControlIpMode == IpAddressMode.Static ? 1 : 0;
        NetCtlIp = c.ControlIp.ToString(); NetCtlSn = c.ControlSubnet.ToString();
        NetDanteIp = c.DanteIp.ToString(); NetDanteSn = c.DanteSubnet.ToString();
        StatusMessage = "Configuration read from device.";
    }

    [RelayCommand]
    private async Task ApplyAsync()
    {
        if (_config is null) { StatusMessage = "Read from the device first."; return; }
        if (!TryParseIPv4(NetCtlIp, out var ip)) { StatusMessage = "Invalid control IP address."; return; }
        if (!TryParseIPv4(NetCtlSn, out var mask)) { StatusMessage = "Invalid control subnet mask."; return; }

        var c = _config;
        c.AesChannel34A = (Channel34Mode)Aes34A; c.AesChannel34B = (Channel34Mode)Aes34B; c.AesChannel34C = (Channel34Mode)Aes34C;
        c.AnalogChannel34A = (Channel34Mode)Ain34A; c.AnalogChannel34B = (Channel34Mode)Ain34B; c.AnalogChannel34C = (Channel34Mode)Ain34C;
        c.DanteChannel34A = (Channel34Mode)Net34A; c.DanteChannel34B = (Channel34Mode)Net34B; c.DanteChannel34C = (Channel34Mode)Net34C;
        c.AesSync = ExtSyncMode == 1 ? AesSyncMode.External : AesSyncMode.Internal;
        c.DanteAux = AuxModeOrder[Math.Clamp(NetAuxMode, 0, AuxModeOrder.Length - 1)];
        c.Gpi1Channel1 = GpiCh1; c.Gpi1Channel2 = GpiCh2; c.Gpi1Channel3 = GpiCh3; c.Gpi1Channel4 = GpiCh4;
        c.Gpi2Stereo12 = GpiStereo12; c.Gpi2Mono34 = GpiMono34;
        c.EvacLevel = (byte)(EvacHoldSec ?? 0);
        c.ControlIpMode = NetCtlMode == 1 ? IpAddressMode.Static : IpAddressMode.Dhcp;
        c.ControlIp = ip; c.ControlSubnet = mask;

        StatusMessage = await _client.WriteConfigAsync(c) ? "Configuration sent to device." : "Write failed.";
    }

    private static bool TryParseIPv4(string text, out IPAddress ip) =>
        IPAddress.TryParse(text, out ip!) && ip.AddressFamily == AddressFamily.InterNetwork;
}
