namespace CrusadersGame.Effects
{
	/// <summary>
	/// How effect key values fold together: summed as percentages, multiplied, or summed per pool
	/// with the pools multiplied. NotUsed only groups related keys.
	/// </summary>
	public enum EffectKeyCombineMode
	{
		Additive,
		Multiplicative,
		MultiplicativeAddPools,
		NotUsed,
		ADD = Additive,
		Sum = Additive,
	}
}
