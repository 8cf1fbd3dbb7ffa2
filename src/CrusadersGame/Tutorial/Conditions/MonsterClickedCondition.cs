/*
 * Fires this one-shot condition on the first monster click the tutorial events report while
 * waiting; Fire itself is the subscriber.
 */
using UnityEngine;


using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
	public class MonsterClickedCondition : OneShotConditionHandler
	{
		protected override void StartWaiting ()
		{
			tutorialController.TutorialEvents.OnMonsterClicked += Fire;
		}
		
		protected override void StopWaiting ()
		{
			tutorialController.TutorialEvents.OnMonsterClicked -= Fire;
		}
	}
}
