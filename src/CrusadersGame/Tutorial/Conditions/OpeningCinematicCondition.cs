/*
 * Reads the current area's played flag, returning false when no area is loaded, and signals an
 * update whenever the tutorial events report that an opening cinematic has played.
 */
using UnityEngine;


using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
	/// <summary>
	/// Condition is met when the opening cinematic has been played
	/// </summary>
	public class OpeningCinematicCondition : TutorialConditionHandler
	{
		public override bool CheckCondition (TutorialStateDef.NameAndParams condition)
		{
			if (controller.Area == null)
				return false;

			return controller.Area.OpeningCinematicPlayed;
		}

		protected override void StartWaiting ()
		{
			tutorialController.TutorialEvents.OnAreaOpeningCinematicPlayed += ConditionUpdated;
		}
		
		protected override void StopWaiting ()
		{
			tutorialController.TutorialEvents.OnAreaOpeningCinematicPlayed -= ConditionUpdated;
		}
	}
}
