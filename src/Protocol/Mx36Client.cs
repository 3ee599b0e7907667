/*
 * Keeps one TCP session with a device. ConnectAsync tries a handshake read up to three times; when
 * it gets a 128-byte payload, it starts a background loop that asks for meter data about every 16
 * ms and raises MeterUpdated. Each command method takes _commandLock, sets _pausingPoll, cancels
 * the loop and waits briefly for it to stop, drains leftover bytes and does its own request and
 * reply. In finally it starts a new poll loop and releases the lock. StateChanged fires on every
 * SetState call, and Disconnect releases the client, stream and token source.
 */
using System.Net.Sockets;
using System.Text;
using MX36App.Models;

namespace MX36App.Protocol;

public class Mx36Client : IDisposable
{
    private const int Port = 8642;
    /// <summary>
    /// Pause after each poll reply before the next request is sent.
    /// </summary>
    private const int PollIntervalMs = 16;
    /// <summary>
    /// One budget that covers the TCP connect, the handshake write and the 135-byte read together.
    /// </summary>
    private const int HandshakeTimeoutMs = 3000;
    /// <summary>
    /// Limit on each poll reply; five timeouts in a row end the poll loop.
    /// </summary>
    private const int ReadTimeoutMs = 3000;
    private const int ConnectAttempts = 3;
    /// <summary>
    /// Also used as the 500 ms limit for reading the reply after a command packet.
    /// </summary>
    private const int RetryDelayMs = 500;

    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Starts completed so a command issued before any poll loop exists can still await it.
    /// </summary>
    private Task _pollTask = Task.CompletedTask;
    /// <summary>
    /// Volatile because the poll loop reads it on another thread while a command sets it.
    /// </summary>
    private volatile bool _pausingPoll;
    // One command at a time: two commands in flight would each restart the poll loop and read
    // each other's replies.
    private readonly SemaphoreSlim _commandLock = new(1, 1);
    private bool _disposed;

    public event EventHandler<MeterData>? MeterUpdated;
    public event EventHandler<ConnectionState>? StateChanged;

    public ConnectionState State { get; private set; } = ConnectionState.Disconnected;
    public string ConnectedIp { get; private set; } = string.Empty;

    /// <summary>
    /// Raises the event even when the state does not change, as when Connecting is set again before
    /// each retry.
    /// </summary>
    private void SetState(ConnectionState s) { State = s; StateChanged?.Invoke(this, s); }

    public async Task ConnectAsync(string ip, CancellationToken ct = default)
    {
        Disconnect();   // tear down any existing connection first
        SetState(ConnectionState.Connecting);
        // Set before any attempt, and it keeps the IP even if the connection ends in Error.
        ConnectedIp = ip;

        for (int attempt = 0; attempt < ConnectAttempts; attempt++)
        {
            if (ct.IsCancellationRequested) break;
            if (attempt > 0)
            {
                try { await Task.Delay(RetryDelayMs, ct); }
                catch (OperationCanceledException) { break; }
                SetState(ConnectionState.Connecting);
            }

            try
            {
                _tcp = new TcpClient();
                // Disables Nagle so the small request packets go out without delay.
                _tcp.NoDelay = true;

                using var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                handshakeCts.CancelAfter(HandshakeTimeoutMs);

                await _tcp.ConnectAsync(ip, Port, handshakeCts.Token);
                _stream = _tcp.GetStream();

                // Verify handshake
                await _stream.WriteAsync(Mx36Packets.HandshakeReadRequest, handshakeCts.Token);
                var response = await Mx36Packets.ReadExactAsync(_stream, 135, handshakeCts.Token);

                if (response != null)
                {
                    response = Mx36Packets.ParseResponse135(response);
                    // Valid only when the reply starts with 0xF8 and is 135 bytes long, which
                    // leaves a 128-byte payload.
                    bool valid = response != null && response.Length == 128;
                    if (valid)
                    {
                        _cts = new CancellationTokenSource();
                        // Not awaited; the loop runs in the background until _cts is cancelled or
                        // the stream fails.
                        _pollTask = PollLoopAsync(_cts.Token);
                        SetState(ConnectionState.Connected);
                        return;
                    }
                }

                // Not a valid MX-36, clean up and retry
                _stream?.Dispose(); _stream = null;
                _tcp.Dispose(); _tcp = null;
            }
            // A handshake timeout is a failed attempt; only the caller's cancellation ends the loop.
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Caller cancellation stops any further attempts and falls through to the Error
                // state below.
                _stream?.Dispose(); _stream = null;
                _tcp?.Dispose(); _tcp = null;
                break;
            }
            catch
            {
                _stream?.Dispose(); _stream = null;
                _tcp?.Dispose(); _tcp = null;
            }
        }

