/*
 * Drives one enemy on the game screen from spawn to death. A pooled Monster is reused: Activate
 * resets its state from a MonsterDef and hooks effect and event callbacks, and Deactivate undoes
 * them. Each frame, Update moves it along a path toward the hero formation, picks formation slots
 * to attack, and runs melee swings or ranged shots whose projectiles report back through
 * AttackRangedComplete. Damage enters through DamageMonster, DecreaseFavor and KillMonster, which
 * apply effect-key modifiers, step through the def's health ranges and finally call Killed, which
 * either runs DoAtDeathActions and DoDeathFinishedActions directly or hands off to a death
 * animation handler. Effect keys on the monster feed back into its speed, scale, max health,
 * attack speed and overlay graphics, and static pools, timer groups and a small cache of loaded
 * monster graphics are shared by every instance.
 */
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameUtils;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.GameScreen.Background;
using CrusadersGame.User;
using System;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using System.Collections.Generic;
using System.Linq;
using Color = UnityEngine.Color;

namespace CrusadersGame.GameScreen
{
    /// <summary>
    /// Implements the effect source and owner interfaces, so this monster can apply effects to
    /// heroes and can also carry effects itself. ISource&lt;AttackDef&gt; lets code that only holds
    /// a generic source read the monster's attack definition.
    /// </summary>
    public class Monster : Drawable, IEffectSource, IEffectOwner, ISource<AttackDef>, ICrusadersObject
    {
        /// <summary>
        /// Health bars are shared across all monsters: InitHealthBar takes one from this pool, and
        /// the fade-out tween of a replaced bar returns the old one here once it finishes.
        /// </summary>
        private static ObjectPool<MonsterHealthBar> healthBarPool = new ObjectPool<MonsterHealthBar>();
        /// <summary>
        /// Maps a graphic ID to its position in MonsterGraphics, so CacheAndUnloadOldGraphics can
        /// tell how recently that graphic was used without walking the list.
        /// </summary>
        protected static Dictionary<int, int> MonsterGraphicIndexes = new Dictionary<int, int>();
        /// <summary>
        /// Loaded monster graphics ordered from least to most recently used, shared by every
        /// monster; the front entries are unloaded once more than MAX_LOADED_MONSTERS are held.
        /// </summary>
        protected static LinkedList<GraphicDef> MonsterGraphics = new LinkedList<GraphicDef>();
        public static readonly double ATTACK_DISTANCE = 100.0;
        public static readonly double ATTACK_THRESHOLD = 250.0;
        public static readonly double MONSTER_TRANSITION_THRESHOLD = 50.0;
        /// <summary>
        /// UpdateMovement deactivates a scrolling static monster once its X drops below the
        /// negative of this value, that is once it has scrolled that far past the left edge.
        /// </summary>
        public static readonly double MONSTER_SPAWN_X_OFFSCREEN = 157.0;
        /// <summary>
        /// GetMinRangedX adds this to the first target's AttackX; for example, a target at 250
        /// gives a standing point of 650 unless the formation's right bound is further right.
        /// </summary>
        public static readonly int MIN_RANGED_DISTANCE = 400;					//Minimum X distance a monster has to stand around and snipe at formation
        /// <summary>
        /// GetCurrentSpeed replaces every other speed with this value, times the area scale and the
        /// clamped spawn_speed_mod, while the monster is still transitioning in.
        /// </summary>
        public static readonly double BaseSpawnSpeed = 200.0;					//Speed of a monster while it transitions in from the screen edge
        /// <summary>
        /// A global multiplier applied to the value GetCurrentSpeed returns, shared by every
        /// monster because it is static.
        /// </summary>
        public static float ADMIN_SPEED_OVERRIDE = 1f;
        /// <summary>
        /// Activate draws each monster's RandomMeleeOffset from minus to plus this value, so melee
        /// attackers spread out in X in front of their target instead of stacking on one point.
        /// </summary>
        public static int RandomMeleeOffsetRange = 20;
        private static ObjectPool<Drawable> bloodPool = new ObjectPool<Drawable>();
        private static ObjectPool<VisualEffects.FlashEffect> additionalFlashPool = new ObjectPool<VisualEffects.FlashEffect>();
        /// <summary>
        /// A single static timer group schedules FlashComplete for every monster, so a flash is
        /// cleared 0.05 s after FlashMonster regardless of which monster started it.
        /// </summary>
        private static TimerGroup flashTimers = new TimerGroup();
        /// <summary>
        /// Holds delayed popups scheduled by PopCustomDamageText when it is given a positive delay.
        /// </summary>
        private static TimerGroup customDamageDelayTimers = new TimerGroup();
        private static ObjectPool<MonsterAdditionalGraphicLayer> additionalLayerPool = new ObjectPool<MonsterAdditionalGraphicLayer>();
        private static ObjectPool<VisualEffects.MeleeHit> meleeHitPool = new ObjectPool<VisualEffects.MeleeHit>();
        /// <summary>
        /// A ready-made yellow popup style that callers can pass to DamageMonster as customPopup.
        /// </summary>
        public static readonly CustomDamagePopup CritPopup = new CustomDamagePopup() { Color = Color.yellow };
        /// <summary>
        /// The monster's current route. SetTarget and UpdateSpawnPosition rebuild it,
        /// UpdateMovement advances it, and its Complete flag drives the idle and walk switching.
        /// </summary>
        private GameUtils.Path movePath = new GameUtils.Path();
        private MonsterTagDisplay tagDisplay = new MonsterTagDisplay();
        private Drawable monsterGraphic = new Drawable();
        /// <summary>
        /// Set by Activate and cleared by Deactivate or a true kill; while it is false, Update only
        /// continues a push-back move and then returns early.
        /// </summary>
        private bool active;
        /// <summary>
        /// Invoked from DoDeathFinishedActions; the bool is false when the monster only fell to an
        /// undead state and will respawn.
        /// </summary>
        public Action<Monster, LastHitInfo, bool> OnKilled;
        public Action<Monster> OnClicked;
        public Action<Monster> OnDoneTransitioning;
        private MonsterDef monsterDef;
        /// <summary>
        /// The highest "order" value accepted so far by CheckEventOrder; Activate and Deactivate
        /// reset it to -1 so that the first ordered event of a life always passes.
        /// </summary>
        private int eventOrder = -1;
        /// <summary>
        /// SetGraphicScale multiplies ScaleX by this, so the sprite is drawn mirrored horizontally
        /// at every scale.
        /// </summary>
        private float mirrorScale = -1;
        /// <summary>
        /// Once HitCount passes this value, a hit no longer interrupts shooting, and the monster
        /// keeps creeping forward while in its hit animation instead of standing still.
        /// </summary>
        private int StunsAllowed = 25;
        /// <summary>
        /// Multiplies elapsed time when Update counts down the attack cooldown;
        /// UpdateAttackTimerMult sets it from the monster_attack_speed_mod chain.
        /// </summary>
        private double attackTimerMultiplier = 1.0;
        /// <summary>
        /// The movement multiplier that GetCurrentSpeed applies to the def speed;
        /// UpdateBaseMoveSpeed rebuilds it from the farthest-monster slow and the monster_speed_mod
        /// chain.
        /// </summary>
        private double baseSpeedMultiplier = 1.0;
        /// <summary>
        /// When set, it replaces the def speed and the base multiplier in GetCurrentSpeed.
        /// SetTarget stores whatever it is given, so a later SetTarget without a value clears it.
        /// </summary>
        private float? tempMoveSpeed;
        /// <summary>
        /// For armor-based health ranges, armorTotal is the number of shield chunks set in
        /// InitHealthBar, and armorLeft counts the chunks not yet broken by DamageMonster.
        /// </summary>
        private int armorTotal;
        private int armorLeft;
        /// <summary>
        /// Index into monsterDef.HealthRanges. It starts at 0 on Activate, NextHealthRange advances
        /// it, and the kill shortcuts jump it to the last range.
        /// </summary>
        int currentHealthRangeIndex;
        public int CurrentHealthRangeIndex { get { return currentHealthRangeIndex; } }
        public bool IsInDefaultHealthRange { get { return currentHealthRangeIndex == monsterDef.DefaultHealthRangeIndex; } }
        /// <summary>
        /// A monster can only die in its last range; reaching zero health in an earlier range moves
        /// it to the next range instead.
        /// </summary>
        public bool IsInFinalHealthRange { get { return currentHealthRangeIndex == monsterDef.HealthRanges.Count - 1; } }
        public MonsterDef.HealthRange CurrentHealthRange { get { return monsterDef.HealthRanges[currentHealthRangeIndex]; } }
        public MonsterDef.HealthRange DefaultHealthRange { get { return monsterDef.DefaultHealthRange; } }
        private double maxHealth;
        public double MaxHealth { get { return maxHealth; } }
        private double health;
        public double Health { get { return health; } }
        private MonsterHealthBar healthBar;
        /// <summary>
        /// Tint stops for the dust particles in AddParticles, from a warm brown at spawn to white
        /// at the end of each particle's life.
        /// </summary>
        private Color[] dustColors =
            {
                new Color(.8f, .68f, .58f),
                new Color(1.0f, 0.9f, .8f),
                new Color(1.0f, 1.0f, 1.0f)
            };
        private MonsterState state;
        private Dictionary<MonsterDef.AdditionalLayer, MonsterAdditionalGraphicLayer> additionalLayers;
        /// <summary>
        /// Killed moves Alive to Dying, and DoDeathFinishedActions moves Dying to Killed;
        /// SetAliveInfo returns the monster to Alive on activation or undead respawn.
        /// </summary>
        public enum MonsterState { Alive, Dying, Killed }
        public MonsterState State { get { return state; } }
        public bool IsAlive { get { return state == MonsterState.Alive; } }
        public bool IsDying { get { return state == MonsterState.Dying; } }
        public bool IsDead { get { return state == MonsterState.Killed; } }
        /// <summary>
        /// Also true while an undead respawn countdown is running, so effects can still target a
        /// monster that lies dead but will rise again.
        /// </summary>
        public bool AvailableForEffects { get { return IsAlive || (undeadTimer != null && undeadTimer.Active); } }
        private Area parentArea;
        public Drawable MonsterGraphic { get { return monsterGraphic; } }
        public Area ParentArea { get { return parentArea; } }
        public bool Active { get { return active; } }
        public bool MovePathComplete { get { return movePath.Complete; } }
        public MonsterDef MonsterDef { get { return monsterDef; } }
        /// <summary>
        /// Taking a hit counts as not moving, even while the path is unfinished.
        /// </summary>
        public bool IsMoving { get { return movePath != null && !movePath.Complete && currentAnimationName != "hit"; } }
        private AttackTargetsHandler currentAttackTargets;
        /// <summary>
        /// Slots this monster is currently attacking, managed by the nested AttackTargetsHandler,
        /// which also tells each slot when the monster stops attacking it.
        /// </summary>
        public IEnumerable<FormationSlot> CurrentAttackTargets { get { return currentAttackTargets.Targets; } }
        private bool isInRangeOfAttackTarget;
        /// <summary>
        /// Set by UpdateAttack once the monster is close enough to its first target; it gates
        /// starting an attack and picks idle rather than walk after a hit.
        /// </summary>
        public bool IsInRangeOfAttackTarget { get { return isInRangeOfAttackTarget; } }
        private bool atMinRangedDistance;
        /// <summary>
        /// True once X is at or left of GetMinRangedX; ranged monsters stop there to shoot and
        /// power-boosting monsters start boosting there.
        /// </summary>
        public bool AtMinRangedDistance { get { return atMinRangedDistance; } }
        private bool transitioning;
        /// <summary>
        /// True from Activate until DoneTransitioning; while true, GetCurrentSpeed uses the spawn
        /// speed, PushBack is ignored and no attack target is chosen.
        /// </summary>
        public bool Transitioning { get { return transitioning; } }
        private int spawnX;
        /// <summary>
        /// The point the default walk path starts from. SetDefaultWalkTarget uses spawnY, and
        /// UpdateSpawnPosition uses the old spawnX to keep the walking progress.
        /// </summary>
        public int SpawnX { get { return spawnX; } }
        private int spawnY;
        public int SpawnY { get { return spawnY; } }
        private bool clickDamageOnly;
        /// <summary>
        /// While true, DamageMonster ignores every damage category except Click.
        /// </summary>
        public bool ClickDamageOnly { get { return clickDamageOnly; } }
        private bool invisible;
        private bool indestructible;
        public bool Indestructible { get { return indestructible; } }
        protected const int MAX_LOADED_MONSTERS = 8;
        /// <summary>
        /// Random offsets drawn on each Activate: the ranged one shifts the ranged standing point
        /// by -75 to 75, and the melee one shifts the melee approach point.
        /// </summary>
        public int RandomRangedOffset;
        public int RandomMeleeOffset;
        /// <summary>
        /// Update sets Z to ForceStaticZ when it has a value, otherwise to Y plus ZOffset, so lower
        /// monsters draw in front of higher ones.
        /// </summary>
        public float ZOffset;
        public float? ForceStaticZ;
        /// <summary>
        /// Gates scripted actions that carry an "order" value, so they happen in sequence. For
        /// example, with eventOrder 2, an action with order 3 passes and raises eventOrder to 3,
        /// while a repeat of order 2 is refused unless it sets allow_out_of_order. Passing false
        /// for updateIfAllowed only checks and does not record.
        /// </summary>
        private bool CheckEventOrder(Dictionary<string, object> action, bool updateIfAllowed)
        {
            // An action without an "order" key is always allowed and leaves eventOrder untouched.
            if (!action.ContainsKey("order"))
                return true;
            int order = SafeRead.Int(action, "order");
            bool ret = order > eventOrder || (action.ContainsKey("allow_out_of_order") && SafeRead.Bool(action, "allow_out_of_order"));
            // Math.Max keeps eventOrder from dropping when an out-of-order action with a lower
            // number is let through.
            if (ret && updateIfAllowed)
                eventOrder = Math.Max(eventOrder, order);
            return ret;
        }
        /// <summary>
        /// The waiting flags are null when the def has no such condition, true while still waiting,
        /// and false once the awaited kill or spawn has happened.
        /// </summary>
        Nullable<bool> waitingMonsterKilled;
        public Nullable<bool> WaitingMonsterKilled { get { return waitingMonsterKilled; } }
        Nullable<bool> waitingMonsterSpawned;
        public Nullable<bool> WaitingMonsterSpawned { get { return waitingMonsterSpawned; } }
        /// <summary>
        /// Nothing damages the monster while it waits on another monster's death or spawn;
        /// DamageMonster and DecreaseFavor both check this.
        /// </summary>
        public bool Attackable { get { return waitingMonsterKilled != true && waitingMonsterSpawned != true; } }
        private EffectKeyCollection effects;
        public EffectKeyCollection EffectKeys { get { return effects; } }
        MonsterTarget targetReference;
        public MonsterTarget MonsterTarget { get { return targetReference; } }
        /// <summary>
        /// True when a start-only property (click-only, invisible or indestructible) has no timer
        /// of its own; such properties end on the first damage or 0.5 s after a melee attack
        /// starts.
        /// </summary>
        private bool hasCancelableEffects;
        private SimpleTimer cancelEffectsTimer;		//Stop .5 seconds after losing slot
        /// <summary>
        /// Rule-driven effects started by StartEffects, kept with their rule entry so Deactivate
        /// can remove them or let them persist for a set time.
        /// </summary>
        private List<Pair<GameChanges.GameRules.MonsterEffect, Effect>> monsterEffects;
        public bool IsStaticMonster { get; private set; }
        public Vector2? StaticPosition { get; private set; }
        /// <summary>
        /// The setters write into the shared MonsterDef object, not into this monster.
        /// </summary>
        public Rect Footprint { get { return monsterDef.Footprint; } set { monsterDef.Footprint = value; } }
        public bool Passable { get { return monsterDef.Passable; } set { monsterDef.Passable = value; } }

        /// <summary>
        /// Converts the point to coordinates relative to this monster before testing the footprint
        /// rectangle. UpdateMovement uses this to stop another monster that stands inside an
        /// impassable footprint.
        /// </summary>
        public bool InFootprint(Vector2 pos)
        {
            Vector2 local_p = new Vector2(pos.x - X, pos.y - Y);
            return Footprint.Contains(local_p);
        }

        private bool isFarthestMonster;
        /// <summary>
        /// The setter recalculates speed only when the value actually changes, so assigning the
        /// same flag every frame costs nothing.
        /// </summary>
        public bool IsFarthestMonster
        {
            get { return isFarthestMonster; }
            set
            {
                if (value != isFarthestMonster)
                {
                    isFarthestMonster = value;
                    UpdateBaseMoveSpeed();
                }
            }
        }

        /// <summary>
        /// Rebuilds the speed multiplier from 1. The farthest monster adds
        /// farthest_monster_move_speed_reduce as a percent: a value of -30 gives 1 + (-30)/100 =
        /// 0.7, which is below 1 and shows the slowed overlay. The result is then passed through
        /// the monster_speed_mod chain as its starting value.
        /// </summary>
        public void UpdateBaseMoveSpeed()
        {
            baseSpeedMultiplier = 1.0;
            if (isFarthestMonster)
            {
                double farthestSlowAmount = 1.0 + effects.GetEffectKeyValue("farthest_monster_move_speed_reduce", null, 0, EffectKeyCombineMode.Additive,
                new EffectKeyQueryParams(parentArea.GameController)) / 100.0;
                baseSpeedMultiplier *= farthestSlowAmount;
                if (baseSpeedMultiplier < 1.0)
                    ShowSlowedAnimation();				
            }
            else
            {
                HideSlowedAnimation();
            }

            // The chain starts from the farthest-adjusted value, so monster_speed_mod stacks on
            // top of the farthest-monster slow rather than replacing it.
            baseSpeedMultiplier = effects.GetEffectChainValue("monster_speed_mod", baseSpeedMultiplier,
                new EffectKeyQueryParams(controller));
        }

        /// <summary>
        /// A nesting counter: two Pause calls followed by one Resume still leave the monster
        /// paused, and the animation stops only on the first pause and resumes only when the last
        /// one is released.
        /// </summary>
        protected int pauseCount = 0;
        public int PauseCount { get { return pauseCount; } }
        public void Pause()
        {
            pauseCount++;
            if (pauseCount == 1)
                StopAnimation();
        }

        public void Resume()
        {
            // The guard keeps the count from going negative, so an extra Resume cannot cancel a
            // later Pause.
            if (pauseCount > 0)
            {
                pauseCount--;
                if (pauseCount == 0)
                    ResumeAnimation();
            }
        }

        public bool Paused { get { return pauseCount > 0; } }

        private CrusadersGameController controller;

        private VisualEffects.ParticleSystem particles;
        /// <summary>
        /// Hooks the animation-completed handler once for the life of the object. Pooled reuse only
        /// goes through Activate and Deactivate, so the hook is never added twice.
        /// </summary>
        public Monster(CrusadersGameController controller)
        {
            currentAttackTargets = new AttackTargetsHandler(this);
            this.controller = controller;
            this.effects = new EffectKeyCollection(controller.ActiveCampaignData, this);
            this.SetGameObjectName("Monster Container");
            this.monsterGraphic.SetGameObjectName("Monster Graphic");
            monsterGraphic.AnimationCompleted += CurrentAnimationCompleted;
            // UseSkeletalScaleXFakeFlip is set on the graphic, and SetGraphicScale mirrors it
            // through a negative ScaleX.
            monsterGraphic.UseSkeletalScaleXFakeFlip = true;
        }

        /// <summary>
        /// Builds the dust particle system on the first call and reuses it afterwards; later calls
        /// only reattach and restart it. It adds the particle layer to the area's monster layer, so
        /// it needs Activate to have set parentArea first.
        /// </summary>
        public void AddParticles()
        {
            if (particles == null)
            {
                particles = new VisualEffects.ParticleSystem();
                particles.SetParticleGraphic("circle_16");
                particles.SpawnRate = 25;
                particles.SpawnShape = VisualEffects.ParticleSystem.GetRadiusSpawnShape(10, 1, 1);
                particles.InitialVelocity = new Vector2(-10, -25);
                particles.VelocityJitter = new Vector2(10, 10);
                particles.TimeToLive = 0.85f;
                // Scale keys grow each particle from 0.1 to 2 over its life, alpha peaks at 0.075
                // at 15% of its life and fades to 0, and the tint follows dustColors.
                particles.ScaleLerp.Add(new Vector2(0.1f, 0.1f), 0.0f);
                particles.ScaleLerp.Add(new Vector2(1.0f, 1.0f), 0.25f);
                particles.ScaleLerp.Add(new Vector2(2.0f, 2.0f), 1.0f);
                particles.AlphaLerp.Add(0f, 0.0f);
                particles.AlphaLerp.Add(0.075f, 0.15f);
                particles.AlphaLerp.Add(0f, 1f);
                particles.TintLerp.Add(dustColors[0], 0.0f);
                particles.TintLerp.Add(dustColors[1], 0.25f);
                particles.TintLerp.Add(dustColors[2], 1.0f);
                particles.RemoveDrawablesWhenDone = false;
                particles.Y = 0.0f;
            }
            
            // Reattached on every call, because SetAnimation deactivates the particles whenever
            // the monster leaves walking.
            parentArea.GetMonsterLayer().addChild(particles.ParticleLayer);
            addChild(particles);
            particles.Activate(0);
        }

        /// <summary>
        /// The graphic's bounds converted to global coordinates, so callers can hit-test clicks in
        /// screen space.
        /// </summary>
        public Rect ClickRect { get { return LocalRectToGlobal(monsterGraphic.GetBounds()); } }

        public void MonsterClicked(Drawable e)
        {
			// Clicks are dropped while the game controller is paused, so OnClicked never fires
			// then.
			if (controller.Paused) {
				return;
			}
			
            if (OnClicked != null)
                OnClicked(this);
        }

        /// <summary>
        /// pushBack shoves the graphic right on a killing blow, and scaleTween times the end of the
        /// hit reaction.
        /// </summary>
        private SimpleTween pushBack = new SimpleTween();
        private SimpleTween scaleTween = new SimpleTween();
        private SimpleTween wobbleWalkTween = new SimpleTween();
        private VisualEffects.FlashEffect effect = new VisualEffects.FlashEffect();
        private QueuedDamageHelper queuedDamageHelper = new QueuedDamageHelper();
        private TweenGroup fadeHealthBarTweens = new TweenGroup();
        /// <summary>
        /// Counts hit reactions this life. SetAliveInfo resets it, and it is compared against
        /// StunsAllowed in SetAnimation and UpdateMovement.
        /// </summary>
        private int HitCount;
        /// <summary>
        /// Ensures the killing-blow extras (push back, splatter, extra blood) play only once per
        /// life; SetAliveInfo resets it.
        /// </summary>
        private bool killingBlowHit;
        private Dictionary<MonsterDef.AdditionalLayer, VisualEffects.FlashEffect> additionalLayerFlashes;

