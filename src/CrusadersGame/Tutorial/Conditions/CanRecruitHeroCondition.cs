/*
 * Checks whether the hero whose ID is in the first parameter is still at level 0 and can be paid
 * for with the campaign's current gold. Only gold changes prompt a re-check.
 */
using System;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
    public class CanRecruitHeroCondition : TutorialConditionHandler
    {
        public CanRecruitHeroCondition()
        {
        }

        public override bool CheckCondition(TutorialStateDef.NameAndParams condition)
        {
            // The parameter must be an integer string, or Int32.Parse throws.
            Hero hero = controller.UserData.HeroHandler.GetHeroByID(Int32.Parse(condition.Params[0]));

            // A null hero gives false. Example: with a level-0 cost of 50, 49 gold gives false and
            // 50 gold gives true.
            return hero != null &&
                hero.Level == 0 &&
                (controller.ActiveCampaignData.Gold >= hero.GetCostOfLevelUpAtLevel(0));
        }

        protected override void StartWaiting()
        {
            controller.ActiveCampaignData.EventDispatcher.GoldChanged += GoldChanged;
        }

        protected override void StopWaiting()
        {
            controller.ActiveCampaignData.EventDispatcher.GoldChanged -= GoldChanged;
        }

        private void GoldChanged(ActiveCampaignData e, double gold)
        {
            ConditionUpdated();
        }
    }
}
