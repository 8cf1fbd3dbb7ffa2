/*
 * Narrows AreaChangedCondition's area-change handler so that only changes flagged as user actions
 * call Fire; all other area changes are ignored.
 */
namespace CrusadersGame.Tutorial.Conditions
{
    public class AreaChangedByUserCondition : AreaChangedCondition
    {
        public AreaChangedByUserCondition()
        {
        }

        protected override void AreaChanged(GameScreen.ActiveCampaignData e, GameScreen.AreaLevel data, bool wasUserAction)
        {
            if (wasUserAction)
            {
                Fire();
            }
        }
    }
}
