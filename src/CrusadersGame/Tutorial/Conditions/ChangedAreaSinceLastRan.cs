/*
 * Reads the ChangedAreaSinceLastRan flag from another tutorial state definition, looked up through
 * the data set singleton by the name in the first parameter. Every area change in the current
 * campaign calls ConditionUpdated so that the flag is read again.
 */
using CrusadersGame.Defs;

namespace CrusadersGame.Tutorial.Conditions
{
    public class ChangedAreaSinceLastRan : TutorialConditionHandler
    {
        public ChangedAreaSinceLastRan()
        {
        }

        public override bool CheckCondition(TutorialStateDef.NameAndParams condition)
        {
            return CrusadersGameDataSet.Instance.GetTutorialStateDefByName(condition.Params[0]).ChangedAreaSinceLastRan;
        }

        protected override void StartWaiting()
        {
            controller.ActiveCampaignData.EventDispatcher.AreaChanged += AreaChanged;
        }

        protected override void StopWaiting()
        {
            controller.ActiveCampaignData.EventDispatcher.AreaChanged -= AreaChanged;
        }

        void AreaChanged(GameScreen.ActiveCampaignData act, GameScreen.AreaLevel level, bool userAction)
        {
            ConditionUpdated();
        }
    }
}
