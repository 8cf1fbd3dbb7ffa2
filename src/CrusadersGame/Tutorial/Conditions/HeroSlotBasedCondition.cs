/*
 * Base for conditions that depend on where heroes are placed: it subscribes to hero slot changes
 * in the active campaign and signals an update on each one, leaving CheckCondition to subclasses.
 */
using UnityEngine;


using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
	public abstract class HeroSlotBasedCondition : TutorialConditionHandler
	{
		protected override void StartWaiting ()
		{
			controller.ActiveCampaignData.EventDispatcher.HeroSlotChanged += HeroSlotChanged;
		}
		
		protected override void StopWaiting ()
		{
			controller.ActiveCampaignData.EventDispatcher.HeroSlotChanged -= HeroSlotChanged;
		}

		private void HeroSlotChanged(ActiveCampaignData e, Hero hero)
		{
			ConditionUpdated();
		}
	}
}
