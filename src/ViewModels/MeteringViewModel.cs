/*
 * Turns device meter frames into bindable state and turns user toggles into device commands.
 * ApplyMeterData copies switch and mic/line flags, decodes each input's mode byte into its panel
 * and smooths meter levels with a peak-hold decay. Panel type or failback edits go to the client
 * as input-mode commands, except when ApplyMeterData itself made them, which a shared suppression
 * flag marks. Demo mode drops incoming frames and runs a timed loop that posts synthetic levels to
 * the UI thread until it is switched off.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MX36App.Models;
using MX36App.Protocol;

namespace MX36App.ViewModels;

/// <summary>
/// Owns meter values, switch states, and input panels.
/// Commands access zone buttons and switches.
/// </summary>
public partial class MeteringViewModel : ObservableObject
{
    /// <summary>
    /// Null when the parameterless constructor is used; every send path checks for this and then
    /// skips the send.
    /// </summary>
    private readonly Mx36Client? _client;

    [ObservableProperty]
    private bool _isDemoMode;

    [ObservableProperty] private bool _micOn;
    [ObservableProperty] private bool _micListen;
    [ObservableProperty] private bool _lineOn;
    [ObservableProperty] private bool _lineListen;

    // Local mirrors of device switch states
    [ObservableProperty] private bool _switchA;
    [ObservableProperty] private bool _switchB;
    [ObservableProperty] private bool _switchC;

    // Output meters
    [ObservableProperty] private double _outCh1;
    [ObservableProperty] private double _outCh2;
    [ObservableProperty] private double _outCh3;
    [ObservableProperty] private double _outCh4;

    // Mic / Line input meters
    [ObservableProperty] private double _micIn;
    [ObservableProperty] private double _lineInCh1;
    [ObservableProperty] private double _lineInCh2;

    // Dante Aux output meters (monitoring only, no interactive controls)
    [ObservableProperty] private double _danteAuxCh1;
    [ObservableProperty] private double _danteAuxCh2;
    [ObservableProperty] private double _danteAuxCh3;
    [ObservableProperty] private double _danteAuxCh4;

    public string DemoButtonLabel => IsDemoMode ? "Demo ON" : "Demo OFF";
    public string DemoButtonBackground => IsDemoMode ? "#7a4400" : "#2a3a4a";

    /// <summary>
    /// Generated hook for IsDemoMode; the two computed properties below depend on it, so their
    /// change notifications are raised here to refresh bindings.
    /// </summary>
    partial void OnIsDemoModeChanged(bool value)
    {
        OnPropertyChanged(nameof(DemoButtonLabel));
        OnPropertyChanged(nameof(DemoButtonBackground));
    }

    [ObservableProperty] private bool _showMicInMeter = true;
    [ObservableProperty] private bool _showMicControls = true;
    [ObservableProperty] private bool _showLineInMeters = true;
    [ObservableProperty] private bool _showDanteAuxMeter = true;
    [ObservableProperty] private bool _showLineInControls = true;

    // Input panels
    public InputPanelViewModel InputA { get; } = new() { Channel = 0, Label = "Set A" };
    public InputPanelViewModel InputB { get; } = new() { Channel = 1, Label = "Set B" };
    public InputPanelViewModel InputC { get; } = new() { Channel = 2, Label = "Set C" };

    /// <summary>
    /// Leaves _client null and does not subscribe to the panels, so panel edits made through this
    /// instance never reach a device.
    /// </summary>
    public MeteringViewModel() { }

    public MeteringViewModel(Mx36Client client)
    {
        _client = client;

        InputA.PropertyChanged += OnInputPanelChanged;
        InputB.PropertyChanged += OnInputPanelChanged;
        InputC.PropertyChanged += OnInputPanelChanged;
    }

    /// <summary>
    /// Reacts only to the two mode properties of a panel, sending its channel, its type index as a
    /// byte and its failback byte.
    /// </summary>
    private async void OnInputPanelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Set while ApplyMeterData writes device state into the panels, so those writes are not
        // sent straight back to the device.
        if (_suppressInputCommands) return;
        if (e.PropertyName is not (nameof(InputPanelViewModel.InputTypeIndex)
                or nameof(InputPanelViewModel.FailbackIndex))) return;
        if (sender is not InputPanelViewModel vm) return;
        if (IsDemoMode || _client == null) return;
        await _client.SendInputModeCommandAsync(
            vm.Channel,
            (byte)vm.InputTypeIndex,
            vm.FailbackByte);
    }

    private bool _suppressInputCommands;

    /// <summary>
    /// Peak hold: a higher reading is taken at once, a lower one lets the meter fall 7% per frame,
    /// e.g. current 0.5 with incoming 0.2 gives 0.465, while incoming 0.6 gives 0.6.
    /// </summary>
    private static double Decay(double current, double incoming)
        => incoming >= current ? incoming : current * 0.93;

    public void ApplyMeterData(MeterData data)
    {
        // Real frames are ignored in demo mode so they don't overwrite the synthetic levels.
        if (IsDemoMode) return;

        InputA.IsActive = data.InputAActive;
        InputB.IsActive = data.InputBActive;
        InputC.IsActive = data.InputCActive;

        SwitchA = data.InputAActive;
        SwitchB = data.InputBActive;
        SwitchC = data.InputCActive;

        MicOn = data.MicOn;
        MicListen = data.MicListen;
        LineOn = data.LineOn;
        LineListen = data.LineListen;

        // The finally clears the flag even if a panel setter throws, so later user edits are still
        // sent.
        _suppressInputCommands = true;
        try
        {
            ApplyInputMode(InputA, data.InputAMode);
            ApplyInputMode(InputB, data.InputBMode);
            ApplyInputMode(InputC, data.InputCMode);
        }
        finally { _suppressInputCommands = false; }

        InputA.UpdateMeters(data);
        InputB.UpdateMeters(data);
        InputC.UpdateMeters(data);

        // OutputMeters needs at least four entries here; a shorter array throws
        // IndexOutOfRangeException.
        OutCh1 = Decay(OutCh1, MeterData.ToLevel(data.OutputMeters[0]));
        OutCh2 = Decay(OutCh2, MeterData.ToLevel(data.OutputMeters[1]));
        OutCh3 = Decay(OutCh3, MeterData.ToLevel(data.OutputMeters[2]));
        OutCh4 = Decay(OutCh4, MeterData.ToLevel(data.OutputMeters[3]));

        MicIn = Decay(MicIn, MeterData.ToLevel(data.MicInLevel));
        LineInCh1 = Decay(LineInCh1, MeterData.ToLevel(data.LineInCh1));
        LineInCh2 = Decay(LineInCh2, MeterData.ToLevel(data.LineInCh2));
        DanteAuxCh1 = Decay(DanteAuxCh1, MeterData.ToLevel(data.DanteAuxCh1));
        DanteAuxCh2 = Decay(DanteAuxCh2, MeterData.ToLevel(data.DanteAuxCh2));
        DanteAuxCh3 = Decay(DanteAuxCh3, MeterData.ToLevel(data.DanteAuxCh3));
        DanteAuxCh4 = Decay(DanteAuxCh4, MeterData.ToLevel(data.DanteAuxCh4));
    }

    private static void ApplyInputMode(InputPanelViewModel panel, byte modeByte)
    {
        // Bits 0-1 hold the type, bits 2-3 the failback code, bits 4 and 5 signal-valid flags, bit
        // 6 failback active, e.g. 0x49 gives type 1, failback 2, FailbackIndex 1, both valid flags
        // false and FailbackActive true.
        int type = modeByte & 0x03;
        int failback = (modeByte >> 2) & 0x03;

        panel.InputTypeIndex = type;
        // The failback code maps to a panel index that depends on the type: for type 1 codes 0 and
        // 2 give 0 and 1, for type 2 codes 0 and 1 give 1 and 0, other codes give 2, and other
        // types force 0.
        panel.FailbackIndex = type switch
        {
            1 => failback switch { 0 => 0, 2 => 1, _ => 2 },
            2 => failback switch { 0 => 1, 1 => 0, _ => 2 },
            _ => 0,
        };
        // Each validity flag reads bit 4 or bit 5 depending on the selected value; values other
        // than 1 or 2 always count as valid.
        panel.SignalValid = type switch { 1 => (modeByte & 0x10) != 0, 2 => (modeByte & 0x20) != 0, _ => true };
        panel.FailbackActive = (modeByte & 0x40) != 0;
        panel.FailbackSignalValid = failback switch { 1 => (modeByte & 0x10) != 0, 2 => (modeByte & 0x20) != 0, _ => true };
    }

    // ── Zone toggle commands (zones are display-only) ────────────────────
    [RelayCommand]
    private void ToggleDemoMode()
    {
        // The flag flips first so StartDemo and the bindings see the new state.
        IsDemoMode = !IsDemoMode;
        if (IsDemoMode)
            StartDemo();
        else
            StopDemo();
    }

    [RelayCommand]
    private void ToggleInputA()
    {
        // Zones are visual only — only update in demo mode
        if (IsDemoMode) InputA.IsActive = !InputA.IsActive;
    }

    [RelayCommand]
    private void ToggleInputB()
    {
        if (IsDemoMode) InputB.IsActive = !InputB.IsActive;
    }

    [RelayCommand]
    private void ToggleInputC()
    {
        if (IsDemoMode) InputC.IsActive = !InputC.IsActive;
    }

    // ── Switch and mic/line toggle commands (sent to the device outside demo mode) ──
    [RelayCommand] private async Task ToggleSwitchAAsync() { if (IsDemoMode) { SwitchA = !SwitchA; InputA.IsActive = SwitchA; return; } if (_client == null) return; SwitchA = !SwitchA; await _client.SendControlCommandAsync(Mx36Packets.CtrlSwitchA); }
    /// <summary>
    /// Like the other switch and mic/line toggles: in demo mode only local state flips (switches
    /// also set the matching panel's active flag); otherwise state flips before the control packet
    /// is sent, and the next meter frame overwrites it with what the device reports. With no client
    /// nothing changes.
    /// </summary>
    [RelayCommand] private async Task ToggleSwitchBAsync() { if (IsDemoMode) { SwitchB = !SwitchB; InputB.IsActive = SwitchB; return; } if (_client == null) return; SwitchB = !SwitchB; await _client.SendControlCommandAsync(Mx36Packets.CtrlSwitchB); }
    [RelayCommand] private async Task ToggleSwitchCAsync() { if (IsDemoMode) { SwitchC = !SwitchC; InputC.IsActive = SwitchC; return; } if (_client == null) return; SwitchC = !SwitchC; await _client.SendControlCommandAsync(Mx36Packets.CtrlSwitchC); }
    [RelayCommand] private async Task ToggleMicOnAsync() { if (IsDemoMode) { MicOn = !MicOn; return; } if (_client == null) return; MicOn = !MicOn; await _client.SendControlCommandAsync(Mx36Packets.CtrlMicOn); }
    [RelayCommand] private async Task ToggleMicListenAsync() { if (IsDemoMode) { MicListen = !MicListen; return; } if (_client == null) return; MicListen = !MicListen; await _client.SendControlCommandAsync(Mx36Packets.CtrlMicListen); }
    [RelayCommand] private async Task ToggleLineOnAsync() { if (IsDemoMode) { LineOn = !LineOn; return; } if (_client == null) return; LineOn = !LineOn; await _client.SendControlCommandAsync(Mx36Packets.CtrlLineOn); }
    [RelayCommand] private async Task ToggleLineListenAsync() { if (IsDemoMode) { LineListen = !LineListen; return; } if (_client == null) return; LineListen = !LineListen; await _client.SendControlCommandAsync(Mx36Packets.CtrlLineListen); }

    /// <summary>
    /// Cancels the running demo loop; replaced each time the demo starts.
    /// </summary>
    private CancellationTokenSource? _demoCts;
    /// <summary>
    /// Kept across demo runs, so a restarted demo continues the waveform rather than resetting it.
    /// </summary>
    private double _demoPhase;

    private void StartDemo()
    {
        InputA.IsActive = true;
        InputB.IsActive = false;
        InputC.IsActive = true;
        _demoCts = new CancellationTokenSource();
        // Started without awaiting; it runs until the token is cancelled.
        _ = DemoLoopAsync(_demoCts.Token);
    }

    private void StopDemo()
    {
        _demoCts?.Cancel();
        _demoCts = null;

        // Only the panels' per-channel meters are zeroed; output, mic, line and aux meters keep
        // their last values.
        foreach (var vm in new[] { InputA, InputB, InputC })
        {
            vm.AnCh1 = vm.AnCh2 = 0;
            vm.AnCh3 = vm.AnCh4 = 0;
            vm.AesCh1 = vm.AesCh2 = 0;
            vm.AesCh3 = vm.AesCh4 = 0;
            vm.NetCh1 = vm.NetCh2 = 0;
            vm.NetCh3 = vm.NetCh4 = 0;
        }
    }

    /// <summary>
    /// Does nothing when the demo is already off, and unlike the toggle it never starts the demo.
    /// </summary>
    public void DisableDemoMode()
    {
        if (!IsDemoMode) return;
        IsDemoMode = false;
        StopDemo();
    }

    private async Task DemoLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Each step advances the phase by 0.08; A and C follow absolute sines peaking at 0.8
            // and 0.75 while B stays at 0.3.
            _demoPhase += 0.08;
            double levelA = Math.Abs(Math.Sin(_demoPhase * 0.7)) * 0.8;
            double levelC = Math.Abs(Math.Sin(_demoPhase * 1.1 + 1.0)) * 0.75;

            // Panel updates are posted to the Avalonia UI thread whichever thread the loop resumes
            // on.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                InputA.SetDemoLevel(levelA);
                InputB.SetDemoLevel(0.3);
                InputC.SetDemoLevel(levelC);
            });

            // ContinueWith absorbs the cancellation of the delay, so the loop exits through its
            // while check instead of throwing, after about 80 ms per frame.
            await Task.Delay(80, ct).ContinueWith(_ => { }, CancellationToken.None);
        }
    }
}
