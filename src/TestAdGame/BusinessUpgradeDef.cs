 using System.Collections.Generic;

 namespace TestAdGame {
	 /// <summary>
	 /// One milestone: its effects apply when its business reaches LevelRequirement. It is linked
	 /// to its neighbours.
	 /// </summary>
	 public class BusinessUpgradeDef {
		 public BusinessUpgradeDef PrevUpgrade;
		public BusinessUpgradeDef NextUpgrade;
		 public int BusinessID = 1;
		 public int LevelRequirement = 10; // the level of the business required to unlock
		 public List<UpgradeEffect> UpgradeEffects = new List<UpgradeEffect>();
	 }
 }
