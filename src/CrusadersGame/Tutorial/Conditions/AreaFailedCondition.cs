/*
 * Calls Fire each time the current campaign's dispatcher reports a failed area, for as long as the
 * handler is attached between StartWaiting and StopWaiting.
 */
namespace CrusadersGame.Tutorial.Conditions
{
	public class AreaFailedCondition : OneShotConditionHandler
	{
		public AreaFailedCondition() : base()
		{
		}

		protected override void StartWaiting()
		{
			controller.ActiveCampaignData.EventDispatcher.AreaFailed += AreaFailed;
		}

		protected override void StopWaiting()
		{
			controller.ActiveCampaignData.EventDispatcher.AreaFailed -= AreaFailed;
		}

		private void AreaFailed(GameScreen.ActiveCampaignData e, GameScreen.AreaLevel data)
		{
			Fire();
		}
	}
}
