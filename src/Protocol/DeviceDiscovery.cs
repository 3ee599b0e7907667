/*
 * Finds devices on the local IPv4 network in two ways that run in parallel. A UDP listener joins a
 * multicast group and parses announcement packets. A TCP sweep tries to connect to port 8642 on
 * each host address of the chosen adapter's subnet, or of every active non-loopback interface.
 * Both paths call one local report callback, which dedupes by IP under a lock and passes each
 * first sighting to progress as "ip|name". The listener loops until the token is cancelled or a
 * receive throws, so a scan normally ends only when the caller cancels.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace MX36App.Protocol;

public static class DeviceDiscovery
{
    private static readonly IPAddress MulticastGroup = IPAddress.Parse("225.0.0.88");
    // 22 chars, ends with the separating colon
    private static readonly byte[] DiscoveryMagic = Encoding.ASCII.GetBytes("Woohoo XTA MX36 Here :");
    /// <summary>
    /// Used both as the port the TCP sweep probes and as the UDP port the multicast listener binds
    /// to.
    /// </summary>
    private const int TcpPort = 8642;
    /// <summary>
    /// Each TCP probe gets 400 ms to connect before that host is treated as absent.
    /// </summary>
    private const int TcpTimeoutMs = 400;

    public static async Task<List<string>> ScanAsync(
        IProgress<string>? progress = null,
        CancellationToken ct = default,
        NetworkAdapterInfo? adapter = null)
    {
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var lockObj = new object();

        // Called concurrently by the listener and by many probe tasks, so the HashSet is touched
        // only under lockObj; progress is reported outside the lock.
        void report(string ip, string name)
        {
            bool isNew;
            lock (lockObj) isNew = found.Add(ip);
            if (isNew) progress?.Report($"{ip}|{name}");
        }

        // Run UDP multicast listener and TCP scan in parallel
        await Task.WhenAll(
            ListenMulticastAsync(report, ct),
            TcpScanAsync(report, ct, adapter));

        // Takes the snapshot under the lock because probe tasks may still be finishing their
        // report calls.
        lock (lockObj) return found.ToList();
    }

    // ── Multicast listener ────────────────────────────────────────────────
    private static async Task ListenMulticastAsync(Action<string, string> report, CancellationToken ct)
    {
        UdpClient? udp = null;
        try
        {
            udp = new UdpClient(AddressFamily.InterNetwork);
            // ReuseAddress has to be set before Bind to take effect on port 8642.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket,
                SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, TcpPort));

            // Join multicast on all interfaces
            bool joined = false;
            // Joins the group once per IPv4 address of each active non-loopback interface so
            // announcements arriving on any NIC are received; a failure on one address is ignored.
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    try
                    {
                        udp.JoinMulticastGroup(MulticastGroup, addr.Address);
                        joined = true;
                    }
                    catch { }
                }
            }
            // Fallback when no per-address join succeeded, for example when no active non-loopback
            // interface has an IPv4 address.
            if (!joined)
                udp.JoinMulticastGroup(MulticastGroup);

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Cancellation throws here, and the inner catch turns that into loop exit.
                    var result = await udp.ReceiveAsync(ct);
                    var (name, ip) = ParseAnnouncement(result.Buffer);
                    // Any datagram received, even one that fails to parse, is reported under its
                    // sender's address.
                    var senderIp = ip ?? result.RemoteEndPoint.Address.ToString();
                    report(senderIp, name ?? senderIp);
                }
                catch { break; }
            }
        }
        catch { }
        finally { udp?.Dispose(); }
    }

    // Packet layout (ASCII):
    //   "<magic string><name>:<4 IP bytes>"
    //    [0..21]  magic string, ending in the separator colon
    //    [22..]   device name ASCII, terminated by ':'
    //    then 4 raw IP bytes in display order
    private static (string? name, string? ip) ParseAnnouncement(byte[] data)
    {
        // Requires at least 28 bytes: the 22-byte magic string, a name terminator and four address
        // bytes, plus one more byte.
        if (data.Length < DiscoveryMagic.Length + 6)
            return (null, null);

        // Verify magic prefix
        if (!data.Take(DiscoveryMagic.Length).SequenceEqual(DiscoveryMagic))
            return (null, null);

        int pos = DiscoveryMagic.Length;

        // Read device name until next ':'
        int colonIdx = Array.IndexOf(data, (byte)':', pos);
        // Without a colon after the magic string, the packet is rejected as a whole.
        if (colonIdx < 0)
            return (null, null);

        // The name can be empty when the colon sits directly after the magic string. Example: name
        // "ABC" at 22..24, colon at 25, address bytes at 26..29, so data must be at least 30 bytes
        // long.
        string name = Encoding.ASCII.GetString(data, pos, colonIdx - pos);
        pos = colonIdx + 1;

        // Any bytes after the four address bytes are ignored.
        if (pos + 4 > data.Length)
            return (null, null);

        // 4 raw IP bytes in display order
        var ipStr = new IPAddress(new[] { data[pos], data[pos+1], data[pos+2], data[pos+3] }).ToString();
        return (name, ipStr);
    }
    // ── TCP subnet scan ───────────────────────────────────────────────────
    private static async Task TcpScanAsync(Action<string, string> report, CancellationToken ct,
        NetworkAdapterInfo? adapter)
    {
        List<string> subnetIps;

        // 169.254.x.x = APIPA/link-local — skip TCP sweep
        bool isApipa = adapter is not null && adapter != NetworkAdapterInfo.All
            && adapter.Address.GetAddressBytes() is { Length: >= 2 } b
            && b[0] == 169 && b[1] == 254;

        // An APIPA adapter gets an empty sweep, so discovery relies only on multicast.
        if (isApipa)
            subnetIps = new List<string>();   // multicast listener covers it
        else if (adapter is null || adapter == NetworkAdapterInfo.All)
            subnetIps = GetAllSubnetAddresses();
        else
            subnetIps = GetSubnetAddresses(adapter.Address, adapter.Mask);

        var tasks = new List<Task>();
        // At most 64 probes run at once; a slot is taken before each Task.Run and released in the
        // probe's finally.
        var sem = new SemaphoreSlim(64);   // limit concurrent probes

        foreach (var ip in subnetIps)
        {
            if (ct.IsCancellationRequested) break;
            // Cancellation while waiting for a slot stops scheduling; probes already started are
            // still awaited below.
            try { await sem.WaitAsync(ct); }
            catch (OperationCanceledException) { break; }

            // Passing CancellationToken.None makes sure the lambda starts, so its finally always
            // releases the slot it was given.
            tasks.Add(Task.Run(async () =>
            {
                try
                {
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    cts.CancelAfter(TcpTimeoutMs);
                    using var tcp = new TcpClient();
                    await tcp.ConnectAsync(ip, TcpPort, cts.Token);
                    // A completed TCP connect alone counts as a find, and the IP is used as the
                    // name.
                    report(ip, ip);
                }
                catch { }
                finally { sem.Release(); }
            }, CancellationToken.None));
        }

        try { await Task.WhenAll(tasks); }
        catch { }
    }

    private static List<string> GetAllSubnetAddresses()
    {
        var all = new List<string>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var addr in nic.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (addr.IPv4Mask is null) continue;
                var bytes = addr.Address.GetAddressBytes();
                // Skip APIPA link-local range
                if (bytes[0] == 169 && bytes[1] == 254) continue;
                // Two addresses on the same subnet add duplicate entries; report dedupes them.
                all.AddRange(GetSubnetAddresses(addr.Address, addr.IPv4Mask));
            }
        }
        return all;
    }

    private static List<string> GetSubnetAddresses(IPAddress address, IPAddress mask)
    {
        var result = new List<string>();
        var addr = address.GetAddressBytes();
        var maskB = mask.GetAddressBytes();
        // Counts all clear bits no matter where they sit in the mask.
        int zeroBits = CountZeroBits(maskB);
        // Caps the sweep at 16 host bits, in the host's own /16. A /8 on 10.x.x.x therefore scans
        // only 10.x.0.1 to 10.x.255.254.
        if (zeroBits > 16) { zeroBits = 16; maskB = [255, 255, 0, 0]; }   // safety: max 65534 hosts

        var network = new byte[4];
        for (int i = 0; i < 4; i++) network[i] = (byte)(addr[i] & maskB[i]);

        int total = 1 << zeroBits;
        for (int i = 1; i < total - 1; i++)
        {
            var host = (byte[])network.Clone();
            int n = i;
            for (int b = 3; b >= 0 && n > 0; b--) { host[b] = (byte)(network[b] | (n & 0xFF)); n >>= 8; }
            result.Add(new IPAddress(host).ToString());
        }
        return result;
    }

    private static int CountZeroBits(byte[] mask)
    {
        int count = 0;
        foreach (var b in mask)
            for (int i = 0; i < 8; i++)
                if ((b & (1 << i)) == 0) count++;
        return count;
    }
}
