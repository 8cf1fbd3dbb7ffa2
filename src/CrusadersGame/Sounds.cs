namespace CrusadersGame
{
	/// <summary>
	/// Names of the sound clips that the game plays by name.
	/// </summary>
	public static class Sounds
	{
		public const string UIConfirm = "UIConfirm";
		public const string AreaCompleted = "AreaCompleted";
	}

	/// <summary>
	/// Sound effect clip names.
	/// </summary>
	public static class SFX
	{
		public static class Sounds
		{
			public const string Click3 = "Click3";
		}
	}
}
