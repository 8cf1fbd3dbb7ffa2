using CrusadersGame.GameScreen;

namespace CrusadersGame.Effects
{
	/// <summary>
	/// Gives the level that levelled effect amounts grow with, and tells when it changes.
	/// </summary>
	public interface IEffectLevelSource
	{
		System.Action<IEffectLevelSource> OnLevelChanged { get; set; }
		int GetEffectLevel(ActiveCampaignData acd);
	}
}
