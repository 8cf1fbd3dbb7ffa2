/*
 * Lets the player pick one specialization upgrade for a hero. Show sorts the choices by ID, hands
 * them to a SpecializationPanel together with ItemSelected, sizes the dialog to the panel and
 * opens it. A pick goes through ItemSelected, which forwards it at most once and then hides the
 * dialog. The waiting flag blocks further picks, and on console it also ignores picks during the
 * first 0.75 seconds. Bumpers and the left stick move the panel's selection, and the gamepad
 * elements come from the panel.
 */
using System;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;
using CrusadersGame.GameScreen;
using CrusadersGame.Defs;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.GamePad;
using UnityGameEngine;

namespace CrusadersGame.Dialogs.Specialization
{
    public class SpecializationDialog : Dialog
    {
        private GenericDialogBackground mainBG;
        private Drawable gradient = new Drawable("RedGradient");
        private Drawable heroIcon = new Drawable();
        private DropShadowText descText = new DropShadowText();

        /// <summary>
        /// The gradient's size is captured before any scaling. Layout computes its scale against
        /// these values; the extra 4 pixels make it stretch slightly less.
        /// </summary>
        private readonly float GradientOriginalWidth;
        private readonly float GradientOriginalHeight;
        /// <summary>
        /// Starts at 200 only for building the background. Show replaces it with the panel width
        /// plus 40.
        /// </summary>
        private int CurrentWidth = 200;
        private readonly int FixedHeight = 530;
        /// <summary>
        /// While true, ItemSelected ignores selections. It is set after a pick and during the
        /// console activation delay.
        /// </summary>
        private bool waiting;

        private CrusadersGameController gameController;

        protected SimpleTimer activategamepadTiemr = new SimpleTimer();

        private HeroDef heroDef;
        private Action<UpgradeDef> itemSelectedCallback;
        private bool itemSelected;

        private SpecializationPanel panel = new SpecializationPanel();

        public SpecializationDialog(Drawable parentClip) : base(parentClip)
        {
            // The title box is taken off the background and added back after the gradient and hero
            // icon, so it is layered above them.
            mainBG = new GenericDialogBackground("Specialization", CurrentWidth, FixedHeight, () => Hide());
            Drawable titleBox = mainBG.TitleBox;
            titleBox.RemoveFromParent();

            GradientOriginalWidth = gradient.Width;
            GradientOriginalHeight = gradient.Height + 4;

            heroIcon.ScaleX = heroIcon.ScaleY = 1.6f;

            addChild(mainBG);
            addChild(gradient);
            addChild(heroIcon);
            addChild(titleBox);
            addChild(descText);
            addChild(panel);

            if(GameSettings.IsConsole)
            {
                ConsoleButtonData[] buttonData = new ConsoleButtonData[]{
                    GetCMBData(GamepadButton.A, "$Select Specialization", "Tiamat22")
                };
                SetBottomContextMenu(buttonData);
                addChild(bottomContextMenu);
            }
        }

        public HeroDef HeroDef { get { return heroDef; } }
        
        /// <summary>
        /// On console the delay starts before the empty check, so waiting is set even when Show
        /// returns early. An empty list only logs a warning and returns, leaving the previous
        /// callback and controller in place.
        /// </summary>
        public void Show(List<UpgradeDef> choices, Action<UpgradeDef> itemSelected, CrusadersGameController gameController)
        {
            waiting = false;
            this.itemSelected = false;
            if (GameSettings.IsConsole)
                DelayOwnerActivation();
            if (choices.Count == 0)
            {
                UnityEngine.Debug.LogWarning("No specializations available for selection!");
                return;
            }

            this.itemSelectedCallback = itemSelected;
            this.gameController = gameController;

            // The hero is read from the first choice as it was passed in, before the list is
            // sorted.
            heroDef = CrusadersGameDataSet.Instance.GetHeroDefByID(choices[0].HeroID);
            choices = choices.OrderBy(choice => choice.ID).ToList();

            this.panel.Init(choices, ItemSelected, gameController);

            // A panel 700 wide gives a dialog 740 wide.
            CurrentWidth = (int)panel.Width + 40;
            mainBG.Layout(CurrentWidth, FixedHeight);

            // Integer arithmetic: 5 * 230 / 4 = 287.
            descText.TextAreaWidth = 5 * SpecializationOption.FixedWidth / 4;
            descText.SetText("Choose an upgrade path for " + heroDef.Name, "Tiamat26", "center");
            heroIcon.LoadFromGraphicID(heroDef.GraphicLarge, -1, -1);

            Layout(CurrentWidth, FixedHeight);
            scaleAfterTransition = new Vector2(ScaleX, ScaleY);
            ShowDialog();
        }

