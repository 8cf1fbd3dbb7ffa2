/*
 * Calls Fire with the level number of each activated area. ConditionValue parses the target level
 * from the first parameter as an integer, so a non-numeric parameter throws.
 */
using System;

namespace CrusadersGame.Tutorial.Conditions
{
	public class EnteredAreaCondition : OneShotConditionHandler<int>
	{
		public EnteredAreaCondition()
		{
		}

		protected override int ConditionValue(TutorialStateDef.NameAndParams condition)
		{
			return Int32.Parse(condition.Params[0]);
		}

		protected override void StartWaiting()
		{
			tutorialController.TutorialEvents.OnAreaActivated += AreaActivated;
		}

		protected override void StopWaiting()
		{
			tutorialController.TutorialEvents.OnAreaActivated -= AreaActivated;
		}

		private void AreaActivated(GameScreen.AreaLevel areaLevel)
		{
			Fire(areaLevel.Level);
		}
	}
}
