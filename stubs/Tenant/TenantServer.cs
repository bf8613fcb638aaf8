// Replacement of the CymeVex tenant (a server that can't be had here): a small web app on
// 127.0.0.1 that serves the files of the folder given by --folder as one archive. Every answer is
// computed from those files: the listing, each asset with its times, previews, pixel width and
// the metadata in "<file>.metadata.json" beside it, exports, renditions through the download API
// (202 once, then 200), and a plain sign-in: the token endpoint for the server client credentials
// (--ServerClientId/--ServerClientSecret) and an editor's authorization code with PKCE
// (--ClientId/--ClientSecret).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

namespace Cymevex.Tenant
{
    public class TenantState
    {
        /// <summary>Issued access tokens and when they expire (UTC).</summary>
        public ConcurrentDictionary<string, DateTime> Tokens { get; } = new ConcurrentDictionary<string, DateTime>();

        /// <summary>Codes of editors' sign-ins not yet traded, with their redirect URI and PKCE challenge.</summary>
        public ConcurrentDictionary<string, (string RedirectUri, string Challenge)> Codes { get; } = new ConcurrentDictionary<string, (string, string)>();

        /// <summary>Renditions being made: the file, and whether it is ready.</summary>
        public ConcurrentDictionary<string, (string Name, bool Ready)> Downloads { get; } = new ConcurrentDictionary<string, (string, bool)>();
    }

    public static class TenantServer
    {
        public const string Archive = "/fotoweb/archives/5000-Archive/";
        private const int PageSize = 3;
        private static readonly int[] PreviewSizes = { 200, 400, 800, 1600 };

        public static void Main(string[] args) => Create(args).Run();

        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddSingleton<TenantState>();
            var app = builder.Build();
            var folder = Path.GetFullPath(app.Configuration["folder"] ?? throw new ArgumentException("Start with --folder <path>"));
            var tokenLifetime = int.Parse(app.Configuration["TokenLifetime"] ?? "3600");
            var state = app.Services.GetRequiredService<TenantState>();

            string FilePath(string name) => Path.Combine(folder, name);
            string BaseUrl(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}";

            // A bearer token the tenant did not issue, or that has expired, is refused.
            app.Use(async (context, next) =>
            {
                // A request with no Bearer header passes through to every endpoint, so the
                // archive, assets and downloads here need no sign-in.
                var authorization = context.Request.Headers.Authorization.ToString();
                if (authorization.StartsWith("Bearer ") && !(state.Tokens.TryGetValue(authorization.Substring(7), out var expires) && expires > DateTime.UtcNow))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }

                await next();
            });

            // An editor's sign-in, kept plain: no login page, the code goes straight back to redirect_uri.
            app.MapGet("/fotoweb/oauth2/authorize", (HttpRequest request) =>
            {
                var query = request.Query;
                if (query["response_type"] != "code" || query["client_id"] != app.Configuration["ClientId"] || string.IsNullOrEmpty(query["redirect_uri"]))
                    return Results.BadRequest(new { error = "invalid_request" });
                var code = Guid.NewGuid().ToString("N");
                state.Codes[code] = (query["redirect_uri"], query["code_challenge"]);
                return Results.Redirect($"{query["redirect_uri"]}?code={code}&state={Uri.EscapeDataString(query["state"].ToString())}");
            });

