/*
 * Runs InterfaceMonitorService on this machine and checks that its first sample names an interface
 * with an IPv4 gateway and reports non-negative speeds; the test fails if no sample arrives within
 * 10 s.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NetworkMonitor.App.Models;
using NetworkMonitor.App.Services;

namespace NetworkMonitor.Tests;

public sealed class InterfaceMonitorServiceTests
{
    [Fact]
    public async Task ASampleComesFromThisMachinesGatewayInterface()
    {
        using var monitor = new InterfaceMonitorService();
        var first = new TaskCompletionSource<InterfaceSample>();
        // TrySetResult keeps later ticks from throwing once the first sample has completed the
        // task.
        monitor.SampleCollected += (_, sample) => first.TrySetResult(sample);

        monitor.Start();
        InterfaceSample sample = await first.Task.WaitAsync(TimeSpan.FromSeconds(10));

        IEnumerable<string> gatewayInterfaces = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
            .Select(n => n.Name);
        Assert.Contains(sample.InterfaceName, gatewayInterfaces);
        Assert.True(sample.DownloadMbps >= 0 && sample.UploadMbps >= 0);
    }
}
