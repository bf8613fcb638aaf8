/*
 * Variant of the synchronize job that sets ForceUpdate before running, so every item is
 * synchronized with the force flag. The job's description ties that flag to forcing a new image
 * download. It resolves the same four services and overrides nothing else, so it otherwise runs
 * exactly like the base job.
 */
using EPiServer;
using EPiServer.DataAbstraction;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using Cymevex.Plugins.Optimizely.Interfaces;

namespace Cymevex.Plugins.Optimizely.ScheduledJobs
{
    [ScheduledPlugIn(
        DisplayName = "CymeVex - Synchronize assets - Force",
        Description = "Synchronizes previously imported assets from CymeVex. Force download of images. " +
                      "Only to be run manually if needed")]
    public class CymeVexUpdateScheduledJobForce : CymeVexUpdateScheduledJob
    {
        public CymeVexUpdateScheduledJobForce() : base(ServiceLocator.Current.GetInstance<IContentLoader>(),
            ServiceLocator.Current.GetInstance<IContentTypeRepository>(),
            ServiceLocator.Current.GetInstance<ICymeVexSettingsManager>(),
            ServiceLocator.Current.GetInstance<ICymeVexSynchronizer>()
            )
        {
            // Set after the base constructor has run; Execute reads it only later, when it passes
            // it to each SynchronizeItem call.
            ForceUpdate = true;
        }
    }
}
