/*
 * Extension methods that pass area changes and first-time setup on to active game changes.
 * AreaChanged forwards the new area level to manual changes. For area-dependent changes, it
 * reapplies effects only when the change reports a difference, then refreshes displayed values.
 * InitializeEffects records the current area before the first ApplyEffects, so an area-dependent
 * change starts from the right state.
 */
using CrusadersGame.GameScreen;

namespace CrusadersGame.GameChanges
{
    public static class IActiveGameChangeHelpers
    {
        public static void AreaChanged(this IActiveGameChange change, int areaLevel, CrusadersGameController controller)
        {
            if (change is IManualActiveGameChange)
            {
                (change as IManualActiveGameChange).HandleAreaChanged(areaLevel);
            }

            if (change is GameRules.IChangeByArea)
            {
                GameRules.IChangeByArea areaChange = change as GameRules.IChangeByArea;
                if (areaChange.SetNewAreaAndCheckForChange(areaLevel))
                {
                    // Removing before reapplying keeps the old effects, such as event
                    // subscriptions, from stacking with the new ones.
                    change.RemoveEffects();

                    change.ApplyEffects(controller);

                    controller.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default);
                }
            }
        }

        public static void InitializeEffects(this IActiveGameChange change, CrusadersGameController controller)
        {
            if (change is GameRules.IChangeByArea)
            {
                GameRules.IChangeByArea areaChange = change as GameRules.IChangeByArea;
                areaChange.SetNewAreaAndCheckForChange(controller.ActiveCampaignData.CurrentAreaLevel);
            }

            change.ApplyEffects(controller);
        }
    }
}
