/*
 * Calls the CymeVex HTTP API for asset lists, single assets, renditions, exports and binary
 * downloads, adding a bearer token when OAuth is on and choosing the response shape through a
 * vendor Accept media type. Relative URLs are joined to the tenant URL by GetAbsoluteUrl, and JSON
 * bodies are handed to CymeVexItemListMetadata or CymeVexItemMetadata for parsing. The OAuth token
 * is cached on the settings instance taken in the constructor and is reused by every request until
 * it expires. A 404 on a single asset or a download raises ImageDeletedEvent before throwing, so
 * subscribers hear about the missing asset.
 */
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Cymevex.Plugins.Optimizely.Events;
using Cymevex.Plugins.Optimizely.Interfaces;
using System;
using System.IO;
using System.Json;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.Logging;

namespace Cymevex.Plugins.Optimizely
{
    /// <summary>
    /// Registered as the ICymeVexHttpClient service; owns its own HttpClient, released in Dispose.
    /// </summary>
    [ServiceConfiguration(typeof(ICymeVexHttpClient))]
    public class CymeVexHttpClient : ICymeVexHttpClient, IDisposable
    {
        /// <summary>
        /// Resolved once through GetCurrentInstance in the constructor; its ServerAccessToken and
        /// expiry properties double as the token cache for every call on this client.
        /// </summary>
        private readonly ICymeVexSettings _cymevexSettings;
        private readonly CymeVexEvents _cymeVexEvents;
        private readonly SiteDefinition _siteDefinition;
        private readonly IAuthorizationProvider _authorizationProvider;
        private readonly HttpClient _httpClient;
        private static readonly ILogger Logger = LogManager.GetLogger();
        /// <summary>
        /// Vendor media types: the Accept value picks which JSON shape the API returns, and the two
        /// rendition types mark the request body and the expected reply of GetRendition.
        /// </summary>
        private const string ListResponseType = "application/vnd.cymevex.assetlist+json";
        private const string SingleResponseType = "application/vnd.cymevex.asset+json";
        private const string ExportResponseType = "application/vnd.cymevex.export-data+json";
        private const string RenditionAccept = "application/vnd.cymevex.rendition-response+json";
        private const string RenditionContentType = "application/vnd.cymevex.rendition-request+json";

        public CymeVexHttpClient(
            ICymeVexSettings cymevexSettings,
            CymeVexEvents cymeVexEvents,
            SiteDefinition siteDefinition,
            IAuthorizationProvider authorizationProvider)
        {
	        _cymevexSettings = cymevexSettings.GetCurrentInstance();
	        _cymeVexEvents = cymeVexEvents;
            _siteDefinition = siteDefinition;
            _authorizationProvider = authorizationProvider;
            _httpClient = new HttpClient();
        }

        public async Task<CymeVexItemListMetadata> GetItems(string archivePagingUrl)
        {
            var absoluteUrl = GetAbsoluteUrl(archivePagingUrl);
			HttpRequestMessage httpRequest = new HttpRequestMessage {RequestUri = new Uri(absoluteUrl)} ;

            // GetServerAccessToken may call the authorization provider synchronously here before
            // the request is sent.
            if (_cymevexSettings.UseOauth)
                httpRequest.Headers.Add("Authorization", "Bearer " + GetServerAccessToken());

            httpRequest.Headers.Add("Accept", ListResponseType);

            var response = await _httpClient.SendAsync(httpRequest);

            // Any non-2xx status is logged and thrown; the response body is not read in that case.
            if (!response.IsSuccessStatusCode)
            {
                var message = $"CymeVex Integration: Failed calling CymeVex {absoluteUrl}. Status code is: {response.StatusCode}";
                Logger.Error(message);
                throw new Exception(message);
            }
            // The list wrapper only keeps the parsed object; items are parsed later through
            // CymeVexItemListMetadata.GetItems.
            return CymeVexItemListMetadata.ParseFromJson(JsonValue.Parse(await response.Content.ReadAsStringAsync()) as JsonObject);
        }

        public async Task<string> GetRendition(string renditionserviceurl, string renditionurl)
        {
            var absoluteUrl = GetAbsoluteUrl(renditionserviceurl);
            HttpRequestMessage httpRequest = new HttpRequestMessage { RequestUri = new Uri(absoluteUrl), Method = HttpMethod.Post };
            
            if (_cymevexSettings.UseOauth)
                httpRequest.Headers.Add("Authorization", "Bearer " + GetServerAccessToken());

            httpRequest.Headers.Add("Accept", RenditionAccept);

            // The body is a one-field object carrying the rendition link, e.g. renditionurl "/r/1"
            // gives { "href": "/r/1"}; the value is inserted as given.
            var renditionRequestContent = "{ \"href\": \"" + renditionurl + "\"}";
            httpRequest.Content = new StringContent(renditionRequestContent, Encoding.UTF8, RenditionContentType);
            var response = await _httpClient.SendAsync(httpRequest);

            if (!response.IsSuccessStatusCode)
            {
	            var message = $"CymeVex Integration: Failed calling CymeVex Rendition {absoluteUrl}. Status code is: {response.StatusCode}";
                Logger.Error(message);
                throw new Exception(message);
            }
            // Returns only the reply's href field, cast to string.
            return (string)(JsonValue.Parse(await response.Content.ReadAsStringAsync()) as JsonObject)["href" ];
        }
        
