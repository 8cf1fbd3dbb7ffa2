/*
 * True when both heroes named by the first two parameters are fielded and the second hero's slot
 * ID is in the first hero's slot adjacency list; the inherited slot-change hook signals updates.
 */
using System.Linq;
using System;
using UnityEngine;


using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
	public class HeroesAdjacentCondition : HeroSlotBasedCondition
	{
		public override bool CheckCondition (TutorialStateDef.NameAndParams condition)
		{
			Hero hero1 = controller.UserData.HeroHandler.GetHeroByID (int.Parse (condition.Params[0]));
			Hero hero2 = controller.UserData.HeroHandler.GetHeroByID (int.Parse (condition.Params[1]));
			return (!hero1.Benched && !hero2.Benched &&hero1.Slot.SlotDef.Adjacent.Contains(hero2.SlotID));
		}
	}
}
