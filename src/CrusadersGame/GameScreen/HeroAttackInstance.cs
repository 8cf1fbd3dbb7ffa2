/*
 * Runs one hero attack and every attack chained after it, from target selection through animation
 * to per-monster damage, crits, stuns, bonus damage and effects. GetNewAttack takes an instance
 * from a shared pool with one reference held, and Start calls StartInternal to compute damage,
 * pick targets and start an animation. The animation calls QueueDamage and DamageMonsterTarget for
 * each hit, then AttackAnimationFinished, which either starts the next chained link or ends the
 * attack through MakeCallback and FinishedUse. The hit, kill and stun sets, the per-monster
 * feature flags and the effect-check cache persist across links. Delayed bonus damage takes extra
 * references, so the instance returns to the pool only when the last one is released.
 */
#pragma warning disable CS1591
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using CrusadersGame.GameScreen.Formations.Character;
using CrusadersGame.GameUtils;
using CrusadersGame.Effects;
using CrusadersGame.Defs;
using UnityGameEngine.Utilities;
using CrusadersGame.GameScreen.VisualEffects;

namespace CrusadersGame.GameScreen
{
    // consolidates damage buildup functionality for a hero (which was stored in HeroDPSHandler)
    // handles effects(such as stun, or DoTs) and also manages the animation at the time
    public partial class HeroAttackInstance : ICrusadersObject
    {
        /// <summary>
        /// Instances are reused, so any field a previous attack set must be reset in Init,
        /// InitNextInChain or FinishedUse before the next attack reads it.
        /// </summary>
        static ObjectPool<HeroAttackInstance, CrusadersGameController> pool = new ObjectPool<HeroAttackInstance, CrusadersGameController>();
        /// <summary>
        /// Timers that deliver bonus damage after a delay. Each timer goes back to this pool once
        /// its callback has run.
        /// </summary>
        static ObjectPool<SimpleTimer> bonusDamageTimerPool = new ObjectPool<SimpleTimer>();
        /// <summary>
        /// Rebuilt for each chain link in InitNextInChain. AttackDef stays the first link and
        /// ActiveChainedAttack is the current one.
        /// </summary>
        private AttackSource source;
        private CrusadersGameController controller;
        private FormationCharacter character;
        private Hero hero;
        private AttackDef attackDef;
        /// <summary>
        /// Counts hits for the current link only. InitNextInChain resets it.
        /// </summary>
        private int totalHits;
        /// <summary>
        /// Timer value taken when the current link started.
        /// </summary>
        private long attackTime;
        /// <summary>
        /// The first link of the chain. It stays fixed while attackDef moves along the chain.
        /// </summary>
        private AttackDef originalAttackDef;
        /// <summary>
        /// When a link targets CHAINSOURCE, StartInternal keeps the previous link's value instead
        /// of replacing it.
        /// </summary>
        private MonsterTargetSource targets;
        /// <summary>
        /// Gates the hero's start, landed and done notifications, crit rolls, bonus damage and the
        /// effect keys used for targeting.
        /// </summary>
        private bool isRegularHeroAttack;
        /// <summary>
        /// These three sets span the whole attack, across chain links, and are cleared only when
        /// the instance is released.
        /// </summary>
        HashSet<MonsterTarget> stunnedMonsters = new HashSet<MonsterTarget>();
        HashSet<MonsterTarget> hitMonsters = new HashSet<MonsterTarget>();
        HashSet<MonsterTarget> killedMonsters = new HashSet<MonsterTarget>();
        /// <summary>
        /// The stun decision is rolled once per chain link, not once per monster.
        /// </summary>
        private bool doesStun;
        private float stunLength;
        private int? stunGraphic = -1;

        public AttackSource Source { get { return source; } }

        //this can be used when you want to attach additional info to the source of an attack, eg a projectile's impact graphic ID
        public AttackSource<T> GetSourceWithAdditional<T>(T additional)
        {
            return new AttackSource<T>()
            {
                Hero = hero,
                AttackDef = this.originalAttackDef,
                ActiveChainedAttack = this.attackDef,
                AttackInstance = this,
                OtherSource = additional
            };
        }

        /// <summary>
        /// Wraps the current link so ISource lookups can tell it apart from the original AttackDef,
        /// since both have the same type.
        /// </summary>
        public class ChainedAttackDef : ICrusadersObject
        {
            public AttackDef AttackDef;
        }

        /// <summary>
        /// One object answers several ISource lookups: the hero, the original attack, the current
        /// chained link and this instance.
        /// </summary>
        public class AttackSource : IEffectSource, ISource<Hero>, ISource<AttackDef>, ISource<ChainedAttackDef>, ISource<HeroAttackInstance>
        {
            public Hero Hero;
            public AttackDef AttackDef;
            public AttackDef ActiveChainedAttack;
            public HeroAttackInstance AttackInstance;


            Hero ISource<Hero>.GetAs()
            {
                return Hero;
            }

            AttackDef ISource<AttackDef>.GetAs()
            {
                return AttackDef;
            }
            ChainedAttackDef ISource<ChainedAttackDef>.GetAs()
            {
                // A new wrapper is created on every lookup.
                return new ChainedAttackDef() { AttackDef = ActiveChainedAttack };
            }
            HeroAttackInstance ISource<HeroAttackInstance>.GetAs()
            {
                return AttackInstance;
            }
        }

        /// <summary>
        /// Adds one extra typed value, such as an UpgradeDef, that ISource&lt;T&gt; lookups can
        /// return.
        /// </summary>
        public class AttackSource<T> : AttackSource, ISource<T>
        {
            public T OtherSource;
            T ISource<T>.GetAs()
            {
                return OtherSource;
            }
        }

        /// <summary>
        /// The refCount is reset to zero and then KeepInUse raises it to one. That reference is
        /// released when the attack ends, either through Start's failure path or through the end of
        /// the animation chain.
        /// </summary>
        public static HeroAttackInstance GetNewAttack(CrusadersGameController controller, FormationCharacter character, Hero source, AttackDef attackDef, bool isRegularHeroAttack)
        {
            var ret = pool.GetNextObject(controller);
            ret.refCount = 0;
            ret.Init(character, source, attackDef, isRegularHeroAttack);
            ret.KeepInUse();
            return ret;
        }