        /// <summary>
        /// Plays the visual reaction to a hit; it does not change health. The damage argument only
        /// predicts whether this hit will be lethal: for example, health 50 with damage 60 counts
        /// as a killing blow.
        /// </summary>
        public void DoMonsterHitEffect(double damage = 0)
        {
            if (indestructible)
                return;
            scaleTween.Stop();
            HitCount++;
            // The tween runs from 1 to 1 over 0.1 s, so the scale stays at monsterScale; it acts
            // as a short timer whose finish callback settles the hit.
            scaleTween.Init(delegate(float t)
                {
                    SetGraphicScale(monsterScale * t);
                },  SimpleTween.EaseLinear, 1.0f, 1.0f, .1f, false);
            scaleTween.OnFinish = MonsterHitEffectScaleFinished;
            bool willKillViaDamage = (health - damage) <= 0;
            // With HitStuns, the hit animation interrupts anything except a melee swing in
            // progress, but a lethal hit or a ranged monster still gets it.
            if (monsterDef.HitStuns)
                if (!Attacking || willKillViaDamage || monsterDef.IsRanged)
                    SetAnimation("hit", false);
            FlashMonster();

            // On the first lethal hit, a non-static monster is pushed 20 px right over 0.1 s, a
            // splatter is placed 60 px right of it, and two extra Bleed calls make three drops in
            // total with the one below.
            if (willKillViaDamage && !killingBlowHit)
            {
                if (!IsStaticMonster)
                {
                    pushBack.Init(delegate(float t)
                    {
                        X = t;
                    }, SimpleTween.QuadEaseOut, X, X + 20, .1f, false);
                }
                parentArea.AddBloodSplatter((int)X + 60, (int)Y);
                Bleed();
                Bleed();
                killingBlowHit = true;
            }
            Bleed();
        }
        public bool Attacking { get { return currentAnimationName == "attack" || currentAnimationName == "shoot"; } }

        /// <summary>
        /// Spawns one pooled blood animation beside the monster in its parent container. Without a
        /// parent there is nowhere to add it, and the user's blood option can turn it off.
        /// </summary>
        public void Bleed()
        {
            if (parent == null || UserOptions.DisableBlood)
                return;
            int[] anims =
                {
                    434, 435, 436, 437
                };
            Drawable blood = bloodPool.GetNextObject();
            // Picks one of the four listed graphics at random, using an index from 0 to Length -
            // 1.
            blood.LoadFromGraphicID(anims[Utils.GetRandom(0, anims.Length - 1)]);
            blood.gotoAndPlay(0, Drawable.PlayMode.Forwards);
            blood.StopAtEnd = true;
            // The clip removes itself and returns to the pool when its animation ends, so nothing
            // else has to track it.
            blood.AnimationCompleted = delegate(Drawable finishedBlood)
                {
                    finishedBlood.RemoveFromParent();
                    bloodPool.ReturnObject(finishedBlood);
                };
            parent.addChild(blood);
            // Placed 60 to 80 px above the monster's origin and 50 px to its right.
            blood.Y = Y + Utils.GetRandom(-80, -60);
            blood.X = X + 50;
        }
        /// <summary>
        /// Runs when the 0.1 s hit tween ends: it stops the push back and completes a kill that
        /// DamageMonster deferred because the hit animation was playing. Killed returns at once for
        /// a monster that is no longer alive, so the repeat calls from the animation-completed path
        /// are harmless.
        /// </summary>
        public void MonsterHitEffectScaleFinished()
        {
            pushBack.Stop();
            if (health <= 0 && IsInFinalHealthRange)
            {
                Killed(this.lastAttackedByHero);
            }
            SetGraphicScale();
        }
        /// <summary>
        /// Fakes a walk cycle for single-frame walk sprites by rocking the graphic through a full
        /// sine wave of plus or minus 5 degrees every 0.3 s. It re-arms itself on finish and stops
        /// re-arming once the animation is no longer "walk".
        /// </summary>
        public void WobbleWalk()
        {
            if (wobbleWalkTween.Active)
                return;
            if (currentAnimationName != "walk")
                return;
            wobbleWalkTween.Init(delegate(float t)
            {
                monsterGraphic.rotation = (float)Math.Sin(t) * 5;
            }, SimpleTween.EaseLinear, 0, (float)Math.PI * 2.0f, .3f, false);
            wobbleWalkTween.OnFinish = delegate()
                {
                    WobbleWalk();
                };
        }
        
		/// <summary>
		/// Adds the shared flash effect to the main graphic and a pooled flash to each additional
		/// layer that has none yet, then clears them all after 0.05 s. The user's flashing-effects
		/// option skips it entirely.
		/// </summary>
		public void FlashMonster() {
			if (UserOptions.DisableFlashingEffects)
				return;
			
			monsterGraphic.AddLiveEffect(effect);
			if (additionalLayers != null)
			{
				if (additionalLayerFlashes == null)
					additionalLayerFlashes = new Dictionary<MonsterDef.AdditionalLayer, VisualEffects.FlashEffect>();
				foreach (MonsterDef.AdditionalLayer layerDef in additionalLayers.Keys)
				{
					if (!additionalLayerFlashes.ContainsKey(layerDef))
					{
						VisualEffects.FlashEffect flash = additionalFlashPool.GetNextObject();
						additionalLayers[layerDef].AddLiveEffect(flash);
						additionalLayerFlashes.Add(layerDef, flash);
					}
				}
			}
			flashTimers.AddNew(0.05f, FlashComplete);
		}
        
		/// <summary>
		/// Every pooled layer flash goes back to the pool, even when its layer was removed in the
		/// meantime. Afterwards the dictionary is empty, so the next FlashMonster gives each layer
		/// a fresh flash.
		/// </summary>
		protected void FlashComplete()
        {
            monsterGraphic.RemoveLiveEffect(effect);
			if (additionalLayerFlashes != null && additionalLayers != null)
			{
				foreach (MonsterDef.AdditionalLayer additionalLayer in additionalLayerFlashes.Keys)
				{
					if (additionalLayers.ContainsKey(additionalLayer))
						additionalLayers[additionalLayer].RemoveLiveEffect(additionalLayerFlashes[additionalLayer]);
					additionalFlashPool.ReturnObject(additionalLayerFlashes[additionalLayer]);
				}
				additionalLayerFlashes.Clear();
			}
        }

        public void HitEffectComplete(Drawable monsterGraphic)
        {
        }

        private static ObjectPool<PopText> missedTextPool = new ObjectPool<PopText>();
        /// <summary>
        /// Formats the number with FormatBigNumber and forwards it.
        /// </summary>
        public VisualEffects.DamageText PopCustomDamageText(double dmg, Color color, int? customGraphicId, float delay = 0)
        {
            return PopCustomDamageText(dmg, Utils.FormatBigNumber(dmg, true), color, customGraphicId, delay);
        }

        /// <summary>
        /// Text-only popups pass 0 as the damage amount.
        /// </summary>
        public VisualEffects.DamageText PopCustomDamageText(string text, Color color, int? customGraphicId, float delay = 0)
        {
            return PopCustomDamageText(0, text, color, customGraphicId, delay);
        }

        /// <summary>
        /// With a positive delay, the popup is scheduled on the static timer group and null is
        /// returned, so callers get no popup object back. The delayed call uses the default delay
        /// of 0 and pops at once.
        /// </summary>
        public VisualEffects.DamageText PopCustomDamageText(double damageAmount, String text, Color color, int? customGraphicId, float delay = 0)
        {
            if (delay <= 0)
            {
                VisualEffects.DamageText tmpDamageText = parentArea.damageTextPool.GetNextObject();
                tmpDamageText.Play(damageAmount, text, color, (int)X, (int)Y, () => DamageTextComplete(tmpDamageText), controller.GameScreen.CharacterLayer, this, customGraphicId);
                // Z one unit past Y places the text just in front of this monster.
                tmpDamageText.Clip.Z = Y + 1;
                return tmpDamageText;
            }
            else
            {
                customDamageDelayTimers.AddNew(delay,
                            () => PopCustomDamageText(damageAmount, text, color, customGraphicId));
                return null;
            }
        }
        
		VisualEffects.DamageText clickDamageText;
        VisualEffects.DamageText heroDamageText;
        public enum MonsterDamageCategory { Click, DPS, Other }
        /// <summary>
        /// Merges hits that arrive in quick succession into one running popup per category. Click
        /// damage has its own, while DPS and Other share heroDamageText. The completion callback
        /// returns the popup to the pool and clears the field, so the next hit starts a fresh
        /// popup.
        /// </summary>
        public VisualEffects.DamageText PopDamageText(double dmg, MonsterDamageCategory dmgType)
        {
            switch (dmgType)
            {
                case MonsterDamageCategory.Click:
                    if (clickDamageText == null)
                    {
                        clickDamageText = parentArea.damageTextPool.GetNextObject();
                        clickDamageText.Play(dmg, Color.red, (int)X, (int)Y, () => { DamageTextComplete(clickDamageText); clickDamageText = null; }, parent, this);
                        clickDamageText.Clip.Z = Y + 1;
                    }
                    else
                    {
                        clickDamageText.AddDamage(dmg);
                    }
                    return clickDamageText;
                default:
                    if (heroDamageText == null)
                    {
                        heroDamageText = parentArea.damageTextPool.GetNextObject();
                        heroDamageText.Play(dmg, Color.red, (int)X, (int)Y, () => { DamageTextComplete(heroDamageText); heroDamageText = null; }, parent, this);
                        heroDamageText.Clip.Z = Y + 1;
                    }
                    else
                    {
                        heroDamageText.AddDamage(dmg);
                    }
                    return heroDamageText;
            }
        }

        /// <summary>
        /// Returns a finished popup to the area's shared pool.
        /// </summary>
        public void DamageTextComplete(VisualEffects.DamageText damageText)
        {
            parentArea.damageTextPool.ReturnObject(damageText);
        }

        /// <summary>
        /// Seconds spent alive with positive health, counted in Update while the monster is active
        /// and not paused; Activate resets it.
        /// </summary>
        float timeAlive;
        public float TimeAlive { get { return timeAlive; } }
        bool timeAliveDebug = false;
        Drawable timeAliveText;
        /// <summary>
        /// Debug display: creates a text label 100 px above the monster on first use and rewrites
        /// it with the current time alive.
        /// </summary>
        public void UpdateTimeAlive()
        {
            if (timeAliveText == null)
            {
                timeAliveText = new Drawable();
                addChild(timeAliveText);
                timeAliveText.Y = -100;
            }
            timeAliveText.SetText("Alive - " + timeAlive, "Verdana12", "left");
        }

        SimpleTimer removeInvisibleTimer;
        SimpleTimer removeIndestructibleTimer;

        MonsterGenerator monsterGenerator;
        public MonsterGenerator MonsterGenerator { get { return monsterGenerator; } }

        /// <summary>
        /// Prepares a pooled monster for a new life. monsterDef and parentArea are assigned before
        /// anything that reads them: the graphic, health ranges and health bar all depend on the
        /// def. Callbacks and event subscriptions added here are removed again in Deactivate, so
        /// each Activate must be paired with a Deactivate before the object is reused.
        /// </summary>
        public void Activate(Area parentArea, MonsterGenerator monsterGenerator, MonsterDef monsterDef, int spawnX, int spawnY)
        {
            Visible = true;
            ZOffset = 0.0f;
            ForceStaticZ = null;
            OnDeactivate = null;
            this.parentArea = parentArea;
            this.monsterGenerator = monsterGenerator;
            this.monsterDef = monsterDef;
            // Click-only comes either from a permanent def flag or from a start-only flag that
            // CancelAtStartOnlyProperties clears later.
            clickDamageOnly = monsterDef.ClickDamageOnly || monsterDef.StartClickDamageOnly;
            invisible = monsterDef.StartInvisible;
            SetPosition(spawnX, spawnY);
            currentHealthRangeIndex = 0;
            hasAlreadySwitchedToStatic = false;
            this.IsStaticMonster = monsterDef.StaticMonster;
            this.StaticPosition = monsterDef.StaticPosition;
            specialHandlerOverrides = null;


            // A special attack handler is configured in the data of the attack's first frame
            // sequence. The override handler for each type name is built once by reflection
            // through a constructor that takes the game controller, and it is stored in a static
            // dictionary shared by all monsters.
            if (monsterDef.Attack != null && monsterDef.Attack.AnimationInfo.AttackFrameSequences[0].AllData.ContainsKey("special_attack_handler"))
            {
                var handler = SafeRead.DictStrObj(MonsterDef.Attack.AnimationInfo.AttackFrameSequences[0].AllData, "special_attack_handler");

                if (handler.ContainsKey("type"))
                {
                    string type = SafeRead.GetString(handler, "type");
                    if (!handlersForOverrides.ContainsKey(type) && MonsterSpecialAttackTypes.ContainsKey(type))
                    {
                        handlersForOverrides.Add(type, (IMonsterOverrides)MonsterSpecialAttackTypes[type].GetConstructor(new System.Type[] {typeof(CrusadersGameController)}).Invoke(new object[] {controller}));
                    }
                    AddSpecialOverride(type);
                }
            }

            // Special abilities work the same way for overrides. In addition, each monster gets
            // its own pooled ability handler, which is set up with this monster and activated
            // later in StartLive.
            if (monsterDef.SpecialAbility != null && monsterDef.SpecialAbility.ContainsKey("type"))
            {
                string type = SafeRead.GetString(monsterDef.SpecialAbility, "type");
                if (!handlersForOverrides.ContainsKey(type) && MonsterSpecialAbilityTypes.ContainsKey(type))
                {
                    handlersForOverrides.Add(type, (IMonsterOverrides)MonsterSpecialAbilityTypes[type].GetConstructor(new System.Type[] {typeof(CrusadersGameController)}).Invoke(new object[] {controller}));
                }
                AddSpecialOverride(type);

                specialAbilityHandler = GetNewSpecialAbilityHandler(type);
                specialAbilityHandler.Setup(this);
            }

            indestructible = monsterDef.Indestructible || monsterDef.StartIndestructible;
            this.spawnX = spawnX;
            this.spawnY = spawnY;
            // Marks start-only properties that have no timer of their own, so
            // CancelAtStartOnlyProperties will end them on the first damage or shortly after the
            // first melee attack.
            if (monsterDef.StartClickDamageOnly ||
                ((monsterDef.StartInvisible && !monsterDef.RemoveInvisibleTimer.HasValue) ||
                (monsterDef.StartIndestructible && !monsterDef.RemoveIndestructibleTimer.HasValue)))
                hasCancelableEffects = true;
            // Timed invisibility: the reused timer calls RemoveInvisibility once the def's delay
            // has passed.
            if (monsterDef.StartInvisible && monsterDef.RemoveInvisibleTimer.HasValue)
            {
                if (removeInvisibleTimer == null)
                    removeInvisibleTimer = new SimpleTimer();
                removeInvisibleTimer.Start((float)monsterDef.RemoveInvisibleTimer.Value, RemoveInvisibility);
            }
            // Starts whenever the monster is indestructible for either reason and the def gives a
            // removal time.
            if (indestructible && monsterDef.RemoveIndestructibleTimer.HasValue)
            {
                if (removeIndestructibleTimer == null)
                    removeIndestructibleTimer = new SimpleTimer();
                removeIndestructibleTimer.Start((float)monsterDef.RemoveIndestructibleTimer.Value, RemoveIndestructibility);
            }
            // Resets the event order so that ordered actions from a previous life do not block
            // this one.
            eventOrder = -1;
            SetGraphic();

            // Detaches the previous life's target object before a new one is made further down, so
            // stale references no longer point at this monster.
            if (targetReference != null)
                targetReference.ClearTargetMonster();

            // Waiting on another monster's death or spawn starts as true and is cleared by the
            // dispatcher handlers; Deactivate unsubscribes both.
            waitingMonsterKilled = null;
            if (monsterDef.WaitForMonsterDeath != null)
            {
                waitingMonsterKilled = true;
                controller.ActiveCampaignData.EventDispatcher.MonsterKilled += CheckWaitingMonsterKilled;
            }
            waitingMonsterSpawned = null;
            if (monsterDef.WaitForMonsterSpawn != null)
            {
                waitingMonsterSpawned = true;
                controller.ActiveCampaignData.EventDispatcher.MonsterSpawned += CheckWaitingMonsterSpawned;
            }

            // Monsters with a favor range lose favor whenever any monster is killed.
            if (monsterDef.KillsDecreaseFavor != null)
            {
                controller.ActiveCampaignData.EventDispatcher.MonsterKilled += MonsterKilledDecreasesFavor;
            }

            // SetAliveInfo creates or reuses the health bar, and it is attached here only if the
            // monster starts visible; RemoveInvisibility attaches it later otherwise.
            SetAliveInfo();
            if (invisible)
                removeChild(healthBar);
            else
                addChild(healthBar);
            // Per-life state is cleared here because pooled monsters keep their old field values
            // between uses.
            healTimer.Stop();
            attackTimerMultiplier = 1.0;
            transitioning = true;
            inPushBack = false;
            stunned = false;
            additionalMonsterScale = 1.0f;
            backgroundMoveAccum = 0f;
            // A fresh target reference shares the queued-damage helper, whose queue SetAliveInfo
            // has just cleared.
            targetReference = new MonsterTarget(this, queuedDamageHelper);
            targetReference.UpdatePosition();
            RandomRangedOffset = Utils.GetRandom(-75, 75);
		    RandomMeleeOffset = Utils.GetRandom(-RandomMeleeOffsetRange, RandomMeleeOffsetRange);
            active = true;
            HideSlowedAnimation();
            RemoveOverlayGraphic(stunnedDef, false);
            // These subscriptions are removed in Deactivate; a second Activate without a
            // Deactivate in between would attach them twice.
            effects.EffectKeyAdded += CheckEffectAddedForOverlay;
            effects.EffectKeyRemoved += CheckEffectRemovedForOverlay;
            // Parenting the monster's effect keys to the area's keys lets area-wide effects reach
            // this monster through the IncludeParents queries used throughout.
            effects.Parent = controller.Area.EffectKeys;
            effects.AddCallback("monster_scale_increase", MonsterScaleEffectCallback);
            effects.AddCallback("monster_dynamic_health_mod", MonsterHealthChangedDynamic);
            effects.AddCallback("monster_speed_mod", MonsterSpeedEffectCallback);
            effects.AddCallback("monster_attack_speed_mod", MonsterAttackSpeedEffectCallback);
            effects.EffectKeyAmountChanged += EffectKeyAmountChanged;
            // Runs the callbacks just registered against keys that are already present, so scale,
            // max health, speed and attack speed reflect them from the start.
            effects.FireCallbacksForAllLocalEffectKeys();
            timeAlive = 0;
            if (timeAliveDebug)
                UpdateTimeAlive();
            // Effects this monster spreads to others are registered with the area and listed so
            // Deactivate can remove them again.
            foreach (AdditionalMonsterEffects addy in monsterDef.GetOtherMonsterEffects())
            {
                otherMonsterEffects.Add(addy);
                parentArea.AddAdditionalMonsterEffects(this, addy);
            }
            activeDots.Clear();
            StartLive();

            // Effects the def places on the monster itself are owned by this monster and removed
            // when they finish.
            if (monsterDef.MonsterEffects != null)
            {
                foreach (EffectDef effect in monsterDef.MonsterEffects)
                {
                    Effect monsterEffect =
                        new Effect(controller, new SimpleEffectSource("monster_effects Property"),
                                   effect, this);
                    monsterEffect.RemoveOnFinish();
                    monsterEffect.CheckRequirementsAndApply();
                }
            }
            
            // Def overlays go through AddOverlayGraphic, so they share the reference-counted
            // overlay list with effect overlays.
            if (monsterDef.DefaultOverlays != null)
            {
                foreach (MonsterDef.DefaultOverlay overlay in monsterDef.DefaultOverlays)
                {
                    AddOverlayGraphic(GraphicFactory.Instance.GetGraphicDefByID(overlay.Graphic), overlay.IsBottom, overlay.Scale, overlay.XOffset, overlay.YOffset);
                }
            }
            DebugFootprint();
        }

        /// <summary>
        /// Appends this type's overrides to a singly linked chain through NextOverrides. For
        /// example, an attack override followed by an ability override makes the attack one the
        /// head and the ability one its NextOverrides.
        /// </summary>
        private void AddSpecialOverride(string type)
        {
            MonsterSpecialHandlerOverrides overridesClone = handlersForOverrides[type].GetOverrides(this, controller);
            if (specialHandlerOverrides == null)
            {
                specialHandlerOverrides = overridesClone;
            }
            else
            {
                MonsterSpecialHandlerOverrides lastOverrides = specialHandlerOverrides;
                while (lastOverrides.NextOverrides != null)
                {
                    lastOverrides = lastOverrides.NextOverrides;
                }
                lastOverrides.NextOverrides = overridesClone;
            }   
        }
        
        public void DebugFootprint()
        {
        }


        /// <summary>
        /// Offsets the graphic inside the monster container without moving the monster itself.
        /// </summary>
        public void UpdateMonsterGraphicOffset(float offsetX, float offsetY)
        {
            monsterGraphic.X = offsetX;
            monsterGraphic.Y = offsetY;
        }

        /// <summary>
        /// Starts or restarts live behaviour, both after Activate and after an undead respawn. It
        /// stops the undead countdown, reapplies scale and speed, recentres the graphic, idles
        /// static monsters, activates the special ability and removes the undead overlay.
        /// </summary>
        void StartLive()
        {
            if (undeadTimer != null)
                undeadTimer.Stop();
            UpdateScale();
            UpdateBaseMoveSpeed();
            UpdateMonsterGraphicOffset(0, 0);

            if (IsStaticMonster)
            {
                SetAnimation("idle");
            }
            if (specialAbilityHandler != null)
            {
                specialAbilityHandler.Activate(monsterDef.SpecialAbility);
            }


            RemoveUndeadOverlay();
        }

        /// <summary>
        /// Only Normal ranges pass through the monster_dynamic_health_mod chain; hits-based,
        /// armor-based and favor ranges use the range's raw maximum, because their bars count hits,
        /// chunks or favor.
        /// </summary>
        double CalculateMaxHealth()
        {
            if (CurrentHealthRange.HealthType == MonsterDef.MonsterHealthType.Normal)
                return effects.GetEffectChainValue("monster_dynamic_health_mod", CurrentHealthRange.MaxHealth,
                new EffectKeyQueryParams(controller));
            return CurrentHealthRange.MaxHealth;           
        }

        private void MonsterHealthChangedDynamic(EffectKeyCollection.EventCallbackType type, string key, EffectKeyCollection collection)
        {
            RecalculateMaxHealth();
        }


        /// <summary>
        /// Shifts current health by the same absolute amount as the maximum, with a floor of 1. For
        /// example, max 100 and health 40 with a new max of 150 gives 90; a new max of 50 gives
        /// max(1, -10) = 1, so the change never kills.
        /// </summary>
        private void RecalculateMaxHealth()
        {
            double newMaxHealth = CalculateMaxHealth();
            double diff = newMaxHealth - maxHealth;
            if (diff != 0)
            {
                maxHealth = newMaxHealth;
                health = Math.Max(1, health + diff);
                healthBar.SetMaxHealth(maxHealth, health);
                healthBar.PulseHealthBar();
            }
        }

