/*
 * Calls Fire whenever TutorialEvents raises OnOpenInventory, with Fire attached directly as the
 * handler while waiting.
 */
namespace CrusadersGame.Tutorial.Conditions
{
    public class OpenInventory : OneShotConditionHandler
    {
        public OpenInventory()
        {
        }

        protected override void StartWaiting()
        {
            tutorialController.TutorialEvents.OnOpenInventory += Fire;
        }

        protected override void StopWaiting()
        {
            tutorialController.TutorialEvents.OnOpenInventory -= Fire;
        }
    }
}
