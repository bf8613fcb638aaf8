// Stand-in of the CMS edit UI's shell: protected modules and their paths, editor descriptors and
// their metadata, the metadata handler registry, and the TinyMCE configuration.
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Cms.Shell.UI.ObjectEditing.Internal;
using EPiServer.Cms.TinyMce.Core;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Modules;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;

namespace EPiServer.Shell.Modules
{
    public class ModuleDetails
    {
        public string Name { get; set; }

        public string ResourcePath { get; set; }
    }

    public class ProtectedModuleOptions
    {
        public string RootPath { get; set; } = "~/EPiServer/";

        public IList<ModuleDetails> Items { get; } = new List<ModuleDetails>();
    }
}

namespace EPiServer.Shell
{
    public static class Paths
    {
        /// <summary>The resource path of the module named after the type's assembly.</summary>
        public static string ToResource(Type moduleType, string moduleRelativeResourcePath) =>
            ServiceLocator.Current.GetInstance<ProtectedModuleOptions>().RootPath.Replace("~/", "/") +
            moduleType.Assembly.GetName().Name + "/" + moduleRelativeResourcePath;
    }
}

namespace EPiServer.Shell.Configuration
{
    public class MissingConfigurationException : Exception
    {
        public MissingConfigurationException(string message) : base(message)
        {
        }
    }
}

namespace EPiServer.Shell.ObjectEditing
{
    public class ExtendedMetadata
    {
        public string DisplayName { get; set; }

        public string ClientEditingClass { get; set; }

        public IDictionary<string, object> EditorConfiguration { get; } = new Dictionary<string, object>();
    }

    /// <summary>Keeps the editor descriptors registered per type and UI hint.</summary>
    public class MetadataHandlerRegistry
    {
        private readonly List<(Type Type, string UIHint, EditorDescriptor Handler)> _handlers = new List<(Type, string, EditorDescriptor)>();

        /// <summary>
        /// The behavior is ignored and descriptors are kept in registration order, so PlaceLast and
        /// ReplaceDescriptor have no effect here, unlike in the CMS.
        /// </summary>
        public void RegisterMetadataHandler(Type type, EditorDescriptor metadataHandler, string uiHint, EditorDescriptorBehavior behavior)
        {
            _handlers.Add((type, uiHint, metadataHandler));
        }

        public IEnumerable<EditorDescriptor> GetMetadataHandlers(Type type, string uiHint) =>
            _handlers.Where(h => h.Type == type && h.UIHint == uiHint).Select(h => h.Handler);
    }
}

namespace EPiServer.Shell.ObjectEditing.EditorDescriptors
{
    public enum EditorDescriptorBehavior
    {
        ExtendBase,
        PlaceLast,
        ReplaceDescriptor
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class EditorDescriptorRegistrationAttribute : Attribute
    {
        public Type TargetType { get; set; }

        public string UIHint { get; set; }

        public EditorDescriptorBehavior EditorDescriptorBehavior { get; set; }
    }

    public class EditorDescriptor
    {
        public string ClientEditingClass { get; set; }

        public virtual void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
        {
            metadata.ClientEditingClass = ClientEditingClass;
        }
    }
}

namespace EPiServer.Cms.Shell.UI.ObjectEditing.Internal
{
    public class FileExtensionsResolver
    {
    }
}

namespace EPiServer.Cms.Shell.UI.ObjectEditing.EditorDescriptors
{
    public class ImageReferenceEditorDescriptor : EditorDescriptor
    {
        public ImageReferenceEditorDescriptor(FileExtensionsResolver fileExtensionsResolver)
        {
        }
    }

    public class ImageUrlEditorDescriptor : EditorDescriptor
    {
        public ImageUrlEditorDescriptor(FileExtensionsResolver fileExtensionsResolver)
        {
        }
    }
}

namespace EPiServer.Cms.TinyMce.Core
{
    public class TinyMceSettings
    {
        private readonly Dictionary<string, object> _settings = new Dictionary<string, object>();

        public TinyMceSettings AddSetting(string key, object value)
        {
            _settings[key] = value;
            return this;
        }

        /// <summary>The plugin is listed under TinyMCE's "external_plugins" setting.</summary>
        public TinyMceSettings AddExternalPlugin(string pluginName, string pluginPath, Action<IDictionary<string, object>, IContent, string> customSettings)
        {
            // The customSettings callback is never called in this stub, whereas the CMS invokes it
            // to adjust the settings for each content item and property.
            var plugins = _settings.TryGetValue("external_plugins", out var found) ? (Dictionary<string, string>)found : new Dictionary<string, string>();
            plugins[pluginName] = pluginPath;
            _settings["external_plugins"] = plugins;
            return this;
        }

        public Dictionary<string, object> ToSettings() => new Dictionary<string, object>(_settings);
    }

    public class TinyMceConfiguration
    {
        private readonly TinyMceSettings _default = new TinyMceSettings();

        public TinyMceSettings Default() => _default;
    }

    /// <summary>Puts the default TinyMCE settings under EditorConfiguration["settings"].</summary>
    public class XhtmlStringEditorDescriptor : EditorDescriptor
    {
        private readonly ServiceAccessor<TinyMceConfiguration> _configuration;

        public XhtmlStringEditorDescriptor(ServiceAccessor<TinyMceConfiguration> configuration)
        {
            _configuration = configuration;
        }

        public override void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
        {
            base.ModifyMetadata(metadata, attributes);
            metadata.EditorConfiguration["settings"] = _configuration().Default().ToSettings();
        }
    }
}
