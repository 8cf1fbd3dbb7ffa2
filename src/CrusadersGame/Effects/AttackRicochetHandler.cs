/*
 * Makes one hero's landed attacks bounce to nearby monsters: each qualifying hit launches a pooled
 * projectile that flies to a new target and deals a percentage of the hit's damage. A RicochetInfo
 * per chain records the attack, every monster it has hit and the bounces left. AttackLanded
 * continues the chain whose last target is the monster just hit, or starts a new one with
 * totalRicochets bounces. Projectiles are pooled per graphic id in a static dictionary shared by
 * every handler and are returned when their flight ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using static CrusadersGame.GameScreen.Target;

namespace CrusadersGame.Effects
{
	public class AttackRicochetHandler : ActiveEffectKeyHandler
	{
		private Hero source;
		private int totalRicochets;
		private double attackPercent;
		private Dictionary<string, object> details;
		
		private static readonly Dictionary<int, ObjectPool<RicochetAttack, CrusadersGameController, int>> AttackPool = new Dictionary<int, ObjectPool<RicochetAttack, CrusadersGameController, int>>();
		
		private struct RicochetInfo
		{
			public HeroAttackInstance Attack;
			public List<MonsterTarget> AllTargets;
			public int Remaining;
		}
		
		/// <summary>
		/// Chains with a bounce under way; RemoveEffect clears them when it drops the subscription.
		/// </summary>
		private HashSet<RicochetInfo> ricochets = new HashSet<RicochetInfo>();
		private int graphicId = 185;
		
		public Hero Source { get { return source; } }
		
		public void Init(Hero source, int totalRicochets, double attackPercent, Dictionary<string, object> details)
		{
			this.source = source;
			this.totalRicochets = totalRicochets;
			this.attackPercent = attackPercent;
			this.details = details;
			
			// details must not be null, since ContainsKey is called on it; without a "graphic"
			// entry the projectile uses 185.
			graphicId = details.ContainsKey("graphic") ? SafeRead.Int (details, "graphic") : 185;
		}
		
		protected override void AddEffect()
		{
			source.OnAttackLanded += AttackLanded;
		}
		
		protected override void RemoveEffect()
		{
			source.OnAttackLanded -= AttackLanded;
			ricochets.Clear();
		}
		
		public override void UpdateEffectAmount (double amount)
		{
			attackPercent = amount;
		}
		
		private class RicochetAttack : Drawable
		{
			private CrusadersGameController controller;
			private Vector2 start;
			private MonsterTarget target;
			private double amount;
			
			private SimpleTween moveTween = new SimpleTween();
			
			private Action<RicochetAttack> callback;
			
			private AttackRicochetHandler handler;
			private HeroAttackInstance baseAttack;
			
			private static readonly int AngleFrames = 8;
			
			public RicochetAttack(CrusadersGameController controller, int graphicId)
			{
				this.controller = controller;
				GraphicId = graphicId;
				LoadFromGraphicID(graphicId);
			}
			
			public int GraphicId { get; private set; }
			
			public void Start(AttackRicochetHandler handler, HeroAttackInstance baseAttack, MonsterTarget source, MonsterTarget target, double amount, Action<RicochetAttack> callback, float speedScale = 1f)
			{
				// KeepInUse here and FinishedUse in FinishedMove enclose the whole flight, with
				// the damage dealt before FinishedUse.
				baseAttack.KeepInUse();
				this.handler = handler;
				this.amount = amount;
				this.baseAttack = baseAttack;
				this.start = new Vector2(source.X, source.Y);
				this.target = target;
				this.callback = callback;
				
				controller.GameScreen.CharacterLayer.addChild(this);
				
				X = source.X;
				Y = source.Y;
				
				Vector2 delta = new Vector2(target.X-start.x, target.Y-start.y);
				// The Y delta is negated before conversion to degrees, then half a frame width
				// (22.5 for 8 frames) is added so each frame covers the 45 degrees centered on its
				// direction.
				double degree = -Math.Atan2(delta.y, delta.x)*180/Math.PI;
				degree += (360.0/AngleFrames) * 0.5;
				
				while (degree >= 360) { degree -= 360; }
				while (degree < 0) { degree += 360; }
				
				// A target straight right gives 22.5 and frame 0; delta (0, -100) gives 90 + 22.5
				// = 112.5 and frame 2.
				int destFrame = (int)Math.Floor(degree / 360 * AngleFrames);
				SetSequence(destFrame, 0, false);
				
				float distance = delta.magnitude;
				
				// Duration grows with log10 of distance: 400 gives about 0.39 - 0.22 = 0.17, while
				// 100 gives 0.08 and is raised to the 0.1 minimum, as is a zero distance, whose
				// log is negative infinity.
				moveTween.Init(UpdateMove, SimpleTween.EaseLinear, 0, 1, Math.Max(0.1f, (float)(Math.Log(distance, 10)*0.15f - 0.22f) * speedScale));
				moveTween.OnFinish = FinishedMove;
				
				play();
			}
			
			void UpdateMove(float v)
			{
				// Reads the target's current position at each step, so the projectile ends on the
				// target even if it moves during the flight.
				X = start.x*(1f-v) + target.X*v;
				Y = start.y*(1f-v) + target.Y*v;
			}
			
			void FinishedMove()
			{
				RemoveFromParent();
				baseAttack.DamageMonsterTarget(target, amount, 0);
				stop();
				baseAttack.FinishedUse();
				
				if(callback != null) callback(this);
			}
		}
		
		private RicochetInfo FindAndRemoveRicochet(HeroAttackInstance attack, MonsterTarget target, int maxRicochets)
		{
			foreach(RicochetInfo rc in ricochets)
			{
				// A chain matches only the same attack instance landing on the chain's last
				// target.
				if(rc.Attack == attack && rc.AllTargets.Count > 0 && rc.AllTargets[rc.AllTargets.Count-1] == target)
				{
					ricochets.Remove(rc);
					return rc;
				}
			}
			
			// With no match, a new chain starts with this target already recorded so it is never
			// bounced back to.
			return new RicochetInfo { Attack = attack, AllTargets = new List<MonsterTarget> { target }, Remaining = maxRicochets };
		}
		
		private void AttackLanded(HeroAttackInstance attack, MonsterTarget target, DamageResult result, double damageAmount)
		{
			// Hits with no unique hits never start or continue a chain.
			if(result.NumUniqueHits == 0) return;
			
			RicochetInfo info = FindAndRemoveRicochet(attack, target, totalRicochets);
			
			if(info.Remaining > 0)
			{
				// Candidates are up to 3 of the nearest monsters within 400 that are alive, not
				// transitioning and not yet in this chain.
				List<Monster> targets = controller.Area.ActiveMonsters.OrderBy(m=>new Vector2(m.X - target.X, m.Y - target.Y).magnitude).Where(m=>!m.Transitioning && !info.AllTargets.Contains(m.MonsterTarget) && m.IsAlive).Where(m=>new Vector2(m.X - target.X, m.Y - target.Y).magnitude < 400).Take(3).ToList();
				
				if(targets.Count > 0)
				{
					Monster choice = targets[0];
					
					// chance is skewed toward 1, and cumulativeChance favors later entries: with
					// three candidates the nearest is picked about 16 percent of the time and the
					// farthest about 63 percent.
					double chance = (1-Math.Pow(1-Utils.RandomDouble(), 2.4));
					
					double cumulativeChance = 0;
					
					foreach(Monster monster in targets)
					{
						cumulativeChance += 1D/targets.Count;
						
						if(cumulativeChance >= chance)
						{
							choice = monster;
							break;
						}
					}
					
					// info is a struct copy already removed from the set, so the changes to
					// Remaining take effect only when it is added back below; AllTargets is a
					// shared list.
					info.Remaining--;
					info.AllTargets.Add(choice.MonsterTarget);
					
					if(!AttackPool.ContainsKey(graphicId)) AttackPool.Add(graphicId, new ObjectPool<RicochetAttack, CrusadersGameController, int>());
					RicochetAttack ricochetAttack = AttackPool[graphicId].GetNextObject(controller, graphicId);
					
					float speedScale = 1;
					if(details.ContainsKey("speed"))
					{
						speedScale = (float)SafeRead.Double(details, "speed");
					}
					// The bounce deals attackPercent of this hit, so 1000 damage at 25 gives 250.
					ricochetAttack.Start(this, attack, target, choice.MonsterTarget, damageAmount * (attackPercent/100D), AttackAnimationDone, speedScale);
					ricochets.Add(info);
				}
			}
		}
		
		private void AttackAnimationDone(RicochetAttack attack)
		{
			// Only pools that AttackLanded created receive projectiles back.
			if(AttackPool.ContainsKey(attack.GraphicId))
			{
				AttackPool[attack.GraphicId].ReturnObject(attack);
			}
		}
	}
}
