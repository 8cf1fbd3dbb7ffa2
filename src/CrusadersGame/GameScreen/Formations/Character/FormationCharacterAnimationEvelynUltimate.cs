/*
 * Runs a dash ultimate. After an optional power-up sequence, the hero dashes 2200 units along the
 * line towards the first target and damages each monster on that line as it is passed. Jump
 * collects the line's targets sorted by distance from the start, and a per-frame UpdateDamage
 * hands those already passed to DoDamage. When the dash time elapses, DoneJump stops the updates,
 * and 0.8 seconds later StartJumpBack returns the hero to the formation if the attack def asks for
 * it. Any power-up sequence is then played backwards before Complete.
 */
namespace CrusadersGame.GameScreen.Formations.Character
{
	using CrusadersGame.Defs;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using UnityEngine;
	using UnityGameEngine.Core;
	using UnityGameEngine.Display;
	using UnityGameEngine.Utilities;

	public class FormationCharacterAnimationEvelynUltimate : FormationCharacterAnimationAttack
	{
		private FormationCharacterAnimationAttack.TargetInfo target;
		/// <summary>
		/// Dash duration returned by JumpTo; it is 1.5 until Jump sets it.
		/// </summary>
		private float jumpTime;
		private Vector2 startLoc;
		private Vector2 endLoc;
		private Drawable aoeIndicator;
		private Drawable dustPuff;
		/// <summary>
		/// Targets on the dash line paired with their distance from startLoc, queued nearest first.
		/// </summary>
		private Queue<Pair<double, MonsterTarget>> lineTargets;
		private List<FormationCharacterAnimationAttack.TargetInfo> tmpFrameTargets;

		public FormationCharacterAnimationEvelynUltimate(FormationCharacter parentChar) : base(parentChar)
		{
			this.jumpTime = 1.5f;
			this.startLoc = new Vector2();
			this.endLoc = new Vector2();
			this.aoeIndicator = new Drawable("AOEIndicator");
			this.dustPuff = new Drawable();
			this.lineTargets = new Queue<Pair<double, MonsterTarget>>();
			this.tmpFrameTargets = new List<FormationCharacterAnimationAttack.TargetInfo>();
		}

		/// <summary>
		/// Stops UpdateDamage, so targets still queued when the dash time ends are not hit.
		/// </summary>
		private void DoneJump()
		{
			EnterFrameManager.Instance.Remove(this);
			SimpleTimer timer = new SimpleTimer(0.8f, new SimpleTimerTick(this.StartJumpBack), false);
		}

		protected override void DoDamage(List<FormationCharacterAnimationAttack.TargetInfo> targets)
		{
			base.DoDamage(targets);
			if (this.attackDef.AnimationInfo.ShakeOnHit > 0f)
			{
				this.ShakeScreen(10, this.attackDef.AnimationInfo.ShakeOnHit);
			}
			foreach (FormationCharacterAnimationAttack.TargetInfo info in targets)
			{
				// Each target takes the full dmg, plus the unique hit multiplier only where
				// ShouldDoTargetUniqueHit allows it.
				this.attackInstance.DamageMonsterTarget(info, new double?(this.dmg), !this.ShouldDoTargetUniqueHit(info.Target) ? 0 : this.attackDef.AnimationInfo.UniqueHitMultiplier, null);
			}
			// Fired on every call, including frames where no target was passed and the count is
			// zero.
			this.character.GameController.ActiveCampaignData.EventDispatcher.FireEvelynUltHits(targets.Count);
		}

		protected override void Deactivate(bool finished)
		{
			this.character.HeroGraphic.AnimationCompleted = null;
			if (this.attackDef.AnimationInfo.ReturnToFormation)
			{
				this.character.RestoreDefaultPosition();
			}
			base.Deactivate(finished);
		}

		protected void Jump(bool useChargeSequence = true)
		{
			this.startLoc = new Vector2(this.character.X, this.character.Y);
			// Only the direction is used, since the dash is always 2200 units long. For example,
			// from (0, 0) towards a target at (300, 400), endLoc is about (1320, 1760).
			Vector2 toTarget = new Vector2(this.target.Target.X, this.target.Target.Y + 1f) - this.startLoc;
			this.endLoc = this.startLoc + (toTarget.normalized * 2200f);
			// Line targets, found with a width argument of 120, are queued in ascending distance
			// from the start; UpdateDamage relies on this order when it peeks.
			foreach (Pair<double, MonsterTarget> pair in (from p in (from t in this.targetSource.GetLineTargets(this.startLoc, this.endLoc, 120f) select new Pair<double, MonsterTarget>((new Vector2(t.X, t.Y) - this.startLoc).magnitude, t)) orderby p.First select p))
			{
				this.lineTargets.Enqueue(pair);
			}
			// The returned dash time schedules DoneJump.
			this.jumpTime = this.JumpTo(this.endLoc, 6400f, 0f, true, null, true, true);
			this.DoAnimationSequence(this.attackDef.AnimationInfo.GetAttackFrameSequence(0, false), null, true);
			SimpleTimer timer = new SimpleTimer(this.jumpTime, new SimpleTimerTick(this.DoneJump), false);
			EnterFrameManager.Instance.Add(this, new EnterFrameUpdate(this.UpdateDamage), false);
		}

