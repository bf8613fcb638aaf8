using System.Collections.Generic;
using Cymevex.Plugins.Optimizely.Interfaces;
using EPiServer.Core;

namespace Cymevex.Example
{
    /// <summary>
    /// The site's media type for CymeVex images, with the properties the default metadata mapping names.
    /// </summary>
    public class ImageFile : ImageData, ICymeVexMedia
    {
        public virtual string CymeVexUrl { get; set; }
        public virtual IList<string> Keywords { get; set; }
        public virtual IList<string> Photographers { get; set; }
        public virtual string Copyright { get; set; }
        public virtual string Description { get; set; }
    }
}
