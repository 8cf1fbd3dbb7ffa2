/*
 * Builds up charges over time and, when a hero is killed, may spend one to launch a FireStorm at
 * all targetable monsters. Init must set the chance, amount and charge limits before AddEffect
 * starts charging, and charges always start at zero. Storms stay in activeFirestorms until their
 * OnDone callback removes them.
 */
using UnityGameEngine.Utilities;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Effects;

namespace CrusadersGame.GameScreen
{
	public class StormOfFlameHandler : ActiveEffectKeyHandler
	{
		private int charges = 0;
		private int maxCharges;
		private int chargeCooldown;
		private SimpleTimer chargeTimer = new SimpleTimer();
		private HashSet<FireStorm> activeFirestorms = new HashSet<FireStorm>();
		private double chance;
		private double amount;
		private bool active;

		public void Init(double chance, double amount, int maxCharges, int chargeCooldown)
		{
			this.chance = chance;
			this.amount = amount;
			this.charges = 0;
			this.maxCharges = maxCharges;
			this.chargeCooldown = chargeCooldown;
		}
		
		protected override void AddEffect()
		{
			// With maxCharges at 0 no timer starts, so charges never build up and no storm can
			// fire.
			if (this.maxCharges != 0)
			{
				SetTimer();
			}
			activeCampaign.EventDispatcher.HeroKilled += HeroKilled;
		}

		private void SetTimer()
		{
			chargeTimer.Stop();
			chargeTimer.Start(chargeCooldown, ChargeCooldown);
		}

		/// <summary>
		/// Adds one charge per cooldown and re-arms the timer until the maximum is reached. With a
		/// maximum of 2 and a cooldown of 30, charges reach 1 at 30 and 2 at 60, then the timer
		/// stops.
		/// </summary>
		private void ChargeCooldown()
		{
			charges += 1;
			if (charges < maxCharges)
			{
				SetTimer();
			}
		}

		private void HeroKilled(ActiveCampaignData e, Hero data)
		{
			if (charges > 0)
			{
				double roll = Utils.RandomDouble();
				if (roll < chance)
				{
					charges -= 1;
					// The timer stops at the maximum, so spending a charge restarts it.
					if (!chargeTimer.Active)
					{
						SetTimer();
					}
					DoStormOfFlame();
				}
			}
		}

		private void DoStormOfFlame()
		{
			List<Monster> monsters = controller.Area.GetTargetableMonsters().ToList<Monster>();
			if (monsters.Count > 0)
			{
				FireStorm active = new FireStorm();
				activeFirestorms.Add(active);
				active.OnDone = FireStormDone;
				// The damage multiplier is the handler's amount combined multiplicatively with the
				// effect key value.
				active.Init(controller, monsters, activeCampaign.EffectKeys.GetEffectKeyValue(
					"storm_of_flame_damage_mult", null,
					amount,
					EffectKeyCombineMode.Multiplicative,
					queryParams: new EffectKeyQueryParams(controller)));
			}
		}

		private void FireStormDone(FireStorm fireStorm)
		{
			activeFirestorms.Remove(fireStorm);
		}

		protected override void RemoveEffect()
		{
			chargeTimer.Stop();
			activeCampaign.EventDispatcher.HeroKilled -= HeroKilled;
		}
	}
}