        /// <summary>
        /// Resets per-life state for both Activate and undead respawn. Max health is computed
        /// before InitHealthBar because the bar is initialised with the current health, and the tag
        /// display is sized from the bar's width afterwards.
        /// </summary>
        void SetAliveInfo()
        {
            movePath.Clear();
            maxHealth = CalculateMaxHealth();
            health = maxHealth;
            InitHealthBar(false);
            addChild(tagDisplay);
            tagDisplay.Init(monsterDef.Tags, (int)healthBar.BarWidth);
            tagDisplay.Alpha = 0;
            this.monsterGraphic.Events.MouseEnter += (Drawable e) => FadeTag(true);
            this.monsterGraphic.Events.MouseExit += (Drawable e) => FadeTag(false);
            this.monsterGraphic.Events.MouseEnter += (Drawable e) => BringToFront(true);
            this.monsterGraphic.Events.MouseExit += (Drawable e) => BringToFront(false);
            // Walks toward x = -100 on the spawn line until a target is chosen.
            SetDefaultWalkTarget();
            // Clearing the targets also tells each slot this monster no longer attacks it.
            currentAttackTargets.Clear();
            isInRangeOfAttackTarget = false;
            atMinRangedDistance = false;
            isPowerBoosting = false;
            killingBlowHit = false;
            state = MonsterState.Alive;
            if (powerBoostGraphic != null)
            {
                removeChild(powerBoostGraphic);
                powerBoostGraphic.gotoAndStop(0);
            }
            totalDamageTaken = 0;
            bossPowerScale = 1.0f;
            bossPowerMultiplier = 1.0;
            HitCount = 0;
            pauseCount = 0;
            queuedDamageHelper.ClearQueuedDamage();
            if (lastAttackIdEffectOnHero != null)
                lastAttackIdEffectOnHero.Clear();
            currentAttackId = 0;
        }

        /// <summary>
        /// With fadeOldBar, the current bar slides 40 px down and fades out over 1.2 s before
        /// returning to the pool, and a new bar takes its place at the same child index. Without
        /// it, an existing bar is reused. A bar that had no parent is not attached here; the caller
        /// attaches it.
        /// </summary>
        void InitHealthBar(bool fadeOldBar)
        {
            int? oldBarChildIndex = null;
            bool wasHealthBar = (healthBar != null && healthBar.HasParent);
            if (fadeOldBar && healthBar != null)
            {
                healthBar.HideName();
                oldBarChildIndex = getChildIndex(healthBar);
                float baseY = healthBar.Y;
                MonsterHealthBar fadeBar = healthBar;
                fadeHealthBarTweens.AddNew(delegate(float v)
                        {
                            fadeBar.Y = baseY + v * 40;
                            fadeBar.Alpha = 1 - v;
                        }, delegate()
                        {
                            healthBarPool.ReturnObject(fadeBar);
                            fadeBar.RemoveFromParent();
                        }, SimpleTween.QuadEaseOut, 0, 1, 1.2f, false);
                healthBar = null;
            }
            if (healthBar == null)
            {
                healthBar = healthBarPool.GetNextObject();
                if (wasHealthBar)
                {
                    if (oldBarChildIndex != null)
                        addChildAt(healthBar, oldBarChildIndex.Value);
                    else
                        addChild(healthBar);
                }
            }
            healthBar.Alpha = 1;
            // Favor ranges use their own outer frame clip with a matching offset; every other
            // range resets to the default clip.
            if (CurrentHealthRange.HealthType == MonsterDef.MonsterHealthType.Favor)
                healthBar.SetOuterBarClip("FavorHealthBarBG", new Vector2(8.4f, 15.425f));
            else
                healthBar.SetOuterBarClip(MonsterHealthBar.DefaultOuterBarClip);
            // Bosses get a bar three times the default width, with a doubled inner scale unless
            // the range is favor. Non-boss normal ranges with a health multiplier above 30 get
            // twice the width.
            int innerScale = 1;
            float? maxwidth = null;
            if (monsterDef.Boss)
            {
                maxwidth = MonsterHealthBar.DefaultBarWidth * 3;
                if (CurrentHealthRange.HealthType != MonsterDef.MonsterHealthType.Favor)
                {
                    innerScale = 2;
                }
            }
            else if (CurrentHealthRange.HealthType == MonsterDef.MonsterHealthType.Normal &&
                (monsterDef.OverrideHealthMultiplier ?? monsterDef.HealthMultiplier) > 30)
            {
                maxwidth = MonsterHealthBar.DefaultBarWidth * 2f;

            }
            MonsterHealthBar.ChunkInfo chunking = null;
            // Hits-based ranges are drawn as chunks separated by thin lines, and maxHealth above
            // 25 doubles the inner scale.
            if (CurrentHealthRange.HealthType == MonsterDef.MonsterHealthType.HitsBased)
            {
                chunking = new MonsterHealthBar.ChunkInfo()
                            {
                                NumChunks = null,
                                Separator = new MonsterHealthBar.ChunkSeparator()
                                            {
                                                ClipName = "HealthBarBGLine",
                                                Width = 0,
                                                MinSize = 9
                                            }
                            };
                if (maxHealth > 25)
                    innerScale = 2;
            }
            if (CurrentHealthRange.HealthType == MonsterDef.MonsterHealthType.ArmorBased)
            {
                // The armor chunk count comes from the health multiplier and is rounded up to even
                // above 25: 27 becomes 28, while 26 and 25 stay. armorLeft starts full.
                armorTotal = (int)(monsterDef.OverrideHealthMultiplier ?? monsterDef.HealthMultiplier);
                if (armorTotal > 25 && armorTotal % 2 == 1)
                    armorTotal++;
                armorLeft = armorTotal;
                chunking = new MonsterHealthBar.ChunkInfo()
                            {
                                NumChunks = armorTotal,
                                OverlayClip = "Icon_HealthShield",
                                Separator = new MonsterHealthBar.ChunkSeparator()
                                            {
                                                ClipName = "HealthBarBGArmorLine",
                                                Width = 6,
                                                MinSize = 11
                                            }
                            };
                if (armorTotal > 25)
                    innerScale = 2;
            }

            MonsterHealthBar.InnerBarGraphics innerGraphics = null;
            // Favor ranges fill with purple bars instead of the default ones.
            if (CurrentHealthRange.HealthType == MonsterDef.MonsterHealthType.Favor)
            {
                innerGraphics = new MonsterHealthBar.InnerBarGraphics()
                                {
                                    Bar = "HealthBarPurple",
                                    LightBar = "HealthBarLightPurple"
                                };
            }
            healthBar.Init(monsterDef, health, maxwidth, chunking, innerScale, innerGraphics);
            // Later ranges always show their bar, and a non-normal range shows once nothing is
            // waited on. The first normal range stays hidden here.
            bool needsToShow = false;
            if (currentHealthRangeIndex > 0)
                needsToShow = true;
            if (CurrentHealthRange.HealthType != MonsterDef.MonsterHealthType.Normal &&
                waitingMonsterKilled != true && waitingMonsterSpawned != true)
                needsToShow = true;
            if (needsToShow)
                healthBar.Show();
            // A random vertical offset within the def's range keeps bars of overlapping monsters
            // from sitting exactly on top of each other.
            healthBarRandomOffset = (float)Utils.RandomDouble() * monsterDef.HealthBarRangeY;
            PositionHealthBar();
        }

        /// <summary>
        /// Centres the bar on the monster and places it either at a fixed height above the screen's
        /// bottom UI bar, converted into this monster's local space, or 25 px below the origin. The
        /// tags sit under the bar when it is visible.
        /// </summary>
        private void PositionHealthBar()
        {
            healthBar.X = -healthBar.BarWidth*0.5f;
			if (monsterDef.HealthBarBottomOffsetY != null) {
				// Screen height minus the bottom bar's height plus the def offset gives a screen
				// Y, which is converted into local space so the bar stays pinned while the monster
				// moves.
				VectorD offset = GlobalToLocal(new VectorD(0, GameSettings.ScreenHeight - controller.GameScreen.UIController.BottomBar.Height + monsterDef.HealthBarBottomOffsetY.Value));
				healthBar.Y = (float)offset.y + healthBarRandomOffset;
			} else {
            	healthBar.Y = 25 + healthBarRandomOffset;
            }

            tagDisplay.X = healthBar.X;
            if (healthBar.IsBarShowing)
            {
                tagDisplay.Y = healthBar.Y + healthBar.BarHeight;
            }
            else
            {
                tagDisplay.Y = healthBar.Y;
            }

            // During mouse-over, BringToFront moves the bar and tags into the parent container, so
            // the monster's own position is added to keep them in the same place on screen.
            if (isMouseOn) //On mouse over
            {
                healthBar.X += this.X;
                healthBar.Y += this.Y;
                tagDisplay.X += this.X;
                tagDisplay.Y += this.Y;
            }
        }

        /// <summary>
        /// When an existing key changes its amount, every cached value that depends on a chain
        /// containing that key is recomputed, and frame-ranged overlays advance to match the new
        /// amount.
        /// </summary>
        void EffectKeyAmountChanged(EffectKeyCollection collection, EffectKey effect)
        {
            if (EffectKeyCollection.EffectInChain(effect.ParentEffectKeyHandler.Def.Key, "monster_speed_mod"))
                UpdateBaseMoveSpeed();
            if (EffectKeyCollection.EffectInChain(effect.ParentEffectKeyHandler.Def.Key, "monster_attack_speed_mod"))
                UpdateAttackTimerMult();
            if (EffectKeyCollection.EffectInChain(effect.ParentEffectKeyHandler.Def.Key, "monster_dynamic_health_mod"))
                RecalculateMaxHealth();
            if (activeGraphicEffects != null && activeGraphicEffects.Contains(effect) && effect.Data.ContainsKey("active_graphic_amount_frame_range"))
            {
                int graphicId = SafeRead.Int(effect.Data, "active_graphic_id");
                MonsterOverlay overlay = FindFirstOverlay(graphicId);
                if (overlay != null)
                    UpdateOverlayFrame(overlay, effect);
            }
        }

        private void MonsterSpeedEffectCallback(EffectKeyCollection.EventCallbackType type, string key, EffectKeyCollection collection)
        {
            UpdateBaseMoveSpeed();
        }

        private void MonsterAttackSpeedEffectCallback(EffectKeyCollection.EventCallbackType type, string key, EffectKeyCollection collection)
        {
            UpdateAttackTimerMult();
        }

        /// <summary>
        /// Starts the monster_attack_speed_mod chain at 1, so with no keys the cooldown ticks at
        /// normal speed.
        /// </summary>
        private void UpdateAttackTimerMult()
        {
            attackTimerMultiplier = effects.GetEffectChainValue("monster_attack_speed_mod", 1.0,
                new EffectKeyQueryParams(controller));
        }

        /// <summary>
        /// Loads the def's graphic, records it in the shared cache, and clears frame events left
        /// over from a previous life. An invisible monster keeps the graphic detached until
        /// RemoveInvisibility. Additional layers are added to the character layer rather than as
        /// children, so Update sets their Z each frame.
        /// </summary>
        public void SetGraphic()
        {
            monsterGraphic.LoadFromGraphicID(monsterDef.Graphic);
            CacheAndUnloadOldGraphics(monsterGraphic.Graphic);
            monsterGraphic.ClearFrameEvents();

            if (invisible)
                removeChild(monsterGraphic);
            else
                addChild(monsterGraphic);

            if (monsterDef.AdditionalLayers != null)
            {
                if (additionalLayers == null)
                    additionalLayers = new Dictionary<MonsterDef.AdditionalLayer, MonsterAdditionalGraphicLayer>();
            
                // Deactivate empties additionalLayers, so each activation starts with only this
                // def's layers.
                foreach (MonsterDef.AdditionalLayer layer in monsterDef.AdditionalLayers)
                {
                    MonsterAdditionalGraphicLayer customLayer = additionalLayerPool.GetNextObject();
                    customLayer.Init(GraphicFactory.Instance.GetGraphicDefByID(layer.GraphicID), this);
                    customLayer.Visible = true;
                    additionalLayers.Add(layer, customLayer);
                    if (!invisible)
                        controller.GameScreen.CharacterLayer.addChild(customLayer);
                }
            }
            UpdateScale();
        }

        /// <summary>
        /// Keeps at most MAX_LOADED_MONSTERS graphics loaded, with the least recently used first. A
        /// cached graphic is moved to the end only when it sits at index Count - 4 or lower; with 8
        /// entries that means index 4 or lower, so recently used ones are not shuffled. A new
        /// graphic is appended, and front entries are unloaded until the count is back at the
        /// limit.
        /// </summary>
        void CacheAndUnloadOldGraphics(GraphicDef graphic)
        {
            if (MonsterGraphicIndexes.ContainsKey(graphic.ID))
            {
                if (MonsterGraphicIndexes[graphic.ID] <= MonsterGraphics.Count - 4)
                {
                    MonsterGraphics.Remove(graphic);
                    MonsterGraphics.AddLast(graphic);
                    MonsterGraphicIndexes[graphic.ID] = MonsterGraphics.Count - 1;
                }
                return;
            }
            MonsterGraphics.AddLast(graphic);
            MonsterGraphicIndexes.Add(graphic.ID, MonsterGraphics.Count - 1);
            while (MonsterGraphics.Count() > MAX_LOADED_MONSTERS)
            {
                GraphicDef lastGraphic = MonsterGraphics.First.Value;
                GraphicFactory.Instance.UnloadGraphicDef(lastGraphic);
                MonsterGraphics.RemoveFirst();
                MonsterGraphicIndexes.Remove(lastGraphic.ID);
            }
        }

        float additionalMonsterScale = 1;

        /// <summary>
        /// Setting this reapplies the scale immediately.
        /// </summary>
        public float AdditionalMonsterScale
        {
            get { return additionalMonsterScale; }
            set
            {
                additionalMonsterScale = value;
                UpdateScale();
            }
        }

        void UpdateScale()
        {
            CalculateMonsterScale();
            SetGraphicScale();
        }
        float monsterScale = 1;

        /// <summary>
        /// Starts from the def scale times the boss power scale, multiplies in every
        /// monster_scale_increase size_amount, caps the result at 2, and then applies the
        /// additional scale on top of the cap. For example, 1.2 × 1.01 × 1.5 = 1.818 stays under
        /// the cap.
        /// </summary>
        void CalculateMonsterScale()
        {
            monsterScale = Math.Min(2, (float)effects.GetEffectKeyValue("monster_scale_increase", "size_amount",
              monsterDef.Scale * bossPowerScale, EffectKeyCombineMode.Multiplicative, new EffectKeyQueryParams(controller)));

            monsterScale *= additionalMonsterScale;
        }

        void SetGraphicScale()
        {
            SetGraphicScale(monsterScale);
        }

        /// <summary>
        /// Scales the graphic, never the container, so the health bar and overlays are not resized.
        /// </summary>
        void SetGraphicScale(float scale)
        {
            monsterGraphic.ScaleX = scale * mirrorScale;
            monsterGraphic.ScaleY = scale;
        }

        private void MonsterScaleEffectCallback(EffectKeyCollection.EventCallbackType type, string key, EffectKeyCollection collection)
        {
            UpdateScale();

        }

        public void StopAnimation()
        {
            monsterGraphic.stop();
        }

        bool hasAlreadySwitchedToStatic = false;
        private float backgroundMoveAccum = 0;
        /// <summary>
        /// projectilesLeft counts shots still in flight for the current ranged attack, and
        /// projectilesFired indexes the targets they go to.
        /// </summary>
        int projectilesLeft;
        int projectilesFired;
        /// <summary>
        /// Increases with each attack; ApplyEffectsOnHit uses it to apply on-hit effects once per
        /// attack per hero.
        /// </summary>
        private int currentAttackId;
        private float attackTimer;
        /// <summary>
        /// Seconds between normal melee swings; attackTimer counts down toward the next swing.
        /// </summary>
        private float attackTime = 5f;
        private SimpleTimer stunTimer = new SimpleTimer();
        private SimpleTimer healTimer = new SimpleTimer();
        /// <summary>
        /// Only exists for monsters that have died into an undead state; its running timer keeps
        /// AvailableForEffects true.
        /// </summary>
        private SimpleTimer undeadTimer;

        /// <summary>
        /// Per-frame driver. A bottom-anchored bar is repositioned, and during undead death the bar
        /// shows the respawn countdown. An inactive or paused monster only continues a push-back
        /// move and returns before its depth and overlays are updated. A live one moves, picks a
        /// target once it has transitioned in, attacks, takes DoT damage and ticks its attack
        /// cooldown.
        /// </summary>
        public void Update(float timeElapsed)
        {
			if (monsterDef.HealthBarBottomOffsetY != null) {
				PositionHealthBar();
			}
            if (health > 0 && targetReference != null)
                targetReference.UpdatePosition();
            if (!IsAlive && undeadTimer != null && undeadTimer.Active)
            {
                healthBar.SetHealth(undeadTimer.TimeLeft, false);
            }
            if (active && pauseCount == 0)
            {
                if (IsAlive)
                {
                    UpdateMovement(timeElapsed);

                    if (!transitioning && !currentAttackTargets.HasTargets)
                        UpdateAttackTarget();
                    if (currentAttackTargets.HasTargets)
                        UpdateAttack(timeElapsed);
                    UpdateDOTS(timeElapsed);
                    if (health > 0)
                    {
                        timeAlive += timeElapsed;
                        if (timeAliveDebug)
                            UpdateTimeAlive();
                        // The cooldown does not tick while the monster waits on another monster,
                        // so it cannot store up a ready attack during that time.
                        if (MonsterDef.Attack != null && waitingMonsterKilled != true && waitingMonsterSpawned != true)
                            MonsterDef.Attack.CooldownTimer -= timeElapsed * (float)attackTimerMultiplier;
                    }
                }
            }
            else
            {
                if (inPushBack)
                    UpdateMovement(timeElapsed);
                return;
            }
            // Depth follows Y so that lower monsters draw in front, and additional layers keep
            // their configured offsets from that depth.
            Z = (ForceStaticZ ?? (Y + ZOffset));
            if (additionalLayers != null)
            {
                foreach (MonsterDef.AdditionalLayer layer in additionalLayers.Keys)
                {
                    additionalLayers[layer].Z = Z + layer.ZOffset;
                }
            }
            
            // This key's overlay is polled each frame, because its amount can drop to 0 and rise
            // again without the key being added or removed; CheckEffectAddedForOverlay skips this
            // key for that reason.
            EffectKeyQueryParams queryParams = new EffectKeyQueryParams(controller);
            foreach (EffectKey ek in effects.GetEffectsByKey("increase_monster_damage_percent_to_party", EffectKeyCollection.ParentMode.IncludeParents,
                queryParams))
            {
                if (ek.Data.ContainsKey("active_graphic_id"))
                {
                    double amount = ek.GetComputedAmount("amount", queryParams, this);
                    if (amount != 0)
                    {
                        if (activeGraphicEffects == null || !activeGraphicEffects.Contains(ek))
                        {
                            if (activeGraphicEffects == null)
                                activeGraphicEffects = new HashSet<EffectKey>();
                            activeGraphicEffects.Add(ek);
                            AddEffectOverlay(ek);
                        }
                    }
                    if (amount == 0 && activeGraphicEffects != null && activeGraphicEffects.Contains(ek))
                    {
                        activeGraphicEffects.Remove(ek);
                        RemoveEffectOverlay(ek);
                    }
                }
            }
        }

        private bool lastAttackMissed = false;
        private Dictionary<Hero, int> lastAttackIdEffectOnHero;
        
        /// <summary>
        /// Queues a hero attack's damage-over-time on this monster; UpdateDOTS applies it each
        /// frame.
        /// </summary>
        public void AddDot(AttackDef.DamageOverTimeData doTData, HeroAttackInstance.AttackSource source, double dmg)
        {
            activeDots.Add(new DamageOverTime(doTData, source,dmg));
        }

        /// <summary>
        /// Spreads one attack's total damage over DoTData.Time in ticks of DoTData.TickTime. A full
        /// tick deals damage × TickTime / Time: 100 damage over 5 s with 1 s ticks gives 20 per
        /// tick.
        /// </summary>
        public class DamageOverTime
        {
            public AttackDef.DamageOverTimeData DoTData;
            public HeroAttackInstance.AttackSource AttackSource;
            double damage;
            float timeRemaining;
            float timeSinceLastDamage;

            public DamageOverTime(AttackDef.DamageOverTimeData doTData, HeroAttackInstance.AttackSource source, double dmg)
            {
                this.DoTData = doTData;
                this.AttackSource = source;
                this.damage = dmg;
                timeRemaining = DoTData.Time;
                timeSinceLastDamage = 0;
            }

            public bool Complete { get { return timeRemaining <= 0; } }

            /// <summary>
            /// Steps through the elapsed time in pieces no longer than one tick, so a long frame
            /// passes each tick boundary one at a time.
            /// </summary>
            public double Update(float timeElapsed)
            {
                double dmg = 0;
                float remainingTimeElapsedChunk = timeElapsed;
                if (timeElapsed > DoTData.TickTime)
                    remainingTimeElapsedChunk = DoTData.TickTime;

                while (timeElapsed > 0)
                {
                    if (timeRemaining > 0)
                    {
                        timeRemaining -= remainingTimeElapsedChunk;
                        timeSinceLastDamage += remainingTimeElapsedChunk;
                        if (timeSinceLastDamage >= DoTData.TickTime)
                        {
                            timeSinceLastDamage -= DoTData.TickTime;
                            dmg = damage * (DoTData.TickTime / DoTData.Time);
                        }
                        if (timeRemaining < 0)
                        {
                            dmg = damage * ((timeSinceLastDamage + timeRemaining) / DoTData.Time);
                            timeRemaining = 0;
                        }
                    }
                    timeElapsed -= remainingTimeElapsedChunk;
                    if (remainingTimeElapsedChunk > timeElapsed)
                        remainingTimeElapsedChunk = timeElapsed;
                }
                return dmg;
            }
        }

        List<DamageOverTime> activeDots = new List<DamageOverTime>();
        List<EffectKey> tmpDotEffects = new List<EffectKey>();


