/*
 * Periodically picks a random living, non-escort hero in the formation and takes a configured
 * fraction of that hero's max health, optionally playing an animation first. ApplyEffects arms a
 * timer whose delay is every plus a random extra of up to time_random_range. When the timer fires,
 * DoDamageEffect either re-arms it, because the area, tags, a transition or a cinematic rule it
 * out or no hero qualifies, or it picks a target and an effect. The effect calls ApplyDamage at
 * its hit moment and EffectDone when its visuals end, and EffectDone re-arms the timer.
 * RemoveEffects clears the active flag, which stops StartTimer from re-arming.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.VisualEffects;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameChanges {
	public class RandomCrusaderDamage : IActiveGameChange {
		/// <summary>
		/// Base delay between strikes, passed to the timer unchanged.
		/// </summary>
		private double every;
		/// <summary>
		/// Extra random delay on top of every; it stays zero when time_random_range is absent, so
		/// the delay is fixed.
		/// </summary>
		private double timeRandomRange;
		/// <summary>
		/// Stored as a fraction: a configured 25 becomes 0.25, so a hero with 400 max health loses
		/// 100 per strike.
		/// </summary>
		private double percent;
		/// <summary>
		/// Comma-separated spec: the first field picks the effect kind, and for from_slot the
		/// second field is the source slot index.
		/// </summary>
		private string visualEffect;
		private int graphicId;
		/// <summary>
		/// Null means every area qualifies; otherwise the current area must share at least one tag
		/// with this set.
		/// </summary>
		private HashSet<string> forAreaTags;
		/// <summary>
		/// Kept so the optional hit_frame, scale and delay keys can be read at strike time.
		/// </summary>
		private Dictionary<string, object> details;

		private SimpleTimer timer = new SimpleTimer();

		private bool active;
		private CrusadersGameController controller;
		/// <summary>
		/// Chosen at strike time and checked again when damage lands, since the slot's hero can
		/// change during the animation.
		/// </summary>
		private FormationSlot target;

		/// <summary>
		/// Stays true unless boss_levels is given.
		/// </summary>
		private bool activeOnBossLevels = true;

		public RandomCrusaderDamage(Dictionary<string, object> details) {
			this.details = details;
			this.every = SafeRead.Double(details, "every");
			if(details.ContainsKey("time_random_range")) {
				this.timeRandomRange = SafeRead.Double(details, "time_random_range");
			}
			this.percent = SafeRead.Double(details, "percent") / 100;
			this.visualEffect = SafeRead.GetString(details, "effect");
			this.graphicId = SafeRead.Int(details, "graphic_id");
			if(details.ContainsKey("boss_levels")) {
				this.activeOnBossLevels = SafeRead.Bool(details, "boss_levels");
			}
			if(details.ContainsKey("for_area_tags")) {
				this.forAreaTags = new HashSet<string>(SafeRead.ListString(details, "for_area_tags"));
			}
		}

		/// <summary>
		/// active must be set before StartTimer, which does nothing while inactive.
		/// </summary>
		public void ApplyEffects(CrusadersGameController controller) {
			this.controller = controller;
			this.active = true;
			this.StartTimer();
		}

		/// <summary>
		/// An effect already in flight is not cancelled and its damage can still land, but its
		/// EffectDone no longer re-arms because active is false.
		/// </summary>
		public void RemoveEffects() {
			this.active = false;
			this.timer.Stop();
		}

		private void DoDamageEffect() {
			// Any one failed check skips this strike but reschedules it, so the cycle keeps
			// running.
			bool notValid = false;
			if(!this.activeOnBossLevels && this.controller.ActiveCampaignData.CurrentArea.IsBossArea) {
				notValid = true;
			}
			if(this.forAreaTags != null && !this.controller.ActiveCampaignData.CurrentArea.AreaDef.Tags.Intersect(this.forAreaTags).Any()) {
				notValid = true;
			}
			if(this.controller.Transistioning) {
				notValid = true;
			}
			if(this.controller.Area.InCinematic) {
				notValid = true;
			}
			if(notValid) {
				this.StartTimer();
				return;
			}

			// Escorts and dead heroes can never be targeted.
			var slots = this.controller.Formation.Slots.Where((FormationSlot s) => { return s.HasHero && !s.GetHero().IsEscort && s.GetHero().Alive; }).ToList();
			if(slots.Count == 0) {
				this.StartTimer();
				return;
			}

			// Uniform index: with 3 slots, a roll of 0.7 gives floor(2.1) = 2, the last slot.
			int randomItem = (int)Math.Floor(Utils.RandomDouble()*slots.Count);
			this.target = slots[randomItem];
			DamageEffect effect = null;
			string[] effectStringArray = this.visualEffect.Split(new char[]{ ',' });
			// An unrecognised kind leaves effect null, so damage is applied at once with no
			// visuals.
			switch(effectStringArray[0]) {
				case "drop":
					effect = new DropEffect();
					break;
				case "from_slot":
					// A spec of from_slot,3 fires the projectile from formation slot 3.
					effect = new ShootFromSlotEffect(int.Parse(effectStringArray[1]));
					break;
				case "simple_animation":
					int? hitFrame = (this.details.ContainsKey("hit_frame") ? (int?)(SafeRead.Int(this.details, "hit_frame")) : (int?)null);
					int? scale = (this.details.ContainsKey("scale") ? (int?)(SafeRead.Int(this.details, "scale")) : (int?)null);
					// Absent keys pass null so the effect falls back to its own defaults; scale is
					// read as an integer and widened to float.
					effect = new SimpleAnimationEffect(hitFrame, (scale != null ? (float?)scale.Value : null));
					break;
				case "lightning":
					int? hitFrameL = (this.details.ContainsKey("hit_frame") ? (int?)(SafeRead.Int(this.details, "hit_frame")) : (int?)null);
					int? scaleL = (this.details.ContainsKey("scale") ? (int?)(SafeRead.Int(this.details, "scale")) : (int?)null);
					// delay is read as a double and narrowed to float; null means the animation
					// starts immediately.
					effect = new LightningEffect(hitFrameL, (scaleL != null ? (float?)scaleL.Value : null), (this.details.ContainsKey("delay") ? (float?)(SafeRead.Double(this.details, "delay")) : (float?)null));
					break;
			}
			if(effect == null) {
				this.ApplyDamage();
				this.StartTimer();
			} else {
				// Handlers are attached before Go because SimpleAnimationEffect can invoke both
				// callbacks synchronously inside Go.
				effect.OnDamage += this.ApplyDamage;
				effect.OnDone += this.EffectDone;
				effect.Go(this.controller, this.target, this.graphicId);
			}
		}

		private void ApplyDamage() {
			// Re-checked because the hero may have died or been replaced while the animation
			// played.
			if(this.target.HasHero && !this.target.GetHero().IsEscort && this.target.GetHero().Alive) {
				Hero hero = this.target.GetHero();
				hero.ChangeHealthBy(-this.target.GetHero().MaxHealth*this.percent, true);
				// Follow-up effects are applied only to heroes who survive the hit.
				if(hero.Alive) {
					// Each effect key of this name on the hero or its parents that carries
					// effect_details spawns a one-off effect on the hero.
					foreach(EffectKey key in hero.EffectKeys.GetEffectsByKey("effect_when_hit_random_crusader_damage", EffectKeyCollection.ParentMode.IncludeParents, new EffectKeyQueryParams(this.controller, false, true, true, false, true, null))) {
						if(key.Data.ContainsKey("effect_details")) {
							var data = SafeRead.DictStrObj(key.Data, "effect_details");
							double amount = key.GetDefaultComputedAmount(null);
							if(data.ContainsKey("effect_string")) {
								// Both placeholder spellings are replaced with the key's computed
								// amount; an amount of 50 turns "$amount" into "50".
								data["effect_string"] = (SafeRead.GetString(data, "effect_string")).Replace("$amount", string.Empty+amount).Replace("$(amount)", string.Empty+amount);
							}
							EffectDef effectDef = EffectDef.GetEffectDefFromJSONObject(data);
							// The new effect is sourced from, and named after, the current
							// objective.
							Effect effect = new Effect(this.controller, new SimpleEffectSource(this.controller.ActiveCampaignData.CurrentObjective.Name), effectDef, hero);
							effect.OverrideOwnerName(this.controller.ActiveCampaignData.CurrentObjective.Name);
							effect.RemoveOnFinish();
							effect.BaseEffectKey.SetEffectAmount(amount, true);
							effect.CheckRequirementsAndApply();
						}
					}
				}
			}
		}

		private void EffectDone() {
			this.StartTimer();
		}

		/// <summary>
		/// With every 30, a range of 10 and a roll of 0.5, the next strike is set for 35.
		/// </summary>
		private void StartTimer() {
			if(!this.active) {
				return;
			}
			this.timer.Start((float)(this.every + Utils.RandomDouble()*(this.timeRandomRange)), new SimpleTimerTick(this.DoDamageEffect));
		}

		/// <summary>
		/// Go stores the shared context; each subclass invokes OnDamage at its hit moment and
		/// OnDone once its visuals have finished.
		/// </summary>
		private abstract class DamageEffect {
			protected FormationSlot target;
			protected int graphicId;
			protected CrusadersGameController controller;

			public Action OnDamage;
			public Action OnDone;

			protected DamageEffect() {
			}

			public virtual void Go(CrusadersGameController controller, FormationSlot target, int graphicId) {
				this.controller =  controller;
				this.target = target;
				this.graphicId = graphicId;
			}
		}

		/// <summary>
		/// Moves a projectile in a straight line from a fixed slot to the target over 0.2, then
		/// shows a smoke puff, applies damage, and reports done when the smoke ends.
		/// </summary>
		private class ShootFromSlotEffect : DamageEffect {
			private SimpleTween shootTween = new SimpleTween();
			private int slotId;
			private Drawable projectile;
			private float startX;
			private float startY;

			public ShootFromSlotEffect(int slotId) {
				this.slotId = slotId;
			}

			public override void Go(CrusadersGameController controller, FormationSlot target, int graphicId) {
				base.Go(controller, target, graphicId);
				this.startX = controller.Formation.Slots[this.slotId].SlotBasePosition.x;
				this.startY = controller.Formation.Slots[this.slotId].SlotBasePosition.y;
				this.projectile = new Drawable(graphicId);
				controller.GameScreen.CharacterLayer.addChild(this.projectile);
				// Places the projectile at the source position before the tween's first update.
				this.UpdateProjectile(0);

				this.shootTween.Stop();
				this.shootTween.Init(this.UpdateProjectile, SimpleTween.EaseLinear, 0, 1, 0.2f);
				this.shootTween.OnFinish = FinishedTween;
			}

			private void UpdateProjectile(float val) {
				// Linear interpolation: at val 0.5 the projectile is halfway between the source
				// and target slots.
				this.projectile.X = this.startX * (1-val) + this.target.SlotBasePosition.x * val;
				this.projectile.Y = this.startY * (1-val) + this.target.SlotBasePosition.y * val;
				// Mirrors the projectile when it travels toward smaller x.
				if(this.startX > this.target.SlotBasePosition.x && this.projectile.ScaleX > 0) {
					this.projectile.ScaleX *= -1;
				}
				if(this.startX < this.target.SlotBasePosition.x && this.projectile.ScaleX < 0) {
					this.projectile.ScaleX *= 1;
				}
			}

			private void FinishedTween() {
				this.projectile.RemoveFromParent();
				Drawable hitEffect = new Drawable("EffectSmoke");
				hitEffect.StopAtEnd = true;
				hitEffect.AnimationCompleted += this.HitEffectComplete;
				hitEffect.gotoAndPlay(1, Drawable.PlayMode.Forwards);
                hitEffect.X = this.target.SlotBasePosition.x;
				hitEffect.Y = this.target.SlotBasePosition.y + 1f;
                this.controller.GameScreen.CharacterLayer.addChild(hitEffect);

				// Damage lands as the projectile arrives, while OnDone waits for the smoke
				// animation to finish.
				this.OnDamage?.Invoke();
			}

			private void HitEffectComplete(Drawable hitEffect) {
				hitEffect.RemoveFromParent();
				this.OnDone?.Invoke();
			}
		}

		/// <summary>
		/// Drops the graphic from above onto the target, bounces it Bounces times with one smoke
		/// puff per landing, waits, then fades it out.
		/// </summary>
		private class DropEffect : DamageEffect {
			private Drawable drop;
			private float currentTime;
			private float totalTime;
			private bool calledDamage;
			private int numExplosionsStarted;
			private int numExplosionsDone;
			private bool fadeFinished;

			private SimpleTimer waitTimer = new SimpleTimer();
			private SimpleTween fadeTween = new SimpleTween();

			private static readonly float StartY = -50;
			private static readonly int Bounces = 2;
			private static readonly float DropTime = 0.8f;
			private static readonly float BounceTime = 0.6f;
			private static readonly float BounceAmount = 0.5f;

			public DropEffect() {
			}

			public override void Go(CrusadersGameController controller, FormationSlot target, int graphicId) {
				base.Go(controller, target, graphicId);
				EnterFrameManager.Instance.Add(this, this.Update);
				this.drop = new Drawable(graphicId);
				controller.GameScreen.CharacterLayer.addChild(this.drop);
				this.drop.Z = target.SlotBasePosition.y + 1f;
				this.drop.X = target.SlotBasePosition.x;
				this.drop.Y = StartY;
				// With the defaults, 0.8 + 0.6 × 2 = 2.0 in total.
				this.totalTime = DropTime + BounceTime*Bounces;
				this.currentTime = 0;
			}

			private void Update(float timeElapsed) {
				if(this.currentTime < this.totalTime) {
					// Clamped to totalTime so the equality check holds exactly once, starting the
					// 1-unit wait before the fade.
					this.currentTime = Math.Min(this.totalTime, this.currentTime + timeElapsed);
					if(this.currentTime == this.totalTime) {
						this.waitTimer.Start(1, this.WaitFinished);
					}
				}
				if(this.currentTime >= DropTime) {
					// Counts the landings so far: at time 1.5, floor(0.7 / 0.6) + 1 = 2, from the
					// impacts at 0.8 and 1.4; at the end the count is pinned to Bounces+1.
					int monkies = (int)Math.Floor((this.currentTime - DropTime) / BounceTime)+1;
					if(this.currentTime >= totalTime) {
						monkies = Bounces+1;
					}
					// A loop rather than an if, so a long frame that skips past several landings
					// still starts one smoke per landing.
					while(this.numExplosionsStarted < monkies) {
						this.numExplosionsStarted++;
						Drawable hitEffect = new Drawable("EffectSmoke");
						hitEffect.StopAtEnd = true;
						hitEffect.AnimationCompleted += this.ExplosionComplete;
						hitEffect.gotoAndPlay(1, Drawable.PlayMode.Forwards);
                		hitEffect.X = this.target.SlotBasePosition.x;
						hitEffect.Y = this.target.SlotBasePosition.y + 1f;
			            this.controller.GameScreen.CharacterLayer.addChild(hitEffect);
					}
				}
				// Damage fires once, at 1.4 with the defaults, the same moment as the second
				// landing.
				if(!this.calledDamage && this.currentTime >= DropTime + BounceTime) {
					this.OnDamage?.Invoke();
					this.calledDamage = true;
				}
				float t = this.GetDropT(this.currentTime);
				this.drop.Y = StartY*(1-t) + this.target.SlotBasePosition.y*t;
				// Finishes only when all landing smokes have started and completed and the fade is
				// done, then stops receiving frame updates.
				if(this.numExplosionsStarted == Bounces+1 && this.numExplosionsDone == this.numExplosionsStarted && this.fadeFinished) {
					EnterFrameManager.Instance.Remove(this);
					this.OnDone?.Invoke();
				}
			}

			private void ExplosionComplete(Drawable explosion) {
				explosion.RemoveFromParent();
				this.numExplosionsDone++;
			}

			/// <summary>
			/// Maps elapsed time to a 0..1 position, where 1 is resting on the slot. Bounce n rises
			/// to 1 − 0.5 × 0.65^n and falls back: bounce 0 peaks at 0.5 and bounce 1 at 0.675,
			/// each over half of BounceTime.
			/// </summary>
			private float GetDropT(float t) {
				if(t < DropTime) {
					return SimpleTween.QuadEaseIn(t, 0, 1, DropTime);
				}
				t -= DropTime;

				int bounce = (int)Math.Floor(t / BounceTime);
				float squish = BounceAmount*(float)Math.Pow(0.65,bounce);
				t = (t-BounceTime*bounce)/BounceTime;
				if(t < 0.5f) {
					return SimpleTween.QuadEaseOut(t, 1, -squish, 0.5f);
				}
				t -= 0.5f;
				return SimpleTween.QuadEaseIn(t, 1-squish, squish, 0.5f);
			}

			/// <summary>
			/// Fades the alpha from 1 to 0 over 1 unit, then removes the drop.
			/// </summary>
			private void WaitFinished() {
				this.fadeTween.OnFinish = this.FadeFinished;
				this.fadeTween.Init(this.UpdateFade, SimpleTween.EaseLinear, 1, 0, 1);
			}

			private void UpdateFade(float val) {
				this.drop.Alpha = val;
			}

			private void FadeFinished() {
				this.drop.RemoveFromParent();
				this.fadeFinished = true;
			}
		}

		/// <summary>
		/// Behaves like SimpleAnimationEffect, but can delay the animation's start and triggers
		/// lightning on any active rain effect immediately, whatever the delay.
		/// </summary>
		private class LightningEffect : SimpleAnimationEffect {
			private float? delay;
			private SimpleTimer delayTimer = new SimpleTimer();

			public LightningEffect(int? hitFrame = null, float? animScale = null, float? delay = null) : base(hitFrame, animScale) {
				this.delay = delay;
			}

			public override void Go(CrusadersGameController controller, FormationSlot target, int graphicId) {
				if(!this.delay.HasValue) {
					base.Go(controller, target, graphicId);
				} else {
					this.delayTimer.Start(this.delay.Value, () => {
						base.Go(controller, target, graphicId);
					});
				}

				// rain is null when no rain effect is shown, and then no lightning is triggered.
				RainEffect rain = controller.GetFullScreenEffect<RainEffect>(false);
				rain?.DoLightningNow();
			}
		}

		/// <summary>
		/// Plays the graphic on the target and applies damage at hitFrame, or at the animation's
		/// end when hitFrame is unset. It adds one smoke puff and reports done once that puff
		/// completes.
		/// </summary>
		private class SimpleAnimationEffect : DamageEffect {
			private int? hitFrame;
			private float? animScale;
			private Drawable anim;

			private bool calledDamage;
			private int numExplosionsStarted;
			private int numExplosionsDone;

			public SimpleAnimationEffect(int? hitFrame = null, float? animScale = null) {
				this.hitFrame = hitFrame;
				this.animScale = animScale;
			}

			public override void Go(CrusadersGameController controller, FormationSlot target, int graphicId) {
				base.Go(controller, target, graphicId);
				EnterFrameManager.Instance.Add(this, this.Update);
				this.anim = new Drawable(graphicId);
				// A single-frame graphic, or a hitFrame not below TotalFrames (for example 10 with
				// 10 frames), skips the animation and goes to the immediate path below.
				if(this.anim.TotalFrames > 1) {
					if(!this.hitFrame.HasValue || this.anim.TotalFrames > this.hitFrame.Value) {
						this.anim.ScaleX = this.anim.ScaleY = this.animScale ?? 1;
						this.anim.gotoAndPlay(1, Drawable.PlayMode.Forwards);
						this.anim.StopAtEnd = true;
						if(this.hitFrame.HasValue) {
							this.anim.SetFrameEvent(this.anim.GetSequence(), this.hitFrame.Value, this.HitFrame);
						} else {
							this.anim.AnimationCompleted += this.HitFrame;
						}
						this.anim.AnimationCompleted += this.AnimDone;
						controller.GameScreen.CharacterLayer.addChild(this.anim);
						anim.Z = target.SlotBasePosition.y + 1f;
						anim.X = target.SlotBasePosition.x;
						anim.Y = target.SlotBasePosition.y;
						return;
					}
				}
				// On this path both OnDamage and OnDone fire inside Go itself.
				this.MakeDamageCall();
				this.Done();
			}

			private void AnimDone(Drawable d) {
				this.anim.RemoveFromParent();
			}

			private void MakeDamageCall() {
				// The flag ensures damage and the smoke puff happen only once per effect.
				if(!this.calledDamage) {
					this.OnDamage?.Invoke();
					this.calledDamage = true;
					this.numExplosionsStarted++;
					Drawable hitEffect = new Drawable("EffectSmoke");
					hitEffect.StopAtEnd = true;
					hitEffect.AnimationCompleted += this.ExplosionComplete;
					hitEffect.gotoAndPlay(1, Drawable.PlayMode.Forwards);
					hitEffect.X = this.target.SlotBasePosition.x;
					hitEffect.Y = this.target.SlotBasePosition.y + 1f;
					this.controller.GameScreen.CharacterLayer.addChild(hitEffect);
				}
			}

			private void HitFrame(Drawable d) {
				this.MakeDamageCall();
			}

			private void Update(float timeElapsed) {
				// Polled every frame; done once the single smoke finishes, while the main
				// animation removes itself separately in AnimDone.
				if(this.numExplosionsStarted == 1 && this.numExplosionsDone == this.numExplosionsStarted) {
					this.Done();
				}
			}

			private void Done() {
				EnterFrameManager.Instance.Remove(this);
				this.OnDone?.Invoke();
			}

			private void ExplosionComplete(Drawable explosion) {
				explosion.RemoveFromParent();
				this.numExplosionsDone++;
			}
		}
	}
}
