/*
 * True when the summed counts of non-pack chests exceed zero; an empty count table sums to 0 and
 * gives false. Each chest update, for any chest type, prompts a re-check.
 */
using System.Linq;

namespace CrusadersGame.Tutorial.Conditions
{
	public class HasAnyChestsCondition : TutorialConditionHandler
	{
		public HasAnyChestsCondition()
		{
		}

		public override bool CheckCondition(TutorialStateDef.NameAndParams condition)
		{
			return controller.UserData.ChestHandler.NonPackChestCounts.Sum(kvp => kvp.Value) > 0;
		}

		protected override void StartWaiting()
		{
			controller.UserData.EventDispatcher.ChestsUpdated += ChestsUpdated;
		}

		protected override void StopWaiting()
		{
			controller.UserData.EventDispatcher.ChestsUpdated -= ChestsUpdated;
		}

		private void ChestsUpdated(User.UserData e, int chestTypeId)
		{
			ConditionUpdated();
		}
	}
}
