using System;
using System.Collections.Generic;
using EPiServer.ServiceLocation;

namespace Cymevex.Plugins.Optimizely.Events
{
    /// <summary>
    /// One instance for the site. Site code adds handlers per event name; a handler cancels by
    /// setting Cancel on the event args, with its reason in CancelReason.
    /// </summary>
    [ServiceConfiguration(Lifecycle = ServiceInstanceScope.Singleton)]
    public class CymeVexEvents
    {
        public const string ImageDownloadingEvent = "ImageDownloading";
        public const string ImageDownloadedEvent = "ImageDownloaded";
        public const string ImageDeletedEvent = "ImageDeleted";

        private readonly Dictionary<string, EventHandler<CymeVexImageEventArgs>> _handlers = new Dictionary<string, EventHandler<CymeVexImageEventArgs>>();

        public void AddHandler(string eventName, EventHandler<CymeVexImageEventArgs> handler)
        {
            lock (_handlers)
            {
                _handlers.TryGetValue(eventName, out var handlers);
                _handlers[eventName] = handlers + handler;
            }
        }

        /// <summary>
        /// Calls the handlers of the event; false when one of them cancelled.
        /// </summary>
        public bool RaiseCymeVexEvent(string eventName, object sender, CymeVexImageEventArgs args)
        {
            EventHandler<CymeVexImageEventArgs> handlers;
            lock (_handlers)
            {
                _handlers.TryGetValue(eventName, out handlers);
            }

            handlers?.Invoke(sender, args);
            return !args.Cancel;
        }
    }
}
