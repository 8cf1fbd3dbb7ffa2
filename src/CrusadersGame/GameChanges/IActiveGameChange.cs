using CrusadersGame.GameScreen;

namespace CrusadersGame.GameChanges
{
	/// <summary>
	/// A game change that applies effects while its campaign runs.
	/// </summary>
	public interface IActiveGameChange
	{
		void ApplyEffects(CrusadersGameController controller);
		void RemoveEffects();
	}

	/// <summary>
	/// A game change that is told of each new area itself.
	/// </summary>
	public interface IManualActiveGameChange : IActiveGameChange
	{
		void HandleAreaChanged(int areaLevel);
	}
}
