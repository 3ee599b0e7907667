namespace MX36App.Protocol;

/// <summary>
/// Requests start with 0xF6 and end with a 7-bit checksum. Replies start with 0xF8 and carry their
/// payload from offset 6.
/// </summary>
public static class Mx36Packets
{
    // ── Read requests ─────────────────────────────────────────────────────

    public static readonly byte[] MeterPollRequest    = { 0xF6, 0x00, 0x08, 0x28, 0xA5, 0x14, 0x05, 0x10, 0x74 };
    /// <summary>
    /// MeterPollRequest matches this layout with page 0x05 and register 0x10. Its bytes sum to 500,
    /// and 500 &amp; 0x7F = 0x74.
    /// </summary>
    public static readonly byte[] HandshakeReadRequest = BuildReadRequest(0x14, 0x04);
    public static readonly byte[] ConfigReadRequest    = BuildReadRequest(0x14, 0x02);
    public static readonly byte[] DeviceInfoReadRequest = BuildReadRequest(0x14, 0x00);

    public static byte[] BuildReadRequest(byte page, byte reg)
    {
        var pkt = new byte[9];
        // Bytes 1–2 hold the frame length minus one, big-endian. A 9-byte frame has 0x0008.
        pkt[0] = 0xF6; pkt[1] = 0x00; pkt[2] = 0x08; pkt[3] = 0x28;
        pkt[4] = 0xA5; pkt[5] = 0x14; pkt[6] = page; pkt[7] = reg;
        pkt[8] = Checksum(pkt, 8);
        return pkt;
    }

    // ── Write registers (config write, command 0x15) ──────────────────────

    public static byte[] BuildConfigWriteRequest(byte reg, byte[] data256)
    {
        var pkt = new byte[265];
        // 265 bytes gives 264, which is 0x01 0x08.
        pkt[0] = 0xF6; pkt[1] = 0x01; pkt[2] = 0x08; pkt[3] = 0x28;
        pkt[4] = 0xA5; pkt[5] = 0x14;
        pkt[6] = 0x15;                  // page 21 = write registers
        pkt[7] = reg;
        // Data shorter than 256 bytes leaves the rest zero. Data longer than 256 bytes is cut at
        // 256.
        Array.Copy(data256, 0, pkt, 8, Math.Min(data256.Length, 256));
        pkt[264] = Checksum(pkt, 264);
        return pkt;
    }

    // ── Control commands (command 0x15, reg 0x05) ──────────────────────────
    // Control IDs:
    //   1=CH1 mic on, 6=CH1 mic listen, 7=CH2 line on, 9=CH3 line listen
    //   24=CH1 line/mic switch, 25=CH2 line/mic switch, 26=CH3 line/mic switch
    public static byte[] BuildControlCommand(byte controlId)
    {
        var pkt = new byte[11];
        pkt[0] = 0xF6; pkt[1] = 0x00; pkt[2] = 0x0A; pkt[3] = 0x28;
        pkt[4] = 0xA5; pkt[5] = 0x14; pkt[6] = 0x15; pkt[7] = 0x05;
        pkt[8] = controlId; pkt[9] = 0x01;
        pkt[10] = Checksum(pkt, 10);
        return pkt;
    }

    // Control ID constants
    public const byte CtrlMicOn      = 1;   // CH1 mic active
    public const byte CtrlMicListen  = 6;   // CH1 mic listen
    public const byte CtrlLineOn     = 7;   // CH2 line active
    public const byte CtrlLineListen = 9;   // CH3 line listen
    public const byte CtrlSwitchA    = 24;  // toggle CH1 line↔mic
    public const byte CtrlSwitchB    = 25;  // toggle CH2 line↔mic
    public const byte CtrlSwitchC    = 26;  // toggle CH3 line↔mic

