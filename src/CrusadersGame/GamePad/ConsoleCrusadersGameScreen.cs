/*
 * Drives the console (gamepad) version of the main game screen: it acts as the gamepad element
 * owner, telling GamepadManager which elements can be navigated in the current ScreenMode, and
 * routes button and stick input to card browsing, hero dragging, radial selector wheels and area
 * changes. Mode changes go through SwitchMode, which tears down the old mode's highlight or
 * elements, installs the formation controller as the active controller, asks the manager to
 * refresh ownership and restores a remembered slot. Dragging is shared state: SetDragHero starts a
 * drag, SetDragFormationSlot moves it over a target slot, and StopDragHero ends it and returns to
 * Card mode. Holding the right stick toward a valid area accumulates time in Update until
 * ChangeArea fires. Init must be called so that the GameStarted event builds the formation
 * elements and enters Card mode.
 */
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents.BottomBar;
using CrusadersGame.User;
using System;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.GameScreenController;
using UnityGameEngine.Utilities;
using Vector2 = UnityEngine.Vector2;

namespace CrusadersGame.GamePad
{
    /// <summary>
    /// GamepadManager queries this screen for its elements and forwards owner button and axis input
    /// to it; the Try/handler methods return true when they consume the input.
    /// </summary>
    public class ConsoleCrusadersGameScreen : CrusadersGameScreen, IGamepadElementOwner
    {
        #region INIT
        /// <summary>
        /// Updated every frame and used for Formation and Attack elements; SwitchMode always sets
        /// it to formationScreen, so it is null only before the first mode switch.
        /// </summary>
        private ConsoleScreenController activeScreenController;
        private FormationScreenController formationScreen;
        private AttackScreenController attackScreen;
        private MenuWheelHandler menuWheelHandler;
        private GamepadManager gamepadManager;
        /// <summary>
        /// Keeps repeated Init calls from subscribing GameStartEvent to GameStarted more than once.
        /// </summary>
        private bool inited;
        /// <summary>
        /// True while a benched hero card has been lifted with A; in that state B puts it back and
        /// the left stick places it, and all other buttons are swallowed.
        /// </summary>
        private bool selectedCard;
        /// <summary>
        /// The card element that was selected when the card was lifted; it is reselected after the
        /// card is put back or placed.
        /// </summary>
        private IGamepadElement rememberedElement;
        /// <summary>
        /// Set while the right stick is held toward an allowed area; Update only advances
        /// areaChangeSecsHeld while this is true.
        /// </summary>
        private bool isWaitingForAreaChange;
        /// <summary>
        /// SlotID of the formation slot selected when Formation mode was last left; -1 means
        /// nothing to restore.
        /// </summary>
        private int lastSelectedSlotID = -1;

        public ConsoleCrusadersGameScreen(Game parentGame, ScreenController screenController)
            : base(parentGame, screenController)
        {
            Debug.Log("Console GameScreen Constructor");

            menuWheelHandler = new MenuWheelHandler(gameController);
            formationScreen = new FormationScreenController(gameController, characterLayer);
            attackScreen = new AttackScreenController(gameController);

            gamepadManager = GamepadManager.Instance;

            // Start opens the main menu only when it is not already open, so repeated presses do
            // not stack dialogs.
            gamepadManager.StartButtonDefaultBehaviour = () =>
            {
                if (!MainMenuDialog.IsOpen)
                {
                    GameDialogs.Instance.ShowMainMenuDialog(gameController);
                }
            };

        }
        
        /// <summary>
        /// Safe to call more than once; bottomBarSlot is created lazily from
        /// gameController.Formation and must exist before SetUnsetDragHero runs.
        /// </summary>
        public void Init()
        {
            if (!inited)
            {
                gameController.UserData.EventDispatcher.GameStarted += GameStartEvent;
                inited = true;
            }

            if (bottomBarSlot == null)
            {
                // A standalone slot, not one of the formation's own slots, used to carry a hero
                // that is dragged out of the card bar.
                bottomBarSlot = new FormationSlot(this.gameController.Formation, false);
            }
            
        }

