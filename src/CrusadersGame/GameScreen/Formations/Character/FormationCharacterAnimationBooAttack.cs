/*
 * Drives an attack in which the hero leaps from enemy to enemy, clinging to each one with a
 * jittering bounce while smoke and spark particles play on it. Start places the hero above its
 * slot and calls PickNewEnemy, which picks a random monster not yet visited (unless repeats are
 * allowed) and tweens a hopping jump to it. On landing, SetAttackMonster attaches the hero, and
 * the per-frame Update keeps the hero on that monster. PickNewEnemy and Finish are public, so
 * moving to the next enemy and returning to the slot are triggered from outside. The stopped flag,
 * set by Finish or Clear, blocks further picks.
 */
namespace CrusadersGame.GameScreen.Formations.Character
{
	using CrusadersGame.Defs;
	using CrusadersGame.GameScreen.VisualEffects;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using UnityEngine;
	using UnityGameEngine.Core;
	using UnityGameEngine.Display;
	using UnityGameEngine.Utilities;
	using ParticleSystem = CrusadersGame.GameScreen.VisualEffects.ParticleSystem;

	public class FormationCharacterAnimationBooAttack : FormationCharacterAnimation
	{
		/// <summary>
		/// Invoked from Clear, so it runs on every deactivation.
		/// </summary>
		public Action FinishedCallback;
		private ParticleSystem latestSmokeParticles;
		private ParticleSystem latestSparkParticles;
		private Drawable latestParticleLayer;
		/// <summary>
		/// Monster targets visited in this run; cleared by Start and by Clear.
		/// </summary>
		private HashSet<MonsterTarget> alreadyTargeted = new HashSet<MonsterTarget>();
		private SimpleTween jumpTween;
		private SimpleTween bounceTween;
		private MonsterTarget target;
		/// <summary>
		/// When set, PickNewEnemy calls this instead of jumping to the centre or waiting when no
		/// enemy is found.
		/// </summary>
		private Action whenNoMoreEnemiesCallback;
		private Vector2 jumpStart;
		private Vector2 jumpTarget;
		/// <summary>
		/// Length of the current jump; it sets the jump's duration and whether the hop arc is used.
		/// </summary>
		private float jumpDist;
		/// <summary>
		/// Monster the hero is currently attached to; null while jumping or idle.
		/// </summary>
		private Monster attackMonster;
		private bool allowRepeats;
		private Action<Monster> startAttack;
		private Action<Monster, bool> endAttack;
		/// <summary>
		/// Random peak offset of the current bounce, scaled by the tween value onto the hero
		/// graphic.
		/// </summary>
		private Vector2 bounceTop;
		/// <summary>
		/// Set by Finish and Clear and reset by Start; PickNewEnemy does nothing while it is true.
		/// </summary>
		private bool stopped;
		/// <summary>
		/// Jump speed in units per second; a 750-unit jump lasts 0.5 seconds.
		/// </summary>
		private static readonly float Speed = 1500f;
		private static readonly float HopSineWidth = Mathf.PI;

		public FormationCharacterAnimationBooAttack(FormationCharacter parentChar) : base(parentChar)
		{
			this.jumpTween = new SimpleTween();
			this.bounceTween = new SimpleTween();
		}

		/// <summary>
		/// Detaches from the current monster: stops the bounce, restores depth, reports endAttack
		/// with false and deactivates the latest particles. Does nothing when no monster is
		/// attached.
		/// </summary>
		private void ClearAttackMonster()
		{
			if (this.attackMonster != null)
			{
				this.bounceTween.Stop();
				this.character.RestoreDefaultDepth();
				if (this.endAttack != null)
				{
					this.endAttack(this.attackMonster, false);
				}
				this.attackMonster = null;
				if (this.latestSmokeParticles != null)
				{
					this.latestSmokeParticles.Deactivate();
				}
				if (this.latestSparkParticles != null)
				{
					this.latestSparkParticles.Deactivate();
				}
				this.latestSmokeParticles = null;
				this.latestSparkParticles = null;
			}
		}

