/*
 * Plays a strike in which the hero dashes to a spot beside a single target and hits it from there.
 * Start queues the damage on the first target and plays the charge sequence. When that sequence
 * completes, the hero moves to the strike point, flips, and plays the attack or ultimate sequence,
 * whose frame events deal the damage, show extra hits and play sounds. When the strike ends, the
 * charge sequence plays again at the starting spot, and its completion calls Complete, which
 * restores the formation position.
 */
namespace CrusadersGame.GameScreen.Formations.Character
{
	using CrusadersGame.Defs;
	using System;
	using UnityEngine;
	using UnityGameEngine.Display;
	using UnityGameEngine.Utilities;

	public class FormationCharacterAnimationBackstabAttack : FormationCharacterAnimationAttack
	{
		/// <summary>
		/// Where the hero stood when Start ran; the hero is put back here after the strike.
		/// </summary>
		private Vector2 startLoc;
		/// <summary>
		/// Strike position: 90 units left of the target plus the attack's configured offsets.
		/// </summary>
		private Vector2 endLoc;
		private FormationCharacterAnimationAttack.TargetInfo target;
		public FormationCharacterAnimationBackstabAttack(FormationCharacter parentChar) : base(parentChar)
		{
			this.startLoc = new Vector2();
			this.endLoc = new Vector2();
		}

		/// <summary>
		/// Runs when the attack sequence ends. It replays the charge sequence at startLoc with
		/// normal facing, and that sequence's completion finishes the move.
		/// </summary>
		private void AttackAnimationComplete(Drawable graphic)
		{
			this.character.HeroGraphic.SetSequence(this.sequencesDef.Charge, 0, false);
			this.character.HeroGraphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);
			this.character.HeroGraphic.StopAtEnd = true;
			this.character.HeroGraphic.AnimationCompleted = delegate (Drawable d) {
				this.Complete();
			};
			this.character.SetHeroPos(this.startLoc, true);
			this.character.HeroGraphic.ScaleX = 1f;
			// Applies startLoc once more through CheckFrame after 0.001 seconds.
			SimpleTimer timer = new SimpleTimer(0.001f, new SimpleTimerTick(this.CheckFrame), false);
		}

		private void CheckFrame()
		{
			this.character.SetHeroPos(this.startLoc, true);
		}

		public override void Complete()
		{
			this.character.HeroGraphic.ClearFrameEvents();
			this.character.HeroGraphic.AnimationCompleted = null;
			this.character.HeroGraphic.StopAtEnd = false;
			this.character.RestoreDefaultPosition();
			base.Complete();
		}

		/// <summary>
		/// Runs when the charge sequence started in Start completes. d defaults to null so the
		/// method can also be called directly.
		/// </summary>
		private void DoAttackAnimation(Drawable d = null)
		{
			this.character.SetHeroPos(this.endLoc, true);
			this.character.HeroGraphic.ScaleX = -1f;
			int sequence = !this.attackDef.IsUltimate ? this.sequencesDef.Attack : this.sequencesDef.Ultimate;
			this.character.HeroGraphic.ClearFrameEvents();
			this.character.HeroGraphic.SetSequence(sequence, 0, false);
			this.character.HeroGraphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);
			this.character.HeroGraphic.StopAtEnd = true;
			// A damage frame of 0 deals the damage at once instead of through a frame event.
			if (this.attackDef.AnimationInfo.DamageFrame == 0)
			{
				this.DoDamage(this.character.HeroGraphic);
			}
			else
			{
				this.character.HeroGraphic.SetFrameEvent(sequence, this.attackDef.AnimationInfo.DamageFrame, new Action<Drawable>(this.DoDamage), true);
			}
			// Assigning rather than adding replaces the DoAttackAnimation handler hooked up in
			// Start, so the end of this sequence does not start another strike.
			this.character.HeroGraphic.AnimationCompleted = new Action<Drawable>(this.AttackAnimationComplete);
			for (int i = 0; i < this.attackDef.AnimationInfo.HitFrames.Count; i++)
			{
				// The damage frame is left to DoDamage, so this handler is not attached to it;
				// every other hit frame only shows a hit.
				if (this.attackDef.AnimationInfo.HitFrames[i] != this.attackDef.AnimationInfo.DamageFrame)
				{
					this.character.HeroGraphic.SetFrameEvent(sequence, this.attackDef.AnimationInfo.HitFrames[i], new Action<Drawable>(this.DoHit), true);
				}
			}
			// Sound frames come from the first attack frame sequence.
			this.AddFrameEvents<int>(sequence, this.attackDef.AnimationInfo.AttackFrameSequences[0].SoundFrames, sound => SoundPlayer.Instance.PlaySound(sound, 0.5f, true));
			// A one-frame graphic has no later frames for the events to fire on, so damage and
			// completion run straight away.
			if (this.character.HeroGraphic.TotalFrames == 1)
			{
				this.DoDamage(this.character.HeroGraphic);
				this.AttackAnimationComplete(this.character.HeroGraphic);
			}
		}

		private void DoDamage(Drawable graphic)
		{
			// The unique hit multiplier is passed only when ShouldDoTargetUniqueHit allows it,
			// otherwise 0. dmg is zeroed afterwards, so any later call passes zero damage.
			this.attackInstance.DamageMonsterTarget(this.target, new double?(this.dmg), !this.ShouldDoTargetUniqueHit(this.target.Target) ? 0 : this.attackDef.AnimationInfo.UniqueHitMultiplier, null);
			this.dmg = 0.0;
		}

		private void DoHit(Drawable graphic)
		{
			this.attackInstance.ShowMonsterHit(this.target, !this.ShouldDoTargetUniqueHit(this.target.Target) ? 0 : this.attackDef.AnimationInfo.UniqueHitMultiplier);
		}

		public override void Pause()
		{
			base.Pause();
			this.character.HeroGraphic.stop();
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
			this.target.QueuedDamage = attack.QueueDamage(this.target, dmg, this.attackDef.AnimationInfo.UniqueHitMultiplier, this.characterTarget, null);
			this.startLoc = new Vector2(this.character.X, this.character.Y);
			// For example, a target at (500, 200) with zero offsets gives an end location of (410,
			// 201).
			this.endLoc = new Vector2((this.target.Target.X - 90f) + this.attackDef.AnimationInfo.TargetOffsetX, (this.target.Target.Y + 1f) + this.attackDef.AnimationInfo.TargetOffsetY);
			this.character.HeroGraphic.SetSequence(sequencesDef.Charge, 0, false);
			this.character.HeroGraphic.StopAtEnd = true;
			// += keeps any existing completion handler; DoAttackAnimation later replaces them all
			// by assignment.
			this.character.HeroGraphic.AnimationCompleted += new Action<Drawable>(this.DoAttackAnimation);
			this.character.HeroGraphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);
		}

		public override void Stop()
		{
			this.character.HeroGraphic.SetSequence(0, 0, false);
			this.character.HeroGraphic.gotoAndStop(0);
			this.character.HeroGraphic.AnimationCompleted = null;
			this.character.RestoreDefaultPosition();
			base.Stop();
		}
	}
}