        /// <summary>
        /// The pool constructs instances with the controller, and the controller never changes
        /// afterwards.
        /// </summary>
        public HeroAttackInstance(CrusadersGameController controller)
        {
            this.controller = controller;
        }

        public FormationCharacter Character { get { return character; } }
        public Hero Hero { get { return hero; } }
        public AttackDef AttackDef { get { return attackDef; } }
        public int TotalHits { get { return totalHits; } }

        public IEnumerable<MonsterTarget> StunnedMonsters { get { return stunnedMonsters; } }

        public IEnumerable<MonsterTarget> HitMonsters { get { return hitMonsters; } }

        public IEnumerable<MonsterTarget> KilledMonsters { get { return killedMonsters; } }

        /// <summary>
        /// Only hits that carried a damage amount are recorded here, so ShowMonsterHit calls do not
        /// count.
        /// </summary>
        public bool HasAttackHit(MonsterTarget target) { return hitMonsters.Contains(target); }

        public long AttackTime { get { return attackTime; } }

        public AttackDef OriginalAttackDef { get { return originalAttackDef; } }

        public MonsterTargetSource TargetSource { get { return targets; } }

        /// <summary>
        /// finished is true only when the last link of the chain ended normally. Interruptions, a
        /// failed start and an early exit all pass false.
        /// </summary>
        public delegate void AttackCallback(bool finished, HeroAttackInstance attack);
        private AttackCallback callback;
        private int refCount;

        /// <summary>
        /// This handler is not cleared when the instance goes back to the pool.
        /// </summary>
        public System.Action<HeroAttackInstance, AttackDef.AttackFrameSequence> OnAnimationSequenceFinished;

        /// <summary>
        /// Caches CheckShouldApplyEffect results per key for the whole attack. It is not reset
        /// between chain links.
        /// </summary>
        Dictionary<EffectKey, bool> alreadyCheckedEffects = new Dictionary<EffectKey, bool>();
        /// <summary>
        /// Keys are an AttackEffectInfo, a parent Effect, or OtherAttackFeatures.Stun. Each maps to
        /// the monsters that have already received that feature during this attack.
        /// </summary>
        private Dictionary<object, HashSet<MonsterTarget>> haveAppliedFeatureToMonster = new Dictionary<object, HashSet<MonsterTarget>>();
        private List<MonsterTarget> tmpMonstersForHitEffects = new List<MonsterTarget>();
        /// <summary>
        /// Scratch collections reused on every DoMonsterHitEffects call to avoid allocating new
        /// ones.
        /// </summary>
        private List<EffectKey> tmpMonsterHitEffects = new List<EffectKey>();
        private HashSet<Effect> tmpMonsterHitEffectSources = new HashSet<Effect>();
        /// <summary>
        /// if at least one of the attacks that hit the monster was a crit
        /// </summary>
        public bool HadAnyCrits { get; private set; }

        /// <summary>
        /// hero must be set before InitNextInChain runs, because it reads hero.EffectKeys.
        /// </summary>
        private void Init(FormationCharacter character, Hero source, AttackDef attackDef, bool isRegularHeroAttack)
        {
            originalAttackDef = attackDef;
            this.character = character;
            this.hero = source;
            this.isRegularHeroAttack = isRegularHeroAttack;
            HadAnyCrits = false;
            InitNextInChain(attackDef);
        }

        /// <summary>
        /// Resets the per-link state and decides the stun for this link. For example, with
        /// StunOnHit 2 and StunChance 25 the threshold is 0.25, so a roll of 0.2 stuns for 2 and a
        /// roll of 0.3 does not.
        /// </summary>
        private void InitNextInChain(AttackDef attackDef)
        {
            totalHits = 0;
            attackTime = Utils.GetTimer();
            this.attackDef = attackDef;
            doesStun = false;
            stunLength = 0;

            if (attackDef.AnimationInfo.StunOnHit > 0)
            {
                if (attackDef.AnimationInfo.StunChance.HasValue)
                {
                    double stunChance = attackDef.AnimationInfo.StunChance.Value / 100;
                    doesStun = Utils.RandomDouble() <= stunChance;
                }
                else
                {
                    // With no chance given, any positive StunOnHit always stuns.
                    doesStun = true;
                }
                if (doesStun)
                {
                    stunLength = attackDef.AnimationInfo.StunOnHit;
                    stunGraphic = attackDef.AnimationInfo.StunGraphic;
                }
            }

            // add_attack_stun keys can enable stun even when the attack has none, and the longest
            // duration wins together with its graphic. For example, with an attack stun of 2, a
            // key with chance 50 and duration 3, and a roll of 0.4, the stun becomes 3 and uses
            // the key's graphic.
            foreach (EffectKey key in hero.EffectKeys.GetEffectsByKey("add_attack_stun", EffectKeyCollection.ParentMode.IncludeParents, new EffectKeyQueryParams(controller)))
            {
                if (CheckShouldApplyEffect(key))
                {
                    double chance = SafeRead.Double(key.Data, "chance");
                    chance = chance / 100;
                    double randomFloat = Utils.RandomDouble();
                    if (randomFloat <= chance)
                    {
                        doesStun = true;
                        float thisStunLength = (float)SafeRead.Double(key.Data, "duration");
                        if (thisStunLength > stunLength)
                        {
                            stunLength = thisStunLength;
                            stunGraphic = SafeRead.Int(key.Data, "graphic");
                            // A graphic of zero or below means no stun graphic.
                            if (stunGraphic != null && stunGraphic.Value <= 0)
                            {
                                stunGraphic = null;
                            }
                        }
                    }
                }
            }

            // A new source is created for each link, so damage dealt after this point is credited
            // to the new link.
            source = new AttackSource() { Hero = hero, AttackDef = this.originalAttackDef, ActiveChainedAttack = attackDef, AttackInstance = this };
        }

        /// <summary>
        /// When there are no valid targets, the attack ends immediately. The callback receives
        /// false, the reference from GetNewAttack is released, and Start returns false.
        /// </summary>
        public bool Start(AttackCallback callback)
        {
            this.callback = callback;
            if (StartInternal() == false)
            {
                MakeCallback(false);
                FinishedUse();
                return false;
            }
            return true;
        }

