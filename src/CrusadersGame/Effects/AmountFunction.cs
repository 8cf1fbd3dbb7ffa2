using CrusadersGame.GameScreen;

namespace CrusadersGame.Effects
{
	/// <summary>
	/// Reworks an effect key's amount for one query and collection.
	/// </summary>
	public delegate double AmountFunction(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData);
}
