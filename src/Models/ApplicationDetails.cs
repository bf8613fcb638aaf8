/*
 * Copies the plugin settings from ICymeVexSettings into a mutable object that also holds the
 * services needed to resolve a redirect URI against the current HTTP request and to load the
 * configured root folder. IsValid is the full check for the editor-side login flow. It returns
 * false when a required value is missing, and it throws when no usable media type exists or when
 * the root folder is not usable. IsValidForServerApi only requires the server credentials. The
 * RedirectUri getter reads the current request, so it, and IsValid, must run where an HttpContext
 * is available.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using Cymevex.Plugins.Optimizely.Interfaces;
using Microsoft.AspNetCore.Http;
using System;
using System.Linq;

namespace Cymevex.Plugins.Optimizely.Models
{
    public class ApplicationDetails
    {
        private readonly IContentLoader _loader;
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Holds the raw configured value; the getter turns it into an absolute URL each time it is
        /// read.
        /// </summary>
        private string _redirectUrl = string.Empty;

        public ApplicationDetails(ICymeVexSettings settings, IContentLoader loader, IHttpContextAccessor httpContextAccessor)
        {
            _loader = loader;
            ClientId = settings.ClientId;
            ClientSecret = settings.ClientSecret;
            ServerClientId = settings.ServerClientId;
            ServerClientSecret = settings.ServerClientSecret;
            UseOauth = settings.UseOauth;
            RedirectUri = settings.RedirectUri;
            TenantUrl = settings.CymeVexTenantUrl;
            Presets = settings.PresetUrl;
            // A null RootFolderId leaves FolderId null, which IsValid treats as missing.
            FolderId = settings.RootFolderId?.ID;
            _httpContextAccessor = httpContextAccessor;
        }

        public string TenantUrl { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string ServerClientId { get; set; }
        public string ServerClientSecret { get; set; }

        public string RedirectUri
        {
            get
            {
                if (string.IsNullOrEmpty(_redirectUrl))
                {
                    var request = _httpContextAccessor.HttpContext.Request;
                    var redirectUrl =
                        $"{request.Scheme}://{request.Host}{request.Path.Value.ToLowerInvariant().Replace("login", "callback")}";
                    return redirectUrl;
                }
                else if (!_redirectUrl.StartsWith("http"))
                {
                    var request = _httpContextAccessor.HttpContext.Request;
                    var redirectUrl = $"{request.Scheme}://{request.Host}{_redirectUrl}";
                    return redirectUrl;
                }
                else
                {
                    return _redirectUrl;
                }
            }
            set
            {
                _redirectUrl = value;
            }
        }

        public string Presets { get; set; }
        public int? FolderId { get; set; }
        public bool UseOauth { get; set; }

        public bool IsValid()
        {
            //redirecturi can be empty
            if (string.IsNullOrWhiteSpace(TenantUrl) ||
                string.IsNullOrWhiteSpace(ClientId) ||
                string.IsNullOrWhiteSpace(ClientSecret) ||
                string.IsNullOrWhiteSpace(Presets) ||
                !FolderId.HasValue ||
                string.IsNullOrWhiteSpace(RedirectUri))
            {
                return false;
            }
            var cymeVexMediaType = typeof(ICymeVexMedia);
            // An assembly whose types cannot be loaded contributes an empty array instead of
            // stopping the scan. Proxy types and the interface itself are excluded, so only a
            // concrete media class counts.
            var type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(s =>
            {
                try
                {
                    return s.GetTypes();
                }
                catch
                {
                    return Array.Empty<Type>();
                }
            })
                .FirstOrDefault(
                    x => cymeVexMediaType.IsAssignableFrom(x) && (!x.IsInterface && !x.Name.EndsWith("Proxy")));
            if (type == null)
            {
                throw new EPiServer.Shell.Configuration.MissingConfigurationException($"CymeVex config: A content media type which implements the interface {typeof(ICymeVexMedia).FullName} could not be found.");
            }


            // TryGet with ContentFolder fails both when the id does not exist and when it points
            // at another content type, and both cases throw.
            if (!_loader.TryGet(new ContentReference(FolderId.Value), out global::EPiServer.Core.ContentFolder _))
            {
                throw new EPiServer.Shell.Configuration.MissingConfigurationException($"CymeVex config: RootFolderId {FolderId} is not of type {typeof(global::EPiServer.Core.ContentFolder).FullName}");
            }

            return true;
        }

        /// <summary>
        /// Only the server credentials are checked here; the tenant URL and folder are left to
        /// IsValid.
        /// </summary>
        public bool IsValidForServerApi()
        {
            if (string.IsNullOrWhiteSpace(ServerClientId) ||
                string.IsNullOrWhiteSpace(ServerClientSecret))
            {
                return false;
            }
            return true;
        }
    }
}
