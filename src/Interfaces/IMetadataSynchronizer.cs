/*
 * Copies CymeVex item metadata onto media; AssetSynchronizer calls it before publishing.
 */
using EPiServer.Core;

namespace Cymevex.Plugins.Optimizely.Interfaces
{
    public interface IMetadataSynchronizer
    {
        void SynchronizeMetadata(MediaData image, CymeVexItemMetadata dataItem);
    }
}
