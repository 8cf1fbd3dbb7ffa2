/*
 * Uses one cover drawable and one alpha tween for both fades, with a timer in between. Go chains
 * three steps: the tween fades 0 to 1, its OnFinish starts the hold timer, and the timer's
 * callback re-initialises the same tween from 1 to 0 with Finish as its end.
 */
using System;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
    /// <summary>
    /// Covers the screen with one colour: fades it in, holds it, fades it out, then takes it off
    /// and runs the callback.
    /// </summary>
    public class FlashScreenToColor
    {
        private Drawable cover = new Drawable();
        private SimpleTween alphaTween = new SimpleTween();
        private SimpleTimer holdTimer = new SimpleTimer();
        private Action callback;

        public void Go(Drawable parentClip, float fadeInTime, float holdTime, float fadeOutTime, Color color, Action callback)
        {
            this.callback = callback;
            // The cover does not take the mouse, so clicks still reach what lies under it while it
            // shows.
            cover.MouseEnabled = false;
            cover.GetSprite().SetAsBox(EngineSettings.ScreenWidth, EngineSettings.ScreenHeight, color, color);
            cover.Alpha = 0;
            parentClip.addChild(cover);
            // The alpha starts at 0, so the cover is invisible on the frame it is added.
            alphaTween.Init(a => { cover.Alpha = a; }, SimpleTween.EaseLinear, 0, 1, fadeInTime);
            alphaTween.OnFinish = () => holdTimer.Start(holdTime, () =>
            {
                alphaTween.Init(a => { cover.Alpha = a; }, SimpleTween.EaseLinear, 1, 0, fadeOutTime);
                // OnFinish is replaced so the fade-out ends in Finish rather than starting another
                // hold.
                alphaTween.OnFinish = Finish;
            });
        }

        private void Finish()
        {
            // The cover is taken off before the callback runs.
            cover.RemoveFromParent();
            if (callback != null)
                callback();
        }
    }
}