        public override void Hide(bool instant = false)
        {
            base.Hide(instant);
        }
        
        private void ItemSelected(UpgradeDef def)
        {
            if (waiting)
                return;
            itemSelected = true;
            if (itemSelectedCallback != null)
                itemSelectedCallback(def);
            waiting = true;
			Hide();
        }

        /// <summary>
        /// The dialog is scaled down only when it is wider than the screen and is never enlarged.
        /// For example, width 1500 on a 1280 screen gives a scale of about 0.853. Children are
        /// placed in unscaled coordinates, while DialogWidth and DialogHeight hold the scaled size.
        /// </summary>
        public void Layout(int width, int height)
        {
            float ratio = Math.Min((float)GameSettings.ScreenWidth / width, 1);
            ScaleX = ScaleY = ratio;
            DialogWidth = (int)(width * ratio);
            DialogHeight = (int)(height * ratio);

            mainBG.Layout(width, height);
            panel.X = (width - panel.Width) / 2;
            // The panel sits at the bottom of the background with a 20-pixel margin.
            panel.Y = (mainBG.BackgroundHeight - panel.Height - 20);
            float titleHgt = mainBG.TitleBoxHeight / 2;
            float remHgt = panel.Y - titleHgt;

            // The gradient is stretched to the panel's width and fills the space from the title's
            // midline down to the panel's top.
            gradient.ScaleX = panel.Width / GradientOriginalWidth;
            gradient.ScaleY = remHgt / GradientOriginalHeight;
            gradient.X = panel.X;
            gradient.Y = titleHgt;

            // 2 * 230 / 3 is 153 in integer math, so the icon starts 153 left of centre.
            heroIcon.X = width / 2 - 2 * SpecializationOption.FixedWidth / 3;

            float boundary = panel.Y - mainBG.TitleBoxHeight / 2;
            // Depends on heroDef, so it relies on Show having set it first.
            heroIcon.Y = panel.Y + (heroDef.EyeHeight * heroIcon.ScaleY) - (3 * boundary / 4) + 4;

            descText.X = width / 2 - 40;
            descText.Y = (panel.Y + titleHgt / 2 - descText.TextHeight) / 2;

            if (GameSettings.IsConsole)
            {
                bottomContextMenu.Layout((int)mainBG.BackgroundWidth, 60);

                bottomContextMenu.X = mainBG.X;
                bottomContextMenu.Y = mainBG.Y + mainBG.BackgroundHeight;
            }
        }

        public override IGamepadElement[] GetAllGamepadElements()
        {
            return panel.GetAllGamepadElements();
        }

        public override IGamepadElement GetDefaultGamepadElement()
        {
            return panel.GetDefaultGamepadElement();
        }

        /// <summary>
        /// For 0.75 seconds all selections are ignored, after which ActivateOwner clears the flag.
        /// </summary>
        protected void DelayOwnerActivation()
        {
            waiting = true;
            activategamepadTiemr.Start(0.75f, ActivateOwner, false);
        }

        protected void ActivateOwner()
        {
            waiting = false;
        }

        public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
        {
            if(mode == GamepadButtonMode.Down)
            {
                switch(button)
                {
                    case GamepadButton.LeftBump:
                    case GamepadButton.RightBump:
                        // Left bumper moves the selection back one option, and right bumper moves
                        // it forward one.
                        int direction = button == GamepadButton.LeftBump ? -1 : 1;
                        panel.ChangeSelectionByGamepad(direction);
                        return true;
                }
            }

            return base.OnGamepadOwnerButton(button, mode);
        }

        public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            AxisDirection dir = GamepadUtils.GetDirectionFromVector(vector);

            if (mode == GamepadAxisMode.Impulse)
            {
                // Only left and right impulses of the left stick move the selection. Other
                // directions, the other stick and held input go to the base class.
                if ((dir == AxisDirection.Left || dir == AxisDirection.Right))
                {
                    if (axis == GamepadAxis.LeftStick)
                    {
                        int direction = dir == AxisDirection.Left ? -1 : 1;

                        panel.ChangeSelectionByGamepad(direction);
                        return true;
                    }
                }
            }

            return base.OnGamepadOwnerAxis(axis, mode, vector);
        }
    }
}