    // ── Channel input mode command (reg=0x06) ──────────────────────────────
    // Uses command 0x15, register 6.
    //
    //   channel: 0=A  1=B  2=C
    //   inputTypeByte: 0=Analog  1=AES  2=Dante   (low bits of byte 10)
    //   failbackByte:  failback source 0=Analog  1=AES  2=Dante  3=none (shifted left by 4 into byte 10)
    //
    // Wire layout (13 bytes total):
    //   [0]  0xF6  [1] 0x00  [2] 0x0C  [3] 0x28
    //   [4]  0xA5  [5] 0x14  [6] 0x15  [7] 0x06   ← command + register
    //   [8]  0x00                                   ← reserved
    //   [9]  channel  (0-based)
    //   [10] failback<<4 | inputTypeByte            ← config byte
    //   [11] 0x00
    //   [12] checksum

    public static byte[] BuildInputModeCommand(byte channel, byte inputTypeByte, byte failbackByte)
    {
        var pkt = new byte[13];
        pkt[0] = 0xF6; pkt[1] = 0x00; pkt[2] = 0x0C; pkt[3] = 0x28;
        pkt[4] = 0xA5; pkt[5] = 0x14; pkt[6] = 0x15; pkt[7] = 0x06;  // command 0x15, reg 6
        pkt[8] = 0x00;
        pkt[9] = channel;
        // Failback goes in the high nibble. Dante with AES failback gives 0x12.
        pkt[10] = (byte)((failbackByte << 4) | inputTypeByte);
        pkt[11] = 0x00;
        pkt[12] = Checksum(pkt, 12);
        return pkt;
    }

    // ── Handshake write (reg 0x04, 128 bytes) ──────────────────────────────

    public static byte[] BuildHandshakeWriteRequest(byte[] data128)
    {
        var pkt = new byte[137];
        pkt[0] = 0xF6; pkt[1] = 0x00; pkt[2] = 0x88; pkt[3] = 0x28;
        pkt[4] = 0xA5; pkt[5] = 0x14; pkt[6] = 0x15; pkt[7] = 0x04;
        Array.Copy(data128, 0, pkt, 8, Math.Min(data128.Length, 128));
        pkt[136] = Checksum(pkt, 136);
        return pkt;
    }

    // ── Parse responses ───────────────────────────────────────────────────

    /// <summary>Parse 71-byte meter response → 64-byte data payload</summary>
    public static byte[]? ParseResponse71(byte[] raw)
    {
        // Rejects short or non-0xF8 frames. The payload is bytes 6–69.
        if (raw.Length < 71 || raw[0] != 0xF8) return null;
        var data = new byte[64];
        Array.Copy(raw, 6, data, 0, 64);
        return data;
    }

    /// <summary>Parse 135-byte handshake response → 128-byte data payload</summary>
    public static byte[]? ParseResponse135(byte[] raw)
    {
        if (raw.Length < 135 || raw[0] != 0xF8) return null;
        var data = new byte[128];
        Array.Copy(raw, 6, data, 0, 128);
        return data;
    }

    /// <summary>Parse 263-byte config response → 256-byte data payload</summary>
    public static byte[]? ParseResponse263(byte[] raw)
    {
        if (raw.Length < 263 || raw[0] != 0xF8) return null;
        var data = new byte[256];
        Array.Copy(raw, 6, data, 0, 256);
        return data;
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    public static byte Checksum(byte[] data, int length)
    {
        int sum = 0;
        for (int i = 0; i < length; i++) sum += data[i];
        // Keeps the low 7 bits of the byte sum. A sum of 500 gives 0x74.
        return (byte)(sum & 0x7F);
    }

    public static async Task<byte[]?> ReadExactAsync(System.Net.Sockets.NetworkStream stream, int count, CancellationToken ct)
    {
        var buf = new byte[count];
        int received = 0;
        while (received < count)
        {
            int n = await stream.ReadAsync(buf, received, count - received, ct);
            // Zero means the peer closed, so null is returned instead of a partial buffer.
            // Cancellation throws instead.
            if (n == 0) return null;
            received += n;
        }
        return buf;
    }
}
