// Stand-ins for the outside servers the project talks to, all on 127.0.0.1 (see README):
//  - the local player service, on PlayerPort: GET /player.html shows the query it was given;
//  - the EZCloud account server, over HTTPS on EzCloud:Port: POST /v2/s signs in and
//    GET /v4/m lists the account's devices, both checking the one account in appsettings.json;
//  - the Link.Licensing validation server, on LicensePort: it refuses every licence.
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var ezCloud = config.GetSection("EzCloud");
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, config.GetValue("PlayerPort", 27900));
    kestrel.Listen(IPAddress.Loopback, config.GetValue("LicensePort", 5080));
    kestrel.Listen(IPAddress.Loopback, ezCloud.GetValue("Port", 443), listen => listen.UseHttps(
        X509Certificate2.CreateFromPemFile(ezCloud["Certificate"]!, ezCloud["CertificateKey"])));
});
var app = builder.Build();

string Md5Hex(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
string user = ezCloud["User"]!;
string md5 = Md5Hex(ezCloud["Password"]!);
string internalUser = "u" + Md5Hex(user)[..12];
IResult Refused() => Results.Json(new { result = 16, description = "user or password not match" });

app.MapGet("/player.html", (HttpRequest request) =>
{
    string query = request.QueryString.HasValue ? request.QueryString.Value![1..] : "";
    string address = request.Query["address"].ToString();
    string page = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Player</title><script>" +
        "var playerConfig = { m_sDVRAddr: " + JsonSerializer.Serialize(address) +
        ", m_sDVROptions: " + JsonSerializer.Serialize(query) + " };</script></head><body>" +
        "<h1>Player</h1><pre id=\"query\">" + WebUtility.HtmlEncode(query) + "</pre></body></html>";
    return Results.Content(page, "text/html; charset=utf-8");
});

app.MapPost("/v2/s", async (HttpRequest request) =>
{
    JsonNode? login = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
    if ((string?)login?["u"] != user || (string?)login?["p"] != md5)
    {
        return Refused();
    }
    return Results.Json(new { result = 0, data = new { u = internalUser, sa = ezCloud["Server"] } });
});

app.MapGet("/v4/m", (HttpRequest request) =>
{
    AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var auth);
    string credentials = auth?.Scheme == "Basic" && auth.Parameter != null
        ? Encoding.UTF8.GetString(Convert.FromBase64String(auth.Parameter)) : "";
    if (credentials != internalUser + ":" + md5)
    {
        return Refused();
    }
    // Configuration holds every value as text; the client reads numbers and flags from text too.
    return Results.Json(new { result = 0, data = ezCloud.GetSection("Devices").Get<List<Dictionary<string, string>>>() });
});

app.MapPost("/api/licenses/validate", () => Results.Json(
    new { Reason = "Disabled", Message = "This stand-in licence server refuses every licence." },
    statusCode: StatusCodes.Status400BadRequest));

app.Run();
