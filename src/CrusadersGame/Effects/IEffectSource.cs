namespace CrusadersGame.Effects
{
	/// <summary>
	/// Something that effects come from.
	/// </summary>
	public interface IEffectSource : CrusadersGame.GameUtils.ICrusadersObject
	{
	}
}
