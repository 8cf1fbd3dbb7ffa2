/*
 * Builds and lays out the rows of chest offers in the shop. BuildItemLists fills the chest data
 * lists. Outside an event it makes a small row of chest type 1 in five quantities and a main row
 * starting with one chest of type 2. During an active event there is only a main row, starting
 * with one token-priced event chest. Both cases end with the matching premium chests from the shop
 * details. BuildButtonLists turns the lists into radio buttons, reusing earlier buttons and sale
 * banners by position, and Layout centres the rows. The build methods only append, so clear first
 * before rebuilding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

using CrusadersGame.Defs;
using CrusadersGame.SpecialEvent;
using CrusadersGame.User;

namespace CrusadersGame.Dialogs.Shop
{
	public class ShopItemButtons:Drawable
	{
		/// <summary>
		/// Buttons stay in these lists after ClearButtons detaches them, so a later build reuses
		/// them by position.
		/// </summary>
		public List<ShopItemRadioButton> Buttons = new List<ShopItemRadioButton>();
		public List<ShopItemRadioButton> SmallButtons = new List<ShopItemRadioButton>();
		public LinkedList<UserChestHandler.ChestData> Items = new LinkedList<UserChestHandler.ChestData>();
		public LinkedList<UserChestHandler.ChestData> SmallItems = new LinkedList<UserChestHandler.ChestData>();
		public List<ShopDialogSaleBanner> SaleBanners = new List<ShopDialogSaleBanner>();
		
		/// <summary>
		/// Counts the sale banners handed out in the current build. It is the index for reusing
		/// SaleBanners, and ClearBanners resets it to 0.
		/// </summary>
		private int usedBanners = 0;
		private readonly string bannerFont = "Tiamat12";
		
		public ShopItemButtons()
		{
		}

		/// <summary>
		/// Places the small row on top and the main row below, with buttons 140 apart and each row
		/// centred by its item count. With width 700 and five small items the row starts at (700 -
		/// 700) / 2 = 0, and a main row of two starts at (700 - 280) / 2 = 210. With no small items
		/// the main row sits at y 0.
		/// </summary>
		public void Layout(int width)
		{
			float left;
			float y = 0;
			float incrementX = 140;
			if (SmallItems.Count > 0)
			{
				left = (width - (incrementX * SmallItems.Count)) / 2;
				foreach (ShopItemRadioButton button in SmallButtons)
				{
					button.X = left;
					button.Y = y;
					left += incrementX;
				}
				// The main row starts 5 below the height of the first small button.
				y += SmallButtons[0].Height + 5;
			}
			
			left = (width - (incrementX * Items.Count))/ 2;
			
			foreach (ShopItemRadioButton button in Buttons)
			{
				button.X = left;
				button.Y = y;
				left += incrementX;
			}
		}
		
		public void Reset()
		{
			foreach (ShopItemRadioButton button in Buttons)
			{
				button.Selected = false;
			}
		}
		
		public void ClearAll()
		{
			ClearItems();
			ClearButtons();
			ClearBanners();
		}
		
		public void ClearItems()
		{
			SmallItems.Clear();
			Items.Clear();
		}
		
		public void ClearButtons()
		{
			foreach (ShopItemRadioButton button in SmallButtons)
			{
				button.RemoveFromParent();
			}
			foreach (ShopItemRadioButton button in Buttons)
			{
				button.RemoveFromParent();
			}
		}
		
		public void ClearBanners()
		{
			usedBanners = 0;
			foreach (ShopDialogSaleBanner banner in SaleBanners)
			{
				banner.RemoveFromParent();
			}
		}
		
		/// <summary>
		/// Items are appended in this order, so the event or regular chests always come before the
		/// premium chests.
		/// </summary>
		public void BuildItemLists(UserChestHandler.ChestShopData details, int premiumChestID, SpecialEventHandler currentEvent = null)
		{
			if (currentEvent == null)
			{
				BuildNonEventItemLists();
			}
			else
			{
				BuildEventItemLists(currentEvent);
			}
			
			BuildLastItems(details, premiumChestID);
		}
		
		private void BuildEventItemLists(SpecialEventHandler currentEvent)
		{
			// Nothing is added when the event is inactive or has no token.
			if (currentEvent.Active && currentEvent.EventToken != null)
			{
				string word_chests = CrusadersGameDataSet.Instance.GetTextDefineByKey("daily_quest_word_chests_singular");
				string word_jeweled_chest = CrusadersGameDataSet.Instance.GetTextDefineByKey("jeweled_chest_word");
				// The event's chest at index 1 is offered as one chest priced at the event's token
				// cost, with "rubies" false and "tokens" true.
				Dictionary<string, object> eventValue1 = GetItemData(currentEvent.Chests[1].ID, currentEvent.PremiumChestTokenCost, word_chests, word_jeweled_chest, false, true, 1, currentEvent.EventID);
				Items.AddLast(new UserChestHandler.ChestData(eventValue1));
			}
		}
		
		private void BuildNonEventItemLists()
		{
			// Chest type 1 is offered in these five quantities, each priced at its soft currency
			// cost times the count, so the 3 pack costs three times a single chest.
			int[] chestCounts = new int[] {1, 3, 5, 10, 25};
			int chestID = 1;
			int chestCount = 1;
			ChestTypeDef chestType = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chestID);
			foreach (int count in chestCounts)
			{
				chestCount = count;
				// Adds "s" for any count but one, giving "3 " plus the chest name plus "s".
				string title = chestCount + " " + chestType.Name + (chestCount != 1 ? "s" : string.Empty);
				Dictionary<string, object> buttonData = GetItemData(chestType.ID, chestType.SoftCurrencyCost * chestCount, title, title, true, false, chestCount, -1);
				SmallItems.AddLast(new UserChestHandler.ChestData(buttonData));
			}
			chestID = 2;
			chestCount = 1;
			chestType = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chestID);
			string title1 = chestCount + " " + chestType.Name + (chestCount != 1 ? "s" : string.Empty);
			Dictionary<string, object> buttonData1 = GetItemData(chestType.ID, chestType.SoftCurrencyCost * chestCount, title1, title1, true, false, chestCount, -1);
			Items.AddLast(new UserChestHandler.ChestData(buttonData1));
		}
		
		private void BuildLastItems(UserChestHandler.ChestShopData details, int premiumChestID)
		{
			// Keeps every detail item of the premium chest type, in the order given.
			for (int ctr = 0; ctr < details.Items.Count; ctr++)
			{
				if (details.Items[ctr].ChestTypeID == premiumChestID)
				{
					Items.AddLast(details.Items[ctr]);
				}
			}
		}
		
		/// <summary>
		/// Packs the values under the keys used to build ChestData. The ID and cost are stored as
		/// strings, the flags as booleans, and the count and event ID as ints.
		/// </summary>
		private Dictionary<string, object> GetItemData(int id, int cost, string name, string description, bool rubies, bool tokens, int count, int eventID)
		{
			Dictionary<string, object> itemdata = new Dictionary<string, object>
													{
														{"chest_type_id", string.Empty + id},
														{"cost", string.Empty + cost},
														{"name", name},
														{"description", description},
														{"rubies", rubies},
														{"tokens", tokens},
														{"rare_chest_count", count},
														{"event_id", eventID}
													};
			return itemdata;
		}
		
		public void BuildButtonLists(UserSaleHandler.Sale activeSale, Action<ShopItemRadioButton> clickCallback)
		{
			// create buttons for each item in the smallItems and Items lists
			
			
			int ctr = 0;
			foreach (UserChestHandler.ChestData data in SmallItems)
			{
				int count = data.RareChestCount;
				ShopItemRadioButton button = null;
				// Reuses the button at the same position if there is one, otherwise creates and
				// stores a new one.
				if (SmallButtons.Count > ctr)
				{
					button = (ShopItemRadioButton)SmallButtons[ctr];
				}
				ctr++;
				if (button == null)
				{
					button = new ShopItemRadioButton();
					SmallButtons.Add(button);
				}
				button.Init(data, count);
				// button is declared inside the loop, so each closure passes its own button to the
				// callback.
				button.OnClick =                         () =>
				{
					clickCallback(button);
				};
				
				addChild(button);
			}
			
			ctr = 0;
			foreach (UserChestHandler.ChestData data in Items)
			{
				string amountString = null;
				int count = data.RareChestCount;
				bool isOnSale = false;
				
				// Only items with an ItemID above 0 are checked for a sale bonus.
				if (activeSale != null && data.ItemID > 0)
				{
					int saleAmount = activeSale.GetBonusChests(data.ItemID);
					if (saleAmount > 0)
					{
						// A bonus adds to the shown count. A 10-chest item with a bonus of 2 shows
						// x12, with x10 crossed out above it and "2" on the banner.
						count = count + saleAmount;
						isOnSale = true;
						amountString = string.Empty + saleAmount;
					}
				}
				
				ShopItemRadioButton button = null;
				if (Buttons.Count > ctr)
				{
					button = (ShopItemRadioButton)Buttons[ctr];
				}
				ctr++;
				if (button == null)
				{
					button = new ShopItemRadioButton();
					Buttons.Add(button);
				}
				
				// A banner is attached only when the sale gives this item bonus chests and the
				// sale has a banner graphic.
				if (amountString != null && activeSale != null && activeSale.HasBannerGraphic) {
					ShopDialogSaleBanner banner = new ShopDialogSaleBanner();
					// Loads a new banner once every stored banner is in use, otherwise takes the
					// next stored one.
					if (SaleBanners.Count <= usedBanners) {
						banner.LoadFromGraphicID(activeSale.BannerGraphic);
						banner.MouseChildren = false;
						banner.MouseEnabled = false;
						SaleBanners.Add(banner);
					} else {
						banner = SaleBanners[usedBanners];
					}
					banner.AmountText.SetText(amountString, bannerFont, "left", 1);
					button.addChild(banner);
					banner.X = 75;
					banner.Y = 28;
					usedBanners++;
				}
				button.Init(data, count, isOnSale);
				button.OnClick = () =>
				{
					clickCallback(button);
				};
				addChild(button);
			}
		}
		
		/// <summary>
		/// Casts each child returned by GetAllChildren to a gamepad element, so every child must
		/// implement it.
		/// </summary>
		public IGamepadElement[] GetAllGamepadElements()
		{
			return GetAllChildren().Select(child => (IGamepadElement)child).ToArray();
		}
		
		/// <summary>
		/// Returns the first child. With no children the index throws.
		/// </summary>
		public IGamepadElement GetDefaultGamepadElement()
		{
			return (IGamepadElement)GetAllChildren().ToArray()[0];
		}
		
		/// <summary>
		/// Sale banner drawable whose white amount text is rotated 45 degrees and offset from the
		/// banner origin.
		/// </summary>
		public class ShopDialogSaleBanner : Drawable
		{
			public Drawable AmountText = new Drawable();
			
			public ShopDialogSaleBanner()
			{
				addChild(AmountText);
				AmountText.Rotation = 45;
				AmountText.Tint = Color.white;
				AmountText.X = -73;
				AmountText.Y = -19;
			}
		}
	}
}
