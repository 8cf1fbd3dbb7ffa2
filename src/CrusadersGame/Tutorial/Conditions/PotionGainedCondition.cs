/*
 * Latches true once an inventory buff whose name contains "potion" is gained while waiting, and
 * Reset clears the latch.
 */
using System;

namespace CrusadersGame.Tutorial.Conditions
{
    public class PotionGainedCondition : TutorialConditionHandler
    {
        bool gained;

        public PotionGainedCondition()
        {
        }

        public override bool CheckCondition(TutorialStateDef.NameAndParams condition)
        {
            return gained;
        }

        protected override void StartWaiting()
        {
            controller.UserData.EventDispatcher.InventoryBuffGained += BuffGained;
        }

        protected override void StopWaiting()
        {
            controller.UserData.EventDispatcher.InventoryBuffGained -= BuffGained;
        }

        void BuffGained(User.UserData e, Defs.BuffDef buffDef)
        {
            // Lower-casing first makes the match case-insensitive, so "Speed Potion" counts, as
            // does any name that merely contains the word.
            if (buffDef.Name.ToLower().Contains("potion"))
            {
                gained = true;
                ConditionUpdated();
            }
        }

        public void Reset()
        {
            gained = false;
        }
    }
}
