/*
 * Drives import and synchronisation end to end against a local tenant server that serves files
 * from a temporary folder. Write places an image and an optional sidecar metadata JSON in that
 * folder, and the tenant serves them under Archive. Each test then points a fresh site at the
 * tenant and calls the synchronizer, the HTTP client, the scheduled jobs or the rich-text HTML
 * resolver. Bytes reads an imported item's blob back so it can be compared byte for byte with the
 * file on disk.
 */
using System;
using System.IO;
using System.Json;
using System.Linq;
using System.Threading.Tasks;
using Cymevex.Plugins.Optimizely.Events;
using Cymevex.Plugins.Optimizely.Interfaces;
using Cymevex.Plugins.Optimizely.ScheduledJobs;
using Cymevex.Tenant;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cymevex.Plugins.Optimizely.Tests
{
    public class ImportTests
    {
        private const string Archive = TenantServer.Archive;
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string _folder = Site.NewFolder();

        private void Write(string name, byte[] bytes, string metadata = null)
        {
            File.WriteAllBytes(Path.Combine(_folder, name), bytes);
            // The sidecar's name is the file name plus ".metadata.json".
            if (metadata != null)
                File.WriteAllText(Path.Combine(_folder, name + ".metadata.json"), metadata);
        }

        private static byte[] Bytes(IContentLoader loader, ContentReference link)
        {
            using var stream = new MemoryStream();
            // Copies the whole blob into memory so it can be compared with the source file.
            loader.Get<MediaData>(link).BinaryData.OpenRead().CopyTo(stream);
            return stream.ToArray();
        }

        [Fact]
        public async Task ImportsAnImageWithItsMetadataOnce()
        {
            Write("photo.png", Site.Png(640), "{\"120\": \"A photo\", \"116\": \"CymeVex\", \"25\": [\"sea\", \"sky\"]}");
            await using var tenant = await Site.StartTenant(_folder);
            var provider = Site.Start(Site.TenantSettings(tenant, ("CymeVex:PreferredDownloadWidth", "800")));
            ContentReference downloaded = null;
            // Records the link passed to the downloaded event, to check that the event fired for
            // this item.
            provider.GetInstance<CymeVexEvents>().AddHandler(CymeVexEvents.ImageDownloadedEvent, (s, e) => downloaded = e.ContentLink);
            var synchronizer = provider.GetInstance<ICymeVexSynchronizer>();
            var loader = provider.GetInstance<IContentLoader>();

            var link = await synchronizer.FetchItemReference(Archive + "photo.png.info", null, false);

            var image = loader.Get<CymeVexImage>(link);
            // The image is created directly under content reference 2 and named after the file.
            Assert.Equal(new ContentReference(2), image.ParentLink);
            Assert.Equal("photo.png", image.Name);
            Assert.Equal(tenant.Urls.Single() + Archive + "photo.png.info", image.CymeVexUrl);
            Assert.Equal(File.ReadAllBytes(Path.Combine(_folder, "photo.png")), Bytes(loader, link));
            Assert.Equal("A photo", image.Description);
            Assert.Equal("CymeVex", image.Copyright);
            Assert.Equal(new[] { "sea", "sky" }, image.Keywords);
            Assert.Equal(link, downloaded);

            // A second fetch of the unchanged item returns the same link and keeps the same blob
            // object, and no second item appears.
            var blob = image.BinaryData;
            Assert.Equal(link, await synchronizer.FetchItemReference(Archive + "photo.png.info", null, false));
            Assert.Same(blob, loader.Get<CymeVexImage>(link).BinaryData);
            Assert.Single(loader.GetDescendents(new ContentReference(2)));
        }

        [Fact]
        public async Task ImportsAnOriginalThroughTheDownloadApi()
        {
            Write("original.png", Site.Png(300));
            await using var tenant = await Site.StartTenant(_folder);
            var provider = Site.Start(Site.TenantSettings(tenant));

            // Passing true asks for the original. The tenant records a single download job, which
            // must be Ready by the time the import returns.
            var link = await provider.GetInstance<ICymeVexSynchronizer>().FetchItemReference(Archive + "original.png.info", null, true);

            Assert.Equal(File.ReadAllBytes(Path.Combine(_folder, "original.png")), Bytes(provider.GetInstance<IContentLoader>(), link));
            Assert.True(tenant.Services.GetRequiredService<TenantState>().Downloads.Values.Single().Ready);
        }

        [Fact]
        public async Task ImportsAnExportUrlAndAnOriginalWithoutServerCredentials()
        {
            Write("photo.png", Site.Png(500), "{\"120\": \"Not read\"}");
            await using var tenant = await Site.StartTenant(_folder);
            // Both server API credentials are cleared, so the import has to work without a server
            // token.
            var provider = Site.Start(Site.TenantSettings(tenant, ("CymeVex:ServerApi:ClientId", null), ("CymeVex:ServerApi:ClientSecret", null)));
            var synchronizer = provider.GetInstance<ICymeVexSynchronizer>();

            // Given an export URL, the bytes come from that URL and the sidecar is not read, so
            // Description stays null.
            var link = await synchronizer.FetchItemReference(Archive + "photo.png.info", "/fotoweb/cache/exports/photo.png?width=500", false);

            var image = provider.GetInstance<IContentLoader>().Get<CymeVexImage>(link);
            Assert.Equal(File.ReadAllBytes(Path.Combine(_folder, "photo.png")), Bytes(provider.GetInstance<IContentLoader>(), link));
            Assert.Null(image.Description);
            Assert.Equal(link, await synchronizer.FetchItemReference(Archive + "photo.png.info", "/fotoweb/cache/exports/photo.png?width=500", false));

            // Without the item's metadata the original comes through the fallback rendition href.
            var original = await synchronizer.FetchItemReference(Archive + "photo.png.info", null, true);
            Assert.Equal(File.ReadAllBytes(Path.Combine(_folder, "photo.png")), Bytes(provider.GetInstance<IContentLoader>(), original));
            // No token was ever issued, so none of these calls authenticated to the tenant.
            Assert.Empty(tenant.Services.GetRequiredService<TenantState>().Tokens);
        }

        [Fact]
        public async Task ADownloadingHandlerCanCancelTheImport()
        {
            Write("photo.png", Site.Png(100));
            await using var tenant = await Site.StartTenant(_folder);
            var provider = Site.Start(Site.TenantSettings(tenant));
            // The handler cancels by file name. Its reason becomes the exception message, and
            // nothing is saved.
            provider.GetInstance<CymeVexEvents>().AddHandler(CymeVexEvents.ImageDownloadingEvent, (s, e) =>
            {
                e.Cancel = e.ItemMetadata.Filename == "photo.png";
                e.CancelReason = "Not wanted";
            });

            var cancelled = await Assert.ThrowsAsync<OperationCanceledException>(() =>
                provider.GetInstance<ICymeVexSynchronizer>().FetchItemReference(Archive + "photo.png.info", null, false));
            Assert.Equal("Not wanted", cancelled.Message);
            Assert.Empty(provider.GetInstance<IContentLoader>().GetDescendents(new ContentReference(2)));
        }

        [Fact]
        public async Task SynchronizesAnArchivePageByPage()
        {
            // Three images plus a text file. The first page checks and imports three items and
            // points to page 2; the item on page 2 is checked but not imported, leaving three
            // stored.
            foreach (var name in new[] { "a.png", "b.png", "c.png" })
                Write(name, Site.Png(200));
            Write("notes.txt", new byte[] { 1, 2, 3 });
            await using var tenant = await Site.StartTenant(_folder);
            var provider = Site.Start(Site.TenantSettings(tenant));
            var synchronizer = provider.GetInstance<ICymeVexSynchronizer>();

            var first = await synchronizer.SynchronizeItems(Archive, true, false);
            Assert.Equal((3, 3, 0, Archive + "?p=2"), (first.CheckedItemCount, first.ChangedItemCount, first.FailedItemCount, first.NextPageUrl));
            var second = await synchronizer.SynchronizeItems(first.NextPageUrl, true, false);
            Assert.Equal((1, 0, 0, null), (second.CheckedItemCount, second.ChangedItemCount, second.FailedItemCount, second.NextPageUrl));
            Assert.Equal(3, provider.GetInstance<IContentLoader>().GetDescendents(new ContentReference(2)).Count());
            // A last page may carry no paging object, or no next link in it.
            Assert.Null(CymeVexItemListMetadata.ParseFromJson((JsonObject)JsonValue.Parse("{\"data\": []}")).GetNextPageUrl());
            Assert.Null(CymeVexItemListMetadata.ParseFromJson((JsonObject)JsonValue.Parse("{\"paging\": {}}")).GetNextPageUrl());

            // A repeat run changes nothing, while passing true as the last argument forces all
            // three to count as changed again.
            Assert.Equal(0, (await synchronizer.SynchronizeItems(Archive, true, false)).ChangedItemCount);
            Assert.Equal(3, (await synchronizer.SynchronizeItems(Archive, true, true)).ChangedItemCount);

            // A missing archive sets FailedCallingCymeVex and returns no next page, so a loop that
            // pages until null stops.
            var failed = await synchronizer.SynchronizeItems("/fotoweb/archives/missing/", true, false);
            Assert.True(failed.FailedCallingCymeVex);
            Assert.Null(failed.NextPageUrl);
        }

        [Fact]
        public async Task TheScheduledJobDownloadsChangedAssetsAndReportsRemovedOnes()
        {
            Write("a.png", Site.Png(200));
            Write("b.png", Site.Png(200));
            await using var tenant = await Site.StartTenant(_folder);
            var provider = Site.Start(Site.TenantSettings(tenant));
            await provider.GetInstance<ICymeVexSynchronizer>().SynchronizeItems(Archive, true, false);
            string deleted = null;
            provider.GetInstance<CymeVexEvents>().AddHandler(CymeVexEvents.ImageDeletedEvent, (s, e) => deleted = e.ImageUrl);

            // The first run finds both synced assets and updates neither, since no file has
            // changed.
            Assert.StartsWith("Job Complete. Found a total of 2 assets from CymeVex, updated 0 of these with 0 failed assets.", new CymeVexUpdateScheduledJob().Execute());

            // Rewriting a.png with a different image makes the next run update exactly that one.
            Write("a.png", Site.Png(400));
            Assert.StartsWith("Job Complete. Found a total of 2 assets from CymeVex, updated 1 of these with 0 failed assets.", new CymeVexUpdateScheduledJob().Execute());
            var a = provider.GetInstance<IContentLoader>().GetDescendents(new ContentReference(2)).First();
            Assert.Equal(File.ReadAllBytes(Path.Combine(_folder, "a.png")), Bytes(provider.GetInstance<IContentLoader>(), a));

            // A removed file counts as failed. The message names its tenant URL, and the deleted
            // event carries the same URL.
            File.Delete(Path.Combine(_folder, "b.png"));
            var message = new CymeVexUpdateScheduledJob().Execute();
            Assert.StartsWith("Job Complete. Found a total of 2 assets from CymeVex, updated 0 of these with 1 failed assets.", message);
            Assert.Contains("File has been removed from CymeVex: File not found " + tenant.Urls.Single() + Archive + "b.png.info", message);
            Assert.Equal(tenant.Urls.Single() + Archive + "b.png.info", deleted);

            // The forced job updates the remaining image even though it is unchanged, and still
            // reports the removed one as failed.
            Assert.StartsWith("Job Complete. Found a total of 2 assets from CymeVex, updated 1 of these with 1 failed assets.", new CymeVexUpdateScheduledJobForce().Execute());

            // A site started without the server secret makes the job throw with a message naming
            // the missing settings.
            Site.Start(Site.TenantSettings(tenant, ("CymeVex:ServerApi:ClientSecret", null)));
            Assert.Contains("Missing either ServerClientId, ServerClientSecret", Assert.Throws<ArgumentException>(() => new CymeVexUpdateScheduledJob().Execute()).Message);
        }

        [Fact]
        public async Task TheClientReusesItsTokenAndMapsRefusals()
        {
            Write("photo.png", Site.Png(100));
            Write("broken.png", Site.Png(100), "{ not json");
            await using var tenant = await Site.StartTenant(_folder);
            var tokens = tenant.Services.GetRequiredService<TenantState>().Tokens;
            var client = Site.Start(Site.TenantSettings(tenant)).GetInstance<ICymeVexHttpClient>();

            // Three calls share a single token, so the client keeps it between requests.
            for (var i = 0; i < 3; i++)
                Assert.Equal("photo.png", (await client.GetItem(Archive + "photo.png.info", null)).Filename);
            Assert.Single(tokens);

            // ThrowsAsync needs the exact type: broken sidecar JSON surfaces as a plain Exception,
            // and an unknown file as FileNotFoundException.
            await Assert.ThrowsAsync<Exception>(() => client.GetItem(Archive + "broken.png.info", null));
            await Assert.ThrowsAsync<FileNotFoundException>(() => client.GetItem(Archive + "gone.png.info", null));

            // Clearing the tenant's tokens invalidates the one the client holds, and the client
            // does not recover by fetching a new one.
            tokens.Clear();
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => client.GetItem(Archive + "photo.png.info", null));

            // A wrong secret fails with the HTTP status named in the message.
            client = Site.Start(Site.TenantSettings(tenant, ("CymeVex:ServerApi:ClientSecret", "wrong"))).GetInstance<ICymeVexHttpClient>();
            Assert.Contains("Status code is: Unauthorized", (await Assert.ThrowsAsync<Exception>(() => client.GetItem(Archive + "photo.png.info", null))).Message);
        }

        [Fact]
        public void RichTextHtmlForImagesOtherMediaAndExportUrls()
        {
            var provider = Site.Start();
            var repository = provider.GetInstance<IContentRepository>();
            var types = provider.GetInstance<EPiServer.DataAbstraction.IContentTypeRepository>().List();
            // GetDefault builds unsaved content of each model type under content 2. Saving with
            // Publish returns the link that is handed to the resolver.
            var image = repository.GetDefault<CymeVexImage>(new ContentReference(2), types.Single(t => t.ModelType == typeof(CymeVexImage)).ID);
            image.Name = "photo.png";
            image.Description = "Sea & sky";
            var file = repository.GetDefault<CymeVexFile>(new ContentReference(2), types.Single(t => t.ModelType == typeof(CymeVexFile)).ID);
            file.Name = "doc.pdf";
            var resolver = provider.GetInstance<ICymeVexTinyMceTemplateResolver>();

            // The image HTML uses single quotes and HTML-encodes the alt text, so the "&" in the
            // description becomes "&amp;".
            Assert.Equal("<img src='/globalassets/photo.png' class='cymevex-img' alt='Sea &amp; sky'/>",
                resolver.GetHtml(repository.Save(image, SaveAction.Publish, AccessLevel.NoAccess), "5_d4cdd320b4014cb29243b22c4c49d485"));
            Assert.Equal("<a href='/globalassets/doc.pdf'>doc.pdf</a>", resolver.GetHtml(repository.Save(file, SaveAction.Publish, AccessLevel.NoAccess)));
            // Content that is neither kind yields fixed text, and a second argument in an
            // unexpected form throws FormatException.
            Assert.Equal("Content type not valid", resolver.GetHtml(new ContentReference(2)));
            Assert.Throws<FormatException>(() => resolver.GetHtml(new ContentReference(2), "x_1"));
            // An export URL becomes the image source with "&" encoded, and the alt text is left
            // empty.
            Assert.Equal("<img src='http://tenant.test/e?w=1&amp;h=2' class='cymevex-img' alt=''/>", resolver.GetHtml("http://tenant.test/e?w=1&h=2", "7_1"));
        }
    }
}
