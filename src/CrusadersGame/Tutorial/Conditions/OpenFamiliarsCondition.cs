/*
 * Calls Fire whenever TutorialEvents raises OnOpenFamiliars. Fire itself is attached in
 * StartWaiting and removed in StopWaiting.
 */
namespace CrusadersGame.Tutorial.Conditions
{
    public class OpenFamiliarsCondition : OneShotConditionHandler
    {
        public OpenFamiliarsCondition()
        {
        }

        protected override void StartWaiting()
        {
            tutorialController.TutorialEvents.OnOpenFamiliars += Fire;
        }

        protected override void StopWaiting()
        {
            tutorialController.TutorialEvents.OnOpenFamiliars -= Fire;
        }
    }
}
