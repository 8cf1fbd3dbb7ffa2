/*
 * Holds one background distraction at its defined position and reports when it scrolls into or out
 * of view. Init places it, and after a delay of 3, Activate enables Update. Update compares
 * ScreenX with a window running from minus the container's width to the screen width plus 100, and
 * calls OnScreenEnter or OnScreenExit on each crossing.
 */
using System;
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
namespace CrusadersGame.GameScreen.Background
{
    public class BackgroundDistractionContainer : Drawable
    {
        public Action<BackgroundDistractionContainer> OnScreenEnter;
        public Action OnScreenExit;

        public BackgroundDef.BackgroundDistractionDef? distraction;
        SimpleTimer updateDelayTimer = new SimpleTimer();
        bool shouldUpdate = false;
        bool onScreen = false;
        public BackgroundDistractionContainer()
        {
            
        }

        /// <summary>
        /// TearDown runs first and clears both callbacks, so they must be set after Init.
        /// </summary>
        public void Init(BackgroundDef.BackgroundDistractionDef distraction)
        {
            TearDown();

            X = distraction.X;
            Y = distraction.Y;

            this.distraction = distraction;

            updateDelayTimer.Start(3f, Activate);
        }

        /// <summary>
        /// Takes the current on-screen state without firing OnScreenEnter, so a container already
        /// in view only gets the callback after leaving and coming back.
        /// </summary>
        void Activate()
        {
            shouldUpdate = true;
            onScreen = (ScreenX >= -Width && ScreenX <= GameSettings.ScreenWidth + 100);
        }

        public void TearDown()
        {
            X = -1;
            Y = -1;
            distraction = null;

            OnScreenEnter = null;
            OnScreenExit = null;

            onScreen = false;
            shouldUpdate = false;

            RemoveAllChildren();
        }

        public void Update(float timeElapsed)
        {
            if (!shouldUpdate)
                return;
            if (onScreen)
            {
                if (ScreenX < -(Width) || ScreenX > GameSettings.ScreenWidth + 100)
                {
                    onScreen = false;
                    if (OnScreenExit != null)
                        OnScreenExit();
                }
            }
            if (!onScreen)
            {
                // Exit is checked first in the same call and leaves the position outside the
                // window, so one call never fires both callbacks.
                if (ScreenX > -(Width) && ScreenX - 100 < GameSettings.ScreenWidth)
                {
                    onScreen = true;
                    if (OnScreenEnter != null)
                        OnScreenEnter(this);
                }
            }
        }

    }
}
