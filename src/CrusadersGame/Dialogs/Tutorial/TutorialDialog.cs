/*
 * Shows the tutorial speech panel, a portrait with a name and text, on the tutorial layer, and can
 * open it with a pop animation. The close button appears only when two flags are both true:
 * showDialogDone, set once the dialog is fully shown, and closeButtonShown, set directly or after
 * a timer. CheckCloseButton runs from both sides, so the flags can be set in either order. On
 * console the dialog becomes the gamepad owner in Init and stops being it in Hide, and the B
 * button plus a bottom context menu take the place of the clickable close button.
 */
using System;
using CrusadersGame.GameUtils;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using UnityGameEngine.Dialogs;

namespace CrusadersGame.Dialogs.Tutorial
{
    public class TutorialDialog : Drawable, IGamepadElementOwner
    {
        public static readonly int DefaultWidth = 760;
        public static readonly int DefaultHeight = 145;

        /// <summary>
        /// Called after the dialog hides because the close button or B was pressed.
        /// </summary>
        public Action OnClose;

        private PortraitWithText item = new PortraitWithText();
        private GamepadBottomContextMenu bottomContextMenu = new GamepadBottomContextMenu(false);

        private int currentWidth;
        private int currentHeight;

        /// <summary>
        /// False while the pop animation runs or after Hide, which holds back the close button.
        /// </summary>
        bool showDialogDone = true;

        private SimpleTimer closeButtonTimer = new SimpleTimer();

        // ANIMATION
        private SimpleTween scaleTween = new SimpleTween();

        private CrusadersGameController controller;
        private Color highlightColor;

        private bool closeButtonShown;

        /// <summary>
        /// Always empty, so the gamepad has nothing to navigate inside the dialog.
        /// </summary>
        private IGamepadElement[] elements = new IGamepadElement[0];

        // ENDS

        public TutorialDialog(CrusadersGameController controller)
        {
            this.controller = controller;

            this.item.CloseButton.OnClick = CloseClicked;
            this.item.SetTints(UIConstants.GoldBorder);

            addChild(this.item);

            if (GameSettings.IsConsole)
            {
                ConsoleButtonData[] buttonData = { new ConsoleButtonData(GamepadButton.B, "$Close", "Tiamat22") };
                this.bottomContextMenu.Init(buttonData);
            }
        }

        public DrawableButton CloseButton
        {
            get { return this.item.CloseButton; }
        }

        public int CurrentWidth
        {
            get { return currentWidth; }
        }

        public int CurrentHeight
        {
            get { return currentHeight; }
        }

        public void Init(int portraitGraphicID, string speakerName, string text, Color highlightColor, int? width = null, int? height = null)
        {
            this.highlightColor = highlightColor;

            // Resets the close button and stops any pending delayed show, so nothing left from a
            // previous tutorial appears on the new text.
            closeButtonShown = false;
            this.item.RemoveCloseButton();
            this.item.Init(portraitGraphicID, speakerName, "Tiamat22", text, "Verdana16", true, highlightColor);
            this.item.Alpha = 1;
            // Leaves 500 units of screen for other UI: on a 1100-wide screen the width is min(760,
            // 600) = 600.
            int w = Math.Min(DefaultWidth, GameSettings.ScreenWidth - 500);
            this.Layout(width ?? w, height ?? DefaultHeight);

            this.closeButtonTimer.Stop();
            if (GameSettings.IsConsole)
            {
                this.removeChild(this.bottomContextMenu);
                GamepadManager.Instance.PushOwner(this);
            }
        }

        /// <summary>
        /// With pop, the close button check waits for PopDone; without it, the check runs at once.
        /// </summary>
        public void Show(bool pop)
        {
            DialogManager.Instance.GetTutorialLayer().addChild(this);

            if (pop)
            {
                Pop();
            }
            else
            {
                showDialogDone = true;

                CheckCloseButton();
            }
        }

