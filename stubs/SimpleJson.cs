// A small replacement for the SimpleJson source package, which the hook compiled in under this namespace and
// which no registry here serves: TryDeserializeObject and JsonArray only, handing on to System.Text.Json.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace UiPathSLHook {
    public class JsonArray : List<object> {
        public override string ToString() {
            return JsonSerializer.Serialize<List<object>>(this);
        }
    }

    public static class SimpleJson {
        public static bool TryDeserializeObject(string json, out object obj) {
            obj = null;
            try {
                using (JsonDocument document = JsonDocument.Parse(json)) {
                    obj = ToObject(document.RootElement);
                }
                return true;
            }
            catch (JsonException) {
                return false;
            }
        }

        private static object ToObject(JsonElement element) {
            long number;
            switch (element.ValueKind) {
                case JsonValueKind.Array:
                    var array = new JsonArray();
                    array.AddRange(element.EnumerateArray().Select(ToObject));
                    return array;
                case JsonValueKind.Object:
                    // Objects come back as a plain Dictionary, where SimpleJson gives its own
                    // JsonObject type.
                    return element.EnumerateObject().ToDictionary(p => p.Name, p => ToObject(p.Value));
                case JsonValueKind.Number:
                    return element.TryGetInt64(out number) ? (object)number : element.GetDouble();
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return element.GetBoolean();
                default:
                    return null;
            }
        }
    }
}
