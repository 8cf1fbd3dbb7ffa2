/*
 * True when the tutorial events report any monster halfway; ConditionUpdated is subscribed
 * directly to each halfway notification, with no wrapper method.
 */
using UnityEngine;


using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
	public class MonsterHalfwayCondition : TutorialConditionHandler
	{
		public override bool CheckCondition (TutorialStateDef.NameAndParams condition)
		{
			return tutorialController.TutorialEvents.AnyMonsterHalfway();
		}
		
		protected override void StartWaiting ()
		{
			tutorialController.TutorialEvents.OnMonsterHalfway += ConditionUpdated;
		}
		
		protected override void StopWaiting ()
		{
			tutorialController.TutorialEvents.OnMonsterHalfway -= ConditionUpdated;
		}

	}
}
