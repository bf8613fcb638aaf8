/*
 * Checks what the plugin registers at startup: the protected shell module, the TinyMCE external
 * plugin with its settings, and the editor metadata handlers. The two nested classes each override
 * one setting: one makes commerce opt out of the editor integration, the other turns on
 * all-images. The tests register these in the container to see how registration reacts.
 * TinyMceSettings reads the default TinyMCE configuration as the dictionary the editor receives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cymevex.Plugins.Optimizely.Interfaces;
using Cymevex.Plugins.Optimizely.Property;
using EPiServer.Cms.TinyMce.Core;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Modules;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Web;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cymevex.Plugins.Optimizely.Tests
{
    public class RegistrationTests
    {
        private class CommerceSettings : ICymeVexCommerceSettings
        {
            public bool PreventCommerceEditorIntegration => true;
        }

        private class AllImagesSettings : CymeVexSettings
        {
            public override bool EnableOnAllImages => true;
        }

        private static Dictionary<string, object> TinyMceSettings(IServiceProvider provider) =>
            provider.GetInstance<ServiceAccessor<TinyMceConfiguration>>()().Default().ToSettings();

        [Fact]
        public void RegistersTheModuleOnceAndTheTinyMcePluginWithATenantUrl()
        {
            // The module must be listed exactly once with AddCymevexPlugin called in the site
            // callback.
            var provider = Site.Start(site: services => services.AddCymevexPlugin());

            Assert.Single(provider.GetInstance<ProtectedModuleOptions>().Items, m => m.Name == "Cymevex.Plugins.Optimizely");
            var settings = TinyMceSettings(provider);
            var plugins = (Dictionary<string, string>)settings["external_plugins"];
            // The script path carries the assembly version while the module page path does not.
            // The widget URL is the tenant URL plus a fixed path.
            Assert.Equal($"/EPiServer/Cymevex.Plugins.Optimizely/{VersionResolver.Resolve()}/ClientResources/plugin/plugin-tinymce.js", plugins["cymevex"]);
            Assert.Equal("http://tenant.test/fotoweb/widgets/selection", settings["pluginBaseUrl"]);
            Assert.Equal("http://tenant.test", settings["plugintenanturl"]);
            Assert.Equal("/EPiServer/Cymevex.Plugins.Optimizely/", settings["pluginmodulepage"]);
        }

        [Fact]
        public void LeavesTinyMceUntouchedAndWarnsWithoutATenantUrl()
        {
            // Console output is captured, and the original writer is restored in finally so a
            // failing assertion does not leave later tests writing into this buffer.
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                // Empty settings leave no tenant URL: TinyMCE gets no settings, the module is
                // still registered, and a warning goes to the console.
                var provider = Site.Start(new Dictionary<string, string>());
                Assert.Empty(TinyMceSettings(provider));
                Assert.Single(provider.GetInstance<ProtectedModuleOptions>().Items);
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("Warning: Cymevex NOT added TinyMceConfiguration", output.ToString());
        }

        [Fact]
        public void InitializationRegistersThePickersAsTheSettingsSay()
        {
            // Default settings give exactly one handler per hint: the URL editor for commerce
            // media strings and image URLs, and the content reference editor for image references.
            var registry = Site.Start().GetInstance<MetadataHandlerRegistry>();
            Assert.IsType<CymeVexImageUrlEditorDescriptor>(Assert.Single(registry.GetMetadataHandlers(typeof(string), "commercemedia")));
            Assert.IsType<CymeVexImageUrlEditorDescriptor>(Assert.Single(registry.GetMetadataHandlers(typeof(EPiServer.Url), "image")));
            Assert.IsType<CymeVexImageContentReferenceEditorDescriptor>(Assert.Single(registry.GetMetadataHandlers(typeof(ContentReference), "image")));

            // Commerce opts out, and all-images is off: no picker.
            var off = Site.Settings(("CymeVex:EnableOnAllImages", "false"));
            // The commerce opt-out removes the commercemedia handler, and all-images off removes
            // the image reference handler.
            registry = Site.Start(off, s => s.AddSingleton<ICymeVexCommerceSettings, CommerceSettings>()).GetInstance<MetadataHandlerRegistry>();
            Assert.Empty(registry.GetMetadataHandlers(typeof(string), "commercemedia"));
            Assert.Empty(registry.GetMetadataHandlers(typeof(ContentReference), "image"));

            // A site config that enables all images turns the image pickers on.
            registry = Site.Start(off, s => s.AddSingleton<ICymeVexConfig>(sp => new SiteConfig
            {
                SiteId = SiteDefinition.Current.Id,
                Settings = new AllImagesSettings()
            })).GetInstance<MetadataHandlerRegistry>();
            // A config for the current site whose settings enable all images overrides the global
            // off switch.
            Assert.Single(registry.GetMetadataHandlers(typeof(ContentReference), "image"));
        }
    }
}
