/*
 * Shows up to two notification cards side by side, extending leftward from the stack's origin, and
 * holds any further cards in a first-in, first-out queue. Adding a card hooks its close and
 * graphic callbacks to this stack; removing a shown card promotes the oldest queued one, and each
 * change re-runs Restack to recompute positions. Update watches the area's click rate and dims and
 * disables the shown cards while clicking is rapid.
 */
using CrusadersGame.Defs;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class TopNotificationStackDisplay : Drawable
    {
        public const int SPACING = 30;
        public const int MAX_SHOWN_NOTIFICATIONS = 2;
        private CrusadersGameController gameController;

        public TopNotificationStackDisplay(CrusadersGameController gameController)
        {
            this.gameController = gameController;
            isGamepadTraversible = true;
        }

        protected List<TopNotificationBase> notifications = new List<TopNotificationBase>();
        protected List<TopNotificationBase> queuedNotifications = new List<TopNotificationBase>();

        public void AddNotification(TopNotificationBase notification)
        {
			// A card that is already shown or queued is ignored, so adding it twice has no effect.
			if (notifications.Contains(notification) || queuedNotifications.Contains(notification))
			{
                return;
            }

            if (notifications.Count < MAX_SHOWN_NOTIFICATIONS)
            {
                // Only shown cards get the stack's callbacks; a queued card is wired when it is
                // promoted back through this method.
                notification.GraphicChanged = NotificationGraphicChanged;
                notification.OnGraphicLoaded += NotificationGraphicLoaded;

                notifications.Add(notification);
                notification.ParentStack = this;
                notification.OnClose = CloseNotification;
                addChild(notification);
                Restack();
            }
            else
            {
                queuedNotifications.Add(notification);
            }
        }

        public void CloseNotification(TopNotificationBase notification)
        {
            RemoveNotification(notification);
        }

        public void RemoveNotificationByDef(StackDisplayNotificationDef notificationDef)
        {
            for (int i = 0; i < notifications.Count; i++)
            {
                if (notifications[i].NotificationDef == notificationDef)
                {
                    RemoveNotification(notifications[i]);
                    // Steps back one index because the removal shifted the following cards down; a
                    // card promoted from the queue is appended at the end and is checked too.
                    i--;
                }
            }
        }

        /// <summary>
        /// OnClosed runs before the card is detached, and only when makeCallback is true. A card
        /// that is not shown, including one still waiting in the queue, is left untouched.
        /// </summary>
        public void RemoveNotification(TopNotificationBase notification, bool makeCallback = true)
        {
            int index = notifications.IndexOf(notification);
            if (index != -1)
            {
                if (notification.OnClosed != null && makeCallback)
                    notification.OnClosed(notification);

                notifications.Remove(notification);
                notification.ParentStack = null;
                removeChild(notification);

                // Promoting through AddNotification also restacks, so Restack is called directly
                // only when the queue is empty.
                if (queuedNotifications.Count > 0)
                {
                    TopNotificationBase notif = queuedNotifications[0];
                    queuedNotifications.Remove(notif);
                    AddNotification(notif);
                }
                else
                {
                    Restack();
                }
            }
        }

        private void NotificationGraphicLoaded(Drawable e)
        {
            Restack();
        }

        public void NotificationGraphicChanged(TopNotificationBase item)
        {
            Restack();
        }

        public void Restack()
        {
            // Each card is placed SPACING pixels left of the previous card's X and then shifted
            // left by FixedWidth: the first card gets X = -110, the second pos = -110 - 30 = -140
            // and X = -250.
            int pos = 0;
            for (int i = 0; i < notifications.Count; i++)
            {
                if (i > 0)
                {
                    pos = (int)notifications[i - 1].X - SPACING;
                }

				notifications[i].X = pos - TopNotificationBase.FixedWidth;
            }
        }

        /// <summary>
        /// The queue is emptied first so removals triggered by OnClose cannot promote queued cards.
        /// Cards are visited from last to first because OnClose, set to CloseNotification in
        /// AddNotification, removes the card from the list while the loop runs.
        /// </summary>
        public void ClearItems(bool makeCallbacks = true)
        {
            queuedNotifications.Clear();
			for (int i = notifications.Count - 1; i >= 0; i--)
			{
				var target = notifications [i];
				if ((target.OnClose != null) && makeCallbacks)
				{
					target.OnClose (target);
				}
				removeChild (target);
			}	
			notifications.Clear();
            queuedNotifications.Clear();
        }

        /// <summary>
        /// Returns the icon position of the first shown event card, or (0, 0) when no event card is
        /// shown.
        /// </summary>
        public Vector2 GetEventTokenPosition(int eventID)
        {
            foreach(TopNotificationBase note in notifications)
            {
                if(note.IsEventNotification())
                    return note.GetIconPostion();
            }

            return new Vector2(0, 0);
        }

        bool notificationClicksDisabled = false;
        public void Update(float timeElapsed)
        {
            if (gameController.Area == null)
                return;

            // Clicks are disabled once the click rate goes above 2 and enabled again only when it
            // falls below 2; a rate of exactly 2 keeps the current state.
            if (gameController.Area.ClickRate > 2 && notificationClicksDisabled == false)
            {
                notificationClicksDisabled = true;

                foreach (var tab in notifications)
                {
                    tab.DisableClick(true);
                }
            }
            else if (notificationClicksDisabled == true && gameController.Area.ClickRate < 2)
            {
                notificationClicksDisabled = false;

                foreach (var tab in notifications)
                {
                    tab.DisableClick(false);
                }
            }
        }
    }
}
