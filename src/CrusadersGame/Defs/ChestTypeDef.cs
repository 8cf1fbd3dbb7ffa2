/*
 * Reads a chest type from a record whose nested "details" dictionary supplies its inventory
 * graphic, soft currency cost, short name, card description, premium and jeweled flags and item
 * count. Properties that read Details report false or zero when it is absent. GetChestCardDef
 * turns the type into a chest card for a given count.
 */
using CrusadersGame.GameScreen;
using System.Collections.Generic;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
	public class ChestTypeDef : DataDef
	{
		public string Name;

		public string ShortName;

		public int GraphicID;

		public int InventoryGraphicID;

		public string CardDescription = string.Empty;

		public int SoftCurrencyCost;

		public Dictionary<string, object> Details;

		/// <summary>
		/// False when Details is missing, lacks the key, or holds false for it; IsPremium below
		/// follows the same rule.
		/// </summary>
		public bool IsJeweledChest
		{
			get
			{
				return this.Details != null && this.Details.ContainsKey("gold_is_quantum") && SafeRead.Bool(this.Details, "gold_is_quantum");
			}
		}

		public bool IsPremium
		{
			get
			{
				return this.Details != null && this.Details.ContainsKey("premium") && SafeRead.Bool(this.Details, "premium");
			}
		}

		public ChestTypeDef()
			: base(null)
		{
		}

		public ChestTypeDef(Dictionary<string, object> details)
			: base(null)
		{
			if (details != null)
			{
				this.ReadData(details);
			}
		}

		public override void ReadData(Dictionary<string, object> details)
		{
			if (details.ContainsKey("id"))
			{
				base.ID = SafeRead.Int(details, "id");
			}
			if (details.ContainsKey("name"))
			{
				this.Name = SafeRead.GetString(details, "name");
			}
			if (details.ContainsKey("graphic_id"))
			{
				this.GraphicID = SafeRead.Int(details, "graphic_id");
			}
			if (details.ContainsKey("details"))
			{
				this.Details = SafeRead.DictStrObj(details, "details");
			}
			if (this.Details != null)
			{
				if (this.Details.ContainsKey("inventory_graphic_id"))
				{
					this.InventoryGraphicID = SafeRead.Int(this.Details, "inventory_graphic_id");
				}
				// With no cost entry the cost is set to 0; a cost entry without "soft_currency"
				// leaves the earlier value untouched.
				if (this.Details.ContainsKey("cost"))
				{
					Dictionary<string, object> dictionary = SafeRead.DictStrObj(this.Details, "cost");
					if (dictionary.ContainsKey("soft_currency"))
					{
						this.SoftCurrencyCost = SafeRead.Int(dictionary, "soft_currency");
					}
				}
				else
				{
					this.SoftCurrencyCost = 0;
				}
				if (this.Details.ContainsKey("short_name"))
				{
					this.ShortName = SafeRead.GetString(this.Details, "short_name");
				}
				if (this.Details.ContainsKey("card_description"))
				{
					this.CardDescription = SafeRead.GetString(this.Details, "card_description");
				}
			}
		}

		/// <summary>
		/// The copy shares the Details dictionary with this instance.
		/// </summary>
		public ChestTypeDef Copy()
		{
			return new ChestTypeDef
			{
				ID = base.ID,
				Name = this.Name,
				GraphicID = this.GraphicID,
				SoftCurrencyCost = this.SoftCurrencyCost,
				Details = this.Details
			};
		}

		/// <summary>
		/// IDs 1 and 2 have fixed counts of 3 and 5 regardless of Details; any other ID uses
		/// num_items, or 0 when that key is absent.
		/// </summary>
		public int LootCount
		{
			get
			{
				if (base.ID == 1)
				{
					return 3;
				}
				if (base.ID == 2)
				{
					return 5;
				}
				if (this.Details != null && this.Details.ContainsKey("num_items"))
				{
					return SafeRead.Int(this.Details, "num_items");
				}
				return 0;
			}
		}

		public ChestCardDef GetChestCardDef(ActiveCampaignData activeCampaign, int chestCount)
		{
			// A count of 1 gives the bare name; any other count is prefixed and gets an "s". So
			// Name "Chest" with count 3 becomes "3 Chests", and count 0 becomes "0 Chests".
			string cardName = ((chestCount != 1) ? (string.Empty + chestCount + " ") : string.Empty) + this.Name + ((chestCount != 1) ? "s" : string.Empty);
			ChestCardDef chestCardDef = new ChestCardDef();
			chestCardDef.CardName = cardName;
			// Falls back to the built card name when no card description was read.
			chestCardDef.CardDescription = ((this.CardDescription != string.Empty) ? this.CardDescription : cardName);
			chestCardDef.CardGraphic = this.GraphicID;
			chestCardDef.CardRarity = Rarity.Epic;
			chestCardDef.ChestCardType = CardType.Chest;
			chestCardDef.CardHeroID = 0;
			chestCardDef.CardSlotID = 0;
			chestCardDef.CardDuration = 0;
			chestCardDef.CardShininess = Shininess.Bronze;
			chestCardDef.CardEffectSource = null;
			chestCardDef.CardDisenchantPoints = default(int?);
			chestCardDef.DisenchantMultBonus = null;
			chestCardDef.CardEffectDefs = null;
			return chestCardDef;
		}
	}
}