        private void GameStartEvent(UserData userData)
        {
            // Once the Game has started, the formation slots are all setup
            // and we can grab all of the gamepad elements using the formation screen handler
            formationScreen.GenerateElements();

            // We also want to start in card mode by default
            SwitchMode(ScreenMode.Card);
        }
        #endregion

        #region Dragging
        /// <summary>
        /// The slot whose hero is being dragged; null when no drag is active, and both input
        /// handlers test it before their normal mappings.
        /// </summary>
        private FormationSlot currentDragSlot = null;
        public FormationSlot CurrentDragSlot
        {
            get { return currentDragSlot; }
        }

        private FormationSlot bottomBarSlot = null;
        #endregion

        #region Screen Controllers
        /// <summary>
        /// Formation and Attack navigate formation slot elements, Card navigates the bottom bar
        /// card display, CardTop the card panel's top panel; None is only the starting value.
        /// </summary>
        public enum ScreenMode
        {
            None,

            Formation,
            Attack,

            Card,
            CardTop,
        }
        private ScreenMode activeMode = ScreenMode.None;
        public ScreenMode ActiveMode
        {
            get
            {
                return activeMode;
            }
        }

        /// <summary>
        /// Steps run in order: clean up the old mode, record the new one, refresh the owner, then
        /// restore selection and highlights. refresh is false when called from
        /// GetAllGamepadElements, which is itself answering the manager's element request.
        /// </summary>
        private void SwitchMode(ScreenMode newMode, bool refresh = true)
        {
            if (newMode == ScreenMode.None)
            {
                SwitchMode(ScreenMode.Card);
            }
            
            // Clean up
            if (activeMode == ScreenMode.Formation &&  gamepadManager.HasSelectedElement())
            {
                // Remember the last formation slot if we were in formation
                GamepadFormationSlot slot = gamepadManager.SelectedElement as GamepadFormationSlot;
                if (slot != null)
                {
                    lastSelectedSlotID = slot.ParentObject.SlotID;
                }
            }
            // Card mode highlights the formation slot of the hero shown in the card panel on entry
            // (end of this method), so leaving it removes that highlight.
            if (activeMode == ScreenMode.Card)
            {
                GamepadFormationSlot slot = formationScreen.GetHeroGamepadSlot(uiController.BottomBar.CardPanel.Hero);
                if (slot != null)
                {
                    slot.OnGamepadSelectionChanged(false);
                }
            }
            // For the formation controller, Clear marks it inactive and returns every slot element
            // to its pool.
            if (activeMode == ScreenMode.Attack)
            {
                activeScreenController.Clear();
            }

            // Swap the screen controller
            activeMode = newMode;
            // Every mode uses the formation controller; activeMode alone distinguishes them.
            activeScreenController = formationScreen;

            if (refresh)
            {
                // activeMode is already set here so that GetAllGamepadElements and
                // GetDefaultGamepadElement answer for the new mode when the manager re-queries
                // them.
                gamepadManager.RefreshOwner();
            }

            // Restore from the new mode
            GamepadFormationSlot selectedSlot = null;
            // Finds the element for the remembered slot: leaving Formation with slot 3 selected
            // stores 3, and returning reselects the element whose slot has SlotID 3. If several
            // matched, the last one would be chosen.
            if (activeMode == ScreenMode.Formation && lastSelectedSlotID != -1)
            {
                foreach(IGamepadElement element in formationScreen.ActiveElements)
                {
                    GamepadFormationSlot slot = element as GamepadFormationSlot;
                    if (slot != null && slot.ParentObject.SlotID == lastSelectedSlotID)
                    {
                        selectedSlot = slot;
                    }
                }
            }
            if (selectedSlot != null)
            {
                gamepadManager.SelectElement(selectedSlot);
            }

            // Any open selector wheel is closed on a mode change, whichever type it is.
            if (gamepadManager.IsSelectorWheelActive)
            {
                RemoveWheel(activeWheel);
            }

            if (GameSettings.IsConsole)
            {
                uiController.BottomBar.ModeChanged(activeMode);
            }

            // The card panel always learns the new mode, while the bottom bar is told only when
            // running on console.
            uiController.BottomBar.CardPanel.ChangeMode(newMode);
            if (activeMode == ScreenMode.Card)
            {
                GamepadFormationSlot slot = formationScreen.GetHeroGamepadSlot(uiController.BottomBar.CardPanel.Hero);
                if (slot != null)
                {
                    slot.OnGamepadSelectionChanged(true);
                }
            }
        }

