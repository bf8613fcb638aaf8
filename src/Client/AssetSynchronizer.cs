/*
 * Imports CymeVex assets as CMS media and downloads them again when needed. SynchronizeAsset finds
 * an earlier import through the identity mapping service. It then skips it, refreshes a writable
 * clone, or creates new media under the settings' root folder with a content type that
 * GetMediaType picks from the file name. SynchronizeFile fetches the item's metadata and refreshes
 * media already at hand. Both end in Update, which copies the download into a new blob, applies
 * metadata and publishes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Framework.Blobs;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using Cymevex.Plugins.Optimizely.Interfaces;
using Microsoft.AspNetCore.StaticFiles;

namespace Cymevex.Plugins.Optimizely.Client
{
    /// <summary>
    /// Imports CymeVex assets as media of the site's ICymeVexMedia content types under the root
    /// folder, and downloads them again when they changed in CymeVex or an update is forced.
    /// </summary>
    [ServiceConfiguration(typeof(IAssetSynchronizer))]
    public class AssetSynchronizer : IAssetSynchronizer
    {
        private readonly ICymeVexHttpClient _cymevexHttpClient;
        private readonly IMetadataSynchronizer _metadataSynchronizer;
        private readonly ICymeVexSettings _cymevexSettings;
        private readonly IContentRepository _contentRepository;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly IBlobFactory _blobFactory;
        private readonly IdentityMappingService _identityMappingService;

        public AssetSynchronizer(
            ICymeVexHttpClient cymevexHttpClient,
            IMetadataSynchronizer metadataSynchronizer,
            ICymeVexSettings cymevexSettings,
            IContentRepository contentRepository,
            IContentTypeRepository contentTypeRepository,
            IBlobFactory blobFactory,
            IdentityMappingService identityMappingService)
        {
            _cymevexHttpClient = cymevexHttpClient;
            _metadataSynchronizer = metadataSynchronizer;
            // Resolved once here, so RootFolderId is that of the site current when this instance
            // is built.
            _cymevexSettings = cymevexSettings.GetCurrentInstance();
            _contentRepository = contentRepository;
            _contentTypeRepository = contentTypeRepository;
            _blobFactory = blobFactory;
            _identityMappingService = identityMappingService;
        }

        /// <summary>
        /// The asset is known by the export URL when it came through one, else by its CymeVex URL,
        /// the keys FetchItemReference looks up.
        /// </summary>
        public async Task<ContentReference> SynchronizeAsset(AssetInformation asset, CymeVexItemMetadata itemMetadata, bool forceUpdate)
        {
            // new Uri throws on an empty or relative URL, so the chosen URL must be absolute. The
            // same asset reached once by CymeVex URL and once by export URL gets two mappings and
            // two media items.
            var identity = new Uri(itemMetadata.IsCustomExport ? asset.DownloadUrl : asset.Href);
            var map = _identityMappingService.Get(identity);
            // A mapping whose content is gone or is not media counts as unknown: new media is
            // created and MapContent below replaces the mapping.
            if (map != null && _contentRepository.TryGet(map.ContentLink, out MediaData existing))
            {
                // Example: Modified 10:00 and Saved 10:05 returns null without downloading, while
                // Modified 10:10 downloads again; the times are compared as they are, with no time
                // zone conversion.
                if (!forceUpdate && asset.Modified <= existing.Saved)
                {
                    return null;
                }

                // Content from the repository is read-only, so a writable clone is changed and
                // saved, and the mapping keeps pointing at the same content.
                return await Update((MediaData)existing.CreateWritableClone(), asset.DownloadUrl, itemMetadata);
            }

            var media = _contentRepository.GetDefault<MediaData>(_cymevexSettings.RootFolderId, GetMediaType(asset.Filename).ID);
            // Update takes the blob's extension from Name, so Name must be set first; "photo.jpg"
            // gives ".jpg".
            media.Name = asset.Filename;
            ((ICymeVexMedia)media).CymeVexUrl = asset.Href;
            // The mapping is added only after the save returns, so a failed download or save
            // leaves the asset unknown, and the next call creates it again.
            var contentLink = await Update(media, asset.DownloadUrl, itemMetadata);
            _identityMappingService.MapContent(identity, contentLink);
            return contentLink;
        }

        public async Task<bool> SynchronizeFile(MediaData file, string cymevexUrl, bool forceUpdate)
        {
            // A 404 raises ImageDeletedEvent and throws FileNotFoundException.
            var itemMetadata = await _cymevexHttpClient.GetItem(cymevexUrl, file.ContentLink);
            // Same rule as SynchronizeAsset, but against the freshly fetched Modified; an older
            // Modified returns false with nothing changed.
            if (!forceUpdate && itemMetadata.Modified <= file.Saved)
            {
                return false;
            }

            // Downloads the item's PreviewUrl, whereas SynchronizeAsset downloads the asset's
            // DownloadUrl.
            await Update((MediaData)file.CreateWritableClone(), itemMetadata.PreviewUrl, itemMetadata);
            return true;
        }

        private async Task<ContentReference> Update(MediaData media, string downloadUrl, CymeVexItemMetadata itemMetadata)
        {
            using (var stream = await _cymevexHttpClient.GetDownloadStream(downloadUrl))
            {
                // A new blob is made on every update rather than writing into the old one.
                var blob = _blobFactory.CreateBlob(media.BinaryDataContainer, Path.GetExtension(media.Name));
                blob.Write(stream);
                media.BinaryData = blob;
            }

            // The metadata goes onto the same clone before Save, so one publish holds both the new
            // file and its metadata.
            _metadataSynchronizer.SynchronizeMetadata(media, itemMetadata);
            // AccessLevel.NoAccess skips the CMS access check; SynchronizeAsset maps and returns
            // this reference, while SynchronizeFile drops it.
            return _contentRepository.Save(media, SaveAction.Publish, AccessLevel.NoAccess);
        }

        /// <summary>
        /// An ImageData type for images, another media type for other files, else any of them.
        /// </summary>
        private ContentType GetMediaType(string filename)
        {
            // Example: "photo.JPG" maps to image/jpeg, so isImage is true; "report.pdf" maps to
            // application/pdf and an unknown extension maps to nothing, both false.
            var isImage = new FileExtensionContentTypeProvider().TryGetContentType(filename, out var mimeType) && mimeType.StartsWith("image/");
            // OrderByDescending on a bool puts matching types first and keeps repository order
            // otherwise, so with only an ImageData type a PDF still gets that type.
            return _contentTypeRepository.List()
                .Where(t => typeof(MediaData).IsAssignableFrom(t.ModelType) && typeof(ICymeVexMedia).IsAssignableFrom(t.ModelType))
                .OrderByDescending(t => typeof(ImageData).IsAssignableFrom(t.ModelType) == isImage)
                .FirstOrDefault() ?? throw new InvalidOperationException($"A content type which implements the interface {nameof(ICymeVexMedia)} could not be found.");
        }
    }
}