		/// <summary>
		/// Full teardown on deactivation; unlike Finish, it does not jump back first.
		/// </summary>
		private void Clear()
		{
			this.character.HeroGraphic.ScaleX = 1f;
			this.alreadyTargeted.Clear();
			this.stopped = true;
			// A new delegate for the same method and instance compares equal, so this removes the
			// earlier subscription.
			this.character.GameController.ActiveCampaignData.EventDispatcher.MonsterOnScreen -= new ActiveCampaignEventDispatcher.EventHandler<int>(this.NewMonsterOnScreen);
			this.ClearAttackMonster();
			this.bounceTween.Stop();
			this.jumpTween.Stop();
			if (this.FinishedCallback != null)
			{
				this.FinishedCallback();
			}
		}

		protected override void Deactivate(bool finished)
		{
			this.Clear();
			base.Deactivate(finished);
		}

		private void DoBounce()
		{
			// With random values a and b, x is 10 - 20a and y is -45 + 22b; both at 0.5 give (0,
			// -34).
			this.bounceTop = new Vector2(10f - (((float) Utils.RandomDouble()) * 20f), -45f + (((float) Utils.RandomDouble()) * 22f));
			// Rises to the peak over 0.03 seconds plus a random part of up to 0.06.
			// FinishedBounceUp tweens back down and calls DoBounce again, so bouncing loops until
			// bounceTween is stopped.
			this.bounceTween.Init(new SimpleTweenUpdate(this.UpdateBounce), SimpleTween.EaseLinear, 0f, 1f, 0.03f + (((float) Utils.RandomDouble()) * 0.06f), false);
			this.bounceTween.OnFinish = new SimpleTweenFinish(this.FinishedBounceUp);
		}

		/// <summary>
		/// Tweens from jumpStart to jumpTarget at Speed and runs callback when the tween finishes.
		/// </summary>
		private void DoJump(Action callback)
		{
			this.jumpDist = (this.jumpTarget - this.jumpStart).magnitude;
			this.jumpTween.Init(new SimpleTweenUpdate(this.UpdateJump), SimpleTween.EaseLinear, 0f, 1f, this.jumpDist / Speed, false);
			this.jumpTween.OnFinish = delegate () {
				callback();
			};
		}

		/// <summary>
		/// Acts only once per run. It jumps back to the slot point used by Start with the facing
		/// flipped, and completes when the jump lands.
		/// </summary>
		public void Finish()
		{
			if (!this.stopped)
			{
				this.stopped = true;
				this.character.GameController.ActiveCampaignData.EventDispatcher.MonsterOnScreen -= new ActiveCampaignEventDispatcher.EventHandler<int>(this.NewMonsterOnScreen);
				this.ClearAttackMonster();
				this.SetJumpStartAtCurrentLocation();
				this.jumpTarget.x = this.character.ParentSlot.HeroGraphic.X;
				// Same point where Start places the hero: the slot graphic's X, and its Y plus 0.8
				// times its bounds' yMin.
				this.jumpTarget.y = this.character.ParentSlot.HeroGraphic.Y + (this.character.ParentSlot.HeroGraphic.GetBounds().yMin * 0.8f);
				this.character.HeroGraphic.ScaleX = -1f;
				this.DoJump(new Action(this.FinishedJumpBack));
			}
		}

		private void FinishedBounceUp()
		{
			this.bounceTween.Init(new SimpleTweenUpdate(this.UpdateBounce), SimpleTween.EaseLinear, 1f, 0f, 0.03f + (((float) Utils.RandomDouble()) * 0.05f), false);
			this.bounceTween.OnFinish = new SimpleTweenFinish(this.DoBounce);
		}

		private void FinishedJumpBack()
		{
			this.Complete();
		}