        /// <summary>
        /// Passing null ends the drag state. A non-null slot with a DragClip gets its clip added to
        /// UILayer and placed 20 pixels above the slot's global target location. The changed event
        /// fires in both cases, including with null.
        /// </summary>
        public void SetDragHero(FormationSlot slot)
        {
            Debug.Log($"Setting the drag hero to slot {slot}");
            currentDragSlot = slot;
            if (currentDragSlot != null && currentDragSlot.DragClip != null)
            {
                CurrentDragSlot.ConsoleDragInitiated();
                UILayer.addChild(currentDragSlot.DragClip);

                VectorD tloc = slot.GetTargetLocationGlobal();
                currentDragSlot.DragClip.X = (float)tloc.x;
                currentDragSlot.DragClip.Y = (float)tloc.y - 20;
            }

            gameController.ActiveCampaignData.EventDispatcher.FireConsoleDragHeroChanged(slot);
        } 
        
        /// <summary>
        /// Does nothing without an active drag; otherwise the drag is moved over the target slot
        /// and the clip is repositioned with the same 20 pixel upward offset as SetDragHero.
        /// </summary>
        public void SetDragFormationSlot(FormationSlot slot)
        {
            if (currentDragSlot != null)
            {
                CurrentDragSlot.ConsoleMoveDrag(slot);

                VectorD tloc = slot.GetTargetLocationGlobal();
                currentDragSlot.DragClip.X = (float)tloc.x;
                currentDragSlot.DragClip.Y = (float)tloc.y - 20;
            }
        }

        /// <summary>
        /// Ends the drag on the slot, detaches its clip, then SetDragHero(null) clears the state
        /// and fires the changed event with null before returning to Card mode.
        /// </summary>
        public void StopDragHero()
        {
            CurrentDragSlot.ConsoleStopDragging();
            if (currentDragSlot != null && currentDragSlot.DragClip != null)
            {
                currentDragSlot.DragClip.RemoveFromParent();
            }
            SetDragHero(null);
            SwitchMode(ScreenMode.Card);
        }

        /// <summary>
        /// Reinitialises bottomBarSlot with a def whose SlotID is -1 to mark it as outside the
        /// formation, loads the hero into it, and for a non-null hero starts a drag hovering over
        /// the given slot. Requires Init to have created bottomBarSlot.
        /// </summary>
        public void SetUnsetDragHero(Hero hero, FormationSlot slot)
        {
            //Create a slot denoting no slot
            FormationSlotDef fakeDef = new FormationSlotDef(null);
            fakeDef.SlotID = -1;
            bottomBarSlot.InitFormation(fakeDef);
            bottomBarSlot.Init(hero);

            if (hero != null)
            {
                SetDragHero(bottomBarSlot);
                SetDragFormationSlot(slot);
            }
        }
        #endregion

        #region Access 
        /// <summary>
        /// Active Screen Controller
        /// </summary>
        public ConsoleScreenController ConsoleScreenController
        {
            get
            {
                return activeScreenController;
            }
        }
        #endregion

        #region GamepadOwnership
        /// <summary>
        /// With secondsBeforeAreaChange at 1, holding the stick for 60 frames of 1/60 s brings
        /// areaChangeSecsHeld to 1 and ChangeArea runs on that frame.
        /// </summary>
        public override void Update(float timeElapsed)
        {
            if (activeScreenController != null)
                activeScreenController.Update(timeElapsed);

            base.Update(timeElapsed);

            if (isWaitingForAreaChange)
            {
                areaChangeSecsHeld += timeElapsed;
                if (areaChangeSecsHeld >= secondsBeforeAreaChange)
                {
                    ChangeArea();
                }
            }
        }

