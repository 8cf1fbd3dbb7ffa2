/*
 * Holds one hero's level-up quote: cost, target level, affordability, and the stat gains from
 * buying the levels.
 */
namespace CrusadersGame
{
	public class LevelUpProperties
	{
		public readonly CrusadersGame.GameScreen.Hero Hero;
		public double Cost;
		public double NextLevelCost;
		public int NumLevels;
		public int FinalLevel;
		public bool CanAfford;
		public double ClickDamageIncrease;
		public double BaseClickDamageIncrease;
		public double DPSIncrease;
		public double BaseDPSIncrease;
		public double HPIncrease;
		/// <summary>
		/// Starting at -1 with the flag true, a new instance starts out needing an advanced-stats
		/// update.
		/// </summary>
		public int LastAdvancedStatsNumLevels = -1;
		public int LastAdvancedStatsFinalLevel = -1;
		public bool NeedsAdvancedStatsUpdate = true;

		public LevelUpProperties(CrusadersGame.GameScreen.Hero hero)
		{
			Hero = hero;
		}
	}

}
