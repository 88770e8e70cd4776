using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using NetworkMonitor.App.Services;

// The tests set process-wide environment variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetworkMonitor.Tests;

internal static class TestEnvironment
{
    public static string NewFolder() => Directory.CreateTempSubdirectory("networkmonitor-tests-").FullName;

    /// <summary>
    /// DatabaseService writes under LocalApplicationData, which on Linux follows XDG_DATA_HOME: each
    /// call points it at a new temporary folder, never at the user's own.
    /// </summary>
    public static DatabaseService NewDatabase()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());
        return new DatabaseService();
    }

    public static int FreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// The stubs/PublicServers program, started on a free loopback port for one test.
/// </summary>
internal sealed class PublicServersProcess : IDisposable
{
    private readonly Process _process;

    public string BaseUrl { get; }

    public PublicServersProcess(string installerFolder)
    {
        int port = TestEnvironment.FreeLoopbackPort();
        BaseUrl = $"http://127.0.0.1:{port}";
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PublicServers.dll"));
        start.ArgumentList.Add(port.ToString());
        start.ArgumentList.Add(installerFolder);
        _process = Process.Start(start)!;
        // The program writes its first line once it listens.
        _process.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}
