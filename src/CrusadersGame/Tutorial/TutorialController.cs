/*
 * Drives a scripted tutorial as a sequence of states, each gated by a tree of start conditions and
 * a tree of done conditions. A subclass hands the state list to Init, picks the first state in
 * InitialStateSetup and the next one in StateFinished. SetTutorialState waits for the start
 * conditions, StartActiveState runs the state's actions and builds its dialog, arrow, blockers and
 * formation arrows, and FinishActiveState tears that UI down before handing control back to the
 * subclass. Named condition handlers, game events, per-frame timing in Update and clip-available
 * notifications all lead into ConditionDone, which re-evaluates whichever condition tree is
 * current. Tutorial options are a shared string set that toggles parts of the game UI and a fake
 * quest area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.Dialogs.Inventory;
using CrusadersGame.Dialogs.Shop;
using CrusadersGame.Dialogs.SoftReset;
using CrusadersGame.Dialogs.Tutorial;
using CrusadersGame.FormationEffectIndicators.FormationArrows;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.Goobers;
using CrusadersGame.GameScreen.UIComponents.ChatBox;
using CrusadersGame.GameScreen.UIComponents.BottomBar;
using CrusadersGame.GameUtils;
using CrusadersGame.Tutorial.Conditions;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Tutorial
{
    /// <summary>
    /// Base tutorial controller.
    /// </summary>
    /// <seealso cref="CrusadersGame.Tutorial.TutorialController" />
    public abstract class TutorialController
    {
        /// <summary>
        /// Option strings currently in force. AddOption and RemoveOption only react when membership
        /// actually changes, so adding an option twice applies its UI side effect and fires its
        /// event once.
        /// </summary>
        private readonly HashSet<string> tutorialOptions = new HashSet<string>();

        /// <summary>
        /// All states passed to Init; AtOrPastState searches this list by name and compares Index
        /// values.
        /// </summary>
        protected List<TutorialStateDef> states;
        protected TutorialStateDef activeState;
        /// <summary>
        /// False while activeState still waits on its start conditions, true once StartActiveState
        /// has run; ConditionDone uses it to choose which condition tree to re-check.
        /// </summary>
        private bool activeStateStarted = false;

        /// <summary>
        /// Set by Start from the result of InitialStateSetup, set true by SetTutorialState and
        /// cleared by TutorialFinished; CancelTutorial does nothing unless it is true.
        /// </summary>
        protected bool active;

        /// <summary>
        /// One region object is reused for every arrow: AddArrow registers it with the chat box,
        /// UpdateHighlightPosition keeps its rectangle in step with the arrow's clip, and
        /// ClearState removes it.
        /// </summary>
        private readonly ChatBox.ChatAvoidRegion arrowChatAvoidRegion = new ChatBox.ChatAvoidRegion();
        private TutorialDialog tutorialDialog;
        private TutorialArrow tutorialArrow;
        /// <summary>
        /// Formation arrows and their source circles are drawn inside this container. Pooled
        /// drawables are taken in SetupTutorialStateUI, tracked in the active lists and returned to
        /// their pools by ClearState, so meshes are reused across states.
        /// </summary>
        private readonly OutlinedShapedContainerDrawable arrowContainer = new OutlinedShapedContainerDrawable();
        private ObjectPool<ArrowDrawable> arrowPool = new ObjectPool<ArrowDrawable>();
        private ObjectPool<CircleDrawable> circlePool = new ObjectPool<CircleDrawable>();
        private List<ArrowDrawable> activeArrows = new List<ArrowDrawable>();
        private List<CircleDrawable> activeCircles = new List<CircleDrawable>();
        private static readonly Color FORMATION_ARROW_COLOR = Color.blue;

        protected CrusadersGameController controller;
        protected UIController uiController;
        protected TutorialHighlight tutorialHighlight;

        /// <summary>
        /// When false, SetTutorialState starts the state at once without evaluating its
        /// StartConditions.
        /// </summary>
        protected bool checkStartConditionsOnSetTutorialState = true;

        /// <summary>
        /// Maps a condition name to the handler registered in the constructor; names found here
        /// bypass the built-in switches in CheckCondition, SetupConditionListener and
        /// ClearConditionListener.
        /// </summary>
        private Dictionary<string, TutorialConditionHandler> conditionHandlers = new Dictionary<string, TutorialConditionHandler>();

        /// <summary>
        /// True only while Start runs InitialStateSetup; during that window conditions that cannot
        /// be resolved count as met, through GetStartModeDefaultConditionValue.
        /// </summary>
        private bool inStartMode = false;

        /// <summary>
        /// Built when the fake_quest option is added and dropped when it is removed; exposed
        /// through FakeArea.
        /// </summary>
        private AreaLevel fakeArea;

        /// <summary>
        /// Delays blocker activation when a state sets BlockerDelay; ClearState stops it so a
        /// pending delay cannot activate blockers for a state that has already ended.
        /// </summary>
        private SimpleTimer blockerTimer = new SimpleTimer();

        /// <summary>
        /// In the middle of tear down (cancelling)
        /// </summary>
        public bool tearingDown = false;

        /// <summary>
        /// The condition time passed
        /// </summary>
        protected float conditionTimePassed;
        private bool? overrideWaitConditionDone;
        /// <summary>
        /// Flag conditions that Update polls every frame; an entry is removed on the frame its flag
        /// has been on longer than the required time.
        /// </summary>
        private List<FlagWaitInfo> flagWaiters = new List<FlagWaitInfo>();
        /// <summary>
        /// Allowed-UI names handled by code instead of by a clip cutout; AllowUI and ClearState
        /// look names up here first.
        /// </summary>
        private Dictionary<string, SpecialUIHandler> specialUIHandlers = new Dictionary<string, SpecialUIHandler>();

        /// <summary>
        /// The tutorial dialog closed flag
        /// </summary>
        protected bool tutorialDialogClosed;
        /// <summary>
        /// The blocker clicked callback
        /// </summary>
        protected bool blockerClicked;
        /// <summary>
        /// Nesting count for PauseForDialog and ResumeAfterDialog; the tutorial visuals stay hidden
        /// while it is above zero.
        /// </summary>
        private int pauseForDialog = 0;
        /// <summary>
        /// Pending lookups for clips that did not exist yet. NewTutorialClipAvailable retries them
        /// when the game reports a clip name, and ClearState empties the list.
        /// </summary>
        private List<ClipWaitInfo> clipWaiters = new List<ClipWaitInfo>();
        /// <summary>
        /// Every condition SetupConditionListener handled, kept so ClearConditionListeners can undo
        /// each subscription, including repeated ones.
        /// </summary>
        private List<TutorialStateDef.NameAndParams> activeConditionListeners = new List<TutorialStateDef.NameAndParams>();
        /// <summary>
        /// Clip waiters created for hero_info style conditions, removed from clipWaiters by
        /// ClearConditionListeners.
        /// </summary>
        private List<ClipWaitInfo> conditionUIWaiters = new List<ClipWaitInfo>();
        /// <summary>
        /// Maps each wait threshold in seconds to how many active wait conditions use it. Two
        /// conditions waiting 3 give the entry 3 a count of 2, and the key disappears only after
        /// both are cleared.
        /// </summary>
        private Dictionary<float, int> waitingTimes = new Dictionary<float, int>();

        /// <summary>
        /// Initializes a new instance of the <see cref="TutorialController"/> class.
        /// </summary>
        /// <param name="controller">The controller.</param>
        public TutorialController(CrusadersGameController controller)
        {
            // The UI controller is read straight from the game screen, so controller.GameScreen
            // must already exist when the tutorial is built.
            this.controller = controller;
            uiController = controller.GameScreen.UIController;

            // Registers the only special UI handler: a force_hero_drag entry in AllowedUI locks
            // formation dragging to the two slot indices in its params, and ClearState releases
            // it.
            AddSpecialUIHandler("force_hero_drag", SetForceDrag, ClearForceDrag);

            tutorialDialog = new TutorialDialog(controller);
            tutorialArrow = new TutorialArrow(controller);
            tutorialHighlight = new TutorialHighlight();

            // Whenever the arrow moves, the highlight circle and the chat avoid region follow it.
            tutorialArrow.OnArrowPositionSet += UpdateHighlightPosition;

            // Closing the tutorial dialog sets tutorialDialogClosed and re-checks conditions,
            // which is how tutorial_closed conditions complete.
            tutorialDialog.OnClose = TutorialDialogClosed;

            // Clips that appear on screen later wake the matching entries in clipWaiters.
            controller.TutorialEvents.OnTutorialClipAvailable += NewTutorialClipAvailable;

            // Each handler is registered under the name used in state condition data;
            // AddConditionHandler routes the handler's update callback into ConditionDone.
            AddConditionHandler("opening_cinematic_played", new OpeningCinematicCondition());
            AddConditionHandler("monster_on_screen", new MonsterOnScreenCondition());
            AddConditionHandler("new_monsters_killed", new NewMonstersKilledCondition());
            AddConditionHandler("num_monsters_clicked", new NumMonstersClickedCondition());
            AddConditionHandler("monster_clicked", new MonsterClickedCondition());
            AddConditionHandler("tutorial_state_complete", new TutorialStateCompleteCondition());
            AddConditionHandler("monster_halfway", new MonsterHalfwayCondition());
            AddConditionHandler("tutorial_state_complete_this_session", new TutorialStateCompleteThisSessionCondition());
            AddConditionHandler("hero_leveled_up", new HeroLeveledUpCondition());
            AddConditionHandler("hero_upgrade_clicked", new HeroUpgradeClickedCondition());
            AddConditionHandler("current_area_complete", new CurrentAreaComplete());
            AddConditionHandler("clicked_next_area", new ClickedNextAreaCondition());
            AddConditionHandler("can_recruit_hero", new CanRecruitHeroCondition());
            AddConditionHandler("hero_recruited", new HeroRecruitedCondition());
            AddConditionHandler("hero_fielded", new HeroFieldedCondition());
            AddConditionHandler("heroes_adjacent", new HeroesAdjacentCondition());
            AddConditionHandler("enter_boss_area", new EnterBossAreaCondition());
            AddConditionHandler("hero_ultimate_used", new HeroUltimateUsedCondition());
            AddConditionHandler("tutorial_state_just_completed", new TutorialStateJustCompletedCondition());
            AddConditionHandler("boss_chest_this_session", new BossChestThisSessionCondition());
            // Met while an open chest dialog is idle and no shop dialog is active on the dialog
            // layer.
            AddConditionHandler("chest_open_screen", new DialogAvailable<OpenChestDialog>(dialog => dialog.state == OpenChestDialog.State.IDLE && DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.ShopDialog", DialogManager.UseLayer.Dialogs) == null));
            AddConditionHandler("has_any_chests", new HasAnyChestsCondition());
            AddConditionHandler("chest_opened", new ChestOpenedCondition());
            AddConditionHandler("hero_loot_gained", new HeroLootGainedCondition());
            AddConditionHandler("any_loot_disenchanted", new AnyLootDisenchantedCondition());
            AddConditionHandler("no_game_dialogs", new NoGameDialogsCondition());
            AddConditionHandler("hero_under_attack", new HeroUnderAttackCondition());
            AddConditionHandler("area_changed", new AreaChangedCondition());
            AddConditionHandler("area_failed", new AreaFailedCondition());
            AddConditionHandler("area_changed_by_user", new AreaChangedByUserCondition());
            AddConditionHandler("changed_area_since_last_ran", new ChangedAreaSinceLastRan());
            AddConditionHandler("specialization_dialog", new SpecializationDialogCondition());
            AddConditionHandler("hero_min_level", new HeroMinLevelCondition());
            AddConditionHandler("ranged_enemy_attacked", new RangedEnemyAttackedCondition());
            AddConditionHandler("formation_not_empty", new FormationNotEmptyCondition());
            AddConditionHandler("alive_hero_benched", new AliveHeroBenchedCondition());
            AddConditionHandler("stat_value", new StatValueCondition());
            AddConditionHandler("min_gems", new MinGemsCondition());
            AddConditionHandler("store_dialog", new DialogAvailable<ShopDialog>(null));
            AddConditionHandler("select_buy_chests", new SelectBuyChestsCondition());
            AddConditionHandler("bought_chests", new BoughtChestsCondition());
            AddConditionHandler("state_not_started_before", new StateNotStartedBeforeCondition());
            AddConditionHandler("potion_gained", new PotionGainedCondition());
            AddConditionHandler("contract_gained", new ContractGainedCondition());
            AddConditionHandler("open_inventory", new OpenInventory());
            AddConditionHandler("shiny_loot_shown", new ShinyLootShownCondition());
            AddConditionHandler("inventory_dialog", new DialogAvailable<InventoryDialog>(null));
            AddConditionHandler("blocker_clicked", new BlockerClicked());
            AddConditionHandler("auto_progress_manual_toggle_this_session", new AutoProgressManualToggleThisSession());
            AddConditionHandler("auto_progress", new AutoProgressCondition());
            AddConditionHandler("soft_reset_warning_dialog", new DialogAvailable<SoftResetWarningDialog>(null));
            AddConditionHandler("confirm_reset", new ConfirmResetCondition());
            AddConditionHandler("store_clicked", new StoreClickedCondition());
            AddConditionHandler("in_repeat_area", new InRepeatAreaCondition());
            AddConditionHandler("reset_reminder_dismissed", new ResetReminderDismissedCondition());
            AddConditionHandler("ever_set_autoprogress", new EverSetAutoProgressCondition());
            AddConditionHandler("seat_has_swap_not_unlocked", new SeatHasSwapNotUnlockedCondition());
            AddConditionHandler("seat_has_swap_unlocked", new SeatHasSwapUnlockedCondition());
            AddConditionHandler("swap_button_clicked", new SwapButtonClickedCondition());
            AddConditionHandler("crusader_swapped", new CrusaderSwappedContition());
            AddConditionHandler("event_token_dropped", new EventTokenDroppedContition());
            AddConditionHandler("open_familiars", new OpenFamiliarsCondition());
            AddConditionHandler("entered_area", new EnteredAreaCondition());
        }

        /// <summary>
        /// Options this instance.
        /// </summary>
        public bool Option(string option)
        {
            // True only if the option is currently in the set, whether it came from a state's
            // AddOptions or a direct AddOption call.
            return tutorialOptions.Contains(option);
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="TutorialController"/> is active.
        /// </summary>
        /// <value><c>true</c> if active; otherwise, <c>false</c>.</value>
        public bool Active
        {
            get { return active; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has dialog open.
        /// </summary>
        /// <value><c>true</c> if this instance has dialog open; otherwise, <c>false</c>.</value>
        public bool HasDialogOpen
        {
            // True while either the dialog or the arrow is attached to a parent, even when
            // PauseForDialog has made them invisible.
            get { return tutorialDialog.HasParent || tutorialArrow.HasParent; }
        }

        /// <summary>
        /// Gets the tutorial events.
        /// </summary>
        /// <value>The tutorial events.</value>
        public TutorialEvents TutorialEvents
        {
            get { return controller.TutorialEvents; }
        }

        private void AddConditionHandler(string name, TutorialConditionHandler handler)
        {
            // Init gives the handler its name and back references; a second registration under the
            // same name replaces the first in the dictionary.
            handler.Init(name, this, controller);
            handler.OnConditionUpdate = ConditionDone;
            conditionHandlers[name] = handler;
        }

        /// <summary>
        /// Inits the specified states.
        /// </summary>
        /// <param name="states">The states.</param>
        public virtual void Init(List<TutorialStateDef> states)
        {
            // The list itself is kept, not a copy, and its states are written to: every sticky
            // state gets an empty StickyCompletedDoneConditions set, reusing an existing set by
            // clearing it.
            this.states = states;

            foreach (var state in states)
            {
                if (state.DoneConditionsSticky)
                {
                    if (state.StickyCompletedDoneConditions == null)
                    {
                        state.StickyCompletedDoneConditions = new HashSet<int>();
                    }
                    else
                    {
                        state.StickyCompletedDoneConditions.Clear();
                    }
                }
            }

            // Leaves the controller idle until InitialStateSetup or a subclass calls
            // SetTutorialState.
            activeState = null;
            activeStateStarted = false;
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            // inStartMode is on only for the synchronous InitialStateSetup call, so a state
            // started from there treats unresolved conditions as met.
            inStartMode = true;
            // UI for a state started before the first layout is built later by
            // InitialUILayoutComplete.
            controller.GameScreen.UIController.OnInitialLayoutComplete += InitialUILayoutComplete;
            active = InitialStateSetup();
            if (active)
            {
                // Update runs every frame only when the tutorial is active; this instance is the
                // owner key of the registration.
                EnterFrameManager.Instance.Add(this, Update);
            }
            else
            {
                // With no state set up, the forced tutorial is recorded as done.
                controller.UserData.StatHandler.ForcedTutorialDone = true;
            }

            inStartMode = false;
        }

        private void InitialUILayoutComplete()
        {
            // Unsubscribes itself so the layout hook runs only once.
            controller.GameScreen.UIController.OnInitialLayoutComplete -= InitialUILayoutComplete;

            // StartActiveState skipped the UI when InitialLayoutComplete was still false, so it is
            // built here for the current state.
            if (activeState != null)
            {
                SetupTutorialStateUI();
            }
        }

        /// <summary>
        /// Initial state setup.
        /// </summary>
        protected abstract bool InitialStateSetup();

        /// <summary>
        /// Called when a tutorial state has finished.
        /// </summary>
        protected abstract void StateFinished(TutorialStateDef activeState);

        /// <summary>
        /// Sets the state of the tutorial.
        /// </summary>
        protected void SetTutorialState(TutorialStateDef state)
        {
            // The top bar is un-minimized and the state is marked as run before its options
            // change, so option side effects such as hiding UI apply for this state.
            uiController.TopBar.SetMinimized(false, true);
            active = true;
            activeState = state;
            state.ChangedAreaSinceLastRan = false;
            state.HasEverBeenStarted = true;
            activeStateStarted = false;
            AddOptions(state.AddOptions);
            RemoveOptions(state.RemoveOptions);

            // Timing for wait conditions restarts from zero for this state's start conditions.
            conditionTimePassed = 0f;

            if (checkStartConditionsOnSetTutorialState)
            {
                // If the start conditions already hold, the state starts immediately; otherwise
                // listeners are set up and ConditionDone starts it later while activeStateStarted
                // stays false.
                WaitForConditionsOrRunAction(state.StartConditions, StartActiveState);
            }
            else
            {
                StartActiveState();
            }
        }

        private void StartActiveState()
        {
            // Drops the start-condition listeners before actions run and before the done-condition
            // listeners are set up.
            ClearConditionListeners();
            // Set before the actions run, so any ConditionDone raised during them checks the done
            // conditions instead of retrying the start.
            activeStateStarted = true;

            RunActions(activeState.Actions);

            // Before the first UI layout, InitialUILayoutComplete builds this UI instead.
            if (controller.GameScreen.UIController.InitialLayoutComplete)
            {
                SetupTutorialStateUI();
            }

            if (activeState.PauseGame)
            {
                // The pause timer is disabled while the game is paused; ClearState re-enables it
                // and resumes when this state ends.
                controller.EnablePauseTimer(false);
                controller.Pause(true);
            }

            // Kept in a local because WaitForConditionsOrRunAction can finish the state
            // synchronously and StateFinished may then set another activeState; the sticky
            // callback still goes to the state just started, after the first check has filled its
            // sticky set.
            var oldState = activeState;
            WaitForConditionsOrRunAction(activeState.DoneConditions, FinishActiveState, activeState.StickyCompletedDoneConditions);
            if (oldState.OnStickyDoneConditionsChanged != null)
            {
                oldState.OnStickyDoneConditionsChanged();
            }
        }

        private void SetupTutorialStateUI()
        {
            // Builds the visible parts of activeState: dialog, blockers, allowed UI cutouts,
            // pointer arrow and formation arrows, each of which ClearState undoes.
            if (activeState.DialogText != null)
            {
                // Fallback portrait and speaker. A DialogHeroID replaces both with the hero's, and
                // explicit PortraitID or SpeakerName values override either source.
                var portraitId = 13;
                string speakerName = "Speaker name";
                if (activeState.DialogHeroID.HasValue)
                {
                    var hero = CrusadersGameDataSet.Instance.GetHeroDefByID(activeState.DialogHeroID.Value);
                    portraitId = hero.PortraitGraphic;
                    speakerName = hero.Name;
                }

                if (activeState.PortraitID.HasValue)
                {
                    portraitId = activeState.PortraitID.Value;
                }
                if (activeState.SpeakerName != null)
                {
                    speakerName = activeState.SpeakerName;
                }

                tutorialDialog.Init(portraitId, speakerName, activeState.DialogText, new Color(1f, 0.902f, 0.251f),
                    activeState.DialogSizeX, activeState.DialogSizeY);

                // maxX and maxY are the furthest positions that keep the whole dialog on screen: a
                // screen 1024 wide and a dialog 300 wide give 1024 - 300 - 5 = 719. The size comes
                // from Init above, so positioning must follow it.
                float rMargin = 5f;
                float maxX = GameSettings.ScreenWidth - tutorialDialog.CurrentWidth - 5;
                float vMargin = 10f;
                float maxY = GameSettings.ScreenHeight - tutorialDialog.CurrentHeight - 10;

                tutorialDialog.X = (float)activeState.DialogX.GetPosition(GameSettings.ScreenWidth, rMargin, maxX, tutorialDialog.CurrentWidth, uiController);
                tutorialDialog.Y = (float)activeState.DialogY.GetPosition(GameSettings.ScreenHeight, vMargin, maxY, tutorialDialog.CurrentHeight, uiController);

                if (activeState.ShowCloseButton)
                {
                    if (activeState.CloseButtonWaitTimer.HasValue)
                    {
                        tutorialDialog.ShowCloseButton((float)activeState.CloseButtonWaitTimer.Value, null);
                    }
                    else
                    {
                        tutorialDialog.ShowCloseButton();
                    }
                }

                tutorialDialog.Show(activeState.PopWizard);
            }

            // Blockers are activated at once, or after BlockerDelay through blockerTimer.
            if (activeState.Blockers.Count > 0)
            {
                if (activeState.BlockerDelay.HasValue)
                {
                    blockerTimer.Start((float)activeState.BlockerDelay.Value, DoBlockers, false);
                }
                else
                {
                    DoBlockers();
                }
            }

            // Each allowed entry is either a special handler or a blocker cutout around a named
            // clip, added now or once the clip appears.
            foreach (var ui in activeState.AllowedUI)
            {
                AllowUI(ui);
            }

            // The arrow waits in clipWaiters until its target clip exists; AddArrow then shows it.
            if (activeState.ArrowTarget.HasValue)
            {
                bool found;
                WaitForClip(out found, activeState.ArrowTarget.Value.Name, activeState.ArrowTarget.Value.Params, AddArrow, true);
            }

            if (activeState.FormationArrows.Count > 0)
            {
                arrowContainer.SetGameObjectName("TESTER_ARROW_TUTORIAL!");
                // The container goes in at index 0 of the character layer.
                controller.GameScreen.CharacterLayer.addChildAt(arrowContainer, 0);

                foreach (var fa in activeState.FormationArrows)
                {
                    var fromSlot = controller.Formation.Slots[fa.From];
                    var toSlot = controller.Formation.Slots[fa.To];
                    // Null slots are skipped, so no arrow or circle is drawn for that pair.
                    if (fromSlot == null || toSlot == null)
                    {
                        continue;
                    }

                    // Slot positions are converted from global into the container's local space,
                    // from the source location of one slot to the target location of the other.
                    var fromLoc = arrowContainer.GlobalToLocal(fromSlot.GetSourceLocationGlobal());
                    var toLoc = arrowContainer.GlobalToLocal(toSlot.GetTargetLocationGlobal());

                    var arrow = arrowPool.GetNextObject();
                    // Pooled arrows keep their mesh, so Init only runs the first time an object is
                    // used.
                    if (!arrow.HasMesh)
                    {
                        arrow.Init(30, 5, 20);
                    }
                    arrow.ColorLayer.Tint = FORMATION_ARROW_COLOR;
                    activeArrows.Add(arrow);
                    arrowContainer.AddComponent(arrow);
                    arrow.DoArrowCalculations(fromLoc, toLoc);

                    IArrowEndpoint target = fromSlot;
                    var circle = circlePool.GetNextObject();
                    if (!circle.HasMesh)
                    {
                        circle.Init(30, 4, 20);
                        circle.Create();
                    }

                    circle.ColorLayer.Tint = FORMATION_ARROW_COLOR;
                    activeCircles.Add(circle);
                    arrowContainer.AddComponent(circle);
                    // The circle marks the source slot, one unit above its converted location.
                    circle.X = (float) fromLoc.x;
                    circle.Y = (float) fromLoc.y - 1;
                }
            }
        }
        private void DoBlockers()
        {
            // Called directly or by blockerTimer; it reads activeState at the time it runs.
            controller.TutorialBlocker.Activate(activeState.Blockers);
        }

        private void FinishActiveState()
        {
            // RemoveAfterOptions go before ClearState, then user data is saved before the subclass
            // picks the next state in StateFinished.
            RemoveOptions(activeState.RemoveAfterOptions);

            // The local keeps the finished state for the completion event, since StateFinished may
            // replace activeState.
            var state = activeState;
            ClearState();
            controller.UserData.ForceSave();

            StateFinished(activeState);
            // Unnamed states finish without firing TutorialStateComplete.
            if (state.Name != null && state.Name != string.Empty)
            {
                TutorialEvents.FireTutorialStateComplete(state.Name);
            }
        }

        private void ClearState()
        {
            // Undoes SetupTutorialStateUI and the listeners of activeState but leaves activeState
            // set; does nothing when there is no state.
            if (activeState == null)
            {
                return;
            }
            conditionTimePassed = 0;

            // Drops every pending clip lookup, including those for the arrow and allowed UI.
            clipWaiters.Clear();

            // Special UI handlers get their clear callback when one was registered.
            foreach (var ui in activeState.AllowedUI)
            {
                if (specialUIHandlers.ContainsKey(ui.Name))
                {
                    if (specialUIHandlers[ui.Name].ClearUI != null)
                    {
                        specialUIHandlers[ui.Name].ClearUI(ui);
                    }
                }
            }

            ClearConditionListeners();
            blockerTimer.Stop();
            controller.TutorialBlocker.Deactivate();

            // Matches the pause set in StartActiveState.
            if (activeState.PauseGame)
            {
                controller.EnablePauseTimer(true);
                controller.Resume(true);
            }

            tutorialDialog.Hide();

            // The chat avoid region is only added together with the arrow, so it is removed only
            // when the arrow is active.
            if (tutorialArrow.Active)
            {
                tutorialArrow.Hide();
                if (uiController.ChatBox != null)
                {
                    uiController.ChatBox.RemoveChatAvoidRegion(arrowChatAvoidRegion);
                }
            }

            tutorialHighlight.RemoveFromParent();

            if (arrowContainer.Parent != null)
            {
                arrowContainer.Parent.removeChild(arrowContainer);
            }

            // Pooled drawables are detached and returned so the next state's formation arrows can
            // reuse them.
            foreach (var arrow in activeArrows)
            {
                arrowContainer.RemoveComponent(arrow);
                arrowPool.ReturnObject(arrow);
            }
            activeArrows.Clear();
            foreach (var circle in activeCircles)
            {
                arrowContainer.RemoveComponent(circle);
                circlePool.ReturnObject(circle);
            }
            activeCircles.Clear();
        }

        /// <summary>
        /// Finishes the tutorial.
        /// </summary>
        protected void TutorialFinished(bool wasCompleted)
        {
            active = false;
            // ForcedTutorialDone records the outcome: true for completion, false for cancellation.
            controller.UserData.StatHandler.ForcedTutorialDone = wasCompleted;
            // ToList copies the set first because RemoveOption removes from tutorialOptions while
            // this loop runs.
            RemoveOptions(tutorialOptions.ToList());

            // Only a completed tutorial forces a save here.
            if (wasCompleted)
            {
                controller.UserData.ForceSave();
            }
            
            controller.TutorialEvents.FireTutorialFinished();
        }

        /// <summary>
        /// Cancels the tutorial.
        /// </summary>
        public virtual void CancelTutorial()
        {
            if (active)
            {
                // tearingDown is true only for this teardown, which suppresses
                // FireTutorialOptionRemoved while TutorialFinished strips every option; the
                // finished event still fires.
                tearingDown = true;
                ClearState();
                ClearConditionListeners();
                TutorialFinished(false);
                tearingDown = false;
            }
        }

        private void Update(float timeElapsed)
        {
            // Runs each frame while active: advances the condition clock, fires ConditionDone for
            // crossed wait thresholds, lets every handler finish its frame and polls flag waiters.
            var lastPassed = conditionTimePassed;
            conditionTimePassed += timeElapsed;

            // A threshold counts only on the frame the clock moves from below it to at or above
            // it: with key 3, a frame going from 2.9 to 3.05 fires once. The loop breaks after one
            // call because ConditionDone can finish the state and clear waitingTimes, which would
            // break the enumeration.
            foreach (var key in waitingTimes.Keys)
            {
                if (lastPassed < key && conditionTimePassed >= key)
                {
                    ConditionDone();
                    break;
                }
            }

            // AllConditionsChecked is called on every registered handler each frame, whether or
            // not its condition is being waited on.
            foreach (var handler in conditionHandlers.Values)
            {
                handler.AllConditionsChecked();
            }

            for (int i = 0; i < flagWaiters.Count; i++)
            {
                var waiter = flagWaiters[i];
                // Requires strictly longer than the set time, while CheckCondition accepts equal.
                // The waiter is removed before ConditionDone and i stepped back so the next entry
                // is not skipped; if ConditionDone clears flagWaiters, the loop bound ends the
                // loop.
                if (waiter.Mode == FlagWaitMode.OnForTime)
                {
                    if (TutorialEvents.GetFlagActiveTime(waiter.Flag) > waiter.Time)
                    {
                        flagWaiters.RemoveAt(i);
                        i--;
                        ConditionDone();
                    }
                }
            }
        }

        private void FlagAdded(string flag)
        {
        }

        private void FlagRemoved(string flag)
        {
            for (int i = 0; i < flagWaiters.Count; i++)
            {
                if (flagWaiters[i].Flag == flag)
                {
                    if (flagWaiters[i].Mode == FlagWaitMode.OnForTime)
                    {
                        flagWaiters.RemoveAt(i);
                        i--;
                    }
                }
            }
        }

        private void AddSpecialUIHandler(string name, Action<TutorialStateDef.NameAndParams> allowUI, Action<TutorialStateDef.NameAndParams> clearUI)
        {
            // Either callback may be null; callers check before invoking.
            specialUIHandlers[name] = new SpecialUIHandler
            {
                Name = name,
                AllowUI = allowUI,
                ClearUI = clearUI
            };
        }

        private void SetForceDrag(TutorialStateDef.NameAndParams ui)
        {
            // Params[0] and Params[1] must be integer slot indices; int.Parse throws otherwise.
            controller.Formation.SetForcedDrag(int.Parse(ui.Params[0]), int.Parse(ui.Params[1]));
        }

        private void ClearForceDrag(TutorialStateDef.NameAndParams ui)
        {
            controller.Formation.ClearForcedDrag();
        }

        private void AddArrow(string clipName, Drawable clip, Rect? rect)
        {
            // Callback for WaitForClip once the arrow target exists; rect is the optional offset
            // rectangle chosen there.
            if (activeState.ArrowHighlight)
            {
                // Index 0 puts the highlight behind anything else on the tutorial layer.
                DialogManager.Instance.GetTutorialLayer().addChildAt(tutorialHighlight, 0);
            }

            tutorialArrow.Show(activeState.ArrowDirection, clipName, clip, rect, activeState.TargetIsCircled);
            // The chat box is asked to keep clear of the clip the arrow points at.
            arrowChatAvoidRegion.Rectangle = tutorialArrow.CurrentClipBounds;
            if (uiController.ChatBox != null)
            {
                uiController.ChatBox.AddChatAvoidRegion(arrowChatAvoidRegion);
            }
        }

        private void UpdateHighlightPosition()
        {
            // Runs on every arrow position change. The highlight is centred on the clip bounds and
            // sized 0.8 times the larger side: bounds 100 by 50 give 80.
            if (tutorialHighlight.HasParent)
            {
                tutorialHighlight.Layout((int) tutorialArrow.CurrentClipBounds.center.x, (int) tutorialArrow.CurrentClipBounds.center.y,
                    (int) (System.Math.Max(tutorialArrow.CurrentClipBounds.width, tutorialArrow.CurrentClipBounds.height) *
                           0.8f));
            }

            arrowChatAvoidRegion.Rectangle = tutorialArrow.CurrentClipBounds;
            if (uiController.ChatBox != null)
            {
                uiController.ChatBox.CheckAvoidRegions();
            }
        }

        private void AllowUI(TutorialStateDef.NameAndParams clip)
        {
            // Special handler names take precedence; anything else is a clip name whose bounds
            // become a blocker cutout once the clip exists.
            if (specialUIHandlers.ContainsKey(clip.Name))
            {
                if (specialUIHandlers[clip.Name].AllowUI != null)
                {
                    specialUIHandlers[clip.Name].AllowUI(clip);
                }
            }
            else
            {
                bool found;
                WaitForClip(out found, clip.Name, clip.Params, AllowUIClip, true);
            }
        }

        private void AllowUIClip(string clipName, Drawable clip, Rect? rect)
        {
            controller.TutorialBlocker.AddCutoutFromClip(clipName, clip, rect);
        }

        /// <summary>
        /// Waits for clip to exist.
        /// </summary>
        private ClipWaitInfo? WaitForClip(out bool found, string clipName, string[] clipParams, Action<string, Drawable, Rect?> clipFoundCallback, bool addToWaiters)
        {
            // Resolves clipName to a live drawable using clipParams. If found, the callback runs
            // at once with an optional offset rect and null is returned; otherwise, when
            // addToWaiters is true, a waiter is queued in clipWaiters and returned. found reports
            // which case happened.
            Drawable clip = null;
            Rect? offsetRect = null;
            // SearchNames are the clip-available names that retry this lookup; it starts with the
            // clip's own name.
            var tokenNames = new HashSet<string> {clipName};

            switch (clipName)
            {
                case "event_token":
                    clip = controller.GooberManager.GetActiveGooberOfType(GooberPayload.PayloadType.Event);
                    break;
                case "first_seat_crusader_button":
                    var firstSeatInfo = (HeroInfoDialogPanel)DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.HeroInfoDialogPanel", DialogManager.UseLayer.Dialogs);
                    // Dialog based clips count only once the panel's ShowAnimationDone is true.
                    if (firstSeatInfo != null && firstSeatInfo.ShowAnimationDone)
                    {
                        clip = firstSeatInfo.CurrentInfoBox.GetFirstSeatSwapButton();
                    }
                    break;
                case "swap_button":
                    var seatInfo = (HeroInfoDialogPanel)DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.HeroInfoDialogPanel", DialogManager.UseLayer.Dialogs);
                    if (seatInfo != null && seatInfo.ShowAnimationDone)
                    {
                        clip = seatInfo.CurrentInfoBox.SwapButton;
                    }
                    break;
                case "first_swappable_seat":
                    var swappableSeatIndex = controller.ActiveCampaignData.UserData.HeroHandler.GetFirstSwappableSeat();
                    if (swappableSeatIndex != null)
                    {
                        var portrait = uiController.BottomBar.HeroPanel.GetSeatPortrait(swappableSeatIndex.Value);
                        if (portrait != null)
                        {
                            clip = portrait;
                            // The offset rectangle is widened by 10 on each side and extended 60
                            // below: a portrait 100 by 120 gives (-10, -10, 120, 180).
                            offsetRect = new Rect(-10, -10, portrait.MaxWidth + 20, portrait.MaxHeight + 60);
                        }
                    }
                    break;
                case "hero_portrait":
                    // Params[0] is parsed as an int and passed to GetHeroPortrait.
                    var heroPortrait = uiController.BottomBar.HeroPanel.GetHeroPortrait(int.Parse(clipParams[0]));
                    if (heroPortrait != null)
                    {
                        clip = heroPortrait;
                        offsetRect = new Rect(0, -10, heroPortrait.MaxWidth, heroPortrait.MaxHeight + 60);
                    }
                    break;
                case "upgrade_button":
                    clip = uiController.BottomBar.HeroPanel.GetUpgradeButton(int.Parse(clipParams[0]));
                    break;
                case "level_up_button":
                    clip = uiController.BottomBar.HeroPanel.GetLevelUpButton(int.Parse(clipParams[0]));
                    break;
                case "hero_info":
                    int? heroID = null;
                    // Without a parameter any hero's info panel matches; with one, the panel's
                    // hero ID must equal it.
                    if (clipParams.Length > 0)
                    {
                        heroID = int.Parse(clipParams[0]);
                    }
                    var heroInfo = (HeroInfoDialogPanel)DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.HeroInfoDialogPanel", DialogManager.UseLayer.Dialogs);
                    if (heroInfo != null && heroInfo.ShowAnimationDone)
                    {
                        if (heroID == null || heroInfo.Hero.Def.ID == heroID.Value)
                        {
                            clip = heroInfo;
                        }
                    }
                    break;
                case "hero_info_upgrade_button":
                    break;
                case "hero_info_upgrade_confirm":
                    int infoUpgradeID = int.Parse(clipParams[0]);
                    var confirmHeroInfo = (HeroInfoDialogPanel)DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.HeroInfoDialogPanel", DialogManager.UseLayer.Dialogs);
                    if (confirmHeroInfo != null && confirmHeroInfo.ShowAnimationDone)
                    {
                        // Matches only when the panel shows the upgrade with ID Params[0] and its
                        // buy button is enabled.
                        if (confirmHeroInfo.UpgradeDetails.UpgradeDef != null && confirmHeroInfo.UpgradeDetails.UpgradeDef.ID == infoUpgradeID && confirmHeroInfo.UpgradeDetails.BuyButton.Enabled)
                        {
                            clip = confirmHeroInfo.UpgradeDetails.BuyButton;
                        }
                    }
                    else
                    {
                        // While the panel is not ready, the waiter also listens for hero_info, so
                        // the lookup is retried when the panel itself appears.
                        tokenNames.Add("hero_info");
                    }
                    break;
                case "next_area_arrow":
                    if (uiController.TopBar.NextAreaArrow.Parent != null)
                    {
                        clip = uiController.TopBar.NextAreaArrow;
                    }
                    break;
                case "ground":
                    clip = controller.Area.AreaClickRegion;
                    break;
                case "clk_damage_display":
                    clip = uiController.TopBar.DPSMenuDisplay.DPSDisplay.GetClickDamageText();
                    break;
                case "dps_display":
                    clip = uiController.TopBar.DPSMenuDisplay.DPSDisplay.GetDPSText();
                    break;
                case "tutorial_close_button":
                    if (tutorialDialog.HasParent && tutorialDialog.CloseButton.HasParent)
                    {
                        clip = tutorialDialog.CloseButton;
                    }
                    break;
                case "formation_slot":
                    // Params[0] indexes Slots directly, and formation slots use a fixed 64 by 64
                    // offset rectangle.
                    clip = controller.Formation.Slots[int.Parse(clipParams[0])].HeroGraphic;
                    offsetRect = new Rect(0, 0, 64, 64);
                    break;
                case "quest_display":
                    var icon = uiController.TopBar.ObjectiveProgressBox.QuestDisplay.QuestIcon;
                    clip = icon;
                    offsetRect = new Rect(0, 0, icon.MaxWidth, icon.MaxHeight);
                    break;
                case "click_level_up_button":
                    ClickDamageBox box = uiController.BottomBar.HeroPanel.ClickDamageBox;
                    if (box != null)
                    {
                        clip = box.LevelUpButton;
                    }
                    break;
                case "ultimate":
                    int heroSlot = int.Parse(clipParams[0]);
                    clip = uiController.UltimatesBar.GetHeroUltimate(heroSlot);
                    break;
                case "chest_open_button":
                    clip = uiController.TopBar.DPSMenuDisplay.DPSBoxMenu.ChestOpenButton;
                    break;
                case "store_button":
                    clip = uiController.TopBar.DPSMenuDisplay.DPSBoxMenu.StoreButton;
                    break;
                case "select_buy_chests_button":
                    // Params[0] is the chest count and Params[1] goes through bool.Parse, so it
                    // must read true or false; the first used shop button with that count and a
                    // chest type of matching jeweled flag is chosen, or none.
                    int numChests = int.Parse(clipParams[0]);
                    bool jeweled = bool.Parse(clipParams[1]);
                    var shopDialog = (ShopDialog)DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.ShopDialog", DialogManager.UseLayer.Dialogs);
                    if (shopDialog != null && shopDialog.SelectBuyChestsReady)
                    {
                        clip = shopDialog.AllUsedButtons.FirstOrDefault(b =>
                        {
                            if (b.NumItems != numChests)
                            {
                                return false;
                            }
                            var chestTypeDef = CrusadersGameDataSet.Instance.GetChestTypeDefByID(b.Details.ChestTypeID);
                            if (chestTypeDef == null || chestTypeDef.IsJeweledChest != jeweled)
                            {
                                return false;
                            }
                            return true;
                        });
                    }
                    break;
                case "buy_chests_button":
                    var buyChestsDialog = (ShopDialog)DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.ShopDialog", DialogManager.UseLayer.Dialogs);
                    if (buyChestsDialog != null)
                    {
                        clip = buyChestsDialog.BuyButton;
                    }
                    break;
                case "inventory_button":
                    clip = uiController.InventoryButton.Button;
                    break;
                case "auto_progress_button":
                    clip = uiController.TopBar.ObjectiveProgressBox.AreaLevelBar.AutoProgressButton;
                    break;
                case "confirm_reset_button":
                    var confirmResetDialog = (SoftResetWarningDialog)DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.SoftReset.SoftResetWarningDialog", DialogManager.UseLayer.Dialogs);
                    if (confirmResetDialog != null)
                    {
                        clip = confirmResetDialog.OKButton;
                    }
                    break;
                case "familiar_button":
                    clip = uiController.InventoryButton.FamiliarButton;
                    break;
            }

            // Nothing matched: with addToWaiters false nothing is queued and null is returned,
            // which is how CheckCondition probes hero_info conditions.
            if (clip == null)
            {
                ClipWaitInfo? waiter = null;
                if (addToWaiters)
                {
                    waiter = new ClipWaitInfo
                    {
                        SearchNames = tokenNames, ClipName = clipName, ClipParams = clipParams, Callback = clipFoundCallback
                    };
                    clipWaiters.Add(waiter.Value);
                }
                found = false;
                return waiter;
            }
            else
            {
                // The callback may be null when only the found flag is needed.
                if (clipFoundCallback != null)
                {
                    clipFoundCallback.Invoke(clipName, clip, offsetRect);
                }
                found = true;
                return null;
            }
        }

        private void NewTutorialClipAvailable(string name)
        {
            // Iterates a copy because callbacks such as ConditionUIAvailable can finish the state
            // and clear clipWaiters mid-loop. Retries pass addToWaiters false, so a still-missing
            // clip keeps its existing entry without a duplicate; found ones are removed after the
            // loop.
            List<ClipWaitInfo> removals = new List<ClipWaitInfo>();
            var waiters = clipWaiters.ToList();
            foreach (var waiter in waiters)
            {
                if (waiter.SearchNames.Contains(name))
                {
                    bool found;
                    WaitForClip(out found, waiter.ClipName, waiter.ClipParams, waiter.Callback, false);
                    if (found)
                    {
                        removals.Add(waiter);
                    }
                }
            }
            clipWaiters.RemoveRange(removals);
        }

        /// <summary>
        /// Runs the action.
        /// </summary>
        protected virtual void RunAction(TutorialStateDef.NameAndParams action)
        {
            // Runs one named action from a state's Actions list; unknown names do nothing here,
            // and subclasses override this to add more.
            switch (action.Name)
            {
                case "close_hero_swap":
                    var seatInfo = (HeroInfoDialogPanel)DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.HeroInfoDialogPanel", DialogManager.UseLayer.Dialogs);
                    if (seatInfo != null && seatInfo.CurrentInfoBox != null)
                    {
                        seatInfo.CurrentInfoBox.CloseHeroSwap();
                    }
                    break;
                case "show_store_base_tab":
                    var shopDialog = (ShopDialog)DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.ShopDialog", DialogManager.UseLayer.Dialogs);
                    if (shopDialog != null)
                    {
                        shopDialog.ShowTab(0);
                    }
                    break;
                case "scroll_hero_bar_index":
                    // Params[0] is the item index to scroll the hero bar to.
                    int scrollIndex = int.Parse(action.Params[0]);
                    uiController.BottomBar.HeroPanel.ScrollToItemIndex(scrollIndex);
                    break;
                case "scroll_hero_bar_first_swappable_seat":
                    var swappableSeatIndex = controller.UserData.HeroHandler.GetFirstSwappableSeat();
                    if (swappableSeatIndex != null)
                    {
                        uiController.BottomBar.HeroPanel.ScrollToItemIndex(swappableSeatIndex.Value);
                    }
                    break;
                case "do_finger_animation":
                    controller.Formation.DoFingerDragAnimation(int.Parse(action.Params[0]), int.Parse(action.Params[1]));
                    break;
                case "spawn_treasure_monster":
                    // Params[0] is parsed as a double and wrapped into a one-item list; Params[1]
                    // is optional and defaults to 0.
                    controller.Area.StandardMonsterWaves.SetNextWaveToSpawnTreasureMonsters((double.Parse(action.Params[0])).ToSingleEnumerable().ToList(), action.Params.Length > 1 ? int.Parse(action.Params[1]) : 0);
                    break;
                case "close_hero_info_dialog":
                    var heroInfo = (HeroInfoDialogPanel)DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.HeroInfoDialogPanel", DialogManager.UseLayer.Dialogs);
                    if (heroInfo != null && heroInfo.ShowAnimationDone)
                    {
                        heroInfo.CloseClicked();
                    }
                    break;
                case "open_condensed_dps":
                    break;
                case "hide_condensed_dps":
                    break;
                case "highlight_slot":
                    controller.Formation.Slots[int.Parse(action.Params[0])].ShowFormationCircle(true, null, true);
                    break;
                case "show_next_area":
                    uiController.TopBar.ShowNextAreaArrow();
                    uiController.TopBar.ShowAreaCompleteText();
                    break;
                case "force_display_update":
                    controller.ActiveCampaignData.ForceDisplayValuesUpdate();
                    break;
                case "clear_hero_loot_gained":
                    // No params resets all tracked loot, one param resets the entry for that int.
                    // These casts depend on the handler types registered in the constructor under
                    // these names.
                    if (action.Params.Length == 0)
                    {
                        ((HeroLootGainedCondition)conditionHandlers["hero_loot_gained"]).Reset();
                    }
                    if (action.Params.Length == 1)
                    {
                        ((HeroLootGainedCondition)conditionHandlers["hero_loot_gained"]).Reset(int.Parse(action.Params[0]));
                    }
                break;
                case "clear_potion_gained":
                    ((PotionGainedCondition)conditionHandlers["potion_gained"]).Reset();
                    break;
                case "clear_contract_gained":
                    ((ContractGainedCondition)conditionHandlers["contract_gained"]).Reset();
                    break;
                case "close_all_dialogs":
                    DialogManager.Instance.HideAllActiveDialogs();
                    break;
                case "show_familiar_button":
                    uiController.InventoryButton.ShowFamiliarButton();
                    break;
            }
        }

        /// <summary>
        /// Runs the action.
        /// </summary>
        protected void RunActions(List<TutorialStateDef.NameAndParams> actions)
        {
            // Actions run in list order.
            foreach (var action in actions)
            {
                RunAction(action);
            }
        }

        /// <summary>
        /// Gets the fake area.
        /// </summary>
        public AreaLevel FakeArea
        {
            get { return fakeArea; }
        }

        /// <summary>
        /// Adds the option.
        /// </summary>
        public void AddOption(string option)
        {
            // Side effects run only the first time an option is added.
            if (!tutorialOptions.Contains(option))
            {
                tutorialOptions.Add(option);
                if (option == "fake_quest")
                {
                    // fake_quest builds an area from a new AreaDef whose quest has a goal of 1; if
                    // fake_quest_completed is already set, the quest is completed straight away.
                    var ad = new AreaDef();
                    ad.QuestDef = new QuestDef {Description = "Complete the Tutorial", GoalAmount = 1, QuestItemName = "Tutorials Completed", QuestItemGraphic = 1585, QuestType = QuestDef.QuestTypes.Tutorial};
                    fakeArea = new AreaLevel(controller.ActiveCampaignData, ad, 0, 1);
                    if (Option("fake_quest_completed"))
                    {
                        fakeArea.AddQuestProgress(fakeArea.QuestRemaining);
                    }
                }

                if (option == "fake_quest_completed")
                {
                    // Adding all remaining progress completes the quest; fakeArea must already
                    // exist, so fake_quest has to be added before this option.
                    fakeArea.AddQuestProgress(fakeArea.QuestRemaining);
                }

                if (option == "hide_extra_ui")
                {
                    uiController.TopBar.HideObjectiveDisplay();
                    uiController.HideAdBuffDisplay();
                }

                if (option == "hide_areas")
                {
                    uiController.TopBar.HideMapDisplay();
                }

                // Listeners hear of each newly added option.
                controller.TutorialEvents.FireTutorialOptionAdded(option);
            }
        }

        /// <summary>
        /// Removes the option.
        /// </summary>
        /// <param name="option">The option.</param>
        public void RemoveOption(string option)
        {
            // Reverses the UI changes AddOption made for the same option names; removing
            // fake_quest also drops fakeArea.
            if (tutorialOptions.Contains(option))
            {
                tutorialOptions.Remove(option);
                if (option == "fake_quest")
                {
                    fakeArea = null;
                }
                if (option == "hide_extra_ui")
                {
                    uiController.TopBar.ShowObjectiveDisplay();
                    uiController.ShowAdBuffDisplay();
                }

                if (option == "hide_areas")
                {
                    uiController.TopBar.ShowMapDisplay();
                }

                // While CancelTutorial has tearingDown set, no removal event is fired.
                if (!tearingDown)
                {
                    controller.TutorialEvents.FireTutorialOptionRemoved(option);
                }
            }
        }

        private void AddOptions(List<String> options)
        {
            foreach (var option in options)
            {
                AddOption(option);
            }
        }

        /// <summary>
        /// Removes the options.
        /// </summary>
        /// <param name="options">The options.</param>
        private void RemoveOptions(List<String> options)
        {
            foreach (var option in options)
            {
                RemoveOption(option);
            }
        }

        /// <summary>
        /// Waits for conditions or run action.
        /// </summary>
        private void WaitForConditionsOrRunAction(TutorialStateDef.ConditionNode conditionList, Action completeAction, HashSet<int> stickyCompleteSet = null)
        {
            // Resets wait timing and the dialog and blocker flags, then runs completeAction at
            // once if the tree already holds; otherwise listens to every leaf in the tree and lets
            // ConditionDone re-check later.
            ClearInternalConditionFlags();

            if (!CheckConditions(conditionList, stickyCompleteSet))
            {
                var conditions = new List<TutorialStateDef.NameAndParams>();
                conditionList.GetAllConditions(conditions);
                SetupConditionListeners(conditions);
            }
            else
            {
                completeAction();
            }
        }

        /// <summary>
        /// Clears the internal condition flags.
        /// </summary>
        protected void ClearInternalConditionFlags()
        {
            // Resets the per-wait inputs: the clock, the wait thresholds and the dialog-closed and
            // blocker-clicked flags.
            conditionTimePassed = 0f;
            waitingTimes.Clear();
            tutorialDialogClosed = false;
            blockerClicked = false;
        }

        /// <summary>
        /// Checks the conditions.
        /// </summary>
        /// <returns><c>true</c> if check conditions, <c>false</c> otherwise.</returns>
        /// <param name="condition">Condition.</param>
        protected bool CheckConditions(TutorialStateDef.ConditionNode condition, HashSet<int> stickyCompleteSet = null)
        {
            // A tree that cannot be resolved counts as met during Start and as unmet afterwards.
            var result = CheckConditionsInternal(condition, stickyCompleteSet);
            if (result == null)
            {
                result = GetStartModeDefaultConditionValue();
            }

            return result.Value;
        }

        /// <summary>
        /// Gets the default condition value to use when in start mode.
        /// </summary>
        /// <returns></returns>
        protected bool? GetStartModeDefaultConditionValue()
        {
            // inStartMode becomes the answer: true inside Start, false afterwards.
            return inStartMode;
        }

        /// <summary>
        /// Checks the conditions internal, return null when a condition can't be resolved in start mode
        /// </summary>
        protected bool? CheckConditionsInternal(TutorialStateDef.ConditionNode condition, HashSet<int> stickyCompleteSet = null)
        {
            // Evaluates a tree of leaf, And, Or and Not nodes; null means undecided.
            if (condition is TutorialStateDef.ConditionLeaf)
            {
                return CheckCondition(((TutorialStateDef.ConditionLeaf)condition).Value);
            }

            if (condition is TutorialStateDef.ConditionsAnd)
            {
                var and = (TutorialStateDef.ConditionsAnd) condition;
                // An empty And is true. Null children do not fail an And and count as passed.
                for (int i = 0; i < and.Children.Count; i++)
                {
                    // The sticky set applies only at this level: indices of children that once
                    // passed are skipped later. With children A true and B false, index 0 is
                    // recorded and false returned; the next check skips A and tests only B. Nested
                    // nodes are checked without the set.
                    if (stickyCompleteSet != null)
                    {
                        if (stickyCompleteSet.Contains(i))
                        {
                            continue;
                        }
                    }

                    bool? childResult = CheckConditionsInternal(and.Children[i]);
                    if (childResult != null && !childResult.Value)
                    {
                        return false;
                    }

                    if (stickyCompleteSet != null)
                    {
                        stickyCompleteSet.Add(i);
                    }
                }
                return true;
            }

            if (condition is TutorialStateDef.ConditionsOr)
            {
                var or = (TutorialStateDef.ConditionsOr) condition;
                // An Or with no children is true; null children never make it true.
                if (or.Children.Count == 0)
                {
                    return true;
                }
                foreach (var child in or.Children)
                {
                    bool? childResult = CheckConditionsInternal(child);
                    if (childResult != null && childResult.Value)
                    {
                        return true;
                    }
                }
                return false;
            }

            if (condition is TutorialStateDef.ConditionNot)
            {
                // Not inverts a decided child and passes null through; unknown node types also
                // give null.
                bool? childResult = CheckConditionsInternal(((TutorialStateDef.ConditionNot) condition).Child);
                if (childResult != null)
                {
                    return !childResult.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Checks the condition.
        /// </summary>
        /// <param name="condition">Condition.</param>
        protected bool? CheckCondition(TutorialStateDef.NameAndParams condition)
        {
            // Registered handlers answer first; then the built-in names below, and any name that
            // matches nothing, or a case that breaks out, gives false.
            if (conditionHandlers.ContainsKey(condition.Name))
            {
                var handler = conditionHandlers[condition.Name];
                return handler.CheckCondition(condition);
            }

            switch (condition.Name)
            {
                case "has_resets":
                    // Params[0] is the minimum number of resets.
                    return controller.UserData.StatHandler.Resets >= int.Parse(condition.Params[0]);
                case "enough_gold_for_click_level_mult_by":
                    // Gold must reach the click damage cost at the current click level times
                    // Params[0]: a cost of 100 with factor 2 needs 200 gold.
                    return controller.ActiveCampaignData.Gold >= (controller.ActiveCampaignData.CurrentRules.ClickDamage.CostAtLevel(controller.UserData.ClickLevel) * double.Parse(condition.Params[0]));
                case "click_level":
                    return controller.UserData.ClickLevel == int.Parse(condition.Params[0]);
                case "gold":
                    return controller.ActiveCampaignData.Gold >= double.Parse(condition.Params[0]);
                case "flag_on_for_time":
                    double time = double.Parse(condition.Params[1]);
                    // Params[0] names the flag, Params[1] the seconds it must have been on.
                    return TutorialEvents.GetFlagActiveTime(condition.Params[0]) >= time;
                case "tutorial_closed":
                    // These three depend on events raised after start, so in start mode they defer
                    // to GetStartingConditionValue, whose null default leaves them undecided.
                    return inStartMode ? GetStartingConditionValue(condition.Name) : tutorialDialogClosed;
                case "wait":
                    return inStartMode ? GetStartingConditionValue(condition.Name) : conditionTimePassed >= float.Parse(condition.Params[0]);
                case "click_to_close":
                    return inStartMode ? GetStartingConditionValue(condition.Name) : blockerClicked;
                case "monsters_killed":
                    return controller.UserData.StatHandler.MonsterKills >= int.Parse(condition.Params[0]);
                case "hero_level_available":
                    Hero hero = controller.UserData.HeroHandler.GetHeroByID(int.Parse(condition.Params[0]));
                    int heroLevel = int.Parse(condition.Params[1]);
                    // Passes if the hero already has the level in Params[1] or gold covers the
                    // cost reported for that level minus 1; for level 5 that is the cost at 4.
                    if (hero.Level >= heroLevel || controller.ActiveCampaignData.Gold >= hero.GetCostOfLevelUpAtLevel(heroLevel - 1))
                    {
                        return true;
                    }
                    break;
                case "enough_gold_for_next_level_mult_by":
                    Hero nextLevelHero = controller.UserData.HeroHandler.GetHeroByID(int.Parse(condition.Params[0]));
                    double mult = double.Parse(condition.Params[1]);
                    // Gold must reach the cost at the hero's current level times the factor in
                    // Params[1].
                    if (controller.ActiveCampaignData.Gold >= (nextLevelHero.GetCostOfLevelUpAtLevel(nextLevelHero.Level) * mult))
                    {
                        return true;
                    }
                    break;
                case "hero_level":
                    Hero levelHero = controller.UserData.HeroHandler.GetHeroByID(int.Parse(condition.Params[0]));
                    int requiredLevel = int.Parse(condition.Params[1]);
                    if (levelHero.Level >= requiredLevel)
                    {
                        return true;
                    }
                    break;
                case "hero_upgrade_purchase_available":
                case "hero_upgrade_available":
                    Hero upgradeHero = controller.UserData.HeroHandler.GetHeroByID(int.Parse(condition.Params[0]));
                    int upgradeID = int.Parse(condition.Params[1]);
                    UpgradeDef upgradeDef = CrusadersGameDataSet.Instance.GetUpgradeDefByID(upgradeID);
                    // hero_upgrade_available also passes once the upgrade is bought; the purchase
                    // variant passes only while it can be bought.
                    if ((condition.Name == "hero_upgrade_available" && upgradeHero.IsUpgradePurchased(upgradeID)) || upgradeHero.CanPurchaseUpgrade(upgradeID))
                    {
                        return true;
                    }
                    break;
                case "hero_has_upgrade":
                    Hero ownerHero = controller.UserData.HeroHandler.GetHeroByID(int.Parse(condition.Params[0]));
                    int purchaseUpgradeID = int.Parse(condition.Params[1]);
                    UpgradeDef purchasedUpgradeDef = CrusadersGameDataSet.Instance.GetUpgradeDefByID(purchaseUpgradeID);
                    if (ownerHero.IsUpgradePurchased(purchaseUpgradeID))
                    {
                        return true;
                    }
                    break;
                case "hero_info":
                case "hero_info_upgrade_confirm":
                    bool found;
                    // Probes the clip without queueing a waiter or running a callback.
                    WaitForClip(out found, condition.Name, condition.Params, null, false);
                    if (found)
                    {
                        return true;
                    }
                    break;
                case "hero_in_slot":
                    Hero slotHero = controller.UserData.HeroHandler.GetHeroByID(int.Parse(condition.Params[0]));
                    // The hero must exist, be unbenched and sit in slot Params[1].
                    if (slotHero != null && !slotHero.Benched && slotHero.SlotID == int.Parse(condition.Params[1]))
                    {
                        return true;
                    }
                    break;
                case "current_area":
                    if (controller.ActiveCampaignData.CurrentArea.Level == int.Parse(condition.Params[0]))
                    {
                        return true;
                    }
                    break;
                case "min_current_area":
                    if (controller.ActiveCampaignData.CurrentArea.Level >= int.Parse(condition.Params[0]))
                    {
                        return true;
                    }
                    break;
                case "adventure":
                    // Requires a current adventure whose ID equals Params[0].
                    if (controller.UserData.ObjectiveHandler.CurrentAdventure != null && controller.UserData.ObjectiveHandler.CurrentAdventure.ID == int.Parse(condition.Params[0]))
                    {
                        return true;
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// Get the value of a condition evaluated in start mode.
        /// </summary>
        /// <param name="conditionName"></param>
        /// <returns></returns>
        protected virtual bool? GetStartingConditionValue(string conditionName)
        {
            // Null leaves tutorial_closed, wait and click_to_close undecided in start mode;
            // subclasses may answer per condition name.
            return null;
        }

        /// <summary>
        /// Sets up the condition listeners.
        /// </summary>
        protected List<TutorialConditionToken> SetupConditionListeners(List<TutorialStateDef.NameAndParams> conditions)
        {
            // Returns one token per condition, in order, so callers can later clear each with
            // ClearConditionListener.
            var tokenList = new List<TutorialConditionToken>();
            foreach (var condition in conditions)
            {
                tokenList.Add(SetupConditionListener(condition));
            }
            return tokenList;
        }

        /// <summary>
        /// Sets up the condition listener.
        /// </summary>
        /// <returns>The condition listener.</returns>
        protected TutorialConditionToken SetupConditionListener(TutorialStateDef.NameAndParams condition)
        {
            // Recorded for ClearConditionListeners in every case, including those that only return
            // a token.
            activeConditionListeners.Add(condition);

            if (conditionHandlers.ContainsKey(condition.Name))
            {
                var handler = conditionHandlers[condition.Name];
                // Registered handlers track the wait themselves and report back through
                // ConditionDone.
                handler.WaitOnCondition(condition);
                return new TutorialConditionToken
                {
                    Type = ConditionTokenType.Simple,
                    NameAndParams = condition,
                    Handler = handler
                };
            }

            switch (condition.Name)
            {
                case "click_level":
                    // Subscriptions are added once per condition, so two gold conditions subscribe
                    // GoldConditionChanged twice; ClearConditionListener removes once per
                    // condition, keeping the counts balanced.
                    controller.ActiveCampaignData.EventDispatcher.ClickLevelChanged += ClickLevelChanged;
                    break;
                case "flag_on_for_time":
                    // Flag waits are polled in Update rather than driven by an event.
                    FlagWaitInfo flagWaiter = new FlagWaitInfo
                    {
                        Flag = condition.Params[0],
                        Time = double.Parse(condition.Params[1]),
                        Mode = FlagWaitMode.OnForTime
                    };
                    flagWaiters.Add(flagWaiter);
                    return new TutorialConditionToken
                    {
                        Type = ConditionTokenType.WaitForFlag,
                        FlagInfo = flagWaiter
                    };
                case "wait":
                    float time = float.Parse(condition.Params[0]);
                    // Wait conditions share thresholds by reference count; see waitingTimes.
                    if (!waitingTimes.ContainsKey(time))
                    {
                        waitingTimes[time] = 0;
                    }
                    waitingTimes[time]++;
                    break;
                case "click_to_close":
                    controller.TutorialBlocker.Events.ContainerMouseClick += BlockerClicked;
                    break;
                case "monsters_killed":
                    controller.ActiveCampaignData.EventDispatcher.MonsterKilled += MonsterKilled;
                    break;
                case "enough_gold_for_click_level_mult_by":
                case "gold":
                case "hero_level_available":
                case "hero_upgrade_available":
                case "hero_upgrade_purchase_available":
                case "enough_gold_for_next_level_mult_by":
                    controller.ActiveCampaignData.EventDispatcher.GoldChanged += GoldConditionChanged;
                    break;
                case "hero_level":
                case "hero_in_slot":
                    controller.ActiveCampaignData.EventDispatcher.HeroChanged += HeroConditionChanged;
                    break;
                case "hero_has_upgrade":
                    controller.ActiveCampaignData.EventDispatcher.UpgradePurchased += UpgradePurchased;
                    break;
                case "current_area":
                case "min_current_area":
                    controller.ActiveCampaignData.EventDispatcher.AreaChanged += AreaConditionChanged;
                    break;
                case "hero_info":
                case "hero_info_upgrade_confirm":
                    bool found;
                    // If the panel already exists, the callback fires ConditionDone right away and
                    // a Simple token follows; otherwise the waiter is queued and also tracked in
                    // conditionUIWaiters.
                    var waiter = WaitForClip(out found, condition.Name, condition.Params, ConditionUIAvailable, true);
                    if (waiter != null)
                    {
                        conditionUIWaiters.Add(waiter.Value);
                        return new TutorialConditionToken {Type = ConditionTokenType.WaitForClip, ClipInfo = waiter.Value};
                    }
                    break;
            }

            // Every other case, including a hero_info clip found at once, returns a Simple token.
            return new TutorialConditionToken {Type = ConditionTokenType.Simple, NameAndParams = condition};
        }

        /// <summary>
        /// Clears the condition listener.
        /// </summary>
        /// <param name="conditionToken">Condition token.</param>
        protected void ClearConditionListener(TutorialConditionToken conditionToken)
        {
            // Undoes what SetupConditionListener did for this token; clip and flag waiters are
            // structs, so List.Remove matches them by field values.
            switch (conditionToken.Type)
            {
                case ConditionTokenType.Simple:
                    ClearConditionListener(conditionToken.NameAndParams);
                    break;
                case ConditionTokenType.WaitForClip:
                    clipWaiters.Remove(conditionToken.ClipInfo);
                    break;
                case ConditionTokenType.WaitForFlag:
                    flagWaiters.Remove(conditionToken.FlagInfo);
                    break;
            }
        }

        /// <summary>
        /// Clears the condition listeners.
        /// </summary>
        protected void ClearConditionListeners()
        {
            // Undoes every recorded listener, then drops the condition clip waiters and all flag
            // waiters.
            foreach (var condition in activeConditionListeners)
            {
                ClearConditionListener(condition);
            }
            activeConditionListeners.Clear();

            clipWaiters.RemoveRange(conditionUIWaiters);
            flagWaiters.Clear();
        }

        /// <summary>
        /// Mirror of the subscription switch in SetupConditionListener; each case must unsubscribe
        /// what the same name subscribed there.
        /// </summary>
        protected void ClearConditionListener(TutorialStateDef.NameAndParams condition)
        {
            if (conditionHandlers.ContainsKey(condition.Name))
            {
                var handler = conditionHandlers[condition.Name];
                handler.StopWaitOnCondition(condition);
                return;
            }

            switch (condition.Name)
            {
                case "click_level":
                    controller.ActiveCampaignData.EventDispatcher.ClickLevelChanged -= ClickLevelChanged;
                    break;
                case "wait":
                    // The count for a threshold drops by one and the key goes at zero, so other
                    // wait conditions on the same time keep firing.
                    float time = float.Parse(condition.Params[0]);
                    if (waitingTimes.ContainsKey(time))
                    {
                        waitingTimes[time]--;
                        if (waitingTimes[time] <= 0)
                        {
                            waitingTimes.Remove(time);
                        }
                    }
                    break;
                case "click_to_close":
                    controller.TutorialBlocker.Events.ContainerMouseClick -= BlockerClicked;
                    break;
                case "monsters_killed":
                    controller.ActiveCampaignData.EventDispatcher.MonsterKilled -= MonsterKilled;
                    break;
                case "enough_gold_for_click_level_mult_by":
                case "gold":
                case "hero_level_available":
                case "hero_upgrade_purchase_available":
                case "hero_upgrade_available":
                case "enough_gold_for_next_level_mult_by":
                    controller.ActiveCampaignData.EventDispatcher.GoldChanged -= GoldConditionChanged;
                    break;
                case "hero_level":
                case "hero_in_slot":
                    controller.ActiveCampaignData.EventDispatcher.HeroChanged -= HeroConditionChanged;
                    break;
                case "hero_has_upgrade":
                    controller.ActiveCampaignData.EventDispatcher.UpgradePurchased -= UpgradePurchased;
                    break;
                case "current_area":
                case "min_current_area":
                    controller.ActiveCampaignData.EventDispatcher.AreaChanged -= AreaConditionChanged;
                    break;
            }
        }

        private void ConditionUIAvailable(string clipName, Drawable clip, Rect? rect)
        {
            // All of these event callbacks ignore their arguments and only ask ConditionDone to
            // re-check the current tree.
            ConditionDone();
        }

        private void ClickLevelChanged(ActiveCampaignData e, int level)
        {
            ConditionDone();
        }

        private void AreaConditionChanged(ActiveCampaignData e, AreaLevel area, bool wasUserAction)
        {
            ConditionDone();
        }

        private void UpgradePurchased(ActiveCampaignData e, UpgradeDef def)
        {
            ConditionDone();
        }

        private void HeroConditionChanged(ActiveCampaignData e, Hero hero)
        {
            ConditionDone();
        }

        private void GoldConditionChanged(ActiveCampaignData e, double data)
        {
            ConditionDone();
        }

        private void MonsterKilled(ActiveCampaignData e, MonsterDef def)
        {
            ConditionDone();
        }

        /// <summary>
        /// Hook for subclasses when a condition update arrives with no current state; empty by
        /// default.
        /// </summary>
        protected virtual void ConditionDoneNoActiveState()
        {
        }


        /// <summary>
        /// Condition done.
        /// </summary>
        private void ConditionDone()
        {
            // Single re-check point for every condition source. With no state it calls the
            // subclass hook; with a started state it checks done conditions, updating the sticky
            // set and notifying its callback even when not yet done; otherwise it starts the state
            // once its start conditions pass.
            if (activeState == null)
            {
                ConditionDoneNoActiveState();
            }
            else if (activeStateStarted)
            {
                bool result = CheckConditions(activeState.DoneConditions, activeState.StickyCompletedDoneConditions);
                if (activeState.OnStickyDoneConditionsChanged != null)
                {
                    activeState.OnStickyDoneConditionsChanged();
                }
                if (result)
                {
                    FinishActiveState();
                }
            }
            else
            {
                // Start conditions are checked without a sticky set.
                if (CheckConditions(activeState.StartConditions))
                {
                    StartActiveState();
                }
            }
        }

        private void TutorialDialogClosed()
        {
            // Stays set until ClearInternalConditionFlags runs at the next
            // WaitForConditionsOrRunAction.
            tutorialDialogClosed = true;
            ConditionDone();
        }

        private void BlockerClicked(Drawable blocker)
        {
            blockerClicked = true;
            ConditionDone();
        }

        /// <summary>
        /// Checks if the tutorial is at or past the given state
        /// </summary>
        /// <param name="stateName"></param>
        /// <returns></returns>
        public bool AtOrPastState(string stateName)
        {
            // Compares the Index of the first state with that name against activeState's; an
            // unknown name gives false, and activeState must be set.
            foreach (var state in states)
            {
                if (state.Name == stateName)
                {
                    return state.Index <= activeState.Index;
                }
            }
            return false;
        }

        public bool PausedForDialog
        {
            // True while at least one PauseForDialog call has not been matched by
            // ResumeAfterDialog.
            get { return pauseForDialog > 0; }
        }

        public void PauseForDialog()
        {
            // Calls nest: only the first hides the tutorial visuals and pauses the blocker. Two
            // pauses and one resume leave them hidden.
            pauseForDialog++;

            if (pauseForDialog == 1)
            {
                controller.TutorialBlocker.Paused = true;

                tutorialArrow.Visible = false;
                tutorialDialog.Visible = false;
                tutorialHighlight.Visible = false;
            }
        }

        public void ResumeAfterDialog()
        {
            // Resumes at zero are ignored; visuals return only when the count reaches zero.
            if (pauseForDialog > 0)
            {
                pauseForDialog--;

                if (pauseForDialog == 0)
                {
                    controller.TutorialBlocker.Paused = false;

                    tutorialArrow.Visible = true;
                    tutorialDialog.Visible = true;
                    tutorialHighlight.Visible = true;
                }
            }
        }

        /// <summary>
        /// A pending clip lookup: any name in SearchNames retries ClipName with ClipParams, and
        /// Callback runs when it is found.
        /// </summary>
        protected struct ClipWaitInfo
        {
            public HashSet<string> SearchNames;
            public string ClipName;
            public string[] ClipParams;
            public Action<string, Drawable, Rect?> Callback;
        }

        /// <summary>
        /// Says which field of TutorialConditionToken holds the listener to undo.
        /// </summary>
        protected enum ConditionTokenType
        {
            Simple,
            WaitForClip,
            WaitForFlag
        }

        /// <summary>
        /// A flag condition waiting in Update until Flag has been on longer than Time.
        /// </summary>
        protected struct FlagWaitInfo
        {
            public FlagWaitMode Mode;
            public string Flag;
            public double Time;
        }

        protected enum FlagWaitMode
        {
            OnForTime
        }

        /// <summary>
        /// Code callbacks for one allowed-UI name, run by AllowUI when a state starts and by
        /// ClearState when it ends.
        /// </summary>
        private struct SpecialUIHandler
        {
            public string Name;
            public Action<TutorialStateDef.NameAndParams> AllowUI;
            public Action<TutorialStateDef.NameAndParams> ClearUI;
        }

        /// <summary>
        /// Returned by SetupConditionListener: Simple tokens use NameAndParams, plus Handler when a
        /// registered handler took the condition; WaitForClip uses ClipInfo and WaitForFlag uses
        /// FlagInfo.
        /// </summary>
        protected struct TutorialConditionToken
        {
            public ConditionTokenType Type;
            public TutorialStateDef.NameAndParams NameAndParams;
            public ClipWaitInfo ClipInfo;
            public FlagWaitInfo FlagInfo;
            public TutorialConditionHandler Handler;
        }
    }
}
