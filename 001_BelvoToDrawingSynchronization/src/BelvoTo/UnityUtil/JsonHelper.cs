using System.Text;
using Newtonsoft.Json;

namespace BelvoTo.UnityUtil {
    /// <summary>
    /// JSON through Newtonsoft.Json: public fields and properties; byte arrays as base64. The byte
    /// forms are the UTF-8 of the text.
    /// </summary>
    public static class JsonHelper {
        public static string ToJson(object obj, bool prettyPrint = false,
            TypeNameHandling typeNameHandling = TypeNameHandling.None,
            NullValueHandling nullValueHandling = NullValueHandling.Include) {
            var settings = new JsonSerializerSettings {
                TypeNameHandling = typeNameHandling,
                NullValueHandling = nullValueHandling
            };
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        }

        public static T FromJson<T>(string json) {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static byte[] ToJsonBytes(object obj) {
            return Encoding.UTF8.GetBytes(ToJson(obj));
        }

        public static T FromJsonBytes<T>(byte[] bytes) {
            return FromJson<T>(Encoding.UTF8.GetString(bytes));
        }
    }
}
