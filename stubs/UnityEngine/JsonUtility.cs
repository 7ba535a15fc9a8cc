// Stand-in for UnityEngine.JsonUtility: the public and [SerializeField] fields, base classes' first, of
// ints, floats, bools, strings, enums (as integers), [Serializable] classes, and lists and arrays of
// these, as Unity's serializer takes them (no properties, no dictionaries). Null is "", [] or {}.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine {
    public static class JsonUtility {
        /// <summary>prettyPrint indents by four spaces.</summary>
        public static string ToJson(object obj, bool prettyPrint = false) =>
            ToNode(obj, obj.GetType()).ToJsonString(new JsonSerializerOptions { WriteIndented = prettyPrint, IndentSize = 4 });

        /// <summary>A field the JSON leaves out keeps what the constructor gave it.</summary>
        public static T FromJson<T>(string json) => (T)FromNode(JsonNode.Parse(json), typeof(T));

        static JsonNode ToNode(object value, Type type) =>
            IsValue(type) ? JsonSerializer.SerializeToNode(value ?? "", type)
            : ElementType(type) is Type element ? new JsonArray(((IEnumerable)value ?? Array.Empty<object>()).Cast<object>().Select(v => ToNode(v, element)).ToArray())
            : new JsonObject(Fields(type).Where(_ => value != null).Select(f => KeyValuePair.Create(f.Name, ToNode(f.GetValue(value), f.FieldType))));

        static object FromNode(JsonNode json, Type type) {
            if (IsValue(type)) {
                return json.Deserialize(type);
            }
            if (ElementType(type) is Type element) {
                var items = json.AsArray().Select(n => FromNode(n, element)).ToArray();
                var array = Array.CreateInstance(element, items.Length);
                Array.Copy(items, array, items.Length);
                return type.IsArray ? array : Activator.CreateInstance(type, array);
            }
            var obj = Activator.CreateInstance(type, true);
            foreach (var field in Fields(type).Where(f => json[f.Name] != null)) {
                field.SetValue(obj, FromNode(json[field.Name], field.FieldType));
            }
            return obj;
        }

        /// <summary>The framework's own [Serializable] types (Dictionary...) are left out.</summary>
        static IEnumerable<FieldInfo> Fields(Type type) =>
            (type.BaseType == null ? [] : Fields(type.BaseType)).Concat(type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute))
                    && (ElementType(f.FieldType) ?? f.FieldType) is var t
                    && (IsValue(t) || t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly)));

        static bool IsValue(Type type) =>
            type == typeof(int) || type == typeof(float) || type == typeof(bool) || type == typeof(string) || type.IsEnum;

        static Type ElementType(Type type) =>
            type.IsArray ? type.GetElementType()
            : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
    }
}
