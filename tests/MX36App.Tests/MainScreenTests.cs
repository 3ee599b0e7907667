/*
 * Exercises the main window's view model and Mx36Client against a UnitSimulator listening on
 * loopback, plus a bare TcpListener for the retry case. Most tests start the simulator, connect
 * through ConnectedAsync and then poll view-model properties with WaitUntil, because meter frames
 * arrive asynchronously. Commands sent from the view model are checked twice: once in the
 * simulator's State bytes, and again as values reported back through later meter frames. Each test
 * disposes its simulator so the fixed port is free for the next one.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using Mx36Simulator;
using MX36App.Models;
using MX36App.Protocol;
using MX36App.ViewModels;
using static MX36App.Tests.TestSetup;

namespace MX36App.Tests;

public class MainScreenTests
{
    /// <summary>
    /// Starts a simulator on loopback, connects a fresh view model to it and fails the test unless
    /// IsConnected turns true within WaitUntil's default 5 seconds. The caller owns the returned
    /// simulator and must dispose it.
    /// </summary>
    private static async Task<(UnitSimulator unit, MainWindowViewModel vm)> ConnectedAsync()
    {
        var unit = new UnitSimulator(IPAddress.Loopback);
        unit.Start();
        var vm = new MainWindowViewModel { SelectedIp = "127.0.0.1" };
        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.True(await WaitUntil(() => vm.IsConnected));
        return (unit, vm);
    }

    [AvaloniaFact]
    public async Task ConnectByIpShowsMetersAndDisconnectReturnsQuietly()
    {
        var (unit, vm) = await ConnectedAsync();
        using var _ = unit;
        bool lost = false;
        vm.ConnectionLost += _ => lost = true;

        Assert.Equal("Connected  127.0.0.1", vm.ConnectionStatus);
        Assert.True(vm.CanOpenSettings);
        // Meter values only become non-zero once frames from the unit have been applied, so this
        // waits for them instead of reading them at once.
        Assert.True(await WaitUntil(() => vm.Metering.OutCh1 > 0 && vm.Metering.InputA.AnCh1 > 0
            && vm.Metering.InputC.AesCh1 > 0));
        Assert.True(vm.Metering.InputA.IsActive);

        vm.DisconnectCommand.Execute(null);
        Assert.True(await WaitUntil(() => vm.ConnectionStatus == "Not connected"));
        // Gives a late ConnectionLost time to fire, so the check below shows that a user
        // disconnect never raises it.
        await Task.Delay(200);
        Assert.False(vm.IsConnected);
        Assert.False(lost);
    }

    [AvaloniaFact]
    public async Task MicAndSwitchCommandsChangeTheUnitAndComeBackInTheMeterFrame()
    {
        var (unit, vm) = await ConnectedAsync();
        using var _ = unit;
        var m = vm.Metering;
        Assert.True(await WaitUntil(() => m.InputA.IsActive));

        await m.ToggleMicOnCommand.ExecuteAsync(null);
        await m.ToggleSwitchBCommand.ExecuteAsync(null);
        await m.ToggleLineListenCommand.ExecuteAsync(null);

        // The toggles are awaited, so the simulator's bytes must already hold the new bits here,
        // before any meter frame has come back.
        Assert.Equal(0x01, unit.State[58] & 0x01);
        Assert.Equal(0x03, unit.State[52] & 0x07);
        Assert.Equal(0x40, unit.State[60]);
        Assert.True(await WaitUntil(() => m.MicOn && m.SwitchB && m.InputB.IsActive && m.LineListen));
        await Task.Delay(200);
        // The extra 200 ms lets later frames arrive, which proves the unit keeps reporting the
        // toggled state and that the other switches stayed unchanged.
        Assert.True(m.MicOn && m.SwitchA && m.SwitchB && !m.SwitchC && !m.MicListen && !m.LineOn);
        vm.DisconnectCommand.Execute(null);
    }

    [AvaloniaFact]
    public async Task ConnectingWhereNothingListensEndsInConnectionLost()
    {
        var vm = new MainWindowViewModel { SelectedIp = "127.0.0.1" };
        string? lostIp = null;
        vm.ConnectionLost += ip => lostIp = ip;

        await vm.ConnectCommand.ExecuteAsync(null);

        // Nothing listens on the port, so ConnectAsync completes with the client in Error rather
        // than throwing. ConnectionLost then carries the IP that failed.
        Assert.Equal(ConnectionState.Error, vm.Client.State);
        Assert.True(await WaitUntil(() => lostIp == "127.0.0.1"));
        Assert.Equal("Connection lost", vm.ConnectionStatus);
        Assert.False(vm.IsConnected);
    }

    [Fact]
    public async Task AFirstHandshakeThatTimesOutIsRetried()
    {
        // This listener accepts the connection but never answers, so the first handshake times
        // out. After it stops, the simulator takes over the port, and the pending connect can only
        // reach Connected by retrying.
        var silent = new TcpListener(IPAddress.Loopback, UnitSimulator.Port);
        silent.Start();
        using var client = new Mx36Client();
        var connect = client.ConnectAsync("127.0.0.1");
        // Holding the accepted socket keeps the silent connection open until the test ends.
        using var held = await silent.AcceptTcpClientAsync();
        silent.Stop();
        using var unit = new UnitSimulator(IPAddress.Loopback);
        unit.Start();

        await connect;
        Assert.Equal(ConnectionState.Connected, client.State);
    }

    [AvaloniaFact]
    public async Task UnitGoingAwayWhileConnectedRaisesConnectionLost()
    {
        var (unit, vm) = await ConnectedAsync();
        bool lost = false;
        vm.ConnectionLost += _ => lost = true;

        unit.Dispose();

        // Uses 10 seconds instead of the default 5, to leave time for the client to notice that
        // the unit is gone.
        Assert.True(await WaitUntil(() => lost, 10000));
        Assert.Equal("Connection lost", vm.ConnectionStatus);
        Assert.False(vm.CanOpenSettings);
    }

    [AvaloniaFact]
    public async Task DemoModeMovesMetersBlocksScanAndSendsNothing()
    {
        // The simulator runs but the view model never connects to it. Its State bytes differ from
        // the values the toggle test expects after sending, which shows that demo toggles stay
        // local.
        using var unit = new UnitSimulator(IPAddress.Loopback);
        unit.Start();
        var vm = new MainWindowViewModel();
        var m = vm.Metering;

        m.ToggleDemoModeCommand.Execute(null);

        Assert.False(vm.CanScan);
        Assert.True(vm.CanOpenSettings);
        Assert.Equal("Demo ON", m.DemoButtonLabel);
        Assert.True(await WaitUntil(() => m.InputA.AesCh1 > 0 && m.InputC.AesCh1 > 0));
        // In demo mode input B's meter stays at zero while A and C move.
        Assert.Equal(0, m.InputB.AesCh1);

        await m.ToggleMicOnCommand.ExecuteAsync(null);
        await m.ToggleSwitchBCommand.ExecuteAsync(null);
        Assert.True(m.MicOn && m.SwitchB && m.InputB.IsActive);
        Assert.Equal(0, unit.State[58]);
        Assert.Equal(0x01, unit.State[52]);

        m.ToggleDemoModeCommand.Execute(null);
        Assert.True(vm.CanScan);
        Assert.Equal(0, m.InputA.AesCh1);
    }

    [Fact]
    public async Task ReadDeviceInfoGivesFirmwareAndSerial()
    {
        using var unit = new UnitSimulator(IPAddress.Loopback) { Serial = "MX36-123456", Firmware = "2.4.1" };
        unit.Start();
        using var client = new Mx36Client();
        await client.ConnectAsync("127.0.0.1");
        Assert.Equal(ConnectionState.Connected, client.State);
        await Task.Delay(100);

        int frames = 0;
        client.MeterUpdated += (_, _) => frames++;
        // Issues device-info reads back to back for one second. Each read must return firmware and
        // serial joined by " — ", which shows that concurrent meter traffic never corrupts a
        // reply.
        for (var end = DateTime.UtcNow.AddSeconds(1); DateTime.UtcNow < end;)
            Assert.Equal("2.4.1 — MX36-123456", await client.ReadDeviceInfoAsync());
        Assert.NotNull(await client.ReadConfigAsync());
        frames = 0;
        await Task.Delay(300);
        // Resets the count after the reads, so it shows that meter frames keep arriving afterwards
        // (more than 3 in 300 ms).
        Assert.True(frames > 3, $"{frames} meter frames after the reads");
    }

    [AvaloniaFact]
    public async Task InputConfigSendsInputModeAndShowsWhatTheUnitReports()
    {
        var (unit, vm) = await ConnectedAsync();
        using var _ = unit;
        var fresh = new InputPanelViewModel();
        // A panel that has not yet received a frame builds its label from the failback option at
        // its current index.
        Assert.Equal(fresh.FailbackLabel, "Fallback: " + fresh.FailbackOptions[fresh.FailbackIndex]);
        var c = vm.Metering.InputC;
        // Waits until the panel reflects the unit's reported mode, so the changes below start from
        // known values.
        Assert.True(await WaitUntil(() => c.InputTypeIndex == 1 && c.FailbackIndex == 0));

        // As InputConfigWindow's Apply does: type first, then failback.
        c.InputTypeIndex = 2;
        c.FailbackIndex = 2;

        // Because << binds tighter than |, this is 2 | 12 = 0x0E: input type 2 in the low two bits
        // and failback index 2 sent as 3 in bits 2–3.
        Assert.True(await WaitUntil(() => (unit.State[55] & 0x0F) == (2 | 3 << 2)), $"unit mode {unit.State[55]:X2}");
        await Task.Delay(300);
        // After 300 ms of further frames, the panel still shows the new values, so the unit's
        // reports confirm them.
        Assert.Equal((2, 2), (c.InputTypeIndex, c.FailbackIndex));
        Assert.Equal("Fallback: None", c.FailbackLabel);
        vm.DisconnectCommand.Execute(null);
    }

    [AvaloniaFact]
    public void FailbackIndicatorsAreRaisedWhenTheReportedModeChangesThem()
    {
        var m = new MainWindowViewModel().Metering;
        var raised = new List<string?>();
        // Records every changed property name, so the test can check that the derived indicators
        // send notifications, not only that their values change.
        m.InputA.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        // Builds a 64-byte data block in which only byte 53 is set, and parses it with
        // FromDataBytes the same way a received frame is parsed.
        static MeterData Frame(byte modeA) { var d = new byte[64]; d[53] = modeA; return MeterData.FromDataBytes(d); }

        // AES with Dante failback and no signal: the backup is not ready, until the unit uses it.
        m.ApplyMeterData(Frame(0x09));
        Assert.True(m.InputA.IsFailbackNotReady);
        raised.Clear();
        m.ApplyMeterData(Frame(0x49));
        Assert.False(m.InputA.IsFailbackNotReady);
        Assert.Contains(nameof(InputPanelViewModel.IsFailbackNotReady), raised);

        // AES with Analog failback, both signals present; then Analog, which has no failback.
        m.ApplyMeterData(Frame(0x31));
        Assert.True(m.InputA.IsFailbackSignalOk);
        raised.Clear();
        m.ApplyMeterData(Frame(0x30));
        Assert.False(m.InputA.IsFailbackSignalOk);
        Assert.Contains(nameof(InputPanelViewModel.IsFailbackSignalOk), raised);
    }
}
