using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using MX36App.Models;

namespace MX36App.ViewModels;

/// <summary>
/// Represents one MXA04 input source (A/B/C) — can be switched between Analog, AES and Dante.
/// </summary>
public partial class InputPanelViewModel : ObservableObject
{
    /// <summary>Input index: 0 = A, 1 = B, 2 = C.</summary>
    public byte Channel { get; init; }

    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private string _label = "Set A";

    // ── Input type selection ────────────────────────────────────────
    [ObservableProperty] private int _inputTypeIndex = 1; // AES default
    public static ObservableCollection<string> InputTypeOptions { get; } = ["Analog", "AES", "Dante"];
    public ObservableCollection<string> FailbackOptions { get; } = ["Analog", "Dante", "None"];

    /// <summary>Display name of the currently selected input type.</summary>
    public string InputTypeLabel => InputTypeIndex switch { 1 => "AES", 2 => "Dante", _ => "Analog" };

    // ── Failback per-input selection ──────────────────────────────────
    [ObservableProperty] private int _failbackIndex;

    /// <summary>Group failback label for the currently selected input type.</summary>
    public string FailbackLabel => InputTypeIndex switch
    {
        1 => FailbackIndex switch { 0 => "Fallback: Analog", 1 => "Fallback: Dante", _ => "Fallback: None" },
        2 => FailbackIndex switch { 0 => "Fallback: AES", 1 => "Fallback: Analog", _ => "Fallback: None" },
        _ => "Fallback: N/A"
    };

    /// <summary>True when the selected input type is AES.</summary>
    public bool IsAes => InputTypeIndex == 1;

    // ── Audio signal status ──────────────────────────────────────────
    [ObservableProperty] private bool _signalValid;

    /// <summary>True when the primary input has audio signal.</summary>
    public bool IsSignalOk => SignalValid;
    /// <summary>True when the primary input has NO audio signal.</summary>
    public bool IsSignalWarning => !SignalValid;

    // ── Per-input failback status ────────────────────────────────────
    [ObservableProperty] private bool _failbackActive;
    [ObservableProperty] private bool _failbackSignalValid;

    /// <summary>True when the primary input lost signal and the device has switched to failback.</summary>
    public bool IsFailbackAlert => !SignalValid && (FailbackActive || FailbackByte != 0x03);
    /// <summary>True when failback is actively being used (severity elevated).</summary>
    public bool IsFailbackCritical => FailbackActive && !SignalValid;
    /// <summary>True when the failback source has valid audio.</summary>
    public bool IsFailbackSignalOk => FailbackByte != 0x03 && FailbackSignalValid && !FailbackActive;
    /// <summary>True when the failback source exists but has no audio — backup not ready!</summary>
    public bool IsFailbackNotReady => FailbackByte != 0x03 && !FailbackSignalValid && !FailbackActive;

    /// <summary>Which fallback source does this input use?</summary>
    public byte FailbackByte => InputTypeIndex switch
    {
        1 => FailbackIndex switch { 0 => 0x00, 1 => 0x02, _ => 0x03 },
        2 => FailbackIndex switch { 0 => 0x01, 1 => 0x00, _ => 0x03 },
        _ => 0x03,
    };

    /// <summary>True when the selected input type is Analog.</summary>
    public bool IsAnalog => InputTypeIndex == 0;

    // ── Analog meter levels ──────────────────────────────────────────
    [ObservableProperty] private double _anCh1, _anCh2, _anCh3, _anCh4;

    // ── AES meter levels ─────────────────────────────────────────────
    [ObservableProperty] private double _aesCh1, _aesCh2, _aesCh3, _aesCh4;

    // ── Network meter levels ─────────────────────────────────────────
    [ObservableProperty] private double _netCh1, _netCh2, _netCh3, _netCh4;

    // ── Peak hold & decay constants ──────────────────────────────────
    private const double DecayRate = 0.93;

    private static double Decay(double current, double incoming) =>
        incoming >= current ? incoming : current * DecayRate;

    partial void OnInputTypeIndexChanged(int value)
    {
        OnPropertyChanged(nameof(InputTypeLabel));
        OnPropertyChanged(nameof(IsAnalog));
        OnPropertyChanged(nameof(IsAes));
        OnPropertyChanged(nameof(FailbackLabel));
        OnPropertyChanged(nameof(IsSignalOk));
        OnPropertyChanged(nameof(IsSignalWarning));
        OnPropertyChanged(nameof(IsFailbackAlert));
        OnPropertyChanged(nameof(IsFailbackSignalOk));
        OnPropertyChanged(nameof(IsFailbackNotReady));

        FailbackOptions.Clear();
        switch (value)
        {
            case 1: // AES
                FailbackOptions.Add("Analog");
                FailbackOptions.Add("Dante");
                FailbackOptions.Add("None");
                FailbackIndex = 0; break;
            case 2: // Dante
                FailbackOptions.Add("AES");
                FailbackOptions.Add("Analog");
                FailbackOptions.Add("None");
                FailbackIndex = 0; break;
            default: // Analog
                FailbackOptions.Add("None");
                FailbackIndex = 0; break;
        }
    }

