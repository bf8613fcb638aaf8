// Stand-in of the CMS content model and its in-memory stores: content references, content types,
// media with blobs, the content loader/repository, identity mapping and URLs. A new site starts
// with the root (1) and the global assets folder (2).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Framework.Blobs;
using EPiServer.Security;

namespace EPiServer
{
    public class Url
    {
    }

    public interface IContentLoader
    {
        T Get<T>(ContentReference contentLink);

        bool TryGet<T>(ContentReference contentLink, out T content);

        IEnumerable<ContentReference> GetDescendents(ContentReference contentLink);
    }

    public interface IContentRepository : IContentLoader
    {
        T GetDefault<T>(ContentReference parentLink, int contentTypeID);

        ContentReference Save(IContent content, SaveAction action, AccessLevel access);
    }

    internal class ContentStore : IContentRepository
    {
        private readonly Dictionary<int, IContent> _items = new Dictionary<int, IContent>();
        private readonly IContentTypeRepository _contentTypes;
        private int _lastId;

        public ContentStore(IContentTypeRepository contentTypes)
        {
            _contentTypes = contentTypes;
            Save(new ContentFolder { Name = "Root" }, SaveAction.Publish, AccessLevel.NoAccess);
            Save(new ContentFolder { Name = "globalassets", ParentLink = new ContentReference(1) }, SaveAction.Publish, AccessLevel.NoAccess);
        }

        /// <summary>
        /// Content of another type also throws ContentNotFoundException here, where the CMS throws
        /// TypeMismatchException.
        /// </summary>
        public T Get<T>(ContentReference contentLink) =>
            TryGet(contentLink, out T content) ? content : throw new ContentNotFoundException(contentLink);

        public bool TryGet<T>(ContentReference contentLink, out T content)
        {
            lock (_items)
            {
                var found = _items.TryGetValue(contentLink?.ID ?? 0, out var item) && item is T;
                content = found ? (T)item : default;
                return found;
            }
        }

        public IEnumerable<ContentReference> GetDescendents(ContentReference contentLink)
        {
            lock (_items)
            {
                var children = _items.Values.Where(c => Equals(c.ParentLink, contentLink)).Select(c => c.ContentLink).ToList();
                return children.Concat(children.SelectMany(GetDescendents)).ToList();
            }
        }

        public T GetDefault<T>(ContentReference parentLink, int contentTypeID)
        {
            var content = (ContentData)Activator.CreateInstance(_contentTypes.Load(contentTypeID).ModelType);
            content.ParentLink = parentLink;
            content.ContentTypeID = contentTypeID;
            return (T)(object)content;
        }

        /// <summary>
        /// The object itself is stored, action and access are ignored, and the reference carries no
        /// version; the CMS returns a versioned reference and checks access unless NoAccess is
        /// given.
        /// </summary>
        public ContentReference Save(IContent content, SaveAction action, AccessLevel access)
        {
            lock (_items)
            {
                if (ContentReference.IsNullOrEmpty(content.ContentLink))
                    content.ContentLink = new ContentReference(++_lastId);
                ((ContentData)content).Saved = DateTime.Now;
                _items[content.ContentLink.ID] = content;
                return content.ContentLink;
            }
        }
    }
}

namespace EPiServer.Core
{
    public class ContentReference
    {
        public ContentReference(int contentID)
        {
            ID = contentID;
        }

        /// <summary>
        /// Only the part before the first '_' is kept here; the CMS also reads the work id and
        /// provider from the rest.
        /// </summary>
        public ContentReference(string complexReference) : this(int.Parse(complexReference.Split('_')[0]))
        {
        }

        public int ID { get; }

        public static bool IsNullOrEmpty(ContentReference contentLink) => contentLink == null || contentLink.ID == 0;

        /// <summary>
        /// Only ID is compared here; the CMS also compares WorkID and ProviderName.
        /// </summary>
        public override bool Equals(object obj) => obj is ContentReference other && other.ID == ID;

        public override int GetHashCode() => ID;

        public override string ToString() => ID.ToString();
    }

    public class ContentNotFoundException : Exception
    {
        public ContentNotFoundException(ContentReference contentLink) : base($"Content with id {contentLink} was not found")
        {
        }
    }

    public interface IContent
    {
        string Name { get; set; }

        ContentReference ContentLink { get; set; }

        ContentReference ParentLink { get; set; }

        PropertyDataCollection Property { get; }
    }

    /// <summary>
    /// Base of all content. Property holds the content type's own properties by name, read and
    /// written through the typed properties, as the CMS does.
    /// </summary>
    public abstract class ContentData : IContent
    {
        private PropertyDataCollection _property;

        public string Name { get; set; }

        public ContentReference ContentLink { get; set; }

        public ContentReference ParentLink { get; set; }

        public Guid ContentGuid { get; set; } = Guid.NewGuid();

        public int ContentTypeID { get; set; }

        /// <summary>When the content was last saved.</summary>
        public DateTime Saved { get; set; }

        public PropertyDataCollection Property => _property ??= new PropertyDataCollection(this);

