/*
 * Pulses a glow over a button by adding a copy of the button's background graphic with additive
 * blending and cycling its alpha between a minimum and a maximum. Init must run first, since the
 * other methods use the button and glow it sets. StartGlow starts a timer whose callback runs a
 * one-cycle tween, and StopGlow or Clear end it.
 */
using System;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class ButtonGlowEffect: Drawable
    {
        private DrawableButton button;
        private Drawable glow;
        private float minAlpha;
        private float maxAlpha;

        private SimpleTimer glowTimer = new SimpleTimer();
        private SimpleTween glowTween = new SimpleTween();

        public bool IsActive { get; internal set; }

        public ButtonGlowEffect() { }

        public void Init(DrawableButton button)
        {
            this.button = button;
            // The glow reuses the background's graphic and nine-slice so it matches the button's
            // shape.
            glow = new Drawable(button.background.GraphicName);
            glow.NineRect = DefaultNineRect;
            Resize();
            glow.MouseEnabled = false;
            glow.Additive = true;
            glow.Alpha = 0;
            IsActive = false;
            button.addChild(glow);
        }

        /// <summary>
        /// Call again whenever the button's background changes size, since the glow only copies the
        /// size at that moment.
        /// </summary>
        public void Resize()
        {
            glow.Width = button.background.Width;
            glow.Height = button.background.Height;
        }

        /// <summary>
        /// This also detaches the glow from the button, so Init has to run again before another
        /// glow.
        /// </summary>
        public void Clear()
        {
            button.removeChild(glow);
            if (glowTimer.Active) glowTimer.Stop();
            if (glowTween.Active) glowTween.Stop();
            glow.Alpha = 0;
            IsActive = false;
        }

        public void StartGlow(float glowTime = 1.5f, float minAlpha=0, float maxAlpha=0.5f)
        {
            if (glowTimer.Active) glowTimer.Stop();

            this.minAlpha = minAlpha;
            this.maxAlpha = maxAlpha;

            glowTimer.Start(glowTime, () =>
            {
                // Each timer firing starts a tween lasting glowTime, giving one full pulse per
                // firing; until the first firing the glow keeps its current alpha, which is 0
                // after Init or StopGlow.
                glowTween.Init(Glow, SimpleTween.EaseLinear, 0, 1, glowTime, false);
            }, true);
            IsActive = true;
        }

        public void StopGlow()
        {
            if (glowTimer.Active) glowTimer.Stop();
            if (glowTween.Active) glowTween.Stop();
            glow.Alpha = 0;
            IsActive = false;
        }

        private void Glow(float cval)
        {
            // Equals 0.5·cos(2π·cval) + 0.5, which is 1 at cval 0 and 1 and 0 at 0.5; with the
            // defaults, alpha goes 0.5 → 0 → 0.5 over one cycle.
            float x = (float)(0.5 * Math.Sin((2*Math.PI*cval) + (Math.PI/2))) + 0.5f;
            glow.Alpha = minAlpha + x * (maxAlpha - minAlpha);
        }
    }
}
