/*
 * Calls Fire with the definition ID of each hero that the campaign dispatcher reports as leveled.
 * ConditionValue parses the wanted hero ID from the first parameter, so both values are hero IDs.
 * A non-numeric parameter makes Int32.Parse throw.
 */
using CrusadersGame.GameScreen;
using System;

namespace CrusadersGame.Tutorial.Conditions
{
    public class HeroLeveledUpCondition : OneShotConditionHandler<int>
    {
        public HeroLeveledUpCondition()
        {
        }

        protected override int ConditionValue(TutorialStateDef.NameAndParams condition)
        {
            return Int32.Parse(condition.Params[0]);
        }

        protected override void StartWaiting()
        {
            controller.ActiveCampaignData.EventDispatcher.HeroLeveled += HeroLeveled;
        }

        protected override void StopWaiting()
        {
            controller.ActiveCampaignData.EventDispatcher.HeroLeveled -= HeroLeveled;
        }

        private void HeroLeveled(ActiveCampaignData e, Hero hero)
        {
            Fire(hero.Def.ID);
        }
    }
}
