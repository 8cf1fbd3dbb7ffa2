/*
 * Extensions that turn a growth curve into a parameter value: the level comes from the source, or
 * 1 without one, the curve is evaluated and rounded, then TypedValue casts it.
 */
using System;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Effects
{
	public static class HelperExtensions
	{
		public static double RoundedValue(this LevelGrowth.RoundMode roundMode, double value)
		{
			switch(roundMode)
			{
			case LevelGrowth.RoundMode.Round:
				// Math.Round defaults to round-half-to-even, so 2.5 becomes 2 and 3.5 becomes 4.
				return Math.Round(value);
			case LevelGrowth.RoundMode.Floor:
				return Math.Floor(value);
			case LevelGrowth.RoundMode.Ceil:
				return Math.Ceiling(value);
			case LevelGrowth.RoundMode.None:
			default:
				return value;
			}
		}
		
		public static object TypedValue(this EffectKeyDef.ParamType paramType, double value)
		{
			switch(paramType)
			{
			case EffectKeyDef.ParamType.Int:
				// The cast truncates toward zero, e.g. 7.9 becomes 7.
				return (int)value;
			case EffectKeyDef.ParamType.String:
				return string.Empty + value;
			case EffectKeyDef.ParamType.Double:
			default:
				return value;
			}
		}
		
		public static double GetRoundedValueAtLevel(this LevelGrowth levelGrowth, IEffectLevelSource source, ActiveCampaignData acd)
		{
			if (levelGrowth == null)
			{
				// A missing growth curve yields 0 instead of throwing.
				return 0;
			}
			int level = 1;
			if (source != null)
			{
				level = source.GetEffectLevel(acd);
			}
			return levelGrowth.Rounding.RoundedValue(levelGrowth.GetValue(level));
		}
	}
}