        /// <summary>
        /// A shallow copy here, so list properties stay shared with the original, where the CMS
        /// copies the property data.
        /// </summary>
        public virtual object CreateWritableClone()
        {
            var clone = (ContentData)MemberwiseClone();
            clone._property = null;
            return clone;
        }
    }

    public class PropertyData
    {
        private readonly object _owner;
        private readonly PropertyInfo _property;

        internal PropertyData(object owner, PropertyInfo property)
        {
            _owner = owner;
            _property = property;
        }

        public object Value
        {
            get => _property.GetValue(_owner);
            set => _property.SetValue(_owner, value);
        }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, PropertyData> _properties;

        internal PropertyDataCollection(ContentData owner)
        {
            _properties = owner.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.DeclaringType.Assembly != typeof(ContentData).Assembly && p.CanRead && p.CanWrite)
                .ToDictionary(p => p.Name, p => new PropertyData(owner, p), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Null when the content type has no property of that name.</summary>
        public PropertyData this[string name] => _properties.TryGetValue(name, out var property) ? property : null;
    }

    public class ContentFolder : ContentData
    {
    }

    public class MediaData : ContentData
    {
        public Uri BinaryDataContainer => new Uri("blob://default/" + ContentGuid.ToString("N") + "/");

        public Blob BinaryData { get; set; }
    }

    public class ImageData : MediaData
    {
    }

    public class XhtmlString
    {
    }

    public class IdentityMapping
    {
        public ContentReference ContentLink { get; set; }
    }

    /// <summary>Maps external identifiers to content, in memory.</summary>
    public class IdentityMappingService
    {
        private readonly Dictionary<Uri, IdentityMapping> _mappings = new Dictionary<Uri, IdentityMapping>();

        public IdentityMapping Get(Uri externalIdentifier)
        {
            lock (_mappings)
                return _mappings.TryGetValue(externalIdentifier, out var mapping) ? mapping : null;
        }

        public IdentityMapping MapContent(Uri externalIdentifier, ContentReference contentLink)
        {
            lock (_mappings)
                return _mappings[externalIdentifier] = new IdentityMapping { ContentLink = contentLink };
        }
    }
}

namespace EPiServer.DataAbstraction
{
    public class ContentType
    {
        public int ID { get; set; }

        public Type ModelType { get; set; }
    }

    public interface IContentTypeRepository
    {
        IEnumerable<ContentType> List();

        ContentType Load(int id);
    }

    /// <summary>Every concrete content class of the site's assemblies is a content type.</summary>
    internal class ContentTypeRepository : IContentTypeRepository
    {
        private readonly List<ContentType> _contentTypes;

        public ContentTypeRepository(IEnumerable<Type> siteTypes)
        {
            _contentTypes = siteTypes.Where(t => typeof(ContentData).IsAssignableFrom(t) && !t.IsAbstract)
                .OrderBy(t => t.FullName)
                .Select((t, i) => new ContentType { ID = i + 1, ModelType = t })
                .ToList();
        }

        public IEnumerable<ContentType> List() => _contentTypes;

        public ContentType Load(int id) => _contentTypes.Single(t => t.ID == id);
    }
}

namespace EPiServer.DataAccess
{
    public enum SaveAction
    {
        Default,
        Publish
    }
}

namespace EPiServer.Framework.Blobs
{
    public class Blob
    {
        private byte[] _data = Array.Empty<byte>();

        public Stream OpenRead() => new MemoryStream(_data, false);

        public void Write(Stream data)
        {
            using var copy = new MemoryStream();
            data.CopyTo(copy);
            _data = copy.ToArray();
        }
    }

    public interface IBlobFactory
    {
        Blob CreateBlob(Uri container, string extension);
    }

    /// <summary>Blobs kept in memory.</summary>
    internal class BlobFactory : IBlobFactory
    {
        /// <summary>
        /// Container and extension are ignored here; the CMS gives the blob an identifier inside
        /// the container ending in that extension.
        /// </summary>
        public Blob CreateBlob(Uri container, string extension) => new Blob();
    }
}

namespace EPiServer.Web
{
    public class TemplateResolver
    {
    }
}

namespace EPiServer.Web.Routing
{
    /// <summary>URLs made of the content names below the root, e.g. "/globalassets/photo.jpg".</summary>
    public class UrlResolver
    {
        private readonly IContentLoader _contentLoader;

        public UrlResolver(IContentLoader contentLoader)
        {
            _contentLoader = contentLoader;
        }

        /// <summary>
        /// Escaped content names make the path here, where the CMS builds it from each content's
        /// URL segment.
        /// </summary>
        public string GetUrl(ContentReference contentLink)
        {
            var segments = new List<string>();
            for (var content = _contentLoader.Get<IContent>(contentLink); content.ParentLink != null; content = _contentLoader.Get<IContent>(content.ParentLink))
                segments.Insert(0, Uri.EscapeDataString(content.Name));
            return "/" + string.Join("/", segments);
        }
    }
}

namespace EPiServer.Cms.Shell
{
    public static class IContentExtensions
    {
        public static string PreviewUrl(this IContent content, EPiServer.Web.Routing.UrlResolver urlResolver, EPiServer.Web.TemplateResolver templateResolver) =>
            urlResolver.GetUrl(content.ContentLink);
    }
}