        /// <summary>
        /// If no controller has been set yet, Card mode is chosen without a refresh. Card and
        /// CardTop delegate to their panels; other modes rebuild the formation elements on every
        /// call, because GenerateElements clears and re-adds them.
        /// </summary>
        public IGamepadElement[] GetAllGamepadElements()
        {
            if (activeScreenController == null)
            {
                SwitchMode(ScreenMode.Card, false);
            }

            if (activeMode == ScreenMode.Card)
            {
                return uiController.BottomBar.CardPanel.CardDisplay.GetAllGamepadElements();
            }
            if (activeMode == ScreenMode.CardTop)
            {
                return uiController.BottomBar.CardPanel.TopPanel.GetAllGamepadElements();
            }
            
            return activeScreenController.GenerateElements().ToArray();
        }

        /// <summary>
        /// Formation and Attack supply no default here; SwitchMode selects the remembered slot
        /// directly instead.
        /// </summary>
        public IGamepadElement GetDefaultGamepadElement()
        {
            if (activeMode == ScreenMode.Card)
            {
                return uiController.BottomBar.CardPanel.CardDisplay.GetDefaultGamepadElement();
            }
            if (activeMode == ScreenMode.CardTop)
            {
                return uiController.BottomBar.CardPanel.TopPanel.GetDefaultGamepadElement();
            }
            return null;
        }

        /// <summary>
        /// Input is taken in priority order: an open wheel takes every button, then an active drag,
        /// then a lifted card, then the normal Down and Hold mappings.
        /// </summary>
        public bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
        {
            if (activeWheel != WheelType.None)
            {
                WheelButtonHandling(button, mode);
                return true;
            }

            if (CurrentDragSlot != null)
            {
                if (button == GamepadButton.Y)
                {
                    // During a drag only Y does anything: OnDragged receives a fixed point at x 20
                    // and the screen height, then the drag is stopped.
                    Vector2 position = new Vector2(20, GameSettings.ScreenHeight);
                    if (currentDragSlot.OnDragged != null)
                    {
                        currentDragSlot.OnDragged(currentDragSlot, position, true);
                    }

                    this.StopDragHero();

                    SwitchMode(ScreenMode.Card);
                    return true;
                }
                return false;
            }

            // While a card is lifted every button is consumed; only B on Down drops the card and
            // reselects the remembered element.
            if (selectedCard)
            {
                if (mode == GamepadButtonMode.Down)
                {
                    if (button == GamepadButton.B)
                    {
                        if (selectedCard)
                        {
                            uiController.BottomBar.CardPanel.CardDisplay.Drag(false);
                            selectedCard = false;
                            GamepadManager.Instance.SelectElement(rememberedElement);
                        }
                    }
                }
                return true;
            }

            if (mode == GamepadButtonMode.Down)
            {
                switch (button)
                {
                    case GamepadButton.LeftBump:
                    case GamepadButton.RightBump:
                        break;
                    case GamepadButton.DPadUp:
                    case GamepadButton.DPadDown:
                        // DPadDown steps the level-up amount by -1 and DPadUp by +1.
                        uiController.BottomBar.ConsoleCycleLevelUpAmount(button == GamepadButton.DPadDown ? -1 : 1);
                        break;
                    case GamepadButton.DPadLeft:
                    case GamepadButton.DPadRight:
                        DPadDialogHotkey(button);
                        break;
                    case GamepadButton.A:
                        // A on a hero card in Card mode: a benched hero with level above 0 is
                        // lifted into place; a hero already in the formation switches to Formation
                        // mode, selects its slot and starts dragging from that slot. A benched
                        // level 0 hero falls through to break.
                        if (activeMode == ScreenMode.Card)
                        {
                            ConsoleCard card = uiController.BottomBar.CardPanel.CardDisplay.SelectedCard;
                            if (card is ConsoleHeroCard)
                            {
                                Hero hero = (GamepadManager.Instance.SelectedElement as ConsoleHeroCard).Hero;
                                if (hero.Benched && hero.Level > 0)
                                {
                                    // Lock and move the card into place
                                    rememberedElement = GamepadManager.Instance.SelectedElement;
                                    uiController.BottomBar.CardPanel.CardDisplay.Drag(true);
                                    selectedCard = true;
                                    return true;
                                }
                                else if (!hero.Benched)
                                {
                                    SwitchMode(ScreenMode.Formation);
                                    formationScreen.SelectHero(hero);
                                    SetDragHero(hero.Slot);
                                    return true;
                                }
                            }

                        }

                        break;
                    case GamepadButton.B:
                        // B clicks the front monster returned by GetFrontMonster, if any, and
                        // activates all active goobers either way.
                        var monster = gameController.Area.GetFrontMonster(true, true, false, false, false, true, true);
                        if (monster != null)
                        {
                            gameController.Area.MonsterClicked(monster);
                        }
                        gameController.GooberManager.ActivateAllActiveGoobers();
                        break;
                    case GamepadButton.X:
                        // In Attack mode at least one click level is bought, so a LevelUpAmount of
                        // 0 still buys 1; in Card mode the selected card is levelled instead.
                        int buyLevels = uiController.BottomBar.LevelUpAmount;
                        if (activeMode == ScreenMode.Attack)
                        {
                            buyLevels = Math.Max(1, buyLevels);
                            gameController.ActiveCampaignData.BuyClickLevels(buyLevels);
                        }
                        else if (activeMode == ScreenMode.Card)
                        {
                            uiController.BottomBar.CardPanel.CardDisplay.LevelUp();
                        }

                        break;
                    case GamepadButton.Select:
                        GameDialogs.Instance.ShowConsoleModalMenuDialog(gameController, ConsoleModalMenuDialog.Mode.Inventory);

                        break;
                }
            }
            else if (mode == GamepadButtonMode.Hold)
            {
                switch (button)
                {
                    case GamepadButton.LeftBump:
                        break;
                    case GamepadButton.LeftTrigger:
                        break;
                    case GamepadButton.RightTrigger:
                        // Holding the right trigger opens the menu wheel; releasing it closes the
                        // wheel in WheelButtonHandling.
                        ActivateWheel(menuWheelHandler, WheelType.Menu);
                        break;
                }
            }

            return false;
        }
        /// <summary>
        /// An unset hotkey (0 or below) is replaced with a default, 10 for left and 5 for right,
        /// and stored in UserOptions before the dialog with that ID is opened.
        /// </summary>
        private void DPadDialogHotkey(GamepadButton button)
        {
            bool isLeft = button == GamepadButton.DPadLeft;
            if (isLeft && UserOptions.LeftDPadHotkey <= 0)
            {
                UserOptions.LeftDPadHotkey = 10;
            }
            if (!isLeft && UserOptions.RightDPadHotkey <= 0)
            {
                UserOptions.RightDPadHotkey = 5;
            }
            int menuID = isLeft ? UserOptions.LeftDPadHotkey : UserOptions.RightDPadHotkey;
            menuWheelHandler.TryOpenDialog(menuID);
        }

