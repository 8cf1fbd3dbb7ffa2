/*
 * Calls Fire on each OnEventTokenDropped from TutorialEvents, with Fire attached directly as the
 * handler.
 */
namespace CrusadersGame.Tutorial.Conditions
{
	public class EventTokenDroppedContition : OneShotConditionHandler
	{
		public EventTokenDroppedContition()
		{
		}

		protected override void StartWaiting()
		{
			tutorialController.TutorialEvents.OnEventTokenDropped += Fire;
		}

		protected override void StopWaiting()
		{
			tutorialController.TutorialEvents.OnEventTokenDropped -= Fire;
		}
	}
}
