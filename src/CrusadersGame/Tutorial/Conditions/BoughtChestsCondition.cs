/*
 * Calls Fire whenever TutorialEvents raises OnBoughtChests. Fire itself is attached as the handler
 * and detached again in StopWaiting.
 */
namespace CrusadersGame.Tutorial.Conditions
{
    public class BoughtChestsCondition : OneShotConditionHandler
    {
        public BoughtChestsCondition()
        {
        }

        protected override void StartWaiting()
        {
            tutorialController.TutorialEvents.OnBoughtChests += Fire;
        }

        protected override void StopWaiting()
        {
            tutorialController.TutorialEvents.OnBoughtChests -= Fire;
        }
    }
}
