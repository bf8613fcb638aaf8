/*
 * Imports CymeVex assets into CMS media and keeps existing media current. SynchronizeItems fetches
 * one listing page through the HTTP client and passes each item to SynchronizeItem(metadata),
 * which checks the extension and preview URL before handing an AssetInformation to the asset
 * synchronizer. FetchItemReference looks up an identity mapping by URL. On a miss it builds or
 * fetches metadata, raises a cancellable downloading event, picks a rendition, export link or
 * export-API call for the preview URL, imports the asset and raises a downloaded event. On a hit
 * under OAuth it refreshes the mapped media through SynchronizeItem(MediaData). Every method reads
 * the single settings instance captured in the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Json;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.Web.Routing;
using Cymevex.Plugins.Optimizely.Client;
using Cymevex.Plugins.Optimizely.Events;
using Cymevex.Plugins.Optimizely.Interfaces;
using Microsoft.Extensions.Configuration;

namespace Cymevex.Plugins.Optimizely
{
    /// <summary>
    /// Registered as the ICymeVexSynchronizer service. Settings are read once per instance, in the
    /// constructor.
    /// </summary>
    [ServiceConfiguration(typeof(ICymeVexSynchronizer))]
    public class CymeVexSynchronizer : ICymeVexSynchronizer
    {
        private readonly IAssetSynchronizer _assetSynchronizer;
        private readonly ICymeVexSettings _cymevexSettings;
        private readonly ICymeVexHttpClient _cymevexHttpClient;
        private readonly IdentityMappingService _identityMappingService;
        private readonly CymeVexEvents _cymeVexEvents;
        private readonly IContentLoader _contentLoader;
        private readonly IConfiguration _configuration;
        private static readonly ILogger Logger = LogManager.GetLogger();

        /// <summary>
        /// Default comma-separated extension list, used when CymeVex:FilesNotOpenInExportApi is
        /// not configured. CheckFileExtension appends ".info" to each entry before matching.
        /// </summary>
        internal static readonly string DoNotOpenExportWidgetFileTypes = ".svg,.gif,.pdf";

        public CymeVexSynchronizer(
            ICymeVexHttpClient cymevexHttpClient,
            IAssetSynchronizer assetSynchronizer,
            ICymeVexSettings cymevexSettings,
            IdentityMappingService identityMappingService,
            CymeVexEvents cymeVexEvents,
            IContentLoader contentLoader,
            IConfiguration configuration
        )
        {
            _assetSynchronizer = assetSynchronizer;
            _cymevexSettings = cymevexSettings.GetCurrentInstance();
            _cymevexHttpClient = cymevexHttpClient;
            _identityMappingService = identityMappingService;
            _cymeVexEvents = cymeVexEvents;
            _contentLoader = contentLoader;
            _configuration = configuration;
        }

        /// <summary>
        /// Processes one page of the archive listing. If the listing call fails, the result has
        /// only FailedCallingCymeVex set, with zero counts and no next page URL. A failure on a
        /// single item is counted and does not stop the rest of the page.
        /// </summary>
        public async Task<SynchronizationBatchReturnValue> SynchronizeItems(string archivePagingUrl, bool saveItems, bool forceUpdate)
        {
            var changedItemCount = 0;
            var failedItemCount = 0;

            CymeVexItemListMetadata itemList;

            try
            {
                // Any exception from the listing call ends the batch here, before any item is
                // touched, and the exception is not logged.
                itemList = await _cymevexHttpClient.GetItems(archivePagingUrl);
            }
            catch (Exception exc)
            {
                return new SynchronizationBatchReturnValue
                {
                    FailedCallingCymeVex = true
                };
            }

            // CheckedItemCount in the result is the count of this sequence, so it includes items
            // that are later skipped or fail.
            var items = itemList.GetItems(_cymevexSettings);

            foreach (var item in items)
            {
                try
                {
                    // Synchronize item
                    var foundContent = await SynchronizeItem(item, forceUpdate);

                    // Synchronization returned content.
                    if (foundContent != null)
                    {
                        ++changedItemCount;
                    }
                }
                catch (Exception exc)
                {
                    // Item failures are logged only at debug level, so they appear in the result
                    // counts but usually not in the logs.
                    Logger.Debug("CymeVex job: error when synchronizing asset: ", exc);
                    ++failedItemCount;
                    continue; // skip un-successfull sync and continue...
                }
            }

            var cymevexItemsMetadata = itemList as CymeVexItemListMetadata;
            // A null next page URL is passed through unchanged in the result.
            var nextPageUrl = cymevexItemsMetadata?.GetNextPageUrl();
            return new SynchronizationBatchReturnValue
            {
                NextPageUrl = nextPageUrl,
                CheckedItemCount = items.Count(),
                ChangedItemCount = changedItemCount,
                FailedItemCount = failedItemCount
            };
        }

        /// <summary>
        /// The extension is taken from Filename and lower-cased before the AllowedTypes check, so
        /// "Photo.JPG" is checked as ".jpg". Both skip cases return null and only log at debug
        /// level. Otherwise the result is whatever the asset synchronizer returns.
        /// </summary>
        public async Task<ContentReference> SynchronizeItem(CymeVexItemMetadata dataItem, bool forceUpdate = false)
        {
            var filenameInfo = new FileInfo(dataItem.Filename);
            var ext = filenameInfo.Extension.ToLowerInvariant();
            if (!_cymevexSettings.AllowedTypes.Contains(ext))
            {
                Logger.Debug(
                    $"CymeVex integration: Skipping synchronization of item due to type not being valid image type. Valid types {_cymevexSettings.AllowedTypes}");
                return null;
            }

            if (string.IsNullOrEmpty(dataItem.PreviewUrl))
            {
                Logger.Debug(
                    $"CymeVex: Could not find a preview with the given size {_cymevexSettings.PreferredDownloadWidth} for item with name: {dataItem.Filename}, previewUrl {dataItem.PreviewUrl}");
                return null;
            }

            // The item's PreviewUrl becomes the download URL and its Url becomes Href.
            // FetchItemReference fills PreviewUrl and IsDownloadAPI just before calling this
            // method.
            var item = new AssetInformation
            {
                Filename = dataItem.Filename,
                Created = dataItem.Created,
                Modified = dataItem.Modified,
                DownloadUrl = dataItem.PreviewUrl,
                Href = dataItem.Url,
                UseDownloadApi = dataItem.IsDownloadAPI
            };

            return await _assetSynchronizer.SynchronizeAsset(item, dataItem, forceUpdate);
        }

        /// <summary>
        /// Refreshes an existing media item from its stored CymeVex URL. Content that is not
        /// ICymeVexMedia, or has a blank URL, returns all counts at zero. Otherwise
        /// CheckedItemCount is 1, and at most one of ChangedItemCount and FailedItemCount becomes
        /// 1.
        /// </summary>
        public async Task<SynchronizationBatchReturnValue> SynchronizeItem(MediaData file, bool forceUpdate = false)
        {
            var returnValue = new SynchronizationBatchReturnValue
            {
                CheckedItemCount = 0,
                ChangedItemCount = 0,
                FailedItemCount = 0
            };

            // Only media implementing ICymeVexMedia carry a CymeVex URL to refresh from. Anything
            // else, and a blank URL, leaves CheckedItemCount at 0, so the item is not counted at
            // all.
            if (!(file is ICymeVexMedia))
            {
                return returnValue; // not the right type.
            }

            string cymevexUrl = (file as ICymeVexMedia).CymeVexUrl;
            if (string.IsNullOrWhiteSpace(cymevexUrl))
            {
                return returnValue; // do not have file url...
            }

            ++returnValue.CheckedItemCount;
            try
            {
                // The asset synchronizer returns true when it changed the file. False leaves only
                // CheckedItemCount at 1.
                if (await _assetSynchronizer.SynchronizeFile(file, cymevexUrl, forceUpdate))
                {
                    ++returnValue.ChangedItemCount;
                }
            }
            catch (FileNotFoundException fileNotFoundException)
            {
                // Only this case adds to Message. Message starts null, so the first entry begins
                // with "<br/>", for example "<br/>File has been removed from CymeVex: ...
                // episerver-content:42". FetchItemReference logs this text as a warning.
                Logger.Debug("CymeVex job: File has been removed from CymeVex: ", fileNotFoundException);
                returnValue.Message += "<br/>File has been removed from CymeVex: " +
                                       fileNotFoundException.Message + " episerver-content:" +
                                       file.ContentLink.ID.ToString();
                returnValue.FailedItemCount += 1;
            }
            catch (Exception exc)
            {
                // Other exceptions are logged at debug level and counted as failed, but add
                // nothing to Message.
                Logger.Debug("CymeVex job: error when synchronizing asset: " + file.ContentLink.ID.ToString(),
                    exc);
                returnValue.FailedItemCount += 1;
            }

            return returnValue;
        }

        /// <summary>
        /// Decides whether FetchItemReference takes the rendition path. Each configured extension
        /// is trimmed and lower-cased, then ".info" is appended, and the match is a
        /// case-insensitive suffix test. With the default list, "logo.SVG.info" matches ".svg.info"
        /// and returns true, while "photo.jpg.info" returns false. An empty entry, such as one from
        /// a trailing comma, becomes ".info" and matches any name ending in ".info".
        /// </summary>
        public bool CheckFileExtension(string fileName, bool downloadOriginal)
        {
            if (downloadOriginal)
            {
                return true;
            }

            var notOpenInExportApi = _configuration["CymeVex:FilesNotOpenInExportApi"] ?? DoNotOpenExportWidgetFileTypes;
            var fileTypes = notOpenInExportApi.ToLower().Split(',').Select(ext => ext.Trim() + ".info").ToArray();
            
            foreach (string fileType in fileTypes)
            {
                if (fileName.ToLower().EndsWith(fileType ?? ""))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves a CymeVex asset to local content and imports it on first use. The identity key
        /// is the export URL when one is given, else the tenant URL plus the relative URL. An
        /// existing mapping returns its content without downloading.
        /// </summary>
        public async Task<ContentReference> FetchItemReference(string relativeUrl, string exportUrl, bool downloadOriginal)
        {
            // A relative export URL is prefixed with the tenant URL unless it already starts with
            // it. For example, with tenant URL T, "/exp/1.jpg" becomes T + "/exp/1.jpg".
            bool useExportLink = !string.IsNullOrEmpty(exportUrl);
            if (useExportLink)
            {
                exportUrl = exportUrl.StartsWith(_cymevexSettings.CymeVexTenantUrl)
                    ? exportUrl
                    : _cymevexSettings.CymeVexTenantUrl + exportUrl;
            }
            
            Logger.Information("FetchItemReference: " + relativeUrl +" | exporturl: " + exportUrl);

            // This Uri is built even when an export link replaces it, so the tenant URL plus
            // relativeUrl must form a valid absolute URI, or Uri throws UriFormatException.
            Uri customIdentity = new Uri(_cymevexSettings.CymeVexTenantUrl + relativeUrl);
            if (useExportLink)
            {
                customIdentity = new Uri(exportUrl);
            }

            // The mapping key is the export URL when one is given, so the same asset fetched
            // through an export link and without one maps to different content.
            var map = _identityMappingService.Get(customIdentity);
            if (map == null)
            {
                CymeVexItemMetadata itemMetadata;
                // Without OAuth no metadata is fetched. The item is built locally with current
                // timestamps and empty JSON metadata. Its filename drops every ".info" from
                // relativeUrl, so "/archives/a/photo.jpg.info" gives "photo.jpg".
                if (_cymevexSettings.UseOauth)
                {
                    itemMetadata = await _cymevexHttpClient.GetItem(relativeUrl, null, null);
                }
                else
                {
                    itemMetadata = new CymeVexItemMetadata
                    {
                        Created = DateTime.Now,
                        Modified = DateTime.Now,
                        IsCustomExport = true,
                        Filename = new FileInfo(relativeUrl.Replace(".info", "")).Name,
                        MetadataAsJson = new JsonObject(),
                        Url = _cymevexSettings.CymeVexTenantUrl + relativeUrl
                    };
                }

                var eventArgs = new CymeVexImageEventArgs
                {
                    ImageUrl = relativeUrl,
                    ItemMetadata = itemMetadata
                };
                // A handler that cancels the downloading event stops the import before anything is
                // downloaded or mapped. Callers receive an OperationCanceledException carrying the
                // handler's CancelReason.
                if (!_cymeVexEvents.RaiseCymeVexEvent(CymeVexEvents.ImageDownloadingEvent, this, eventArgs))
                {
                    Logger.Warning("FetchItemReference: OperationCanceled by ImageDownloadingEvent " +
                                      eventArgs.CancelReason);
                    throw new OperationCanceledException(eventArgs.CancelReason);
                }

                // Exactly one of three preview sources is chosen. An extension match (or
                // downloadOriginal) without an export link uses the renditions API. An export link
                // is used as the preview URL directly, even when the extension matches. Everything
                // else goes through the export API.
                if (CheckFileExtension(relativeUrl, downloadOriginal) && !useExportLink)
                {
                    // Locally built metadata has an empty JSON object, so renditions is null here
                    // and href keeps the ORIGINAL rendition path built from relativeUrl.
                    var renditions = itemMetadata.MetadataAsJson.ContainsKey("renditions") ? itemMetadata.MetadataAsJson["renditions"] as IEnumerable<JsonValue> : null;

                    string href = relativeUrl + "/__renditions/ORIGINAL";
                    JsonValue value = FindJsonObject(renditions);
                    if (value != null)
                    {
                        // The matched rendition must be a JSON object with a string "href", or
                        // this cast throws.
                        var jsonObject = (JsonObject)value;
                        href = (string)jsonObject["href"];
                    }

                    var configuration = ServiceLocator.Current.GetInstance<IConfiguration>();

                    // The renditions endpoint comes from CymeVex:RenditionsUrl and falls back to
                    // the literal path when that key is not configured.
                    itemMetadata.PreviewUrl = await _cymevexHttpClient.GetRendition(
                        configuration["CymeVex:RenditionsUrl"] ?? "/fotoweb/services/renditions", href);

                    // This flag becomes UseDownloadApi on the AssetInformation built in
                    // SynchronizeItem.
                    itemMetadata.IsDownloadAPI = true;
                }
                else if (useExportLink)
                {
                    itemMetadata.IsCustomExport = true;
                    itemMetadata.PreviewUrl = exportUrl;
                }
                else
                {
                    // Let's make the export api call
                    itemMetadata = _cymevexHttpClient.GetExport(itemMetadata);
                }
                // This can be null if the extension is not in AllowedTypes or no preview URL was
                // set. The downloaded event is still raised with a null ContentLink, and null is
                // returned.
                var contentReference = await SynchronizeItem(itemMetadata);
                Logger.Information($"Downloaded: '{contentReference?.ID}'");

                // The downloaded event reports the path and query of the mapping key, while the
                // downloading event reported relativeUrl as given.
                eventArgs = new CymeVexImageEventArgs
                {
                    ContentLink = contentReference,
                    ImageUrl = customIdentity.PathAndQuery
                };
                _cymeVexEvents.RaiseCymeVexEvent(CymeVexEvents.ImageDownloadedEvent, this, eventArgs);

                return contentReference;
            }

            // On a mapping hit, the mapped content is returned even if the refresh below fails.
            // The refresh runs only under OAuth and only when the content loads as MediaData, and
            // it blocks on .Result. Exceptions, which arrive wrapped in an AggregateException, are
            // logged as errors.
            try
            {
                // assure asset is updated if a user is logged in
                if (_cymevexSettings.UseOauth && _contentLoader.TryGet(map.ContentLink, out MediaData mediaData))
                {
                    var syncResult = SynchronizeItem(mediaData).Result;
                    // SynchronizeItem(MediaData) catches item errors itself, so its Message is
                    // where a file removed from CymeVex shows up here.
                    if (!string.IsNullOrEmpty(syncResult.Message))
                    {
                        Logger.Warning("FetchItemReference: " + syncResult.Message);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Error($"FetchItemReference: Error syncing asset {map.ContentLink}", exception);
            }

            return map.ContentLink;
        }

        /// <summary>
        /// Returns the first rendition whose display_name is exactly "Original File", or null if
        /// there is none or no renditions are given. Each value is re-parsed with System.Text.Json
        /// to read the property.
        /// </summary>
        public JsonValue FindJsonObject(IEnumerable<JsonValue> jsonArray)
        {
            // The comparison is ordinal and case-sensitive. A rendition whose root is not a JSON
            // object, or whose display_name is a number or other non-string, makes JsonElement
            // throw instead of being skipped.
            return jsonArray?.FirstOrDefault(jsonValue =>
            {
                using var doc = JsonDocument.Parse(jsonValue.ToString());
                JsonElement root = doc.RootElement;
                return root.TryGetProperty("display_name", out var display_name) &&
                       display_name.GetString() == "Original File";
            });
        }

    }
}
