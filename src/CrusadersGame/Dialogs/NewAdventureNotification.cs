/*
 * Shows a modal notification that a new adventure has been unlocked and runs a caller-supplied
 * callback when it closes. Show fills a FancyIconDisplay with the adventure's graphic, name and
 * description, styles and lays it out, then opens the dialog. Clicking the display, clicking the
 * background or, in Twitch Plays mode, a timer dismisses it through Hide. On console an empty
 * bottom context menu is placed beneath the display.
 */
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using System;
using UnityGameEngine.Utilities;
using CrusadersGame.GameUtils;
using CrusadersGame.GameScreen;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs
{
    public class NewAdventureNotification : Dialog
    {
        private CrusadersGameController controller;
        protected Action callbackFunction;

        private FancyIconDisplay fancyIconDisplay = new FancyIconDisplay();
        /// <summary>
        /// Used only in Twitch Plays mode, to close the dialog without input.
        /// </summary>
        private SimpleTimer dismissTimer = new SimpleTimer();

        public NewAdventureNotification(Drawable parentClip)
            : base(parentClip)
        {
            ClickBackgroundToClose = true;

            addChild(fancyIconDisplay);

            if (GameSettings.IsConsole)
            {
                ConsoleButtonData[] buttons = { };
                SetBottomContextMenu(buttons);

                addChild(bottomContextMenu);
            }
        }

        public void Clicked(Drawable d)
        {
            Hide();
        }

        public void Layout()
        {
            fancyIconDisplay.Layout();
        }

        public void Show(AdventureDef adventureDef, Action callbackFunction)
        {
            Active = true;
            this.callbackFunction = callbackFunction;
            // Attaches the dialog to its parent on every Show, before the contents are initialised
            // and laid out.
            this.parentClip.addChild(this);

            fancyIconDisplay.Init(adventureDef.GraphicID, "New Adventure Unlocked!",
                                           adventureDef.Name, adventureDef.Description,
                                           () => Clicked(null));

            fancyIconDisplay.SetColors(new Color(1f, 0.8117647f, 0.023529412f), new Color(1f, 0.6666667f, 0f), Color.white);
            fancyIconDisplay.SetFonts("Tiamat16", "Tiamat16", "Tiamat10");

            fancyIconDisplay.Layout();

            ShowDialog();

            if (GameSettings.IsTwitchPlays)
                dismissTimer.Start(5, () => Clicked(this));

            if (GameSettings.IsConsole)
            {
                // Runs after the display's layout so its height is final when the menu is placed
                // under it.
                bottomContextMenu.Layout(DialogWidth, 60);
                bottomContextMenu.X = fancyIconDisplay.X;
                bottomContextMenu.Y = fancyIconDisplay.GetHeight();
            }
        }

        public override void Hide(bool instant = false)
        {
            dismissTimer.Stop();
            // The callback is cleared before it runs, so a second Hide, from the timer and a click
            // together or from within the callback, cannot invoke it twice.
            Action callback = callbackFunction;
            callbackFunction = null;
            if (callback != null)
                callback();

            // The base dialog is hidden only after the callback has run.
            base.Hide(instant);
        }
    }
}