    partial void OnFailbackIndexChanged(int value)
    {
        OnPropertyChanged(nameof(FailbackLabel));
        OnPropertyChanged(nameof(IsFailbackAlert));
        OnPropertyChanged(nameof(IsFailbackSignalOk));
        OnPropertyChanged(nameof(IsFailbackNotReady));
    }

    partial void OnSignalValidChanged(bool value)
    {
        OnPropertyChanged(nameof(IsSignalOk));
        OnPropertyChanged(nameof(IsSignalWarning));
        OnPropertyChanged(nameof(IsFailbackAlert));
        OnPropertyChanged(nameof(IsFailbackCritical));
    }

    partial void OnFailbackActiveChanged(bool value)
    {
        OnPropertyChanged(nameof(IsFailbackAlert));
        OnPropertyChanged(nameof(IsFailbackCritical));
        OnPropertyChanged(nameof(IsFailbackSignalOk));
        OnPropertyChanged(nameof(IsFailbackNotReady));
    }

    partial void OnFailbackSignalValidChanged(bool value)
    {
        OnPropertyChanged(nameof(IsFailbackSignalOk));
        OnPropertyChanged(nameof(IsFailbackNotReady));
    }

    public void UpdateMeters(MeterData data)
    {
        // Pick the correct set of meter bytes based on this channel
        byte[] analog = Channel switch
        {
            0 => data.InputAAnalogMeters,
            1 => data.InputBAnalogMeters,
            _ => data.InputCAnalogMeters,
        };
        byte[] aes = Channel switch
        {
            0 => data.InputAAesMeters,
            1 => data.InputBAesMeters,
            _ => data.InputCAesMeters,
        };
        byte[] net = Channel switch
        {
            0 => data.InputADanteMeters,
            1 => data.InputBDanteMeters,
            _ => data.InputCDanteMeters,
        };

        AnCh1 = Decay(AnCh1, MeterData.ToLevel(analog[0]));
        AnCh2 = Decay(AnCh2, MeterData.ToLevel(analog[1]));
        AnCh3 = Decay(AnCh3, MeterData.ToLevel(analog[2]));
        AnCh4 = Decay(AnCh4, MeterData.ToLevel(analog[3]));

        AesCh1 = Decay(AesCh1, MeterData.ToLevel(aes[0]));
        AesCh2 = Decay(AesCh2, MeterData.ToLevel(aes[1]));
        AesCh3 = Decay(AesCh3, MeterData.ToLevel(aes[2]));
        AesCh4 = Decay(AesCh4, MeterData.ToLevel(aes[3]));

        NetCh1 = Decay(NetCh1, MeterData.ToLevel(net[0]));
        NetCh2 = Decay(NetCh2, MeterData.ToLevel(net[1]));
        NetCh3 = Decay(NetCh3, MeterData.ToLevel(net[2]));
        NetCh4 = Decay(NetCh4, MeterData.ToLevel(net[3]));
    }

    public void SetDemoLevel(double level)
    {
        var rng = Random.Shared;
        double JitterValue() => Math.Clamp(level + (rng.NextDouble() - 0.5) * 0.15, 0, 1);

        // 0=Analog, 1=AES, 2=Dante; only the active input shows levels
        if (InputTypeIndex == 0 && IsActive)
        {
            AnCh1 = JitterValue();
            AnCh2 = JitterValue();
            AnCh3 = JitterValue();
            AnCh4 = JitterValue();
        }
        else
        {
            AnCh1 = AnCh2 = AnCh3 = AnCh4 = 0;
        }

        if (InputTypeIndex == 1 && IsActive)
        {
            AesCh1 = JitterValue();
            AesCh2 = JitterValue();
            AesCh3 = JitterValue();
            AesCh4 = JitterValue();
        }
        else
        {
            AesCh1 = AesCh2 = AesCh3 = AesCh4 = 0;
        }

        if (InputTypeIndex == 2 && IsActive)
        {
            NetCh1 = JitterValue();
            NetCh2 = JitterValue();
            NetCh3 = JitterValue();
            NetCh4 = JitterValue();
        }
        else
        {
            NetCh1 = NetCh2 = NetCh3 = NetCh4 = 0;
        }
    }
}