		private void FinishedJumpToEnemy()
		{
			// The target may have lost its monster during the jump, and a jump to the centre has
			// no target; either way a new pick runs with jumpedToCenter true.
			if ((this.target == null) || !this.target.HasRealMonster)
			{
				this.PickNewEnemy(true);
			}
			else
			{
				this.SetAttackMonster(this.target.TargetMonster);
			}
		}

		private float Hop(float val)
		{
			// With HopSineWidth at pi, the phase shift is pi/2, so Hop(v) is sin(pi*v + pi/2).
			// Inputs from 0.5 to 1.5 sweep the sine from pi to 2pi.
			return (float) Math.Sin((double) ((val * HopSineWidth) + ((6.2831855f - HopSineWidth) * 0.5f)));
		}

		private void NewMonsterOnScreen(ActiveCampaignData e, int count)
		{
			// Unsubscribes first so that only one event triggers a retry; if that retry still
			// finds nothing, PickNewEnemy subscribes again.
			this.character.GameController.ActiveCampaignData.EventDispatcher.MonsterOnScreen -= new ActiveCampaignEventDispatcher.EventHandler<int>(this.NewMonsterOnScreen);
			this.PickNewEnemy(true);
		}

		/// <summary>
		/// Removes both systems and their layers from the display tree once the waiter releases
		/// them.
		/// </summary>
		private void ParticlesDone(Pair<ParticleSystem, ParticleSystem> smokeAndSparks)
		{
			smokeAndSparks.First.UnderLayer.RemoveFromParent();
			smokeAndSparks.First.ParticleLayer.RemoveFromParent();
			smokeAndSparks.First.RemoveFromParent();
			smokeAndSparks.Second.UnderLayer.RemoveFromParent();
			smokeAndSparks.Second.ParticleLayer.RemoveFromParent();
			smokeAndSparks.Second.RemoveFromParent();
		}

		public void PickNewEnemy(bool jumpedToCenter = false)
		{
			// Kept before clearing so that it can be passed to GetMonstersForTarget.
			Monster attackMonster = this.attackMonster;
			this.ClearAttackMonster();
			if (!this.stopped)
			{
				this.target = null;
				List<Monster> monstersForTarget = this.character.Area.GetMonstersForTarget(AttackDef.AttackTarget.RANDOM, Monster.MonsterDamageCategory.DPS, this.character.ParentSlot.SlotBasePosition.x, 1, attackMonster);
				// Takes the first candidate not yet visited, or any candidate when allowRepeats is
				// set.
				Monster monster = monstersForTarget.FirstOrDefault<Monster>(m => this.allowRepeats || !this.alreadyTargeted.Contains(m.MonsterTarget));
				if (monster != null)
				{
					this.target = monster.MonsterTarget;
				}
				this.SetJumpStartAtCurrentLocation();
				if (this.target != null)
				{
					this.alreadyTargeted.Add(this.target);
					this.jumpTarget = new Vector2(this.target.X, this.target.Y);
				}
				else if (this.whenNoMoreEnemiesCallback != null)
				{
					this.whenNoMoreEnemiesCallback();
					return;
				}
				else if (jumpedToCenter)
				{
					// Already at the centre with nothing to attack, so it waits for the next
					// MonsterOnScreen event instead of jumping again.
					this.character.GameController.ActiveCampaignData.EventDispatcher.MonsterOnScreen += new ActiveCampaignEventDispatcher.EventHandler<int>(this.NewMonsterOnScreen);
					return;
				}
				else
				{
					// On a first pick that finds no enemy, the hero jumps to the centre of the
					// play area; landing there with no target leads to PickNewEnemy(true).
					Rect playAreaRect = this.character.GameController.PlayAreaRect.PlayAreaRect;
					this.jumpTarget = playAreaRect.center;
				}
				this.DoJump(new Action(this.FinishedJumpToEnemy));
			}
		}

