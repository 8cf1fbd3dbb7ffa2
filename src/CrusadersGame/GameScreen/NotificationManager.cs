/*
 * Queues on-screen notifications and shows them one at a time through a single Notification
 * display. Each PushNotification overload returns early if the tutorial blocks notifications;
 * otherwise it builds a NotificationDef, appends it and calls ShowNextNotification. That method
 * shows the oldest queued entry when the display is idle, or dismisses the current one so the
 * queue moves on. The display's OnComplete handler calls ShowNextNotification again, and once the
 * queue is empty the display hides and AllNotificationsCleared fires once. Init must run before
 * any push or layout, since the display is created there.
 */
using System;
using System.Collections.Generic;
using UnityGameEngine;
using UnityGameEngine.Display;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Utilities;
using CrusadersGame.SpecialEvent;

namespace CrusadersGame.GameScreen
{
    public class NotificationManager
    {
        private UIController parentUIController = null;
        public Notification notificationDisplay = null;
        protected SimpleTimer autoDismissTimer = null;

        private List<NotificationDef> notifications = new List<NotificationDef>();
        private List<NotificationDef> areaChangedDismissNotifications = new List<NotificationDef>();

        /// <summary>
        /// One-shot callback, set to null right after it runs on an empty queue.
        /// </summary>
        public Action AllNotificationsCleared;

        public NotificationManager(UIController parentUIController)
        {
            this.parentUIController = parentUIController;

        }

        public void Init()
        {
            // The display is created only once, even if Init runs again.
            if (notificationDisplay == null)
            {
                notificationDisplay = new Notification(parentUIController.GameController.GameScreen.UILayer);
                notificationDisplay.OnComplete = () =>
                {
                    ShowNextNotification(false);
                };
            }

            parentUIController.GameController.ActiveCampaignData.EventDispatcher.AchievementUnlocked += AchievementUnlocked;
        }

        private void AchievementUnlocked(ActiveCampaignData acd, AchievementDef achievementDef)
        {
             PushNotification(achievementDef);
        }
        private void UpgradeObtained(ActiveCampaignData acd, UpgradeDef upgrade)
        {
            PushNotification(upgrade);
        }

        private void GameReset(ActiveCampaignData acd = null)
        {
            // Queued notifications are dropped before the reset notice goes in, and the notice is
            // not dismissed on area change.
            ClearAllNotifications();
            PushNotification(CrusadersGameDataSet.Instance.GetTextDefineByKey("notification_soft_reset_title"),
                   (int)CrusadersGraphics.icon_bm_prestige, CrusadersGameDataSet.Instance.GetTextDefineByKey("notification_soft_reset_desc"), false);
        }

        public void GoldGainedNotification(int secondsAway, double goldGainedWhileAway, int spedUpSeconds = 0)
        {
            // Nothing is shown in Twitch Plays mode.
            if (GameSettings.IsTwitchPlays)
                return;
            PushNotification(goldGainedWhileAway, secondsAway, spedUpSeconds);
        }
        public void XPGainedNotification(int xpGainedWhileAway)
        {
        }
        public void EventTokensGainedNotification(SpecialEventHandler specialEvent, int amount)
        {
            // The tokens go straight to the welcome-back panel instead of the queue.
            notificationDisplay.WelcomeBackNotification.AddEventCurrency(specialEvent, amount);
        }

        public void PushNotification(UpgradeDef upgrade)
        {
            if (IsTutorialBlocking())
                return;
            NotificationDef notification = new NotificationDef();
            notification.Type = NotificationDef.NotificationType.Upgrade;
            notification.Upgrade = upgrade;
            notification.DismissOnAreaChange = false;
            // Upgrade notices hide themselves after 6 seconds.
            notification.HideAfterSeconds = 6;

            notifications.Add(notification);

            ShowNextNotification(false);
        }

