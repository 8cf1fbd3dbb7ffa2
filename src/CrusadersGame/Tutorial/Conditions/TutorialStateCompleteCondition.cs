/*
 * True when the state named in the first parameter is among the user's completed protip tutorial
 * states; every state completion the tutorial events report signals an update, whatever its name.
 */
using System.Linq;
using System;
using UnityEngine;


using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
	public class TutorialStateCompleteCondition : TutorialConditionHandler
	{
		public override bool CheckCondition (TutorialStateDef.NameAndParams condition)
		{
			return (controller.UserData.CompletedProtipTutorialStates.Contains(condition.Params[0]));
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
