/*
 * STAND-INS for the services the build agent's deployment providers send to, which can't be had
 * here: GitHub's release API, Octopus Deploy's package API, BinTray's content API and a webhook
 * receiver, one section each under its own path. Each keeps what it is sent (files in the storage
 * folder, the rest in memory) and answers from it; GET routes read it back.
 *
 *   dotnet run --project stubs/DeployTargets -- --urls http://127.0.0.1:5100 [--storage DIR]
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var storage = builder.Configuration["storage"] ?? Path.Combine(Path.GetTempPath(), "landedex-deploy-targets-" + Guid.NewGuid().ToString("N"));
string BaseUrl(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}";

string StoragePath(string[] path) => Path.Combine(storage, Path.Combine(path.Select(p => p.Replace("..", "_")).ToArray()));

async Task<long> Store(Stream body, params string[] path)
{
    var file = StoragePath(path);
    Directory.CreateDirectory(Path.GetDirectoryName(file));
    using (var stream = File.Create(file)) await body.CopyToAsync(stream);
    return new FileInfo(file).Length;
}

IResult Stored(params string[] path)
{
    var file = StoragePath(path);
    return File.Exists(file) ? Results.File(file, "application/octet-stream") : Results.NotFound();
}

/*
 * STAND-IN for GitHub's release API (the v3 REST API under /api/v3, as a GitHub Enterprise server
 * serves it): creating a release of a repository, uploading its assets to the upload_url it
 * answers, listing the releases with their assets, and downloading an asset. A request needs a
 * token.
 */
var releases = new ConcurrentDictionary<string, List<JsonObject>>();
var releaseIds = 0;
bool HasToken(HttpRequest request) => request.Headers.Authorization.ToString().StartsWith("token ", StringComparison.OrdinalIgnoreCase)
    || request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase);

app.MapPost("/api/v3/repos/{owner}/{repo}/releases", async (HttpContext context, string owner, string repo) =>
{
    if (!HasToken(context.Request)) return Results.Unauthorized();
    var release = (await JsonNode.ParseAsync(context.Request.Body)).AsObject();
    var id = Interlocked.Increment(ref releaseIds);
    release["id"] = id;
    release["url"] = $"{BaseUrl(context)}/api/v3/repos/{owner}/{repo}/releases/{id}";
    release["upload_url"] = $"{BaseUrl(context)}/api/uploads/repos/{owner}/{repo}/releases/{id}/assets{{?name,label}}";
    release["assets"] = new JsonArray();
    var list = releases.GetOrAdd($"{owner}/{repo}", _ => new List<JsonObject>());
    lock (list) list.Add(release);
    return Results.Json(release, statusCode: 201);
});

app.MapPost("/api/uploads/repos/{owner}/{repo}/releases/{id:int}/assets", async (HttpContext context, string owner, string repo, int id, string name) =>
{
    if (!HasToken(context.Request)) return Results.Unauthorized();
    var release = releases.GetValueOrDefault($"{owner}/{repo}")?.FirstOrDefault(r => (int)r["id"] == id);
    if (release == null) return Results.NotFound();
    var size = await Store(context.Request.Body, "github", owner, repo, id.ToString(), name);
    var asset = new JsonObject
    {
        ["id"] = id * 1000 + release["assets"].AsArray().Count,
        ["name"] = name,
        ["size"] = size,
        ["content_type"] = context.Request.ContentType,
        ["browser_download_url"] = $"{BaseUrl(context)}/github/{owner}/{repo}/releases/{id}/{Uri.EscapeDataString(name)}"
    };
    lock (release) release["assets"].AsArray().Add(asset);
    return Results.Json(asset, statusCode: 201);
});

app.MapGet("/api/v3/repos/{owner}/{repo}/releases", (string owner, string repo) =>
    Results.Json(new JsonArray(releases.GetValueOrDefault($"{owner}/{repo}")?.Select(r => (JsonNode)r.DeepClone()).ToArray() ?? Array.Empty<JsonNode>())));