        /// <summary>
        /// Applies two kinds of damage over time: attack DoTs queued by AddDot, and
        /// damage_over_time effect keys, whose amount is per second and is multiplied by the
        /// elapsed time. A DoT kill fires the DOT-killed event with the responsible hero and
        /// attack, and both loops stop once the monster is no longer alive.
        /// </summary>
        void UpdateDOTS(float timeElapsed)
        {
            foreach (DamageOverTime dot in activeDots)
            {
                double dmg = dot.Update(timeElapsed);
                if (dmg > 0)
                {
                    if (DamageMonster(dmg, MonsterDamageCategory.DPS, 0, dot.AttackSource, false))
                    {
                        AttackDef attack = dot.AttackSource.AttackDef;
                        if (attack != null)
                            controller.ActiveCampaignData.EventDispatcher.FireDOTKilledMonster(this, dot.AttackSource.Hero, attack);
                    }
                }
                if (!IsAlive)
                    break;
            }

            // The keys are copied into a reused list, which is cleared at the end so no key is
            // held between frames.
            tmpDotEffects.AddRange(effects.GetEffectsByKey("damage_over_time", EffectKeyCollection.ParentMode.IncludeParents,
                new EffectKeyQueryParams(controller)));
            foreach (EffectKey dotEffect in tmpDotEffects)
            {
                double dmg = dotEffect.GetDefaultComputedAmount() * timeElapsed;
                if (dmg > 0)
                {
                    if (DamageMonster(dmg, MonsterDamageCategory.DPS, 0, dotEffect.ParentEffect.Owner, false))
                    {
                        AttackDef attack = CrusadersObjects.GetThisAs<AttackDef>(dotEffect.ParentEffect.Source);
                        if (attack != null && dotEffect.ParentEffect.Owner != null)
                            controller.ActiveCampaignData.EventDispatcher.FireDOTKilledMonster(this, dotEffect.ParentEffect.Owner, attack);
                    }
                }
                if (!IsAlive)
                    break;
            }
            tmpDotEffects.Clear();
        }

        /// <summary>
        /// Picks slots to attack when the monster is free and has an attack. A FRONT_2_COL attack
        /// first finds the front slot for the range check, then takes all its targets from the
        /// formation. A melee monster engages when it is within max(128, 1.4 × AttackOffset.x) of
        /// the slot: an offset of 100 gives 140. Ranged and static monsters engage at any distance.
        /// Extra targets are requested up to NumTargetsBase, excluding slots already taken.
        /// </summary>
        void UpdateAttackTarget()
        {
            if (inPushBack)
                return;
            if (Attacking)
                return;
            if (monsterDef.Attack == null)
                return;
            bool inRange = false;
            AttackDef.AttackTarget target = monsterDef.Attack.Target;
            if (monsterDef.Attack.Target == AttackDef.AttackTarget.FRONT_2_COL)
                target = AttackDef.AttackTarget.FRONT;
            FormationSlot slot = parentArea.GetAttackTarget(target, null);

            if (slot != null)
            {
                if (MonsterDef.IsRanged || (X - slot.AttackX < Math.Max(128, monsterDef.AttackOffset.x * 1.4f)) || IsStaticMonster)
                {
                    if (monsterDef.Attack.Target == AttackDef.AttackTarget.FRONT_2_COL)
                    {
                        foreach (FormationSlot ss in controller.Formation.GetAttackTargets(monsterDef.Attack.Target, null))
                        {
                            currentAttackTargets.AddTarget(ss);
                        }
                    }
                    else
                    {
                        currentAttackTargets.AddTarget(slot);
                        for (var i = 1; i < monsterDef.Attack.NumTargetsBase; i++)
                        {
                            FormationSlot nextSlot = parentArea.GetAttackTarget(monsterDef.Attack.Target, currentAttackTargets.Targets);
                            if (nextSlot != null)
                                currentAttackTargets.AddTarget(nextSlot);
                        }
                    }
                    isInRangeOfAttackTarget = false;
                    atMinRangedDistance = false;
                    GotoAttackTarget();
                    inRange = true;
                }
            }
            
            // When nothing is in range and the path has run out, the default walk is restarted so
            // the monster does not stand still.
            if (movePath.Complete && !inRange)
            {
                SetDefaultWalkTarget();
            }
        }

       /// <summary>
       /// Clears the spawn wait when the spawned monster's def ID matches monster_id and the event
       /// passes the order check. A non-normal first range then shows the bar that InitHealthBar
       /// kept hidden while waiting.
       /// </summary>
       private void CheckWaitingMonsterSpawned(ActiveCampaignData e, Monster monster)
        {
            if (monsterDef.WaitForMonsterSpawn != null &&
                monster.MonsterDef.ID == SafeRead.Int(monsterDef.WaitForMonsterSpawn, "monster_id") &&
                CheckEventOrder(monsterDef.WaitForMonsterSpawn, true))
            {
                waitingMonsterSpawned = false;
                if (currentHealthRangeIndex == 0)
                {
                    if (CurrentHealthRange.HealthType != MonsterDef.MonsterHealthType.Normal)
                        healthBar.Show();
                }
            }
        }

        /// <summary>
        /// Same as the spawn wait but for kills. With end_static_when_ready, a static monster also
        /// becomes mobile again and heads for its target, or walks its default path when it has
        /// none.
        /// </summary>
        private void CheckWaitingMonsterKilled(ActiveCampaignData e, MonsterDef monster)
        {
            if (monsterDef.WaitForMonsterDeath != null &&
                monster.ID == SafeRead.Int(monsterDef.WaitForMonsterDeath, "monster_id") &&
                CheckEventOrder(monsterDef.WaitForMonsterDeath, true))
            {
                waitingMonsterKilled = false;
                if (currentHealthRangeIndex == 0)
                {
                    if (CurrentHealthRange.HealthType != MonsterDef.MonsterHealthType.Normal)
                        healthBar.Show();
                }
                if (monsterDef.WaitForMonsterDeath.ContainsKey("end_static_when_ready") && IsStaticMonster)
                {
                    IsStaticMonster = false;
                    StaticPosition = null;
                    isInRangeOfAttackTarget = false;
                    movePath.Clear();

                    if (currentAttackTargets.HasTargets)
                        GotoAttackTarget();
                    else
                        SetDefaultWalkTarget();
                }
            }
        }
        
        /// <summary>
        /// Runs while the monster has targets. It decides whether the monster is in range, parks
        /// ranged monsters at their standing point, rolls for a miss, starts a shot or a melee
        /// swing, and schedules a move to new targets once none of the current ones holds a hero
        /// that can be targeted.
        /// </summary>
        void UpdateAttack(float timeElapsed)
        {
            if (!currentAttackTargets.HasTargets || monsterDef.Attack == null)
                return;
            // A melee monster is in range when it is no more than AttackOffset.x +
            // RandomMeleeOffset right of the first target and within 60 px of the target's attack
            // height. Ranged monsters use 1600 for both limits.
            float offset = monsterDef.AttackOffset.x + RandomMeleeOffset;
            float threshold = 60;
            if (MonsterDef.IsRanged)
            {
                offset = 1600;
                threshold = 1600;
            }

            if (Math.Abs(Y - (currentAttackTargets.FirstTarget.AttackY + monsterDef.AttackOffset.y)) <= threshold && //Within Y range
            X - currentAttackTargets.FirstTarget.AttackX <= offset)
            {
                isInRangeOfAttackTarget = true;
            }

            // A static melee monster never walks to its target, so it is treated as in range.
            if (IsStaticMonster && !monsterDef.IsRanged)
                isInRangeOfAttackTarget = true;

            // Every monster records reaching its standing point, and power-boosting monsters start
            // boosting there.
            if (X <= GetMinRangedX())
            {
                atMinRangedDistance = true;
                if (monsterDef.PowerBoosts && !isPowerBoosting)
                    StartPowerBoosting();
            }
            // Ranged monsters register as attackers on every target each frame once they stand at
            // their point.
            if (MonsterDef.IsRanged && atMinRangedDistance)
            {
                foreach (FormationSlot slot in currentAttackTargets.Targets)
                    slot.AddAttacker(this);
            }
			
            if (MonsterDef.Attack != null && MonsterDef.Attack.Ready && !MonsterDef.Attack.Active
                && isInRangeOfAttackTarget
                && !(waitingMonsterKilled == true || waitingMonsterSpawned == true))
            {
                bool okToAttack = true;
                // A BecomeStaticAt entry with attack_before_reaching false holds the attack until
                // the monster has become static. The order check passes false, so it only peeks
                // without recording.
                if (monsterDef.BecomeStaticAt != null && CheckEventOrder(monsterDef.BecomeStaticAt, false))
                {
                    if (!IsStaticMonster && monsterDef.BecomeStaticAt.ContainsKey("attack_before_reaching") &&
                        !SafeRead.Bool(monsterDef.BecomeStaticAt, "attack_before_reaching"))
                        okToAttack = false;
                }
                if (okToAttack)
                {
                    // Each next_attack_miss_chance key is a percent chance rolled separately, and
                    // the first success makes the whole attack miss: 25 gives a 0.25 chance per
                    // key. EndAttack removes these keys afterwards, so they apply to one attack.
                    lastAttackMissed = false;
                    foreach (EffectKey ek in effects.GetEffectsByKey("next_attack_miss_chance", 
                                    EffectKeyCollection.ParentMode.IncludeParents, new EffectKeyQueryParams(controller)))
                    {
                        double modifier = (ek.GetDefaultComputedAmount() / 100);
                        if (Utils.RandomDouble() <= modifier)
                        {
                            lastAttackMissed = true;
                            break;
                        }
                    }
			    	
                    // A ranged attack only starts the shoot animation and activates the attack;
                    // the projectiles leave at the firing frame through AnimationFireFrame.
                    if (MonsterDef.IsRanged)
                    {
                        currentAttackId++;
                        SetAnimation("shoot", false);
                        MonsterDef.Attack.Activate();
                    }
                    else
                    {
                        //Dies after attacking
                        if (monsterDef.DiesAtFormation)
                        {
                            // The monster is set to zero health in its last range and killed with
                            // an empty hit record, so no hero gets credit for the kill.
                            health = 0;
                            healthBar.SetHealth(0, true);
                            currentHealthRangeIndex = monsterDef.HealthRanges.Count - 1;
                            Killed(new LastHitInfo());
                            return;
                        }
                        // Registers as an attacker on each target. A hero carrying
                        // stun_monster_on_attack stuns this monster for the key's stun_time, and
                        // the first such key on the hero is used.
                        foreach (FormationSlot target in currentAttackTargets.Targets)
                        {
                            target.AddAttacker(this);
                            if (target.HasHero) //Stun the monster that attacks a hero with this effect
                            {
                                Hero hero = target.GetHero();
                                if (hero.CheckHasEffect("stun_monster_on_attack"))
                                {
                                    EffectKey ek = hero.EffectKeys.GetEffectsByKey("stun_monster_on_attack",
                                                   EffectKeyCollection.ParentMode.IncludeParents).First();
                                    if (ek.Data.ContainsKey("stun_time"))
                                    {
                                        Stun((float)SafeRead.Double(ek.Data, "stun_time"));
                                    }
                                }
                            }
                        }

                        if (monsterDef.PowerBoosts && !isPowerBoosting) //Start Power
                            StartPowerBoosting();

                        // Instant-wipe and instant-kill monsters end the area or kill heroes
                        // outright instead of dealing damage, then die if the def says they die
                        // after damaging a hero.
                        if (monsterDef.InstaWipe)
                        {
                            parentArea.AreaFailed();
                            CheckDieAfterDamageHero();
                        }
                        else if (monsterDef.InstaKill == "hero")
                        {
                            foreach (FormationSlot target in currentAttackTargets.Targets)
                                target.KillHero();
                            CheckDieAfterDamageHero();
                        }

                        else if (monsterDef.InstaKill == "col")
                        {
                            // "col" kills every hero in the columns of the targeted slots, not
                            // only in the targeted slots themselves.
                            HashSet<int> targetCols =
                                new HashSet<int>(currentAttackTargets.Targets.Select((t) => t.SlotDef.Column));
                            foreach (FormationSlot target in controller.Formation.Slots)
                            {
                                if (targetCols.Contains(target.SlotDef.Column))
                                    target.KillHero();
                            }
                            CheckDieAfterDamageHero();
                        }
                        else
                        {
                            //Normal
                            attackTimer -= timeElapsed;
                            if (attackTimer < 0)
                            {
                                if (currentAttackTargets.Targets.Any(t => t.Attackable))
                                {
                                    currentAttackId++;
                                    attackTimer += attackTime;
                                    SetAnimation("attack", false);

                                    bool needsAttackFrame = true;
                                    // When the attack sequence has the def's AttackFrame, damage
                                    // is dealt on that frame through a one-shot frame event;
                                    // otherwise it is dealt at once.
                                    if (monsterDef.AttackFrame != null && currentAnimationName == "attack" &&
                                        monsterGraphic.TotalFrames > monsterDef.AttackFrame)
                                    {
                                        needsAttackFrame = false;
                                        monsterGraphic.SetFrameEvent(monsterGraphic.GetSequence(),
                                            (int)monsterDef.AttackFrame,
                                            DoAttackDamage, true);
                                    }
                                    if (needsAttackFrame)
                                    {
                                        DoAttackDamage();
                                    }
                                }
                            }
                            // Start-only properties end 0.5 s after the monster begins swinging,
                            // unless damage ends them sooner.
                            if (hasCancelableEffects)
                            {
                                if (cancelEffectsTimer == null)
                                    cancelEffectsTimer = new SimpleTimer();
                                if (!cancelEffectsTimer.Active)
                                    cancelEffectsTimer.Start(.5f, delegate ()
                                        {
                                            CancelAtStartOnlyProperties();
                                        });
                            }
                        }
                    }
                }
            }
            if (currentAttackTargets.HasTargets)
            {
                // Once no target holds a hero that can be targeted, the monster waits a random 0.1
                // to 3 s before moving on, so monsters whose target dies together do not all leave
                // at the same moment.
                if (currentAttackTargets.Targets.None(t => t.ContainsTargetableHero) && !Attacking && !moveAfterTargetKilledDelay.Active)
                {
                    float delay = UnityEngine.Random.Range(0.1f, 3f);
                    moveAfterTargetKilledDelay.Start(delay, delegate()
                        {
                            MoveOnToNewTarget();
                        });
                }
            }
        }

        /// <summary>
        /// The frame-event overload removes its own event, so the damage fires once per swing even
        /// though the sequence may loop.
        /// </summary>
        private void DoAttackDamage(Drawable drawable)
        {
            if (monsterDef.AttackFrame != null)
            {
                monsterGraphic.RemoveFrameEvent(monsterGraphic.GetSequence(), (int)monsterDef.AttackFrame, DoAttackDamage);
            }
            DoAttackDamage();
        }

        /// <summary>
        /// Resolves one melee swing: it shows a miss, kills or damages every target slot, plays the
        /// optional hit graphic and hit effect, and applies on-hit effects to each slot that still
        /// holds a hero.
        /// </summary>
        private void DoAttackDamage()
        {
            if (lastAttackMissed)
            {
                Vector2 target = new Vector2(X, Y);
                foreach (FormationSlot slot in currentAttackTargets.Targets)
                {
                    // Each slot pulls the text position 70% of the way toward it; with one slot,
                    // the text sits at 0.3 × the monster's position + 0.7 × the slot's position.
                    target = target * 0.3f + slot.SlotPosition * 0.7f;
                }
                PopMissedText(target);
                return;
            }
            else
            {
                if (currentAttackTargets != null && MonsterDef.Attack != null)
                {
                    if (monsterDef.OneShotDamage)
                    {
                        foreach (FormationSlot target in currentAttackTargets.Targets)
                            target.KillHero();
                    }
                    else
                    {
                        double dmgMod = GetAttackDamageMod();
                        foreach (FormationSlot slot in currentAttackTargets.Targets)
                        {
                            // Each slot takes the def's attack damage times the
                            // monster_attack_damage_mod chain value.
                            slot.DamageHero(MonsterDef.GetAttackDamage(MonsterDef.Attack) * dmgMod, false, this, Hero.HeroDamageType.Melee);
                        }
                    }

                    foreach (var slot in currentAttackTargets.Targets)
                    {
                        if (slot.HasHero)
                        {
                            if (MonsterDef.Attack.AnimationInfo.AttackFrameSequences.Count > 0
                                && MonsterDef.Attack.AnimationInfo.AttackFrameSequences[0].AllData.ContainsKey("melee_hit_graphic")
                                && SafeRead.Bool(MonsterDef.Attack.AnimationInfo.AttackFrameSequences[0].AllData, "melee_hit_graphic"))
                            {
                                VisualEffects.MeleeHit hit = meleeHitPool.GetNextObject();
                                hit.Play((int)slot.SlotPosition.x, (int)slot.SlotPosition.y - 30, () => meleeHitPool.ReturnObject(hit),
                                    controller.GameScreen.CharacterLayer, slot.SlotPosition.y + 1);
                            }
                            if (MonsterDef.Attack.AnimationInfo.AttackFrameSequences.Count > 0 && MonsterDef.Attack.AnimationInfo.AttackFrameSequences[0].EffectFrames.ContainsKey("hit"))
                            {
                                EffectDef def = MonsterDef.Attack.AnimationInfo.AttackFrameSequences[0].EffectFrames["hit"];
                                Effect effect = new Effect(controller, this, def, slot.GetHero());
                                effect.OverrideOwnerName(monsterDef.Name);
                                effect.RemoveOnFinish();
                                effect.CheckRequirementsAndApply();
                            }
                            // Applied after the damage, and only to slots that still hold a hero.
                            ApplyEffectsOnHit(slot.GetHero());
                        }
                    }

                }
            }
            EndAttack();
        }

        private void PopMissedText(Vector2 target)
        {
            PopText missedText = missedTextPool.GetNextObject();
            missedText.Play("Miss!", Color.red, (int)target.x, (int)target.y - 80, () => missedTextPool.ReturnObject(missedText), controller.GameScreen.CharacterLayer, 0, "Tiamat36");
            // A very large depth keeps the miss text drawn above the characters.
            missedText.SetDepth(999999);
        }

        /// <summary>
        /// Applies the def's on-hit effects at most once per attack per hero. For example, if
        /// attack 3 reaches the same hero twice, the second call finds 3 ≥ 3 and returns. Ranged
        /// hits pass the attack ID carried by their projectile. Effects marked one_per_target are
        /// skipped when the hero already has that key from this monster.
        /// </summary>
        private void ApplyEffectsOnHit(Hero hero, int? attackId=null)
        {
            if (monsterDef.EffectsOnHit != null)
            {
                if (attackId == null)
                    attackId = currentAttackId;
                if (lastAttackIdEffectOnHero == null)
                    lastAttackIdEffectOnHero = new Dictionary<Hero, int>();
                if (!lastAttackIdEffectOnHero.ContainsKey(hero))
                    lastAttackIdEffectOnHero.Add(hero, -1);
                if (lastAttackIdEffectOnHero[hero] >= attackId)
                    return; //Only apply effects once per attack, because monster might swing multiple times at one hero in one attack
                lastAttackIdEffectOnHero[hero] = attackId.Value;
                foreach (EffectDef def in monsterDef.EffectsOnHit)
                {
                    if (def.BaseEffectKeyParams.Data.ContainsKey("one_per_target") && SafeRead.Bool(def.BaseEffectKeyParams.Data, "one_per_target"))
                    {
                        bool foundEffect = false;
                        foreach (EffectKey ek in hero.EffectKeys.GetEffectsByKey(def.BaseEffectKeyParams.Def.Key, EffectKeyCollection.ParentMode.IncludeParents))
                        {
                            if (ek.Source == this)
                            {
                                foundEffect = true;
                                break;
                            }
                        }
                        if (foundEffect)
                            continue;
                    }
                    Effect effect = new Effect(controller, this, def, hero);
                    effect.OverrideOwnerName(monsterDef.Name);
                    effect.RemoveOnFinish();
                    effect.CheckRequirementsAndApply();
                }
            }
        }

        private SimpleTimer moveAfterTargetKilledDelay = new SimpleTimer();
        private List<EffectKey> tmpRemoveEffects = new List<EffectKey>();
        
        /// <summary>
        /// Runs after the random delay; it re-checks the targets because a hero may have become
        /// targetable again in the meantime. It then drops all targets and walks left at the
        /// current height.
        /// </summary>
        void MoveOnToNewTarget()
        {
            if (!currentAttackTargets.HasTargets || currentAttackTargets.Targets.Any(t => t.ContainsTargetableHero))
                return;
            currentAttackTargets.Clear();
            isInRangeOfAttackTarget = false;
            atMinRangedDistance = false;
            SetTarget(-100, (int)this.Y);
        }

        /// <summary>
        /// Ends the spawn transition only once. It then starts a repeating one-second heal timer
        /// for healer monsters and applies the rule-driven effects that are not reserved for death.
        /// </summary>
        public void DoneTransitioning()
        {
            if (transitioning)
            {
                transitioning = false;
                if (OnDoneTransitioning != null)
                    OnDoneTransitioning(this);
                if (monsterDef.HealsAllMonstersPercent != null)
                    healTimer.Start(1f, HealOtherMonsters, true);
                StartEffects(false);
            }
        }

