/*
 * Builds a package-deal panel for deals that carry loot for several crusaders. The panel has one
 * tile per crusader plus a chests tile, a semi-transparent band behind the tiles, and the value
 * text and purchase button to their right. Init fills the tiles and texts from a
 * PackageDealDetails and must run before Layout, because Layout returns early until a deal is
 * stored. For a sale deal, Init registers Update with EnterFrameManager so the countdown text is
 * rewritten about once a second. Clicking the purchase button passes the stored deal to
 * OnPurchase.
 */
using System;
using System.Collections.Generic;

using CrusadersGame;
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;
using CrusadersGame.User;

using UnityEngine;

using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.PackageDeals
{
    public class PackageDealsMultiLayout : Drawable
    {
        private readonly Drawable background = new Drawable();
        private readonly Drawable valueText = new Drawable();
        private readonly Drawable saleStrikeThrough = new Drawable();
        private readonly Drawable salePriceText = new Drawable();
        private readonly DrawableButton purchaseButton = new DrawableButton("Button_SimpleBlue", string.Empty);
        private readonly ConsoleButton purchaseConsoleButton = new ConsoleButton();
        private readonly Drawable darkBackground = new Drawable();
        private readonly Drawable timeLeftInSaleText = new Drawable();
        /// <summary>
        /// Crusader tiles are reused across Init calls. Init also inserts the chests tile into this
        /// list at its column position, so Layout places tiles in list order.
        /// </summary>
        private readonly List<PackageDealMultiItem> items = new List<PackageDealMultiItem>();
        private readonly PackageDealMultiItem chests = new PackageDealMultiItem();
        /// <summary>
        /// Pixel width of the crossed-out price text, measured in Init and used by Layout to size
        /// the red strike-through bar. It stays 1 until a sale deal is measured.
        /// </summary>
        private int strikeThroughWidth = 1;
        public Action<UserPackageDealsHandler.PackageDealDetails> OnPurchase;

        private UserPackageDealsHandler.PackageDealDetails packageDeal;
        /// <summary>
        /// Seconds left until the next countdown refresh. Update counts it down and resets it to
        /// one second.
        /// </summary>
        private float timeUntilUpdate = 1f;

        public PackageDealsMultiLayout()
        {
            this.addChild(this.background);
            this.addChild(this.darkBackground);
            this.addChild(this.purchaseButton);
            this.purchaseButton.MatchTextSize = false;
            this.purchaseButton.OnClick = this.PurchaseClicked;
            // Makes the band behind the tiles 60% opaque.
            this.darkBackground.Alpha = 0.6f;
            this.addChild(this.valueText);
            this.salePriceText.Tint = Color.red;
            this.isGamepadTraversible = true;
            // On console the mouse button is taken off the display list and a gamepad A prompt
            // takes its place. Layout still sizes and places purchaseButton, because the prompt is
            // centred on its rectangle.
            if (GameSettings.IsConsole)
            {
                this.removeChild(this.purchaseButton);
                this.purchaseConsoleButton.Init(new ConsoleButtonData(GamepadButton.A, "$Buy Now!", "Tiamat36"));
                this.addChild(this.purchaseConsoleButton);
            }
        }

        private void PurchaseClicked()
        {
            // Sends the deal stored by the last Init. Nothing happens when no handler is set.
            if (this.OnPurchase != null)
            {
                this.OnPurchase.Invoke(this.packageDeal);
            }
        }

        public void Init(UserPackageDealsHandler.PackageDealDetails packageDeal)
        {
            this.packageDeal = packageDeal;

            // A graphic ID of 0 leaves whatever background was loaded before in place.
            if (packageDeal.BackgroundGraphicID != 0)
            {
                this.background.LoadFromGraphicID(packageDeal.BackgroundGraphicID);
            }

            Dictionary<int, List<LootDef>> crusaderLoot = packageDeal.LootByCrusader;

            // The chests tile is taken out of the list first so that only crusader tiles are
            // reused by index. Then every remaining tile is detached before the loop re-adds the
            // ones it fills.
            this.items.Remove(this.chests);
            this.items.ForEach(item => item.RemoveFromParent());
            int index = 0;
            foreach (KeyValuePair<int, List<LootDef>> kvp in crusaderLoot)
            {
                PackageDealMultiItem item = null;
                // Tiles are created on demand. With 4 crusaders and 2 existing tiles, two new
                // tiles are added.
                if (index >= this.items.Count)
                {
                    this.items.Add(new PackageDealMultiItem());
                }

                item = this.items[index];
                item.Init(kvp.Key, kvp.Value);
                this.addChild(item);
                index++;
            }

            this.chests.Init(packageDeal.Chests);
            // Index 3 is the first slot of the second column, because Layout wraps after three
            // cells. With fewer than three crusaders the chests tile follows the last crusader tile.
            this.items.Insert(Math.Min(3, index), this.chests);
            this.addChild(this.chests);
            this.addChild(this.valueText);

            string msg = packageDeal.ValueText;

            // Value and cost become strings by concatenation. During a sale the template shows
            // OriginalCost, and the sale price appears in salePriceText instead.
            string value = packageDeal.Value + string.Empty;
            string cost = (packageDeal.Sale ? packageDeal.OriginalCost : packageDeal.Cost) + string.Empty;
            // A non-empty DisplayCost from the premium item replaces both numbers and strips every
            // '$' from the template, so no dollar sign precedes the premium display cost.
            if (packageDeal.PremiumItem.DisplayCost != string.Empty)
            {
                msg = msg.Replace("$", string.Empty);
                cost = packageDeal.PremiumItem.DisplayCost;
                value = packageDeal.PremiumItem.GetDisplayValue(packageDeal.ValueMultiplier);
            }

            // Sale widgets and the frame callback are cleared on every Init. Reusing the panel for
            // a deal without a sale then leaves no countdown running and no old sale price shown.
            this.saleStrikeThrough.RemoveFromParent();
            this.salePriceText.RemoveFromParent();
            this.timeLeftInSaleText.RemoveFromParent();
            EnterFrameManager.Instance.Remove(this);
            if (packageDeal.Sale)
            {
                // The text is first set to the crossed-out price only to measure its width for the
                // strike-through. It is then replaced by the sale price that is actually
                // displayed.
                this.salePriceText.SetText(string.Format("${0}!", cost), UIConstants.TiamatFont.Tiamat22);
                this.strikeThroughWidth = (int) this.salePriceText.TextWidth;
                this.salePriceText.SetText(string.Format("${0}!", packageDeal.Cost), UIConstants.TiamatFont.Tiamat22);
                this.addChild(this.saleStrikeThrough);
                this.addChild(this.salePriceText);
                this.addChild(this.timeLeftInSaleText);
                this.UpdateSaleText();
                EnterFrameManager.Instance.Add(this, this.Update);
            }

            // Fills the template placeholders. For example, "$VALUE of loot for $COST" with value
            // 500 and cost 20 becomes "$500 of loot for $20".
            msg = msg.Replace("VALUE", value).Replace("COST", cost);
            this.valueText.SetText(msg, UIConstants.TiamatFont.Tiamat22);
            this.purchaseButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("buy_now_button"),
                "Tiamat26");
        }

        /// <summary>
        /// Stacks tiles bottom-up in columns of three, then places the band, button, price texts
        /// and countdown relative to the tiles within the given panel size.
        /// </summary>
        public void Layout(int width, int height)
        {
            if (this.packageDeal == null)
            {
                return;
            }

            const int cellWidth = 210;
            const int cellHeight = 40;
            const int margin = 5;
            int padding = margin * 2;
            const int limit = 3;
            // Column height counts the crusader tiles plus the chests tile, capped at three rows.
            // One crusader gives 2 * 45 = 90; five crusaders give 3 * 45 = 135. The column top is
            // height minus that value.
            int itemHeight = (cellHeight + margin) * (this.packageDeal.LootByCrusader.Count + 1 > limit
                ? limit
                : this.packageDeal.LootByCrusader.Count + 1);
            int initialY = height - itemHeight;
            int y = initialY;
            int x = 0;

            for (int i = 0; i < this.items.Count; i++)
            {
                this.items[i].X = padding;
                this.items[i].Y = y;
                this.items[i].Layout(cellWidth, cellHeight);

                // After the third tile, x records the bottom edge of the first column: the third
                // tile's Y + 40, which is initialY + 130. Later tiles start a second column 220 px
                // further right, at the same top.
                if (i == limit - 1)
                {
                    x = y + cellHeight;
                    y = initialY;
                    padding += cellWidth + margin * 2;
                }
                else
                {
                    y += (cellHeight + margin);
                }
            }

            // The band starts 5 px above the tiles. Its height is that bottom edge minus initialY,
            // plus 10, which gives 130 + 10 = 140 with three or more tiles.
            this.darkBackground.Y = initialY - margin;
            this.darkBackground.X = 0;
            this.darkBackground.GetSprite()
                .SetAsBox(width, x - initialY + margin * 2, Color.black, Color.black);

            // The button fills the space right of the tile columns. With a second column, padding
            // is 230, so at width 800 the button gets 800 - 10 - (230 + 210 + 20) = 330 px.
            this.purchaseButton.SetWidth(width - 2 * margin - (padding + cellWidth + margin * 4));
            this.purchaseButton.SetHeight(70);

            // Value text and button are stacked with a 4 px gap, and the pair is centred
            // vertically in the band. The value text is also centred horizontally over the button.
            float totalTextHeight = this.purchaseButton.Height + 4 + this.valueText.TextHeight;
            float topY = this.darkBackground.Y + (this.darkBackground.Height - totalTextHeight) / 2;

            this.purchaseButton.X = width - 2 * margin - this.purchaseButton.Width;

            this.purchaseButton.Y = topY + this.valueText.TextHeight + 4;
            this.valueText.X = this.purchaseButton.X +
                               (this.purchaseButton.Width - this.valueText.TextWidth) / 2;
            this.valueText.Y = topY;

            // The red bar is the measured old-price width plus 2, tilted 10 degrees. Its right end
            // lines up with the right end of the value text, 8 px above the text's bottom.
            this.saleStrikeThrough.GetSprite()
                .SetAsBox(this.strikeThroughWidth + 2, 5, Color.red, Color.red);
            this.saleStrikeThrough.rotation = 10;
            this.saleStrikeThrough.X = this.valueText.X + this.valueText.TextWidth - this.strikeThroughWidth;
            this.saleStrikeThrough.Y = this.valueText.Y + this.valueText.TextHeight - 8;

            // The sale price is right-aligned with the value text and sits directly above it.
            this.salePriceText.X = this.valueText.X + this.valueText.TextWidth - this.salePriceText.TextWidth;
            this.salePriceText.Y = this.valueText.Y - this.salePriceText.TextHeight;

            // The countdown sits 3 px below the button and is centred across the button's width.
            this.timeLeftInSaleText.X = this.purchaseButton.X;
            this.timeLeftInSaleText.Y = this.purchaseButton.Y + this.purchaseButton.Height + 3;
            this.timeLeftInSaleText.TextAreaWidth = this.purchaseButton.Width;
            this.timeLeftInSaleText.RecenterText();

            // The console prompt is centred on the purchase button's rectangle, shifted 8 px down.
            if (GameSettings.IsConsole)
            {
                this.purchaseConsoleButton.X = this.purchaseButton.X + (this.purchaseButton.Width - this.purchaseConsoleButton.Width) / 2;
                this.purchaseConsoleButton.Y = this.purchaseButton.Y + (this.purchaseButton.Height - this.purchaseConsoleButton.Height) / 2 + 8;
            }
        }

        /// <summary>
        /// Registered by Init only for sale deals. Frame time is subtracted until the one-second
        /// budget is used up. For example, frames of 0.4 s trigger a refresh on the third frame.
        /// </summary>
        private void Update(float timeElapsed)
        {
            this.timeUntilUpdate -= timeElapsed;
            if (this.timeUntilUpdate > 0)
            {
                return;
            }

            this.timeUntilUpdate = 1.0f;
            this.UpdateSaleText();
        }

        /// <summary>
        /// Formats the remaining sale seconds. If the default format returns an empty string, the
        /// alternate format is tried; if that is also empty, the text falls back to "0 seconds".
        /// </summary>
        private void UpdateSaleText()
        {
            if (this.packageDeal != null && this.packageDeal.Sale)
            {
                long time = (long)this.packageDeal.GetSaleTimeRemaining();
                string timeMsg = Utils.FormatTime(time);
                if (timeMsg.Equals(string.Empty))
                {
                    timeMsg = Utils.FormatTime(time, true);
                }

                if (timeMsg.Equals(string.Empty))
                {
                    timeMsg = "0 seconds";
                }

                this.timeLeftInSaleText.SetText("Sale is over in " + timeMsg, "Verdana14", "center");
            }
        }

        public void EnableConsoleButtons(bool enable)
        {
            // The gamepad prompt is only on the display list on console.
            this.purchaseConsoleButton.Enabled = enable;
        }
    }
}
