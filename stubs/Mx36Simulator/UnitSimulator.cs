// STAND-IN for the MX36 unit (a hardware device that can't be had here). Not a rebuild of the
// device: a plain TCP peer written from the app's own Mx36Client and Mx36Packets, so the app and its
// tests have something real to talk to on port 8642.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Mx36Simulator;

public sealed class UnitSimulator : IDisposable
{
    public const int Port = 8642;

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _lock = new();
    private readonly DateTime _started = DateTime.UtcNow;

    /// <summary>The 64-byte meter payload's state bytes (52 active inputs, 53–55 modes, 58 mic, 60 line).</summary>
    public byte[] State { get; } = new byte[64];
    /// <summary>The 256-byte configuration block.</summary>
    public byte[] Config { get; } = new byte[256];
    public string Serial { get; set; } = "SIM-0001";
    public string Firmware { get; set; } = "1.0.0-sim";

    public UnitSimulator(IPAddress address)
    {
        _listener = new TcpListener(address, Port);
        State[52] = 0x01;                        // input A active
        State[53] = State[54] = State[55] = 0x31; // AES, failback Analog, both signals present
        Config[5] = 30;                           // evac hold 30 s
        Config[9] = 192; Config[10] = 168; Config[11] = 10; Config[12] = 20;    // Dante IP
        Config[13] = Config[14] = Config[15] = 255;                             // Dante mask
        Config[19] = 0x55;                                                      // control IP static
        Config[20] = 192; Config[21] = 168; Config[22] = 10; Config[23] = 21;   // control IP
        Config[24] = Config[25] = Config[26] = 255;                             // control mask
        Config[200] = 0xA5;                       // a byte the app does not model
    }

    public void Start()
    {
        _listener.Start();
        _ = ServeAsync(_cts.Token);
    }

    private async Task ServeAsync(CancellationToken ct)
    {
        // One connection at a time, one after another.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var tcp = await _listener.AcceptTcpClientAsync(ct);
                await HandleAsync(tcp.GetStream(), ct);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (Exception) { }   // a client that goes away mid-frame is not an error
        }
    }

    private async Task HandleAsync(NetworkStream stream, CancellationToken ct)
    {
        var head = new byte[3];
        while (await ReadExactAsync(stream, head, ct))
        {
            if (head[0] != 0xF6) continue;
            var frame = new byte[((head[1] << 8) | head[2]) + 1];
            head.CopyTo(frame, 0);
            if (!await ReadExactAsync(stream, frame.AsMemory(3), ct)) return;
            var reply = Answer(frame);
            if (reply is not null) await stream.WriteAsync(reply, ct);
        }
    }

    private byte[]? Answer(byte[] f)
    {
        if (f.Length < 8) return null;
        lock (_lock)
        {
            switch (f[6], f[7])
            {
                case (0x14, 0x04): return Reply(new byte[128]);
                case (0x05, 0x10): return Reply(MeterPayload());
                case (0x14, 0x02): return Reply((byte[])Config.Clone());
                case (0x14, 0x00): return Reply(DeviceInfo());
                case (0x15, 0x02):
                    Array.Copy(f, 8, Config, 0, Math.Min(256, f.Length - 9));
                    return Reply((byte[])Config.Clone());
                case (0x15, 0x05):
                    Toggle(f[8]);
                    return Reply(MeterPayload());
                case (0x15, 0x06) when f.Length > 10 && f[9] < 3:
                    int type = f[10] & 0x03, failback = (f[10] >> 4) & 0x03;
                    State[53 + f[9]] = (byte)((State[53 + f[9]] & 0xF0) | type | (failback << 2));
                    return Reply(MeterPayload());
                default: return null;
            }
        }
    }

    private void Toggle(byte controlId)
    {
        switch (controlId)
        {
            case 24: State[52] ^= 0x01; break;   // switch A
            case 25: State[52] ^= 0x02; break;   // switch B
            case 26: State[52] ^= 0x04; break;   // switch C
            case 1: State[58] ^= 0x01; break;    // mic on
            case 6: State[60] ^= 0x20; break;    // mic listen
            case 7: State[60] ^= 0x01; break;    // line on
            case 9: State[60] ^= 0x40; break;    // line listen
        }
    }

    /// <summary>Meter levels move with time: 0x00 is loudest, 0xC0 and above is silence.</summary>
    private byte[] MeterPayload()
    {
        var d = (byte[])State.Clone();
        double t = (DateTime.UtcNow - _started).TotalSeconds;
        for (int i = 0; i < 48; i++)
            d[i] = (byte)(0x20 + 0x90 * (1 + Math.Sin(t * 3 + i * 0.7)) / 2);
        return d;
    }

    private byte[] DeviceInfo()
    {
        var d = new byte[256];
        Encoding.ASCII.GetBytes(Serial.PadRight(32)[..32]).CopyTo(d, 180);
        Encoding.ASCII.GetBytes(Firmware.PadRight(32)[..32]).CopyTo(d, 212);
        return d;
    }

    /// <summary>0xF8, five header bytes, the payload, then the 7-bit checksum of all before it.</summary>
    private static byte[] Reply(byte[] payload)
    {
        var r = new byte[payload.Length + 7];
        r[0] = 0xF8; r[1] = (byte)((r.Length - 1) >> 8); r[2] = (byte)(r.Length - 1);
        r[3] = 0x28; r[4] = 0xA5; r[5] = 0x14;
        payload.CopyTo(r, 6);
        int sum = 0;
        for (int i = 0; i < r.Length - 1; i++) sum += r[i];
        r[^1] = (byte)(sum & 0x7F);
        return r;
    }

    private static async Task<bool> ReadExactAsync(NetworkStream s, Memory<byte> buf, CancellationToken ct)
    {
        for (int got = 0; got < buf.Length;)
        {
            int n = await s.ReadAsync(buf[got..], ct);
            if (n == 0) return false;
            got += n;
        }
        return true;
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
    }
}
