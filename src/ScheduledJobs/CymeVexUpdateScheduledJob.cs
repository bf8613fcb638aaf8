/*
 * Scheduled job that re-synchronizes media previously imported from CymeVex. Execute walks each
 * settings group from ICymeVexSettingsManager and calls RunFromSettings with the first entry's
 * settings. RunFromSettings validates those settings, then hands every MediaData below the group's
 * root folder to ICymeVexSynchronizer and adds its counts to running totals. The counters and the
 * message accumulate across all groups of a run and feed the final summary. Stop only raises a
 * flag, which is checked between groups and between items, so an item already being synchronized
 * finishes first. ForceUpdate is passed to every synchronizer call and is turned on by the Force
 * subclass.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using Cymevex.Plugins.Optimizely.Interfaces;
using System;
using System.Linq;

namespace Cymevex.Plugins.Optimizely.ScheduledJobs
{
    [ScheduledPlugIn(
        DisplayName = "CymeVex - Synchronize assets",
        Description = "Synchronizes previously imported assets from CymeVex")]
    public class CymeVexUpdateScheduledJob : ScheduledJobBase
    {
        private readonly IContentLoader _contentLoader;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly ICymeVexSettingsManager _cymevexSettingsManager;
        private readonly ICymeVexSynchronizer _cymevexSynchronizer;

        private bool _stopSignaled;

        protected bool ForceUpdate = false;
        protected int _checkedItemsCount;
        protected int _changedItemsCount;
        protected int _failedItemsCount;

        private static readonly ILogger Logger = LogManager.GetLogger();

        /// <summary>
        /// Resolves the four dependencies from the service locator and passes them to the main
        /// constructor.
        /// </summary>
        public CymeVexUpdateScheduledJob() : this(ServiceLocator.Current.GetInstance<IContentLoader>(),
            ServiceLocator.Current.GetInstance<IContentTypeRepository>(),
            ServiceLocator.Current.GetInstance<ICymeVexSettingsManager>(),
            ServiceLocator.Current.GetInstance<ICymeVexSynchronizer>()
            )
        {
        }

        public CymeVexUpdateScheduledJob(
            IContentLoader contentLoader,
            IContentTypeRepository contentTypeRepository,
            ICymeVexSettingsManager cymevexSettingsManager,
            ICymeVexSynchronizer cymevexSynchronizeManager
            )
        {
            // Without IsStoppable set, the scheduler would not offer to stop the job, and Stop
            // would not be called.
            IsStoppable = true;
            _contentLoader = contentLoader;
            _contentTypeRepository = contentTypeRepository;
            _cymevexSettingsManager = cymevexSettingsManager;
            _cymevexSynchronizer = cymevexSynchronizeManager;
        }

        public override void Stop()
        {
            _stopSignaled = true;
        }

        protected string _message = "";

        public override string Execute()
        {
            //Call OnStatusChanged to periodically notify progress of job for manually started jobs
            OnStatusChanged($"Starting execution of {GetType()}");

            if (_cymevexSettingsManager.CymeVexConfigs != null && _cymevexSettingsManager.CymeVexConfigs.Any())
            {
                foreach(var group in _cymevexSettingsManager.CymeVexConfigs)
                {
                    if (_stopSignaled)
                        break;
                    // Only the first settings entry of each group is used, and a group whose first
                    // entry has no settings is skipped.
                    var first = group.FirstOrDefault();
                    if(first?.Settings != null)
                    {
                        RunFromSettings(first.Settings);
                    }
                }
            }
            // Falls back to the globally registered settings when no group produced a checked
            // item, which also covers an empty or null config list and groups whose folders held
            // no media, unless the job was stopped.
            if(_checkedItemsCount == 0 && !_stopSignaled)
            {
                RunFromSettings(ServiceLocator.Current.GetInstance<ICymeVexSettings>());
            }

            return
                "Job Complete. Found a total of " + _checkedItemsCount +
                " assets from CymeVex, updated " +
                _changedItemsCount + " of these with " +
                _failedItemsCount + " failed assets. " + _message;
        }

        private void RunFromSettings(ICymeVexSettings _cymevexSettings)
        {
            // A validation failure throws ArgumentException, which ends the whole run, including
            // any groups not yet processed.
            ValidateJobSettings(_cymevexSettings);
            // GetDescendents returns references at every depth, folders included; TryGet below
            // skips those that are not MediaData.
            var items = _contentLoader.GetDescendents(_cymevexSettings.RootFolderId);
            if (!items.Any())
            {
                // Messages are appended without separators, so texts from several groups run
                // together in the summary.
                _message += "No files from cymevex found";
                return;
            }
            foreach (var item in items)
            {
                //For long running jobs periodically check if stop is signaled and if so stop execution
                if (_stopSignaled)
                {
                    _message += "Stop of job was called";
                    return;
                }
                if (_contentLoader.TryGet(item, out MediaData media))
                {
                    // This blocks on the asynchronous result. An exception from the synchronizer
                    // surfaces here as an AggregateException and propagates out of Execute.
                    var result = _cymevexSynchronizer.SynchronizeItem(media, ForceUpdate).Result;
                    // Counts add up over items and groups: two items that each report 1 checked
                    // and 1 changed give totals of 2 and 2.
                    _checkedItemsCount += result.CheckedItemCount;
                    _changedItemsCount += result.ChangedItemCount;
                    _failedItemsCount += result.FailedItemCount;
                    if (!string.IsNullOrEmpty(result.Message))
                    {
                        _message += result.Message;
                    }

                    OnStatusChanged("Job in progress: Found a total of " +
                            _checkedItemsCount +
                            " assets from CymeVex, updated " +
                            _changedItemsCount + " of these with " +
                            _failedItemsCount + " failed assets.");
                }
            }
        }

        /// <summary>
        /// Throws ArgumentException for missing credentials, root folder or tenant URL, and when no
        /// concrete ICymeVexMedia content type exists.
        /// </summary>
        private void ValidateJobSettings(ICymeVexSettings _cymevexSettings)
        {
            if (string.IsNullOrEmpty(_cymevexSettings.ServerClientId) ||
                string.IsNullOrEmpty(_cymevexSettings.ServerClientSecret))
            {
                throw new ArgumentException(
                    "Seems like you didn't complete the CymeVex configuration. Missing either ServerClientId, ServerClientSecret or both of them. " +
                    "Please check ICymeVexSettings implementation or Web.config Appsettings.");
            }

            if (ContentReference.IsNullOrEmpty(_cymevexSettings.RootFolderId))
            {
                throw new ArgumentException(
                    "RootFolderId is not set. Please give it a value in AppSettings.");
            }

            if (string.IsNullOrWhiteSpace(_cymevexSettings.CymeVexTenantUrl))
            {
                throw new ArgumentException(
                    "TenantUrl is not set. Please give it a value in AppSettings.");
            }

            var cymeVexMediaType = typeof(ICymeVexMedia);
            // Unlike ApplicationDetails.IsValid, GetTypes is not guarded here, so an assembly
            // whose types cannot be loaded makes this throw ReflectionTypeLoadException.
            var type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(s => s.GetTypes())
                .FirstOrDefault(
                    x => cymeVexMediaType.IsAssignableFrom(x) && (!x.IsInterface && !x.Name.EndsWith("Proxy")));
            if (type == null)
            {
                throw new ArgumentException($"A content type which implements the interface {nameof(ICymeVexMedia)} could not be found.");
            }
        }
    }
}
