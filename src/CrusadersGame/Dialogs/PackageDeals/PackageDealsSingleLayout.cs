/*
 * Builds a package-deal panel for a single deal. The panel has a row of loot boxes with an
 * optional chests box, a "Contains:" label above them, and the value text, sale price and purchase
 * button to the right. Init rebuilds the boxes and texts from a PackageDealDetails and must
 * precede Layout, because Layout returns early until details are stored. For a sale deal, Init
 * registers Update with EnterFrameManager so the countdown refreshes about once a second. The loot
 * boxes also serve as the gamepad-navigable elements.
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
    public class PackageDealsSingleLayout : Drawable
    {
        private readonly Drawable background = new Drawable();
        private readonly Drawable valueText = new Drawable();
        private readonly Drawable contains = new Drawable();
        private readonly Drawable strikeThroughLine = new Drawable();
        private readonly Drawable saleAmountText = new Drawable();
        private readonly Drawable timeLeftInSaleText = new Drawable();
        private readonly DrawableButton purchaseButton = new DrawableButton("Button_SimpleBlue", string.Empty);
        private readonly ConsoleButton purchaseConsoleButton = new ConsoleButton();
        /// <summary>
        /// Minimum purchase button width. Layout widens the button when its text is wider than
        /// this.
        /// </summary>
        private int buttonWidth = 170;
        private readonly PackageDealLootBox chests = new PackageDealLootBox();
        /// <summary>
        /// One box per PackageLoot entry, reused across Init calls and created on demand.
        /// </summary>
        private readonly List<PackageDealLootBox> lootBoxes = new List<PackageDealLootBox>();
        private UserPackageDealsHandler.PackageDealDetails details;
        /// <summary>
        /// Width of the crossed-out price text as measured in Init. Layout sizes the strike-through
        /// bar from it.
        /// </summary>
        private int saleStrikeThroughWidth = 1;
        private float timeUntilUpdate = 1f;
        public Action<UserPackageDealsHandler.PackageDealDetails> OnPurchase;

        public PackageDealsSingleLayout()
        {
            this.addChild(this.background);
            this.addChild(this.purchaseButton);
            this.addChild(this.contains);
            this.addChild(this.valueText);
            this.purchaseButton.MatchTextSize = false;
            this.purchaseButton.SetWidth(this.buttonWidth);
            this.purchaseButton.SetHeight(90);
            this.purchaseButton.OnClick = this.PurchaseClicked;
            this.saleAmountText.Tint = Color.red;
            this.isGamepadTraversible = true;
            // On console the mouse button is removed from the display list and replaced by a
            // gamepad A prompt. Layout centres the prompt on the hidden button's rectangle.
            if (GameSettings.IsConsole)
            {
                this.removeChild(this.purchaseButton);
                this.purchaseConsoleButton.Init(new ConsoleButtonData(GamepadButton.A, "$Buy Now!", "Tiamat26"));
                this.addChild(this.purchaseConsoleButton);
            }
        }

        private void PurchaseClicked()
        {
            if (this.OnPurchase != null)
            {
                this.OnPurchase.Invoke(this.details);
            }
        }

        public void Init(UserPackageDealsHandler.PackageDealDetails details)
        {
            this.details = details;
            this.background.LoadFromGraphicID(details.BackgroundGraphicID);

            // Every box is detached first. Only the first PackageLoot.Count boxes are re-added,
            // reusing existing ones by index and creating the rest.
            this.lootBoxes.ForEach(box => box.RemoveFromParent());
            for (int i = 0; i < details.PackageLoot.Count; i++)
            {
                PackageDealLootBox box = null;
                if (this.lootBoxes.Count > i)
                {
                    box = this.lootBoxes[i];
                }
                else
                {
                    box = new PackageDealLootBox();
                    this.lootBoxes.Add(box);
                }

                box.InitAsType(details.PackageLoot[i]);
                this.addChild(box);
            }

            // The chests box is shown only when the deal has at least one chest.
            if (details.Chests > 0)
            {
                this.chests.InitAsChests(details.Chests);
                this.addChild(this.chests);
            }
            else
            {
                this.chests.RemoveFromParent();
            }

            this.contains.SetText("Contains:", "Tiamat12");
            // On console the same label is set again with the larger Tiamat16 font.
            if (GameSettings.IsConsole)
            {
                this.contains.SetText(this.contains.GetText(), "Tiamat16");
            }
            this.contains.SetTint(Color.yellow);

            string msg = details.ValueText;
            string value = details.Value + string.Empty;
            string cost = (details.Sale ? details.OriginalCost : details.Cost) + string.Empty;
            // A non-empty DisplayCost from the premium item replaces both value and cost, and
            // every '$' is removed from the template.
            if (details.PremiumItem.DisplayCost != string.Empty)
            {
                msg = msg.Replace("$", string.Empty);
                cost = details.PremiumItem.DisplayCost;
                value = details.PremiumItem.GetDisplayValue(details.ValueMultiplier);
            }

            // Sale widgets and the per-frame callback are cleared on every Init, so a deal without
            // a sale shows no leftover price or countdown.
            this.strikeThroughLine.RemoveFromParent();
            this.saleAmountText.RemoveFromParent();
            this.timeLeftInSaleText.RemoveFromParent();
            EnterFrameManager.Instance.Remove(this);
            if (details.Sale)
            {
                // The old price text is set first only to measure its width for the
                // strike-through. It is then replaced by the sale price.
                this.saleAmountText.SetText("$" + cost + "!", "Tiamat36");
                this.saleStrikeThroughWidth = (int) this.saleAmountText.TextWidth;
                this.saleAmountText.SetText(string.Format("${0}!", details.Cost), UIConstants.TiamatFont.Tiamat36);
                this.UpdateSaleText();
                EnterFrameManager.Instance.Add(this, this.Update);
                this.addChild(this.strikeThroughLine);
                this.addChild(this.saleAmountText);
                this.addChild(this.timeLeftInSaleText);
            }

            msg = msg.Replace("VALUE", value).Replace("COST", cost);
            this.valueText.SetText(msg, "Tiamat36");
            this.purchaseButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("buy_now_button"), "Tiamat26");
        }

        /// <summary>
        /// Lays the loot row along the bottom and anchors the purchase button near the bottom-right
        /// corner. The label, value text, sale price and countdown are then placed from those
        /// positions.
        /// </summary>
        public void Layout(int width, int height)
        {
            if (this.details == null)
            {
                return;
            }

            const int lootBoxPad = 10;
            const int lootBoxMargin = 6;
            int lootBoxSize = 80;
            // Boxes are 80 px squares whose bottom is 20 px above the panel bottom. At height 400
            // their top is at 400 - 80 - 20 = 300.
            int lootBoxY = height - lootBoxSize - 20;
            // Replaces the 90 px height set in the constructor so the button matches the loot box
            // height.
            this.purchaseButton.SetHeight(lootBoxSize);
            LayoutUtils.RepeatObjectsHorizontally(this.lootBoxes, lootBoxPad, lootBoxMargin, lootBoxSize, lootBoxY);
            this.lootBoxes.ForEach(box => box.Layout(lootBoxSize, lootBoxSize, 15));
            this.chests.Layout(lootBoxSize, lootBoxSize, 15);
            this.chests.Y = lootBoxY;
            // The chests box follows the loot boxes. With 3 entries in PackageLoot: 10 + 3 * 86 = 268.
            this.chests.X = lootBoxPad + this.details.PackageLoot.Count * (lootBoxSize + lootBoxMargin);
            this.contains.Y = lootBoxY - this.contains.TextHeight;
            this.contains.X = lootBoxPad;

            this.purchaseButton.X = width - this.purchaseButton.Width - 20;
            this.purchaseButton.Y = height - this.purchaseButton.Height - 20;
            // Widens the button to its text width plus 10 when the text is wider than buttonWidth.
            if (this.purchaseButton.Text.TextWidth > this.buttonWidth)
            {
                this.purchaseButton.SetWidth((int) this.purchaseButton.Text.TextWidth + 10);
            }
            // The value text ends 20 px inside the button's right edge and sits 20 px above the
            // loot row. The sale price sits right above it, ending 5 px before the value text's
            // end.
            this.valueText.X = this.purchaseButton.X + this.purchaseButton.Width - 20 - this.valueText.TextWidth;
            this.valueText.Y = lootBoxY - this.valueText.TextHeight - 20;
            this.saleAmountText.X = this.valueText.X + this.valueText.TextWidth - 5 - this.saleAmountText.TextWidth;
            this.saleAmountText.Y = this.valueText.Y - this.saleAmountText.TextHeight;
            // The red bar is two pixels wider than the measured old price and tilted 15 degrees.
            // Its right end is at the value text's right end, 8 px above the text's bottom.
            this.strikeThroughLine.GetSprite()
                .SetAsBox(this.saleStrikeThroughWidth + 2, 5, Color.red, Color.red);
            this.strikeThroughLine.rotation = 15;
            this.strikeThroughLine.X = this.valueText.X + this.valueText.TextWidth - this.saleStrikeThroughWidth;
            this.strikeThroughLine.Y = this.valueText.Y + this.valueText.TextHeight - 8;

            // The countdown sits directly under the value text, centred across the value text's
            // width.
            this.timeLeftInSaleText.X = this.valueText.X;
            this.timeLeftInSaleText.Y = this.valueText.Y + this.valueText.TextHeight;
            this.timeLeftInSaleText.TextAreaWidth = this.valueText.TextWidth;
            this.timeLeftInSaleText.RecenterText();

            if (GameSettings.IsConsole)
            {
                this.purchaseConsoleButton.X = this.purchaseButton.X + (this.purchaseButton.Width - this.purchaseConsoleButton.Width) / 2;
                this.purchaseConsoleButton.Y = this.purchaseButton.Y + (this.purchaseButton.Height - this.purchaseConsoleButton.Height) / 2;
            }
        }

        /// <summary>
        /// Refreshes the countdown once the one-second budget is used up. For example, frames of
        /// 0.3 s trigger a refresh on the fourth frame.
        /// </summary>
        public void Update(float timeElapsed)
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
        /// Tries the default time format, then the alternate one, and falls back to "0 seconds"
        /// when both return an empty string.
        /// </summary>
        private void UpdateSaleText()
        {
            if (!this.details.Equals(null) && this.details.Sale)
            {
                long time = (long)this.details.GetSaleTimeRemaining();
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

        /// <summary>
        /// Only loot boxes are offered for gamepad navigation. The chests box and the purchase
        /// controls are not included.
        /// </summary>
        public IGamepadElement[] GetAllGamepadElements()
        {
            return this.lootBoxes.ToArray();
        }

        /// <summary>
        /// Expects at least one loot box. With an empty list, indexing element 0 throws.
        /// </summary>
        public IGamepadElement GetDefaultGamepadElement()
        {
            return this.lootBoxes[0];
        }

        public void EnableConsoleButtons(bool enable)
        {
            this.purchaseConsoleButton.Enabled = enable;
        }
    }
}
