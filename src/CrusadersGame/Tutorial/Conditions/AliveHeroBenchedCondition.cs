/*
 * Reports whether any hero is both alive and benched, and re-checks this whenever a hero slot or
 * the area changes. StartWaiting attaches both handlers to the current campaign's dispatcher, and
 * StopWaiting detaches the same pair. Each handler ignores its arguments and only calls
 * ConditionUpdated.
 */
using System.Linq;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
    public class AliveHeroBenchedCondition : TutorialConditionHandler
    {
        public AliveHeroBenchedCondition()
        {
        }

        public override bool CheckCondition(TutorialStateDef.NameAndParams condition)
        {
            // True as soon as one hero has both flags set; an empty hero list gives false.
            return controller.ActiveCampaignData.HeroHandler.Heroes.Any(h => h.Alive && h.Benched);
        }

        protected override void StartWaiting()
        {
            controller.ActiveCampaignData.EventDispatcher.HeroSlotChanged += SlotChanged;
            controller.ActiveCampaignData.EventDispatcher.AreaChanged += AreaChanged;
        }

        protected override void StopWaiting()
        {
            controller.ActiveCampaignData.EventDispatcher.HeroSlotChanged -= SlotChanged;
            controller.ActiveCampaignData.EventDispatcher.AreaChanged -= AreaChanged;
        }

        private void SlotChanged(ActiveCampaignData acd, Hero hero)
        {
            ConditionUpdated();
        }

        private void AreaChanged(ActiveCampaignData acd, GameScreen.AreaLevel level, bool userAction)
        {
            ConditionUpdated();
        }
    }
}
