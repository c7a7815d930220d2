// Stand-in for the online Talvilia account and career services, which cannot be had here.
// HTTPS on 127.0.0.1 with a self-signed certificate made at start and written as PEM for clients to
// trust through SSL_CERT_FILE; it answers only what Talmevio calls, for one player (the account service at /, the
// career service under /talmevio-career-api/, as at their default addresses):
//   TalviliaServices <certificate.pem> <port> <player>
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

if (args.Length != 3) { Console.Error.WriteLine("usage: TalviliaServices <certificate.pem> <port> <player>"); return 2; }
string player = args[2];
using var key = RSA.Create(2048);
var request = new CertificateRequest("CN=Talvilia stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder(); names.AddIpAddress(IPAddress.Loopback); names.AddDnsName("localhost");
request.CertificateExtensions.Add(names.Build());
request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
File.WriteAllText(args[0], certificate.ExportCertificatePem());

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, int.Parse(args[1]), listen => listen.UseHttps(certificate)));
var app = builder.Build();
var gate = new object();
var tokens = new HashSet<string>();
var profiles = new Dictionary<string, JsonObject>();           // mode -> {career, quickplay, story}
var synced = new Dictionary<string, Dictionary<string, long>>(); // difficulty -> song -> best score

var career = app.MapGroup("/talmevio-career-api");

bool Authorized(HttpRequest r) { lock (gate) return tokens.Contains(r.Headers.Authorization.ToString().Replace("Bearer ", "")); }

app.MapPost("/v1/game/talmevio-connect/claim", (JsonObject body) =>
{
    if (body["code"]?.GetValue<string>() is not { Length: 43 } code || code.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_')) return Results.BadRequest();
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    lock (gate) tokens.Add(token);
    return Results.Ok(new { playerId = player, token, includeSavedScores = body["includeSavedScores"]?.GetValue<bool>() == true });
});

career.MapGet("/v1/me", (HttpRequest r) =>
{
    if (!Authorized(r)) return Results.Unauthorized();
    lock (gate) return Results.Ok(new { username = player, season = "talmevio-independent-v1",
        difficulty = synced.ToDictionary(d => d.Key, d => new { rank = 1, score = d.Value.Values.Sum(), songs = d.Value.Count }) });
});

career.MapPost("/v1/profile", (HttpRequest r, JsonObject body) =>
{
    if (!Authorized(r)) return Results.Unauthorized();
    var mode = body["mode"]?.GetValue<string>() ?? "";
    lock (gate)
    {
        var kept = profiles.TryGetValue(mode, out var existing) ? existing : profiles[mode] = new JsonObject { ["career"] = new JsonObject(), ["quickplay"] = new JsonObject(), ["story"] = new JsonArray() };
        var sent = body["profile"]?.AsObject() ?? [];
        foreach (var part in new[] { "career", "quickplay" })
            foreach (var (id, best) in sent[part]?.AsObject() ?? [])
                if (kept[part]![id] is not { } old || best!["score"]!.GetValue<long>() > old["score"]!.GetValue<long>()) kept[part]![id] = best!.DeepClone();
        foreach (var chapter in sent["story"]?.AsArray() ?? [])
            if (!kept["story"]!.AsArray().Any(c => c!.GetValue<string>() == chapter!.GetValue<string>())) kept["story"]!.AsArray().Add(chapter!.DeepClone());
        return Results.Ok(new { playerId = player, season = mode, profile = kept.DeepClone() });
    }
});

career.MapPost("/v1/sync", (HttpRequest r, JsonObject body) =>
{
    if (!Authorized(r)) return Results.Unauthorized();
    lock (gate)
        foreach (var entry in body["entries"]?.AsArray() ?? [])
        {
            var songs = synced.TryGetValue(entry!["difficulty"]!.GetValue<string>(), out var s) ? s : synced[entry["difficulty"]!.GetValue<string>()] = [];
            var id = entry["id"]!.GetValue<string>(); var score = entry["score"]!.GetValue<long>();
            songs[id] = Math.Max(score, songs.GetValueOrDefault(id));
        }
    return Results.Ok(new { status = "synced" });
});

career.MapGet("/v1/board", (HttpRequest r, string difficulty) =>
{
    if (!Authorized(r)) return Results.Unauthorized();
    lock (gate)
    {
        var players = synced.TryGetValue(difficulty, out var songs) ? new[] { new { player, score = songs.Values.Sum() } } : [];
        return Results.Ok(new { difficulty, entries = players.OrderByDescending(p => p.score).Select((p, i) => new { rank = i + 1, p.player, p.score }) });
    }
});

Console.WriteLine($"Talvilia stand-in for {player} on https://127.0.0.1:{args[1]}/");
app.Run();
return 0;
