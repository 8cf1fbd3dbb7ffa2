/*
 * Reduces the active campaign's gold by a fraction of its current amount when executed.
 */
using CrusadersGame.Actions;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Actions
{
    // spend a share of the current gold instantly
	public class SpendGoldAction : GameAction
	{
        private double    percent;

		public SpendGoldAction(double percent)
		{
			this.percent     = percent;
		}

		public bool Execute(CrusadersGameController controller)
		{
			// percent acts as a multiplier: with 200 gold and 0.25, amount is 50 and gold becomes
			// 150.
			double amount = controller.ActiveCampaignData.Gold * percent;
			controller.ActiveCampaignData.SetGold(controller.ActiveCampaignData.Gold - amount);
			return true;
		}
	}

}
