/*
 * Holds site configs grouped by site id; the parameterless GetConfigBySite returns null when the
 * current site has none.
 */
using System;
using System.Linq;

namespace Cymevex.Plugins.Optimizely.Interfaces
{
    public interface ICymeVexSettingsManager
    {
        ILookup<Guid, ICymeVexConfig> CymeVexConfigs { get; set; }
        ICymeVexConfig GetConfigBySite(Guid siteGuid);
        ICymeVexSettings GetConfigBySite();
    }
}
