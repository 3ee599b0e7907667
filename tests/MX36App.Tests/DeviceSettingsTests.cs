using System.Net;
using Mx36Simulator;
using MX36App.Protocol;
using MX36App.ViewModels;

namespace MX36App.Tests;

public class DeviceSettingsTests
{
    private static async Task<(UnitSimulator, Mx36Client)> ConnectedAsync()
    {
        var unit = new UnitSimulator(IPAddress.Loopback);
        unit.Start();
        var client = new Mx36Client();
        await client.ConnectAsync("127.0.0.1");
        return (unit, client);
    }

    [Fact]
    public async Task ReadEditApplyAndReadAgainShowsTheChangesAndKeepsUnmodelledBytes()
    {
        var (unit, client) = await ConnectedAsync();
        using var _ = unit;
        using var __ = client;
        var vm = new SettingsViewModel(client);
        Assert.True(vm.IsConnected);

        await vm.ReadFromDeviceCommand.ExecuteAsync(null);
        Assert.Equal("192.168.10.21", vm.NetCtlIp);
        Assert.Equal("192.168.10.20", vm.NetDanteIp);
        Assert.Equal(30m, vm.EvacHoldSec);
        Assert.True(vm.IsNetCtlManual);

        vm.Aes34B = 3;
        vm.Net34C = 2;
        vm.NetAuxMode = 2;
        vm.GpiCh3 = true;
        vm.GpiMono34 = true;
        vm.EvacHoldSec = 45;
        vm.ExtSyncMode = 1;
        vm.NetCtlIp = "10.0.0.7";
        await vm.ApplyCommand.ExecuteAsync(null);
        Assert.Equal("Configuration sent to device.", vm.StatusMessage);

        var again = new SettingsViewModel(client);
        await again.ReadFromDeviceCommand.ExecuteAsync(null);
        Assert.Equal((3, 2, 2, 1), (again.Aes34B, again.Net34C, again.NetAuxMode, again.ExtSyncMode));
        Assert.True(again.GpiCh3 && again.GpiMono34 && !again.GpiCh1 && !again.GpiStereo12);
        Assert.Equal(45m, again.EvacHoldSec);
        Assert.Equal("10.0.0.7", again.NetCtlIp);
        Assert.Equal(0x48, unit.Config[1]);
        Assert.Equal(0xA5, unit.Config[200]);
        Assert.Equal("192.168.10.20", again.NetDanteIp);
    }

    [Fact]
    public async Task ApplyRefusesABadAddressAndApplyBeforeReadSendsNothing()
    {
        var (unit, client) = await ConnectedAsync();
        using var _ = unit;
        using var __ = client;
        var vm = new SettingsViewModel(client);
        var before = (byte[])unit.Config.Clone();

        vm.EvacHoldSec = 60;
        await vm.ApplyCommand.ExecuteAsync(null);
        Assert.Equal("Read from the device first.", vm.StatusMessage);

        await vm.ReadFromDeviceCommand.ExecuteAsync(null);
        vm.EvacHoldSec = 60;
        vm.NetCtlIp = "10.0.0.300";
        await vm.ApplyCommand.ExecuteAsync(null);
        Assert.Equal("Invalid control IP address.", vm.StatusMessage);
        vm.NetCtlIp = "10.0.0.3";
        vm.NetCtlSn = "fe80::1";
        await vm.ApplyCommand.ExecuteAsync(null);
        Assert.Equal("Invalid control subnet mask.", vm.StatusMessage);

        await Task.Delay(200);
        Assert.Equal(before, unit.Config);
    }
}
