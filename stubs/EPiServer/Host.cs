// Stand-in of the CMS host's service location and start: AddCms registers the host services and
// every [ServiceConfiguration] class of the site's assemblies, and hands those assemblies to MVC
// for their controllers; InitializeCms sets
// ServiceLocator.Current, registers the [EditorDescriptorRegistration] descriptors and runs the
// [InitializableModule]s, as the CMS does when a site starts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using EPiServer.Cms.Shell.UI.ObjectEditing.Internal;
using EPiServer.Cms.TinyMce.Core;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Data.Dynamic;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Shell.Modules;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace EPiServer.ServiceLocation
{
    public enum ServiceInstanceScope
    {
        Transient,
        Singleton
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ServiceConfigurationAttribute : Attribute
    {
        public ServiceConfigurationAttribute()
        {
        }

        public ServiceConfigurationAttribute(Type serviceType)
        {
            ServiceType = serviceType;
        }

        public Type ServiceType { get; set; }

        public ServiceInstanceScope Lifecycle { get; set; } = ServiceInstanceScope.Transient;
    }

    public delegate T ServiceAccessor<out T>();

    public interface IServiceLocator
    {
        T GetInstance<T>();

        IEnumerable<T> GetAllInstances<T>();

        bool TryGetExistingInstance<T>(out T instance);
    }

    public static class ServiceLocator
    {
        public static IServiceLocator Current { get; private set; }

        private sealed class ProviderLocator : IServiceLocator
        {
            private readonly IServiceProvider _provider;

            public ProviderLocator(IServiceProvider provider) => _provider = provider;

            public T GetInstance<T>() => _provider.GetRequiredService<T>();

            public IEnumerable<T> GetAllInstances<T>() => _provider.GetServices<T>();

            public bool TryGetExistingInstance<T>(out T instance)
            {
                instance = _provider.GetService<T>();
                return instance != null;
            }
        }

        internal static void SetProvider(IServiceProvider provider) => Current = new ProviderLocator(provider);
    }

    public static class ServiceProviderExtensions
    {
        public static T GetInstance<T>(this IServiceProvider provider) => provider.GetRequiredService<T>();
    }

    public static class CmsHost
    {
        private static List<Type> _siteTypes = new List<Type>();

        /// <summary>
        /// The CMS's own registration. The site's assemblies are the calling one and those it
        /// references that build on the CMS.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IServiceCollection AddCms(this IServiceCollection services)
        {
            // Only the calling assembly, and the assemblies it references that in turn reference
            // this one, are scanned for services, modules and controllers; the CMS looks for them
            // among all of the application's assemblies.
            var siteAssemblies = SiteAssemblies(Assembly.GetCallingAssembly()).ToList();
            _siteTypes = siteAssemblies.SelectMany(LoadableTypes).ToList();

            // The site's assemblies, the add-on's among them, are where MVC finds controllers.
            var parts = new ApplicationPartManager();
            siteAssemblies.ForEach(a => parts.ApplicationParts.Add(new AssemblyPart(a)));
            services.AddSingleton(parts);

            services.AddOptions();
            services.AddHttpContextAccessor();
            services.AddSingleton<ContentStore>();
            services.AddSingleton<IContentRepository>(sp => sp.GetRequiredService<ContentStore>());
            services.AddSingleton<IContentLoader>(sp => sp.GetRequiredService<ContentStore>());
            services.AddSingleton<IContentTypeRepository>(new ContentTypeRepository(_siteTypes));
            services.AddSingleton<IdentityMappingService>();
            services.AddSingleton<EPiServer.Framework.Blobs.IBlobFactory, EPiServer.Framework.Blobs.BlobFactory>();
            services.AddSingleton<UrlResolver>();
            services.AddSingleton<TemplateResolver>();
            // Every resolution gets the same fixed site from SiteDefinition.Current, not the site
            // that matches the request's host as in the CMS.
            services.AddTransient(_ => SiteDefinition.Current);
            services.AddSingleton<MetadataHandlerRegistry>();
            services.AddSingleton<FileExtensionsResolver>();
            services.AddSingleton<DynamicDataStoreFactory>();
            services.AddTransient<ServiceAccessor<TinyMceConfiguration>>(sp => () => sp.GetRequiredService<IOptions<TinyMceConfiguration>>().Value);
            services.AddTransient(sp => sp.GetRequiredService<IOptions<ProtectedModuleOptions>>().Value);

            foreach (var type in _siteTypes)
            {
                foreach (var configuration in type.GetCustomAttributes<ServiceConfigurationAttribute>(false))
                {
                    var lifetime = configuration.Lifecycle == ServiceInstanceScope.Singleton ? ServiceLifetime.Singleton : ServiceLifetime.Transient;
                    services.Add(new ServiceDescriptor(configuration.ServiceType ?? type, type, lifetime));
                }
            }

            return services;
        }

        /// <summary>
        /// The start of the site: sets ServiceLocator.Current, registers the editor descriptors and
        /// runs every initializable module.
        /// </summary>
        public static IServiceProvider InitializeCms(this IServiceProvider provider)
        {
            ServiceLocator.SetProvider(provider);

            var registry = provider.GetRequiredService<MetadataHandlerRegistry>();
            foreach (var type in _siteTypes)
            {
                foreach (var registration in type.GetCustomAttributes<EditorDescriptorRegistrationAttribute>(false))
                {
                    var descriptor = (EditorDescriptor)ActivatorUtilities.CreateInstance(provider, type);
                    registry.RegisterMetadataHandler(registration.TargetType, descriptor, registration.UIHint, registration.EditorDescriptorBehavior);
                }
            }

            // The engine passed to modules carries no state or services here. Modules run in the
            // order their types were found, not after the modules named in their ModuleDependency
            // as the CMS orders them, and Uninitialize is never called.
            var engine = new InitializationEngine();
            foreach (var type in _siteTypes.Where(t => t.IsDefined(typeof(InitializableModuleAttribute), false)))
            {
                ((IInitializableModule)Activator.CreateInstance(type)).Initialize(engine);
            }

            return provider;
        }

        private static IEnumerable<Assembly> SiteAssemblies(Assembly site)
        {
            var cms = typeof(CmsHost).Assembly.GetName().Name;
            var found = new List<Assembly>();
            var pending = new Stack<Assembly>(new[] { site });
            while (pending.Count > 0)
            {
                var assembly = pending.Pop();
                if (found.Contains(assembly))
                    continue;
                found.Add(assembly);
                foreach (var reference in assembly.GetReferencedAssemblies())
                {
                    var referenced = Assembly.Load(reference);
                    if (referenced.GetReferencedAssemblies().Any(r => r.Name == cms))
                        pending.Push(referenced);
                }
            }

            return found;
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                return exception.Types.Where(t => t != null);
            }
        }
    }
}

