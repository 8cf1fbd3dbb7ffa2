/*
 * Wraps a single Monster as an attack Target and builds the lists of such targets that one attack
 * hits. MonsterTarget passes health, position, damage, damage over time and stun on to its
 * monster, and returns neutral values when the monster is null, as with a ground target or after
 * ClearTargetMonster. MonsterTargetSource works out its base target count in its constructor,
 * queues extra nearby-target slots from buffs, and then fills its target list through
 * UpdateTargetList. Each GetNewTargets call runs UpdateTargetList again and returns only the
 * targets added in that pass. The area, line, rectangle and cone queries return available monsters
 * that are not already in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.GameScreen.Formations.Character;
using UnityEngine;
using CrusadersGame.Defs;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen
{
    public class MonsterTarget : Target
    {
        /// <summary>
        /// Null for a ground target and after ClearTargetMonster, so every member checks it before
        /// use.
        /// </summary>
        Monster targetMonster;
        public MonsterTarget(Monster targetMonster, QueuedDamageHelper queuedDamageHelper) : base(queuedDamageHelper)
        {
            this.targetMonster = targetMonster;
        }

        public Monster TargetMonster => targetMonster;

        public bool HasRealMonster => targetMonster != null;

        public override Area GetArea()
        {
            return targetMonster != null ? targetMonster.ParentArea : null;
        }

        public override double Health => targetMonster != null ? targetMonster.Health : 0;
        /// <summary>
        /// Returns 0 when there is no helper or no monster; monsters with hits-based health sum
        /// queued unique hits instead of damage amounts.
        /// </summary>
        public override double QueuedDamage
        {
            get
            {
                if (queuedDamageHelper == null || targetMonster == null)
                    return 0;
                if (targetMonster.CurrentHealthRange.HealthType == MonsterDef.MonsterHealthType.HitsBased)
                    return queuedDamageHelper.GetQueuedDamage(QueuedDamageHelper.SumQueuedMode.UniqueHits);
                else
                    return queuedDamageHelper.GetQueuedDamage(QueuedDamageHelper.SumQueuedMode.Damage);
            }
        }

        public override QueuedDamageToken QueueDamage(double dmg, int numUniqueHits, Target source, double? time = null)
        {
            // Damage is scaled by the monster's take-damage modifier before queuing, e.g. 100
            // damage with a modifier of 1.5 queues 150; with no monster it is queued unscaled.
            return base.QueueDamage(dmg * (targetMonster != null ? targetMonster.GetTakeDamageMod(null) : 1), numUniqueHits, source, time);
        }

        /// <summary>
        /// Static, so all MonsterTarget instances share one pool; each effect returns its object to
        /// the pool in the Play completion callback.
        /// </summary>
        static ObjectPool<VisualEffects.MeleeHit> hitPool = new ObjectPool<VisualEffects.MeleeHit>();

        public override void AddHitEffect()
        {
            // The effect plays only while the monster has a display parent, at the monster's
            // position shifted by 20 on Y.
            if (targetMonster != null && targetMonster.Parent != null)
            {
                VisualEffects.MeleeHit hit = hitPool.GetNextObject();
                hit.Play((int)targetMonster.X, (int)targetMonster.Y + 20,
                    () => { hitPool.ReturnObject(hit); }, targetMonster.Parent);
            }
        }

        public void AddClipToMonster(Drawable clip)
        {
            if (targetMonster != null && targetMonster.Parent != null)
                targetMonster.addChild(clip);
        }

        public override Vector2 EstimatePositionIn(float v)
        {
            // Without a monster the stored position is returned; with one, the monster's estimate
            // is asked for with a fixed 1/3 argument.
            if (targetMonster == null)
            {
                return position;
            }
            return targetMonster.EstimatePositionIn(1f / 3f);
        }
        public override void UpdatePosition()
        {
            // Position is the monster's coordinates plus its def's TargetOffset; with no monster
            // the position stays as set, which keeps a ground target where SetPosition placed it.
            if (targetMonster != null)
            {
                position.x = targetMonster.X + targetMonster.MonsterDef.TargetOffset.x;
                position.y = targetMonster.Y + targetMonster.MonsterDef.TargetOffset.y;
            }
        }
        /// <summary>
        /// A target without a monster is never alive, but it still counts as available for effects.
        /// </summary>
        public override bool IsAlive => targetMonster != null ? targetMonster.IsAlive : false;

        public override bool AvailableForEffects => targetMonster != null ? targetMonster.AvailableForEffects : true;

        /// <summary>
        /// A hit needs a monster with health above 0 that is also Attackable.
        /// </summary>
        public bool DamageWillHit()
        {
            return targetMonster != null && targetMonster.Health > 0 && targetMonster.Attackable;
        }

        public DamageResult Damage(double amount, int numUniqueHits, IEffectSource source, Monster.CustomDamagePopup? customPopup, bool popDamage, DamageText useDamagePopup) 
        {
            if(DamageWillHit())
            {
                // For hits-based health the hit effect gets the unique-hit count; otherwise it
                // gets the damage amount.
                targetMonster.DoMonsterHitEffect(targetMonster.CurrentHealthRange.HealthType == MonsterDef.MonsterHealthType.HitsBased ? numUniqueHits : amount);
                // Damage is applied in the DPS category, and the kill flag comes from the monster.
                // A miss still reports numUniqueHits, with Hit and Killed false.
                bool killed = targetMonster.DamageMonster(amount, Monster.MonsterDamageCategory.DPS, numUniqueHits, source, popDamage, customPopup, useDamagePopup);
                return new DamageResult()
                {
                    Hit = true,
                    Killed = killed,
                    NumUniqueHits = numUniqueHits
                };
            }
            else
                return new DamageResult()
                {
                    Hit = false,
                    Killed = false,
                    NumUniqueHits = numUniqueHits
                };
        }

        public override DamageResult Damage(double amount, int numUniqueHits, IEffectSource source = null)
        {
           // Uses the default popup behaviour, with damage popping shown and no custom popup.
           return Damage(amount, numUniqueHits, source, null, true, null);
        }


        public override void AddDot(AttackDef.DamageOverTimeData doTData, HeroAttackInstance.AttackSource source, double dmg)
        {
            if (targetMonster != null)
                targetMonster.AddDot(doTData, source, dmg);
        }

        public override void Stun(float stunTime, int? stunGraphic = null)
        {
            if (targetMonster != null)
                targetMonster.Stun(stunTime, stunGraphic);
        }

        /// <summary>
        /// After this call the target has 0 health, is not alive and reports no queued damage.
        /// </summary>
        public void ClearTargetMonster()
        {
            targetMonster = null;
            ClearQueuedDamage();
        }
    }

    public class MonsterTargetSource
    {
        /// <summary>
        /// Caps the base targets taken from the area. baseTargetsGenerated counts across all
        /// UpdateTargetList calls, so the cap holds in total and not per call.
        /// </summary>
        private int numTargets;
        private int baseTargetsGenerated;
        private AttackDef attackDef;
        private Area area;
        private EffectKeyCollection buffs;
        private FormationCharacter character;

        private List<FormationCharacterAnimationAttack.TargetInfo> targets = new List<FormationCharacterAnimationAttack.TargetInfo>();
        /// <summary>
        /// One entry per extra nearby target, each holding the damage multiplier that target will
        /// get.
        /// </summary>
        private Queue<double> additionalNearTargetsAtDamagePercent = new Queue<double>();
        /// <summary>
        /// Requested targets waiting to be taken up by the next UpdateTargetList and then
        /// discarded.
        /// </summary>
        private List<Pair<Monster,double>> specificMonsterTargets = new List<Pair<Monster, double>>();

        /// <summary>
        /// Emptied at each UpdateTargetList. GetNewTargets hands out this same list instance, so a
        /// later call changes a list a caller still holds.
        /// </summary>
        private List<FormationCharacterAnimationAttack.TargetInfo> newTargets = new List<FormationCharacterAnimationAttack.TargetInfo>();

        public MonsterTargetSource(AttackDef attackDef, Area area, EffectKeyCollection buffs, FormationCharacter character)
        {
            this.attackDef = attackDef;
            this.area = area;
            this.buffs = buffs;
            this.character = character;

            // The target count is computed once here, from the attack def, the game controller and
            // the buffs.
            numTargets = attackDef.GetNumTargets(area.GameController, buffs, true);

            if (buffs != null)
            {
                // Ultimate attacks read a different buff key from normal attacks.
                string key = attackDef.IsUltimate ? "add_ultimate_nearby_targets" : "add_attack_nearby_targets";
                foreach (var effect in buffs.GetEffectsByKey(key, EffectKeyCollection.ParentMode.IncludeParents, new EffectKeyQueryParams(area.GameController, false, true, true, false, true, null)))
                {
                    double damagePercent = 1;
                    // The percent value is a whole number, so 50 becomes 0.5; without it the extra
                    // targets take full damage (1).
                    if (effect.Data.ContainsKey("percent"))
                    {
                        damagePercent = SafeRead.Double(effect.Data, "percent") / 100.0;
                    }
                    // This local shadows the field. Each effect adds as many slots as its computed
                    // amount, e.g. amount 2 with percent 50 enqueues 0.5 twice.
                    int numTargets = (int)effect.GetDefaultComputedAmount();
                    for (int i = 0; i < numTargets; ++i)
                    {
                        additionalNearTargetsAtDamagePercent.Enqueue(damagePercent);
                    }
                }
            }

            UpdateTargetList();
        }

        public void ClearTargets()
        {
            targets.Clear();
        }

        public EffectKeyCollection Buffs => buffs;

        public void AddSpecificTarget(Monster target, double damagePercent = 1)
        {
            if (target == null)
                return;
            specificMonsterTargets.Add(new Pair<Monster, double>(target, damagePercent));
        }

        protected void UpdateTargetList()
        {
            // A ground attack gets one monsterless target 100 units to the right of the character,
            // created only while the list is empty. It is added before newTargets is cleared, so
            // it is kept in targets but not in this pass's new targets.
            if (attackDef.Target == AttackDef.AttackTarget.GROUND)
            {
                if (targets.Count == 0)
                {
                    MonsterTarget groundTarget = new MonsterTarget(null, null);
                    if (character != null)
                    {
                        groundTarget.SetPosition(character.X + 100, character.Y);
                    }
                    AddMonster(groundTarget, 1);
                }
            }

            newTargets.Clear();

            foreach (var specificTarget in specificMonsterTargets)
            {
                // Requested targets are added only if active and alive, at their own damage
                // percent. The list is cleared afterwards, so each request is used at most once.
                if (specificTarget.First.Active && specificTarget.First.IsAlive)
                    AddMonster(specificTarget.First.MonsterTarget, specificTarget.Second);
            }
            specificMonsterTargets.Clear();

            // Asks the area for up to numTargets monsters, measured from the character's slot base
            // x.
            var monstersTargets = area.GetMonstersForTarget(attackDef.Target, Monster.MonsterDamageCategory.DPS, character.ParentSlot.SlotBasePosition.x, numTargets);

            for (int i = 0; i < monstersTargets.Count; ++i)
            {
                // Stops once the total cap is reached, e.g. with numTargets 3 and 2 already
                // generated, this pass adds only one more.
                if (baseTargetsGenerated >= numTargets)
                {
                    break;
                }
                baseTargetsGenerated++;
                AddMonster(monstersTargets[i].MonsterTarget, 1);
            }



            // Extra targets are picked around the last target in the list. Any slots still queued
            // after the loop stay for later calls.
            if(additionalNearTargetsAtDamagePercent.Count > 0 && targets.Count > 0)
            {
                var target = targets.Last();
                Vector2 pos = new Vector2(target.Target.X, target.Target.Y);
                foreach (var monster in area.GetAllMonstersAvailableForDamage(Monster.MonsterDamageCategory.DPS, character.ParentSlot.SlotBasePosition.x))
                {
                    // The distance is scaled by the area's size factor before it is compared with
                    // the radius of 400.
                    double distance = (new Vector2(monster.X, monster.Y) - pos).magnitude * area.AreaSizeSpeedScale;
                    if(distance < 400 && !targets.Any((t) => t.Target == monster.MonsterTarget))
                    {
                        // Each monster taken uses up one queued multiplier, in the order the buffs
                        // queued them.
                        double targetDamageMultiplier = additionalNearTargetsAtDamagePercent.Dequeue();
                        AddMonster(monster.MonsterTarget, targetDamageMultiplier);
                        if (additionalNearTargetsAtDamagePercent.Count == 0)
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Adds to both the full list and this pass's new list.
        /// </summary>
        void AddMonster(MonsterTarget monsterTarget, double damagePercent)
        {
            var t = new FormationCharacterAnimationAttack.TargetInfo(monsterTarget, damagePercent);
            targets.Add(t);
            newTargets.Add(t);
        }

        /// <summary>
        /// Calls put with multiplier 1 for each available monster within an unscaled radius of the
        /// point, skipping monsters already targeted; nothing is added to the target list.
        /// </summary>
        public void GetAOETargets(float x, float y, float radius, Action<MonsterTarget, double> put)
        {
            Vector2 center = new Vector2(x, y);
            Vector2 c = new Vector2();
            var monstersTargets = area.GetAllMonstersAvailableForDamage(Monster.MonsterDamageCategory.DPS, character.ParentSlot.SlotBasePosition.x);
            for (int i = 0; i < monstersTargets.Count; ++i)
            {
                c.x = monstersTargets[i].X;
                c.y = monstersTargets[i].Y;
                if ((center - c).magnitude > radius)
                    continue;
                if (targets.Any((t) => t.Target == monstersTargets[i].MonsterTarget))
                    continue;
                put(monstersTargets[i].MonsterTarget, 1);
            }
        }

        /// <summary>
        /// The distance is measured to the infinite line through start and end, not to the segment,
        /// because NearestPointOnLine projects onto the whole line.
        /// </summary>
        public List<MonsterTarget> GetLineTargets(Vector2 start, Vector2 end, float distance)
        {
            Vector2 c = new Vector2();
            List<MonsterTarget> monsterTargets = new List<MonsterTarget>();
            var monstersTargets = area.GetAllMonstersAvailableForDamage(Monster.MonsterDamageCategory.DPS, character.ParentSlot.SlotBasePosition.x);
            for (int i = 0; i < monstersTargets.Count; ++i)
            {
                c.x = monstersTargets[i].X;
                c.y = monstersTargets[i].Y;
                if(DistanceToLine(start, end, c) > distance)
                    continue;
                if (targets.Any((t) => t.Target == monstersTargets[i].MonsterTarget))
                    continue;
                monsterTargets.Add(monstersTargets[i].MonsterTarget);
            }
            return monsterTargets;
        }

        /// <summary>
        /// The rectangle is moved by start before testing; monsters already targeted are skipped.
        /// </summary>
        public List<MonsterTarget> GetRectTargets(Vector2 start, Rect originalRect)
        {
            Rect rect = originalRect;
            rect.x += start.x;
            rect.y += start.y;
            Vector2 c = new Vector2();
            List<MonsterTarget> monsterTargets = new List<MonsterTarget>();
            var monsters = area.GetAllMonstersAvailableForDamage(Monster.MonsterDamageCategory.DPS, character.ParentSlot.SlotBasePosition.x);
            foreach (var m in monsters)
            {
                if (targets.Any((t) => t.Target == m.MonsterTarget))
                    continue;
                c.x = m.X;
                c.y = m.Y;
                if (rect.Contains(c))
                    monsterTargets.Add(m.MonsterTarget);
            }
            return monsterTargets;
        }

        public List<MonsterTarget> GetConeTargets(Vector2 start, Vector2 end, float angle, float distance)
        {
            // The full cone angle in degrees is halved and turned into radians.
            angle = 0.5f * angle * Mathf.Deg2Rad;
            Vector2 c = new Vector2();
            List<MonsterTarget> monsterTargets = new List<MonsterTarget>();
            var monstersTargets = area.GetAllMonstersAvailableForDamage(Monster.MonsterDamageCategory.DPS, character.ParentSlot.SlotBasePosition.x);
            for (int i = 0; i < monstersTargets.Count; ++i)
            {
                c.x = monstersTargets[i].X;
                c.y = monstersTargets[i].Y;
                // Only monsters at or to the right of start.x can be in the cone.
                if (c.x < start.x)
                    continue;
                // The allowed distance from the axis grows with the monster's x offset, e.g. a
                // 90-degree cone gives tan 45° = 1, so a monster 200 to the right may be up to 200
                // off the axis.
                float xAdjustedLength = (monstersTargets[i].X - start.x) * Mathf.Tan(angle);
                if (DistanceToLine(start, end, c) > xAdjustedLength)
                    continue;
                if (targets.Any((t) => t.Target == monstersTargets[i].MonsterTarget))
                    continue;
                monsterTargets.Add(monstersTargets[i].MonsterTarget);
            }
            return monsterTargets;
        }

        public float DistanceToLine(Vector2 start, Vector2 end, Vector2 point)
        {
            Vector2 proj = NearestPointOnLine(start, end - start, point);
            return Vector2.Distance(proj, point);
        }

        public Vector2 NearestPointOnLine(Vector2 linePnt, Vector2 lineDir, Vector2 pnt)
        {
            // lineDir is a copy, so normalizing it leaves the caller's vector unchanged; the point
            // is projected onto the line through linePnt.
            lineDir.Normalize();
            Vector2 v = pnt - linePnt;
            float d = Vector2.Dot(v, lineDir);
            return linePnt + lineDir * d;
        }

        public List<FormationCharacterAnimationAttack.TargetInfo> GetNewTargets()
        {
            UpdateTargetList();
            return newTargets;
        }

        public int AliveTargetCount
        {
            get
            {
                int aliveTargets = 0;
                for (int i = 0; i < targets.Count; ++i)
                {
                    // Every list entry counts, including a ground target, which is never alive.
                    aliveTargets += targets[i].Target.IsAlive ? 1 : 0;
                }
                return aliveTargets;
            }
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the internal list.
        /// </summary>
        public List<FormationCharacterAnimationAttack.TargetInfo> Targets => new List<FormationCharacterAnimationAttack.TargetInfo>(targets);
    }
}
