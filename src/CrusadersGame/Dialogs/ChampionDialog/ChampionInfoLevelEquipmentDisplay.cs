/*
 * Panel for spending blacksmith contracts on a hero. It lists up to three contract buffs from the
 * user's inventory as clickable items and explains whether they can be used. Init records the
 * hero, enables or disables the items depending on whether the hero has six pieces of loot, and
 * fills them in. The first Init also subscribes to inventory changes so the items refresh on their
 * own. Clicking an item starts a server-side loot action for the current hero directly.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs.ChampionDialog
{
    public class ChampionInfoLevelEquipmentDisplay : Drawable
    {
        private const int MaxItems = 3;
        private CrusadersGameController controller;
        private Hero hero;

        public const int BaseWidth = 220;
        public const int BaseHeight = 220;

        private Drawable background = new Drawable("ContainerBox1");
        private Drawable titleBG = new Drawable("ContainerBox1");
        private Drawable title = new Drawable();

        private Drawable subtitle = new Drawable();

        /// <summary>
        /// Scratch list rebuilt on each SetVisibleItems call.
        /// </summary>
        private List<BuffDef> userContracts = new List<BuffDef>();
        private ChampionInfoBlacksmithItem[] blacksmithItems = new ChampionInfoBlacksmithItem[MaxItems];
        private Drawable description = new Drawable();

        private ConsoleButton dpadButton = new ConsoleButton();

        private int outerPadding = 10;
        private int innerPadding = 5;

        public ChampionInfoLevelEquipmentDisplay()
        {
            addChild(background);
            addChild(titleBG);
            addChild(title);
            addChild(subtitle);

            for (int i = 0; i < blacksmithItems.GetLength(0); i++)
            {
                blacksmithItems[i] = new ChampionInfoBlacksmithItem(BlacksmithItemClicked);
                addChild(blacksmithItems[i]);
            }

            addChild(description);

            background.NineRect = DefaultNineRect;
            titleBG.NineRect = DefaultNineRect;
            title.SetText("Level-Up Equipment", "Verdana12", "left");

            isGamepadTraversible = true;
            if (GameSettings.IsConsole)
            {
                dpadButton.Init(new ConsoleButtonData(GamepadButton.DPadRight));
                addChild(dpadButton);
            }
        }

        public void Init(CrusadersGameController controller, Hero hero)
        {
            // Only the first controller is kept and subscribed, so repeated Init calls add no
            // duplicate handlers; a different controller passed later is ignored.
            if (this.controller == null)
            {
                this.controller = controller;

                controller.ActiveCampaignData.EventDispatcher.BuffInventoryChanged += InventoryChanged;
            }

            this.hero = hero;

            // With fewer than six pieces of loot every item is disabled and the text explains why.
            if (hero.Loot.Count < 6)
            {
                description.SetText("This hero needs 6 pieces of equipment to increase equipment levels.", "Verdana10", "center");

                foreach (var blacksmithItem in blacksmithItems)
                {
                    blacksmithItem.Enabled = false;
                }
            }
            else
            {
                description.SetText("A random piece of this Champion's equipment will have its level increased by the specified amount.", "Verdana10", "center");

                foreach (var blacksmithItem in blacksmithItems)
                {
                    blacksmithItem.Enabled = true;
                }
            }
                
            SetVisibleItems();
        }

        private void SetVisibleItems()
        {
            userContracts.Clear();

            // Collects inventory buffs with IDs 31 through 34, then orders them by ascending ID.
            foreach (BuffDef buff in controller.UserData.BuffHandler.InventoryBuffs)
            {
                if (buff.ID >= 31 && buff.ID <= 34)
                {
                    userContracts.Add(buff);
                }
            }

            userContracts.Sort((a, b) => { return a.ID.CompareTo(b.ID); });

            // Zero-amount contracts are dropped only until the list fits in three. Iterating a
            // copy lets entries be removed from the original. Any overflow left is trimmed from
            // the lowest IDs. For example, if IDs 31-34 are held and 32 is empty, 32 is dropped
            // and the list shows 31, 33, 34; if none is empty, 31 is dropped.
            foreach (var buffDef in userContracts.ToList())
            {
                if (buffDef.InventoryAmount == 0)
                {
                    userContracts.Remove(buffDef);

                    if (userContracts.Count <= MaxItems)
                        break;
                }
            }

            while(userContracts.Count() > MaxItems)
            {
                userContracts.RemoveAt(0);
            }

            // Only the first Count items are re-initialised; items past that are left as they
            // were.
            for (int i = 0; i < userContracts.Count(); i++)
            {
                blacksmithItems[i].Init(controller, userContracts[i]);
                // A button disabled for missing equipment stays disabled. Otherwise it is enabled
                // only while the user holds some of that contract.
                if (hero.Loot.Count >= 6)
                {
                    blacksmithItems[i].Enabled = blacksmithItems[i].BuffDef.InventoryAmount > 0 ? true : false;
                }
            }
        }

        private void BlacksmithItemClicked(ChampionInfoBlacksmithItem item)
        {
            BuffDef upgradeDef = item.BuffDef;
            if (item != null)
            {
                // One level reads "Level" and three read "3 Levels" in the action's prompt text.
                string itemText = item.Levels == 1 ? "Level" : item.Levels + " Levels";

                var action = new Actions.ServerSideBuffLootAction(upgradeDef.ID, null, upgradeDef.Name, "Use a " + upgradeDef.Name + " to gain " + itemText + " on a random piece of loot for $hero", "Level Up", CardUpgrade.CardUpgradeDialog.BGMode.Hero);
                // Passes this panel's hero straight to HeroSelected as the chosen hero.
                action.HeroSelected(controller, hero);
            }
        }

        /// <summary>
        /// Any inventory change rebuilds the list; the event's arguments are not used.
        /// </summary>
        private void InventoryChanged(ActiveCampaignData e, BuffDef buffDef)
        {
            SetVisibleItems();
        }

        public void Layout(int width, int height)
        {
            background.Width = width;
            background.Height = height;

            titleBG.Width = width - 2 * outerPadding;
            titleBG.Height = 20;
            titleBG.X = outerPadding;
            titleBG.Y = outerPadding;

            title.X = titleBG.X + (titleBG.Width - title.TextWidth) / 2;
            title.Y = titleBG.Y + (titleBG.Height - title.TextHeight) / 2;

            subtitle.TextAreaWidth = width - 2 * outerPadding;
            subtitle.SetText("Use Blacksmith Contracts to Level-Up Equipment", "Verdana12", "center");
            subtitle.X = outerPadding;
            subtitle.Y = titleBG.Y + titleBG.Height + innerPadding;

            // Items sit in one row from left to right, each its own width plus innerPadding apart.
            // Because they share one Y, the description is placed below the first item.
            int offsetX = outerPadding;
            for (int i = 0; i < blacksmithItems.GetLength(0); i++)
            {
                blacksmithItems[i].X = offsetX;
                blacksmithItems[i].Y = subtitle.Y + subtitle.TextHeight + innerPadding;

                offsetX += (int)blacksmithItems[i].Width + innerPadding;
            }

            description.TextAreaWidth = width - 2 * outerPadding;
            // Re-applying the same text, font and alignment rewraps the text at the new
            // TextAreaWidth.
            description.SetText(description.GetText(), description.GetFont(), description.GetAlignment());
            description.X = outerPadding;
            description.Y = blacksmithItems[0].Y + blacksmithItems[0].Height + innerPadding;

            if (GameSettings.IsConsole)
            {
                dpadButton.X = width - dpadButton.Width * 3f / 4;
                dpadButton.Y = -dpadButton.Height / 4;
            }
        }
    }
}
