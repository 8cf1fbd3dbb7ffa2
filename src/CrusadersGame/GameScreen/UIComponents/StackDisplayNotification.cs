/*
 * Provides the notification cards shown in a NotificationStackDisplay. The abstract base builds a
 * shared layout of background, icon, description, count and close button, and SetNotificationDef
 * rebuilds the visible children from a StackDisplayNotificationDef according to its type. The
 * generic subclass attaches a typed payload and forwards background clicks to its OnClick handler
 * unless clicking has been disabled. Owners listen to OnClose, raised when the close button marks
 * the def dismissed, and to GraphicChanged, raised once the background graphic has finished
 * loading.
 */
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.UIComponents
{
    public abstract class StackDisplayNotificationBase : Drawable
    {
        protected NotificationStackDisplay parentStack;
        protected DrawableButton closeButton = new DrawableButton("UI_CloseButton", string.Empty);
        protected Drawable background = new Drawable();
        protected UniformScaledGraphic icon = new UniformScaledGraphic(50, 50);
        protected Drawable countText = new Drawable();
        protected Drawable countTextShadow = new Drawable();
        protected Drawable descriptionText = new Drawable();
        protected bool allowClick = true;
        /// <summary>
        /// Horizontal shift applied to the background; it is reset on every def change and set to a
        /// non-zero value only for Sale notifications.
        /// </summary>
        private int backgroundXAdjust = 0;

        protected StackDisplayNotificationDef.StackDisplayNotificationType type;

        public System.Action<StackDisplayNotificationBase> OnClose;
        public System.Action<StackDisplayNotificationBase> OnClosed;
        public System.Action<StackDisplayNotificationBase> GraphicChanged;

        protected abstract void MouseClick(Drawable e);

        protected StackDisplayNotificationDef def;

        public StackDisplayNotificationBase()
        {
            // Children sit at negative X offsets, so the card extends to the left of its own
            // origin, with the close button nearest to it.
            icon.X = -169;
            icon.Y = 4;
            descriptionText.X = -129;
            descriptionText.Y = 2;
            descriptionText.TextAreaWidth = 122;
            closeButton.OnClick = CloseClicked;
            closeButton.X = -13;
            closeButton.MinimumClickRegionSize = 60;
            countText.X = -195;
            countText.Y = 14;
            countText.TextAreaWidth = 100;
            // The shadow is a black duplicate of the count text, shifted 2 pixels right and down
            // and given the same text width.
            countTextShadow.Tint = Color.black;
            countTextShadow.X = countText.X + 2;
            countTextShadow.Y = countText.Y + 2;
            countTextShadow.TextAreaWidth = countText.TextAreaWidth;
            addChild(background);

            countText.MouseEnabled = false;
            descriptionText.MouseEnabled = false;
            icon.MouseEnabled = false;
            // Background clicks go to the subclass's MouseClick; the count, description and icon
            // have mouse input off so they do not take those clicks.
            background.Events.MouseClick += this.MouseClick;
        }

        public NotificationStackDisplay ParentStack { get { return parentStack; } set { parentStack = value; } }

        public StackDisplayNotificationDef NotificationDef
        {
            get { return def; }
        }

        /// <summary>
        /// Init calls this before the card is shown. It first removes the type-specific children so
        /// a card switched to another def starts clean, then re-adds only those its type uses.
        /// CheckGraphic is subscribed before the background load starts, so the handler is in place
        /// when the load completes.
        /// </summary>
        protected void SetNotificationDef(StackDisplayNotificationDef def)
        {
            this.def = def;
            backgroundXAdjust = 0;

            removeChild(closeButton);
            removeChild(descriptionText);
            removeChild(icon);
            removeChild(countText);
            background.OnGraphicLoaded += CheckGraphic;
            background.LoadFromGraphicID(def.BackgroundGraphicID);

            type = def.NotificationType;
            switch (def.NotificationType)
            {
                case StackDisplayNotificationDef.StackDisplayNotificationType.Golden:
                case StackDisplayNotificationDef.StackDisplayNotificationType.Friend:
                    addChild(closeButton);
                    addChild(descriptionText);
                    addChild(icon);
                    icon.SetGraphicByID(def.IconGraphicID, 1);
                    descriptionText.SetText(def.Description, "Tiamat14", "center");
                    // A description that wraps to three lines is rendered again at 0.8 scale to
                    // fit the card's 52-pixel height.
                    if (descriptionText.NumTextLines == 3)
                        descriptionText.SetText(def.Description, "Tiamat14", "center", 0.8f);
                    // Centers the text vertically within 52 pixels; a text height of 40 gives Y =
                    // 6.
                    descriptionText.Y = (52 - descriptionText.TextHeight) / 2;
                    // A background ID of 1 or less loads a named default background for this type
                    // instead.
                    if (def.BackgroundGraphicID <= 1)
                        background.LoadFromGraphicName("GoldNotificationBoxBackground");
                    break;

                case StackDisplayNotificationDef.StackDisplayNotificationType.Event:
                    // The shadow is added before the count text so it draws behind it.
                    addChild(countTextShadow);
                    addChild(countText);
                    countText.SetText("x" + def.Count, "Tiamat16", "center");
                    countTextShadow.SetText("x" + def.Count, "Tiamat16", "center");
                    // Hooks the def's change callback so the count label follows later changes to
                    // def.Count.
                    def.OnChange = EventNotificationChanged;
                    if (def.BackgroundGraphicID <= 1)
                        background.LoadFromGraphicName("Event_NotificationBackground");
                    break;

                case StackDisplayNotificationDef.StackDisplayNotificationType.Sale:
                    // Sale cards add no extra children; only the background is shifted 100 pixels
                    // left.
                    backgroundXAdjust = -100;
                    break;
            }
            background.X = backgroundXAdjust;
        }

        private void CloseClicked()
        {
            // The def is flagged dismissed before OnClose runs, so listeners already see the flag
            // set.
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
            // Screen-space center of the icon, using its MaxWidth for the horizontal half and its
            // Height for the vertical half.
            return new Vector2(ScreenX + icon.X + icon.MaxWidth / 2, ScreenY + icon.Y + icon.Height / 2);
        }

        /// <summary>
        /// Called through def.OnChange; it rewrites the label and its shadow together so they stay
        /// identical, e.g. a count of 3 shows "x3".
        /// </summary>
        public void EventNotificationChanged(StackDisplayNotificationDef def)
        {
            countText.SetText("x" + def.Count, "Tiamat16", "center");
            countTextShadow.SetText("x" + def.Count, "Tiamat16", "center");
        }

        protected void CheckGraphic(Drawable obj)
        {
            // Unsubscribes itself, so each SetNotificationDef call raises GraphicChanged at most
            // once.
            background.OnGraphicLoaded -= CheckGraphic;
            Debug.Log("Graphic Loaded for Notification");

            if (GraphicChanged != null)
                GraphicChanged(this);
        }

        /// <summary>
        /// Disabling dims the card to 70% opacity and makes the subclass's MouseClick ignore
        /// background clicks; CloseClicked does not check this flag.
        /// </summary>
        public void DisableClick(bool disable)
        {
            allowClick = !disable;
            Alpha = disable ? 0.7f : 1.0f;
        }
        
        public Rect GetBounds()
        {
            // Bounds are taken from the background alone, not from the icon or text.
            return background.GetBounds();
        }
    }

    /// <summary>
    /// Notification card carrying a value of type T, which the owner reads back through Data when
    /// OnClick fires.
    /// </summary>
    public class StackDisplayNotification<T> : StackDisplayNotificationBase
    {
        public System.Action<StackDisplayNotification<T>> OnClick;
        private T data;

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

        /// <summary>
        /// Applies the def, rebuilding the layout, then stores the payload; both should be in place
        /// before the card is displayed.
        /// </summary>
        public void Init(StackDisplayNotificationDef def, T data)
        {
            SetNotificationDef(def);
            this.data = data;
        }
    }
}
