/*
 * Support code for a Windows VPN client: settings and a log kept under the roaming app-data
 * folder, a per-user Run-key startup toggle, an updater, a WireGuard tunnel driver and an HTTP
 * client for a panel API. PrireToApiClient tries each base URL from PRIRETO_API_URLS in turn and
 * keeps the login token for later connect, disconnect and heartbeat calls. VpnEngine takes a
 * ConnectResponse from that connect call, installs its config through wireguard.exe, then checks
 * that the panel is reachable with a tokenless regions request from its own client.
 * AppSettings.Load creates and saves DeviceUid the first time, so it should run before anything
 * sends that id.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace PrireTo.Windows;

internal sealed record RegionItem(string Code, string Label)
{
    /// <summary>
    /// ToString returns Label, so anything that formats the item as text shows the label rather
    /// than the code.
    /// </summary>
    public override string ToString() => Label;
}

internal sealed class LoginResponse
{
    public string? Token { get; set; }
    public LoginCustomer? Customer { get; set; }
}

internal sealed class LoginCustomer
{
    public string? Username { get; set; }
}

internal sealed class RegionsResponse
{
    public List<RegionInfo> Regions { get; set; } = [];
}

internal sealed class RegionInfo
{
    public string? Code { get; set; }
    public string? Label { get; set; }
    public string? Name { get; set; }
}

internal sealed class AppVersionResponse
{
    public string? Platform { get; set; }
    public string? LatestVersion { get; set; }
    public int? LatestVersionCode { get; set; }
    public string? Notes { get; set; }
    public string? DownloadUrl { get; set; }
    public string? ApkUrl { get; set; }
}

internal sealed class ConnectResponse
{
    public long SessionId { get; set; }
    public VpnProfile? Vpn { get; set; }
}

internal sealed class VpnProfile
{
    public string? Protocol { get; set; }

    /// <summary>
    /// The tunnel configuration text that VpnEngine installs.
    /// </summary>
    public string? Config { get; set; }
}

internal static class PrireToConfig
{
    /// <summary>
    /// The panel's base URLs in order, from PRIRETO_API_URLS (separated by ';'). Read on every
    /// call; unset, the list is empty.
    /// </summary>
    public static string[] ApiBaseUrls => (Environment.GetEnvironmentVariable("PRIRETO_API_URLS") ?? "")
        .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// A non-empty PRIRETO_WIREGUARD wins; an unset or empty variable falls back to
    /// WireGuard\wireguard.exe under the ProgramFiles special folder.
    /// </summary>
    public static string WireGuardPath => Environment.GetEnvironmentVariable("PRIRETO_WIREGUARD") is { Length: > 0 } path
        ? path
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard", "wireguard.exe");
}

internal sealed class AppSettings
{
    /// <summary>
    /// Used only by Save; Load deserializes with default options, so property names in the file
    /// must match in case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Shared by the settings file, the log and the tunnel config that VpnEngine writes.
    /// </summary>
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrireTo");
    private static string FilePath => Path.Combine(Folder, "settings.json");

    public string ResellerCode { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public bool RememberLogin { get; set; }
    public string Token { get; set; } = "";
    public long SessionId { get; set; }
    public string LastRegion { get; set; } = "";
    public bool AutoConnectOnOpen { get; set; }
    public bool StartWithWindows { get; set; }
    public string SplitTunnelMode { get; set; } = "all";
    public List<string> SplitTunnelApps { get; set; } = [];
    public string DeviceUid { get; set; } = "";

    /// <summary>
    /// A missing or unreadable file gives defaults. The device id is made once and saved, so the
    /// panel keeps seeing the same device.
    /// </summary>
    public static AppSettings Load()
    {
        AppSettings settings;
        try
        {
            settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            settings = new AppSettings();
        }

        // A blank or whitespace id is replaced too; the "N" format gives 32 hex digits with no
        // hyphens. Saving here can throw, because Save has no catch.
        if (string.IsNullOrWhiteSpace(settings.DeviceUid))
        {
            settings.DeviceUid = Guid.NewGuid().ToString("N");
            settings.Save();
        }
        return settings;
    }

    public void Save()
    {
        // CreateDirectory does nothing if the folder exists, so Save works on first run too.
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
    }
}

internal static class AppLog
{
    /// <summary>
    /// Appends a timestamped line to the log in the settings folder. Never throws.
    /// </summary>
    public static void Write(string message, Exception? error = null)
    {
        try
        {
            Directory.CreateDirectory(AppSettings.Folder);
            // Each line is a local timestamp, the message and, if given, " | " plus the
            // exception's full text.
            File.AppendAllText(Path.Combine(AppSettings.Folder, "prireto.log"),
                $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {message}{(error is null ? "" : " | " + error)}{Environment.NewLine}");
        }
        catch { }
    }
}

internal static class StartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "PrireTo VPN";

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // OpenSubKey returns null when the Run key is absent; only a string value counts as
        // enabled.
        return key?.GetValue(ValueName) is string;
    }

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // The path is quoted so a path with spaces reads as one command.
        if (enabled) key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
        else key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}

internal static class UpdateManager
{
    /// <summary>
    /// Downloads the update to a new temp folder and starts it: an .exe directly, a .zip after
    /// extracting it, through the installer inside.
    /// </summary>
    public static async Task DownloadAndRunAsync(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) throw new InvalidOperationException("Link de update indisponivel.");

        // Each call gets a fresh folder, so files from an earlier download don't clash with this
        // one.
        var folder = Path.Combine(Path.GetTempPath(), "PrireToUpdate", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // The name is the last segment of the URL's path, without any query string; a path
        // "/files/Setup.zip" gives "Setup.zip".
        var file = Path.Combine(folder, Path.GetFileName(new Uri(url).LocalPath));
        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
        {
            // The whole download is held in memory before it is written; the client allows up to
            // ten minutes.
            await File.WriteAllBytesAsync(file, await http.GetByteArrayAsync(url));
        }

        if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            ZipFile.ExtractToDirectory(file, folder);
            // The archive is extracted beside itself, and the first .exe found anywhere in the
            // tree is run; with several, the file-system enumeration order decides.
            file = Directory.EnumerateFiles(folder, "*.exe", SearchOption.AllDirectories).FirstOrDefault()
                ?? throw new InvalidOperationException("Instalador nao encontrado no update.");
        }
        // Shell execution starts the installer and the method returns at once, without waiting for
        // it.
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
    }
}

internal sealed class VpnEngine
{
    /// <summary>
    /// The config file is named after the tunnel so the name passed to /uninstalltunnelservice
    /// matches the tunnel installed from that file.
    /// </summary>
    private const string TunnelName = "PrireTo";
    /// <summary>
    /// A client with no token; GetRegionsAsync sends no bearer anyway.
    /// </summary>
    private readonly PrireToApiClient panel = new();

    /// <summary>
    /// Set, lower-cased, only after the reachability check passes; cleared by every disconnect.
    /// </summary>
    public string? ActiveProtocol { get; private set; }

    /// <summary>
    /// Installs the profile as the WireGuard tunnel service, then asks the panel through it. A
    /// tunnel that can't reach the panel is removed again and fails with "sem internet".
    /// </summary>
    public async Task ConnectAsync(ConnectResponse response)
    {
        // Both checks run before the current tunnel is touched, so a bad profile leaves an
        // existing tunnel up.
        var protocol = response.Vpn?.Protocol ?? "";
        if (!protocol.Equals("wireguard", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Protocolo VPN nao suportado: {protocol}.");
        }
        if (string.IsNullOrWhiteSpace(response.Vpn?.Config))
        {
            throw new InvalidOperationException("Configuracao VPN vazia.");
        }

        // Any earlier tunnel is removed first, and the same config file is overwritten each time.
        await DisconnectAsync();
        Directory.CreateDirectory(AppSettings.Folder);
        var configPath = Path.Combine(AppSettings.Folder, TunnelName + ".conf");
        await File.WriteAllTextAsync(configPath, response.Vpn.Config);
        var (exitCode, output) = await RunWireGuardAsync("/installtunnelservice", configPath);
        if (exitCode != 0)
        {
            throw new InvalidOperationException("Falha ao instalar o tunel WireGuard: " + output);
        }

        try
        {
            // The probe goes out with the tunnel installed. Any InvalidOperationException removes
            // the tunnel, including "Sem ligacao ao servidor." when every base URL fails, an empty
            // URL list, and specific panel errors.
            await panel.GetRegionsAsync();
        }
        catch (InvalidOperationException ex)
        {
            await DisconnectAsync();
            throw new InvalidOperationException("Tunel WireGuard ligado mas sem internet.", ex);
        }
        ActiveProtocol = protocol.ToLowerInvariant();
    }

    /// <summary>
    /// Removes the tunnel service; none being installed is not an error.
    /// </summary>
    public async Task DisconnectAsync()
    {
        await RunWireGuardAsync("/uninstalltunnelservice", TunnelName);
        ActiveProtocol = null;
    }

    private static async Task<(int ExitCode, string Output)> RunWireGuardAsync(string command, string argument)
    {
        // Both streams are read concurrently, before waiting for exit, so a full pipe can't stall
        // the child; output is stdout then stderr, trimmed.
        var start = new ProcessStartInfo(PrireToConfig.WireGuardPath)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        // ArgumentList quotes each argument, so a config path with spaces reaches WireGuard as one
        // argument.
        start.ArgumentList.Add(command);
        start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Nao foi possivel iniciar o WireGuard.");
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, ((await output) + (await error)).Trim());
    }
}

internal sealed class PrireToApiClient
{
    /// <summary>
    /// The timeout applies per attempt, so with three base URLs one call can take up to 135
    /// seconds; a timeout surfaces as TaskCanceledException.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(45) };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Set by either login or SetToken; sent as the bearer only by connect, disconnect and
    /// heartbeat.
    /// </summary>
    private string? token;

    public void SetToken(string? value) => token = string.IsNullOrWhiteSpace(value) ? null : value;

    public async Task<LoginResponse> LoginAsync(string resellerCode, string username, string password, string deviceUid)
    {
        var response = await PostAsync<LoginResponse>("/app/login", new
        {
            resellerCode,
            username,
            password,
            deviceUid,
            deviceName = Environment.MachineName,
            appVersion = "1.0.19-windows-vpn-state-fix"
        });
        // A reply without a token clears any stored token.
        token = response.Token;
        return response;
    }

    public async Task<LoginResponse> LoginWithCodeAsync(string code, string deviceUid)
    {
        var response = await PostAsync<LoginResponse>("/app/login-code", new
        {
            code,
            deviceUid,
            deviceName = Environment.MachineName,
            appVersion = "1.0.19-windows-vpn-state-fix"
        });
        token = response.Token;
        return response;
    }

    public Task<RegionsResponse> GetRegionsAsync() => GetAsync<RegionsResponse>("/app/regions");

    public Task<AppVersionResponse> GetVersionAsync() => GetAsync<AppVersionResponse>("/app/version?platform=windows");

    public Task<ConnectResponse> ConnectAsync(string deviceUid, string region, bool forceRefresh = false)
        => PostAsync<ConnectResponse>("/app/connect", new { deviceUid, region, forceRefresh, platform = "windows", appVersion = "1.0.19-windows-vpn-state-fix" }, token);

    public async Task DisconnectAsync(long sessionId)
    {
        // JsonElement takes whatever JSON the panel returns; the value is discarded.
        await PostAsync<JsonElement>("/app/disconnect", new { sessionId }, token);
    }

    public async Task HeartbeatAsync(long sessionId, string deviceUid, string? actualProtocol = null)
    {
        await PostAsync<JsonElement>("/app/heartbeat", new { sessionId, deviceUid, actualProtocol }, token);
    }

    /// <summary>
    /// Tries each base URL in order and returns the first success. Network errors, timeouts and the
    /// two generic messages move on to the next URL; any other InvalidOperationException propagates
    /// at once. With no URLs the loop is skipped and the final error has no inner exception.
    /// </summary>
    private async Task<T> GetAsync<T>(string path, string? bearer = null)
    {
        Exception? lastError = null;
        foreach (var baseUrl in PrireToConfig.ApiBaseUrls)
        {
            try
            {
                // TrimEnd stops a base ending in "/api/" from giving "/api//app/regions".
                using var request = new HttpRequestMessage(HttpMethod.Get, baseUrl.TrimEnd('/') + path);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (!string.IsNullOrWhiteSpace(bearer)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                return await SendAsync<T>(request);
            }
            catch (HttpRequestException ex) { lastError = ex; }
            catch (TaskCanceledException ex) { lastError = ex; }
            catch (InvalidOperationException ex) when (IsRetryableApiFailure(ex)) { lastError = ex; }
        }
        throw new InvalidOperationException("Sem ligacao ao servidor.", lastError);
    }

    /// <summary>
    /// Same fallback as GetAsync, with a JSON body. With URLs A;B, if A times out and B answers 401
    /// with message INVALID_CREDENTIALS, the caller gets "User ou password invalidos." and no
    /// further URL is tried.
    /// </summary>
    private async Task<T> PostAsync<T>(string path, object payload, string? bearer = null)
    {
        Exception? lastError = null;
        foreach (var baseUrl in PrireToConfig.ApiBaseUrls)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + path);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (!string.IsNullOrWhiteSpace(bearer)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                // The payload is serialized again for each attempt, because each request message
                // is disposed after use.
                request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                return await SendAsync<T>(request);
            }
            catch (HttpRequestException ex) { lastError = ex; }
            catch (TaskCanceledException ex) { lastError = ex; }
            catch (InvalidOperationException ex) when (IsRetryableApiFailure(ex)) { lastError = ex; }
        }
        throw new InvalidOperationException("Sem ligacao ao servidor.", lastError);
    }

    private async Task<T> SendAsync<T>(HttpRequestMessage request)
    {
        using var response = await http.SendAsync(request);
        // The body is read before the status check, so an error body reaches ApiErrorMessage.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(ApiErrorMessage(body));
        // A literal "null" body becomes the generic invalid-response error, which the fallback
        // loops treat as retryable.
        return JsonSerializer.Deserialize<T>(body, JsonOptions) ?? throw new InvalidOperationException("Resposta invalida do servidor.");
    }

    /// <summary>
    /// A body that isn't JSON, lacks "message", or has a non-string value lands in the catch as
    /// "Servidor indisponivel.". With a detail, {"message":"X","detail":"y"} gives "X: y", and
    /// VPN_CONFIG_FAILED gives the detail alone. Without one, known codes are translated and
    /// unknown codes pass through unchanged.
    /// </summary>
    private static string ApiErrorMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var code = doc.RootElement.GetProperty("message").GetString();
            var detail = doc.RootElement.TryGetProperty("detail", out var detailProperty) ? detailProperty.GetString() : null;
            if (!string.IsNullOrWhiteSpace(detail)) return code == "VPN_CONFIG_FAILED" ? detail : code + ": " + detail;
            return code switch
            {
                "DEVICE_LIMIT_REACHED" => "Limite de dispositivos atingido.",
                "INVALID_CREDENTIALS" => "User ou password invalidos.",
                "ACCOUNT_NOT_ACTIVE" => "Cliente expirado ou bloqueado.",
                "INVALID_CODE_FORMAT" => "Codigo invalido. Usa o formato SN-4827#.",
                "LOGIN_CODE_INVALID" => "Codigo invalido ou expirado.",
                "VPN_TEMPORARILY_UNAVAILABLE" => "VPN indisponivel no painel.",
                "VPN_CONFIG_FAILED" => "Erro ao gerar configuracao VPN.",
                _ => string.IsNullOrWhiteSpace(code) ? "Servidor indisponivel." : code
            };
        }
        catch { return "Servidor indisponivel."; }
    }

    /// <summary>
    /// Retrying depends on matching these exact texts, so changing either message in
    /// ApiErrorMessage or SendAsync changes which failures try the next URL. A
    /// VPN_TEMPORARILY_UNAVAILABLE reply is not retried, while an unparseable 502 page is.
    /// </summary>
    private static bool IsRetryableApiFailure(InvalidOperationException error)
        => string.Equals(error.Message, "Servidor indisponivel.", StringComparison.OrdinalIgnoreCase)
            || string.Equals(error.Message, "Resposta invalida do servidor.", StringComparison.OrdinalIgnoreCase);
}
