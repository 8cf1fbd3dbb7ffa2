/*
 * True when the user's hero handler finds a swappable seat. Both hero claims and gold gains in the
 * active campaign signal an update, and the gold amount and timing flag are ignored.
 */
using UnityEngine;


using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
	public class SeatHasSwapUnlockedCondition : TutorialConditionHandler
	{
		public override bool CheckCondition (TutorialStateDef.NameAndParams condition)
		{
			return (controller.UserData.HeroHandler.GetFirstSwappableSeat() != null);
		}
		
		protected override void StartWaiting ()
		{
			controller.ActiveCampaignData.EventDispatcher.HeroClaimed += HeroClaimed;
			// Each subscription here has a matching removal in StopWaiting, so adding an event
			// means adding it in both places.
			controller.ActiveCampaignData.EventDispatcher.GoldGained += GoldChanged;
		}
		
		protected override void StopWaiting ()
		{
			controller.ActiveCampaignData.EventDispatcher.HeroClaimed -= HeroClaimed;
			controller.ActiveCampaignData.EventDispatcher.GoldGained -= GoldChanged;
		}
		
		private void GoldChanged(ActiveCampaignData e, double gold, bool gainedAtCurrentTime)
		{
			ConditionUpdated();
		}

		private void HeroClaimed(ActiveCampaignData e, int heroId)
		{
			ConditionUpdated();
		}
	}
}
