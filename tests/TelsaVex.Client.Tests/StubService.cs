using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace TelsaVex.Client.Tests;

/// <summary>
/// Runs the stand-in TelsaVex service (stubs/TelsaVexServer, built by the test project's
/// ProjectReference) on a free loopback port. Tests that use it, or set TELSAVEX_SERVICE_URL, join
/// the collection named <see cref="Collection"/> so they never run side by side.
/// </summary>
public sealed class StubService : IAsyncDisposable
{
    public const string Collection = "TelsaVex stand-in service";

    /// <summary>
    /// Finds the stub's build output for the same configuration as the tests. For a base directory
    /// ending in bin/Debug/net10.0/, the folder name taken is Debug, and five levels up is the
    /// folder that holds both tests and stubs.
    /// </summary>
    private static readonly string DllPath = Path.GetFullPath(Path.Combine(
        AppContext.BaseDirectory, "../../../../../stubs/TelsaVexServer/bin",
        Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/', '\\')))!, "net10.0", "TelsaVexServer.dll"));
    private readonly int _port;
    private Process? _process;

    private StubService(int port)
    {
        _port = port;
        BaseUrl = new Uri($"http://127.0.0.1:{port}/");
    }

    public Uri BaseUrl { get; }

    public static async Task<StubService> StartAsync()
    {
        // The port is chosen once and kept for every restart of this instance.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var service = new StubService(port);
        await service.RunAsync();
        return service;
    }

    public async Task RestartAsync()
    {
        await StopAsync();
        await RunAsync();
    }

    private async Task RunAsync()
    {
        if (!File.Exists(DllPath))
        {
            throw new FileNotFoundException("The stand-in service is not built.", DllPath);
        }
        // --urls binds the service to exactly BaseUrl, and ArgumentList passes each argument
        // separately, with no shell quoting.
        var start = new ProcessStartInfo("dotnet") { ArgumentList = { DllPath, "--urls", BaseUrl.ToString().TrimEnd('/') } };
        start.Environment["Logging__LogLevel__Default"] = "Warning";
        _process = Process.Start(start)!;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        // Polls every 100 ms until a success response, the 30-second deadline, or an early exit of
        // the process.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline && !_process.HasExited; await Task.Delay(100))
        {
            try
            {
                // Refused connections and two-second request timeouts are expected while the
                // service starts, so both are swallowed and polling continues.
                using var response = await http.GetAsync(new Uri(BaseUrl, "api/client/v1/egress"));
                if (response.IsSuccessStatusCode)
                {
                    return;
                }
            }
            catch (HttpRequestException)
            {
            }
            catch (TaskCanceledException)
            {
            }
        }
        // The process is killed before throwing, so it does not outlive the failed start.
        await StopAsync();
        throw new InvalidOperationException($"The stand-in service did not answer on {BaseUrl}.");
    }

    private async Task StopAsync()
    {
        if (_process is null)
        {
            return;
        }
        if (!_process.HasExited)
        {
            // Kills the whole tree, so no child of the dotnet host survives.
            _process.Kill(entireProcessTree: true);
        }
        await _process.WaitForExitAsync();
        _process.Dispose();
        // Cleared so a later StopAsync does nothing and RunAsync can start a new process.
        _process = null;
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}
