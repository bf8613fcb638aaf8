/*
 * Makes the same choice for Url image properties tagged with cymeveximageurl. The plugin's URL
 * thumbnail selector is used when EditorDescriptorHelper accepts the property, and the standard
 * URL thumbnail selector otherwise.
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
/// Applies only to Url properties with the cymeveximageurl hint.
/// </summary>
[EditorDescriptorRegistration(TargetType = typeof(global::EPiServer.Url), UIHint = CymeVexUiHint.CymeVexImageUrl)]
public class CymeVexImageUrlEditorDescriptor : ImageUrlEditorDescriptor
{
    public CymeVexImageUrlEditorDescriptor(FileExtensionsResolver fileExtensionsResolver) : base(fileExtensionsResolver)
    {
    }

    public override void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
    {
        var settings = ServiceLocator.Current.GetInstance<ICymeVexSettings>();
        if (EditorDescriptorHelper.ModifyMetadata(settings, metadata, attributes))
        {
            ClientEditingClass = "cymevexintegration/editors/CymeVexUrlThumbnailSelector";
        }
        else
        {
            ClientEditingClass = "epi-cms/widget/UrlThumbnailSelector";
        }

        // ClientEditingClass has to be chosen before this call so that the base descriptor applies
        // it to the metadata.
        base.ModifyMetadata(metadata, attributes);
    }
}
