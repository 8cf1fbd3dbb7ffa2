/*
 * Holds one speech line of a cinematic: a PortraitWithText without a close button, filled from a
 * sequence item. Its single OnClick callback fires at most once, either from the owner or from an
 * auto-finish timer that starts on an animated Show.
 */
using UnityEngine;
using System;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.Dialogs;
using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class CinematicPopupItem : UnityGameEngine.Display.Drawable
    {
        System.Action OnClick = null;

        public CrusadersGame.Defs.CinematicDef.CinematicSequenceItem CinematicSequenceItem = null;

        int layoutWidth = 0;
        int layoutHeight = 0;

        PortraitWithText ui = new PortraitWithText();

        SimpleTimer autoFinish = new SimpleTimer();

        public CinematicPopupItem()
        {

            ui.RemoveCloseButton();
            addChild(ui);
        }

        public void Init(CrusadersGame.Defs.CinematicDef.CinematicSequenceItem item, System.Action OnClick, bool isPortraitOnRight)
        {
            this.OnClick = OnClick;

            this.CinematicSequenceItem = item;
            // isPortraitOnRight is negated before it is passed on. On console the ui is
            // initialised a second time with larger fonts, replacing this call.
            ui.Init(item.GraphicID, item.Name, "Tiamat18", item.Text, "Verdana12", !isPortraitOnRight);
            if (GameSettings.IsConsole)
            {
                ui.Init(item.GraphicID, item.Name, "Tiamat20", item.Text, "Tiamat16", !isPortraitOnRight);
            }

            Layout(layoutWidth, layoutHeight);
        }

        public void StopAutoFinish()
        {
            autoFinish.Stop();
        }

        public bool IsExpanded
        {
            get { return ui.IsExpanded; }
        }

        public void Show(bool instant = false)
        {
            AddCloseEvents();
            ui.Show(instant);
            if (!instant)
            {
                autoFinish.Stop();
                // If nobody advances the item by hand, the timer fires after 5 and calls
                // MouseClicked, which advances the cinematic through OnClick just as a click
                // would.
                autoFinish.Start(5, () =>
                {
                    MouseClicked(Vector2.zero);
                });
            }
        }

        void AddCloseEvents()
        {

        }

        public void RemoveEvents()
        {
            OnClick = null;
        }

        void MouseClicked(Vector2 mouseLocation)
        {

            // OnClick is cleared after firing, so a later timer or click does nothing until Init
            // sets a new callback; RemoveEvents clears it the same way.
            if (OnClick != null) OnClick();

            OnClick = null;
        }

        public void Layout(int width, int height)
        {
            layoutWidth = width;
            layoutHeight = height;

            ui.Layout(width, height, -1);

            // When the item is already attached, a relayout redraws it at once with Show(true),
            // which starts no auto-finish timer.
            if (Parent != null)
            {
                Show(true);
            }
        }
    }
}
