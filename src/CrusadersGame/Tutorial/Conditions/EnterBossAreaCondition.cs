/*
 * A one-shot tutorial condition that fires on an area activation only if the area is a boss area;
 * activations of other areas do nothing.
 */
using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
	public class EnterBossAreaCondition : OneShotConditionHandler
	{

		public EnterBossAreaCondition() { }

		protected override void StartWaiting()
		{
			tutorialController.TutorialEvents.OnAreaActivated += AreaActivated;
		}

		protected override void StopWaiting()
		{
			tutorialController.TutorialEvents.OnAreaActivated -= AreaActivated;
		}

		private void AreaActivated(AreaLevel areaLevel)
		{
			if (areaLevel.IsBossArea)
				Fire();

		}
	}
}
