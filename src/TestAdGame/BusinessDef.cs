 /*
  * Describes one kind of business: base cost, revenue and cycle time, level-keyed curves that
  * scale cost and revenue, and the upgrades it unlocks. SetValues fills all of these in one call,
  * replacing the curves and adding six linked upgrades. GetCurveValue turns a curve and a level
  * into a value by compounding multipliers.
  */
 using System;
 using System.Collections.Generic;

 namespace TestAdGame {

	 public class BusinessDef {
		 public int ID;
		 public string Name = string.Empty;
		 public double BaseCost = 3.738;
		 public double BaseRevenue = 1;
		 public double BaseTime = 1;
		 private Dictionary<int, double> CostCurves = new Dictionary<int, double>() {
					{ 1, 1.07},
			};
		 private Dictionary<int, double> RevenueCurves = new Dictionary<int, double>() {
					{ 1, 2},
			};

		 public List<BusinessUpgradeDef> Upgrades = new List<BusinessUpgradeDef>();

		 public BusinessDef() {
		 }

		 /// <summary>
		 /// With the single key at 1 that SetValues sets, cost at level L is BaseCost times the
		 /// coefficient to the power L - 1; level 2 of a 3.738 base at 1.07 costs about 4.00.
		 /// </summary>
		 public double GetLevelUpCost(int level) {
			 return GetCurveValue(CostCurves, level, BaseCost);
		 }

		 public double GetRevenueAtLevel(int level) {
			 return GetCurveValue(RevenueCurves, level, BaseRevenue);
		 }

		 public double GetCurveValue(Dictionary<int, double> curve, int index, double baseValue) {
			 List<int> keys = new List<int>(curve.Keys);
			 keys.Sort();
			 double ret = baseValue;
			 for (int i = 0; i < keys.Count; i++) {
				 // An index below the first key leaves baseValue unchanged.
				 if (keys[i] > index) {
					 break;
				 }

				 double multiplier = curve[keys[i]];

				 // Each key's multiplier applies once per level, from that key up to the next key
				 // or to index, whichever comes first; for keys 1 and 10 with index 12, the first
				 // applies 9 times and the second 2.
				 int countInSegment = i == keys.Count - 1 || index < keys[i + 1] ? index - keys[i] : keys[i + 1] - keys[i];
				 ret *= Math.Pow(multiplier, countInSegment);
			 }

			 return ret;
		 }

		 public void ReadData(Dictionary<string, object> data) {
		 }

	public void SetValues(int id, string name, double baseCost, double baseRevenue, double baseTime, double costCoefficient, double revenueCoefficient) {
			 ID = id;
			 Name = name;
			 BaseRevenue = baseRevenue;
			 BaseTime = baseTime;
			 BaseCost = baseCost;
			 CostCurves = new Dictionary<int, double>() {
					{ 1, costCoefficient},
			};
			 RevenueCurves = new Dictionary<int, double>() {
					{ 1, revenueCoefficient},
			};
			List<int> levelRequirements = new List<int> {
				25,50,100,300,400,800
			};

			for (int i = 0; i < levelRequirements.Count; i++) {
				 BusinessUpgradeDef upgrade = new BusinessUpgradeDef();
				 upgrade.BusinessID = this.ID;
				 upgrade.LevelRequirement = levelRequirements[i];
				 upgrade.UpgradeEffects.Add(new UpgradeEffect());
				 upgrade.UpgradeEffects[0].EffectKey = "speed_multiplier_business_id_" + ID;
				 upgrade.UpgradeEffects[0].EffectValue = 2;
				 upgrade.UpgradeEffects[0].Combine = UpgradeEffect.CombineType.Multiplicative;
				 Upgrades.Add(upgrade);
			 }

			// Only the first upgrade, at level 25, also turns on auto production, through an
			// additive effect of 1.
			Upgrades[0].UpgradeEffects.Add(new UpgradeEffect());
			 Upgrades[0].UpgradeEffects[1].EffectKey = "auto_production_business_id_" + ID;
			 Upgrades[0].UpgradeEffects[1].EffectValue = 1;
			 Upgrades[0].UpgradeEffects[1].Combine = UpgradeEffect.CombineType.Additive;

			 // Links each upgrade to its neighbours; Business.ProgressToNextUpdate reads
			 // PrevUpgrade to find where progress starts.
			 for (int i = 0; i < Upgrades.Count; i++) {
				 if(i > 0) {
					 Upgrades[i].PrevUpgrade = Upgrades[i - 1];
				 }
				 if(i < Upgrades.Count - 1) {
					 Upgrades[i].NextUpgrade = Upgrades[i + 1];
				 }
			 }
		 }
	 }
 }
