/*
 * Defines the UI hint names the plugin recognises. It also replaces the rich-text editor
 * descriptor, so every XhtmlString property, hinted or not, gets plugin values added to its editor
 * settings. These values cover the cookie name, the tenant and widget URLs, the export defaults
 * and the file types kept out of the export widget. They are merged into the existing settings
 * dictionary and then overridden per property by CymevexConfigurationAttribute, and each call logs
 * what it applied.
 */
using EPiServer.Cms.TinyMce.Core;
using EPiServer.Core;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;
using EPiServer.Web;
using Cymevex.Plugins.Optimizely.Controllers;
using Cymevex.Plugins.Optimizely.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cymevex.Plugins.Optimizely.Property
{
    public class CymeVexUiHint
    {
        /// <summary>
        /// The descriptor registrations match these strings exactly, while EditorDescriptorHelper
        /// accepts any hint that contains "cymevex".
        /// </summary>
        public const string CymeVexImage = "cymeveximage";
        public const string CymeVexImageUrl = "cymeveximageurl";
        public const string CymeVexXhtmlString = "cymevexxhtmlstring";
    }

    /// <summary>
    /// The first registration has no UI hint, so it replaces the descriptor for all XhtmlString
    /// properties; the second covers properties carrying the cymevexxhtmlstring hint.
    /// </summary>
    [EditorDescriptorRegistration(TargetType = typeof(XhtmlString), EditorDescriptorBehavior = EditorDescriptorBehavior.ReplaceDescriptor)]
    [EditorDescriptorRegistration(UIHint = CymeVexUiHint.CymeVexXhtmlString, TargetType = typeof(XhtmlString), EditorDescriptorBehavior = EditorDescriptorBehavior.ReplaceDescriptor)]
    public class CymevexXhtmlStringEditorDescriptor : XhtmlStringEditorDescriptor
    {
        private ServiceAccessor<TinyMceConfiguration> _config;
        public CymevexXhtmlStringEditorDescriptor(ServiceAccessor<TinyMceConfiguration> config) : base(config)
        {
            _config = config;
        }

        public override void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
        {
            // The base descriptor builds the settings dictionary only when it is not there yet. If
            // it is still missing afterwards, the method leaves the metadata untouched and logs
            // nothing.
            if (!metadata.EditorConfiguration.ContainsKey("settings"))
            {
                base.ModifyMetadata(metadata, attributes);
            }

            if (!metadata.EditorConfiguration.ContainsKey("settings"))
            {
                return;
            }

            var adaptedSettings =
                metadata.EditorConfiguration["settings"] as Dictionary<string, object>;

            if (adaptedSettings != null)
            {
                var settings = ServiceLocator.Current.GetInstance<ICymeVexSettings>().GetCurrentInstance();
                var currentUser = EPiServer.Security.PrincipalInfo.CurrentPrincipal.Identity.Name;
                var currentSiteId = SiteDefinition.Current.Id;

                var cookieName = AuthenticationController.CreateCookieName(currentUser, currentSiteId);
                adaptedSettings["plugincookiename"] = cookieName;
                adaptedSettings["pluginenableexport"] = settings.ExportWidgetEnableOnAllImages;
                adaptedSettings["pluginBaseUrl"] = settings.CymeVexTenantUrl + "/fotoweb/widgets/selection";
                adaptedSettings["pluginPublishUrl"] = settings.CymeVexTenantUrl + "/fotoweb/widgets/publish";
                adaptedSettings["plugintenanturl"] = settings.CymeVexTenantUrl;
                // The configuration key is used when present; otherwise the synchronizer's default
                // list applies.
                adaptedSettings["filesNotOpenInExportApi"] = ServiceLocator.Current.GetInstance<Microsoft.Extensions.Configuration.IConfiguration>()["CymeVex:FilesNotOpenInExportApi"] ?? CymeVexSynchronizer.DoNotOpenExportWidgetFileTypes;

                var configString = "";
                if (attributes.FirstOrDefault(x => x is CymevexConfigurationAttribute) is CymevexConfigurationAttribute configuration)
                {

                    // Default keeps the global ExportWidgetEnableOnAllImages value. Enabled stores
                    // true and stores the UseExportUrlOnly flag as the string "true" or "false".
                    // Disabled stores false for both keys, the second as a boolean.
                    if (configuration.ExportWidgetEnabled != WidgetStatus.Default)
                    {
                        adaptedSettings["pluginenableexport"] = configuration.ExportWidgetEnabled == WidgetStatus.Enabled;

                        if (configuration.ExportWidgetEnabled == WidgetStatus.Enabled)
                        {
                            adaptedSettings["pluginuseexporturl"] = configuration.UseExportUrlOnly.ToString().ToLower();
                        }
                        else
                        {
                            adaptedSettings["pluginuseexporturl"] = false;
                        }
                    }

                    if (!string.IsNullOrEmpty(configuration.QueryParameters))
                    {
                        adaptedSettings["pluginextraquerystring"] = configuration.QueryParameters;
                    }
                    configString =
                        $"{configuration.DisableDefaultEpiserverMedia} - {configuration.ExportWidgetEnabled} - {configuration.QueryParameters}";
                }

                var logger = LogManager.GetLogger();
                logger.Information($"CymevexXhtmlStringEditorDescriptor for '{metadata.DisplayName}' - " +
                                   $"CymevexConfigurationAttribute set: '{configString}' - " +
                                   $"plugincookiename set to {adaptedSettings["plugincookiename"]}");
                return;
            }

            // Reached only when "settings" exists but is not a Dictionary<string, object>.
            LogManager.GetLogger().Information("CymevexXhtmlStringEditorDescriptor for '" + metadata.DisplayName +
                                               "' - EditorConfiguration settings for editor not found");
        }
    }
}
