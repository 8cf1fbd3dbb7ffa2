/*
 * Calls the ability handler's storm rider update when executed. Finished has no cleanup.
 */
using UnityGameEngine.Display;
using CrusadersGame.Effects;
using CrusadersGame.Actions;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Abilities
{
	public class StackStormRiderAbility : EffectAction
	{
		public StackStormRiderAbility()
		{
		}
		
		protected override void ExecuteInternal()
		{
			double amount = baseEffectKey.GetSampleEffectAmount();

			controller.ActiveCampaignData.UserData.AbilityHandler.UpdateStormRider();
		}
		
		public override void Finished()
		{
		}
	}
}
