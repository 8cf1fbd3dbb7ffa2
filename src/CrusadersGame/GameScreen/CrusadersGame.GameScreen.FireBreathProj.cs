/*
 * Plays a flame-breath cone that stays at its spawn point instead of travelling, and passes a
 * target's damage in 20 ticks over a 0.7 s beam. Go records the position, attaches the effect and
 * builds the particle layers and glow through AddTrail, then calls MoveComplete directly.
 * MoveComplete starts a fixed-length tween and registers DamageLoop with the frame manager. The
 * tween's end (through MoveFinished) and DamageLoop both call Finished, which completes only once
 * the tween has ended and the tick count has reached its limit, so either one may come last.
 */
using System;
using System.Collections.Generic;
using UnityGameEngine.Core;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;
using static CrusadersGame.Game;
using CrusadersGame.GameScreen.VisualEffects;
using UnityEngine;

namespace CrusadersGame.GameScreen
{
	public class FireBreath : Projectile
	{
		/// <summary>
		/// Large cone sprite scaled by 10 at the spawn point; FadeGlow fades it out and removes it
		/// after the beam.
		/// </summary>
		private Drawable glow = new Drawable("Arkhan_UltimateCone");

		/// <summary>
		/// Set when the beam tween ends; Finished needs it together with a full tick count.
		/// </summary>
		private bool moveFinished;
		/// <summary>
		/// Guards Finished so base.Finished runs once, even though both the tween and DamageLoop
		/// call it.
		/// </summary>
		private bool alreadyFinished;

		private int damageLoopCount;
		/// <summary>
		/// Health / QueuedDamage, capped at 1; DamageLoop spreads this share evenly over the ticks
		/// and puts the rest on the final tick.
		/// </summary>
		private float percentRequiredToKill;

		private float beamTime = 0.7f;
		private float damageLoopTime;
		private float timePerDamageLoop;
		/// <summary>
		/// Number of damage ticks; with beamTime 0.7 each tick lasts 0.035 s.
		/// </summary>
		private int damageLoops = 20;

		private ParticleSystem smokeLayer;

		private ParticleSystem fireLayer1 = new ParticleSystem();
		private ParticleSystem fireLayer2 = new ParticleSystem();
		private ParticleSystem fireLayer3 = new ParticleSystem();
		private ParticleSystem fireLayer4 = new ParticleSystem();

		private ParticleSystem smokeTrail = new ParticleSystem();

		public FireBreath ()
		{
			Speed = 4400;
		}

		public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
		{
			this.parentClip = parentClip;
			this.controller = controller;
			this.OnDone = onDone;
			this.target = target;

			startPos = new Vector2(X, Y);

			X = startPos.x;
			Y = startPos.y;

			moveFinished = false;
			alreadyFinished = false;
		
			parentClip.addChild(this);

			AddTrail();

			damageLoopCount = 0;

			// A target with 50 health and 100 queued damage gives 0.5; more health than queued
			// damage is capped at 1.
			percentRequiredToKill = Math.Min(1f, (float)(target.Health / target.QueuedDamage));

			// The beam does not travel, so the damage phase starts at once.
			MoveComplete();
		}
		
		protected override void MoveComplete()
		{
			// Animate the length of the beam and do damage over that time
			moveTween.Init(UpdateMove, SimpleTween.EaseLinear, 1f, 1f, beamTime, false);
			// The tween only times beamTime, since UpdateMove ignores its value; its end triggers
			// MoveFinished.
			moveTween.OnFinish = MoveFinished;

			// 0.7 / 20 = 0.035 s between ticks.
			timePerDamageLoop = beamTime / damageLoops;
			// DamageLoop then runs every frame until it removes itself at the tick limit.
			EnterFrameManager.Instance.Add(this, DamageLoop, false);
		}

		protected override void UpdateMove (float val)
		{
		}
		
		private void MoveFinished()
		{
			moveFinished = true;
			Finished();
		}

