/*
 * Plays an instant shock effect. Go stuns the target for one second, shows a hit effect on the
 * target and a cast effect at the caster, and runs a one-second tween that keeps the hit effect on
 * the target. When the tween ends, MoveComplete applies damage with a multiplier of 1. Then 0.3
 * seconds later EffectComplete removes both effects and calls Finished.
 */
using System;
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
    public class ShockingGrasp : Projectile
    {
        private Drawable hitEffect = new Drawable("Effect_WitchBolt_Hit");
        private Drawable shootEffect = new Drawable("Effect_ShockingGrasp");

        public ShockingGrasp() : base()
        {
            Speed = 20;
        }

        public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
        {
            this.parentClip = parentClip;
            this.controller = controller;
            OnDone = onDone;
            this.target = target;

            startPos = new Vector2(X, Y);
            targetPos = new Vector2(target.X + targetOffsetX, target.Y + targetOffsetY);

            Flip = startPos.x > targetPos.x;
            // Flight time is fixed at one second, so the Speed set in the constructor plays no
            // part here.
            timeToTarget = 1;


            moveTween.Init(UpdateMove, SimpleTween.EaseLinear, 0, 1, timeToTarget);
            moveTween.OnFinish = MoveComplete;

            parentClip.addChild(this);

            parentClip.addChild(hitEffect);
            hitEffect.gotoAndPlay();

            parentClip.addChild(shootEffect);
            shootEffect.gotoAndPlay();
            shootEffect.StopAtEnd = true;
            shootEffect.X = X;
            shootEffect.Y = Y + 1;

            target.Stun(1.0f);
        }

        protected override void MoveComplete()
        {
            if (DamageCallback != null)
                DamageCallback(target, 1, this);
            target.AddHitEffect();

            var doneTimer = new SimpleTimer(0.3f, EffectComplete);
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
            base.UpdateMove(val);
            // The hit effect follows the target on every tween step, with Z set to the target's Y
            // plus 5.
            hitEffect.X = target.X;
            hitEffect.Y = target.Y;
            hitEffect.Z = target.Y + 5.0f;
            
            shootEffect.Z = target.Y + 5.0f;
        }
    }
}
