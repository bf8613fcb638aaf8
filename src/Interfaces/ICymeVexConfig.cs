using System;

namespace Cymevex.Plugins.Optimizely.Interfaces
{
    /// <summary>
    /// Settings for one site, handed in by the site.
    /// </summary>
    public interface ICymeVexConfig
    {
        Guid SiteId { get; }
        ICymeVexSettings Settings { get; }
    }
}
