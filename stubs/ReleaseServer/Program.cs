/*
 * Stand-in for the update release server that ClassroomUpdateService asks. It listens on
 * 127.0.0.1 only and is given one release: GET /latest?platform=&architecture=&version=&channel=
 * answers whether that release is an update for the version asked about, and GET
 * /feed/{platform}/{architecture}/{file} serves the Velopack feed files (releases.{channel}.json
 * and packages, as vpk writes them) from --feed.
 * Usage: dotnet run --project stubs/ReleaseServer -- [--port 5080] [--version 1.1.5]
 *        [--platform linux] [--architecture x64] [--channel stable] [--policy on|off] [--feed folder]
 */
using System.Net;
using System.Text.Json;

var options = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
var port = int.Parse(options.GetValueOrDefault("port", "5080"));
var release = new Release(
    options.GetValueOrDefault("version", "1.1.5"),
    options.GetValueOrDefault("platform", "linux"),
    options.GetValueOrDefault("architecture", "x64"),
    options.GetValueOrDefault("channel", "stable"));
var policy = new UpdatePolicy(options.GetValueOrDefault("policy", "on") == "on", release.Channel);
var feed = options.GetValueOrDefault("feed");

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Release server stand-in on http://127.0.0.1:{port}/ offering {release}, policy {(policy.Enabled ? "on" : "off")}");
while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var response = context.Response;
    var path = request.Url!.AbsolutePath.TrimEnd('/');
    try
    {
        if (path == "/latest")
        {
            var query = request.QueryString;
            var sameTarget = query["platform"] == release.Platform && query["architecture"] == release.Architecture &&
                query["channel"] == release.Channel;
            var newer = Version.TryParse(query["version"], out var asked) && Version.TryParse(release.Version, out var offered) && offered > asked;
            var latest = new LatestRelease(policy.Enabled && sameTarget && newer, policy, sameTarget ? release : null);
            Console.WriteLine($"latest for {query["platform"]}/{query["architecture"]} {query["version"]} on {query["channel"]}: update {latest.Update}");
            await Write(response, 200, "application/json", JsonSerializer.SerializeToUtf8Bytes(latest, JsonSerializerOptions.Web));
        }
        else if (feed is not null && path.StartsWith($"/feed/{release.Platform}/{release.Architecture}/", StringComparison.Ordinal) &&
                 Path.GetFileName(path) is { Length: > 0 } name && File.Exists(Path.Combine(feed, name)))
        {
            Console.WriteLine("feed file " + name);
            await Write(response, 200, "application/octet-stream", await File.ReadAllBytesAsync(Path.Combine(feed, name)));
        }
        else await Write(response, 404, "text/plain", "not found"u8.ToArray());
    }
    catch (Exception exception) { Console.WriteLine("request failed: " + exception.Message); }
}

static async Task Write(HttpListenerResponse response, int status, string type, byte[] body)
{
    response.StatusCode = status;
    response.ContentType = type;
    response.ContentLength64 = body.Length;
    await response.OutputStream.WriteAsync(body);
    response.Close();
}

record UpdatePolicy(bool Enabled, string Channel);
record Release(string Version, string Platform, string Architecture, string Channel);
record LatestRelease(bool Update, UpdatePolicy Policy, Release? Release);
