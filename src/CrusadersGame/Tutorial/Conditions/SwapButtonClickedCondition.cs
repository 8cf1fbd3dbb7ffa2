/*
 * Fires this one-shot condition on the first swap button click the tutorial events report while
 * waiting.
 */
using UnityEngine;


using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
	public class SwapButtonClickedCondition : OneShotConditionHandler
	{
		protected override void StartWaiting ()
		{
			tutorialController.TutorialEvents.OnSwapClicked += Fire;
		}
		
		protected override void StopWaiting ()
		{
			tutorialController.TutorialEvents.OnSwapClicked -= Fire;
		}
	}
}
