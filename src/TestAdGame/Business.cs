 /*
  * Tracks one owned business: its level, its cycle time and payout, and the upgrade it is working
  * toward. BeginProduction starts a countdown that Update runs down, adding revenue to the game's
  * Cash each time it passes zero. UpdateValues derives these figures from the definition, the
  * level and the shared upgrade effects.
  */
 using UnityGameEngine.Utilities;

 namespace TestAdGame {
	 public class Business {
		 BusinessDef def;
		 public int Level = 0;
		 double timeToRevenue = 1;
		 double revenue = 1;
		 double revenueTimer = 0;
		 bool AutoProduction = false;
		 AdCapGame parentGame;
		public BusinessUpgradeDef NextUpgrade;
		 public Business(AdCapGame parentGame, BusinessDef def) {
			 this.parentGame = parentGame;
			 this.def = def;
			 UpdateValues();
		 }


		 public BusinessDef Def {
			 get {
				 return def;
			 }
		 }

		 public float ProgressToNextRevenue {
			 get {
				// revenueTimer counts down from timeToRevenue, so this ratio is the share still
				// remaining; with 0.45 left of 0.6, the method returns 1 - 0.75 = 0.25.
				float progress = (float)(revenueTimer / timeToRevenue);
				if(progress > 1) {
					progress = 1;
				}
				if(progress < 0) {
					progress = 0;
				}
				 return 1- progress;
			 }
		 }

		 public float ProgressToNextUpdate {
			 get {
				 int prevLevel = 0;
				 int currentLevel = 0;
				 if(NextUpgrade != null) {
					currentLevel = NextUpgrade.LevelRequirement;
					if(NextUpgrade.PrevUpgrade != null) {
						 prevLevel = NextUpgrade.PrevUpgrade.LevelRequirement;
					}
				 }
				else {
					 return 1;
				 }

				if (Level == prevLevel) {
					 return 0;
				 }

				 // Progress between the previous and next upgrade levels: at Level 30, with
				 // upgrades at 25 and 50, this is 5 / 25 = 0.2.
				 return (float)(this.Level - prevLevel) / (float)(currentLevel - prevLevel);

			 }
		 }

		 public double NextLevelCost {
			 get {
				 return def.GetLevelUpCost(this.Level + 1);
			 }
		 }

		 public void LevelUp() {
			 Level++;
			 // Checked before UpdateValues, which moves NextUpgrade past this level. The new
			 // effects are then already counted in the speed it computes, and in every other
			 // business's, as they may reach the global speed or another business.
			 if(NextUpgrade != null && NextUpgrade.LevelRequirement == this.Level) {
				 parentGame.ActiveUpgrades.AddEffects(NextUpgrade.UpgradeEffects);
				 foreach (Business business in parentGame.ActiveBusinesses) {
					 business.UpdateValues();
				 }
			 }
			 UpdateValues();
		 }

		 public void UpdateNextUpgrade() {
			for (int i = 0; i < def.Upgrades.Count; i++) {
				 if (def.Upgrades[i].LevelRequirement > Level) {
					 NextUpgrade = def.Upgrades[i];
					 break;
				 }
			 }
		 }

		 public void UpdateValues() {
			 double globalMultiplier = parentGame.ActiveUpgrades.GetEffectValue("global_speed_multiplier", 1);
			 double businessMultiplier = parentGame.ActiveUpgrades.GetEffectValue("speed_multiplier_business_id_" + def.ID, 1);
			 // Multipliers shorten the cycle: two doubling effects on this business give 4, so a
			 // base time of .6 becomes .15.
			 timeToRevenue = def.BaseTime / (globalMultiplier * businessMultiplier);
			double tempAutoProduction = parentGame.ActiveUpgrades.GetEffectValue("auto_production_business_id_" + def.ID, 0);
			 AutoProduction = tempAutoProduction > 0;
			 // Revenue grows linearly with level, so a business at level 0 pays nothing.
			 revenue = def.BaseRevenue * Level;
			 UpdateNextUpgrade();
		 }

		 public void Update(float timeElapsed) {
			 if (revenueTimer > 0) {
				 revenueTimer -= timeElapsed;
				 // One long step can cover several cycles: with timeToRevenue 0.6, 0.1 left and
				 // 1.4 elapsed, auto production pays three times and leaves 0.5.
				 while (revenueTimer < 0) {
					 parentGame.Cash = parentGame.Cash + revenue;
					 if (AutoProduction) {
						 revenueTimer += timeToRevenue;
					 }
					 else {
						 revenueTimer = 0;
					 }
				 }
			 }
		 }

		 public void BeginProduction() {
			 // Adds one full cycle to the countdown; Update only counts down while revenueTimer is
			 // above 0.
			 revenueTimer += timeToRevenue;
		 }
	 }
 }
