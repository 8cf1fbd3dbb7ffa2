/*
 * A near-instant hit. Go skips the base launch and sets up its own 0.1-second move tween toward a
 * point 90 units right of the target and 80 units above it. It also starts a hit animation and a
 * shoot animation in the parent clip. MoveComplete deals full damage at once and shows the
 * target's hit effect. After 0.3 seconds it removes both animations and finishes.
 */
using System;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
    /**
     * Thunderclap
     * 
     */
    public class Thunderclap : Projectile
    {
        /// <summary>
        /// Both animations are created once per instance and added to the parent clip again on
        /// every Go.
        /// </summary>
        private Drawable hitEffect = new Drawable("Effect_ThunderClap_Hit");
        private Drawable shootEffect = new Drawable("Effect_ThunderClap");

        public Thunderclap()
            : base()
        {
            Speed = 20;
            targetOffsetX = 90;
            targetOffsetY = -80;
        }

        public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
        {
            this.parentClip = parentClip;
            this.controller = controller;
            this.OnDone = onDone;
            this.target = target;
            startPos = new Vector2(X, Y);
            targetPos = new Vector2(target.X + targetOffsetX, target.Y + targetOffsetY);
            // Flips when the target point lies left of the start.
            Flip = startPos.x > targetPos.x;

            // The travel time is fixed, so Speed does not change how long this shot takes.
            timeToTarget = .1f;

            moveTween.Init(UpdateMove, SimpleTween.EaseLinear, 0, 1, timeToTarget);
            moveTween.OnFinish = MoveComplete;

            parentClip.addChild(this);

            parentClip.addChild(hitEffect);
            hitEffect.gotoAndPlay(0, Drawable.PlayMode.Forwards);

            parentClip.addChild(shootEffect);
            shootEffect.gotoAndPlay(0, Drawable.PlayMode.Forwards);

            shootEffect.StopAtEnd = true;
            shootEffect.X = X;
            shootEffect.Y = Y + 1;
        }
        
        protected override void MoveComplete()
        {
            if (DamageCallback != null)
            {
                // A damage fraction of 1 delivers the full amount in one hit.
                DamageCallback.Invoke(target, 1, this);
            }
            target.AddHitEffect();

            var timer = new SimpleTimer(.30f, EffectComplete);
        }

        private void EffectComplete()
        {
            hitEffect.RemoveFromParent();
            shootEffect.stop();
            shootEffect.RemoveFromParent();
            Finished();

        }
        protected override void UpdateMove(float val)
        {
            // Keeps the hit animation on the offset target point and sorts both animations just
            // above the target's y.
            base.UpdateMove(val);
            hitEffect.X = targetPos.x;
            hitEffect.Y = targetPos.y;
            hitEffect.Z = target.Y + 5;
            shootEffect.Z = target.Y + 5;
        }
    }
}
