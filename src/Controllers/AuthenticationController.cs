/*
 * Runs an editor's CymeVex login with the authorization code flow. Login checks the settings and
 * creates a State that carries a code verifier and the application details. It then redirects to
 * the tenant's authorize endpoint with the verifier's challenge. The tenant sends the browser back
 * to Callback with code and state. Callback recovers that State, posts the code and verifier to
 * the token endpoint and puts the access token in a cookie named by CreateCookieName.
 */
using System;
using System.Collections.Generic;
using System.Json;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Security;
using EPiServer.Web;
using Cymevex.Plugins.Optimizely.Interfaces;
using Cymevex.Plugins.Optimizely.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Cymevex.Plugins.Optimizely.Controllers
{
    /// <summary>
    /// An editor's login to CymeVex: the authorization code flow with PKCE. The callback path is
    /// the login path with "login" turned to "callback".
    /// </summary>
    public class AuthenticationController : Controller
    {
        private readonly ICymeVexSettings _cymevexSettings;
        private readonly IContentLoader _contentLoader;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public AuthenticationController(ICymeVexSettings cymevexSettings, IContentLoader contentLoader, IHttpContextAccessor httpContextAccessor)
        {
            _cymevexSettings = cymevexSettings.GetCurrentInstance();
            _contentLoader = contentLoader;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// One cookie name per user and site, made of letters, digits, '-' and '_' only.
        /// </summary>
        public static string CreateCookieName(string user, Guid siteId)
        {
            // Example input: user "editor" followed by the site id as 32 hex digits without
            // dashes; hashing gives names of one fixed length for every user and site.
            return "cymevex_" + HttpServerUtility.UrlTokenEncode(SHA256.HashData(Encoding.UTF8.GetBytes(user + siteId.ToString("N"))));
        }

        /// <summary>
        /// Returns 400 before any state is made when the details are invalid, and each valid call
        /// makes a new State, so several logins can be pending at once.
        /// </summary>
        [HttpGet]
        public IActionResult Login()
        {
            var applicationDetails = new ApplicationDetails(_cymevexSettings, _contentLoader, _httpContextAccessor);
            if (!applicationDetails.IsValid())
            {
                return BadRequest("The CymeVex configuration is incomplete: TenantUrl, ClientId, ClientSecret, PresetUrl and RootFolderId are needed.");
            }

            // The State keeps the application details, so Callback sends the same tenant, client
            // and redirect URI; the token endpoint matches redirect_uri against this request.
            var state = State.Create(applicationDetails);
            // The S256 challenge: the verifier's SHA-256 hash, base64url without padding.
            var challenge = HttpServerUtility.UrlTokenEncode(SHA256.HashData(Encoding.ASCII.GetBytes(state.CodeVerifier)));
            // The challenge is sent without the encoder's final character; at the token step the
            // tenant hashes code_verifier itself and must arrive at this value.
            var query = QueryString.Create(new Dictionary<string, string>
            {
                ["response_type"] = "code",
                ["client_id"] = applicationDetails.ClientId,
                ["redirect_uri"] = applicationDetails.RedirectUri,
                ["state"] = state.Id,
                ["code_challenge"] = challenge.Substring(0, challenge.Length - 1),
                ["code_challenge_method"] = "S256"
            });
            // QueryString.Create encodes the values and starts with '?'; TenantUrl is joined as it
            // is, so it should not end with '/'.
            return Redirect(applicationDetails.TenantUrl + "/fotoweb/oauth2/authorize" + query);
        }

        /// <summary>
        /// Trades the code for an access token and hands it to the editor's page script in the
        /// cookie of the current user and site.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Callback(string code, string state)
        {
            // A missing state is looked up as "" instead of null, and an unknown one gives 400
            // before any call to the tenant.
            var loginState = State.Get(state ?? string.Empty);
            if (loginState == null)
            {
                return BadRequest("Unknown CymeVex login state.");
            }

            // Uses the details saved at login, not the settings of this request.
            var applicationDetails = loginState.ApplicationDetails;
            using var httpClient = new HttpClient();
            var response = await httpClient.PostAsync(applicationDetails.TenantUrl + "/fotoweb/oauth2/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["client_id"] = applicationDetails.ClientId,
                ["client_secret"] = applicationDetails.ClientSecret,
                ["redirect_uri"] = applicationDetails.RedirectUri,
                ["code_verifier"] = loginState.CodeVerifier
            }));
            // The tenant's status is passed on: a code refused with 400 answers the browser with
            // 400.
            if (!response.IsSuccessStatusCode)
            {
                return StatusCode((int)response.StatusCode, $"CymeVex refused the login. Status code is: {response.StatusCode}");
            }

            var token = JsonValue.Parse(await response.Content.ReadAsStringAsync());
            // The name depends on the CMS user signed in during the callback and on the current
            // site, so whatever reads the cookie must compute it with CreateCookieName from the
            // same two values.
            var cookieName = CreateCookieName(PrincipalInfo.CurrentPrincipal.Identity.Name, SiteDefinition.Current.Id);
            // HttpOnly is off so page scripts can read the token, and MaxAge follows the token
            // lifetime: expires_in 3600 removes the cookie after an hour.
            Response.Cookies.Append(cookieName, token["access_token"], new CookieOptions
            {
                HttpOnly = false, Path = "/", MaxAge = TimeSpan.FromSeconds(token["expires_in"])
            });
            return Content("<html><body>CymeVex login done. This window can be closed.</body></html>", "text/html");
        }
    }
}
