using UnityEngine;


using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
	/// <summary>
	/// Condition is met if a specified number of new monsters have been killed since
	/// we start waiting for them.
	/// Useful for waiting for a new area since we can use numMonstersKilled variable.
	/// </summary>
	public class NewMonstersKilledCondition : MultiConditionHandler<int>
	{
		/// <summary>
		/// Only kills heard while subscribed add to this. The value is reset to zero in
		/// StartWaiting.
		/// </summary>
		private int numMonstersKilled = 0;

		protected override bool CheckCondition (int condition)
		{
			return numMonstersKilled >= condition;
		}

		protected override int ConditionValue (TutorialStateDef.NameAndParams condition)
		{
			return int.Parse (condition.Params [0]);
		}
		
		protected override void StartWaiting ()
		{
			numMonstersKilled = 0;
			controller.ActiveCampaignData.EventDispatcher.MonsterKilled += MonsterKilled;
		}
		
		protected override void StopWaiting ()
		{
			controller.ActiveCampaignData.EventDispatcher.MonsterKilled -= MonsterKilled;
		}

		private void MonsterKilled(ActiveCampaignData e, Defs.MonsterDef data)
		{
			// With Params[0] = 5, the fifth kill heard pushes 5 and meets the condition.
			numMonstersKilled++;
			ValueUpdated (numMonstersKilled);
		}
	}
}
