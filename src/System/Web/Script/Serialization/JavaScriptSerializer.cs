using System.Collections.Generic;
using System.Text.Json;

namespace System.Web.Script.Serialization
{
    internal sealed class JavaScriptSerializer
    {
        internal string Serialize(object? value)
        {
            return JsonSerializer.Serialize(value);
        }

        /// <summary>
        /// Malformed JSON throws from Parse; the cast throws when T doesn't match the decoded
        /// shape, for example int for an object.
        /// </summary>
        internal T? Deserialize<T>(string source)
        {
            // Disposing the document on return is fine because Decode copies every value into new
            // objects.
            using var document = JsonDocument.Parse(source);
            return (T?)Decode(document.RootElement);
        }

        private static object? Decode(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.Object:
                    // Keys are case-sensitive, and a repeated property name keeps its last value
                    // because the indexer overwrites.
                    var values = new Dictionary<string, object?>(StringComparer.Ordinal);
                    foreach (var property in value.EnumerateObject())
                    {
                        values[property.Name] = Decode(property.Value);
                    }
                    return values;
                case JsonValueKind.Array:
                    var items = new List<object?>();
                    foreach (var item in value.EnumerateArray())
                    {
                        items.Add(Decode(item));
                    }
                    return items;
                case JsonValueKind.String:
                    return value.GetString() ?? "";
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Number:
                    // Integers that fit a long stay exact, so 42 gives long 42, while 1.5 or 1e30
                    // fall back to double.
                    return value.TryGetInt64(out var integer) ? integer : value.GetDouble();
                default:
                    // JSON null lands here and decodes as an empty string, not null.
                    return "";
            }
        }
    }
}
