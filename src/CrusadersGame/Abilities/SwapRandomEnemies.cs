/*
 * Swaps two formation slots chosen at random, one from each of two target groups measured from the
 * effect owner's slot.
 */
using CrusadersGame.GameScreen;
using CrusadersGame.Effects;
using CrusadersGame.Actions;
using System.Collections.Generic;
using System.Linq;
using UnityGameEngine.Utilities;
using System;
using CrusadersGame.Defs;

namespace CrusadersGame.Abilities
{
	public class SwapRandomEnemies : GameAction
	{
		private string target1;
		private string target2;
		private FormationSlot baseSlot;

		public SwapRandomEnemies(EffectKeyHandler effectKey, string target1, string target2)
		{
			// The base slot is fixed when the action is built, not when it runs.
			baseSlot = effectKey.Parent.GetOwnerFormationSlot();
			this.target1 = target1;
			this.target2 = target2;
		}
		
		public bool Execute(CrusadersGameController controller)
		{
			// Both target keys must be valid for the base slot, or nothing happens and false is
			// returned.
			if (FormationDef.BaseSlotIsOK(baseSlot, target1) && FormationDef.BaseSlotIsOK(baseSlot, target2))
			{
				List<FormationSlot> group1;
				List<FormationSlot> group2;

				// Only slots that hold a hero and are not locked can be chosen.
				group1 = controller.Formation.Def.ProcessTargetsFromKey(controller.Formation, target1, baseSlot).Select(def => controller.Formation.GetSlotFromDef(def)).Where(slot => slot.HasHero && !slot.Locked).ToList();
				group2 = controller.Formation.Def.ProcessTargetsFromKey(controller.Formation, target2, baseSlot).Select(def => controller.Formation.GetSlotFromDef(def)).Where(slot => slot.HasHero && !slot.Locked).ToList();
				
				if (group1.Count == 0 || group2.Count == 0)
				{
					return false;
				}

				// The index is floor(random × count), which is uniform over the group. For
				// example, 0.7 × 3 = 2.1 picks index 2.
				FormationSlot slot1 = group1[(int)Math.Floor(Utils.RandomDouble() * group1.Count)];
				FormationSlot slot2 = group2[(int)Math.Floor(Utils.RandomDouble() * group2.Count)];

				slot1.SwapIn(slot2);

				return true;
			}

			return false;
		}
	}
}
