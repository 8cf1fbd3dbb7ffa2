/*
 * Static helpers that turn game data into display values. GetGoldIconId picks an icon id from a
 * gold amount by thresholds. The effect helpers read comma-separated strings, where the first
 * field is a key and later fields are parameters. GetListString joins items into a list phrase
 * using connecting text from the game data set's text defines.
 */
using System;
using CrusadersGame.Defs;
using CrusadersGame.Effects;

namespace CrusadersGame
{
	public static class CrusadersUtils
	{
		/// <summary>
		/// Thresholds are checked from largest down, so the first one exceeded wins, and each test
		/// is strictly greater. For example, 5000 exceeds 1000 but not 100000 and gives 1261, while
		/// exactly 1000, zero or a negative amount keeps 1260.
		/// </summary>
		public static int GetGoldIconId(double goldAmount)
		{
			var gIndex = 1260;
			if (goldAmount > 100000000000000)
			{
				gIndex = 1265;
			}
			else if (goldAmount > 100000000000)
			{
				gIndex = 1264;
			}
			else if (goldAmount > 100000000)
			{
				gIndex = 1263;
			}
			else if (goldAmount > 100000)
			{
				gIndex = 1262;
			}
			else if (goldAmount > 1000)
			{
				gIndex = 1261;
			}
			return gIndex;
		}
		
		/// <summary>
		/// The key is the text before the first comma; a string with no comma comes back whole.
		/// </summary>
		public static string EffectKey(this string effectString) {
			return effectString.Split(',')[0];
		}
		
		/// <summary>
		/// paramIndex counts only the fields after the key, so 0 reads split[1]. For "k,5" as int,
		/// index 0 gives 5 and index 1 gives defaultValue. A FormatException also yields
		/// defaultValue.
		/// </summary>
		public static T EffectParam<T>(this string effectString, int paramIndex, T defaultValue = default(T)) {
			string [] split = effectString.Split(',');
			if(split.Length > paramIndex + 1) {
				try{
					return (T)Convert.ChangeType(split[paramIndex + 1], typeof(T));
				} catch(FormatException) {
					return defaultValue;
				}
			} else {
				return defaultValue;
			}
		}
		
		public static string GetKeyAndSetDescriptionParams(this string input, EffectDescription desc) {
			string [] split = input.Split(',');
			// The parameter number advances even when parsing fails, so "k,3,x,7" stores param0=3
			// and param2=7, with no param1.
			for(int i = 1; i < split.Length; i++) {
				try {
					desc.AddData("param" + (i - 1), int.Parse(split[i]));
				} catch(FormatException) {
				}
			}
			return split[0];
		}

		public enum ListType {
			And,
			Or,
		}

		public static string GetListString(string[] items, ListType listType = ListType.And)
		{
			if (items.Length == 0)
			{
				return string.Empty;
			}
			if (items.Length == 1)
			{
				return items[0];
			}
			var andString = "list_and";
			var andEnding = "list_ending";
			if(listType == ListType.Or) {
				andString = "list_or";
				andEnding = "list_or_ending";
			}
			if (items.Length == 2)
			{
				var andText = CrusadersGameDataSet.Instance.GetTextDefineByKey(andString);
				return items[0] + " " + andText + " " + items[1];
			}
			// For ["a","b","c"] this builds "a, b", then appends the ending text with $(item)
			// replaced by "c". Any separator before the last item must come from that text.
			string retVal = items[0];
			for (var i = 1; i < items.Length - 1; i++)
			{
				retVal += ", " + items[i];
			}
			var endingText = CrusadersGameDataSet.Instance.GetTextDefineByKey(andEnding);
			endingText = endingText.Replace("$(item)", items[items.Length - 1]);
			retVal += endingText;
			return retVal;
		}
	}
}
