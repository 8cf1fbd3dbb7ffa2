/*
 * Runs the one-step chat commands: button presses, clicks, hero swaps, moving on to the next area,
 * hero focus, goober pickup, inventory export and item use. Parse keeps the command word and up to
 * two following tokens. Execute then switches on the word, reads the kept parameters and calls
 * into the game controller, or back into the parser for name lookups and the inventory. On the way
 * it sets success and lastTokenParsed, which the base class later uses to build the recorded
 * command text. Instances are pooled, so every run must overwrite the state left by the previous
 * one.
 */
using System;
using System.Linq;
using System.Text;
using CrusadersGame.Dialogs.Inventory;
using CrusadersGame.GameScreen;
using UnityEngine;

namespace TwitchPlays
{
    public class SimpleCommand : TwitchPlaysCommand
    {
        private string command;
        /// <summary>
        /// Grows when needed and never shrinks, so a pooled instance keeps the longest array it has
        /// seen. Slots past the current command's parameters hold string.Empty, so a length check
        /// alone does not show that a parameter was given.
        /// </summary>
        private string[] parameters = new string[0];
        private StringBuilder inventoryBuilder;
        /// <summary>
        /// Chest command owned by this instance and reused by "use" to open a chest at once,
        /// outside the parser's queue and pools.
        /// </summary>
        private ChestCommand shadowChestCommand;

        public SimpleCommand(CrusadersGameController controller) : base(controller)
        {
            this.shadowChestCommand = new ChestCommand(controller);
        }

        public override void Parse(string[] tokens)
        {
            // tokens[0] must exist; the parser only calls in with at least one token.
            // lastTokenParsed restarts at 0 so a reused instance does not record tokens from its
            // previous command.
            command = tokens[0];
            lastTokenParsed = 0;
            // At most three tokens are read, so parameters holds at most two values and any
            // further words are ignored.
            var count = Math.Min(tokens.Length, 3);
            if (parameters.Length < count - 1)
            {
                parameters = new string[count - 1];
            }

            for (int i = 1; i < count; i++)
            {
                parameters[i - 1] = tokens[i];
            }

            // Blanks slots left over from an earlier, longer command. Example: after "!focus to x"
            // filled two slots, "!c" gives count 1, so both slots become empty and the click case
            // sees an empty reps string.
            for (int i = count - 1; i < parameters.Length; i++)
            {
                parameters[i] = string.Empty;
            }
        }