        /// <summary>
        /// An open wheel is steered by the axis and any pending area change is cancelled with a
        /// zero vector; a lifted card is placed by the left stick; otherwise the right stick drives
        /// area changes and a left stick release drives navigation.
        /// </summary>
        public bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            if (activeWheel != WheelType.None)
            {
                WheelAxisHandling(axis, mode, vector);
                CheckContinueAreaChange(Vector2.zero);
                return true;
            }

            if (selectedCard)
            {
                switch (axis)
                {
                    default:
                        break;
                    case GamepadAxis.LeftStick:
                        // Puts the lifted card back, enters Formation mode (which reselects the
                        // remembered slot), uses the slot now selected as the drop target and
                        // starts dragging the card's hero there through bottomBarSlot.
                        selectedCard = false;
                        Hero dragHero = uiController.BottomBar.CardPanel.Hero;
                        uiController.BottomBar.CardPanel.CardDisplay.Drag(false);
                        SwitchMode(ScreenMode.Formation);
                        FormationSlot selectedSlot = (GamepadManager.Instance.SelectedElement as GamepadFormationSlot).ParentObject;
                        SetUnsetDragHero(dragHero, selectedSlot);
                        GamepadManager.Instance.SelectElement(rememberedElement);
                        break;
                }
                return true;
            }

