using System.Net.Sockets;

namespace NetworkMonitor.App.Services;

/// <summary>
/// TCP connect timing -- a standard fallback for networks/machines where ICMP echo is blocked.
/// </summary>
public sealed class TcpConnectPingTarget : IPingTarget
{
    public string Name { get; }

    private readonly string _host;
    private readonly int _port;

    public TcpConnectPingTarget(string name, string host, int port = 443)
    {
        Name = name;
        _host = host;
        _port = port;
    }

    /// <summary>
    /// The time includes DNS lookup plus the TCP handshake, so it is usually higher than ICMP
    /// round-trip time to the same host.
    /// </summary>
    public async Task<double?> MeasureLatencyMsAsync(int timeoutMs, CancellationToken ct)
    {
        try
        {
            using var client = new TcpClient();
            var sw = System.Diagnostics.Stopwatch.StartNew();

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout covers resolve and connect together; the linked token still ends early
            // when the monitor itself is cancelled.
            timeoutCts.CancelAfter(timeoutMs);

            await client.ConnectAsync(_host, _port, timeoutCts.Token);

            sw.Stop();
            return sw.Elapsed.TotalMilliseconds;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // The monitor's own cancel goes through, so that it records no sample on shutdown.
            return null;
        }
    }
}
