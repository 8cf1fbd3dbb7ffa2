/*
 * True when the tutorial events record the state named in the first parameter as completed this
 * session; every state completion signals an update, even one for another name.
 */
using UnityEngine;


using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
	public class TutorialStateCompleteThisSessionCondition : TutorialConditionHandler
	{
		public override bool CheckCondition (TutorialStateDef.NameAndParams condition)
		{
			return tutorialController.TutorialEvents.WasTutorialStateCompletedThisSession(condition.Params[0]);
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
			ConditionUpdated();
		}


	}
}
