/*
 * Gives each formation slot a percent-based heal handler and registers it with the formation's
 * timed actions at 0.5. Finished turns the handlers off rather than removing them.
 */
using CrusadersGame.Effects;
using CrusadersGame.Actions;
using System.Collections.Generic;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Abilities
{
	public class RegenPartyHealthAbility : EffectAction
	{
		private List<SlotHealOrDamageHandler> handlers;

		public RegenPartyHealthAbility()
		{
		}
		
		protected override void ExecuteInternal()
		{
			// The amount is a percent, so 5 becomes a heal value of 0.05.
			double healPerSec = baseEffectKey.GetSampleEffectAmount() / 100f;
			handlers = new List<SlotHealOrDamageHandler>();

			foreach (FormationSlot slot in controller.Formation.Slots)
			{
				SlotHealOrDamageHandler handler = new SlotHealOrDamageHandler(SlotHealOrDamageHandler.Mode.Heal, baseEffectKey.Parent, healPerSec, SlotHealOrDamageHandler.ValueModeType.Percent, slot);
				// Handlers are kept so Finished can deactivate exactly those created here.
				controller.Formation.TimedActions.AddAction(0.5f, handler);
				handlers.Add(handler);
			}
		}
		
		public override void Finished()
		{
			foreach (SlotHealOrDamageHandler handler in handlers)
			{
				handler.Active = false;
			}
		}
	}
}
