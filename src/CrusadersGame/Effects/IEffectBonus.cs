namespace CrusadersGame.Effects
{
	/// <summary>
	/// A source whose effects are scaled by a multiplier of its own.
	/// </summary>
	public interface IEffectBonus
	{
		double GetMultBonus();
	}
}