            // Server client credentials, or an editor's code (once, with its PKCE verifier).
            app.MapPost("/fotoweb/oauth2/token", (HttpRequest request) =>
            {
                var form = request.Form;
                var (clientId, clientSecret) = form["grant_type"] == "authorization_code"
                    ? (app.Configuration["ClientId"], app.Configuration["ClientSecret"])
                    : (app.Configuration["ServerClientId"], app.Configuration["ServerClientSecret"]);
                if (form["client_id"] != clientId || form["client_secret"] != clientSecret || string.IsNullOrEmpty(clientId))
                    return Results.Json(new { error = "invalid_client" }, statusCode: StatusCodes.Status401Unauthorized);
                if (form["grant_type"] == "authorization_code")
                {
                    var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())))
                        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    if (!state.Codes.TryRemove(form["code"].ToString(), out var issued) || issued.RedirectUri != form["redirect_uri"] || issued.Challenge != challenge)
                        return Results.BadRequest(new { error = "invalid_grant" });
                }
                else if (form["grant_type"] != "client_credentials")
                {
                    return Results.BadRequest(new { error = "unsupported_grant_type" });
                }

                var token = Guid.NewGuid().ToString("N");
                state.Tokens[token] = DateTime.UtcNow.AddSeconds(tokenLifetime);
                return Results.Json(new { access_token = token, token_type = "bearer", expires_in = tokenLifetime });
            });

            app.MapGet(Archive, (HttpContext context, int? p) =>
            {
                var page = p ?? 1;
                var names = Directory.GetFiles(folder).Select(Path.GetFileName)
                    .Where(n => !n.EndsWith(".metadata.json")).OrderBy(n => n, StringComparer.Ordinal).ToList();
                var data = new JsonArray(names.Skip((page - 1) * PageSize).Take(PageSize).Select(n => (JsonNode)Asset(context, n)).ToArray());
                var next = page * PageSize < names.Count ? Archive + "?p=" + (page + 1) : null;
                return Results.Text(new JsonObject { ["data"] = data, ["paging"] = new JsonObject { ["next"] = next } }.ToJsonString(), "application/json");
            });

            app.MapGet(Archive + "{name}.info", (HttpContext context, string name) =>
                File.Exists(FilePath(name)) ? Results.Text(Asset(context, name).ToJsonString(), "application/json") : Results.NotFound());

            app.MapMethods(Archive + "{name}.info", new[] { "EXPORT" }, async (HttpContext context, string name) =>
            {
                if (!File.Exists(FilePath(name)))
                    return Results.NotFound();
                var request = JsonNode.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
                // Only width is read from the export request and echoed into the URL; no image is
                // rendered.
                var normal = $"{BaseUrl(context)}/fotoweb/cache/exports/{Uri.EscapeDataString(name)}?width={request["width"]}";
                return Results.Json(new { export = new { image = new { normal } } });
            });

            // The rendition href names the asset: "<archive><file>.info/__renditions/ORIGINAL".
            app.MapPost("/fotoweb/services/renditions", async (HttpContext context) =>
            {
                var href = (string)JsonNode.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync())["href"];
                var asset = href.Split('?')[0].Split('/').FirstOrDefault(s => s.EndsWith(".info"));
                var name = asset == null ? null : Uri.UnescapeDataString(asset.Substring(0, asset.Length - ".info".Length));
                if (name == null || !File.Exists(FilePath(name)))
                    return Results.NotFound();
                var id = Guid.NewGuid().ToString("N");
                state.Downloads[id] = (name, false);
                return Results.Json(new { href = $"{BaseUrl(context)}/fotoweb/services/downloads/{id}" });
            });

            // 202 while the rendition is being made (the first request), then the file.
            app.MapGet("/fotoweb/services/downloads/{id}", (string id) =>
            {
                if (!state.Downloads.TryGetValue(id, out var download))
                    return Results.NotFound();
                if (!download.Ready)
                {
                    state.Downloads[id] = (download.Name, true);
                    return Results.StatusCode(StatusCodes.Status202Accepted);
                }

                return File.Exists(FilePath(download.Name)) ? Results.File(FilePath(download.Name), "application/octet-stream") : Results.NotFound();
            });

            // Previews and exports are the original file's bytes whatever size or width is asked
            // for, where the real server sends a scaled image.
            app.MapGet("/fotoweb/cache/{kind}/{name}", (string kind, string name) =>
                File.Exists(FilePath(name)) ? Results.File(FilePath(name), "application/octet-stream") : Results.NotFound());

            JsonObject Asset(HttpContext context, string name)
            {
                var file = new FileInfo(FilePath(name));
                var href = Archive + Uri.EscapeDataString(name) + ".info";
                var previews = PreviewSizes.Select(size => (JsonNode)new JsonObject
                {
                    ["size"] = size, ["href"] = $"{BaseUrl(context)}/fotoweb/cache/previews/{Uri.EscapeDataString(name)}?size={size}"
                });
                var asset = new JsonObject
                {
                    ["filename"] = name,
                    ["created"] = file.CreationTimeUtc.ToString("o"),
                    ["modified"] = file.LastWriteTimeUtc.ToString("o"),
                    ["href"] = href,
                    ["previews"] = new JsonArray(previews.ToArray()),
                    ["metadata"] = Metadata(file.FullName + ".metadata.json"),
                    ["renditions"] = new JsonArray(new JsonObject { ["display_name"] = "Original File", ["href"] = href + "/__renditions/ORIGINAL" })
                };

                using var codec = SKCodec.Create(file.FullName);
                if (codec != null)
                    asset["attributes"] = new JsonObject { ["imageattributes"] = new JsonObject { ["pixelwidth"] = codec.Info.Width } };
                return asset;
            }

            return app;
        }

        /// <summary>The metadata file holds field id to value (text or list); each becomes {"value": ...}.</summary>
        private static JsonObject Metadata(string path)
        {
            var metadata = new JsonObject();
            if (File.Exists(path))
            {
                foreach (var field in JsonNode.Parse(File.ReadAllText(path)).AsObject())
                    metadata[field.Key] = new JsonObject { ["value"] = field.Value?.DeepClone() };
            }

            return metadata;
        }
    }
}
