/*
 * True when the current area level is past the current adventure's base area count, re-checked on
 * every area change.
 */
namespace CrusadersGame.Tutorial.Conditions
{
	public class InRepeatAreaCondition : TutorialConditionHandler
	{
		public InRepeatAreaCondition()
		{
		}

		public override bool CheckCondition(TutorialStateDef.NameAndParams condition)
		{
			// Without a campaign or an adventure there is nothing to compare, so the condition is
			// false.
			if (controller.ActiveCampaignData == null || controller.UserData.ObjectiveHandler.CurrentAdventure == null)
			{
				return false;
			}

			// Example: with 50 base areas, area 51 gives true and area 50 gives false.
			return controller.ActiveCampaignData.CurrentAreaLevel > controller.UserData.ObjectiveHandler.CurrentAdventure.BaseNumAreas;
		}

		protected override void StartWaiting()
		{
			controller.ActiveCampaignData.EventDispatcher.AreaChanged += AreaChanged;
		}

		protected override void StopWaiting()
		{
			controller.ActiveCampaignData.EventDispatcher.AreaChanged -= AreaChanged;
		}

		void AreaChanged(GameScreen.ActiveCampaignData act, GameScreen.AreaLevel level, bool userAction)
		{
			ConditionUpdated();
		}
	}
}