		protected override void Finished ()
		{
			if (alreadyFinished)
			{
				return;
			}

			// Whichever of the tween end and the last damage tick happens second completes the
			// projectile.
			if (moveFinished && damageLoopCount >= damageLoops)
			{
				alreadyFinished = true;

				base.Finished ();

				smokeTrail.Deactivate();
			}
		}

		protected void DamageLoop(float timeElapsed)
		{
			damageLoopTime += timeElapsed;

			// A long frame can pay out several ticks: with 0.035 s ticks, a 0.1 s frame runs two
			// and carries 0.03 s forward. Ticks stop early if the target dies.
			while (damageLoopTime >= timePerDamageLoop && damageLoopCount < damageLoops && target.IsAlive)
			{
				damageLoopTime -= timePerDamageLoop;

				float deal = 1f / damageLoops;
				
				damageLoopCount++;

				// The fractions sum to 1: the first 19 ticks each pass deal * p, and the last
				// passes its own share plus the remaining 1 - p. With p = 0.5 that is 19 ticks of
				// 0.025 and a final 0.525. When p is 1, every tick passes 0.05.
				if (damageLoopCount == damageLoops && percentRequiredToKill < 1f)
				{
					if (DamageCallback != null)
					{
						DamageCallback(target, 1f - percentRequiredToKill + (deal * percentRequiredToKill), this);
					}
				}
				else
				{
					if (DamageCallback != null)
					{
						DamageCallback(target, deal * percentRequiredToKill, this);
					}
				}
			}

			if (!target.IsAlive)
			{
				// Forcing the count to the limit lets the check below unregister the loop and
				// finish, even though not all ticks fired.
				damageLoopCount = damageLoops;
			}
			
			if (damageLoopCount == damageLoops)
			{
				EnterFrameManager.Instance.Remove(this);
				
				Finished();
			}
		}