        /// <summary>
        /// The link's custom sequences take priority over the hero's default animation frames.
        /// </summary>
        private AnimationSequencesDef GetAnimationSequences()
        {
            if (attackDef.AnimationInfo.CustomSequences != null)
            {
                return attackDef.AnimationInfo.CustomSequences;
            }
            return hero.Def.AnimationFrames;
        }

        /// <summary>
        /// Returns false only when no alive target exists for an attack that needs one. Damage is
        /// computed for a single target and for this link alone. Ultimates skip
        /// additional_attack_damage_mod.
        /// </summary>
        bool StartInternal()
        {
            double damage = hero.AttackDamage(attackDef, Hero.FieldedMode.UseFieldedStatus, Hero.TargetsMode.ForSingleTarget, Hero.ChainedAttacksMode.ThisAttackOnly);

            if (!attackDef.IsUltimate)
            {
                damage = hero.EffectKeys.GetEffectChainValue("additional_attack_damage_mod", damage, new EffectKeyQueryParams(controller));
            }

            // A CHAINSOURCE link reuses the targets chosen by the previous link.
            if (attackDef.Target != AttackDef.AttackTarget.CHAINSOURCE)
            {
                targets = new MonsterTargetSource(attackDef, controller.Area, isRegularHeroAttack ? hero.EffectKeys : null, Character);
            }

            // GROUND and NONE attacks proceed even when no monster is alive.
            if (targets.AliveTargetCount == 0 && attackDef.Target != AttackDef.AttackTarget.GROUND && attackDef.Target != AttackDef.AttackTarget.NONE)
            {
                return false;
            }

            // Paired with Deactivate in AttackAnimationFinished.
            attackDef.Activate();
            // The hero is told the attack started only on the first link, and only for regular
            // attacks.
            if (object.ReferenceEquals(attackDef, originalAttackDef) && isRegularHeroAttack)
            {
                hero.AttackStarted(this);
            }

            if (controller.CurrentRules.RandomAttackDamageMult != null)
            {
                RefPair<double, double> randomMult = controller.CurrentRules.RandomAttackDamageMult;
                // The multiplier is uniform between First and Second. For example, with 0.8 and
                // 1.2 and a roll of 0.5, the result is 0.8 + 0.5 × 0.4 = 1.0.
                double mult = Utils.RandomDouble() * (randomMult.Second - randomMult.First) + randomMult.First;
                damage *= mult;
            }

            switch (attackDef.AnimationInfo.Type)
            {
                case AttackDef.AttackAnimationInfo.AttackType.MELEE:
                    // Known melee animation names pick a specific animation class. Any other name
                    // uses the jump attack.
                    switch (attackDef.AnimationInfo.Animation)
                    {
                        case "backstab":
                            Character.StartAttackAnimation<FormationCharacterAnimationBackstabAttack>(GetAnimationSequences(), this, targets, damage, AttackAnimationFinished);
                            break;
                        case "whirl":
                            Character.StartAttackAnimation<FormationCharacterAnimationWhirlAttack>(GetAnimationSequences(), this, targets, damage, AttackAnimationFinished);
                            break;
                        case "split_sequence_multi_target":
                            Character.StartAttackAnimation<FormationCharacterAnimationMultiTargetJumpAttack>(GetAnimationSequences(), this, targets, damage, AttackAnimationFinished);
                            break;
                        case "spawn_guenhwyvar":
                            Character.StartAttackAnimation<FormationCharacterAnimationGuenhwyvarSpawn>(GetAnimationSequences(), this, targets, damage, AttackAnimationFinished);
                            break;
                        default:
                            Character.StartAttackAnimation<FormationCharacterAnimationJumpAttack>(GetAnimationSequences(), this, targets, damage, AttackAnimationFinished);
                            break;
                    }
                    break;
                case AttackDef.AttackAnimationInfo.AttackType.RANGED:
                    Character.StartAttackAnimation<FormationCharacterAnimationRangedAttack>(GetAnimationSequences(), this, targets, damage, AttackAnimationFinished);
                    break;
                case AttackDef.AttackAnimationInfo.AttackType.STRIX_ULT:
                    // These ultimates are fetched and set on the character directly. The Strix
                    // animation receives neither targets nor damage.
                    FormationCharacterAnimationStrixUltimate strixAnim = Character.GetAnimation<FormationCharacterAnimationStrixUltimate>(true);
                    strixAnim.Start(controller, AttackAnimationFinished);
                    Character.SetAnimation(strixAnim);
                    break;
                case AttackDef.AttackAnimationInfo.AttackType.NRAKK_ULT:
                    FormationCharacterAnimationNrakkUltimate nrakkAnim = Character.GetAnimation<FormationCharacterAnimationNrakkUltimate>(true);
                    nrakkAnim.Start(hero.Def.AnimationFrames, this, AttackAnimationFinished);
                    Character.SetAnimation(nrakkAnim);
                    break;
                case AttackDef.AttackAnimationInfo.AttackType.EVELYN_ULT:
                    FormationCharacterAnimationEvelynUltimate evelynAnim = Character.GetAnimation<FormationCharacterAnimationEvelynUltimate>(true);
                    evelynAnim.Start(hero.Def.AnimationFrames, this, targets, damage, AttackAnimationFinished);
                    Character.SetAnimation(evelynAnim);
                    break;
                default:
                    break;
            }


            return true;
        }

        /// <summary>
        /// animationFinished is false when the animation was interrupted, which ends the whole
        /// chain with a false callback.
        /// </summary>
        void AttackAnimationFinished(bool animationFinished)
        {
            attackDef.Deactivate();

            if (animationFinished)
            {
                //go to next attack in the chain if it exists, otherwise exit
                if (attackDef.ChainedAttackDef != null)
                {
                    // Kept so the return-to-formation animation uses the link that actually
                    // played.
                    AttackDef lastAttackDef = attackDef;
                    InitNextInChain(attackDef.ChainedAttackDef);
                    if (StartInternal() == false)
                    {
                        // Only attackDef is restored. source, totalHits and the stun fields keep
                        // the values InitNextInChain set for the link that failed to start.
                        attackDef = lastAttackDef;

                        // The character jumps back first. FinishedEarlyExitJumpBack then ends the
                        // attack with false.
                        Character.StartAttackAnimation<FormationCharacterAnimationReturnToFormation>(GetAnimationSequences(), this, null, 0, FinishedEarlyExitJumpBack);
                    }
                }
                else
                {
                    MakeCallback(true);
                    FinishedUse();
                }
            }
            else
            {
                MakeCallback(false);
                FinishedUse();
            }
        }

