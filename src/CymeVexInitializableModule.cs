/*
 * Registers the CymeVex editor descriptors with the CMS metadata handler registry at startup,
 * after EPiServer.Web.InitializationModule has run: one for string properties with the
 * commercemedia UI hint, and two for Url and ContentReference properties with the image UI hint.
 * Each group depends on optional settings services found through the service locator.
 */
using System.Linq;
using EPiServer.Cms.Shell.UI.ObjectEditing.Internal;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;
using Cymevex.Plugins.Optimizely.Interfaces;
using Cymevex.Plugins.Optimizely.Property;

namespace Cymevex.Plugins.Optimizely
{
    [ModuleDependency(typeof(EPiServer.Web.InitializationModule))]
    [InitializableModule]
    public class CymevexInitializableModule : IInitializableModule
    {
        public void Initialize(InitializationEngine context)
        {
	        // TryGetExistingInstance leaves the variable null when no such service is registered,
	        // and the conditions below treat null differently for each service.
	        ServiceLocator.Current.TryGetExistingInstance<ICymeVexCommerceSettings>(out var cymeVexCommerceSettings);
	        ServiceLocator.Current.TryGetExistingInstance<ICymeVexSettings>(out var cymeVexSettings);

            var metaDataHandlerRegistry = ServiceLocator.Current.GetInstance<MetadataHandlerRegistry>();
            var resolver = ServiceLocator.Current.GetInstance<FileExtensionsResolver>();

            // Commerce integration is on by default: it is skipped only when commerce settings
            // exist and set PreventCommerceEditorIntegration.
            if (cymeVexCommerceSettings == null || 
                cymeVexCommerceSettings != null && !cymeVexCommerceSettings.PreventCommerceEditorIntegration)
            {
				metaDataHandlerRegistry.RegisterMetadataHandler(typeof(string), new CymeVexImageUrlEditorDescriptor(resolver), "commercemedia", EditorDescriptorBehavior.PlaceLast);
            }

            // Image editors need ICymeVexSettings to be registered, then turn on if any per-site
            // config or the global settings enable them; EnableOnAllImages reads true when its key
            // is unset.
            if (cymeVexSettings != null &&
                (ServiceLocator.Current.GetAllInstances<ICymeVexConfig>().Any(s => s.Settings?.EnableOnAllImages == true) || cymeVexSettings.EnableOnAllImages))
            {
                metaDataHandlerRegistry.RegisterMetadataHandler(typeof(EPiServer.Url), new CymeVexImageUrlEditorDescriptor(resolver), "image", EditorDescriptorBehavior.PlaceLast);
                metaDataHandlerRegistry.RegisterMetadataHandler(typeof(EPiServer.Core.ContentReference), new CymeVexImageContentReferenceEditorDescriptor(resolver), "image", EditorDescriptorBehavior.PlaceLast);
            }
        }

        /// <summary>
        /// Registrations made in Initialize are not removed on shutdown.
        /// </summary>
        public void Uninitialize(InitializationEngine context)
        {
        }
    }
}
