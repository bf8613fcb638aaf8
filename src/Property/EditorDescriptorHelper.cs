/*
 * Fills the editor configuration that the plugin's client-side image pickers read. It is shared by
 * the image and URL descriptors, which switch to the plugin widget only when ModifyMetadata
 * returns true. Global settings supply the defaults, and a CymevexConfigurationAttribute on the
 * property overrides the export, query string and media-selector values. GetConfiguration and
 * ConfigurationRetrieve read that attribute.
 */
using EPiServer.Core;
using EPiServer.Logging;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Web;
using Cymevex.Plugins.Optimizely.Interfaces;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Cymevex.Plugins.Optimizely.Property
{
    public static class EditorDescriptorHelper
    {
        /// <summary>
        /// Returns false without touching metadata unless the picker is enabled for all images, the
        /// property carries CymevexConfigurationAttribute, or a UI hint containing "cymevex" is
        /// present.
        /// </summary>
        public static bool ModifyMetadata(ICymeVexSettings settings, ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
        {
            // The passed settings object is replaced by its current instance, so every value below
            // comes from that instance.
            settings = settings.GetCurrentInstance();

            var configAttrs = attributes.OfType<CymevexConfigurationAttribute>();
            if (!settings.EnableOnAllImages && !configAttrs.Any())
            {
                var uiHints = attributes.OfType<UIHintAttribute>();
                // Substring match, so any hint containing "cymevex" qualifies, including all
                // three CymeVexUiHint values.
                if (!uiHints.Any(a => a.UIHint.Contains("cymevex")))
                {
                    return false;
                }
            }

            var pluginVersion = VersionResolver.Resolve();
            var resourcePath = Paths.ToResource(typeof(EditorDescriptorHelper), string.Empty);
            var exportWidgetConfigString = GetConfiguration(attributes,
                p => p.ExportWidgetEnabled.ToString(), WidgetStatus.Default.ToString());

            var currentUser = PrincipalInfo.CurrentPrincipal.Identity.Name;
            var currentSiteId = SiteDefinition.Current.Id;

            var cookieName = Controllers.AuthenticationController.CreateCookieName(currentUser, currentSiteId);

            // pluginpath is the module resource path followed by the resolved plugin version and a
            // slash. pluginiconpath below reads it, so it has to be set first.
            metadata.EditorConfiguration["pluginpath"] = $"{resourcePath}{pluginVersion}/";
            metadata.EditorConfiguration["pluginversion"] = pluginVersion;
            metadata.EditorConfiguration["pluginmodulepath"] = resourcePath;
            metadata.EditorConfiguration["plugincookiename"] = cookieName;
            metadata.EditorConfiguration["pluginiconpath"] = metadata.EditorConfiguration["pluginpath"] + "ClientResources/plugin/favicon.ico";
            metadata.EditorConfiguration["plugintenanturl"] = settings.CymeVexTenantUrl;
            metadata.EditorConfiguration["pluginallowedfiletypes"] = settings.AllowedTypes;
            metadata.EditorConfiguration["filesNotOpenInExportApi"] = ServiceLocator.Current.GetInstance<IConfiguration>()["CymeVex:FilesNotOpenInExportApi"] ?? CymeVexSynchronizer.DoNotOpenExportWidgetFileTypes;
            // Unlike the indexer assignments above, Add requires that the key is not yet in
            // EditorConfiguration.
            metadata.EditorConfiguration.Add("pluginextraquerystring",
                GetConfiguration(attributes, p => p.QueryParameters, string.Empty));
            // Without the attribute, or with ExportWidgetEnabled left at Default, the global
            // ExportWidgetEnableOnAllImages decides. Otherwise only Enabled gives true, so
            // Disabled gives false.
            metadata.EditorConfiguration.Add("pluginenableexport", (exportWidgetConfigString == WidgetStatus.Default.ToString()) ? settings.ExportWidgetEnableOnAllImages : exportWidgetConfigString == WidgetStatus.Enabled.ToString());
            // Stored as the string "True" or "False" produced by bool.ToString, not as a boolean.
            metadata.EditorConfiguration.Add("disableMediaSelector",
                GetConfiguration(attributes, p => p.DisableDefaultEpiserverMedia.ToString(),
                    settings.DisableEpiserverDefaultMediaSelector.ToString()));

            metadata.EditorConfiguration["importOriginalSelection"] = settings.ImportOriginalSelection;

            var logger = LogManager.GetLogger();
            logger.Information($"EditorConfiguration for '{metadata.DisplayName}' - " +
                               $"CymevexConfigurationAttribute set: '{GetConfiguration(attributes, p => $"{p.DisableDefaultEpiserverMedia} - {p.ExportWidgetEnabled} - {p.QueryParameters}", "no attribute used")}' - " +
                               $"plugincookiename set to {cookieName}");

            return true;
        }

        private static string GetConfiguration(IEnumerable<Attribute> att, Func<CymevexConfigurationAttribute, string> selector, string defaultValue)
        {
            return ConfigurationRetrieve(att, selector) ?? defaultValue;
        }

        /// <summary>
        /// Returns the selected value of the first CymevexConfigurationAttribute, or null when
        /// there is none. A present attribute whose selected value is null also yields null, so
        /// GetConfiguration falls back to its default; for example, a null QueryParameters gives an
        /// empty pluginextraquerystring.
        /// </summary>
        public static string? ConfigurationRetrieve(IEnumerable<Attribute> att, Func<CymevexConfigurationAttribute, string> selector)
        {
            return att.OfType<CymevexConfigurationAttribute>().Select(selector).FirstOrDefault();
        }
    }

    /// <summary>
    /// Only one is allowed per property, which is why taking the first match is enough.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class CymevexConfigurationAttribute : Attribute
    {
        [Description("If the export widget should be run after selection. Default is set to true if not appsettings ExportWidgetEnableOnAllImages set to otherwise")]
        public WidgetStatus ExportWidgetEnabled { get; set; }

        [Description("If the export widget is enabled and you want to insert the export url without downloading the asset localy. Default is set to false. Can only be used with XhtmlString.")]
        public bool UseExportUrlOnly { get; set; }

        [Description("Additional querystring parameters to be sent to export widget, eg crop=false&enhance=false&caption=false&action=false&behaviour=false&publication=false")]
        public string QueryParameters { get; set; }

        public bool DisableDefaultEpiserverMedia { get; set; }
    }
}
