/*
 * Models the device's 256-byte configuration block as typed properties and converts it both ways.
 * FromBytes keeps a copy of the whole block and decodes selected bytes and bit fields. ToBytes
 * starts from that copy, so bytes that no property covers are written back unchanged, and masks on
 * shared bytes preserve their other bits. A config made with new rather than FromBytes starts from
 * 256 zero bytes.
 */
using System.Net;

namespace MX36App.Models;

public class Mx36Config
{
    /// <summary>
    /// Backing copy of the block that was read; ToBytes never modifies it and works on a clone
    /// instead.
    /// </summary>
    private byte[] _raw = new byte[256];

    public AesSyncMode AesSync { get; set; }
    public Channel34Mode AesChannel34A { get; set; }
    public Channel34Mode AesChannel34B { get; set; }
    public Channel34Mode AesChannel34C { get; set; }
    public bool AesTrackA { get; set; }
    public bool AesTrackB { get; set; }
    public bool AesTrackC { get; set; }

    public Channel34Mode AnalogChannel34A { get; set; }
    public Channel34Mode AnalogChannel34B { get; set; }
    public Channel34Mode AnalogChannel34C { get; set; }
    public Channel34Mode DanteChannel34A { get; set; }
    public Channel34Mode DanteChannel34B { get; set; }
    public Channel34Mode DanteChannel34C { get; set; }

    public DanteAuxMode DanteAux { get; set; }
    public byte Gpi1Mode { get; set; }
    public bool Gpi1Channel1 { get; set; }
    public bool Gpi1Channel2 { get; set; }
    public bool Gpi1Channel3 { get; set; }
    public bool Gpi1Channel4 { get; set; }
    public byte Gpi2Mode { get; set; }
    public bool Gpi2Stereo12 { get; set; }
    public bool Gpi2Mono34 { get; set; }
    public byte EvacLevel { get; set; } // stored in hardware as seconds (15/30/45/60)

    public IpAddressMode ControlIpMode { get; set; } = IpAddressMode.Static;
    public IPAddress DanteIp { get; set; } = IPAddress.None;
    public IPAddress DanteSubnet { get; set; } = IPAddress.None;
    public IPAddress ControlIp { get; set; } = IPAddress.None;
    public IPAddress ControlSubnet { get; set; } = IPAddress.None;

    public static Mx36Config FromBytes(byte[] data256)
    {
        var c = new Mx36Config();
        // Cloning keeps later changes to the caller's array out of this config.
        c._raw = (byte[])data256.Clone();

        // Any byte other than 0x88 reads as Internal, and ToBytes then writes 0x00, so an unknown
        // value is normalized on a round trip.
        c.AesSync = data256[0] == 0x88 ? AesSyncMode.External : AesSyncMode.Internal;
        c.DanteAux = data256[1] switch
        {
            0x28 => DanteAuxMode.RoutedToMainOutputs,
            0x48 => DanteAuxMode.FollowRemoteControl,
            _    => DanteAuxMode.Ignored
        };
        c.Gpi1Mode = data256[2];
        c.Gpi2Mode = data256[3];
        c.EvacLevel = data256[5]; // stored in seconds (15/30/45/60)
        c.Gpi1Channel1 = (data256[7] & 0x01) != 0;
        c.Gpi1Channel2 = (data256[7] & 0x02) != 0;
        c.Gpi1Channel3 = (data256[7] & 0x04) != 0;
        c.Gpi1Channel4 = (data256[7] & 0x08) != 0;
        c.Gpi2Stereo12 = (data256[8] & 0x01) != 0;
        c.Gpi2Mono34   = (data256[8] & 0x10) != 0;
        c.DanteIp     = new IPAddress([data256[9], data256[10], data256[11], data256[12]]);
        c.DanteSubnet = new IPAddress([data256[13], data256[14], data256[15], data256[16]]);

        byte d17 = data256[17];
        // Bytes 17, 31 and 32 each pack three two-bit modes: A in bits 0–1, B in bits 2–3 and C in
        // bits 4–5. For example, 0x39 gives A=1, B=2, C=3.
        c.AesChannel34A = (Channel34Mode)(d17 & 0x03);
        c.AesChannel34B = (Channel34Mode)((d17 >> 2) & 0x03);
        c.AesChannel34C = (Channel34Mode)((d17 >> 4) & 0x03);

        // Only 0x55 means static; every other value reads as DHCP.
        c.ControlIpMode = data256[19] == 0x55 ? IpAddressMode.Static : IpAddressMode.Dhcp;
        c.ControlIp     = new IPAddress([data256[20], data256[21], data256[22], data256[23]]);
        c.ControlSubnet = new IPAddress([data256[24], data256[25], data256[26], data256[27]]);

        c.AesTrackA = (data256[28] & 0x01) != 0;
        c.AesTrackB = (data256[28] & 0x04) != 0;
        c.AesTrackC = (data256[28] & 0x10) != 0;

        byte d31 = data256[31];
        c.AnalogChannel34A = (Channel34Mode)(d31 & 0x03);
        c.AnalogChannel34B = (Channel34Mode)((d31 >> 2) & 0x03);
        c.AnalogChannel34C = (Channel34Mode)((d31 >> 4) & 0x03);

        byte d32 = data256[32];
        c.DanteChannel34A = (Channel34Mode)(d32 & 0x03);
        c.DanteChannel34B = (Channel34Mode)((d32 >> 2) & 0x03);
        c.DanteChannel34C = (Channel34Mode)((d32 >> 4) & 0x03);

        return c;
    }