        /// <summary>
        /// siteSpecificCymevexSettings picks the OAuth switch, preferred width and tenant URL for
        /// one site; when null, the client's own settings are used.
        /// </summary>
        public async Task<CymeVexItemMetadata> GetItem(string itemUrl,ContentReference contentLink, ICymeVexSettings siteSpecificCymevexSettings = null)
        {
			if (siteSpecificCymevexSettings == null)
				siteSpecificCymevexSettings = _cymevexSettings;

			// The request URL is resolved against the client's own tenant URL; only the OAuth
			// switch and the parsing inputs follow siteSpecificCymevexSettings.
			var absoluteUrl = GetAbsoluteUrl(itemUrl);
			HttpRequestMessage httpRequest = new HttpRequestMessage { RequestUri = new Uri(absoluteUrl) };
            
            if (siteSpecificCymevexSettings.UseOauth)
                httpRequest.Headers.Add("Authorization", "Bearer " + GetServerAccessToken());

            httpRequest.Headers.Add("Accept", SingleResponseType);

            var response = await _httpClient.SendAsync(httpRequest);

            // On 404 subscribers get ImageDeletedEvent with the item URL and content link first,
            // then the caller gets FileNotFoundException.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                var args = new CymeVexImageEventArgs { ImageUrl = itemUrl, ContentLink = contentLink };
                _cymeVexEvents.RaiseCymeVexEvent(CymeVexEvents.ImageDeletedEvent, this, args);
                throw new FileNotFoundException("File not found " + itemUrl);
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new UnauthorizedAccessException(absoluteUrl + " is Unauthorized, check configuration ServerClientID and ServerClientSercret");
            }
            // 404, 401 and 500 have their own exceptions; any other failing status throws with
            // its status code.
            if(response.StatusCode == HttpStatusCode.InternalServerError)
            {
                throw new Exception(absoluteUrl + " throwed InternalServerError, check configuration");
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"CymeVex Integration: Failed calling CymeVex {absoluteUrl}. Status code is: {response.StatusCode}");
            }

