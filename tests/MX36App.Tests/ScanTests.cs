/*
 * Tests device discovery against a simulator on loopback. One test calls the address sweep
 * directly. Another runs the view model's scan while a hand-built UDP announcement is sent, and
 * checks that both sources end up in the list. A third checks the order and filtering of the
 * adapter list. Limiting the sweep to the /30 loopback adapter keeps each scan short.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Headless.XUnit;
using Mx36Simulator;
using MX36App.Protocol;
using MX36App.ViewModels;

namespace MX36App.Tests;

/// <summary>Scans a loopback adapter only (127.0.0.1/30), so the sweep touches 127.0.0.1–2 alone.</summary>
public class ScanTests
{
    /// <summary>
    /// Shared by both scan tests as the adapter to sweep.
    /// </summary>
    private static readonly NetworkAdapterInfo Loopback =
        new("lo", IPAddress.Loopback, IPAddress.Parse("255.255.255.252"));

    [Fact]
    public async Task SweepReportsTheUnitOnceAndReturnsWhenCancelled()
    {
        using var unit = new UnitSimulator(IPAddress.Loopback);
        unit.Start();
        var reports = new List<string>();
        // The scan runs until this token cancels after 2 seconds, and it is expected to return its
        // results normally rather than throw.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));

        var found = await DeviceDiscovery.ScanAsync(new SyncProgress(reports), cts.Token, Loopback);

        // Each report is formatted as "ip|ip". A single entry shows the unit was reported once
        // even though the sweep ran until cancelled.
        Assert.Equal(["127.0.0.1|127.0.0.1"], reports);
        Assert.Equal(["127.0.0.1"], found);
    }

    [AvaloniaFact]
    public async Task ScanListsAnAnnouncedUnitByNameBesideTheSweptOne()
    {
        using var unit = new UnitSimulator(IPAddress.Loopback);
        unit.Start();
        var vm = new MainWindowViewModel { SelectedAdapter = Loopback };
        // Not awaited yet, so the scanning flags can be checked while the scan is still running.
        var scan = vm.ScanCommand.ExecuteAsync(null);
        Assert.True(vm.IsScanning);
        Assert.False(vm.CanScan);

        // An announcement laid out exactly as documented: magic, name, ':' and the 4 IP bytes.
        var packet = Encoding.ASCII.GetBytes("Woohoo XTA MX36 Here :Studio 2:").Concat(new byte[] { 10, 1, 2, 3 }).ToArray();
        using var udp = new UdpClient();
        // Gives the scan time to start listening on UDP 8642 before the announcement is sent.
        await Task.Delay(300);
        await udp.SendAsync(packet, new IPEndPoint(IPAddress.Loopback, 8642));

        await scan;
        Assert.Contains("Studio 2  (10.1.2.3)", vm.DiscoveredDevices);
        Assert.Contains("127.0.0.1", vm.DiscoveredDevices);
        Assert.True(vm.CanScan);
    }

    [AvaloniaFact]
    public void AdapterListStartsWithAllAdaptersThenEachUpIPv4AddressButLoopback()
    {
        var vm = new MainWindowViewModel();
        // Clearing the selection first shows that a refresh puts the All entry back as the
        // selected adapter.
        vm.SelectedAdapter = null;
        vm.RefreshAdaptersCommand.Execute(null);

        Assert.Same(NetworkAdapterInfo.All, vm.NetworkAdapters[0]);
        Assert.Same(NetworkAdapterInfo.All, vm.SelectedAdapter);
        Assert.All(vm.NetworkAdapters.Skip(1), a =>
        {
            Assert.Equal(AddressFamily.InterNetwork, a.Address.AddressFamily);
            Assert.False(IPAddress.IsLoopback(a.Address));
            Assert.Contains(a.Address.ToString(), a.ToString());
        });
    }

    /// <summary>
    /// Adds each report on the calling thread under a lock. Progress&lt;T&gt; would post reports to
    /// a context or the thread pool, so they might still be missing when the scan returns.
    /// </summary>
    private sealed class SyncProgress(List<string> reports) : IProgress<string>
    {
        public void Report(string value) { lock (reports) reports.Add(value); }
    }
}
