/*
 * Mirrors the static UserOptions.AutoProgress setting. CheckCondition reads it directly, and each
 * change notification prompts ConditionUpdated whether the option was switched on or off.
 */
using CrusadersGame.User;

namespace CrusadersGame.Tutorial.Conditions
{
	public class AutoProgressCondition : TutorialConditionHandler
	{
		public AutoProgressCondition()
		{
		}

		public override bool CheckCondition(TutorialStateDef.NameAndParams condition)
		{
			return UserOptions.AutoProgress;
		}

		protected override void StartWaiting()
		{
			UserOptions.OnAutoProgressChanged += AutoProgressChanged;
		}

		protected override void StopWaiting()
		{
			UserOptions.OnAutoProgressChanged -= AutoProgressChanged;
		}

		void AutoProgressChanged(bool set)
		{
			ConditionUpdated();
		}
	}
}