        private void FinishedEarlyExitJumpBack(bool notUsed)
        {
            MakeCallback(false);
            FinishedUse();
        }

        /// <summary>
        /// The stored callback is cleared before it is invoked, so a second MakeCallback does not
        /// fire it again. AttackDone still runs for regular attacks on each call.
        /// </summary>
        private void MakeCallback(bool finished)
        {
            var callback = this.callback;
            this.callback = null;

            if (callback != null)
            {
                callback(finished, this);
            }

            if (isRegularHeroAttack)
            {
                this.hero.AttackDone(this);
            }
        }

        /// <summary>
        /// Applies the per-target damage modifier before queuing.
        /// </summary>
        public QueuedDamageToken QueueDamage(FormationCharacterAnimationAttack.TargetInfo target, double amount, int numUniqueHits, Target source, double? time = null)
        {
            QueuedDamageToken token = QueueDamage(target.Target, amount * target.DamageModifier, numUniqueHits, source, time);
            return token;
        }

        /// <summary>
        /// Returns null for a null target or a non-positive amount.
        /// </summary>
        private QueuedDamageToken QueueDamage(MonsterTarget target, double amount, int numUniqueHits, Target source, double? time = null)
        {
            if (target == null)
            {
                return null;
            }

            if (attackDef.AnimationInfo.DoT != null)
            {
                // The damage-over-time share is removed so the queued amount matches the direct
                // damage DamageMonsterTarget deals later. For example, 100 with
                // PercentOfAttackDamage 0.3 queues 70.
                amount *= (1.0f - attackDef.AnimationInfo.DoT.PercentOfAttackDamage);
            }

            if (amount <= 0)
            {
                return null;
            }

            QueuedDamageToken token = target.QueueDamage(amount, numUniqueHits, source, time);
            return token;
        }

        /// <summary>
        /// Applies the target's modifier and hands over its queued token. The token is then cleared
        /// on the TargetInfo so it is unqueued only once.
        /// </summary>
        public Target.DamageResult DamageMonsterTarget(FormationCharacterAnimationAttack.TargetInfo target, double? amount, int numUniqueHits, Projectile projectile = null)
        {
            if (target == null)
            {
                return new Target.DamageResult() { Hit = false, Killed = false, NumUniqueHits = numUniqueHits };
            }

            if (amount != null)
            {
                amount *= target.DamageModifier;
            }

            var ret = DamageMonsterTarget(target.Target, amount, numUniqueHits, target.QueuedDamage, projectile);
            target.QueuedDamage = null;
            return ret;
        }

        /// <summary>
        /// A null amount deals zero damage and skips hit effects, crits and bonus damage. A landed
        /// hit still raises totalHits but is not added to hitMonsters.
        /// </summary>
        public Target.DamageResult ShowMonsterHit(FormationCharacterAnimationAttack.TargetInfo target, int numUniqueHits)
        {
            return DamageMonsterTarget(target.Target, null, numUniqueHits, null, null);
        }

        /// <summary>
        /// Memoized per key for the whole attack. An every_num_attacks handler is therefore
        /// consulted at most once per attack, however many monsters are hit.
        /// </summary>
        public bool CheckShouldApplyEffect(EffectKey key)
        {
            if (alreadyCheckedEffects.ContainsKey(key))
            {
                return alreadyCheckedEffects[key];
            }
            else
            {
                var result = CheckShouldApplyEffectInternal(key);
                alreadyCheckedEffects.Add(key, result);
                return result;
            }
        }

        /// <summary>
        /// When every_num_attacks is present, it alone decides the result. optional_attack_ids is
        /// compared against the link that first triggered the check.
        /// </summary>
        private bool CheckShouldApplyEffectInternal(EffectKey key)
        {
            if (key.Data.ContainsKey("every_num_attacks"))
            {
                EveryAttackHandler handler = key.GetActiveEffectKeyHandler<EveryAttackHandler>(controller, false, true);
                if (handler != null && handler.ShouldActivate())
                {
                    return true;
                }
                return false;
            }

            if (key.Data.ContainsKey("optional_attack_ids"))
            {
                List<int> attackIDs = SafeRead.ListInt(key.Data, "optional_attack_ids");
                if (!attackIDs.Contains(this.attackDef.ID))
                {
                    return false;
                }
            }

            return true;
        }

        private enum MonsterHitMode
        {
            BeforeDamage,
            AfterDamage
        }

