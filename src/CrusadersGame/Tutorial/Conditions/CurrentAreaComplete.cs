/*
 * A tutorial condition that is true while the current area is the level named in its first
 * parameter and that area is complete. Each AreaCompleted event calls ConditionUpdated instead of
 * firing, and the event arguments are ignored.
 */
using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
    public class CurrentAreaComplete : TutorialConditionHandler
    {
        public CurrentAreaComplete() { }

        public override bool CheckCondition(TutorialStateDef.NameAndParams condition)
        {

            // Params[0] must parse as an int, e.g. "5" matches only level 5; a missing or
            // non-numeric parameter throws.
            return controller.Area.AreaLevel.Level == int.Parse(condition.Params[0]) && controller.Area.AreaLevel.IsComplete;
        }

        protected override void StartWaiting()
        {
            controller.ActiveCampaignData.EventDispatcher.AreaCompleted += AreaComplete;
        }

        protected override void StopWaiting()
        {
            controller.ActiveCampaignData.EventDispatcher.AreaCompleted -= AreaComplete;
        }

        private void AreaComplete(ActiveCampaignData e, AreaLevel areaLevel)
        {
            ConditionUpdated();
        }
    }
}
