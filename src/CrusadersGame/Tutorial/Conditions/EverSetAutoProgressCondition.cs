/*
 * Reports the EverSetAutoprogress value from the user's stat handler, re-reading it when the
 * campaign dispatcher reports a stat change.
 */
namespace CrusadersGame.Tutorial.Conditions
{
    public class EverSetAutoProgressCondition : TutorialConditionHandler
    {
        public EverSetAutoProgressCondition()
        {
        }

        public override bool CheckCondition(TutorialStateDef.NameAndParams condition)
        {
            return controller.UserData.StatHandler.EverSetAutoprogress;
        }

        protected override void StartWaiting()
        {
            controller.ActiveCampaignData.EventDispatcher.StatChanged += StatChanged;
        }

        protected override void StopWaiting()
        {
            controller.ActiveCampaignData.EventDispatcher.StatChanged -= StatChanged;
        }

        private void StatChanged(GameScreen.ActiveCampaignData e, string statName)
        {
            // Only this exact, case-sensitive stat name triggers a re-check; changes to other
            // stats are ignored.
            if (statName == "EverSetAutoProgress")
            {
                ConditionUpdated();
            }
        }
    }
}
