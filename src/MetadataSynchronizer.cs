/*
 * Reads the "metadata" object of an item's JSON and, for each configured field, dispatches on the
 * shape of its "value". A primitive is copied as a string by SyncPrimitiveValue, and an array is
 * copied as a list of strings by SyncArrayValue. Any other shape is left untouched. Missing fields
 * and missing target properties are logged as warnings and skipped, so one bad mapping does not
 * stop the others.
 */
using System;
using System.Collections.Specialized;
using System.Json;
using System.Linq;
using EPiServer.Core;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using Cymevex.Plugins.Optimizely.Interfaces;

namespace Cymevex.Plugins.Optimizely
{
    /// <summary>
    /// Copies CymeVex metadata fields onto media properties. In MetadataConfiguration each key is
    /// a CymeVex field key and its value is a property name. Properties are only set here, not
    /// saved.
    /// </summary>
    [ServiceConfiguration(typeof(IMetadataSynchronizer))]
    public class MetadataSynchronizer : IMetadataSynchronizer
    {
        private static readonly ILogger Logger = LogManager.GetLogger();
        private readonly ICymeVexSettings _cymevexSettings;

        public MetadataSynchronizer(ICymeVexSettings cymevexSettings)
        {
            _cymevexSettings = cymevexSettings.GetCurrentInstance();
        }

        public void SynchronizeMetadata(MediaData image, CymeVexItemMetadata dataItem)
        {
            // Empty metadata JSON, such as the locally built item from FetchItemReference when
            // OAuth is off, returns here before any indexing.
            if (!dataItem.MetadataAsJson.Any()) { return; }

            var metadata = dataItem.MetadataAsJson["metadata"];
            if (metadata == null)
                return;

            var metadataConfig = _cymevexSettings.MetadataConfiguration;
            // Enumerating the NameValueCollection yields its keys, the CymeVex field keys. Each
            // key is looked up again for the target property name.
            foreach (string key in metadataConfig)
            {
                // The warning names the target property, not the missing CymeVex field key.
                if (!metadata.ContainsKey(key))
                {
                    Logger.Warning("CymeVex integration: Cannot find metadata section for item data with name " +
                                      metadataConfig[key]);
                    continue;
                }

                var jValue = metadata[key]?["value"];
                if (jValue is JsonPrimitive)
                {
                    SyncPrimitiveValue(image, metadata, key, metadataConfig);
                    continue;
                }

                if (jValue is JsonArray jsonArray)
                {
                    SyncArrayValue(image, jsonArray, key, metadataConfig);
                }
            }
        }

        private static void SyncArrayValue(MediaData image, JsonArray jsonArray1, string key, NameValueCollection metadataConfig)
        {
            // ToString on a JSON string gives quoted text, so the quotes are trimmed: "\"red\""
            // becomes "red", and a number such as 5 stays "5".
            var jsonList = jsonArray1.Select(x => x.ToString().Trim('\"')).ToList();
            var synchronizationProperty = image.Property[metadataConfig[key]];

            if (synchronizationProperty == null)
            {
                Logger.Warning("Fotweb integration: Cannot find metadata list property with name " +
                                  metadataConfig[key]);
                return;
            }

            synchronizationProperty.Value = jsonList;
        }

        private static void SyncPrimitiveValue(MediaData image, JsonValue metadata, string key, NameValueCollection metadataConfig)
        {
            // The value is read again through the full metadata object and converted with an
            // explicit string cast.
            var value = (string)metadata[key]?["value"];

            var propertyName = metadataConfig[key];
            var synchronizationProperty = image.Property[metadataConfig[key]];

            if (synchronizationProperty == null)
            {
                // Skip logging for the name property since this may well be the main property in CymeVex.
                if (string.Equals("Name", propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                Logger.Warning("CymeVex integration: Cannot find metadata property with name " + propertyName);
                return;
            }

            synchronizationProperty.Value = value;
        }
    }
}
