/*
 * Holds once the auto-progress option has been changed by hand in the current session, as read
 * from a static UserOptions flag. Each manual-change notification from UserOptions calls
 * ConditionUpdated so that the flag is read again.
 */
using CrusadersGame.User;

namespace CrusadersGame.Tutorial.Conditions
{
	public class AutoProgressManualToggleThisSession : TutorialConditionHandler
	{
		public AutoProgressManualToggleThisSession()
		{
		}

		public override bool CheckCondition(TutorialStateDef.NameAndParams condition)
		{
			return UserOptions.AutoProgressManuallyChangedThisSession;
		}

		protected override void StartWaiting()
		{
			UserOptions.OnAutoProgressManuallyChanged += AutoProgressChanged;
		}

		protected override void StopWaiting()
		{
			UserOptions.OnAutoProgressManuallyChanged -= AutoProgressChanged;
		}

		void AutoProgressChanged()
		{
			ConditionUpdated();
		}
	}
}
