using Xunit;

namespace PrireTo.Windows.Tests;

/// <summary>
/// The app's jobs through its own classes, as MainWindow joins them, against the stand-ins.
/// </summary>
[Collection("panel")]
public sealed class JobTests(PanelFixture panel)
{
    private readonly PrireToApiClient api = new();
    /// <summary>
    /// xUnit builds a new instance for each test, so each test logs in from a device id the panel
    /// has not seen before.
    /// </summary>
    private readonly string device = Guid.NewGuid().ToString("N");

    /// <summary>
    /// The tests treat this file as the installed tunnel: it must exist after
    /// VpnEngine.ConnectAsync and be gone after a disconnect or a failed connect.
    /// </summary>
    private string TunnelFile => Path.Combine(panel.TunnelsDir, "PrireTo.up");

    [Fact]
    public void SettingsAreSavedAndLoadedBackKeepingTheDevice()
    {
        var settings = AppSettings.Load();
        settings.Username = "ana";
        settings.SessionId = 42;
        settings.SplitTunnelApps.Add(@"C:\Apps\browser.exe");
        settings.Save();

        var loaded = AppSettings.Load();
        Assert.Equal("ana", loaded.Username);
        Assert.Equal(42, loaded.SessionId);
        Assert.Equal([@"C:\Apps\browser.exe"], loaded.SplitTunnelApps);
        Assert.False(string.IsNullOrWhiteSpace(loaded.DeviceUid));
        Assert.Equal(settings.DeviceUid, loaded.DeviceUid);

        // A corrupt settings.json must make Load fall back to the defaults instead of throwing.
        File.WriteAllText(Path.Combine(AppSettings.Folder, "settings.json"), "{ not json");
        var fresh = AppSettings.Load();
        Assert.Equal("", fresh.Username);
        Assert.Equal("all", fresh.SplitTunnelMode);
    }

    [Fact]
    public async Task LogsInWithResellerCodeUserAndPassword()
    {
        var response = await api.LoginAsync("R100", "ana", "ana-pass", device);
        Assert.False(string.IsNullOrWhiteSpace(response.Token));
        Assert.Equal("ana", response.Customer?.Username);
    }

    [Fact]
    public async Task RefusedLoginsShowThePanelsReasonInPortuguese()
    {
        async Task<string> Refusal(string user, string password, string deviceUid)
            => (await Assert.ThrowsAsync<InvalidOperationException>(() => api.LoginAsync("R100", user, password, deviceUid))).Message;

        Assert.Equal("User ou password invalidos.", await Refusal("ana", "wrong", device));
        Assert.Equal("Cliente expirado ou bloqueado.", await Refusal("rui", "rui-pass", device));
        // This login adds the device to eva's set, so the login from a second new device hits the
        // panel's refusal of an unknown device once the set's count has reached DeviceLimit.
        await api.LoginAsync("R100", "eva", "eva-pass", device);
        Assert.Equal("Limite de dispositivos atingido.", await Refusal("eva", "eva-pass", Guid.NewGuid().ToString("N")));
    }

    [Fact]
    public async Task LogsInOnceWithAnAccessCode()
    {
        // The panel marks a code as used only when its login is let in. The repeated call
        // therefore finds no unused entry and gets a 401 LOGIN_CODE_INVALID, which the client
        // shows in Portuguese.
        var response = await api.LoginWithCodeAsync("SN-4827#", device);
        Assert.False(string.IsNullOrWhiteSpace(response.Token));
        Assert.Equal("ana", response.Customer?.Username);

        var reused = await Assert.ThrowsAsync<InvalidOperationException>(() => api.LoginWithCodeAsync("SN-4827#", device));
        Assert.Equal("Codigo invalido ou expirado.", reused.Message);
    }

