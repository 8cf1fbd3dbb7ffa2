/*
 * Animates a dialog growing from zero scale at a start point to full size at an end point, and
 * shrinking back along the same path when hidden. SetValues stores the points and the duration,
 * and TransitionIn fills in screen-centre defaults when no start point was set. Both directions
 * run through Transition, which restarts four tweens (x scale, y scale, x position, y position). A
 * CountWaiter runs the callback only after all four finish. Active stays true from the start of a
 * transition until that point.
 */
using System;

using UnityEngine;

using UnityGameEngine.Core;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Dialogs
{
    /// <summary>
    /// DialogTransitionerExpand is a DialogTransitioner subclass that provides a transition that
    /// has the dialog "burst" out of the middle of the screen (usually) to given dimensions.  It then
    /// hides the dialog to the same location.  It can be used for any dialog.
    /// </summary>
    public class DialogTransitionerExpand : DialogTransitioner
    {
        private CountWaiter waiter = new CountWaiter(CountWaiter.CountWaiterMode.WaitForGo);

        private SimpleTween sx = new SimpleTween();
        private SimpleTween sy = new SimpleTween();
        private SimpleTween dx = new SimpleTween();
        private SimpleTween dy = new SimpleTween();
        
        private bool dontSettle;

        private float popInTime = 0.3f;
        /// <summary>
        /// -1 means no start point has been set, which TransitionIn checks before animating in.
        /// </summary>
        private float startX = -1;
        private float startY = -1;
        private float endX;
        private float endY = -1;
        private bool enter;

        public DialogTransitionerExpand(Dialog d) : base(d)
        {
        }

        public void SetValues(float startX, float startY, float endX = -1f, float endY = -1f, bool dontSettle = false)
        {
            this.dontSettle = dontSettle;

            // A true dontSettle gives 0.3 s, otherwise 0.2 s.
            popInTime = dontSettle ? 0.3f : 0.2f;
            
            // Passing -1 for endX leaves the previous end point unchanged, and endY is updated
            // only together with endX.
            if (endX != -1)
            {
                this.endX = endX;
                this.endY = endY;
            }

            this.startX = startX;
            this.startY = startY;
        }

        public override void TransitionOut(Action FinishHide)
        {
            enter = false;
            Transition(FinishHide);
        }

        public override void TransitionIn(Action FinishSlide)
        {
            if (startX == -1)
            {
                // Start and end both go to the screen centre, so the dialog only scales. For
                // 1024x768 both points are (512, 384).
                SetValues(EngineSettings.ScreenWidth / 2, EngineSettings.ScreenHeight / 2, EngineSettings.ScreenWidth / 2, EngineSettings.ScreenHeight / 2);
            }

            enter = true;
            Transition(FinishSlide);
        }

        protected override void Transition(Action callback)
        {
            Active = true;

            // Stopping all four tweens first keeps a transition that interrupts another from
            // having two tweens write the same property.
            this.sx.Stop();
            this.sy.Stop();
            this.dx.Stop();
            this.dy.Stop();

            if (enter)
            {
                // Entering begins at zero scale so the dialog grows from nothing.
                dialog.ScaleX = 0;
                dialog.ScaleY = 0;
            }

            if (enter)
            {
                sx.Init((float v) => { dialog.ScaleX = v; }, SimpleTween.SineWaveIn, 0f, 1f, popInTime, false);
                sy.Init((float v) => { dialog.ScaleY = v; }, SimpleTween.SineWaveIn, 0f, 1f, popInTime, false);

                dx.Init((float v) => { dialog.X = v; }, SimpleTween.SineWaveIn, startX, endX, popInTime, false);
                dy.Init((float v) => { dialog.Y = v; }, SimpleTween.SineWaveIn, startY, endY, popInTime, false);
            }
            else
            {
                // Exit reverses the entry: linear easing from full size at the end point back to
                // zero at the start point.
                sx.Init((float v) => { dialog.ScaleX = v; }, SimpleTween.EaseLinear, 1f, 0f, popInTime, false);
                sy.Init((float v) => { dialog.ScaleY = v; }, SimpleTween.EaseLinear, 1f, 0f, popInTime, false);

                dx.Init((float v) => { dialog.X = v; }, SimpleTween.EaseLinear, endX, startX, popInTime, false);
                dy.Init((float v) => { dialog.Y = v; }, SimpleTween.EaseLinear, endY, startY, popInTime, false);
            }

            // The callback clears Active before calling the caller's action, so code run by the
            // callback sees the transition as finished.
            this.waiter.Init(() =>
            {
                Active = false;
                if (callback != null)
                    callback();
            });
            // The count of 4 matches the four tweens whose OnFinish handlers are attached next.
            this.waiter.WaitMany(4);

            sx.OnFinish = this.waiter.WaitDone;
            sy.OnFinish = this.waiter.WaitDone;
            dx.OnFinish = this.waiter.WaitDone;
            dy.OnFinish = this.waiter.WaitDone;

            // Go is called only after all four OnFinish handlers are attached.
            this.waiter.Go();
        }

        public override Vector2 GetTargetPosition()
        {
            // Reports the end point, where the dialog rests after entering.
            return new Vector2(endX, endY);
        }
    }
}
