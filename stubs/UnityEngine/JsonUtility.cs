// Stand-in for the Unity engine: JsonUtility, handed on to System.Text.Json. Like Unity's, it reads
// and writes the public fields of [Serializable] classes, names as written.
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions Compact = new JsonSerializerOptions
        {
            IncludeFields = true
        };

        private static readonly JsonSerializerOptions Pretty = new JsonSerializerOptions
        {
            IncludeFields = true,
            WriteIndented = true
        };

        public static T FromJson<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, Compact);
        }

        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        public static string ToJson(object obj, bool prettyPrint)
        {
            return JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? Pretty : Compact);
        }
    }
}
