/*
 * Hosts one notification at a time (upgrade, achievement or welcome-back) inside a clip whose
 * alpha is tweened. ShowNotification attaches this object to the parent clip if needed, swaps in
 * the child that matches the def's type, fades the contents in and can start a timer that calls
 * Dismiss. Dismiss fades out; when the fade ends it clears Active and calls OnComplete, while a
 * second Dismiss during the fade finishes at once. The Open properties and GetWidth/GetHeight tell
 * which child is showing by whether it has a parent, because SetContents leaves at most one
 * attached.
 */
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;
using UnityGameEngine.GamePad;
using UnityGameEngine;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class Notification : Drawable
    {
        /// <summary>
        /// ShowNotification sets this, and only a finished dismissal clears it, so it stays true
        /// through the fade-out.
        /// </summary>
        public bool Active;
        /// <summary>
        /// Runs when a dismissal finishes, either from the fade-out tween or from a repeated
        /// Dismiss.
        /// </summary>
        public System.Action OnComplete;

        private UpgradeNotification upgradeNotification = new UpgradeNotification();
        private AchievementNotification achievementNotification = new AchievementNotification();
        private WelcomeBackNotification welcomeBackNotification = new WelcomeBackNotification();
        private Drawable contentsClip = new Drawable();
        /// <summary>
        /// Offset applied by the last SetY, kept so the next call can take it back out before
        /// adding the new one.
        /// </summary>
        private int startY = 0;
        private int minHeight = 115;
        private SimpleTimer hideTimer = new SimpleTimer();
        private bool waitingForFadeIn;
        private bool waitingForFadeOut;
        private SimpleTween contentFadeTween = new SimpleTween();
        private SimpleTween showAndHideTween = new SimpleTween();
        private Drawable parentClip;
        private int notificationWidth;
        private int notificationHeight;

        public Notification(Drawable parentClip)
        {
            Width = 530;
            Height = 100;
            this.parentClip = parentClip;
            addChild(contentsClip);
            startY = 0;
            minHeight = 115;
            contentsClip.Alpha = 0;
            // A mouse down anywhere on the contents dismisses the notification, whichever child is
            // showing.
            contentsClip.Events.MouseDown += new DrawableEventDispatcher.EventHandler(Clicked);
            isGamepadTraversible = true;
            contentsClip.IsGamepadTraversible = true;
        }

        public bool UpgradeOpen
        {
            get
            {
                return upgradeNotification.HasParent;
            }
        }

        public bool AchievementOpen
        {
            get
            {
                return achievementNotification.HasParent;
            }
        }

        public bool WelcomeBackOpen
        {
            get
            {
                return welcomeBackNotification.HasParent;
            }
        }

        public WelcomeBackNotification WelcomeBackNotification
        {
            get
            {
                return welcomeBackNotification;
            }
        }

        public void Clicked(Drawable d)
        {
            Dismiss();
        }

        public void ShowNotification(NotificationDef notificationDef)
        {
            Active = true;
            // Show both attaches this object to parentClip and starts a 0.2 s alpha tween. That
            // tween and the content fade both drive contentsClip.Alpha.
            if (Parent == null)
            {
                Show();
            }

            SetContents(notificationDef);
            FadeInContents();

            // Any countdown left from an earlier notification is cancelled first. A
            // HideAfterSeconds of -1 keeps the notification up until it is clicked or dismissed.
            hideTimer.Stop();
            if (notificationDef.HideAfterSeconds != -1)
            {
                hideTimer.Start(notificationDef.HideAfterSeconds, Dismiss, false);
            }
        }

        public void SetY(int y)
        {
            // Only the difference moves Y. With Y at 40 and startY at 10, SetY(25) gives 40 - 10 +
            // 25 = 55, so other changes made to Y are kept.
            Y -= startY;
            startY = y;
            Y += startY;
        }

        public int GetWidth()
        {
            // The children are checked in a fixed order and the first attached one wins. With none
            // attached, the size last passed to Layout is returned, which is -1 for height after
            // SetContents.
            if (upgradeNotification.HasParent)
            {
                return upgradeNotification.GetWidth();
            }

            if (achievementNotification.HasParent)
            {
                return achievementNotification.GetWidth();
            }

            if (welcomeBackNotification.HasParent)
            {
                return welcomeBackNotification.GetWidth();
            }

            return notificationWidth;
        }

        public int GetHeight()
        {
            if (upgradeNotification.HasParent)
            {
                return upgradeNotification.GetHeight();
            }

            if (achievementNotification.HasParent)
            {
                return achievementNotification.GetHeight();
            }

            if (welcomeBackNotification.HasParent)
            {
                return welcomeBackNotification.GetHeight();
            }

            return notificationHeight;
        }

        private void SetContents(NotificationDef notificationDef)
        {
            // All three children are detached first so that only the matching one ends up under
            // contentsClip; a type that matches none leaves the clip empty.
            upgradeNotification.RemoveFromParent();
            achievementNotification.RemoveFromParent();
            welcomeBackNotification.RemoveFromParent();

            if (notificationDef.Type == NotificationDef.NotificationType.Upgrade)
            {
                contentsClip.addChild(upgradeNotification);
                // Each child's click callback goes through Clicked, so a click on the child, or
                // the achievement's console timer, ends in Dismiss.
                upgradeNotification.Init(notificationDef.Upgrade, () => { Clicked(null); });
            }
            else if (notificationDef.Type == NotificationDef.NotificationType.Achievement)
            {
                contentsClip.addChild(achievementNotification);
                achievementNotification.Init(notificationDef.Achievement, () => { Clicked(null); });
            }
            else if (notificationDef.Type == NotificationDef.NotificationType.WelcomeBack)
            {
                contentsClip.addChild(welcomeBackNotification);
                welcomeBackNotification.Init(notificationDef.GoldReceived, notificationDef.TimeAway, notificationDef.SpedUpSeconds, () => { Clicked(null); });
            }

            // Every child is laid out, attached or not, with width 530 and height -1.
            Layout(530, -1);
        }

        public void Layout(int width, int height)
        {
            notificationHeight = height;
            notificationWidth = width;
            // UpgradeNotification works out its own size and AchievementNotification ignores these
            // values, so for those children the arguments only become the fallback size returned
            // by GetWidth and GetHeight.
            upgradeNotification.Layout(width, height);
            achievementNotification.Layout(width, height);
            welcomeBackNotification.Layout(width, height);
        }

        private void FadeInContents()
        {
            waitingForFadeIn = true;
            contentFadeTween.Stop();
            // The tween starts from the current alpha rather than 0, so showing again mid-fade-out
            // rises smoothly to 1 over 0.3 s.
            contentFadeTween.Init((float f) => { contentsClip.Alpha = f; }, SimpleTween.EaseLinear, contentsClip.Alpha, 1, 0.3f);
            // Assigning OnFinish here replaces the handler from the previous fade, so the handler
            // matches the direction just started.
            contentFadeTween.OnFinish = FadeInComplete;
        }

        private void FadeOutContents()
        {
            waitingForFadeOut = true;
            contentFadeTween.Stop();
            contentFadeTween.Init((float f) => { contentsClip.Alpha = f; }, SimpleTween.EaseLinear, contentsClip.Alpha, 0, 0.3f);
            contentFadeTween.OnFinish = FadeOutComplete;
        }

        private void FadeInComplete()
        {
            waitingForFadeIn = false;
        }

        private void FadeOutComplete()
        {
            waitingForFadeOut = false;
            Active = false;
            if (OnComplete != null)
            {
                OnComplete();
            }
        }

        public void Dismiss()
        {
            // The first call stops the auto-hide timer and starts the fade-out. A call made while
            // that fade is still running ends it at once and clears the tween's OnFinish, so
            // FadeOutComplete cannot call OnComplete a second time.
            if (waitingForFadeOut == false)
            {
                hideTimer.Stop();
                FadeOutContents();
            }
            else
            {
                //Finish up what we are waiting for.
                waitingForFadeOut = false;
                Active = false;
                contentFadeTween.OnFinish = null;
                if (OnComplete != null)
                {
                    OnComplete();
                }
            }
        }

        public void Show()
        {
            parentClip.addChild(this);
            if (showAndHideTween != null) showAndHideTween.Stop();
            // Alpha rises to 1 over 0.2 s. No OnFinish handler is set here.
            showAndHideTween.Init((float f) => { contentsClip.Alpha = f; }, SimpleTween.EaseLinear, contentsClip.Alpha, 1, .2f);
        }

        public void Hide()
        {
            if (showAndHideTween != null) showAndHideTween.Stop();
            showAndHideTween.Init((float f) => { contentsClip.Alpha = f; }, SimpleTween.EaseLinear, contentsClip.Alpha, 0, .2f);
            // Removal from parentClip waits until alpha reaches 0; after that, gamepad selection
            // moves to the closest remaining element.
            showAndHideTween.OnFinish = HideFadeComplete;
        }
        public void HideFadeComplete()
        {
            parentClip.removeChild(this);
            GamepadManager.Instance.RefreshOwner(GamepadManager.SelectionType.Closest);
        }
    }
}
