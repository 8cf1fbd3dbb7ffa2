/*
 * Latches true once the campaign dispatcher raises LootEnchanted while waiting, and the flag stays
 * set across waits until Reset clears it.
 */
namespace CrusadersGame.Tutorial.Conditions
{
	public class AnyLootDisenchantedCondition : TutorialConditionHandler
	{
		bool lootDisenchanted;
		public AnyLootDisenchantedCondition()
		{
		}

		public override bool CheckCondition(TutorialStateDef.NameAndParams condition)
		{
			return lootDisenchanted;
		}

		protected override void StartWaiting()
		{
			controller.ActiveCampaignData.EventDispatcher.LootEnchanted += LootEnchanted;
		}

		protected override void StopWaiting()
		{
			controller.ActiveCampaignData.EventDispatcher.LootEnchanted -= LootEnchanted;
		}

		void LootEnchanted(GameScreen.ActiveCampaignData e, Defs.LootDef lootDef)
		{
			// The latch is set before ConditionUpdated so that any check made in response already
			// sees true.
			lootDisenchanted = true;
			ConditionUpdated();
		}

		public void Reset()
		{
			lootDisenchanted = false;
		}
	}
}
