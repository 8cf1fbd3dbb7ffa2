namespace CrusadersGame
{
	/// <summary>
	/// Language ids as in GameSettings.LanguageID (1 is English).
	/// </summary>
	public enum GameLanguage
	{
		GERMAN = 2,
		RUSSIAN = 3,
		FRENCH = 4,
		PORTUGUESE = 5,
	}
}
