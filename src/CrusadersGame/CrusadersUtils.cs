using System;
using System.Globalization;
using System.Text;

namespace CrusadersGame
{
	/// <summary>
	/// Small helpers for effect strings ("key,param0,param1,...") and for joining names into a
	/// readable list.
	/// </summary>
	public static class CrusadersUtils
	{
		public enum ListType
		{
			And,
			Or
		}

		/// <summary>
		/// The text before the first comma. "unlock_formation_ability,12" gives
		/// "unlock_formation_ability".
		/// </summary>
		public static string EffectKey(string effectString)
		{
			if (string.IsNullOrEmpty(effectString))
			{
				return string.Empty;
			}

			int comma = effectString.IndexOf(',');
			return comma < 0 ? effectString : effectString.Substring(0, comma);
		}

		/// <summary>
		/// Parameter number index after the key, converted to T. "key,5,2" gives 5 for index 0 and
		/// 2 for index 1. A missing or unreadable parameter gives defaultValue.
		/// </summary>
		public static T EffectParam<T>(string effectString, int index = 0, T defaultValue = default(T))
		{
			if (string.IsNullOrEmpty(effectString))
			{
				return defaultValue;
			}

			string[] split = effectString.Split(',');
			if (index + 1 >= split.Length)
			{
				return defaultValue;
			}

			try
			{
				return (T)Convert.ChangeType(split[index + 1].Trim(), typeof(T), CultureInfo.InvariantCulture);
			}
			catch (FormatException)
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// Joins items as "a", "a and b" or "a, b and c" ("or" for ListType.Or).
		/// </summary>
		public static string GetListString(string[] items, ListType listType = ListType.And)
		{
			if (items == null || items.Length == 0)
			{
				return string.Empty;
			}

			string joiner = listType == ListType.And ? " and " : " or ";

			StringBuilder result = new StringBuilder(items[0]);
			for (int i = 1; i < items.Length; i++)
			{
				result.Append(i == items.Length - 1 ? joiner : ", ");
				result.Append(items[i]);
			}
			return result.ToString();
		}
	}
}
