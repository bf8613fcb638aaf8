/*
 * Builds the HTML that TinyMCE inserts for a CymeVex asset. Given a content reference, a CymeVex
 * image becomes an img tag, other CymeVex media becomes a link, and any other content gets a plain
 * text notice. Given an export URL, an img tag points straight at that URL. Values are
 * HTML-encoded inside single-quoted attributes.
 */
using System.Net;
using EPiServer.Core;
using Cymevex.Plugins.Optimizely.Interfaces;
using EPiServer.ServiceLocation;
using EPiServer;
using System.Json;
using EPiServer.Web.Routing;
using EPiServer.Web;
using EPiServer.Cms.Shell;

namespace Cymevex.Plugins.Optimizely.Tinymce
{
    [ServiceConfiguration(ServiceType = typeof(ICymeVexTinyMceTemplateResolver))]
    public class CymeVexTinyMceTemplateResolver : ICymeVexTinyMceTemplateResolver
    {
        private readonly IContentRepository _contentRepository;
        private readonly UrlResolver _urlResolver;
        private readonly TemplateResolver _templateResolver;

        public CymeVexTinyMceTemplateResolver(
            IContentRepository contentRepository,
            UrlResolver urlResolver,
            TemplateResolver templateResolver)
        {
            _contentRepository = contentRepository;
            _urlResolver = urlResolver;
            _templateResolver = templateResolver;
        }
        public string GetHtml(ContentReference contentReference, string insertingToContentReference = null)
        {
            // Get throws if the reference does not resolve to content.
            var content = _contentRepository.Get<IContent>(contentReference);
            
            ContentReference insertingTo = null;
            if (!string.IsNullOrEmpty(insertingToContentReference))
            {
                // Its being set then its a value as follows 2530_d4cdd320b4014cb29243b22c4c49d485
                var contentReferenceString = insertingToContentReference.Split('_')[0];
                // Only the numeric part before the first underscore is parsed, so "2530_d4cd..."
                // gives 2530. A non-numeric prefix makes int.Parse throw FormatException.
                insertingTo = new ContentReference(int.Parse(contentReferenceString));
            }

            // Content that is not ICymeVexMedia gets plain text instead of HTML.
            if (content is ICymeVexMedia)
            {
                // An absent Description property gives an empty alt text. A null Value becomes
                // null through ?.ToString, and HtmlEncode returns null for it, leaving alt=''.
                var description = content.Property["Description"] != null ? content.Property["Description"].Value : "";
                // Better to use preview URL than the actual image URL.
                var imgUrl = content.PreviewUrl(_urlResolver, _templateResolver);
                if (content is ImageData)
                {
                    // WebUtility.HtmlEncode also encodes apostrophes, so the single-quoted
                    // attributes cannot be closed early by the URL or the description.
                    return $"<img src='{WebUtility.HtmlEncode(imgUrl)}' class='cymevex-img' alt='{WebUtility.HtmlEncode(description?.ToString())}'/>";
                }
                else
                {
                    // Non-image CymeVex media is inserted as a link whose text is the content
                    // name.
                    return $"<a href='{WebUtility.HtmlEncode(imgUrl)}'>{WebUtility.HtmlEncode(content.Name)}</a>";
                }
            }
            else
            {
                return "Content type not valid";
            }
        }

        public string GetHtml(string exportUrl, string insertingToContentReference = null)
        {
            ContentReference insertingTo = null;

            if (!string.IsNullOrEmpty(insertingToContentReference))
            {
                // Its being set then its a value as follows 2530_d4cdd320b4014cb29243b22c4c49d485
                var contentReferenceString = insertingToContentReference.Split('_')[0];
                // A non-numeric prefix makes int.Parse throw FormatException here as well.
                insertingTo = new ContentReference(int.Parse(contentReferenceString));
            }

            // The export URL is used as is, apart from HTML encoding, and alt is always empty.
            return $"<img src='{WebUtility.HtmlEncode(exportUrl)}' class='cymevex-img' alt=''/>";
        }
    }
}
