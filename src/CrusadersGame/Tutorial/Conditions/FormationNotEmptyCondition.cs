/*
 * True when at least one formation slot holds a hero, and false for an empty or all-vacant
 * formation. Every hero slot change in the campaign calls ConditionUpdated to re-check.
 */
using System.Linq;

namespace CrusadersGame.Tutorial.Conditions
{
	public class FormationNotEmptyCondition : TutorialConditionHandler
	{
		public FormationNotEmptyCondition()
		{
		}

		public override bool CheckCondition(TutorialStateDef.NameAndParams condition)
		{
			return controller.Formation.Slots.Any(s => s.HasHero);
		}

		protected override void StartWaiting()
		{
			controller.ActiveCampaignData.EventDispatcher.HeroSlotChanged += SlotChanged;
		}

		protected override void StopWaiting()
		{
			controller.ActiveCampaignData.EventDispatcher.HeroSlotChanged -= SlotChanged;
		}

		private void SlotChanged(GameScreen.ActiveCampaignData acd, GameScreen.Hero hero)
		{
			ConditionUpdated();
		}
	}
}
