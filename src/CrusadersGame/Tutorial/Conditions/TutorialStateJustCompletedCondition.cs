/*
 * Hands each completed state's name from the tutorial events to Fire, and ConditionValue supplies
 * the first parameter as the name this condition is for. Unlike the other completion conditions,
 * it never consults stored completion records.
 */
using UnityEngine;


using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
	/// <summary>
	/// Fires whenever the state is completed, passing through the state name.
	/// </summary>
	public class TutorialStateJustCompletedCondition : OneShotConditionHandler<string>
	{
		protected override string ConditionValue (TutorialStateDef.NameAndParams condition)
		{
			return condition.Params[0];
		}

		protected override void StartWaiting ()
		{
			tutorialController.TutorialEvents.OnTutorialStateComplete += StateComplete;
		}

		protected override void StopWaiting ()
		{
			tutorialController.TutorialEvents.OnTutorialStateComplete -= StateComplete;
		}

		private void StateComplete(string name)
		{
			Fire(name);
		}
	}
}
