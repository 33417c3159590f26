// Stand-in for the vendor's portal: serves, in memory, only the calls the GarviTro service makes
// (enroll-anonymous, enroll, heartbeat, commands/{id}/result, agent/latest) and prints one line
// for each. Options: --urls, --token T (repeatable, one use each), --command C (repeatable, handed
// to each device's next heartbeat), --settings JSON (DeviceSettings for every heartbeat, {} by
// default), --agent-version V --agent-url U.
// It serves no licence: every other call, the tray's lite/reports among them, answers 404.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var tokens = new ConcurrentDictionary<string, bool>();
var commands = new List<string>();
JsonNode? settings = new JsonObject();
string? agentVersion = null, agentUrl = null;
for (int i = 0; i + 1 < args.Length; i++)
{
    switch (args[i])
    {
        case "--token": tokens[args[++i]] = true; break;
        case "--command": commands.Add(args[++i]); break;
        case "--settings": settings = JsonNode.Parse(args[++i]); break;
        case "--agent-version": agentVersion = args[++i]; break;
        case "--agent-url": agentUrl = args[++i]; break;
    }
}

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var devices = new ConcurrentDictionary<string, Device>();
var issuedCommands = new ConcurrentDictionary<string, (string DeviceId, string Command)>();
int commandSeq = 0;

void Print(string line)
{
    Console.WriteLine(line);
    Console.Out.Flush();
}

object Register(string deviceId, JsonElement body, string? accountName)
{
    // A device enrolled again keeps the commands it has not received yet.
    var pending = devices.TryGetValue(deviceId, out var known) ? known.Pending : new Queue<string>(commands);
    var device = new Device(deviceId, Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), pending);
    devices[deviceId] = device;
    return new { deviceId, deviceSecret = device.Secret, accountId = accountName == null ? null : "acc-" + deviceId[..8], accountName, userId = (string?)null };
}

Device? Authenticate(HttpRequest req) =>
    devices.TryGetValue(req.Headers["x-device-id"].ToString(), out var d) && d.Secret == req.Headers["x-device-secret"].ToString() ? d : null;

static string Str(JsonElement e, string name) =>
    e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

var api = app.MapGroup("/api/monitor");

api.MapPost("/enroll-anonymous", (JsonElement body) =>
{
    var result = Register(Guid.NewGuid().ToString(), body, null);
    Print($"ENROLL-ANONYMOUS hostname={Str(body, "hostname")} machineId={Str(body, "machineId")}");
    return Results.Ok(result);
});

api.MapPost("/enroll", (JsonElement body) =>
{
    string token = Str(body, "token");
    if (!tokens.TryRemove(token, out _))
    {
        Print($"ENROLL-REJECTED token={token} hostname={Str(body, "hostname")}");
        return Results.BadRequest(new { error = "Token inválido, expirado o ya utilizado." });
    }
    string machineId = Str(body, "machineId");
    var result = Register(machineId.Length > 0 ? machineId : Guid.NewGuid().ToString(), body, "Cuenta " + token);
    Print($"ENROLL token={token} hostname={Str(body, "hostname")} machineId={machineId}");
    return Results.Ok(result);
});

api.MapPost("/heartbeat", (HttpRequest req, JsonElement body) =>
{
    var device = Authenticate(req);
    if (device == null)
    {
        Print($"HEARTBEAT-REJECTED device={req.Headers["x-device-id"]}");
        return Results.Unauthorized();
    }
    var handed = new List<object>();
    lock (device.Pending)
    {
        while (device.Pending.Count > 0)
        {
            string id = "cmd-" + Interlocked.Increment(ref commandSeq);
            string command = device.Pending.Dequeue();
            issuedCommands[id] = (device.Id, command);
            handed.Add(new { id, command });
        }
    }
    Print($"HEARTBEAT device={device.Id} hostname={Str(body, "hostname")} ip={Str(body, "ip_local")} commands={handed.Count}");
    return Results.Ok(new { settings, commands = handed });
});

api.MapPost("/commands/{id}/result", (HttpRequest req, string id, JsonElement body) =>
{
    var device = Authenticate(req);
    if (device == null || !issuedCommands.TryGetValue(id, out var issued) || issued.DeviceId != device.Id)
        return Results.NotFound();
    Print($"RESULT id={id} command={issued.Command} status={Str(body, "status")} result={Str(body, "result")}");
    return Results.Ok();
});

api.MapGet("/agent/latest", () =>
    agentVersion == null ? Results.NotFound() : Results.Ok(new { version = agentVersion, url = agentUrl ?? "" }));

app.Run();

record Device(string Id, string Secret, Queue<string> Pending);