    public byte[] ToBytes()
    {
        // Cloning the stored block lets repeated calls start from the same bytes.
        var b = (byte[])_raw.Clone();

        b[0] = AesSync == AesSyncMode.External ? (byte)0x88 : (byte)0x00;
        b[1] = DanteAux switch
        {
            DanteAuxMode.RoutedToMainOutputs => (byte)0x28,
            DanteAuxMode.FollowRemoteControl => (byte)0x48,
            _ => (byte)0x00
        };
        b[2] = Gpi1Mode;
        b[3] = Gpi2Mode;
        b[5] = EvacLevel; // stored as seconds (15/30/45/60)
        // Keeps the upper four bits of byte 7 and replaces the four channel bits.
        b[7] = (byte)((b[7] & 0xF0) |
               (Gpi1Channel1 ? 0x01 : 0) | (Gpi1Channel2 ? 0x02 : 0) |
               (Gpi1Channel3 ? 0x04 : 0) | (Gpi1Channel4 ? 0x08 : 0));
        // Mask 0xEE clears only bits 0 and 4 before setting them from the two flags.
        b[8] = (byte)((b[8] & 0xEE) |
               (Gpi2Stereo12 ? 0x01 : 0) | (Gpi2Mono34 ? 0x10 : 0));

        // Mask 0xC0 keeps bits 6–7. Each mode is cut to two bits before shifting, so an
        // out-of-range enum value cannot spill into a neighbouring field.
        b[17] = (byte)((b[17] & 0xC0) |
                ((int)AesChannel34A & 0x03) |
                (((int)AesChannel34B & 0x03) << 2) |
                (((int)AesChannel34C & 0x03) << 4));

        b[19] = ControlIpMode == IpAddressMode.Static ? (byte)0x55 : (byte)0x00;
        var ipA = ControlIp.GetAddressBytes();
        var msA = ControlSubnet.GetAddressBytes();
        // GetAddressBytes gives four bytes in network order for an IPv4 address, and they are
        // copied as-is into offsets 20–27.
        b[20] = ipA[0]; b[21] = ipA[1]; b[22] = ipA[2]; b[23] = ipA[3];
        b[24] = msA[0]; b[25] = msA[1]; b[26] = msA[2]; b[27] = msA[3];

        // Mask 0xEA clears bits 0, 2 and 4, the three track flags, and keeps the rest.
        b[28] = (byte)((b[28] & 0xEA) |
                (AesTrackA ? 0x01 : 0) | (AesTrackB ? 0x04 : 0) | (AesTrackC ? 0x10 : 0));

        b[31] = (byte)((b[31] & 0xC0) |
                ((int)AnalogChannel34A & 0x03) |
                (((int)AnalogChannel34B & 0x03) << 2) |
                (((int)AnalogChannel34C & 0x03) << 4));

        b[32] = (byte)((b[32] & 0xC0) |
                ((int)DanteChannel34A & 0x03) |
                (((int)DanteChannel34B & 0x03) << 2) |
                (((int)DanteChannel34C & 0x03) << 4));

        return b;
    }

    /// <summary>Evac level as seconds (15/30/45/60) directly from hardware.</summary>
    public int EvacLevelSeconds => EvacLevel;
}
