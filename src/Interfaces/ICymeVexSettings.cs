/*
 * Settings of the CymeVex integration, install-wide or one site's through ICymeVexConfig. Only the
 * server access token, its expiry and the metadata configuration are writable. GetCurrentInstance
 * is a default interface method, so implementations inherit it unless they define their own.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using EPiServer.Core;
using EPiServer.ServiceLocation;

namespace Cymevex.Plugins.Optimizely.Interfaces
{
    public interface ICymeVexSettings
    {
        string AllowedTypes { get; }
        string ClientId { get; }
        string ClientSecret { get; }
        string ServerClientId { get; }
        string ServerClientSecret { get; }
        string ServerAccessToken { get; set; }
        DateTime ServerAccessTokenExpireTime { get; set; }
        string CymeVexTenantUrl { get; }
        IEnumerable<string> ArchiveUrlsToSynchronize { get; }
        NameValueCollection MetadataConfiguration { get; set; }
        int PreferredDownloadWidth { get; }
        string PresetUrl { get; }
        string RedirectUri { get; }
        bool UseOauth { get; }
        ContentReference RootFolderId { get; }
        bool DisableEpiserverDefaultMediaSelector { get; }
        bool EnableOnAllImages { get; }
        bool ExportWidgetEnableOnAllImages { get; }
        bool ImportOriginalSelection { get; }

        /// <summary>
        /// The settings of the current site's ICymeVexConfig when the site has one, else these.
        /// </summary>
        ICymeVexSettings GetCurrentInstance()
        {
            // Looked up through the service locator on every call; the shown services call it once
            // in their constructors and keep the result.
            return ServiceLocator.Current.GetInstance<ICymeVexSettingsManager>().GetConfigBySite() ?? this;
        }
    }
}
