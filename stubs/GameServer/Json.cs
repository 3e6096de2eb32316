// Stands in for the game server's JSON handling: request fields that hold JSON (a save, a list of
// hero ids) are read into plain values, and every reply is written back as JSON. Objects become
// Dictionary<string, object>, arrays List<object>, whole numbers long, other numbers double.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace GameServer
{
	public static class Json
	{
		/// <summary>
		/// The value the text holds, or null when it is not JSON.
		/// </summary>
		public static object Parse(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return null;
			}
			try
			{
				using (JsonDocument doc = JsonDocument.Parse(text))
				{
					return Read(doc.RootElement);
				}
			}
			catch (JsonException)
			{
				return null;
			}
		}

		private static object Read(JsonElement e)
		{
			switch (e.ValueKind)
			{
				case JsonValueKind.Object:
					Dictionary<string, object> obj = new Dictionary<string, object>();
					foreach (JsonProperty p in e.EnumerateObject())
					{
						obj[p.Name] = Read(p.Value);
					}
					return obj;
				case JsonValueKind.Array:
					List<object> list = new List<object>();
					foreach (JsonElement item in e.EnumerateArray())
					{
						list.Add(Read(item));
					}
					return list;
				case JsonValueKind.String:
					return e.GetString();
				case JsonValueKind.Number:
					long l;
					if (e.TryGetInt64(out l))
					{
						return l;
					}
					return e.GetDouble();
				case JsonValueKind.True:
					return true;
				case JsonValueKind.False:
					return false;
				default:
					return null;
			}
		}

		public static string Write(object value)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
				{
					Write(writer, value);
				}
				return Encoding.UTF8.GetString(stream.ToArray());
			}
		}

		private static void Write(Utf8JsonWriter w, object value)
		{
			if (value == null)
			{
				w.WriteNullValue();
			}
			else if (value is string)
			{
				w.WriteStringValue((string)value);
			}
			else if (value is bool)
			{
				w.WriteBooleanValue((bool)value);
			}
			else if (value is int || value is long || value is short || value is byte || value is uint)
			{
				w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
			}
			else if (value is double || value is float || value is decimal)
			{
				double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
				if (double.IsNaN(d) || double.IsInfinity(d))
				{
					d = 0;
				}
				if (d == Math.Floor(d) && Math.Abs(d) < 9e15)
				{
					w.WriteNumberValue((long)d);
				}
				else
				{
					w.WriteNumberValue(d);
				}
			}
			else if (value is IDictionary)
			{
				w.WriteStartObject();
				foreach (DictionaryEntry entry in (IDictionary)value)
				{
					w.WritePropertyName(Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
					Write(w, entry.Value);
				}
				w.WriteEndObject();
			}
			else if (value is IEnumerable)
			{
				w.WriteStartArray();
				foreach (object item in (IEnumerable)value)
				{
					Write(w, item);
				}
				w.WriteEndArray();
			}
			else
			{
				w.WriteStringValue(Convert.ToString(value, CultureInfo.InvariantCulture));
			}
		}

		/// <summary>
		/// A deep copy of plain JSON values, so a stored value can be handed on and changed apart.
		/// </summary>
		public static object Copy(object value)
		{
			Dictionary<string, object> dict = value as Dictionary<string, object>;
			if (dict != null)
			{
				Dictionary<string, object> copy = new Dictionary<string, object>();
				foreach (KeyValuePair<string, object> kv in dict)
				{
					copy[kv.Key] = Copy(kv.Value);
				}
				return copy;
			}
			List<object> list = value as List<object>;
			if (list != null)
			{
				List<object> copy = new List<object>();
				foreach (object item in list)
				{
					copy.Add(Copy(item));
				}
				return copy;
			}
			return value;
		}
	}

	/// <summary>
	/// Lenient reads of plain JSON values: numbers may come as strings ("12", as the client's
	/// form fields and saves send them), missing values give the default.
	/// </summary>
	public static class V
	{
		public static long Long(object o, long def = 0)
		{
			if (o == null) return def;
			if (o is bool) return (bool)o ? 1 : 0;
			if (o is string)
			{
				double d;
				if (double.TryParse((string)o, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return (long)d;
				return def;
			}
			try { return Convert.ToInt64(Convert.ToDouble(o, CultureInfo.InvariantCulture)); }
			catch (Exception) { return def; }
		}

		public static int Int(object o, int def = 0)
		{
			return (int)Long(o, def);
		}

		public static double Double(object o, double def = 0)
		{
			if (o == null) return def;
			if (o is bool) return (bool)o ? 1 : 0;
			if (o is string)
			{
				double d;
				if (double.TryParse((string)o, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
				return def;
			}
			try { return Convert.ToDouble(o, CultureInfo.InvariantCulture); }
			catch (Exception) { return def; }
		}

		public static bool Bool(object o, bool def = false)
		{
			if (o == null) return def;
			if (o is bool) return (bool)o;
			if (o is string)
			{
				string s = ((string)o).Trim().ToLowerInvariant();
				if (s == "true") return true;
				if (s == "false" || s == string.Empty) return false;
			}
			return Double(o) != 0;
		}

		public static string Str(object o, string def = "")
		{
			if (o == null) return def;
			return Convert.ToString(o, CultureInfo.InvariantCulture);
		}

		public static Dictionary<string, object> Dict(object o)
		{
			return o as Dictionary<string, object>;
		}

		public static List<object> List(object o)
		{
			return o as List<object>;
		}

		public static object Get(Dictionary<string, object> d, string key)
		{
			object o;
			if (d != null && d.TryGetValue(key, out o)) return o;
			return null;
		}

		/// <summary>
		/// The dictionary under key, created (and stored) when missing.
		/// </summary>
		public static Dictionary<string, object> DictAt(Dictionary<string, object> d, string key)
		{
			Dictionary<string, object> sub = Get(d, key) as Dictionary<string, object>;
			if (sub == null)
			{
				sub = new Dictionary<string, object>();
				d[key] = sub;
			}
			return sub;
		}

		/// <summary>
		/// The list under key, created (and stored) when missing.
		/// </summary>
		public static List<object> ListAt(Dictionary<string, object> d, string key)
		{
			List<object> sub = Get(d, key) as List<object>;
			if (sub == null)
			{
				sub = new List<object>();
				d[key] = sub;
			}
			return sub;
		}

		/// <summary>
		/// The entries of a list that are objects.
		/// </summary>
		public static IEnumerable<Dictionary<string, object>> Dicts(object o)
		{
			List<object> list = o as List<object>;
			if (list == null) yield break;
			foreach (object item in list)
			{
				Dictionary<string, object> d = item as Dictionary<string, object>;
				if (d != null) yield return d;
			}
		}

		/// <summary>
		/// The first object entry of a list whose key holds id.
		/// </summary>
		public static Dictionary<string, object> Find(object list, string key, long id)
		{
			foreach (Dictionary<string, object> d in Dicts(list))
			{
				if (d.ContainsKey(key) && Long(d[key], long.MinValue) == id) return d;
			}
			return null;
		}
	}
}
