/*
 * A popup that lists every familiar definition as a row of items, using the user's own familiar
 * record where there is one and the base definition otherwise. The list is rebuilt by Init when
 * the popup opens, when a familiar is unlocked, and after a purchase completes. FadeIn and FadeOut
 * tween the popup's alpha. While it is visible, the popup listens to global mouse movement and
 * closes once the pointer leaves a widened area around it. A tutorial option can block closing
 * entirely.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.Familiars;
using CrusadersGame.User;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class FamiliarPopup : Drawable
    {
        UIController parentUIController;

        Drawable background = new Drawable("BGStandard");

        Drawable bottomLeftGarnish = new Drawable("BorderFlair_2");
        Drawable bottomRightGarnish = new Drawable("BorderFlair_2");

        DrawableButton closeButton = new DrawableButton("UI_CloseButton", "");

        List<FamiliarPopupFamiliarItem> familiarItems = new List<FamiliarPopupFamiliarItem>();

        SimpleTween fadeTween = new SimpleTween();

        /// <summary>
        /// Stays -1 until Layout is called; Init lays out with the stored values, so an Init before
        /// any Layout uses -1 for both.
        /// </summary>
        int dialogWidth = -1;
        int dialogHeight = -1;

        /// <summary>
        /// Ensures the unlock listener is subscribed only once, however many times Init runs.
        /// </summary>
        bool eventListnersAdded = false;

		public CrusadersGameController GameController {
			get { return this.parentUIController.GameController; }
		}

        public FamiliarPopup(UIController parentUIController)
        {
            this.parentUIController = parentUIController;

            this.background.NineRect = new Rect(0.4f, 0.5f, 0.6f, 0.55f);

            this.bottomRightGarnish.ScaleX *= -1;

            this.addChild(this.background);

            this.addChild(this.bottomLeftGarnish);
            this.addChild(this.bottomRightGarnish);

            this.closeButton.OnClick = CloseClicked;
        }

        public FamiliarDisplay FamiliarDisplay {
            get { return this.parentUIController.FamiliarDisplay; }
        }

        /// <summary>
        /// Both the close button and leaving the mouse area route here, so the tutorial option
        /// blocks both kinds of closing.
        /// </summary>
        private void CloseClicked()
        {
            if (this.GameController.TutorialController != null && this.GameController.TutorialController.Option("keep_familiars_open")) {
                return;
            }
            this.parentUIController.HideFamiliarPopup();
        }

        /// <summary>
        /// Items are reused by index, and new ones are appended only when the list is too short.
        /// Items beyond the current number of definitions are left as they are.
        /// </summary>
        public void Init()
        {
            if (this.eventListnersAdded == false) {
                this.eventListnersAdded = true;
                ActiveCampaignEventDispatcher dispatcher = this.parentUIController.GameController.ActiveCampaignData.EventDispatcher;
                dispatcher.FamiliarUnlocked += this.FamiliarUnlockedEvent;
            }

            List<FamiliarDef> defs = CrusadersGameDataSet.Instance.FamiliarDefines;

            for (int i = 0; i < defs.Count; i++)
            {
                // A null result means the user has no record for this familiar, so the base
                // definition is shown instead.
                FamiliarDef item = this.parentUIController.GameController.UserData.FamiliarHandler.GetFamiliarByID(defs[i].ID);

                if (item == null)
                {
                    item = defs[i];
                }

                if (this.familiarItems.Count <= i)
                {
                    this.familiarItems.Add(new FamiliarPopupFamiliarItem(this));
                }

                this.familiarItems[i].Init(item);

                this.addChild(this.familiarItems[i]);
            }

            this.Layout(this.dialogWidth, this.dialogHeight);
        }

        private void FamiliarUnlockedEvent(ActiveCampaignData e, FamiliarDef data) 
        {
            this.Init();
        }

        public void BeginDrag(FamiliarDef def)
        {
            this.parentUIController.FamiliarDisplay.BeginDrag(def);
        }

        /// <summary>
        /// Refreshing happens in BuyCallback, once the unlock call reports back.
        /// </summary>
        public void BuyFamiliar(int id)
        {
            this.parentUIController.GameController.UserData.FamiliarHandler.UnlockFamiliar(BuyCallback, id);
        }

        private void BuyCallback(FamiliarDef def)
        {
            this.Init();
            this.parentUIController.FamiliarDisplay.Init();
        }

        /// <summary>
        /// Clearing OnFinish stops a pending fade-out callback from firing. Each FadeIn adds a
        /// mouse-move handler and only FadeOut removes it, so the two calls should be made in
        /// pairs.
        /// </summary>
        public void FadeIn()
        {
            this.fadeTween.Stop();
            this.fadeTween.OnFinish = null;

            this.fadeTween.Init(delegate (float a) 
            {
                this.Alpha = a;
            },
                SimpleTween.EaseLinear, this.Alpha, 1, 0.1f);

            MouseUpdater.Instance.MouseMove += this.GlobalMouseMove;
        }

        /// <summary>
        /// Example: bounds at x 100, width 400, height 200 give a region starting at x -200, 1000
        /// wide and 600 tall from the same y.
        /// </summary>
        private void GlobalMouseMove(Vector2 e)
        {
            Rect region = this.ScreenBounds;
            region.height = region.height * 3;
            region.x -= 300;
            region.width += 600;

            if (region.Contains(e) == false)
            {
                this.CloseClicked();
            }
        }

        /// <summary>
        /// Fades from the current alpha to 0 and then runs the given callback; the mouse handler is
        /// removed at once, not at the end of the fade.
        /// </summary>
        public void FadeOut(Action fadeoutComplete)
        {
            this.fadeTween.Stop();
            this.fadeTween.OnFinish = delegate ()
            {
                fadeoutComplete();
            };

            this.fadeTween.Init(delegate (float a)
            {
                this.Alpha = a;
            },
                SimpleTween.EaseLinear, this.Alpha, 0, 0.1f);

            MouseUpdater.Instance.MouseMove -= this.GlobalMouseMove;
        }

        /// <summary>
        /// The right garnish is mirrored in the constructor, so placing it at width + 7 anchors it
        /// past the right edge. Items run left to right from x = 15 at y = 15 with a 5-pixel gap;
        /// for example, three 60-wide items sit at 15, 80 and 145.
        /// </summary>
        public void Layout(int width, int height)
        {
            this.dialogWidth = width;
            this.dialogHeight = height;

            this.background.Width = width;
            this.background.Height = height;

            this.bottomLeftGarnish.X = -9;
            this.bottomLeftGarnish.Y = height - 33;

            this.bottomRightGarnish.X = width + 7;
            this.bottomRightGarnish.Y = bottomLeftGarnish.Y;

            this.closeButton.X = width - this.closeButton.Width - 4;
            this.closeButton.Y = 4;

            int padding = 15;
            int itempadding = 5;

            int fx = 15;

            for (int itemIndex = 0; itemIndex < this.familiarItems.Count; itemIndex++)
            {
                this.familiarItems[itemIndex].X = fx;
                this.familiarItems[itemIndex].Y = padding;

                fx += (int)this.familiarItems[itemIndex].Width + itempadding;
            }
        }
    }
}
