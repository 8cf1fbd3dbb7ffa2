
/*
 * A one-shot tutorial condition that fires when the tutorial events report a click on the
 * next-area arrow; Fire is subscribed directly as the handler.
 */
namespace CrusadersGame.Tutorial.Conditions
{
	public class ClickedNextAreaCondition : OneShotConditionHandler
	{

		public ClickedNextAreaCondition() { }

		protected override void StartWaiting()
		{
			tutorialController.TutorialEvents.OnNextAreaArrowClicked += Fire;
		}

		protected override void StopWaiting()
		{
			tutorialController.TutorialEvents.OnNextAreaArrowClicked -= Fire;
		}
	}
}