            switch (axis)
            {
                case GamepadAxis.RightStick:
                    // Sustain starts the timer on the first push and afterwards only checks that
                    // the push still points the same way; an ongoing transition or a Release
                    // cancels the pending change.
                    if (mode == GamepadAxisMode.Sustain)
                    {
                        if (gameController.Transistioning)
                        {
                            CheckContinueAreaChange(Vector2.zero);
                            break;
                        }

                        if (!isWaitingForAreaChange)
                        {
                            StartAreaChange(vector);
                        }
                        else
                        {
                            CheckContinueAreaChange(vector);
                        }
                    }
                    else if (mode == GamepadAxisMode.Release)
                    {
                        CheckContinueAreaChange(Vector2.zero);
                    }
                    break;
                case GamepadAxis.LeftStick:
                    if (CurrentDragSlot == null)
                    {
                        AxisDirection dir = GamepadUtils.GetDirectionFromVector(vector);
                        if (mode == GamepadAxisMode.Release)
                        {
                            // Down outside Card mode first tries a normal move; if the selection
                            // did not change, the move was at the bottom edge and the screen drops
                            // into Card mode.
                            if (dir == AxisDirection.Down && activeMode != ScreenMode.Card)
                            {
                                IGamepadElement current = GamepadManager.Instance.SelectedElement;
                                GamepadManager.Instance.Moved(vector);
                                if (current == GamepadManager.Instance.SelectedElement)
                                {
                                    SwitchMode(ScreenMode.Card);
                                }
                                return true;
                            }
                            // Entering CardTop uses GetHardDirectionFromVector rather than the
                            // direction computed above.
                            if (GamepadUtils.GetHardDirectionFromVector(vector) == AxisDirection.Up && activeMode == ScreenMode.Card)
                            {
                                SwitchMode(ScreenMode.CardTop);
                                return true;
                            }
                            if (activeMode == ScreenMode.Card)
                            {
                                // Left maps to -1, Right to 1, and any other direction to 0.
                                int dirVal = 0;
                                if (dir == AxisDirection.Left)
                                {
                                    dirVal = -1;
                                }
                                else if (dir == AxisDirection.Right)
                                {
                                    dirVal = 1;
                                }
                                // When the shift lands on a card, the old hero's slot highlight is
                                // removed, the card is selected, the bottom bar hero is updated
                                // (null for non-hero cards) and the new hero's slot is
                                // highlighted. The stick is consumed even if no card was found.
                                ConsoleCard shiftedCard = uiController.BottomBar.CardPanel.CardDisplay.ShiftCard(dirVal);
                                if (shiftedCard != null)
                                {
                                    GamepadFormationSlot slot = formationScreen.GetHeroGamepadSlot(uiController.BottomBar.CardPanel.Hero);
                                    if (slot != null)
                                    {
                                        slot.OnGamepadSelectionChanged(false);
                                    }
                                    GamepadManager.Instance.SelectElement(shiftedCard);
                                    if (shiftedCard is ConsoleHeroCard)
                                    {
                                        ConsoleHeroCard heroCard = (ConsoleHeroCard)shiftedCard;
                                        uiController.BottomBar.HeroSelected(heroCard.Hero);

                                        GamepadFormationSlot newHeroSlot = formationScreen.GetHeroGamepadSlot(heroCard.Hero);
                                        if (newHeroSlot != null)
                                        {
                                            newHeroSlot.OnGamepadSelectionChanged(true);
                                        }
                                    }
                                    else
                                    {
                                        uiController.BottomBar.HeroSelected(null);
                                    }
                                    uiController.BottomBar.CardPanel.CardDisplay.OnGamepadSelectionChanged(true);
                                }
                                return true;
                            }
                            if (activeMode == ScreenMode.CardTop)
                            {
                                int dirVal = 0;
                                if (dir == AxisDirection.Left)
                                {
                                    dirVal = -1;
                                }
                                else if (dir == AxisDirection.Right)
                                {
                                    dirVal = 1;
                                }
                                // The top panel shifts by the same -1, 0 or +1 step as the card
                                // display.
                                uiController.BottomBar.CardPanel.TopPanel.ShiftItem(dirVal);
                                return true;
                            }
                        }
                    }
                    break;
            }

            return false;
        }
        #endregion

        #region Area Changing stuff
        /// <summary>
        /// Direction of the pending area change; NONE means nothing is queued.
        /// </summary>
        private enum AreaDirection
        {
            NEXT,
            PREV,
            NONE
        }