		private void SetAttackMonster(Monster targetMonster)
		{
			// Reads the monster from target; FinishedJumpToEnemy passes that same monster as the
			// argument.
			this.attackMonster = this.target.TargetMonster;
			if (this.startAttack != null)
			{
				this.startAttack(this.attackMonster);
			}
			this.SetupParticleSystems(targetMonster);
			this.DoBounce();
			// Update(0) snaps the hero onto the monster in the same frame.
			this.Update(0f);
		}

		private void SetJumpStartAtCurrentLocation()
		{
			this.jumpStart.x = this.character.X;
			this.jumpStart.y = this.character.Y;
		}

		private void SetupParticleSystems(Monster monster)
		{
			ParticleSystem ps = new ParticleSystem();
			ParticleSystem sparkSystem = new ParticleSystem();
			// The waiter is set up for two completions, one from each system's OnFinished, and is
			// initialised to call ParticlesDone with both systems.
			CountWaiter<Pair<ParticleSystem, ParticleSystem>> waiter = new CountWaiter<Pair<ParticleSystem, ParticleSystem>>(CountWaiter.CountWaiterMode.WaitForGo);
			waiter.Init(new Action<Pair<ParticleSystem, ParticleSystem>>(this.ParticlesDone), new Pair<ParticleSystem, ParticleSystem>(ps, sparkSystem));
			waiter.WaitMany(2);
			Drawable layer = new Drawable();
			Drawable underLayer = new Drawable();
			this.character.CharacterLayer.addChild(layer);
			// The under layer goes in at child index 0 of the monster; the particle layer goes on
			// the character's layer.
			monster.addChildAt(underLayer, 0);
			ps.SpawnRate = 25f;
			ps.SpawnShape = ParticleSystem.GetRadiusSpawnShape(40f, 1f, 1f);
			ps.InitialVelocity = new Vector2(0f, -10f);
			ps.VelocityJitter = new Vector2(20f, 4f);
			ps.TimeToLive = 1.3f;
			ps.SetParticleGraphic("EffectSmoke");
			ps.ScaleLerp.Add(new Vector2(0.9f, 0.9f));
			ps.ScaleLerp.Add(new Vector2(2.2f, 2.2f));
			ps.AlphaLerp.Add(0f, 0f);
			ps.AlphaLerp.Add(0.7f, 0.2f);
			ps.AlphaLerp.Add(0.7f, 0.6f);
			ps.AlphaLerp.Add(0f, 1f);
			ps.ScaleJitter = 0.4f;
			ps.ParticleLayer = layer;
			ps.UnderLayer = underLayer;
			ps.OnFinished = ps1 => waiter.WaitDone();
			sparkSystem.SpawnRate = 7f;
			sparkSystem.SpawnShape = ParticleSystem.GetRadiusSpawnShape(10f, 1f, 0.1f);
			sparkSystem.InitialVelocity = new Vector2();
			sparkSystem.VelocityJitter = new Vector2();
			sparkSystem.EmitterAngleRange = new ParticleSystem.EmitterAngleRangeInfo { MinAngle = 40f, MaxAngle = 140f, Velocity = 1300f, VelocityJitter = 120f };
			sparkSystem.InitialRotation = 90f;
			sparkSystem.VelocityDamp = 0.1f;
			sparkSystem.TimeToLive = 0.4f;
			sparkSystem.SetParticleGraphics(new string[] { "Effect_BooSpark1", "Effect_BooSpark2" });
			sparkSystem.AlphaLerp.Add(1f, 0.2f);
			sparkSystem.AlphaLerp.Add(0f, 1f);
			sparkSystem.BaseScale = 0.75f;
			sparkSystem.ScaleJitter = 0.4f;
			sparkSystem.ParticleLayer = layer;
			sparkSystem.UnderLayer = underLayer;
			sparkSystem.OnFinished = ps2 => waiter.WaitDone();
			// Only the latest pair is tracked in the fields; pairs from earlier monsters are
			// cleaned up through their own waiter.
			this.attackMonster.addChild(ps);
			this.attackMonster.addChild(sparkSystem);
			ps.Activate(0f);
			sparkSystem.Activate(0f);
			this.latestSmokeParticles = ps;
			this.latestSparkParticles = sparkSystem;
			this.latestParticleLayer = layer;
		}

