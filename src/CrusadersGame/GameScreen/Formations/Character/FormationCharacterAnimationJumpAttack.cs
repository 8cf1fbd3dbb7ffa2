/*
 * Runs a single-target melee attack. The hero optionally plays a power-up sequence, jumps beside
 * the first target, and plays the attack sequence that deals the damage. Afterwards it jumps back
 * to formation or simply completes. Damage is queued on the target at Start and applied when the
 * sequence's events reach DoDamage. A reverse flag from the animation data makes the hero enter
 * from beyond the right screen edge and land on the target's right side, flipped. The duration
 * that JumpTo returns sets when the attack sequence starts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.Formations.Character
{
	public class FormationCharacterAnimationJumpAttack : FormationCharacterAnimationAttack
	{
		Vector2 startLoc = new Vector2();
		Vector2 endLoc = new Vector2();

		float jumpTime = 1.5f;
		TargetInfo target;
		bool reverseSideJump = false;

		Drawable aoeIndicator = new Drawable("AOEIndicator");
		Drawable dustPuff = new Drawable();

		public FormationCharacterAnimationJumpAttack(FormationCharacter parentChar) : base(parentChar)
		{
		}

		public override void Start(AnimationSequencesDef sequencesDef, HeroAttackInstance attack, MonsterTargetSource targetSource, double dmg, Action<bool> completeCallback)
		{
			base.Start(sequencesDef, attack, targetSource, dmg, completeCallback);
			
			// reverse is read only when the key exists in the animation data.
			if (attack.AttackDef.AnimationInfo.AllData.ContainsKey("reverse"))
			{
				reverseSideJump = SafeRead.Bool(attack.AttackDef.AnimationInfo.AllData, "reverse");
			}

			// Only the first target is jumped to, so targets must hold at least one entry.
			target = targets[0];
			
			target.QueuedDamage = attack.QueueDamage(target, dmg, attackDef.AnimationInfo.UniqueHitMultiplier, characterTarget);
			
			PowerUp();
		}

		/// <summary>
		/// True while the running sequence is the attack's power-up sequence.
		/// </summary>
		public bool IsInPowerUpSequence
		{
			get
			{
				return runningAttackSequence == attackDef.AnimationInfo.PowerUpSequence;
			}
		}

		protected void PowerUp()
		{
			// After a power-up sequence, Jump(false) skips switching to the charge sequence. With
			// no power-up, the jump shows the charge sequence.
			if (attackDef.AnimationInfo.PowerUpSequence != null)
			{
				DoAnimationSequence(attackDef.AnimationInfo.PowerUpSequence, 
				(AttackDef.AttackFrameSequence seq) => 
				{
					Jump(false);
				}, attackDef.AnimationInfo.PowerUpSequence.Repeat);
			}
			else
			{
				Jump(true);
			}
		}

		protected void Jump(bool useChargeSequence = true)
		{
			// FromOffScreen starts the jump from x -100, left of the screen.
			if (attackDef.AnimationInfo.JumpPoint == AttackDef.MeleeJumpPoint.FromOffScreen)
			{
				character.X = -100;
			}
			
			if (reverseSideJump)
			{
				character.X = GameSettings.ScreenWidth + 150;
				// The landing point is 90 pixels right of the target in reverse mode and 90 left
				// otherwise, plus the def's offsets. In normal mode, a target at x 800 with no
				// offset gives 710.
				endLoc = new Vector2(target.Target.X + 90 + attackDef.AnimationInfo.TargetOffsetX, target.Target.Y + 1 + attackDef.AnimationInfo.TargetOffsetY);
			}
			else
			{
				endLoc = new Vector2(target.Target.X - 90 + attackDef.AnimationInfo.TargetOffsetX, target.Target.Y + 1 + attackDef.AnimationInfo.TargetOffsetY);
			}
		 
			bool flipX = false;

			if (reverseSideJump)
			{
				flipX = true;
			}
			// JumpTo returns the jump's duration, which the timer below uses to start the attack
			// sequence as the hero lands.
			jumpTime = JumpTo(endLoc, 6400, 0, true, null, flipX, false);

			if (useChargeSequence)
			{
				character.HeroGraphic.SetSequence(sequencesDef.Charge, 0, false);
				character.HeroGraphic.gotoAndPlay(0);
			}

			new SimpleTimer(jumpTime, DoAttackAnimation);
		}

		void DoAttackAnimation()
		{
			DoAnimationSequence(attackDef.AnimationInfo.GetAttackFrameSequence(0, false), (AttackDef.AttackFrameSequence attackSequence) =>
			{
				AttackAnimationSequenceComplete(attackSequence);
			}, targets, false);
		}

		protected override void DoHits(List<TargetInfo> targets)
		{
			// The area-of-effect target list is refreshed around the main target before hits and
			// again before damage.
			UpdateAOETargets(this.targets, this.target);

			base.DoHits(targets);
		}
		
		protected override void AttackAnimationSequenceComplete(AttackDef.AttackFrameSequence attackSequence)
		{
			character.HeroGraphic.SetSequence(sequencesDef.Charge, 0, false);
			character.HeroGraphic.gotoAndPlay(0);
			character.HeroGraphic.StopAtEnd = false;
			StartJumpBack();
		}

		protected override void DoDamage(List<TargetInfo> targets)
		{
			base.DoDamage(targets);
			// A positive ShakeOnHit shakes the screen on each damage event.
			if (attackDef.AnimationInfo.ShakeOnHit > 0f)
			{
	  			ShakeScreen(10, attackDef.AnimationInfo.ShakeOnHit);
			}

			UpdateAOETargets(this.targets, this.target);

			foreach (TargetInfo target in targets)
			{
				// Targets allowed a unique hit get the def's multiplier; all others get 0.
				attackInstance.DamageMonsterTarget(target, dmg, ShouldDoTargetUniqueHit(target.Target) ? attackDef.AnimationInfo.UniqueHitMultiplier : 0);
			}
		}
		
		void JumpOutComplete ()
		{
		}

		public void StartJumpBack()
		{
			// The return point is the default position. It becomes x -100 for off-screen starts,
			// or 150 past the right edge in reverse mode. The hero leaps back with height 100 at
			// speed 10000, and Complete runs on landing.
			if (attackDef.AnimationInfo.ReturnToFormation)
			{
				startLoc = character.DefaultPosition;

				if (attackDef.AnimationInfo.JumpPoint == AttackDef.MeleeJumpPoint.FromOffScreen)
				{
					startLoc.x = -100;
				}

				if (reverseSideJump)
				{
					startLoc.x = GameSettings.ScreenWidth + 150;
				}

				JumpTo(startLoc, 10000, 100, false, Complete, false, false);
			}
			else
			{
				Complete();
			}
		}

		public void JumpBackUpdate(float percent)
		{
			Vector2 nextLoc = startLoc * (1 - percent) + endLoc * percent;
			nextLoc.y += (float) System.Math.Sin(percent * Math.PI) * -100;
			character.SetHeroPos(nextLoc, true);
		}

		protected override void Deactivate(bool finished)
		{
			character.HeroGraphic.AnimationCompleted = null;
			if (attackDef.AnimationInfo.ReturnToFormation)
			{
				// Puts the hero back in formation even if the return jump was cut short.
				character.RestoreDefaultPosition();
			}
			base.Deactivate(finished);
		}

		public override void Stop()
		{
			// Leaves the hero on the first idle frame before the base stop runs.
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
