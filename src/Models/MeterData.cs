/*
 * Unpacks one meter frame from the device into per-source level arrays, single-channel levels,
 * activity flags and modes, and maps raw meter bytes to a 0–1 display level. FromDataBytes reads
 * fixed offsets up to index 60, so the frame must hold at least 61 bytes or indexing throws.
 */
namespace MX36App.Models;

public class MeterData
{
    public const byte SilenceValue = 0xF6; // noise floor — bar should be empty

    public byte[] InputAAnalogMeters { get; } = new byte[4];
    public byte[] InputBAnalogMeters { get; } = new byte[4];
    public byte[] InputCAnalogMeters { get; } = new byte[4];
    public byte[] InputAAesMeters { get; } = new byte[4];
    public byte[] InputBAesMeters { get; } = new byte[4];
    public byte[] InputCAesMeters { get; } = new byte[4];
    public byte[] InputADanteMeters { get; } = new byte[4];
    public byte[] InputBDanteMeters { get; } = new byte[4];
    public byte[] InputCDanteMeters { get; } = new byte[4];
    public byte[] OutputMeters { get; } = new byte[4];

    public byte MicInLevel { get; init; }
    public byte DanteAuxCh1 { get; init; }
    public byte DanteAuxCh2 { get; init; }
    public byte DanteAuxCh3 { get; init; }
    public byte DanteAuxCh4 { get; init; }
    public byte LineInCh1 { get; init; }
    public byte LineInCh2 { get; init; }
    public bool InputAActive { get; init; }
    public bool InputBActive { get; init; }
    public bool InputCActive { get; init; }
    public bool MicOn { get; init; }
    public bool MicListen { get; init; }
    public bool LineOn { get; init; }
    public bool LineListen { get; init; }
    public byte InputAMode { get; init; }
    public byte InputBMode { get; init; }
    public byte InputCMode { get; init; }

    /// <summary>
    /// Each group is four consecutive bytes: analog A, B and C at 0, 4 and 8, AES at 16, 20 and 24,
    /// Dante at 28, 32 and 36, and outputs at 44. The gaps hold the single-channel levels, and
    /// bytes 52, 58 and 60 carry bit flags.
    /// </summary>
    public static MeterData FromDataBytes(byte[] d)
    {
        var m = new MeterData
        {
            InputAActive = (d[52] & 0x01) != 0,
            InputBActive = (d[52] & 0x02) != 0,
            InputCActive = (d[52] & 0x04) != 0,
            MicOn        = (d[58] & 0x01) != 0,
            MicListen    = (d[60] & 0x20) != 0,
            LineOn       = (d[60] & 0x01) != 0,
            LineListen   = (d[60] & 0x40) != 0,
            InputAMode   = d[53], InputBMode = d[54], InputCMode = d[55],
            MicInLevel = d[12], DanteAuxCh1 = d[40], DanteAuxCh2 = d[41],
            DanteAuxCh3 = d[42], DanteAuxCh4 = d[43], LineInCh1 = d[14], LineInCh2 = d[15],
        };
        for (int i = 0; i < 4; i++) m.InputAAnalogMeters[i] = d[i];
        for (int i = 0; i < 4; i++) m.InputBAnalogMeters[i] = d[4 + i];
        for (int i = 0; i < 4; i++) m.InputCAnalogMeters[i] = d[8 + i];
        for (int i = 0; i < 4; i++) m.InputAAesMeters[i]    = d[16 + i];
        for (int i = 0; i < 4; i++) m.InputBAesMeters[i]    = d[20 + i];
        for (int i = 0; i < 4; i++) m.InputCAesMeters[i]    = d[24 + i];
        for (int i = 0; i < 4; i++) m.InputADanteMeters[i]  = d[28 + i];
        for (int i = 0; i < 4; i++) m.InputBDanteMeters[i]  = d[32 + i];
        for (int i = 0; i < 4; i++) m.InputCDanteMeters[i]  = d[36 + i];
        for (int i = 0; i < 4; i++) m.OutputMeters[i]       = d[44 + i];
        return m;
    }

    /// <summary>
    /// A lower byte means a louder signal. Anything at or above 0xC0 (192), including SilenceValue,
    /// gives 0; below that, the distance from 192 is scaled to 0–1 and raised to the power 1.6. For
    /// example, 0 gives 1.0 and 96 gives 0.5^1.6, about 0.33.
    /// </summary>
    public static double ToLevel(byte value)
    {
        if (value >= 0xC0) return 0.0;
        return Math.Pow((192.0 - value) / 192.0, 1.6);
    }
}
