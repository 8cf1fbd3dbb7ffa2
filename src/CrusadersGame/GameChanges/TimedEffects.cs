/*
 * Cycles a list of effects on and off with a timer. ApplyEffects starts an off phase. After a
 * random off_time delay (30 is passed as the default), SetEffectsOn builds fresh effects on the
 * campaign data from the stored dictionaries. When on_time is set, it also starts a timer to turn
 * them off again. Each switch unapplies the current effects and refreshes displayed values.
 * RemoveEffects turns the effects off without restarting the timer.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using UnityGameEngine.Utilities;
using CrusadersGame.GameChanges;
using CrusadersGame.GameUtils;

namespace CrusadersGame.GameChanges
{
	public class TimedEffects : IActiveGameChange, IEffectSource
	{
		private Pair<double,double> offTime;
		/// <summary>
		/// Null when on_time is absent.
		/// </summary>
		private RefPair<double,double> onTime;

		private List<Dictionary<string, object>> effects;

		private bool effectsOn;
		private SimpleTimer timer = new SimpleTimer();
		private List<Effect> activeEffects = new List<Effect>();

		private CrusadersGameController controller;

		public TimedEffects(Dictionary<string, object> details)
		{
			this.offTime = SafeRead.DoubleRange(details, "off_time", 30);
			this.onTime = details.ContainsKey("on_time") ? SafeRead.DoubleRangeRef(details, "on_time") : null;

			this.effects = SafeRead.ListDictStrObj(details, "effects");
		}

		public void ApplyEffects(CrusadersGameController controller)
		{
			this.controller = controller;

			this.SetEffectsOff(true);
		}

		private void SetEffectsOn()
		{
			// The running timer is stopped before a new phase starts it again.
			this.timer.Stop();

			foreach (Dictionary<string, object> details in this.effects)
			{
				// Each effect gets its own dictionary, so building the effect def does not change
				// the stored details.
				Dictionary<string, object> effectDetails = new Dictionary<string, object>(details);

				Effect effect = new Effect(this.controller, this, EffectDef.GetEffectDefFromString(null, effectDetails), this.controller.ActiveCampaignData);

				effect.CheckRequirementsAndApply();

				this.activeEffects.Add(effect);
			}

			if (this.onTime != null)
			{
				// The on duration is a uniform draw in the range; for 5..15 and r = 0.2 it is 7.
				double onDuration = this.onTime.First + (Utils.RandomDouble() * (this.onTime.Second - this.onTime.First));

				this.timer.Start((float)onDuration, this.SetEffectsOff);
			}
			else
			{
				this.SetEffectsOff(true);
			}

			this.controller.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default);
		}

		/// <summary>
		/// Parameterless overload given to the timer as its callback.
		/// </summary>
		private void SetEffectsOff()
		{
			this.SetEffectsOff(true);
		}

		private void SetEffectsOff(bool restartTimer)
		{
			this.timer.Stop();

			foreach (Effect effect in this.activeEffects)
			{
				effect.UnApply();
			}

			this.activeEffects.Clear();

			// False only from RemoveEffects, which ends the cycle.
			if (restartTimer)
			{
				// Same uniform draw as the on phase, over the off_time range.
				double offDuration = this.offTime.First + (Utils.RandomDouble() * (this.offTime.Second - this.offTime.First));

				this.timer.Start((float)offDuration, this.SetEffectsOn);
			}

			this.controller.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default);
		}

		public void RemoveEffects()
		{
			this.SetEffectsOff(false);
		}
	}
}
