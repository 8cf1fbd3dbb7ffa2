/*
 * Flies a lightning-ball graphic at 1200 units per second, spinning and pulsing it along the way,
 * with a trail of glowing particles. The Drawable is created once. The graphic is reloaded,
 * restarted from frame 1 and added again on every Go.
 */
using System;
using UnityEngine;
using UnityGameEngine.Display;
using CrusadersGame.GameScreen.VisualEffects;

namespace CrusadersGame.GameScreen
{
    /**
     * Thunderstorm
     * 
     */
    public class Thunderstorm : Projectile
    {
        public Thunderstorm()
            : base()
        {
            Speed = 1200f;
        }

        public override void Go(CrusadersGame.GameScreen.CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
        {
            base.Go(controller, target, parentClip, onDone);

            if(projectileGraphic == null)
            {
                projectileGraphic = new Drawable();
            }
            projectileGraphic.LoadFromGraphicName("LightningBall");
            projectileGraphic.gotoAndPlay(1, Drawable.PlayMode.Forwards);
            this.addChild(projectileGraphic);
        }

        protected override void MoveComplete()
        {
            base.MoveComplete();
        }
        protected override void UpdateMove(float val)
        {
            base.UpdateMove(val);

            // One full turn over the course of the flight.
            projectileGraphic.Rotation = val * 360;
            // 360 / 15 is integer division and gives 24, so val*24 radians makes about 3.8 sine
            // cycles. Scale runs from 1 when the sine is -1 to 1.5 when it is 1, and starts at
            // 1.25 when val is 0.
            float scale = 1 + ((float)Math.Sin(val * (360 / 15)) + 1f) / 4;
            projectileGraphic.ScaleY = scale;
            projectileGraphic.ScaleX = scale;

        }
        
        protected override void AddTrail()
        {
            if (trail == null)
            {
                trail = new ParticleSystem();
                // Dense, short-lived particles (spawn rate 250, 0.3-second life) with a negative x
                // velocity. They swell to full size in the first tenth of their life, then shrink
                // to half.
                trail.SpawnRate = 250;
                trail.SpawnShape = ParticleSystem.GetRadiusSpawnShape(12, 1, 1);
                trail.InitialVelocity = new Vector2(-10f, 0);
                trail.VelocityJitter = new Vector2(10f, 0);
                trail.TimeToLive = .3f;
                trail.SetParticleGraphic("GlowBall01");
                trail.ScaleLerp.Add(new Vector2(0.2f, 0.2f), 0);
                trail.ScaleLerp.Add(new Vector2(1f, 1f), .1f);
                trail.ScaleLerp.Add(new Vector2(0.5f, 0.5f), 1f);
                trail.AlphaLerp.Add(0.5f, 0);
                trail.AlphaLerp.Add(0.0f, 1);
            }
            parentClip.addChild(trail.ParticleLayer);
            this.addChild(trail);
            trail.Activate(0);
        }
    }
}
