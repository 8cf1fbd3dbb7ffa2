/*
 * Keeps one effect whose amount keeps drifting. The effect is applied at a start value; it is then
 * tweened again and again from its current amount to a random target in the tween range, over a
 * random duration, with an optional random hold between tweens. Tween frames write through
 * UpdateEffect, which limits writes to once per UpdateEvery of Utils.GetTimer time unless forced.
 * HandleAreaChanged resets the amount and restarts the cycle, and RemoveEffects stops both timers
 * and unapplies the effect.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameUtils;
using UnityGameEngine.Utilities;
using CrusadersGame.GameScreen;

namespace CrusadersGame.GameChanges {
	public class RandomEffectTween : IManualActiveGameChange, IEffectSource {
		public static readonly long UpdateEvery = 600;

		private Pair<double, double> tweenRange;
		private Pair<double, double> tweenTimeRange;
		private Pair<double, double> holdTimeRange;
		private SimpleTween.TweenFunction tweenFunc;
		private string effectString;
		private double? tweenStartValue;

		private SimpleTween tween = new SimpleTween();
		private SimpleTimer holdTimer = new SimpleTimer();

		private Effect effect;
		private CrusadersGameController controller;
		private bool oldDynamicResizing;
		private long lastUpdate;
		private float lastValue;

		public RandomEffectTween(Dictionary<string, object> details) {
			// Each range is a low/high pair, and values are drawn uniformly between them by
			// GetRandomRangeValue.
			this.tweenRange = SafeRead.DoubleRange(details, "tween", 0);
			this.tweenTimeRange = SafeRead.DoubleRange(details, "tween_time", 5);
			this.holdTimeRange = SafeRead.DoubleRange(details, "tween_hold", 0);
			this.effectString = SafeRead.GetString(details, "effect_string");
			// Null means each start or reset amount is drawn at random from the tween range.
			this.tweenStartValue = details.ContainsKey("tween_start_value") ? (double?)SafeRead.Double(details, "tween_start_value") : null;

			string tweenFuncString = SafeRead.GetString(details, "tween_func");
			this.tweenFunc = SimpleTween.EaseLinear;
			switch(tweenFuncString) {
				case "quad_ease_in":
					this.tweenFunc = SimpleTween.QuadEaseIn;
					break;
				case "quad_ease_out":
					this.tweenFunc = SimpleTween.QuadEaseOut;
					break;
				case "quad_ease_in_out":
					this.tweenFunc = SimpleTween.QuadEaseInOut;
					break;
				case "none":
				default:
					this.tweenFunc = SimpleTween.EaseLinear;
					break;
			}
		}

		public void ApplyEffects(CrusadersGameController controller) {
			this.controller = controller;
			
			float startAmount = (float)(this.tweenStartValue ?? GetRandomRangeValue(this.tweenRange));
			string startEffectString = this.effectString.Replace("$(amount)", string.Empty+startAmount);
			// The effect is applied to the campaign data, with this object as its source.
			this.effect = new Effect(controller, this, EffectDef.GetEffectDefFromString(startEffectString, null), controller.ActiveCampaignData);
			this.effect.CheckRequirementsAndApply();
			this.UpdateEffect(startAmount, true);
			// Calling TweenFinished here starts the hold-then-tween loop, which re-enters through
			// the tween's OnFinish.
			this.TweenFinished();
		}

		private void StartTween() {
			this.tween.Stop();
			// Each tween starts from the effect's current amount, so the value never jumps between
			// tweens.
			this.tween.Init(this.UpdateEffect, this.tweenFunc, (float)this.effect.GetSampleEffectAmount(), GetRandomRangeValue(this.tweenRange), GetRandomRangeValue(this.tweenTimeRange));
			this.tween.OnFinish = this.TweenFinished;
		}

		private void TweenFinished() {
			this.UpdateEffect();
			float hold = GetRandomRangeValue(this.holdTimeRange);
			if(hold > 0) {
				this.holdTimer.Start(hold, this.StartTween);
			} else {
				this.StartTween();
			}
		}

		private void UpdateEffect() {
			this.UpdateEffect(this.lastValue, true);
		}

		private void UpdateEffect(float val) {
			this.UpdateEffect(val, false);
		}

		private void UpdateEffect(float val, bool force) {
			this.lastValue = val;
			long now = Utils.GetTimer();
			// With lastUpdate 1000, a call at 1500 only records lastValue and one at 1601 writes
			// it. The forced UpdateEffect() at the end of a tween then commits the final value.
			if(force || this.lastUpdate + UpdateEvery < now) {
				this.lastUpdate = now;
				if(this.effect != null) {
					this.effect.BaseEffectKey.SetEffectAmount(val, true);
					this.controller.ActiveCampaignData.DisplayValuesUpdated();
				}
			}
		}

		private float GetRandomRangeValue(Pair<double, double> range) {
			// For the range 2..6 and a roll of 0.25: 2 + 0.25 × 4 = 3.
			return (float)(range.First + Utils.RandomDouble()*(range.Second-range.First));
		}

		public void RemoveEffects() {
			this.tween.Stop();
			this.holdTimer.Stop();
			if(this.effect != null) {
				this.effect.UnApply();
				this.effect = null;
			}
		}

		public void HandleAreaChanged(int areaLevel) {
			this.tween.Stop();
			this.holdTimer.Stop();
			// Forced so the new area shows the reset amount at once, before the next tween begins.
			this.UpdateEffect((float)(this.tweenStartValue ?? GetRandomRangeValue(this.tweenRange)), true);
			this.TweenFinished();
		}
	}
}