        /// <summary>
        /// Puts the attack's monster effects for this mode on a monster it hits. Each frame
        /// sequence of the link gives its effects at most once per monster for the whole attack.
        /// Each effect giving add_upgrade_monster_hit_effects keys (after_damage picks the mode)
        /// adds its first passing key's hit_effect once per monster, with the key's amount.
        /// </summary>
        private void DoMonsterHitEffects(MonsterHitMode mode, MonsterTarget target, Target.DamageResult? result)
        {
            // Monster effects need a real monster behind the target.
            Monster monster = target.TargetMonster;
            if (monster == null)
            {
                return;
            }

            var sequences = attackDef.AnimationInfo.AttackFrameSequences;
            for (int i = 0; i < sequences.Count; i++)
            {
                var effects = mode == MonsterHitMode.BeforeDamage ? sequences[i].EffectsOnMonstersBeforeDamage : sequences[i].EffectsOnMonstersAfterDamage;
                // Struct equality compares the index and the sequence, so a new AttackEffectInfo
                // with the same values matches the flag set on an earlier hit.
                var info = new AttackEffectInfo { Index = i, Seq = sequences[i] };
                if (effects == null || !CanApplyFeatureToMonster(info, target))
                {
                    continue;
                }
                SetAppliedFeatureFlag(info, target);
                foreach (EffectDef effectDef in effects)
                {
                    AddTargetEffect(effectDef, monster, source, monster);
                }
            }

            tmpMonsterHitEffects.Clear();
            tmpMonsterHitEffectSources.Clear();
            foreach (EffectKey key in hero.EffectKeys.GetEffectsByKey("add_upgrade_monster_hit_effects", EffectKeyCollection.ParentMode.IncludeParents, new EffectKeyQueryParams(controller)))
            {
                // Keys without after_damage belong to the before-damage mode.
                bool afterDamage = key.Data.ContainsKey("after_damage") && SafeRead.Bool(key.Data, "after_damage");
                if (afterDamage == (mode == MonsterHitMode.AfterDamage) && CheckShouldApplyEffect(key) && tmpMonsterHitEffectSources.Add(key.ParentEffect))
                {
                    tmpMonsterHitEffects.Add(key);
                }
            }
            foreach (EffectKey key in tmpMonsterHitEffects)
            {
                if (!CanApplyFeatureToMonster(key.ParentEffect, target))
                {
                    continue;
                }
                SetAppliedFeatureFlag(key.ParentEffect, target);
                EffectDef effectDef = EffectDef.GetEffectDefFromString(null, Utils.CopyObject(SafeRead.DictStrObj(key.Data, "hit_effect")));
                // The source carries the upgrade that granted the key, and the key's computed
                // amount overrides the effect's base amount.
                AddTargetEffect(effectDef, monster, GetSourceWithAdditional(key.Source.GetThisAs<UpgradeDef>()), monster, key.GetDefaultComputedAmount(null));
            }
        }

