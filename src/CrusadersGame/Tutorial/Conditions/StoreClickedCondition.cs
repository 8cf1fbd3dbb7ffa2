namespace CrusadersGame.Tutorial.Conditions
{
    public class StoreClickedCondition : OneShotConditionHandler
    {
        public StoreClickedCondition()
        {
        }

        /// <summary>
        /// Fire is subscribed directly, so the event must take no arguments.
        /// </summary>
        protected override void StartWaiting()
        {
            tutorialController.TutorialEvents.OnStoreClicked += Fire;
        }

        protected override void StopWaiting()
        {
            tutorialController.TutorialEvents.OnStoreClicked -= Fire;
        }
    }
}
