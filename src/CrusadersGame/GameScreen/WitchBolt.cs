/*
 * Draws a lightning bolt as a segmented line from the launch point to the target, flashed over the
 * flight time, with a hit animation kept on the target. MoveComplete deals full damage, triggers
 * the target's hit effect, and after 0.3 seconds removes the hit animation and finishes. AddTrail
 * is overridden with an empty body, so no particle trail is added.
 */
using System;
using UnityEngine;
using UnityGameEngine.Display;
using CrusadersGame.GameScreen.Formations;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.GameScreen.Background;
using CrusadersGame.GameScreen.Projectiles;

namespace CrusadersGame.GameScreen
{
    /**
     * WitchBolt
     * 
     */
    public class WitchBolt : Projectile
    {
        
        SegmentedLine lightningLine = new SegmentedLine();
        Drawable hitEffect = new Drawable("Effect_WitchBolt_Hit");

        public WitchBolt()
            : base()
        {
            Speed = 1200f;
        }

        public override void Go(CrusadersGame.GameScreen.CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
        {
            base.Go(controller, target, parentClip, onDone);
            // Re-initialised with three segment graphics on every Go.
            lightningLine.Init(new string[] { "Effect_WitchBolt_Segment1", "Effect_WitchBolt_Segment2", "Effect_WitchBolt_Segment3" });
            parentClip.addChild(lightningLine);
            lightningLine.X = X;
            lightningLine.Y = Y - 1;

            parentClip.addChild(hitEffect);
            hitEffect.gotoAndPlay(0, Drawable.PlayMode.Forwards);
            // Flash phases of 20%, 60% and 20% of timeToTarget add up to the full flight time.
            lightningLine.Flash(timeToTarget * 0.2f, timeToTarget * 0.6f, timeToTarget * 0.2f); 
        }
        protected override void MoveComplete()
        {
            if(DamageCallback != null)
            {
                DamageCallback(target, 1, this);
            }

            target.AddHitEffect();
            var timer = new UnityGameEngine.Utilities.SimpleTimer(.30f, EffectComplete); 
        }

        private void EffectComplete()
        {
            hitEffect.RemoveFromParent();
            Finished();
        }

        protected override void UpdateMove(float val)
        {
            base.UpdateMove(val);
            // Re-aimed on every step at a point 60 units above the target, measured from the
            // start, so the bolt follows a moving target.
            lightningLine.SetLine(new Vector2(target.X, target.Y - 60) - startPos);
            hitEffect.X = target.X;
            hitEffect.Y = target.Y;
            // Sorted just above the target's y.
            hitEffect.Z = target.Y + 5;

        }
        protected override void AddTrail()
        {

        }
    }
}
