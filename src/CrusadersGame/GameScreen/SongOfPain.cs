/*
 * Configures a projectile that flies at 1200 units per second and uses impact graphic 842, placed
 * 60 units above the target, then adds particle effects to it. The trail particle system is built
 * on the first AddTrail call and kept for later flights. Each call re-attaches the trail's
 * particle layer to the parent clip and restarts it. One shared ParticleEffector hooks
 * CustomParticleUpdate into the trail so particles that pass the target die early. Explode and
 * AddHitEffect read target and parentClip, so both fields must be set before either runs.
 */
using System;
using UnityEngine;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;
using UnityGameEngine.Core;


namespace CrusadersGame.GameScreen
{
    using CrusadersGame.GameScreen.Projectiles;
    using CrusadersGame.GameScreen.VisualEffects;

    /**
     * SongOfPain
     * 
     */
    public class SongOfPain : Projectile
    {
        /// <summary>
        /// Built in Explode on its first use and kept afterwards, so its settings are applied once
        /// per instance.
        /// </summary>
        private ParticleSystem explosion = null;
        /// <summary>
        /// AddTrail wires this effector into the trail only while building it, so it is added to
        /// the trail once.
        /// </summary>
        private ParticleEffector effector = new ParticleEffector();
        /// <summary>
        /// Pools hit animations; each animation returns itself to the pool when it finishes.
        /// </summary>
        private ObjectPool<Drawable> hitEffectPool = new ObjectPool<Drawable>();

        public SongOfPain() : base()
        {
            Speed = 1200f;
            ImpactGraphicID = 842;
            // A negative y lifts the impact point 60 units above the target's position.
            impactOffset.y = -60;
        }

        public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
        {
            base.Go(controller, target, parentClip, onDone);
        }

        protected override void MoveComplete()
        {
            base.MoveComplete();
        }
        
        private void Explode()
        {
            if (explosion == null)
            {
                explosion = new ParticleSystem();
                explosion.SetParticleGraphics(new String[] { "Effect_ViciousMockery_Particle" });
                explosion.SpawnRate = 50;
                explosion.SpawnShape = ParticleSystem.GetRadiusSpawnShape(12, 1, 1);
                explosion.InitialVelocity = new Vector2(1, 1);
                explosion.VelocityJitter = new Vector2(600, 600);
                explosion.TimeToLive = 0.5f;
                // Particles grow from 0.2 to 2 times their size over their half-second life, while
                // alpha fades from 1 to 0 over the same span.
                explosion.ScaleLerp.Add(new Vector2(0.2f, 0.2f), 0);
                explosion.ScaleLerp.Add(new Vector2(2f, 2f), 1);
                explosion.RotationLerp.Add(0);
                explosion.RotationLerp.Add(180);
                explosion.AlphaLerp.Add(1, 0);
                explosion.AlphaLerp.Add(0, 1);
                // The tint shifts from light blue toward a deeper blue over the particle's life.
                explosion.TintLerp.Add(new Color(0f, 0.6f, 1f));
                explosion.TintLerp.Add(new Color(0, 0.1f, 1));
                explosion.TintLerp.Add(new Color(0, 0.1f, 1));
                
            }
            // The particles are drawn on a layer placed in the parent clip, while the system
            // itself is added as a child of this projectile.
            parentClip.addChild(explosion.ParticleLayer);
            this.addChild(explosion);
            explosion.Activate(0.3f);
        }

        protected override void AddTrail()
        {
            if (trail == null)
            {
                trail = new ParticleSystem();
                trail.SetParticleGraphics(new String[] { "Effect_ViciousMockery_Particle" });
                trail.SpawnRate = 15;
                trail.SpawnShape = ParticleSystem.GetRadiusSpawnShape(12, 1, 1);
                trail.InitialVelocity = new Vector2(10f, 0);
                trail.VelocityJitter = new Vector2(10f, 0);
                trail.TimeToLive = 1f;
                trail.BaseScale = .75f;
                // Four alternating offsets of +40 and -40 make the particles weave up and down as
                // they age.
                trail.PositionOffsetLerp.Add(new Vector2(0, 40));
                trail.PositionOffsetLerp.Add(new Vector2(0, -40));
                trail.PositionOffsetLerp.Add(new Vector2(0, 40));
                trail.PositionOffsetLerp.Add(new Vector2(0, -40));
                trail.AlphaLerp.Add(1, 0);
                trail.AlphaLerp.Add(0, 1);
                // The effector is hooked only into the trail, so the early-kill rule below never
                // touches explosion particles.
                effector.ParticleUpdate = CustomParticleUpdate;
                trail.ParticleEffectors.Add(effector);
            }
            parentClip.addChild(trail.ParticleLayer);
            this.addChild(trail);
            trail.Activate(0);
        }

        /// <summary>
        /// Kills a trail particle once its x has passed the target, but only on shots fired left to
        /// right, where the start x is below the target x. Setting TimeAlive to 100 puts the
        /// particle far beyond its 1-second TimeToLive. Shots fired right to left are not affected.
        /// </summary>
        private void CustomParticleUpdate(float timeElapsed, Particle p)
        {
            if (p.X > target.X && startPos.x < target.X)
            {
                p.TimeAlive = 100f;
            }
        }
        
        private void AddHitEffect()
        {
            // The graphic is reloaded on every use, so a recycled pooled object always shows the
            // hit animation.
            Drawable hitEffect = hitEffectPool.GetNextObject();
            hitEffect.LoadFromGraphicName("Effect_ViciousMockery_Hit");
            hitEffect.gotoAndPlay(0, Drawable.PlayMode.Forwards);
            hitEffect.StopAtEnd = true;
            // The closure captures hitEffect, so this same object goes back to the pool and is
            // detached when the one-shot animation stops at its end.
            hitEffect.AnimationCompleted = delegate(Drawable d)
            {
                hitEffectPool.ReturnObject(hitEffect);
                hitEffect.RemoveFromParent();
            };
            // Placed at the target's x and raised by the same 60-unit offset used for the impact
            // point.
            hitEffect.Y = target.Y + impactOffset.y;
            hitEffect.X = target.X;
            
            parentClip.addChild(hitEffect);
        }
    }
}
