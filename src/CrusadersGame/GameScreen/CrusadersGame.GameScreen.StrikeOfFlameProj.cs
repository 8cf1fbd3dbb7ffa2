/*
 * Drops a slow flame column from 1000 units above and 100 to the left of the target. While it
 * falls, each trail particle that passes target.Y spawns a pooled impact sprite and shakes the
 * screen, and it passes 1/45 of the damage for the first 45 such hits. On arrival the trail stops,
 * the screen shakes and a large impact plays. One second later FireComplete passes the remaining
 * share and finishes, with impactCount linking the particle hits to that final payout.
 */
using System;
using UnityGameEngine.Core;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;
using static CrusadersGame.Game;
using CrusadersGame.GameScreen.VisualEffects;
using UnityEngine;

namespace CrusadersGame.GameScreen
{
	public class FlameStrike : Projectile
	{
		private Drawable impact = new Drawable("Effect_FlameStrike_Impact");
		/// <summary>
		/// Impact sprites are reused: AddImpact takes one and RemoveImpact returns it when its
		/// animation ends.
		/// </summary>
		private ObjectPool<Drawable> impactPool = new ObjectPool<Drawable>();
		private int impactCount;
		private int damageImpacts = 45;
		
		private ParticleSystem explodeSmoke = new ParticleSystem();
		private ParticleSystem explodeFire;
		private ParticleEffectorForceFromPosition pushEffector = new ParticleEffectorForceFromPosition (default(Vector2), 0);
		
		/// <summary>
		/// A single effector is shared. AddTrail sets its update to CustomParticleUpdate and
		/// AddExplosionParticles sets it to UpdateParticleScale, so the latest assignment applies
		/// to every system holding it.
		/// </summary>
		private ParticleEffector effector = new ParticleEffector();
		
		public FlameStrike ()
		{
			Speed = 300;
		}
		
		public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
		{
			this.parentClip = parentClip;
			this.controller = controller;
			this.OnDone = onDone;
			this.target = target;

			startPos = new Vector2(target.X - 100, target.Y - 1000);
			targetPos = new Vector2(target.X, target.Y + targetOffsetY);
			
			X = startPos.x;
			Y = startPos.y;
			
			Flip = startPos.x > targetPos.x;
			
			// Ignoring targetOffsetY, the path is about 1005 units, so at speed 300 the fall takes
			// about 3.35 s.
			timeToTarget = ((targetPos - startPos).magnitude / Speed);
			moveTween.Init(UpdateMove, SimpleTween.EaseLinear, 0, 1, timeToTarget);
			moveTween.OnFinish = MoveComplete;
			
			parentClip.addChild (this);
			
			// Reset per shot so the 45-impact cap and FireComplete's remainder start from zero.
			impactCount = 0;
			
			if (hasTrail)
			{
				AddTrail();
			}
		}
		
		protected override void MoveComplete()
		{
			trail.Deactivate();
			ShakeScreen(10, 0.4f); 
			// FireComplete runs one second after arrival, removing the explosion sprite and
			// passing the remainder.
			new SimpleTimer(1, FireComplete);
			AddExplosion();
		}

		protected void FireComplete()
		{
			parentClip.removeChild(impact);
			
			if (impactCount < damageImpacts)
			{
				if (DamageCallback != null)
				{
					// Sends (1/45) * (45 - impactCount + 1); with 40 impacts landed, that is 6/45.
					// Nothing is sent once all 45 have landed.
					DamageCallback(target, ((1f / (float)damageImpacts) * ((damageImpacts - impactCount) + 1)), this);
				}
			}
			
			Finished();
		}

		protected override void AddTrail()
		{
			if (trail == null)
			{
				trail = new ParticleSystem();
				trail.SetParticleGraphics(new string[]{ "Effect_FlameStrike_Particle1", "Effect_FlameStrike_Particle2" });
				trail.SpawnRate = 20;
				trail.SpawnShape = ParticleSystem.GetRadiusSpawnShape(100f, 1f, 1f);
				// Particles move mainly toward larger Y at 1400, so they soon reach target.Y,
				// where CustomParticleUpdate turns them into impacts.
				trail.InitialVelocity = new Vector2(-10, 1400);
				trail.VelocityJitter = new Vector2(100, 100);
				trail.TimeToLive = 1f;
				trail.ScaleLerp.Add(new Vector2(0.2f, 0.2f), 0f);
				trail.ScaleLerp.Add(new Vector2(1f, 1f), 0.1f);
				trail.ScaleLerp.Add(new Vector2(0.5f, 0.5f), 1f);
				trail.AlphaLerp.Add(1f, 0f);
				trail.AlphaLerp.Add(0f, 1f);
				trail.ParticleLayer.Additive = false;	
				
				effector.ParticleUpdate = CustomParticleUpdate;
				trail.ParticleEffectors.Add(effector);
			}
			
			parentClip.addChild(trail.ParticleLayer);
			addChild(trail);
			
			trail.Activate(0f);
		}
		
		private void CustomParticleUpdate(float timeElapsed, Particle p)
		{
			// Particles move toward larger Y; once one passes the target's Y it becomes an impact.
			if (p.Y > target.Y)
			{
				AddImpact((int)p.X, (int)p.Y);
				p.TimeAlive = 100; // Ensure this particle dies
			}
		}
		
