/*
 * Test scaffolding: media and per-site config types that a site would define, plus helpers that
 * build a container the way a site does and start a local tenant server. Start registers an
 * in-memory configuration, then the CMS, then the caller's own registrations, then
 * AddCymevexPlugin, so the site's registrations are in place before the plugin is added. Settings
 * lays the caller's pairs over a base of tenant URL and root folder id. Tests run one at a time,
 * since each Start changes what ServiceLocator.Current returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Cymevex.Tenant;
using Cymevex.Plugins.Optimizely;
using Cymevex.Plugins.Optimizely.Interfaces;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cymevex.Plugins.Optimizely.Tests
{
    /// <summary>The site's own media types, as a site hands them in.</summary>
    public class CymeVexImage : ImageData, ICymeVexMedia
    {
        public virtual string CymeVexUrl { get; set; }
        public virtual string Description { get; set; }
        public virtual string Copyright { get; set; }
        public virtual IList<string> Keywords { get; set; }
    }

    public class CymeVexFile : MediaData, ICymeVexMedia
    {
        public virtual string CymeVexUrl { get; set; }
        public virtual string Description { get; set; }
    }

    /// <summary>
    /// Ties one settings object to one site id; the settings manager looks configs up by site id.
    /// </summary>
    public class SiteConfig : ICymeVexConfig
    {
        public Guid SiteId { get; set; }
        public ICymeVexSettings Settings { get; set; }
    }

    /// <summary>Starts the add-on the way a site does: the CMS's registration, AddCymevexPlugin, the start.</summary>
    public static class Site
    {
        public static Dictionary<string, string> Settings(params (string Key, string Value)[] settings)
        {
            // Caller pairs are written after these base values and so override them; for example,
            // passing CymeVex:RootFolderId as 5 gives root folder 5 and keeps the base tenant URL.
            var all = new Dictionary<string, string> { ["CymeVex:TenantUrl"] = "http://tenant.test", ["CymeVex:RootFolderId"] = "2" };
            foreach (var (key, value) in settings)
                all[key] = value;
            return all;
        }

        public static IServiceProvider Start(Dictionary<string, string> settings = null, Action<IServiceCollection> site = null)
        {
            var services = new ServiceCollection();
            // A null argument falls back to Settings(), while an empty dictionary is kept as it is
            // and yields no keys.
            services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings ?? Settings()).Build());
            services.AddCms();
            // Runs between AddCms and AddCymevexPlugin, so the caller's registrations are added
            // before the plugin's.
            site?.Invoke(services);
            services.AddCymevexPlugin();
            // InitializeCms runs on the built provider after all registrations, and its result is
            // what callers get.
            return services.BuildServiceProvider().InitializeCms();
        }
    
        /// <summary>The tenant stand-in on 127.0.0.1 with a free port, serving a new folder.</summary>
        public static async Task<WebApplication> StartTenant(string folder)
        {
            // Port 0 lets the OS pick a free port; the server credentials here match the ones
            // TenantSettings sends.
            var tenant = TenantServer.Create(new[]
            {
                "--urls", "http://127.0.0.1:0", "--folder", folder, "--ServerClientId", "server", "--ServerClientSecret", "secret",
                "--Logging:LogLevel:Default", "Warning"
            });
            await tenant.StartAsync();
            return tenant;
        }

        /// <summary>
        /// Points the tenant URL at the running tenant's single bound URL and adds its credentials;
        /// extra pairs come after these and can override them.
        /// </summary>
        public static Dictionary<string, string> TenantSettings(WebApplication tenant, params (string Key, string Value)[] settings) =>
            Settings(new[] { ("CymeVex:TenantUrl", tenant.Urls.Single()), ("CymeVex:ServerApi:ClientId", "server"), ("CymeVex:ServerApi:ClientSecret", "secret") }
                .Concat(settings).ToArray());

        /// <summary>
        /// Each call creates a new uniquely named temp folder with the cymevex prefix.
        /// </summary>
        public static string NewFolder() => Directory.CreateTempSubdirectory("cymevex").FullName;

        /// <summary>
        /// Encodes a blank PNG of the given width and a height of 2, so tests can supply images of
        /// a known width.
        /// </summary>
        public static byte[] Png(int width)
        {
            using var bitmap = new SKBitmap(width, 2);
            return bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        }
    }
}
