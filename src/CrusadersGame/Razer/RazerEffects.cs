/*
 * Builds time-driven lighting effects as closures. Each factory captures its parameters and a
 * running clock, and every call to the returned delegate takes the seconds since the previous
 * call, advances that clock and returns the frame to show. ColorEffect gives one color, and
 * KeyboardEffect gives a whole key grid. GetKeyboardEffectFromColorEffect turns the first kind
 * into the second by filling the grid with the color. A completion callback is handed on once and
 * then nulled so later frames don't repeat it, but the delegate can still be called after that.
 */
using System;
using System.Linq;
using UnityEngine;
using Corale.Colore.Razer.Keyboard.Effects;
using Color = Corale.Colore.Core.Color;
using Key = Corale.Colore.Razer.Keyboard.Key;
using Utils = UnityGameEngine.Utilities.Utils;

namespace CrusadersGame.Razer
{
    public class RazerEffects
    {
        public delegate Custom KeyboardEffect(float time);
        public delegate Color ColorEffect(float timeElapsed);


        /// <summary>
        /// A band `width` columns wide sweeps left to right across the 6-row, 22-column grid over
        /// totalTime. All other cells stay IgnoreColor, so lower layers show through.
        /// </summary>
        public static KeyboardEffect KeyboardSlide (Color color, int width, float totalTime, Action OnComplete)
        {
            float timeLeft = totalTime;
            return (timeElapsed) => {
                Custom custom = new Custom(RazerKeyboardManager.IgnoreColor);
                custom.Set(RazerKeyboardManager.IgnoreColor);
                timeLeft -= timeElapsed;
                if (timeLeft < 0) {
                    Utils.Fire(OnComplete);
                    OnComplete = null;
                    return custom;
                }
                float ratio = 1 - timeLeft / totalTime;

                // centerCol is the band's left edge. It starts `width` columns off the left side
                // and ends at column 22. With width 4, ratio 0 gives -4 and lights nothing, ratio
                // 0.5 gives round(13)-4 = 9 and lights columns 9 to 12, and ratio 1 gives 22 and
                // lights nothing.
                int centerCol = Mathf.RoundToInt(ratio * (22 + width)) - width;
                for (int col = Mathf.Max(centerCol, 0); col < Mathf.Min(centerCol + width, 22); col++) {
                    for (int row = 0; row < 6; row++) {
                        custom[row, col] = color;
                    }
                }
                return custom;
            };
        }

        public static KeyboardEffect GetKeyboardEffectFromColorEffect(ColorEffect colorEffect) {
            return (timeElapsed) => {
                Color color = colorEffect(timeElapsed);
                Custom custom = new Custom(color);
                custom.Set(color);
                return custom;
            };
        }

        public static ColorEffect Fade(Color startColor, Color endColor, float time, Action OnDone) {
            float timePassed = 0f;
            
            return (timeElapsed) => {
                timePassed += timeElapsed;
                // Clamping to time holds endColor once the fade is done, and the callback fires on
                // the first call that reaches the end.
                timePassed = Math.Min(time, timePassed);
                float progress = timePassed / time;
                progress = Math.Min(progress, 1);
                if (timePassed >= time) {
                    Utils.Fire(OnDone);
                    OnDone = null;
                }
                return RazerUtils.LerpColoreColor(startColor, endColor, progress);
            };
        }

        public static ColorEffect Breathe(Color startColor, Color endColor, float timePerBreath, float totalDuration, Action OnComplete) {
            float timeLeft = totalDuration;
            float breathTimeLeft = 0f;
            return (timeElapsed) => {
                timeLeft -= timeElapsed;
                breathTimeLeft += timeElapsed;

                // When a breath's time is exceeded, the counter restarts at zero and the captured
                // colors swap, so the ramp reverses. Any overshoot past timePerBreath is dropped,
                // and the swap persists for later calls.
                if (breathTimeLeft > timePerBreath) {
                    breathTimeLeft = 0f;
                    Color tempColor = endColor;
                    endColor = startColor;
                    startColor = tempColor;
                }
                float breathProgress = breathTimeLeft / timePerBreath;
                // Running out of time only fires the callback; the colors keep cycling on later
                // calls.
                if (timeLeft < 0f) {
                    Utils.Fire(OnComplete);
                    OnComplete = null;
                }
                return RazerUtils.LerpColoreColor(startColor, endColor, breathProgress);
            };
        }



    }
}
