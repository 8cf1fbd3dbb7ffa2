/*
 * Latches true once the campaign dispatcher reports shiny loot shown while waiting. The flag stays
 * set until Reset clears it.
 */
namespace CrusadersGame.Tutorial.Conditions
{
	public class ShinyLootShownCondition : TutorialConditionHandler
	{
		bool shinyLootShown;
		public ShinyLootShownCondition()
		{
		}

		public override bool CheckCondition(TutorialStateDef.NameAndParams condition)
		{
			return shinyLootShown;
		}

		protected override void StartWaiting()
		{
			controller.ActiveCampaignData.EventDispatcher.ShinyLootShown += ShinyLootShown;
		}

		protected override void StopWaiting()
		{
			controller.ActiveCampaignData.EventDispatcher.ShinyLootShown -= ShinyLootShown;
		}

		void ShinyLootShown(GameScreen.ActiveCampaignData e, Defs.LootDef lootDef)
		{
			// Setting the flag before ConditionUpdated lets any check made in response see true.
			shinyLootShown = true;
			ConditionUpdated();
		}

		public void Reset()
		{
			shinyLootShown = false;
		}
	}
}
