// Stand-in of the CMS's logging (to the console), dynamic data store (in memory), scheduled job
// base, plug-in attributes and current principal.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Http;

namespace EPiServer.Logging
{
    public enum Level
    {
        Debug,
        Information,
        Warning,
        Error,
        Critical
    }

    public interface ILogger
    {
        void Log(Level level, string message, Exception exception = null);
    }

    public static class LogManager
    {
        private sealed class ConsoleLogger : ILogger
        {
            public void Log(Level level, string message, Exception exception = null) =>
                Console.WriteLine($"{level}: {message}{(exception == null ? "" : " " + exception)}");
        }

        /// <summary>
        /// Every logger writes to the console here, whatever logging the application sets up.
        /// </summary>
        public static ILogger GetLogger() => new ConsoleLogger();
    }

    public static class LoggerExtensions
    {
        public static void Debug(this ILogger logger, string message, Exception exception = null) => logger.Log(Level.Debug, message, exception);

        public static void Information(this ILogger logger, string message) => logger.Log(Level.Information, message);

        public static void Warning(this ILogger logger, string message) => logger.Log(Level.Warning, message);

        public static void Error(this ILogger logger, string message, Exception exception = null) => logger.Log(Level.Error, message, exception);
    }
}

namespace EPiServer.Data
{
    public class Identity
    {
    }
}

namespace EPiServer.Data.Dynamic
{
    public interface IDynamicData
    {
        EPiServer.Data.Identity Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class EPiServerDataStoreAttribute : Attribute
    {
        public bool AutomaticallyCreateStore { get; set; }

        public bool AutomaticallyRemapStore { get; set; }
    }

    /// <summary>A store of objects kept in memory by their identity.</summary>
    public class DynamicDataStore
    {
        private readonly Dictionary<EPiServer.Data.Identity, object> _items = new Dictionary<EPiServer.Data.Identity, object>();

        public EPiServer.Data.Identity Save(object value)
        {
            var data = (IDynamicData)value;
            lock (_items)
                _items[data.Id ??= new EPiServer.Data.Identity()] = value;
            return data.Id;
        }

        public IEnumerable<T> Items<T>()
        {
            lock (_items)
                return _items.Values.OfType<T>().ToList();
        }
    }

    public class DynamicDataStoreFactory
    {
        private readonly Dictionary<string, DynamicDataStore> _stores = new Dictionary<string, DynamicDataStore>();

        public DynamicDataStore CreateStore(string storeName, Type type)
        {
            // The type is ignored, so a store is only a name-keyed map in memory. Nothing is
            // mapped to the type's properties or kept across restarts, as the CMS does.
            lock (_stores)
                return _stores.TryGetValue(storeName, out var store) ? store : _stores[storeName] = new DynamicDataStore();
        }
    }
}

namespace EPiServer.PlugIn
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ScheduledPlugInAttribute : Attribute
    {
        public string DisplayName { get; set; }

        public string Description { get; set; }
    }
}

namespace EPiServer.Scheduler
{
    public abstract class ScheduledJobBase
    {
        public bool IsStoppable { get; protected set; }

        public abstract string Execute();

        public virtual void Stop()
        {
        }

        /// <summary>
        /// Status messages only go to the log here, not to the scheduler's job status.
        /// </summary>
        protected void OnStatusChanged(string statusMessage) =>
            EPiServer.Logging.LogManager.GetLogger().Log(EPiServer.Logging.Level.Information, statusMessage);
    }
}

namespace EPiServer.Security
{
    public enum AccessLevel
    {
        NoAccess
    }

    public static class PrincipalInfo
    {
        /// <summary>The user of the current request, else an anonymous one.</summary>
        public static IPrincipal CurrentPrincipal =>
            ServiceLocator.Current.GetInstance<IHttpContextAccessor>().HttpContext?.User ??
            new GenericPrincipal(new GenericIdentity(""), null);
    }
}