        /// <summary>
        /// Static monsters without a fixed position drift left with the background. The scroll is
        /// accumulated and applied in whole pixels: at 45 px/s and 0.016 s per frame, 0.72 is
        /// carried until it reaches 1. Other monsters follow their path, with terrain regions,
        /// blocking, stacked hits, idle switching and the become-static rules applied along the
        /// way.
        /// </summary>
        void UpdateMovement(float timeElapsed)
        {
            if (IsStaticMonster)
            {
                if (!StaticPosition.HasValue)
                {
                    backgroundMoveAccum += parentArea.ScrollSpeed * timeElapsed;
                    if (backgroundMoveAccum > 0)
                    {
                        int amount = (int)Math.Floor(backgroundMoveAccum);
                        if (amount > 0)
                        {
                            X -= amount;
                            backgroundMoveAccum -= amount;
                            if (X < -MONSTER_SPAWN_X_OFFSCREEN)
                                parentArea.DeactivateMonster(this);
                        }
                    }
                }
                return;
            }
            else
            {
                //Special terrain cases.
                List<BackgroundEffectRegion> regions = parentArea.ScrollingBackground.GetRegionsAtLocation((int)X, (int)Y);
                // A knockback region pushes the monster on every frame it spends inside the
                // region.
                for (int i = 0; i < regions.Count; i++)
                {
                    if (regions[i].Effect == "knockback")
                    {
                        PushBack(regions[i].Value);
                    }
                }

                if (!movePath.Complete)
                {
                    double beforePercentTravelled = GetAreaTravelledPercent();
                    float moveSpeed = GetCurrentSpeed();
                    // Blocking by impassable footprints and speed_multiplier regions only apply to
                    // normal walking, not to a push-back move.
                    if (!inPushBack)
                    {
                        Vector2 p = new Vector2(this.X,this.Y);
                        foreach (var m in this.parentArea.ActiveMonsters)
                        {
                            if (m != this && !m.Passable && m.InFootprint(p))
                            {
                                moveSpeed = 0;                         
                            }
                        }


                        for (int i = 0; i < regions.Count; i++)
                        {
                            if (regions[i].Effect == "speed_multiplier")
                            {
                                moveSpeed *= regions[i].Value;
                            }
                        }

                    }
                    // A heavily hit monster keeps creeping forward during its hit animation at
                    // min(0.5, HitCount / 25 - 1) of its speed: 30 hits give 0.2, and 40 hits give
                    // 0.6, capped at 0.5.
                    if (HitCount > StunsAllowed && currentAnimationName == "hit")
                    {
                        Vector2 tempPos = movePath.Move(timeElapsed * moveSpeed * Math.Min(.5f, ((float)HitCount / (float)StunsAllowed) - 1));
                        SetPosition((int)tempPos.x, (int)tempPos.y);
                    }
                    // No path movement happens while shooting or being hit. Stairs shift the path
                    // vertically by the region value × speed × time before the step.
                    bool cantAttackAnims = currentAnimationName == "shoot" || currentAnimationName == "hit";
                    if (!cantAttackAnims)
                    {
                        for (int i = 0; i < regions.Count; i++)
                        {
                            //Special terrain cases.
                            if (regions[i].Effect == "stairs")
                            {
                                movePath.MovePath(new Vector2(0, regions[i].Value * timeElapsed * moveSpeed));
                            }
                        }
                        Vector2 tempPos = movePath.Move(timeElapsed * moveSpeed);
                        SetPosition((int)tempPos.x, (int)tempPos.y);
                    }
                    
					
                    // A stopped monster idles and remembers which walk animation it was using, so
                    // the same walk animation resumes when it can move again.
                    if (movePath.Complete || moveSpeed == 0)
                    {
                        if (!Attacking && currentAnimationName != "idle")
                        {
                            lastWalkAnimation = currentAnimationName;
                            SetAnimation("idle", false);
                        }
                    }
                    if (!movePath.Complete && moveSpeed > 0 && !Attacking && currentAnimationName == "idle")
                        SetAnimation(lastWalkAnimation, false);


                    double afterPercentTravelled = GetAreaTravelledPercent();
                    // Fires the tutorial event only on the frame the monster crosses halfway.
                    if (beforePercentTravelled < .5 && afterPercentTravelled >= .5)
                        controller.TutorialEvents.FireMonsterHalfway();

                    // The first switch to static happens once the monster is more than
                    // from_right_edge from the play area's right edge. After that first switch,
                    // walk_to_wipe makes it static again while any hero is alive. The order check
                    // only peeks here and is recorded only when the switch happens.
                    if (monsterDef.BecomeStaticAt != null && IsAlive && CheckEventOrder(monsterDef.BecomeStaticAt, false))
                    {
                        bool shouldBecomeStatic = false;
                        if (!hasAlreadySwitchedToStatic)
                        {
                            if (monsterDef.BecomeStaticAt.ContainsKey("from_right_edge") && controller.PlayAreaRect.PlayAreaRight - X > SafeRead.Double(monsterDef.BecomeStaticAt, "from_right_edge"))
                                shouldBecomeStatic = true;
                        }
                        else
                        {
                            if (monsterDef.BecomeStaticAt.ContainsKey("walk_to_wipe") && SafeRead.Bool(monsterDef.BecomeStaticAt, "walk_to_wipe") && controller.Formation.NumAliveHeroes > 0)
                                shouldBecomeStatic = true;
                        }
                        if (shouldBecomeStatic)
                        {
                            CheckEventOrder(monsterDef.BecomeStaticAt, true);
                            IsStaticMonster = true;
                            this.StaticPosition = new Vector2(X, Y);
                            SetAnimation("idle", false);
                            movePath.Clear();
                            if (!hasAlreadySwitchedToStatic)
                            {
                                hasAlreadySwitchedToStatic = true;
                                // walk_to_wipe subscribes to the all-heroes-killed event so the
                                // monster can walk off once the party is gone; Killed and
                                // Deactivate unsubscribe it.
                                if (monsterDef.BecomeStaticAt.ContainsKey("walk_to_wipe") && SafeRead.Bool(monsterDef.BecomeStaticAt, "walk_to_wipe"))
                                {
                                    controller.ActiveCampaignData.EventDispatcher.AllHeroesKilled += AllHeroesKilledForWalk;
                                }
                            }
                        }
                    }
                    
                }
                else
                {
                    // A finished path ends any push back.
                    inPushBack = false;
                }
            }
            if (isMouseOn) {
                PositionHealthBar();
             }
        }

        /// <summary>
        /// After the party is wiped, the monster stops being static, rebuilds its path from its
        /// spawn point through UpdateSpawnPosition and plays its walk animation.
        /// </summary>
        private void AllHeroesKilledForWalk(ActiveCampaignData e)
        {
            IsStaticMonster = false;
            UpdateSpawnPosition(spawnX, spawnY);
            SetAnimation("walk", true);
        }

        /// <summary>
        /// Gives 0 at the play area's right edge and 1 at 30 px right of the formation's right
        /// bound, clamped to that range. For example, an edge of 1200 and a bound of 370 give a
        /// start of 400 and a span of 800, so X 800 gives 0.5.
        /// </summary>
        public double GetAreaTravelledPercent()
        {
            double screenEdge = controller.PlayAreaRect.PlayAreaRect.xMax;
            double from = controller.Formation.FormationBounds.xMax+30;
			double delta = screenEdge - from;
            return Math.Max(0, Math.Min(1, (screenEdge - X) / delta));
        }

        /// <summary>
        /// Chooses a target from the override chain first, and otherwise the slot at index modulo
        /// the target count, skipping heroes that cannot be targeted. With no target at all, the
        /// ranged attack is ended. The shoot offset scales with the graphic's size, and the attack
        /// ID rides on the projectile for AttackRangedComplete.
        /// </summary>
        public void FireProjectile(int index)
        {
            if (MonsterDef.Attack == null)
                return;			
            Target target = null;

            if (specialHandlerOverrides != null)
            {
                target = specialHandlerOverrides.GetNextTarget();
            }
            if (target == null)
            {
                FormationSlot slot = currentAttackTargets.TargetAtIndex(index);
                if (slot != null && slot.ContainsTargetableHero) // Won't target dead heroes
                    target = new CharacterTarget(slot.HeroGraphic);
            }
            if (target != null)
            {
                int xOffset = (int)(MonsterDef.ShootOffset.x * Math.Abs(monsterGraphic.ScaleX));
                int yOffset = (int)(MonsterDef.ShootOffset.y * Math.Abs(monsterGraphic.ScaleY));
                ProjectileManager.Instance.FireProjectile(controller, this, MonsterDef.Attack.AnimationInfo.ProjectileName, (int)X + xOffset, (int)Y + yOffset, controller.GameScreen.CharacterLayer, target, AttackRangedComplete, currentAttackId);
            }
            else
            {
                EndRangedAttack();
            }
        }

        /// <summary>
        /// Fires at the shoot animation's firing frame, or immediately when there is no such frame.
        /// The count is the animation's projectile count, or the override's, raised to at least
        /// NumTargetsBase. Rising indices make TargetAtIndex cycle the targets: 3 shots at 2
        /// targets go to 0, 1, 0.
        /// </summary>
        void AnimationFireFrame(Drawable d)
        {			
            if (MonsterDef.Attack == null)
                return;
            var projectileCount= MonsterDef.Attack.AnimationInfo.GetProjectileCount(MonsterDef.Attack);
            projectilesLeft = projectileCount;

            if (specialHandlerOverrides!=null)
            {
                 projectilesLeft = specialHandlerOverrides.GetNumTargets() ?? projectilesLeft;
            }

            projectilesLeft = Math.Max(projectilesLeft,
                            MonsterDef.Attack.NumTargetsBase);
            for (int i = 0; i < projectilesLeft; i++)
            {
                FireProjectile(projectilesFired++);
            }
        }

        /// <summary>
        /// Handles one projectile landing. The slot remembers this monster as a ranged attacker for
        /// 1.1 × the attack cooldown. The hit then damages or kills the hero, applies effects, and
        /// may pass control to a special attack handler that finishes the shot later through
        /// OnDone.
        /// </summary>
        void AttackRangedComplete(Target target, Projectile projectile)
        {
            if (MonsterDef.Attack == null)
                return;
            CharacterTarget charTarget = null;
            if (target is CharacterTarget)
                charTarget = (CharacterTarget)target;

            if (charTarget != null)
            {
                charTarget.TargetCharacter.ParentSlot.AddRangedAttacker(targetReference, MonsterDef.Attack.CooldownTime * 1.1);
                if (lastAttackMissed)
                {
                    PopMissedText(new Vector2(target.X, target.Y));
                    return;
                }
                else 
                {
                    if (monsterDef.OneShotDamage)
                    {
                        if (charTarget.TargetCharacter != null && charTarget.TargetCharacter.ParentSlot != null)
                            charTarget.TargetCharacter.ParentSlot.KillHero();
                    }
                    else
                    {
                        double dmgMod = GetAttackDamageMod();
                        charTarget.Damage(MonsterDef.GetAttackDamage((AttackDef)MonsterDef.Attack) * dmgMod,
                            1, this);
                    }
                }
                if (charTarget.TargetCharacter.ParentSlot.HasHero)
                {
                    if (MonsterDef.Attack.AnimationInfo.AttackFrameSequences.Count > 0
                        && MonsterDef.Attack.AnimationInfo.AttackFrameSequences[0].EffectFrames.ContainsKey("projectile"))
                    {
                        EffectDef def = MonsterDef.Attack.AnimationInfo.AttackFrameSequences[0].EffectFrames["projectile"];
                        Effect effect = new Effect(controller, this, def, charTarget.TargetCharacter.ParentSlot.GetHero());
                        effect.OverrideOwnerName(monsterDef.Name);
                        effect.RemoveOnFinish();
                        effect.CheckRequirementsAndApply();
                    }
                    // The attack ID is read back from the projectile, so on-hit effects match the
                    // attack that fired it even if a newer attack has started since.
                    int? attackId = projectile.UserData is int ? (int?)projectile.UserData : null;
                    ApplyEffectsOnHit(charTarget.TargetCharacter.ParentSlot.GetHero(), attackId);
                }
            }
            bool attackComplete = true;
            if (charTarget == null || charTarget.TargetCharacter != null)
            {
                if ((charTarget == null || charTarget.TargetCharacter.ParentSlot.HasHero) && MonsterDef.Attack.AnimationInfo.AttackFrameSequences.Count > 0 && MonsterDef.Attack.AnimationInfo.AttackFrameSequences[0].AllData.ContainsKey("special_attack_handler"))
                {
                    var handler = SafeRead.DictStrObj(MonsterDef.Attack.AnimationInfo.AttackFrameSequences[0].AllData, "special_attack_handler");

                    if (handler.ContainsKey("type"))
                    {
                        MonsterSpecialAttackHandler mssh = GetNewSpecialAttackHandler(SafeRead.GetString(handler, "type"), charTarget == null ? null : charTarget.TargetCharacter.ParentSlot.GetHero());
                        // ActivateRanged returns false when the handler needs more time; the shot
                        // then finishes from ProjectileHandlerFinished instead of here.
                        attackComplete = mssh.ActivateRanged(handler, projectile);
                        if (!attackComplete)
                            mssh.OnDone += ProjectileHandlerFinished;
                    }
                }
            }
            if (attackComplete)
                FinishProjectile();
        }

        private void ProjectileHandlerFinished(MonsterSpecialAttackHandler handler)
        {
            handler.OnDone -= ProjectileHandlerFinished;
            FinishProjectile();
        }

        /// <summary>
        /// Counts landed shots down and ends the ranged attack once none are left.
        /// </summary>
        private void FinishProjectile()
        {
            projectilesLeft--;
            if (projectilesLeft <= 0)
                EndRangedAttack();
        }

        /// <summary>
        /// Special attack, ability and override handlers are pooled per concrete type and shared
        /// across monsters; the two dictionaries below map data type names to those classes.
        /// </summary>
        private static Dictionary<Type, ObjectPool<MonsterSpecialAttackHandler, CrusadersGameController>> specialAttackPool = new Dictionary<Type, ObjectPool<MonsterSpecialAttackHandler, CrusadersGameController>>();
        private static Dictionary<Type, ObjectPool<MonsterSpecialAbilityHandler, CrusadersGameController>> specialAbilityPool = new Dictionary<Type, ObjectPool<MonsterSpecialAbilityHandler, CrusadersGameController>>();
        private static readonly Dictionary<string, Type> MonsterSpecialAttackTypes = new Dictionary<string, Type>()
        {
            { "devourer", typeof (MonsterSpecialAttackDevourer) },
            { "golem_spawn", typeof (MonsterSpecialAttackGolemSpawn) }
        }; 
        private static readonly Dictionary<string, Type> MonsterSpecialAbilityTypes = new Dictionary<string, Type>()
        {
            { "kraken", typeof (MonsterSpecialAbilityKraken) }
        };
        private List<MonsterSpecialAttackHandler> specialAttackHandlers;
        private MonsterSpecialAbilityHandler specialAbilityHandler;
        private MonsterSpecialHandlerOverrides specialHandlerOverrides;

        /// <summary>
        /// Takes a pooled handler for the named type, records it so RemoveAllSpecialAttackHandlers
        /// can cancel it, and sets it up for this monster and target. An unknown type name returns
        /// null.
        /// </summary>
        public MonsterSpecialAttackHandler GetNewSpecialAttackHandler(string handlerType, Hero target)
        {
            if (specialAttackHandlers == null)
                specialAttackHandlers = new List<MonsterSpecialAttackHandler>();
            System.Type type = null;
            if (MonsterSpecialAttackTypes.ContainsKey(handlerType))
                type = MonsterSpecialAttackTypes[handlerType];
            if (type != null)
            {
                if (!specialAttackPool.ContainsKey(type))
                {
                    specialAttackPool.Add(type, new ObjectPool<MonsterSpecialAttackHandler, CrusadersGameController>(type));
                }
                MonsterSpecialAttackHandler handler = specialAttackPool[type].GetNextObject(controller);
                handler.OnDone += SpecialAttackHandlerDone;
                specialAttackHandlers.Add(handler);
                handler.Setup(this, target);
                return handler;
            }
            return null;
        }

        /// <summary>
        /// Takes a pooled ability handler for the named type, or returns null for an unknown name;
        /// Deactivate returns it to the pool.
        /// </summary>
        public MonsterSpecialAbilityHandler GetNewSpecialAbilityHandler(string handlerType)
        {
            System.Type type = null;
            if (MonsterSpecialAbilityTypes.ContainsKey(handlerType))
                type = MonsterSpecialAbilityTypes[handlerType];
            if (type != null)
            {
                if (!specialAbilityPool.ContainsKey(type))
                {
                    specialAbilityPool.Add(type, new ObjectPool<MonsterSpecialAbilityHandler, CrusadersGameController>(type));
                }
                MonsterSpecialAbilityHandler handler = specialAbilityPool[type].GetNextObject(controller);
                return handler;
            }
            return null;
        }

        /// <summary>
        /// Called when a handler finishes: it is unhooked, returned to its pool and dropped from
        /// this monster's list.
        /// </summary>
        private void SpecialAttackHandlerDone(MonsterSpecialAttackHandler handler)
        {
            handler.OnDone -= SpecialAttackHandlerDone;
            Type handlerType = handler.GetType();
            if (specialAttackPool.ContainsKey(handlerType))
                specialAttackPool[handlerType].ReturnObject(handler);
            if (specialAttackHandlers != null)
                specialAttackHandlers.Remove(handler);
        }

        /// <summary>
        /// Cancels and pools every handler still running, for use on death and deactivation.
        /// </summary>
        public void RemoveAllSpecialAttackHandlers()
        {
            if (specialAttackHandlers == null)
                return;
            foreach (MonsterSpecialAttackHandler handler in specialAttackHandlers)
            {
                handler.Cancel();
                Type handlerType = handler.GetType();
                if (specialAttackPool.ContainsKey(handlerType))
                    specialAttackPool[handlerType].ReturnObject(handler);
            }
            specialAttackHandlers.Clear();
        }

        /// <summary>
        /// Deactivates the attack before the common cleanup.
        /// </summary>
        private void EndRangedAttack()
        {
            MonsterDef.Attack.Deactivate();
            EndAttack();
        }

        /// <summary>
        /// Removes all next_attack_miss_chance keys once the attack ends, so each such key affects
        /// one attack. A static monster whose attack data sets always_new_targets drops its targets
        /// and picks fresh ones next frame.
        /// </summary>
        private void EndAttack()
        {
            tmpRemoveEffects.AddRange(effects.GetEffectsByKey("next_attack_miss_chance", EffectKeyCollection.ParentMode.IncludeParents));
            foreach (EffectKey ek in tmpRemoveEffects)
            {
                controller.ActiveCampaignData.RemoveEffectKey(ek);
            }
            tmpRemoveEffects.Clear();
            if (IsStaticMonster && monsterDef.Attack.AnimationInfo.AttackFrameSequences[0].AllData.ContainsKey("always_new_targets") &&
                SafeRead.Bool(monsterDef.Attack.AnimationInfo.AttackFrameSequences[0].AllData, "always_new_targets"))
            {
                currentAttackTargets.Clear();
            }
        }

        /// <summary>
        /// Applies the campaign rules' effects for this monster ID, either the on-arrival set or
        /// the on-death set. Each effect is owned by the campaign data or, for "random_hero", by a
        /// random living hero that is not an escort; when no such hero exists, that effect is
        /// skipped. Applied effects are kept so Deactivate can remove them.
        /// </summary>
        private void StartEffects(bool atDeath)
        {
            if (controller.ActiveCampaignData == null || controller.ActiveCampaignData.CurrentRules == null)
                return;
            var rules = controller.ActiveCampaignData.CurrentRules;
            if (rules.MonsterEffects != null && rules.MonsterEffects.ContainsKey(monsterDef.ID))
            {
                if (monsterEffects == null)
                    monsterEffects = new List<Pair<GameChanges.GameRules.MonsterEffect, Effect>>();
                foreach (GameChanges.GameRules.MonsterEffect monsterEffect in rules.MonsterEffects[monsterDef.ID].Effects)
                {
                    if (monsterEffect.StartAtDeath != atDeath)
                        continue;
                    IEffectOwner owner = controller.ActiveCampaignData;
                    if (monsterEffect.Targets == "random_hero")
                    {
                        List<FormationSlot> heroSlots = controller.Formation.Slots
                            .Where(slot => slot.HasHero && !slot.GetHero().IsEscort && slot.GetHero().Alive).ToList();
                        if (heroSlots.Count > 0)
                            owner = heroSlots[(int)Math.Floor(Utils.RandomDouble() * heroSlots.Count)].GetHero();
                        else
                            owner = null;
                    }
                    if (owner != null)
                    {
                        Effect effect = new Effect(controller, this, monsterEffect.EffectDef, owner);
                        effect.OverrideOwnerName(monsterDef.Name);
                        effect.CheckRequirementsAndApply();
                        monsterEffects.Add(new Pair<GameChanges.GameRules.MonsterEffect, Effect>(monsterEffect, effect));
                    }
                }
            }
        }

        private void HealOtherMonsters()
        {
            // The def gives a percent: 20 becomes 0.2 for the area-wide heal.
            double percent = monsterDef.HealsAllMonstersPercent.Value / 100.0;
            parentArea.HealAllMonstersPercent(percent);
        }

        /// <summary>
        /// The ranged standing point is the further right of the formation's right bound and first
        /// target + 400, plus the random offset. For example, a bound of 350 and a target at 250
        /// give 650 + offset; with no target, only the bound counts.
        /// </summary>
        private int GetMinRangedX()
        {
            float targetX = currentAttackTargets.HasTargets ? currentAttackTargets.FirstTarget.AttackX + MIN_RANGED_DISTANCE : 0;
            return (int)Math.Max(controller.Formation.FormationBounds.xMax, targetX) + RandomRangedOffset;
        }

        /// <summary>
        /// Melee monsters aim for the target's attack point, shifted by the def's offset and the
        /// random X offset, with a random Y jitter of plus or minus 20.
        /// </summary>
        private void GotoAttackTarget()
        {
            if (MonsterDef.IsRanged)
            {
                SetTarget(GetMinRangedX(), (int)Y);
            }
            else
            {
                SetTarget(currentAttackTargets.FirstTarget.AttackX + (int)monsterDef.AttackOffset.x + RandomMeleeOffset,
                    (int)(currentAttackTargets.FirstTarget.AttackY + monsterDef.AttackOffset.y + (20 - (float)Utils.RandomDouble() * 40)));
            }
        }

        /// <summary>
        /// Area scaling is ignored left of the default formation width. A temporary speed replaces
        /// the def speed and the base multiplier, and the spawn transition overrides both. For
        /// example, spawn speed 200 at area scale 1.5 with spawn_speed_mod 0.05, clamped to 0.1,
        /// gives 30.
        /// </summary>
        public float GetCurrentSpeed()
        {
            float areaScale = (float)parentArea.AreaSizeSpeedScale;
            if (X < GamePlayAreaRect.DEFAULT_FORMATION_WIDTH)
                areaScale = 1;
            float speed = (float)(monsterDef.Speed * areaScale * baseSpeedMultiplier);
            if (tempMoveSpeed.HasValue)
                speed = tempMoveSpeed.Value * areaScale;
            if (transitioning)
            {
                double spawnSpeedMod = parentArea.EffectKeys.GetEffectChainValue("spawn_speed_mod", 1.0,
                    new EffectKeyQueryParams(parentArea.GameController));
                spawnSpeedMod = Math.Max(0.1, spawnSpeedMod);
                speed = (float)(BaseSpawnSpeed * areaScale * spawnSpeedMod);
            }
            return speed * ADMIN_SPEED_OVERRIDE;
        }

        /// <summary>
        /// Gives 0 at the play area's right edge and 1 at the formation's edge; it is not clamped,
        /// so it leaves that range outside those points.
        /// </summary>
        public float PercentDistanceToFormationEdge()
        {
            float formationEdge = controller.Formation.FormationBounds.xMax;
            return 1 - (X - formationEdge) / (controller.PlayAreaRect.PlayAreaRight - formationEdge);
        }

        protected bool isPowerBoosting;
        public SimpleTimer powerBoostTimer;
        private Drawable powerBoostGraphic;
        protected SimpleTween powerScaleTween;
        protected double bossPowerMultiplier = 1.0;
        protected float bossPowerScale = 1.0f;
        public bool IsPowerBoosting { get { return isPowerBoosting; } }

        /// <summary>
        /// Static monsters never boost. The flare graphic is created once, and the first increase
        /// comes after 5 s. A running timer is left alone so repeat calls do not restart it.
        /// </summary>
        public void StartPowerBoosting()
        {
            if (IsStaticMonster)
                return;
            if (powerBoostGraphic == null)
            {
                powerBoostGraphic = new Drawable("LevelUpFlare");
                addChild(powerBoostGraphic);
                powerBoostGraphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);
                powerBoostGraphic.Y = 40;
            }
            isPowerBoosting = true;
            if (powerBoostTimer == null || !powerBoostTimer.Active)
                powerBoostTimer = new SimpleTimer(5f, IncreasePower);
        }

        /// <summary>
        /// Each increase multiplies the displayed power multiplier and the attack DPS stored on
        /// this monster's def by the growth rate, grows the sprite 1%, and schedules the next
        /// increase after PowerBoostTime.
        /// </summary>
        protected void IncreasePower()
        {
            var baseStats = parentArea.GameController.CurrentRules.MonsterBaseStats;
            bossPowerMultiplier *= baseStats.PowerBoostGrowthRate;
            monsterDef.AttackDPS *= baseStats.PowerBoostGrowthRate;
            PowerBoostScaleUp(1.01f, .2f);
            powerBoostTimer = new SimpleTimer(baseStats.PowerBoostTime, IncreasePower);
            controller.GameScreen.UIController.ShowBossPowerupPopup(this, bossPowerMultiplier);
        }

