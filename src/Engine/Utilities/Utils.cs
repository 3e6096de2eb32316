/*
 * Static helpers shared across the game: parsing and suffix-formatting very large numbers,
 * localized duration text, deep copies and comparisons of loosely typed dictionaries and lists,
 * random numbers, rectangle math and string transforms. The suffix table drives both
 * ParseBigNumberString and FormatBigNumber, and FormatBigNumber builds a divisor cache from it on
 * first use. FormatTime2 calls SetTimeStrings on every call, and SetTimeStrings loads the unit
 * words from the game's text definitions and then keeps them. All random helpers draw from one
 * shared System.Random instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Engine.Utilities;
using CrusadersGame.Defs;
using System.Text.RegularExpressions;
using System.Linq;

namespace Engine.Utilities
{
	public static class Utils
	{
		/// <summary>
		/// Shared generator behind BoxMullerRandomNormal, GetRandom, RandomDouble and Shuffle.
		/// </summary>
		private static System.Random random = new System.Random();

		#region constant variables
		
		/// <summary>
		/// FormatTime2 compares these as integers and shows a unit only when maxRes is at or past
		/// it, so the order Days, Hours, Minutes, Seconds is significant.
		/// </summary>
		public enum TimeResolution
		{
			Days,
			Hours,
			Minutes,
			Seconds
		}
		
		/// <summary>
		/// Entry i stands for 1000^(i+1): "K" is 1000 and "M" is 1000000. Parsing and formatting
		/// both index into this array, so reordering it changes every number they produce.
		/// </summary>
		public static readonly string[] symbols = {
			"K",
			"M",
			"B",
			"t",
			"q",
			"Q",
			"s",
			"S",
			"o",
			"n",
			"d",
			"U",
			"D",
			"T",
			"Qt",
			"Qd",
			"Sd",
			"St",
			"O",
			"N",
			"v",
			"c"
		};
        
        /// <summary>
        /// Splits text into leading digits, optional digits after one comma, and a trailing suffix,
        /// e.g. "12,345M" gives "12", "345" and "M".
        /// </summary>
        private static System.Text.RegularExpressions.Regex BigNumberRegex = new System.Text.RegularExpressions.Regex ("(\\d*),?(\\d*)(.*)");
		/// <summary>
		/// When set, FormatBigNumber writes values from 100 to under 10000 with digit grouping and
		/// larger values in exponent notation.
		/// </summary>
		public static bool ForceScientific = false;
        /// <summary>
        /// Holds 1000^(i+1) for each suffix index. FormatBigNumber fills it on first use and reuses
        /// it afterwards.
        /// </summary>
        private static List<double> divisors = new List<double>();
        
        #endregion

        #region Purely Static

        public static float PI
        {
            get
            {
                return Mathf.PI;
            }
        }

        /// <summary>
        /// Returns default(K) when no entry holds val.
        /// </summary>
        public static K FirstIndexOf<K, V> (this Dictionary<K, V> dict, V val) where V : class
		{
			return FirstIndexOf (dict, val, default(K), false);
		}
		
		/// <summary>
		/// Returns notFound when no entry holds val.
		/// </summary>
		public static K FirstIndexOf<K, V> (this Dictionary<K, V> dict, V val, K notFound) where V : class
		{
			return FirstIndexOf (dict, val, notFound, true);
		}
		
		/// <summary>
		/// Because V is constrained to class, == compares references, so an equal but separate
		/// object does not match. "First" follows the dictionary's enumeration order.
		/// </summary>
		public static K FirstIndexOf<K, V> (Dictionary<K, V> dict, V val, K notFound, bool useNotFound) where V : class
		{
			foreach (KeyValuePair<K, V> pair in dict) {
				if (pair.Value == val) {
					return pair.Key;
				}
			}
			
			if (useNotFound) {
				return notFound;
			} else {
				return default(K);
			}
		}

        /// <summary>
        /// A missing key returns default(V) and does not throw.
        /// </summary>
        public static V GetValueOrDefault<K,V>(this Dictionary<K, V> dict, K key)
        {
            if (dict.ContainsKey(key))
            {
                return dict[key];
            }
            return default(V);
        }

        /// <summary>
        /// Builds an object literal by concatenation. Strings are quoted as they are, nested
        /// Dictionary&lt;string, object&gt; values are written recursively, and every other value
        /// uses its default string form, so lists are not expanded. An empty dictionary yields
        /// "{}".
        /// </summary>
        public static string ToJSONString<K>(this Dictionary<K, object> dict)
        {
            string json = "{";

            foreach (K key in dict.Keys)
            {
                json += "\"" + key.ToString() + "\":";
                if (dict[key] is string)
                    json += "\"" +dict[key]+"\"";
                else if (dict[key] is Dictionary<string, object>)
                    json += ToJSONString((Dictionary<string, object>)dict[key]);
                else
                    json += dict[key];
                json += ",";
            }

            // Drops the trailing comma. The length check keeps "{" intact when there were no keys.
            if (json.Length > 1)
                json = json.Substring(0,json.Length - 1);


            json += "}";

            return json;
        }

		/// <summary>
		/// Milliseconds of local wall-clock time since DateTime.MinValue. Values shift if the
		/// system clock or time zone changes.
		/// </summary>
		public static long GetTimer ()
		{
			return DateTime.Now.Ticks / System.TimeSpan.TicksPerMillisecond;
		}

        public static uint NowTime()
        {
            return (uint) (GetTimer() / 1000);
        }
		
		/// <summary>
		/// Returns (first + second) * 1000^(index + 1), where index is the suffix's position in
		/// symbols. "5K" gives 5 * 1000 = 5000. "12,345M" gives (12 * 1000 + 345) * 1000^2. An
		/// unknown or empty suffix has index -1, so the factor is 1000^0 = 1.
		/// </summary>
		public static double ParseBigNumberString (string number)
		{
			var match = BigNumberRegex.Match (number);
			var exp = 0;
			var firstNum = 0;
			var secondNum = 0;
			if (match.Success) {
				var stringExp = match.Groups [3].Value;
				exp = System.Array.IndexOf (Utils.symbols, stringExp);
				if (match.Groups [1].Value != null) {
					firstNum = int.Parse (match.Groups [1].Value);
					// Digits after the comma mean the first group is thousands of the second, so
					// it is scaled by 1000 before the two are added.
					if (match.Groups [2].Value != string.Empty) {
						firstNum = firstNum * 1000;
					}
				} else {
					firstNum = 0;
				}
				
				secondNum = match.Groups [2].Value != string.Empty ? int.Parse (match.Groups [2].Value) : 0;
			}
			return (firstNum + secondNum) * Math.Pow (1000, exp + 1);
		}
        
		/// <summary>
		/// Builds a clock-style string with zero-padded fields and drops leading fields that are
		/// zero. 3725.4 becomes "01:02:05", 65 becomes "01:05" and 5 becomes "05". The fraction is
		/// truncated, and hours are never folded into days.
		/// </summary>
		public static string FormatCountdown (float timeRemaining)
		{
			var seconds = (int)timeRemaining;
			var hours = seconds / 3600;
			seconds -= hours * 60 * 60;//floor of hours;
			var minutes = seconds / 60;//floor of min;
			seconds -= minutes * 60;//left over seconds
			var seconds_final = seconds;
			
			var hoursStr = hours <= 0 ? string.Empty : hours + ":";
			if (hours > 0 && hours < 10)hoursStr = "0" + hoursStr;
			var minStr = string.Empty;
			if (hours > 0 || minutes > 0) {
				minStr = minutes + ":";
				if (minutes < 10) minStr = "0" + minStr;
			}
			var secStr = seconds_final + string.Empty;
			if (seconds_final < 10)secStr = "0" + secStr;
			
			var finalString = hoursStr + minStr + secStr;
			return finalString;
		}

		/// <summary>
		/// The long is narrowed to int. Turning seconds off limits the output to minutes.
		/// </summary>
		public static string FormatTime (long seconds, bool show_seconds = true, bool abrv = false)
		{
			return FormatTime2((int)seconds, show_seconds ? TimeResolution.Seconds : TimeResolution.Minutes, abrv);
		}
        
		/// <summary>
		/// Localized unit words, filled once by SetTimeStrings. An empty day word marks them as not
		/// loaded yet.
		/// </summary>
		static string day = string.Empty, hour=string.Empty, minute=string.Empty, second=string.Empty;
		static string dayPlur = string.Empty, hourPlur=string.Empty, minutePlur=string.Empty, secondPlur=string.Empty;
		static string dayAbr = string.Empty, hourAbr=string.Empty, minuteAbr=string.Empty, secondAbr=string.Empty;
		
		/// <summary>
		/// Only the day word is checked, so the whole set is fetched again on every call while that
		/// lookup returns an empty string.
		/// </summary>
		public static void SetTimeStrings ()
		{
			if (day == string.Empty) {
				day = CrusadersGameDataSet.Instance.GetTextDefineByKey ("day_word");
				hour = CrusadersGameDataSet.Instance.GetTextDefineByKey ("hour_word");
				minute = CrusadersGameDataSet.Instance.GetTextDefineByKey ("minute_word");
				second = CrusadersGameDataSet.Instance.GetTextDefineByKey ("second_word");
				
				dayPlur = CrusadersGameDataSet.Instance.GetTextDefineByKey ("day_word_plural");
				hourPlur = CrusadersGameDataSet.Instance.GetTextDefineByKey ("hour_word_plural");
				minutePlur = CrusadersGameDataSet.Instance.GetTextDefineByKey ("minute_word_plural");
				secondPlur = CrusadersGameDataSet.Instance.GetTextDefineByKey ("second_word_plural");
				
				dayAbr = CrusadersGameDataSet.Instance.GetTextDefineByKey ("day_word_abbreviated");
				hourAbr = CrusadersGameDataSet.Instance.GetTextDefineByKey ("hour_word_abbreviated");
				minuteAbr = CrusadersGameDataSet.Instance.GetTextDefineByKey ("minute_word_abbreviated");
				secondAbr = CrusadersGameDataSet.Instance.GetTextDefineByKey ("second_word_abbreviated");
			}
		}
		
		/// <summary>
		/// Splits the seconds into days, hours, minutes and seconds and skips zero parts. A part
		/// appears only when maxRes reaches its unit and fewer than maxDivisions parts have been
		/// written. 90061 seconds with maxDivisions 2 gives "1 day 1 hour" (plus localized words).
		/// Zero input yields an empty string.
		/// </summary>
		public static string FormatTime2 (int timeInSeconds, TimeResolution maxRes = TimeResolution.Seconds, bool useAbbreviations = false, int? maxDivisions = null)
		{
			SetTimeStrings ();
			var days = (int)Math.Floor (timeInSeconds / (60d * 60d * 24d));
			int timeLeft = timeInSeconds - (days * 60 * 60 * 24);
			var hours = (int)Math.Floor (timeLeft / (60d * 60d));
			timeLeft -= hours * 60 * 60;
			var minutes = (int)Math.Floor (timeLeft / 60d);
			timeLeft -= minutes * 60;
			var seconds = timeLeft;
			
			// Full words are padded with spaces and choose singular or plural. Abbreviations get
			// no spacing and use the same text for any count.
			var dayString = (!useAbbreviations) ? new Pair<string,string>(" "+day+" ", " "+dayPlur+" ") : new Pair<string,string>(dayAbr, dayAbr);
			var hourString = (!useAbbreviations) ? new Pair<string,string>(" "+hour+" ", " "+hourPlur+" ") : new Pair<string,string>(hourAbr, hourAbr);
			var minuteString = (!useAbbreviations) ? new Pair<string,string>(" "+minute+" ", " "+minutePlur+" ") : new Pair<string,string>(minuteAbr, minuteAbr);
			var secondString = (!useAbbreviations) ? new Pair<string,string>(" "+second+" ", " "+secondPlur+" ") : new Pair<string,string>(secondAbr, secondAbr);
			
			int nDivisions = 0; string timeString = string.Empty;
			if (days > 0 && (int)maxRes >= (int)TimeResolution.Days && (!maxDivisions.HasValue || nDivisions < maxDivisions.Value)) {
					timeString += days + ((days != 1) ? dayString.Second : dayString.First);
					nDivisions++;
			}
			if (hours > 0 && (int)maxRes >= (int)TimeResolution.Hours && (!maxDivisions.HasValue ||nDivisions < maxDivisions.Value)) {
					timeString += hours + ((hours != 1) ? hourString.Second : hourString.First);
					nDivisions++;
			}
			if (minutes > 0 && (int)maxRes >= (int)TimeResolution.Minutes && (!maxDivisions.HasValue || nDivisions < maxDivisions.Value)) {
					timeString += minutes + ((minutes != 1) ? minuteString.Second : minuteString.First);
					nDivisions++;
			}
			if (seconds > 0 && (int)maxRes >= (int)TimeResolution.Seconds && (!maxDivisions.HasValue || nDivisions < maxDivisions.Value)) {
					timeString += seconds + ((seconds != 1) ? secondString.Second : secondString.First);
					nDivisions++;
			}
			// Trim removes the trailing space left by the last full-word unit.
			return timeString.Trim ();
		}

		/// <summary>
		/// Deep-copies nested Dictionary&lt;string, object&gt; and List&lt;object&gt; values
		/// through CopyList. Any other value is shared by reference.
		/// </summary>
		public static Dictionary<string, object> CopyObject (Dictionary<string, object> dictionary)
		{
			Dictionary<string, object> newDict = new Dictionary<string, object> ();
			
			foreach (string key in dictionary.Keys) {
				object newObj = null;
				
				if (dictionary [key] is Dictionary<string, object>) {
					newObj = CopyObject ((Dictionary<string, object>)dictionary [key]);
				} else if (dictionary [key] is List<object>) {
					newObj = CopyList ((List<object>)dictionary [key]);
				} else {
					newObj = dictionary [key];
				}
				
				// Keys whose value is null are left out of the copy, so the copy can have fewer
				// keys than the source.
				if (newObj != null) {
					newDict.Add (key, newObj);
				}
			}
			
			return newDict;
		}
		
		/// <summary>
		/// Unlike CopyObject, this keeps null elements, so list positions stay aligned.
		/// </summary>
		private static List<object> CopyList (List<object> list)
		{
			List<object> newList = new List<object> ();
			foreach (object obj in list) {
				if (obj is Dictionary<string, object>) {
					newList.Add (CopyObject ((Dictionary<string, object>)obj));
				} else if (obj is List<object>) {
					newList.Add (CopyList ((List<object>)obj));
				} else {
					newList.Add (obj);
				}
			}
			
			return newList;
		}
		
		/// <summary>
		/// Each element is deep-copied with the dictionary overload. CopyObject always returns a
		/// new dictionary, so every element is kept.
		/// </summary>
		public static List<Dictionary<string, object>> CopyObject (List<Dictionary<string, object>> list)
		{
			List<Dictionary<string, object>> newList = new List<Dictionary<string, object>> ();
			
			foreach (object obj in list) {
				var cpy = CopyObject ((Dictionary<string, object>)obj);
				if (cpy != null) {
					newList.Add (cpy);
				}
			}
			
			return newList;
		}
		
		/// <summary>
		/// Order-sensitive: lists with the same items in a different order are unequal.
		/// </summary>
		public static bool AreEqual<T> (List<T> list, List<T> otherList)
		{
			if (list.Count != otherList.Count) {
				return false;
			}
			
			for (int i = 0; i < list.Count; i++) {
				if (!list [i].Equals (otherList [i])) {
					return false;
				}
			}
			
			return true;
		}
		
		/// <summary>
		/// A shallow copy: the new list holds the same element references.
		/// </summary>
		public static List<T> CopyObject<T> (List<T> list)
		{
			List<T> newList = new List<T> ();
			foreach (T i in list) {
				newList.Add (i);
			}
			
			return newList;
		}
		
		/// <summary>
		/// Values under 100 skip suffixes. With round off, fractions are truncated to three
		/// decimals (3.14159 becomes "3.141). With round on, the value is rounded to a whole
		/// number. Larger values are divided by the biggest fitting power of 1000 and cut to three
		/// significant digits: 1234567 becomes "1.23M", 12345 becomes "12.3K" and 50000 becomes
		/// "50.0K". Values from 100 to 999 get no suffix (250.5 becomes "250").
		/// </summary>
		public static string FormatBigNumber (this double number, bool round = false)
		{
			if (Double.IsInfinity(number))
	            return "INF";
			if (!round && number < 100 && number - (int)number != 0) {
				return string.Empty + ((int)(number * 1000) / 1000d);
			} else if (round && number < 100) {
				return Math.Round (number) + string.Empty;
			} else if (number < 100 && number == Math.Floor (number)) {
				return number + string.Empty;
			} else if (ForceScientific && number < 10000) {
				return number.ToString ("#,###");
			}
			
			// The cache is built once and shared by later calls.
			if (divisors.Count == 0) {
				for (var i = 0; i < symbols.Length; ++i) {
					divisors.Add (Math.Pow (1000, i + 1));
				}
			}
			double last = number;
			string final = string.Empty;
			for (var j = divisors.Count - 1; j >= 0; --j) {
				if (number >= divisors [j]) {
					last = number / divisors [j];
					final = symbols [j];
                    break;
				}
			}
			// At 1000^23 and above no suffix fits and the quotient stays at 1000 or more, so
			// exponent notation is used.
			if (ForceScientific || last >= 1000) {
				return number.ToString ("#.00e00");
			}
			var lastfloor = Math.Floor (last);
			var lastfloorstring = string.Empty + lastfloor;
			// shift is 100 for one integer digit, 10 for two and 1 for three, so (int)(last *
			// shift) / shift keeps three significant digits by truncating.
			var shift = 100 / Math.Pow (10, lastfloorstring.Length - 1);
			last = (int)(last * shift) / shift;
			var returnValue = string.Empty + last;
			var withoutpoint = returnValue.Replace (".", string.Empty);
			// Pads a short result back to three digits: "50" becomes "50.0", "1.2" becomes "1.20"
			// and "7" becomes "7.00".
			if (withoutpoint.Length == 2) {
				if (returnValue.IndexOf (".") != -1) {
					returnValue += "0";
				} else {
					returnValue += ".0";
				}
			} else if (withoutpoint.Length == 1) {
				returnValue += ".00";
			}
			return returnValue + final;
		}
        
        public static bool IsNumberInvalid(float n)
        {
            if (float.IsNegativeInfinity(n) || float.IsPositiveInfinity(n) || float.IsNaN(n))
            {
                return true;
            }
            return false;
        }
        
        public static bool IsNumberInvalid(double n)
        {
            if (Double.IsNegativeInfinity(n) || Double.IsPositiveInfinity(n) || Double.IsNaN(n))
            {
                return true;
            }
            return false;
        }

        //clamps a number to a valid value, ie Infinity -> 0
        public static double SanitizeNumber(double n)
        {
            if (Double.IsNegativeInfinity(n) || Double.IsPositiveInfinity(n) || Double.IsNaN(n))
                return 0;
            return n;
        }
		
        /// <summary>
        /// Hashes the UTF-8 bytes and returns 32 lowercase hex characters.
        /// </summary>
        public static string md5(string str)
        {
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            var buffer = System.Text.Encoding.UTF8.GetBytes(str);
            var hashed = md5.ComputeHash(buffer);
            System.Text.StringBuilder sbResult = new System.Text.StringBuilder();
            for(int i=0;i<hashed.Length;i++)
            {
                sbResult.Append(hashed[i].ToString("x2"));
            }
            return sbResult.ToString();
        }

		
	    //returns the matrix for using relative transforms from this object
	    public static Matrix4x4 MatrixFromLocalTransform(Transform t){
	        // Uses local position, rotation and scale, so the matrix maps into the parent's space,
	        // not world space.
	        Matrix4x4 m = new Matrix4x4();
	        m.SetTRS(t.localPosition, t.localRotation, t.localScale);
	        return m;
	    }
		
		/// <summary>
		/// Whole number with group separators from the current culture, e.g. 1234567 becomes
		/// "1,234,567". Zero becomes "0".
		/// </summary>
		public static string FormatNumber (int cost)
		{
			return string.Format ("{0:#,##0}", cost);
		}	

		
	    //Transforms a rect from parent to child coordinates, and gives back the bounding box
	    public static Rect TransformRect(Rect r, Matrix4x4 m) {
	        // All four corners are transformed because rotation can move any of them to an
	        // extreme. The result is the axis-aligned box around them, which grows under rotation.
	        Vector3 pos1 = m.MultiplyPoint3x4 (new Vector3(r.xMin, r.yMin, 0));
	        Vector3 pos2 = m.MultiplyPoint3x4 (new Vector3(r.xMax, r.yMin, 0));
	        Vector3 pos3 = m.MultiplyPoint3x4 (new Vector3(r.xMin, r.yMax, 0));
	        Vector3 pos4 = m.MultiplyPoint3x4 (new Vector3(r.xMax, r.yMax, 0));

	            Vector2 min = new Vector2(Math.Min(pos1.x, Math.Min(pos2.x, Math.Min(pos3.x, pos4.x))), Math.Min(pos1.y, Math.Min(pos2.y, Math.Min(pos3.y, pos4.y))));
	        Vector2 max = new Vector2(Math.Max(pos1.x, Math.Max(pos2.x, Math.Max(pos3.x, pos4.x))), Math.Max(pos1.y, Math.Max(pos2.y, Math.Max(pos3.y, pos4.y))));

	        return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
	    }
	    
	    //make a new rect that stretches from r1 to r2
	    public static Rect MergeRect(Rect r1, Rect r2){

	        // A rect with zero width or height counts as empty and is ignored. (0,0,2,2) merged
	        // with (1,1,3,3) gives (0,0,4,4).
	        if(r1.width == 0 || r1.height == 0) return r2;
	        if(r2.width == 0 || r2.height == 0) return r1;

	        float minX = Math.Min(r1.x, r2.x);
	        float minY = Math.Min(r1.y, r2.y);

	        var merged = new Rect(minX, minY, Math.Max(r1.width+r1.x,r2.width+r2.x)-minX,Math.Max(r1.height+r1.y, r2.height+r2.y)-minY);

	        return merged;
	        
	    }

	    public static string PluralSuffix(double amount, string suffix = "s")
	    {
	        // Compares exactly, so 1.0 has no suffix and 0.999 gets one.
	        return (amount == 1) ? string.Empty : suffix;
	    }
	    
        /// <summary>
        /// Polar Box-Muller. Points outside the unit circle are rejected, and the accepted point is
        /// scaled into a standard normal sample, which is then shifted by the mean and scaled by
        /// the deviation.
        /// </summary>
        public static double BoxMullerRandomNormal(double m, double s) //normal random, m is mean, s is std deviation
        {
            double x1, x2, w, y1, y2;
            System.Random r = random;

            do
            {
                x1 = 2 * r.NextDouble() - 1;
                x2 = 2 * r.NextDouble() - 1;
                w = x1 * x1 + x2 * x2;
            } while (w >= 1);

            w = Math.Sqrt((-2 * Math.Log(w)) / w);
            y1 = x1 * w;
            y2 = x2 * w;

            return m + y1 * s;
        }
        
        public static int GetRandom()
        {
            return random.Next();
        }
        
        public static double RandomDouble()
        {
            return random.NextDouble();
        }
        
        /// <summary>
        /// As with System.Random, max is exclusive.
        /// </summary>
        public static int GetRandom(int min, int max)
        {
            return random.Next(min, max);
        }


		/// <summary>
		/// True if all KVPs in the given dictionaries are equal.
		/// </summary>
		public static bool CompareEqual<TKey, TValue> (this Dictionary<TKey, TValue> dict, Dictionary<TKey, TValue> other)
		{
			// Two nulls count as equal and one null does not.
			if (dict == null && other != null) {
				return false;
			}
			
			if (dict != null && other == null) {
				return false;
			}
			
			if (dict == null && other == null) {
				return true;
			}
			
			if (dict.Count != other.Count) {
				return false;
			}
			// Counts already match, so this checks that no key-value pair of dict is missing from
			// other, using the default equality for keys and values.
			return (dict.Except (other).None ());
		}
		
		/// <summary>
		/// Fisher-Yates: every slot i swaps with a random slot from i to the end. RandomDouble is
		/// below 1, so r never reaches Count.
		/// </summary>
		public static void Shuffle<T> (List<T> list)
		{
			for (int i = 0; i < list.Count; i++) {
				int r = i + (int)(RandomDouble() * (list.Count - i));
				T obj = list[r];
				list [r] = list [i];
				list [i] = obj;
			}
		}
		
		/// <summary>
		/// Comparison for doubles. A NaN on either side falls through to 1.
		/// </summary>
		public static int DoubleSort (double a, double b)
		{
			double num = (a - b);
			if (num < 0) {
				return -1;
			} else if (num == 0) {
				return 0;
			} else {
				return 1;
			}
		}
		
		/// <summary>
		/// Removes single-level {...} markers and records each span as a (start, exclusive end) in
		/// the result text. "a{bc}d" gives "abcd" with (1, 3).
		/// </summary>
		public static Pair<string, List<Pair<int, int>>> GetHighlightString (string text)
		{
			List<Pair<int, int>> highlights = new List<Pair<int, int>> ();
			string newText = string.Empty;
			
			int lastIndex = 0;
			int nextStart = text.IndexOf ('{', lastIndex);
			while (nextStart != -1) {
				int lastStart = nextStart;
				
				newText += text.Substring (lastIndex, lastStart - lastIndex);
				
				nextStart = text.IndexOf ('}', nextStart);
				// A '{' with no closing '}' stops the scan. The rest of the text, including that
				// brace, is appended unchanged.
				if (nextStart == -1) {
					lastIndex = lastStart;
					break;
				}
				
				
				// An inner '{' before the first '}' stays in the span, so "{a{b}" highlights
				// "a{b".
				highlights.Add (new Pair<int, int> (newText.Length, newText.Length + (nextStart - (lastStart + 1))));
				newText += text.Substring (lastStart + 1, nextStart - (lastStart + 1));
				
				lastIndex = nextStart + 1;
				nextStart = text.IndexOf ('{', lastIndex);
			}
			
			newText += text.Substring (lastIndex);
			
			return new Pair<string, List<Pair<int, int>>> (newText, highlights);
		}

        /// <summary>
        /// Converts any string with underscored notation to camel-case.
        /// </summary>
        public static string ToCamelCase(this string input, bool firstUpper = true)
        {
            // The match is an underscore plus the next character, or the first character, and is
            // replaced by that character in upper case. "damage_this" becomes "DamageThis", or
            // "damageThis" when firstUpper is false.
            var reg = firstUpper ? toCamelCaseAll : toCamelCase;
            return reg.Replace(input, (match) =>
            {
                string val = match.Groups[0].Value;
                return val.Substring(val.Length - 1).ToUpper();
            });
        }

        /// <summary>
        /// Uppercases only the first letter of any string, splitting on spaces and underscores.
        /// Will replace all underscores with spaces if used.
        /// Example: "damage_this_2_seasons" => "Damage This 2 Seasons"
        /// </summary>
        public static string UpperCaseFirstLetters(this string input)
        {
            return upperCaseFirst.Replace(input, (match) =>
            {
                // A run of underscores plus the next letter becomes the same number of spaces plus
                // that letter in upper case. Whitespace before a letter is kept.
                return match.Groups[0].Value.ToUpper().Replace('_', ' ');
            });
        }

        static private Regex toCamelCaseAll = new Regex(@"(^|_).");
        static private Regex toCamelCase = new Regex(@"_.");
        static private Regex upperCaseFirst = new Regex(@"(^|\s|(_+)).");
		
		public static bool ShouldFlipTextureYCoords {
			get {
				// The OpenGL family listed here returns false. Every other graphics API returns
				// true.
				switch (SystemInfo.graphicsDeviceType) {
					case UnityEngine.Rendering.GraphicsDeviceType.OpenGLES2:
					case UnityEngine.Rendering.GraphicsDeviceType.OpenGLES3:
					case UnityEngine.Rendering.GraphicsDeviceType.OpenGL2:
					case UnityEngine.Rendering.GraphicsDeviceType.OpenGLCore:
						return false;
					default:
						return true;
				}
			}
		}

        public static Rect ScaleRect(this Rect r, float sx, float sy)
        {
            // Scales both the origin and the size, so the rect also moves unless it starts at the
            // origin.
            return new Rect(r.xMin * sx, r.yMin * sy, r.width * sx, r.height * sy);
        }

        public static T MaxValue<T>(this IEnumerable<T> values, Func<T, IComparable> compareBy) where T : class
        {
            try
            {
                // A replaces the running best only when it compares strictly greater, so on ties
                // the later element wins. An empty sequence makes Aggregate throw, and that is
                // caught to return null.
                return values.Aggregate((a, b) => compareBy(a).CompareTo(compareBy(b)) > 0 ? a : b);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        // Returns an enumerator that loops through inputString lines.
        public static IEnumerable<string> GetLines(this string input)
        {
            // Lines are produced lazily. ReadLine splits on \n, \r or \r\n and leaves out the
            // terminators.
            StringReader sr = new StringReader(input);
            string line = sr.ReadLine();
            while (line != null)
            {
                yield return line;
                line = sr.ReadLine();
            }
        }

        #endregion
    }
}
