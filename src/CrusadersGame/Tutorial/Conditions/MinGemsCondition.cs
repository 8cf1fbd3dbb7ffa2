/*
 * True when the user's RedRubies total is at least the integer in the first parameter. For a
 * parameter of 100, 99 gives false and 100 gives true. Each rubies change calls ConditionUpdated.
 */
using System;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
    public class MinGemsCondition : TutorialConditionHandler
    {
        public MinGemsCondition()
        {
        }

        public override bool CheckCondition(TutorialStateDef.NameAndParams condition)
        {
            return controller.UserData.RedRubies >= Int32.Parse(condition.Params[0]);
        }

        protected override void StartWaiting()
        {
            controller.UserData.EventDispatcher.RedRubiesChanged += GemsChanged;
        }

        protected override void StopWaiting()
        {
            controller.UserData.EventDispatcher.RedRubiesChanged -= GemsChanged;
        }

        private void GemsChanged(User.UserData u)
        {
            ConditionUpdated();
        }
    }
}