		protected void AddExplosion()
		{
			impact.ScaleX = 1;
			impact.ScaleY = 1;
			impact.X = X;
			impact.Y = Y + 40;
			impact.Z = Y + 10;
			
			parentClip.addChild(impact);
			
			impact.StopAtEnd = true;
			impact.gotoAndPlay(0, Drawable.PlayMode.Forwards);
		}
		
		protected void AddImpact(int x, int y)
		{
			Drawable newImpact = impactPool.GetNextObject();
			newImpact.LoadFromGraphicName("Effect_FlameStrike_Impact");
			newImpact.X = x;
			newImpact.Y = y;
			newImpact.gotoAndPlay(0, Drawable.PlayMode.Forwards);
			newImpact.StopAtEnd = true;
			// Z is just past the impact's Y, like the explosion's Y + 10.
			newImpact.Z = newImpact.Y + 15;
			parentClip.addChild(newImpact);
			 
			newImpact.AnimationCompleted = RemoveImpact;
			
			ShakeScreen(4, 0.1f); 
			
			// Visual impacts continue after 45, but damage and the count stop there.
			if (DamageCallback != null && impactCount < damageImpacts)
			{
				DamageCallback(target, (1f / (float)damageImpacts), this);
				
				impactCount++;
			}
		}

		private void RemoveImpact(Drawable pooledImpact)
		{
			pooledImpact.RemoveFromParent();
			impactPool.ReturnObject(pooledImpact);
		}
		
		protected void AddExplosionParticles()
		{
			if (explodeFire == null)
			{
				float velRoll = 0;
				
				explodeFire = new ParticleSystem();
				explodeFire.SetParticleGraphic("LumpyParticle");
				explodeFire.SpawnRate = 500;
				explodeFire.SpawnShape = ParticleSystem.GetRadiusSpawnShape(4f, 1f, 1f);
				explodeFire.InitialVelocity = new Vector2(0, 0);				
				explodeFire.VelocityJitter = new Vector2(velRoll, velRoll);
				explodeFire.TimeToLive = 1;
				explodeFire.ScaleLerp.Add(new Vector2(1f, 1f), 0f);
				explodeFire.ScaleLerp.Add(new Vector2(2f, 2f), 1f);
                explodeFire.InitialRotation = 50;
				explodeFire.AlphaLerp.Add(0.5f, 0f);
				explodeFire.AlphaLerp.Add(0f, 1f);
				explodeFire.TintLerp.Add(new Color(0.96f, 0.929f, 0.83f));
				explodeFire.TintLerp.Add(new Color(0.7f, 0.33f, 0.12f));
				explodeFire.TintLerp.Add(new Color(0.1f, 0.1f, 0.1f));
				explodeFire.ParticleLayer.Additive = true;

				explodeSmoke.SetParticleGraphic("LumpyParticle");
				explodeSmoke.SpawnRate = 500;
				explodeSmoke.SpawnShape = ParticleSystem.GetRadiusSpawnShape(4f, 1f, 1f);
				explodeSmoke.InitialVelocity = new Vector2(0, -50);				
				explodeSmoke.VelocityJitter = new Vector2(velRoll, velRoll);
				explodeSmoke.TimeToLive = 1;
				explodeSmoke.ScaleLerp.Add(new Vector2(0.2f, 0.2f), 0f);
				explodeSmoke.ScaleLerp.Add(new Vector2(2.5f, 2.5f), 1f);
				explodeSmoke.AlphaLerp.Add(0.5f, 0f);
				explodeSmoke.AlphaLerp.Add(0f, 1f);
				explodeSmoke.TintLerp.Add(new Color(0.96f, 0.929f, 0.83f));
				explodeSmoke.TintLerp.Add(new Color(0.7f, 0.33f, 0.12f));
				explodeSmoke.TintLerp.Add(new Color(0.1f, 0.1f, 0.1f));

				pushEffector.ForceAtCenter = 116000f;

				// Replaces the shared effector's update, which also changes how trail particles
				// are handled.
				effector.ParticleUpdate = UpdateParticleScale;

				explodeSmoke.ParticleEffectors.Add(effector);
				explodeFire.ParticleEffectors.Add(effector);

				explodeSmoke.ParticleEffectors.Add(pushEffector);
				explodeFire.ParticleEffectors.Add(pushEffector);
			}

			// The push origin is moved to the projectile's current position on every call.
			pushEffector.Position = new Vector2(X, Y);
			
			parentClip.addChild(explodeFire.ParticleLayer);
			addChild(explodeFire);
			
			parentClip.addChild(explodeSmoke.ParticleLayer);
			addChild(explodeSmoke);
			
			explodeFire.Activate(0.1f);	
			explodeSmoke.Activate(0.1f);	
		}

		private void UpdateParticleScale(float timeElapsed, Particle p)
		{
			// Dist is positive for particles above the projectile's Y. Each update multiplies
			// scale by 1 - dist/400, so a particle 100 units above shrinks to 0.75, while
			// particles below grow.
			float dist = Y - p.Y;

			p.ScaleX = (p.ScaleX * (1f - (dist / 400f)));
			p.ScaleY = p.ScaleX;

			// Per-update damping: at a 0.016 s frame, vertical speed keeps 84% and horizontal
			// speed keeps 92%.
			p.Velocity.y = p.Velocity.y - (p.Velocity.y * timeElapsed * 10);
			p.Velocity.x = p.Velocity.x - (p.Velocity.x * timeElapsed * 5);
		}
	}
}
