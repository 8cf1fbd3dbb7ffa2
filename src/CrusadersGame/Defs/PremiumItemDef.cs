/*
 * Describes one premium store item read from a server dictionary: its id, name, store SKUs, pack
 * flag, the loot it grants and an optional Steam DLC app id. ReadData overwrites only the fields
 * whose keys are present, except Loot, which is rebuilt on every read. The price is kept as a
 * display string set through DisplayCost. GetDisplayValue parses that string and shows a scaled
 * amount with a currency symbol, taken from the string itself or from PaymentsController.
 */
using UnityEngine;
using UnityGameEngine.Utilities;
using System.Collections.Generic;
using System;
using CrusadersGame.User;
using CrusadersGame.Payments;

namespace CrusadersGame.Defs
{
    public class PremiumItemDef : UnityGameEngine.Data.DataDef
    {
        private uint steamAppID;
        public bool IsPack;
        public string Name = string.Empty;
        public string MobileSku = string.Empty;
        public string IosSku = string.Empty;
        private string displayCost = string.Empty;
        public string Currency = string.Empty;
        public List<PremiumItemLoot> Loot = new List<PremiumItemLoot>();

        public PremiumItemDef() : base(null)
        {
        }

        public PremiumItemDef(Dictionary<string, object> data) : base(null)
        {
            if (data != null)
            {
                ReadData(data);
            }
        }

        /// <summary>
        /// Removes digits, commas, dots and spaces to find the symbol, then parses what remains.
        /// For example, "$4.99" with the default multiplier gives 9.98, which rounds to 10, so the
        /// result is "$" followed by the formatted 10. An empty or non-numeric price makes
        /// float.Parse throw.
        /// </summary>
        public string GetDisplayValue(float valueMultiplier = 2f)
        {
            string currencySymbol = System.Text.RegularExpressions.Regex.Replace(displayCost, @"[0-9,\. ]+", string.Empty);
            string price = (currencySymbol == string.Empty) ? displayCost : displayCost.Replace(currencySymbol, string.Empty);
            float priceFloat = float.Parse(price.Trim());
            if (currencySymbol == string.Empty)
            {
                currencySymbol = PaymentsController.GetCurrencySymbol(Currency);
            }

            return currencySymbol + string.Empty + Utils.FormatNumber((int)Math.Round(priceFloat * valueMultiplier));
        }

        public string DisplayCost
        {
            get
            {
                // A price made only of digits and separators gets the symbol for Currency put in
                // front of it. A price that already has a symbol is returned unchanged.
                if (string.Empty == System.Text.RegularExpressions.Regex.Replace(displayCost, @"[0-9,\. ]+", string.Empty))
                {
                    return PaymentsController.GetCurrencySymbol(Currency) + displayCost;
                }

                return displayCost;
            }
            set { displayCost = value; }
        }

        /// <summary>
        /// Stays 0 unless the record's properties contain steam_dlc_app_id.
        /// </summary>
        public uint SteamDLCAppId
        {
            get { return steamAppID; }
        }

        public override void ReadData(Dictionary<string, object> data)
        {
            if (data.ContainsKey("id"))
            {
                ID = SafeRead.Int(data, "id");
            }
            if (data.ContainsKey("name"))
            {
                Name = SafeRead.GetString(data, "name");
            }
            if (data.ContainsKey("mobile_sku"))
            {
                MobileSku = SafeRead.GetString(data, "mobile_sku");
            }
            if (data.ContainsKey("ios_mobile_sku"))
            {
                IosSku = SafeRead.GetString(data, "ios_mobile_sku");
            }
            if (data.ContainsKey("package_deal"))
            {
                // Only the value 1 marks a pack.
                IsPack = SafeRead.Int(data, "package_deal") == 1;
            }

            Loot.Clear();
            List<Dictionary<string, object>> effectDictList = data.ContainsKey("effect") ? SafeRead.ListDictStrObj(data, "effect") : null;
            if(effectDictList != null)
            {
                foreach(Dictionary<string, object> effectDict in effectDictList)
                {
                    string effectType = effectDict.ContainsKey("type") ? SafeRead.GetString(effectDict, "type") : string.Empty;
                    // Effects of any type other than "loot" are ignored.
                    switch(effectType)
                    {
                        case "loot":
                            Loot.Add(new PremiumItemLoot(effectDict));
                            break;
                    }
                }
            }

            if(data.ContainsKey("properties"))
            {
                Dictionary<string,object> propertiesDictionary = SafeRead.DictStrObj(data, "properties");
                if(propertiesDictionary.ContainsKey("steam_dlc_app_id"))
                {
                    steamAppID = SafeRead.UInt(propertiesDictionary, "steam_dlc_app_id");
                }
            }
        }

        /// <summary>
        /// Copies only the id, name and SKUs. Price, currency, pack flag, loot and Steam id are
        /// left at their defaults.
        /// </summary>
        public PremiumItemDef Copy()
        {
            return new PremiumItemDef()
            {
                ID = ID,
                Name = Name,
                MobileSku = MobileSku,
                IosSku = IosSku
            };
        }

        public struct PremiumItemLoot
        {

            public int LootID;
            public Shininess GildLevel;

            /// <summary>
            /// A missing loot_id gives -1, and a missing gild_level is cast from 0.
            /// </summary>
            public PremiumItemLoot(Dictionary<string, object> data)
            {
                LootID = data.ContainsKey("loot_id") ? SafeRead.Int(data, "loot_id") : -1;
                GildLevel = (Shininess)(data.ContainsKey("gild_level") ? SafeRead.Int(data, "gild_level") : 0);
            }
        }
    }
}
