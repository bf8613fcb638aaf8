/*
 * Carries an image's URL, content and metadata to CymeVexEvents handlers; Cancel, inherited from
 * CancelEventArgs, decides RaiseCymeVexEvent's result.
 */
using System.ComponentModel;
using EPiServer.Core;

namespace Cymevex.Plugins.Optimizely.Events
{
    public class CymeVexImageEventArgs : CancelEventArgs
    {
        public string ImageUrl { get; set; }
        public ContentReference ContentLink { get; set; }
        public CymeVexItemMetadata ItemMetadata { get; set; }
        public string CancelReason { get; set; }
    }
}
