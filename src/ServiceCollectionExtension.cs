/*
 * Registers the plugin with the CMS shell. It adds the protected module, then builds a temporary
 * provider to read the module root path and configuration, and builds the versioned client
 * resource path. When CymeVex:TenantUrl is set, it registers the TinyMCE external plugin with
 * widget URLs derived from that tenant URL. Configure is called before BuildServiceProvider so
 * that the resolved options include the module.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Web;
using EPiServer.Logging;
using EPiServer.Shell.Modules;
using Cymevex.Plugins.Optimizely.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using EPiServer.Cms.TinyMce.Core;
using EPiServer.ServiceLocation;

namespace Cymevex.Plugins.Optimizely
{
    public static class ServiceCollectionExtension
    {
        /// <summary>
        /// Adds the protected module only if one with this name is not already registered. The
        /// TinyMCE plugin is added only when CymeVex:TenantUrl is configured.
        /// </summary>
        public static void AddCymevexPlugin(this IServiceCollection services)
        {
            var logger = LogManager.GetLogger();
            
            services.Configure<ProtectedModuleOptions>(pm =>
            {
                // The name comparison is case-insensitive, so calling this more than once does not
                // add a duplicate module.
                if (!pm.Items.Any(i =>
                        i.Name.Equals("Cymevex.Plugins.Optimizely", StringComparison.OrdinalIgnoreCase)))
                {
                    pm.Items.Add(new ModuleDetails
                    {
                        Name = "Cymevex.Plugins.Optimizely", ResourcePath = "{rootpath}{modulename}"
                    });
                }
            });
                
            // This is logged whether or not the module was already present.
            logger.Log(Level.Information, "Cymevex.Plugins.Optimizely was configured with ProtectedModuleOptions");    
            
            // The temporary provider resolves ProtectedModuleOptions with the callback above
            // applied, so RootPath can be read during registration; it is disposed on return.
            using var serviceProvider = services.BuildServiceProvider();
            
            var options = serviceProvider.GetInstance<ProtectedModuleOptions>();
            var rootPath = options.RootPath;
            // GetService returns null if no configuration is registered, which leads to the "No
            // config" warning below.
            var _configuration = serviceProvider.GetService<IConfiguration>();
            
            var cymeVexModuleName = typeof(CymeVexSettings).Assembly.GetName().Name;
            // RootPath "~/EPiServer/" with this assembly name gives
            // "/EPiServer/Cymevex.Plugins.Optimizely/".
            var _path = rootPath.Replace("~/", "/") + cymeVexModuleName + "/";
            var _version = VersionResolver.Resolve();

            string _cymevexTinyMcePluginFilePath = _path + _version + "/ClientResources/plugin/plugin-tinymce.js";

            if ( _configuration != null && _configuration != null && !string.IsNullOrEmpty(_configuration["CymeVex:TenantUrl"]) )
            {
                // The callback runs when TinyMceConfiguration is resolved, not now, and reads the
                // tenant URL through the captured configuration at that time.
                services.Configure<TinyMceConfiguration>(config =>
                {
                        // The plugin is added to the default TinyMCE configuration with a no-op
                        // settings callback. Selection and publish widget URLs are the tenant URL
                        // plus fixed paths, and pluginmodulepage is the module base path without
                        // the version segment.
                        config.Default().AddExternalPlugin("cymevex", _cymevexTinyMcePluginFilePath, (settings, content, propertyName) => {} ).
                        AddSetting("pluginBaseUrl", _configuration["CymeVex:TenantUrl"] + "/fotoweb/widgets/selection").
                        AddSetting("pluginPublishUrl", _configuration["CymeVex:TenantUrl"] + "/fotoweb/widgets/publish").
                        AddSetting("version", _version).
                        AddSetting("useIframeProxy", true).
                        AddSetting("pluginextraquerystring", "").
                        AddSetting("pluginenableexport", true).
                        AddSetting("debugLog", false).
                        AddSetting("plugincookiename", "notset").
                        AddSetting("plugintenanturl", _configuration["CymeVex:TenantUrl"]).
                        AddSetting("pluginmodulepage", _path);

                });
                logger.Log(Level.Information, "Added Cymevex to TinyMceConfiguration, path: " + _cymevexTinyMcePluginFilePath + " " + _configuration["CymeVex:TenantUrl"]);
            }
            else
            {
                // Both a missing configuration and an empty tenant URL end up here. The message
                // shows the tenant URL value, or "No config".
                logger.Log(Level.Warning, "Cymevex NOT added TinyMceConfiguration, missing config probably: " + ( _configuration != null && _configuration != null ? _configuration["CymeVex:TenantUrl"] : "No config"));
            }
        }
    }
}
