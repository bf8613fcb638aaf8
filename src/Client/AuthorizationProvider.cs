using System;
using System.Collections.Generic;
using System.Json;
using System.Net.Http;
using EPiServer.ServiceLocation;
using Cymevex.Plugins.Optimizely.Interfaces;

namespace Cymevex.Plugins.Optimizely.Client
{
    /// <summary>
    /// Fetches a server access token from the tenant's token endpoint with the server client
    /// credentials of the settings.
    /// </summary>
    [ServiceConfiguration(typeof(IAuthorizationProvider))]
    public class AuthorizationProvider : IAuthorizationProvider
    {
        private readonly ICymeVexSettings _cymevexSettings;

        public AuthorizationProvider(ICymeVexSettings cymevexSettings)
        {
            _cymevexSettings = cymevexSettings.GetCurrentInstance();
        }

        /// <summary>
        /// Throws with the status code when the tenant refuses the request.
        /// </summary>
        public (string AccessToken, int ExpiresInSec) FetchAccessToken()
        {
            var tokenUrl = _cymevexSettings.CymeVexTenantUrl + "/fotoweb/oauth2/token";
            using var httpClient = new HttpClient();
            var response = httpClient.PostAsync(tokenUrl, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = _cymevexSettings.ServerClientId,
                ["client_secret"] = _cymevexSettings.ServerClientSecret
            })).Result;

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"CymeVex Integration: Failed fetching an access token from {tokenUrl}. Status code is: {response.StatusCode}");
            }

            var token = JsonValue.Parse(response.Content.ReadAsStringAsync().Result);
            return (token["access_token"], token["expires_in"]);
        }
    }
}
