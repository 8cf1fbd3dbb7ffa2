/*
 * Reports the session flag TutorialEvents.BossChestThisSession and re-reads it whenever a boss
 * chest is opened. ConditionUpdated is attached to OnBossChestOpened directly, so StopWaiting must
 * remove that same method reference.
 */
namespace CrusadersGame.Tutorial.Conditions
{
    public class BossChestThisSessionCondition : TutorialConditionHandler
    {
        public BossChestThisSessionCondition() : base()
        {
        }

        public override bool CheckCondition(TutorialStateDef.NameAndParams condition)
        {
            return tutorialController.TutorialEvents.BossChestThisSession;
        }

        protected override void StartWaiting()
        {
            tutorialController.TutorialEvents.OnBossChestOpened += ConditionUpdated;
        }

        protected override void StopWaiting()
        {
            tutorialController.TutorialEvents.OnBossChestOpened -= ConditionUpdated;
        }
    }
}