        /// <summary>
        /// Bakes the growth into bossPowerScale, then tweens from the current scale to the new
        /// scale + 0.05 over half the time and back to the new scale over the other half.
        /// </summary>
        protected void PowerBoostScaleUp(float amount, float time)
        {
            if (powerScaleTween == null)
                powerScaleTween = new SimpleTween();
            powerScaleTween.Stop();
            bossPowerScale *= amount;
            CalculateMonsterScale();
            powerScaleTween.Init(SetGraphicScale, SimpleTween.EaseLinear, monsterGraphic.ScaleY, monsterScale + .05f, time / 2, false);
            powerScaleTween.OnFinish = delegate()
                {
                    ScaleUpTop(time);
                };
        }

        protected void ScaleUpTop(float time)
        {
            // Finishes the bounce, and UpdateScale afterwards snaps the scale to the exact
            // computed value.
            powerScaleTween = new SimpleTween(SetGraphicScale, SimpleTween.EaseLinear, monsterGraphic.ScaleY, monsterScale, time / 2, false);
            powerScaleTween.OnFinish = UpdateScale;
        }

        public void ShowSlowedAnimation()
        {
            // The slowed overlay sits under the monster at scale 2. The lookup uses the same
            // scale, so repeated calls do not stack it.
            if (FindOverlay(slowedDef, true, 2, false) == null)
                AddOverlayGraphic(slowedDef, true, 2);
        }

        public void HideSlowedAnimation()
        {
            RemoveOverlayGraphic(slowedDef, true, 2);
        }

        private GraphicDef lastStunGraphic;

        /// <summary>
        /// Remembers the graphic that was used, so StunDone removes the same overlay even when a
        /// custom stun graphic was given.
        /// </summary>
        private void ShowStunnedAnimation(int? stunGraphic = null)
        {
            lastStunGraphic = stunnedDef;
            if (stunGraphic.HasValue)
                lastStunGraphic = GraphicFactory.Instance.GetGraphicDefByID(stunGraphic.Value);
            if (FindOverlay(lastStunGraphic, false, 1, false) == null)
                AddOverlayGraphic(lastStunGraphic, false, 1);
        }

        private void StunDone()
        {
            stunned = false;
            Resume();
            RemoveOverlayGraphic(lastStunGraphic, false, 1);
        }

        public void SetPosition(int x, int y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Rebuilds the default path from a new spawn point to x = -100 and keeps the fraction
        /// already walked. For example, with an old spawnX of 900 and X at 400, |(-100 - 400) /
        /// 1000| = 0.5, so the monster starts halfway along the new path. Nothing changes during a
        /// push back or after the path is done.
        /// </summary>
        public void UpdateSpawnPosition(int spawnX, int spawnY)
        {
            int oldSpawnX = this.spawnX;
            if (!movePath.Complete && !inPushBack)
            {
                this.spawnX = spawnX;
                this.spawnY = spawnY;
                float percentAlong = 1 - Math.Max(0, Math.Min(1, Math.Abs((-100 - X) / (oldSpawnX + 100))));
                movePath.Clear();
                movePath.AddNode(new Vector2(spawnX, spawnY));
                movePath.AddNode(new Vector2(-100, spawnY));
                movePath.PercentAlongPath = percentAlong;
            }
        }

        /// <summary>
        /// Only stores the values; the current path is unchanged.
        /// </summary>
        public void SetSpawn(int? newSpawnX = null, int? newSpawnY = null)
        {
            if (newSpawnX.HasValue)
                spawnX = newSpawnX.Value;
            if (newSpawnY.HasValue)
                spawnY = newSpawnY.Value;
        }

        /// <summary>
        /// Walks to a point and optionally calls back on arrival. Any push back is cancelled first
        /// so the new path is not treated as a knockback.
        /// </summary>
        public void WalkTo(int x, int y, Action<Monster> onComplete = null, float? tempMoveSpeed = null, string animation = "walk")
        {
            inPushBack = false;
            SetTarget(x, y, tempMoveSpeed, animation);
            Action pathComplete = null;
            if (onComplete != null)
                pathComplete = () => onComplete(this);
            movePath.OnComplete = pathComplete;
        }

        public void SetDefaultWalkTarget()
        {
            inPushBack = false;
            SetTarget(-100, spawnY);
        }

        private SimpleTimer missingAnimationTimer = new SimpleTimer();
        private string lastWalkAnimation = "walk";
        private string currentAnimationName = "walk";
        private bool stunned;
        public Action OnSequenceChanged;
        public string CurrentAnimationName { get { return currentAnimationName; } }
        /// <summary>
        /// Central animation switch. Static monsters idle instead of walking, and heavily hit
        /// shooters ignore hit requests. Leaving "shoot" while shots are still in flight is refused
        /// for a live monster; otherwise it ends the ranged attack. A missing or single-frame
        /// sequence is skipped, and a 1 s timer stands in for its completion so the state machine
        /// still advances.
        /// </summary>
        public void SetAnimation(string name, bool overrideAnimationHandling = false)
        {
            if (name == "walk" && IsStaticMonster)
            {
                name = "idle";
            }
            bool skip = false;
            if (!overrideAnimationHandling)
            {
                if (HitCount > StunsAllowed && currentAnimationName == "shoot" && name == "hit")
                {
                    return;
                }
                if (currentAnimationName == "shoot" && monsterDef.Attack != null   && monsterDef.Attack.Active && name != "shoot")
                {
                    if (IsAlive && projectilesLeft > 0)
                        return;
                        
                    EndRangedAttack();
                }
            }
            // Leaving an attack lets die-after-damage monsters expire, and leaving a hit completes
            // a kill that was deferred while the hit played.
            if ((currentAnimationName == "shoot" && name != "shoot") || (currentAnimationName == "attack" && name != "attack"))
            {
                CheckDieAfterDamageHero();
            }
            else if (currentAnimationName == "hit" && health < 0 && IsInFinalHealthRange)
            {
                Killed(lastAttackedByHero);
            }
            currentAnimationName = name;
            switch (name)
            {
                case "idle":
                    monsterGraphic.SetSequence(monsterDef.AnimationFrames.Idle, 0, false);
                    if (OnSequenceChanged != null)
                        OnSequenceChanged();
                    // A stunned monster shows the first frame without playing.
                    if (stunned)
                        monsterGraphic.gotoAndStop(1);
                    else
                        monsterGraphic.gotoAndPlay(1);
                    monsterGraphic.StopAtEnd = false;
                    if (particles != null)
                        particles.Deactivate();
                    break;
                case "walk":
                    lastWalkAnimation = "walk";
                    monsterGraphic.SetSequence(monsterDef.AnimationFrames.Walk, 0, false);
                    if (OnSequenceChanged != null)
                        OnSequenceChanged();
                    if (stunned)
                        monsterGraphic.gotoAndStop(1);
                    else
                        monsterGraphic.gotoAndPlay(1);
                    monsterGraphic.StopAtEnd = false;
                    // Single-frame walk sprites get the rocking WobbleWalk motion instead.
                    if (monsterGraphic.TotalFrames == 1)
                        WobbleWalk();
                    break;
                case "attack":
                    if (monsterGraphic.NumSequences() > monsterDef.AnimationFrames.Attack)
                    {
                        monsterGraphic.SetSequence(monsterDef.AnimationFrames.Attack, 0, false);
                        if (OnSequenceChanged != null)
                            OnSequenceChanged();
                        monsterGraphic.gotoAndPlay(1);
                        monsterGraphic.StopAtEnd = true;
                        if (monsterGraphic.TotalFrames == 1)
                            skip = true;
                    }
                    else
                        skip = true;
                    if (particles != null)
                        particles.Deactivate();
                    break;
                case "shoot":
                    if (monsterGraphic.NumSequences() > monsterDef.AnimationFrames.Attack)
                    {
                        monsterGraphic.SetSequence(monsterDef.AnimationFrames.Attack, 0, false);
                        if (OnSequenceChanged != null)
                            OnSequenceChanged();
                        monsterGraphic.gotoAndPlay(1);
                        monsterGraphic.StopAtEnd = true;
                        // The firing frame is clamped to the last frame, and projectiles fire at
                        // once when the sequence is too short to reach it.
                        int firingFrame = Math.Min(monsterGraphic.TotalFrames - 1, monsterDef.ShootFrame);
                        projectilesFired = 0;
                        if (monsterGraphic.TotalFrames == 1 || monsterGraphic.TotalFrames - 1 < firingFrame)
                        {
                            AnimationFireFrame(null);
                            skip = true;
                        }
                        else
                            monsterGraphic.SetFrameEvent(monsterDef.AnimationFrames.Attack, firingFrame, AnimationFireFrame, false);
                    }
                    else
                    {
                        skip = true;
                        AnimationFireFrame(null);
                    }
                    if (particles != null)
                        particles.Deactivate();
                    break;
                case "hit":
                    if (monsterGraphic.NumSequences() > monsterDef.AnimationFrames.GetHit)
                    {
                        monsterGraphic.SetSequence(monsterDef.AnimationFrames.GetHit, 0, false);
                        if (OnSequenceChanged != null)
                            OnSequenceChanged();
                        monsterGraphic.gotoAndPlay(1);
                        monsterGraphic.StopAtEnd = true;
                        if (monsterGraphic.TotalFrames == 1)
                            skip = true;
                    }
                    else
                        skip = true;
                    if (particles != null)
                        particles.Deactivate();
                    break;
                case "die":
                    monsterGraphic.SetSequence(monsterDef.AnimationFrames.KOed, 0, false);
                    if (OnSequenceChanged != null)
                        OnSequenceChanged();
                    monsterGraphic.gotoAndPlay(1);
                    monsterGraphic.StopAtEnd = true;
                    if (particles != null)
                        particles.Deactivate();
                    break;
            }
            if (skip)
                missingAnimationTimer.Start(1f, () => CurrentAnimationCompleted(null));
        }


        /// <summary>
        /// Monsters that die after damaging a hero are set to zero health in their last range and
        /// killed without crediting a hero, optionally showing a special death graphic.
        /// </summary>
        public void CheckDieAfterDamageHero()
        {
            if (monsterDef.DieAfterDamageHero)
            {
                health = 0;
                healthBar.SetHealth(0, true);
                currentHealthRangeIndex = monsterDef.HealthRanges.Count - 1;
                Killed(new LastHitInfo(), monsterDef.DieAfterDamageGraphicID);
            }
        }

        /// <summary>
        /// Forces the idle animation to restart after a pause, because idle does not change on its
        /// own completion.
        /// </summary>
        public void ResumeAnimation()
        {
            CurrentAnimationCompleted(true);
        }

        private void CurrentAnimationCompleted(Drawable graphic)
        {
            CurrentAnimationCompleted(false);
        }

        private void CurrentAnimationCompleted()
        {
            CurrentAnimationCompleted(false);
        }

        /// <summary>
        /// Handles the end of an animation. A hit finishing at zero health in the last range
        /// completes the kill; stunned, dead or inactive monsters stop there. Otherwise it moves
        /// on: attack to idle, shoot to walk or idle depending on the standing point, hit to idle
        /// when in range or walk otherwise, and walk loops.
        /// </summary>
        private void CurrentAnimationCompleted(bool forceRestart)
        {
            if (currentAnimationName == "hit" && health <= 0 && IsInFinalHealthRange)
            {
                Killed(lastAttackedByHero);
            }
            if (stunned)
                return;
            if (health < 0 && IsInFinalHealthRange)
                return;
            if (!Active)
                return;
            switch (currentAnimationName)
            {
                case "attack":
                    SetAnimation("idle");
                    break;
                case "shoot":
                    if (!atMinRangedDistance)
                        SetAnimation("walk", true);
                    else
                        SetAnimation("idle", true);
                    break;
                case "hit":

                    if (isInRangeOfAttackTarget && !MonsterDef.IsRanged || atMinRangedDistance && MonsterDef.IsRanged)
                        SetAnimation("idle");
                    else
                        SetAnimation("walk");
                    break;
                case "walk":
                    SetAnimation("walk");
                    break;
                case "idle":
                    if (forceRestart)
                        SetAnimation("idle");
                    break;
            }
        }

        /// <summary>
        /// Replaces the path with a straight line from the current position to the point. A static
        /// monster only has its path cleared. The speed is stored after the animation change, so a
        /// null speed clears an earlier temporary one.
        /// </summary>
        public void SetTarget(int x, int y, float? tempMoveSpeed = null, string animation = "walk")
        {
            movePath.Clear();
            if (IsStaticMonster)
                return;
            movePath.AddNode(new Vector2(X, Y));
            movePath.AddNode(new Vector2(x, y));
            SetAnimation(animation);
            this.tempMoveSpeed = tempMoveSpeed;
        }

        private HashSet<EffectKey> activeGraphicEffects;

        /// <summary>
        /// Adds an effect's overlay unless it is tag-conditional and this monster lacks the tag, or
        /// it is the party-damage key polled in Update. A change_monster_graphic_id key swaps the
        /// sprite until the key is removed.
        /// </summary>
        private void CheckEffectAddedForOverlay(EffectKeyCollection collection, EffectKey effect)
        {
            if (effect.Data.ContainsKey("active_graphic_id"))
            {
                bool goAhead = true;
                if (effect.ParentEffectKeyHandler.Def.AmountFuncName == "if_monster_has_tag" &&
                    !monsterDef.Tags.Contains(SafeRead.GetString(effect.Data, "tag")))
                    goAhead = false;
                if (effect.ParentEffectKeyHandler.Def.Key == "increase_monster_damage_percent_to_party") //Special case handled in update
                    goAhead = false;
                if (goAhead)
                    AddEffectOverlay(effect);
            }
            if (effect.Data.ContainsKey("change_monster_graphic_id"))
            {
                monsterGraphic.LoadFromGraphicID(SafeRead.Int(effect.Data, "change_monster_graphic_id"));
            }
        }

        /// <summary>
        /// Reads the overlay's graphic, offsets, scale and layer from the key's data (defaults 0,
        /// 0, 1, top) and shows the frame that matches the key's amount when a frame range is
        /// given.
        /// </summary>
        private void AddEffectOverlay(EffectKey effect)
        {
            if (activeGraphicEffects == null)
                activeGraphicEffects = new HashSet<EffectKey>();
            activeGraphicEffects.Add(effect);
            int graphicId = SafeRead.Int(effect.Data, "active_graphic_id");
            GraphicDef graphic = GraphicFactory.Instance.GetGraphicDefByID(graphicId);
            float xOffset = (effect.Data.ContainsKey("active_graphic_x") ? (float)SafeRead.Double(effect.Data, "active_graphic_x") : 0);
            float yOffset = (effect.Data.ContainsKey("active_graphic_y") ? (float)SafeRead.Double(effect.Data, "active_graphic_y") : 0);
            float scale = (effect.Data.ContainsKey("active_graphic_scale") ? (float)SafeRead.Double(effect.Data, "active_graphic_scale") : 1);
            MonsterOverlay overlay = AddOverlayGraphic(graphic, effect.Data.ContainsKey("active_graphic_sort") && SafeRead.GetString(effect.Data, "active_graphic_sort") == "bottom", scale,
                                xOffset, yOffset);
            if (overlay != null)
                UpdateOverlayFrame(overlay, effect);
        }

        /// <summary>
        /// Removes an overlay only for keys tracked in activeGraphicEffects, so a key that never
        /// showed one is left alone. A removed graphic swap restores the def's graphic.
        /// </summary>
        private void CheckEffectRemovedForOverlay(EffectKeyCollection collection, EffectKey effect)
        {
            if (effect.Data.ContainsKey("active_graphic_id") && activeGraphicEffects != null && activeGraphicEffects.Contains(effect))
            {
                activeGraphicEffects.Remove(effect);
                bool goAhead = true;
                if (effect.ParentEffectKeyHandler.Def.AmountFuncName == "if_monster_has_tag" &&
                    !monsterDef.Tags.Contains(SafeRead.GetString(effect.Data, "tag")))
                    goAhead = false;
                if (goAhead)
                    RemoveEffectOverlay(effect);
            }
            if (effect.Data.ContainsKey("change_monster_graphic_id"))
            {
                monsterGraphic.LoadFromGraphicID(monsterDef.Graphic);
            }
        }

        private void RemoveEffectOverlay(EffectKey effect)
        {
            int graphicId = SafeRead.Int(effect.Data, "active_graphic_id");
            GraphicDef graphic = GraphicFactory.Instance.GetGraphicDefByID(graphicId);
            RemoveOverlayGraphic(graphic, effect.Data.ContainsKey("active_graphic_sort") && SafeRead.GetString(effect.Data, "active_graphic_sort") == "bottom");
        }

        /// <summary>
        /// Clears the parts of a life that end at death: queued damage, healing, targets, the boost
        /// flare, the health bar, DoTs and the special ability. Deactivate and undead death both
        /// use it.
        /// </summary>
        public void ClearAliveInfo()
        {
            if (lastAttackIdEffectOnHero != null)
                lastAttackIdEffectOnHero.Clear();
            queuedDamageHelper.ClearQueuedDamage();
            healTimer.Stop();
            RemoveCurrentAttackTarget();
            if (powerBoostGraphic != null)
            {
                removeChild(powerBoostGraphic);
                powerBoostGraphic.gotoAndStop(0);
            }
            healthBar.Hide();
            activeDots.Clear();
            if (specialAbilityHandler != null)
            {
                specialAbilityHandler.Deactivate();
            }
        }

        private List<AdditionalMonsterEffects> otherMonsterEffects = new List<AdditionalMonsterEffects>();
        private double totalDamageTaken;
        public Action<IEffectSource> OnMonsterHit;
        /// <summary>
        /// The last hero and attack that hit this monster, credited when a deferred kill completes.
        /// </summary>
        private LastHitInfo lastAttackedByHero = default(LastHitInfo);

        public Action<Monster> OnDeactivate;
        /// <summary>
        /// Tears down everything Activate set up: it clears the state of this life, unhooks effect
        /// callbacks and dispatcher events, ends rule effects unless they persist, returns layers,
        /// overlays and handlers to their pools, and finally notifies OnDeactivate.
        /// </summary>
        public void Deactivate()
        {
            ClearAliveInfo();
            OnSequenceChanged = null;
            if (wobbleWalkTween != null)
                wobbleWalkTween.Stop();
            if (powerScaleTween != null)
                powerScaleTween.Stop();
            if (powerBoostTimer != null)
                powerBoostTimer.Stop();


            effects.RemoveCallback("monster_scale_increase", MonsterScaleEffectCallback);
            effects.RemoveCallback("monster_dynamic_health_mod", MonsterHealthChangedDynamic);
            effects.RemoveCallback("monster_speed_mod", MonsterSpeedEffectCallback);
            effects.RemoveCallback("monster_attack_speed_mod", MonsterAttackSpeedEffectCallback);
            effects.EffectKeyAmountChanged -= EffectKeyAmountChanged;
            if (particles != null)
                particles.Deactivate();
            active = false;
            eventOrder = -1;

            effects.EffectKeyAdded -= CheckEffectAddedForOverlay;
            effects.EffectKeyRemoved -= CheckEffectRemovedForOverlay;
            effects.Parent = null;
            effects.ClearEffectKeys();
            if (undeadTimer != null)
                undeadTimer.Stop();
            RemoveUndeadOverlay();

            if (monsterDef.WaitForMonsterDeath != null)
            {
                controller.ActiveCampaignData.EventDispatcher.MonsterKilled -= CheckWaitingMonsterKilled;
            }
            waitingMonsterKilled = null;
            if (monsterDef.WaitForMonsterSpawn != null)
            {
                controller.ActiveCampaignData.EventDispatcher.MonsterSpawned -= CheckWaitingMonsterSpawned;
            }
            waitingMonsterSpawned = null;
            if (monsterEffects != null)
            {
                foreach (Pair<GameChanges.GameRules.MonsterEffect, Effect> meffect in monsterEffects)
                {
                    // A persisting effect is reapplied with a fixed duration and a neutral source,
                    // so it outlives the monster and removes itself when it finishes.
                    if (meffect.First.PersistAfterDeathSeconds != null)
                    {
                        Effect effect = meffect.Second;
                        effect.UnApply();
                        effect.SetEffectTime((float)meffect.First.PersistAfterDeathSeconds);
                        effect.UpdateSource(new SimpleEffectSource("Monster"));
                        effect.CheckRequirementsAndApply();
                        effect.RemoveOnFinish();
                    }
                    else
                        meffect.Second.UnApply();
                }
                monsterEffects.Clear();
                // Refreshes displayed campaign values, because removing the rule effects can
                // change them.
                controller.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default, false);
            }
            foreach (AdditionalMonsterEffects addy in otherMonsterEffects)
            {
                parentArea.RemoveAdditionalMonsterEffects(this, addy);
            }
            otherMonsterEffects.Clear();
            // Removes overlays without touching the list during the loop; the list is cleared
            // right after.
            foreach (MonsterOverlay overlay in overlayGraphics)
            {
                RemoveOverlay(overlay, false);
            }
			overlayGraphics.Clear();

            if (additionalLayers != null)
            {
                foreach (MonsterAdditionalGraphicLayer customLayer in additionalLayers.Values)
                {
                    customLayer.Clear();
                    customLayer.RemoveFromParent();
                    additionalLayerPool.ReturnObject(customLayer);
                }
                additionalLayers.Clear();
            }
            if (cancelEffectsTimer != null)
                cancelEffectsTimer.Stop();
            controller.ActiveCampaignData.EventDispatcher.AllHeroesKilled -= AllHeroesKilledForWalk;

            RemoveAllSpecialAttackHandlers();
            if (activeGraphicEffects != null)
                activeGraphicEffects.Clear();

            if (specialAbilityHandler != null)
            {
                Type handlerType = specialAbilityHandler.GetType();
                if (specialAbilityPool.ContainsKey(handlerType))
                    specialAbilityPool[handlerType].ReturnObject(specialAbilityHandler);
                specialAbilityHandler = null;
            }
            if (isMouseOn)
                BringToFront(false);
            controller.GameScreen.UIController.HideBossPowerupPopup(this);
            controller.ActiveCampaignData.EventDispatcher.MonsterKilled -= MonsterKilledDecreasesFavor;
            OnMonsterHit = null;
            lastDamagePopop = null;
            if (OnDeactivate != null)
                OnDeactivate(this);
        }

        VisualEffects.DamageText lastDamagePopop;
        public VisualEffects.DamageText LastDamagePopup { get { return lastDamagePopop; } }

