/*
 * Runs synchronization for an archive page or one media item, and gives the content reference for
 * an asset by relative and export URL.
 */
using System.Threading.Tasks;
using EPiServer.Core;

namespace Cymevex.Plugins.Optimizely.Interfaces
{
    public interface ICymeVexSynchronizer
    {
        Task<SynchronizationBatchReturnValue> SynchronizeItems(string archivePagingUrl, bool saveItems, bool forceUpdate);
        Task<SynchronizationBatchReturnValue> SynchronizeItem(MediaData file, bool forceUpdate = false);
        Task<ContentReference> FetchItemReference(string relativeUrl, string exportUrl, bool downloadOriginal);
    }
}
