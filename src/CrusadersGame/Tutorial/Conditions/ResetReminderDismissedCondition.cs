/*
 * Reports the ResetReminderDismissed flag from the controller's tutorial events and re-reads it
 * each time OnResetReminderDismissed fires. The notification carries no data, so its handler only
 * calls ConditionUpdated.
 */
namespace CrusadersGame.Tutorial.Conditions
{
    public class ResetReminderDismissedCondition : TutorialConditionHandler
    {
        public ResetReminderDismissedCondition()
        {
        }

        public override bool CheckCondition(TutorialStateDef.NameAndParams condition)
        {
            return controller.TutorialEvents.ResetReminderDismissed;
        }

        protected override void StartWaiting()
        {
            tutorialController.TutorialEvents.OnResetReminderDismissed += ResetWarningDismissed;
        }

        protected override void StopWaiting()
        {
            tutorialController.TutorialEvents.OnResetReminderDismissed -= ResetWarningDismissed;
        }

        private void ResetWarningDismissed()
        {
            ConditionUpdated();
        }
    }
}
