/*
 * Keeps gamepad-selectable markers in step with the monsters and distractions of the attack
 * screen. Init subscribes to campaign events, and Clear releases every marker and unsubscribes.
 * Spawn and kill events then add or remove pooled markers that are attached to their game objects.
 * Monster markers join monsterSet and go to the GamepadManager straight away. Distraction markers
 * wait in distractionToAddSet until Update sees them horizontally on screen, and only then move
 * into distractionSet and reach the manager.
 */
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.Distractions;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GamePad
{
    public class AttackScreenController : ConsoleScreenController
    {
        /// <summary>
        /// Builds the wheel that Update advances while it is active; it is exposed to the base
        /// class through WheelHandler.
        /// </summary>
        private UltimatesWheelHandler wheelHandler;
        public override ConsoleCrusadersGameScreen.ScreenMode Mode { get { return ConsoleCrusadersGameScreen.ScreenMode.Attack; } }
        public override WheelHandler WheelHandler { get { return wheelHandler; } }
        /// <summary>
        /// Pending distractions are left out, so only monsters and distractions already promoted as
        /// on-screen are offered for selection.
        /// </summary>
        public override IEnumerable<IGamepadElement> ActiveElements { get { return monsterSet.Concat(distractionSet); } }

        /// <summary>
        /// Set by Init and cleared by Clear; it gates Update and every event handler except
        /// OnAreaChanged.
        /// </summary>
        private bool active;

        /// <summary>
        /// Markers are recycled through the pools, so every removal path must return the marker to
        /// its pool after detaching it.
        /// </summary>
        private ObjectPool<GamepadMonster> monsterPool = new ObjectPool<GamepadMonster>();
        private HashSet<IGamepadElement> monsterSet = new HashSet<IGamepadElement>();

        private ObjectPool<GamepadDistraction> distractionPool = new ObjectPool<GamepadDistraction>();
        private HashSet<IGamepadElement> distractionSet = new HashSet<IGamepadElement>();
        /// <summary>
        /// Distraction markers that have been created but not yet seen within the screen's width;
        /// Update moves them into distractionSet.
        /// </summary>
        private HashSet<IGamepadElement> distractionToAddSet = new HashSet<IGamepadElement>();

        /// <summary>
        /// Guards against subscribing twice or unsubscribing handlers that were never added.
        /// </summary>
        private bool monsterListenersAdded = false;

        public AttackScreenController(CrusadersGameController controller)
        {
            // Assigns the controller field held by the base class, which the wheel handler and
            // every event subscription read.
            this.controller = controller;
            this.wheelHandler = new UltimatesWheelHandler(controller);
        }

        public override void Init()
        {
            // Subscribes before setting the active flag, so events raised during subscription are
            // ignored until the flag is set.
            AddListeners();
            active = true;
        }

        public override void Clear()
        {
            // Markers are released before unsubscribing, while the controller and manager
            // references they use are still in place.
            ClearElements();
            RemoveListeners();

            active = false;
        }

        public override void Update(float timeElapsed)
        {
            if (!active)
                return;

            if (wheelHandler.Active)
                wheelHandler.Update(timeElapsed);

            // Iterates a copy because promoted entries are removed from distractionToAddSet inside
            // the loop, which would otherwise invalidate the enumerator.
            foreach (GamepadDistraction d in distractionToAddSet.ToList())
            {
                //Check if Distraction is within bounds of screen
                if (d.ScreenX + d.Width / 2 > 0 && d.ScreenX - d.Width / 2 < GameSettings.ScreenWidth)
                {
                    //Add it to the set if not already there
                    if (!distractionSet.Contains(d))
                    {
                        distractionSet.Add(d);
                        distractionToAddSet.Remove(d);
                    }

                    //Clear distraction previously selected if no longer active
                    if (GamepadManager.Instance.SelectedElement != null)
                    {
                        GamepadDistraction selectedDistraction = GamepadManager.Instance.SelectedElement as GamepadDistraction;
                        if (selectedDistraction != null && !selectedDistraction.ParentObject.Active)
                        {
                            // A selected distraction whose parent has gone inactive is released
                            // here, even though no removal event may have reached it.
                            RemoveDistraction(selectedDistraction);
                        }
                    }

                    // Reached for every in-bounds pending marker, including one already held in
                    // distractionSet.
                    GamepadManager.Instance.AddElement(d);
                }
            }
        }

        public override IEnumerable<IGamepadElement> GenerateElements()
        {
            // Resets first, so repeated generation returns pooled markers instead of stacking
            // duplicates.
            ClearElements();

            //Generate elements
            foreach (Monster monster in controller.Area.ActiveMonsters)
            {
                CreateMonster(monster);
            }
            foreach (Distraction distraction in controller.Area.Distractions.ActiveDistractions)
            {
                CreateDistraction(distraction);
            }

            // Returns the same concatenation as ActiveElements. Distractions created just above
            // sit in the pending set, so they are not part of this result until Update promotes
            // them.
            return monsterSet.Concat(distractionSet);
        }

        private void ClearElements()
        {
            bool monsterSetCorrupted = false;
            bool distractionSetCorrupted = false;
            bool distractionToAddSetCorrupted = false;
            // Each loop takes First() on every pass because removing while running a foreach would
            // throw. RemoveMonster shrinks the set on each pass, so the loop ends.
            while (monsterSet.Count > 0)
            {
                GamepadMonster firstMonster = monsterSet.First() as GamepadMonster;
                if (firstMonster!=null)
                {
                    RemoveMonster(firstMonster);
                }
                else
                {
                    // An element of the wrong type cannot go through the typed removal, so it is
                    // dropped directly and flagged for the log below.
                    monsterSet.Remove(monsterSet.First());
                    monsterSetCorrupted = true;
                }
            }
            while (distractionSet.Count > 0)
            {
                GamepadDistraction firstDistraction = distractionSet.First() as GamepadDistraction;
                if (firstDistraction!=null)
                {
                    RemoveDistraction(firstDistraction);
                }
                else
                {
                    distractionSet.Remove(distractionSet.First());
                    distractionSetCorrupted = true;
                }
            }
            while (distractionToAddSet.Count > 0)
            {
                GamepadDistraction firstPendingDistraction = distractionToAddSet.First() as GamepadDistraction;
                if (firstPendingDistraction!=null)
                {
                    RemoveDistractionToAdd(firstPendingDistraction);
                }
                else
                {
                    distractionToAddSet.Remove(distractionToAddSet.First());
                    distractionToAddSetCorrupted = true;
                }
            }
            if (monsterSetCorrupted)
            {
                Debug.LogError("WARNING: monsterSet was corrupted with non-GamepadMonster element.");
            }
            if (distractionSetCorrupted)
            {
                Debug.LogError("WARNING: distractionSet was corrupted with non-GamepadDistraction element.");
            }
            if (distractionToAddSetCorrupted)
            {
                Debug.LogError("WARNING: distractionSetToAdd was corrupted with non-GamepadDistraction element.");
            }
            // The sets are already empty after the loops; these calls only reset them.
            monsterSet.Clear();
            distractionSet.Clear();
            distractionToAddSet.Clear();
        }

        private GamepadMonster CreateMonster(Monster monster)
        {
            // Init binds the pooled marker to the monster, and addChild attaches it to the
            // monster's display node at its local origin.
            GamepadMonster monsterGamepad = monsterPool.GetNextObject();
            monsterGamepad.Init(monster);
            monster.addChild(monsterGamepad);
            monsterGamepad.X = 0;
            monsterGamepad.Y = 0;

            // Guards against a pooled object that is still a member of the set.
            if (!monsterSet.Contains(monsterGamepad))
                monsterSet.Add(monsterGamepad);

            return monsterGamepad;
        }

        private void RemoveMonster(Monster monster)
        {
            // Matches by ParentObject and stops at the first hit. The break is required because
            // RemoveMonster changes monsterSet while it is being enumerated.
            foreach (IGamepadElement ie in monsterSet)
            {
                GamepadMonster gm = ie as GamepadMonster;
                if (gm == null)
                    continue;
                if (gm.ParentObject == monster)
                {
                    RemoveMonster(gm);
                    break;
                }
            }
        }

        private void RemoveMonster(GamepadMonster gpm)
        {
            if (gpm == null)
                return;

            monsterSet.Remove(gpm);
            // Deinit runs before the marker is detached and pooled, so the next GetNextObject
            // receives an unbound marker.
            gpm.Deinit();
            gpm.RemoveFromParent();
            monsterPool.ReturnObject(gpm);

            //Remove monster from supercede wheel if currently being displayed
            if (GamepadManager.Instance.ActiveOwner == controller.GameScreen)
                GamepadManager.Instance.RemoveElement(gpm);
        }

        private void OnMonsterSpawned(ActiveCampaignData e, Monster data)
        {
            if (!active)
                return;
            //Create gamepad component for monster
            GamepadMonster monsterGamepad = CreateMonster(data);

            //Clear monster previously selected if no longer active
            if (GamepadManager.Instance.SelectedElement != null)
            {
                // Spawn time is used to prune a stale selection, which catches a selected monster
                // that went inactive without a kill event reaching this controller.
                GamepadMonster selectedMonster = GamepadManager.Instance.SelectedElement as GamepadMonster;
                if (selectedMonster != null && !selectedMonster.ParentObject.Active)
                {
                    RemoveMonster(selectedMonster);
                }
            }

            if (GamepadManager.Instance.ActiveOwner == controller.GameScreen)
                GamepadManager.Instance.AddElement(monsterGamepad);
        }

        private void OnMonsterKilled(ActiveCampaignData e, Monster monster, Monster.LastHitInfo lastHit)
        {
            if (!active)
                return;
            //Remove gamepad component for monster
            RemoveMonster(monster);
        }

        private GamepadDistraction CreateDistraction(Distraction distraction)
        {
            GamepadDistraction distractionGamepad = distractionPool.GetNextObject();
            distractionGamepad.Init(distraction);
            // Distraction markers hang off the distraction's Graphic rather than the distraction
            // itself, and they start in the pending set.
            distraction.Graphic.addChild(distractionGamepad);
            distractionGamepad.X = 0;
            distractionGamepad.Y = 0;

            if (!distractionToAddSet.Contains(distractionGamepad))
                distractionToAddSet.Add(distractionGamepad);

            return distractionGamepad;
        }

        private void RemoveDistraction(Distraction distraction)
        {
            // Looks only in distractionSet. The break after removal is needed because the call
            // changes the set being enumerated.
            foreach (IGamepadElement ie in distractionSet)
            {
                GamepadDistraction gd = ie as GamepadDistraction;
                if (gd == null)
                    continue;
                if (gd.ParentObject == distraction)
                {
                    RemoveDistraction(gd);
                    break;
                }
            }
        }

        private void RemoveDistraction(GamepadDistraction gpd)
        {
            if (gpd == null)
                return;

            distractionSet.Remove(gpd);
            gpd.RemoveFromParent();
            distractionPool.ReturnObject(gpd);

            // Unlike monsters, distraction markers are always removed from the manager, whoever
            // owns input.
            GamepadManager.Instance.RemoveElement(gpd);
        }

        /// <summary>
        /// Same release steps as RemoveDistraction, applied to a marker that is still pending.
        /// </summary>
        private void RemoveDistractionToAdd(GamepadDistraction gpd)
        {
            if (gpd == null)
                return;

            distractionToAddSet.Remove(gpd);
            gpd.RemoveFromParent();
            distractionPool.ReturnObject(gpd);

            GamepadManager.Instance.RemoveElement(gpd);
        }

        private void OnDistractionSpawned(ActiveCampaignData e, Distraction data)
        {
            if (!active)
                return;
            //Create gamepad component for distraction
            CreateDistraction(data);
        }

        private void OnDistractionRemoved(ActiveCampaignData e, Distraction data)
        {
            if (!active)
                return;
            //Remove gamepad component for distraction
            RemoveDistraction(data);
        }

        private void OnAreaChanged(ActiveCampaignData e, AreaLevel area, bool wasUserAction)
        {
            // Runs even while inactive and clears without unsubscribing, so the listeners stay
            // attached across area changes.
            ClearElements();
        }

        private void RemoveListeners()
        {
            if (monsterListenersAdded)
            {
                // Every handler added in AddListeners is removed here, keeping both lists in the
                // same set of five events.
                controller.ActiveCampaignData.EventDispatcher.MonsterSpawned -= OnMonsterSpawned;
                controller.ActiveCampaignData.EventDispatcher.MonsterKilledPreDeactivate -= OnMonsterKilled;
                controller.ActiveCampaignData.EventDispatcher.AreaChanged -= OnAreaChanged;
                controller.ActiveCampaignData.EventDispatcher.DistractionSpawned -= OnDistractionSpawned;
                controller.ActiveCampaignData.EventDispatcher.DistractionRemoved -= OnDistractionRemoved;
                monsterListenersAdded = false;
            }
        }

        private void AddListeners()
        {
            if (!monsterListenersAdded)
            {
                controller.ActiveCampaignData.EventDispatcher.MonsterSpawned += OnMonsterSpawned;
                controller.ActiveCampaignData.EventDispatcher.MonsterKilledPreDeactivate += OnMonsterKilled;
                controller.ActiveCampaignData.EventDispatcher.AreaChanged += OnAreaChanged;
                controller.ActiveCampaignData.EventDispatcher.DistractionSpawned += OnDistractionSpawned;
                controller.ActiveCampaignData.EventDispatcher.DistractionRemoved += OnDistractionRemoved;
                monsterListenersAdded = true;
            }
        }
    }
}
