// Stand-in for the panel's HTTP API, not the real panel: it serves the app's endpoints from
// panel-data.json beside it and keeps tokens, devices and sessions in memory while it runs.
// Start: dotnet run --project stubs/Panel -- --urls http://127.0.0.1:5080
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

var app = WebApplication.CreateBuilder(args).Build();
var data = JsonSerializer.Deserialize<PanelData>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "panel-data.json")), JsonSerializerOptions.Web)!;
var codePattern = new Regex("^[ABCDEFGHJKMNPQRSTUVWXYZ]{2}-[23456789]{4}[#@!$%]$");
var gate = new object();
var tokens = new Dictionary<string, (Customer Customer, string Device)>();
var usedCodes = new HashSet<string>();
var sessions = new Dictionary<long, Session>();
var deviceKeys = new Dictionary<(Customer, string), string>();
var regionKeys = data.Regions.ToDictionary(region => region.Code, _ => NewKey());
long lastSessionId = 0;

IResult Error(int status, string code) => Results.Json(new { message = code }, statusCode: status);

static string NewKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

Customer? FindCustomer(string? resellerCode, string? username)
    => data.Resellers.FirstOrDefault(reseller => reseller.Code == resellerCode)?.Customers
        .FirstOrDefault(customer => customer.Username == username);

// A login, or an access code's: the code is used up only when the login is let in.
IResult Login(Customer customer, string device, string? accessCode = null)
{
    if (customer.Status != "active") return Error(403, "ACCOUNT_NOT_ACTIVE");
    if (!customer.Devices.Contains(device) && customer.Devices.Count >= customer.DeviceLimit) return Error(403, "DEVICE_LIMIT_REACHED");
    customer.Devices.Add(device);
    if (accessCode is not null) usedCodes.Add(accessCode);
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    tokens[token] = (customer, device);
    return Results.Json(new { token, customer = new { username = customer.Username } });
}

(Customer Customer, string Device)? Caller(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && tokens.TryGetValue(header["Bearer ".Length..], out var caller) ? caller : null;
}

// The caller's own open session, or null when it was replaced, closed or never theirs.
Session? OpenSession(Customer customer, long sessionId)
    => sessions.TryGetValue(sessionId, out var session) && session.Customer == customer && session.Open ? session : null;

app.MapPost("/app/login", (AppRequest body) =>
{
    lock (gate)
    {
        var customer = FindCustomer(body.ResellerCode, body.Username);
        return customer is null || customer.Password != body.Password
            ? Error(401, "INVALID_CREDENTIALS")
            : Login(customer, body.DeviceUid ?? "");
    }
});

app.MapPost("/app/login-code", (AppRequest body) =>
{
    if (!codePattern.IsMatch(body.Code ?? "")) return Error(400, "INVALID_CODE_FORMAT");
    lock (gate)
    {
        var code = data.AccessCodes.FirstOrDefault(entry => entry.Code == body.Code && !usedCodes.Contains(entry.Code));
        var customer = code is null ? null : FindCustomer(code.ResellerCode, code.Username);
        return customer is null ? Error(401, "LOGIN_CODE_INVALID") : Login(customer, body.DeviceUid ?? "", code!.Code);
    }
});

app.MapGet("/app/regions", () => Results.Json(new
{
    regions = data.Regions.Select(region => new { region.Code, region.Label, region.Name, region.Available })
}));

app.MapGet("/app/version", (string? platform, HttpRequest request) =>
{
    var version = data.Versions.FirstOrDefault(entry => entry.Platform == platform);
    return version is null
        ? Error(404, "VERSION_NOT_FOUND")
        : Results.Json(new
        {
            version.Platform,
            version.LatestVersion,
            version.LatestVersionCode,
            version.Notes,
            downloadUrl = $"{request.Scheme}://{request.Host}/downloads/prireto-{version.Platform}-setup.zip"
        });
});

// A .zip holding a placeholder installer.
app.MapGet("/downloads/{name}", (string name) =>
{
    using var zip = new MemoryStream();
    using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
    using (var entry = archive.CreateEntry("PrireToSetup.exe").Open())
    {
        entry.Write(Encoding.UTF8.GetBytes("Placeholder installer from the panel stand-in."));
    }
    return Results.File(zip.ToArray(), "application/zip", name);
});

app.MapPost("/app/connect", (AppRequest body, HttpRequest request) =>
{
    lock (gate)
    {
        if (Caller(request) is not ({ } customer, { } device)) return Error(401, "UNAUTHORIZED");
        var region = data.Regions.FirstOrDefault(entry => entry.Available && (body.Region == "auto" || entry.Code == body.Region));
        if (region is null) return Error(503, "VPN_TEMPORARILY_UNAVAILABLE");

        foreach (var earlier in sessions.Values.Where(session => session.Customer == customer && session.Device == device))
        {
            earlier.Open = false;
        }
        var session = new Session(++lastSessionId, customer, device);
        sessions[session.Id] = session;
        if (body.ForceRefresh || !deviceKeys.ContainsKey((customer, device))) deviceKeys[(customer, device)] = NewKey();

        var config = $"""
            # PrireTo {region.Code} session {session.Id}
            [Interface]
            PrivateKey = {deviceKeys[(customer, device)]}
            Address = 10.8.0.{2 + session.Id % 250}/32

            [Peer]
            PublicKey = {regionKeys[region.Code]}
            AllowedIPs = 0.0.0.0/0
            Endpoint = {request.Host.Host}:51820
            PersistentKeepalive = 25

            """;
        return Results.Json(new { sessionId = session.Id, vpn = new { protocol = "wireguard", config } });
    }
});

app.MapPost("/app/heartbeat", (AppRequest body, HttpRequest request) =>
{
    lock (gate)
    {
        if (Caller(request) is not ({ } customer, _)) return Error(401, "UNAUTHORIZED");
        if (OpenSession(customer, body.SessionId) is not { } session) return Error(409, "SESSION_REPLACED");
        session.LastHeartbeat = DateTimeOffset.UtcNow;
        session.ActualProtocol = body.ActualProtocol;
        return Results.Json(new { ok = true });
    }
});

app.MapPost("/app/disconnect", (AppRequest body, HttpRequest request) =>
{
    lock (gate)
    {
        if (Caller(request) is not ({ } customer, _)) return Error(401, "UNAUTHORIZED");
        if (OpenSession(customer, body.SessionId) is not { } session) return Error(409, "SESSION_REPLACED");
        session.Open = false;
        return Results.Json(new { ok = true });
    }
});

app.Run();

record AppRequest(
    string? ResellerCode, string? Username, string? Password, string? Code, string? DeviceUid,
    string? Region, bool ForceRefresh, long SessionId, string? ActualProtocol);

record PanelData(List<Reseller> Resellers, List<AccessCode> AccessCodes, List<Region> Regions, List<AppVersion> Versions);

record Reseller(string Code, List<Customer> Customers);

record Customer(string Username, string Password, string Status, int DeviceLimit)
{
    public HashSet<string> Devices { get; } = [];
}

record AccessCode(string Code, string ResellerCode, string Username);

record Region(string Code, string Label, string Name, bool Available);

record AppVersion(string Platform, string LatestVersion, int LatestVersionCode, string Notes);

class Session(long id, Customer customer, string device)
{
    public long Id { get; } = id;
    public Customer Customer { get; } = customer;
    public string Device { get; } = device;
    public bool Open { get; set; } = true;
    public DateTimeOffset? LastHeartbeat { get; set; }
    public string? ActualProtocol { get; set; }
}