        public void Hide()
        {
            this.RemoveFromParent();
            // Clearing this keeps a later ShowCloseButton from adding the button while the dialog
            // is off screen.
            showDialogDone = false;

            if (GameSettings.IsConsole)
            {
                GamepadManager.Instance.RemoveOwner(this);
            }
        }

        public void ShowCloseButton()
        {
            closeButtonShown = true;

            CheckCloseButton();
        }

        /// <summary>
        /// Stopping first means only the latest request is pending; its callback runs after the
        /// button is shown.
        /// </summary>
        public void ShowCloseButton(float waitSeconds, Action callback = null)
        {
            closeButtonTimer.Stop();

            closeButtonTimer.Start(waitSeconds, () =>
            {
                ShowCloseButton();

                if (callback != null)
                {
                    callback();
                }
            }, false);
        }

        private void CheckCloseButton()
        {
            if (showDialogDone && closeButtonShown)
            {
                this.item.AddCloseButton();
                if (controller != null)
                {
                    // Tells the tutorial system that the close button is now on screen.
                    controller.TutorialEvents.FireTutorialClipAvailable("tutorial_close_button");
                }

                if (GameSettings.IsConsole)
                {
                    // On console the clickable button is replaced by the bottom menu that shows
                    // the B prompt.
                    this.item.RemoveCloseButton();
                    this.addChild(bottomContextMenu);
                }
            }
        }

        private void CloseClicked()
        {
            Hide();
            if (OnClose != null)
            {
                OnClose();
            }
        }

        /// <summary>
        /// Changes the width and height of the tutorial.
        /// </summary>
        /// <param name="width">Width of the tutorial</param>
        /// <param name="height">Height of the tutorial</param>
        public void Layout(int width, int height)
        {
            currentWidth = width;
            currentHeight = height;
            this.item.Layout(width, height, width);

            if (GameSettings.IsConsole)
            {
                this.bottomContextMenu.X = this.item.X;
                // The menu overlaps the bottom 20 units of the portrait panel.
                this.bottomContextMenu.Y = this.item.Y + this.item.Height - 20;
                this.bottomContextMenu.Layout(width, 60);
            }
        }

        // ANIMATION
        private void Pop()
        {
            // Scales from 0 up to 1.1 in 0.1 seconds, then PopTop settles it back to 1 in another
            // 0.1 seconds, for a short overshoot.
            showDialogDone = false;

            ScaleX = ScaleY = 0;

            scaleTween.Init((v) =>
            {
                ScaleX = ScaleY = v;
            }, SimpleTween.EaseLinear, 0, 1.1f, 0.1f, false);

            scaleTween.OnFinish = PopTop;
        }


        private void PopTop()
        {
            scaleTween.Init((v) =>
            {
                ScaleX = ScaleY = v;
            }, SimpleTween.EaseLinear, 1.1f, 1, 0.1f, false);

            scaleTween.OnFinish = PopDone;
        }

        private void PopDone()
        {
            showDialogDone = true;

            CheckCloseButton();

            // Runs only after the full pop, so the panel expands at normal scale.
            item.ExpandOutDialog();
        }
        // ENDS

        public IGamepadElement[] GetAllGamepadElements()
        {
            return elements;
        }

        public IGamepadElement GetDefaultGamepadElement()
        {
            return null;
        }

        public bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
        {
            // Acts only on button release; the bumpers go on to the next owner, and B closes only
            // once the close button has been allowed.
            if (mode == GamepadButtonMode.Up)
            {
                switch (button)
                {
                    case GamepadButton.LeftBump:
                    case GamepadButton.RightBump:
                        {
                            GamepadManager.Instance.PassButtonToNextOwner(button, mode);
                            break;
                        }
                    case GamepadButton.B:
                        if(closeButtonShown)
                        {
                            this.CloseClicked();
                        }
                        break;
                }
            }

            // Returning true for all buttons and axes keeps other input from reaching owners below
            // while the tutorial is active.
            return true;
        }

        public bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            return true;
        }
    }
}
