/*
 * Contract for actions run against the controller. The result reports whether the action took
 * effect.
 */
using CrusadersGame.GameScreen;

namespace CrusadersGame.Actions
{
	public interface GameAction
	{
		bool Execute(CrusadersGameController controller);
	}
}
