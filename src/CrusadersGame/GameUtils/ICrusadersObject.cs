namespace CrusadersGame.GameUtils
{
	/// <summary>
	/// Marks the game's objects that CrusadersObjects can safe-cast.
	/// </summary>
	public interface ICrusadersObject
	{
	}

	/// <summary>
	/// An object that can stand for a T it comes from.
	/// </summary>
	public interface ISource<T>
	{
		T GetAs();
	}

	/// <summary>
	/// As ISource, for objects that need the controller to find their T.
	/// </summary>
	public interface ISourceWithController<T>
	{
		T GetAs(CrusadersGame.GameScreen.CrusadersGameController controller);
	}
}