		protected override void AddTrail()
		{
			float effectTime = beamTime;

			// The systems are configured only on the first call; later calls reattach and
			// reactivate the same systems.
			if (smokeLayer == null)
			{
				float maxVelX = 2000;

				smokeLayer = new ParticleSystem();
				smokeLayer.SetParticleGraphic("Effect_FlameBreath_Particle5");
				smokeLayer.SpawnRate = 100;
				smokeLayer.SpawnShape = ParticleSystem.GetRadiusSpawnShape(4f, 1f, 1f);
				smokeLayer.InitialVelocity = new Vector2(maxVelX, 0);				
				smokeLayer.VelocityJitter = new Vector2(600, maxVelX / 2.5f);
				smokeLayer.TimeToLive = effectTime;
				smokeLayer.ScaleLerp.Add(new Vector2(0.2f, 0.2f), 0f);
				smokeLayer.ScaleLerp.Add(new Vector2(3f, 3f), 0.5f);
				smokeLayer.ScaleLerp.Add(new Vector2(1f, 1f), 1f);
				smokeLayer.AlphaLerp.Add(0f, 0f);
				smokeLayer.AlphaLerp.Add(1f, 1f);

				// The four fire layers share spawn settings but narrow in vertical jitter (1000,
				// about 667, 500, 400). Their lifetime also shortens, to 0.9, 0.7, 0.5 and 0.5 of
				// the beam.
				fireLayer1.SetParticleGraphic("Effect_FlameBreath_Particle4");
				fireLayer1.SpawnRate = 100;
				fireLayer1.SpawnShape = ParticleSystem.GetRadiusSpawnShape(4f, 1f, 1f);
				fireLayer1.InitialVelocity = new Vector2(maxVelX, 0);				
				fireLayer1.VelocityJitter = new Vector2(600, maxVelX / 2f);
				fireLayer1.TimeToLive = effectTime * 0.9f;
				fireLayer1.ScaleLerp.Add(new Vector2(0.2f, 0.2f), 0f);
				fireLayer1.ScaleLerp.Add(new Vector2(3f, 3f), 0.5f);
				fireLayer1.ScaleLerp.Add(new Vector2(1f, 1f), 1f);
				fireLayer1.AlphaLerp.Add(1f, 0f);
				fireLayer1.AlphaLerp.Add(0f, 1f);

				fireLayer2.SetParticleGraphic("Effect_FlameBreath_Particle3");
				fireLayer2.SpawnRate = 100;
				fireLayer2.SpawnShape = ParticleSystem.GetRadiusSpawnShape(4f, 1f, 1f);
				fireLayer2.InitialVelocity = new Vector2(maxVelX, 0);				
				fireLayer2.VelocityJitter = new Vector2(600, maxVelX / 3f);
				fireLayer2.TimeToLive = effectTime * 0.7f;
				fireLayer2.ScaleLerp.Add(new Vector2(0.2f, 0.2f), 0f);
				fireLayer2.ScaleLerp.Add(new Vector2(3f, 3f), 0.5f);
				fireLayer2.ScaleLerp.Add(new Vector2(1f, 1f), 1f);
			
				fireLayer3.SetParticleGraphic("Effect_FlameBreath_Particle2copy");
				fireLayer3.SpawnRate = 100;
				fireLayer3.SpawnShape = ParticleSystem.GetRadiusSpawnShape(4f, 1f, 1f);
				fireLayer3.InitialVelocity = new Vector2(maxVelX, 0);				
				fireLayer3.VelocityJitter = new Vector2(600, maxVelX / 4f);
				fireLayer3.TimeToLive = effectTime * 0.5f;
				fireLayer3.ScaleLerp.Add(new Vector2(0.2f, 0.2f), 0f);
				fireLayer3.ScaleLerp.Add(new Vector2(3f, 3f), 0.5f);
				fireLayer3.ScaleLerp.Add(new Vector2(1f, 1f), 1f);
				fireLayer3.AlphaLerp.Add(1f, 0f);
				fireLayer3.AlphaLerp.Add(1f, 0.7f);
				fireLayer3.AlphaLerp.Add(0f, 1f);
			
				fireLayer4.SetParticleGraphic("Effect_FlameBreath_Particle1");
				fireLayer4.SpawnRate = 100;
				fireLayer4.SpawnShape = ParticleSystem.GetRadiusSpawnShape(4f, 1f, 1f);
				fireLayer4.InitialVelocity = new Vector2(maxVelX, 0);				
				fireLayer4.VelocityJitter = new Vector2(600, maxVelX / 5f);
				fireLayer4.TimeToLive = effectTime * 0.5f;
				fireLayer4.ScaleLerp.Add(new Vector2(0.2f, 0.2f), 0f);
				fireLayer4.ScaleLerp.Add(new Vector2(1.5f, 1.5f), 0.5f);
				fireLayer4.ScaleLerp.Add(new Vector2(0.5f, 0.5f), 1f);
				fireLayer4.AlphaLerp.Add(1f, 0f);
				fireLayer4.AlphaLerp.Add(1f, 0.7f);
				fireLayer4.AlphaLerp.Add(0f, 1f);
			}
			
			// Each system's ParticleLayer goes into parentClip, while the system itself is a child
			// of this projectile.
			parentClip.addChild(smokeLayer.ParticleLayer);
			addChild(smokeLayer);

			parentClip.addChild(fireLayer1.ParticleLayer);
			addChild(fireLayer1);
			
			parentClip.addChild(fireLayer2.ParticleLayer);
			addChild(fireLayer2);
		
			parentClip.addChild(fireLayer3.ParticleLayer);
			addChild(fireLayer3);
		
			parentClip.addChild(fireLayer4.ParticleLayer);
			addChild(fireLayer4);

			smokeLayer.Activate(effectTime);
			fireLayer1.Activate(effectTime);
			fireLayer2.Activate(effectTime);
			fireLayer3.Activate(effectTime);
			fireLayer4.Activate(effectTime);
           
			// Smoke Z is 202 more than the larger of target.Y and the start Y. Fire layers 1 to 4
			// sit 4, 3, 2 and 1 under it, which fixes their order relative to each other.
			smokeLayer.ParticleLayer.Z = Math.Max(target.Y + 200, startPos.y + 200) + 2;
			fireLayer1.ParticleLayer.Z = smokeLayer.ParticleLayer.Z - 4;
			fireLayer2.ParticleLayer.Z = smokeLayer.ParticleLayer.Z - 3;
			fireLayer3.ParticleLayer.Z = smokeLayer.ParticleLayer.Z - 2;
			fireLayer4.ParticleLayer.Z = smokeLayer.ParticleLayer.Z - 1;

            glow.ScaleX = 10;
            glow.ScaleY = 10;
            glow.Alpha = 0.5f;
            glow.X = X;
            glow.Y = Y;

            // After effectTime the timer calls FadeGlow.
            SimpleTimer beamDurationTimer = new SimpleTimer(effectTime, FadeGlow);
            parentClip.addChild(glow); 
		}

