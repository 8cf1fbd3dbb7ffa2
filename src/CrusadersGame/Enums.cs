namespace CrusadersGame
{
	/// <summary>
	/// Named ids of particular heroes.
	/// </summary>
	public static class Enums
	{
		/// <summary>
		/// Hero ids come from the server's definitions; none is written into the client, so these
		/// are 0, an id no hero has.
		/// </summary>
		public enum HeroIDs
		{
			AssassinGirl,
		}
	}

	/// <summary>
	/// Graphic ids of the game's own icons. Graphic ids come from the server's definitions; none is
	/// written into the client, so these are 0, no graphic.
	/// </summary>
	public enum CrusadersGraphics
	{
		icon_bm_prestige,
	}
}