        /// <summary>
        /// Applies damage from any source and returns true only when the monster dies in its last
        /// range. Favor ranges and waiting monsters take nothing. Otherwise the amount is scaled by
        /// the take-damage modifiers, converted to hit counts or armor chunks where the range needs
        /// it, raised to click minimums, subtracted, shown, and then checked for death or a move to
        /// the next range.
        /// </summary>
        public bool DamageMonster(double amount, MonsterDamageCategory damageType, int numUniqueHits,
            IEffectSource source = null, bool popDamage = true, CustomDamagePopup? customPopup = null, VisualEffects.DamageText useDamagePopup = null)
        {
            lastDamagePopop = null;
            if (CurrentHealthRange.HealthType == MonsterDef.MonsterHealthType.Favor)
                return false;

            if (!Attackable)
            {
                return false;
            }
            Hero hero = CrusadersObjects.GetThisAs<Hero>(source);
            AttackDef attack = CrusadersObjects.GetThisAs<AttackDef>(source);
            HeroAttackInstance.ChainedAttackDef chainedAttack = CrusadersObjects.GetThisAs<HeroAttackInstance.ChainedAttackDef>(source);
            AttackDef activeChainedAttack = chainedAttack == null ? null : chainedAttack.AttackDef;
            HeroAttackInstance attackInstance = CrusadersObjects.GetThisAs<HeroAttackInstance>(source);

            if (damageType == MonsterDamageCategory.Click)
                controller.TutorialEvents.FireMonsterClicked();

            lastAttackedByHero = new LastHitInfo() { Hero = hero, AttackDef = attack, ActiveChainedAttack = activeChainedAttack };
            // A monster sitting at exactly 0 health still takes damage, but after Killed sets
            // health to -1, further hits are ignored.
            bool damageApplied = !indestructible && health >= 0 && active;
            
            
            if (ClickDamageOnly && damageType != MonsterDamageCategory.Click)
            {
                damageApplied = false;
            }
            if (damageType == MonsterDamageCategory.Click)
            {
                if (CurrentHealthRange.HealthType == MonsterDef.MonsterHealthType.ArmorBased)
                    damageApplied = false;
            }
            
            if (damageApplied)
            {
                amount *= GetTakeDamageMod(attack, activeChainedAttack); //No damage applied when favormode, so no need to guard against a 0 multiplication

                double attackBasedDamage = 0;
                // On DPS damage, each per_attack_additional_global_dps_percent key from an attack
                // adds percent × base cooldown × global attack DPS: 50% × 2 s × 1000 adds 1000. On
                // hits-based ranges it instead adds one extra hit when at least one already
                // counted.
                if (damageType == MonsterDamageCategory.DPS)
                {
                    foreach (EffectKey perAttackEffect in effects.GetEffectsByKey("per_attack_additional_global_dps_percent", EffectKeyCollection.ParentMode.IncludeParents, new EffectKeyQueryParams(this.controller)))
                    {
                        AttackDef effectAttackDef = CrusadersObjects.GetThisAs<AttackDef>(perAttackEffect.Source);
                        if (effectAttackDef != null)
                        {
                            if (CurrentHealthRange.HealthType == MonsterDef.MonsterHealthType.HitsBased)
                            {
                                if (numUniqueHits > 0)
                                    numUniqueHits++;
                            }
                            else
                            {
                                double damage = perAttackEffect.GetDefaultComputedAmount() / 100 * effectAttackDef.GetBaseCooldownTimeForDamage(controller.ActiveCampaignData) * controller.ActiveCampaignData.AttackBasedDPS;
                                attackBasedDamage += damage;
                            }
                        }
                    }
                }
                // Hits-based ranges count hits, not damage, so the amount becomes the number of
                // unique hits.
                if (CurrentHealthRange.HealthType == MonsterDef.MonsterHealthType.HitsBased)
                    amount = numUniqueHits;
                if (CurrentHealthRange.HealthType == MonsterDef.MonsterHealthType.ArmorBased && numUniqueHits <= 0)
                    amount = 0;
                // Attack-specific multipliers match the chained attack by default, or the base
                // attack when use_chained_attack is false. Hit counts are floored, so 1 hit × 1.5
                // stays 1.
                foreach (EffectKey nowAllowed in effects.GetEffectsByKey("increase_attack_effects", EffectKeyCollection.ParentMode.IncludeParents, new EffectKeyQueryParams(controller)))
                {
                    int? testAttackDef = activeChainedAttack == null ? null : (int?) activeChainedAttack.ID;
                    if (nowAllowed.Data.ContainsKey("use_chained_attack") && SafeRead.Bool(nowAllowed.Data, "use_chained_attack") == false)
                    {
                        testAttackDef = attack == null ? null : (int?) attack.ID;
                    }
                    if (testAttackDef != null && nowAllowed.Data.ContainsKey("attack_ids") &&
                        SafeRead.ListInt(nowAllowed.Data, "attack_ids")
                            .Contains(testAttackDef.Value))
                    {
                        amount *= (1.0 + nowAllowed.GetDefaultComputedAmount() / 100);
                        if (CurrentHealthRange.HealthType == MonsterDef.MonsterHealthType.HitsBased)
                            amount = Math.Floor(amount);
                    }
                }
                // put in here for effects on attacking monster.
                if (numUniqueHits > 0)
                {
                    // The def's when-hit effects go to the attacking hero only on the first time
                    // this attack instance hits the monster.
                    if (attackInstance == null || !attackInstance.HasAttackHit(targetReference))
                    {
                        if (monsterDef.EffectsWhenHit != null && hero != null)
                        {
                            foreach (EffectDef def in monsterDef.EffectsWhenHit)
                            {
                                Effect effect = new Effect(controller, this, def, hero);
                                effect.OverrideOwnerName(monsterDef.Name);
                                effect.RemoveOnFinish();
                                effect.CheckRequirementsAndApply();
                            }
                        }
                    }
                }


				if (numUniqueHits > 0 && OnMonsterHit != null)
                    OnMonsterHit(source);
					
                if (amount > 0 || attackBasedDamage > 0)
                {
                    int oldArmor = armorLeft;
                    // Click damage is raised to at least a percent of max health and to at least
                    // some seconds of global DPS: with max health 10000 and a 1% key, a click
                    // deals at least 100.
                    if(damageType == MonsterDamageCategory.Click)
                    {
                        EffectKeyQueryParams queryParams = new EffectKeyQueryParams(controller);
                        foreach(EffectKey clickDamageEk in controller.ActiveCampaignData.EffectKeys
                            .GetEffectsByKey("click_damage_percent_max_health", EffectKeyCollection.ParentMode.IncludeParents, queryParams))
                        {
                            double amountOfMax = clickDamageEk.GetDefaultComputedAmount()/100;
                            if(amount < maxHealth * amountOfMax) amount = maxHealth*amountOfMax;
                        }
                        foreach(EffectKey clickDamageEk in controller.ActiveCampaignData.EffectKeys
                            .GetEffectsByKey("click_damage_seconds_global_dps", EffectKeyCollection.ParentMode.IncludeParents, queryParams))
                        {
                            double amountOfMax = clickDamageEk.GetDefaultComputedAmount();
                            if(amount < controller.ActiveCampaignData.AttackBasedDPS * amountOfMax) amount = 
                                    controller.ActiveCampaignData.AttackBasedDPS*amountOfMax;
                        }
                    }
                    health -= amount + attackBasedDamage;
                    // Armor cannot lose more than one chunk per hit: health is held at the floor
                    // of the next chunk. For example, maxHealth 100 with 4 chunks gives 25 each;
                    // 60 damage from 100 would leave 40, but it is held at 75 and one chunk
                    // breaks.
                    if (CurrentHealthRange.HealthType == MonsterDef.MonsterHealthType.ArmorBased)
                    {
                        double armorMax = maxHealth / armorTotal;
                        double armorMin = armorMax * Math.Max(0, armorLeft - 1);
                        if (health < armorMin)
                        {
                            health = armorMin;
                            armorLeft = Math.Max(0, armorLeft - 1);
                        }
                    }
                    totalDamageTaken += amount + attackBasedDamage;
                    double healtondeci = health;
                    if (CurrentHealthRange.HealthType == MonsterDef.MonsterHealthType.ArmorBased)
                    {
                        // The armor bar shows whole chunks left, not exact health, and it wiggles
                        // when a hit fails to break a chunk.
                        healtondeci = armorLeft*(maxHealth/armorTotal);
                        //Wiggle the chunks if the damage did not break a piece of armor
                        if ((amount+attackBasedDamage) > 0 && armorLeft == oldArmor)
                        {
                            healthBar.ChunkWiggle();
						}
					}
                    healthBar.SetHealth(healtondeci, true);
                    PositionHealthBar();
                    if (popDamage)
                    {
                        if (CurrentHealthRange.HealthType != MonsterDef.MonsterHealthType.HitsBased)
                        {
                            if (amount > 0)
                            {
                                if (useDamagePopup != null)
                                {
                                    useDamagePopup.AddDamage(amount);
                                }
                                else if (customPopup.HasValue)
                                {
                                    lastDamagePopop = PopCustomDamageText(amount, customPopup.Value.Color, customPopup.Value.CustomGraphic);
                                }
                                else
                                {
                                    lastDamagePopop = PopDamageText(amount, damageType);
                                }
                            }
                            // The extra attack-based damage gets its own light red popup 0.4 s
                            // later, so it is not merged into the main number.
                            if (attackBasedDamage > 0)
                                PopCustomDamageText(attackBasedDamage, new Color(1f, .3f, .3f), null, .4f);
                        }
                    }

                    // The effect_on_clicked_monster keys fire only on clicks that do not kill the
                    // monster in its last range.
                    if (health > 0 || !IsInFinalHealthRange)
                    {
                        if (damageType == MonsterDamageCategory.Click)
                        {
                            foreach (EffectKey onClickEffect in
                                effects.GetEffectsByKey("effect_on_clicked_monster", EffectKeyCollection.ParentMode.IncludeParents))
                            {
                                Dictionary<string, object> monsterEffect = SafeRead.DictStrObj(onClickEffect.Data, "effect");
                                EffectDef eff = EffectDef.GetEffectDefFromString(null, monsterEffect);
                                Effect effect = new Effect(controller,
                                    new SimpleEffectSource("clicking on this monster"), eff, this);
                                effect.OverrideOwnerName("Clicking");
                                if (monsterEffect.ContainsKey("time_stack_type"))
                                    effect.SetEffectTimeStack(EffectKeyDef.GetTimeStackType(SafeRead.GetString(monsterEffect,"time_stack_type")));
                                effect.RemoveOnFinish();
                                effect.CheckRequirementsAndApply();
                            }
                        }
                    }
                }
                CancelAtStartOnlyProperties();

                // Death is deferred while the hit animation plays, unless a death animation
                // replaces it; MonsterHitEffectScaleFinished or the animation end completes it.
                // Zero health in an earlier range moves on to the next range.
                if (health <= 0)
                {
                    if (IsInFinalHealthRange)
                    {
                        if (currentAnimationName != "hit" ||
                            (monsterDef.DeathAnimation != null && monsterDef.DeathAnimationReplacesHit))
                        {
                            Killed(lastAttackedByHero);
                        }
                        return true;
                    }
                    else
                    {
                        NextHealthRange();
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs on every monster death in the campaign, but only while this monster is in a favor
        /// range.
        /// </summary>
        private void MonsterKilledDecreasesFavor(ActiveCampaignData e, MonsterDef def)
        {
            if (CurrentHealthRange.HealthType == MonsterDef.MonsterHealthType.Favor)
            {
                DecreaseFavor(monsterDef.KillsDecreaseFavor.Value);
            }
        }

        /// <summary>
        /// The only way to lower a favor range, since DamageMonster ignores favor ranges. It
        /// follows the same death and next-range rules.
        /// </summary>
        public bool DecreaseFavor(double amount, bool popDamage = true)
        {
            if (!Attackable || indestructible || health <= 0 || !active)
                return false;
            if (CurrentHealthRange.HealthType == MonsterDef.MonsterHealthType.Favor)
            {
                health -= amount;
                healthBar.SetHealth(health, true);
                PositionHealthBar();
                if (popDamage && amount > 0)
                {
                    lastDamagePopop = PopDamageText(amount, MonsterDamageCategory.Other);
                }
                CancelAtStartOnlyProperties();
                if (health <= 0)
                {
                    if (IsInFinalHealthRange)
                    {
                        if (currentAnimationName != "hit" ||
                         (monsterDef.DeathAnimation != null && monsterDef.DeathAnimationReplacesHit))
                            Killed(lastAttackedByHero);
                        return true;
                    }
                    else
                    {
                        NextHealthRange();
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Deals all remaining health, without crediting a hero. With allHealthRanges, it jumps to
        /// the last range and kills; otherwise it only moves on to the next range, which refills
        /// health.
        /// </summary>
        public void KillMonster(bool popDamage = true, bool allHealthRanges = true)
        {
            lastAttackedByHero = new LastHitInfo();
            double amount = health; //Deal fatal damage
            health = -1; //Kill monster
            totalDamageTaken += amount;
            healthBar.SetHealth(health, true);
            if (popDamage)
            {
                if (CurrentHealthRange.HealthType != MonsterDef.MonsterHealthType.HitsBased)
                    PopDamageText(amount, MonsterDamageCategory.Other);
            }
            CancelAtStartOnlyProperties();
            if (health <= 0)
            {
                if (allHealthRanges || IsInFinalHealthRange)
                {
                    currentHealthRangeIndex = monsterDef.HealthRanges.Count - 1;
                    if (currentAnimationName != "hit" ||
                     (monsterDef.DeathAnimation != null && monsterDef.DeathAnimationReplacesHit))
                        Killed(lastAttackedByHero);
                }
                else
                {
                    NextHealthRange();
                }
            }
        }

        /// <summary>
        /// Favor ranges never heal; hits-based and armor-based ranges heal only when forced. Health
        /// is capped at max, and the green text shows only the amount actually gained.
        /// </summary>
        public void HealMonster(double amount, bool popText = false, bool force = false)
        {
            if (CurrentHealthRange.HealthType == MonsterDef.MonsterHealthType.Favor)
                return;
            if (CurrentHealthRange.HealthType == MonsterDef.MonsterHealthType.HitsBased && !force)
                return;
            if (CurrentHealthRange.HealthType == MonsterDef.MonsterHealthType.ArmorBased && !force)
                return;


            double oldHealth = health;
            health = Math.Min(maxHealth, health + amount);
            healthBar.SetHealth(health, false);
            if (oldHealth < health && popText)
                PopCustomDamageText("+" + (health - oldHealth), Color.green, null);
        }

        /// <summary>
        /// The new range starts at full health, damage left over from the finishing blow is not
        /// carried into it, and the old bar fades out.
        /// </summary>
        void NextHealthRange()
        {
            currentHealthRangeIndex++;
            maxHealth = CalculateMaxHealth();
            health = maxHealth; //This instant of damage gets no mods
            InitHealthBar(true);
        }

        /// <summary>
        /// Multiplies every matching booster into the monster_take_damage_mod chain value. Two +50%
        /// boosters give 1 × 1.5 × 1.5 = 2.25, and a decrease of 20% multiplies by 0.8. Favor
        /// ranges return 0.
        /// </summary>
        public double GetTakeDamageMod(AttackDef sourceAttack=null, AttackDef chainedSourceAttack=null)
        {
            if (CurrentHealthRange.HealthType == MonsterDef.MonsterHealthType.Favor)
                return 0;
            double ret = effects.GetEffectChainValue("monster_take_damage_mod", 1,
                new EffectKeyQueryParams(parentArea.GameController));
            EffectKeyQueryParams queryParams = new EffectKeyQueryParams(controller);
            foreach (EffectKey booster in effects.GetEffectsByKey("increase_monster_damage_if_from_attacks",
                EffectKeyCollection.ParentMode.IncludeParents, queryParams))
            {
                int? testAttackDef = chainedSourceAttack == null ? null : (int?)chainedSourceAttack.ID;
                if (booster.Data.ContainsKey("use_chained_attack") && SafeRead.Bool(booster.Data, "use_chained_attack") == false)
                {
                    testAttackDef = sourceAttack == null ? null : (int?)sourceAttack.ID;
                }
                if (testAttackDef != null && booster.Data.ContainsKey("attack_ids") &&
                    SafeRead.ListInt(booster.Data, "attack_ids").Contains(testAttackDef.Value))
                    ret *= (1.0 + booster.GetDefaultComputedAmount() / 100);
            }
            // Boosts damage when the monster carries any key that belongs to the effect definition
            // named by effect_id.
            foreach (EffectKey booster in effects.GetEffectsByKey("increase_monster_damage_if_affected_by",
                    EffectKeyCollection.ParentMode.IncludeParents, queryParams))
            {
                int effectId = SafeRead.Int(booster.Data, "effect_id");
                EffectDef find = CrusadersGameDataSet.Instance.GetEffectDefByID(effectId);
                bool hasEffect = false;
                if (find != null)
                {
                    foreach (EffectKeyParams param in find.EffectKeyParams)
                    {
                        foreach (EffectKey ek in effects.GetEffectsByKey(param.Def.Key, EffectKeyCollection.ParentMode.IncludeParents, queryParams))
                        {
                            if (ek.ParentEffect.Def.ID == effectId)
                            {
                                hasEffect = true;
                                break;
                            }
                        }
                        if (hasEffect)
                            break;
                    }
                }

                if (hasEffect)
                    ret *= (1.0 + booster.GetDefaultComputedAmount() / 100);
            }
            if (health < maxHealth)
            {
                foreach (EffectKey booster in effects.GetEffectsByKey("increase_monster_damage_when_damaged",
                    EffectKeyCollection.ParentMode.IncludeParents, queryParams))
                {
                    ret *= (1.0 + booster.GetDefaultComputedAmount() / 100);
                }
            }

            // Whether the monster is attacking is looked up once, and only if a key needs it.
            bool? isAttacking = null;
            foreach (EffectKey booster in effects.GetEffectsByKey("increase_monster_damage_when_attacking",
                                         EffectKeyCollection.ParentMode.IncludeParents, queryParams))
            {
                if (isAttacking == null)
                    isAttacking = controller.Formation.Slots.Any(s => s.IsMonsterAttacking(this));
                if (isAttacking == true)
                    ret *= (1.0 + booster.GetDefaultComputedAmount() / 100);
            }
            // Damage-type boosters are tested against the chained attack's damage types only.
            if (chainedSourceAttack != null)
            {
                foreach (EffectKey booster in effects.GetEffectsByKey("increase_monster_damage_from",
                                     EffectKeyCollection.ParentMode.IncludeParents, queryParams))
                {
                    if (booster.Data.ContainsKey("damage_types") && TagParser.Parse(SafeRead.GetString(booster.Data, "damage_types"), chainedSourceAttack.DamageTypes))
                        ret *= (1.0 + booster.GetDefaultComputedAmount() / 100);
                }
                foreach (EffectKey booster in effects.GetEffectsByKey("decrease_monster_damage_from",
                                     EffectKeyCollection.ParentMode.IncludeParents, queryParams))
                {
                    if (booster.Data.ContainsKey("damage_types") && TagParser.Parse(SafeRead.GetString(booster.Data, "damage_types"), chainedSourceAttack.DamageTypes))
                        ret *= (1.0 - booster.GetDefaultComputedAmount() / 100);
                }
            }

            return ret;
        }

        public double GetAttackDamageMod()
        {
            return effects.GetEffectChainValue("monster_attack_damage_mod", 1,
                new EffectKeyQueryParams(parentArea.GameController));
        }

        /// <summary>
        /// Explosion chains recurse: an explosion's DamageMonster can kill another monster, whose
        /// death explodes in turn. The depth counter resets the kill tally at the outermost
        /// explosion and fires the explosion-kills event once, when the chain unwinds.
        /// </summary>
        private static int inMonsterExplosionChain = 0;
        private static int numMonstersExploded = 0;
        private static ObjectPool<Drawable, string> explosionGraphics = new ObjectPool<Drawable, string>();

        private static readonly Dictionary<string, Type> MonsterDeathAnimations = new Dictionary<string, Type>()
        {
            { "roof_collapse", typeof (MonsterDeathRoofCollapse) }
        };
        private static Dictionary<Type, ObjectPool<MonsterDeathAnimationHandler, CrusadersGameController>> deathAnimationPool = new Dictionary<Type, ObjectPool<MonsterDeathAnimationHandler, CrusadersGameController>>();


        private MonsterDeathAnimationHandler deathAnimation = null;
        

        /// <summary>
        /// Pooled per type, like the special handlers; an unknown name returns null.
        /// </summary>
        public MonsterDeathAnimationHandler GetNewDeathAnimationHandler(string handlerType)
        {
            System.Type type = null;
            if (MonsterDeathAnimations.ContainsKey(handlerType))
                type = MonsterDeathAnimations[handlerType];
            if (type != null)
            {
                if (!deathAnimationPool.ContainsKey(type))
                {
                    deathAnimationPool.Add(type, new ObjectPool<MonsterDeathAnimationHandler, CrusadersGameController>(type));
                }
                MonsterDeathAnimationHandler handler = deathAnimationPool[type].GetNextObject(controller);
                return handler;
            }
            return null;
        }


        /// <summary>
        /// Records who dealt the final blow; an empty one means no hero gets credit.
        /// </summary>
        public struct LastHitInfo
        {
            public Hero Hero;
            public AttackDef AttackDef;
            public AttackDef ActiveChainedAttack;
            public LastHitInfo(Hero hero=null, AttackDef attackDef=null, AttackDef activeChainedAttack=null)
            {
                Hero = hero;
                AttackDef = attackDef;
                ActiveChainedAttack = activeChainedAttack;
            }
        }

        public struct CustomDamagePopup
        {
            public Color Color;
            public int? CustomGraphic;
        }

        /// <summary>
        /// Runs once per life, because later calls find the monster no longer alive. It drops
        /// targets, sets health to -1 and the state to Dying, and then either hands off to the
        /// def's death animation handler or runs both death phases immediately.
        /// </summary>
        public void Killed(LastHitInfo killingBlow, int? specialDeathGraphic =null)
        {
            if (!IsAlive)
                return;
            RemoveCurrentAttackTarget();
            health = -1;
            state = MonsterState.Dying;
            healthBar.Hide();
            RemoveAllSpecialAttackHandlers();
            controller.ActiveCampaignData.EventDispatcher.AllHeroesKilled -= AllHeroesKilledForWalk;
            if (monsterDef.DeathAnimation != null)
            {
                deathAnimation = GetNewDeathAnimationHandler(monsterDef.DeathAnimation);
                deathAnimation.Go(this, killingBlow, specialDeathGraphic);
            }
            else
            {
                DoAtDeathActions(killingBlow, specialDeathGraphic);
                DoDeathFinishedActions(killingBlow);
            }
        }

        /// <summary>
        /// Runs death effects. The rule effects marked for death start, monsters may explode,
        /// monsters may be spawned, kill-triggered rule effects apply, the body hides unless it
        /// will rise as undead, and a sound and an optional special clip play.
        /// </summary>
        public void DoAtDeathActions(LastHitInfo killingBlow, int? specialDeathGraphic)
        {
            StartEffects(true);
            foreach (EffectKey death in effects.GetEffectsByKey("chance_monster_death_explodes",
                                            EffectKeyCollection.ParentMode.IncludeParents))
            {
                if (death.Data.ContainsKey("chance") && death.Data.ContainsKey("damage") && death.Data.ContainsKey("radius"))
                {
                    // The chance is the key's percent plus the mod. Damage is a percent of this
                    // monster's default max health, and the radius is a percent of the play area
                    // width: 10 covers a tenth of the width.
                    double deathChance = SafeRead.Double(death.Data, "chance") + effects.GetEffectChainValue("monster_explodes_chance_mod", 0,
                                        new EffectKeyQueryParams(controller));
                    deathChance /= 100;
                    double rand = Utils.RandomDouble();
                    if (rand <= deathChance)
                    {
                        if (inMonsterExplosionChain == 0)
                            numMonstersExploded = 0;

                        inMonsterExplosionChain++;
                        double damage = SafeRead.Double(death.Data, "damage") + effects.GetEffectChainValue("monster_explodes_damage_mod", 0,
                                        new EffectKeyQueryParams(controller));
                        damage /= 100;
                        double radius = SafeRead.Double(death.Data, "radius");
                        radius /= 100;
                        foreach (Monster monsterInRange in parentArea.GetMonstersInRange(X, Y, controller.PlayAreaRect.PlayAreaRect.width * (float)radius))
                        {
                            if (monsterInRange != this && monsterInRange.health > 0)
                            {
                                CreateExplosion(monsterInRange.X, monsterInRange.Y, .6f, .2f);
                                if (monsterInRange.DamageMonster(monsterDef.DefaultHealthRange.MaxHealth * damage, Monster.MonsterDamageCategory.Other, 1))
                                    numMonstersExploded++;
                            }
                        }
                        CreateExplosion(X, Y, 1);
                        inMonsterExplosionChain--;
                        if (inMonsterExplosionChain == 0 && numMonstersExploded > 0)
                            controller.ActiveCampaignData.EventDispatcher.FireMonsterExplosionKills(numMonstersExploded);
                    }
                }
            }
            if (monsterDef.SpawnsOnDeath != null && controller.Area.Active)
            {
                int count = 1;
                if (monsterDef.SpawnsOnDeath.ContainsKey("monster_id"))
                {
                    int monsterId = SafeRead.Int(monsterDef.SpawnsOnDeath, "monster_id");
                    if (monsterDef.SpawnsOnDeath.ContainsKey("count"))
                        count = SafeRead.Int(monsterDef.SpawnsOnDeath, "count");
                    Dictionary<string, object> properties = null;
                    if (monsterDef.SpawnsOnDeath.ContainsKey("properties"))
                        properties = SafeRead.DictStrObj(monsterDef.SpawnsOnDeath, "properties");
                    // The first spawn appears at the exact death position; later ones are
                    // scattered up to 15 px in each direction. They skip the spawn transition and
                    // are linked to this monster's generator.
                    for (int i = 0; i < count; i++)
                    {
                        MonsterDef spawnMonster = controller.ActiveCampaignData.CurrentArea.CreateMonsterDef(monsterId,
                                                    properties);
                        int spawnX = (int)X;
                        int spawnY = (int)Y;
                        if (i > 0)
                        {
                            spawnX += (int)(Utils.RandomDouble() * 30 - 15);
                            spawnY += (int)(Utils.RandomDouble() * 30 - 15);
                        }
                        Monster newMon = controller.Area.ActivateMonster(spawnMonster, monsterGenerator, spawnX, spawnY);
                        if (monsterGenerator != null && newMon != null)
                            monsterGenerator.AddChainedMonster(this, newMon);
                        if (newMon != null)
                            newMon.DoneTransitioning();
                    }
                }
            }
            if (controller.CurrentRules != null && controller.CurrentRules.EffectsWhenMonsterKilled != null)
            {
                foreach (GameChanges.GameRules.EffectsWhenMonsterKilledInfo trigger in controller.CurrentRules.EffectsWhenMonsterKilled)
                {
                    // Triggers that need a hero fire only when a hero landed the blow, and they
                    // are owned by that hero; the others fall back to the campaign as owner.
                    if (killingBlow.Hero != null || !trigger.NeedsHero)
                    {
                        if (trigger.MonsterIds == null || trigger.MonsterIds.Contains(monsterDef.ID))
                        {
                            if (trigger.Effects.Count > 0)
                            {
                                int? randomEffect = null;
                                // Random triggers apply one effect chosen at random instead of all
                                // of them.
                                if (trigger.Random)
                                    randomEffect = (int)(Math.Floor(Utils.RandomDouble() * trigger.Effects.Count));
                                for (int i = 0; i < trigger.Effects.Count; i++)
                                {
                                    if (randomEffect == null || randomEffect.Value == i)
                                    {
                                        Effect effect =
                                            new Effect(controller,
                                                       new SimpleEffectSource(monsterDef.Name),
                                                       trigger.Effects[i],
                                                       (killingBlow.Hero == null
                                                           ? (IEffectOwner)
                                                             controller.ActiveCampaignData
                                                           : (IEffectOwner)killingBlow.Hero));
                                        if (trigger.NeedsHero)
                                            effect.Owner = killingBlow.Hero;
                                        effect.RemoveOnFinish();
                                        effect.CheckRequirementsAndApply();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Monsters that will rise again stay visible to show the undead state.
            if (monsterDef.UndeadRespawnTime == null)
            {
                Visible = false;
                if (additionalLayers != null)
                {
                    foreach (MonsterAdditionalGraphicLayer customLayer in additionalLayers.Values)
                    {
                        customLayer.Visible = false;
                    }
                }
            }
            if (monsterDef.Sounds.ContainsKey("death"))
                SoundPlayer.Instance.PlaySound(SafeRead.Int(monsterDef.Sounds, "death"), .5f, true);
            else
                SoundPlayer.Instance.PlaySound(12, .5f, true);
            // The clip is placed on the monster layer so it stays after the monster hides, and it
            // returns to its pool when done.
            if (specialDeathGraphic != null)
            {
                Drawable clip = otherDeathClips.GetNextObject();
                clip.LoadFromGraphicID((int)specialDeathGraphic);
                controller.Area.GetMonsterLayer().addChild(clip);
                clip.X = X;
                clip.Y = Y;
                clip.StopAtEnd = true;
                clip.AnimationCompleted = delegate(Drawable c)
                    {
                        controller.Area.GetMonsterLayer().removeChild(c);
                        otherDeathClips.ReturnObject(c);
                    };
                clip.gotoAndPlay(1);
            }
        }

        private static ObjectPool<Drawable> otherDeathClips = new ObjectPool<Drawable>();


        /// <summary>
        /// Ends the dying phase. An undead monster clears its live state, shows its undead overlay
        /// and reuses the health bar as a grey countdown that Update fills from the timer, then
        /// respawns. Only a true kill deactivates the monster, and the death handler returns to its
        /// pool.
        /// </summary>
        public void DoDeathFinishedActions(LastHitInfo killingBlow)
        {
            state = MonsterState.Killed;
            bool trueKill = true;
            if (monsterDef.UndeadRespawnTime != null)
            {
                ClearAliveInfo();
                trueKill = false;
                if (monsterDef.Properties.ContainsKey("undead_graphic_id"))
                {
                    double x = monsterDef.Properties.ContainsKey("undead_graphic_x") ? SafeRead.Double(monsterDef.Properties, "undead_graphic_x") : 0;
                    double y = monsterDef.Properties.ContainsKey("undead_graphic_y") ? SafeRead.Double(monsterDef.Properties, "undead_graphic_y") : 0;
                    double scale = monsterDef.Properties.ContainsKey("undead_graphic_scale") ? SafeRead.Double(monsterDef.Properties, "undead_graphic_scale") : 1;
                    bool bottom = monsterDef.Properties.ContainsKey("undead_graphic_bottom") ? SafeRead.Bool(monsterDef.Properties, "undead_graphic_bottom") : false;
                    undeadOverlay = AddOverlayGraphic(GraphicFactory.Instance.GetGraphicDefByID(SafeRead.Int(monsterDef.Properties, "undead_graphic_id")),
                                                                        bottom, (float)scale, (float)x, (float)y);
                }
                healthBar.Init(monsterDef, (double)monsterDef.UndeadRespawnTime, null, null, 1, new MonsterHealthBar.InnerBarGraphics() { Bar = "HealthBarDarkGrey", LightBar = "HealthBarDarkGrey" });
                healthBar.Show();
                PositionHealthBar();

                if (undeadTimer == null)
                    undeadTimer = new SimpleTimer();
                undeadTimer.Start((float)monsterDef.UndeadRespawnTime, UndeadRespawn);
            }
            if (deathAnimation != null)
            {
                Type handlerType = deathAnimation.GetType();
                if (deathAnimationPool.ContainsKey(handlerType))
                    deathAnimationPool[handlerType].ReturnObject(deathAnimation);
                deathAnimation = null;
            }
            if (trueKill)
                active = false;
            if (OnKilled != null)
                OnKilled(this, killingBlow, trueKill);
        }

        /// <summary>
        /// Brings an undead monster back with full health in its first range and restarts live
        /// behaviour.
        /// </summary>
        private void UndeadRespawn()
        {
            SetAliveInfo();
            StartLive();
        }

        Monster.MonsterOverlay undeadOverlay = null;

        void RemoveUndeadOverlay()
        {
            if (undeadOverlay != null)
            {
                RemoveOverlayGraphic(undeadOverlay);
                undeadOverlay = null;
            }
        }

        /// <summary>
        /// With a range, the explosion is delayed by a random time up to that range, so chained
        /// blasts do not all fire on the same frame.
        /// </summary>
        void CreateExplosion(float x, float y, float scale = 1, float timerRange = 0)
        {
            if (timerRange == 0)
                CreateExplosionInternal(x, y, scale);
            else
            {
                new SimpleTimer((float)Utils.RandomDouble() * (timerRange), () => CreateExplosionInternal(x, y, scale));
            }
        }

        void CreateExplosionInternal(float x, float y, float scale)
        {
            // Explosions go on the character layer at depth y + 1 and return to the pool when
            // their animation ends.
            Drawable explosion = explosionGraphics.GetNextObject("EffectExplosion");
            explosion.X = x;
            explosion.Y = y;
            explosion.ScaleX = explosion.ScaleY = scale;
            explosion.StopAtEnd = true;
            explosion.AnimationCompleted = (Drawable d) =>
                {
                    d.RemoveFromParent();
                    explosionGraphics.ReturnObject(d);
                };
            explosion.Z = y+1;
            explosion.gotoAndPlay(1);
            controller.GameScreen.CharacterLayer.addChild(explosion);
        }

        public bool Stunned { get { return stunned; } }

        /// <summary>
        /// Refused when the def forbids stuns. A second stun while already stunned is refused
        /// rather than extended. It pauses the monster until the timer calls StunDone.
        /// </summary>
        public bool Stun(float time, int? stunGraphic = null)
        {
            if (!monsterDef.AllowStun)
                return false;
            if (stunned)
                return false;
            stunned = true;
            ShowStunnedAnimation(stunGraphic);
            Pause();
            stunTimer.Start(time, StunDone);
            return true;
        }

        /// <summary>
        /// Runs at most once per life: it ends the start-only click, invisibility and
        /// indestructibility properties that have no timers of their own.
        /// </summary>
        void CancelAtStartOnlyProperties()
        {
            if (hasCancelableEffects)
            {
                hasCancelableEffects = false;
                if (cancelEffectsTimer != null)
                    cancelEffectsTimer.Stop();
                if (clickDamageOnly && monsterDef.StartClickDamageOnly)
                    clickDamageOnly = false;
                if (invisible && monsterDef.StartInvisible && monsterDef.RemoveInvisibleTimer == null)
                    RemoveInvisibility();
                if (indestructible && monsterDef.StartIndestructible && monsterDef.RemoveIndestructibleTimer == null)
                    RemoveIndestructibility();
            }
        }

        /// <summary>
        /// Reattaches the graphic and health bar. Overlays created while invisible were never
        /// attached, so they are added now.
        /// </summary>
        private void RemoveInvisibility()
        {
            bool wasInvis = invisible;
            if (removeInvisibleTimer != null)
                removeInvisibleTimer.Stop();
            invisible = false;
            addChild(monsterGraphic);
            addChild(healthBar);
            if (wasInvis)
            {
                foreach (MonsterOverlay overlay in overlayGraphics)
                {
                    AddChildOverlay(overlay);
                }
            }
        }

        private void RemoveIndestructibility()
        {
            if (removeIndestructibleTimer != null)
                removeIndestructibleTimer.Stop();
            indestructible = false;
        }

        /// <summary>
        /// Clearing the targets also detaches the monster from each slot's attacker list.
        /// </summary>
        void RemoveCurrentAttackTarget()
        {
            if (currentAttackTargets.HasTargets)
            {
                currentAttackTargets.Clear();
                isInRangeOfAttackTarget = false;
                atMinRangedDistance = false;
            }
        }

        bool inPushBack = false;
        public bool InPushBack { get { return inPushBack; } }
        bool isMouseOn = false;
        /// <summary>
        /// Knocks the monster right by the amount, with a random Y shift of plus or minus 30, at a
        /// temporary speed of 800, and drops its targets. Monsters still transitioning in and
        /// static monsters ignore it.
        /// </summary>
        public void PushBack(float amount)
        {
            if (transitioning)
                return;
            if (IsStaticMonster)
                return;
            inPushBack = true;
            RemoveCurrentAttackTarget();
            SetTarget((int)(X + amount), (int)(Y - 30 + Utils.RandomDouble() * 60), 800);
        }

        MonsterOverlay FindFirstOverlay(int graphicId)
        {
            foreach (var overlay in overlayGraphics)
            {
                if (overlay.Def.ID == graphicId)
                {
                    return overlay;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches on graphic ID, layer and scale; offsets are not compared, and the last match in
        /// the list wins. With createIfNotFound, it builds a pooled overlay that ignores the mouse
        /// and attaches it unless the monster is invisible.
        /// </summary>
        public MonsterOverlay FindOverlay(GraphicDef def, bool isBottom, float scale, bool createIfNotFound,
                                                float xOffset =0, float yOffset=0)
        {

            MonsterOverlay ret = null;
            foreach (var overlay in overlayGraphics)
            {
                if (overlay.Def.ID == def.ID && overlay.IsBottom == isBottom && overlay.Scale == scale)
                {
                    ret = overlay;
                }
            }
            if (ret == null && createIfNotFound)
            {
                ret = new MonsterOverlay();
                ret.Def = def;
                ret.Overlay = overlayGraphicPool.GetNextObject();
                ret.Overlay.SetGraphicDef(def);
                ret.Overlay.X = xOffset;
                ret.Overlay.Y = yOffset;
                ret.Overlay.MouseEnabled = false;
                ret.Overlay.MouseChildren = false;
                ret.Overlay.gotoAndPlay(0);

                // On consoles, the gamepad selection overlay starts dimmed until
                // OnGamepadSelectionChanged brightens it.
                if (GameSettings.IsConsole && ret.Def == selectDef)
                {
                    ret.Overlay.Alpha = unselectedAlpha;
                }
                else
                {
                    ret.Overlay.Alpha = 1.0f;
                }

                ret.Overlay.ScaleX = ret.Overlay.ScaleY = scale;
                ret.Scale = scale;
                ret.IsBottom = isBottom;
                ret.XOffset = xOffset;
                ret.YOffset = yOffset;
                if (!invisible)
                    AddChildOverlay(ret);
                overlayGraphics.Add(ret);
            }
            return ret;
        }

        /// <summary>
        /// Maps the key's amount linearly onto the overlay's frames. For example, a range of 0 to
        /// 100, an amount of 40 and 10 frames give frame 4; a missing range reads as -1 and leaves
        /// the frame alone.
        /// </summary>
        void UpdateOverlayFrame(MonsterOverlay overlay, EffectKey effect)
        {
            if (effect.Data.ContainsKey("active_graphic_amount_frame_range"))
            {
                Pair<double,double> range = SafeRead.DoubleRangeNoTag(effect.Data, "active_graphic_amount_frame_range", -1);
                if (range.First != -1)
                {
                    double delta = Math.Max(0, Math.Min(1, (effect.GetDefaultComputedAmount() - range.First) / (range.Second - range.First)));
                    int frame = Math.Min(overlay.Overlay.TotalFrames - 1, (int)Math.Floor(delta * overlay.Overlay.TotalFrames));
                    overlay.Overlay.gotoAndStop(frame);
                }
            }
        }

        /// <summary>
        /// Bottom overlays are inserted at the graphic's index so they draw beneath the monster.
        /// </summary>
        void AddChildOverlay(MonsterOverlay overlay)
        {
            if (!overlay.IsBottom)
                addChild(overlay.Overlay);
            else
                addChildAt(overlay.Overlay, getChildIndex(monsterGraphic));
        }

        /// <summary>
        /// Overlays are reference counted, so several effects can share one graphic and it
        /// disappears only when the last of them removes it.
        /// </summary>
        public MonsterOverlay AddOverlayGraphic(GraphicDef def, bool isBottom = false, float scale = 1, float xOffset = 0, float yOffset = 0)
        {
            MonsterOverlay ret = FindOverlay(def, isBottom, scale, true,xOffset, yOffset);
            ret.Count++;
            return ret;
        }

        /// <summary>
        /// The overlay is pooled away only when its count reaches zero.
        /// </summary>
        public void RemoveOverlayGraphic(MonsterOverlay overlay)
        {
            if (overlay.Count > 0)
            {
                overlay.Count--;
                if (overlay.Count <= 0)
                    RemoveOverlay(overlay, true);
            }
        }

        public void RemoveOverlayGraphic(GraphicDef def, bool isBottom = false, float scale = 1)
        {
            MonsterOverlay overlay = FindOverlay(def, isBottom, scale, false);
            if (overlay != null)
            {
                RemoveOverlayGraphic(overlay);
            }
        }

        /// <summary>
        /// Returns the drawable to the pool and nulls it, so the overlay entry cannot reuse a
        /// recycled drawable.
        /// </summary>
        void RemoveOverlay(MonsterOverlay overlay, bool removeFromList)
        {
            overlay.Count = 0;
            overlay.Overlay.stop();
            overlay.Overlay.RemoveFromParent();
            overlay.Overlay.ClearSprite();
            overlayGraphicPool.ReturnObject(overlay.Overlay);

            overlay.Overlay = null;
            if (removeFromList)
                overlayGraphics.Remove(overlay);
        }

        /// <summary>
        /// One shared overlay graphic: the key fields identify it for FindOverlay, and Count tracks
        /// how many users hold it.
        /// </summary>
        public class MonsterOverlay
        {
            public GraphicDef Def;
            public Drawable Overlay;
            public int Count;
            public bool IsBottom;
            public float Scale;
            public float XOffset, YOffset;
        }

        private static ObjectPool<Drawable> overlayGraphicPool = new ObjectPool<Drawable>();

        protected List<MonsterOverlay> overlayGraphics = new List<MonsterOverlay>();

        protected static GraphicDef slowedDef = GraphicFactory.Instance.GetGraphicDefByName("Effect_ShardRevealBlue");
        private static GraphicDef stunnedDef = GraphicFactory.Instance.GetGraphicDefByID(4175);

        /// <summary>
        /// Predicts where the monster will be after the given time by moving along its path at the
        /// current speed; a finished or empty path gives its current position.
        /// </summary>
        public Vector2 EstimatePositionIn(float duration)
        {
            if (movePath.Complete || !movePath.HasPath)
                return new Vector2(X, Y);
            return movePath.GetPositionIn(duration * GetCurrentSpeed());
        }

        AttackDef ISource<AttackDef>.GetAs()
        {
            return MonsterDef.Attack;
        }

        /// <summary>
        /// Override providers are shared across monsters, one per type name, and created on first
        /// use in Activate.
        /// </summary>
        private static Dictionary<string, IMonsterOverrides> handlersForOverrides =
         new Dictionary<string, IMonsterOverrides>();

        private SimpleTween fadeTagTween = new SimpleTween();
        /// <summary>
        /// Fades the tag display from its current alpha over 0.25 s.
        /// </summary>
        void FadeTag(bool show)
        {
            fadeTagTween.Init((float a) => tagDisplay.Alpha = a, SimpleTween.EaseLinear, tagDisplay.Alpha, show ? 1.0f : 0.0f, .25f, false);
        }

        /// <summary>
        /// On mouse-over, the health bar and tags are moved into the parent with a Z of screen
        /// height so they draw above other monsters, and they are put back on exit.
        /// PositionHealthBar adjusts for the change of coordinate space.
        /// </summary>
        void BringToFront(bool mouseEnter)
        {
            if (mouseEnter && !isMouseOn)
            {
                isMouseOn = true;
                removeChild(healthBar);
                parent.addChild(healthBar);
                healthBar.Z = GameSettings.ScreenHeight;
                removeChild(tagDisplay);
                parent.addChild(tagDisplay);
                tagDisplay.Z = GameSettings.ScreenHeight;
                PositionHealthBar();
            }

            else if (!mouseEnter && isMouseOn)
            {
                isMouseOn = false;
                parent.removeChild(healthBar);
                addChild(healthBar);
                parent.removeChild(tagDisplay);
                addChild(tagDisplay);
                PositionHealthBar();
            }
        }

        private GraphicDef selectDef;
        private float unselectedAlpha = 0.5f;
        private bool selected = false;

        /// <summary>
        /// Brightens or dims this monster's selection overlay and reports whether one was found.
        /// </summary>
        public bool OnGamepadSelectionChanged(bool wasSelected)
        {
            selected = wasSelected;

            MonsterOverlay overlay = FindOverlay(selectDef, true, 1.0f, false);
            if (overlay != null)
            {
                overlay.Overlay.Alpha = selected ? 1.0f : unselectedAlpha;
                return true;
            }
            return false;
        }

		/// <summary>
		/// Drawn once per bar initialisation so the vertical offset stays fixed while the bar is
		/// shown.
		/// </summary>
		float healthBarRandomOffset;

        /// <summary>
        /// Tracks the slots one monster attacks. FirstTarget is the slot with the largest base X,
        /// the one furthest to the right, and movement and range checks use it.
        /// </summary>
        private class AttackTargetsHandler
        {
            private Monster parentMonster;
            private FormationSlot firstTarget;
            private List<FormationSlot> targets = new List<FormationSlot>();

            public AttackTargetsHandler(Monster parentMonster)
            {
                this.parentMonster = parentMonster;
            }

            public IEnumerable<FormationSlot> Targets { get { return targets; } }

            /// <summary>
            /// Cycles through the targets: with two targets, indices 0, 1 and 2 give target 0,
            /// target 1 and target 0 again.
            /// </summary>
            public FormationSlot TargetAtIndex(int index)
            {
                if (targets.Count == 0)
                    return null;
                return targets[index % targets.Count];
            }

            public bool HasTargets { get { return targets.Count > 0; } }

            public FormationSlot FirstTarget { get { return firstTarget; } }

            public void AddTarget(FormationSlot target)
            {
                targets.Add(target);
                // The first slot added always becomes FirstTarget; later slots replace it only
                // when they sit further right.
                if (firstTarget == null || target.SlotBasePosition.x > firstTarget.SlotBasePosition.x)
                    firstTarget = target;
            }

            /// <summary>
            /// Each slot is told to forget this monster before the list is emptied.
            /// </summary>
            public void Clear()
            {
                foreach (FormationSlot slot in targets)
                    slot.RemoveAttacker(parentMonster);
                targets.Clear();
                firstTarget = null;
            }
        }
    }
}
