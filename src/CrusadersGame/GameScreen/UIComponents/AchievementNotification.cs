/*
 * Shows one achievement as a gold-tinted icon panel. Init stores the def and click callback, then
 * SetDisplay passes the achievement's graphic, name, description and effect text to the child
 * FancyIconDisplay and lays it out. Size queries read back from that child. On Twitch Plays or
 * console, a 10-second timer also fires the click callback, so the notification goes away without
 * input.
 */
using System;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class AchievementNotification : Drawable
    {
        private AchievementDef achievement;
        private FancyIconDisplay fancyIconDisplay = new FancyIconDisplay();
        private Action OnClick;
        private int dialogWidth;
        private int dialogHeight;
        private const int MIN_HEIGHT = 100;
        private SimpleTimer dismissMe = new SimpleTimer();

        public AchievementNotification()
        {
            Width = 530;
            Height = MIN_HEIGHT;

            addChild(fancyIconDisplay);
        }

        public void Init(AchievementDef achievement, Action OnClick = null)
        {
            this.achievement = achievement;
            this.OnClick = OnClick;
            SetDisplay();
            if (GameSettings.IsTwitchPlays || GameSettings.IsConsole)
            {
                // The countdown starts only when a callback exists and no earlier countdown is
                // running, so calling Init again while one is pending neither restarts nor stacks
                // it.
                if (OnClick != null && !dismissMe.Active)
                {
                    dismissMe.Start(10, () => { OnClick(); }, false);
                }
            }
        }

        private void SetDisplay()
        {
            // With no def there is nothing to draw, and whatever the icon display last showed
            // stays.
            if (achievement == null)
            {
                return;
            }

            fancyIconDisplay.Init(achievement.Graphic, achievement.Name, achievement.Description, achievement.EffectDef.GetEffectDescription(null, achievement), OnClick);
            fancyIconDisplay.SetColors(new Color(1, 207.0f / 255.0f, 6.0f / 255.0f), Color.white, new Color(1, 170.0f / 255.0f, 0));
            fancyIconDisplay.Layout(-1, -1, -1);
        }

        public int GetHeight()
        {
            return (int)fancyIconDisplay.GetHeight();
        }

        public int GetWidth()
        {
            return (int)fancyIconDisplay.GetWidth();
        }

        /// <summary>
        /// Both arguments are ignored; the child is laid out with -1 for every argument, as in
        /// SetDisplay.
        /// </summary>
        public void Layout(int width, int height)
        {
            fancyIconDisplay.Layout(-1, -1, -1);
        }
    }
}
