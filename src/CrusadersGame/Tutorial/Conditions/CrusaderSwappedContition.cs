/*
 * Fires this one-shot condition on the first seat swap the active campaign reports while waiting;
 * which seat was swapped does not matter.
 */
using UnityEngine;


using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
	public class CrusaderSwappedContition : OneShotConditionHandler
	{
		protected override void StartWaiting ()
		{
			controller.ActiveCampaignData.EventDispatcher.SeatSwapped += SeatSwapped;
		}
		
		protected override void StopWaiting ()
		{
			controller.ActiveCampaignData.EventDispatcher.SeatSwapped -= SeatSwapped;
		}

		private void SeatSwapped(ActiveCampaignData e, int seatId)
		{
			Fire();
		}
	}
}
