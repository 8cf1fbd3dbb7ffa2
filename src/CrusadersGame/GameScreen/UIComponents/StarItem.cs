/*
 * Shows an animated star attached to a parent drawable while star notifications are enabled in
 * user options. Show adds it once and starts a loop: the star scales from 1 to 1.5 while shaking
 * over 0.3 seconds, snaps back to normal size, waits 0.75 seconds, and repeats. Hide, called
 * directly or triggered by pressing the star, detaches it, ends the loop through Stop and runs the
 * callback passed to Show.
 */
using System;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class StarItem : Drawable
    {
        private Drawable starIcon = new Drawable("NewIconLarge");
        private SimpleTween starShakeAnim = new SimpleTween();
        private SimpleTween starScaleAnim = new SimpleTween();

        private SimpleTimer timer = new SimpleTimer();
        private Drawable parentClip;
        private Action callbackFunction;
        /// <summary>
        /// Guards Show and Hide, so repeated calls neither add the star twice nor run the callback
        /// twice.
        /// </summary>
        private bool active;
        private float duration = 0.3f;
        private float waitDuration = 0.75f;
        private float maxRotationAngle = 20f;

        public StarItem(bool enableMouseEvents = true)
        {
            addChild(starIcon);
            if (enableMouseEvents)
            {
                starIcon.Events.MouseDown += MouseDownEvent;
            }
            else
            {
                starIcon.MouseEnabled = enableMouseEvents;
            }
        }

        private void MouseDownEvent(Drawable e)
        {
            Hide();
        }

        public void Show(Drawable parentClip, Action callbackFunction = null)
        {
            // The callback is stored even when notifications are off and the method returns early;
            // Hide only runs it if the star was actually shown.
            this.callbackFunction = callbackFunction;

            if (!User.UserOptions.StarNotifcations)
            {
                return;
            }

            if (!active)
            {
                this.parentClip = parentClip;
                parentClip.addChild(this);
                StartAnimation();
                active = true;
            }
        }

        public void Hide()
        {
            if (active)
            {
                if (parentClip != null)
                {
                    parentClip.removeChild(this);
                }
                Stop();
                active = false;

                if (callbackFunction != null)
                    callbackFunction();
            }
        }

        public void Stop()
        {
            starScaleAnim.Stop();
            starShakeAnim.Stop();
            timer.Stop();
            // Clearing the finish handlers breaks the loop, since the scale tween's OnFinish is
            // what schedules the next StartAnimation.
            timer.OnFinish = null;
            starScaleAnim.OnFinish = null;
        }

        private void StartAnimation()
        {
            // Checked on every pass of the loop, so turning the option off ends the animation at
            // its next repeat and hides the star.
            if (!User.UserOptions.StarNotifcations)
            {
                Hide();
                return;
            }

            starScaleAnim.Init(v =>
            {
                starIcon.ScaleX = v;
                starIcon.ScaleY = v;
            }, SimpleTween.EaseLinear, 1f, 1.5f, duration);

            starShakeAnim.Init(v =>
            {
                // The input runs from 0 to 12.56, about two full sine periods, so the star tilts
                // up to maxRotationAngle each way twice per pulse.
                starIcon.Rotation = (float)Math.Sin(v) * maxRotationAngle;
            }, SimpleTween.EaseLinear, 0f, 12.56f, duration);

            starScaleAnim.OnFinish = () =>
            {
                starIcon.ScaleX = 1f;
                starIcon.ScaleY = 1f;
                timer.Start(waitDuration, StartAnimation);
            };
        }
    }
}