app.MapGet("/github/{owner}/{repo}/releases/{id}/{name}", (string owner, string repo, string id, string name) => Stored("github", owner, repo, id, name));

/*
 * STAND-IN for Octopus Deploy's package API: POST /octopus/api/packages/raw takes a package as
 * multipart form data with an X-Octopus-ApiKey header, GET /octopus/api/packages lists the
 * packages it was sent and GET /octopus/api/packages/{file} gives one back.
 */
var octopusPackages = new ConcurrentDictionary<string, JsonObject>();

app.MapPost("/octopus/api/packages/raw", async (HttpRequest request, bool? replace) =>
{
    var apiKey = request.Headers["X-Octopus-ApiKey"].ToString();
    if (string.IsNullOrEmpty(apiKey)) return Results.Unauthorized();
    var form = await request.ReadFormAsync();
    if (form.Files.Count == 0) return Results.BadRequest("No package");
    var file = form.Files[0];
    if (octopusPackages.ContainsKey(file.FileName) && replace != true) return Results.Conflict("The package already exists");
    using (var stream = file.OpenReadStream()) await Store(stream, "octopus", file.FileName);
    octopusPackages[file.FileName] = new JsonObject { ["fileName"] = file.FileName, ["size"] = file.Length, ["apiKey"] = apiKey };
    return Results.Json(octopusPackages[file.FileName], statusCode: 201);
}).DisableAntiforgery();

app.MapGet("/octopus/api/packages", () => Results.Json(new JsonArray(octopusPackages.Values.Select(p => (JsonNode)p.DeepClone()).ToArray())));

app.MapGet("/octopus/api/packages/{file}", (string file) => Stored("octopus", file));

/*
 * STAND-IN for BinTray's content API: PUT /bintray/content/{subject}/{repo}/{package}/{version}/{file}
 * with basic credentials keeps the file as that version's content (published with ?publish=1),
 * GET on the same path gives it back and GET /bintray/packages lists what was put.
 */
var bintrayFiles = new ConcurrentDictionary<string, JsonObject>();

app.MapPut("/bintray/content/{subject}/{repo}/{package}/{version}/{file}", async (HttpRequest request, string subject, string repo, string package, string version, string file, int? publish) =>
{
    if (!request.Headers.Authorization.ToString().StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return Results.Unauthorized();
    var size = await Store(request.Body, "bintray", subject, repo, package, version, file);
    bintrayFiles[$"{subject}/{repo}/{package}/{version}/{file}"] = new JsonObject
    {
        ["subject"] = subject, ["repo"] = repo, ["package"] = package, ["version"] = version, ["file"] = file, ["size"] = size, ["published"] = publish == 1
    };
    return Results.Json(new JsonObject { ["message"] = "success" }, statusCode: 201);
});

app.MapGet("/bintray/content/{subject}/{repo}/{package}/{version}/{file}", (string subject, string repo, string package, string version, string file) =>
    Stored("bintray", subject, repo, package, version, file));

app.MapGet("/bintray/packages", () => Results.Json(new JsonArray(bintrayFiles.Values.Select(f => (JsonNode)f.DeepClone()).ToArray())));

/*
 * STAND-IN for a webhook receiver: POST /webhook/{name} keeps the JSON body and the Authorization
 * header it was sent with; GET /webhook/{name} lists what that hook received.
 */
var hooks = new ConcurrentDictionary<string, List<JsonObject>>();

app.MapPost("/webhook/{name}", async (HttpRequest request, string name) =>
{
    var received = new JsonObject { ["authorization"] = request.Headers.Authorization.ToString(), ["body"] = await JsonNode.ParseAsync(request.Body) };
    var list = hooks.GetOrAdd(name, _ => new List<JsonObject>());
    lock (list) list.Add(received);
    return Results.Ok();
});

app.MapGet("/webhook/{name}", (string name) =>
    Results.Json(new JsonArray(hooks.GetValueOrDefault(name)?.Select(h => (JsonNode)h.DeepClone()).ToArray() ?? Array.Empty<JsonNode>())));

app.Run();
