/*
 * Concrete projectiles that customize the Projectile base through its hooks. The constructor sets
 * speed and graphics, and Go starts a shot, usually after base.Go, adding a lazily created graphic
 * that is kept across shots. UpdateMove receives the move tween's value, while MoveComplete,
 * Impact, ImpactComplete and Finished decide how the hit and the cleanup play out. Area shots
 * collect extra targets from AOETargetCallback and decorate them with pooled hit animations, and
 * damage is reported through DamageCallback as a fraction of the shot. ChangoUnchained skips
 * base.Go and runs its own two tweens, and EldritchBlast holds a beam on its target and splits the
 * damage into ticks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

using CrusadersGame.Defs;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.GameScreen.Formations.Character;
using CrusadersGame.GameScreen.Projectiles;

namespace CrusadersGame.GameScreen {
	public class AcidArrow : Projectile {
		/// <summary>
		/// Pooled hit animations keyed by graphic name; usedHitEffects holds the ones still
		/// playing, and each returns to the pool when its animation completes.
		/// </summary>
		private ObjectPool<Drawable, string> hitEffectPool = new ObjectPool<Drawable, string>();
		private List<Drawable> usedHitEffects = new List<Drawable>();

		public AcidArrow()
			: base() {

			Speed = 1200;
		}

		public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone) {
			base.Go(controller, target, parentClip, onDone);

			ImpactGraphicName = "Effect_MelfsAcidArrow_Hit";

			// Created on the first Go only and kept as a child, so a reused projectile does not
			// stack graphics.
			if (projectileGraphic == null) {
				projectileGraphic = new Drawable("Effect_MelfsAcidArrow_Projectile");
				addChild(projectileGraphic);
				projectileGraphic.gotoAndPlay(0);
			}
		}

		protected override void Impact() {
			// do any effect calculations
			List<MonsterTarget> targets = AOETargetCallback(target, this);
			foreach (MonsterTarget t in targets) {
				AddHitEffect(t);
			}

			base.Impact();
		}

		private void AddHitEffect(MonsterTarget t) {
			Drawable effect = hitEffectPool.GetNextObject("Effect_MelfsAcidArrow_Hit");
			// Only multi-frame effects are shown; a single-frame one goes straight back to the
			// pool.
			if (effect.TotalFrames > 1) {
				effect.gotoAndPlay(0);
				effect.StopAtEnd = true;
				// Removing before adding leaves exactly one handler on a pooled Drawable that may
				// still carry it from an earlier use.
				effect.AnimationCompleted -= OnHitEffectCompleted;
				effect.AnimationCompleted += OnHitEffectCompleted;

				usedHitEffects.Add(effect);
				t.AddClipToMonster(effect);
			} else {
				hitEffectPool.ReturnObject(effect);
			}
		}

		private void OnHitEffectCompleted(Drawable d) {
			d.stop();
			d.RemoveFromParent();
			usedHitEffects.Remove(d);
			hitEffectPool.ReturnObject(d);
		}

		protected override void UpdateMove(float val) {
			base.UpdateMove(val);
		}

		protected override void MoveComplete() {
			base.MoveComplete();
		}

		protected override void AddTrail() {
			// add trail particle effect to parent containers
			if (trail == null) {
				trail = new ParticleSystem();
				trail.SpawnRate = 50f;
				trail.SpawnShape = ParticleSystem.GetRadiusSpawnShape(10f, 1f, 1f);
				trail.InitialVelocity = new Vector2(-10f, -25f);
				trail.VelocityJitter = new Vector2(10f, 10f);

				trail.TimeToLive = 3;
				trail.ScaleLerp.Add(new Vector2(1f, 1f), 0);
				trail.ScaleLerp.Add(new Vector2(2f, 2f), 1);

				trail.AlphaLerp.Add(0.1f, 0f);
				trail.AlphaLerp.Add(0f, 1f);

				trail.TintLerp.Add(Color.green);
			}

			// The particle layer goes into the parent clip, while the emitter itself is a child of
			// the projectile.
			parentClip.addChild(trail.ParticleLayer);

			addChild(trail);
			trail.Activate();
		}
	}

	public class Arrow : Projectile {
		public Arrow()
			: base() {

			Speed = 2200;
			BlurLine = true;
			GraphicID = 225;
		}

		public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone) {
			// call super
			base.Go(controller, target, parentClip, onDone);
		}
	}
	
	public class BatiriGoblinSpear : Projectile {
		private float prevVal;

		public BatiriGoblinSpear()
			: base() {

			Speed = 1700;
		}

		public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone) {
			// call super
			base.Go(controller, target, parentClip, onDone);

			if (projectileGraphic == null) {
				projectileGraphic = new Drawable("BatiriGoblinSpearThrower_Spear");
				addChild(projectileGraphic);
				projectileGraphic.gotoAndPlay(0);
			}

			prevVal = 0f;
		}

		/// <summary>
		/// After the base update, the spear's scale is reset to 1 on every step.
		/// </summary>
		protected override void UpdateMove(float val) {
			base.UpdateMove(val);

			projectileGraphic.ScaleY = 1;
			projectileGraphic.ScaleX = 1;

			prevVal = val;
		}
	}

	public class Cannonball : Projectile {
		public Cannonball()
			: base() {

			Speed = 2200;
			BlurLine = true;
			GraphicID = 2643;
		}

		public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone) {
			// call super
			base.Go(controller, target, parentClip, onDone);
		}
	}

	public class CattiBrieArrow : Projectile {
		public CattiBrieArrow()
			: base() {

			Speed = 2200;
			BlurLine = true;
			GraphicID = 2878;
			impactOffset.y = -50;
		}

		public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone) {
			// Cleared before base.Go, so the base setup sees no impact graphic ID for this arrow.
			ImpactGraphicID = null;
			// call super
			base.Go(controller, target, parentClip, onDone);
		}
	}

	public class ChangoUnchained : Projectile {
		private Vector2 floatStartPos = new Vector2(0, 0);

		private SimpleTween floatDownTween = new SimpleTween();
		private SimpleTween attackTween = new SimpleTween();
		/// <summary>
		/// Height above startPos from which the shot floats down before it attacks.
		/// </summary>
		private float floatHeight = 300;

		public ChangoUnchained()
			: base() {

			Speed = 2000;
			GraphicID = 848;
		}

		/// <summary>
		/// Sets up the shot by hand instead of calling base.Go. It starts 100 left of the
		/// projectile and floats straight down from 300 above that point over 0.5 s. It then sweeps
		/// to 1200 right of where the projectile was, at the target's height.
		/// </summary>
		public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone) {
			this.parentClip = parentClip;
			this.controller = controller;
			OnDone = onDone;
			this.target = target;
			startPos = new Vector2(X - 100, Y);
			targetPos = new Vector2(X + 1200, target.Y + targetOffsetY);
			floatStartPos = new Vector2(startPos.x, startPos.y - floatHeight);
			projectileGraphic.SetSequence(3, 0, false);
			projectileGraphic.gotoAndPlay(1);

			parentClip.addChild(this);

			floatDownTween.Init(FloatDownUpdate, SimpleTween.QuadEaseIn, 0, 1, 0.5f);
			floatDownTween.OnFinish = StartAttack;
		}

		protected void FloatDownUpdate(float p) {
			Y = floatStartPos.y + (startPos.y - floatStartPos.y) * p;
			X = floatStartPos.x + (startPos.x - floatStartPos.x) * p;
		}

		private void StartAttack() {
			// The duration is the horizontal run divided by Speed: the run is 1300, so 1300 / 2000
			// = 0.65 s, eased out so the shot slows toward the end.
			float attackTime = (targetPos.x - startPos.x) / Speed;

			attackTween.Init(AttackUpdate, SimpleTween.QuadEaseOut, 0, 1, attackTime);
			attackTween.OnFinish = Completed;
		}

		protected void AttackUpdate(float p) {
			float oldX = X;
			X = startPos.x + (targetPos.x - startPos.x) * p;
			// fire on the frame the shot passes the target
			if (oldX < target.X && X > target.X) {
				if (DamageCallback != null) {
					DamageCallback(target, 1, this);
				}
				target.AddHitEffect();
			}
		}
		
		protected void DamageFrame(Drawable d) {
			// on damage frame damage!
			if (DamageCallback != null) {
				DamageCallback(target, 1, this);
			}
			target.AddHitEffect();
		}
		
		protected void Completed() {
			Finished();
		}
	}

	public class CircleOfDeath : Projectile {
		private ObjectPool<Drawable> hitEffectPool = new ObjectPool<Drawable>();
		private List<Drawable> usedHitEffects = new List<Drawable>();
	
		public CircleOfDeath()
			: base() {

			Speed = 4200;
			ImpactGraphicID = 845;
		}

		public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone) {
			// call super
			base.Go(controller, target, parentClip, onDone);
		}

		/// <summary>
		/// Replaces the base completion: the impact runs here and the projectile graphic is
		/// removed. The trail is deactivated only if one is attached, since this class's AddTrail
		/// creates none.
		/// </summary>
		protected override void MoveComplete() {
			Impact();

			if (projectileGraphic != null) {
				projectileGraphic.RemoveFromParent();
			}

			// drop the trail
			if (trail != null && trail.Parent != null) {
				trail.Deactivate();
			}
		}

		private void AddHitEffect(MonsterTarget t) {
			Drawable effect = hitEffectPool.GetNextObject();
			effect.LoadFromGraphicName("Effect_CircleofDeath_Hit");
			effect.gotoAndPlay(0);

			usedHitEffects.Add(effect);
			t.AddClipToMonster(effect);
		}

		protected override void Impact() {
			// do any effect calculations
			List<MonsterTarget> targets = AOETargetCallback(target, this);
			// The main target joins the area list so it also shows the hit effect; the cast throws
			// InvalidCastException if the target is not a MonsterTarget.
			targets.Add((MonsterTarget)target);
			foreach (MonsterTarget t in targets) {
				AddHitEffect(t);
			}

			// Only the impact graphic starts here; damage is dealt in ImpactComplete.
			DoImpactGraphic();
		}

		protected override void ImpactComplete() {
			// Every hit effect goes back to the pool and leaves its monster, then DamageCallback
			// runs once for the main target with factor 1; the area targets get only visuals from
			// this class.
			foreach (Drawable d in usedHitEffects) {
				hitEffectPool.ReturnObject(d);
				d.RemoveFromParent();
			}
			usedHitEffects.Clear();

			if (DamageCallback != null) {
				DamageCallback(target, 1, this);
			}
			target.AddHitEffect();

			base.ImpactComplete();
		}

		protected override void AddTrail() {
		}
	}

	public class EldritchBlast : Projectile {
		private List<BlurLine> blurLines = new List<BlurLine>();

		private BlurLine upperBlur;
		private BlurLine lowerBlur;

		private SegmentedLine blastLine = new SegmentedLine();
		
		private Drawable hitEffect = new Drawable("Effect_EldritchBlast_Hit");

		/// <summary>
		/// How long the beam is held on the target after reaching it, in seconds, split into
		/// damageLoops ticks of 1 / 20 = 0.05 s each.
		/// </summary>
		private float beamTime = 1f;

		private int damageLoops = 20;
		private int damageLoopCount;
		private float damageLoopTime;
		private float timePerDamageLoop;

		private float percentRequiredToKill; // used to help ensure move completes before target dies, last damage loop will do the extra damage required
		/// <summary>
		/// moveFinished marks the end of the beam hold; alreadyFinished blocks a second teardown.
		/// </summary>
		private bool moveFinished;
		private bool alreadyFinished;

		public EldritchBlast()
			: base() {

			Speed = 4400;
		}

		public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone) {
			// call super
			base.Go(controller, target, parentClip, onDone);

			moveFinished = false;
			alreadyFinished = false;

			blastLine.Init(new string[] { "Effect_EldritchBlast" });

			parentClip.addChild(blastLine);
			blastLine.X = X + 40;
			blastLine.Y = Y - 1;
			blastLine.DistanceAdjustment = -30;
			damageLoopCount = 0;

			// The target's current health as a share of its queued damage, capped at 1: Health 50
			// with 100 queued gives 0.5.
			percentRequiredToKill = Math.Min(1f, (float)(target.Health / target.QueuedDamage));
		}

		protected override void UpdateMove(float val) {
			// The beam head moves from startPos to 20 left of the target's current position, so
			// during the hold it follows a moving target.
			X = (float)((target.X - 20) * val + startPos.x * (1.0 - val));
			Y = (float)((target.Y + targetOffsetY) * val + startPos.y * (1.0 - val));

			Vector2 p = new Vector2(X, Y);
			blastLine.SetLine(p - startPos);

			// The beam, and the trail layer one step above it, sort in front of both the target
			// and the start point.
			blastLine.Z = Math.Max(target.Y + 5, startPos.y + 20);
			trail.ParticleLayer.Z = Math.Max(target.Y + 5, startPos.y + 20) + 1;

			hitEffect.X = p.x;
			hitEffect.Y = p.y;

			SetRotation();
		}

		protected override void MoveComplete() {
			// Restarts the move tween pinned at value 1 for beamTime, which keeps UpdateMove
			// running at full extent while the damage ticks run.
			moveTween.Init(UpdateMove, SimpleTween.EaseLinear, 1, 1, beamTime);
			moveTween.OnFinish = MoveFinished;

			parentClip.addChild(hitEffect);
			hitEffect.gotoAndPlay(0);
			hitEffect.Z = target.Y + 5;

			timePerDamageLoop = beamTime / (float)damageLoops;

			// use enterframe to do damage checks, every 1/20 total time, until out of time, damaging each partial value each time
			EnterFrameManager.Instance.Add(this, DamageLoop);
		}

		private void MoveFinished() {
			moveFinished = true;
			Finished();
		}

		protected override void Finished() {
			// Called from both MoveFinished and DamageLoop; teardown happens once, on whichever of
			// the two comes last.
			if (alreadyFinished) {
				return;
			}

			// if we completed move, and we're out of damage loop time, finish
			if (!moveFinished || damageLoopCount < damageLoops) {
				return;
			}
			alreadyFinished = true;
			blastLine.RemoveFromParent();
			hitEffect.RemoveFromParent();
			base.Finished();
		}

		protected void DamageLoop(float timeElapsed) {
			damageLoopTime += timeElapsed;

			// On a long frame the loop catches up several ticks, and it stops at 20 ticks or when
			// the target dies.
			while (damageLoopTime >= timePerDamageLoop && damageLoopCount < damageLoops && target.IsAlive) {
				damageLoopTime -= timePerDamageLoop;

				float damagePercent  = 1.0f / (float)damageLoops;

				damageLoopCount++;

				// Ticks are scaled by percentRequiredToKill and the last tick adds the remainder,
				// so the total is always 1. Example: at 0.5, ticks 1 to 19 deal 0.025 each (0.475)
				// and tick 20 deals 1 - 0.5 + 0.025 = 0.525.
				if (damageLoopCount == damageLoops && percentRequiredToKill < 1) {
					if (DamageCallback != null) {
						DamageCallback(target, 1.0f - percentRequiredToKill + damagePercent * percentRequiredToKill, this);
					}
				}  else {
					if (DamageCallback != null) {
						DamageCallback(target, damagePercent * percentRequiredToKill, this);
					}
				}
			}

			// A dead target ends the loop, so Finished can proceed without waiting for the
			// remaining ticks.
			if (!target.IsAlive) {
				damageLoopCount = damageLoops;
			}

			// if we're done 
			if (damageLoopCount == damageLoops) {
				EnterFrameManager.Instance.Remove(this);
				Finished();
			}
		}

		protected override void AddTrail() {
			// add trail particle effect to parent containers
			if (trail == null) {
				// Built once: 150 particles per second with jitter 100, living 0.6 s, growing to
				// full size at mid-life and shrinking back while fading from 0.5 alpha, all green.
				trail = new ParticleSystem();
				trail.SpawnRate = 150;
				trail.SpawnShape = ParticleSystem.GetRadiusSpawnShape(1, 1, 1);
				trail.InitialVelocity = new Vector2(0, 0);
				trail.VelocityJitter = new Vector2(100, 100);

				trail.TimeToLive = 0.6f;
				trail.ScaleLerp.Add(new Vector2(0.1f, 0.1f), 0);
				trail.ScaleLerp.Add(new Vector2(1.0f, 1.0f), 0.5f);
				trail.ScaleLerp.Add(new Vector2(0.1f, 0.1f), 1);

				trail.AlphaLerp.Add(0.5f, 0);
				trail.AlphaLerp.Add(0.0f, 1);

				trail.TintLerp.Add(new Color(0, 1, 0));
				trail.TintLerp.Add(new Color(0, 1, 0));
				trail.TintLerp.Add(new Color(0, 1, 0));
			}

			// This depth is replaced on each UpdateMove by the beam's depth plus 1.
			trail.ParticleLayer.Z = 1000;
			parentClip.addChild(trail.ParticleLayer);

			addChild(trail);
			trail.Activate();
		}
	}

	public class Fireball : Projectile {
		private Drawable enlargedFlame = new Drawable(866);
		private ParticleSystem smokeTrail = new ParticleSystem();
		private float prevVal;

		public Fireball()
			: base() {

			Speed = 1200;
		}

		public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone) {
			// call super
			base.Go(controller, target, parentClip, onDone);

			ImpactGraphicName = "Effect_FireballHit";

			if (projectileGraphic == null) {
				projectileGraphic = new Drawable("Effect_Fireball_Projectile");
				addChild(projectileGraphic);
				projectileGraphic.gotoAndPlay(0);
			}

			prevVal = 0;
		}

		protected override void UpdateMove(float val) {
			base.UpdateMove(val);

			// The scale grows with progress, from 1 at launch to 2 on arrival.
			float tmpVal = 1f + val;
			projectileGraphic.ScaleY = tmpVal;
			projectileGraphic.ScaleX = tmpVal;
			enlargedFlame.ScaleY = tmpVal;
			enlargedFlame.ScaleX = tmpVal;

			// The enlarged flame starts once, on the step where progress crosses 0.5.
			if (prevVal < 0.5 && val > 0.5) {
				enlargedFlame.gotoAndPlay(0);
				addChild(enlargedFlame);
			}

			prevVal = val;
		}

		protected override void MoveComplete() {
			// Shakes the screen on arrival and removes the enlarged flame before the base
			// completion runs.
			ShakeScreen(10, 0.2f);
			removeChild(enlargedFlame);
			base.MoveComplete();
		}

		/// <summary>
		/// Empty override: this hook adds no particle trail for this shot.
		/// </summary>
		protected override void AddTrail() {
		}
	}

	public class Firebolt : Projectile {
		private Drawable enlargedFlame = new Drawable(866);
		private ParticleSystem smokeTrail = new ParticleSystem();
		private float prevVal;

		public Firebolt()
			: base() {

			Speed = 1200;
		}

		public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone) {
			// call super
			base.Go(controller, target, parentClip, onDone);

			ImpactGraphicName = "Effect_FireBolt_HitParticle";

			if (projectileGraphic == null) {
				projectileGraphic = new Drawable("Effect_FireBolt_Projectile");
				addChild(projectileGraphic);
				projectileGraphic.gotoAndPlay(0);
			}

			prevVal = 0;
		}

		protected override void UpdateMove(float val) {
			base.UpdateMove(val);

			float tmpVal = 1f + val;
			projectileGraphic.ScaleY = tmpVal;
			projectileGraphic.ScaleX = tmpVal;
			// Same growth as Fireball, but the enlarged flame is drawn at 0.3 of it, so it goes
			// from 0.3 to 0.6.
			enlargedFlame.ScaleY = tmpVal * 0.3f;
			enlargedFlame.ScaleX = tmpVal * 0.3f;

			if (prevVal < 0.5 && val > 0.5) {
				enlargedFlame.gotoAndPlay(0);
				addChild(enlargedFlame);
			}

			prevVal = val;
		}

		protected override void MoveComplete() {
			removeChild(enlargedFlame);

			base.MoveComplete();
		}

		protected override void AddTrail() {
		}
	}
}
