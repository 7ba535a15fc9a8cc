using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace BelvoTo.UnityUtil {
    /// <summary>
    /// JSON through Newtonsoft.Json: public fields and properties; byte arrays as base64; the engine's
    /// structs (vectors, rotations) by their fields alone, as the engine writes them. Type names
    /// written with TypeNameHandling are read back. The byte forms are the UTF-8 of the text.
    /// </summary>
    public static class JsonHelper {
        static readonly IContractResolver _resolver = new EngineStructResolver();

        class EngineStructResolver : DefaultContractResolver {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType) =>
                objectType.IsValueType && objectType.Namespace == "UnityEngine"
                    ? objectType.GetFields(BindingFlags.Public | BindingFlags.Instance).Cast<MemberInfo>().ToList()
                    : base.GetSerializableMembers(objectType);
        }

        public static string ToJson(object obj, bool prettyPrint = false,
            TypeNameHandling typeNameHandling = TypeNameHandling.None,
            NullValueHandling nullValueHandling = NullValueHandling.Include) {
            var settings = new JsonSerializerSettings {
                TypeNameHandling = typeNameHandling,
                NullValueHandling = nullValueHandling,
                ContractResolver = _resolver
            };
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        }

        public static T FromJson<T>(string json) {
            return JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });
        }

        public static byte[] ToJsonBytes(object obj) {
            return Encoding.UTF8.GetBytes(ToJson(obj));
        }

        public static T FromJsonBytes<T>(byte[] bytes) {
            return FromJson<T>(Encoding.UTF8.GetString(bytes));
        }
    }
}
