using System.Threading.Tasks;
using Cymevex.Plugins.Optimizely.Client;
using EPiServer.Core;

namespace Cymevex.Plugins.Optimizely.Interfaces
{
    public interface IAssetSynchronizer
    {
        /// <summary>
        /// Imports a new asset, or downloads a known one again when forced or changed; returns
        /// the content it saved, else null.
        /// </summary>
        Task<ContentReference> SynchronizeAsset(AssetInformation asset, CymeVexItemMetadata itemMetadata, bool forceUpdate);

        /// <summary>
        /// Downloads the asset of imported media again when forced or changed; true when it did.
        /// </summary>
        Task<bool> SynchronizeFile(MediaData file, string cymevexUrl, bool forceUpdate);
    }
}
