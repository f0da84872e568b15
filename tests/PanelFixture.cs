using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace PrireTo.Windows.Tests;

/// <summary>
/// Starts the panel stand-in (stubs/Panel) on a free loopback port, points the app's settings at
/// it and at the WireGuard stand-in, and keeps the app's files in a temp folder.
/// </summary>
public sealed class PanelFixture : IAsyncLifetime
{
    private Process? panel;

    public string Url { get; } = $"http://127.0.0.1:{FreePort()}";
    public string Work { get; } = Directory.CreateTempSubdirectory("prireto-tests-").FullName;
    public string TunnelsDir => Path.Combine(Work, "tunnels");

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async Task InitializeAsync()
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
#if DEBUG
        const string configuration = "Debug";
#else
        const string configuration = "Release";
#endif
        Environment.SetEnvironmentVariable("PRIRETO_API_URLS", Url);
        Environment.SetEnvironmentVariable("PRIRETO_WIREGUARD", Path.Combine(root, "stubs", "wireguard", "wireguard"));
        Environment.SetEnvironmentVariable("WIREGUARD_STUB_DIR", TunnelsDir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Work, "config"));

        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(root, "stubs", "Panel", "bin", configuration, "net10.0", "Panel.dll"));
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add(Url);
        panel = Process.Start(start)!;

        using var http = new HttpClient();
        for (var waited = 0; ; waited += 200)
        {
            try
            {
                (await http.GetAsync(Url + "/app/regions")).EnsureSuccessStatusCode();
                return;
            }
            catch (HttpRequestException) when (waited < 30000 && !panel.HasExited)
            {
                await Task.Delay(200);
            }
        }
    }

    public Task DisposeAsync()
    {
        panel?.Kill(entireProcessTree: true);
        panel?.Dispose();
        Directory.Delete(Work, recursive: true);
        return Task.CompletedTask;
    }
}

[CollectionDefinition("panel")]
public sealed class PanelCollection : ICollectionFixture<PanelFixture>
{
}
