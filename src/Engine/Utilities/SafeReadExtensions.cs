/*
 * Each reader passes the dictionary and key straight to the SafeRead method of the same name and
 * returns its result unchanged. Missing keys, wrong types and a null dictionary are therefore
 * handled exactly as that SafeRead call handles them, because C# lets an extension method be
 * called on a null reference.
 */
using System.Collections.Generic;

namespace Engine.Utilities
{
	/// <summary>
	/// SafeRead's readers as extension methods on a data dictionary, so "data.Int(key)" reads
	/// like SafeRead.Int(data, key).
	/// </summary>
	public static class SafeReadExtensions
	{
		public static int Int(this Dictionary<string, object> dict, string key)
		{
			return SafeRead.Int(dict, key);
		}

		public static double Double(this Dictionary<string, object> dict, string key)
		{
			return SafeRead.Double(dict, key);
		}

		public static bool Bool(this Dictionary<string, object> dict, string key)
		{
			return SafeRead.Bool(dict, key);
		}

		public static string GetString(this Dictionary<string, object> dict, string key)
		{
			return SafeRead.GetString(dict, key);
		}

		public static Dictionary<string, object> DictStrObj(this Dictionary<string, object> dict, string key)
		{
			return SafeRead.DictStrObj(dict, key);
		}

		public static List<Dictionary<string, object>> ListDictStrObj(this Dictionary<string, object> dict, string key)
		{
			return SafeRead.ListDictStrObj(dict, key);
		}

		/// <summary>
		/// When singularKey and withError are left out, this method's own defaults of null and true
		/// are what reach SafeRead.ListInt; the same holds for ListString below.
		/// </summary>
		public static List<int> ListInt(this Dictionary<string, object> dict, string key, string singularKey = null, bool withError = true)
		{
			return SafeRead.ListInt(dict, key, singularKey, withError);
		}

		public static List<string> ListString(this Dictionary<string, object> dict, string key, string singularKey = null, bool withError = true)
		{
			return SafeRead.ListString(dict, key, singularKey, withError);
		}
	}
}
