using System;

namespace Cymevex.Plugins.Optimizely.Client
{
    /// <summary>
    /// The asset to synchronize: DownloadUrl is where its bytes are fetched, Href its CymeVex URL.
    /// </summary>
    public class AssetInformation
    {
        public string Filename { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public string DownloadUrl { get; set; }
        public string Href { get; set; }
        public bool UseDownloadApi { get; set; }
    }
}
