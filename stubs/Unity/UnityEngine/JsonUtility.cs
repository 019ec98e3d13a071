// Stand-in for UnityEngine.JsonUtility (Unity engine): reflection over Unity's serialized fields (public or
// [SerializeField], not static/readonly/[NonSerialized]; primitives, strings, enums as numbers, arrays and List<T>,
// [Serializable] classes and structs of the project, Unity value types; no .NET library types such as dictionaries or
// DateTime, no properties or nested collections).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
	/// <summary>
	/// Writes an object's serializable fields to JSON through Utf8JsonWriter and reads them back
	/// through JsonDocument. Fields are chosen by reflection and cached per type, and nested values
	/// past depth 10 are left out. On reading, fields that refer to engine objects are left
	/// untouched, and a field whose JSON value is of the wrong kind keeps its current value.
	/// </summary>
	public static class JsonUtility
	{
		const int MaxDepth = 10;

		public static string ToJson(object obj) => ToJson(obj, false);
		public static string ToJson(object obj, bool prettyPrint)
		{
			if (obj == null) return "";
			Type t = obj.GetType();
			if (t.IsPrimitive || t == typeof(string) || t.IsEnum || t.IsArray || IsList(t)) return "{}";
			using (var ms = new MemoryStream())
			{
				using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = prettyPrint, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
					WriteObject(w, obj, 0);
				return Encoding.UTF8.GetString(ms.ToArray());
			}
		}

		public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
		public static object FromJson(string json, Type type)
		{
			if (string.IsNullOrEmpty(json)) return null;
			if (type == null) throw new ArgumentNullException(nameof(type));
			if (type.IsAbstract || typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
			JsonElement root = Parse(json);
			object obj = New(type);
			ReadFields(root, obj, 0);
			return obj;
		}

		static JsonElement Parse(string json)
		{
			try { return JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }).RootElement; }
			catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
		}

		static readonly ConcurrentDictionary<Type, FieldInfo[]> s_Fields = new ConcurrentDictionary<Type, FieldInfo[]>();
		/// The fields Unity serializes, base class first (cached).
		internal static FieldInfo[] SerializedFields(Type type) => s_Fields.GetOrAdd(type, t => FindSerializedFields(t).ToArray());
		static IEnumerable<FieldInfo> FindSerializedFields(Type type)
		{
			var chain = new List<Type>();
			for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType) chain.Insert(0, t);
			foreach (Type t in chain)
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsDefined(typeof(CompilerGeneratedAttribute), false)) continue;
					if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
					if (IsSupported(f.FieldType)) yield return f;
				}
		}
		static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
		internal static Type ElementOf(Type t) => t.IsArray ? t.GetElementType() : IsList(t) ? t.GetGenericArguments()[0] : null;
		internal static bool IsLeaf(Type t) => t.IsPrimitive || t == typeof(string) || t.IsEnum || t == typeof(decimal);
		/// A [Serializable] class or struct of the project (not of the .NET library), or a Unity value type.
		internal static bool IsComposite(Type t) =>
			!t.IsAbstract && !t.IsGenericTypeDefinition && !typeof(Delegate).IsAssignableFrom(t) &&
			(t.IsDefined(typeof(SerializableAttribute), false) || (t.IsValueType && t.Namespace == "UnityEngine")) && !t.IsPrimitive && ElementOf(t) == null && !(t.Namespace ?? "").StartsWith("System");
		static bool IsSupported(Type t)
		{
			Type e = ElementOf(t);
			if (e != null) return (t.IsArray ? t.GetArrayRank() == 1 : true) && ElementOf(e) == null && (IsLeaf(e) || typeof(Object).IsAssignableFrom(e) || IsComposite(e));
			return IsLeaf(t) || typeof(Object).IsAssignableFrom(t) || IsComposite(t);
		}
		internal static object New(Type t)
		{
			if (t == typeof(string)) return "";
			if (t.IsValueType) return Activator.CreateInstance(t);
			ConstructorInfo c = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			return c != null ? c.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
		}

		static void WriteObject(Utf8JsonWriter w, object obj, int depth)
		{
			w.WriteStartObject();
			foreach (FieldInfo f in SerializedFields(obj.GetType()))
			{
				if (depth >= MaxDepth && !IsLeaf(f.FieldType)) continue;
				w.WritePropertyName(f.Name);
				WriteValue(w, f.FieldType, f.GetValue(obj), depth);
			}
			w.WriteEndObject();
		}
		static void WriteValue(Utf8JsonWriter w, Type t, object v, int depth)
		{
			Type e = ElementOf(t);
			if (e != null)
			{
				w.WriteStartArray();
				if (v != null) foreach (object item in (IEnumerable)v) WriteValue(w, e, item, depth + 1);
				w.WriteEndArray();
			}
			else if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
			else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
			else if (t == typeof(char)) w.WriteNumberValue((char)v);
			else if (t.IsEnum) w.WriteNumberValue(Convert.ToInt64(v));
			else if (t == typeof(float)) WriteReal(w, (float)v);
			else if (t == typeof(double)) WriteReal(w, (double)v);
			else if (t == typeof(ulong)) w.WriteNumberValue((ulong)v);
			else if (t.IsPrimitive || t == typeof(decimal)) w.WriteNumberValue(Convert.ToDecimal(v));
			else if (typeof(Object).IsAssignableFrom(t)) { w.WriteStartObject(); w.WriteNumber("instanceID", v is Object o && o != null ? o.GetInstanceID() : 0); w.WriteEndObject(); }
			else WriteObject(w, v ?? New(t), depth + 1);
		}
		static void WriteReal(Utf8JsonWriter w, double d)
		{
			if (double.IsNaN(d) || double.IsInfinity(d)) w.WriteStringValue(double.IsNaN(d) ? "NaN" : d > 0 ? "Infinity" : "-Infinity");
			else w.WriteNumberValue(d);
		}
		static void WriteReal(Utf8JsonWriter w, float d)
		{
			if (float.IsNaN(d) || float.IsInfinity(d)) w.WriteStringValue(float.IsNaN(d) ? "NaN" : d > 0 ? "Infinity" : "-Infinity");
			else w.WriteNumberValue(d);
		}

		static void ReadFields(JsonElement el, object obj, int depth)
		{
			if (el.ValueKind != JsonValueKind.Object) return;
			foreach (FieldInfo f in SerializedFields(obj.GetType()))
			{
				if (!el.TryGetProperty(f.Name, out JsonElement v)) continue;
				if (typeof(Object).IsAssignableFrom(f.FieldType) || (ElementOf(f.FieldType) is Type et && typeof(Object).IsAssignableFrom(et))) continue;
				if (TryRead(v, f.FieldType, f.GetValue(obj), depth, out object value)) f.SetValue(obj, value);
			}
		}
		static bool TryRead(JsonElement v, Type t, object current, int depth, out object value)
		{
			value = null;
			Type e = ElementOf(t);
			if (e != null)
			{
				if (v.ValueKind != JsonValueKind.Array) return false;
				var items = new List<object>();
				foreach (JsonElement item in v.EnumerateArray()) items.Add(TryRead(item, e, null, depth + 1, out object iv) ? iv : New(e));
				if (t.IsArray) { Array a = Array.CreateInstance(e, items.Count); for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i); value = a; }
				else { var l = (IList)Activator.CreateInstance(t); foreach (object i in items) l.Add(i); value = l; }
				return true;
			}
			try
			{
				if (t == typeof(string)) { if (v.ValueKind == JsonValueKind.String) value = v.GetString(); else if (v.ValueKind == JsonValueKind.Number || v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) value = v.GetRawText(); else return false; return true; }
				if (t == typeof(bool)) { if (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) { value = v.GetBoolean(); return true; } if (v.ValueKind == JsonValueKind.Number) { value = v.GetDouble() != 0; return true; } return false; }
				if (t == typeof(float) || t == typeof(double))
				{
					double d;
					if (v.ValueKind == JsonValueKind.Number) d = v.GetDouble();
					else if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) { }
					else return false;
					value = t == typeof(float) ? (object)(float)d : d; return true;
				}
				if (t.IsEnum) { if (v.ValueKind != JsonValueKind.Number) return false; value = Enum.ToObject(t, v.TryGetInt64(out long n) ? n : (long)v.GetDouble()); return true; }
				if (t.IsPrimitive || t == typeof(decimal))
				{
					if (v.ValueKind != JsonValueKind.Number) return false;
					if (t == typeof(ulong)) value = v.TryGetUInt64(out ulong u) ? u : (ulong)v.GetDouble();
					else if (t == typeof(char)) value = (char)v.GetInt32();
					else value = Convert.ChangeType(v.TryGetInt64(out long n) ? (object)n : Math.Truncate(v.GetDouble()), t);
					return true;
				}
			}
			catch (Exception ex) when (ex is OverflowException || ex is InvalidCastException || ex is FormatException) { return false; }
			if (v.ValueKind != JsonValueKind.Object || depth >= MaxDepth) return false;
			object obj = current ?? New(t);
			ReadFields(v, obj, depth + 1);
			value = obj;
			return true;
		}
	}
}
