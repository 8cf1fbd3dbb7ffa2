/*
 * Runs a melee attack that hops from target to target. The hero charges to the first target and
 * plays that target's attack frame sequence, then moves on to the next. At the end it returns to
 * formation or completes in place. targets is a growing list: after each strike, any new targets
 * the target source offers are queued for damage and appended, and currentTargetIndex walks the
 * list until it runs out. Each jump's tween moves the hero while a timer of the same length starts
 * the attack sequence, and that sequence's end triggers the next jump.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.Formations.Character
{
	public class FormationCharacterAnimationMultiTargetJumpAttack : FormationCharacterAnimationAttack
	{
		SimpleTween jumpTween = new SimpleTween();
		Vector2 returnLoc = new Vector2();
		Vector2 startLoc = new Vector2();
		Vector2 endLoc = new Vector2();

		BlurLine blur = new BlurLine();

		float jumpTime = 1.5f;

		TargetInfo currentTarget;
		/// <summary>
		/// Position in targets of the target being attacked; it is advanced before each new jump.
		/// </summary>
		int currentTargetIndex = 0;
		AttackDef.AttackFrameSequence currentFrameSequence;

		Drawable aoeIndicator = new Drawable("AOEIndicator");
		Drawable dustPuff = new Drawable();

		public FormationCharacterAnimationMultiTargetJumpAttack(FormationCharacter parentChar) : base(parentChar)
		{
		}

		public override void Start(AnimationSequencesDef sequencesDef, HeroAttackInstance attack, MonsterTargetSource targetSource, double dmg, Action<bool> completeCallback)
		{
			base.Start(sequencesDef, attack, targetSource, dmg, completeCallback);
			
			currentTargetIndex = 0;

			blur.Init(35, 0.45f, -1);

			for (int i = 0; i < targets.Count; i++)
			{
				// Damage is queued for every initial target up front; targets added later are
				// queued as they arrive.
				targets[i].QueuedDamage = attack.QueueDamage(targets[i], dmg, attackDef.AnimationInfo.UniqueHitMultiplier, characterTarget);
			}
			
			currentTarget = targets[0];
			currentFrameSequence = attackDef.AnimationInfo.GetAttackFrameSequence(0, false);
			
			// returnLoc keeps the starting spot for the final return, while startLoc is
			// overwritten before each jump.
			returnLoc = new Vector2(character.X, character.Y);
			startLoc = new Vector2(character.X, character.Y);
			endLoc = new Vector2(currentTarget.Target.X - 90 + currentFrameSequence.TargetOffsetX, currentTarget.Target.Y + 1 + currentFrameSequence.TargetOffsetY);

			character.HeroGraphic.SetSequence(sequencesDef.Charge, 0, false);
			character.HeroGraphic.gotoAndPlay(0);

			character.CharacterLayer.addChild(blur);

			blur.X = character.X;
			blur.Y = character.Y-100;
			blur.Fade();
			
			SoundPlayer.Instance.PlaySound(attackDef.AnimationInfo.JumpSound, 0.5f);
			// The duration uses the distance to the target's x, not to the offset landing point.
			// From x 200 to a target at 840 it is 640 / 6400 = 0.1.
			jumpTime = Math.Abs(startLoc.x - currentTarget.Target.X) / 6400f;
			jumpTween.Init(JumpUpdate, SimpleTween.EaseLinear, 0, 1, jumpTime);
			jumpTween.OnFinish = () =>
			{
				JumpOutComplete();
			};

			AddDustPuff();
			// Starts the strike once the jump's time is up.
			new SimpleTimer(jumpTime, DoAttackAnimation);
		}

		void JumpToNextTarget()
		{
			// New targets found after each strike extend the chain.
			List<TargetInfo> newTargets = targetSource.GetNewTargets();

			// Queue damage for new targets
			foreach(TargetInfo targetInfo in newTargets)
			{
				targetInfo.QueuedDamage = attackInstance.QueueDamage(targetInfo, dmg, attackDef.AnimationInfo.UniqueHitMultiplier, characterTarget);
				targets.Add(targetInfo);
			}

			currentTargetIndex++;

			if (targets.Count > currentTargetIndex)
			{
				currentTarget = targets[currentTargetIndex];
				// The second argument tells the def whether this is the last target currently in
				// the list.
				currentFrameSequence = attackDef.AnimationInfo.GetAttackFrameSequence(currentTargetIndex, currentTargetIndex == targets.Count-1);
				
				// Setup jump.
				startLoc = new Vector2(character.X, character.Y);
				endLoc = new Vector2(currentTarget.Target.X - 90 + currentFrameSequence.TargetOffsetX, currentTarget.Target.Y + 1 + currentFrameSequence.TargetOffsetY);

				SoundPlayer.Instance.PlaySound(attackDef.AnimationInfo.JumpSound, 0.5f);
				jumpTime = Math.Abs(startLoc.x - currentTarget.Target.X) / 6400f;
				jumpTween.Init(JumpUpdate, SimpleTween.EaseLinear, 0, 1, jumpTime);
				jumpTween.OnFinish = () =>
				{
					JumpOutComplete();
				};

				new SimpleTimer(jumpTime, DoAttackAnimation);
			}
			else
			{
				// With no target left, the chain ends with the return.
				StartJumpBack();
			}
		}

		void DoAttackAnimation()
		{
			DoAnimationSequence(currentFrameSequence, (AttackDef.AttackFrameSequence attackSequence) =>
			{
				AttackAnimationSequenceComplete(attackSequence);
			}, currentTarget);
		}
		
		protected override void AttackAnimationSequenceComplete(AttackDef.AttackFrameSequence attackSequence)
		{
			// The finished sequence's frame events and completion handler are cleared before the
			// next jump sets up its own sequence.
			character.HeroGraphic.ClearFrameEvents();
			character.HeroGraphic.AnimationCompleted = null;
			character.HeroGraphic.StopAtEnd = false;
			JumpToNextTarget();
		}

		protected override void DoHits(List<TargetInfo> targets)
		{
			UpdateAOETargets(targets, this.currentTarget);

			base.DoHits(targets);
		}

		protected override void DoDamage(List<TargetInfo> targets)
		{
			UpdateAOETargets(targets, this.currentTarget);

			base.DoDamage(targets);
			if (attackDef.AnimationInfo.ShakeOnHit > 0f)
			{
	  			ShakeScreen(25, attackDef.AnimationInfo.ShakeOnHit);
			}

			for (int i = 0; i < targets.Count; i++)
			{
				TargetInfo target = targets[i];
				// Targets allowed a unique hit get the def's multiplier; every other target gets
				// 0.
				attackInstance.DamageMonsterTarget(target, dmg, ShouldDoTargetUniqueHit(target.Target) ? attackDef.AnimationInfo.UniqueHitMultiplier : 0);
			}
		}
		
		void JumpOutComplete ()
		{
		}

		public void StartJumpBack()
		{
			if (attackDef.AnimationInfo.ReturnToFormation)
			{
				startLoc = character.DefaultPosition;
		 
				// The return takes a third of the straight travel time to the default position.
				// The tween runs from 1 to 0, so JumpBackUpdate moves the hero from the last
				// landing point back to returnLoc on a 100-pixel arc.
				jumpTime = (Math.Abs(startLoc.x - (float)character.X)) / 6400;
				jumpTween.Init(JumpBackUpdate, SimpleTween.EaseLinear, 1, 0, jumpTime / 3);
				jumpTween.OnFinish = () =>
				{
					Complete();
				};
			}
			else
			{
				Complete();
			}
		}

		public void JumpUpdate(float percent)
		{
			Vector2 nextLoc = startLoc * (1 - percent) + endLoc * percent;
			character.SetHeroPos(nextLoc, true);
			// Here SetLine takes the offset from the blur's own position to the point 100 pixels
			// above the hero.
			blur.SetLine(nextLoc - new Vector2(blur.X, blur.Y) - new Vector2(0, 100));
			blur.Z = character.Z - 1;
		}

		public void JumpBackUpdate(float percent)
		{
			Vector2 nextLoc = returnLoc * (1 - percent) + endLoc * percent;
			nextLoc.y += (float) System.Math.Sin(percent * Math.PI) * -100;
			character.SetHeroPos(nextLoc, true);
		}

		protected override void Deactivate(bool finished)
		{
			character.HeroGraphic.AnimationCompleted = null;
			// Always snaps back to the default position, whatever ReturnToFormation says.
			character.RestoreDefaultPosition();
			base.Deactivate(finished);
		}

		public override void Stop()
		{
			character.HeroGraphic.SetSequence(sequencesDef.Idle, 0, false);
	        character.HeroGraphic.gotoAndStop(0);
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
