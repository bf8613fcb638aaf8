/*
 * Wraps one page of an asset list response, keeping the raw JSON and turning its data array into
 * item metadata on demand.
 */
using System.Collections.Generic;
using System.Json;
using System.Linq;
using Cymevex.Plugins.Optimizely.Interfaces;

namespace Cymevex.Plugins.Optimizely
{
    public class CymeVexItemListMetadata
    {
        public JsonObject MetadataAsJson { get; private set; }

        public static CymeVexItemListMetadata ParseFromJson(JsonObject metadataAsJson)
        {
            return new CymeVexItemListMetadata
            {
                MetadataAsJson = metadataAsJson,
            };
        }

        public IEnumerable<CymeVexItemMetadata> GetItems(ICymeVexSettings settings)
        {
            // Select is deferred, so each enumeration parses the items again with the given
            // settings' width and tenant URL.
            return (MetadataAsJson["data"] as JsonArray)
                .Select(i => CymeVexItemMetadata.ParseFromJson(i as JsonObject, settings.PreferredDownloadWidth, settings.CymeVexTenantUrl));
        }

        public string GetNextPageUrl()
        {
            // Returns null when paging or its next link is absent, so a caller can keep paging
            // until null comes back.
            var paging = MetadataAsJson.ContainsKey("paging") ? MetadataAsJson["paging"] : null;
            return paging != null && paging.ContainsKey("next") ? paging["next"] : null;
        }
    }
}
