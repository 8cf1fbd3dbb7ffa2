/*
 * Keeps a sorted list of inventory entries for gems, non-pack chests and inventory buffs. The list
 * is built from user data and then patched in place as user events report changes.
 * SetInventoryData rebuilds the whole list, and only on its first call subscribes the three change
 * handlers, so it must run before any incremental update is seen. Entries are ordered by Order:
 * gems 0, chests 1, and buffs above the chest IDs. After each rebuild or update, in Twitch Plays
 * mode, the list is also saved as a JSON array to a cached file.
 */
using System.Collections.Generic;
using System.Text;
using CrusadersGame.Defs;
using CrusadersGame.TwitchPlays;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.Inventory
{
    public class InventoryDataHandler
    {
        private List<InventoryItemData> inventory = new List<InventoryItemData>();

        private StringBuilder inventoryBuilder;
        /// <summary>
        /// Guards the event subscriptions so repeated SetInventoryData calls don't attach the same
        /// handlers again.
        /// </summary>
        private bool registeredListeners;

        public InventoryDataHandler()
        {
        }

        public void SetInventoryData()
        {
            inventory.Clear();

            //gems should always be at top
            if (UserData.Instance.RedRubies > 0)
            {
                var gemType = new InventoryItemData(InventoryItemData.ItemType.Gem,
                    null,
                    UserData.Instance.RedRubies,
                    0);
                inventory.Add(gemType);
            }

            //all non-pack chests should be next with init order
            var largestChestType = 0;
            var userChestHandler = UserData.Instance.ChestHandler;
            foreach (var chestType in userChestHandler.NonPackChestCounts)
            {
                var chestTypeDef = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chestType.Key);
                var chestInv = new InventoryItemData(InventoryItemData.ItemType.Chest, chestTypeDef, chestType.Value, 1);

                largestChestType = Mathf.Max(largestChestType, chestTypeDef.ID);

                inventory.Add(chestInv);
            }

            //buffs should follow
            var buffs = UserData.Instance.BuffHandler.BuffsForInventory;
            foreach (var buff in buffs)
            {
                var buffDef = new InventoryItemData(InventoryItemData.ItemType.Buff, buff, buff.InventoryAmount, largestChestType + 2);
                inventory.Add(buffDef);
            }

            if (!registeredListeners)
            {
                registeredListeners = true;
                UserData.Instance.EventDispatcher.RedRubiesChanged += RedRubiesUpdated;
                UserData.Instance.EventDispatcher.BuffInventoryUpdated += BuffInventoryUpdated;
                UserData.Instance.EventDispatcher.ChestsUpdated += ChestsUpdated;
            }

            // Groups gems, then chests, then buffs; List.Sort is not stable, so entries with equal
            // Order keep no fixed relative order.
            inventory.Sort((a, b) => a.Order.CompareTo(b.Order));

            writeInventoryJSON();
        }

        /// <summary>
        /// Only in Twitch Plays mode, writes each entry's graphic ID, name and amount in list order
        /// to the cache as inventory.json. The first entry is preceded only by a space and the
        /// later ones by a comma, so two entries give "[ {…}, {…}]".
        /// </summary>
        private void writeInventoryJSON()
        {
            if (GameSettings.IsTwitchPlays)
            {
                inventoryBuilder = new StringBuilder("[");

                var separator = string.Empty;

                for (int i = 0; i < inventory.Count; ++i)
                {
                    inventoryBuilder.AppendFormat("{0} ", separator);
                    inventoryBuilder.Append("{");
                    inventoryBuilder.AppendFormat("\"graphic_id\":{0}, \"name\":\"{1}\", \"amount\":{2}",
                        inventory[i].GraphicID,
                        inventory[i].Name,
                        inventory[i].Amount);
                    inventoryBuilder.Append("}");

                    separator = ",";
                }

                inventoryBuilder.Append("]");

                Debug.LogWarning("Writing " + inventoryBuilder);

                LocalFiles.Instance.SaveFileContentsToCache("inventory.json", inventoryBuilder.ToString(), string.Empty);
            }
        }

        /// <summary>
        /// An existing gem entry is updated. If none is in the list and gems are held, one is added at the top.
        /// </summary>
        private void RedRubiesUpdated(UserData e)
        {
            var inventoryContainsGem = false;

            for (int i = 0; i < inventory.Count; ++i)
            {
                if (inventory[i].Type == InventoryItemData.ItemType.Gem)
                {
                    inventoryContainsGem = true;
                    // The entry is copied, changed and written back so the list slot holds the new
                    // amount.
                    var updatedInventoryItem = inventory[i];
                    updatedInventoryItem.Amount = e.RedRubies;
                    inventory[i] = updatedInventoryItem;

                    // An amount of zero or below removes the entry; the loop stops at the first
                    // gem entry.
                    if (updatedInventoryItem.Amount <= 0)
                    {
                        inventory.RemoveAt(i);
                    }

                    break;
                }
            }

            if (!inventoryContainsGem && e.RedRubies > 0)
            {
                inventory.Insert(0, new InventoryItemData(InventoryItemData.ItemType.Gem, null, e.RedRubies, 0));
            }

            writeInventoryJSON();
        }

        /// <summary>
        /// Sets the listed entry for this chest type to its current non-pack count and removes it
        /// at zero. A type not yet listed is appended with Order 1 and the list re-sorted, but only
        /// when its count is positive.
        /// </summary>
        private void ChestsUpdated(UserData e, int chestTypeID)
        {
            Debug.LogWarning("Chest update fired with " + chestTypeID);

            var inventoryContainsChest = false;

            for (int i = 0; i < inventory.Count; ++i)
            {
                if (inventory[i].Type == InventoryItemData.ItemType.Chest)
                {
                    if (inventory[i].chestDef.ID == chestTypeID)
                    {
                        inventoryContainsChest = true;
                        var updatedInventoryItem = inventory[i];
                        updatedInventoryItem.Amount = e.ChestHandler.GetChestCount(chestTypeID, UserChestHandler.PackMode.NonPackChests);
                        inventory[i] = updatedInventoryItem;

                        if (updatedInventoryItem.Amount <= 0)
                        {
                            inventory.RemoveAt(i);
                        }

                        break;
                    }
                }
            }

            if (!inventoryContainsChest)
            {
                if (e.ChestHandler.GetChestCount(chestTypeID, UserChestHandler.PackMode.NonPackChests) > 0)
                {
                    var chestTypeDef = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chestTypeID);
                    var chestInv = new InventoryItemData(InventoryItemData.ItemType.Chest, chestTypeDef,
                        e.ChestHandler.GetChestCount(chestTypeID, UserChestHandler.PackMode.NonPackChests), 1);
                    inventory.Add(chestInv);

                    inventory.Sort((a, b) => a.Order.CompareTo(b.Order));
                }
            }

            writeInventoryJSON();
        }

        private void BuffInventoryUpdated(UserData e)
        {
            // The changed buff is taken to be the one last used, as reported by the buff handler.
            var buffID = e.BuffHandler.LastBuffUsedID;

            var inventoryContainsBuff = false;

            var buff = e.BuffHandler.GetInventoryBuff(buffID, false);

            // Holds the ID of the last chest entry met before the loop stops; it is used only when
            // the buff isn't found, and then the loop has passed every entry.
            var largestChestID = 0;
            for (int i = 0; i < inventory.Count; ++i)
            {
                if (inventory[i].Type == InventoryItemData.ItemType.Chest)
                {
                    largestChestID = inventory[i].chestDef.ID;
                }
                if (inventory[i].Type == InventoryItemData.ItemType.Buff)
                {
                    if (inventory[i].buffDef.ID == buffID)
                    {
                        inventoryContainsBuff = true;

                        var updatedInventoryItem = inventory[i];
                        updatedInventoryItem.Amount = buff.InventoryAmount;
                        inventory[i] = updatedInventoryItem;

                        if (updatedInventoryItem.Amount <= 0)
                        {
                            inventory.RemoveAt(i);
                        }

                        break;
                    }
                }
            }

            if (!inventoryContainsBuff)
            {
                // A new buff entry gets that chest ID plus 2 as its Order, the same offset
                // SetInventoryData uses, and the sort puts it in place.
                if (buff != null && buff.InventoryAmount > 0)
                {
                    var buffInv = new InventoryItemData(InventoryItemData.ItemType.Buff, buff,
                        buff.InventoryAmount, largestChestID + 1 + 1);
                    inventory.Add(buffInv);

                    inventory.Sort((a, b) => a.Order.CompareTo(b.Order));
                }
            }

            writeInventoryJSON();
        }

        /// <summary>
        /// Returns the live list itself, so callers see the later in-place updates.
        /// </summary>
        public List<InventoryItemData> Inventory
        {
            get
            {
                return inventory;
            }
        }
    }
}
