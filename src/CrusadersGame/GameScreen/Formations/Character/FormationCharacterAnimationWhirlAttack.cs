/*
 * Dashes a spinning hero to the first target while flipping ScaleX and drawing a blur line. On
 * arrival it deals the damage, waits, then arcs back to the default position and completes. The
 * stopped flag makes every timer and tween callback return early after Stop, because the timers
 * created here are not kept for cancelling.
 */
using System;
using UnityEngine;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen.Formations.Character
{
	public class FormationCharacterAnimationWhirlAttack : FormationCharacterAnimationAttack
	{
		private TargetInfo target;
		private SimpleTween moveTween = new SimpleTween();
		private Vector2 startLoc = new Vector2();
		private Vector2 endLoc = new Vector2();
		private BlurLine blur = new BlurLine();
		private float moveTime = 1.5f;
		private bool stopped;

		// ===============================================================================
		// Methods: Construction
		// ===============================================================================
		public FormationCharacterAnimationWhirlAttack(FormationCharacter parentChar)
			: base(parentChar)
		{
		}

		// ===============================================================================
		// Methods: FormationCharacterAnimation
		// ===============================================================================
		public override void Start(AnimationSequencesDef sequencesDef, HeroAttackInstance attack, MonsterTargetSource targetSource, double dmg, Action<bool> completeCallback)
		{
			base.Start(sequencesDef, attack, targetSource, dmg, completeCallback);
			stopped = false;
			blur.Init(35, 0.45f, -1);
			target = targets[0];
			target.QueuedDamage = attack.QueueDamage(target, dmg, attackDef.AnimationInfo.UniqueHitMultiplier, characterTarget);

			startLoc = new Vector2(character.X, character.Y);
			endLoc = new Vector2(target.Target.X - 90, target.Target.Y + 1);
			character.HeroGraphic.SetSequence(2);
			character.HeroGraphic.gotoAndPlay(0, UnityGameEngine.Display.Drawable.PlayMode.Forwards);
			character.CharacterLayer.addChild(blur);
			blur.X = character.X;
			blur.Y = character.Y - 100;
			blur.Fade();
			// Travel time is horizontal distance over 1200. For example, 600 units takes 0.5, and
			// the trip back takes a third of that.
			moveTime = Math.Abs(startLoc.x - target.Target.X) / 1200;
			moveTween.Init(MoveUpdate, SimpleTween.EaseLinear, 0, 1, moveTime);
			moveTween.OnFinish = MoveOutComplete;

			// The attack sequence starts when the dash ends, alongside the tween's
			// MoveOutComplete.
			var timer = new SimpleTimer(moveTime, DoAttackAnimation);
		}

		private void DoAttackAnimation()
		{
			if (stopped) return;
			character.HeroGraphic.SetSequence(3);
			character.HeroGraphic.gotoAndPlay(0, UnityGameEngine.Display.Drawable.PlayMode.Forwards);
			character.HeroGraphic.AnimationCompleted = AttackAnimationComplete;
		}

		private void AttackAnimationComplete(UnityGameEngine.Display.Drawable graphic)
		{
			character.HeroGraphic.SetSequence(1);
			character.HeroGraphic.gotoAndPlay(0, UnityGameEngine.Display.Drawable.PlayMode.Forwards);
			character.HeroGraphic.AnimationCompleted = null;
		}

		private void MoveOutComplete()
		{
			if (stopped) return;
			target.Target.AddHitEffect();
			// Resets the spin so the hero faces forward again.
			character.HeroGraphic.ScaleX = 1;
			attackInstance.DamageMonsterTarget(target, dmg, ShouldDoTargetUniqueHit(target.Target) ? attackDef.AnimationInfo.UniqueHitMultiplier : 0);
			var timer = new SimpleTimer(0.6f, StartJumpBack);
		}

		public void StartJumpBack()
		{
			if (stopped) return;
			startLoc = character.DefaultPosition;
			// Running percent from 1 to 0 interpolates from endLoc back to startLoc, which is now
			// the default position.
			moveTween.Init(JumpBackUpdate, SimpleTween.EaseLinear, 1, 0, moveTime / 3);
			moveTween.OnFinish = Complete;
		}

		public void MoveUpdate(float percent)
		{
			if (stopped) return;
			var pos = startLoc * (1 - percent) + endLoc * percent;
			// Gives 10 full sine cycles over the dash, so the sprite repeatedly flips between
			// facing left and right.
			character.HeroGraphic.ScaleX = (float) Math.Sin(percent * Math.PI * 20);
			character.SetHeroPos(pos);
			// The blur is anchored 100 above the starting point, so the line is drawn at that same
			// height offset.
			blur.SetLine(pos - new Vector2(blur.X, blur.Y) - new Vector2(0, 100));
			blur.Z = character.Z - 1;
		}

		public void JumpBackUpdate(float percent)
		{
			if (stopped) return;
			var pos = startLoc * (1 - percent) + endLoc * percent;
			// The offset is 0 at both ends and -100 at the midpoint, which makes an arc.
			pos.y += (float) Math.Sin(percent * Mathf.PI) * -100;
			character.SetHeroPos(pos);
		}

		public override void Complete()
		{
			character.HeroGraphic.AnimationCompleted = null;
			character.RestoreDefaultPosition();
			base.Complete();
		}

		public override void Stop()
		{
			stopped = true;
			// A no-op finish keeps a running tween from calling Complete after Stop.
			moveTween.OnFinish = () => { };
			character.HeroGraphic.SetSequence(0);
			character.HeroGraphic.gotoAndStop(0);
			character.HeroGraphic.AnimationCompleted = null;
			character.RestoreDefaultPosition();
			base.Stop();
		}

		public override void Pause()
		{
			base.Pause();
			character.HeroGraphic.stop();
		}

		public override void Resume()
		{
			base.Resume();
			character.HeroGraphic.play(UnityGameEngine.Display.Drawable.PlayMode.Forwards);
		}
	}
}
