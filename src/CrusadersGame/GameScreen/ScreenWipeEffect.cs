/*
 * Slides a black, screen-sized box across a parent drawable from left to right with a linear
 * tween, then removes it and runs a callback. With halfwayPause, Execute stops the box at X 0,
 * covering the screen, and ContinueWipe must be called to move it off to the right before the
 * callback runs.
 */
using System;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
    public class ScreenWipeEffect
    {
        private Action wipeCompleteCallback;
        private Drawable wipeBox = new Drawable();
        private SimpleTween wipeTween = new SimpleTween();
        private float time;

        public ScreenWipeEffect()
        {
        }

        public void Execute(Drawable parentClip, float time, Action callback, bool halfwayPause = false)
        {
            wipeCompleteCallback = callback;
            wipeBox.X = -GameSettings.ScreenWidth;
            float finishX = halfwayPause ? 0 : GameSettings.ScreenWidth;
            // A paused wipe covers one screen width per half in time / 2 each, matching the speed
            // of a full two-width wipe in time.
            this.time = halfwayPause ? time / 2 : time;
            // Cleared first so a finish handler from an earlier run cannot fire at the halfway
            // stop.
            wipeTween.OnFinish = null;

            if (!halfwayPause)
            {
                wipeTween.OnFinish = WipeComplete;
            }

            wipeTween.Init((float x) => wipeBox.X = x, SimpleTween.EaseLinear, wipeBox.X, finishX, this.time, true);
            wipeBox.MouseEnabled = false;
            wipeBox.MouseChildren = false;
            parentClip.addChild(wipeBox);
            wipeBox.GetSprite().SetAsBox(GameSettings.ScreenWidth, GameSettings.ScreenHeight, Color.black, Color.black);
        }

        public void ContinueWipe()
        {
            wipeTween.Init((float x) => wipeBox.X = x, SimpleTween.EaseLinear, wipeBox.X, GameSettings.ScreenWidth, time, true);
            wipeTween.OnFinish = WipeComplete;
        }

        public void WipeComplete()
        {
            wipeBox.Parent.removeChild(wipeBox);

            if (wipeCompleteCallback != null)
            {
                wipeCompleteCallback();
            }
        }
    }
}
