// Stand-in for Unity's JsonUtility (no Unity here), written from the game's calls: the public fields
// of [Serializable] classes and structs to and from JSON, as Unity's serializer sees them.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>Objects to JSON and back: public fields of serializable types, arrays and lists,
    /// nested serializable types and the engine's value types; properties and dictionaries are not
    /// serialized, and fields missing from the text keep their defaults.</summary>
    public static class JsonUtility
    {
        // Unity's serializer goes no deeper than this many nested objects.
        private const int MaxDepth = 10;

        private static readonly ConcurrentDictionary<Type, (FieldInfo Field, string Name)[]> FieldCache =
            new ConcurrentDictionary<Type, (FieldInfo, string)[]>();

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var stream = new MemoryStream();
            var options = new JsonWriterOptions
            {
                Indented = prettyPrint,
                IndentSize = 4,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };
            using (var writer = new Utf8JsonWriter(stream, options))
                WriteObject(writer, obj, 0);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(json));
            try
            {
                reader.Read();
                if (reader.TokenType != JsonTokenType.StartObject) throw new ArgumentException("JSON must represent an object type.");
                object result = New(typeof(T));
                ReadObject(ref reader, result);
                return (T)result;
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message);
            }
        }

        // -- Which fields ----------------------------------------------------------

        /// <summary>The fields Unity serializes, with their names: public instance fields, not
        /// readonly or [NonSerialized], of a type it can serialize, base class fields first; an
        /// engine value type by all its fields (those behind x { get; set; } named x).</summary>
        private static (FieldInfo Field, string Name)[] Fields(Type type) => FieldCache.GetOrAdd(type, t =>
        {
            bool engine = t.IsValueType && t.Assembly == typeof(JsonUtility).Assembly;
            // Only public fields are taken here (all fields only for the engine's own value
            // types), so a private field marked [SerializeField] is left out in this stub, unlike
            // Unity, whose serializer also writes and reads such fields.
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly | (engine ? BindingFlags.NonPublic : 0);
            var chain = new List<Type>();
            for (Type c = t; c != null && c != typeof(object) && c != typeof(ValueType); c = c.BaseType) chain.Insert(0, c);
            return chain.SelectMany(c => c.GetFields(flags))
                .Where(f => (engine || !f.IsInitOnly) && !f.IsDefined(typeof(NonSerializedAttribute), false) && CanSerialize(f.FieldType))
                .Select(f => (f, f.Name.StartsWith("<") ? f.Name.Substring(1, f.Name.IndexOf('>') - 1) : f.Name))
                .ToArray();
        });

        private static bool CanSerialize(Type type)
        {
            if (type.IsPrimitive && type != typeof(IntPtr) && type != typeof(UIntPtr) && type != typeof(char)) return true;
            if (type == typeof(string) || type.IsEnum) return true;
            Type element = ElementOf(type);
            if (element != null) return ElementOf(element) == null && CanSerialize(element);
            return IsComposite(type);
        }

        /// <summary>A serializable class or struct of the game, or a value type of the engine
        /// (Vector3, Quaternion, Color, ...).</summary>
        private static bool IsComposite(Type type)
        {
            if (type.IsAbstract || type.IsInterface || type.IsPointer || type.ContainsGenericParameters) return false;
            if (type.Assembly == typeof(JsonUtility).Assembly) return type.IsValueType;
            return type.Assembly != typeof(object).Assembly && type.IsDefined(typeof(SerializableAttribute), false);
        }

        /// <summary>The element type of an array or List, else null.</summary>
        private static Type ElementOf(Type type)
        {
            if (type.IsArray) return type.GetArrayRank() == 1 ? type.GetElementType() : null;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return type.GetGenericArguments()[0];
            return null;
        }

        private static object New(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(type, true);
            return RuntimeHelpers.GetUninitializedObject(type);
        }

        // -- Writing ---------------------------------------------------------------

        private static void WriteObject(Utf8JsonWriter writer, object obj, int depth)
        {
            writer.WriteStartObject();
            if (depth < MaxDepth)
            {
                foreach (var (field, name) in Fields(obj.GetType()))
                {
                    writer.WritePropertyName(name);
                    WriteValue(writer, field.FieldType, field.GetValue(obj), depth + 1);
                }
            }
            writer.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter writer, Type type, object value, int depth)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    writer.WriteBooleanValue((bool)value);
                    return;
                case TypeCode.String:
                    writer.WriteStringValue((string)value ?? "");
                    return;
                case TypeCode.Single:
                case TypeCode.Double:
                    double d = Convert.ToDouble(value);
                    if (double.IsFinite(d))
                    {
                        if (value is float f) writer.WriteNumberValue(f);
                        else writer.WriteNumberValue(d);
                    }
                    else
                    {
                        writer.WriteRawValue(double.IsNaN(d) ? "NaN" : d > 0 ? "Infinity" : "-Infinity", true);
                    }
                    return;
                case TypeCode.UInt64:
                    writer.WriteNumberValue(Convert.ToUInt64(value));
                    return;
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                    writer.WriteNumberValue(Convert.ToInt64(value));
                    return;
            }
            Type element = ElementOf(type);
            if (element != null)
            {
                writer.WriteStartArray();
                if (value != null)
                    foreach (object item in (IEnumerable)value)
                        WriteValue(writer, element, item, depth);
                writer.WriteEndArray();
                return;
            }
            // A missing object is written as a fresh one, as Unity has no null for them.
            WriteObject(writer, value ?? New(type), depth);
        }

        // -- Reading ---------------------------------------------------------------

        private static void ReadObject(ref Utf8JsonReader reader, object target)
        {
            var fields = Fields(target.GetType());
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                string name = reader.GetString();
                reader.Read();
                FieldInfo field = Array.Find(fields, f => f.Name == name).Field;
                if (field != null && TryRead(ref reader, field.FieldType, out object value)) field.SetValue(target, value);
                else reader.Skip();
            }
        }

        /// <summary>Reads one value of that type; false (the value skipped) when the text holds
        /// something else there.</summary>
        private static bool TryRead(ref Utf8JsonReader reader, Type type, out object value)
        {
            value = null;
            TypeCode code = Type.GetTypeCode(type);
            switch (reader.TokenType)
            {
                case JsonTokenType.True:
                case JsonTokenType.False:
                    if (code != TypeCode.Boolean) return false;
                    value = reader.GetBoolean();
                    return true;
                case JsonTokenType.String:
                    if (code != TypeCode.String) return false;
                    value = reader.GetString();
                    return true;
                case JsonTokenType.Number:
                    if (code < TypeCode.SByte || code > TypeCode.Decimal) return false;
                    object number = reader.TryGetInt64(out long whole) ? whole : reader.GetDouble();
                    if (type.IsEnum) value = Enum.ToObject(type, Convert.ToInt64(number));
                    else value = Convert.ChangeType(number is double real && code < TypeCode.Single ? Math.Truncate(real) : number, code);
                    return true;
                case JsonTokenType.StartArray:
                    Type element = ElementOf(type);
                    if (element == null) return false;
                    var items = new List<object>();
                    while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                    {
                        if (TryRead(ref reader, element, out object item)) items.Add(item);
                        else
                        {
                            reader.Skip();
                            items.Add(element.IsValueType ? Activator.CreateInstance(element) : null);
                        }
                    }
                    IList list = type.IsArray ? Array.CreateInstance(element, items.Count) : (IList)Activator.CreateInstance(type);
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (type.IsArray) list[i] = items[i];
                        else list.Add(items[i]);
                    }
                    value = list;
                    return true;
                case JsonTokenType.StartObject:
                    if (code != TypeCode.Object || ElementOf(type) != null) return false;
                    value = New(type);
                    ReadObject(ref reader, value);
                    return true;
                default:
                    return false;
            }
        }
    }
}
