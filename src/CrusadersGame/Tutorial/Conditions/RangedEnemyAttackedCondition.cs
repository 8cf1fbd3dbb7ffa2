/*
 * Calls Fire on each OnRangedEnemyAttacked from TutorialEvents, with Fire attached directly as the
 * handler.
 */
namespace CrusadersGame.Tutorial.Conditions
{
	public class RangedEnemyAttackedCondition : OneShotConditionHandler
	{
		public RangedEnemyAttackedCondition() : base()
		{
		}

		protected override void StartWaiting()
		{
			tutorialController.TutorialEvents.OnRangedEnemyAttacked += Fire;
		}

		protected override void StopWaiting()
		{
			tutorialController.TutorialEvents.OnRangedEnemyAttacked -= Fire;
		}
	}
}
