using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Text.Json.Nodes;

namespace IXRARIX.ExamServer
{
    public static class JsonExtensions
    {
        /// <summary>
        /// One static instance is reused so the serializer can cache type metadata. All other
        /// settings keep their defaults, so property names match case-sensitively.
        /// </summary>
        private static readonly JsonSerializerOptions jsonSerializerOptions = new()
        {
            Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
        };

        public static string ToJsonString(this JsonElement json)
        {
            return JsonSerializer.Serialize(json, jsonSerializerOptions);
        }

        public static string ToJsonString(this object obj)
        {
            return JsonSerializer.Serialize(obj, jsonSerializerOptions);
        }

        public static string ToJsonString(this JsonNode node)
        {
            return JsonSerializer.Serialize(node, jsonSerializerOptions);
        }

        public static T ToObject<T>(this JsonElement json) where T : class
        {
            return JsonSerializer.Deserialize<T>(json.GetRawText(), jsonSerializerOptions);
        }

        public static T ToObject<T>(this string json) where T : class
        {
            try
            {
                // Malformed JSON or a type mismatch becomes null; other exceptions still
                // propagate.
                return JsonSerializer.Deserialize<T>(json, jsonSerializerOptions);
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }

        public static T ToObject<T>(this JsonNode json) where T : class
        {
            return JsonSerializer.Deserialize<T>(json, jsonSerializerOptions);
        }

    }
}
