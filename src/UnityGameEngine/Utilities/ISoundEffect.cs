namespace UnityGameEngine.Utilities
{
	/// <summary>
	/// A sound in the game's sound table, found by its ID.
	/// </summary>
	public interface ISoundEffect
	{
		int ID { get; }
		string Name { get; }
		double Volume { get; }
	}

	/// <summary>
	/// IDs of the engine's interface sounds in the game's sound table.
	/// </summary>
	public enum Sfxid { UI_MouseOver = 1, UI_MouseOff, UI_MouseDown, UI_Purchase, UI_WindowOpen, UI_WindowClose }
}
