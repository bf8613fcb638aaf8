/*
 * Turns one asset JSON object into a flat metadata record: filename, dates, a tenant-prefixed URL,
 * a preview link chosen by preferred width, and the pixel width. A strict parse is tried first;
 * when a key is missing it falls back to a tolerant parse that fills placeholders, so a partly
 * incomplete asset still yields a record.
 */
using System;
using System.Collections.Generic;
using System.Json;
using System.Linq;
using EPiServer.Logging;

namespace Cymevex.Plugins.Optimizely
{
    public class CymeVexItemMetadata
    {
        public JsonObject MetadataAsJson { get; set; }
        public string Filename { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public string Url { get; set; }
        public string PreviewUrl { get; set; }
        /// <summary>
        /// Kept as a string; GetExport turns it back into a number with int.Parse.
        /// </summary>
        public string Width { get; set; }

        public bool IsCustomExport { get; set; }
        public bool IsDownloadAPI{ get; set; }

        public static CymeVexItemMetadata ParseFromJson(JsonObject metadataAsJson, int PreferredDownloadWidth, string cymevexdomain)
        {
            try
            {
                // Url joins the domain and href with no separator, so href must carry any slash
                // that is needed.
                return new CymeVexItemMetadata
                {
                    MetadataAsJson = metadataAsJson,
                    Filename = metadataAsJson["filename"],
                    Created = DateTime.Parse(metadataAsJson["created"]),
                    Modified = DateTime.Parse(metadataAsJson["modified"]),
                    Url = cymevexdomain + (string)metadataAsJson["href"],
                    PreviewUrl = GetPreviewUrl(metadataAsJson, PreferredDownloadWidth),
                    Width = metadataAsJson["attributes"]["imageattributes"]["pixelwidth"].ToString()

                };
            }
            catch (KeyNotFoundException ex)
            {
                // The whole JSON object is logged before retrying, so the failing asset can be
                // identified.
                ILogger _log = LogManager.GetLogger();
                _log.Log(Level.Critical, "CymeVex - JSon missing keys ? - " + metadataAsJson.ToString(), ex);

                try
                {
                    // A JSON null filename becomes an empty string, while a missing key gets a
                    // readable placeholder; missing dates become DateTime.Now.
                    var metadata = new CymeVexItemMetadata
                    {
                        MetadataAsJson = metadataAsJson,
                        Filename = (metadataAsJson.ContainsKey("filename")) ? (string)metadataAsJson["filename"] ?? "" : "Filename missing in Cymevex export",
                        Created = (metadataAsJson.ContainsKey("created")) ? DateTime.Parse(metadataAsJson["created"]) : DateTime.Now,
                        Modified = (metadataAsJson.ContainsKey("modified")) ? DateTime.Parse(metadataAsJson["modified"]) : DateTime.Now,
                        Url = (metadataAsJson.ContainsKey("href")) ? cymevexdomain + (string)metadataAsJson["href"] : "Url missing in Cymevex export",
                        PreviewUrl = GetPreviewUrl(metadataAsJson, PreferredDownloadWidth)
                    };

                    // Each missing level of attributes/imageattributes/pixelwidth falls back to
                    // PreferredDownloadWidth as text, e.g. 1200 gives "1200", which keeps Width
                    // parseable for GetExport.
                    if (metadataAsJson.ContainsKey("attributes"))
                    {
                        if (metadataAsJson["attributes"].ContainsKey("imageattributes"))
                        {
                            if (metadataAsJson["attributes"]["imageattributes"].ContainsKey("pixelwidth"))
                            {
                                metadata.Width = metadataAsJson["attributes"]["imageattributes"]["pixelwidth"].ToString();
                            }
                            else
                            {
                                _log.Log(Level.Error, "CymeVex - attributes/imageattributes/pixelwidth key");
                                metadata.Width = PreferredDownloadWidth.ToString() ?? "";
                            }
                        }
                        else
                        {
                            _log.Log(Level.Error, "CymeVex - attributes/imageattributes key ");
                            metadata.Width = PreferredDownloadWidth.ToString() ?? "";
                        }
                    }
                    else
                    {
                        _log.Log(Level.Error, "CymeVex - attributes key missing");
                        metadata.Width = PreferredDownloadWidth.ToString() ?? "";
                    }

                    return metadata;
                }
                catch (KeyNotFoundException e)
                {
                    _log.Log(Level.Critical, "CymeVex - tried without - attributes/imageattributes/pixelwidth, still error: ", e);
                }
                // Rethrows the original KeyNotFoundException from the strict parse, not the one
                // from the tolerant attempt.
                throw;
            }

        }

        /// <summary>
        /// Prefers a preview whose size equals PreferredDownloadWidth, else the first larger one in
        /// array order. With sizes 400, 1600, 800 and a preference of 1000 it returns the 1600
        /// link; with 2000 it returns null; with 0 it returns the first preview above 0.
        /// </summary>
        private static string GetPreviewUrl(JsonObject metadataAsJson, int PreferredDownloadWidth)
        {
            JsonArray json =((metadataAsJson.ContainsKey("previews") ? metadataAsJson["previews"] : null) as JsonArray);
            if (json == null) {
                var _log = LogManager.GetLogger();
                _log.Log(Level.Critical, "Cymevex: previews are missing in json");
                // The message itself is returned as the preview URL, so callers get a non-null
                // string here.
                return "Cymevex: previews are missing in json";
            }

            var exportUrl = json?.FirstOrDefault(i => (int)i["size"] == PreferredDownloadWidth);
            exportUrl ??= json?.FirstOrDefault(i => (int)i["size"] > PreferredDownloadWidth);
            return exportUrl?["href"];
        }

    }
}
