/*
 * Calls Fire when the user data dispatcher raises GameReset, and listens only between StartWaiting
 * and StopWaiting.
 */
namespace CrusadersGame.Tutorial.Conditions
{
	public class ConfirmResetCondition : OneShotConditionHandler
	{
		public ConfirmResetCondition()
		{
		}

		protected override void StartWaiting()
		{
			controller.UserData.EventDispatcher.GameReset += GameReset;
		}

		protected override void StopWaiting()
		{
			controller.UserData.EventDispatcher.GameReset -= GameReset;
		}

		private void GameReset(User.UserData e)
		{
			Fire();
		}
	}
}
