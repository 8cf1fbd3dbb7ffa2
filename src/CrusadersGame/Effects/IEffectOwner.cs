namespace CrusadersGame.Effects
{
	/// <summary>
	/// Something that holds effect keys: a hero, a slot, a monster, the campaign.
	/// </summary>
	public interface IEffectOwner : CrusadersGame.GameUtils.ICrusadersObject
	{
		EffectKeyCollection EffectKeys { get; }
	}
}