    [Fact]
    public async Task ListsRegionsAndChecksForAWindowsUpdate()
    {
        var regions = await api.GetRegionsAsync();
        Assert.Contains(regions.Regions, region => region.Code == "es" && region.Label == "Espanha");

        var version = await api.GetVersionAsync();
        Assert.Equal("windows", version.Platform);
        Assert.Equal(20, version.LatestVersionCode);
        Assert.EndsWith(".zip", version.DownloadUrl);

        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateManager.DownloadAndRunAsync(version.ApkUrl));
    }

    [Fact]
    public async Task ConnectsARegionSendsHeartbeatsAndDisconnects()
    {
        await api.LoginAsync("R100", "ana", "ana-pass", device);
        // Session ids come from a counter that every test shares, so only positivity is checked.
        var response = await api.ConnectAsync(device, "es");
        Assert.True(response.SessionId > 0);

        var vpn = new VpnEngine();
        await vpn.ConnectAsync(response);
        Assert.Equal("wireguard", vpn.ActiveProtocol);
        Assert.Contains("# PrireTo es session " + response.SessionId, File.ReadAllText(TunnelFile));
        await api.HeartbeatAsync(response.SessionId, device, vpn.ActiveProtocol);

        await vpn.DisconnectAsync();
        await api.DisconnectAsync(response.SessionId);
        Assert.Null(vpn.ActiveProtocol);
        Assert.False(File.Exists(TunnelFile));
    }

    [Fact]
    public async Task ASecondConnectReplacesTheFirstSessionAndUnavailableRegionsAreRefused()
    {
        await api.LoginAsync("R100", "ana", "ana-pass", device);
        // A second connect from the same customer and device closes every earlier session of that
        // pair. A heartbeat on the first session then gets a 409, and the client's message carries
        // SESSION_REPLACED.
        var first = await api.ConnectAsync(device, "auto");
        var second = await api.ConnectAsync(device, "fr");

        var replaced = await Assert.ThrowsAsync<InvalidOperationException>(() => api.HeartbeatAsync(first.SessionId, device, "wireguard"));
        Assert.Contains("SESSION_REPLACED", replaced.Message);
        await api.HeartbeatAsync(second.SessionId, device, "wireguard");

        // The panel answers 503 when no available region matches the request, and the client turns
        // that into this message.
        var unavailable = await Assert.ThrowsAsync<InvalidOperationException>(() => api.ConnectAsync(device, "de"));
        Assert.Equal("VPN indisponivel no painel.", unavailable.Message);
    }

    [Fact]
    public async Task VpnEngineRemovesATunnelThatCannotReachThePanel()
    {
        await api.LoginAsync("R100", "ana", "ana-pass", device);
        var response = await api.ConnectAsync(device, "es", forceRefresh: true);
        // FreePort stops its listener before returning, so nothing answers on that port, and the
        // engine must fail with "sem internet" and remove the tunnel it wrote.
        Environment.SetEnvironmentVariable("PRIRETO_API_URLS", $"http://127.0.0.1:{PanelFixture.FreePort()}");
        try
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new VpnEngine().ConnectAsync(response));
            Assert.Contains("sem internet", error.Message);
            Assert.False(File.Exists(TunnelFile));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PRIRETO_API_URLS", panel.Url);
        }
    }

    [Fact]
    public async Task VpnEngineRefusesProfilesItCannotInstall()
    {
        var vpn = new VpnEngine();
        await Assert.ThrowsAsync<InvalidOperationException>(() => vpn.ConnectAsync(new ConnectResponse
        {
            SessionId = 1,
            Vpn = new VpnProfile { Protocol = "openvpn", Config = "client" }
        }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => vpn.ConnectAsync(new ConnectResponse
        {
            SessionId = 1,
            Vpn = new VpnProfile { Protocol = "wireguard", Config = " " }
        }));
        // Neither refused profile may leave a protocol marked as active.
        Assert.Null(vpn.ActiveProtocol);
    }

    [Fact]
    public async Task BaseUrlsThatDoNotAnswerAreSkipped()
    {
        var dead = $"http://127.0.0.1:{PanelFixture.FreePort()}";
        try
        {
            Environment.SetEnvironmentVariable("PRIRETO_API_URLS", $"{dead};{panel.Url}/not-the-panel;{panel.Url}");
            Assert.NotEmpty((await api.GetRegionsAsync()).Regions);

            // With only the dead address left, the client must give up with its no-connection
            // message.
            Environment.SetEnvironmentVariable("PRIRETO_API_URLS", dead);
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetRegionsAsync());
            Assert.Equal("Sem ligacao ao servidor.", error.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PRIRETO_API_URLS", panel.Url);
        }
    }
}
