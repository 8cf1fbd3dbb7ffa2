/*
 * Calls Fire on every UpgradePurchased event from the campaign dispatcher. The upgrade definition
 * passed in is ignored, so any purchase counts.
 */
namespace CrusadersGame.Tutorial.Conditions
{
    public class HeroUpgradeClickedCondition : OneShotConditionHandler
    {
        public HeroUpgradeClickedCondition()
        {
        }

        protected override void StartWaiting()
        {
            controller.ActiveCampaignData.EventDispatcher.UpgradePurchased += UpgradeUnlocked;
        }

        protected override void StopWaiting()
        {
            controller.ActiveCampaignData.EventDispatcher.UpgradePurchased -= UpgradeUnlocked;
        }

        private void UpgradeUnlocked(GameScreen.ActiveCampaignData e, Defs.UpgradeDef def)
        {
            Fire();
        }
    }
}
