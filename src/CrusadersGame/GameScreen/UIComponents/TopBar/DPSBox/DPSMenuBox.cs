/*
 * Builds the top-bar panel that stacks a DPS readout over a menu strip on two nine-sliced
 * backgrounds, with mirrored corner flairs and a dot texture. The constructor creates and attaches
 * every child once. Layout then resizes them from a 168-pixel reference height. Init,
 * UpdateObjective and UpdateDisplay pass campaign data straight to the two child components. A
 * global mouse-move listener turns UI baking off while the pointer is over the panel and back on
 * when it leaves.
 */
using System;
using System.Linq;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Dialogs;
using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen.UIComponents.TopBar.DPSBox
{
    public class DPSMenuBox : Drawable
    {
        protected Drawable bgTop = new Drawable("DPSBar_BGTop");
        protected Drawable bgBottom = new Drawable("DPSBar_BGBottom");
        protected Drawable bottomDots = new Drawable("DPSBar_DotTexture");

        protected Drawable leftGarnish = new Drawable("BorderFlair_3");
        protected Drawable rightGarnish = new Drawable("BorderFlair_3");

        public DPSMenuBox(CrusadersGameController controller)
        {
            AddUIBakeHandler(false);
            this.controller = controller;
            bgTop.NineRect = DefaultNineRect;
            bgBottom.NineRect = DefaultNineRect;
            addChild(bgTop);
            addChild(bgBottom);
            addChild(bottomDots);

            // Starting sizes only; Layout overwrites all of them from the size it is given.
            bgTop.Height = 100;
            bgTop.Width = 520;
            bgBottom.Height = 168;
            bgBottom.Width = 520;
            bgBottom.Y = bgTop.Height;

            dpsDisplay = new DpsDisplay(controller);
            addChild(dpsDisplay);

            menuBox = new DPSBoxMenu(controller);
            addChild(menuBox);

            leftGarnish.MouseEnabled = false;
            rightGarnish.MouseEnabled = false;
            rightGarnish.ScaleX *= -1f;//Flip it around.
            addChild(leftGarnish);
            addChild(rightGarnish);
            MouseUpdater.Instance.MouseMove += GlobalMouseMove;
        }

        protected DpsDisplay dpsDisplay;
        public DpsDisplay DPSDisplay { get { return dpsDisplay; } }

        protected DPSBoxMenu menuBox;
        public DPSBoxMenu DPSBoxMenu { get { return menuBox; } }

        private bool mouseOver = false;
        protected CrusadersGameController controller;
        /// <summary>
        /// The mouseOver flag makes AllowUIBake run only when the pointer crosses the edge of the
        /// panel's screen rectangle, not on every move.
        /// </summary>
        private void GlobalMouseMove(Vector2 e)
        {
            if (!mouseOver && ScreenRect.Contains(e))
            {
                mouseOver = true;
                AllowUIBake(false);
            }

            if (mouseOver && !ScreenRect.Contains(e))
            {
                mouseOver = false;
                AllowUIBake(true);
            }
        }

        public void Init(ActiveCampaignData acd)
        {
            menuBox.Init(acd);
        }

        public void UpdateObjective(AdventureDef objective)
        {
            menuBox.UpdateObjective(objective);
        }

        public virtual void Layout(int width, int height)
        {
            IncrementUnbakeableComponents();
            // Splits the height 100:68 out of the 168 reference. For height 84, bgTop gets 50,
            // bgBottom gets 34 and the menu gets 34 - 17 = 17 pixels. The later positions read
            // these heights, so they must be set first.
            float standardHeight = 168;
            float scale = height / standardHeight;
            bgTop.Height = (int)(height * (100f / standardHeight));
            bgTop.Width = width;
            bgBottom.Height = (int)(height * (68f / standardHeight));
            bgBottom.Width = width;
            bgBottom.Y = bgTop.Height;

            dpsDisplay.Layout(width, (int)(height * (100f / standardHeight)));

            float availableForBottomPanel = bgBottom.Height - 17;
            menuBox.Layout(width, (int)availableForBottomPanel);
            menuBox.X = 8;
            menuBox.Y = bgBottom.Y + 4;

            leftGarnish.X = -3;
            leftGarnish.Y = bgBottom.Y - 23;
            // Matches leftGarnish's offset on the right edge; this flair carries the negative
            // ScaleX set in the constructor.
            rightGarnish.X = width + 1;
            rightGarnish.Y = leftGarnish.Y;

            // Pins the dots near the bottom-right corner of the lower background, 104 by 34 in
            // from it plus a 9-pixel margin.
            bottomDots.X = bgBottom.X + bgBottom.Width - 104 - 9;
            bottomDots.Y = bgBottom.Y + bgBottom.Height - 34 - 9;
            DecrementUnbakeableComponents();
        }

        public void UpdateDisplay(ActiveCampaignData acd)
        {
            dpsDisplay.UpdateDisplay(acd);
            // Prestige is offered only when the current rules allow abandoning.
            menuBox.PrestigeEnabled = !acd.CurrentRules.NoAbandon;
        }

        public void AllowBaking()
        {
            AllowUIBake(true);
        }
    }
}
