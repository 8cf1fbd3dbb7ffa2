/*
 * Draws the inventory button on the bottom bar. It can also show a familiars button beside it,
 * with a red badge counting unassigned familiars, and a familiar hide slot above it. The
 * constructor wires clicks, hover tooltips and press-and-drag. Init reaches the game screen's UI
 * controller, which the constructor does not use. Init may hide the whole control for new players
 * until area 5 or a chest update, then refreshes the badge, creates the hide slot once and
 * subscribes to familiar assignment changes. Pressing the familiars button and moving more than 10
 * pixels vertically starts dragging an unassigned familiar instead of clicking.
 */
using System.Linq;
using UnityEngine;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.Dialogs.HeroDialog;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen.Familiars;
using CrusadersGame.User;
using UnityGameEngine.Core;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class InventoryButton : Drawable
    {
        private CrusadersGameController gameController;
        private FamiliarSlot hideSlot;
        /// <summary>
        /// Mouse Y at press time; MouseMoveDragCheck measures the drag threshold against it.
        /// </summary>
        private float dragStartY;
        /// <summary>
        /// Controls whether the familiars button is displayed, whether the badge updates and
        /// whether Layout sizes the bar for two buttons or one.
        /// </summary>
        private bool showFamiliarButton;

        private BottomBarTopPiece background = new BottomBarTopPiece();

        DrawableButton button = new DrawableButton("UI_Inventory_ItemBox", string.Empty);
        UniformScaledGraphic buttonIcon = new UniformScaledGraphic(30, 30);

        DrawableButton familiarsButton = new DrawableButton("UI_Inventory_ItemBox", string.Empty);
        UniformScaledGraphic familiarsButtonIcon = new UniformScaledGraphic(30, 30);
        private Drawable unassignedCount = new Drawable();
        private Drawable unassingedCountText = new Drawable();

        private ToolTipData data = new ToolTipData(null);
        private ColoredGameToolTip tooltip = new ColoredGameToolTip();

        /// <summary>
        /// Layout stores its last arguments here so showing or hiding the familiars button can
        /// re-run it. The constructor's Layout(-1, -1) sets both to -1.
        /// </summary>
        int lastWidth = 100;
        int lastHeight = 50;

        public InventoryButton(CrusadersGameController gameController)
        {
            this.gameController = gameController;
            button.OnClick = OnClick;
            button.background.Events.MouseEnter += Background_MouseEnter;
            button.background.Events.MouseExit += Background_MouseExit;

            buttonIcon.SetGraphicByName("Icon_InventoryBag2", 1);
            buttonIcon.MouseEnabled = false;
            background.MouseEnabled = false;

            addChild(background);
            addChild(button);
            addChild(buttonIcon);

            // The badge is an 8 × 14 red box holding the centred count text.
            unassignedCount.GetSprite().SetAsBox(8, 14, Color.red, Color.red);
            unassignedCount.addChild(unassingedCountText);
            unassingedCountText.TextAreaWidth = 8f;
            unassingedCountText.SetText("0", "Verdana9", "center");

            unassingedCountText.MouseEnabled = false;
            unassignedCount.MouseEnabled = false;

            familiarsButton.OnClick += ShowFamiliars;
            familiarsButton.background.Events.MouseDown += FamiliarsButtonMouseDown;
            familiarsButton.background.Events.MouseUp += FamiliarsButtonMouseUp;
            familiarsButton.background.Events.MouseEnter += ShowFamiliarToolTip;
            familiarsButton.background.Events.MouseExit += HideFamiliarToolTip;

            familiarsButtonIcon.SetGraphicByName("Icon_Familiar", 1);
            familiarsButtonIcon.MouseEnabled = false;

            // The familiars button is shown from the start only once the "familiars" tutorial
            // state is completed; otherwise ShowFamiliarButton adds it later.
            if (CrusadersGame.User.UserData.Instance.CompletedProtipTutorialStates.Contains("familiars"))
                ShowFamiliarButton();

            Layout(-1, -1);
        }

        public DrawableButton FamiliarButton
        {
            get { return familiarsButton; }
        }

        public DrawableButton Button
        {
            get { return button; }
        }

        public FamiliarSlot HideFamiliarSlot
        {
            get { return hideSlot; }
        }

        void FamiliarAssignmentChangedEvent(ActiveCampaignData e, FamiliarDef data)
        {
            UpdateFamiliarsCount();
        }

        private void FamiliarsButtonMouseUp(Drawable e)
        {
            // Releasing before the threshold just stops watching mouse movement, and the click
            // goes to ShowFamiliars.
            MouseUpdater.Instance.MouseMove -= MouseMoveDragCheck;
        }

        private void FamiliarsButtonMouseDown(Drawable e)
        {
            // While the button is held, every global mouse move is checked against the drag
            // threshold.
            MouseUpdater.Instance.MouseMove += MouseMoveDragCheck;
            dragStartY = UnityGameEngine.Core.MouseUpdater.MousePos.y;
        }

        private void MouseMoveDragCheck(Vector2 e)
        {
            // The handler unsubscribes before starting the drag, so one press starts at most one
            // drag. With no unassigned familiar, nothing starts.
            if (System.Math.Abs(e.y - dragStartY) > 10)
            {
                MouseUpdater.Instance.MouseMove -= MouseMoveDragCheck;
                Defs.FamiliarDef famDef = gameController.UserData.FamiliarHandler.GetUnassignedFamiliar();
                if(famDef != null)
                    gameController.GameScreen.UIController.FamiliarDisplay.BeginDrag(famDef);
            }
        }

        // unassigned familliar count
        public void UpdateFamiliarsCount()
        {
            // No badge updates happen while the familiars button is hidden.
            if(!showFamiliarButton)
                return;

            int unassignedFamCount = gameController.UserData.FamiliarHandler.UnaassignedCount;

            // The badge is attached only for a positive count, but its text is refreshed either
            // way.
            if (unassignedFamCount > 0)
            {
                addChild(unassignedCount);
            }
            else
            {
                removeChild(unassignedCount);
            }

            unassingedCountText.SetText(unassignedFamCount + "", "Verdana9", "center");
        }

        private void ShowFamiliars()
        {
            gameController.GameScreen.UIController.ShowFamiliarPopup();
        }

        public void Init()
        {
            CheckIfShouldHide();

            UpdateFamiliarsCount();

            // The hide slot is created once; later Init calls keep the existing one. Layout runs
            // so the new slot gets its position.
            if (hideSlot==null)
            {
                hideSlot = new FamiliarSlot(gameController.GameScreen.UIController.FamiliarDisplay);
                hideSlot.SetAsHideSlot();
                addChild(hideSlot);
                Layout(-1,-1);
            }

            // Removing before adding keeps repeated Init calls from subscribing the badge refresh
            // more than once.
            gameController.ActiveCampaignData.EventDispatcher.FamiliarAssignmentChanged -= FamiliarAssignmentChangedEvent;
            gameController.ActiveCampaignData.EventDispatcher.FamiliarAssignmentChanged += FamiliarAssignmentChangedEvent;
        }

        /// <summary>
        /// Hides the control and blocks mouse input only while the player has completed no area of
        /// level 5 or more, opened no chests and holds none. It then waits for area completions and
        /// chest updates to reveal it.
        /// </summary>
        private void CheckIfShouldHide()
        {
            if (gameController.UserData.StatHandler.HighestAreaCompletedEver < 5 &&
                gameController.UserData.StatHandler.TreasureChestsOpened == 0 &&
                gameController.UserData.ChestHandler.AllChestCounts.Count() == 0)
            {
                Alpha = 0;
                MouseEnabled = false;
                MouseChildren = false;

                gameController.ActiveCampaignData.EventDispatcher.AreaCompleted -= EventDispatcher_AreaCompleted;
                gameController.ActiveCampaignData.EventDispatcher.AreaCompleted += EventDispatcher_AreaCompleted;

                gameController.UserData.EventDispatcher.ChestsUpdated -= ChestsUpdated;
                gameController.UserData.EventDispatcher.ChestsUpdated += ChestsUpdated;
            }
        }

        /// <summary>
        /// Any chest update reveals the control and unsubscribes both reveal handlers, so the
        /// reveal happens once.
        /// </summary>
        private void ChestsUpdated(UserData e, int chestTypeId)
        {
            Alpha = 1;
            MouseEnabled = true;
            MouseChildren = true;

            gameController.ActiveCampaignData.EventDispatcher.AreaCompleted -= EventDispatcher_AreaCompleted;
            gameController.UserData.EventDispatcher.ChestsUpdated -= ChestsUpdated;
        }

        private void EventDispatcher_AreaCompleted(ActiveCampaignData e, AreaLevel data)
        {
            // Completing an area of level 5 or higher reveals the control; lower areas leave it
            // hidden and subscribed.
            if (data.Level >= 5)
            {
                Alpha = 1;
                MouseEnabled = true;
                MouseChildren = true;

                gameController.ActiveCampaignData.EventDispatcher.AreaCompleted -= EventDispatcher_AreaCompleted;
                gameController.UserData.EventDispatcher.ChestsUpdated -= ChestsUpdated;
            }
        }

        private void Background_MouseExit(Drawable e)
        {
            tooltip.Hide();
        }

        private void Background_MouseEnter(Drawable e)
        {
            // Both buttons share one tooltip and data object, rebuilt on each hover. It appears
            // above the bar, centred on the hovered icon, at the background's top edge.
            data.BuildFromDescription("Inventory", null, null);

            tooltip.Init(data, null, true);

            tooltip.SetArrow(true, "ToolTip_AboveArrow");
            tooltip.Show(DialogManager.Instance.GetUILayer(), buttonIcon.ScreenX + buttonIcon.MaxWidth / 2, background.ScreenY, ColoredGameToolTip.Position.Above);
        }

        private void HideFamiliarToolTip(Drawable e)
        {
            tooltip.Hide();
        }

        private void ShowFamiliarToolTip(Drawable e)
        {
            data.BuildFromDescription("Familiars", null, null);

            tooltip.Init(data, null, true);

            tooltip.SetArrow(true, "ToolTip_AboveArrow");
            tooltip.Show(DialogManager.Instance.GetUILayer(), familiarsButtonIcon.ScreenX + familiarsButtonIcon.MaxWidth / 2, background.ScreenY, ColoredGameToolTip.Position.Above);
        }

        public void ShowFamiliarButton()
        {
            // Repeated calls do nothing, so the button is added as a child only once.
            if (showFamiliarButton)
                return;

            showFamiliarButton = true;

            ShowFamiliarButtonInternal(true);
        }

        void ShowFamiliarButtonInternal(bool layout)
        {
            addChild(familiarsButton);
            addChild(familiarsButtonIcon);

            // Re-lays out with the last size so the bar widens to fit the extra button.
            if (layout)
                Layout(lastWidth, lastHeight);
        }

        public void HideFamiliarButton()
        {
            // Repeated calls do nothing when the button is already hidden.
            if (!showFamiliarButton)
                return;

            showFamiliarButton = false;

            HideFamiliarButtonInternal(true);
        }

        void HideFamiliarButtonInternal(bool layout)
        {
            removeChild(familiarsButton);
            removeChild(familiarsButtonIcon);

            if (layout)
                Layout(lastWidth, lastHeight);
        }

        /// <summary>
        /// The width and height arguments are only remembered; the sizes come from the button
        /// width. For example, button width 40 with two buttons gives a background (43 × 2) + 33 =
        /// 119 wide and 35 high, with the familiars button at X 59.
        /// </summary>
        public void Layout(int width, int height)
        {
            lastWidth = width;
            lastHeight = height;

            int count = showFamiliarButton ? 2 : 1;
            int pad = 3;

            background.Layout((int)(((button.Width + pad) * count) + 33), 35);

            button.X = 16f;
            button.Y = -8f;

            buttonIcon.X = button.X + (button.Width - buttonIcon.MaxWidth) / 2;
            // Icons are centred on their buttons and raised by 1 pixel.
            buttonIcon.Y = button.Y + (button.Height - buttonIcon.MaxHeight) / 2 - 1;

            familiarsButton.X = button.X + button.Width + pad;
            familiarsButton.Y = button.Y;

            familiarsButtonIcon.X = familiarsButton.X + (familiarsButton.Width - familiarsButtonIcon.MaxWidth) / 2;
            familiarsButtonIcon.Y = familiarsButton.Y + (familiarsButton.Height - familiarsButtonIcon.MaxHeight) / 2 - 1;

            // The badge sits 22 pixels right of and below the familiars button's corner.
            unassignedCount.X = familiarsButton.X + 22;
            unassignedCount.Y = familiarsButton.Y + 22;

            if (hideSlot != null)
            {
                // The hide slot is placed 16 left of and 48 above the familiars button position,
                // even while that button is hidden.
                hideSlot.X = familiarsButton.X - 16;
                hideSlot.Y = familiarsButton.Y - 48;
            }
        }

        private void OnClick()
        {
            // Opening the inventory also fires the tutorial's open-inventory event.
            GameDialogs.Instance.ShowInventoryDialog(gameController);

            gameController.TutorialEvents.FireOpenInventory();
        }
    }
}
