/*
 * A beam that first travels fast toward the target, then holds on it for beamTime seconds while
 * dealing damage in 20 equal ticks. Three stacked blur lines form the beam: a white core between
 * two translucent gold lines. They are built once, re-initialised and flashed on every Go, and
 * re-aimed on each movement step. MoveComplete restarts the move tween as a hold phase and
 * registers DamageLoop with the frame manager. Finished reaches the base only after the hold tween
 * has ended and every tick has run, and only once per shot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using CrusadersGame.GameScreen.Formations.Character;
using CrusadersGame.GameScreen.VisualEffects;
using UnityGameEngine.Core;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
    /**
     * Sunbeam
     * 
     */
    public class SunBeam : Projectile
    {

        private List<BlurLine> blurLines = new List<BlurLine>();
        private BlurLine upperBlur;
        private BlurLine lowerBlur;
        /// <summary>
        /// Seconds the beam holds after reaching the target; also the middle Flash duration and the
        /// span the damage ticks are spread over.
        /// </summary>
        private float beamTime = 1;
        private int damageLoopCount;
        /// <summary>
        /// Number of damage ticks; with beamTime 1 the ticks fall 0.05 seconds apart.
        /// </summary>
        private int damageLoops = 20;
        /// <summary>
        /// The fraction of the queued damage needed to kill the target, capped at 1.
        /// </summary>
        private float percentRequiredToKill;
        /// <summary>
        /// Adds up frame time until a tick is due; any leftover carries into the next frame.
        /// </summary>
        private float damageLoopTime;
        private float timePerDamageLoop;
        /// <summary>
        /// Together these flags make the shot finish only after the hold tween and all ticks are
        /// done, and only once.
        /// </summary>
        bool moveFinished = false;
        bool alreadyFinished = false;

        public SunBeam()
            : base()
        {
            Speed = 4400;
            targetOffsetY = -80f;
        }

        public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
        {
            base.Go(controller, target, parentClip, onDone);
            moveFinished = false;
            alreadyFinished = false;
            if (blur == null)
            {
                blur = new BlurLine();
                upperBlur = new BlurLine();
                lowerBlur = new BlurLine();
                blurLines.Add(upperBlur);
                blurLines.Add(blur);
                blurLines.Add(lowerBlur);
                upperBlur.Alpha = 0.6f;
                lowerBlur.Alpha = 0.6f;
                blur.Tint = Color.white;
                lowerBlur.Tint = new Color(1, 0.9f, 0.3f);
                upperBlur.Tint = new Color(1, 0.9f, 0.3f);
                    
            }
            foreach (var line in blurLines)
            {
                line.NineRect = Drawable.DefaultNineRect;
                line.Init("GlowCircle20", 0.6f, 25, true);
                // The outer two Flash durations come from timeToTarget and the middle one is
                // beamTime, so a faster flight shortens the outer phases while the middle matches
                // the damage phase.
                line.Flash(0.2f * timeToTarget, beamTime, 0.8f * timeToTarget);
                parentClip.addChild(line);
                line.X = X;
                line.Y = Y -1;
                line.Additive = true;
            }
            damageLoopCount = 0;
            // Example: 300 health against 600 queued damage gives 0.5, so the ticks spread half
            // the damage. Health above the queued damage caps the fraction at 1.
            percentRequiredToKill = Math.Min(1f, (float)(target.Health / target.QueuedDamage));
            // Feeds PulseBeem a value that rises from 0 to 60 over 2 seconds.
            SimpleTween pulse = new SimpleTween(PulseBeem, SimpleTween.EaseLinear, 0, 60f, 2f);
        }

        /// <summary>
        /// The sine of a value running up to 60 radians gives about 9.5 cycles, so the truncated
        /// line heights swing between 23 and 27.
        /// </summary>
        public void PulseBeem(float val)
        {
            foreach (var line in blurLines)
            {
                line.SetHeight((int)(25 + Math.Sin(val) * 2));
            }
        }
        protected override void UpdateMove(float val)
        {
            // Aims 20 units short of the target's x and at targetOffsetY (-80) above it.
            X = (target.X - 20) * val + startPos.x * (1 - val);
            Y = (target.Y + targetOffsetY) * val + startPos.y * (1 - val);
            Vector2 newPos = new Vector2(X, Y);
            Vector2 direction = newPos - startPos;
            // Each line reaches a fixed 2000 units from the start along the current direction, so
            // the beam overshoots the target rather than stopping at it.
            Vector2 newDirection = direction.normalized * 2000;
            int inc = 15;
            // Starts 15 units up. Each line then moves the point 15 lower, giving offsets of -15,
            // 0 and +15 for the upper, core and lower lines.
            Vector2 updatedPos = new Vector2(startPos.x + newDirection.x, startPos.y + newDirection.y - inc);
            foreach (var line in blurLines)
            {
                line.SetLine(updatedPos - startPos);
                line.Z = Math.Max(target.Y + 5, startPos.y + 20);
                updatedPos.y += inc;
            }
            // The particles sort one unit above the beam lines, using the same larger-of depth
            // rule.
            trail.ParticleLayer.Z = Math.Max(target.Y + 5, startPos.y + 20) + 1;
            SetRotation();
        }

        protected override void MoveComplete()
        {
            // Runs the tween again from 1 to 1 over beamTime. The beam stays at the target while
            // UpdateMove keeps re-aiming the lines, and the tween now finishes into MoveFinished.
            // base.MoveComplete is not called; damage comes from DamageLoop instead.
            moveTween.Init(UpdateMove, SimpleTween.EaseLinear, 1, 1, beamTime);
            moveTween.OnFinish = MoveFinished;
            // With the defaults, 1 / 20 gives 0.05 seconds per tick.
            timePerDamageLoop = beamTime / (float)damageLoops;
            EnterFrameManager.Instance.Add(this, DamageLoop);


        }

        protected void DamageLoop(float timeElapsed)
        {
            damageLoopTime += timeElapsed;
            // A long frame can run several ticks at once; the loop stops early if the target dies.
            while (damageLoopTime >= timePerDamageLoop && damageLoopCount < damageLoops && target.IsAlive)
            {
                damageLoopTime -= timePerDamageLoop;
                float perc = 1f / (float)damageLoops;
                damageLoopCount++;
                // On the final tick, when the kill fraction is below 1, the remainder is added.
                // With 0.5: nineteen ticks deal 0.025 each (0.475), and the last deals 1 - 0.5 +
                // 0.025 = 0.525, for a total of 1.
                if (damageLoopCount == damageLoops && percentRequiredToKill < 1)
                {
                    if (DamageCallback != null)
                    {
                        DamageCallback.Invoke(target, 1 - percentRequiredToKill + perc * percentRequiredToKill, this);
                    }
                }
                else
                {
                    if (DamageCallback != null)
                    {
                        DamageCallback.Invoke(target, perc * percentRequiredToKill, this);
                    }
                }
            }
            
            // A dead target counts as all ticks done, so the loop can end.
            if (!target.IsAlive)
            {
                damageLoopCount = damageLoops;
            }
            if (damageLoopCount == damageLoops)
            {
                // Removed before Finished so DamageLoop does not run again after completion.
                EnterFrameManager.Instance.Remove(this);
                Finished();
            }
        }
        
        private void MoveFinished()
        {
            moveFinished = true;
            Finished();
        }
        
        /// <summary>
        /// Both MoveFinished and DamageLoop call this. It only passes through once the hold tween
        /// is finished and every tick is counted, and alreadyFinished blocks any later call.
        /// </summary>
        protected override void Finished()
        {
            if (alreadyFinished)
            {
                return;
            }
            else
            {
                if (moveFinished == false || damageLoopCount < damageLoops)
                {
                    return;
                }
                alreadyFinished = true;
                base.Finished();
            }
        }

        
        protected override void AddTrail()
        {
            if (trail == null)
            {
                trail = new ParticleSystem();
                // Gold sparks burst outward with up to 600 units of jitter, double in size and
                // fade from 0.5 to 0 alpha over 0.6 seconds.
                trail.SpawnRate = 150;
                trail.SpawnShape = ParticleSystem.GetRadiusSpawnShape(1f, 1, 1);
                trail.InitialVelocity = new UnityEngine.Vector2(0, 0);
                trail.VelocityJitter = new UnityEngine.Vector2(600f, 600f);
                trail.TimeToLive = .6f;
                trail.ScaleLerp.Add(new UnityEngine.Vector2(1f, 1f), 0);
                trail.ScaleLerp.Add(new UnityEngine.Vector2(1f, 1f), 0.5f);
                trail.ScaleLerp.Add(new UnityEngine.Vector2(2, 2f), 1);
                trail.AlphaLerp.Add(0.5f, 0);
                trail.AlphaLerp.Add(0.0f, 1);
                trail.TintLerp.Add(new Color(1, 0.9f, 0.3f));
                trail.TintLerp.Add(new Color(1, 0.9f, 0.3f));
                trail.TintLerp.Add(new Color(1, 0.9f, 0.3f));
            }
            // Set high on each call; UpdateMove then replaces it with the depth relative to the
            // beam.
            trail.ParticleLayer.Z = 1000;
            parentClip.addChild(trail.ParticleLayer);
            this.addChild(trail);
            trail.Activate(0);            
        }
    }
}