        /// <summary>
        /// Fraction of the hold completed, e.g. 0.5 seconds held over 1 second gives 0.5.
        /// </summary>
        public float AreaChangeProgress
        {
            get { return areaChangeSecsHeld / secondsBeforeAreaChange; }
        }
        /// <summary>
        /// True for NEXT and NONE, false only for PREV.
        /// </summary>
        public bool AreaChangeDirection
        {
            get
            {
                if (waitingToGo == AreaDirection.NEXT)
                {
                    return true;
                }
                else if (waitingToGo == AreaDirection.PREV)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        private float secondsBeforeAreaChange = 1f;
        private float areaChangeSecsHeld = 0;
        private AreaDirection waitingToGo = AreaDirection.NONE;
        /// <summary>
        /// Left is only allowed above level 1 and right only once QuestRemaining is 0 or less; any
        /// other push clears the target and resets the timer.
        /// </summary>
        private void StartAreaChange(Vector2 vector)
        {
            if (vector.x > 0)
            {
                Debug.LogWarning("Quest remaining " + gameController.Area.AreaLevel.QuestRemaining);
            }
            if (vector.x < 0 && gameController.Area.AreaLevel.Level > 1)
            {
                waitingToGo = AreaDirection.PREV;
            }
            else if (vector.x > 0 && gameController.Area.AreaLevel.QuestRemaining <= 0)
            {
                waitingToGo = AreaDirection.NEXT;
            }
            else
            {
                waitingToGo = AreaDirection.NONE;
                areaChangeSecsHeld = 0;
            }

            if (waitingToGo != AreaDirection.NONE)
            {
                isWaitingForAreaChange = true;
            }
        }

        /// <summary>
        /// Cancels once the stick stops pointing toward the target, e.g. NEXT with x at or below 0.
        /// A zero vector clears everything; an opposite push restarts toward the new side with the
        /// timer at 0. With NONE as target nothing happens.
        /// </summary>
        private void CheckContinueAreaChange(Vector2 vector)
        {
            if ((waitingToGo == AreaDirection.NEXT && vector.x <= 0) ||
                (waitingToGo == AreaDirection.PREV && vector.x >= 0))
            {
                isWaitingForAreaChange = false;
                if (vector.x == 0)
                {
                    waitingToGo = AreaDirection.NONE;
                    areaChangeSecsHeld = 0;
                }
                else
                {
                    StartAreaChange(vector);
                    areaChangeSecsHeld = 0;
                }
            }
        }

        /// <summary>
        /// NEXT jumps to the highest available area and switches auto progress on; PREV goes back
        /// one area and switches it off.
        /// </summary>
        private void ChangeArea()
        {
            isWaitingForAreaChange = false;
            switch (waitingToGo)
            {
                case AreaDirection.NEXT:
                    UserOptions.AutoProgressManualToggle(true);
                    gameController.SetActiveAreaByID(gameController.ActiveCampaignData.HighestAvailableAreaLevel, true);
                    break;
                case AreaDirection.PREV:
                    UserOptions.AutoProgressManualToggle(false);
                    gameController.Area.GotoPrevArea(true);
                    break;
            }
        }
        #endregion

        #region Wheel
        /// <summary>
        /// Formation and Ultimate are resolved to the active controller's WheelHandler in
        /// RemoveWheel; Menu uses menuWheelHandler.
        /// </summary>
        public enum WheelType
        {
            None,

            Formation,
            Menu,
            Ultimate,
        }
        private WheelType activeWheel = WheelType.None;
        /// <summary>
        /// Menu wheel: releasing the right trigger closes it, A confirms, and DPad left or right
        /// binds the highlighted wedge's ID to that hotkey unless either side already holds it,
        /// then refreshes the wheel. Formation wheel: releasing the left trigger closes it and A or
        /// Y confirm. Ultimate wheel: releasing the left bumper closes it and resumes the game.
        /// </summary>
        private bool WheelButtonHandling(GamepadButton button, GamepadButtonMode mode)
        {
            switch (activeWheel)
            {
                case WheelType.Menu:
                    if (mode == GamepadButtonMode.Up)
                    {
                        switch (button)
                        {
                            default:
                                break;
                            case GamepadButton.RightTrigger:
                                RemoveWheel(WheelType.Menu);
                                return true;
                        }
                    }
                    else if (mode == GamepadButtonMode.Down)
                    {
                        switch (button)
                        {
                            case GamepadButton.A:
                                gamepadManager.WheelSelectionConfirmed(button);
                                RemoveWheel(WheelType.Menu);
                                return true;
                            case GamepadButton.DPadLeft:
                            case GamepadButton.DPadRight:
                                var selectedWedge = gamepadManager.SelectorWheel.GetSelectedWedgeDetails();
                                if (selectedWedge != null)
                                {
                                    if (UserOptions.LeftDPadHotkey != selectedWedge.Value.ID && UserOptions.RightDPadHotkey != selectedWedge.Value.ID)
                                    {
                                        if (button == GamepadButton.DPadLeft)
                                        {
                                            UserOptions.LeftDPadHotkey = selectedWedge.Value.ID;
                                        }
                                        else
                                        {
                                            UserOptions.RightDPadHotkey = selectedWedge.Value.ID;
                                        }
                                        gamepadManager.RefreshSelectorWheel(menuWheelHandler.GetWheelDetails());
                                    }
                                }
                                return true;
                        }
                    }
                    break;
                case WheelType.Formation:
                    if (mode == GamepadButtonMode.Up)
                    {
                        switch (button)
                        {
                            default:
                                break;
                            case GamepadButton.LeftTrigger:
                                RemoveWheel(WheelType.Menu);
                                return true;
                        }
                    }
                    else if (mode == GamepadButtonMode.Down)
                    {
                        switch (button)
                        {
                            case GamepadButton.A:
                            case GamepadButton.Y:
                                gamepadManager.WheelSelectionConfirmed(button);
                                RemoveWheel(WheelType.Menu);
                                return true;
                        }
                    }
                    break;
                case WheelType.Ultimate:
                    if (mode == GamepadButtonMode.Up)
                    {
                        switch (button)
                        {
                            default:
                                break;
                            case GamepadButton.LeftBump:
                                RemoveWheel(WheelType.Menu);
                                gameController.Resume(false);
                                return true;
                        }
                    }
                    else if (mode == GamepadButtonMode.Down)
                    {
                        switch (button)
                        {
                            case GamepadButton.A:
                                gamepadManager.WheelSelectionConfirmed(button);
                                RemoveWheel(WheelType.Menu);
                                return true;
                        }
                    }
                    break;
            }
            return false;
        }


        /// <summary>
        /// Opens the wheel only when the handler returns details, centred on screen with the
        /// handler's tint, radius and thickness, and records it as active; otherwise nothing
        /// changes and false is returned.
        /// </summary>
        private bool ActivateWheel(WheelHandler wheel, WheelType type)
        {
            var details = wheel.GetWheelDetails();
            if (details != null)
            {
                Vector2 middle = GamepadUtils.GetScreenCenter(GameSettings.ScreenWidth, GameSettings.ScreenHeight);

                gamepadManager.SelectorWheel.WedgeColor = wheel.WheelWedgeTint;

                gamepadManager.AddSelectorWheel(middle, details, wheel.WheelRadius, wheel.WheelThickness);
                wheel.Active = true;
                activeWheel = type;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Picks the handler matching the type, marks it inactive, removes the wheel from the
        /// manager and clears activeWheel.
        /// </summary>
        private void RemoveWheel(WheelType type)
        {
            bool isActiveType = type == WheelType.Formation || type == WheelType.Ultimate;
            var wheel = isActiveType ? activeScreenController.WheelHandler : menuWheelHandler;
            wheel.Active = false;
            gamepadManager.RemoveSelectorWheel();
            activeWheel = WheelType.None;
        }

        /// <summary>
        /// Only the left stick steers the wheel, and only while the manager reports a wheel active.
        /// </summary>
        private bool WheelAxisHandling(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            switch (axis)
            {
                case GamepadAxis.LeftStick:
                    if (gamepadManager.IsSelectorWheelActive)
                    {
                        gamepadManager.WheelSelectionChanged(vector);
                        return true;
                    }
                    break;
            }
            return false;
        }
        #endregion
    }
}