		public void Start(Action<Monster> startAttack, Action<Monster, bool> endAttack, Action whenNoMoreEnemiesCallback = null, bool allowRepeats = false)
		{
			this.stopped = false;
			this.alreadyTargeted.Clear();
			this.allowRepeats = allowRepeats;
			// Update runs every frame from here on but only acts while a monster is attached.
			EnterFrameManager.Instance.Add(this, new EnterFrameUpdate(this.Update), false);
			this.character.HeroGraphic.SetSequence(0, 0, false);
			this.character.HeroGraphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);
			this.startAttack = startAttack;
			this.endAttack = endAttack;
			this.whenNoMoreEnemiesCallback = whenNoMoreEnemiesCallback;
			this.character.X = this.character.ParentSlot.HeroGraphic.X;
			this.character.Y = this.character.ParentSlot.HeroGraphic.Y + (this.character.ParentSlot.HeroGraphic.GetBounds().yMin * 0.8f);
			this.Start();
			// false lets an empty first pick jump to the play-area centre instead of waiting.
			this.PickNewEnemy(false);
		}

		private void Update(float timeElapsed)
		{
			if (this.attackMonster != null)
			{
				if (this.latestParticleLayer != null)
				{
					// Depth follows the target's Y: the hero at Y + 1 and the particle layer at Y
					// + 2.
					this.latestParticleLayer.Z = this.target.Y + 2f;
				}
				this.character.X = this.target.X;
				this.character.Y = this.target.Y;
				this.character.Z = this.target.Y + 1f;
				if (this.latestSmokeParticles != null)
				{
					// While the monster moves, the smoke starts with the monster's speed negated
					// on x, and the sparks with 0.6 times that. Otherwise x is 0, and y stays -10
					// in both cases.
					this.latestSmokeParticles.InitialVelocity = new Vector2(this.attackMonster.IsMoving ? -this.attackMonster.GetCurrentSpeed() : 0f, -10f);
				}
				if (this.latestSparkParticles != null)
				{
					this.latestSparkParticles.InitialVelocity = new Vector2(this.attackMonster.IsMoving ? -this.attackMonster.GetCurrentSpeed() * 0.6f : 0f, -10f);
				}
			}
		}

		private void UpdateBounce(float val)
		{
			if (this.attackMonster != null)
			{
				// Moves HeroGraphic itself, while Update positions the character.
				this.character.HeroGraphic.X = this.bounceTop.x * val;
				this.character.HeroGraphic.Y = this.bounceTop.y * val;
			}
		}

		private void UpdateJump(float val)
		{
			float y = 0f;
			// Jumps over 300 units get one hop per 300 units, and shorter jumps are straight. For
			// example, with a distance of 750 and val 0.5 the hero is 375 along, so hopProgress is 0.25,
			// Hop(0.75) is about -0.71 and y is about -57. Within each segment y goes 0, then -80,
			// then 0.
			if (this.jumpDist > 300f)
			{
				float hopLength = 300f;
				float distanceAlong = val * this.jumpDist;
				float hopProgress = ((float) (distanceAlong - (hopLength * Math.Floor((double) (distanceAlong / hopLength))))) / hopLength;
				y = this.Hop(hopProgress + 0.5f) * 80f;
			}
			// Linear interpolation from jumpStart to jumpTarget, plus the vertical hop offset y.
			this.character.SetHeroPos((this.jumpStart * (1f - val)) + (this.jumpTarget * val) + (Vector2.up * y), true);
		}
	}
}
