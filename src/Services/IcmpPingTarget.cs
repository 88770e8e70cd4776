using System.Net.NetworkInformation;

namespace NetworkMonitor.App.Services;

/// <summary>
/// True ICMP echo (<see cref="Ping"/>) for raw latency.
/// </summary>
public sealed class IcmpPingTarget : IPingTarget
{
    public string Name { get; }

    private readonly string _host;

    public IcmpPingTarget(string name, string host)
    {
        Name = name;
        _host = host;
    }

    public async Task<double?> MeasureLatencyMsAsync(int timeoutMs, CancellationToken ct)
    {
        try
        {
            using var ping = new Ping();
            // WaitAsync only stops waiting when ct is cancelled; the ping itself runs until its
            // own timeout.
            PingReply reply = await ping.SendPingAsync(_host, timeoutMs).WaitAsync(ct);
            // Anything other than Success, such as a timeout or an unreachable host, counts as a
            // lost ping.
            return reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // The monitor's own cancel goes through, so that it records no sample on shutdown.
            return null;
        }
    }
}
