/*
 * Static helpers shared across the game: dictionary lookups, copies and a hand-built JSON writer;
 * parsing and formatting of large numbers with letter suffixes; countdown and duration text;
 * random numbers; Unity rect, colour and matrix helpers; epoch and date conversions; and small
 * collection and delegate extensions. The `symbols` table links the number helpers: the parser and
 * both formatters read it, and `FormatBigNumber` fills the parallel `divisors` cache from it on
 * first use. `FormatTime2` reads the unit words that `SetTimeStrings` can replace, so call it
 * before formatting to change them. All random helpers draw from one `System.Random`.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityGameEngine.Utilities
{
	public static class Utils
	{
        /// <summary>
        /// One generator created with the class and shared by GetRandom, RandomDouble,
        /// BoxMullerRandomNormal, Shuffle and GetRandomElement.
        /// </summary>
        private static System.Random random = new System.Random();

        public static float PI { get { return (float)Math.PI; } }

		/// <summary>
		/// Returns the key of the first entry, in dictionary enumeration order, whose value is the
		/// same reference as val. With V constrained to class, == here is reference equality and
		/// ignores any overloaded operator. If nothing matches, default(K) is returned.
		/// </summary>
		public static K FirstIndexOf<K, V>(this Dictionary<K, V> dict, V val) where V : class
		{
			return FirstIndexOf(dict, val, default(K), false);
		}

		public static K FirstIndexOf<K, V>(this Dictionary<K, V> dict, V val, K notFound) where V : class
		{
			return FirstIndexOf(dict, val, notFound, true);
		}

		/// <summary>
		/// When useNotFound is false the notFound argument is ignored and default(K) is the miss
		/// result, which is how the one-argument overload differs from the two-argument one.
		/// </summary>
		public static K FirstIndexOf<K, V>(Dictionary<K, V> dict, V val, K notFound, bool useNotFound) where V : class
		{
			foreach (var pair in dict)
			{
				if (pair.Value == val)
					return pair.Key;
			}

			if (useNotFound)
				return notFound;

			return default(K);
		}

		/// <summary>
		/// Uses ContainsKey and then the indexer, so the key is looked up twice. A missing key
		/// gives default(V), which for a value type cannot be told apart from a stored default.
		/// </summary>
		public static V GetValueOrDefault<K, V>(this Dictionary<K, V> dict, K key)
		{
			if (dict.ContainsKey(key))
			{
				return dict[key];
			}

			return default(V);
		}

		/// <summary>
		/// Applies map only when the nullable holds a value; otherwise it returns defaultValue
		/// without calling map.
		/// </summary>
		public static T MapN<S, T>(this S? val, Func<S, T> map, T defaultValue = default(T)) where S : struct
		{
			if (val.HasValue)
				return map(val.Value);

			return defaultValue;
		}

		/// <summary>
		/// Reference-type counterpart of MapN: a null val gives defaultValue.
		/// </summary>
		public static T Map<S, T>(this S val, Func<S, T> map, T defaultValue = default(T)) where S : class where T : class
		{
			if (val != null)
				return map(val);

			return defaultValue;
		}

		/// <summary>
		/// Strings are quoted, nested Dictionary&lt;string, object&gt; values recurse, booleans and
		/// null are written as JSON literals, and anything else is written with its ToString().
		/// </summary>
		public static string ToJSONString<K>(this Dictionary<K, object> dict)
		{
			// Built by plain string concatenation. Keys are written with ToString() and no
			// escaping, so they are used exactly as they are.
			string result = "{";
			foreach (var key in dict.Keys)
			{
				result += "\"" + key.ToString() + "\":";
				// The string test comes first, so a string value is always quoted and never falls
				// through to the ToString() branch.
				if ((dict[key] as string) != null)
				{
					// Backslash is escaped first; if it came later, the backslashes added for
					// quotes and control characters would be doubled again.
					result += "\"" + ((string)dict[key]).Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t") + "\"";
				}
				else if ((dict[key] as Dictionary<string, object>) != null)
				{
					// Only Dictionary<string, object> recurses. Other dictionary types and lists
					// reach the final branch and are written with ToString().
					result += (dict[key] as Dictionary<string, object>).ToJSONString();
				}
				else if (dict[key] == null)
				{
					result += "null";
				}
				else if (dict[key] is bool)
				{
					result += (bool)dict[key] ? "true" : "false";
				}
				else
				{
					// Numbers and all other values use their default ToString(), with no quoting.
					result += dict[key];
				}
				result += ",";
			}
			// Removes the trailing comma only when there was at least one entry, so an empty
			// dictionary gives "{}".
			if (dict.Count > 0)
				result = result.Substring(0, result.Length - 1);
			result += "}";

			return result;
		}
		
		public static long GetTimer()
		{
			// Local wall-clock time in milliseconds, counted from DateTime's zero point rather
			// than from the Unix epoch.
			return DateTime.Now.Ticks / (long)TimeSpan.TicksPerMillisecond;
		}

		/// <summary>
		/// GetTimer divided by 1000, giving whole seconds, narrowed to uint.
		/// </summary>
		public static uint NowTime()
		{
			return (uint)(GetTimer() / 1000);
		}

		/// <summary>
		/// Group 1 is the integer part with commas, group 2 is the fraction digits after an
		/// optional dot, and group 3 is everything else, which is treated as the suffix.
		/// </summary>
		static System.Text.RegularExpressions.Regex BigNumberRegex = new System.Text.RegularExpressions.Regex(@"([\d,]*)\.?(\d*)(.*)");

		/// <summary>
		/// Example: "12,345K" gives left 12345 and right 0, so (12345) * 1000 = 12,345,000.
		/// Without a suffix, IndexOf returns -1 and the multiplier is 1000^0 = 1, so "250" gives
		/// 250.
		/// </summary>
		public static double ParseBigNumberString(string number)
		{
			var match = BigNumberRegex.Match(number);

			var symbolIndex = 0;
			var left = 0.0;
			var right = 0.0;
			// Input containing e or E bypasses the regex and goes straight to double.Parse with
			// the current culture, so "1.5e6" gives 1,500,000.
			if (number.Contains('e') || number.Contains('E'))
			{
				return double.Parse(number);
			}
			else if (match.Success)
			{	
				var symbol = match.Groups[3].Value;
				// The suffix is matched case-sensitively against symbols, so "t" and "T" give
				// different magnitudes. A suffix that is not in the table gives -1, which makes
				// the multiplier 1.
				symbolIndex = Array.IndexOf(symbols, symbol);
				if (match.Groups[1].Value != null)
				{
					// Commas are removed before parsing. If group 1 is empty (for example ".5K"),
					// double.Parse receives an empty string and throws.
					left = double.Parse(match.Groups[1].Value.Replace(",", string.Empty), System.Globalization.CultureInfo.InvariantCulture);
				}
				else
				{
					left = 0;
				}
				// Turns the fraction digits into a fraction. For "1.25M", group 2 is "25", so 25 /
				// 10^2 = 0.25; M is index 1, so 1.25 * 1000^2 = 1,250,000.
				right = match.Groups[2].Value != string.Empty ? double.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) / Math.Pow(10.0, match.Groups[2].Value.Length) : 0;
			}
			return ((left + right) * Math.Pow(1000.0, symbolIndex + 1));
		}

		public static string FormatCountdown(float timeRemaining, bool padHours = true)
		{
			// Fractional seconds are truncated. With 3725: hours = 1, 3725 - 3600 = 125, min = 2,
			// sec = 5, giving "01:02:05", or "1:02:05" when padHours is false.
			var timeSeconds = (int)timeRemaining;
			var hours = timeSeconds / ( 60 * 60);
			timeSeconds -= (hours * 60 * 60);
			var min = timeSeconds / 60;
			timeSeconds -= (min * 60);
			var sec = timeSeconds;

			var hoursSt = hours > 0 ? hours + ":" : string.Empty;
			if (padHours && hours > 0 && hours < 10)
				hoursSt = "0" + hoursSt;

			var minuteString = string.Empty;
			// Minutes are shown whenever hours are, even when they are zero, so 3605 gives
			// "01:00:05". Below one hour, 65 gives "01:05" and 5 gives "05".
			if (hours > 0 || min > 0)
			{
				minuteString = min + ":";
				if (min < 10)
					minuteString = "0" + minuteString;
			}

			var secondsString = sec + string.Empty;
			if (sec < 10)
				secondsString = "0" + secondsString;

			return hoursSt + minuteString + secondsString;
		}

		public static string FormatFixedSizeCountdown(float timeRemaining)
		{
			// Always prints HH:MM:SS, so 45 gives "00:00:45". Hours of 100 or more simply take
			// more digits.
			var timeSeconds = (int)timeRemaining;
			var hours = timeSeconds / ( 60 * 60);
			timeSeconds -= (hours * 60 * 60);
			var min = timeSeconds / 60;
			timeSeconds -= (min * 60);
			var sec = timeSeconds;

			var final = (hours < 10 ? "0" : string.Empty) + hours + ":" +
						(min < 10 ? "0" : string.Empty) + min + ":" + (sec < 10 ? "0" : string.Empty) + sec;
			return final;
		}

		public static string FormatTime(long seconds, bool show_seconds = true, bool abrv = false)
		{
			// show_seconds picks the finest unit shown. The long is narrowed to int before
			// FormatTime2.
			return FormatTime2((int)seconds, show_seconds ? TimeResolution.Seconds : TimeResolution.Minutes, abrv);
		}

		/// <summary>
		/// Default unit words read by FormatTime2 on every call. Singular and plural forms are
		/// padded with spaces there; abbreviations are used without spaces.
		/// </summary>
		static string day = "day";
		static string hour = "hour";
		static string minute = "minute";
		static string second = "second";

		static string dayPlur = "days";
		static string hourPlur = "hours";
		static string minutePlur = "minutes";
		static string secondPlur = "seconds";

		static string dayAbr = "d";
		static string hourAbr = "h";
		static string minuteAbr = "m";
		static string secondAbr = "s";

		/// <summary>
		/// Replaces all twelve unit words together. Each one takes effect on the next FormatTime2
		/// call.
		/// </summary>
		public static void SetTimeStrings(
			string dayParam, string hourParam, string minuteParam, string secondParam,
			string dayPlurParam, string hourPlurParam, string minutePlurParam, string secondPlurParam,
			string dayAbrParam, string hourAbrParam, string minuteAbrParam, string secondAbrParam
		)
		{
			day = dayParam;
			hour = hourParam;
			minute = minuteParam;
			second = secondParam;

			dayPlur = dayPlurParam;
			hourPlur = hourPlurParam;
			minutePlur = minutePlurParam;
			secondPlur = secondPlurParam;

			dayAbr = dayAbrParam;
			hourAbr = hourAbrParam;
			minuteAbr = minuteAbrParam;
			secondAbr = secondAbrParam;
		}

		/// <summary>
		/// The declaration order matters: FormatTime2 tests maxRes &gt;= unit, so each value
		/// includes itself and every coarser unit. For example, Minutes shows days, hours and
		/// minutes but not seconds.
		/// </summary>
		public enum TimeResolution
		{
			Days,
			Hours,
			Minutes,
			Seconds
		}

		public static string FormatTime2(this int timeInSeconds, TimeResolution maxRes = TimeResolution.Seconds,
			bool useAbbreviations = false, int? maxDivisions = null)
		{
			// Splits the input into days, hours, minutes and seconds by flooring. For 90061: 1
			// day, remainder 3661, then 1 hour, 1 minute, 1 second. Negative input floors to -1
			// day, and only the positive remainder is printed.
			int days = (int)Math.Floor(timeInSeconds / (24.0 * 60.0 * 60.0));
			int remainder_time = timeInSeconds - (days * 60 * 60 * 24);
			int hours = (int)Math.Floor(remainder_time / (60.0 * 60.0));
			remainder_time -= (hours * 60 * 60);
			int mins = (int)Math.Floor(remainder_time / 60.0);
			remainder_time -= (mins * 60);
			int secs = remainder_time;

			// First holds the singular form and Second the plural. Exactly 1 picks the singular,
			// so 90061 gives "1 day 1 hour 1 minute 1 second", or "1d1h1m1s" with abbreviations.
			var dayTimeUnit = useAbbreviations? new Pair<string, string>(dayAbr, dayAbr): new Pair<string, string>(" " + day + " ", " " + dayPlur + " ");
			var hourTimeUnit = useAbbreviations? new Pair<string, string>(hourAbr, hourAbr): new Pair<string, string>(" " + hour+ " ", " " + hourPlur + " ");
			var minuteTimeUnit = useAbbreviations? new Pair<string, string>(minuteAbr, minuteAbr): new Pair<string, string>(" " + minute + " ", " " + minutePlur + " ");
			var secondTimeUnit = useAbbreviations? new Pair<string, string>(secondAbr, secondAbr): new Pair<string, string>(" " + second + " ", " " + secondPlur + " ");

			// Zero units are skipped and do not count against maxDivisions. With a limit of 2, one
			// day plus five minutes still gives "1 day 5 minutes", and an input of 0 gives an
			// empty string.
			int divisionsFilled = 0;
			string output = string.Empty;
			if (days > 0 && maxRes >= TimeResolution.Days)
			{
				if (!maxDivisions.HasValue || divisionsFilled < maxDivisions.Value)
				{
					output += days + (days == 1 ? dayTimeUnit.First : dayTimeUnit.Second);
					divisionsFilled++;
				}
			}
			if (hours > 0 && maxRes >= TimeResolution.Hours)
			{
				if (!maxDivisions.HasValue || divisionsFilled < maxDivisions.Value)
				{
					output += hours + (hours == 1 ? hourTimeUnit.First : hourTimeUnit.Second);
					divisionsFilled++;
				}
			}
			if (mins > 0 && maxRes >= TimeResolution.Minutes)
			{
				if (!maxDivisions.HasValue || divisionsFilled < maxDivisions.Value)
				{
					output += mins + (mins == 1 ? minuteTimeUnit.First : minuteTimeUnit.Second);
					divisionsFilled++;
				}
			}
			if (secs > 0 && maxRes >= TimeResolution.Seconds)
			{
				if (!maxDivisions.HasValue || divisionsFilled < maxDivisions.Value)
				{
					output += secs + (secs == 1 ? secondTimeUnit.First : secondTimeUnit.Second);
					divisionsFilled++;
				}
			}

			// Trim removes the space left after the last full-word unit.
			return output.Trim();
		}

		/// <summary>
		/// Deep copy of nested JSON-like data. Dictionaries and List&lt;object&gt; values go
		/// through CopyObject(object). Entries whose value is null are dropped from the copy rather
		/// than kept.
		/// </summary>
		public static Dictionary<string, object> CopyObject(Dictionary<string, object> dictionary)
		{
			Dictionary<string, object> result = new Dictionary<string, object>();
			foreach (var key in dictionary.Keys)
			{
				// The value is typed as object, so this calls the dispatching overload below, not
				// this one.
				var copy = CopyObject(dictionary[key]);

				if (copy != null)
				{
					result.Add(key, copy);
				}
			}

			return result;
		}

		public static object CopyObject(this object obj)
		{
			object result = null;
			if (obj is Dictionary<string, object>)
			{
                result = CopyObject((Dictionary<string, object>)obj);
            }
			else if (obj is List<object>)
			{
				// The static type is List<object>, so overload resolution picks the generic
				// CopyObject<T>(List<T>). That copies only the list, so dictionaries inside it are
				// shared with the original.
				result = CopyObject((List<object>)obj);
			}
			else
			{
				// Strings, numbers and any other objects are returned as the same reference.
				result = obj;
			}

			return result;
		}

		public static List<Dictionary<string, object>> CopyObject(List<Dictionary<string, object>> list)
		{
			List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
			foreach (var obj in list)
			{
                // Each element dictionary is deep-copied through the dictionary overload.
                var copy = CopyObject((Dictionary<string, object>)obj);
                if (copy != null)
                {
                    result.Add(copy);
                }
            }
			return result;
		}

		/// <summary>
		/// Compares element by element with Equals, in order. A null element in the first list
		/// throws NullReferenceException.
		/// </summary>
		public static bool AreEqual<T>(List<T> list, List<T> otherList)
		{
			if (list.Count != otherList.Count)
			{
				return false;
			}
			for (int i = 0; i < list.Count; i++)
			{
				if (!list[i].Equals(otherList[i]))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Shallow copy: a new list that holds the same element references.
		/// </summary>
		public static List<T> CopyObject<T>(List<T> list)
		{
			List<T> result = new List<T>();
			foreach (var obj in list)
			{
				result.Add(obj);
			}
			return result;
		}

        /// <summary>
        /// Suffix table: index i stands for 1000^(i+1), so K is 1000 and M is 1000^2. Both the
        /// parser and the formatters use the index as the exponent, so reordering or inserting
        /// entries changes every value they produce. The 22 entries reach 1000^22.
        /// </summary>
        public static readonly string[] symbols = {
			 "K", "M", "B", 
			"t", "q", "Q", "s", "S",
			"o", "n", "d",
			"U", "D", "T", "Qt", "Qd", "Sd", "St",
			"O", "N",
			"v",
			"c" 

		};

        /// <summary>
        /// When set, FormatBigNumber writes values from 1000 up to 9999 with group separators, and
        /// values from 10000 up in exponent form instead of suffixes.
        /// </summary>
        public static bool ForceScientific = false;

        /// <summary>
        /// Filled lazily from symbols on the first FormatBigNumber call that gets past the
        /// small-number branches; divisors[i] pairs with symbols[i].
        /// </summary>
        private static List<double> divisors = new List<double>();

		public static string FormatBigNumber(this double number, bool round = false)
		{
			// Positive and negative infinity both give "INF".
			if (double.IsInfinity(number))
			{
				return "INF";
			}

			// Fractional values below 100 are truncated, not rounded, to three decimals: 12.34567
			// becomes (int)12345.67 / 1000 = 12.345.
			if (!round && number < 100 && number - (int)number != 0)
			{
				return string.Empty + (int)(number * 1000.0) / 1000.0;
			}

			if (round && number < 100)
			{
				// Math.Round defaults to round-half-to-even, so 2.5 gives "2".
				return Math.Round(number) + string.Empty;
			}

			if (number < 100 && number == Math.Floor(number))
			{
				return number + string.Empty;
			}

			if (!round && number < 1000 && number != Math.Floor(number))
			{
				// Fractional values from 100 to 999 get up to two rounded decimals: 123.456 gives
				// "123.46".
				return number.ToString("###.##");
			}

			if (ForceScientific && number < 10000)
			{
				return number.ToString("#,###");
			}

			if (divisors.Count == 0)
			{
				for (int i = 0; i < symbols.Length; i++)
				{
					divisors.Add(Math.Pow(1000.0, (double)(i + 1)));
				}
			}

			double endmag = number;
			string mag = string.Empty;
			// Searches from the largest divisor down for the biggest one not above the number.
			// Whole numbers from 100 to 999 match none and keep an empty suffix.
			for (int i = divisors.Count - 1; i >= 0; i--)
			{
				if (number >= divisors[i])
				{
					endmag = number / divisors[i];
					mag = symbols[i];
					break;
				}
			}

			// endmag stays at or above 1000 only past the last table entry, or when the number is
			// below 1000.
			if (ForceScientific || endmag >= 1000)
			{
				return number.ToString("#.00e00");
			}

			// Truncates to three significant digits. For 12,345,678: divisor 1000^2 (M), endmag
			// 12.345678, pre "12", precoef = 100 / 10 = 10, (int)123.45678 / 10 = 12.3, giving
			// "12.3M".
			double flnm = Math.Floor(endmag);
			string pre = string.Empty + flnm;
			double precoef = 100 / Math.Pow(10, pre.Length - 1);
			endmag = (int)((endmag * precoef)) / precoef;
			string ret = string.Empty + endmag;
			var s = ret.Replace(".", string.Empty);
			// Pads to three digits: 1500 gives 1.5, then "1.50K"; 20000 gives 20, then "20.0K";
			// 2000 gives 2, then "2.00K".
			if (s.Length == 2)
			{
				if (ret.IndexOf(".") != -1)
				{
					ret += "0";
				}
				else
				{
					ret += ".0";
				}	
			}
			else if (s.Length == 1)
			{
				ret += ".00";
			}

			return ret + mag;
		}



		/// <summary>
		/// Unlike FormatBigNumber, this rounds rather than truncates, and it starts using suffixes
		/// at 10^formattingPower.
		/// </summary>
		public static string FormatBigNumber2(double number, int maxDecimals = 2, int formattingPower = 3)
		{
			var divisor = Math.Pow(10.0, formattingPower);

			var decimals = string.Empty;
			if (maxDecimals > 0)
			{
				decimals = ".";
				for (int i = 0; i < maxDecimals; i++)
					decimals += "0";
			}

			if (number < divisor)
			{
				// Below the divisor, maxDecimals fixes the decimal places: 999.5 with the defaults
				// gives "999.50".
				return number.ToString("#,##0" + decimals);
			}

			// The loop index i means 10^(3i), but the suffix printed is symbols[i - 1], so i = 1
			// prints K.
			int start = formattingPower / 3;
			for (int i = start; i < symbols.Length; i++)
			{
				if (number < Math.Pow(10.0, (i + 1) * 3))
				{
					// The decimal count gives three significant digits: 12,345 scales to 12.345
					// and is written "12.3K"; 1,234,567 scales to 1.234567 and is written "1.23M".
					var scaledNumber = number / Math.Pow(10.0, i * 3);
					decimals = string.Empty;
					if (scaledNumber < Math.Pow(10.0, 2))
					{
						decimals += "0";
					}
					if (scaledNumber < 10)
					{
						decimals += "0";
					}
					return scaledNumber.ToString("##0." + decimals) + symbols[i - 1];
				}
			}

			return number.ToString("0.00e00");
		}

        public static bool IsNumberInvalid(float n)
        {
            // Invalid means infinite or NaN; finite values, including very large ones, pass.
            if (float.IsNegativeInfinity(n) || float.IsPositiveInfinity(n) || float.IsNaN(n))
                return true;
            return false;
        }

		public static bool IsNumberInvalid(double n)
        {
            if (double.IsNegativeInfinity(n) || double.IsPositiveInfinity(n) || double.IsNaN(n))
                return true;
            return false;
        }

        public static double SanitizeNumber(double n)
        {
            // Maps infinities and NaN to 0 and returns finite values unchanged.
            if (double.IsNegativeInfinity(n) || double.IsPositiveInfinity(n) || double.IsNaN(n))
                return 0;
            return n;
        }

		public static string md5(string str)
		{
			// Use input string to calculate MD5 hash
			System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
			// Hashes the UTF-8 bytes of str. The 16-byte digest is written as 32 lowercase hex
			// characters.
			byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(str);
			byte[] hashBytes = md5.ComputeHash(inputBytes);

			// Convert the byte array to hexadecimal string
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			for (int i = 0; i < hashBytes.Length; i++)
			{
				sb.Append(hashBytes[i].ToString("x2"));
			}
			return sb.ToString();
		}

		public static UnityEngine.Matrix4x4 MatrixFromLocalTransform(UnityEngine.Transform t)
		{
			UnityEngine.Matrix4x4 result;
			result = new UnityEngine.Matrix4x4();
			// Uses only the local position, rotation and scale, so parent transforms are not
			// included.
			result.SetTRS(t.localPosition, t.localRotation, t.localScale);
			return result;
		}

		public static string FormatNumber(this int cost)
		{
			// The "#,##0" format rounds to a whole number and uses the current culture's group
			// separator.
			return string.Format("{0:#,##0}", cost);
		}

        public static string FormatNumber(double cost)
        {
            return string.Format("{0:#,##0}", cost);
        }

        public static UnityEngine.Rect TransformRect(this UnityEngine.Rect r, UnityEngine.Matrix4x4 m)
        {
            // Maps all four corners and takes their axis-aligned bounding box, so rotations and
            // flips still give a rect with non-negative size. MultiplyPoint3x4 ignores the
            // projective row of the matrix.
            var p1 = m.MultiplyPoint3x4(new UnityEngine.Vector3(r.xMin, r.yMin, 0));
            var p2 = m.MultiplyPoint3x4(new UnityEngine.Vector3(r.xMax, r.yMin, 0));
            var p3 = m.MultiplyPoint3x4(new UnityEngine.Vector3(r.xMin, r.yMax, 0));
            var p4 = m.MultiplyPoint3x4(new UnityEngine.Vector3(r.xMax, r.yMax, 0));

            // Orders each pair of corners, then the minimum of the two lows and the maximum of the
            // two highs give the full extent along each axis.
            bool r1 = (p1.x < p2.x);
            bool r2 = (p3.x < p4.x);

            float x1 = (r1 ? p1.x : p2.x);
            float x2 = (r1 ? p2.x : p1.x);
            float x3 = (r2 ? p3.x : p4.x);
            float x4 = (r2 ? p4.x : p3.x);

            float xMin = (x1 < x3 ? x1 : x3);
            float xMax = (x2 > x4 ? x2 : x4);

            bool r3 = (p1.y < p2.y);
            bool r4 = (p3.y < p4.y);

            float y1 = (r3 ? p1.y : p2.y);
            float y2 = (r3 ? p2.y : p1.y);
            float y3 = (r4 ? p3.y : p4.y);
            float y4 = (r4 ? p4.y : p3.y);

            float yMin = (y1 < y3 ? y1 : y3);
            float yMax = (y2 > y4 ? y2 : y4);

            return new UnityEngine.Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        }

        public static UnityEngine.Rect MergeRect(this UnityEngine.Rect r1, UnityEngine.Rect r2)
        {
            // A rect with zero width or height counts as empty, and the other rect is returned
            // unchanged.
            if (r1.width == 0 || r1.height == 0)
                return r2;
            if (r2.width == 0 || r2.height == 0)
                return r1;

            // Returns the smallest rect that covers both.
            float x = Math.Min(r1.x, r2.x);
            float y = Math.Min(r1.y, r2.y);
            return new UnityEngine.Rect(x, y, Math.Max(r1.width + r1.x, r2.width + r2.x) - x, Math.Max(r1.height + r1.y, r2.height + r2.y) - y);
        }

        public static string PluralSuffix(double amount, string suffix = "s")
        {
            // Only exactly 1 drops the suffix, so 0 and 1.5 both get it.
            return amount == 1 ? string.Empty : suffix;
        }

        /// <summary>
        /// digits counts decimals after the leading digit. For 12345 with digits 2: d = 4, 1.2345
        /// rounds to 1.23, then multiplied back gives 12300. The value must be positive, because
        /// Log10 of zero or a negative number is not finite.
        /// </summary>
        public static double RoundSignificant(double value, int digits)
        {
            var d = (int)Math.Floor(Math.Log10(value));
            var factor = Math.Pow(10, d);
            value /= factor;
            value = Math.Round(value, digits);
            value *= factor;

            return value;
        }

        public static double BoxMullerRandomNormal(double m, double s)
        {
            double u1, u2;
            double q, z0, z1;

            Random random = Utils.random;

            // Box-Muller algorithm
            do
            {
                // Polar form: pairs are drawn in the square [-1, 1)² and only points strictly
                // inside the unit circle are kept, so no sine or cosine is needed.
                u1 = 2.0 * random.NextDouble() - 1.0;
                u2 = 2.0 * random.NextDouble() - 1.0;
                q = u1 * u1 + u2 * u2;

            } while (q >= 1.0);

            q = Math.Sqrt(-2.0 * Math.Log(q) / q);
            z0 = u1 * q;
            z1 = u2 * q;

            // Return double in the specified normal distribution
            return (m + z0 * s);
        }

		public static int GetRandom()
		{
			return random.Next();
		}

        public static double RandomDouble()
        {
            return random.NextDouble();
        }

		public static int GetRandom(int min, int max)
		{
			// max is exclusive: GetRandom(0, 3) returns 0, 1 or 2.
			return random.Next(min, max);
		}

        public static bool CompareEqual<TKey, TValue>(this Dictionary<TKey, TValue> dict, Dictionary<TKey, TValue> other)
        {
            // Two nulls are equal; one null and one non-null are not.
            if (dict == null && other != null)
            {
                return false;
            }
            if (dict != null && other == null)
            {
                return false;
            }
            if (dict == null && other == null)
            {
                return true;
            }

            if (dict.Count != other.Count)
            {
                return false;
            }

            // Except compares whole key-value pairs with default equality. Keys are unique within
            // each dictionary, so equal counts with no pair left over means the same contents.
            return dict.Except(other).None();
        }

        public static void Shuffle<T>(List<T> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                // Forward Fisher–Yates: NextDouble is below 1, so index stays within [i, Count -
                // 1], and each element is swapped with a random one at or after it.
                int index = i + (int)(RandomDouble() * (list.Count - i));
                var toSwap = list[index];
                list[index] = list[i];
                list[i] = toSwap;

            }
        }

        /// <summary>
        /// Comparison callback giving -1, 0 or 1. Any NaN makes the difference NaN, which fails
        /// both tests and returns 1.
        /// </summary>
        public static int DoubleSort(double a, double b)
        {
            double difference = a - b;
            if (difference < 0)
            {
                return -1;
            }
            else if (difference == 0)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

		/// <summary>
		/// Removes the braces and records each highlighted span as (start, exclusive end) in the
		/// cleaned string. For "a{bc}d" this gives "abcd" with span (1, 3).
		/// </summary>
		public static Pair<string, List<Pair<int, int>>> GetHighlightString(string text)
		{
			string complete = string.Empty;
			var highlights = new List<Pair<int, int>>();
			int found, last;
			last = 0;
			found = text.IndexOf('{', last);
			while (found != -1)
			{
				var start = found;
				complete += text.Substring(last, start - last);
				found = text.IndexOf('}', found);
				if (found == -1)
				{
					// An unclosed '{' stops the scan, and the rest of the text, including that
					// brace, is copied unchanged.
					last = start;
					break;
				}
				highlights.Add(new Pair<int, int>(complete.Length, complete.Length + (found - (start + 1))));
				complete += text.Substring(start + 1, found - (start + 1));
				last = found + 1;
				found = text.IndexOf('{', last);
			}
			complete += text.Substring(last);

			return new Pair<string, List<Pair<int, int>>>(complete, highlights);
		}

		static System.Text.RegularExpressions.Regex toCamelCaseAll = new System.Text.RegularExpressions.Regex("(^|_).");
		static System.Text.RegularExpressions.Regex toCamelCase = new System.Text.RegularExpressions.Regex("_.");
		public static string ToCamelCase(this string input, bool firstUpper = true)
		{
			var regex = firstUpper ? toCamelCaseAll : toCamelCase;
			// Keeps only the last character of each match, upper-cased, so the underscore is
			// dropped. "my_value" gives "MyValue", or "myValue" with firstUpper false. Other
			// letters keep their case.
			return regex.Replace(input, match => match.Groups[0].Value.Substring(match.Groups[0].Value.Length - 1).ToUpper());
		}

		static System.Text.RegularExpressions.Regex toUnderlineCase = new System.Text.RegularExpressions.Regex("[^A-Z0-9][A-Z0-9]");
		public static string ToUnderlineCase(this string input)
		{
			// Puts an underscore only where a character that is not a capital or digit is followed
			// by one, then lower-cases everything. "myValue" gives "my_value", and runs of
			// capitals stay joined.
			return toUnderlineCase.Replace(input, match => match.Groups[0].Value.Insert(1, "_")).ToLower();
		}

		public static bool ShouldFlipTextureYCoords
		{
			get
			{
				// Returns false only for the OpenGL family listed here; every other graphics API
				// returns true.
				switch (UnityEngine.SystemInfo.graphicsDeviceType)
				{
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

		public static UnityEngine.Rect ClipRect(this UnityEngine.Rect r, UnityEngine.Rect maxBounds)
		{
			// Intersection of the two rects. If they do not overlap, MinMaxRect produces a
			// negative width or height.
			return UnityEngine.Rect.MinMaxRect(
				Math.Max(maxBounds.xMin, r.xMin),
				Math.Max(maxBounds.yMin, r.yMin),
				Math.Min(maxBounds.xMax, r.xMax),
				Math.Min(maxBounds.yMax, r.yMax)
			);
		}

		public static  UnityEngine.Rect ScaleRect(this UnityEngine.Rect r, float sx, float sy)
		{
			// Scales both the position and the size, so the rect also moves relative to the
			// origin.
			return new UnityEngine.Rect(r.xMin* sx, r.yMin * sy, r.width * sx, r.height * sy);
		}

		public static bool IsNumericType(this object o)
		{
			// Type.GetTypeCode reports an enum's underlying type, so boxed enums count as numeric.
			// Char and Boolean do not. A null o throws.
			switch (Type.GetTypeCode(o.GetType()))
			{
				case TypeCode.Byte:
				case TypeCode.SByte:
				case TypeCode.UInt16:
				case TypeCode.UInt32:
				case TypeCode.UInt64:
				case TypeCode.Int16:
				case TypeCode.Int32:
				case TypeCode.Int64:
				case TypeCode.Decimal:
				case TypeCode.Double:
				case TypeCode.Single:
					return true;
				default:
					return false;
			}
		}

		public static bool IsIntegerType(this object o)
		{
			switch (Type.GetTypeCode(o.GetType()))
			{
				case TypeCode.Byte:
				case TypeCode.SByte:
				case TypeCode.UInt16:
				case TypeCode.UInt32:
				case TypeCode.UInt64:
				case TypeCode.Int16:
				case TypeCode.Int32:
				case TypeCode.Int64:
					return true;
				default:
					return false;
			}
		}

		public static IEnumerable<string> GetLines(this string input)
		{
		    // Lazy: StringReader splits on \n, \r or \r\n. Empty input yields nothing, and a
		    // trailing newline does not add an empty last line.
		    var sr = new System.IO.StringReader(input);
		    string line = sr.ReadLine();
		    while (line != null)
		    {
		        yield return line;
		        line = sr.ReadLine();
		    }
		}

		public static UnityEngine.Color HexToColor(string hex)
		{
			// Accepts RRGGBB or RRGGBBAA with an optional "0x" or "#"; alpha is 255 unless exactly
			// eight digits remain. For example, "#FF8000" gives (255, 128, 0, 255). Fewer than six
			// digits throws.
			hex = hex.Replace("0x", string.Empty);
			hex = hex.Replace("#", string.Empty);
			byte a = 0xFF;
			byte r = byte.Parse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
			byte g = byte.Parse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
			byte b = byte.Parse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
			if (hex.Length == 8)
			{
				a = byte.Parse(hex.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
			}
			return new UnityEngine.Color32(r, g, b, a);
		}

		public static UnityEngine.Color CreateColor(int r, int g, int b)
		{
			// Converts 0–255 channels to 0–1; the three-argument Color constructor sets alpha to
			// 1.
			return new UnityEngine.Color(r / 255.0f, g / 255.0f, b / 255.0f);
		}

        public static double ScaleAngleRadians(double radians, double scaleX, double scaleY)
        {
            // Direction of the unit vector at that angle after scaling its axes. For example, 45°
            // with scaleX 2 and scaleY 1 gives atan2(0.707, 1.414), about 26.57°.
            return Math.Atan2(Math.Sin(radians) * scaleY, Math.Cos(radians) * scaleX);
        }

        public static double ScaleAngle(double degrees, double scaleX, double scaleY)
        {
            return ScaleAngleRadians(degrees * Math.PI / 180, scaleX, scaleY) * 180 / Math.PI;
        }

        public static void SaveRenderTexturePNGForDebug(UnityEngine.RenderTexture tex, string filename)
        {
            var texture2d = new UnityEngine.Texture2D(tex.width, tex.height, UnityEngine.TextureFormat.RGBA32, false);
            // ReadPixels reads from the active render texture, so tex is made active first.
            // Afterwards active is set to null, not back to its previous value.
            UnityEngine.RenderTexture.active = tex;
            texture2d.ReadPixels(new UnityEngine.Rect(0, 0, tex.width, tex.height), 0, 0);
            texture2d.Apply();
            UnityEngine.RenderTexture.active = null;
            var bytes = texture2d.EncodeToPNG();
            var stream = System.IO.File.OpenWrite(filename);
            stream.Write(bytes, 0, bytes.Length);
            stream.Dispose();
            UnityEngine.MonoBehaviour.Destroy(texture2d);
        }

        public static List<UnityEngine.GameObject> FindAllGameObjectsOnLayer(int layer)
        {
            var result = new List<UnityEngine.GameObject>();
            // layer is a layer index, not a bit mask. FindObjectsOfType returns only active
            // objects.
            foreach (var go in UnityEngine.MonoBehaviour.FindObjectsOfType<UnityEngine.GameObject>())
            {
                if (go.layer == layer)
                    result.Add(go);
            }
            return result;
        }

		public static float GetRatio(float value, float lower, float upper)
		{
			// Clamps value into the range before dividing: 15 in [10, 20] gives 0.5. An empty or
			// reversed range returns 0 instead of dividing by zero or a negative width.
			if(value < lower)
			{
				value = lower;
			}
			else if (value > upper)
			{
				value = upper;
			}

			if (lower >= upper)
				return 0;

			return UnityEngine.Mathf.Clamp01((value - lower) / (upper - lower));
		}

		public static string FormatTimeAsTimer(int timeSeconds)
		{
			// Hours are fixed at 0, so minutes can exceed 59 and the hour part is always empty.
			// 125 gives "02: 05", with a space after the colon, and 0 gives "00: 00".
			int hours = 0;

			var minutes = timeSeconds / 60;
			var seconds = timeSeconds - (hours * 60 * 60) - (minutes * 60);

			var hoursSt = hours > 0 ? hours + ":" : string.Empty;
			if (hours > 0 && hours < 10)
				hoursSt = "0" + hoursSt;

			var minuteString = minutes > 0 ? minutes + ": " : "00: ";
			if (minutes > 0 && minutes < 10)
				minuteString = "0" + minuteString;

			var secondsString = seconds + string.Empty;
			if (seconds < 10)
				secondsString = "0" + secondsString;

			return hoursSt + minuteString + secondsString;
		}

		public static UnityEngine.Vector2 RotatePoint(this UnityEngine.Vector2 point, float radians)
		{
			float outX = UnityEngine.Mathf.Cos(radians);
			float outY = UnityEngine.Mathf.Sin(radians);

			// Standard 2D rotation about the origin, counter-clockwise for positive radians.
			float x = point.x * outX - point.y * outY;
			float y = point.x * outY + point.y * outX;
			return new UnityEngine.Vector2(x, y);
		}

		public static bool IsValidEmail(this string email)
		{
			// Requires word characters before and after the @, allowing single separators between
			// them, and at least one dot in the domain.
			var reg = new System.Text.RegularExpressions.Regex(@"^\w+([-+.']\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*$");
			return reg.IsMatch(email);
		}

		public static bool ContainsKeys<TKey, TValue>(this Dictionary<TKey, TValue> dict, params TKey[] keys)
		{
			// Returns true only if every key is present, so calling it with no keys returns true.
			foreach(var key in keys)
			{
				if (!dict.ContainsKey(key)) return false;
			}

			return true;
		}

		public static double ConvertFromTimeToEpoch(DateTime time)
		{
			// DateTime subtraction compares raw ticks and ignores Kind, so a local time is
			// measured as if it were UTC.
			return (time - new System.DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
		}

		public static double GetCurrentEpochTime()
		{
			return (System.DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
		}

		public static DateTime GetDateTimeFromEpochTime(this long epochTime)
		{
			// UtcNow minus Now is the negative of the current local offset, so subtracting it
			// turns the UTC result into local time using today's offset. The result has
			// Unspecified kind.
			var utcMinusLocal = DateTime.UtcNow.Subtract(DateTime.Now);
			return new DateTime(1970, 1, 1).AddSeconds(epochTime) - utcMinusLocal;
		}

		public static DateTime ServerDateStringToDateTime(string date)
		{
			// Reads fixed positions in a yyyy-MM-dd HH:mm:ss layout. The separator characters are
			// skipped, anything after the seconds is ignored, and a shorter string throws.
			string year = date.Substring(0, 4);
			string month = date.Substring(5, 2);
			string day = date.Substring(8, 2);

			string hour = date.Substring(11, 2);
			string minute = date.Substring(14, 2);
			string second = date.Substring(17, 2);
			return new DateTime(int.Parse(year), int.Parse(month), int.Parse(day), int.Parse(hour), int.Parse(minute), int.Parse(second));
		}

		public static string DateTimeToFormattedString(this DateTime date)
		{
			string yearString = date.Year.ToString();
			string monthString = MonthPrefix(date.Month);
			string dayString = date.Day.ToString();
			string minuteString = date.Minute.ToString();
			int hour = date.Hour;
			string dayMarker = hour >= 12 ? "pm" : "am";
			// Converts to a 12-hour clock: hour 0 shows as 12 am, 12 as 12 pm and 13 as 1 pm.
			if (hour > 12)
				hour -= 12;
			else if (hour == 0)
				hour = 12;
			if (minuteString.Length < 2)
				minuteString = "0" + minuteString;

			string finalStr = string.Format("{0} {1}, {2} {3}:{4} {5}",
					monthString,
					dayString,
					yearString,
					hour,
					minuteString,
					dayMarker);
			return finalStr;
		}
		private static string MonthPrefix(int month)
		{
			// Month names are mostly three letters, but June, July and Sept are longer. Any value
			// outside 1–12 gives "Mon".
			switch (month)
			{
				case 1:
					return "Jan";
				case 2:
					return "Feb";
				case 3:
					return "Mar";
				case 4:
					return "Apr";
				case 5:
					return "May";
				case 6:
					return "June";
				case 7:
					return "July";
				case 8:
					return "Aug";
				case 9:
					return "Sept";
				case 10:
					return "Oct";
				case 11:
					return "Nov";
				case 12:
					return "Dec";
				default:
					return "Mon";
			}
		}

		public static void Fire(this Action action)
		{
			// The delegate arrives as a parameter, so the null check and the call use the same
			// instance even if an event field is cleared in between.
			if (action != null)
			{
				action();
			}
		}

		public static void Fire<T>(this Action<T> action, T data)
		{
			if (action != null)
			{
				action(data);
			}
		}

		public static void Fire<T1, T2>(this Action<T1, T2> action, T1 data1, T2 data2)
		{
			if (action != null)
			{
				action(data1, data2);
			}
		}

		public static void Fire<T1, T2, T3>(this Action<T1, T2, T3> action, T1 data1, T2 data2, T3 data3)
		{
			if (action != null)
			{
				action(data1, data2, data3);
			}
		}

		public static T MaxValue<T>(this IEnumerable<T> values, Func<T, IComparable> compareBy) where T : class
		{
			try
			{
				// Aggregate throws InvalidOperationException on an empty sequence, and that
				// becomes null. On a tie, b is kept, so the later element wins. Any
				// InvalidOperationException thrown by compareBy is also caught and becomes null.
				return values.Aggregate((a, b) => compareBy(a).CompareTo(compareBy(b)) > 0 ? a : b);
			}
			catch (InvalidOperationException)
			{
				return null;
			}
		}

		public static string FormatBigNumber(this int number)
		{
			// Widens to double and uses the same suffix rules as the double overload.
			return FormatBigNumber((double)number);
		}

		/// <summary>
		/// The MaxValue counterpart: null for an empty sequence; on ties the later element wins.
		/// </summary>
		public static T MinItem<T>(this IEnumerable<T> values, Func<T, IComparable> compareBy) where T : class
		{
			try
			{
				return values.Aggregate((a, b) => compareBy(a).CompareTo(compareBy(b)) < 0 ? a : b);
			}
			catch (InvalidOperationException)
			{
				return null;
			}
		}

		public static IEnumerable<T> ToSingleEnumerable<T>(this T item)
		{
			// Lazy sequence that yields item exactly once, even when it is null.
			yield return item;
		}

		public static bool None<T>(this IEnumerable<T> values)
		{
			return !values.Any();
		}

		public static bool None<T>(this IEnumerable<T> values, Func<T, bool> predicate)
		{
			return !values.Any(predicate);
		}

		public static void ForEach<T>(this IEnumerable<T> values, Action<T> action)
		{
			foreach (T value in values)
				action(value);
		}

		/// <summary>
		/// Throws on an empty list, as indexing it would.
		/// </summary>
		public static T GetRandomElement<T>(this IList<T> list)
		{
			// GetRandom's upper bound is exclusive, so every index from 0 to Count - 1 is equally
			// likely.
			return list[GetRandom(0, list.Count)];
		}

		/// <summary>
		/// Entries already in dict are overwritten.
		/// </summary>
		public static void AddRange<TKey, TValue>(this Dictionary<TKey, TValue> dict, IEnumerable<KeyValuePair<TKey, TValue>> entries)
		{
			foreach (KeyValuePair<TKey, TValue> pair in entries)
				dict[pair.Key] = pair.Value;
		}

		/// <summary>
		/// Copies every entry of other into dict; a null other leaves dict as it is.
		/// </summary>
		public static void SetFrom(this Dictionary<string, object> dict, Dictionary<string, object> other)
		{
			if (other != null)
				dict.AddRange(other);
		}

		public static void RemoveRange<TKey, TValue>(this Dictionary<TKey, TValue> dict, IEnumerable<TKey> keys)
		{
			// Keys that are not present are skipped, because Dictionary.Remove simply returns
			// false.
			foreach (TKey key in keys)
				dict.Remove(key);
		}

		public static void AddRange<T>(this HashSet<T> set, IEnumerable<T> items)
		{
			// Duplicates are ignored because UnionWith adds only missing items.
			set.UnionWith(items);
		}

		public static void RemoveRange<T>(this HashSet<T> set, IEnumerable<T> items)
		{
			set.ExceptWith(items);
		}

		public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
		{
			// Putting items into a HashSet makes each membership test constant time. Every
			// occurrence of a matching element is removed, using T's default equality.
			HashSet<T> remove = new HashSet<T>(items);
			list.RemoveAll(remove.Contains);
		}
    }
}
