/*
 * Draws one tier row of the blessings store. The row has a header naming the campaign currency and
 * tier, a requirement line, a left panel of currency-bought upgrades stacked vertically, and a
 * 253-px right panel of global upgrades. Init returns any earlier upgrade items to shared static
 * pools, builds new ones in ID order and locks the row if the tier's requirements are unmet.
 * Layout must run next to place everything, and GetHeight reads the panel size that Layout sets.
 * UpdateItem refreshes the requirement text, the lock state and every upgrade card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GameUtils;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.BlessingsStore
{
    public class BlessingsTierItem : Drawable
    {
        private Drawable tierText = new Drawable();
        private Drawable requirementText = new Drawable();
        private Drawable regularBlessingsBG = new Drawable("FancyInnerContainerBox");
        private Drawable globalBlessingBG = new Drawable("FancyInnerContainerBox");
        private Drawable globalBlessingGlow = new Drawable("GlobalBlessingBG");
        private List<BlessingsUpgradeItem> normalUpgradeItems = new List<BlessingsUpgradeItem>();
        private List<BlessingsGlobalUpgradeItem> globalUpgradeItems = new List<BlessingsGlobalUpgradeItem>();
        /// <summary>
        /// This keeps the last def given to Init, so UpdateItem can recheck its requirements
        /// without being passed the def again.
        /// </summary>
        public ResetTierDef ThisDef = new ResetTierDef();

        public BlessingsTierItem()
        {
            // These texts are placeholders. Init replaces them but keeps their fonts.
            tierText.SetText("Campaign Name - Tier 0 Blessings", UIConstants.TiamatFont.Tiamat18, "left", 1);
            tierText.Tint = Utils.CreateColor(226,0, 0);
            requirementText.SetText("(Requires 999k more Blessings from Torm)", "Verdana11", "left", 1);
            requirementText.Tint = Utils.CreateColor(211, 211, 211);
            regularBlessingsBG.NineRect = Drawable.DefaultNineRect;
            globalBlessingBG.NineRect = Drawable.DefaultNineRect;

            addChild(tierText);
            addChild(requirementText);
            addChild(regularBlessingsBG);
            addChild(globalBlessingGlow);
            addChild(globalBlessingBG);
        }

        /// <summary>
        /// The pools are static, so upgrade cards are shared by all tier rows and reused between
        /// them.
        /// </summary>
        private static ObjectPool<BlessingsUpgradeItem> upgradeItemPool = new ObjectPool<BlessingsUpgradeItem>();
        private static ObjectPool<BlessingsGlobalUpgradeItem> globalUpgradeItemPool = new ObjectPool<BlessingsGlobalUpgradeItem>();

        public void Init(ResetTierDef def, Action<ResetUpgradeDef, DrawableButton> onPurchase)
        {
            // Pooled tier rows are reused, so the upgrades from the previous def must be released
            // before new ones are added.
            Clear();
            ThisDef = def;
            ResetCurrencyDef resetCurrencyDef = CrusadersGame.User.UserData.Instance.ResetCurrencyHandler.GetResetCurrencyByID(def.ResetCurrencyId);
            // A currency with no campaign name is shown as "Normal".
            string currencyName = resetCurrencyDef.CampaignName == null ? "Normal" : resetCurrencyDef.CampaignName;
            tierText.SetText(string.Format("{0} - Tier {1} Blessings", currencyName, def.TierID), tierText.GetFont(), "left", 1);
            
            string requirementsString = def.GetRequirementsString();
            requirementText.SetText(requirementsString, requirementText.GetFont(), "left", 1);

            foreach (var upgradeDef in def.UpgradeDefs.OrderBy(d => d.ID))
            {
                // Only ForCurrency upgrades go in the left panel. Every other type becomes a
                // global upgrade.
                if (upgradeDef.Type == ResetUpgradeDef.ResetUpgradeType.ForCurrency)
                {
                    BlessingsUpgradeItem item = upgradeItemPool.GetNextObject();
                    item.Init(upgradeDef, onPurchase, resetCurrencyDef);
                    addChild(item);
                    normalUpgradeItems.Add(item);
                }
                else
                {
                    BlessingsGlobalUpgradeItem item = globalUpgradeItemPool.GetNextObject();
                    item.Init(upgradeDef, onPurchase, resetCurrencyDef);
                    addChild(item);
                    globalUpgradeItems.Add(item);
                }
            }

            // The lock is applied after the cards are built so that it reaches all of them.
            SetTierLocked(!def.RequirementsSatisfied());
        }

		public void UpdateItem()
		{
			string requirementsString = ThisDef.GetRequirementsString();
			requirementText.SetText(requirementsString, requirementText.GetFont(), "left", 1);

			SetTierLocked(!ThisDef.RequirementsSatisfied());
			normalUpgradeItems.ForEach((item) => { item.Update(); });
			globalUpgradeItems.ForEach((item) => { item.Update(); });
    }

        /// <summary>
        /// Unlocking only lifts the tier lock. Each card still keeps its buy button off if the cost
        /// can't be paid or the upgrade is maxed.
        /// </summary>
        public void SetTierLocked(bool locked)
        {
            foreach (BlessingsUpgradeItem item in normalUpgradeItems)
            {
                item.SetEnabled(!locked);
            }

            foreach (BlessingsGlobalUpgradeItem item in globalUpgradeItems)
            {
                item.SetEnabled(!locked);
            }

            // A locked row also stops taking mouse input for itself and its children.
            MouseEnabled = !locked;
            MouseChildren = !locked;
        }

        private void Clear()
        {
            // Each card is detached from this row before it goes back to its pool.
            normalUpgradeItems.ForEach((item) => { item.RemoveFromParent(); upgradeItemPool.ReturnObject(item); });
            normalUpgradeItems.Clear();
            globalUpgradeItems.ForEach((item) => { item.RemoveFromParent(); globalUpgradeItemPool.ReturnObject(item); });
            globalUpgradeItems.Clear();
        }

        /// <summary>
        /// The row ends at the bottom of the regular panel. The global panel shares its Y and
        /// height.
        /// </summary>
        public int GetHeight()
        {
            return (int)(regularBlessingsBG.Y + regularBlessingsBG.Height);
        }

        public void Layout(int width)
        {
            // For example, width 767 gives innerWidth = 767 - 22 - 253 = 492 and upgradeWidth =
            // 492 - 25 = 467.
            int innerWidth = width - 7 /*Left Padding*/ - 8 /*Pipe+Pipe padding*/ - 7 /*Right Padding*/ - 253;
            int upgradeWidth = innerWidth - 11 - 14;

            tierText.X = 15;
            tierText.Y = 12;
            requirementText.X = tierText.X + tierText.TextWidth + 10;
            requirementText.Y = tierText.Y + (tierText.TextHeight - requirementText.TextHeight) / 2;
            regularBlessingsBG.X = 7;
            regularBlessingsBG.Y = tierText.X + tierText.TextHeight + 12;
            regularBlessingsBG.Width = innerWidth;
            // The panel is as tall as the taller column. For example, 3 normal cards of 81 px give
            // 3 * 91 - 10 = 263, and with no cards at all the result is max(1, -10) = 1.
            regularBlessingsBG.Height = Math.Max(globalUpgradeItems.Count * (BlessingsGlobalUpgradeItem.LayoutHeight + 10) + 10 + 2 - 11, normalUpgradeItems.Count * (BlessingsUpgradeItem.LayoutHeight + 10) - 10);

            globalBlessingBG.X = regularBlessingsBG.X + regularBlessingsBG.Width + 5;
            globalBlessingBG.Y = regularBlessingsBG.Y;
            globalBlessingBG.Width = 253;
            globalBlessingBG.Height = regularBlessingsBG.Height;
            globalBlessingGlow.X = globalBlessingBG.X;
            // The glow is pinned 184 px above the bottom of the global panel, so it moves with
            // that panel's height.
            globalBlessingGlow.Y = globalBlessingBG.Y + globalBlessingBG.Height - 184;
            
            // Normal cards start 11 px inside the panel and are spaced LayoutHeight + 10 apart.
            int BlessingsX = (int)regularBlessingsBG.X + 2 + 9;
            int BlessingsY = (int)(regularBlessingsBG.Y + 1 + 10);

            foreach (BlessingsUpgradeItem item in normalUpgradeItems)
            {
                item.Layout(upgradeWidth, BlessingsUpgradeItem.LayoutHeight);
                item.X = BlessingsX;
                item.Y = BlessingsY;
                BlessingsY += BlessingsUpgradeItem.LayoutHeight + 10;
            }

            // Global cards fill the full 253-px panel and are stacked with no gap, starting at the
            // panel's top.
            BlessingsX = (int)globalBlessingBG.X;
            BlessingsY = (int)globalBlessingBG.Y;
            foreach (BlessingsGlobalUpgradeItem item in globalUpgradeItems)
            {
                item.Layout(253, BlessingsGlobalUpgradeItem.LayoutHeight);
                item.X = BlessingsX;
                item.Y = BlessingsY;
                BlessingsY += BlessingsGlobalUpgradeItem.LayoutHeight;
            }
        }

        public IGamepadElement[] GetAllGamepadElements()
        {
            IEnumerable<IGamepadElement> allElements = Enumerable.Empty<IGamepadElement>();
            foreach (BlessingsUpgradeItem item in normalUpgradeItems)
            {
                allElements = allElements.Concat(GamepadManager.Instance.GetAllChildrenElements(item));
            }
            foreach (BlessingsUpgradeItem item in globalUpgradeItems)
            {
                allElements = allElements.Concat(GamepadManager.Instance.GetAllChildrenElements(item));
            }
            return allElements.ToArray();
        }

        public IGamepadElement GetDefaultGamepadElement()
        {
            // This expects at least one normal upgrade with at least one gamepad element.
            // Otherwise the indexing throws.
            return GamepadManager.Instance.GetAllChildrenElements(normalUpgradeItems[0]).ToArray()[0];
        }
    }
}
