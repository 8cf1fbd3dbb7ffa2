/*
 * Shows a banner for an active shop sale: the sale's title graphic at the top left, a 400×40
 * description area near the right edge, and a "Time Left:" countdown with a 1 px black shadow,
 * centred under the description near the bottom. Init stores the sale, sets the description and
 * title graphic, and renders the countdown once. UpdateSaleTime re-renders the countdown from the
 * sale's TimeLeft, and the owner must call it again for the text to change. Layout positions
 * everything for a given width and height.
 */
using System;

using CrusadersGame.GameUtils;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

using Object = System.Object;

namespace CrusadersGame.Dialogs.Shop
{
    public class SaleNoticePanel : Drawable
    {
        public Drawable Background = new Drawable("BGStandard");

        protected Drawable backgroundBorder = new Drawable();

        protected Drawable backgroundStars = new Drawable();

        protected Drawable description = new Drawable();

        protected Drawable timeLeft = new Drawable();

        protected Drawable timeLeftShadow = new Drawable();

        protected Drawable titleGraphic = new Drawable();

        private Drawable box = new Drawable();

        private UserSaleHandler.Sale saleData;

        private long loadedTime;

        public SaleNoticePanel()
        {
            this.Background.NineRect = new Rect(0.45f, 0.33f, 0.55f, 0.66f);
            this.backgroundBorder.NineRect = new Rect(0.25f, 0.25f, 0.75f, 0.75f);
            this.backgroundStars.NineRect = new Rect(0.45f, 0.45f, 0.55f, 0.55f);
            this.addChild(this.Background);
            this.addChild(this.titleGraphic);
            this.addChild(this.description);
            this.addChild(this.timeLeftShadow);
            this.addChild(this.timeLeft);
            this.timeLeftShadow.Tint = Color.black;
        }

        public void Init(UserSaleHandler.Sale sale)
        {
            this.loadedTime = Utils.NowTime();
            this.saleData = sale;
            // Fixed text area. Layout uses this 400 px width to place both the description and the
            // countdown.
            this.description.TextAreaWidth = 400f;
            this.description.TextAreaHeight = 40f;
            this.description.SetText(sale.Description, "Verdana10", "left", 1f);
            // UpdateSaleTime reads saleData, so it must come after the assignment above.
            this.UpdateSaleTime();
            this.titleGraphic.LoadFromGraphicID(sale.TitleGraphic, -1, -1);
        }

        public void Layout(float width, float height)
        {
            this.Background.Width = width;
            this.Background.Height = height;
            this.Background.X = 0f;
            this.Background.Y = 0f;
            this.backgroundBorder.Width = width - 21f;
            this.backgroundBorder.Height = height - 10f;
            this.backgroundBorder.X = 10f;
            this.backgroundBorder.Y = 8f;
            this.backgroundStars.Width = width + 15f;
            this.backgroundStars.Height = height + 30f;
            this.backgroundStars.X = -5f;
            this.backgroundStars.Y = -15f;
            this.titleGraphic.X = 8f;
            this.titleGraphic.Y = 8f;
            // Puts the description's right edge 5 px inside the background. For example, width 600
            // gives X = 600 - 405 = 195.
            this.description.X = this.Background.Width - (this.description.TextAreaWidth + 5f);
            this.description.Y = 20f;
            // Centres the countdown under the description and puts its bottom 10 px above the
            // panel's bottom.
            this.timeLeft.X = this.description.X + (this.description.TextAreaWidth - this.timeLeft.TextWidth) / 2f;
            this.timeLeft.Y = this.Background.Height - (this.timeLeft.TextHeight + 10f);
            this.timeLeftShadow.X = this.timeLeft.X + 1f;
            this.timeLeftShadow.Y = this.timeLeft.Y + 1f;
        }

        public void UpdateSaleTime()
        {
            // Text and shadow get the same string so they stay matched. A change in the string's
            // width only re-centres it the next time Layout runs.
            string timeLeftLabel = "Time Left: " + Utils.FormatTime(this.saleData.TimeLeft, false, false);
            this.timeLeft.SetText(timeLeftLabel, "Tiamat18", "left", 1f);
            this.timeLeftShadow.SetText(timeLeftLabel, "Tiamat18", "left", 1f);
        }
    }
}
