/*
 * Gives the HTML to insert for a content reference or an export URL, optionally naming the target
 * content.
 */
using EPiServer.Core;

namespace Cymevex.Plugins.Optimizely.Interfaces
{
    public interface ICymeVexTinyMceTemplateResolver
    {
        string GetHtml(ContentReference contentReference, string insertingToContentReference = null);
        string GetHtml(string exportUrl, string insertingToContentReference = null);
    }
}
