/*
 * Finds which parameter of an effect key definition a placeholder in a comma-separated effect
 * string fills, so that placeholder can later be replaced by a level-scaled value.
 * TryGetEffectLevelInfo is the only way to build one. GetEffectString asks the growth curve for a
 * rounded value at the source's level, converts it to the parameter's type and substitutes it into
 * the string.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Effects
{
	public class EffectStringLevelingParamInfo
	{
		private string baseEffectString;
		private EffectKeyDef effectDef;
		private string replacementKey;
		private EffectKeyDef.EffectKeyParam effectParam;

		private EffectStringLevelingParamInfo(string baseEffectString, string replacementKey, EffectKeyDef.EffectKeyParam effectParam)
		{
			this.baseEffectString = baseEffectString;
			this.replacementKey = replacementKey;
			this.effectParam = effectParam;

			this.effectDef = CrusadersGameDataSet.Instance.GetEffectKeyDefByKey(baseEffectString.EffectKey());
		}
		
		public string BaseEffectString
		{
			get { return baseEffectString; }
		}
		
		public EffectKeyDef EffectDef
		{
			get { return effectDef; }
		}
		
		public string ReplacementKey
		{
			get { return replacementKey; }
		}
		
		public EffectKeyDef.EffectKeyParam EffectKeyParam
		{
			get { return effectParam; }
		}
		
		public object GetValueAsParamObject(IEffectLevelSource source, LevelGrowth growth, ActiveCampaignData acd)
		{
			return effectParam.Type.TypedValue(growth.GetRoundedValueAtLevel(source, acd));
		}
		
		public string GetEffectString(IEffectLevelSource source, LevelGrowth growth, ActiveCampaignData acd)
		{
			// Every occurrence of the key is replaced; an Int parameter whose rounded value is
			// 12.0 is inserted as "12".
			return this.baseEffectString.Replace(this.replacementKey, "" + this.GetValueAsParamObject(source, growth, acd));
		}
		
		public static EffectStringLevelingParamInfo TryGetEffectLevelInfo(string baseEffectString, string replacementKey)
		{
			// A plain substring test; a key found only inside a longer token passes here but fails
			// the exact match below and yields null.
			if (!(baseEffectString.Contains(replacementKey)))
			{
				return null;
			}
			var split = baseEffectString.Split(',');
			var overallKey = split[0];
			var def = CrusadersGameDataSet.Instance.GetEffectKeyDefByKey(overallKey);
			int paramNumber = -1;
			for(int i = 0; i < split.Length; ++i)
			{
				if (split[i] == replacementKey)
				{
					// Element 0 is the effect key itself, so in "key,$(level_amount),3" the match
					// at index 1 is parameter 0.
					paramNumber = i - 1; // subtract one because we begin at effect key
					break;
				}
			}
			// Placeholders beyond the definition's parameter list, or filling a list parameter,
			// are rejected.
			if (paramNumber != -1 && (paramNumber >= 0 && paramNumber < def.EffectParams.Count))
			{
				var param = def.EffectParams[paramNumber];
				if (!(param.IsList))
				{
					return new EffectStringLevelingParamInfo(baseEffectString, replacementKey, param);
				}
			}
			return null;
		}
		
	}
}