        private void FadeGlow()
        {
            // Fades alpha from 1 to 0 over 0.5 s and detaches the glow at the end.
            SimpleTween tween = new SimpleTween((val) => glow.Alpha = val, SimpleTween.QuadEaseOut, 1f, 0f, 0.5f);
            tween.OnFinish = () => { glow.RemoveFromParent(); };
        }

		/// <summary>
		/// Builds a tinted flame trail and a slower, longer-lived smoke trail once. It then
		/// attaches and activates both, using the same Z rule as AddTrail with the smoke one step
		/// under the flame.
		/// </summary>
		protected void AddTrailOld()
		{
			if (trail == null)
			{
				float maxVelX = 2200;
				
				trail = new ParticleSystem();
				trail.SetParticleGraphic("LumpyParticle");
				trail.SpawnRate = 500;
				trail.SpawnShape = ParticleSystem.GetRadiusSpawnShape(4f, 1f, 1f);
				trail.InitialVelocity = new Vector2(maxVelX, 0);				
				trail.VelocityJitter = new Vector2(600, maxVelX / 2.5f);
				trail.TimeToLive = 0.6f;
				trail.ScaleLerp.Add(new Vector2(0.2f, 0.2f), 0f);
				trail.ScaleLerp.Add(new Vector2(3f, 3f), 0.5f);
				trail.ScaleLerp.Add(new Vector2(1f, 1f), 1f);
                trail.InitialRotation = 50;
				trail.AlphaLerp.Add(0.3f, 0f);
				trail.AlphaLerp.Add(0f, 1f);
				trail.TintLerp.Add(new Color(0.96f, 0.929f, 0.83f));
				trail.TintLerp.Add(new Color(0.7f, 0.33f, 0.12f));
				trail.TintLerp.Add(new Color(0.1f, 0.1f, 0.1f));

				smokeTrail.SetParticleGraphic("LumpyParticle");
				smokeTrail.SpawnRate = 500;
				smokeTrail.SpawnShape = ParticleSystem.GetRadiusSpawnShape(4f, 1f, 1f);
				smokeTrail.InitialVelocity = new Vector2(maxVelX / 2, 0);				
				smokeTrail.VelocityJitter = new Vector2(200, maxVelX / 3.5f);
				smokeTrail.TimeToLive = 1f;
				smokeTrail.ScaleLerp.Add(new Vector2(0.2f, 0.2f), 0f);
				smokeTrail.ScaleLerp.Add(new Vector2(3f, 3f), 0.8f);
				smokeTrail.ScaleLerp.Add(new Vector2(0.5f, 0.5f), 1f);
				smokeTrail.AlphaLerp.Add(0.5f, 0f);
				smokeTrail.AlphaLerp.Add(0f, 1f);
				smokeTrail.TintLerp.Add(new Color(0.96f, 0.929f, 0.83f));
				smokeTrail.TintLerp.Add(new Color(0.7f, 0.33f, 0.12f));
				smokeTrail.TintLerp.Add(new Color(0.1f, 0.1f, 0.1f));
            }
			
			parentClip.addChild(trail.ParticleLayer);
			addChild(trail);

			parentClip.addChild(smokeTrail.ParticleLayer);
			addChild(smokeTrail);
			
			smokeTrail.Activate(0f);
			trail.Activate(0f);
			
			trail.ParticleLayer.Z = Math.Max(target.Y + 200, startPos.y + 200) + 2;
			smokeTrail.ParticleLayer.Z = trail.ParticleLayer.Z - 1;
		}
	}
}
