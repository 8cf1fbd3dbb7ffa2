/*
 * Shows a quest's description as a banner: a translucent box grows across the width, then the icon
 * and text fade in and slide with a small bounce. The banner dismisses itself after a timer of 4,
 * on the first mouse click once the box has grown, or on gamepad B. Dismissal shrinks the box
 * toward the right while fading the content, then detaches and calls the OnFinish given to Show.
 * Layout sets the box height from the wrapped text; until it runs the box uses 1000 by 1000.
 */
using UnityEngine;
using System;
using System.Linq;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using UnityGameEngine.GamePad;
using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class CinematicQuestPopUp : UnityGameEngine.Display.Drawable, IGamepadElementOwner
    {
        UIController parentUIController = null;

        Drawable background = new Drawable();
        Drawable text = new Drawable();

        Drawable textHolder = new Drawable();
        Drawable icon = new Drawable("QuestNotificationIcon");

        SimpleTween boxTween = new SimpleTween();
        SimpleTween movementTween = new SimpleTween();
        SimpleTween alphaTween = new SimpleTween();

        SimpleTimer hideTimer = new SimpleTimer();
        SimpleTimer textTimer = new SimpleTimer();

        Color boxColor = new Color(0, 0, 0, 0.6f);

        int layoutWidth = 1000;
        int layoutHeight = 1000;

        System.Action OnClick = null;
        System.Action OnFinish = null;

        //Gamepad
        protected GamepadBottomContextMenu bottomContextMenu = null;
        protected ConsoleButtonData[] closeContextData = null;

        IGamepadElement[] gamepadElements = new IGamepadElement[0];
        public CinematicQuestPopUp()
        {
            addChild(background);
            textHolder.addChild(text);
        }

        public void Show(QuestDef quest, System.Action OnFinish)
        {
            // Clears content left from an earlier showing; StartTextTweens adds the text and icon
            // back.
            removeChild(icon);
            removeChild(textHolder);
            removeChild(bottomContextMenu);

            this.OnFinish = OnFinish;
            
            text.SetText(quest.Description, "Tiamat20", "left", 1f);
            // Together with textHolder.Y at half the box height in Layout, this centres the text
            // vertically.
            text.Y = -text.TextHeight / 2f;
            background.X = 0;

            // Starts at zero width so the box does not appear at full size before the first tween
            // update.
            UpdateBoxTween(0);
            boxTween.Init(UpdateBoxTween, SimpleTween.QuadEaseIn, 0, 1, 0.3f);

            boxTween.OnFinish = () =>
                {
                    // Clicks are accepted only after the box has finished growing.
                    MouseUpdater.Instance.MouseClick += MouseClick;
                };

            hideTimer.Start(4, () =>
            {
                StartHide(OnFinish);
            });

            // Stopped first so a repeated Show does not leave a second start pending.
            textTimer.Stop();
            textTimer.Start(0.15f, StartTextTweens);

            if (GameSettings.IsConsole)
            {
                GamepadManager.Instance.PushOwner(this);
                SetBottomContextMenu();
                GamepadManager.Instance.EventDispatcher.ChangeFocus += ChangeFocusEvent;
                GamepadManager.Instance.EventDispatcher.WheelShown += WheelShownEvent;
            }
        }

        void MouseClick(Vector2 pos)
        {
            // Unsubscribed at once so one click starts only one hide, and stopping hideTimer keeps
            // it from starting another.
            MouseUpdater.Instance.MouseClick -= MouseClick;
            StartHide(OnFinish);
            hideTimer.Stop();
        }

        public void UpdateBoxTween(float percent)
        {
            background.GetSprite().SetAsBox((int)(percent * layoutWidth), (int)layoutHeight, boxColor, boxColor);
        }

        void StartTextTweens()
        {
            addChild(textHolder);
            addChild(icon);

            icon.Alpha = text.Alpha = 0;

            alphaTween.Stop();
            // Icon and text fade in together over 0.1.
            alphaTween.Init((float a) =>
            {
                icon.Alpha = text.Alpha = a;
            }, SimpleTween.EaseLinear, 0, 1, 0.1f);

            

            // Centres the icon, a 5% gap and the text. With layoutWidth 1000, icon 50 and text 400
            // the group is 500 wide and the centred x is 250. endingX becomes 265 and startX 250,
            // so the group slides right by 15 and then back to 250.
            int endingX = (int)(layoutWidth - (icon.Width + 0.05f * (layoutWidth) + text.TextWidth)) / 2;
            int bounceBackAmount = 15;
            endingX += bounceBackAmount;
            int startX = endingX - bounceBackAmount;
            UpdateTextAndIcon(startX);
            movementTween.Stop();
            movementTween.Init(UpdateTextAndIcon, SimpleTween.QuadEaseIn, startX, endingX, 0.06f);
            movementTween.OnFinish = () =>
            {
                movementTween.Stop();
                movementTween.Init(UpdateTextAndIcon, SimpleTween.QuadEaseIn, endingX, endingX - bounceBackAmount, 0.06f);
            };


        }

        void UpdateTextAndIcon(float x)
        {
            icon.X = x;
            // Keeps the text a gap of 5% of the width to the right of the icon as it moves.
            textHolder.X = icon.X + icon.Width + 0.05f * (layoutWidth);
        }

        public void StartHide(System.Action OnFinish)
        {
            // Reuses boxTween and replaces its grow-phase handlers; while it runs,
            // OnGamepadOwnerButton swallows input, so the pad cannot start a second hide.
            boxTween.Init(UpdateBoxTweenOut, SimpleTween.QuadEaseIn, 0, 1, 0.3f);

            boxTween.OnFinish = () =>
            {
                Hide(OnFinish);
            };

            if (GameSettings.IsConsole)
            {
                GamepadManager.Instance.RemoveOwner(this);
                GamepadManager.Instance.EventDispatcher.ChangeFocus -= ChangeFocusEvent;
                GamepadManager.Instance.EventDispatcher.WheelShown -= WheelShownEvent;
            }
        }

        public void UpdateBoxTweenOut(float percent)
        {
            icon.Alpha = 1 - percent;
            text.Alpha = 1 - percent;
            // The left edge slides right while the right edge stays at layoutWidth; at percent 0.5
            // with width 1000 the box starts at 500 and is 500 wide.
            background.X = percent * layoutWidth;
            background.GetSprite().SetAsBox((int)(layoutWidth - background.X), (int)layoutHeight, boxColor, boxColor);
        }

        public void Hide(System.Action OnFinish)
        {
            // Unsubscribed here too, because a hide started by the timer or gamepad leaves the
            // click handler attached.
            MouseUpdater.Instance.MouseClick -= MouseClick;

            RemoveFromParent();

            if (OnFinish != null)
            {
                OnFinish();
            }
        }

        public void Layout(int width, int height)
        {
            layoutWidth = width;
            layoutHeight = height;

            text.TextAreaWidth = width * 0.625f;
            // The box height follows the wrapped text with a minimum of 80, so text 100 tall gives
            // 110; this value replaces the height parameter below.
            layoutHeight = (int)Math.Max(80, text.TextHeight + 10);
            height = (int)layoutHeight;


            // Places the icon a quarter of the width left of centre.
            icon.X = (width - icon.Width) / 2 - 0.25f * width;
            icon.Y = (height - icon.Height) / 2;

            textHolder.X = icon.X + icon.Width + 0.05f * (width);
            textHolder.Y =  height / 2;

        }

        protected void SetBottomContextMenu()
        {
            if (bottomContextMenu == null)
            {
                bottomContextMenu = new GamepadBottomContextMenu();
                closeContextData = new ConsoleButtonData[1]{
                    new ConsoleButtonData(GamepadButton.B, "$Close", "Tiamat22")
                };

                // The prompt position is taken from the icon and height only when the menu is
                // first created, not on later shows.
                this.bottomContextMenu.X = icon.X;
                this.bottomContextMenu.Y = (int)layoutHeight;
            }
            bottomContextMenu.Init(closeContextData);
            bottomContextMenu.ActiveDisplays.ForEach(b => b.Enabled = this == UnityGameEngine.GamePad.GamepadManager.Instance.ActiveOwner);
            addChild(bottomContextMenu);

            // Spans the screen width less a margin equal to its X on each side.
            bottomContextMenu.Layout((int)(GameSettings.ScreenWidth - 2 * this.bottomContextMenu.X), 60);
        }

        public virtual IGamepadElement[] GetAllGamepadElements()
        {
            return gamepadElements;
        }

        public virtual IGamepadElement GetDefaultGamepadElement()
        {
            return null;
        }

        public virtual bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
        {
            // Input is swallowed while the box is growing or shrinking.
            if (boxTween.Active) return true;
            if (mode == GamepadButtonMode.Down)
            {
                switch (button)
                {
                    case GamepadButton.B:
                        StartHide(OnFinish);
                        hideTimer.Stop();
                        return true;
                    default:
                        break;
                }
            }
            return false;
        }

        public virtual bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            return false;
        }
        void ChangeFocusEvent(IGamepadElementOwner newOwner)
        {
            if (bottomContextMenu != null)
            {
                bottomContextMenu.ActiveDisplays.ForEach(b => b.Enabled = this == newOwner);
            }
        }

        void WheelShownEvent(bool shown)
        {
            if (bottomContextMenu != null)
            {
                bottomContextMenu.ActiveDisplays.ForEach(b => b.Enabled = !shown);
            }
        }

    }
}
