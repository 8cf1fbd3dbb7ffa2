/*
 * Runs one play area: the scrolling background, the monsters on screen, clicks, spawning, kill
 * rewards, cinematics, the boss-loot save and moves between levels. The constructor wires layers,
 * input and pause events. Setup creates the area's effect-key collection and must come before
 * ActivateMonster. Init loads a level's doodads and static monsters, and Activate builds the
 * spawners and generators that feed ActivateMonster. Update moves everything each frame, spends
 * queued clicks and detects a wipe, which AreaFailed turns into a step back one level. Loops over
 * the shared activeMonsters list are bracketed by StartActiveMonstersLoop and
 * EndActiveMonstersLoop, so DeactivateMonster defers list removal until the outermost bracket
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.Background;
using CrusadersGame.GameUtils;
using CrusadersGame.Dialogs;
using UnityEngine;
using CrusadersGame.GameScreen.VisualEffects;
using UnityGameEngine.Dialogs;

namespace CrusadersGame.GameScreen
{
    /// <summary>
    /// Acts as an effect owner: Setup passes this instance to the area's EffectKeyCollection, and
    /// ActivateMonster passes it when it evaluates tag-based health effects.
    /// </summary>
    public class Area : Effects.IEffectOwner, ICrusadersObject
    {
        public ParalaxBackground ScrollingBackground { get { return paralaxBackground; } }
        /// <summary>
        /// The background's speed also drives scrolling doodads, through UpdateDoodadPosition, and
        /// blood splatters, through UpdateBloodSplatters, so they drift with the ground.
        /// </summary>
        public float ScrollSpeed { get { return paralaxBackground.Speed; } }
        public Distractions.DistractionController Distractions { get { return distractionController; } }
        private Background.ParalaxBackground paralaxBackground;
        private Distractions.DistractionController distractionController;

        private CrusadersGameController gameController;
        public CrusadersGameController GameController { get { return gameController; } }

        /// <summary>
        /// Monsters are recycled. GetNextObject hands one out in ActivateMonster, and
        /// RemoveMonsterFromActiveList returns it once it has left the active list.
        /// </summary>
        private ObjectPool<Monster, CrusadersGameController> monsterPool = new ObjectPool<Monster, CrusadersGameController>();
        private System.Random random = new System.Random();

        /// <summary>
        /// Only wiring happens here. areaEffects stays null until Setup runs, so nothing that reads
        /// effect keys may be called between construction and Setup.
        /// </summary>
        public Area(CrusadersGameController gameController)
        {
            this.gameController = gameController;
            paralaxBackground = new ParalaxBackground();
            distractionController = new Distractions.DistractionController(this);
            // The distraction hookup uses += while the region callback uses plain assignment, so
            // any handler placed earlier on OnEffectRegionsChanged is replaced by
            // BackgroundRegionsChanged.
            paralaxBackground.OnDistractionReady += distractionController.DistractionSpotAvailable;
            paralaxBackground.OnEffectRegionsChanged = BackgroundRegionsChanged;
            gameController.GameScreen.AreaBackgroundLayer.addChild(paralaxBackground);
            gameController.GameScreen.AreaForegroundLayer.addChild(paralaxBackground.ForegroundLayer);
            monsterLayer = gameController.GameScreen.CharacterLayer;
            // Clicks are detected by this global mouse-down handler rather than by the
            // click-region drawable, which SetupClickArea leaves invisible and not mouse-enabled.
            MouseUpdater.Instance.MouseDown += CheckAreaClicked;
            gameController.GameScreen.ClickLayer.addChildAt(areaClickRegion, 0);
            // A game reset clears every cinematic's played state, so opening and ending sequences
            // can show again on the next run.
            CrusadersGame.User.UserData.Instance.EventDispatcher.GameReset += (e) => { ClearCinematics(); };
            gameController.OnPause += GamePaused;
            gameController.OnResume += GameResumed;
            clickRateController = new AreaClickRateController(this);
        }

        /// <summary>
        /// Counts only monsters that are active, alive and done transitioning. Dead monsters still
        /// waiting in the deferred-removal queue are left out.
        /// </summary>
        public int NumMonstersOnScreen
        {
            get
            {
                int count = 0;
                for (int i = 0; i < activeMonsters.Count; i++)
                {
                    if (!activeMonsters[i].Transitioning && activeMonsters[i].Active && activeMonsters[i].IsAlive)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        public IEnumerable<Monster> ActiveMonsters { get { return activeMonsters; } }
        private List<Monster> activeMonsters = new List<Monster>();

        /// <summary>
        /// Picks count alive, non-transitioning monsters without replacement, and refills the pool
        /// when it runs dry. With eligible monsters A and B and count 3, the result is A and B in
        /// random order plus one of them again. It returns null when none are eligible, but an
        /// empty list when count is zero.
        /// </summary>
        public List<Monster> GetRandomActiveMonsters(int count, bool returnFull)
        {
            List<Monster> monsters = activeMonsters.Where(monster => !monster.Transitioning && monster.IsAlive).ToList();
            if (monsters.Count == 0)
            {
                return null;
            }

            List<Monster> retval = new List<Monster>();
            for (int i = 0; i < count; i++)
            {
                if (monsters.Count == 0)
                {
                    monsters = activeMonsters.Where(monster => !monster.Transitioning && monster.IsAlive).ToList();
                }

                // The index is the floor of a random fraction times the pool size. With 4
                // candidates and a draw of 0.6, that is floor(2.4) = 2.
                int monsterIndex = (int)Math.Floor(Utils.RandomDouble() * monsters.Count);
                retval.Add(monsters[monsterIndex]);
                monsters.RemoveAt(monsterIndex);
            }

            return retval;
        }

        /// <summary>
        /// Set in the constructor to the screen's character layer. Monsters, slashes, pop text and
        /// push-back effects are all added to it, and click coordinates are converted into its
        /// space.
        /// </summary>
        private Drawable monsterLayer;
        public Drawable GetMonsterLayer()
        {
            return monsterLayer;
        }

        /// <summary>
        /// A plain box the size of the play rect, built in SetupClickArea. CheckAreaClicked reads
        /// only its ScreenBounds.
        /// </summary>
        private Drawable areaClickRegion = new Drawable();
        private AreaLevel areaLevel;
        public AreaLevel AreaLevel { get { return areaLevel; } }
        public Drawable AreaClickRegion { get { return areaClickRegion; } }

        public bool Active;

        private bool waitingForBossChest = false;
        public bool WaitingForBossChest { get { return waitingForBossChest; } }

        public double AreaSizeSpeedScale { get { return gameController.PlayAreaRect.PlayAreaScaleFactor; } }

        /// <summary>
        /// The X where a spawning monster counts as arrived: the play area's right edge minus
        /// transitionXDistance. With PlayAreaRight 1920 this is 1820. PushBackMonsters uses it as
        /// the farthest point a monster can be pushed to.
        /// </summary>
        public float MonsterTransitionCompleteX { get { return gameController.PlayAreaRect.PlayAreaRight - transitionXDistance; } }
        private float transitionXDistance = 100f;

        private Effects.EffectKeyCollection areaEffects;
        public Effects.EffectKeyCollection EffectKeys { get { return areaEffects; } }

        #region Particle Test (From Implementation)

        private VisualEffects.ParticleSystem particles = new VisualEffects.ParticleSystem();
        private Vector3LerpSet lerpTest = new Vector3LerpSet();

        /// <summary>
        /// Puts a configured particle emitter on the monster layer and starts UpdateParticleTest,
        /// which moves it along a looping path around (960, 540).
        /// </summary>
        public void ParticleTest()
        {
            GetMonsterLayer().addChild(particles.ParticleLayer);
            GetMonsterLayer().addChild(particles);

            particles.SpawnRate = 50f;
            particles.SpawnShape = VisualEffects.ParticleSystem.GetRadiusSpawnShape(10f, 1f, 1f);

            particles.InitialVelocity = new Vector2(0f, -100f);
            particles.VelocityJitter = new Vector2(10f, 10f);

            particles.TimeToLive = 3f;

            particles.SetParticleGraphic("Icon_Settings");
            particles.ScaleLerp.Add(new Vector2(1f, 1f));
            particles.ScaleLerp.Add(new Vector2(3f, 3f));
            particles.ScaleLerp.Add(new Vector2(1f, 1f));
            particles.ScaleLerp.Add(new Vector2(3f, 3f));
            particles.ScaleLerp.Add(new Vector2(1f, 1f));
            particles.ScaleLerp.Add(new Vector2(3f, 3f));
            particles.ScaleLerp.Add(new Vector2(1f, 1f));
            particles.ScaleLerp.Add(new Vector2(3f, 3f));

            // Alpha keys are value-then-position pairs: transparent at the start, fully visible
            // halfway, transparent again at the end of each particle's life.
            particles.AlphaLerp.Add(0f, 0f);
            particles.AlphaLerp.Add(1f, 0.5f);
            particles.AlphaLerp.Add(0f, 1f);

            particles.RotationLerp.Add(0f);
            particles.RotationLerp.Add(360f);

            particles.TintLerp.Add(new Color(0f, 0f, 1f));
            particles.TintLerp.Add(new Color(0f, 1f, 0f));
            particles.TintLerp.Add(new Color(1f, 0f, 0f));
            particles.TintLerp.Add(new Color(1f, 1f, 0f));
            particles.TintLerp.Add(new Color(1f, 1f, 1f));

            particles.Y = 540f;
            particles.X = 960f;
            particles.Activate();

            //Set up lerp test
            lerpTest.Add(new Vector3(20, 15, 12), 0.0f);
            lerpTest.Add(new Vector3(100, -155, 12), 0.4f);
            lerpTest.Add(new Vector3(600, 145, -32), 0.8f);
            lerpTest.Add(new Vector3(20, 15, 12), 1.0f);

            lerpTest.Loop = true;

            UpdateParticleTest();
        }

        float lerpTestPercent = 0f;
        /// <summary>
        /// Advances 0.004 per call, so one trip through the four keyframes takes 250 calls. Loop is
        /// true on lerpTest, so the path repeats. A fresh SimpleTimer is created on each call to
        /// call this method again.
        /// </summary>
        public void UpdateParticleTest()
        {
            lerpTestPercent += 0.004f;

            SimpleTimer timer = new SimpleTimer(0.001f, UpdateParticleTest);

            Vector3 lerp = lerpTest.Get(lerpTestPercent);

            particles.X = 960 + lerp.x;
            particles.Y = 540 + lerp.y;
        }

        #endregion

        /// <summary>
        /// Creates the area-wide effect collection and hooks its events. Health-mod changes
        /// recompute baseMonsterHealthMod, and additional_monster_effects keys add or remove
        /// per-monster handlers. The formation subscription made here is undone by Remove.
        /// </summary>
        public void Setup()
        {
            areaEffects = new Effects.EffectKeyCollection(gameController.ActiveCampaignData, this);
            areaEffects.EffectKeyAmountChanged += EffectAmountChanged;
            areaEffects.AddCallback("monster_health_mod", MonsterHealthEffectCallback);
            areaEffects.EffectKeyAdded += AreaEffectKeyAdded;
            areaEffects.EffectKeyRemoved += AreaEffectKeyRemoved;
            gameController.Formation.OnAttackingMonstersChanged += AttackingMonstersChanged;

            // The standard wave generator and standard spawner are set up once here. Activate
            // reuses the same instances each time it rebuilds the generator and spawner
            // dictionaries.
            standardMonsterWaves.Setup(gameController);

            standardMonsterSpawner.Setup(gameController);
        }

        /// <summary>
        /// Guards the campaign-level callback so it is registered at most once. Clear removes it,
        /// and Init re-adds it after calling Clear.
        /// </summary>
        private bool hasEffectEventListeners = false;
        public void AddEffectEventListeners()
        {
            if (hasEffectEventListeners == false)
            {
                hasEffectEventListeners = true;
                gameController.ActiveCampaignData.EffectKeys.AddCallback("farthest_monster_move_speed_reduce", UpdateFarthestMonsterMoveSpeed);
            }
        }

        private void RemoveEffectEventListeners()
        {
            if (hasEffectEventListeners)
            {
                hasEffectEventListeners = false;
                gameController.ActiveCampaignData.EffectKeys.RemoveCallback("farthest_monster_move_speed_reduce", UpdateFarthestMonsterMoveSpeed);
            }
        }

        public void Remove()
        {
            gameController.Formation.OnAttackingMonstersChanged -= AttackingMonstersChanged;
        }

        /// <summary>
        /// Reset when a new level starts in Init and on every unblocked mouse-down in
        /// CheckAreaClicked.
        /// </summary>
        private long lastClickOrAreaStartTime = 0;

        public double TimeSinceLastClickOrAreaStart
        {
            get
            {
                // The raw timer difference is divided by 1000. A difference of 2500 yields 2.5.
                return (Utils.GetTimer() - lastClickOrAreaStartTime) / 1000.0;
            }
        }

        public bool OpeningCinematicPlayed { get { return openingCinematicPlayed; } }
        private bool openingCinematicPlayed = false;

        /// <summary>
        /// Records whether this area has already raised the "area_quest_complete" tutorial flag, so
        /// Init and AreaCompleted add it only once and otherwise remove it or reset its time.
        /// </summary>
        private bool setQuestCompleteTutorialFlag = false;

        private bool addedEvents = false;

        /// <summary>
        /// Prepares the area for a level. It clears monsters, spawners and doodads, syncs tutorial
        /// flags, loads the background and distractions, and resets per-level counters only when
        /// the level object changes. Then it places the level's doodads and static monsters. It
        /// does nothing further when no rules are loaded, which also guarantees that the later
        /// forced ActivateMonster calls return a monster.
        /// </summary>
        public void Init(AreaLevel areaLevel, bool wasUserAction)
        {
            inCinematic = false;

            if (gameController.CurrentRules == null)
            {
                return;
            }

            // The campaign's AreaCompleted event is subscribed once for the life of this object,
            // no matter how many levels are initialized.
            if (!addedEvents)
            {
                addedEvents = true;
                gameController.ActiveCampaignData.EventDispatcher.AreaCompleted += AreaCompleted;
            }

            openingCinematicPlayed = false;

            // Clear runs first so old monsters and spawners are gone before doodads are recycled
            // and new static monsters are added.
            Clear();

            // The doodad graphic pool is static, so recycled graphics can be handed to any Area
            // instance.
            foreach (DoodadInfo doodad in allDoodads)
            {
                doodad.Graphic.RemoveFromParent();
                doodadGraphicPool.ReturnObject(doodad.Graphic);
            }
            allDoodads.Clear();
            additionalDoodadsByName.Clear();

            AddEffectEventListeners();

            // An incomplete area has its quest progress reset and loses a previously raised flag.
            // A complete area raises the flag the first time, and on later Inits only refreshes
            // the flag's time.
            if (!areaLevel.IsComplete)
            {
                areaLevel.ResetQuest(true);
                if (setQuestCompleteTutorialFlag)
                {
                    setQuestCompleteTutorialFlag = false;
                    gameController.TutorialEvents.RemoveTutorialFlag("area_quest_complete");
                }
            }
            else
            {
                if (setQuestCompleteTutorialFlag)
                {
                    gameController.TutorialEvents.ResetTutorialFlagTime("area_quest_complete");
                }
                else
                {
                    setQuestCompleteTutorialFlag = true;
                    gameController.TutorialEvents.AddTutorialFlag("area_quest_complete");
                }
            }

            // When the adventure is locally complete and the rules name a forced reset area, the
            // soft-reset warning is shown unless one is already among the active dialogs.
            if (gameController.ActiveCampaignData.AdventureDef.LocalComplete)
            {
                if (gameController.CurrentRules.ForceResetArea != null)
                {
                    bool showResetDialog = true;
                    foreach (UnityGameEngine.Dialogs.Dialog dialog in DialogManager.Instance.ActiveDialogs)
                    {
                        if (dialog is Dialogs.SoftReset.SoftResetWarningDialog)
                        {
                            showResetDialog = false;
                            break;
                        }
                    }
                    if (showResetDialog)
                    {
                        gameController.UserData.ResetHandler.ShowSoftResetWarningDialog();
                    }
                }
            }

            Rect playRect = gameController.PlayAreaRect.PlayAreaRect;
            paralaxBackground.InitArea(areaLevel.AreaDef);
            paralaxBackground.SetVisibleWidth((int)playRect.width);

            // Only distractions whose X and Y are both -1 are handed to the controller here.
            distractionController.Init(
                areaLevel.AreaDef.BackgroundDef.distractions
                    .Where(dist => dist.X == -1 && dist.Y == -1));

            // Re-initializing the same level keeps its kill counters and click timer and does not
            // fire AreaChanged. Only a different AreaLevel resets them.
            if (this.areaLevel != areaLevel)
            {
                lastClickOrAreaStartTime = Utils.GetTimer();
                this.areaLevel = areaLevel;

                if (areaLevel.AreaDef.QuestDef.QuestType == QuestDef.QuestTypes.CollectFromMonster)
                {
                    UpdateNextCollectMonster();
                }

                monstersKilledThisArea = 0;
                monstersKilledThisAreaOrBoss = 0;
                // A boss area whose quest still has progress left is the only case that starts
                // with a chest pending. CheckForBossLoot clears this flag once the loot request
                // begins.
                bossStillHasChest = (areaLevel.IsBossArea && areaLevel.QuestRemaining > 0);

                foreach (var tut in CrusadersGameDataSet.Instance.TutorialStateDefines)
                {
                    tut.ChangedAreaSinceLastRan = true;
                }

                gameController.ActiveCampaignData.EventDispatcher.FireAreaChanged(this.areaLevel, wasUserAction);
            }

            //Set up the Doodads in this Area
            if (areaLevel.AreaDef.DoodadInfo != null)
            {
                // Only entries carrying graphic_id become doodads. They are stored by their
                // definition key so Activate can attach "magic" spawners to them by name. The name
                // map was cleared above, so keys from the definition's own dictionary cannot
                // collide.
                foreach (string key in areaLevel.AreaDef.DoodadInfo.Keys)
                {
                    Dictionary<string, object> doodadInfo = areaLevel.AreaDef.DoodadInfo[key];
                    if (doodadInfo.ContainsKey("graphic_id"))
                    {
                        DoodadInfo doodad = AddDoodad(SafeRead.Int(doodadInfo, "graphic_id"), (float)SafeRead.Double(doodadInfo, "x"), (float)SafeRead.Double(doodadInfo, "y"), 0f, DoodadPositionType.Fixed, 0);

                        additionalDoodadsByName.Add(key, doodad);
                    }
                }
            }

            // Looks up the following level to precache its background and switch the music to that
            // background's MusicID.
            AreaLevel nextLevel = gameController.ActiveCampaignData.AdventureDef.GetAreaByLevel(gameController.ActiveCampaignData, areaLevel.Level + 1);
            PrecacheBackground(nextLevel.AreaDef.BackgroundDef);
            SoundPlayer.Instance.ChangeBGMusic(nextLevel.AreaDef.BackgroundDef.MusicID, 1.0f);

            // Static monsters are built from their definition entries. They are forced past the
            // active-monster limit and marked done transitioning at once, so they count as on
            // screen immediately. Their stored StaticPosition is later turned into layer
            // coordinates by UpdateStaticMonsterPosition.
            if (areaLevel.AreaDef.StaticMonsters != null)
            {
                foreach (string key in areaLevel.AreaDef.StaticMonsters.Keys)
                {
                    Dictionary<string, object> monsterInfo = areaLevel.AreaDef.StaticMonsters[key];
                    int monsterID = SafeRead.Int(monsterInfo, "monster_id");
                    MonsterDef monsterDef = areaLevel.CreateMonsterDef(monsterID, monsterInfo.ContainsKey("properties") ? SafeRead.DictStrObj(monsterInfo, "properties") : null, monsterInfo.ContainsKey("boss") ? SafeRead.Bool(monsterInfo, "boss") : false);
                    monsterDef.StaticMonster = true;
                    monsterDef.AllowStun = monsterInfo.ContainsKey("allow_stun") ? SafeRead.Bool(monsterInfo, "allow_stun") : false;
                    monsterDef.StaticPosition = new Vector2((int)SafeRead.Double(monsterInfo, "x"), (int)SafeRead.Double(monsterInfo, "y"));
                    monsterDef.ZOffset = monsterInfo.ContainsKey("sort_offset_y") ? (float)SafeRead.Double(monsterInfo, "sort_offset_y") : 0f;
                    Monster monster = ActivateMonster(monsterDef, null, (int)monsterDef.StaticPosition.Value.x, (int)monsterDef.StaticPosition.Value.y, true);
                    monster.DoneTransitioning();
                    // When a static monster deactivates, StaticMonsterDeactivated drops it from
                    // staticMonstersByName, so Activate cannot attach spawners to a monster that
                    // is gone.
                    monster.OnDeactivate += StaticMonsterDeactivated;
                    UpdateStaticMonsterPosition(monster);
                    // A blocker_region replaces the monster's footprint with that rect and makes
                    // it impassable.
                    if (monsterInfo.ContainsKey("blocker_region"))
                    {
                        Rect blocker = SafeRead.GetRect(monsterInfo, "blocker_region");
                        monster.Footprint = blocker;
                        monster.Passable = false;
                    }

                    staticMonstersByName.Add(key, monster);
                }
            }
        }

        private static ObjectPool<Drawable> doodadGraphicPool = new ObjectPool<Drawable>();
        private List<DoodadInfo> allDoodads = new List<DoodadInfo>();
        private Dictionary<string, DoodadInfo> additionalDoodadsByName = new Dictionary<string, DoodadInfo>();
        /// <summary>
        /// BaseX and BaseY are background-relative coordinates for Fixed doodads and starting
        /// screen positions for Scrolling ones. ScrollAccum keeps the sub-pixel remainder of
        /// scrolling movement between frames.
        /// </summary>
        private class DoodadInfo
        {
            public Drawable Graphic;
            public float BaseX;
            public float BaseY;
            public float ZOffset;
            public DoodadPositionType PositionType;
            public float ScrollAccum;
        }
        enum DoodadPositionType
        {
            Fixed, Scrolling
        }

        //Doodads
        private DoodadInfo AddDoodad(int graphicId, float baseX, float baseY, float zOffset, DoodadPositionType positionType, int sequence)
        {
            Drawable graphic = doodadGraphicPool.GetNextObject();
            graphic.LoadFromGraphicID(graphicId, -1, -1);

            DoodadInfo doodad = new DoodadInfo()
            {
                Graphic = graphic,
                BaseX = baseX, BaseY = baseY, ZOffset = zOffset,
                PositionType = positionType,
                ScrollAccum = 0f,
            };

            doodad.Graphic.SetSequence(sequence, 0, false);
            doodad.Graphic.play(Drawable.PlayMode.Forwards);

            allDoodads.Add(doodad);
            gameController.GameScreen.CharacterLayer.addChild(graphic);

            if (positionType == DoodadPositionType.Fixed)
            {
                UpdateDoodadPosition(doodad, 0f);
            }
            else
            {
                graphic.X = baseX;
                graphic.Y = baseY;
                graphic.Z = baseY + zOffset;
            }

            return doodad;
        }

        /// <summary>
        /// Anchors a static monster to the scenery. Its StaticPosition is taken as local to the
        /// current static background chunk, or to the center layer when there is no chunk,
        /// converted to global coordinates and then into the monster's parent space. Update calls
        /// this every frame, so static monsters follow the scrolling background.
        /// </summary>
        public void UpdateStaticMonsterPosition(Monster monster)
        {
            Drawable parent = paralaxBackground.CenterLayer.GetStaticBackgroundChunk();
            if (parent == null)
            {
                parent = paralaxBackground.CenterLayer;
            }

            Vector2 globPos = parent.LocalToGlobal(monster.StaticPosition.Value);
            Vector2 monsterLocal = monster.Parent.GlobalToLocal(globPos);

            monster.X = monsterLocal.x;
            monster.Y = monsterLocal.y;
            monster.ZOffset = monster.MonsterDef.ZOffset;
        }

        /// <summary>
        /// Fixed doodads use the same chunk-to-parent conversion as static monsters and set Z from
        /// the new Y plus ZOffset. Scrolling doodads move left by whole pixels only. At speed 30
        /// and 0.05 s per frame, ScrollAccum reaches 1.5, the graphic moves 1 and keeps 0.5. Next
        /// frame the total reaches 3.0 and it moves 3.
        /// </summary>
        private void UpdateDoodadPosition(DoodadInfo doodad, float timeElapsed)
        {
            if (doodad.PositionType == DoodadPositionType.Fixed)
            {
                Drawable parent = paralaxBackground.CenterLayer.GetStaticBackgroundChunk();
                if (parent == null)
                {
                    parent = paralaxBackground.CenterLayer;
                }

                Vector2 globPos = parent.LocalToGlobal(new Vector2(doodad.BaseX, doodad.BaseY));
                Vector2 doodadLocal = doodad.Graphic.Parent.GlobalToLocal(globPos);

                doodad.Graphic.X = doodadLocal.x;
                doodad.Graphic.Y = doodadLocal.y;
                doodad.Graphic.Z = doodad.Graphic.Y + doodad.ZOffset;
            }

            if (doodad.PositionType == DoodadPositionType.Scrolling)
            {
                doodad.ScrollAccum += timeElapsed * ScrollSpeed;
                int move = (int)Math.Floor(doodad.ScrollAccum);
                if (move > 0)
                {
                    doodad.Graphic.X -= move;
                    doodad.ScrollAccum -= move;
                }
            }
        }

        /// <summary>
        /// Raised by the campaign when an area's quest completes. It adds the tutorial flag unless
        /// this area already did.
        /// </summary>
        private void AreaCompleted(ActiveCampaignData e, AreaLevel data)
        {
            if (!setQuestCompleteTutorialFlag)
            {
                setQuestCompleteTutorialFlag = true;
                gameController.TutorialEvents.AddTutorialFlag("area_quest_complete");
            }
        }

        private bool firstCheck = true;

        /// <summary>
        /// Set by UpdateNextCollectMonster when a CollectFromMonster level starts.
        /// </summary>
        private int monstersUntilCollectMonsterSpawned = -1;

        private void UpdateNextCollectMonster()
        {
            RefPair<int, int> range = this.areaLevel.AreaDef.MonsterToCollectSpawnRange;
            // Picks a value from First up to Second. With a range of 5 to 10 this is 5 + floor(r *
            // 5), which gives 5 through 9 when r stays below 1.
            monstersUntilCollectMonsterSpawned = (int)Math.Floor(Utils.RandomDouble() * (range.Second - range.First)) + range.First;
        }

        /// <summary>
        /// The highest level for which Start handling has already run. CheckCinematic uses it to
        /// show the quest popup once per newly reached level, and ClearCinematics resets it.
        /// </summary>
        private int highestLevel = -1;
        public void ClearCinematics()
        {
            foreach (CinematicDef def in CrusadersGameDataSet.Instance.CinematicDefines)
            {
                def.Clear();
            }
            highestLevel = -1;
        }

        public bool InCinematic { get { return inCinematic; } }
        private bool inCinematic = false;

        private Action cinematicCallback;

        /// <summary>
        /// Decides what to show when an area starts or ends and then calls continueCallback, either
        /// at once or after the popups close. Buff countdowns pause for the duration, and the
        /// wrapped callback unpauses them. If there is no campaign or adventure it returns without
        /// calling continueCallback. The result depends on the type, on whether this level is the
        /// highest available, and on whether the sequence has already played.
        /// </summary>
        public void CheckCinematic(CinematicDef.CinematicSequenceType type, Action continueCallback)
        {
            if (gameController.ActiveCampaignData == null || gameController.ActiveCampaignData.AdventureDef == null)
            {
                return;
            }

            CrusadersGame.User.UserData.Instance.BuffHandler.PauseBuffCountdown = true;

            // Combining delegates with += runs the caller's action first and the unpause
            // afterwards.
            continueCallback += () =>
            {
                CrusadersGame.User.UserData.Instance.BuffHandler.PauseBuffCountdown = false;
            };

            cinematicCallback = continueCallback;

            // On the first check after construction, the previous area's End sequence is marked as
            // played so it will not be offered again.
            if (firstCheck)
            {
                if (this.AreaLevel.PreviousArea != null && this.AreaLevel.PreviousArea.AreaDef.CinematicDef != null)
                {
                    this.AreaLevel.PreviousArea.AreaDef.CinematicDef.PlayedSequence(CinematicDef.CinematicSequenceType.End);
                }
                firstCheck = false;
            }

            // When free play is set to skip cinematics, the callback runs immediately and no quest
            // popup is shown.
            if (gameController.ActiveCampaignData != null && gameController.ActiveCampaignData.AdventureDef.IsFreePlay && CrusadersGame.User.UserOptions.SkipCinematicsInFreeplay)
            {
                gameController.CheckTutorialShouldStart();
                continueCallback();
                return;
            }

            bool cinePopupUp = false;
            if (this.AreaLevel.AreaDef.CinematicDef != null)
            {
                // Start plays only when this is the highest available level. End plays only when
                // the highest available level is one above this one, meaning this area just
                // unlocked the next. Example: at level 5, HighestAvailableAreaLevel 5 allows Start
                // and 6 allows End.
                bool levelBwOkay = (type == CinematicDef.CinematicSequenceType.Start && gameController.ActiveCampaignData.HighestAvailableAreaLevel == this.AreaLevel.Level)
                    || (type == CinematicDef.CinematicSequenceType.End && gameController.ActiveCampaignData.HighestAvailableAreaLevel - 1 == areaLevel.Level);

                bool notPlayedOkay = !this.AreaLevel.AreaDef.CinematicDef.HasSequencePlayed(type);

                if (levelBwOkay && notPlayedOkay)
                {
                    for (int i = 0; i < this.AreaLevel.AreaDef.CinematicDef.Sequences.Count; i++)
                    {
                        if (type == this.AreaLevel.AreaDef.CinematicDef.Sequences[i].Type)
                        {
                            highestLevel = areaLevel.Level;
                            inCinematic = true;
                            // Start sequences continue into the quest popup through
                            // StartCinematicDone. End sequences finish through EndCinematicDone.
                            Action sequenceCompleteCallback = StartCinematicDone;
                            if (type == CinematicDef.CinematicSequenceType.End)
                            {
                                sequenceCompleteCallback = EndCinematicDone;
                            }
                            gameController.GameScreen.UIController.ShowCinematicPopup(this.AreaLevel.AreaDef.CinematicDef, sequenceCompleteCallback, type);
                            cinePopupUp = true;
                            this.AreaLevel.AreaDef.CinematicDef.PlayedSequence(type);
                        }
                    }
                }
            }

            // With no cinematic shown, a Start check on a newly reached highest level still shows
            // the quest popup once. highestLevel records the level so later Start checks at the
            // same level skip it.
            if (type == CinematicDef.CinematicSequenceType.Start && !cinePopupUp &&
                gameController.ActiveCampaignData.HighestAvailableAreaLevel == this.AreaLevel.Level &&
                highestLevel < areaLevel.Level)
            {
                highestLevel = areaLevel.Level;
                StartCinematicDone();
                cinePopupUp = true;
            }

            // While a popup is up, scrolling stops and the formation plays its cinematic state.
            // Otherwise the matching done handler runs at once, so the callback still fires.
            if (cinePopupUp)
            {
                ScrollingBackground.Pause();
                this.gameController.Formation.FormationCinematic();
            }
            else
            {
                if (type == CinematicDef.CinematicSequenceType.Start)
                {
                    QuestPopupDone();
                }
                else
                {
                    EndCinematicDone();
                }
            }
        }

        private void StartCinematicDone()
        {
            ShowQuestPopUp(QuestPopupDone);
        }

        /// <summary>
        /// Ends the start sequence. It clears inCinematic, marks the opening as played and fires
        /// the tutorial event. The stored callback is cleared before it is invoked, so a callback
        /// that starts another check can store its own without it being wiped.
        /// </summary>
        private void QuestPopupDone()
        {
            inCinematic = false;
            gameController.CheckTutorialShouldStart();
            openingCinematicPlayed = true;
            gameController.TutorialEvents.FireAreaOpeningCinematicPlayed();
            Action callback = cinematicCallback;
            cinematicCallback = null;
            if (callback != null)
            {
                callback();
            }
        }


        /// <summary>
        /// Unlike QuestPopupDone, inCinematic is cleared only after the callback returns, so code
        /// inside the callback still sees InCinematic as true.
        /// </summary>
        private void EndCinematicDone()
        {
            gameController.CheckTutorialShouldStart();
            Action callback = cinematicCallback;
            cinematicCallback = null;
            if (callback != null)
            {
                callback();
            }
            inCinematic = false;
        }


        private void ShowQuestPopUp(Action OnFinish)
        {
            QuestDef quest = gameController.Area.AreaLevel.AreaDef.QuestDef;
            gameController.GameScreen.UIController.ShowQuestPopUp(quest, OnFinish);
        }

        /// <summary>
        /// The standard generator and spawner outlive Clear. The two dictionaries are emptied by
        /// Clear and rebuilt by Activate from the level definition.
        /// </summary>
        private StandardMonsterGenerator standardMonsterWaves = new StandardMonsterGenerator();
        private Dictionary<string, MonsterGenerator> monsterGenerators = new Dictionary<string, MonsterGenerator>();
        private StandardMonsterSpawner standardMonsterSpawner = new StandardMonsterSpawner(null);
        private Dictionary<string, MonsterSpawner> monsterSpawners = new Dictionary<string, MonsterSpawner>();

        /// <summary>
        /// Starts play for the current level. It builds spawners from the definition, builds
        /// generators and links them to spawners by name, gives everything the area level, then
        /// resumes the background and activates spawners before generators. Returns at once if
        /// already Active. Clear leaves Active untouched, so Deactivate must come before a rebuild.
        /// </summary>
        public void Activate()
        {
            if (Active)
            {
                return;
            }
            Active = true;

            SetupClickArea();

            // Spawners and generators built by an earlier call are still in place when the area
            // was only deactivated, so scrolling simply resumes.
            if (monsterSpawners.Count > 0)
            {
                paralaxBackground.Resume();
                return;
            }

            // The built-in spawner takes the key "area", so a definition spawner with that key
            // would make Dictionary.Add throw.
            monsterSpawners.Add("area", standardMonsterSpawner);
            if (areaLevel.AreaDef.MonsterSpawners != null)
            {
                foreach (string key in areaLevel.AreaDef.MonsterSpawners.Keys)
                {
                    MonsterSpawner spawner = null;

                    Dictionary<string, object> spawnerInfo = areaLevel.AreaDef.MonsterSpawners[key];
                    // Unknown types, and spawners whose doodad, static monster or monster_id is
                    // missing, are skipped without error.
                    switch (SafeRead.GetString(spawnerInfo, "type"))
                    {
                        case "magic":
                            if (spawnerInfo.ContainsKey("doodad"))
                            {
                                string doodadName = SafeRead.GetString(spawnerInfo, "doodad");
                                if (additionalDoodadsByName.ContainsKey(doodadName))
                                {
                                    MagicMonsterSpawner magic = new MagicMonsterSpawner(additionalDoodadsByName[doodadName].Graphic, spawnerInfo);
                                    magic.Setup(gameController);
                                    monsterSpawners.Add(key, magic);
                                }
                            }
                            else if (spawnerInfo.ContainsKey("static_monster"))
                            {
                                string staticMonsterName = SafeRead.GetString(spawnerInfo, "static_monster");
                                if (staticMonstersByName.ContainsKey(staticMonsterName))
                                {
                                    MagicMonsterSpawner magic = new MagicMonsterSpawner(staticMonstersByName[staticMonsterName], spawnerInfo);
                                    magic.Setup(gameController);
                                    monsterSpawners.Add(key, magic);
                                }
                            } 
                            break;
                        case "trex":
                            if (spawnerInfo.ContainsKey("static_monster"))
                            {
                                string staticMonsterName = SafeRead.GetString(spawnerInfo, "static_monster");
                                if (staticMonstersByName.ContainsKey(staticMonsterName))
                                {
                                    TRexMonsterSpawner t = new TRexMonsterSpawner(staticMonstersByName[staticMonsterName], spawnerInfo);
                                    t.Setup(gameController);
                                    monsterSpawners.Add(key, t);
                                }
                            }
                            break;
                        case "ogre_howdah":
                            if (spawnerInfo.ContainsKey("monster_id"))
                            {
                                OgreHowdahMonsterSpawner o = new OgreHowdahMonsterSpawner(SafeRead.Int(spawnerInfo, "monster_id"), spawnerInfo);
                                o.Setup(gameController);
                                monsterSpawners.Add(key, o);
                            }
                            break;
                        case "standard":
                            {
                                StandardMonsterSpawner s = new StandardMonsterSpawner(spawnerInfo);
                                s.Setup(gameController);
                                monsterSpawners.Add(key, s);
                            }
                            break;
                    }

                    if (spawner != null)
                    {
                        spawner.SetGeneralData(spawnerInfo);
                        monsterSpawners.Add(key, spawner);
                    }
                }
            }

            if (areaLevel.AreaDef.MonsterGenerators != null)
            {
                foreach (string key in areaLevel.AreaDef.MonsterGenerators.Keys)
                {
                    MonsterGenerator generator = null;

                    Dictionary<string, object> generatorInfo = areaLevel.AreaDef.MonsterGenerators[key];
                    // The key "standard" reuses the shared standardMonsterWaves. Other keys build
                    // a generator from "type", and an unknown type yields null and is skipped.
                    if (key == "standard")
                    {
                        generator = standardMonsterWaves;
                    }
                    else
                    {
                        switch (SafeRead.GetString(generatorInfo, "type"))
                        {
                            case "constant":
                                {
                                    generator = new ConstantMonsterGenerator(generatorInfo);
                                    generator.Setup(gameController);
                                }
                                break;
                            case "timed_options":
                                {
                                    generator = new TimedOptionMonsterGenerator(generatorInfo);
                                    generator.Setup(gameController);
                                }
                                break;
                        }
                    }

                    if (generator != null)
                    {
                        // Spawner names are resolved against the dictionary built above, which
                        // includes "area". Names that are not found are ignored.
                        if (generatorInfo.ContainsKey("spawners"))
                        {
                            List<string> spawnerNames = SafeRead.ListString(generatorInfo, "spawners", null, true);
                            foreach (string spawnerName in spawnerNames)
                            {
                                if (monsterSpawners.ContainsKey(spawnerName))
                                {
                                    generator.AddSpawner(monsterSpawners[spawnerName]);
                                }
                            }
                        }

                        generator.SetGeneralData(generatorInfo);
                        monsterGenerators.Add(key, generator);
                    }
                }
            }
            else
            {
                standardMonsterWaves.AddSpawner(standardMonsterSpawner);
                monsterGenerators.Add("standard", standardMonsterWaves);
            }

            foreach (MonsterSpawner spawner in monsterSpawners.Values)
            {
                spawner.SetAreaLevel(areaLevel);
            }

            foreach (MonsterGenerator generator in monsterGenerators.Values)
            {
                generator.SetAreaLevel(areaLevel);
                // Every generator except the standard waves marks its monsters as non-blocking by
                // default. This matters for CheckShouldForceNextWave, which waits only on monsters
                // whose def has BlocksSpawns.
                generator.DefaultNonBlockingMonsters = (generator != standardMonsterWaves);
            }

            paralaxBackground.Resume();

            gameController.Formation.AreaActivated();
            gameController.TutorialEvents.FireAreaActivated(areaLevel);

            foreach (MonsterSpawner spawner in monsterSpawners.Values)
            {
                spawner.Activate();
            }

            foreach (MonsterGenerator generator in monsterGenerators.Values)
            {
                generator.Activate();
            }
        }

        private Dictionary<string, Monster> staticMonstersByName = new Dictionary<string, Monster>();
        /// <summary>
        /// Finds the monster by value. The break right after Remove matters, because continuing to
        /// enumerate a Dictionary after it has been modified throws.
        /// </summary>
        private void StaticMonsterDeactivated(Monster monster)
        {
            foreach (string key in staticMonstersByName.Keys)
            {
                if (staticMonstersByName[key] == monster)
                {
                    staticMonstersByName.Remove(key);
                    break;
                }
            }
        }

        /// <summary>
        /// Pauses the scroll and stops Update from moving monsters. Spawners and generators stay in
        /// place, so the next Activate only resumes the background.
        /// </summary>
        public void Deactivate()
        {
            paralaxBackground.Pause();
            Active = false;
        }


        /// <summary>
        /// Empties the area of generators, spawners and monsters. Monsters are deactivated inside a
        /// loop bracket so the foreach is not broken by removals; the queue drains when the bracket
        /// closes. It also resumes scrolling, drops the region pause and removes the campaign
        /// callback.
        /// </summary>
        public void Clear()
        {
            farthestMonster = null;
            foreach (MonsterGenerator generator in monsterGenerators.Values)
            {
                generator.Deactivate();
                generator.Clear();
            }
            monsterGenerators.Clear();

            foreach (MonsterSpawner spawner in monsterSpawners.Values)
            {
                spawner.Deactivate();
            }
            monsterSpawners.Clear();

            StartActiveMonstersLoop();
            foreach (Monster monster in activeMonsters)
            {
                DeactivateMonster(monster);
            }
            EndActiveMonstersLoop();

            staticMonstersByName.Clear();

            paralaxBackground.Resume();

            pausedForBackgroundEffectRegion = false;

            RemoveEffectEventListeners();
        }

        public void Teardown()
        {
            areaEffects.ClearEffectKeys();
        }

        /// <summary>
        /// Sizes the invisible click box to the play rect, placing it at X 0 and the rect's top,
        /// and matches the background's visible width to it. PlayAreaSizeChanged calls this again
        /// on resize.
        /// </summary>
        public void SetupClickArea()
        {
            Rect playRect = gameController.PlayAreaRect.PlayAreaRect;
            int clickRegionLeftEdge = 0;
            AreaClickRegion.GetSprite().SetAsBox((int)playRect.width - clickRegionLeftEdge, (int)playRect.height, Color.white, Color.white);
            AreaClickRegion.X = clickRegionLeftEdge;
            AreaClickRegion.Y = playRect.yMin;
            AreaClickRegion.Alpha = 0;
            AreaClickRegion.MouseEnabled = false;

            paralaxBackground.SetVisibleWidth((int)playRect.width);
        }

        /// <summary>
        /// Refreshed from DialogManager's blocker count on each active Update. Any positive value
        /// makes CheckAreaClicked ignore the mouse.
        /// </summary>
        protected int dialogBlockingClicks;
        public bool DisableClickAttack;
        private AreaClickRateController clickRateController;
        private Rect clickAreaRect;

        /// <summary>
        /// Filters a mouse-down through the click-disable flag, blocking dialogs, pause and a
        /// tutorial option. It then records the time, even if the click misses. The first living
        /// monster in list order whose ClickRect holds the point gets the click. Otherwise a point
        /// inside the click box counts as an area click.
        /// </summary>
        private void CheckAreaClicked(Vector2 e)
        {
            if (DisableClickAttack)
            {
                return;
            }
            if (dialogBlockingClicks > 0)
            {
                return;
            }
            if (gameController.Paused)
            {
                return;
            }
            if (gameController.TutorialActive && gameController.TutorialController.Option("no_area_clicks"))
            {
                return;
            }

            lastClickOrAreaStartTime = Utils.GetTimer();

            clickAreaRect = AreaClickRegion.ScreenBounds;

            bool clickedMonster = false;
            foreach (Monster monster in activeMonsters)
            {
                if (monster.ClickRect.Contains(e) && monster.IsAlive)
                {
                    monster.MonsterClicked(null);
                    clickedMonster = true;
                    break;
                }
            }
            if (!clickedMonster && clickAreaRect.Contains(e))
            {
                AreaClicked(null);
            }
        }

        /// <summary>
        /// Ignored while inactive. The attack itself runs through the click-rate controller, which
        /// receives ClickAreaMonster as the action.
        /// </summary>
        public void AreaClicked(Drawable d)
        {
            if (!Active)
            {
                return;
            }

            clickRateController.Click(ClickAreaMonster);
        }

        /// <summary>
        /// Turns the mouse position into monster-layer coordinates by dividing both it and the
        /// layer's global origin by PlayerAreaScale and subtracting. Example: origin (100, 0),
        /// mouse (500, 300), scale 2 gives (200, 150). Queued damage is ignored when choosing the
        /// nearest monster, so a doomed monster can still be clicked.
        /// </summary>
        public void ClickAreaMonster()
        {
            VectorD area = monsterLayer.LocalToGlobal(new VectorD(0, 0)) * (1f / gameController.GameScreen.PlayerAreaScale);

            Vector2 mousePos = MouseUpdater.MousePos * (1f / gameController.GameScreen.PlayerAreaScale);

            Monster monster = GetNearestMonster((int)(mousePos.x - area.x), (int)(mousePos.y - area.y), true, true, false, true);
            if (monster != null)
            {
                MonsterClicked(monster);
            }
        }

        /// <summary>
        /// Negative amounts are ignored, and a negative stored count is reset to zero before
        /// adding.
        /// </summary>
        public void QueueClicks(int clicks)
        {
            if (clicks < 0)
            {
                return;
            }

            if (QueuedClicks < 0)
            {
                QueuedClicks = 0;
            }

            QueuedClicks += clicks;
        }

        /// <summary>
        /// The first queued click fires at once, then one fires whenever the countdown reaches
        /// zero, about every 0.05 s. With 0.02 s frames, clicks land on frames 1, 4, 7 and so on,
        /// because the countdown goes 0.05, 0.03, 0.01, -0.01.
        /// </summary>
        public void DoQueuedClick(float timeElapsed)
        {
            if (nextQueuedCLickIn <= 0f)
            {
                nextQueuedCLickIn = timeBetweenclicks;
                QueuedClicks--;
                DoAutoClick();
            }

            nextQueuedCLickIn -= timeElapsed;
        }

        /// <summary>
        /// Hits the frontmost eligible monster with weight 1, draws a slash at it and applies
        /// damage as an indirect click, so no direct-click multiplier applies. When nothing is
        /// eligible the dictionary stays empty and nothing happens.
        /// </summary>
        public void DoAutoClick()
        {
            GetMonstersForDamage(Monster.MonsterDamageCategory.Click, 0, targetDamagePercentByMonster);

            if (targetDamagePercentByMonster.Count > 0)
            {
                foreach (Monster monster in targetDamagePercentByMonster.Keys)
                {
                    VisualEffects.ClickSlash slash = slashPool.GetNextObject();
                    slash.Play((int)monster.X, (int)monster.Y, () => { slashPool.ReturnObject(slash); }, monsterLayer);
                }

                MonstersClicked(targetDamagePercentByMonster, false);
            }
        }

        private ObjectPool<ClickSlash> slashPool = new ObjectPool<ClickSlash>();
        /// <summary>
        /// Reused by DoAutoClick. GetMonstersForDamage clears it first, and MonstersClicked may
        /// rewrite it when a click radius is active.
        /// </summary>
        private Dictionary<Monster, double> targetDamagePercentByMonster = new Dictionary<Monster, double>();

        float timeBetweenclicks = 0.05f;
        public float ClickRate
        {
            get { return clickRateController.ClickRate; }
        }


        /// <summary>
        /// The slash is drawn at the monster's X and at Y minus 60. Its pool object goes back to
        /// slashPool when Play's completion callback runs.
        /// </summary>
        public void AddSlashOverMonster(Monster monster)
        {
            VisualEffects.ClickSlash slash = slashPool.GetNextObject();
            slash.Play((int)monster.X, (int)monster.Y - 60, () => { slashPool.ReturnObject(slash); }, monsterLayer);
        }

        public void AddSlashUnderMouse()
        {
            VectorD area = monsterLayer.LocalToGlobal(new VectorD(0, 0)) * (1 / gameController.GameScreen.PlayerAreaScale);

            Vector2 mousePos = MouseUpdater.MousePos * (1 / gameController.GameScreen.PlayerAreaScale);

            VisualEffects.ClickSlash slash = slashPool.GetNextObject();
            slash.Play((int)(mousePos.x - area.x), (int)(mousePos.y - area.y), () => { slashPool.ReturnObject(slash); }, monsterLayer);
        }

        private void PauseMonsters()
        {
            foreach (Monster monster in activeMonsters)
            {
                monster.StopAnimation();
            }
        }

        /// <summary>
        /// Iterates over a copy so that changes to activeMonsters made while animations resume
        /// cannot break the enumeration.
        /// </summary>
        private void ResumeMonsters()
        {
            List<Monster> lst = new List<Monster>();
            lst.AddRange(activeMonsters);
            foreach (Monster monster in lst)
            {
                monster.ResumeAnimation();
            }
            lst.Clear();
        }

        /// <summary>
        /// On game pause, generators, spawners, the pending background-restart timer and monster
        /// animations stop. GameResumed restarts the same set.
        /// </summary>
        private void GamePaused()
        {
            foreach (MonsterGenerator generator in monsterGenerators.Values)
            {
                generator.Pause();
            }

            foreach (MonsterSpawner spawner in monsterSpawners.Values)
            {
                spawner.Pause();
            }


            if (startBackgroundTimer != null && startBackgroundTimer.Active)
            {
                startBackgroundTimer.Pause();
            }

            PauseMonsters();
        }

        private void GameResumed()
        {
            foreach (MonsterGenerator generator in monsterGenerators.Values)
            {
                generator.Resume();
            }

            foreach (MonsterSpawner spawner in monsterSpawners.Values)
            {
                spawner.Resume();
            }


            if (startBackgroundTimer != null && startBackgroundTimer.Active)
            {
                startBackgroundTimer.Resume();
            }

            ResumeMonsters();
        }

        public void AdminSpawnMonster(MonsterDef def, int monsterLevel = -1)
        {
            standardMonsterSpawner.SpawnMonster(null, areaLevel.AdminTestCreateMonsterDef(def, monsterLevel), 0.05f);
        }

        public void SpawnMonster(MonsterDef def)
        {
            standardMonsterSpawner.SpawnMonster(null, def);
        }

        /// <summary>
        /// Besides pausing spawning, this makes CheckShouldForceNextWave report false until
        /// ResumeForMonsterTest.
        /// </summary>
        public void PauseForMonsterTest()
        {
            foreach (MonsterGenerator generator in monsterGenerators.Values)
            {
                generator.Pause();
            }

            foreach (MonsterSpawner spawner in monsterSpawners.Values)
            {
                spawner.Pause();
            }

            blockSpawnsForTesting = true;
        }

        public void ResumeForMonsterTest()
        {
            foreach (MonsterGenerator generator in monsterGenerators.Values)
            {
                generator.Resume();
            }

            foreach (MonsterSpawner spawner in monsterSpawners.Values)
            {
                spawner.Resume();
            }

            blockSpawnsForTesting = false;
        }

        /// <summary>
        /// Used as every activated monster's OnClicked. It goes through the rate controller, and
        /// MonsterClicked checks health and transitioning again when the action runs.
        /// </summary>
        public void MonsterClickedDirect(Monster monster)
        {
            if (monster.Health <= 0 || monster.Transitioning)
            {
                return;
            }

            clickRateController.Click(() => { MonsterClicked(monster); });
        }

        /// <summary>
        /// A direct click puts full weight 1.0 on a single monster and applies the direct-click
        /// multiplier.
        /// </summary>
        public void MonsterClicked(Monster monster)
        {
            if (monster.Health <= 0 || monster.Transitioning)
            {
                return;
            }

            Dictionary<Monster, double> clickDictionary = new Dictionary<Monster, double>();
            clickDictionary.Add(monster, 1.0);

            MonstersClicked(clickDictionary, true);
        }

        /// <summary>
        /// Turns weighted targets into click damage. The base is ClickDamage plus any stored click,
        /// which is consumed here. A crit multiplies the total, and direct clicks apply
        /// direct_click_damage_mult. Example: damage 10, stored 5, crit multiplier 3 gives 45. Each
        /// living target takes the total times its weight and drops click gold, and one click or
        /// tickle sound plays for the whole call.
        /// </summary>
        public void MonstersClicked(Dictionary<Monster, double> monstersWithAmount, bool directClick)
        {
            if (monstersWithAmount == null || monstersWithAmount.Count == 0)
            {
                return;
            }

            bool crit = Utils.RandomDouble() <= gameController.ActiveCampaignData.CritChance;

            double clickAmount = gameController.ActiveCampaignData.ClickDamage;

            clickAmount += gameController.ActiveCampaignData.ConsumeStoredClick();

            if (crit)
            {
                clickAmount *= gameController.ActiveCampaignData.CritMultiplier;

                SoundPlayer.Instance.PlaySound(60, 0.5f);
            }

            if (directClick)
            {
                clickAmount = gameController.ActiveCampaignData.EffectKeys.GetEffectKeyValue("direct_click_damage_mult", null, clickAmount, Effects.EffectKeyCombineMode.Multiplicative, new Effects.EffectKeyQueryParams(gameController, false, true, true, false, true, null));
            }

            // The largest radius among click_damage_radius effects wins. It is read as a percent
            // of the play area's width, so 10 with a width of 1920 spreads over 192 units.
            double? clickRadius = null;
            foreach (Effects.EffectKey effect in areaEffects.GetEffectsByKey("click_damage_radius", Effects.EffectKeyCollection.ParentMode.DontIncludeParents, new Effects.EffectKeyQueryParams(gameController, false, true, true, false, true, null)))
            {
                double radius = SafeRead.Double(effect.Data, "radius");
                if (clickRadius == null || radius / 100 > clickRadius.Value)
                {
                    clickRadius = radius / 100;
                }
            }

            // With a radius, each original target's weight is split evenly among the living
            // monsters near it, and the caller's dictionary is emptied and refilled. Weight 1 with
            // four monsters in range gives each 0.25, so splash spreads the damage rather than
            // adding to it.
            if (clickRadius != null)
            {
                tmpMonstersOriginalValueForClickRadius.Clear();
                tmpMonstersOriginalValueForClickRadius.AddRange(monstersWithAmount);

                monstersWithAmount.Clear();

                foreach (Monster monster in tmpMonstersOriginalValueForClickRadius.Keys)
                {
                    List<Monster> near = GetMonstersInRange(monster.X, monster.Y, gameController.PlayAreaRect.PlayAreaRect.width * (float)clickRadius.Value);

                    foreach (Monster nearMonster in near)
                    {
                        if (!nearMonster.IsAlive)
                        {
                            continue;
                        }
                        AddMonsterDamageAmount(monstersWithAmount, nearMonster, tmpMonstersOriginalValueForClickRadius[monster] / near.Count);
                    }
                }
            }

            foreach (Monster monster in monstersWithAmount.Keys)
            {
                if (!monster.IsAlive)
                {
                    continue;
                }

                double damagePercent = monstersWithAmount[monster];
                double damage = clickAmount * damagePercent;

                MonsterDef def = monster.MonsterDef;

                // Indestructible monsters take zero damage but still produce click gold and the
                // clicked event.
                if (monster.Indestructible)
                {
                    damage = 0;
                }
                else
                {
                    monster.DoMonsterHitEffect(0);
                }

                double gold = def.Gold;
                double goldMult = gameController.ActiveCampaignData.GoldMultiplier;
                // Click gold = def.Gold × GoldMultiplier × (gold_click_percent / 100) × weight,
                // rounded. Gold 100, multiplier 2, 10 percent and weight 0.5 give 10.
                double goldPercent = gameController.ActiveCampaignData.EffectKeys.GetEffectChainValue("gold_click_percent", 0, new Effects.EffectKeyQueryParams(gameController, false, true, true, false, true, null)) / 100;

                double totalGold = gold * goldMult * goldPercent * damagePercent;

                gameController.GooberManager.AddGoldGoobers(Math.Round(totalGold), (int)monster.X, (int)monster.Y, 1, 70, 70, 0, false, false);

                gameController.ActiveCampaignData.EventDispatcher.FireMonsterClicked(def);

                monster.DamageMonster(damage, Monster.MonsterDamageCategory.Click, 1);

                AddSlashOverMonster(monster);
            }

            // The click set is used when the total click damage is positive and the tickle set
            // otherwise, with one entry chosen at random.
            SoundPlayer.Instance.PlaySound((clickAmount > 0 ? clickSounds[random.Next(clickSounds.Length)] : tickleSounds[random.Next(tickleSounds.Length)]), 0.5f);
        }

        private int[] clickSounds = new int[] { 51 };
        private int[] tickleSounds = new int[] { 76, 77, 78, 79 };

        /// <summary>
        /// Holds the original weights while MonstersClicked rewrites the caller's dictionary. It is
        /// cleared before each use.
        /// </summary>
        private Dictionary<Monster, double> tmpMonstersOriginalValueForClickRadius = new Dictionary<Monster, double>();

        public ObjectPool<PopText> popTextPool = new ObjectPool<PopText>();
        public ObjectPool<DamageText> damageTextPool = new ObjectPool<DamageText>();
        private ObjectPool<SmokePuff> smokePool = new ObjectPool<SmokePuff>();

        public void PopText(string text, int x, int y, Color color)
        {
            PopText pop = popTextPool.GetNextObject();

            pop.Play(text, color, x, y, () => { popTextPool.ReturnObject(pop); }, monsterLayer);

            // Z is set to y + 1.
            pop.Clip.Z = (y + 1);
        }

        /// <summary>
        /// Creates a monster from a def unless the active-monster limit is reached. Then, unless
        /// forced, every living monster starts power boosting and null is returned. It rescales the
        /// def's health ranges and takes a pooled monster, sets its callbacks, activates it, adds
        /// it to the list and layer with area-wide extra effects, and updates it once with zero
        /// time so it is placed before the next frame.
        /// </summary>
        public Monster ActivateMonster(MonsterDef monsterDef, MonsterGenerator monsterGenerator, int spawnX, int spawnY, bool force = false)
        {
            if (gameController == null || gameController.CurrentRules == null)
            {
                return null;
            }

            if (activeMonsters.Count >= gameController.CurrentRules.ActiveMonsterLimit && !force)
            {
                foreach (Monster activeMonster in activeMonsters)
                {
                    if (activeMonster.IsAlive)
                    {
                        activeMonster.StartPowerBoosting();
                    }
                }
                return null;
            }

            for (int i = 0; i < monsterDef.HealthRanges.Count; i++)
            {
                MonsterDef.HealthRange range = monsterDef.HealthRanges[i];
                // Hits-based health becomes the override multiplier, or else ceil(HealthMultiplier
                // × AdditionalHealthMultiplier), and an explicit OverrideHealth wins over both.
                // Odd totals above 25 are bumped to even: 27 becomes 28, while 25 stays 25.
                if (range.HealthType == MonsterDef.MonsterHealthType.HitsBased)
                {
                    if (!range.DontOverrideMaxHealth)
                    {
                        range.MaxHealth = monsterDef.OverrideHealthMultiplier.GetValueOrDefault((int)Math.Ceiling(monsterDef.HealthMultiplier * monsterDef.AdditionalHealthMultiplier));
                        if (monsterDef.OverrideHealth.HasValue)
                        {
                            range.MaxHealth = (int)Math.Ceiling(monsterDef.OverrideHealth.Value);
                        }
                     }

                    if (range.MaxHealth > 25 && range.MaxHealth % 2 == 1)
                    {
                        range.MaxHealth += 1;
                    }
                }
                else if (range.HealthType != MonsterDef.MonsterHealthType.Favor)
                {
                    // Other ranges except Favor are scaled by baseMonsterHealthMod times matching
                    // tag effects, and by AdditionalHealthMultiplier unless an override multiplier
                    // exists. MaxHealth 1000 with base 1.2, a matching 0.5 effect and additional 2
                    // gives 1000 × 0.6 × 2 = 1200.
                    if (!range.DontOverrideMaxHealth)
                    {
                        double healthMod = baseMonsterHealthMod;

                        Effects.EffectKeyQueryParams queryParams = new Effects.EffectKeyQueryParams(gameController, false, true, true, false, true, null);
                        foreach (Effects.EffectKey effect in areaEffects.GetEffectsByKey("monster_health_decrease_by_tag", Effects.EffectKeyCollection.ParentMode.DontIncludeParents, queryParams))
                        {
                            if (effect.Data.ContainsKey("tag") && TagParser.Parse(SafeRead.GetString(effect.Data, "tag"), monsterDef.Tags, false))
                            {
                                // A tag effect skips bosses only when it carries affects_bosses
                                // set to false.
                                if (!monsterDef.Boss || !effect.Data.ContainsKey("affects_bosses") || SafeRead.Bool(effect.Data, "affects_bosses"))
                                {
                                    healthMod = effect.GetEffectKeyValue(healthMod, queryParams, Effects.EffectKeyCombineMode.Multiplicative, this, null);
                                }
                            }
                        }

                        range.MaxHealth *= healthMod * (monsterDef.OverrideHealthMultiplier.HasValue ? 1 : monsterDef.AdditionalHealthMultiplier);
                    }
                }


                // The adjusted range is stored back into HealthRanges[i].
                monsterDef.HealthRanges[i] = range;
            }

            Monster monster = monsterPool.GetNextObject(gameController);
            // The transition and click callbacks are set before Activate runs, and OnKilled after
            // it.
            monster.OnDoneTransitioning = MonsterDoneTransitioning;
            monster.OnClicked = MonsterClickedDirect;
            monster.Activate(this, monsterGenerator, monsterDef, spawnX, spawnY);
            monster.OnKilled = MonsterKilled;
            monster.MatchToSpriteRecursive();

            activeMonsters.Add(monster);

            ApplyAdditionalMonsterEffectsTo(monster);

            monsterLayer.addChild(monster);

            monster.Update(0);

            return monster;
        }

        /// <summary>
        /// Maps each additional_monster_effects key to the handler built for it, so
        /// AreaEffectKeyRemoved can remove the same handler instance.
        /// </summary>
        Dictionary<Effects.EffectKey, AllMonsterAdditionalEffects> generalMonsterEffectKeys = new Dictionary<Effects.EffectKey, AllMonsterAdditionalEffects>();

        /// <summary>
        /// Called when a monster finishes entering. The count passed on includes every listed
        /// monster that is not transitioning, dead ones still in the list among them.
        /// </summary>
        private void MonsterDoneTransitioning(Monster m)
        {
            if (OnMonsterOnscreen != null)
            {
                OnMonsterOnscreen();
            }

            int onScreenCount = 0;
            for (int i = 0; i < activeMonsters.Count; i++)
            {
                if (!activeMonsters[i].Transitioning)
                {
                    onScreenCount++;
                }
            }

            gameController.ActiveCampaignData.EventDispatcher.FireMonsterOnScreen(onScreenCount);
            GameController.ActiveCampaignData.EventDispatcher.FireMonsterSpawned(m);
        }

        /// <summary>
        /// After a resize, the click box is rebuilt and each monster's spawn position moves to the
        /// new SpawnX at its current Y.
        /// </summary>
        public void PlayAreaSizeChanged()
        {
            SetupClickArea();

            int spawnX = gameController.PlayAreaRect.SpawnX;
            for (int i = 0; i < activeMonsters.Count; i++)
            {
                activeMonsters[i].UpdateSpawnPosition(spawnX, (int)activeMonsters[i].Y);
            }
        }

        ObjectPool<Drawable> bloodSplatters = new ObjectPool<Drawable>();
        List<Drawable> activeBloodSplatters = new List<Drawable>();

        /// <summary>
        /// Nothing is drawn when blood is disabled in the options. The splatter plays once and
        /// stops on its last frame. A tween drives its Alpha, and when the tween finishes the
        /// splatter leaves the active list and returns to the pool.
        /// </summary>
        public void AddBloodSplatter(int x, int y)
        {
            if (CrusadersGame.User.UserOptions.DisableBlood)
            {
                return;
            }

            Drawable splatter = bloodSplatters.GetNextObject();
            splatter.LoadFromGraphicName("BloodGroundSplat", -1, -1);
            splatter.X = x;
            splatter.Y = y;
            splatter.StopAtEnd = true;
            splatter.gotoAndPlay(1, Drawable.PlayMode.Forwards);

            SimpleTween tween = new SimpleTween((f) => { splatter.Alpha = f; }, SimpleTween.QuadEaseOut, 1f, 0, 3f, false);
            tween.OnFinish = () =>
                {
                    activeBloodSplatters.Remove(splatter);
                    bloodSplatters.ReturnObject(splatter);
                };

            activeBloodSplatters.Add(splatter);

            gameController.GameScreen.AreaBackgroundLayer.addChild(splatter);
        }

        /// <summary>
        /// Splatters shift left by background speed times elapsed time without rounding. Speed 40
        /// over 0.5 s moves them 20.
        /// </summary>
        public void UpdateBloodSplatters(float timeElapsed)
        {
            float xMove = paralaxBackground.Speed * timeElapsed;

            for (int i = 0; i < activeBloodSplatters.Count; i++)
            {
                activeBloodSplatters[i].SetXYUnrounded(activeBloodSplatters[i].X - xMove, activeBloodSplatters[i].Y);
            }
        }

        public void SetBossChestSpawnLoc(Vector2 chestSpawnLoc)
        {
            this.chestSpawnLoc = chestSpawnLoc;
        }

        /// <summary>
        /// MonstersKilledThisArea only grows until a new level starts. The OrBoss variant also
        /// returns to zero in a boss area once the last boss wave is cleared.
        /// </summary>
        public int MonstersKilledThisArea { get { return monstersKilledThisArea; } }
        public int MonstersKilledThisAreaOrBoss { get { return monstersKilledThisAreaOrBoss; } }

        private int monstersKilledThisArea = 0;
        private int monstersKilledThisAreaOrBoss = 0;
        private Vector2 chestSpawnLoc;

        /// <summary>
        /// Handles one kill. It counts the kill, drops gold, fires the pre-deactivate event,
        /// optionally deactivates, spawns a death doodad, may end the area's monsters, and updates
        /// boss-chest waiting, quest and event drops. inMonsterKilled counts nesting, since
        /// KillAllMonsters can kill more monsters while this call is still running.
        /// </summary>
        protected void MonsterKilled(Monster monster, Monster.LastHitInfo killingBlow, bool shouldDeactivate)
        {
            inMonsterKilled += 1;

            monstersKilledThisArea += 1;
            monstersKilledThisAreaOrBoss += 1;

            CreateGoldFromMonster(monster, killingBlow.Hero);

            gameController.ActiveCampaignData.EventDispatcher.FireMonsterKilledPreDeactivate(monster, killingBlow);

            if (shouldDeactivate)
            {
                DeactivateMonster(monster);
            }

            if (monster.MonsterDef.SpawnDoodadOnDeath.HasValue)
            {
                MonsterDef.DeathDoodad doodadInfo = monster.MonsterDef.SpawnDoodadOnDeath.Value;
                DoodadInfo doodad = AddDoodad(doodadInfo.GraphicId, monster.X, monster.Y, monster.ZOffset, DoodadPositionType.Scrolling, doodadInfo.Sequence);
            }

            // In an area whose quest is not a Boss quest, killing the last active boss kills
            // everything else on screen.
            if (monster.MonsterDef.Boss && areaLevel.AreaDef.QuestDef.QuestType != QuestDef.QuestTypes.Boss)
            {
                if (activeMonsters.None(m => m.Active && m.MonsterDef.Boss))
                {
                    KillAllMonsters();
                }
            }

            if (monster.IsStaticMonster && areaLevel.AreaDef.KillAllEvent == "static_monsters_dead")
            {
                if (activeMonsters.None(m => m.Active && m.IsStaticMonster))
                {
                    KillAllMonsters();
                }
            }

            int highestAvailableLevel = gameController.ActiveCampaignData.HighestAvailableAreaLevel;
            // Set before AddQuestGoobers, which reads it to decide whether to start the boss-loot
            // save. True in a boss area when the highest available level is this one or the next.
            waitingForBossChest = (areaLevel.IsBossArea && (highestAvailableLevel == areaLevel.Level || highestAvailableLevel == areaLevel.Level + 1));

            AddQuestGoobers(monster, standardMonsterWaves.LastBossKilledFlag);
            AddEventGoobers(monster);

            gameController.ActiveCampaignData.EventDispatcher.FireMonsterKilled(monster.MonsterDef);

            if (areaLevel.IsBossArea)
            {
                if (activeMonsters.None(m => m.Active && !m.IsDead) && standardMonsterWaves.LastBossKilledFlag)
                {
                    monstersKilledThisAreaOrBoss = 0;
                }
            }

            // Only the outermost call clears the last-boss flag, so nested kills from
            // KillAllMonsters still see it set.
            if (inMonsterKilled == 1)
            {
                standardMonsterWaves.LastBossKilledFlag = false;
            }

            inMonsterKilled -= 1;

            // New spawns are checked here only outside the update loop. Kills that happen during a
            // frame's monster update leave spawning to the generators' own timing.
            if (Active && inUpdateLoop == 0)
            {
                foreach (MonsterGenerator generator in monsterGenerators.Values)
                {
                    generator.CheckForNewSpawns();
                }
            }

            CheckStartBackgroundAfterAttacks();
        }

        /// <summary>
        /// Any change in the monster_health_mod chain recomputes the base modifier. Only monsters
        /// activated after that see the new value.
        /// </summary>
        private void EffectAmountChanged(Effects.EffectKeyCollection collection, Effects.EffectKey effectKey)
        {
            if (Effects.EffectKeyCollection.EffectInChain(effectKey.ParentEffectKeyHandler.Def.Key, "monster_health_mod"))
            {
                CalculateBaseMonsterHealthMod();
            }
        }

        /// <summary>
        /// An additional_monster_effects key with an "effects" list becomes a handler. It is
        /// applied to every current monster, and ActivateMonster applies it to future monsters. A
        /// repeat key replaces the stored handler.
        /// </summary>
        private void AreaEffectKeyAdded(Effects.EffectKeyCollection collection, Effects.EffectKey effectKey)
        {
            if (effectKey.ParentEffectKeyHandler.Def.Key == "additional_monster_effects" && effectKey.Data.ContainsKey("effects"))
            {
                List<Dictionary<string, object>> effectInfo = SafeRead.ListDictStrObj(effectKey.Data, "effects");
                AllMonsterAdditionalEffects additionalEffects = new AllMonsterAdditionalEffects(effectInfo, true, true);

                generalMonsterEffectKeys[effectKey] = additionalEffects;

                AddAdditionalMonsterEffects(effectKey.Source, additionalEffects);
            }
        }

        private void AreaEffectKeyRemoved(Effects.EffectKeyCollection collection, Effects.EffectKey effectKey)
        {
            if (effectKey.ParentEffectKeyHandler.Def.Key == "additional_monster_effects" && generalMonsterEffectKeys.ContainsKey(effectKey))
            {
                RemoveAdditionalMonsterEffects(effectKey.Source, generalMonsterEffectKeys[effectKey]);

                generalMonsterEffectKeys.Remove(effectKey);
            }
        }

        private void MonsterHealthEffectCallback(Effects.EffectKeyCollection.EventCallbackType type, string key, Effects.EffectKeyCollection collection)
        {
            CalculateBaseMonsterHealthMod();
        }

        private void CalculateBaseMonsterHealthMod()
        {
            baseMonsterHealthMod = areaEffects.GetEffectChainValue("monster_health_mod", 1, new Effects.EffectKeyQueryParams(gameController, false, true, true, false, true, null));
        }

        private double baseMonsterHealthMod = 1;

        #region UK Stuff
        /// <summary>
        /// False while spawns are blocked for testing. True when no monsters are listed. Otherwise
        /// false if any listed monster, dead ones not yet removed included, has BlocksSpawns.
        /// </summary>
        public bool CheckShouldForceNextWave()
        {
            if (blockSpawnsForTesting)
            {
                return false;
            }
            if (activeMonsters.Count == 0)
            {
                return true;
            }
            foreach (Monster monster in activeMonsters)
            {
                if (monster.MonsterDef.BlocksSpawns)
                {
                    return false;
                }
            }
            return true;
        }

        private bool bossStillHasChest = false;
        private float inGameMessageCheckTimer;
        private long QueuedClicks = 0;
        private float nextQueuedCLickIn;
        private bool blockSpawnsForTesting = false;

        private int inMonsterKilled = 0;
        /// <summary>
        /// Counts failed boss-loot saves. CheckForBossLoot resets it, but a retry does not, so the
        /// second failure in a row shows the support message instead of Retry.
        /// </summary>
        private int tries = 0;



        /// <summary>
        /// Stops the area, marks the chest as claimed and forces a save that asks for boss loot.
        /// Success waits 0.1 s and calls CheckWaitingBossLoot. Failure shows a retry dialog, then a
        /// support dialog.
        /// </summary>
        public void CheckForBossLoot()
        {
            Deactivate();
            bossStillHasChest = false;
            Dictionary<string, object> postData = new Dictionary<string, object>();
            postData.Add("expect_boss_loot", true);
            tries = 0;
            gameController.UserData.ForceSave(SaveForBossLoot, true, postData);
        }

        private void SaveForBossLoot(bool success)
        {
            if (success)
            {
                SimpleTimer timer = new SimpleTimer(0.1f, CheckWaitingBossLoot);
            }
            else
            {
                tries++;
                if (tries < 2)
                {
                    GameDialogs.Instance.ShowPrettyMessageBox("We are currently unable to contact server to save your progress to complete this boss. Check your internet connection and Try Again.", "Retry", string.Empty, RetrySaveForBossLoot, null, false);
                }
                else
                {
                    GameDialogs.Instance.ShowPrettyMessageBox("Unable to reach the server to save your progress. Please check your internet, reload the game and try again. If the problem persists you may open a support ticket.", "Open Support", "Close", GoToHelp, null, false);
                }
            }
        }

        private void GoToHelp(bool getTicket)
        {
            if (getTicket)
            {
                gameController.Game.OpenSupportURL();
            }
        }

        private void RetrySaveForBossLoot(bool retryClicked)
        {
            bossStillHasChest = false;
            Dictionary<string, object> postData = new Dictionary<string, object>();
            postData.Add("expect_boss_loot", true);
            gameController.UserData.ForceSave(SaveForBossLoot, true, postData);
        }

        private SimpleTimer sackAutoOpenTimer = new SimpleTimer();
        /// <summary>
        /// If loot arrived, this collects the goobers on screen, awards the loot, clears
        /// waitingForBossChest so GotoNextArea is allowed, and drops a sack at the chest location.
        /// The sack opens itself after 5 s, or 1 s with SkipChestDrop. With no loot the area simply
        /// reactivates.
        /// </summary>
        private void CheckWaitingBossLoot()
        {
            List<User.UserLootHandler.ChestLootDetails> lootItems = gameController.UserData.ChestHandler.GetWaitingBossLoot();
            if (lootItems != null && lootItems.Count > 0)
            {
                gameController.GooberManager.PickupAllActiveGoobers();
                gameController.UserData.ChestHandler.AwardWaitingBossLoot();
                waitingForBossChest = false;
                gameController.Formation.FormationCheer();
                sackGoober = gameController.GooberManager.AddLootSackGoober(558, "Loot Sack", (int)chestSpawnLoc.x, (int)chestSpawnLoc.y, lootItems, () => { SackGooberOpened(); }, true);

                int time = 5;
                if (CrusadersGame.User.UserOptions.SkipChestDrop)
                {
                    time = 1;
                }
                sackAutoOpenTimer.Start(time, () => { sackGoober.OnClick(null); });
            }
            else
            {
                Activate();
            }
        }

        private Goobers.Goober sackGoober;
        private bool waitingForGooberClear = false;
        private int waitingForGooberClearCountdown = 50;
        /// <summary>
        /// Opening the sack stops its auto-open timer, collects gold, and starts a 0.1 s poll that
        /// waits for the screen to empty.
        /// </summary>
        private void SackGooberOpened()
        {
            sackAutoOpenTimer.Stop();
            waitingForGooberClear = true;
            waitingForGooberClearCountdown = 50;
            sackAutoOpenTimer.Start(0.1f, () => CheckSackGoobersCleared());
            gameController.GooberManager.PickupAllGoldGoobers();
        }

        /// <summary>
        /// Polls every 0.1 s. On the 50th tick, about 5 s, it collects whatever is left. Once no
        /// goobers remain in a boss area, it moves to the next area.
        /// </summary>
        private void CheckSackGoobersCleared()
        {
            waitingForGooberClearCountdown--;
            if (waitingForGooberClearCountdown == 0)
            {
                gameController.GooberManager.PickupAllActiveGoobers();
            }
            if (gameController.GooberManager.ActiveGooberCount == 0)
            {
                waitingForGooberClear = false;
                if (areaLevel.IsBossArea && gameController.ActiveCampaignData.AdventureDef != null)
                {
                    GotoNextArea(false);
                }
            }
            else
            {
                if (waitingForGooberClear)
                {
                    sackAutoOpenTimer.Start(0.1f, () => CheckSackGoobersCleared());
                }
            }
        }

        #endregion

        public ObjectPool<PopText> PopTextPool { get { return popTextPool; } }
        public ObjectPool<DamageText> DamageTextPool { get { return damageTextPool; } }

        /// <summary>
        /// Drops kill gold: def.Gold × GoldMultiplier, with extra bonus gold from chance effects
        /// and killing-blow effects owned by the killer. Goober count is 3 × the def's gold
        /// multiplier, or 20 for bosses. Speeds are clamped: with a multiplier of 2 there are 6
        /// goobers, minimum speed 50 and maximum 100.
        /// </summary>
        private void CreateGoldFromMonster(Monster monster, Hero killingBlow)
        {
            MonsterDef def = monster.MonsterDef;

            double gold = (def.Gold) * gameController.ActiveCampaignData.GoldMultiplier;

            double killingBlowMult = 0;

            // Each chance effect rolls its own percent, which the owning hero's
            // extra_gold_chance_mod can adjust. A success adds its amount divided by 100 to the
            // bonus multiplier, so 50 adds 0.5.
            foreach (Effects.EffectKey effect in monster.EffectKeys.GetEffectsByKey("chance_monster_extra_gold", Effects.EffectKeyCollection.ParentMode.DontIncludeParents))
            {
                double chance = SafeRead.Double(effect.Data, "chance");
                var owner = effect.ParentEffect.Owner as Hero;
                if (owner != null)
                {
                    chance = owner.EffectKeys.GetEffectChainValue("extra_gold_chance_mod", chance, new Effects.EffectKeyQueryParams(gameController, false, true, true, false, true, null));
                }
                chance /= 100d;

                double testChance = Utils.RandomDouble();
                if (testChance <= chance)
                {
                    killingBlowMult += effect.GetDefaultComputedAmount() / 100;
                }
            }

            // During the level-1 tutorial on a first playthrough, a kill that is not a treasure
            // monster's drops a fixed 3 gold.
            if (areaLevel.Level == 1 && gameController.TutorialActive &&
                gameController.TutorialController.AtOrPastState("recruit_jim") &&
                gameController.UserData.IsFirstPlaythrough &&
                !monster.MonsterDef.TreasureMonster)
            {
                gold = 3;
            }

            int goldAmount = (int)(3 * monster.MonsterDef.GoldMultiplier);
            int goldMinSpeed = (int)Math.Max(25, Math.Min(70, 25 * monster.MonsterDef.GoldMultiplier));
            int goldMaxSpeed = (int)Math.Max(70, Math.Min(100, 70 * monster.MonsterDef.GoldMultiplier));
            float goldSpeedJitter = (monster.MonsterDef.Boss ? 0.05f : 0);
            goldAmount = (monster.MonsterDef.Boss ? 20 : goldAmount);

            int x = (int)monster.X;
            int y = (int)(monster.Y + monster.MonsterDef.GoldDropOffsetY);

            if (killingBlow != null)
            {
                bool playParticle = false;
                double killingValue = 0;
                Effects.EffectKeyQueryParams queryParams = new Effects.EffectKeyQueryParams(gameController, false, true, true, false, true, null);
                // Only bonuses owned by the killing hero count. Each adds amount / 100 to the
                // multiplier, and its rounded gold share is reported in the event. With gold 100
                // and a bonus of 20, 20 is reported.
                foreach (Effects.EffectKey effect in monster.EffectKeys.GetEffectsByKey("owner_killing_blow_gold_bonus", Effects.EffectKeyCollection.ParentMode.IncludeParents, queryParams))
                {
                    if (effect.ParentEffect.Owner == killingBlow)
                    {
                        double effectAmount = effect.GetDefaultComputedAmount() / 100;
                        killingBlowMult += effectAmount;
                        killingValue += Math.Round(gold * effectAmount);
                        playParticle = true;
                    }
                }

                if (killingValue > 0)
                {
                    gameController.ActiveCampaignData.EventDispatcher.FireKillingBlowGold(killingBlow, killingValue);
                }

                if (playParticle)
                {
                    Drawable createGoldParticle = killingBlowGoldGraphics.GetNextObject("Effect_KillingBlow_Gold");
                    createGoldParticle.X = x;
                    createGoldParticle.Y = y;
                    createGoldParticle.StopAtEnd = true;
                    createGoldParticle.AnimationCompleted = (d) =>
                    {
                        d.RemoveFromParent();
                        killingBlowGoldGraphics.ReturnObject(d);
                    };
                    createGoldParticle.Z = y + 1;
                    createGoldParticle.gotoAndPlay(1, Drawable.PlayMode.Forwards);
                    gameController.GameScreen.CharacterLayer.addChild(createGoldParticle);
                }
            }

            // Base gold and bonus gold are dropped as separate goobers. Gold 100 with a 0.7
            // multiplier adds a bonus drop of 70.
            if (gold > 0)
            {
                gameController.GooberManager.AddGoldGoobers(Math.Round(gold), x, y, goldAmount, goldMinSpeed, goldMaxSpeed, goldSpeedJitter, false, false);
            }

            if (killingBlowMult > 0)
            {
                gameController.GooberManager.AddGoldGoobers(Math.Round(gold * killingBlowMult), (int)monster.X, (int)monster.Y, 1, 60, 170, 0, true, false);
            }
        }

        static ObjectPool<Drawable, string> killingBlowGoldGraphics = new ObjectPool<Drawable, string>();

        /// <summary>
        /// Applies quest progress and drops for one kill. The remaining-quest value is captured
        /// before progress so the boss-loot check below can tell that this kill finished the quest.
        /// </summary>
        private void AddQuestGoobers(Monster monster, bool lastBossKilledFlag)
        {
            int questRemaining = areaLevel.QuestRemaining;

            var rules = gameController.ActiveCampaignData.CurrentRules;
            if (rules != null && rules.MonsterDropsBuff != null)
            {
                if (monster.MonsterDef.ID == rules.MonsterDropsBuff.MonsterID)
                {
                    // The rules' buff drops only when its kill time is set and this monster's time
                    // alive is within it.
                    var killTime = rules.MonsterDropsBuff.AllowedKillTime;
                    if (killTime != null && monster.TimeAlive <= killTime.GetValueOrDefault())
                    {
                        BuffDef def = CrusadersGameDataSet.Instance.GetBuffDefByID(rules.MonsterDropsBuff.BuffID);
                        gameController.UserData.BuffHandler.AddBuffForPickup(def);
                        gameController.GooberManager.AddBuffGoober(def, (int)monster.X, (int)monster.Y, 25, 70, 0f);
                    }
                }
            }

            double multQuestAmount = 1d;
            // Each allowed effect rolls its chance percent. A success multiplies the reward by its
            // "mult" value, and the product is floored, so two successful ×2 effects give 4 while
            // one ×1.5 still gives 1.
            foreach (var effectKey in gameController.ActiveCampaignData.EffectKeys.GetEffectsByKey("chance_multiply_monster_quest_rewards", Effects.EffectKeyCollection.ParentMode.IncludeParents))
            {
                if (effectKey.AllowForQuery(new Effects.EffectKeyQueryParams(gameController, false, true, true, false, true, null)))
                {
                    var proc = effectKey.GetDefaultComputedAmount("chance") / 100d;
                    var count = Utils.RandomDouble();
                    if (count < proc)
                    {
                        multQuestAmount *= SafeRead.Double(effectKey.Data, "mult");
                    }
                }
            }

            int questRewardAmount = (int)Math.Floor(multQuestAmount);
            switch (areaLevel.AreaDef.QuestDef.QuestType)
            {
                case QuestDef.QuestTypes.Collect:
                    SpawnQuestLoot(monster, questRewardAmount);
                    break;

                case QuestDef.QuestTypes.CollectFromMonster:
                    {
                        if (monster.MonsterDef.IsQuestCollectMonster)
                        {
                            SpawnQuestLoot(monster, questRewardAmount);
                        }
                    }
                    break;

                case QuestDef.QuestTypes.Kill:
                    {
                        // Kill quests count only while progress remains and the monster's ID is
                        // listed, or any ID when no list exists. Progress stops when the quest
                        // reaches zero.
                        if (areaLevel.QuestRemaining > 0)
                        {
                            if (areaLevel.AreaDef.QuestDef.MonsterIDs == null || areaLevel.AreaDef.QuestDef.MonsterIDs.Contains(monster.MonsterDef.ID))
                            {
                                for (int i = 0; i < questRewardAmount; i++)
                                {
                                    areaLevel.AddQuestProgress(1);
                                    if (areaLevel.QuestRemaining == 0)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    break;

                case QuestDef.QuestTypes.Boss:
                    {
                        if (areaLevel.QuestRemaining > 0)
                        {
                            // Boss quests advance once, and only when no active living monster
                            // remains and the last boss wave was killed. A buff drops when that
                            // progress succeeds and the level is a multiple of the rules' Every.
                            if (activeMonsters.None(m => m.Active && !m.IsDead) && lastBossKilledFlag)
                            {
                                if (areaLevel.AddQuestProgress(1) && rules.BossDropsBuff != null && areaLevel.Level % rules.BossDropsBuff.Every == 0)
                                {
                                    BuffDef def = CrusadersGameDataSet.Instance.GetBuffDefByID(rules.BossDropsBuff.BuffID);
                                    gameController.UserData.BuffHandler.AddBuffForPickup(def);
                                    gameController.GooberManager.AddBuffGoober(def, (int)monster.X, (int)monster.Y, 25, 70, 0f);
                                }
                            }
                        }
                    }
                    break;
                case QuestDef.QuestTypes.KillStaticMonsters:
                    {
                        if (monster.IsStaticMonster && areaLevel.QuestRemaining > 0)
                        {
                            if (areaLevel.AreaDef.QuestDef.MonsterIDs == null || areaLevel.AreaDef.QuestDef.MonsterIDs.Contains(monster.MonsterDef.ID))
                            {
                                areaLevel.AddQuestProgress(1);
                            }
                        }
                    }
                    break;
            }

           

            // Boss loot is requested when the boss area's quest is done, this kill finished it or
            // was a boss, a chest is still pending, the chest is awaited and the last boss wave is
            // down.
            if (areaLevel.IsBossArea && areaLevel.QuestRemaining == 0)
            {
                if (questRemaining > 0 || monster.MonsterDef.Boss)
                {
                    if (bossStillHasChest && waitingForBossChest && lastBossKilledFlag)
                    {
                        CheckForBossLoot();
                    }
                }
            }
        }

        /// <summary>
        /// CollectFromMonster quests drop the full reward count. Collect quests ask the area level
        /// how many items to drop. The first item falls at the monster and the rest spread up to 40
        /// units each way.
        /// </summary>
        private void SpawnQuestLoot(Monster monster, int questRewardAmount)
        {
            int spawnQuantity = 0;

            if (areaLevel.AreaDef.QuestDef.QuestType == QuestDef.QuestTypes.CollectFromMonster)
            {
                spawnQuantity = questRewardAmount;
            }
            else
            {
                spawnQuantity = areaLevel.SpawnNextQuestLoot(questRewardAmount);
            }

            for (int i = 0; i < spawnQuantity; i++)
            {
                int x = (int)monster.X;
                int y = (int)monster.Y;
                if (i > 0)
                {
                    x += (int)(-40 + Utils.RandomDouble() * 80);
                    y += (int)(-40 + Utils.RandomDouble() * 80);
                }
                gameController.GooberManager.AddQuestGoober(areaLevel.AreaDef.QuestDef.QuestItemName, areaLevel.AreaDef.QuestDef.QuestItemGraphic, x, y);
            }
        }

        /// <summary>
        /// A kill during an event with a token drops one token goober when the event reports a
        /// positive count.
        /// </summary>
        private void AddEventGoobers(Monster monster)
        {
            var activeEvent =  CrusadersGame.User.UserData.Instance.SpecialEvents.GetActiveEvent();
            if (activeEvent != null && activeEvent.EventToken != null)
            {
                var count = activeEvent.CheckAndGetSpawnedTokenCount(gameController);
                if (count > 0)
                {
                    gameController.GooberManager.AddEventGoober(activeEvent.EventID, activeEvent.EventToken.Name, activeEvent.EventToken.GraphicID, (int)monster.X, (int)monster.Y);
                }
            }
        }

        HashSet<RefPair<Effects.IEffectSource, AdditionalMonsterEffects>> additionalMonsterEffects = new HashSet<RefPair<Effects.IEffectSource, AdditionalMonsterEffects>>();
        /// <summary>
        /// Registers a handler once per source and handler pair and applies it to every listed
        /// monster. ActivateMonster applies it to monsters created later.
        /// </summary>
        public void AddAdditionalMonsterEffects(Effects.IEffectSource source, AdditionalMonsterEffects handler)
        {
            RefPair<Effects.IEffectSource, AdditionalMonsterEffects> full = new RefPair<Effects.IEffectSource, AdditionalMonsterEffects>(source, handler);
            if (!additionalMonsterEffects.Contains(full))
            {
                additionalMonsterEffects.Add(full);
                foreach (Monster m in activeMonsters)
                {
                    handler.Apply(gameController, source, m);
                }
            }
        }

        public void RemoveAdditionalMonsterEffects(Effects.IEffectSource source, AdditionalMonsterEffects handler)
        {
            RefPair<Effects.IEffectSource, AdditionalMonsterEffects> full = new RefPair<Effects.IEffectSource, AdditionalMonsterEffects>(source, handler);
            if (additionalMonsterEffects.Contains(full))
            {
                foreach (Monster m in activeMonsters)
                {
                    handler.Remove(gameController, m);
                }
                additionalMonsterEffects.Remove(full);
            }
        }

        public void ApplyAdditionalMonsterEffectsTo(Monster m)
        {
            foreach (RefPair<Effects.IEffectSource, AdditionalMonsterEffects> effect in additionalMonsterEffects)
            {
                effect.Second.Apply(gameController, effect.First, m);
            }
        }

        public void RemoveAdditionalMonsterEffectsFrom(Monster m)
        {
            foreach (RefPair<Effects.IEffectSource, AdditionalMonsterEffects> effect in additionalMonsterEffects)
            {
                effect.Second.Remove(gameController, m);
            }
        }

        private List<Monster> deactivateMonsterQueue = new List<Monster>();
        /// <summary>
        /// Detaches the monster and removes its extra effects at once. Removing it from
        /// activeMonsters and returning it to the pool happens immediately outside any loop
        /// bracket, or is queued until the outermost bracket closes. A second queue attempt is
        /// logged and ignored.
        /// </summary>
        public void DeactivateMonster(Monster monster)
        {
            monster.Deactivate();
            monsterLayer.removeChild(monster);

            RemoveAdditionalMonsterEffectsFrom(monster);

            if (inUpdateLoop == 0)
            {
                RemoveMonsterFromActiveList(monster);
            }
            else
            {
                if (!deactivateMonsterQueue.Contains(monster))
                {
                    deactivateMonsterQueue.Add(monster);
                }
                else
                {
                    Debug.Log("Attempted to queue monster to deactivate more than once!");
                }
            }
        }

        /// <summary>
        /// Bracketed because each kill can deactivate its monster while the foreach is still
        /// running.
        /// </summary>
        public void KillAllMonsters()
        {
            StartActiveMonstersLoop();
            foreach (Monster monster in activeMonsters)
            {
                if (monster.Active && monster.IsAlive)
                {
                    monster.KillMonster(false, true);
                }
            }
            EndActiveMonstersLoop();
        }

        private void RemoveMonsterFromActiveList(Monster monster)
        {
            activeMonsters.Remove(monster);
            monsterPool.ReturnObject(monster);

            if (OnMonsterOffscreen != null)
            {
                OnMonsterOffscreen();
            }
        }

        public StandardMonsterGenerator StandardMonsterWaves
        {
            get { return standardMonsterWaves; }
        }

        public int CountWaitingToSpawnByMonsterId(int monsterId)
        {
            return monsterGenerators.Values.Sum(mg => mg.CountWaitingByMonsterId(monsterId));
        }

        /// <summary>
        /// Removes the spawner from each generator, and gives any generator left with none the
        /// standard spawner instead.
        /// </summary>
        public void RemoveMonsterSpawner(MonsterSpawner spawner)
        {
            foreach (MonsterGenerator generator in monsterGenerators.Values)
            {
                generator.RemoveSpawner(spawner);
                if (generator.Spawners.Count() == 0)
                {
                    generator.AddSpawner(standardMonsterSpawner);
                }
            }
        }



        /// <summary>
        /// The background and doodads advance with zero time while inactive, and static monsters
        /// keep following the scenery. Monsters, clicks, the formation and distractions update only
        /// when active and not paused. A wipe is detected after the monster loop: either a monster
        /// crossed the wipe line or AreaFailed was deferred during the loop.
        /// </summary>
        public void Update(float timeElapsed)
        {
            paralaxBackground.Update(Active ? timeElapsed : 0);

            for (int i = 0; i < allDoodads.Count; i++)
            {
                DoodadInfo doodad = allDoodads[i];
                UpdateDoodadPosition(doodad, Active ? timeElapsed : 0f);

                // Scrolling doodads past X -200 return to the pool, and i is decremented so the
                // next doodad is not skipped.
                if (doodad.PositionType == DoodadPositionType.Scrolling && doodad.Graphic.X < -200f)
                {
                    doodad.Graphic.RemoveFromParent();
                    doodadGraphicPool.ReturnObject(doodad.Graphic);
                    allDoodads.RemoveAt(i);
                    i--;
                }
            }

            for (int i = 0; i < activeMonsters.Count; i++)
            {
                if (activeMonsters[i].IsStaticMonster)
                {
                    if (activeMonsters[i].StaticPosition != null)
                    {
                        UpdateStaticMonsterPosition(activeMonsters[i]);
                    }
                }
            }

            if (!Active)
            {
                return;
            }

            UpdateBloodSplatters(timeElapsed);

            dialogBlockingClicks = DialogManager.Instance.ActiveBlockers;

            if (!gameController.Paused)
            {
                if (QueuedClicks > 0)
                {
                    DoQueuedClick(timeElapsed);
                }

                clickRateController.Update(timeElapsed);

                // Cleared before each monster loop. AreaFailed sets it when called inside the
                // bracket, and it is acted on just below.
                wipedInUpdate = false;
                StartActiveMonstersLoop();
                for (int i = 0; i < activeMonsters.Count; i++)
                {
                    activeMonsters[i].Update(timeElapsed);
                }
                EndActiveMonstersLoop();


                bool pastFormation = CheckMonstersPastFormation();
                if (pastFormation || wipedInUpdate)
                {
                    AreaFailed();
                }

                //Check for the farthestMonster for monster effect
                Monster front = activeMonsters.OrderBy(monster => -monster.X).Where(monster => !monster.Transitioning && monster.IsAlive).FirstOrDefault();
                // The farthest monster has the largest X among living, non-transitioning monsters.
                // When it changes, the old one loses the flag and the new one gets it, which the
                // farthest-monster move-speed effect relies on.
                if (front != farthestMonster)
                {
                    if (farthestMonster != null)
                    {
                        farthestMonster.IsFarthestMonster = false;
                    }
                    if (front != null)
                    {
                        front.IsFarthestMonster = true;
                    }
                    farthestMonster = front;
                }

                gameController.Formation.Update(timeElapsed);

                distractionController.Update(timeElapsed);
            }
        }



        /// <summary>
        /// Nesting depth of loops over activeMonsters. While above zero, DeactivateMonster queues
        /// removals, AreaFailed defers, and MonsterKilled skips spawn checks.
        /// </summary>
        private int inUpdateLoop = 0;

        public Action OnMonsterOnscreen;
        public Action OnMonsterOffscreen;

        public void StartActiveMonstersLoop()
        {
            inUpdateLoop += 1;
        }

        /// <summary>
        /// Extra calls at depth zero do nothing. The queue drains only when the outermost bracket
        /// closes.
        /// </summary>
        public void EndActiveMonstersLoop()
        {
            if (inUpdateLoop > 0)
            {
                inUpdateLoop -= 1;
                if (inUpdateLoop == 0)
                {
                    for (int i = 0; i < deactivateMonsterQueue.Count; i++)
                    {
                        RemoveMonsterFromActiveList(deactivateMonsterQueue[i]);
                    }
                    deactivateMonsterQueue.Clear();
                }
            }
        }


        /// <summary>
        /// Lists monsters that can take this kind of damage. It skips the excluded monster, dead,
        /// unattackable, pushed-back, indestructible and immune ones, click-only monsters for other
        /// damage, monsters left of xLimit, transitioning ones, and those whose queued damage
        /// already covers their health.
        /// </summary>
        public List<Monster> GetAllMonstersAvailableForDamage(Monster.MonsterDamageCategory damageType, float xLimit, Monster except = null)
        {
            List<Monster> availableMonsters = new List<Monster>();
            for (int i = 0; i < activeMonsters.Count; i++)
            {
                if (activeMonsters[i] == except)
                {
                    continue;
                }

                if (!activeMonsters[i].IsAlive)
                {
                    continue;
                }

                if (!activeMonsters[i].Attackable)
                {
                    continue;
                }

                if (activeMonsters[i].InPushBack)
                {
                    continue;
                }

                if (activeMonsters[i].Indestructible)
                {
                    continue;
                }

                if (activeMonsters[i].ClickDamageOnly && damageType != Monster.MonsterDamageCategory.Click)
                {
                    continue;
                }

                if (activeMonsters[i].MonsterTarget.QueuedDamage >= activeMonsters[i].Health)
                {
                    continue;
                }

                if (activeMonsters[i].X < xLimit)
                {
                    continue;
                }

                if (activeMonsters[i].GetTakeDamageMod() <= 0)
                {
                    continue;
                }

                if (!activeMonsters[i].Transitioning)
                {
                    availableMonsters.Add(activeMonsters[i]);
                }
            }

            return availableMonsters;
        }

        /// <summary>
        /// BACK sorts by X descending and FRONT by X ascending, then takes up to count. Positions
        /// are truncated to int in the comparison, so 10.2 and 10.9 tie. RANDOM draws without
        /// replacement and returns fewer when candidates run out.
        /// </summary>
        public List<Monster> GetMonstersForTarget(Defs.AttackDef.AttackTarget targeting, Monster.MonsterDamageCategory damageType, float xLimit, int count, Monster except = null)
        {
            List<Monster> available = GetAllMonstersAvailableForDamage(damageType, xLimit, except);

            List<Monster> retval = new List<Monster>();

            switch (targeting)
            {
                case AttackDef.AttackTarget.BACK:
                    available.Sort((a, b) => (int)b.X - (int)a.X);

                    for (int i = 0; i < count && i < available.Count; i++)
                    {
                        retval.Add(available[i]);
                    }
                    break;
                case AttackDef.AttackTarget.FRONT:
                    available.Sort((a, b) => (int)a.X - (int)b.X);

                    for (int i = 0; i < count && i < available.Count; i++)
                    {
                        retval.Add(available[i]);
                    }
                    break;
                case AttackDef.AttackTarget.RANDOM:
                    for (int i = 0; i < count; i++)
                    {
                        if (available.Count > 0)
                        {
                            int index = Utils.GetRandom(0, available.Count);
                            retval.Add(available[index]);
                            available.RemoveAt(index);
                        }
                    }
                    break;
            }

            return retval;
        }

        /// <summary>
        /// Clears the output, then gives weight 1 to the frontmost eligible monster, static ones
        /// included. If none qualifies the output stays empty.
        /// </summary>
        public void GetMonstersForDamage(Monster.MonsterDamageCategory damageType, float xLimit, Dictionary<Monster, double> outDamageByMonster)
        {
            outDamageByMonster.Clear();

            Monster monster = GetBestMonster(FindMonsterSearch.Frontmost, damageType, xLimit);

            AddMonsterDamageAmount(outDamageByMonster, monster, 1);
        }

        private enum FindMonsterSearch
        {
            Frontmost,
            Backmost
        }

        private void AddMonsterDamageAmount(Dictionary<Monster, double> outDamageByMonster, Monster monster, double amount)
        {
            if (monster == null)
            {
                return;
            }

            if (!outDamageByMonster.ContainsKey(monster))
            {
                outDamageByMonster.Add(monster, 0);
            }

            outDamageByMonster[monster] += amount;
        }

        private Monster GetBestMonster(FindMonsterSearch search, Monster.MonsterDamageCategory damageType, float xLimit)
        {
            return GetBestMonster(search, damageType, xLimit, true, true);
        }

        /// <summary>
        /// Frontmost means smallest X and Backmost largest, among eligible monsters below the play
        /// area's right edge that are not transitioning. When static monsters are excluded and no
        /// non-static monster is listed at all, it retries with static ones included.
        /// </summary>
        private Monster GetBestMonster(FindMonsterSearch search, Monster.MonsterDamageCategory damageType, float xLimit, bool includeStatic, bool forDamage)
        {
            int highestPos = gameController.PlayAreaRect.PlayAreaRight;
            int? bestPosition = null;

            bool foundNonStatic = false;

            Monster retval = null;
            for (int i = 0; i < activeMonsters.Count; i++)
            {
                if (!activeMonsters[i].IsStaticMonster)
                {
                    foundNonStatic = true;
                }

                if (activeMonsters[i].InPushBack)
                {
                    continue;
                }

                if (!activeMonsters[i].IsAlive)
                {
                    continue;
                }

                if (!activeMonsters[i].Attackable && forDamage)
                {
                    continue;
                }

                if (activeMonsters[i].Indestructible)
                {
                    continue;
                }

                if (activeMonsters[i].ClickDamageOnly && damageType != Monster.MonsterDamageCategory.Click)
                {
                    continue;
                }

                if (activeMonsters[i].MonsterTarget.QueuedDamage >= activeMonsters[i].Health)
                {
                    continue;
                }

                if (activeMonsters[i].GetTakeDamageMod() <= 0)
                {
                    continue;
                }

                if (activeMonsters[i].IsStaticMonster && !includeStatic)
                {
                    continue;
                }

                if (activeMonsters[i].X < xLimit)
                {
                    continue;
                }

                if (activeMonsters[i].X < highestPos && !activeMonsters[i].Transitioning)
                {
                    switch (search)
                    {
                        case FindMonsterSearch.Frontmost:
                            if (bestPosition == null || activeMonsters[i].X < bestPosition.Value)
                            {
                                bestPosition = (int)activeMonsters[i].X;
                                retval = activeMonsters[i];
                            }
                            break;
                        case FindMonsterSearch.Backmost:
                            if (bestPosition == null || activeMonsters[i].X > bestPosition.Value)
                            {
                                bestPosition = (int)activeMonsters[i].X;
                                retval = activeMonsters[i];
                            }
                            break;
                    }
                }
            }

            if (retval == null && !includeStatic && !foundNonStatic)
            {
                return GetBestMonster(search, damageType, xLimit, true, forDamage);
            }

            return retval;
        }


        /// <summary>
        /// Returns the eligible monster with the smallest X below both the right edge and 9999.
        /// clickableOnly keeps only monsters whose current health range is Normal.
        /// </summary>
        public Monster GetFrontMonster(bool destructibleOnly = true, bool includePushBackMonsters = true, bool checkQueuedDamage = true, bool includeAttacklessMonsters = true, bool includeStaticMonsters = true, bool forDamage = true, bool clickableOnly = false)
        {
            int highestPos = gameController.PlayAreaRect.PlayAreaRight;
            int bestPosition = 9999;
            Monster retval = null;

            for (int i = 0; i < activeMonsters.Count; i++)
            {
                if (!activeMonsters[i].IsAlive)
                {
                    continue;
                }

                if (!activeMonsters[i].Attackable && forDamage)
                {
                    continue;
                }

                if (activeMonsters[i].InPushBack && !includePushBackMonsters)
                {
                    continue;
                }

                if (activeMonsters[i].Indestructible && destructibleOnly)
                {
                    continue;
                }

                if (activeMonsters[i].MonsterTarget.QueuedDamage >= activeMonsters[i].Health && checkQueuedDamage)
                {
                    continue;
                }

                if (activeMonsters[i].MonsterDef.Attack == null && !includeAttacklessMonsters)
                {
                    continue;
                }

                if (activeMonsters[i].IsStaticMonster && !includeStaticMonsters)
                {
                    continue;
                }

                if (activeMonsters[i].CurrentHealthRange.HealthType != MonsterDef.MonsterHealthType.Normal && clickableOnly)
                {
                    continue;
                }

                if (activeMonsters[i].X < highestPos && activeMonsters[i].X < bestPosition && !activeMonsters[i].Transitioning)
                {
                    bestPosition = (int)activeMonsters[i].X;
                    retval = activeMonsters[i];
                }
            }

            return retval;
        }

        /// <summary>
        /// Measures straight-line distance from (x, y). Only monsters closer than 9999 that are not
        /// transitioning can win.
        /// </summary>
        public Monster GetNearestMonster(int x, int y, bool destructibleOnly = true, bool includePushBackMonsters = true, bool checkQueuedDamage = true, bool forDamage = true)
        {
            int highestPos = gameController.PlayAreaRect.PlayAreaRight;
            Monster retval = null;
            Vector2 pos = new Vector2(x, y);
            float dist = 9999;

            for (int i = 0; i < activeMonsters.Count; i++)
            {
                if (!activeMonsters[i].IsAlive)
                {
                    continue;
                }

                if (!activeMonsters[i].Attackable && forDamage)
                {
                    continue;
                }

                if (activeMonsters[i].InPushBack && !includePushBackMonsters)
                {
                    continue;
                }

                if (activeMonsters[i].Indestructible && destructibleOnly)
                {
                    continue;
                }

                if (activeMonsters[i].MonsterTarget.QueuedDamage >= activeMonsters[i].Health && checkQueuedDamage)
                {
                    continue;
                }

                Vector2 monsterPos = new Vector2(activeMonsters[i].X, activeMonsters[i].Y);
                float check = (pos - monsterPos).magnitude;
                if (check < dist && !activeMonsters[i].Transitioning)
                {
                    dist = check;
                    retval = activeMonsters[i];
                }
            }

            return retval;
        }

        /// <summary>
        /// Despite the name, this ranks monsters by X alone, returning the lowest X under 9999.
        /// </summary>
        public Monster GetNearestMonster(bool destructibleOnly = true, bool includePushBackMonsters = true, bool checkQueuedDamage = true, bool forDamage = true)
        {
            Monster retval = null;
            float dist = 9999;

            for (int i = 0; i < activeMonsters.Count; i++)
            {
                if (!activeMonsters[i].IsAlive)
                {
                    continue;
                }

                if (!activeMonsters[i].Attackable && forDamage)
                {
                    continue;
                }

                if (activeMonsters[i].InPushBack && !includePushBackMonsters)
                {
                    continue;
                }

                if (activeMonsters[i].Indestructible && destructibleOnly)
                {
                    continue;
                }

                if (activeMonsters[i].MonsterTarget.QueuedDamage >= activeMonsters[i].Health && checkQueuedDamage)
                {
                    continue;
                }

                float check = activeMonsters[i].X;
                if (check < dist && !activeMonsters[i].Transitioning)
                {
                    dist = check;
                    retval = activeMonsters[i];
                }
            }

            return retval;
        }

        /// <summary>
        /// The wipe line is the play area's left edge plus the rules' WipePoint. With left 0 and
        /// WipePoint 150, any non-static monster below X 150 is removed and a wipe is reported.
        /// </summary>
        public bool CheckMonstersPastFormation()
        {
            int passTest = gameController.PlayAreaRect.PlayAreaLeft + gameController.ActiveCampaignData.CurrentRules.WipePoint;

            bool killedMonster = false;
            for (int i = 0; i < activeMonsters.Count; i++)
            {
                if (!activeMonsters[i].IsStaticMonster && activeMonsters[i].X < passTest)
                {
                    DeactivateMonster(activeMonsters[i]);
                    killedMonster = true;
                }
            }

            return killedMonster;
        }

        bool pausedForBackgroundEffectRegion = false;
        /// <summary>
        /// Scrolling has two pause reasons: an effect region and monsters reaching the formation.
        /// It resumes only when neither applies, and firing FormationResumedWalking marks that
        /// restart.
        /// </summary>
        private void BackgroundRegionsChanged()
        {
            bool pause = ScrollingBackground.CheckEffectPause();
            if (!pause && pausedForBackgroundEffectRegion)
            {
                pausedForBackgroundEffectRegion = pause;
                if (!pausedForAttacking)
                {
                    pausedForBackgroundEffectRegion = false;
                    paralaxBackground.Resume();
                    gameController.ActiveCampaignData.EventDispatcher.FireFormationResumedWalking();
                }
            }
            else if (pause)
            {
                pausedForBackgroundEffectRegion = true;
                if (!paralaxBackground.Paused)
                {
                    paralaxBackground.Pause();
                }
            }
        }

        /// <summary>
        /// Any monster reaching a hero cancels a pending restart. The first such moment pauses
        /// scrolling, and later changes test whether scrolling may restart.
        /// </summary>
        private void AttackingMonstersChanged(int reachedHero, int rangedMonsters, int oldReachedHero, int oldRangedMonsters)
        {
            if (reachedHero > 0)
            {
                startBackgroundTimer.Stop();
            }

            if (!pausedForAttacking && reachedHero > 0)
            {
                pausedForAttacking = true;
                if (!paralaxBackground.Paused)
                {
                    paralaxBackground.Pause();
                }
            }
            else
            {
                CheckStartBackgroundAfterAttacks();
            }
        }

        /// <summary>
        /// Scrolling restarts one second after attackers stop reaching the formation, provided no
        /// non-static, attacking monster is within 80 units of the front slot. Example: front slot
        /// at 600 and a monster at 650, which is below 680, so no restart.
        /// </summary>
        private void CheckStartBackgroundAfterAttacks()
        {
            bool frontMonsterCheck = true;
            Monster front = GetFrontMonster(false, false, true, false, false, false);
            float formationCheck = gameController.Formation.FormationBounds.xMax;
            FormationSlot slot = gameController.Formation.GetAttackTarget(AttackDef.AttackTarget.FRONT);
            if (slot != null)
            {
                formationCheck = slot.SlotBasePosition.x;
            }
            if (front != null && front.X < formationCheck + 80)
            {
                frontMonsterCheck = false;
            }


            if (pausedForAttacking && !gameController.Formation.AttackingMonstersReached && frontMonsterCheck && !startBackgroundTimer.Active)
            {
                startBackgroundTimer.Start(1f, StartBackgroundAfterAttackingMonsters);
            }
        }

        /// <summary>
        /// Clears the attack pause, but scrolling stays stopped while an effect region still
        /// requires a pause.
        /// </summary>
        private void StartBackgroundAfterAttackingMonsters()
        {
            pausedForAttacking = false;
            if (!pausedForBackgroundEffectRegion)
            {
                paralaxBackground.Resume();
                gameController.ActiveCampaignData.EventDispatcher.FireFormationResumedWalking();
            }
        }

        private bool pausedForAttacking = false;
        private SimpleTimer startBackgroundTimer = new SimpleTimer();

        /// <summary>
        /// Pushes every listed monster right by a percent of the play width, capped at the arrival
        /// line. 10 percent of 1920 is 192, but a monster at 1750 with the line at 1820 moves 70.
        /// Afterwards the background-restart check runs again.
        /// </summary>
        public void PushBackMonsters(double screenPercent, int? graphicId)
        {
            float move = (float)(screenPercent / 100) * gameController.PlayAreaRect.PlayAreaRect.width;
            StartActiveMonstersLoop();
            foreach (Monster m in activeMonsters)
            {
                float actual = Math.Min(move, MonsterTransitionCompleteX - m.X);
                m.PushBack(actual);

                if (graphicId != null)
                {
                    Drawable vfx = new Drawable(graphicId.Value);
                    vfx.StopAtEnd = true;
                    vfx.AnimationCompleted += VisualEffectComplete;
                    vfx.gotoAndPlay(1, Drawable.PlayMode.Forwards);
                    // The effect is placed 40 percent of the way along the push. It stops and
                    // leaves its parent when its animation completes.
                    vfx.X = m.X + (actual * .4f);
                    vfx.Y = m.Y + 1;
                    monsterLayer.addChild(vfx);
                }
            }
            EndActiveMonstersLoop();

            CheckStartBackgroundAfterAttacks();
        }


        private void VisualEffectComplete(Drawable d)
        {
            d.stop();
            d.RemoveFromParent();
        }

        /// <summary>
        /// percent is a fraction of max health, so 0.25 on a monster with 400 health deals 100. The
        /// bracket defers removal of monsters killed here.
        /// </summary>
        public void DamageAllMonstersPercent(double percent)
        {
            StartActiveMonstersLoop();
            foreach (Monster m in activeMonsters)
            {
                if (m.IsAlive)
                {
                    m.DamageMonster(m.MaxHealth * percent, Monster.MonsterDamageCategory.Other, 1, null, true, null);
                }
            }
            EndActiveMonstersLoop();
        }

        public void HealAllMonstersPercent(double percent)
        {
            foreach (Monster m in activeMonsters)
            {
                if (m.IsAlive)
                {
                    m.HealMonster(m.MaxHealth * percent, false, false);
                }
            }
        }

        /// <summary>
        /// Inside the monster loop this only sets wipedInUpdate, and Update calls it again after
        /// the loop. Otherwise it transitions now, or once the formation reports it is ready.
        /// </summary>
        public void AreaFailed()
        {
            if (inUpdateLoop > 0)
            {
                wipedInUpdate = true;
                return;
            }

            if (gameController.Formation.ReadyToTransitionAfterWipe)
            {
                TransitionAfterWipe();
            }
            else
            {
                gameController.Formation.OnReadyToTransitionAfterWipe += TransitionAfterWipe;
            }
        }

        private bool wipedInUpdate = false;

        /// <summary>
        /// Unsubscribes first, so a later wipe does not run the transition twice. Unfinished quest
        /// progress is reset before stepping back a level.
        /// </summary>
        private void TransitionAfterWipe()
        {
            gameController.Formation.OnReadyToTransitionAfterWipe -= TransitionAfterWipe;

            if (!areaLevel.IsComplete)
            {
                areaLevel.ResetQuest(true);
            }
            gameController.ActiveCampaignData.EventDispatcher.FireAreaFailed(areaLevel);

            GotoPrevArea(false);
        }

        /// <summary>
        /// Level IDs below 1 are raised to 1, so a wipe on level 1 reloads level 1. Clear runs
        /// after SetActiveArea has switched levels.
        /// </summary>
        public void GotoAreaByID(int areaID, bool isUserAction)
        {
            areaID = Math.Max(1, areaID);
            if (gameController.ActiveCampaignData.AdventureDef == null)
            {
                return;
            }

            AreaLevel newLevel = gameController.ActiveCampaignData.AdventureDef.GetAreaByLevel(gameController.ActiveCampaignData, areaID);
            gameController.SetActiveArea(newLevel, isUserAction, false);
            Clear();
        }

        /// <summary>
        /// Blocked while a boss chest is awaited. CheckWaitingBossLoot clears that flag before the
        /// sack leads here.
        /// </summary>
        public void GotoNextArea(bool isUserAction)
        {
            if (!waitingForBossChest)
            {
                GotoAreaByID(areaLevel.Level + 1, isUserAction);
            }
        }

        public void GotoPrevArea(bool isUserAction)
        {
            GotoAreaByID(areaLevel.Level - 1, isUserAction);
        }

        public void AreaComplete()
        {
        }

        public FormationSlot GetAttackTarget(Defs.AttackDef.AttackTarget target, IEnumerable<FormationSlot> except = null)
        {
            return gameController.Formation.GetAttackTarget(target, except);
        }

        /// <summary>
        /// The query is lazy. Enumerating it while activeMonsters changes throws, as with any List
        /// enumeration.
        /// </summary>
        public IEnumerable<Monster> GetTargetableMonsters()
        {
            return activeMonsters.Where(monster => !monster.Transitioning && monster.IsAlive);
        }

        public bool IsMonsterWithIDActive(int id)
        {
            for (int i = 0; i < activeMonsters.Count; i++)
            {
                if (activeMonsters[i].MonsterDef.ID == id && activeMonsters[i].Active && activeMonsters[i].IsAlive)
                {
                    return true;
                }
            }

            return false;
        }

        Monster farthestMonster;
        /// <summary>
        /// Callback for the farthest_monster_move_speed_reduce effect. Only the monster currently
        /// flagged as farthest recomputes its move speed.
        /// </summary>
        private void UpdateFarthestMonsterMoveSpeed(Effects.EffectKeyCollection.EventCallbackType type, string key, Effects.EffectKeyCollection collection)
        {
            if (farthestMonster != null)
            {
                farthestMonster.UpdateBaseMoveSpeed();
            }
        }

        public void PrecacheBackground(Defs.BackgroundDef backgroundDef)
        {
            paralaxBackground.PreCache(backgroundDef);
        }

        /// <summary>
        /// Returns active, living monsters whose straight-line distance from (x, y) is at most
        /// radius, edge included.
        /// </summary>
        public List<Monster> GetMonstersInRange(float x, float y, float radius)
        {
            List<Monster> monsters = new List<Monster>();
            foreach (Monster monster in activeMonsters)
            {
                if (!monster.Active || !monster.IsAlive)
                {
                    continue;
                }

                double dx = x - monster.X;
                double dy = y - monster.Y;
                double dist = Math.Sqrt(dx * dx + dy * dy);

                if (dist <= radius)
                {
                    monsters.Add(monster);
                }
            }

            return monsters;
        }
    }
}
