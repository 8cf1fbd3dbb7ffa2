/*
 * Draws one tier of blessings for a currency: a title with an underline, a grey requirements line
 * and a column of upgrade rows. Init rebuilds the rows from the tier definition, and Layout scales
 * everything from the given width. UpdateDisplay refreshes the texts and hides the requirements
 * once they are met. The owner routes stick moves through OnGamepadOwnerAxis, which keeps
 * currentItemIndex on the focused row so GetDefaultGamepadElement can return it.
 */
namespace CrusadersGame.Dialogs {
    using CrusadersGame.Defs;
    using CrusadersGame.User;
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityGameEngine.Display;
    using UnityGameEngine.GamePad;

    internal class ConsoleBlessingTier : Drawable {
        /// <summary>
        /// Index into both upgradeDefs and upgradeItems; Init fills them in the same order, so one
        /// index names the same upgrade in each.
        /// </summary>
        private int currentItemIndex;
        private Action<ResetCurrencyDef, ResetUpgradeDef> onPurchase;
        private ResetTierDef tierDef;
        /// <summary>
        /// Unscaled width; Layout's scale is the given width divided by this.
        /// </summary>
        public static readonly int BaseWidth = 0x510;
        public static readonly int BaseHeight = 550;
        private Drawable title = new Drawable();
        private Drawable underline = new Drawable("LineFade");
        private Drawable requirements = new Drawable();
        private List<ResetUpgradeDef> upgradeDefs = new List<ResetUpgradeDef>();
        private List<ConsoleBlessingTierUpgrade> upgradeItems = new List<ConsoleBlessingTierUpgrade>();
        private string tierFont = "Tiamat26";
        private string requirementsFont = "Tiamat20";
        private int basePadding = 20;

        public ConsoleBlessingTier() {
            base.addChild(this.underline);
            base.addChild(this.title);
            this.underline.NineRect = Drawable.DefaultNineRect;
            base.addChild(this.requirements);
            this.requirements.SetTint(Color.grey);
        }

        public IGamepadElement[] GetAllGamepadElements() {
            return this.upgradeItems.ToArray();
        }

        /// <summary>
        /// With no upgrade rows the index is out of range and the list indexer throws.
        /// </summary>
        public IGamepadElement GetDefaultGamepadElement() {
            return this.upgradeItems[this.currentItemIndex];
        }

        /// <summary>
        /// Old rows are detached before both lists are cleared, and new rows are created rather
        /// than reused. ForCurrency upgrades are placed before Global ones, and upgrades of any
        /// other type get no row.
        /// </summary>
        public void Init(ResetCurrencyDef currencyDef, ResetTierDef tierDef, Action<ResetCurrencyDef, ResetUpgradeDef> onPurchase) {
            this.tierDef = tierDef;
            this.onPurchase = onPurchase;
            this.currentItemIndex = 0;
            foreach (ConsoleBlessingTierUpgrade upgrade in this.upgradeItems) {
                base.removeChild(upgrade);
            }
            this.upgradeItems.Clear();
            this.upgradeDefs.Clear();
            foreach (ResetUpgradeDef def2 in tierDef.UpgradeDefs) {
                if (def2.Type == ResetUpgradeDef.ResetUpgradeType.ForCurrency) {
                    this.upgradeDefs.Add(def2);
                }
            }
            foreach (ResetUpgradeDef def3 in tierDef.UpgradeDefs) {
                if (def3.Type == ResetUpgradeDef.ResetUpgradeType.Global) {
                    this.upgradeDefs.Add(def3);
                }
            }
            foreach (ResetUpgradeDef def4 in this.upgradeDefs) {
                ConsoleBlessingTierUpgrade item = new ConsoleBlessingTierUpgrade();
                item.Init(currencyDef, tierDef, def4, onPurchase);
                this.upgradeItems.Add(item);
                base.addChild(item);
            }
        }

        public void Layout(int width, int height) {
            // Example: width 648 gives scale 0.5, padding 10 and rows 60 pixels tall.
            float scale = ((float) width) / ((float) BaseWidth);
            int padding = (int) (this.basePadding * scale);
            if (GameSettings.ScreenHeight < 0x438) {
                this.tierFont = "Tiamat20";
                this.requirementsFont = "Tiamat16";
            } else {
                this.tierFont = "Tiamat26";
                this.requirementsFont = "Tiamat20";
            }
            // Texts are set in the chosen fonts before their sizes are read below.
            this.SetTexts();
            this.title.X = 4f;
            this.underline.Width = this.title.TextWidth;
            this.underline.X = this.title.X + 40f;
            this.underline.Y = this.title.Y + this.title.TextHeight;
            this.requirements.X = (this.title.X + this.title.TextWidth) + padding;
            // Centres the requirements line vertically on the title's text height.
            this.requirements.Y = this.title.Y + ((this.title.TextHeight - this.requirements.TextHeight) / 2f);
            // Rows start half a padding below the underline and stack with no gap, each at its
            // scaled BaseHeight.
            int rowY = (int) ((this.underline.Y + this.underline.Height) + (padding / 2f));
            foreach (ConsoleBlessingTierUpgrade upgrade in this.upgradeItems) {
                upgrade.Layout((int) (ConsoleBlessingTierUpgrade.BaseWidth * scale), (int) (ConsoleBlessingTierUpgrade.BaseHeight * scale));
                upgrade.Y = rowY;
                rowY += (int) (ConsoleBlessingTierUpgrade.BaseHeight * scale);
            }
        }

        /// <summary>
        /// Records which upgrade has focus and does not scroll. Returns true in all cases.
        /// </summary>
        public bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector) {
            if ((axis == GamepadAxis.LeftStick) && (mode == GamepadAxisMode.Impulse)) {
                GamepadManager.Instance.Moved(vector);
                Drawable selectedElement = GamepadManager.Instance.SelectedElement as Drawable;
                this.currentItemIndex = this.upgradeDefs.IndexOf(((ConsoleBlessingTierUpgrade) selectedElement).UpgradeDef);
            }
            return true;
        }

        public bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode) {
            return false;
        }

        private void SetTexts() {
            // The campaign name comes from the user's currency with the tier's ResetCurrencyId,
            // not from the definition passed to Init.
            ResetCurrencyDef resetCurrencyByID = CrusadersGame.User.UserData.Instance.ResetCurrencyHandler.GetResetCurrencyByID(this.tierDef.ResetCurrencyId);
            this.title.SetText(resetCurrencyByID.CampaignName + " - Tier " + this.tierDef.TierID + " Blessings", this.tierFont, "left", 1f);
            this.requirements.SetText(this.tierDef.GetRequirementsString(), this.requirementsFont, "left", 1f);
        }

        public void Update(float timeElapsed) {
            foreach (ConsoleBlessingTierUpgrade upgrade in this.upgradeItems) {
                upgrade.Update(timeElapsed);
            }
        }

        public void UpdateDisplay() {
            this.SetTexts();
            // Adding the line first keeps it shown while requirements are unmet; it is removed
            // once they are satisfied.
            base.addChild(this.requirements);
            if (this.tierDef.RequirementsSatisfied()) {
                base.removeChild(this.requirements);
            }
            foreach (ConsoleBlessingTierUpgrade upgrade in this.upgradeItems) {
                upgrade.UpdateDisplay();
            }
        }

        public ResetTierDef Def {
            get {
                return this.tierDef;
            }
        }
    }
}
