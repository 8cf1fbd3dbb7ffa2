/*
 * Provides the shared layout and behaviour of a fixed-size notification card: a background that
 * receives clicks, plus a close button, an icon or a token count that are attached according to
 * the definition's notification type. SetNotificationDef configures a card: it detaches the
 * optional children, loads the background and adds the children for the type. Closing marks the
 * definition dismissed and raises OnClose, which the owning stack uses to remove the card. The
 * token count keeps its last value so it can be redrawn when the number-format option changes.
 */
using System;
using CrusadersGame.Defs;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents
{
    public abstract class TopNotificationBase : Drawable, IGamepadElement
    {
        protected TopNotificationStackDisplay parentStack;

        public const int FixedWidth = 110;
        public const int FixedHeight = 107;

        protected DrawableButton closeButton = new DrawableButton("NotificationCloseBox");
        protected DropShadowText tokenCount = new DropShadowText();

        protected Drawable background = new Drawable();
        protected UniformScaledGraphic icon = new UniformScaledGraphic(32,32, 1);
        protected Drawable descriptionText = new Drawable();

        public StackDisplayNotificationDef.StackDisplayNotificationType type;

        public System.Action<TopNotificationBase> OnClose;
        public System.Action<TopNotificationBase> OnClosed;

        public Action<TopNotificationBase> GraphicChanged;

        protected StackDisplayNotificationDef def;

        protected abstract void MouseClick(Drawable e);

        protected bool allowClick = true;

        protected string defaultBackgroundGraphic = "EventNotificationTemplate";

        const int token_count_x = 40;
        const int token_count_y = 70;
        const int token_count_max_width = 58;
        const int token_count_max_height = 26;

        Drawable test = new Drawable();

        /// <summary>
        /// Only the background is attached here; the other children are positioned now and attached
        /// later by SetNotificationDef according to the type.
        /// </summary>
        public TopNotificationBase()
        {
            icon.X = 4;
            icon.Y = 74;

            descriptionText.X = 2;
            descriptionText.Y = 2;
            descriptionText.TextAreaWidth = 105;

            closeButton.OnClick = CloseClicked;
            closeButton.X = 100;
            closeButton.MinimumClickRegionSize = 60;

            addChild(background);

            descriptionText.MouseEnabled = false;
            icon.MouseEnabled = false;

            // Clicks are taken from the background only, since the description text and the icon
            // have mouse input turned off.
            background.Events.MouseClick += MouseClick;

            // Redraws the count with lastCount when the number-format option changes; lastCount
            // starts at -1 until a count has been set.
            UserOptions.OnForceScientificChanged += b =>
            {
                UpdateTokenCount(lastCount);
            };
        }

        public TopNotificationStackDisplay ParentStack
        {
            get { return parentStack; }
            set
            {
                parentStack = value;
            }
        }

        public StackDisplayNotificationDef NotificationDef
        {
            get { return def; }
        }

        protected void SetNotificationDef(StackDisplayNotificationDef def)
        {
            this.def = def;

            // Optional children are detached first, so a card reconfigured with another type does
            // not keep the previous type's close button or icon.
            removeChild(closeButton);
            removeChild(descriptionText);
            removeChild(icon);

            type = def.NotificationType;

            background.LoadFromGraphicID(def.BackgroundGraphicID);
            // A positive graphic ID selects the definition's own background; zero or a negative ID
            // falls back to the default template graphic.
            if (def.BackgroundGraphicID > 0)
            {
                background.LoadFromGraphicID(def.BackgroundGraphicID);
            }
            else
            {
                background.LoadFromGraphicName(defaultBackgroundGraphic);
            }

            switch (def.NotificationType)
            {
                case StackDisplayNotificationDef.StackDisplayNotificationType.Golden:
                    addChild(closeButton);
                    addChild(icon);
                    icon.SetGraphicByID(def.IconGraphicID);
                    break;
                case StackDisplayNotificationDef.StackDisplayNotificationType.Event:
                    addChild(tokenCount);
                    UpdateTokenCount(def.count);

                    // Registers this card as the definition's change handler, so later count
                    // changes on the definition update the token text.
                    def.OnChange = EventNotificationChanged;
                    tokenCount.X = 47;
                    tokenCount.Y = 75;

                    break;

                case StackDisplayNotificationDef.StackDisplayNotificationType.Sale:
                    addChild(closeButton);
                    break;

                case StackDisplayNotificationDef.StackDisplayNotificationType.Friend:
                    addChild(background);
                    background.LoadFromGraphicID(def.BackgroundGraphicID);

                    break;
            }

            // The close button is right-aligned to x = 105 whatever its width: a 20-pixel-wide
            // button gets X = 85.
            closeButton.X = 105 - closeButton.Width;
            closeButton.Y = 0;
        }

        /// <summary>
        /// Marks the definition dismissed before raising OnClose; when the card sits in a
        /// TopNotificationStackDisplay, OnClose removes it from that stack.
        /// </summary>
        protected void CloseClicked()
        {
            def.Dismissed = true;
            if (OnClose != null)
                OnClose(this);
        }


        public bool IsEventNotification()
        {
            return type == StackDisplayNotificationDef.StackDisplayNotificationType.Event;
        }

        public Vector2 GetIconPostion()
        {
            // Centre of the icon in screen coordinates, using the icon's maximum width but its
            // current height.
            return new Vector2(ScreenX + icon.X + icon.MaxWidth / 2, ScreenY + icon.Y + icon.Height / 2);
        }

        public void EventNotificationChanged(StackDisplayNotificationDef def)
        {
            UpdateTokenCount(def.Count);
        }

        protected void OnEventTokensChanged(UserData e)
        {
            // Reads the first special event that has a token, so one must be listed when this fires.
            UpdateTokenCount(e.SpecialEvents.Events.Find(ev => ev.EventToken != null).EventToken.DisplayCount);
        }

        int lastCount = -1;

        /// <summary>
        /// Formats the count with a leading x in Tiamat14 and switches to Tiamat12 when that text
        /// is wider than 58 pixels. The text is then centred vertically in a 26-pixel band starting
        /// at y = 70, so a text height of 16 gives y = 70 + (26 - 16) / 2 = 75. These calls place
        /// the text at x = 40, replacing the 47, 75 position that SetNotificationDef assigns after
        /// its first call.
        /// </summary>
        void UpdateTokenCount(int count)
        {
            lastCount = count;
            tokenCount.SetText("x" + Utils.FormatBigNumber(count, false), "Tiamat14", "left");
            
            if (tokenCount.TextWidth > token_count_max_width)
            {
                tokenCount.SetText("x" + Utils.FormatBigNumber(count, false), "Tiamat12", "left");
            }

            tokenCount.X = token_count_x;
            tokenCount.Y = token_count_y + (token_count_max_height - tokenCount.TextHeight) / 2;
        }


        /// <summary>
        /// Raises GraphicChanged, which the stack uses to restack, and removes itself from the
        /// background's OnGraphicLoaded so it runs at most once per subscription.
        /// </summary>
        protected void CheckGraphic(Drawable obj)
        {
            background.OnGraphicLoaded -= CheckGraphic;

            Debug.Log("Graphic Loaded for Notification");

            if (GraphicChanged != null)
            {
                GraphicChanged(this);
            }
        }

        /// <summary>
        /// Disabling blocks MouseClick in subclasses through allowClick and dims the whole card to
        /// 70% opacity.
        /// </summary>
        public void DisableClick(bool disable)
        {
            allowClick = !disable;
            Alpha = disable ? .7f : 1;
        }

        /// <summary>
        /// Bounds come from the background only.
        /// </summary>
        public Rect GetBounds()
        {
            return background.GetBounds();
        }

        /// <summary>
        /// The default gamepad handlers report the input as unhandled; subclasses override the ones
        /// they use.
        /// </summary>
        public virtual bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
        {
            return false;
        }

        public virtual bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            return false;
        }

        public virtual bool OnGamepadSelectionChanged(bool wasSelected)
        {
            return false;
        }
    }
}
