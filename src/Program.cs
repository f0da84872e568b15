using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace PrireTo.Windows;

internal sealed record RegionItem(string Code, string Label)
{
    /// <summary>
    /// Lets list controls show the label while the item keeps the code.
    /// </summary>
    public override string ToString() => Label;
}

internal sealed class PrireToApiClient
{
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(45) };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private string? token;

    /// <summary>
    /// Blank values clear the token, so no empty bearer header is ever sent.
    /// </summary>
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
        // Replaces any earlier token with the one returned, even if it is null.
        token = response.Token;
        return response;
    }

    public async Task<LoginResponse> LoginWithCodeAsync(string code, string deviceUid)
    {
        var response = await PostAsync<LoginResponse>("/login-code", new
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
        await PostAsync<JsonElement>("/app/disconnect", new { sessionId }, token);
    }

    public async Task HeartbeatAsync(long sessionId, string deviceUid, string? actualProtocol = null)
    {
        await PostAsync<JsonElement>("/app/heartbeat", new { sessionId, deviceUid, actualProtocol }, token);
    }

    private async Task<T> GetAsync<T>(string path, string? bearer = null)
    {
        Exception? lastError = null;
        // Tries each base URL in order and returns the first success. If the list is empty, the
        // final exception carries a null inner error.
        foreach (var baseUrl in PrireToConfig.ApiBaseUrls)
        {
            try
            {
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
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(ApiErrorMessage(body));
        return JsonSerializer.Deserialize<T>(body, JsonOptions) ?? throw new InvalidOperationException("Resposta invalida do servidor.");
    }

    /// <summary>
    /// Turns an error body into the user-facing text. A non-JSON body, or one without "message",
    /// makes GetProperty throw, and the catch turns that into the retryable "Servidor
    /// indisponivel.".
    /// </summary>
    private static string ApiErrorMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var code = doc.RootElement.GetProperty("message").GetString();
            var detail = doc.RootElement.TryGetProperty("detail", out var detailProperty) ? detailProperty.GetString() : null;
            // A detail wins over the mapped text. For VPN_CONFIG_FAILED it is shown alone, and
            // other codes show as "CODE: detail".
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
    /// Only the two fallback messages count as transport-level failures worth trying the next base
    /// URL. A server-side refusal such as "User ou password invalidos." is final and stops the
    /// loop. Changing either text here or where it is produced disables that retry.
    /// </summary>
    private static bool IsRetryableApiFailure(InvalidOperationException error)
        => string.Equals(error.Message, "Servidor indisponivel.", StringComparison.OrdinalIgnoreCase)
            || string.Equals(error.Message, "Resposta invalida do servidor.", StringComparison.OrdinalIgnoreCase);
}
