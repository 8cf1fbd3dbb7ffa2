/*
 * Calls Fire whenever TutorialEvents reports an opened chest. The chest type argument is ignored,
 * so a chest of any type satisfies it. The handler is attached only between StartWaiting and
 * StopWaiting.
 */
namespace CrusadersGame.Tutorial.Conditions
{
    public class ChestOpenedCondition : OneShotConditionHandler
    {
        public ChestOpenedCondition()
        {
        }

        protected override void StartWaiting()
        {
            tutorialController.TutorialEvents.OnChestOpened += ChestOpened;
        }

        protected override void StopWaiting()
        {
            tutorialController.TutorialEvents.OnChestOpened -= ChestOpened;
        }

        private void ChestOpened(Defs.ChestTypeDef type)
        {
            Fire();
        }
    }
}
