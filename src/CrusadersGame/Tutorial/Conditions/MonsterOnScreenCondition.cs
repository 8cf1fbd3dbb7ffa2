/*
 * Signals an update each time the active campaign reports a monster on screen. The reported count
 * is ignored, and CheckCondition scans the area's active monster list instead.
 */
using UnityEngine;


using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
	/// <summary>
	/// Condition is true when any monster that is not transitioning is on screen.
	/// </summary>
	public class MonsterOnScreenCondition : TutorialConditionHandler
	{
		public override bool CheckCondition (TutorialStateDef.NameAndParams condition)
		{
			// With no area loaded there are no monsters to check, so the result is false.
			if (controller.Area == null)
				return false;
			
			foreach (Monster monster in controller.Area.ActiveMonsters)
			{
				if (!monster.Transitioning)
					return true;
			}
			return false;
		}

		protected override void StartWaiting ()
		{
			controller.ActiveCampaignData.EventDispatcher.MonsterOnScreen += MonsterOnScreen;
		}
		
		protected override void StopWaiting ()
		{
			controller.ActiveCampaignData.EventDispatcher.MonsterOnScreen -= MonsterOnScreen;
		}
		
		private void MonsterOnScreen(ActiveCampaignData e, int count)
		{
			ConditionUpdated();
		}
	}
}