        public void PushNotification(AchievementDef achievement)
        {
            if (IsTutorialBlocking())
                return;
            NotificationDef notification = new NotificationDef();
            notification.Type = NotificationDef.NotificationType.Achievement;
            notification.Achievement = achievement;
            // A HideAfterSeconds of -1 is used for achievements and welcome-back notices, while
            // the other kinds get positive values.
            notification.HideAfterSeconds = -1;

            notifications.Add(notification);

            // Passing true means an open notification is not dismissed to make way for this one.
            ShowNextNotification(true);
        }

        public void PushNotification(double goldReceived, int timeAway, int spedUpTime)
        {
            if (IsTutorialBlocking())
                return;
            NotificationDef notification = new NotificationDef();
            notification.Type = NotificationDef.NotificationType.WelcomeBack;
            notification.TimeAway = timeAway;
            notification.GoldReceived = goldReceived;
            notification.SpedUpSeconds = spedUpTime;
            notification.DismissOnAreaChange = false;
            notification.HideAfterSeconds = -1;

            notifications.Add(notification);

            ShowNextNotification(false);
        }

        public void PushNotification(string name, int graphicID, string desc, bool dismissOnAreaChanged = false)
        {
            if (IsTutorialBlocking())
                return;
            NotificationDef notification = new NotificationDef(name, graphicID, desc);
            notification.DismissOnAreaChange = dismissOnAreaChanged;
            // Generic notices hide after 10 seconds.
            notification.HideAfterSeconds = 10;

            notifications.Add(notification);

            ShowNextNotification(false);
        }

        public bool IsTutorialBlocking()
        {
            // Blocks only while a tutorial is active and that tutorial sets the
            // block_notifications option.
            return parentUIController.GameController.TutorialActive && parentUIController.GameController.TutorialController.Option("block_notifications");
        }

        public void ShowNextNotification(bool achievement)
        {
            // Notifications run first in, first out: index 0 is taken out and shown, then the
            // layout is redone for its size.
            if(!notificationDisplay.Active)
            {
                if (notifications.Count > 0)
                {
                    NotificationDef notification = notifications[0];
                    notifications.RemoveAt(0);

                    notificationDisplay.ShowNotification(notification);
                    Layout(GameSettings.ScreenWidth, GameSettings.ScreenHeight);
                }
                else
                {
                    notificationDisplay.Hide();

                    if (AllNotificationsCleared != null)
                    {
                        AllNotificationsCleared();
                        AllNotificationsCleared = null;
                    }
                }
            }
            else if (!notificationDisplay.WelcomeBackOpen && !achievement)
            {
                notificationDisplay.Dismiss();
            }
        }

        public void Clear()
        {
            // Unsubscribes the campaign event handlers.
            parentUIController.GameController.ActiveCampaignData.EventDispatcher.UpgradePurchased -= UpgradeObtained;
            parentUIController.GameController.ActiveCampaignData.EventDispatcher.AchievementUnlocked -= AchievementUnlocked;
        }

        public void Layout(int width, int height)
        {
            int displayWidthCheck = notificationDisplay.GetWidth();
            // A display as wide as the screen is pinned to the origin. A narrower one is centred
            // horizontally, with its bottom edge 5/16 of the screen height above the bottom, e.g.
            // screen height 1080 gives an offset of 337.5 plus the display height.
            if (displayWidthCheck == width)
            {
                notificationDisplay.X = 0;
                notificationDisplay.Y = 0;
            }
            else
            {
                notificationDisplay.X = (width - notificationDisplay.GetWidth()) / 2;
                notificationDisplay.SetY(height - (int)((GameSettings.ScreenHeight * 5 / 16f + notificationDisplay.GetHeight())));
            }
        }

        public void OnAreaChanged(ActiveCampaignData acd, AreaLevel area)
        {
            // Stepping i back after RemoveAt checks the item that moved into the freed slot; the
            // notification on screen is not affected.
            for(int i = 0; i < notifications.Count; ++i)
            {
                if (notifications[i].DismissOnAreaChange)
                    notifications.RemoveAt(i--);
            }
        }


        /// <summary>
        /// Hides the display without firing AllNotificationsCleared.
        /// </summary>
        public void ClearAllNotifications()
        {
            notifications.Clear();
            notificationDisplay.Hide();
        }
    }
}