        public override void Execute()
        {
            success = false;
            switch (command)
            {
                // The parser sends a bare positive number such as "!3" here as the two tokens
                // "button", "3". The parsed number is the 1-based label shown on screen.
                case "b":
                case "button":
                    string button = string.Empty;
                    int buttonIndex = 0;
                    if (parameters.Length >= 1)
                    {
                        button = parameters[0];
                    }

                    if (Int32.TryParse(button, out buttonIndex))
                    {
                        if (buttonIndex > 0)
                        {
                            parser.ForwardButtonClick(buttonIndex);
                            success = true;
                        }
                    }

                    // Set even when the number fails to parse, so the recorded text includes the
                    // button token.
                    lastTokenParsed = 1;
                    break;
                case "c":
                case "click":
                    // command and reps
                    string repsString = string.Empty;
                    if (parameters.Length >= 1)
                    {
                        lastTokenParsed = 1;
                        repsString = parameters[0];
                    }

                    int reps = 1;
                    // TryParse leaves reps at 0 when it fails, so reps is put back to 1 and
                    // lastTokenParsed drops to 0. Example: "!c 5" queues five clicks and is
                    // recorded as "!c 5"; "!c go" queues one click and is recorded as "!c".
                    if (!Int32.TryParse(repsString, out reps))
                    {
                        lastTokenParsed = 0;
                        reps = 1;
                    }

                    controller.Area.QueueClicks(reps);
                    success = true;
                    break;
                case "swapin":
                    string hero = string.Empty;
                    if (parameters.Length >= 1)
                    {
                        lastTokenParsed = 1;
                        hero = parameters[0];
                    }

                    if (hero != string.Empty)
                    {
                        // is it an int?
                        int heroID;
                        // A name goes through the parser's strict trie lookup, which returns 0
                        // when nothing matches, so the heroID > 0 check below also turns away
                        // unknown names.
                        if (!Int32.TryParse(hero, out heroID))
                        {
                            // maybe it's a hero's name .. 
                            heroID = parser.GetHeroIDFromName(hero);
                        }

                        if (heroID > 0 && controller.ActiveCampaignData != null)
                        {
                            Hero heroToSeat = controller.ActiveCampaignData.HeroHandler.GetHeroByID(heroID);
                            if (heroToSeat != null && heroToSeat.Owned && heroToSeat.InSeat == false)
                            {
                                Hero heroInSeat = controller.ActiveCampaignData.HeroHandler.GetHeroInSeat(heroToSeat.Def.SeatID);
                                // Marked seated before the checks below, so each refusal path must
                                // reset it to false before returning.
                                heroToSeat.InSeat = true;

                                if (heroInSeat != null)
                                {
                                    if (heroInSeat.Slot != null &&
                                        heroInSeat.Slot.Locked == true)
                                    {
                                        heroToSeat.InSeat = false;
                                        success = false;
                                        return;
                                    }

                                    // The swap is refused when the rules list the seated hero's
                                    // ID in ForceUseHeroes.
                                    if (controller.CurrentRules != null 
                                        && controller.CurrentRules.ForceUseHeroes != null
                                        && controller.CurrentRules.ForceUseHeroes.Contains(heroInSeat.Def.ID))
                                    {
                                        heroToSeat.InSeat = false;
                                        success = false;
                                        return;
                                    }

                                    // From here the swap goes ahead. The outgoing hero leaves the
                                    // seat, and if it was in the formation rather than benched,
                                    // its formation slot is emptied and may be refilled with the
                                    // incoming hero.
                                    heroInSeat.InSeat = false;
                                    if (!heroInSeat.Benched)
                                    {
                                        FormationSlot fromSlotFind = controller.Formation.Slots[heroInSeat.SlotID];
                                        fromSlotFind.Init(null);
                                        // A hero below level 1 is seated but left out of the
                                        // formation slot. A blocked hero is also left out when the
                                        // area rules do not allow blocked crusaders to be fielded.
                                        bool addHeroToBearer = heroToSeat.Level >= 1;
                                        if (heroToSeat.Blocked
                                            && controller.CurrentRules != null
                                            && controller.CurrentRules.HeroesBlockedByArea != null)
                                        {
                                            if(!controller.CurrentRules.HeroesBlockedByArea.CanFieldBlockedCrusaders)
                                            {
                                                addHeroToBearer = false;
                                            }
                                        }

                                        if (addHeroToBearer)
                                        {
                                            // for area-specific heroes - only add when they're levelled up.
                                            fromSlotFind.Init(heroToSeat);
                                        }

                                        controller.ActiveCampaignData.DisplayValuesUpdated();
                                    }
                                }

                                // Fired for any completed seating, including the case where the
                                // seat was empty and the formation was not touched.
                                controller.ActiveCampaignData.EventDispatcher.FireSeatChanged(heroToSeat.Def.SeatID);
                                controller.ActiveCampaignData.EventDispatcher.FireSeatSwapped(heroToSeat.Def.SeatID);
                                success = true;
                            }
                        }
                    }

                    break;
                case "go":
                case "nextarea":
                    // Moving on is allowed only once the area's remaining quest count is zero or
                    // less; otherwise nothing happens and success stays false.
                    if (controller.Area.AreaLevel.QuestRemaining <= 0)
                    {
                        controller.Area.GotoNextArea(true);
                        success = true;
                    }

                    break;
                case "focus":
                    if (parameters.Length >= 1)
                    {
                        // hero name or ID
                        lastTokenParsed = 1;
                        int focusId;
                        // A parameter that is not a number and not empty is looked up as a name. A
                        // failed TryParse sets focusId to 0, so an empty parameter looks up ID 0.
                        if (!Int32.TryParse(parameters[0], out focusId)
                            && parameters[0] != string.Empty
                            && parameters[0] != null)
                        {
                            var search = parameters[0].ToLower();
                            // Supports "!focus to NAME", where the name is the second kept
                            // parameter. lastTokenParsed stays 1 in this form, so the recorded
                            // text ends at "to".
                            if (search == "to" && parameters.Length >= 2)
                            {
                                search = parameters[1];
                            }

                            focusId = parser.GetHeroIDFromName(search);
                        }

                        var heroesByID = controller.ActiveCampaignData.HeroHandler.HeroesByID;
                        Hero targetHero = heroesByID.ContainsKey(focusId) ? heroesByID[focusId] : null;
                        if (targetHero != null && targetHero.Owned)
                        {
                            int seatID = targetHero.Def.SeatID;
                            // The hero panel scrolls by seat ID, not by hero ID.
                            controller.GameScreen.UIController.BottomBar.HeroPanel.ScrollToItemIndex(seatID);
                            success = true;
                        }
                    }

                    break;
                case "pickup":
                case "collectgoobers":
                    controller.GooberManager.PickupAllActiveGoobers();
                    success = true;
                    break;
                case "inventory":
                    /*
                    [{“graphic_id”:3213, “name”:”Ciri’s Mirror”, “amount”:14}, {}, {}, {}]
                      */
                    var inventory = parser.GetInventory();
                    // Two items give [ {"graphic_id":1, "name":"A", "amount":2}, {"graphic_id":5,
                    // "name":"B", "amount":1}]: the first item is preceded by a space, each later
                    // one by a comma and a space.
                    inventoryBuilder = new StringBuilder("[");
                    var prefix = string.Empty;
                    for (int i = 0; i < inventory.Count; i++)
                    {
                        inventoryBuilder.AppendFormat("{0} ", prefix);
                        inventoryBuilder.Append("{");
                        inventoryBuilder.AppendFormat("\"graphic_id\":{0}, \"name\":\"{1}\", \"amount\":{2}",
                            inventory[i].GraphicID, inventory[i].Name, inventory[i].Amount);
                        inventoryBuilder.Append("}");
                        prefix = ",";
                    }

                    inventoryBuilder.Append("]");
                    // The text goes only to the local file cache as inventory.json; nothing is
                    // sent back to chat from here.
                    UnityGameEngine.Utilities.LocalFiles.Instance.SaveFileContentsToCache("inventory.json", inventoryBuilder.ToString());

                    success = true;
                    break;
                case "use":
                case "useinventory":
                    string indexValue = string.Empty;
                    if (parameters.Length >= 1)
                    {
                        indexValue = parameters[0];
                    }
                    if (indexValue != string.Empty)
                    {
                        lastTokenParsed = 1;
                        int inventoryIndex = 0;
                        // Chat numbers start at 1. Zero, negative numbers and text do nothing.
                        if (Int32.TryParse(indexValue, out inventoryIndex) && inventoryIndex>0)
                        {
                            var tempInventory = parser.GetInventory();
                            if (tempInventory.Count > 0)
                            {
                                // If the first entry is a gem, the number is used unchanged, which
                                // steps over the gem: with [Gem, Buff, Chest], "!use 1" picks the
                                // Buff at index 1. Otherwise the number becomes zero-based: with
                                // [Buff, Chest], "!use 1" picks index 0.
                                if (tempInventory[0].Type != InventoryItemData.ItemType.Gem)
                                {
                                    inventoryIndex--;
                                }
                            }
                            
                            // An index past the end, or an item that is neither a Buff nor a
                            // Chest, leaves success false.
                            if (tempInventory.Count > inventoryIndex)
                            {
                                switch (tempInventory[inventoryIndex].Type)
                                {
                                    case InventoryItemData.ItemType.Buff:
                                        // activate buff
                                        controller.UserData.BuffHandler.UserActivateBuff(controller, tempInventory[inventoryIndex].buffDef.ID);
                                        success = true;
                                        break;
                                    case InventoryItemData.ItemType.Chest:
                                        // open chest
                                        this.shadowChestCommand.action = "open";
                                        this.shadowChestCommand.chestTypeID = tempInventory[inventoryIndex].chestDef.ID;
                                        this.shadowChestCommand.Execute();
                                        success = true;
                                        break;
                                }
                            }
                        }
                    }
                    break;
            }
        }
    }
}
