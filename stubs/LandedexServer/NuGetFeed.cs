/*
 * STAND-IN for the central LandeDex server's NuGet feeds: /nuget/{feedId} is a NuGet v3 feed (a
 * service index, a package base address and push) that also answers the v2 FindPackagesById()
 * query NuGet sends to a source URL without ".json"; the packages are kept in the storage folder. It accepts the credentials the build agent's NuGetService writes (user "nuget", the
 * worker id of a job as the password) or that worker id as API key, and refuses others; the
 * project feed of a job whose repository is not private is read without them.
 *
 *   curl -u nuget:<workerId> -X PUT -F package=@My.Package.1.0.0.nupkg http://127.0.0.1:5000/nuget/<feedId>/api/v2/package
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Landedex.Stubs.Server
{
    public static class NuGetFeed
    {
        public static void Map(WebApplication app, ServerState state)
        {
            var feed = app.MapGroup("/nuget/{feedId}").AddEndpointFilter(async (context, next) =>
            {
                var request = context.HttpContext.Request;
                if (Authorized(request, state) || (HttpMethods.IsGet(request.Method) && IsPublic(state, (string)request.RouteValues["feedId"]))) return await next(context);
                context.HttpContext.Response.Headers.WWWAuthenticate = "Basic realm=\"LandeDex\"";
                return Results.StatusCode(401);
            });

            feed.MapGet("", (HttpContext context, string feedId) =>
            {
                var baseUrl = $"{Program.BaseUrl(context)}/nuget/{feedId}";
                return Results.Content(new JObject
                {
                    ["version"] = "3.0.0",
                    ["resources"] = new JArray(
                        new JObject { ["@id"] = baseUrl + "/flat/", ["@type"] = "PackageBaseAddress/3.0.0" },
                        new JObject { ["@id"] = baseUrl + "/api/v2/package", ["@type"] = "PackagePublish/2.0.0" })
                }.ToString(), "application/json");
            });

            feed.MapGet("/flat/{id}/index.json", (string feedId, string id) =>
            {
                var versions = Versions(state, feedId, id);
                return versions.Length > 0 ? Results.Content(new JObject { ["versions"] = new JArray(versions) }.ToString(), "application/json") : Results.NotFound();
            });

            // NuGet reads a source whose URL does not end in .json, as NuGetService writes it, as
            // a v2 feed, and asks it for a package's versions here.
            feed.MapGet("/FindPackagesById()", (HttpContext context, string feedId, string id) =>
            {
                XNamespace atom = "http://www.w3.org/2005/Atom", m = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata", d = "http://schemas.microsoft.com/ado/2007/08/dataservices";
                id = id.Trim('\'').ToLowerInvariant();
                var feedXml = new XElement(atom + "feed", new XAttribute(XNamespace.Xmlns + "m", m), new XAttribute(XNamespace.Xmlns + "d", d),
                    Versions(state, feedId, id).Select(version => new XElement(atom + "entry",
                        new XElement(atom + "title", id),
                        new XElement(atom + "content", new XAttribute("type", "application/zip"),
                            new XAttribute("src", $"{Program.BaseUrl(context)}/nuget/{feedId}/flat/{id}/{version}/{id}.{version}.nupkg")),
                        new XElement(m + "properties", new XElement(d + "Id", id), new XElement(d + "Version", version), new XElement(d + "NormalizedVersion", version)))));
                return Results.Content(feedXml.ToString(), "application/atom+xml");
            });

            feed.MapGet("/flat/{id}/{version}/{file}", (string feedId, string id, string version, string file) =>
            {
                var path = state.StoragePath($"nuget/{feedId}/{id.ToLowerInvariant()}/{version.ToLowerInvariant()}/{file.ToLowerInvariant()}");
                return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
            });

            // NuGet pushes to a v2 feed (a source URL without ".json") at the URL itself.
            var push = async (HttpRequest request, string feedId) =>
            {
                var form = await request.ReadFormAsync();
                if (form.Files.Count == 0) return Results.BadRequest("No package");
                var bytes = new MemoryStream();
                await form.Files[0].CopyToAsync(bytes);

                // The package's id and version come from its .nuspec.
                XElement metadata;
                using (var zip = new ZipArchive(new MemoryStream(bytes.ToArray()), ZipArchiveMode.Read))
                {
                    var nuspec = zip.Entries.FirstOrDefault(e => !e.FullName.Contains('/') && e.FullName.EndsWith(".nuspec"));
                    if (nuspec == null) return Results.BadRequest("No .nuspec in the package");
                    using var stream = nuspec.Open();
                    metadata = XDocument.Load(stream).Root.Elements().First(e => e.Name.LocalName == "metadata");
                }
                string Value(string name) => metadata.Elements().First(e => e.Name.LocalName == name).Value.Trim().ToLowerInvariant();
                var (id, version) = (Value("id"), Value("version"));

                var folder = state.StoragePath($"nuget/{feedId}/{id}/{version}");
                Directory.CreateDirectory(folder);
                await File.WriteAllBytesAsync(Path.Combine(folder, $"{id}.{version}.nupkg"), bytes.ToArray());
                return Results.Created();
            };
            feed.MapPut("/api/v2/package", push).DisableAntiforgery();
            feed.MapPut("", push).DisableAntiforgery();
        }

        private static string[] Versions(ServerState state, string feedId, string id)
        {
            var folder = state.StoragePath($"nuget/{feedId}/{id.ToLowerInvariant()}");
            return Directory.Exists(folder) ? Directory.GetDirectories(folder).Select(Path.GetFileName).ToArray() : Array.Empty<string>();
        }

        /// <summary>
        /// The project feed of a job whose repository is not private is read without credentials.
        /// </summary>
        private static bool IsPublic(ServerState state, string feedId)
        {
            return state.Jobs.Values.Any(j => j.Context?.Value<string>("nuGetProjectFeedId") == feedId && j.Context.Value<bool?>("isPrivateRepository") != true);
        }

        private static bool Authorized(HttpRequest request, ServerState state)
        {
            // The deployment provider sends an API key instead.
            if (state.JobOfWorker(request.Headers["X-NuGet-ApiKey"]) != null)
            {
                return true;
            }
            if (!AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var header) || header.Scheme != "Basic" || header.Parameter == null)
            {
                return false;
            }
            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)).Split(':', 2);
            return credentials.Length == 2 && credentials[0] == "nuget" && state.JobOfWorker(credentials[1]) != null;
        }
    }
}