        /// <summary>
        /// Steps run in this order: unqueue the token, record pre-damage state, apply before-damage
        /// effects, roll crits, deal damage with any damage-over-time split, then apply
        /// after-damage effects, stun, bonus damage, crit effects and hit bookkeeping.
        /// </summary>
        public Target.DamageResult DamageMonsterTarget(MonsterTarget target, double? amount, int numUniqueHits, QueuedDamageToken damageToken = null, Projectile projectile = null)
        {
            if (target == null)
            {
                return new Target.DamageResult() { Hit = false, Killed = false, NumUniqueHits = numUniqueHits };
            }

            if (damageToken != null)
            {
                target.UnqueueDamage(damageToken);
            }

            // FinishedUse nulls attackDef on release. A call after that deals no damage and
            // reports a miss, although the token is still unqueued first.
            if (attackDef == null)
            {
                return new Target.DamageResult() { Hit = false, Killed = false, NumUniqueHits = numUniqueHits };
            }

            // Measured before damage, for bonus_damage_when_monster_damaged. Full health means
            // health range index 0 with health at its maximum.
            bool targetMonsterWasFullHealth = target.TargetMonster != null && target.TargetMonster.CurrentHealthRangeIndex == 0 && target.TargetMonster.Health >= target.TargetMonster.MaxHealth;
            // Read before this hit is recorded, so it covers every earlier link of the attack.
            bool firstHit = !hitMonsters.Contains(target);
            // Before-damage effects apply only when the hit will land and carries an amount.
            if (target.DamageWillHit() && amount != null)
            {
                DoMonsterHitEffects(MonsterHitMode.BeforeDamage, target, null);
            }

            Monster.CustomDamagePopup? damagePopup = null;
            bool attackWasCrit = false;
            double critMultiplier = 1;
            // Crits are rolled only for regular attacks with an amount, against a monster
            // available for effects.
            if (target.TargetMonster != null && target.TargetMonster.AvailableForEffects && amount != null && isRegularHeroAttack)
            {
                var efParams = new EffectKeyQueryParams(controller);

                foreach (EffectKey effectKey in hero.EffectKeys.GetEffectsByKey("attack_crit_chance", EffectKeyCollection.ParentMode.IncludeParents, efParams))
                {
                    if (!CheckShouldApplyEffect(effectKey))
                    {
                        continue;
                    }

                    double chance = SafeRead.Double(effectKey.Data, "chance");
                    // buff_crit_chance scales the chance multiplicatively. For example, with
                    // chance 20, a roll of 0.1 is below 0.2 and crits. An amount of 50 then gives
                    // a multiplier of 1.5, and a second crit of 100 makes it 1.5 × 2 = 3.
                    chance = effectKey.ParentEffect.EffectBonuses.GetEffectKeyValue("buff_crit_chance", null, chance, EffectKeyCombineMode.Multiplicative, efParams);
                    chance = chance / 100;
                    double randomFloat = Utils.RandomDouble();
                    if (randomFloat < chance)
                    {
                        attackWasCrit = true;
                        critMultiplier = critMultiplier * (1 + effectKey.GetDefaultComputedAmount(null) / 100);
                    }
                }

                // These crit chances come from the monster's own effects and bypass
                // CheckShouldApplyEffect.
                foreach (EffectKey effectKey in target.TargetMonster.EffectKeys.GetEffectsByKey("monster_crit_hit_chance", EffectKeyCollection.ParentMode.IncludeParents, efParams))
                {
                    double chance = SafeRead.Double(effectKey.Data, "chance");
                    chance = chance / 100;
                    double randomFloat = Utils.RandomDouble();
                    if (randomFloat < chance)
                    {
                        attackWasCrit = true;
                        critMultiplier = critMultiplier * (1 + effectKey.GetDefaultComputedAmount(null) / 100);
                    }
                }
            }

            if (attackWasCrit)
            {
                // HadAnyCrits stays set across chain links until release.
                HadAnyCrits = true;
                damagePopup = Monster.CritPopup;

                if (amount != null)
                {
                    amount = amount.Value * critMultiplier;
                }
            }

            Target.DamageResult result;

            if (attackDef.AnimationInfo.DoT != null)
            {
                // With a damage-over-time share of 0.25 and an amount of 100, 75 is dealt now and
                // 25 goes into the damage over time. A null amount deals 0.
                result = target.Damage((1.0f - attackDef.AnimationInfo.DoT.PercentOfAttackDamage) * (amount ?? 0), numUniqueHits, source, damagePopup, true, null);
                target.AddDot(attackDef.AnimationInfo.DoT, source, attackDef.AnimationInfo.DoT.PercentOfAttackDamage * (amount ?? 0));
            }
            else
            {
                result = target.Damage(amount ?? 0, numUniqueHits, source, damagePopup, true, null);
            }

            //don't do these attack effects if no damage was done (eg because this monster was invulnerable to the attack)
            if (result.Hit && target.TargetMonster != null && target.TargetMonster.AvailableForEffects && amount != null)
            {
                // Taken before any bonus damage, so bonus popups can merge into this hit's damage
                // text.
                DamageText lastDamagePopup = target.TargetMonster.LastDamagePopup;

                DoMonsterHitEffects(MonsterHitMode.AfterDamage, target, result);

                // Stuns each monster at most once per attack. increase_stun_time is added to the
                // link's stun length, filtered by the attack's optional ids.
                if (doesStun && CanApplyFeatureToMonster(OtherAttackFeatures.Stun, target))
                {
                    SetAppliedFeatureFlag(OtherAttackFeatures.Stun, target);
                    float totalStunLength = stunLength + (float)hero.EffectKeys.GetEffectKeyValue("increase_stun_time", null, 0, EffectKeyCombineMode.Additive, new EffectKeyQueryParams(controller, false, true, true, false, true, AttackDef.GetOptionalAttackIdsFilterFunc(attackDef)));
                    target.Stun(totalStunLength, stunGraphic);
                    stunnedMonsters.Add(target);
                }

                if (isRegularHeroAttack)
                {
                    var efParams = new EffectKeyQueryParams(controller);

                    foreach (EffectKey effectKey in hero.EffectKeys.GetEffectsByKey("bonus_damage_range", EffectKeyCollection.ParentMode.IncludeParents, efParams))
                    {
                        if (!CheckShouldApplyEffect(effectKey))
                        {
                            continue;
                        }

                        //can't multiply by bonus mult because it could either dilute itself by multiplying its own min/max, or could strengthen itself if it was short min/max but high bonus mult
                        double max = effectKey.GetDefaultComputedAmount(null) / 100;
                        // max comes from the key's computed amount and min from min_amount scaled
                        // by BonusMult. For example, amount 50 and min_amount 20 with BonusMult 1
                        // give 0.2 to 0.5, so a roll of 0.5 adds 35% of the hit.
                        double min = SafeRead.Double(effectKey.Data, "min_amount") * effectKey.BonusMult / 100;
                        double randomPercent = (min + Utils.RandomDouble() * (max - min));
                        double totalBonusDamage = randomPercent * amount.Value;
                        string damageType = SafeRead.GetString(effectKey.Data, "damage_type");
                        var popup = new Monster.CustomDamagePopup { Color = Color.red, CustomGraphic = null };

                        BonusDamageWithPopup(effectKey, target, totalBonusDamage, lastDamagePopup, popup);
                    }

                    // Both keys add a flat percentage of the hit. A key of 25 on a 100-damage hit
                    // adds 25.
                    foreach (EffectKey effectKey in hero.EffectKeys.GetEffectsByKey("bonus_damage_every", EffectKeyCollection.ParentMode.IncludeParents, efParams).Concat(hero.EffectKeys.GetEffectsByKey("next_attack_bonus_damage", EffectKeyCollection.ParentMode.IncludeParents, efParams)))
                    {
                        if (!CheckShouldApplyEffect(effectKey))
                        {
                            continue;
                        }

                        double totalBonusDamage = effectKey.GetDefaultComputedAmount(null) / 100 * amount.Value;
                        string damageType = SafeRead.GetString(effectKey.Data, "damage_type");
                        var popup = new Monster.CustomDamagePopup { Color = Color.red, CustomGraphic = null };

                        BonusDamageWithPopup(effectKey, target, totalBonusDamage, lastDamagePopup, popup);
                    }

                    // Uses the health recorded before this hit's damage.
                    if (!targetMonsterWasFullHealth)
                    {
                        foreach (EffectKey effectKey in hero.EffectKeys.GetEffectsByKey("bonus_damage_when_monster_damaged", EffectKeyCollection.ParentMode.IncludeParents, efParams))
                        {
                            if (!CheckShouldApplyEffect(effectKey))
                            {
                                continue;
                            }

                            double totalBonusDamage = effectKey.GetDefaultComputedAmount(null) / 100 * amount.Value;
                            BonusDamageWithPopup(effectKey, target, totalBonusDamage, lastDamagePopup);
                        }
                    }

                    // Whether the monster is attacking is computed lazily, once per hit, and only
                    // if some key passes its check.
                    bool? monsterIsAttacking = null;
                    foreach (EffectKey effectKey in hero.EffectKeys.GetEffectsByKey("bonus_damage_when_monster_attacking", EffectKeyCollection.ParentMode.IncludeParents, efParams))
                    {
                        if (!CheckShouldApplyEffect(effectKey))
                        {
                            continue;
                        }

                        if (monsterIsAttacking == null)
                        {
                            monsterIsAttacking = controller.Formation.Slots.Any(s => s.IsMonsterAttacking(target.TargetMonster));
                        }

                        if (monsterIsAttacking.Value)
                        {
                            double totalBonusDamage = effectKey.GetDefaultComputedAmount(null) / 100 * amount.Value;
                            BonusDamageWithPopup(effectKey, target, totalBonusDamage, lastDamagePopup);
                        }
                    }

                    foreach (EffectKey effectKey in hero.EffectKeys.GetEffectsByKey("bonus_damage_monster_percent_from_party_range", EffectKeyCollection.ParentMode.IncludeParents, efParams))
                    {
                        if (!CheckShouldApplyEffect(effectKey))
                        {
                            continue;
                        }

                        double distance = EffectKeyCollection.DistanceFromPartyValue(target.TargetMonster, controller, EffectKeyCollection.PartyDistanceMode.DistanceFromParty, effectKey.GetDefaultComputedAmount(null), effectKey.Data);
                        // The returned value is treated as a percentage of the hit, and zero or
                        // below adds nothing.
                        if (distance > 0)
                        {
                            double totalBonusDamage = (distance / 100) * amount.Value;
                            BonusDamageWithPopup(effectKey, target, totalBonusDamage, lastDamagePopup);
                        }
                    }

                    if (attackWasCrit)
                    {
                        if (projectile != null)
                        {
                            // A crit changes the impact graphic of the projectile that delivered
                            // the hit.
                            projectile.ImpactGraphicID = 2872;
                        }

                        foreach (EffectKey effectKey in hero.EffectKeys.GetEffectsByKey("add_crit_effect", EffectKeyCollection.ParentMode.IncludeParents, efParams))
                        {
                            // crit_effect is a template. $amount and $(amount) in its
                            // effect_string become the key's computed amount.
                            var effectDict = Utils.CopyObject(SafeRead.DictStrObj(effectKey.Data, "crit_effect"));
                            string effectString = SafeRead.GetString(effectDict, "effect_string");

                            double amountOnEffect = effectKey.GetDefaultComputedAmount(null);
                            effectString = effectString.Replace("$amount", "" + amountOnEffect).Replace("$(amount)", "" + amountOnEffect);

                            if (effectKey.Data.ContainsKey("copy_keys"))
                            {
                                // Each copy key present in the data is substituted as $key, or
                                // failing that as $(key). If neither appears in the string, the
                                // value is stored as a field of the effect dictionary. For
                                // example, with duration listed and $duration in the string, the
                                // string receives the value of Data["duration"].
                                foreach (string copyKey in SafeRead.ListString(effectKey.Data, "copy_keys"))
                                {
                                    if (effectKey.Data.ContainsKey(copyKey))
                                    {
                                        if (effectString.Contains("$" + copyKey))
                                        {
                                            effectString = effectString.Replace("$" + copyKey, "" + effectKey.Data[copyKey]);
                                        }
                                        else if (effectString.Contains("$(" + copyKey + ")"))
                                        {
                                            effectString = effectString.Replace("$(" + copyKey + ")", "" + effectKey.Data[copyKey]);
                                        }
                                        else
                                        {
                                            effectDict[copyKey] = Utils.CopyObject(effectKey.Data[copyKey]);
                                        }
                                    }
                                }
                            }

                            effectDict["effect_string"] = effectString;

                            EffectDef critEffectDef = EffectDef.GetEffectDefFromString(null, effectDict);
                            UpgradeDef upgradeThatGaveEffect = effectKey.Source.GetThisAs<UpgradeDef>();
                            // The effect targets the monster by default. target_global moves it to
                            // the campaign data, and target_hero wins when both are set because it
                            // is checked last.
                            IEffectOwner critEffectOwner = target.TargetMonster;

                            if (effectKey.Data.ContainsKey("target_global") && SafeRead.Bool(effectKey.Data, "target_global"))
                            {
                                critEffectOwner = controller.ActiveCampaignData;
                            }

                            if (effectKey.Data.ContainsKey("target_hero") && SafeRead.Bool(effectKey.Data, "target_hero"))
                            {
                                critEffectOwner = this.hero;
                            }

                            IEffectSource sourceToUse;
                            if (effectKey.Data.ContainsKey("override_from"))
                            {
                                // With override_from, the effect is credited to a named simple
                                // source, and the owner name is overridden after it is applied.
                                sourceToUse = new SimpleEffectSource(SafeRead.GetString(effectKey.Data, "override_from"));
                            }
                            else
                            {
                                sourceToUse = GetSourceWithAdditional(upgradeThatGaveEffect);
                            }

                            Effect effect = new Effect(controller, sourceToUse, critEffectDef, critEffectOwner);

                            effect.BaseEffectKey.Amount = amountOnEffect;
                            effect.RequiresActiveOwner = false;
                            // Owner is the hero regardless of which owner the effect was created
                            // on.
                            effect.Owner = this.hero;
                            effect.RemoveOnFinish();
                            effect.CheckRequirementsAndApply();
                            if (effect != null && effectKey.Data.ContainsKey("override_from"))
                            {
                                effect.OverrideOwnerName(SafeRead.GetString(effectKey.Data, "override_from"));
                            }
                        }
                    }
                }
            }

            if (result.Hit)
            {
                // Every landed hit counts here, including ShowMonsterHit calls without an amount.
                totalHits++;

                if (amount != null)
                {
                    hitMonsters.Add(target);

                    // Fires once per monster for the whole attack, since hitMonsters spans all
                    // chain links.
                    if (firstHit && isRegularHeroAttack)
                    {
                        hero.AttackLanded(this, target, result, amount.Value);
                    }
                }

                if (result.Killed)
                {
                    killedMonsters.Add(target);
                }
            }
            return result;
        }

