/*
 * Shows a one-button prompt telling the player that newsletter items can be claimed. Show fills a
 * FancyIconDisplay with title, message, an optional count of extra offers, a chest graphic and a
 * Claim button. Claiming sends a server request. The reply's loot_details entries become chest log
 * records, handed to the open-chest dialog after this dialog hides. The controller stored in Show
 * is needed again when the reply arrives.
 */
namespace CrusadersGame.Dialogs
{
	using System.Collections.Generic;
    using System.Linq;
	using CrusadersGame.Defs;
    using CrusadersGame.GameScreen;
    using CrusadersGame.User;
    using UnityGameEngine.Display;
    using UnityGameEngine;
    using UnityGameEngine.Utilities;
    using UnityGameEngine.Core;
    using System;
    using Random = UnityEngine.Random;
    using Color = UnityEngine.Color;

    public class AutoCreditCouponDialog : UnityGameEngine.Dialogs.Dialog
	{
        private CrusadersGameController controller;
        private FancyIconDisplay fancyIconDisplay = new FancyIconDisplay();

        public AutoCreditCouponDialog(Drawable parentClip) : base(parentClip)
		{
            this.addChild(fancyIconDisplay);
        }

        public void Show(CrusadersGameController controller, int numToShow)
		{
            this.controller = controller;

            string titleString = "Claim Newsletter Content";
            string messageString = "You have a free item to claim from the newsletter!";
            // Counts the offers beyond the first: numToShow of 3 gives "+ 2 more offers to claim",
            // while 1 or less gives an empty string.
            string extraString = numToShow > 1 ? "+ " + (numToShow - 1) + " more offers to claim" : string.Empty;

            this.fancyIconDisplay.Init(702, titleString, messageString, extraString, null);
            this.fancyIconDisplay.SetFonts("Tiamat20", "Tiamat20", "Verdana12");
            this.fancyIconDisplay.AddTextField();

            this.fancyIconDisplay.Content = new UniformScaledGraphic("GoldChest", 128, 128);
            this.fancyIconDisplay.addChild(fancyIconDisplay.Content);
            
            this.fancyIconDisplay.RemoveTextField();

            // Labels and actions are paired by index, so this single label maps to the single
            // claim action.
            this.fancyIconDisplay.SetButtons(new List<string> { "Claim!" }, new List<Action> { () => ClaimItems() });
            this.Layout();
            this.ShowDialog();
        }

        public override void Hide(bool instant = false)
        {
            base.Hide(instant);
        }

        private void Layout() {
            this.fancyIconDisplay.Layout(360);
        }

        private void ClaimItems() {
			ServerRequests.Instance.ClaimAutoCreditCoupons(this.ShowChestOpenDialog);
		}

        /// <summary>
        /// Hides this dialog first, then converts the reply into chest log entries for the
        /// open-chest dialog.
        /// </summary>
        private void ShowChestOpenDialog(Dictionary<string, object> loot) {
            this.Hide();
            ActiveCampaignData acd = this.controller.ActiveCampaignData;
            List<UserLootHandler.ChestLootDetails> chestLog = new List<UserLootHandler.ChestLootDetails>();
            // Without a loot_details key the list stays empty, but the open-chest dialog is still
            // shown.
            if (loot.ContainsKey("loot_details")) {
                List<Dictionary<string, object>> lootDetail = SafeRead.ListDictStrObj(loot, "loot_details");
                chestLog.AddRange(lootDetail.Select((lootDict) => {
                    UserLootHandler.ChestLootDetails newDetail = new UserLootHandler.ChestLootDetails(acd, lootDict);
                    // Each entry's AddChestID is set to its own chest type ID.
                    newDetail.AddChestID = newDetail.ChestTypeDefID;
                    return newDetail;
                }));
            }
            GameDialogs.Instance.ShowOpenChestDialog(this.controller, chestLog);
        }
    }
}
