/*
 * Supplies CymeVex configuration by reading IConfiguration keys under CymeVex: on each property
 * access, with defaults for unset values, and picks per-site settings by site GUID. Settings
 * objects are transient, so each resolution is a new instance; only ServerAccessToken, its expiry
 * and MetadataConfiguration hold state.
 */
using System.Linq;
using System.Collections.Specialized;
using Cymevex.Plugins.Optimizely.Interfaces;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System;
using EPiServer.Core;

namespace Cymevex.Plugins.Optimizely
{
	[ServiceConfiguration(typeof(ICymeVexSettings), Lifecycle = ServiceInstanceScope.Transient)]
    public class CymeVexSettings : ICymeVexSettings
    {
		/// <summary>
		/// Resolved through the service locator when the instance is created rather than injected.
		/// </summary>
		private IConfiguration _configuration = ServiceLocator.Current.GetInstance<IConfiguration>();

        public CymeVexSettings()
        {
            // Default metadata map with five fixed entries; the setter can replace it.
            MetadataConfiguration = new NameValueCollection
			{
				["5"] = "Name",
				["25"] = "Keywords",
				["80"] = "Photographers",
				["116"] = "Copyright",
				["120"] = "Description"
			};
        }

        /// <summary>
        /// An unset key gives the default comma list of image extensions.
        /// </summary>
        public virtual string AllowedTypes => _configuration["CymeVex:AllowedTypes"] ?? ".jpg,.jpeg,.jpe,.gif,.bmp,.png";
        
        public virtual string ClientId => _configuration["CymeVex:ClientId"];

        public virtual string ClientSecret => _configuration["CymeVex:ClientSecret"];

        public virtual string ServerClientId => _configuration["CymeVex:ServerApi:ClientId"];

        public virtual string ServerClientSecret => _configuration["CymeVex:ServerApi:ClientSecret"];

        public string ServerAccessToken { get; set; }

        public DateTime ServerAccessTokenExpireTime { get; set; }

        public virtual string CymeVexTenantUrl => _configuration["CymeVex:TenantUrl"];

        public virtual IEnumerable<string> ArchiveUrlsToSynchronize
        {
            get
            {
                var raw =_configuration["CymeVex:ArchiveUrlsToSynchronize"];
                // Splits on commas with no trimming: "a,b" gives two entries, while "a, b" keeps
                // the leading space on the second; blank or missing gives an empty sequence.
                return string.IsNullOrWhiteSpace(raw) ? Enumerable.Empty<string>() : raw.Split(','); 
            }
        }

        public virtual NameValueCollection MetadataConfiguration { get; set; }

        /// <summary>
        /// Missing or non-integer values give 0.
        /// </summary>
        public virtual int PreferredDownloadWidth => int.TryParse(_configuration["CymeVex:PreferredDownloadWidth"], out var width) ? width : 0;

        public virtual string PresetUrl => _configuration["CymeVex:PresetUrl"];

        public virtual string RedirectUri => _configuration["CymeVex:RedirectUri"];

        /// <summary>
        /// True when both server credentials are present; an empty string still counts as present.
        /// </summary>
        public virtual bool UseOauth => ServerClientId != null && ServerClientSecret != null;

	    /// <summary>
	    /// Throws on every read when the key is missing or not an integer.
	    /// </summary>
	    public virtual ContentReference RootFolderId => int.TryParse(_configuration["CymeVex:RootFolderId"], out _) ? new ContentReference(_configuration["CymeVex:RootFolderId"]) : throw new Exception("CymeVex configuration not complete, CymeVex:RootFolderId in appsettings web.config not set to a valid folder id");

        public virtual bool DisableEpiserverDefaultMediaSelector
        {
            get
            {
                // Gives false unless the value parses as true, in any letter case.
                bool.TryParse(_configuration["CymeVex:DisableEpiserverDefaultMediaSelector"], out var disable);
                return disable; 
            }
        }

        /// <summary>
        /// Defaults to true: unset or unparsable values give true, and only a parsable "false"
        /// gives false; the next two flags use the same rule.
        /// </summary>
        public virtual bool EnableOnAllImages
        {
	        get
	        {
		        bool.TryParse(_configuration["CymeVex:EnableOnAllImages"], out var disable);
		        return !bool.TryParse(_configuration["CymeVex:EnableOnAllImages"], out _) || disable;
	        }
        }

        public virtual bool ExportWidgetEnableOnAllImages
        {
	        get
	        {
		        bool.TryParse(_configuration["CymeVex:ExportWidgetEnableOnAllImages"], out var disable);
		        return !bool.TryParse(_configuration["CymeVex:ExportWidgetEnableOnAllImages"], out _) || disable;
	        }
        }

        public virtual bool ImportOriginalSelection
        {
            get
            {
                bool.TryParse(_configuration["CymeVex:ImportOriginalSelection"], out var disable);
                return !bool.TryParse(_configuration["CymeVex:ImportOriginalSelection"], out _) || disable;
            }
        }
    }

	[ServiceConfiguration(typeof(ICymeVexSettingsManager), Lifecycle = ServiceInstanceScope.Transient)]
	public class CymeVexSettingsManager : ICymeVexSettingsManager
	{
		public ILookup<Guid, ICymeVexConfig> CymeVexConfigs { get; set; }

		/// <summary>
		/// CymeVexConfigs stays null when there are no configs; GetConfigBySite checks for that.
		/// </summary>
		public CymeVexSettingsManager()
		{
			var configs = ServiceLocator.Current.GetAllInstances<ICymeVexConfig>();
			if (configs.Any())
			{
				CymeVexConfigs = configs.ToLookup(x => x.SiteId);
			}
		}

		/// <summary>
		/// Gets the config for the given site
		/// </summary>
		/// <returns>ICymeVexConfig</returns>
		public ICymeVexConfig GetConfigBySite(Guid siteGuid)
		{
			if (CymeVexConfigs == null)
				return null;

			// A lookup returns an empty sequence for an unknown GUID, so this yields null; with
			// several configs for one site, the first one enumerated by GetAllInstances wins.
			var configItem = CymeVexConfigs[siteGuid];
			return configItem?.FirstOrDefault();
		}

		public ICymeVexSettings GetConfigBySite()
		{
			// Uses the current request's site and returns null when that site has no config.
			return GetConfigBySite(EPiServer.Web.SiteDefinition.Current.Id)?.Settings;
		}

	}
}
