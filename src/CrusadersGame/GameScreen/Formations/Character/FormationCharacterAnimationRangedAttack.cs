/*
 * Plays a ranged hero attack. Damage is queued on every target first, then the hero can jump to
 * the first target, and the first attack frame sequence plays. On its shoot frame, projectiles are
 * fired, and each one deals direct and splash damage when it lands. Two flags, animationDone and
 * projectilesDone, let whichever finishes second (the jump back or the last projectile) call
 * Complete. hitsByProjectile limits the unique-hit multiplier to one hit per target per
 * projectile. Frame events named "projectile" or "projectile+N" are held back until the next
 * projectile damage instead of running on their frame.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

// ReSharper disable PossibleMultipleEnumeration

namespace CrusadersGame.GameScreen.Formations.Character
{
	public class FormationCharacterAnimationRangedAttack : FormationCharacterAnimationAttack
	{
		private Vector2 startLoc = new Vector2();
		private int projectilesFired;
		private bool holdingShootFrame;
		private Drawable aoeIndicator = new Drawable("AOEIndicator");
		private List<QueuedDamageToken> targetMatchingQueuedDamage = new List<QueuedDamageToken>();
		private Dictionary<Projectile, HashSet<Target>> hitsByProjectile = new Dictionary<Projectile, HashSet<Target>>();

		/// <summary>
		/// Matches "projectile" with an optional "+digits" suffix anywhere in a frame name. Group 2
		/// holds the digits, which become a SimpleTimer delay: "projectile+2" gives 2, and plain
		/// "projectile" gives 0.
		/// </summary>
		private static Regex projectileFrameRegex = new Regex("projectile(\\+(\\d+))?");
		/// <summary>
		/// Callbacks collected by AddFrameEvent. DoDamage copies and clears this before invoking
		/// it, so each callback runs once, on the next projectile hit on a monster.
		/// </summary>
		public Action OnProjectileDamage;

		private bool animationDone;
		private bool projectilesDone;

		// ===============================================================================
		// Methods: Construction
		// ===============================================================================
		public FormationCharacterAnimationRangedAttack(FormationCharacter parentChar)
			: base(parentChar)
		{
		}

		// ===============================================================================
		// Methods: FormationCharacterAnimation
		// ===============================================================================
		public override void Start(AnimationSequencesDef sequencesDef, HeroAttackInstance attack, MonsterTargetSource targetSource, double dmg, Action<bool> completeCallback)
		{
			base.Start(sequencesDef, attack, targetSource, dmg, completeCallback);
			hitsByProjectile.Clear();
			animationDone = false;
			projectilesDone = false;
			startLoc.x = character.ParentSlot.SlotBasePosition.x;
			startLoc.y = character.ParentSlot.SlotBasePosition.y - 35;

			// Damage is queued up front, so each initial target holds a token that Shoot later
			// hands to that target's first projectile.
			for (int i = 0; i < targets.Count; i++)
			{
				targets[i].QueuedDamage = attack.QueueDamage(targets[i], dmg,
					attackDef.AnimationInfo.UniqueHitMultiplier, characterTarget);
			}

			JumpOut();
		}

		private void JumpOut()
		{
			if (attackDef.AnimationInfo.JumpToTarget)
			{
				// Needs at least one target. The landing spot is 90 left of and 1 below the first
				// target, plus the configured offsets.
				var jumpToLoc =  new Vector2(targets[0].Target.X - 90 + attackDef.AnimationInfo.TargetOffsetX, targets[0].Target.Y + 1 + attackDef.AnimationInfo.TargetOffsetY);
				JumpTo(jumpToLoc, 6400, 0, true, StartAttackAnimation);
			}
			else
			{
				StartAttackAnimation();
			}

		}

		private void StartAttackAnimation()
		{
			AttackDef.AttackFrameSequence sequence = attackDef.AnimationInfo.GetAttackFrameSequence(0);
			DoShootAnimationSequence(targets, sequence);
			// When the attack sequence ends, AnimationComplete clears frame events and starts the
			// jump back.
			character.HeroGraphic.AnimationCompleted = AnimationComplete;
		}

		private void AnimationComplete(Drawable d)
		{
			character.HeroGraphic.ClearFrameEvents();
			JumpBack();
		}

		public void JumpBack()
		{
			// The hero returns if it jumped either to or from the target; otherwise the animation
			// side finishes at once.
			if (attackDef.AnimationInfo.JumpToTarget || attackDef.AnimationInfo.JumpFromTarget)
			{
				startLoc = character.DefaultPosition;
				JumpTo(startLoc, 10000, 100, false, JumpBackComplete);
			}
			else
			{
				JumpBackComplete();
			}
		}

		public void JumpBackComplete()
		{
			Idle();
			// Complete runs here only if every projectile has already finished; otherwise
			// ProjectileComplete calls it when the last one ends.
			animationDone = true;
			if (projectilesDone)
			{
				Complete();
			}
		}

		protected override void Shoot(List<TargetInfo> targets)
		{
			// Targets that became available since Start get damage queued and are appended to the
			// shared list, so they also receive projectiles.
			var newTargets = targetSource.GetNewTargets();
			foreach (var newTarget in newTargets)
			{
				newTarget.QueuedDamage = attackInstance.QueueDamage(newTarget, dmg, attackDef.AnimationInfo.UniqueHitMultiplier, characterTarget);
				targets.Add(newTarget);
			}

			int numProjectiles = attackDef.AnimationInfo.GetProjectileCount(attackDef, character.GameController, targetSource.Buffs);
			float projectileDelay = attackDef.AnimationInfo.ProjectileDelay;

			// There is at least one projectile per target, and extras cycle through targets by
			// modulo. For example, 5 projectiles on 2 targets go to targets 0,1,0,1,0. Only the
			// first projectile to each target carries its queued token, because the token is
			// nulled right after use.
			if (numProjectiles < targets.Count)
			{
				numProjectiles = targets.Count;
			}
			// Counts projectiles still outstanding; ProjectileComplete decrements it toward zero.
			projectilesFired = numProjectiles;

			for (int i = 0; i < numProjectiles; i++)
			{
				TargetInfo targetInfo = targets[i % targets.Count];
				FireProjectile(targetInfo.Target, targetInfo.QueuedDamage, projectileDelay * i);
				targetInfo.QueuedDamage = null;
			}

			// Staggered projectiles hold the animation for delay times count. For example, a delay
			// of 0.1 with 3 projectiles fires at 0, 0.1 and 0.2 and resumes after 0.3.
			if (projectileDelay != 0)
			{
				PauseAnimation();
				new SimpleTimer(projectileDelay * numProjectiles, ResumeAnimation);
			}

			if (attackDef.AnimationInfo.HoldShootFrame)
			{
				// A held shoot frame stays paused until DoDamage resumes it on a projectile hit.
				PauseAnimation();
				holdingShootFrame = true;
			}
		}

		private void FireProjectile(Target target, QueuedDamageToken token, float delay = 0f)
		{
			if (delay > 0)
			{
				// The timer calls back with the default delay of 0, so the second call fires
				// immediately.
				var timer = new SimpleTimer(delay, () => FireProjectile(target, token));
				return;
			}

			string projectileName = attackDef.AnimationInfo.ProjectileName;
			// The projectile spawns 30 right of and 60 above the character, plus the shoot
			// offsets.
			int startLocX = (int) character.X + 30 + attackDef.AnimationInfo.ShootOffsetX;
			int startLocY = (int) character.Y - 60 + attackDef.AnimationInfo.ShootOffsetY;
			SoundPlayer.Instance.PlaySound(attackDef.AnimationInfo.ShootSound, 0.5f, true);
			// The manager is given three callbacks: damage on hit (with this projectile's token
			// bound), the splash-target query, and completion counting.
			ProjectileManager.Instance.FireProjectile(character.GameController, attackInstance.Source, projectileName, startLocX, startLocY, character.CharacterLayer, target,
				(t, p, proj) =>  DoDamage(t, p, proj, token), GetAOETargets, ProjectileComplete);
		}

		/// <summary>
		/// percent scales the base damage. The primary target gets the token, and the returned list
		/// holds only splash targets. For a non-monster target, no damage is dealt and deferred
		/// frame events stay queued.
		/// </summary>
		private List<MonsterTarget> DoDamage(Target target, float percent, Projectile projectile, QueuedDamageToken damageToken)
		{
			if (holdingShootFrame)
			{
				ResumeAnimation();
			}

			if (!(target is MonsterTarget))
			{
				return new List<MonsterTarget>();
			}
			var mTarget = (MonsterTarget) target;
			SoundPlayer.Instance.PlaySound(attackDef.AnimationInfo.HitSound, 0.5f, true);
			var targetsHit = new List<MonsterTarget>();

			if (!hitsByProjectile.ContainsKey(projectile))
			{
				hitsByProjectile[projectile] = new HashSet<Target>();
			}

			double newDmg = percent *dmg;

			// The unique-hit multiplier applies only on a projectile's first hit on this target
			// (or on every hit if multi-hits are on), and only when ShouldDoTargetUniqueHit allows
			// it. Otherwise 0 is passed.
			bool doApplyUniqueHit = (!hitsByProjectile[projectile].Contains(mTarget) || attackDef.AnimationInfo.ProjectileMultiHits) &&
			                        ShouldDoTargetUniqueHit(mTarget);
			hitsByProjectile[projectile].Add(mTarget);
			attackInstance.DamageMonsterTarget(mTarget, newDmg, doApplyUniqueHit ? attackDef.AnimationInfo.UniqueHitMultiplier : 0, damageToken, projectile);

			var targetInfos = GetAOETargetInfo(mTarget, projectile);
			foreach (var targetInfo in targetInfos)
			{
				doApplyUniqueHit = (!hitsByProjectile[projectile].Contains(targetInfo.Target) || attackDef.AnimationInfo.ProjectileMultiHits) &&
				                   ShouldDoTargetUniqueHit(targetInfo.Target);
				hitsByProjectile[projectile].Add(targetInfo.Target);
				attackInstance.DamageMonsterTarget(targetInfo, newDmg, doApplyUniqueHit ? attackDef.AnimationInfo.UniqueHitMultiplier : 0, projectile);
				targetsHit.Add(targetInfo.Target);
			}

			// The callbacks are cleared before invoking, so any added during the call wait for the
			// next hit.
			Action call = OnProjectileDamage;
			OnProjectileDamage = null;
			if (call != null) call();
			return targetsHit;
		}

		public List<TargetInfo> GetAOETargetInfo(Target target, Projectile projectile)
		{
			var ret = new List<TargetInfo>();
			GetAOETargetsInternal(target, projectile, (t, damageMod) =>
			{
				ret.Add(new TargetInfo(t, damageMod));
			});
			return ret;
		}

		/// <summary>
		/// Same query as GetAOETargetInfo, but it drops the damage modifier; this is the shape the
		/// projectile manager takes.
		/// </summary>
		public List<MonsterTarget> GetAOETargets(Target target, Projectile projectile)
		{
			var ret = new List<MonsterTarget>();
			GetAOETargetsInternal(target, projectile, (t, damageModNotUsed) =>
			{
				ret.Add(t);
			});
			return ret;
		}

		/// <summary>
		/// Each configured shape adds its targets independently, excluding the primary target. A
		/// monster inside several shapes is put once per shape.
		/// </summary>
		private void GetAOETargetsInternal(Target target, Projectile projectile, Action<MonsterTarget, double> put)
		{
			// check for line target AOE
			if (attackDef.AnimationInfo.LineDamageDistance > 0)
			{
				List<MonsterTarget> lineTargets =
					targetSource.GetLineTargets(projectile.StartPosition, new Vector2(target.X, target.Y), attackDef.AnimationInfo.LineDamageDistance);
				foreach (var lineTarget in lineTargets)
				{
					if (lineTarget == target)
						continue;
					put(lineTarget, 1);
				}
			}

			// check for cone target AOE
			if (attackDef.AnimationInfo.ConeDamageAngle > 0)
			{
				// The cone starts at the projectile's spawn point and points along +x.
				List<MonsterTarget> coneTargets =
					targetSource.GetConeTargets(projectile.StartPosition, projectile.StartPosition + new Vector2(1,0), attackDef.AnimationInfo.ConeDamageAngle, attackDef.AnimationInfo.ConeDamageDistance);
				foreach (var coneTarget in coneTargets)
				{
					if (coneTarget == target)
						continue;
					put(coneTarget, 1);
				}
			}

			// check for rect targeting
			if (attackDef.AnimationInfo.AOERect != new Rect())
			{
				var rectTargets = targetSource.GetRectTargets(new Vector2(target.X, target.Y), attackDef.AnimationInfo.AOERect);
				foreach (var rectTarget in rectTargets)
				{
					if (rectTarget == target)
						continue;
					put(rectTarget, 1);
				}
			}

			// check for AOE
			if (attackDef.AOERadius > 0)
			{
				AddAOETargets(targetSource, target, (float)attackDef.AOERadius, 1.0, put);
			}

			// AOE increase through effects
			if (attackInstance != null && attackInstance.Hero != null)
			{
				var extraRadiusEffects = attackInstance.Hero.EffectKeys.GetEffectsByKey("add_attack_aoe_targets", EffectKeyCollection.ParentMode.IncludeParents,
					new EffectKeyQueryParams(character.GameController));
				foreach (var effectKey in extraRadiusEffects)
				{
					if (!attackInstance.CheckShouldApplyEffect(effectKey)) continue;
					// Each applicable effect adds a separate radius pass. A computed amount of 50
					// gives a 0.5 damage modifier at that effect's "radius".
					double newDmgMod = effectKey.GetDefaultComputedAmount(null)/100.0;
					double newRadius = SafeRead.Double(effectKey.Data, "radius");
					AddAOETargets(targetSource, target, (float)newRadius, newDmgMod, put);
				}
			}
		}

		private void AddAOETargets(MonsterTargetSource targetSource, Target fromTarget, float radius, double damageModifier, Action<MonsterTarget, double> put)
		{
			// check radius modification
			if (attackInstance != null && attackInstance.Hero != null)
			{
				// Summed "increase_aoe_radius" effects widen every radius pass, including the base
				// one.
				radius += (float)attackInstance.Hero.EffectKeys.GetEffectKeyValue("increase_aoe_radius", null, 0, EffectKeyCombineMode.Sum, new EffectKeyQueryParams(character.GameController, includeParent: false, filterFunc:Defs.AttackDef.GetOptionalAttackIdsFilterFunc(attackInstance.AttackDef)));
			}

			targetSource.GetAOETargets(fromTarget.X, fromTarget.Y, radius, (t, baseDamageMod) =>
			{
				if (t == fromTarget) return;
				// The source's falloff is multiplied by the pass modifier. For example, 0.8 × 0.5
				// = 0.4.
				put(t, baseDamageMod * damageModifier);
			});
		}

		private void ProjectileComplete(Target target, Projectile projectile)
		{
			// When the last outstanding projectile ends, Complete runs if the jump back is already
			// done.
			projectilesFired--;
			if (projectilesFired == 0)
			{
				projectilesDone = true;
				if (animationDone)
				{
					Complete();
				}
			}
		}

		public override void Complete()
		{
			base.Complete();
		}

		public override void Stop()
		{
			hitsByProjectile.Clear();
			base.Stop();
		}

		protected override void Deactivate(bool finished)
		{
			// Any token still in the list is unqueued from its target before the list is cleared.
			foreach (var queuedDamageToken in targetMatchingQueuedDamage)
			{
				if (queuedDamageToken != null)
					queuedDamageToken.Target.UnqueueDamage(queuedDamageToken);
			}
			targetMatchingQueuedDamage.Clear();

			hitsByProjectile.Clear();

			base.Deactivate(finished);
		}

		public override void Pause()
		{
			base.Pause();
			character.HeroGraphic.stop();
		}

		public override void Resume()
		{
			base.Resume();
			character.HeroGraphic.play(Drawable.PlayMode.Forwards);
		}

		protected override void AddFrameEvent<T>(int sequence, string frame, T value, Action<T> callback)
		{
			var match = projectileFrameRegex.Match(frame);
			if (match != null && match.Success)
			{
				double delay = 0;
				// This regex always yields 3 groups, so whether group 2 succeeded is what decides
				// the delay.
				if (match.Groups.Count >= 3)
				{
					delay = match.Groups[2].Success ? double.Parse(match.Groups[2].Value) : 0;
				}

				if (delay > 0)
				{
					// The delay counts from the projectile hit, not from the frame.
					OnProjectileDamage += () =>
					{
						var timer = new SimpleTimer((float)delay, () => callback(value));
					};
				}
				else
				{
					OnProjectileDamage += () => callback(value);
				}
			}
			else
			{
				base.AddFrameEvent<T>(sequence, frame, value, callback);
			}

		}
	}
}
