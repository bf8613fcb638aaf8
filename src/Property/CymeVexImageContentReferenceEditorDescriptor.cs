/*
 * Chooses the client-side editor for ContentReference image properties tagged with the
 * cymeveximage hint. When EditorDescriptorHelper accepts the property and fills in the plugin
 * configuration, the plugin's thumbnail selector is used; otherwise the standard content reference
 * editor is used. The settings are resolved from the service locator on every call.
 */
using System;
using System.Collections.Generic;
using EPiServer.ServiceLocation;
using EPiServer.Cms.Shell.UI.ObjectEditing.EditorDescriptors;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;
using EPiServer.Cms.Shell.UI.ObjectEditing.Internal;
using Cymevex.Plugins.Optimizely.Interfaces;

namespace Cymevex.Plugins.Optimizely.Property;

/// <summary>
/// Applies only to ContentReference properties with the cymeveximage hint.
/// </summary>
[EditorDescriptorRegistration(TargetType = typeof(global::EPiServer.Core.ContentReference), UIHint = CymeVexUiHint.CymeVexImage)]
public class CymeVexImageContentReferenceEditorDescriptor : ImageReferenceEditorDescriptor
{
    public CymeVexImageContentReferenceEditorDescriptor(FileExtensionsResolver fileExtensionsResolver) : base(fileExtensionsResolver)
    {
    }

    public override void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
    {
        var settings = ServiceLocator.Current.GetInstance<ICymeVexSettings>();
        if (EditorDescriptorHelper.ModifyMetadata(settings, metadata, attributes))
        {
            ClientEditingClass = "cymevexintegration/editors/CymeVexThumbnailSelector";
        }
        else
        {
            ClientEditingClass = "epi-cms/contentediting/editors/ContentReferenceEditor";
        }

        // Both branches set ClientEditingClass before the base call, which is where the
        // descriptor's settings are applied to the metadata.
        base.ModifyMetadata(metadata, attributes);
    }
}
