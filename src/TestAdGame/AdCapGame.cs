 /*
  * Holds the state of the idle-business game: ten business definitions built in the constructor,
  * the shared active upgrade effects, the live Business objects and the cash. Init turns each
  * definition into a Business and hands the list to BusinessDisplay. Each Update lets the
  * businesses earn through the Cash setter and then refreshes the display.
  */
 using System;
 using System.Collections.Generic;
 using UnityGameEngine.Display;

 namespace TestAdGame {
	 public class AdCapGame : Drawable {
		 private List<BusinessDef> buisnessDefs = new List<BusinessDef>();
		 /// <summary>
		 /// Shared by every Business; an upgrade bought by one is read back by every
		 /// Business.UpdateValues through GetEffectValue.
		 /// </summary>
		 UpgradeEffectCollection activeUpgrades = new UpgradeEffectCollection();
		 List<Business> activeBusinesses = new List<Business>();
		 double cash = 0;
		 BusinessDisplay businessDisplay = new BusinessDisplay();
		 Action<double> OnCashChanged;

		public UpgradeEffectCollection ActiveUpgrades {
			 get {
				 return activeUpgrades;
			 }
		 }

		public List<Business> ActiveBusinesses {
			 get {
				 return activeBusinesses;
			 }
		 }

		 public double Cash {
			 get {
				return cash;
			 }
			 // Every assignment, including each payout from Business.Update, fires the callback
			 // and rebuilds the cash label.
			 set {
				 cash = value;
				 CashChanged();
			 }
		 }

		 Drawable cashText = new Drawable();
		 public AdCapGame() {
			 BusinessDef newDef = new BusinessDef();
			 // Arguments follow SetValues: id, name, base cost, base revenue, base time, cost
			 // coefficient, revenue coefficient.
			 newDef.SetValues(1, "Lemonade Stand", 3.738, 1, .6, 1.07, 2);
			 buisnessDefs.Add(newDef);
			 newDef = new BusinessDef();
			 newDef.SetValues(2, "Newspaper Delivery", 60, 60, 3, 1.15, 2);
			 buisnessDefs.Add(newDef);
			 newDef = new BusinessDef();
			 newDef.SetValues(3, "Car Wash", 720, 540, 6, 1.14, 2);
			 buisnessDefs.Add(newDef);
			 newDef = new BusinessDef();
			 newDef.SetValues(4, "Pizza Delivery", 8640, 4320, 12, 1.13, 2);
			 buisnessDefs.Add(newDef);
			 newDef = new BusinessDef();
			 newDef.SetValues(5, "Donut Shop", 103680, 51840, 24, 1.12, 2);
			 buisnessDefs.Add(newDef);
			 newDef = new BusinessDef();
			 newDef.SetValues(6, "Shrimp Boat", 1244160, 622080, 96, 1.11, 2);
			 buisnessDefs.Add(newDef);
			 newDef = new BusinessDef();
			 newDef.SetValues(7, "Hockey Team", 14929920, 7464960, 384, 1.1, 2);
			 buisnessDefs.Add(newDef);
			 newDef = new BusinessDef();
			 newDef.SetValues(8, "Movie Studio", 179159040, 89579520, 1536, 1.09, 2);
			 buisnessDefs.Add(newDef);
			 newDef = new BusinessDef();
			 newDef.SetValues(9, "Bank", 2149908480, 1074954240, 6144, 1.08, 2);
			 buisnessDefs.Add(newDef);
			 newDef = new BusinessDef();
			 newDef.SetValues(10, "Oil Company", 25798901760, 29668737024, 36864, 1.07, 2);
			 buisnessDefs.Add(newDef);

			 addChild(cashText);
			 addChild(businessDisplay);
			 businessDisplay.Y = 30;
		 }

		 public void Init() {
			 // A fresh list, so Init replaces any businesses from an earlier call; each Business
			 // reads activeUpgrades in its constructor.
			 activeBusinesses = new List<Business>();
			for (int i = 0; i < buisnessDefs.Count; i++) {
				 activeBusinesses.Add(new Business(this, buisnessDefs[i]));
			 }
			 businessDisplay.Init(activeBusinesses);
		 }

		 public void Show(Drawable parentClip) {
			 parentClip.addChild(this);
		 }

		 public void Update(float timeElapsed) {
			for (int i = 0; i < activeBusinesses.Count; i++) {
				 activeBusinesses[i].Update(timeElapsed);
			}
			 businessDisplay.Update(timeElapsed);
		 }

		 void CashChanged() {
			 if (OnCashChanged != null) {
				 OnCashChanged(cash);
			 }
			 cashText.SetText(""+ cash, "Verdana12", "left", 1);
		 }
	 }
 }
