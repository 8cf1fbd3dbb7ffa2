/*
 * Describes how an effect amount scales with level: a base plus a fixed step per level, a base
 * multiplied by a factor per level, or a constant. Level 1 gives the base amount for all three
 * types. The rounding mode is only stored here; callers apply it through Rounding.
 */
using System;
using System.Collections.Generic;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Effects
{
	public class LevelGrowth
	{
		public enum GrowthType
		{
			Linear,
			Exponential,
			Fixed
		}
		public enum RoundMode
		{
			None,
			Round,
			Floor,
			Ceil,
		}

		private GrowthType growthType;
		private double baseAmount;
		private double growthFactor = 1;
		private RoundMode rounding;

		public LevelGrowth(GrowthType growthType, double baseAmount, double growthFactor, RoundMode roundMode = RoundMode.Round)
		{
			this.growthType = growthType;
			this.baseAmount = baseAmount;
			this.growthFactor = growthFactor;
			this.rounding = roundMode;
		}
		
		public RoundMode Rounding
		{
			get { return rounding; }
		}
		
		public double GetValue(int level)
		{
			switch(growthType)
			{
			case GrowthType.Linear:
				// Base 10, factor 2, level 5: 10 + 4 * 2 = 18.
				return baseAmount + ((level - 1) * growthFactor);
			case GrowthType.Exponential:
				// Base 10, factor 2, level 5: 10 * 2^4 = 160.
				return baseAmount * Math.Pow(growthFactor, (level - 1));
			case GrowthType.Fixed:
				return baseAmount;
			default:
				return 0;
			}
			
		}

		public static LevelGrowth ReadFromDetails(Dictionary<string, object> details, string growthKey, string baseKey, string growthFactorKey, RoundMode roundMode)
		{
			// All three keys must be present or the result is null; an unrecognised type string
			// falls back to Linear.
			if (details.ContainsKey(growthKey) && details.ContainsKey(baseKey) && details.ContainsKey(growthFactorKey))
			{
				string growthTypeStr = details.GetString(growthKey);
				GrowthType growthType = LevelGrowth.GrowthType.Linear;
				switch(growthTypeStr)
				{
				case "exp":
					growthType = LevelGrowth.GrowthType.Exponential;
					break;
				case "linear":
					growthType = LevelGrowth.GrowthType.Linear;
					break;
				case "fixed":
					growthType = LevelGrowth.GrowthType.Fixed;
					break;
				}
				double baseAmount = details.Double(baseKey);
				double growthFactor = 1;
				if (details.ContainsKey(growthFactorKey))
				{
					growthFactor = details.Double(growthFactorKey);
				}
				return new LevelGrowth(growthType, baseAmount: baseAmount, growthFactor: growthFactor, roundMode: roundMode);
			}
			return null;
		}
	}
}
