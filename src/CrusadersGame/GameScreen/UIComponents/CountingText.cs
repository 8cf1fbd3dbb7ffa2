/*
 * Shows a number, with an optional prefix, and animates changes over a 1.5-unit quad-ease-out
 * tween. The text is tinted with ValueUpColor or ValueDownColor while counting, and a rising or
 * falling sound plays unless the active campaign is paused. OnAnimationChanged tells listeners
 * when counting starts and stops, and it fires only when the state actually flips. When the tween
 * finishes, SetValue runs without animation to show the exact target and restore BaseColor.
 * SetTempFinalValueForSizing and RestoreOriginalValue let a caller briefly show the final number,
 * for example to measure it, and then resume the count.
 */
using UnityEngine;
using CrusadersGame.User;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using System;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class CountingText : Drawable
    {
        public Color ValueUpColor { get; set; }
        public Color ValueDownColor { get; set; }
        public Color BaseColor { get; set; }

        protected string lastFont = "Verdana12";
        protected string lastAlign = "left";
        private string prefix = string.Empty;

        public string Prefix
        {
            get { return this.prefix; }
            set { this.prefix = value; }
        }

        SimpleTweenDouble valueTween = new SimpleTweenDouble();
        double target, animationStartValue, currentDisplayedValue;

        /// <summary>
        /// Raised with true or false only on a real change of the animating state; see
        /// MarkAsAnimating.
        /// </summary>
        public Action<bool> OnAnimationChanged;
        private bool animating = false;

        bool dynamicResizing = false;
        int maxWidth;
        string smallerFont;

        public CountingText()
        {
            this.BaseColor = Color.white;

            this.ValueUpColor = Color.green;
            this.ValueDownColor = Color.red;
        }

        /// <summary>
        /// Sets the target without drawing, so a later animated SetValue with the same number and
        /// no running tween snaps instead of counting.
        /// </summary>
        public void SetInitialValue(double value)
        {
            target = value;
        }

        /// <summary>
        /// A null font or alignment falls back to the last used one; the prefix is prepended to
        /// every text.
        /// </summary>
        public override void SetText(string text, string font = null, string align = null, float spacing = 1.0f)
        {
            if (font == null) {
                font = lastFont;
            }

            if (align == null) {
                align = lastAlign;
            }

            this.lastFont = font;
            this.lastAlign = align;

            base.SetText(this.prefix + text, font, align, spacing);
        }

        /// <summary>
        /// Skips the callback when the state is unchanged, so repeated true or false calls notify
        /// only once.
        /// </summary>
        private void MarkAsAnimating(bool animating) 
        {
            if (this.animating != animating) {
                this.animating = animating;

                if (this.OnAnimationChanged != null)
                {
                    this.OnAnimationChanged.Invoke(this.animating);
                }
            }
        }

        public void SetValue(double newValue, bool animate, string font = null, string align = null)
        {
            if (font == null)
            {
                font = lastFont;
            }

            if (align == null)
            {
                align = lastAlign;
            }

            lastFont = font;
            lastAlign = align;

            // The snap path stops any running count first. Listeners see true and then false
            // around the immediate update, or only the false if a count was already running.
            if (!animate || (newValue == target && !valueTween.Active))
            {
                if (valueTween.Active)
                {
                    valueTween.Stop();
                }
                target = newValue;
                MarkAsAnimating(true);
                this.Tint = this.BaseColor;
                this.currentDisplayedValue = newValue;
                this.SetText(Utils.FormatBigNumber(newValue), font, align);
                MarkAsAnimating(false);
                return;
            }

            // Counting starts from whatever is currently displayed, so a new value arriving
            // mid-count continues smoothly from the partial number.
            MarkAsAnimating(true);
            target = newValue;
            animationStartValue = currentDisplayedValue;

            // Example: 500 is shown and 200 arrives, so the tween runs 0 to -300, the tint becomes
            // ValueDownColor and the falling sound plays.
            valueTween.Init(UpdateAnimation, SimpleTweenDouble.QuadEaseOut, 0, target - animationStartValue, 1.5f);
            valueTween.OnFinish = AnimationComplete;

            this.Tint = target > animationStartValue ? ValueUpColor : ValueDownColor;
            
            // Reads the pause state through the user data singleton's active campaign.
            if (CrusadersGame.User.UserData.Instance.ActiveCampaignData.GameController.Paused == false)
            {
                //play a sound
                if (target > animationStartValue)
                {
                    // One sound ID is used for increases and another for decreases, each with the
                    // argument 0.5.
                    SoundPlayer.Instance.PlaySound(89, 0.5f);
                }
                else
                {
                    SoundPlayer.Instance.PlaySound(90, 0.5f);
                }
            }
        }

        public void EnableDynamicResizing(int maxWidth, string smallerFont)
        {
            this.dynamicResizing = true;
            this.smallerFont = smallerFont;
            this.maxWidth = maxWidth;
        }

        public void UpdateAnimation(double delta)
        {
            currentDisplayedValue = animationStartValue + delta;

            // The tint is reapplied on every step of the count.
            Tint = target > animationStartValue ? ValueUpColor : ValueDownColor;

            SetText(Utils.FormatBigNumber(currentDisplayedValue), lastFont, lastAlign);
        }

        public void AnimationComplete()
        {
            // With animation off, this takes the snap path, which shows the exact target, resets
            // the tint and marks the text as no longer animating.
            SetValue(target, false, lastFont);

            MarkAsAnimating(false);
        }

        /// <summary>
        /// double.MinValue means "show the current target". The tween is paused so its callbacks do
        /// not overwrite the temporary text; RestoreOriginalValue undoes both changes.
        /// </summary>
        public void SetTempFinalValueForSizing(double finalValue = double.MinValue) 
        {
            if (valueTween.Active)
            {
                valueTween.Pause();
            }

            SetText(Utils.FormatBigNumber(finalValue == double.MinValue ? this.target : finalValue), lastFont);
        }

        public void RestoreOriginalValue()
        {
            SetText(Utils.FormatBigNumber(currentDisplayedValue), lastFont);
            // Resumes only a tween that is both active and paused, so a count paused elsewhere is
            // only resumed if it is still active.
            if (valueTween.Active && valueTween.Paused)
            {
                valueTween.Resume();
            }
        }
    }
}
