/*
 * True when the hero whose ID is in the first parameter exists and is not benched; the base class
 * signals an update on each hero slot change.
 */
using UnityEngine;


using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
	public class HeroFieldedCondition : HeroSlotBasedCondition
	{
		public override bool CheckCondition (TutorialStateDef.NameAndParams condition)
		{
			Hero hero = controller.UserData.HeroHandler.GetHeroByID (int.Parse (condition.Params[0]));
			return (hero != null && !hero.Benched);
		}

	}
}