        // Reached after three failed attempts, or when the caller cancels during or between attempts.
        SetState(ConnectionState.Error);
    }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        int failures = 0;
        // Disconnect sets _stream to null, which also ends the loop.
        while (!ct.IsCancellationRequested && _stream != null)
        {
            try
            {
                await _stream.WriteAsync(Mx36Packets.MeterPollRequest, ct);

                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                readCts.CancelAfter(ReadTimeoutMs);

                var raw = await Mx36Packets.ReadExactAsync(_stream, 71, readCts.Token);
                // A null result means the device closed the connection, so polling stops.
                if (raw == null) break;

                var data = Mx36Packets.ParseResponse71(raw);
                // A frame not starting with 0xF8 is skipped without counting as a failure or
                // resetting the count.
                if (data != null)
                {
                    failures = 0;
                    MeterUpdated?.Invoke(this, MeterData.FromDataBytes(data));
                }

                await Task.Delay(PollIntervalMs, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (OperationCanceledException)
            {
                // Inner read timeout — device may be busy; tolerate up to 5 consecutive timeouts
                if (++failures >= 5) break;
            }
            catch { break; }
        }
        // Flags Error only when the state is still Connected and no command is pausing the loop,
        // so loops a command stops on purpose report nothing.
        if (State == ConnectionState.Connected && !_pausingPoll)
            SetState(ConnectionState.Error);
    }

    /// <summary>
    /// Read device firmware version and serial number (index 0 read), pausing the poll loop while
    /// the request is in flight.
    /// </summary>
    public async Task<string?> ReadDeviceInfoAsync(CancellationToken ct = default)
    {
        if (_stream == null) return null;
        // The lock wait ignores the caller's token, so cancellation takes effect only once the
        // request is being sent.
        await _commandLock.WaitAsync(CancellationToken.None);
        _pausingPoll = true;
        _cts?.Cancel();
        // Waits at most 500 ms for the loop to exit; a timeout is swallowed and the command goes
        // ahead.
        try { await _pollTask.WaitAsync(TimeSpan.FromMilliseconds(500), CancellationToken.None); }
        catch { }
        try
        {
            await Task.Delay(100, CancellationToken.None);
            // Throws away bytes from the last poll reply so the 263-byte read starts on this
            // request's reply.
            DrainStream();
            await _stream.WriteAsync(Mx36Packets.DeviceInfoReadRequest, ct);
            var raw = await Mx36Packets.ReadExactAsync(_stream, 263, ct);
            if (raw == null) return null;
            var data = Mx36Packets.ParseResponse263(raw);
            if (data == null) return null;
            // The serial number sits at payload offset 180 and the firmware at 212, each 32 bytes
            // with trailing NULs and spaces trimmed; the result is "firmware — serial".
            string sn = Encoding.ASCII.GetString(data, 180, 32).TrimEnd('\0', ' ');
            string fw = Encoding.ASCII.GetString(data, 212, 32).TrimEnd('\0', ' ');
            return $"{fw} — {sn}";
        }
        catch { return null; }
        finally
        {
            // Polling restarts even after a failure; if the stream is broken, the new loop fails
            // at once and, with the state still Connected, flags Error.
            _pausingPoll = false;
            _cts = new CancellationTokenSource();
            _pollTask = PollLoopAsync(_cts.Token);
            _commandLock.Release();
        }
    }

    /// <summary>
    /// Read the full Mx36Config, pausing the poll loop while the request is in flight.
    /// </summary>
    public async Task<Mx36Config?> ReadConfigAsync(CancellationToken ct = default)
    {
        if (_stream == null) return null;
        await _commandLock.WaitAsync(CancellationToken.None);
        _pausingPoll = true;
        _cts?.Cancel();
        try { await _pollTask.WaitAsync(TimeSpan.FromMilliseconds(500), CancellationToken.None); }
        catch { }
        try
        {
            await Task.Delay(100, CancellationToken.None);  // let device settle after last poll
            DrainStream();
            await _stream.WriteAsync(Mx36Packets.ConfigReadRequest, ct);
            var raw = await Mx36Packets.ReadExactAsync(_stream, 263, ct);
            if (raw == null) return null;
            var data = Mx36Packets.ParseResponse263(raw);
            // A reply without the 0xF8 lead byte yields null instead of a config.
            return data == null ? null : Mx36Config.FromBytes(data);
        }
        catch { return null; }
        finally
        {
            _pausingPoll = false;
            _cts = new CancellationTokenSource();
            _pollTask = PollLoopAsync(_cts.Token);
            _commandLock.Release();
        }
    }

    /// <summary>Send a channel control command (mic on, line on, switch mic/line, etc.)</summary>
    public async Task<bool> SendControlCommandAsync(byte controlId, CancellationToken ct = default)
    {
        if (_stream == null) return false;
        await _commandLock.WaitAsync(CancellationToken.None);
        _pausingPoll = true;
        _cts?.Cancel();
        try { await _pollTask.WaitAsync(TimeSpan.FromMilliseconds(500), CancellationToken.None); }
        catch { }
        try
        {
            // A shorter settle time than reads use before the command packet is sent.
            await Task.Delay(50, CancellationToken.None);
            DrainStream();
            var pkt = Mx36Packets.BuildControlCommand(controlId);
            await _stream.WriteAsync(pkt, ct);
            // Read the ACK to keep the stream clean
            using var ackCts = new CancellationTokenSource(RetryDelayMs);
            // If no reply arrives within 500 ms, the cancellation exception makes the method
            // return false although the packet was already written.
            var ack = await Mx36Packets.ReadExactAsync(_stream, 71, ackCts.Token);
            // Parse the response as meter data
            if (ack != null)
            {
                var data = Mx36Packets.ParseResponse71(ack);
                if (data != null)
                    MeterUpdated?.Invoke(this, MeterData.FromDataBytes(data));
            }
            // Also returns true when the device closed the stream instead of replying.
            return true;
        }
        catch { return false; }
        finally
        {
            _pausingPoll = false;
            _cts = new CancellationTokenSource();
            _pollTask = PollLoopAsync(_cts.Token);
            _commandLock.Release();
        }
    }

    /// <summary>
    /// Change one channel's input mode.
    /// channel: 0=A, 1=B, 2=C
    /// inputTypeByte: 0=Analog, 1=AES, 2=Dante
    /// failbackByte:  failback source 0=Analog, 1=AES, 2=Dante, 3=none
    /// </summary>
    public async Task<bool> SendInputModeCommandAsync(byte channel, byte inputTypeByte, byte failbackByte,
        CancellationToken ct = default)
    {
        if (_stream == null) return false;
        await _commandLock.WaitAsync(CancellationToken.None);
        _pausingPoll = true;
        _cts?.Cancel();
        try { await _pollTask.WaitAsync(TimeSpan.FromMilliseconds(500), CancellationToken.None); }
        catch { }
        try
        {
            await Task.Delay(50, CancellationToken.None);
            DrainStream();
            // Packs the failback value into the high nibble and the input type into the low nibble
            // of the config byte.
            var pkt = Mx36Packets.BuildInputModeCommand(channel, inputTypeByte, failbackByte);
            await _stream.WriteAsync(pkt, ct);
            using var ackCts = new CancellationTokenSource(RetryDelayMs);
            var ack = await Mx36Packets.ReadExactAsync(_stream, 71, ackCts.Token);
            if (ack != null)
            {
                var data = Mx36Packets.ParseResponse71(ack);
                if (data != null)
                    MeterUpdated?.Invoke(this, MeterData.FromDataBytes(data));
            }
            return true;
        }
        catch { return false; }
        finally
        {
            _pausingPoll = false;
            _cts = new CancellationTokenSource();
            _pollTask = PollLoopAsync(_cts.Token);
            _commandLock.Release();
        }
    }

    /// <summary>
    /// Sends the whole config as a 256-byte block to register 0x02, using the same pause, drain and
    /// resume steps as the other commands.
    /// </summary>
    public async Task<bool> WriteConfigAsync(Mx36Config config, CancellationToken ct = default)
    {
        if (_stream == null) return false;
        await _commandLock.WaitAsync(CancellationToken.None);
        _pausingPoll = true;
        _cts?.Cancel();
        try { await _pollTask.WaitAsync(TimeSpan.FromMilliseconds(500), CancellationToken.None); }
        catch { }
        try
        {
            await Task.Delay(100, CancellationToken.None);
            DrainStream();
            // BuildConfigWriteRequest copies at most 256 bytes, so a shorter block leaves the rest
            // of the payload zero.
            var block = config.ToBytes();
            var pkt = Mx36Packets.BuildConfigWriteRequest(0x02, block);
            await _stream.WriteAsync(pkt, ct);
            using var ackCts = new CancellationTokenSource(RetryDelayMs);
            // The reply is read but not checked, and its timeout is swallowed, so the method
            // returns true once the write succeeds.
            try { await Mx36Packets.ReadExactAsync(_stream, 263, ackCts.Token); }
            catch { }  // ack/echo is best-effort; config is already sent
            return true;
        }
        catch { return false; }
        finally
        {
            _pausingPoll = false;
            _cts = new CancellationTokenSource();
            _pollTask = PollLoopAsync(_cts.Token);
            _commandLock.Release();
        }
    }

    /// <summary>
    /// Reads only what is already buffered; bytes still on the way when DataAvailable turns false
    /// stay in the stream.
    /// </summary>
    private void DrainStream()
    {
        if (_stream == null) return;
        var buf = new byte[256];
        try
        {
            while (_stream.DataAvailable)
                _stream.Read(buf, 0, buf.Length);
        }
        catch { }
    }

    /// <summary>
    /// Can be called repeatedly because each field is set to null after disposal; it does not wait
    /// for the poll task to finish.
    /// </summary>
    public void Disconnect()
    {
        _cts?.Cancel();
        _cts?.Dispose(); _cts = null;
        _stream?.Dispose(); _stream = null;
        _tcp?.Dispose(); _tcp = null;
        // StateChanged fires here only on a real change to Disconnected.
        if (State != ConnectionState.Disconnected)
            SetState(ConnectionState.Disconnected);
    }

    public void Dispose()
    {
        // Stops a second Dispose from running Disconnect again.
        if (_disposed) return;
        _disposed = true;
        Disconnect();
    }
}
