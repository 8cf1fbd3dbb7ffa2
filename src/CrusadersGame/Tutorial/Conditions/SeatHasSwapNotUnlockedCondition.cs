/*
 * True while the user's hero handler can find a swappable seat that is still locked; each hero
 * claim in the active campaign signals an update so the lookup can change its answer.
 */
using UnityEngine;


using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
	public class SeatHasSwapNotUnlockedCondition : TutorialConditionHandler
	{
		public override bool CheckCondition (TutorialStateDef.NameAndParams condition)
		{
			return controller.UserData.HeroHandler.GetFirstSwappableLockedSeat() != null;
		}

		protected override void StartWaiting ()
		{
			controller.ActiveCampaignData.EventDispatcher.HeroClaimed += HeroClaimed;
		}
		
		protected override void StopWaiting ()
		{
			controller.ActiveCampaignData.EventDispatcher.HeroClaimed -= HeroClaimed;
		}

		private void HeroClaimed(ActiveCampaignData e, int heroId)
		{
			ConditionUpdated ();
		}
	}
}