		private void JumpBackDone()
		{
			this.character.HeroGraphic.ScaleX = 1f;
			// Without a power-up sequence the move completes at once. Otherwise that sequence
			// plays backwards from its end frame, and TransitionBackCompleted completes the move.
			if (this.attackDef.AnimationInfo.PowerUpSequence == null)
			{
				this.Complete();
				return;
			}
			this.character.HeroGraphic.StopAtEnd = true;
			this.character.HeroGraphic.AnimationCompleted = new Action<Drawable>(this.TransitionBackCompleted);
			this.character.HeroGraphic.gotoAndPlay(this.attackDef.AnimationInfo.PowerUpSequence.EndFrame, Drawable.PlayMode.Backwards);
		}

		private void TransitionBackCompleted(Drawable d)
		{
			this.character.HeroGraphic.StopAtEnd = false;
			this.character.HeroGraphic.AnimationCompleted = null;
			this.Complete();
		}

		public void JumpBackUpdate(float percent)
		{
			Vector2 heroPos = (this.startLoc * (1f - percent)) + (this.endLoc * percent);
			// The arc peaks at percent 0.5, where the sine is 1 and y is lowered by 100.
			heroPos.y += ((float) Math.Sin((double) (percent * Mathf.PI))) * -100f;
			this.character.SetHeroPos(heroPos, true);
		}

		public override void Pause()
		{
			base.Pause();
			this.character.HeroGraphic.stop();
		}

		protected void PowerUp()
		{
			if (this.attackDef.AnimationInfo.PowerUpSequence != null)
			{
				// Jump runs from the completion callback of the power-up sequence.
				this.DoAnimationSequence(this.attackDef.AnimationInfo.PowerUpSequence, delegate (AttackDef.AttackFrameSequence seq) {
					this.Jump(false);
				}, this.attackDef.AnimationInfo.PowerUpSequence.Repeat);
			}
			else
			{
				this.Jump(true);
			}
		}

		public override void Resume()
		{
			base.Resume();
			this.character.HeroGraphic.play(Drawable.PlayMode.Forwards);
		}

		public override void Start(AnimationSequencesDef sequencesDef, HeroAttackInstance attack, MonsterTargetSource targetSource, double dmg, Action<bool> completeCallback)
		{
			base.Start(sequencesDef, attack, targetSource, dmg, completeCallback);
			this.target = this.targets[0];
			// The source's targets are cleared once the first is stored; the dash collects its own
			// through GetLineTargets.
			targetSource.ClearTargets();
			this.PowerUp();
		}

		public void StartJumpBack()
		{
			if (this.attackDef.AnimationInfo.ReturnToFormation)
			{
				// startLoc is reused to hold the default position; JumpBackDone runs when this
				// jump arrives.
				this.startLoc = this.character.DefaultPosition;
				this.JumpTo(this.startLoc, 2000f, 200f, false, new Action(this.JumpBackDone), true, true);
			}
			else
			{
				this.JumpBackDone();
			}
		}

		public override void Stop()
		{
			this.character.HeroGraphic.SetSequence(this.sequencesDef.Idle, 0, false);
			this.character.HeroGraphic.gotoAndStop(0);
			base.Stop();
		}

		private void UpdateDamage(float timeElapsed)
		{
			this.tmpFrameTargets.Clear();
			double distanceFromStart = (new Vector2(this.character.X, this.character.Y) - this.startLoc).magnitude;
			// Example: with queued distances 300 and 900 and the hero 500 from the start, only the
			// first is dequeued; the second waits until the hero passes 900.
			while ((this.lineTargets.Count > 0) && (this.lineTargets.Peek().First <= distanceFromStart))
			{
				MonsterTarget lineTarget = this.lineTargets.Dequeue().Second;
				// Targets whose monster is gone are dequeued but not hit.
				if (lineTarget.HasRealMonster)
				{
					this.tmpFrameTargets.Add(new FormationCharacterAnimationAttack.TargetInfo(lineTarget, 1.0));
				}
			}
			this.DoDamage(this.tmpFrameTargets);
			this.tmpFrameTargets.Clear();
		}

		public bool IsInPowerUpSequence
		{
			get
			{
				return (this.runningAttackSequence == this.attackDef.AnimationInfo.PowerUpSequence);
			}
		}
	}
}