        /// <summary>
        /// separate_popup defaults to true, which delays the bonus damage.
        /// </summary>
        private void BonusDamageWithPopup(EffectKey effectKey, MonsterTarget target, double damageAmount, DamageText basePopup, Monster.CustomDamagePopup? customPopup = null, float delay = 0.5f)
        {
            bool separatePopup;
            if (!effectKey.Data.ContainsKey("separate_popup"))
            {
                separatePopup = true;
            }
            else
            {
                separatePopup = SafeRead.Bool(effectKey.Data, "separate_popup");
            }

            BonusDamageWithPopup(separatePopup, target, damageAmount, basePopup, customPopup, delay);
        }

        private void BonusDamageWithPopup(bool separatePopup, MonsterTarget target, double damageAmount, DamageText basePopup, Monster.CustomDamagePopup? customPopup = null, float delay = 0.5f)
        {
            if (separatePopup)
            {
                SimpleTimer timer = bonusDamageTimerPool.GetNextObject();

                // The extra reference keeps the instance out of the pool until the timer fires.
                // The timer callback releases it with FinishedUse.
                KeepInUse();
                // The source is taken now, so a later link of the chain does not get the credit.
                AttackSource bonusSource = source;
                timer.Start(delay, () =>
                {
                    BonusDamageWithPopupInternal(target, damageAmount, basePopup, customPopup, bonusSource);
                    bonusDamageTimerPool.ReturnObject(timer);
                    FinishedUse();
                });
            }
            else
            {
                // Immediate bonus damage uses the current link's source.
                BonusDamageWithPopupInternal(target, damageAmount, basePopup, customPopup, source);
            }

        }

