/*
 * Lays out ConsoleBuffItem cards three per row in a scrollable window, scaled against a 1728-pixel
 * reference width. Init only stores the list and scrolls to the top. The cards are added to the
 * ScrollWindow when Layout runs, which also recomputes the scale and centers the window. The
 * ScrollWindow calls GetItem when a card is displayed and ReturnItem when it is handed back, and
 * active tracks the cards currently shown. Gamepad sticks scroll the window, and no card is
 * offered as a gamepad element.
 */
using CrusadersGame.GameScreen;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs
{
    public class ConsoleBuffScrollWindow : Drawable
    {
        private List<ConsoleBuffItem> buffItems;
        private CrusadersGameController controller;

        private ScrollWindow<ConsoleBuffItem> scrollWindow = new ScrollWindow<ConsoleBuffItem>("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray", false, 2);

        private List<ConsoleBuffItem> active = new List<ConsoleBuffItem>();

        private int width, height;

        private float scale = 1;
        private static readonly int BaseWidth = 1728;
        private int BasePadding = 20;

        public ConsoleBuffScrollWindow()
        {
            addChild(scrollWindow);
            scrollWindow.DisplayItemReturn = ReturnItem;
            scrollWindow.DisplayItemSource = GetItem;
        }

        private void ReturnItem(Drawable item)
        {
            ConsoleBuffItem buffItem = (ConsoleBuffItem)item;
            active.Remove(buffItem);
        }

        /// <summary>
        /// Each displayed card is laid out at the base card size times the current scale before it
        /// goes back to the ScrollWindow.
        /// </summary>
        private ConsoleBuffItem GetItem(ConsoleBuffItem item)
        {
            item.Layout((int)(ConsoleBuffItem.BaseWidth * scale), (int)(ConsoleBuffItem.BaseHeight * scale));
            active.Add(item);
            return item;
        }

        public void Init(CrusadersGameController controller, List<ConsoleBuffItem> buffItems)
        {
            this.controller = controller;
            this.buffItems = buffItems;

            scrollWindow.SetScrollPercent(0);
        }

        /// <summary>
        /// Does nothing before Init supplies a list; otherwise it clears and refills the
        /// ScrollWindow on every Layout.
        /// </summary>
        private void ResetWindow()
        {
            if (buffItems == null)
            {
                return;
            }
            scrollWindow.Clear();

            foreach (ConsoleBuffItem item in buffItems)
            {
                scrollWindow.AddItem(item, (int)(ConsoleBuffItem.BaseWidth * scale), (int)(ConsoleBuffItem.BaseHeight * scale));
            }
        }

        private void Layout()
        {
            Layout(width, height);
        }

        public void Layout(int width, int height)
        {
            this.width = width;
            this.height = height;
            // A 1728-pixel width gives scale 1 and padding 20; 864 gives 0.5 and 10.
            scale = width / (float)BaseWidth;

            int padding = (int)(BasePadding * scale);

            ResetWindow();

            // Room for three cards plus padding and the scrollbar: at scale 1 this is 3 * 540 + 50
            // plus ScrollerWidth.
            float windowWidth = (3 * (ConsoleBuffItem.BaseWidth) * scale) + 2.5f * padding + scrollWindow.ScrollBar.ScrollerWidth;
            if (GameSettings.ScreenHeight >= 1080)
            {
                scrollWindow.SetScrollBarRect(null, null, 20, null, null);
            }
            scrollWindow.Layout((int)windowWidth, height, 3, new Vector2(padding, padding), true);


            // Centers the window horizontally, adding back the scroller width and half a padding
            // before halving.
            scrollWindow.X = (width - windowWidth + scrollWindow.ScrollBar.ScrollerWidth + padding / 2) / 2;
        }

        //
        // Gamepad 
        //
        private IGamepadElement[] noElements = new IGamepadElement[0];

        public IGamepadElement[] GetAllGamepadElements()
        {
            return noElements;
        }

        public IGamepadElement GetDefaultGamepadElement()
        {
            return null;
        }

        public bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
        {
            return false;
        }

        public bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            AxisDirection direction = GamepadUtils.GetDirectionFromVector(vector);
            // Only sustained stick input pointing up or down scrolls. Speed is the stick's
            // magnitude, negative when pointing down; any other input reports unhandled.
            if (mode == GamepadAxisMode.Sustain)
            {
                if (direction == AxisDirection.Up || direction == AxisDirection.Down)
                {
                    float speed;
                    switch (axis)
                    {
                        case GamepadAxis.RightStick:
                        case GamepadAxis.LeftStick:
                            speed = (direction == AxisDirection.Up) ? vector.magnitude : -vector.magnitude;
                            scrollWindow.ScrollByGamepad(speed);
                            return true;
                    }
                }
            }

            return false;
        }
    }
}
