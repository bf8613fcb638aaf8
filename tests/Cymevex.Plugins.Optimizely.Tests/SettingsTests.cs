/*
 * Tests that boot the add-on through Site.Start and check three things: per-user profile values
 * kept in the dynamic data store under an encrypted user id, the defaults of the settings and
 * their overrides from configuration keys, and per-site configs that win over the global settings
 * for their own site. Each Start builds a new container, and ServiceLocator.Current then resolves
 * from it. The second test calls Start twice and reads the settings again after the second call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cymevex.Plugins.Optimizely.Interfaces;
using EPiServer.Core;
using EPiServer.Data.Dynamic;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cymevex.Plugins.Optimizely.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Overrides only the tenant URL, so the per-site test can tell which settings instance a
        /// lookup returned.
        /// </summary>
        private class OtherTenantSettings : CymeVexSettings
        {
            public override string CymeVexTenantUrl => "http://other.test";
        }

        [Fact]
        public void UserDataIsStoredPerUserUnderTheEncryptedName()
        {
            var provider = Site.Start();
            var userData = provider.GetInstance<ICymevexUserDataService>();

            // Before any write, a read fails and hands back an empty string rather than null.
            Assert.False(userData.TryGetProfileValue("editor", out var missing));
            Assert.Equal("", missing);

            Assert.True(userData.TrySetProfileValue("editor", "a=1"));
            // A second write for the same user replaces the first, so the read below gets a=2 and
            // the store holds one row per user: two rows, for editor and other.
            Assert.True(userData.TrySetProfileValue("editor", "a=2"));
            Assert.True(userData.TrySetProfileValue("other", "b=1"));
            Assert.True(userData.TryGetProfileValue("editor", out var value));
            Assert.Equal("a=2", value);

            // Reads the UserId property by reflection, since stored items come back only as
            // IDynamicData.
            var stored = provider.GetInstance<DynamicDataStoreFactory>().CreateStore("CymevexUserData", typeof(object)).Items<IDynamicData>()
                .Select(d => (string)d.GetType().GetProperty("UserId").GetValue(d)).ToList();
            Assert.Equal(2, stored.Count);
            // The id is stored encrypted and not as plain text; the match relies on Encrypt giving
            // the same output for the same input.
            Assert.Contains(provider.GetInstance<ICryptographyService>().Encrypt("editor"), stored);
            Assert.DoesNotContain("editor", stored);
        }

        [Fact]
        public void SettingsHaveTheDefaultsTheCodeDefines()
        {
            // An empty dictionary means no configuration keys at all, not even the tenant URL and
            // root folder that Settings() adds.
            Site.Start(new Dictionary<string, string>());
            var settings = ServiceLocator.Current.GetInstance<ICymeVexSettings>();
            Assert.True(settings.EnableOnAllImages);
            Assert.True(settings.ExportWidgetEnableOnAllImages);
            Assert.True(settings.ImportOriginalSelection);
            Assert.False(settings.DisableEpiserverDefaultMediaSelector);
            Assert.Equal(0, settings.PreferredDownloadWidth);
            Assert.Equal(".jpg,.jpeg,.jpe,.gif,.bmp,.png", settings.AllowedTypes);
            Assert.False(settings.UseOauth);
            Assert.Empty(settings.ArchiveUrlsToSynchronize);
            Assert.Equal("Description", settings.MetadataConfiguration["120"]);
            // With no RootFolderId configured, reading it throws.
            Assert.Throws<Exception>(() => settings.RootFolderId);
            // With no matching per-site config, GetCurrentInstance returns the settings object
            // itself.
            Assert.Same(settings, settings.GetCurrentInstance());

            Site.Start(Site.Settings(("CymeVex:EnableOnAllImages", "false"), ("CymeVex:PreferredDownloadWidth", "800"),
                ("CymeVex:ArchiveUrlsToSynchronize", "/a/, /b/"), ("CymeVex:ServerApi:ClientId", "id"), ("CymeVex:ServerApi:ClientSecret", "secret")));
            settings = ServiceLocator.Current.GetInstance<ICymeVexSettings>();
            Assert.False(settings.EnableOnAllImages);
            Assert.Equal(800, settings.PreferredDownloadWidth);
            // The value is split on commas without trimming, so the second entry keeps its leading
            // space.
            Assert.Equal(new[] { "/a/", " /b/" }, settings.ArchiveUrlsToSynchronize);
            // With both the ServerApi client id and secret set, UseOauth turns on.
            Assert.True(settings.UseOauth);
            // The root folder id of 2 comes from the base values that Site.Settings always adds.
            Assert.Equal(new ContentReference(2), settings.RootFolderId);
        }

        [Fact]
        public void APerSiteConfigWinsForItsSite()
        {
            Site.Start(site: services =>
            {
                // Registered as a factory, so SiteDefinition.Current.Id is read when the config is
                // resolved and matches the current site.
                services.AddSingleton<ICymeVexConfig>(sp => new SiteConfig { SiteId = SiteDefinition.Current.Id, Settings = new OtherTenantSettings() });
                // A config for a random site with null Settings must not be picked for the current
                // site.
                services.AddSingleton<ICymeVexConfig>(new SiteConfig { SiteId = Guid.NewGuid(), Settings = null });
            });
            var manager = ServiceLocator.Current.GetInstance<ICymeVexSettingsManager>();
            Assert.Equal("http://other.test", manager.GetConfigBySite().CymeVexTenantUrl);
            // An unknown site id yields null and does not fall back to the global settings.
            Assert.Null(manager.GetConfigBySite(Guid.NewGuid()));

            var settings = ServiceLocator.Current.GetInstance<ICymeVexSettings>();
            // The injected settings keep the configured tenant URL; only GetCurrentInstance
            // switches to the per-site settings.
            Assert.Equal("http://tenant.test", settings.CymeVexTenantUrl);
            Assert.Equal("http://other.test", settings.GetCurrentInstance().CymeVexTenantUrl);
        }
    }
}
