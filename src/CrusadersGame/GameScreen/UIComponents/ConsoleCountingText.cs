/*
 * Shows a percentage followed by a value in parentheses, for example "percent% ( value )", and can
 * animate both numbers toward new targets. SetValues stores absolute values and uses the sign of
 * the incoming value only to choose the tint. It either snaps the text at once or starts two
 * 1.5-unit quad-ease-out tweens, one for the value and one for the percent. The tween callbacks
 * add their delta to the starting numbers and redraw the text using the font and alignment last
 * used. When the value tween finishes, SetValues is called again without animation, which shows
 * the exact targets and restores BaseColor.
 */
using UnityEngine;
using System;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class ConsoleCountingText : Drawable
    {
        public Color ValuePositiveColor { get; set; }
        public Color ValueNegativeColor { get; set; }
        public Color BaseColor { get; set; }

        /// <summary>
        /// Remembered so that later redraws with no font or alignment given reuse whatever was last
        /// applied.
        /// </summary>
        protected string lastFont = "Verdana12";
        protected string lastAlign = "left";
        
        private string prefix = string.Empty;
        public string Prefix { 
            get { return prefix; } 
            set { prefix = value; }
        }

        private string postfix = string.Empty;
        public string Postfix { 
            get { return postfix; } 
            set { postfix = value; }
        }
        
        /// <summary>
        /// Each tween runs from 0 to the difference between target and start, and its callback adds
        /// that delta back onto the start value.
        /// </summary>
        SimpleTweenDouble valueTween = new SimpleTweenDouble();
        SimpleTweenDouble percentTween = new SimpleTweenDouble();

        /// <summary>
        /// targetValue is the absolute number being animated toward, animationStartValue is what
        /// was on screen when the current animation began, and currentDisplayedValue is what is
        /// shown now; the percent fields mirror these.
        /// </summary>
        private double targetValue, animationStartValue, currentDisplayedValue;
        private double targetPercent, animationStartPercent, currentDisplayedPercent;

        /// <summary>
        /// Only updated for non-zero input, so a zero value keeps the colour choice of the previous
        /// non-zero call.
        /// </summary>
        private bool isPositiveValue;


        public ConsoleCountingText()
        {
            this.BaseColor = Color.white;

            this.ValuePositiveColor = Color.green;
            this.ValueNegativeColor = Color.red;
        }

        /// <summary>
        /// Sets only the targets and draws nothing, so a later animated SetValues with this same
        /// value and no running tween takes the snap path instead of animating.
        /// </summary>
        public void SetInitialValue(double value, double percent)
        {
            this.targetValue = value;
            this.targetPercent = percent;
        }

        /// <summary>
        /// A null font or alignment falls back to the last used one, which is then stored again;
        /// the prefix and postfix always wrap the text.
        /// </summary>
        public override void SetText(string text, string font = null, string align = null, float spacing = 1.0f) 
        {
            if (font == null) {
                font = lastFont;
            }
            
            if (align == null) {
                align = lastAlign;
            }
            
            lastFont = font;
            lastAlign = align;
            
            base.SetText(this.prefix + text + this.postfix, font, align, spacing);
        }

        public void SetValues(double newValue, double newPercent, bool animate, string font = null, string align = null)
        {
            if (font == null) {
                font = lastFont;
            }

            if (align == null) {
                align = lastAlign;
            }

            lastFont = font;
            lastAlign = align;

            // The sign is read here, before Math.Abs below discards it.
            if (newValue > 0)
            {
                this.isPositiveValue = true;
            }
            else if (newValue < 0)
            {
                this.isPositiveValue = false;
            }

            newValue = Math.Abs(newValue);
            newPercent = Math.Abs(newPercent);

            // The snap path: used when animation is off, or when the value already equals the
            // target and nothing is animating. A percent-only change with an unchanged value
            // therefore appears instantly.
            if (!animate || (newValue == targetValue && !valueTween.Active))
            {
                this.Tint = this.BaseColor;
                this.currentDisplayedValue = newValue;
                this.currentDisplayedPercent = newPercent;
                this.SetText(this.ValueString(this.currentDisplayedValue, this.currentDisplayedPercent), font, align);
                return;
            }

            // Example: 40 is shown and 100 arrives, so the tween runs 0 to 60 and UpdateAnimation
            // shows 40 + delta until it reaches 100.
            this.targetValue = newValue;
            this.animationStartValue = this.currentDisplayedValue;

            this.valueTween.Init(
                UpdateAnimation, 
                SimpleTweenDouble.QuadEaseOut,
                0.0f, 
                this.targetValue - this.animationStartValue, 
                1.5f
            );

            // Only the value tween has a finish handler, and that handler snaps both value and
            // percent to their targets.
            this.valueTween.OnFinish = AnimationComplete;

            this.targetPercent = newPercent;
            this.animationStartPercent = this.currentDisplayedPercent;

            this.percentTween.Init(
                UpdateAnimationPercent, 
                SimpleTweenDouble.QuadEaseOut, 
                0.0f, 
                this.targetPercent - this.animationStartPercent, 
                1.5f
            );

            // The tint stays on the sign colour while animating; the snap path resets it to
            // BaseColor.
            this.Tint = isPositiveValue ? this.ValuePositiveColor : this.ValueNegativeColor;
        }

        public void UpdateAnimation(double delta)
        {
            this.currentDisplayedValue = this.animationStartValue + delta;

            this.SetText(
                this.ValueString(
                    this.currentDisplayedValue, 
                    this.currentDisplayedPercent
                ), 
                this.lastFont, 
                this.lastAlign
            );
        }

        public void UpdateAnimationPercent(double delta)
        {
            this.currentDisplayedPercent = this.animationStartPercent + delta;

            this.SetText(this.ValueString(
                this.currentDisplayedValue,
                this.currentDisplayedPercent),
                this.lastFont,
                this.lastAlign
            );
        }

        public void AnimationComplete()
        {
            // No alignment is passed, but the null fallback in SetValues supplies lastAlign.
            // Because the targets are already absolute, isPositiveValue is left unchanged.
            this.SetValues(this.targetValue, this.targetPercent, false, this.lastFont);
        }

        /// <summary>
        /// Both numbers go through Utils.FormatBigNumber with its second argument set to true.
        /// </summary>
        private string ValueString(double value, double percent)
        {
            return Utils.FormatBigNumber(percent, true) + "% ( " + Utils.FormatBigNumber(value, true) + " )";
        }
    }
}
