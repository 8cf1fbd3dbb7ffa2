/*
 * A one-shot tutorial condition that fires on the first area change while it is waiting, whatever
 * the new area and whether or not the user caused it.
 */
using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
	public class AreaChangedCondition : OneShotConditionHandler
	{
		public AreaChangedCondition() { }

		protected override void StartWaiting()
		{
			controller.ActiveCampaignData.EventDispatcher.AreaChanged += AreaChanged;
		}

		protected override void StopWaiting()
		{
			controller.ActiveCampaignData.EventDispatcher.AreaChanged -= AreaChanged;
		}

		protected virtual void AreaChanged(ActiveCampaignData e, AreaLevel data, bool wasUserAction)
		{
			Fire();
		}
	}
}
