/*
 * Runs the editor login end to end against a local tenant server and follows every OAuth redirect
 * by hand. It checks the PKCE values in the authorize redirect, checks that the callback sets a
 * cookie holding the only token the tenant issued, checks that a used code and an unknown state
 * are refused, and checks that login fails with a readable message once the client secret is
 * removed.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Cymevex.Plugins.Optimizely.Controllers;
using Cymevex.Plugins.Optimizely.Models;
using Cymevex.Tenant;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cymevex.Plugins.Optimizely.Tests
{
    public class AuthenticationTests
    {
        [Fact]
        public async Task AnEditorLogsInAndGetsTheTokenCookie()
        {
            await using var tenant = TenantServer.Create(new[]
            {
                "--urls", "http://127.0.0.1:0", "--folder", Site.NewFolder(), "--ClientId", "editor", "--ClientSecret", "editor-secret",
                "--Logging:LogLevel:Default", "Warning"
            });
            await tenant.StartAsync();

            // Port 0 lets the OS pick a free port for each host. Urls.Single() then reads the
            // address actually bound once the host has started.
            var builder = WebApplication.CreateBuilder(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning" });
            builder.Configuration.AddInMemoryCollection(Site.Settings(("CymeVex:TenantUrl", tenant.Urls.Single()), ("CymeVex:ClientId", "editor"),
                ("CymeVex:ClientSecret", "editor-secret"), ("CymeVex:PresetUrl", "/presets/1")));
            builder.Services.AddCms();
            builder.Services.AddCymevexPlugin();
            builder.Services.AddControllers();
            await using var site = builder.Build();
            site.Services.InitializeCms();
            site.MapControllerRoute("cymevex", "EPiServer/Cymevex.Plugins.Optimizely/{controller}/{action}");
            await site.StartAsync();
            // Redirects are not followed and cookies are neither stored nor resent. This lets each
            // hop's Location and Set-Cookie be read, and the next request is sent by hand.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
            var login = site.Urls.Single() + "/EPiServer/Cymevex.Plugins.Optimizely/Authentication/Login";

            var authorize = (await http.GetAsync(login)).Headers.Location;
            Assert.StartsWith(tenant.Urls.Single() + "/fotoweb/oauth2/authorize?", authorize.ToString());
            var query = QueryHelpers.ParseQuery(authorize.Query);
            var verifier = State.Get(query["state"]).CodeVerifier;
            // Recomputes the S256 challenge: Base64 of the SHA-256 of the verifier, made URL-safe
            // by dropping '=' padding and turning '+' and '/' into '-' and '_'.
            var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            Assert.Equal(challenge, query["code_challenge"]);
            Assert.Equal("editor", query["client_id"]);
            Assert.Equal(site.Urls.Single() + "/episerver/cymevex.plugins.optimizely/authentication/callback", query["redirect_uri"]);

            // The tenant answers the authorize request with a redirect to the site's callback that
            // carries a code. Following that redirect makes the site trade the code for a token.
            var callback = (await http.GetAsync(authorize)).Headers.Location;
            var done = await http.GetAsync(callback);
            Assert.Equal(HttpStatusCode.OK, done.StatusCode);
            var cookie = done.Headers.GetValues("Set-Cookie").Single();
            // The tenant has issued exactly one token, and the cookie must carry that value under
            // the site's cookie name.
            var token = tenant.Services.GetRequiredService<TenantState>().Tokens.Keys.Single();
            Assert.StartsWith(AuthenticationController.CreateCookieName(null, SiteDefinition.Current.Id) + "=" + token + ";", cookie);
            // The cookie must stay readable from script, which an HttpOnly flag would block.
            Assert.DoesNotContain("httponly", cookie);

            // The code is traded once; an unknown state is refused.
            Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync(callback)).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync(login.Replace("Login", "Callback") + "?code=1&state=unknown")).StatusCode);

            // The secret is removed after startup, so the 400 shows that the settings are read
            // when login runs.
            site.Configuration["CymeVex:ClientSecret"] = null;
            var incomplete = await http.GetAsync(login);
            Assert.Equal(HttpStatusCode.BadRequest, incomplete.StatusCode);
            Assert.Contains("configuration is incomplete", await incomplete.Content.ReadAsStringAsync());
        }
    }
}
