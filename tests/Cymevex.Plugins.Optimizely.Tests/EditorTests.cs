/*
 * Checks how the plugin's metadata handlers reshape editor metadata for image, URL and rich-text
 * properties under different settings and attributes. Edit builds a fresh ExtendedMetadata, takes
 * the last handler registered for the type and UI hint, and lets it modify the metadata with the
 * given attributes. Each assertion therefore reads what that one handler left behind. The tests
 * restart the site with different settings to compare the global switches with per-property
 * attributes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Cymevex.Plugins.Optimizely.Controllers;
using Cymevex.Plugins.Optimizely.Property;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Web;
using Xunit;

namespace Cymevex.Plugins.Optimizely.Tests
{
    public class EditorTests
    {
        private static ExtendedMetadata Edit(IServiceProvider provider, Type type, string uiHint, params Attribute[] attributes)
        {
            var metadata = new ExtendedMetadata { DisplayName = "Image" };
            // Last() picks the most recently registered handler for that type and hint, and throws
            // if none is registered.
            provider.GetInstance<MetadataHandlerRegistry>().GetMetadataHandlers(type, uiHint).Last().ModifyMetadata(metadata, attributes);
            return metadata;
        }

        [Fact]
        public void ImagePickersAreOnForAllImagesAHintOrTheAttribute()
        {
            var provider = Site.Start();
            // With default settings a plain "image" hint already gets the thumbnail picker, a
            // versioned module path, the login cookie name and export switched on.
            var metadata = Edit(provider, typeof(ContentReference), "image");
            Assert.Equal("cymevexintegration/editors/CymeVexThumbnailSelector", metadata.ClientEditingClass);
            Assert.Equal($"/EPiServer/Cymevex.Plugins.Optimizely/{VersionResolver.Resolve()}/", metadata.EditorConfiguration["pluginpath"]);
            Assert.Equal(AuthenticationController.CreateCookieName("", SiteDefinition.Current.Id), metadata.EditorConfiguration["plugincookiename"]);
            Assert.Equal(true, metadata.EditorConfiguration["pluginenableexport"]);

            // With both all-images switches off, the CymeVex hint alone falls back to the stock
            // editor and leaves the configuration empty.
            provider = Site.Start(Site.Settings(("CymeVex:EnableOnAllImages", "false"), ("CymeVex:ExportWidgetEnableOnAllImages", "false")));
            metadata = Edit(provider, typeof(ContentReference), CymeVexUiHint.CymeVexImage);
            Assert.Equal("epi-cms/contentediting/editors/ContentReferenceEditor", metadata.ClientEditingClass);
            Assert.Empty(metadata.EditorConfiguration);

            // A UIHint attribute on the property turns the picker back on even with all-images
            // off, while export still follows the global switch and stays off.
            metadata = Edit(provider, typeof(ContentReference), CymeVexUiHint.CymeVexImage, new UIHintAttribute(CymeVexUiHint.CymeVexImage));
            Assert.Equal("cymevexintegration/editors/CymeVexThumbnailSelector", metadata.ClientEditingClass);
            Assert.Equal(false, metadata.EditorConfiguration["pluginenableexport"]);

            // The attribute's values win over the settings: export is forced on and the query
            // string is passed through. The media selector flag is stored as the string "True"
            // rather than a bool.
            metadata = Edit(provider, typeof(EPiServer.Url), CymeVexUiHint.CymeVexImageUrl, new CymevexConfigurationAttribute
            {
                ExportWidgetEnabled = WidgetStatus.Enabled, QueryParameters = "crop=false", DisableDefaultEpiserverMedia = true
            });
            Assert.Equal("cymevexintegration/editors/CymeVexUrlThumbnailSelector", metadata.ClientEditingClass);
            Assert.Equal(true, metadata.EditorConfiguration["pluginenableexport"]);
            Assert.Equal("crop=false", metadata.EditorConfiguration["pluginextraquerystring"]);
            Assert.Equal("True", metadata.EditorConfiguration["disableMediaSelector"]);

            // With no attribute, the URL hint keeps the stock URL selector.
            metadata = Edit(provider, typeof(EPiServer.Url), CymeVexUiHint.CymeVexImageUrl);
            Assert.Equal("epi-cms/widget/UrlThumbnailSelector", metadata.ClientEditingClass);
        }

        [Fact]
        public void RichTextSettingsGetTheCookieTenantAndAttributeOverrides()
        {
            // For rich text the plugin values sit in a nested "settings" dictionary. With no
            // attribute, pluginuseexporturl is absent.
            var provider = Site.Start(Site.Settings(("CymeVex:ExportWidgetEnableOnAllImages", "false")));
            var settings = (Dictionary<string, object>)Edit(provider, typeof(XhtmlString), null).EditorConfiguration["settings"];
            Assert.Equal(AuthenticationController.CreateCookieName("", SiteDefinition.Current.Id), settings["plugincookiename"]);
            Assert.Equal(false, settings["pluginenableexport"]);
            Assert.Equal("http://tenant.test/fotoweb/widgets/publish", settings["pluginPublishUrl"]);
            Assert.Equal(".svg,.gif,.pdf", settings["filesNotOpenInExportApi"]);
            Assert.False(settings.ContainsKey("pluginuseexporturl"));

            // An attribute replaces the global export switch, and UseExportUrlOnly comes out as
            // the string "true". The external plugin map also gains the cymevex entry.
            settings = (Dictionary<string, object>)Edit(provider, typeof(XhtmlString), CymeVexUiHint.CymeVexXhtmlString, new CymevexConfigurationAttribute
            {
                ExportWidgetEnabled = WidgetStatus.Enabled, UseExportUrlOnly = true, QueryParameters = "caption=false"
            }).EditorConfiguration["settings"];
            Assert.Equal(true, settings["pluginenableexport"]);
            Assert.Equal("true", settings["pluginuseexporturl"]);
            Assert.Equal("caption=false", settings["pluginextraquerystring"]);
            Assert.True(((Dictionary<string, string>)settings["external_plugins"]).ContainsKey("cymevex"));

            // A Disabled attribute gives a bool false for pluginuseexporturl and an empty query
            // string, so both keys are present here.
            settings = (Dictionary<string, object>)Edit(provider, typeof(XhtmlString), null, new CymevexConfigurationAttribute
            {
                ExportWidgetEnabled = WidgetStatus.Disabled
            }).EditorConfiguration["settings"];
            Assert.Equal(false, settings["pluginuseexporturl"]);
            Assert.Equal("", settings["pluginextraquerystring"]);
        }
    }
}
