/*
 * Plays a one-shot star-and-smoke puff at a point inside a given parent drawable and reports when
 * it ends. Play positions both animations, doubles the smoke's scale, starts both at frame 0, adds
 * them to the parent and registers Update per frame. When the smoke reaches its last frame, Finish
 * removes both clips, unregisters, runs the callback and then clears Active.
 */
using System;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.VisualEffects
{
    public class SmokePuff
    {
        Action callback;
        /// <summary>
        /// Still true while the callback runs; cleared only after it returns.
        /// </summary>
        public bool Active;
        Drawable parentClip;

        Drawable stars = new Drawable("EffectStars");
        Drawable smoke = new Drawable("EffectSmoke");

        public void Play(int x, int y, Action callback, Drawable parentClip)
        {
            this.callback = callback;
            this.parentClip = parentClip;

            Active = true;
            stars.X = x;
            stars.Y = y;

            smoke.X = x;
            smoke.Y = y;

            smoke.ScaleX = 2;
            smoke.ScaleY = 2;

            stars.gotoAndPlay(0, Drawable.PlayMode.Forwards);
            smoke.gotoAndPlay(0, Drawable.PlayMode.Forwards);

            stars.StopAtEnd = true;
            smoke.StopAtEnd = true;

            parentClip.addChild(smoke);
            parentClip.addChild(stars);

            EnterFrameManager.Instance.Add(this, Update);
        }

        public void Update(float timeElapsed)
        {
            if (smoke.CurrentFrame == smoke.TotalFrames - 1)
            {
                Finish();
            }
        }

        public void Finish()
        {
            parentClip.removeChild(stars);
            parentClip.removeChild(smoke);

            EnterFrameManager.Instance.Remove(this);

            if (callback is not null)
            {
                callback();
            }

            Active = false;
        }
    }
}
