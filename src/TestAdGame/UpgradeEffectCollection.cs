 /*
  * Groups active upgrade effects by key and folds them into one value on request, so each business
  * can read its multipliers by name.
  */
 using System.Collections.Generic;

 namespace TestAdGame {
	 public class UpgradeEffectCollection {
		 Dictionary<string, List<UpgradeEffect>> EffectsByKey = new Dictionary<string, List<UpgradeEffect>>();
		 public UpgradeEffectCollection() {
		 }

		 public void AddEffects(List<UpgradeEffect> upgradeEffects) {
			foreach(UpgradeEffect effect in upgradeEffects) {
				 AddEffect(effect);
			 }
		 }

		 public void AddEffect(UpgradeEffect effect) {
			 List<UpgradeEffect> tempList = null;
			 if (!EffectsByKey.ContainsKey(effect.EffectKey)) {
				 tempList = new List<UpgradeEffect>();
				 EffectsByKey.Add(effect.EffectKey, tempList);
			 }
			 // Each add stores the effect again, so adding the same effect twice counts it twice.
			 EffectsByKey[effect.EffectKey].Add(effect);
		 }

		 public void RemoveEffect(UpgradeEffect effect) {
			 if(EffectsByKey.ContainsKey(effect.EffectKey)) {
				 EffectsByKey[effect.EffectKey].Remove(effect);
			 }
		 }

		 public double GetEffectValue(string key, double baseValue) {
			 double ret = baseValue;
			 if(EffectsByKey.ContainsKey(key)) {
				 List<UpgradeEffect> effects = EffectsByKey[key];
				 double additive = 0;
				 double multi = 1;
				 foreach(UpgradeEffect up in effects) {
					 switch (up.Combine) {
						 case UpgradeEffect.CombineType.Additive:
							 additive += up.EffectValue;
							 break;
						 case UpgradeEffect.CombineType.Multiplicative:
							 multi *= up.EffectValue;
							 break;
					 }
				 }
				 // All additive values apply before the product: base 1 with an additive 1 and two
				 // multiplicative 2s gives (1 + 1) * 4 = 8. A key with no effects returns
				 // baseValue.
				 ret += additive;
				 ret *= multi;
			 }

			 return ret;
		 }
	 }
 }
