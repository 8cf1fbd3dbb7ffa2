/*
 * Compares the monster click count kept by the shared tutorial events with the threshold parsed
 * from the first parameter, and passes the new count to ValueUpdated on each click. This handler
 * never resets that count.
 */
using UnityEngine;


using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
	public class NumMonstersClickedCondition : MultiConditionHandler<int>
	{
		protected override bool CheckCondition (int condition)
		{
			return tutorialController.TutorialEvents.MonstersClicked >= condition;
		}
		
		protected override void StartWaiting ()
		{
			tutorialController.TutorialEvents.OnMonsterClicked += MonsterClicked;
		}
		
		protected override void StopWaiting ()
		{
			tutorialController.TutorialEvents.OnMonsterClicked -= MonsterClicked;
		}

		private void MonsterClicked()
		{
			ValueUpdated(tutorialController.TutorialEvents.MonstersClicked);
		}
		
		protected override int ConditionValue (TutorialStateDef.NameAndParams condition)
		{
			return int.Parse(condition.Params[0]);
		}
	}
}
