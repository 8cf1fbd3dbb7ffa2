/*
 * Calls Fire with the chest count and premium flag of each buy-chests selection, packed into a
 * Pair of the same shape that ConditionValue builds from the first two parameters.
 */
using System;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Tutorial.Conditions
{
    public class SelectBuyChestsCondition : OneShotConditionHandler<Pair<int, bool>>
    {
        public SelectBuyChestsCondition()
        {
        }

        protected override Pair<int, bool> ConditionValue(TutorialStateDef.NameAndParams condition)
        {
            // Params[0] must be an integer string and Params[1] a boolean string such as "true" or
            // "False", or Parse throws.
            return new Pair<int, bool>(Int32.Parse(condition.Params[0]), Boolean.Parse(condition.Params[1]));
        }

        protected override void StartWaiting()
        {
            tutorialController.TutorialEvents.OnBuyChestsSelected += BuyChestsSelected;
        }

        protected override void StopWaiting()
        {
            tutorialController.TutorialEvents.OnBuyChestsSelected -= BuyChestsSelected;
        }

        private void BuyChestsSelected(int numChests, bool isPremium)
        {
            Fire(new Pair<int, bool>(numChests, isPremium));
        }
    }
}
