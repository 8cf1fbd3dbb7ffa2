/*
 * Slides a dialog vertically between a point below the screen and a resting point in the lower
 * half, horizontally centred in both cases. TransitionIn and TransitionOut set the start, the
 * target and a 0.5 s duration, then Transition works out both positions and moves the dialog to
 * the start. It then creates two quad ease-out tweens. The callback runs when the y tween
 * finishes, which also clears Active.
 */
using System;
using UnityEngine;

using UnityGameEngine.Core;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Dialogs
{
    /// <summary>
    /// DialogTransitionerPopup is a DialogTransitioner that provides specifically a slide-up type transition.  It is pretty much
    /// only useful for the FullDialogPanel and MessageBox types.
    /// </summary>
    public class DialogTransitionerPopup : DialogTransitioner
    {
        private enum TransitionLocation
        {
            OffScreenBottom,
            CenterBottom
        }

        private TransitionLocation start;
        private TransitionLocation target;
        private float time;
        
        public DialogTransitionerPopup(Dialog d) : base(d)
        {

        }

        public override void TransitionOut(Action FinishHide)
        {
            this.start = TransitionLocation.CenterBottom;
            this.target = TransitionLocation.OffScreenBottom;
            this.time = 0.5f;

            Transition(FinishHide);
        }

        public override void TransitionIn(Action FinishSlide)
        {
            this.start = TransitionLocation.OffScreenBottom;
            this.target = TransitionLocation.CenterBottom;
            this.time = 0.5f;

            Transition(FinishSlide);
        }

        protected override void Transition(Action callback)
        {
            this.Active = true;

            // A DialogWidth or DialogHeight of 0 is treated as unset and filled once from the
            // dialog's current size.
            if (this.dialog.DialogWidth == 0)
                this.dialog.DialogWidth = (int)this.dialog.Width;
            if (this.dialog.DialogHeight == 0)
                this.dialog.DialogHeight = (int)this.dialog.Height;
       
            int w = EngineSettings.ScreenWidth;
            int h = EngineSettings.ScreenHeight;

            Vector2 start = new Vector2(0, 0);
            switch (this.start)
            {
                case TransitionLocation.OffScreenBottom:
                    // Worked example for a 1024x768 screen and a 400x200 dialog: x = (1024 - 400)
                    // / 2 = 312, and the off-screen y is 768 + 200 = 968.
                    start.x = (w - this.dialog.DialogWidth) / 2;
                    start.y = h + this.dialog.DialogHeight;
                    break;

                case TransitionLocation.CenterBottom:
                    start.x = (w - this.dialog.DialogWidth) / 2;
                    // Same example: 384 + (384 - 200) / 2 = 476, which centres the dialog within
                    // the lower half of the screen.
                    start.y = h/2 + (h/2 - this.dialog.DialogHeight)/2;
                    break;
            }

            Vector2 target = GetTargetPosition();

            SimpleTween xt = new SimpleTween((float x) => { this.dialog.X = x; }, SimpleTween.TweenType.QuadEaseOut, start.x, target.x, this.time, true);
            SimpleTween yt = new SimpleTween((float y) => { this.dialog.Y = y; }, SimpleTween.TweenType.QuadEaseOut, start.y, target.y, time, true);

            // The dialog is moved to the start point at once, so it does not show at its old
            // position before the tweens begin.
            this.dialog.X = start.x;
            this.dialog.Y = start.y;
            // Both tweens share one duration, so only the y tween's finish is used to end the
            // transition.
            yt.OnFinish = () =>
            {
                this.Active = false;
                if (callback != null)
                    callback();
            };

        }

        public override Vector2 GetTargetPosition()
        {
            // Uses the same formulas as the start position in Transition, but driven by the target
            // field, so it reports where the current or last transition ends.
            int w = EngineSettings.ScreenWidth;
            int h = EngineSettings.ScreenHeight;

            Vector2 target = new Vector2(0, 0);
            switch (this.target)
            {
                case TransitionLocation.OffScreenBottom:
                    target.x = (w - this.dialog.DialogWidth) / 2;
                    target.y = h + this.dialog.DialogHeight;
                    break;

                case TransitionLocation.CenterBottom:
                    target.x = (w - this.dialog.DialogWidth) / 2;
                    target.y = h / 2 + (h / 2 - this.dialog.DialogHeight) / 2;
                    break;
            }

            return target;
        }
    }
}
