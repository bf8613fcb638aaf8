/*
 * Calls to CymeVex for archive pages, renditions, single items, exports and download streams;
 * AssetSynchronizer uses GetItem and GetDownloadStream, and two methods accept optional
 * site-specific settings.
 */
using System.IO;
using System.Threading.Tasks;
using EPiServer.Core;

namespace Cymevex.Plugins.Optimizely.Interfaces
{
    public interface ICymeVexHttpClient
    {
        Task<CymeVexItemListMetadata> GetItems(string archivePagingUrl);
        Task<string> GetRendition(string renditionserviceurl, string renditionurl);
        Task<CymeVexItemMetadata> GetItem(string itemUrl, ContentReference contentLink, ICymeVexSettings siteSpecificCymevexSettings = null);
        CymeVexItemMetadata GetExport(CymeVexItemMetadata metadata);
        Task<Stream> GetDownloadStream(string absoluteUrl, ICymeVexSettings siteSpecificCymevexSettings = null, int numberOfTries = 0);
    }
}
