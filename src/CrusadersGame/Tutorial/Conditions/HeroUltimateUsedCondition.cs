/*
 * Passes the def ID of each hero whose ultimate the tutorial events report as used to Fire;
 * ConditionValue supplies the hero ID parsed from the first parameter as this condition's value.
 */
using UnityEngine;


using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
	public class HeroUltimateUsedCondition : OneShotConditionHandler<int>
	{
		protected override int ConditionValue (TutorialStateDef.NameAndParams condition)
		{
			return int.Parse(condition.Params[0]);
		}
		
		protected override void StartWaiting ()
		{
			tutorialController.TutorialEvents.OnHeroUltimateUsed += UltimateUsed;
		}
		
		protected override void StopWaiting ()
		{
			tutorialController.TutorialEvents.OnHeroUltimateUsed -= UltimateUsed;
		}

		private void UltimateUsed(Hero hero)
		{
			Fire (hero.Def.ID);
		}
	}
}
