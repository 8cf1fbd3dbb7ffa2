/*
 * Adds the effect amount, read as a percent, to the next-ability multiplier. An amount of 50
 * passes 0.5.
 */
using CrusadersGame.GameScreen;
using CrusadersGame.Effects;
using CrusadersGame.Actions;

namespace CrusadersGame.Abilities
{
	public class NextAbilityMultiplierAbility : EffectAction
	{
		public NextAbilityMultiplierAbility()
		{
		}
		
		public override void Finished()
		{
		}

		protected override void ExecuteInternal()
		{
			double amount = baseEffectKey.GetSampleEffectAmount();
			controller.ActiveCampaignData.UserData.AbilityHandler.AddAbilityMultiplier(amount / 100f);
		}
	}
}