namespace EPiServer.Framework
{
    [AttributeUsage(AttributeTargets.Class)]
    public class InitializableModuleAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ModuleDependencyAttribute : Attribute
    {
        /// <summary>
        /// The dependencies are dropped in this stub, whereas the CMS keeps them to order module
        /// start-up.
        /// </summary>
        public ModuleDependencyAttribute(params Type[] dependencies)
        {
        }
    }
}

namespace EPiServer.Framework.Initialization
{
    public class InitializationEngine
    {
    }

    public interface IInitializableModule
    {
        void Initialize(InitializationEngine context);

        void Uninitialize(InitializationEngine context);
    }
}

namespace EPiServer.Web
{
    /// <summary>The CMS's own web start; here only the module the add-on depends on.</summary>
    public class InitializationModule
    {
    }

    public class SiteDefinition
    {
        /// <summary>
        /// This is one fixed site whose Id is new at each process start, rather than the sites
        /// configured in the CMS.
        /// </summary>
        public static SiteDefinition Current { get; set; } = new SiteDefinition
        {
            Id = Guid.NewGuid(), Name = "Site", SiteUrl = new Uri("http://localhost/")
        };

        public Guid Id { get; set; }

        public string Name { get; set; }

        public Uri SiteUrl { get; set; }
    }
}
