// Replacement for the SimpleJSON library (not its code), over System.Text.Json: only what src/
// calls.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string text) => JSONNode.Wrap(JsonNode.Parse(text));
    }

    public class JSONNode
    {
        internal JsonNode node;

        internal static JSONNode Wrap(JsonNode node) => node is JsonObject o ? new JSONObject(o) : new JSONNode { node = node };

        // The elements of an array, or the values of an object.
        public IEnumerable<JSONNode> Children => node is JsonArray a ? a.Select(Wrap)
            : node is JsonObject o ? o.Select(p => Wrap(p.Value)) : Enumerable.Empty<JSONNode>();

        public JSONObject AsObject => this as JSONObject;

        // null when the object has no such key.
        public JSONNode this[string key] => node is JsonObject o && o.TryGetPropertyValue(key, out JsonNode value) ? Wrap(value) : null;

        // A string's own text; any other value as its JSON text, e.g. "3".
        public string Value => node is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>()
            : node?.ToJsonString() ?? "null";

        // null for a missing key or a JSON null.
        public static implicit operator string(JSONNode n) => n?.node == null ? null : n.Value;
        public static implicit operator JSONNode(string s) => Wrap(JsonValue.Create(s));

        public override string ToString() => node?.ToJsonString() ?? "null";
    }

    public class JSONObject : JSONNode
    {
        public JSONObject() : this(new JsonObject()) { }
        internal JSONObject(JsonObject o) { node = o; }

        public void Add(string key, JSONNode value) => ((JsonObject)node)[key] = value?.node?.DeepClone();
    }
}
