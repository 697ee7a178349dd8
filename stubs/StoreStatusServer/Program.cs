// Stand-in for the store-status server, which this project does not have. It serves only the four
// routes that src/StoreStatusClient.cs calls, from stores.json read at start. Enrolled devices and
// their tokens live in memory only, so restarting it revokes every device.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "stores.json")))!;
var codes = data["enrollment_codes"]!.AsArray().Select(code => (string)code!).ToHashSet();
var groups = data["groups"]!.AsArray();
var devices = new Dictionary<string, JsonObject>();
var gate = new object();

JsonObject? Device(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && devices.TryGetValue(header["Bearer ".Length..], out var device) ? device : null;
}
IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

app.MapPost("/api/v1/clients/enroll", (JsonObject body) =>
{
    lock (gate)
    {
        var code = body["enrollment_code"]?.GetValue<string>().Trim() ?? "";
        if (!codes.Remove(code)) return Error(400, "注册码无效或已被使用");
        var clientId = Guid.NewGuid().ToString("N");
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        body.Remove("enrollment_code");
        body["client_id"] = clientId;
        devices[token] = body;
        return Results.Json(new { client_id = clientId, device_token = token });
    }
});

app.MapGet("/api/v1/stores", (HttpRequest request) =>
{
    lock (gate)
    {
        if (Device(request) == null) return Results.Unauthorized();
        return Results.Json(new { groups, updated_at = DateTimeOffset.Now.ToString("o") });
    }
});

app.MapPost("/api/v1/clients/heartbeat", (HttpRequest request, JsonObject body) =>
{
    lock (gate)
    {
        var device = Device(request);
        if (device == null) return Results.Unauthorized();
        foreach (var field in new[] { "version", "os_name", "architecture" }) device[field] = body[field]?.DeepClone();
        var now = DateTimeOffset.Now.ToString("o");
        device["last_seen"] = now;
        return Results.Json(new { result = "ok", last_seen = now });
    }
});

app.MapPost("/api/v1/stores/{id}/restart", (HttpRequest request, string id) =>
{
    lock (gate)
    {
        if (Device(request) == null) return Results.Unauthorized();
        var peers = groups.SelectMany(group => group!["peers"]!.AsArray()).Where(peer => (string?)peer!["id"] == id).ToList();
        if (peers.Count == 0) return Error(404, "设备不存在");
        if (!(bool)peers[0]!["can_restart"]!) return Error(409, "该设备不支持重启");
        foreach (var peer in peers) { peer!["status"] = "restarting"; peer["connected"] = false; }
        return Results.Json(new { result = "accepted", status = "restarting" });
    }
});

app.Run();
