/*
 * Draws one purchasable upgrade card with an icon, title, effect text, a summary of the current
 * effect, a progress bar of levels bought, and a buy button showing the cost in the tier's
 * currency. Init binds the def, callback and currency, then calls Update. Update recomputes the
 * cost, affordability and maxed state, swaps the buy controls for a checkmark when maxed, and lays
 * out again at the size last given to Layout. The buy button is on only while the tier is unlocked
 * through SetEnabled, the currency covers the current cost and levels remain. A click hands the
 * def and the button to the callback.
 */
using System;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GameUtils;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.BlessingsStore
{
    public class BlessingsUpgradeItem : Drawable
    {
        /// <summary>
        /// These sizes are used until Layout is first called. LayoutHeight is also the row pitch
        /// used by BlessingsTierItem.
        /// </summary>
        public static int LayoutWidth = 390;
        public static int LayoutHeight = 81;

        public ResetUpgradeDef ResetUpgradeDef;
        protected Drawable iconBG = new Drawable("ContainerBox2");
        protected UniformScaledGraphic icon = new UniformScaledGraphic();
        protected Drawable background = new Drawable("SideContainer");
        protected Drawable title = new Drawable();
        protected DrawableButton buyButton = new DrawableButton("Button_SimpleGreen", string.Empty);
        protected DropShadowText costText = new DropShadowText(2, null, Utils.CreateColor(40, 96, 3));
        protected Drawable effects = new Drawable();

        protected UniformScaledGraphic currencyIcon = new UniformScaledGraphic(26, 26, 1f);
        protected ProgressBar progressBar = new ProgressBar("BlessingsDialog_ProgressBar", "QuestBar_QuestProgressBar");
        protected Drawable progress = new Drawable();
        protected Drawable completedCheck = new Drawable("UI_Event_Icon_Checkmark");

        protected Action<ResetUpgradeDef, DrawableButton> onPurchaseCallback;
        protected ResetCurrencyDef currencyDef;
        /// <summary>
        /// Update sets this flag, and SetButtonEnabled reads it.
        /// </summary>
        protected bool fullyUpgraded;
        /// <summary>
        /// This is the tier-level lock from SetEnabled, kept apart from affordability so Update
        /// can't re-enable a locked tier.
        /// </summary>
        private bool enabled = true;

        /// <summary>
        /// The fonts run from largest to smallest and are the candidates for fitting the cost text
        /// into the button.
        /// </summary>
        private string[] costFonts = new string[]
        {
        UIConstants.TiamatFont.Tiamat16,
        UIConstants.TiamatFont.Tiamat14,
        UIConstants.TiamatFont.Tiamat13,
        UIConstants.TiamatFont.Tiamat12,
        UIConstants.TiamatFont.Tiamat11
        };

        /// <summary>
        /// Update relays out with these values, so changes to the text reposition against the last
        /// known size.
        /// </summary>
        protected int lastWidth;
        protected int lastHeight;

        private Rect progressBarRect = new Rect();

        public BlessingsUpgradeItem()
        {
            lastWidth = LayoutWidth;
            lastHeight = LayoutHeight;
            addChild(background);
            addChild(iconBG);
            addChild(icon);
            addChild(title);
            addChild(effects);
            addChild(progress);
            addChild(progressBar);
            addChild(buyButton);
            addChild(currencyIcon);
            addChild(costText);

            progress.Tint = Color.red;

            effects.Tint = Utils.CreateColor(255, 226, 0);
            effects.SetText("Effects!", UIConstants.VerdanaFont.Verdana11, "left", 1);

            title.SetText("Title!", UIConstants.TiamatFont.Tiamat16, "left", 1);
            costText.SetText("Cost!", UIConstants.TiamatFont.Tiamat18, "left", 1);
            currencyIcon.MouseEnabled = false;
            currencyIcon.MouseChildren = false;

            background.NineRect = Drawable.DefaultNineRect;
            iconBG.NineRect = Drawable.DefaultNineRect;

            buyButton.OnClick = BuyButtonClicked;

            GetSprite().gameObject.AddComponent<DevTools>();

            // The progress bar is registered for per-frame updates once per instance, when it is
            // built. Pooled cards keep that registration across reuse.
            EnterFrameManager.Instance.Add(progressBar, progressBar.Update);
            isGamepadTraversible = true;
        }

        public void BuyButtonClicked()
        {
            if (onPurchaseCallback != null)
            {
                // The button is passed along so the receiver can check where it is on screen.
                onPurchaseCallback(ResetUpgradeDef, buyButton);
            }
        }

        public virtual void Init(ResetUpgradeDef resetUpgradeDef, Action<ResetUpgradeDef, DrawableButton> OnPurchaseCallback, ResetCurrencyDef currencyDef)
        {
            ResetUpgradeDef = resetUpgradeDef;
            onPurchaseCallback = OnPurchaseCallback;
            this.currencyDef = currencyDef;
            title.SetText(resetUpgradeDef.Name, title.GetFont(), "left", .25f);
            effects.SetText(resetUpgradeDef.EffectDescription, effects.GetFont(), "left", 1);

            currencyIcon.SetGraphicByID(currencyDef.GraphicID, 1);
            // A GraphicId above 1 uses the upgrade's own icon. For example, 0 or 1 falls back to
            // the currency's outlined graphic.
            int graphidID = resetUpgradeDef.GraphicId > 1 ? resetUpgradeDef.GraphicId : this.currencyDef.OutlinedGraphicID;
            icon.SetGraphicByID(graphidID);
            progressBar.Init(0.2f, 0.6f, 0.5f);
            progressBar.UpdateBar(ResetUpgradeDef.Progress, ResetUpgradeDef.Levels, false);
            Update();
        }

        public void Update()
        {
            // The cost depends on how many levels have already been bought.
            double cost = ResetUpgradeDef.Cost.GetCurrentCost(ResetUpgradeDef.Progress);
            costText.SetText("x" + Utils.FormatBigNumber(cost), costText.GetFont(), "center", 1);

            fullyUpgraded = ResetUpgradeDef.Progress >= ResetUpgradeDef.Levels;
            SetButtonEnabled(currencyDef.CurrentAmount >= cost && !fullyUpgraded);
            // A maxed upgrade swaps the cost, currency icon and buy button for a checkmark.
            // Otherwise the buy controls return.
            if (fullyUpgraded)
            {
                removeChild(currencyIcon);
                removeChild(costText);
                removeChild(buyButton);
                addChild(completedCheck);
            }
            else
            {
                addChild(buyButton);
                addChild(currencyIcon);
                addChild(costText);
                removeChild(completedCheck);
            }
            progressBar.UpdateBar(ResetUpgradeDef.Progress, ResetUpgradeDef.Levels, true);
            string progressText = string.Empty;
            if (ResetUpgradeDef.Effects.Count > 0)
            {
                var effect = ResetUpgradeDef.Effects[0];
                // The shown value is PerLevel times the levels bought. For example, PerLevel 5
                // with Progress 3 gives 15, and a suffix " point$s" becomes " points", or " point"
                // when the value is exactly 1.
                double value = (effect.PerLevel) * ResetUpgradeDef.Progress;
                var suffix = effect.ValueSuffix;
                if (suffix.Contains("$s"))
                {
                    suffix = suffix.Replace("$s", value == 1 ? string.Empty : "s");
                }
               
                progressText = effect.ValuePrefix + " " + value + suffix;
            }
            progress.SetText(progressText, "Tiamat12");
            Layout(lastWidth, lastHeight);
        }

        public void SetEnabled(bool enabled)
        {
            this.enabled = enabled;
            SetButtonEnabled(enabled);
        }

        private void SetButtonEnabled(bool enabled)
        {
            // The passed flag is combined with affordability, the maxed state and the tier lock.
            // All four must hold for the button to be active.
            enabled = enabled && currencyDef.CurrentAmount >= ResetUpgradeDef.Cost.GetCurrentCost(ResetUpgradeDef.Progress) && !fullyUpgraded && this.enabled;
            buyButton.Enabled = enabled;
            currencyIcon.Greyscale = !enabled;
            costText.Greyscale = !enabled;
        }

        /// <summary>
        /// For example, width 467 gives background.X 71 and width 396, an 81-px button at 368, and
        /// progressBarWidth = 467 - 119 - 87 = 261.
        /// </summary>
        public virtual void Layout(int width, int height)
        {
            lastWidth = width;
            lastHeight = height;
            iconBG.Width = 72;
            iconBG.Height = 73;
            icon.SetSize(62, 62, 1);
            icon.X = 5;
            icon.Y = 5;
            background.X = iconBG.Width - 1;
            background.Y = 2;
            background.Width = width - iconBG.Width + 1;
            title.X = background.X + 6;
            title.Y = background.Y + 3;
            effects.X = title.X;
            effects.Y = title.Y + title.TextHeight;
            progress.X = title.X + title.TextWidth + 12;
            progress.Y = title.Y + (title.TextHeight - progress.TextHeight) / 2;
            buyButton.SetWidth(81);
            buyButton.SetHeight(56);
            buyButton.X = background.X + background.Width - 18 - 81;
            // The buy button is centred vertically on the background and sits 18 px from its right
            // edge.
            buyButton.Y = background.Y + (background.Height - 56f) / 2 - 1;
            costText.TextAreaWidth = buyButton.Width - 12;
            costText.RecenterText();
            // The cost text shrinks through costFonts until it fits the button's text area.
            costText.ScaleTextToFit(20, costFonts);
            costText.X = buyButton.X + (buyButton.Width - costText.TextAreaWidth) / 2;
            costText.Y = buyButton.Y + buyButton.Height - 8 - costText.TextHeight;
            currencyIcon.SetSize(28, 28, 1f);
            currencyIcon.X = buyButton.X + (buyButton.Width - currencyIcon.MaxWidth) / 2;
            currencyIcon.Y = buyButton.Y + ((buyButton.Height - currencyIcon.MaxHeight) / 2) - 8;
            int progressBarWidth = (int)(width - (buyButton.Width + 18 + 20) - (iconBG.Width + 15));
            progressBarRect.Set(3, 3, (float)(progressBarWidth - 6), 14f);
            progressBar.SetProgressBarMaxSize(progressBarRect);
            progressBar.TextOffsetY = -1;
            progressBar.Layout(progressBarWidth, 22);
            progressBar.X = background.X + 13;
            // The progress bar straddles the bottom edge of the background.
            progressBar.Y = background.Y + background.Height - (progressBar.Height / 2);
            // The effect text wraps at 5 px past the progress bar's right end. Setting the text
            // again makes the new width take effect.
            effects.TextAreaWidth = progressBar.X - effects.X + progressBarWidth + 5;
            effects.SetText(effects.GetText(), effects.GetFont(), "left", 1);
            completedCheck.X = buyButton.X + (buyButton.Width - completedCheck.Width) / 2;
            completedCheck.Y = buyButton.Y + (buyButton.Height - completedCheck.Height) / 2;

        }
    }
}
