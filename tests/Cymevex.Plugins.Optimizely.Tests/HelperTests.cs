/*
 * Pins down small helpers: string Base64 conversion, URL-token byte encoding, the version string,
 * and parsing one item's JSON metadata. The Base64 and token cases fix the results for null, empty
 * and malformed input. The metadata cases show which fields fall back to fixed text or to the
 * requested width, and which missing field throws instead.
 */
using System;
using System.Collections.Generic;
using System.Json;
using System.Text;
using Xunit;

namespace Cymevex.Plugins.Optimizely.Tests
{
    public class HelperTests
    {
        [Fact]
        public void Base64RoundTripsAndRejectsWhatIsNotBase64()
        {
            // The default encoding and the explicit Latin-1 overload give different Base64 for the
            // same word, so decoding must use the encoding that produced it.
            Assert.Equal("aMOpbGxv", "héllo".ToBase64());
            Assert.True("aMOpbGxv".TryParseBase64(out var decoded));
            Assert.Equal("héllo", decoded);
            // Null passes through as null. Empty text fails to parse but sets the output to "",
            // while malformed text fails with a null output.
            Assert.Null(((string)null).ToBase64());
            Assert.False("".TryParseBase64(out decoded));
            Assert.Equal("", decoded);
            Assert.False("not base64!".TryParseBase64(out decoded));
            Assert.Null(decoded);
            Assert.True("aOlsbG8=".TryParseBase64(Encoding.Latin1, out decoded));
            Assert.Equal("héllo", decoded);
        }

        [Fact]
        public void UrlTokensCarryTheirPaddingCount()
        {
            // One byte is "AQ==" in Base64; the two '=' are dropped and their count appended,
            // giving "AQ2". Three bytes need no padding, so "0" is appended, and '+' and '/'
            // become '-' and '_'.
            Assert.Equal("AQ2", HttpServerUtility.UrlTokenEncode(new byte[] { 1 }));
            Assert.Equal("-_8A0", HttpServerUtility.UrlTokenEncode(new byte[] { 0xfb, 0xff, 0x00 }));
            Assert.Equal(new byte[] { 0xfb, 0xff, 0x00 }, HttpServerUtility.UrlTokenDecode("-_8A0"));
            Assert.Equal(new byte[] { 1 }, HttpServerUtility.UrlTokenDecode("AQ2"));
            Assert.Equal("", HttpServerUtility.UrlTokenEncode(new byte[0]));
            Assert.Empty(HttpServerUtility.UrlTokenDecode(""));
            // A token whose last character is not a padding digit decodes to null rather than
            // throwing. Null throws in both directions.
            Assert.Null(HttpServerUtility.UrlTokenDecode("AQ?"));
            Assert.Throws<ArgumentNullException>(() => HttpServerUtility.UrlTokenEncode(null));
            Assert.Throws<ArgumentNullException>(() => HttpServerUtility.UrlTokenDecode(null));
        }

        [Fact]
        public void VersionHasFourParts()
        {
            // The result is the assembly's four-part version, the same value the editor tests
            // expect inside module paths.
            Assert.Equal(typeof(CymeVexSettings).Assembly.GetName().Version.ToString(), VersionResolver.Resolve());
            Assert.Equal(4, VersionResolver.Resolve().Split('.').Length);
        }

        private const string Previews = "\"previews\": [{\"size\": 200, \"href\": \"/p/200\"}, {\"size\": 800, \"href\": \"/p/800\"}]";

        [Fact]
        public void ItemMetadataParsesStrictlyElseWithDefaults()
        {
            // With previews of 200 and 800, a request for 500 picks /p/800. Url is the tenant base
            // plus href, and Width comes from the pixelwidth attribute.
            var item = CymeVexItemMetadata.ParseFromJson(JsonObject(
                "{\"filename\": \"a.jpg\", \"created\": \"2026-01-02T03:04:05Z\", \"modified\": \"2026-02-03T04:05:06Z\", \"href\": \"/archives/a.jpg.info\", " +
                Previews + ", \"attributes\": {\"imageattributes\": {\"pixelwidth\": 1024}}}"), 500, "http://tenant.test");
            Assert.Equal("a.jpg", item.Filename);
            Assert.Equal(DateTime.Parse("2026-02-03T04:05:06Z"), item.Modified);
            Assert.Equal("http://tenant.test/archives/a.jpg.info", item.Url);
            Assert.Equal("/p/800", item.PreviewUrl);
            Assert.Equal("1024", item.Width);

            // Here a request for 200 picks /p/200. With no href the Url becomes fixed text, and
            // with no image attributes Width falls back to the requested width as text.
            item = CymeVexItemMetadata.ParseFromJson(JsonObject("{\"filename\": \"b.png\", " + Previews + "}"), 200, "http://tenant.test");
            Assert.Equal("b.png", item.Filename);
            Assert.Equal("/p/200", item.PreviewUrl);
            Assert.Equal("200", item.Width);
            Assert.Equal("Url missing in Cymevex export", item.Url);

            // Missing previews give fixed text rather than an error.
            item = CymeVexItemMetadata.ParseFromJson(JsonObject("{\"attributes\": {\"imageattributes\": {}}}"), 300, "");
            Assert.Equal("Cymevex: previews are missing in json", item.PreviewUrl);
            Assert.Equal("300", item.Width);

            // A preview that lacks its size throws instead of taking a default.
            Assert.Throws<KeyNotFoundException>(() => CymeVexItemMetadata.ParseFromJson(JsonObject("{\"previews\": [{\"href\": \"/p\"}]}"), 0, ""));
        }

        private static JsonObject JsonObject(string json) => (JsonObject)JsonValue.Parse(json);
    }
}