            // Width and tenant URL come from the chosen settings, so the preview pick and the Url
            // prefix can differ per site.
            return CymeVexItemMetadata.ParseFromJson(JsonValue.Parse(await response.Content.ReadAsStringAsync()) as JsonObject, siteSpecificCymevexSettings.PreferredDownloadWidth, siteSpecificCymevexSettings.CymeVexTenantUrl);
        }

        /// <summary>
        /// Runs synchronously by waiting on each task's Result, and mutates and returns the same
        /// metadata object it was given.
        /// </summary>
        public CymeVexItemMetadata GetExport(CymeVexItemMetadata metadata)
        {
            // metadata.Url is used as it stands, so it must already be absolute; ParseFromJson
            // builds it with the tenant URL in front.
            var httpRequest = new HttpRequestMessage {RequestUri = new Uri(metadata.Url), Method = new HttpMethod("EXPORT")};

            if (_cymevexSettings.UseOauth)
                httpRequest.Headers.Add("Authorization", "Bearer " + GetServerAccessToken());

            httpRequest.Headers.Add("Accept", ExportResponseType);

            // Width must be an integer string or int.Parse throws FormatException. The requested
            // width is the smaller of image width and PreferredDownloadWidth: an image of 4000
            // with a preference of 1200 asks for 1200, an image of 800 asks for 800.
            var imageWidth = int.Parse(metadata.Width);
            var width = imageWidth < _cymevexSettings.PreferredDownloadWidth ? imageWidth : _cymevexSettings.PreferredDownloadWidth;
            
            var exportRequestContent = "{ \"width\": " + width + ", \"height\": 0, \"publication\": \"" + _siteDefinition.SiteUrl + "\", \"preset\": \"" + _cymevexSettings.PresetUrl + "\"}";
            httpRequest.Content = new StringContent(exportRequestContent, Encoding.UTF8, "application/vnd.cymevex.export-request+json");
            var response = _httpClient.SendAsync(httpRequest).Result;
            if (!response.IsSuccessStatusCode)
            {
                // The error body is put into the exception message to help diagnose preset and
                // width mismatches.
                var content = (response.Content.ReadAsStringAsync()).Result;
	            throw new Exception("CymeVex Integration: Failed calling Export API on " + metadata.Url + " - Status code is: " + response.StatusCode + ". " + content + ", check export presets, Appsettings PreferredDownloadWidth needs to be less or equal the presets width.");
            }

            var responseJson = JsonValue.Parse((response.Content.ReadAsStringAsync()).Result) as JsonObject;

            // The ?. chain yields null instead of throwing when the body is not a JSON object or a
            // value along export.image.normal is null.
            metadata.PreviewUrl = responseJson?["export"]?["image"]?["normal"];
            return metadata;
        }


        /// <summary>
        /// Outside callers leave numberOfTries at 0; the recursive polling calls pass the running
        /// count on.
        /// </summary>
        public async Task<Stream> GetDownloadStream(string absoluteUrl, ICymeVexSettings siteSpecificCymevexSettings = null, int numberOfTries = 0)
        {
            // Incremented before the check, so requests go out on counts 1 to 30 and the 31st call
            // throws without sending, reporting 31 in its message.
            numberOfTries++;
            if (numberOfTries > 30)
            {
                throw new Exception($"Cymevex download aborted: over {numberOfTries} tries to {absoluteUrl}");
            }

            if (siteSpecificCymevexSettings == null)
            {
                siteSpecificCymevexSettings = _cymevexSettings;
            }

            HttpRequestMessage httpRequest = new HttpRequestMessage { RequestUri = new Uri(absoluteUrl), Method = HttpMethod.Get };
            
            // The token itself comes from the client's own cached settings, whatever settings
            // decided that OAuth is used.
            if (siteSpecificCymevexSettings.UseOauth)
                httpRequest.Headers.Add("Authorization", "Bearer " + GetServerAccessToken());

            var response = await _httpClient.SendAsync(httpRequest);

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // A bare download URL has no known content link, so the event carries null.
                var args = new CymeVexImageEventArgs { ImageUrl = absoluteUrl, ContentLink = null };
                _cymeVexEvents.RaiseCymeVexEvent(CymeVexEvents.ImageDeletedEvent, this, args);
                throw new FileNotFoundException("File not found " + absoluteUrl);
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new UnauthorizedAccessException(absoluteUrl + " is Unauthorized, check configuration ServerClientID and ServerClientSercret");
            }

            if (response.StatusCode == HttpStatusCode.InternalServerError)
            {
                throw new Exception(absoluteUrl + " throwed InternalServerError, check configuration");
            }

            // 201 and 202 both mean the file is not ready yet: wait 200 ms and poll again with the
            // same settings and running count, so a download waits at most about 30 × 200 ms = 6 s
            // of sleep before giving up.
            if (response.StatusCode == HttpStatusCode.Created)  // check on "201"
            {
                Thread.Sleep(200);
                return await GetDownloadStream(absoluteUrl, siteSpecificCymevexSettings, numberOfTries);
            }

            if (response.StatusCode == HttpStatusCode.Accepted)  // check on "202"
            {
                Thread.Sleep(200);
                return await GetDownloadStream(absoluteUrl, siteSpecificCymevexSettings, numberOfTries);
            }

            // Only 200 returns the body stream; any other leftover status, such as 204, falls
            // through to the final exception.
            if (response.StatusCode == HttpStatusCode.OK) // Check "200"
                return await response.Content.ReadAsStreamAsync();

            throw new Exception($"The Download API could not download the asset, we tryed {numberOfTries} times.");
        }
  
        /// <summary>
        /// Returns the cached token while it is set and its expiry is still in the future,
        /// otherwise fetches a new one and stores both. Example: a token fetched at 10:00 with
        /// ExpiresInSec 3600 is reused until 11:00, and the first call after that fetches again.
        /// </summary>
        private string GetServerAccessToken()
        {

            if (_cymevexSettings.ServerAccessToken != null && _cymevexSettings.ServerAccessTokenExpireTime > DateTime.Now)
                return _cymevexSettings.ServerAccessToken;

            var response = _authorizationProvider.FetchAccessToken();
            _cymevexSettings.ServerAccessToken = response.AccessToken;
            _cymevexSettings.ServerAccessTokenExpireTime = DateTime.Now.AddSeconds(response.ExpiresInSec);
            return _cymevexSettings.ServerAccessToken;
        }

        /// <summary>
        /// Any string starting with "http", so also "https", counts as absolute; anything else is
        /// appended to CymeVexTenantUrl with no separator added, e.g. "/assets/1" becomes tenant
        /// URL + "/assets/1". A null argument throws NullReferenceException.
        /// </summary>
        private string GetAbsoluteUrl(string relativeUrl)
        {
            if (!relativeUrl.StartsWith("http"))
            {
                return _cymevexSettings.CymeVexTenantUrl + relativeUrl;
            }

            return relativeUrl;
        }

        public void Dispose()
        {
	        _httpClient?.Dispose();
        }
    }
}
