/*
 * Keeps an ordered list of notifications and stacks them vertically, each new one above the last
 * with SPACING between. AddNotification wires each item's GraphicChanged and OnClose back to this
 * stack: a graphic change triggers Restack, and a close removes the item and shifts the later ones
 * down. Update watches the current area's click rate and turns click handling off or on for every
 * notification when the rate crosses 2.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.UIComponents;
using UnityGameEngine.GamePad;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class NotificationStackDisplay : Drawable
    {
        public const int SPACING = 5; //Spacing between each item on the stack
        public const int LEFT = 0; //Align items left
        public const int RIGHT = 1; //Align items right
        /// <summary>
        /// List order is stacking order: index 0 is at the base and each later item sits above the
        /// one before.
        /// </summary>
        protected List<StackDisplayNotificationBase> notifications = new List<StackDisplayNotificationBase>();
        protected int align = 0;
        private UIController parentUIController;
        private bool notificationClicksDisabled = false;

        public NotificationStackDisplay(UIController parentUIController)
        {
            this.parentUIController = parentUIController;
        }

        public void SetAlignment(int align)
        {
            this.align = align;
        }

        public void AddNotification(StackDisplayNotificationBase notification)
        {
            // Adding a notification that is already in the stack does nothing.
            if (notifications.Contains(notification))
            {
                return;
            }

            int Y = 0;
            if (notifications.Count > 0)
            {
                StackDisplayNotificationBase lastNotification = notifications[notifications.Count - 1];
                Rect rect = lastNotification.GetBounds();
                rect.x += lastNotification.X;
                rect.y += lastNotification.Y;

                // The new item's base is just above the last item's top edge in this stack's
                // coordinates; the first item uses 0.
                Y = (int)(rect.yMin - SPACING);
            }

            notification.GraphicChanged = NotificationGraphicChanged;
            notifications.Add(notification);
            Rect tempRect = notification.GetBounds();
            // Every item is placed 60 above its base. For example, a last item at Y -60 whose
            // bounds start at local y -20 has yMin -80, so the base is -85 and the new item goes
            // to Y -145.
            notification.Y = Y - 60;
            notification.ParentStack = this;
            notification.OnClose = CloseNotification;
            addChild(notification);
        }

        public void CloseNotification(StackDisplayNotificationBase notification)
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
                    // Stepping the index back after a removal means the item that slid into this
                    // slot is still checked, so every matching item is removed.
                    i--;
                }
            }
        }

        public void RemoveNotification(StackDisplayNotificationBase notification, bool makeCallback = true)
        {
            int index = notifications.IndexOf(notification);
            if (index != -1)
            {
                // OnClosed runs before the item leaves the list, and only when makeCallback is
                // true.
                if (notification.OnClosed != null && makeCallback)
                {
                    notification.OnClosed(notification);
                }

                notifications.Remove(notification);
                notification.ParentStack = null;
                removeChild(notification);
                //Adjust all items above this one to be in the correct location.
                Rect rect = notification.GetBounds();
                for (int i = index; i < notifications.Count; i++)
                {
                    notifications[i].Y += rect.height + SPACING;
                }
            }
        }

        public void NotificationGraphicChanged(StackDisplayNotificationBase item)
        {
            Restack();
        }

        public void Restack()
        {
            // Every position is rebuilt from scratch with the same rule as AddNotification, so a
            // size change in any item reaches all items above it.
            int Y = 0;
            for (int i = 0; i < notifications.Count; i++)
            {
                if (i > 0)
                {
                    StackDisplayNotificationBase lastNotification = notifications[i - 1];
                    Rect rect = lastNotification.GetBounds();
                    rect.x += lastNotification.X;
                    rect.y += lastNotification.Y;

                    Y = (int)(rect.yMin - SPACING);
                }

                notifications[i].Y = Y - 60;
            }
        }

        public void ClearItems(bool makeCallbacks = true)
        {
            // Walking from the end means an OnClose that removes the item (AddNotification sets it
            // to CloseNotification) leaves the lower indices still valid. The list is cleared once
            // at the end.
            for (int i = notifications.Count - 1; i >= 0; i--)
            {
                var notification = notifications[i];

                if (notification.OnClose != null && makeCallbacks)
                {
                    notification.OnClose(notification);
                }

                removeChild(notification);
            }

            notifications.Clear();
        }
        public Vector2 GetEventTokenPosition(int eventID)
        {
            foreach (var notif in notifications)
            {
                // The first notification that reports itself as an event notification supplies the
                // position; if none does, (0, 0) is returned.
                if (notif.IsEventNotification())
                {
                    return notif.GetIconPostion();
                }
            }

            return new Vector2(0, 0);
        }

        public void Update(float timeElapsed)
        {
            // Without a current area there is no click rate to check.
            if (parentUIController.GameController.Area == null)
            {
                return;
            }

            // The flag makes each switch happen once: clicks are turned off when the rate rises
            // above 2 and back on only when it falls below 2, so a rate of exactly 2 keeps the
            // current state.
            if (parentUIController.GameController.Area.ClickRate > 2 && notificationClicksDisabled == false)
            {
                notificationClicksDisabled = true;
                foreach (var item in notifications)
                {
                    item.DisableClick(true);
                }
            }
            else if (notificationClicksDisabled && parentUIController.GameController.Area.ClickRate < 2)
            {
                notificationClicksDisabled = false;
                foreach (var item in notifications)
                {
                    item.DisableClick(false);
                }
            }
        }
    }
}
