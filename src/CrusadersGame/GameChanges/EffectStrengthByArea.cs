/*
 * Scales one effect's strength with the current area level. The constructor reads its settings
 * from a details dictionary. ApplyEffects stores the controller, builds the effect from a text
 * template and sets its starting amount before applying it. HandleAreaChanged then recomputes the
 * amount on each area change while the effect exists. RemoveEffects unapplies and clears the
 * effect, which stops further updates.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Effects;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameChanges {
	public class EffectStrengthByArea : IManualActiveGameChange, IEffectSource {
		public EffectDef EffectDef { get; internal set; }
		private CrusadersGameController controller;
		private string effectString;
		private enum GrowthType {
			Add,
			Mult,
		}
		private GrowthType growthType;
		private double baseAmount;
		private double growthAmount;
		private int startArea = 1;
		private int everyAreas;
		private Effect effect; 

		public EffectStrengthByArea(Dictionary<string, object> details) {
			effectString = SafeRead.GetString(details, "effect");
			// Any value other than "add", including a missing key, selects multiplicative growth.
			switch (SafeRead.GetString(details, "growth_type")) {
				case "add":
					growthType = GrowthType.Add;
					break;
				default:
					growthType = GrowthType.Mult;
					break;
			}
			baseAmount = SafeRead.Double(details, "base");
			growthAmount = SafeRead.Double(details, "growth");
			// start_area is optional and keeps its default of 1 when absent.
			if (details.ContainsKey("start_area")) {
				startArea = SafeRead.Int(details, "start_area");
			}
			everyAreas = SafeRead.Int(details, "every_areas");
		}
			
		public void HandleAreaChanged(int areaLevel) {
			// Skipped before ApplyEffects runs or after RemoveEffects.
			if (effect != null) {
				SetEffectAmount(areaLevel);
			}
		}

		private void SetEffectAmount(int areaLevel) {
			double effectAmount = 0.0;
			// Areas below startArea give a zero amount.
			if (areaLevel < startArea) {
				effectAmount = 0.0;
			} else {
				// Steps count the completed groups of everyAreas past startArea: start 1, every 3
				// and area 7 give floor(6 / 3) = 2.
				int steps = (int)Math.Floor((double)(areaLevel - startArea) / (double)everyAreas);
                switch (growthType) {
                    case GrowthType.Add:
                        // With base 5 and growth 2, two steps give 5 + 2 * 2 = 9.
                        effectAmount = baseAmount + growthAmount * steps;
                        break;
                    case GrowthType.Mult:
                        if (effect.BaseEffectKey.Def.Negative) {
                            // Negative effects compound as a shrinking remainder. The exponent
                            // steps + 1 gives startArea one step already. With growth 10 and one
                            // step: (1 - 0.9^2) * 100 = 19, versus 21 when positive.
                            effectAmount = (1.0 - Math.Pow(1.0 - growthAmount / 100.0, steps + 1)) * 100.0;
                        } else {
                            // This branch ignores baseAmount; growth 10 with zero steps gives (1.1
                            // - 1) * 100 = 10.
                            effectAmount = (Math.Pow(1.0 + growthAmount / 100.0, steps + 1) - 1.0) * 100.0;
                        }
                        break;
                }
			}
			effect.BaseEffectKey.SetEffectAmount(effectAmount, true);
			// Refreshes the shown values after each amount change.
			controller.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default);
		}

		public void ApplyEffects(CrusadersGameController controller) {
			// Stored first because SetEffectAmount reads controller.
			this.controller = controller;
			// The literal "replace" in the effect template is swapped for baseAmount.
			string finalEffectString = effectString.Replace("replace", ("" + baseAmount));
			effect = new Effect(controller, this, EffectDef.GetEffectDefFromString(finalEffectString), controller.ActiveCampaignData);
			effect.OwnerName = controller.ActiveCampaignData.CurrentObjective.Name;
			// The amount is set before CheckRequirementsAndApply, so the effect is applied at the
			// current area's strength.
			SetEffectAmount(controller.ActiveCampaignData.CurrentAreaLevel);
			effect.CheckRequirementsAndApply();
		}

		public void RemoveEffects() {
			if (effect != null) {
				effect.UnApply();
				effect = null;
			}
		}
	}
}
