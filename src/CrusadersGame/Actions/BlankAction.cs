/*
 * Game action that does nothing and always reports success.
 */
using CrusadersGame.GameScreen;

namespace CrusadersGame.Actions
{
	public class BlankAction : GameAction
	{
		public BlankAction()
		{
		}

		public bool Execute(CrusadersGameController controller)
		{
			return true;
		}
	}
}
