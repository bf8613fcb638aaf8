// Stand-in of System.Json (no registry here serves it): the members the add-on calls, handing on
// to System.Text.Json for parsing. A missing key throws KeyNotFoundException, as System.Json does.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace System.Json
{
    public abstract class JsonValue
    {
        public virtual JsonValue this[string key] => throw new InvalidOperationException("Not a JSON object");

        public virtual JsonValue this[int index] => throw new InvalidOperationException("Not a JSON array");

        public virtual bool ContainsKey(string key) => throw new InvalidOperationException("Not a JSON object");

        public static JsonValue Parse(string jsonString)
        {
            using var document = JsonDocument.Parse(jsonString);
            return From(document.RootElement);
        }

        private static JsonValue From(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    return new JsonObject(element.EnumerateObject().Select(p => new KeyValuePair<string, JsonValue>(p.Name, From(p.Value))));
                case JsonValueKind.Array:
                    return new JsonArray(element.EnumerateArray().Select(From));
                case JsonValueKind.Null:
                    return null;
                default:
                    return new JsonPrimitive(element.Clone());
            }
        }

        protected static string Text(JsonValue value) => value?.ToString() ?? "null";

        public static implicit operator string(JsonValue value)
        {
            if (value == null)
                return null;
            return value is JsonPrimitive primitive ? primitive.Value : throw new InvalidCastException("Not a JSON primitive");
        }

        public static implicit operator int(JsonValue value) => int.Parse((string)value);
    }

    public class JsonPrimitive : JsonValue
    {
        private readonly JsonElement _element;

        internal JsonPrimitive(JsonElement element)
        {
            _element = element;
        }

        internal string Value => _element.ValueKind == JsonValueKind.String ? _element.GetString() : _element.GetRawText();

        public override string ToString() => _element.GetRawText();
    }

    public class JsonObject : JsonValue, IEnumerable<KeyValuePair<string, JsonValue>>
    {
        private readonly Dictionary<string, JsonValue> _map = new Dictionary<string, JsonValue>();

        /// <summary>
        /// An object made with this constructor stays empty, because this stub has no Add or
        /// setter. In System.Json a JsonObject can be filled after construction.
        /// </summary>
        public JsonObject()
        {
        }

        internal JsonObject(IEnumerable<KeyValuePair<string, JsonValue>> items)
        {
            foreach (var item in items)
                _map[item.Key] = item.Value;
        }

        public override JsonValue this[string key] => _map[key];

        public override bool ContainsKey(string key) => _map.ContainsKey(key);

        public IEnumerator<KeyValuePair<string, JsonValue>> GetEnumerator() => _map.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() =>
            "{" + string.Join(",", _map.Select(p => JsonSerializer.Serialize(p.Key) + ":" + Text(p.Value))) + "}";
    }

    public class JsonArray : JsonValue, IEnumerable<JsonValue>
    {
        private readonly List<JsonValue> _items;

        internal JsonArray(IEnumerable<JsonValue> items)
        {
            _items = items.ToList();
        }

        public override JsonValue this[int index] => _items[index];

        public IEnumerator<JsonValue> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => "[" + string.Join(",", _items.Select(Text)) + "]";
    }
}
