/*
 * Builds the console "Active Buffs" page: a header with an underline, a scroll window of
 * ConsoleBuffItem cards, and a centered placeholder when there are no cards. Init rebuilds the
 * card list from scratch. It first adds one card per hero of each active mini-event, then one per
 * active buff sorted by ID, skipping buffs that have a for_event_id property. It subscribes once
 * to BuffExpired, whose handler reruns Init, so the page rebuilds when a buff expires. Layout
 * sizes everything against BaseWidth, which ConsoleBuffItem also uses for its base card size.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using CrusadersGame.SpecialEvent;

namespace CrusadersGame.Dialogs
{
    public class ConsoleModalBuffPanel : ConsoleModalPanel
    {
        /// <summary>
        /// Reference width for scaling; ConsoleBuffItem derives its BaseWidth and BaseHeight from
        /// it.
        /// </summary>
        public static readonly int BaseWidth = 1728;

        private CrusadersGameController controller;

        private Drawable header = new Drawable();
        private Drawable underline = new Drawable("BGThick_Solid_BreakLineHorz");
        private Drawable noBuffItems = new Drawable();

        private List<ConsoleBuffItem> buffItems = new List<ConsoleBuffItem>();
        private ConsoleBuffScrollWindow buffScrollWindow = new ConsoleBuffScrollWindow();

        private int BasePadding = 20;

        private int width, height;
        /// <summary>
        /// Guards the BuffExpired subscription so repeated Init calls add the handler only once.
        /// </summary>
        private bool eventsInitialized;

        public ConsoleModalBuffPanel()
        {
            addChild(header);
            addChild(underline);
            addChild(buffScrollWindow);
            underline.NineRect = Drawable.DefaultNineRect;
        }

        public override bool Enterable { get { return false; } }
        public override void Init(CrusadersGameController controller)
        {
            this.controller = controller;

            if (!eventsInitialized)
            {
                controller.UserData.EventDispatcher.BuffExpired += BuffExpiredEvent;
                eventsInitialized = true;
            }

            List<BuffDef> sortedBuffDefs = controller.UserData.BuffHandler.ActiveBuffs;

            // Sorts by ascending ID by subtracting one ID from the other.
            sortedBuffDefs.Sort(delegate (BuffDef a, BuffDef b)
            {
                return a.ID - b.ID;
            });

            // Old cards are dropped before rebuilding, so Init can run again without duplicating
            // cards.
            foreach (ConsoleBuffItem buffItem in buffItems)
            {
                removeChild(buffItem);
            }
            buffItems.Clear();

            foreach (SpecialEventHandler eventHandler in controller.UserData.SpecialEvents.Events)
            {
                if (!eventHandler.Active || !eventHandler.IsMiniEvent)
                {
                    continue;
                }

                foreach (HeroDef heroDef in eventHandler.Heroes)
                {
                    ConsoleBuffItem buffItem = new ConsoleBuffItem();
                    buffItem.Init(controller, eventHandler, heroDef);
                    buffItems.Add(buffItem);
                }
            }

            foreach (BuffDef buffDef in sortedBuffDefs)
            {
                // Buffs carrying a for_event_id property get no card of their own.
                if (buffDef.Properties.ContainsKey("for_event_id"))
                {
                    continue;
                }
                ConsoleBuffItem buffItem = new ConsoleBuffItem();
                buffItem.Init(controller, buffDef);
                buffItems.Add(buffItem);
            }

            buffScrollWindow.Init(controller, buffItems);

            // The placeholder is added only when no card was built, and removed otherwise.
            if (buffItems.Count == 0)
            {
                addChild(noBuffItems);
            }
            else
            {
                removeChild(noBuffItems);
            }
            // Reuses the size stored by the last Layout(int, int) call.
            Layout();
        }

        private void BuffExpiredEvent(UserData userData)
        {
            Init(controller);
        }

        private void Layout()
        {
            Layout(width, height);
        }

        public override void Layout(int width, int height)
        {
            this.width = width;
            this.height = height;
            float scale = width / (float)BaseWidth;
            int padding = (int)(BasePadding * scale);

            if (GameSettings.ScreenHeight < 1080)
            {
                header.SetText("Active Buffs", "Tiamat26", "left");
                noBuffItems.SetText("No buffs are currently active.", "Tiamat26", "center");
            }
            else
            {
                header.SetText("Active Buffs", "Tiamat36", "left");
                noBuffItems.SetText("No buffs are currently active.", "Tiamat36", "center");
            }

            underline.Width = width;
            // The underline sits directly below the header text; the scroll window starts one
            // padding below the underline and takes the remaining height.
            underline.Y = header.Y + header.TextHeight;

            noBuffItems.TextAreaWidth = width;
            // The text is applied again at the new width before TextHeight is read for vertical
            // centering; height 800 and TextHeight 40 give Y 380.
            noBuffItems.ReSetText();

            noBuffItems.Y = (height - noBuffItems.TextHeight) / 2;

            buffScrollWindow.Y = underline.Y + underline.Height + padding;
            buffScrollWindow.Layout(width, (int)(height - buffScrollWindow.Y));
        }

        // Gamepad
        public override IGamepadElement[] GetAllGamepadElements()
        {
            return new IGamepadElement[0];
        }

        public override IGamepadElement GetDefaultGamepadElement()
        {
            return null;
        }

        public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
        {
            return false;
        }

        public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            // Only stick scrolling is handled, by forwarding it to the scroll window; the panel
            // offers no selectable elements.
            return buffScrollWindow.OnGamepadOwnerAxis(axis, mode, vector);
        }
    }
}