        /// <summary>
        /// Checked when the damage is actually dealt, because with a delay the monster may no
        /// longer exist. The bonus counts zero unique hits.
        /// </summary>
        private void BonusDamageWithPopupInternal(MonsterTarget target, double damageAmount, DamageText basePopup, Monster.CustomDamagePopup? customPopup, AttackSource bonusSource)
        {
            if (!target.HasRealMonster)
            {
                return;
            }

            Target.DamageResult result = target.Damage(damageAmount, 0, bonusSource, customPopup, true, basePopup);
            if (!result.Hit)
            {
                // If the bonus did not register as a hit, the number is still shown: as a custom
                // popup if one was given, otherwise added to the base popup, otherwise as plain
                // DPS text.
                if (customPopup != null)
                {
                    target.TargetMonster.PopCustomDamageText(damageAmount, customPopup.Value.Color, customPopup.Value.CustomGraphic, 0);
                }
                else if (basePopup != null)
                {
                    basePopup.AddDamage(damageAmount);
                }
                else
                {
                    target.TargetMonster.PopDamageText(damageAmount, Monster.MonsterDamageCategory.DPS);
                }
            }
        }

        public enum OtherAttackFeatures
        {
            Stun
        }

        /// <summary>
        /// Flags last for the whole attack and are cleared only on release.
        /// </summary>
        public bool CanApplyFeatureToMonster(object feature, MonsterTarget target)
        {
            if (haveAppliedFeatureToMonster.ContainsKey(feature) && haveAppliedFeatureToMonster[feature].Contains(target))
            {
                return false;
            }

            return true;
        }

        public void SetAppliedFeatureFlag(object feature, MonsterTarget target)
        {
            if (!haveAppliedFeatureToMonster.ContainsKey(feature))
            {
                haveAppliedFeatureToMonster.Add(feature, new HashSet<MonsterTarget>());
            }

            haveAppliedFeatureToMonster[feature].Add(target);
        }

        /// <summary>
        /// one_per_hero sets a limit of one, and limit_per_hero overrides it. Existing keys on the
        /// monster count toward the limit only if they come from the same original attack ID and
        /// the same hero definition ID. For example, a limit of 2 with two matching keys refuses a
        /// third.
        /// </summary>
        bool ShouldApplyAttackEffect(EffectDef effectDef, Monster targetMonster, IEffectOwner target)
        {
            int? limitPerHero = null;

            if (effectDef.BaseEffectKeyParams.Data.ContainsKey("one_per_hero") && SafeRead.Bool(effectDef.BaseEffectKeyParams.Data, "one_per_hero"))
            {
                limitPerHero = 1;
            }

            if (effectDef.BaseEffectKeyParams.Data.ContainsKey("limit_per_hero"))
            {
                limitPerHero = SafeRead.Int(effectDef.BaseEffectKeyParams.Data, "limit_per_hero");
            }

            if (limitPerHero != null)
            {
                int activeCount = 0;
                foreach (EffectKey key in targetMonster.EffectKeys.GetEffectsByKey(effectDef.BaseEffectKeyParams.OriginalEffectKey, EffectKeyCollection.ParentMode.IncludeParents))
                {
                    var ouad = key.Source.GetThisAs<AttackDef>();
                    var hero = key.Source.GetThisAs<Hero>();
                    if (ouad != null && ouad.ID == this.originalAttackDef.ID && hero != null && hero.Def.ID == this.hero.Def.ID)
                    {
                        activeCount++;
                    }
                }

                if (activeCount >= limitPerHero.Value)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns null when the per-hero limit blocks the effect. A given amount replaces the base
        /// key amount.
        /// </summary>
        Effect AddTargetEffect(EffectDef effectDef, Monster targetMonster, IEffectSource effectSource, IEffectOwner target, double? amount = null, bool setOwner = true)
        {
            if (!ShouldApplyAttackEffect(effectDef, targetMonster, target))
            {
                return null;
            }

            var effectToAdd = new Effect(controller, effectSource, effectDef, target);
            if (amount != null)
            {
                effectToAdd.BaseEffectKey.Amount = amount.Value;
            }

            SetupTargetEffect(effectToAdd, setOwner);

            return effectToAdd;
        }

        void SetupTargetEffect(Effect effect, bool setOwner)
        {
            effect.RequiresActiveOwner = false;
            if (setOwner)
            {
                effect.Owner = hero;
            }
            // RemoveOnFinish is set before CheckRequirementsAndApply.
            effect.RemoveOnFinish();
            effect.CheckRequirementsAndApply();
        }

        public void KeepInUse()
        {
            this.refCount++;
        }

        /// <summary>
        /// Extra calls at zero are ignored. When the count reaches zero, the instance returns to
        /// the pool and the per-attack state is cleared. The callback, character, targets and
        /// animation handler are left as they are.
        /// </summary>
        public void FinishedUse()
        {
            if (refCount > 0)
            {
                this.refCount--;
                if (this.refCount == 0)
                {
                    this.hero = null;
                    this.attackDef = null;
                    this.stunnedMonsters.Clear();
                    this.hitMonsters.Clear();
                    this.killedMonsters.Clear();
                    pool.ReturnObject(this);
                    haveAppliedFeatureToMonster.Clear();
                    alreadyCheckedEffects.Clear();
                    HadAnyCrits = false;
                }
            }
        }

        /// <summary>
        /// Called by the running animation as each frame sequence ends, and forwarded to any
        /// subscriber.
        /// </summary>
        public void AnimationSequenceFinished(AttackDef.AttackFrameSequence frameSequence)
        {
            OnAnimationSequenceFinished?.Invoke(this, frameSequence);
        }

        /// <summary>
        /// Serves as the feature key for one frame sequence of the current link in
        /// haveAppliedFeatureToMonster.
        /// </summary>
        private struct AttackEffectInfo
        {
            public int Index;
            public AttackDef.AttackFrameSequence Seq;
        }
    }
}
#pragma warning restore CS1591
