/*
 * Binds a notification card to a value of type T and turns clicks and gamepad presses into
 * callbacks. A background click or the A button goes through MouseClick, which forwards to OnClick
 * only while clicks are allowed. The B button closes the card when its close button is attached.
 * Init must be called to apply a definition and store the value, and for event cards it also
 * subscribes to the user's token changes.
 */
using CrusadersGame.Defs;
using CrusadersGame.User;
using System;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class TopNotification<T> : TopNotificationBase
    {
        public Action<TopNotification<T>> OnClick;
        private T data;

        public TopNotification()
        {
        }

        protected override void MouseClick(Drawable e)
        {
            if (!allowClick)
                return;

            if (OnClick != null)
                OnClick(this);
        }

        public T Data
        {
            get { return data; }
        }

        bool addedListeners = false;
        public void Init(StackDisplayNotificationDef def, T data)
        {
            SetNotificationDef(def);

            // The addedListeners flag keeps a reused instance from subscribing to
            // EventTokensChanged a second time when Init runs again.
            if (def.NotificationType == StackDisplayNotificationDef.StackDisplayNotificationType.Event && !addedListeners)
            {
                CrusadersGame.User.UserData.Instance.EventDispatcher.EventTokensChanged += OnEventTokensChanged;
                addedListeners = true;
            }

            this.data = data;
        }

        public override bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
        {
            if(mode == GamepadButtonMode.Down && button == GamepadButton.A)
            {
                this.MouseClick(null);
                return true;
            }
            if(mode == GamepadButtonMode.Down && button == GamepadButton.B && closeButton.HasParent)
            {
                this.CloseClicked();
                // Selection moves to the closest element because this card has just been closed.
                GamepadManager.Instance.RefreshOwner(GamepadManager.SelectionType.Closest);
                return true;
            }

            return false;
        }
    }
}
