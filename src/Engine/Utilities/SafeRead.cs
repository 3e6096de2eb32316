/*
 * Reads typed values out of Dictionary<string, object> trees, converting where the stored type
 * differs. On most failures it logs with Debug.LogError and returns an empty or zero value instead
 * of throwing. List readers accept an already typed list or a List<object>. ListString, ListInt
 * and ListDouble can fall back to a singular key, which yields a one-element list. The double
 * readers use the invariant culture, while the int, uint and long readers use the current culture.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace Engine.Utilities
{

public class SafeRead
	{
		/// <summary>
		/// Returns the stored List&lt;object&gt; itself, or a new list filled from an object[]
		/// value, and a null value comes back as null. Any other value reaches the second attempt
		/// through the first catch, so an object[] value still logs once and a missing key logs
		/// twice.
		/// </summary>
		public static List<object> ListObject(Dictionary<string, object> dict, string key)
		{
			List<object> list = null;
			bool isList = false;
			try
			{
				list = (List<object>)dict[key];
				isList = true;
			}
			catch
			{
				list = new List<object>();
				Debug.LogError("Key " + key + " not read");
			}
			
			if (!isList)
			{
				try
				{
					object[] array = (object[])dict[key];
					list.AddRange(array);
				}
				catch
				{
					list = new List<object>();
					Debug.LogError("Key " + key + " not read");
				}
			}
			
			return list;
		}
		
		/// <summary>
		/// A non-dictionary element stops the copy after logging, and the elements before it are
		/// kept, so [d1, 5, d2] gives [d1].
		/// </summary>
		public static List<Dictionary<string, object>> ListDictStrObj(Dictionary<string, object> dict, string key)
		{
			List<object> list = null;
			List<Dictionary<string, object>> ret =  new List<Dictionary<string, object>>();
			
			try
			{
				if(dict[key] is List<Dictionary<string, object>>)
					ret.AddRange((List<Dictionary<string, object>>)dict[key]);
				else
				{
					list = (List<object>)dict[key];
					
					foreach(object o in list)
					{
						Dictionary<string, object> o2 = (Dictionary<string, object>)o;
						ret.Add(o2);
					}
				}
					
			}
			catch(Exception e)
			{
				Debug.LogError(e.ToString());
				Debug.LogError("Key " + key + " not read");
			}
			return ret;
		}
		
		/// <summary>
		/// A stored List&lt;string&gt; comes back as the same instance. singularKey is tried when
		/// key is absent, and also when reading key throws, for example on a non-string element;
		/// any partly built list is then dropped.
		/// </summary>
		public static List<string> ListString(Dictionary<string, object> dict, string key, string singularKey = null, bool withError = true)
		{
			List<string> ret = null;
			try
			{
				if(dict.ContainsKey(key))
				{
					if(dict[key] is List<string>)
						return (List<string>)dict[key];
					
					List<object> list = (List<object>)dict[key];
					
					ret = new List<string>();
					for(int i = 0; i < list.Count; i++)
						ret.Add((string)list[i]);
				
				}
				else
				{
					if(singularKey != null && dict.ContainsKey(singularKey))
					{
						List<string> l = new List<string>();
						l.Add( GetString(dict, singularKey) );
						return l;
					}
				}
			}
			catch(Exception e)
			{
				if(singularKey != null && dict.ContainsKey(singularKey))
				{
					List<string> l = new List<string>();
					l.Add( GetString(dict, singularKey) );
					return l;
				}
				
				ret = new List<string>();
				if(withError)
					Debug.LogError("Key " + key + " not read " + e.ToString() );
			}
			
			// ret is still null only when neither key exists, and that case returns an empty list
			// without a log.
			if(ret == null){
				ret =  new List<string>();
			}
			
			return ret;
		}

		/// <summary>
		/// Convert.ToInt32 turns 5L into 5 and "7" into 7, and it rounds 2.5 to even, giving 2.
		/// Stored types other than the two list types give an empty list without a log. A failure
		/// here does not retry singularKey.
		/// </summary>
		public static List<int> ListInt(Dictionary<string, object> dict, string key, string singularKey = null, bool withError = true )
		{
			try
			{
				if(dict.ContainsKey(key))
				{
					if(dict[key] is List<int>)
						return (List<int>)dict[key];
					
					if(dict[key] is List<object>)
					{
						List<object> list = (List<object>)dict[key];
						return list.Select(Convert.ToInt32).ToList();    
					}
				}
				else
				{
					if(singularKey != null && dict.ContainsKey(singularKey))
					{
						List<int> l = new List<int>();
						l.Add( Int(dict, singularKey) );
						return l;
					}
				}
			}
			catch
			{
				if(withError)
					Debug.LogError("Key " + key + " not read ");
			}
			
			return new List<int>();
		}
		
		/// <summary>
		/// Works like ListInt, but the invariant culture reads "1.5" as 1.5 on any locale. A bad
		/// singular value goes through Double and yields [0].
		/// </summary>
		public static List<double> ListDouble(Dictionary<string, object> dict, string key, string singularKey = null, bool withError = true )
		{
			try
			{
				if(dict.ContainsKey(key))
				{
					if(dict[key] is List<double>)
						return (List<double>)dict[key];
					
					if(dict[key] is List<object>)
					{
						List<object> list = (List<object>)dict[key];
						return list.Select(o => Convert.ToDouble(o, CultureInfo.InvariantCulture)).ToList();    
					}
				}
				else
				{
					if(singularKey != null && dict.ContainsKey(singularKey))
					{
						List<double> l = new List<double>();
						l.Add( Double(dict, singularKey) );
						return l;
					}
				}
			}
			catch
			{
				if(withError)
					Debug.LogError("Key " + key + " not read ");
			}
			
			return new List<double>();
		}

		/// <summary>
		/// Non-dictionary values, null included, give a new empty dictionary with no log; only a
		/// missing key is logged.
		/// </summary>
		public static Dictionary<string, object> DictStrObj<T>(Dictionary<T, object> dict, T key)
		{
			Dictionary<string, object> ret = null;
			try
			{
				if(dict[key] is Dictionary<string, object>)
					ret = (Dictionary<string, object>)dict[key];
				else
					ret = new Dictionary<string, object>();
			}
			catch
			{
				ret = new Dictionary<string, object>();
				Debug.LogError("Key " + key.ToString() + " not read");
			}
			return ret;
		}
		
		public static Dictionary<string, object> DictStrObj(Dictionary<string, object> dict, string key)
		{
			return DictStrObj<string>(dict, key);
		}
		
		public static Dictionary<int, object> DictIntObj(Dictionary<string, object> dict, string key)
		{
			return DictIntObj<string>(dict, key);
		}
		
		/// <summary>
		/// A List&lt;object&gt; is keyed by index, so [a, b] gives {0: a, 1: b}. A stored
		/// Dictionary&lt;int, object&gt; is returned as the same instance.
		/// </summary>
		public static Dictionary<int, object> DictIntObj<T>(Dictionary<T, object> dict, T key)
		{
			Dictionary<string, object> retStrKey = null;
			Dictionary<int, object> ret = new Dictionary<int, object>();
			
			try
			{
				if(dict[key] is List<object>)
				{
					List<object> list = (List<object>)dict[key];
					for(int i = 0; i < list.Count; i++)
						ret[i] = list[i];
					return ret;
				}
				else if(dict[key] is Dictionary<int, object>)
					return (Dictionary<int, object>)dict[key];
				else
				{
					retStrKey = (Dictionary<string, object>)dict[key];
					
					foreach(string newKey in retStrKey.Keys)
					{
						try
						{
							// Keys that int.Parse rejects are skipped silently, so {"3": a, "x":
							// b} gives {3: a}. "1" and "01" share key 1, and whichever is
							// enumerated later wins.
							int newInt = int.Parse(newKey);
							ret[newInt] = retStrKey[newKey];
							
						}
						catch
						{
						}
					}
				}
			}
			catch(Exception e)
			{
				Debug.LogError(e.ToString());
				Debug.LogError("Key " + key.ToString() + " not read");
			}
			return ret;
		}

		public static int Int(Dictionary<string, object> dict, string key)
		{
			return Int<string>(dict, key);
		}
		public static uint UInt(Dictionary<string, object> dict, string key)
		{
			return UInt<string>(dict, key);
		}

		/// <summary>
		/// Conversion errors, such as a non-numeric string, throw to the caller. A null value gives
		/// 0, and only a missing key is logged.
		/// </summary>
		public static int Int<T>(Dictionary<T, object> dict, T key)
		{
			if (dict.ContainsKey(key))
			{
				return Convert.ToInt32(dict[key]);
			}
			else
			{
				Debug.LogError("Key " + key + " not read");
				return 0;
			}
		}
		public static uint UInt<T>(Dictionary<T, object> dict, T key)
		{
			if (dict.ContainsKey(key))
			{
				return Convert.ToUInt32(dict[key]);
			}
			else
			{
				Debug.LogError("Key " + key + " not read");
				return 0;
			}
		}
		
		/// <summary>
		/// A missing key and an unconvertible value both log and return 0, which cannot be told
		/// apart from a stored 0.
		/// </summary>
		public static double Double(Dictionary<string, object> dict, string key)
		{
			double ret = 0;
			try
			{
				ret = GetDouble(dict[key]);
			}
			catch
			{
				ret = 0;
				Debug.LogError("Key " + key + " not read");
			}
			return ret;
		}

		public static long Long(Dictionary<string, object> dict, string key)
		{
			long ret = 0;
			try
			{
				ret = Convert.ToInt64(dict[key]);
			}
			catch
			{
				ret = 0;
				Debug.LogError("Key " + key + " not read");
			}
			return ret;
		}

		/// <summary>
		/// The unboxing cast accepts only a stored bool, so "true" or 1 logs and yields false.
		/// </summary>
		public static bool Bool(Dictionary<string, object> dict, string key)
		{
			bool ret = false;
			try
			{
				ret = (bool)dict[key];
			}
			catch
			{
				ret = false;
				Debug.LogError("Key " + key + " not read");
			}
			return ret;
		}
		
		public static bool IsType<T>(Dictionary<string, object> dict, string key)
		{
			try
			{
				return (dict[key] is T);
			}
			catch
			{
				return false;
			}
		}
		
		// Conversions
		public static double GetDouble(object o)
		{
			return Convert.ToDouble(o, CultureInfo.InvariantCulture);
		}
		
		/// <summary>
		/// Non-string values log and give string.Empty, but a null value comes back as null.
		/// </summary>
		public static string GetString(Dictionary<string, object> dict, string key)
		{
			string ret = string.Empty;
			try
			{
				ret = (string)dict[key];
			}
			catch
			{
				ret = string.Empty;
				Debug.LogError("Key " + key + " not read");
			}
			return ret;
		}
		
		/// <summary>
		/// With prefix "speed", speed_range = "1.5,3" gives (1.5, 3) and speed = 2 gives (2, 2). If
		/// the range string does not have exactly two parts or fails to parse, the default is
		/// returned and the plain key is not tried. A bad plain value gives (0, 0) through Double.
		/// </summary>
		public static Pair<double, double> DoubleRange(Dictionary<string, object> dict, string prefix, double defaultValue = 0)
		{
			try
			{
				if (dict.ContainsKey(prefix + "_range") && dict[prefix + "_range"] is string)
				{
					string[] range = ((string)dict[prefix + "_range"]).Split(',');
					if (range.Length == 2)
						return new Pair<double, double>(double.Parse(range[0], CultureInfo.InvariantCulture), double.Parse(range[1], CultureInfo.InvariantCulture));
				}
				else if (dict.ContainsKey(prefix))
				{
					double d = Double(dict, prefix);
					return new Pair<double, double>(d, d);
				}
			}
			catch
			{
			}
			
			return new Pair<double, double>(defaultValue, defaultValue);
		}
		
		/// <summary>
		/// Uses the same lookup as DoubleRange, but returns null wherever DoubleRange would return
		/// its default.
		/// </summary>
		public static RefPair<double, double> DoubleRangeRef(Dictionary<string, object> dict, string prefix)
		{
			try
			{
				if (dict.ContainsKey(prefix + "_range") && dict[prefix + "_range"] is string)
				{
					string[] range = ((string)dict[prefix + "_range"]).Split(',');
					if (range.Length == 2)
						return new RefPair<double, double>(double.Parse(range[0], CultureInfo.InvariantCulture), double.Parse(range[1], CultureInfo.InvariantCulture));
				}
				else if (dict.ContainsKey(prefix))
				{
					double d = Double(dict, prefix);
					return new RefPair<double, double>(d, d);
				}
			}
			catch
			{
			}
			
			return null;
		}
		
		
}
}
