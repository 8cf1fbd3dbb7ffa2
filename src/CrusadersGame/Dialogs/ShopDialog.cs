/*
 * Runs the chest shop dialog: it builds one tab for normal chests plus one for each special event
 * that allows premium chest purchases, asks the chest handler for the shop and fills the item
 * buttons when the shop arrives, and sends a chosen item down one of three purchase paths
 * (real-money payment, gems, or event tokens). Item selection, tab changes and purchases all share
 * the `waiting` flag, which blocks further input until a purchase callback or the chest flash
 * animation clears it. A successful purchase flashes the dropped chests and then hands the loot to
 * the open-chest dialog and hides the shop. A running sale is polled each frame so the dialog can
 * drop it when it expires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityGameEngine.GamePad;
using UnityGameEngine.Display;
using UnityGameEngine.Core;
using UnityGameEngine.Utilities;
using CrusadersGame.Dialogs.Shop;
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using CrusadersGame.Defs;
using CrusadersGame.SpecialEvent;
using CrusadersGame.GameUtils;

namespace CrusadersGame.Dialogs 
{
	public class ShopDialog : UnityGameEngine.Dialogs.Dialog
	{
		/// <summary>
		/// Set true when ShopLoaded shows the dialog and false in Hide, so other code can check
		/// whether the shop is on screen.
		/// </summary>
		public static bool IsOpen = false;

		protected GenericDialogBackground mainBackground;

		protected ShopCardOffer cardOffer;
		/// <summary>
		/// Top half of the bottom-left inventory area; Layout puts chestInvDisplay directly below
		/// it.
		/// </summary>
		protected ShopInventoryDisplay currencyInvDisplay = new ShopInventoryDisplay(28, 26, "GemIcon");
		protected ShopInventoryDisplay chestInvDisplay = new ShopInventoryDisplay(26, 26);
		protected ChestDropDisplay chestDropDisplay;
		protected RedeemCodeDisplay redeemCodeDisplay = new RedeemCodeDisplay();
		protected ShopItemButtons itemButtons = new ShopItemButtons();
		protected DrawableButton buyButton = new DrawableButton("Button_SimpleBlue", string.Empty);
		protected SaleNoticePanel salePanel = new SaleNoticePanel();
		protected FreeBuffNotification freeBuff = new FreeBuffNotification();
		protected ShinyCardNotification shinyCount = new ShinyCardNotification();

		/// <summary>
		/// Index of the tab the gamepad bumpers step from; ShowTab keeps it in step with
		/// currentTab.
		/// </summary>
		private int selectedTab;
		/// <summary>
		/// True while a purchase is in flight; ShowTab, SelectItem and ClickedBuy return at once
		/// while it is set.
		/// </summary>
		protected bool waiting = false;
		protected ChestTypeDef currentPremiumChestDef;
		protected ChestTypeDef currentSecondaryChestDef;
		/// <summary>
		/// Tab that Show and ShopLoaded open first; DrawTabs points it at the tab of showTab when
		/// that event gets a tab.
		/// </summary>
		protected int initialTab = 0;
		protected int currentTab = 0;
		/// <summary>
		/// Index 0 is always null and stands for the normal chest tab; later entries are qualifying
		/// events sorted by EventID, so this list is never empty after DrawTabs.
		/// </summary>
		protected List<SpecialEventHandler> tabs = new List<SpecialEventHandler>();
		/// <summary>
		/// Kept parallel to tabs: button i opens tabs[i].
		/// </summary>
		protected List<ShopDialogTab> tabButtons = new List<ShopDialogTab>();

		public SpecialEventHandler showTab;
		public UserSaleHandler.Sale activeSale;
		protected float salePanelHeight = 100;
		protected UserSaleHandler.Sale lastSale;
		protected long? lastSaleTime = null;

		private bool shopLoaded = false;
		protected OpenChestDialog chestDialog = null;

		protected ActiveCampaignData activeCampaign;
		protected CrusadersGameController gameController;

		protected UserChestHandler.ChestShopData shopDetails;

		protected ShopItemRadioButton currentlySelectedItem;
		protected bool bonusLootVisible = false;
		protected LootDef bonusLootDef;

		private ConsoleButton leftBump = new ConsoleButton();
		private ConsoleButton rightBump = new ConsoleButton();

        /// <summary>
        /// Timer behind a pending claim retry; TryClaim stops the old one before making a new one.
        /// </summary>
        public SimpleTimer claimTimer = null;
        /// <summary>
        /// Claim retries left; each purchase path resets it to 3 before starting.
        /// </summary>
        protected int claimTries = 3;

		/// <summary>
		/// Count of chest flash animations still running after a purchase; FinishedFlash counts it
		/// down and resets the dialog at zero.
		/// </summary>
		public int chestFlashes = 0;
		/// <summary>
		/// Loot from the last successful purchase, handed to the open-chest dialog by the first
		/// FinishedFlash call and then cleared.
		/// </summary>
		protected List<UserLootHandler.ChestLootDetails> lastBuyLootDetails = null;

		private ObjectPool<ShopDialogTab> tabPool = new ObjectPool<ShopDialogTab>();
		private List<ShopDialogTab> activeTabs = new List<ShopDialogTab>();

		protected Drawable eventBG = new Drawable();

		private readonly string currencyFont = "Tiamat14";
		private readonly string finePrintFont = "Verdana10";
		private readonly string basicChestDesc = "Each Gold chest contains five cards, of which two are guaranteed to be loot (at least one of which will be rare or better)";
		
		public ShopDialog(Drawable parentClip) : base(parentClip)
		{
			mainBackground = new GenericDialogBackground(CrusadersGameDataSet.Instance.GetTextDefineByKey("shop_dialog_default_title"), origWidth, origHeight, CloseClicked);
			cardOffer = new ShopCardOffer();
			// The first callback puts the dialog back at its original Y; the second passes DoShake
			// to the drop display.
			chestDropDisplay = new ChestDropDisplay(() =>
			{
				dialogY = originalY;
			}, DoShake);
			DialogWidth = origWidth - 190;
			DialogHeight = origHeight;
			name = CrusadersGameDataSet.Instance.GetTextDefineByKey("shop_dialog_default_title");
			redeemCodeDisplay.OnCodeRedeemed = CodeRedeemed;

			buyButton.UseDropShadow = true;
			buyButton.DropShadowTint = UIConstants.ButtonColors.BlueShadow;
			buyButton.OnClick = ClickedBuy;
			buyButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("shop_dialog_buy_button"), "Tiamat26", "left");

			addChild(mainBackground);
			addChild(cardOffer);
			addChild(chestDropDisplay);
			addChild(currencyInvDisplay);
			addChild(chestInvDisplay);
			addChild(itemButtons);
			addChild(buyButton);
			addChild(salePanel);
			ClickBackgroundToClose = true;

			// On consoles, bumper glyphs mark tab switching and a bottom menu shows A as select.
			if (GameSettings.IsConsole)
			{
				leftBump.Init(new ConsoleButtonData(GamepadButton.LeftBump));
				addChild(leftBump);
				rightBump.Init(new ConsoleButtonData(GamepadButton.RightBump));
				addChild(rightBump);

				SetBottomContextMenu(new ConsoleButtonData[]
				{
					GetCMBData(GamepadButton.A,"$Select", "Tiamat22")
				}, true, true);

				addChild(bottomContextMenu);
			}
		}

		public DrawableButton BuyButton
		{
			get { return buyButton; }
		}

		protected virtual int origWidth { get { return 740; } }

		protected virtual int origHeight { get { return 575; } }

		/// <summary>
		/// Redeemed-code loot skips the shop: the dialog hides and the loot opens in the open-chest
		/// dialog, which is created if none was passed in.
		/// </summary>
		private void CodeRedeemed(List<UserLootHandler.ChestLootDetails> loot)
		{
			Hide();
			if (chestDialog == null)
			{
				chestDialog = GameDialogs.Instance.ShowOpenChestDialog(gameController);
			}
			chestDialog.SetInitalLoot(loot);
			chestDialog.OpenInitalLoot();
		}

		/// <summary>
		/// Positions every child for the given size. With the default 740 by 575 and at most five
		/// item buttons, the chest area is 700 wide and 575/2 + 55 = 342 tall, and the buy button
		/// is 185 wide at X = 740 - 185 - 20 = 535. The currency and chest counters share the width
		/// left of the redeem box, each taking half the buy button's height.
		/// </summary>
		public virtual void Layout(int width, int height)
		{
			mainBackground.Layout(width, height);
			cardOffer.Layout();
			cardOffer.X = -cardOffer.FixedWidth - 12;
			cardOffer.Y = (mainBackground.BackgroundHeight - cardOffer.FixedHeight) / 2;
			salePanel.Layout(width, salePanelHeight);
			salePanel.X = 0;
			salePanel.Y = mainBackground.BackgroundHeight + 5;

			float chestDisplayPadding = 20;
			int chestDisplayWidth = (int) (width - chestDisplayPadding * 2);
			// Five or fewer items gives the chest drop area 55 more pixels, since the item rows
			// need less room.
			int chestDisplayHeight = (int) (height / 2 + ((itemButtons.SmallItems.Count + itemButtons.Items.Count <= 5) ? 55 : 0));
			chestDropDisplay.Layout(chestDisplayWidth, chestDisplayHeight);
			chestDropDisplay.X = chestDisplayPadding;
			chestDropDisplay.Y = 50;

			LayoutFreeBuff();

			itemButtons.Layout(width);
			itemButtons.X = 0;
			itemButtons.Y = chestDropDisplay.Y + chestDropDisplay.Height + 5;

			float rowY = 447;
			float rowHeight = 128;
			float buttonPadding = 20;

			redeemCodeDisplay.Layout(width / 2 - (int)buttonPadding, (int)(rowHeight - (2 * buttonPadding)));
			redeemCodeDisplay.X = width - redeemCodeDisplay.Width - buttonPadding;
			redeemCodeDisplay.Y = rowY + ((rowHeight - 5) - redeemCodeDisplay.Height) / 2;

			float currencyPadding = 10;
			buyButton.SetWidth(width / 4);
			buyButton.SetHeight((int)redeemCodeDisplay.Height);
			buyButton.X = width - buyButton.Width - buttonPadding;
			buyButton.Y = rowY + ((rowHeight - 5) - buyButton.Height) / 2;

			// Width left for the counters after the buy button and the paddings; if the redeem box
			// comes out 350 wide at X 370, this is 370 - 185 - 10 - 20 - 10 = 145.
			int currencyWidth = (int)(redeemCodeDisplay.X - buyButton.Width - currencyPadding - buttonPadding - currencyPadding);
			int currencyHeight = (int)buyButton.Height / 2;

			currencyInvDisplay.Layout(currencyWidth, currencyHeight);
			currencyInvDisplay.X = buttonPadding;
			currencyInvDisplay.Y = buyButton.Y + 1;
			chestInvDisplay.Layout(currencyWidth, currencyHeight);
			chestInvDisplay.X = buttonPadding;
			chestInvDisplay.Y = buyButton.Y + 1;

			// Overrides the position set just above so the chest counts sit in the lower half of
			// the buy button's height, under the currency counts.
			chestInvDisplay.X = currencyInvDisplay.X;
			chestInvDisplay.Y = buyButton.Y + buyButton.Height - currencyHeight;

			// tabButtons always has at least the normal tab, so index 0 and the last index are
			// valid here; the bumper glyphs sit above the first tab and below the last.
			if (GameSettings.IsConsole)
			{
				leftBump.X = tabButtons[0].X + (tabButtons[0].Width - leftBump.Width)/2;
				leftBump.Y = tabButtons[0].Y - leftBump.Height;

				rightBump.X = leftBump.X;
				rightBump.Y = tabButtons[tabButtons.Count-1].Y + tabButtons[tabButtons.Count-1].Height;

				bottomContextMenu.Layout(width, 60);
				bottomContextMenu.X = mainBackground.X;
				bottomContextMenu.Y = height;
			}
		}

		/// <summary>
		/// Order matters here: DrawTabs fills tabs, and ShowTab sets the chest definitions before
		/// GetShop is called, because ShopLoaded reads currentPremiumChestDef when on the normal
		/// tab. shopLoaded stays false until ShopLoaded runs. Only the first sale with time left is
		/// shown, and it makes the dialog 75 pixels taller.
		/// </summary>
		public void Show(ActiveCampaignData activeCampaign, CrusadersGameController gameController, SpecialEventHandler loadForEvent = null, OpenChestDialog chestDialog = null, bool showOpenChestDialog = true)
		{
			this.activeCampaign = activeCampaign;
			this.gameController = gameController;
			showTab = loadForEvent;
			this.chestDialog = chestDialog;

			if (this.chestDialog == null && showOpenChestDialog)
			{
				this.chestDialog = GameDialogs.Instance.ShowOpenChestDialog(gameController);
			}

			Active = true;
			DrawTabs();
			Reset();
			ShowTab(initialTab);
			shopLoaded = false;
			CrusadersGame.User.UserData.Instance.ChestHandler.GetShop(ShopLoaded, true);

			var sales = CrusadersGame.User.UserData.Instance.SaleHandler.Sales;
			salePanel.Visible = false;
			foreach (var sale in sales)
			{
				if (sale.TimeLeft > 0)
				{
					AddSale(sale);
					DialogHeight = origHeight + 75;
					break;
				}
			}
		}

		protected virtual int GetSaleDialogHeight()
		{
			return origHeight + (int)salePanel.Height;
		}

		public IEnumerable<ShopItemRadioButton> AllUsedButtons
		{
			// Only buttons attached to the display count; buttons left over from an earlier item
			// list are skipped.
			get { return itemButtons.Buttons.Where(b => b.HasParent).Concat(itemButtons.SmallButtons.Where(b => b.HasParent)); }
		}

		/// <summary>
		/// Rebuilds the item buttons for the current tab from the shop data. With showDialog false
		/// it only refreshes the buttons, which is how ShowTab and a failed premium purchase reuse
		/// it. On an event tab the premium chest is Chests[1] when the event has two or more
		/// chests, otherwise Chests[0]; on the normal tab the definitions ShowTab set are kept.
		/// </summary>
		public void ShopLoaded(UserChestHandler.ChestShopData details, bool showDialog = true)
		{
			shopDetails = details;
			itemButtons.ClearAll();
			SpecialEventHandler seh = null;

			if (tabs[currentTab] != null)
			{
				seh = tabs[currentTab];
				currentPremiumChestDef = seh.Chests.Count > 1 ? seh.Chests[1] : seh.Chests[0];
				currentSecondaryChestDef = seh.Chests[0];
			}

			itemButtons.BuildItemLists(details, currentPremiumChestDef.ID, seh);
			itemButtons.BuildButtonLists(activeSale, SelectItem);
            
			if (showDialog)
			{
				Layout(origWidth, origHeight);
				ShowTab(initialTab);
				IsOpen = true;
				ShowDialog();
				EnterFrameManager.Instance.Add(this, Update);
			}
            
			shopLoaded = true;
			// The tutorial clip needs both the loaded shop and the finished slide, so this check
			// appears here and in FinishSlide and fires from whichever happens last.
			if (SelectBuyChestsReady)
			{
				gameController.TutorialEvents.FireTutorialClipAvailable("select_buy_chests_button");
			}
		}

		protected virtual void ShowGoldenEpic(bool show)
		{
			if (show) { addChild(cardOffer); }
			else { removeChild(cardOffer); }
		}

		protected virtual void ShowFreeBuff(BuffDef buff)
		{
			removeChild(freeBuff);
			if (buff != null)
			{
				addChild(freeBuff);
				freeBuff.Init(buff);
				LayoutFreeBuff();
			}
		}

		/// <summary>
		/// The mouse zone uses global coordinates with the current shake offset removed, so
		/// hovering matches the box's resting place.
		/// </summary>
		private void LayoutFreeBuff()
		{
			freeBuff.Y = chestDropDisplay.Y + 20;
			freeBuff.X = chestDropDisplay.X + chestDropDisplay.Width - freeBuff.BoxWidth - 20;
            VectorD position = LocalToGlobal(new VectorD(freeBuff.X, freeBuff.Y - CurrentShakeOffset));
            freeBuff.SetMouseZonePosition((int)position.x, (int)position.y);
		}

		/// <summary>
		/// A zero count just removes the notice. When the free-buff box is also shown, the shiny
		/// notice moves one box further left: with BoxWidth 100 it sits 240 from the right edge
		/// instead of 120.
		/// </summary>
		protected void ShowShinyCount(int count)
		{
			removeChild(shinyCount);
			if (count > 0)
			{
				addChild(shinyCount);
				shinyCount.Init(count);
				var revXPos = freeBuff.Parent != null ? freeBuff.BoxWidth*2 + 40 : freeBuff.BoxWidth+20;
				shinyCount.Y = chestDropDisplay.Y + 20;
				shinyCount.X = chestDropDisplay.X + chestDropDisplay.Width -revXPos;
			}
		}

		public void Reset()
		{
			Debug.Log("Chest Reset Called");
			buyButton.Enabled = false;
			SelectItem(null);
			redeemCodeDisplay.Reset();
			itemButtons.Reset();
			chestDropDisplay.Reset();
		}
	
		/// <summary>
		/// Rebuilds tabs and their buttons. For example, two qualifying events give tabs [null, e1,
		/// e2] and three buttons at X 740 with Y 40, 162 and 284. Old buttons are detached and
		/// returned to the pool before new ones are taken. Mini events get the promo banner, other
		/// events the event banner, and the normal tab none.
		/// </summary>
		public void DrawTabs()
		{
			var events = CrusadersGame.User.UserData.Instance.SpecialEvents.Events;
			initialTab = 0;
			tabs.Clear();
			tabs.Add(null);

			events = events.OrderBy(e => e.EventID).ToList();

			foreach (var e in events)
			{
				// An event gets a tab only while purchase time remains, premium purchase is
				// allowed and it names a premium chest type.
				if (e.PurchaseTimeLeft > 0 && e.AllowPremiumChestPurchase && e.PremiumChestTypeID > 0)
				{
					tabs.Add(e);
					if (e == showTab)
					{
						initialTab = tabs.Count - 1;
					}
				}
			}

			//Cleanup
			for (int i = 0; i < tabButtons.Count; i++)
			{
				if (tabButtons[i].Parent != null)
				{
					tabButtons[i].Parent.removeChild(tabButtons[i]);
				}
				ReturnShopDialogTab(tabButtons[i]);
			}
			tabButtons.Clear();
			
			float tabX = GetInitTabX();
			float tabY = GetInitTabY();
			
			if (tabs.Count >= 1)
			{
				for (int i = 0; i < tabs.Count; i++)
				{
					var button = GetNextShopDialogTab();
					var bannerType = "";
					var text = "";
					var graphicId = 0;
					button.EventIcon.Visible = false;

					if (tabs[i] == null)
					{
						text = "Normal\nChests";
						graphicId = CrusadersGameDataSet.Instance.GetChestTypeDefByID(2).GraphicID;
					}
					if (tabs[i] != null)
					{
						bannerType = "event";
						var eh = tabs[i];
						text = eh.Name;
						graphicId = CrusadersGameDataSet.Instance.GetChestTypeDefByID(eh.PremiumChestTypeID).GraphicID;
						if (eh.IsMiniEvent)
						{
							bannerType = "promo";
						}
					}

					InitTab(button, i, text, graphicId, bannerType, ref tabX, ref tabY);
				}
			}
		}

		protected virtual float GetInitTabX()
		{
			return origWidth;
		}

		protected virtual float GetInitTabY()
		{
			return 40;
		}

		/// <summary>
		/// Also sets selectedTab, so after DrawTabs it points at the last tab until ShowTab sets it
		/// again.
		/// </summary>
		protected virtual void InitTab(ShopDialogTab button, int index, string text, int graphicId, string bannerType, ref float tabX, ref float tabY)
		{
			button.Init(text, graphicId, () => { ShowTab(index); }, tabs.Count, bannerType);
			addChildAt(button, 0);
			button.X = tabX;
			button.Y = tabY;
			tabButtons.Add(button);
			tabY += 122;
			selectedTab = index;
		}

		protected virtual ShopDialogTab GetNextShopDialogTab()
		{
			return tabPool.GetNextObject();
		}

		protected virtual void ReturnShopDialogTab(ShopDialogTab tab)
		{
			tabPool.ReturnObject(tab);
		}

		/// <summary>
		/// Switching clears the dropped chests and reruns the bonus-loot promotion check for the
		/// new tab. An event whose only chest is both premium and secondary leaves the secondary
		/// null, so the chest counter shows icon -1 and count 0. If shop data has already arrived,
		/// the item buttons are rebuilt for the tab, and the layout is redone only when the tab
		/// actually changed.
		/// </summary>
		public void ShowTab(int tabIndex)
		{
			if (waiting)
			{
				return;
			}
			var oldTab = currentTab;
			ClearChests();
			currentTab = tabIndex;
			var e = tabs[currentTab];
			SetupBonusLoot();

			string desc = string.Empty;
			if(e != null)
			{
				desc = e.ShopDesc != string.Empty ? e.ShopDesc : basicChestDesc;
				currentPremiumChestDef = e.Chests.Count > 1 ? e.Chests[1] : e.Chests[0];
				currentSecondaryChestDef = e.Chests[0];
				if (currentPremiumChestDef == currentSecondaryChestDef)
				{
					currentSecondaryChestDef = null;
				}
			}
			else
			{
				currentPremiumChestDef = CrusadersGameDataSet.Instance.GetChestTypeDefByID(2);
				currentSecondaryChestDef = CrusadersGameDataSet.Instance.GetChestTypeDefByID(1);
			}

			chestInvDisplay.SetIcons(currentSecondaryChestDef != null ? currentSecondaryChestDef.GraphicID : -1, currentPremiumChestDef.GraphicID);
			chestDropDisplay.UpdateText(desc, finePrintFont);
			if (shopDetails.Items != null)
			{
				ShopLoaded(shopDetails, false);;
			}
			UpdateCurrency();
			if (tabs.Count > 1)
			{
				for (int i = 0; i < tabs.Count; i++)
				{
					tabButtons[i].SetSelected(currentTab == i);
				}
			}

			if (oldTab != currentTab)
			{
				Layout(origWidth, origHeight);
			}
			selectedTab = tabIndex;
		}

	
		/// <summary>
		/// Acts as a radio group over both button lists: the given button becomes selected and all
		/// others are cleared, and null clears all and keeps the buy button as it was. A sale adds
		/// bonus chests only for items with an ItemID above zero. The bonus card offer turns grey
		/// for items paid in gems or tokens, which don't earn it.
		/// </summary>
		protected void SelectItem(ShopItemRadioButton selectButton)
		{
			if (waiting)
			{
				return;
			}
			for (var i = 0; i < itemButtons.SmallButtons.Count; i++)
			{
				itemButtons.SmallButtons[i].Selected = selectButton == itemButtons.SmallButtons[i];
			}
			for (var i = 0; i < itemButtons.Buttons.Count; i++)
			{
				itemButtons.Buttons[i].Selected = selectButton == itemButtons.Buttons[i];
			}
			currentlySelectedItem = selectButton;
			string desc = string.Empty;

			if (selectButton != null)
			{
				var bonusChestCount = 0;
				if (activeSale != null)
				{
					if (selectButton.Details.ItemID > 0)
					{
						bonusChestCount = activeSale.GetBonusChests(selectButton.Details.ItemID);
					}
				}

				chestDropDisplay.DropChests(selectButton.Details.ChestTypeID, selectButton.Details.RareChestCount, bonusChestCount, activeSale != null && activeSale.HasBannerGraphic ? activeSale.BannerGraphic : default(int?));
				buyButton.Enabled = true;
				if (selectButton.Details.ChestTypeID == 1)
				{
					desc = "Each silver chest contains three cards.";
				}
				else
				{
					if (tabs[currentTab] != null)
					{
						desc = tabs[currentTab].ShopDesc;
					}
					else
					{
						desc = basicChestDesc;
					}
				}
			}

			chestDropDisplay.UpdateText(desc, finePrintFont);
			ShowGoldenEpic(bonusLootVisible);
			cardOffer.Greyscale = !ShouldGetBonus(selectButton);
			if (selectButton != null && selectButton.Details.AddActiveBuffID > 0)
			{
				ShowFreeBuff(CrusadersGameDataSet.Instance.GetBuffDefByID(selectButton.Details.AddActiveBuffID));
			}
			else
			{
				ShowFreeBuff(null);
			}
			if (selectButton != null)
			{
				ShowShinyCount(selectButton.Details.NumShiny);

				var currentChestType = CrusadersGameDataSet.Instance.GetChestTypeDefByID(selectButton.Details.ChestTypeID);

				gameController.TutorialEvents.FireBuyChestsSelected(
					selectButton.NumItems,
					currentChestType != null && currentChestType.IsJeweledChest);
			}
		}

		/// <summary>
		/// Shows the bonus offer of the first enabled promotion, in PromotionID order, and the loop
		/// stops at that promotion even if its type matches neither case. A promotion tied to an
		/// event purchase is enabled only on that event's tab; "event_chests" needs an event tab
		/// and "rare_chests" the normal tab; a DuringEvents flag must match whether any event is
		/// active. The tutorial option turns promotions off entirely.
		/// </summary>
		protected virtual void SetupBonusLoot()
		{
			bonusLootVisible = false;
			bonusLootDef = null;
			ShowGoldenEpic(false);

			if (gameController.TutorialActive && gameController.TutorialController.Option("no_shop_promotions"))
			{
				return;
			}

			var promotions = CrusadersGame.User.UserData.Instance.PromotionHandler.Promotions;
			promotions = promotions.OrderBy(promotion => promotion.PromotionID).ToList();

			for (var i = 0; i < promotions.Count; i++)
			{
				if (promotions[i].HasShop)
				{
					var promo = promotions[i].Shop;
					var enabled = true;
					if (promo.HasEventPurchase)
					{
						enabled = false;

						if (tabs[currentTab] != null)
						{
							var seh = tabs[currentTab];
							if (seh.EventID == promo.EventID)
							{
								enabled = true;
							}
						}
					}

					for (var pr = 0; pr < promotions[i].PurchaseRequirements.Count; pr++)
					{
						var purchaseRequirement = promotions[i].PurchaseRequirements[pr];
						if (purchaseRequirement.HasType)
						{
							switch (purchaseRequirement.Type)
							{
								case "purchase_type":
									switch (purchaseRequirement.Value)
									{
										case "event_chests":
											if (tabs[currentTab] == null)
											{
												enabled = false;
											}
											break;
										case "rare_chests":
											if (tabs[currentTab] != null)
											{
												enabled = false;
											}
											break;
									}
									break;
							}
						}
					}

					if (promo.HasDuringEvents)
					{
						if (promo.DuringEvents != ((CrusadersGame.User.UserData.Instance.SpecialEvents.GetActiveEvent() != null)))
						{
							enabled = false;
						}
					}

					if (!enabled)
					{
						continue;
					}
					switch (promo.Type)
					{
						case "bonus_loot":
							ShowGoldenEpic(true);
							bonusLootVisible = true;
							bonusLootDef = CrusadersGameDataSet.Instance.GetLootDefByID(promo.LootID).Copy();

							//override the gild level with the supplied gild
							bonusLootDef.Gild = (Shininess) promo.GildLevel;
							
							// The promotion text uses '|' for line breaks, turned into newlines
							// for the card.
							cardOffer.Init(bonusLootDef.GetChestCardDef(activeCampaign),
								Regex.Replace(promo.Text, @"\|", "\n"));
							break;
						case "bonus_chest":
							ShowGoldenEpic(true);
							bonusLootVisible = true;
							var chestDef = CrusadersGameDataSet.Instance.GetChestTypeDefByID(promo.ChestID);
							cardOffer.Init(chestDef.GetChestCardDef(activeCampaign, promo.Count),
								Regex.Replace(promo.Text, @"\|", "\n"));
							break;
					}
					break;
				}
			}
		}

		protected void ClearChests()
		{
			chestDropDisplay.ClearChests();
			ShowFreeBuff(null);
			ShowShinyCount(0);
			buyButton.Enabled = false;
		}

		/// <summary>
		/// A null item counts as bonus-eligible; otherwise only items paid with neither gems nor
		/// tokens get the bonus.
		/// </summary>
		protected bool ShouldGetBonus(ShopItemRadioButton item)
		{
			if (item != null)
			{
				return !item.Details.Rubies && !item.Details.Tokens;
			}
			return true;
		}

		/// <summary>
		/// Used in the soft-currency warning; falls back to "this currency" when the event or its
		/// token can't be found.
		/// </summary>
		protected string GetCurrencyText(ShopItemRadioButton item)
		{
			if (item.Details.Rubies)
			{
				return "Gems";
			}
			if (item.Details.EventID > 0)
			{
				var specialEvent = CrusadersGame.User.UserData.Instance.SpecialEvents.GetEvent(item.Details.EventID, -1);
				if (specialEvent != null && specialEvent.EventToken != null)
				{
					return specialEvent.EventToken.Name;
				}
			}
			return "this currency";
		}

		/// <summary>
		/// Counts come from all chests of each type the user holds; without a secondary chest its
		/// count shows "0". Event token counts replace the gem count only on an event tab whose
		/// event is active and charges tokens for premium chests.
		/// </summary>
		protected void UpdateCurrency()
		{
			var secondaryChestText = (currentSecondaryChestDef != null ? CrusadersGame.User.UserData.Instance.ChestHandler.GetChestCount(currentSecondaryChestDef.ID, UserChestHandler.PackMode.AllChests) : 0) + "";
			var jeweledChestText = CrusadersGame.User.UserData.Instance.ChestHandler.GetChestCount(currentPremiumChestDef.ID, UserChestHandler.PackMode.AllChests) + "";
			chestInvDisplay.SetCounts(secondaryChestText, jeweledChestText, currencyFont);

			if (chestDialog != null)
			{
				chestDialog.UpdateSidebar();
			}

			//show our special event currency? only do this on those event tabs
			var specialEventCurrencyFound = false;
			if (tabs[currentTab] != null)
			{
				var se = tabs[currentTab];
				if (se.PremiumChestTokenCost > 0 && se.Active)
				{
					currencyInvDisplay.SetIcons(se.EventToken.GraphicID);
					currencyInvDisplay.SetCounts(se.EventToken.UserCount.FormatNumber(), string.Empty, currencyFont);
					specialEventCurrencyFound = true;
				}
			}

			if (!specialEventCurrencyFound)
			{
				currencyInvDisplay.SetIcons(557);
				currencyInvDisplay.SetCounts(CrusadersGame.User.UserData.Instance.RedRubies.FormatNumber(), string.Empty, currencyFont);
			}
		}

		/// <summary>
		/// Bonus-eligible items go through the payment controller, and on an event tab the server
		/// must first set up the premium purchase. Gem or token items show a warning first when a
		/// bonus is on offer and the user hasn't turned the warning off; ClickedConfirm then
		/// continues the purchase.
		/// </summary>
		protected void ClickedBuy()
		{
			if (waiting)
			{
				return;
			}
			if (ShouldGetBonus(currentlySelectedItem))
			{
                claimTries = 3;
				waiting = true;
				if (tabs[currentTab] != null)
				{
					ServerRequests.Instance.InitializePremiumPurchaseCall(tabs[currentTab].EventID,
						PremiumPurchaseInitialized);
				}
				else
				{
					gameController.PaymentsController.MakePurchase(currentlySelectedItem.Details.ItemID,
						PremiumPurchaseCallback);
				}
			}
			else if (bonusLootDef != null && !GameSettings.DontShowSoftCurrencyWarning)
			{
				var message = "Purchases made with " + GetCurrencyText(currentlySelectedItem) + 
					" will not award the " + bonusLootDef.Name + ".";
				var buttonCenter = new VectorD(chestDropDisplay.X + chestDropDisplay.Width / 2,
					chestDropDisplay.Y + chestDropDisplay.Height / 2);
				var global = mainBackground.Parent.LocalToGlobal(buttonCenter);
				GameDialogs.Instance.ShowShopSoftPurchaseWarningDialog(message, (int) global.x, (int) global.y, ClickedConfirm, ToggleShowSpecialCurrencyWarning);
			}
			else
			{
				Debug.Log("ItemID: " + currentlySelectedItem.Details.ChestTypeID);
				MakeRubyPurchase(currentlySelectedItem.Details.ChestTypeID, currentlySelectedItem.Details.RareChestCount);
			}
		}

		/// <summary>
		/// Continues to the payment only when the response holds "success" set true and an item is
		/// still selected.
		/// </summary>
		private void PremiumPurchaseInitialized(Dictionary<string, object> deserializedResponse)
		{
			if (deserializedResponse != null && deserializedResponse.ContainsKey("success") && SafeRead.Bool(deserializedResponse, "success"))
			{
				if (currentlySelectedItem == null)
				{
					return;
				}
				gameController.PaymentsController.MakePurchase(currentlySelectedItem.Details.ItemID,
					PremiumPurchaseCallback);
			}
		}

		protected void ToggleShowSpecialCurrencyWarning(bool dontShow)
		{
			GameSettings.DontShowSoftCurrencyWarning = dontShow;
		}

		protected void ClickedConfirm(bool confirm)
		{
			if (confirm)
			{
				MakeRubyPurchase(currentlySelectedItem.Details.ChestTypeID, currentlySelectedItem.Details.RareChestCount);
			}
			// Saves settings whatever the answer, so a "don't show again" choice from the warning
			// is kept.
			GameSettings.Instance.SaveLocalSettings();
		}

		/// <summary>
		/// On an event tab the cost and chest come from the selected item, not from the arguments,
		/// and data is force-saved before the token purchase. On the normal tab the gem cost is
		/// SoftCurrencyCost times count: a cost of 50 for 10 chests needs 500 gems. Each path
		/// disables buying and sets waiting before the request.
		/// </summary>
		protected void MakeRubyPurchase(int chestTypeID, int count = 1)
		{
			if (tabs[currentTab] != null)
			{
				var e = tabs[currentTab];
				if (e.EventToken != null && e.EventToken.UserCount >= currentlySelectedItem.Details.Cost)
				{
					buyButton.Enabled = false;
                    claimTries = 3;
					SoundPlayer.Instance.PlaySound(16, .5f, true);
					waiting = true;
					CrusadersGame.User.UserData.Instance.ForceSave(MakeTokenPurchase);
				}
				else
				{
					GameDialogs.Instance.ShowPrettyMessageBox("Not Enough Tokens.", "Aww", "Shucks",null, null, false);
				}
			}
			else
			{
				var chestTypeDef = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chestTypeID);
				if (CrusadersGame.User.UserData.Instance.RedRubies >= chestTypeDef.SoftCurrencyCost * count)
				{
					buyButton.Enabled = false;
                    claimTries = 3;
					SoundPlayer.Instance.PlaySound(16, .5f, true);
					waiting = true;
					CrusadersGame.User.UserData.Instance.ChestHandler.BuyJeweledChest(BuyCallback, chestTypeID, count);
				}
				else
				{
					GameDialogs.Instance.ShowPrettyMessageBox("Not Enough Gems.", "Aww", "Shucks", null, null, false);
				}
			}
		}

		/// <summary>
		/// Runs after the force save; if saving failed no purchase is sent and input is unblocked.
		/// </summary>
		protected void MakeTokenPurchase(bool ok)
		{
			if (ok)
			{
				CrusadersGame.User.UserData.Instance.ChestHandler.BuyEventJeweledChest(
					currentlySelectedItem.Details.ChestTypeID, currentlySelectedItem.Details.RareChestCount, BuyCallback);
			}
			else
			{
				waiting = false;
			}
		}

		/// <summary>
		/// The default true lets the retry timer call this with no argument to claim again. On
		/// failure the chests are cleared and the buttons rebuilt from the last shop data.
		/// </summary>
		protected void PremiumPurchaseCallback(bool success = true)
		{
			if (success)
			{
				CrusadersGame.User.UserData.Instance.ChestHandler.ClaimPremium(BuyCallback);
			}
			else
			{
				ClearChests();
				if (shopDetails.Items != null)
				{
					ShopLoaded(shopDetails, false);
				}
				waiting = false;
			}
		}

        /// <summary>
        /// Schedules PremiumPurchaseCallback through a SimpleTimer with a delay of 3, replacing any
        /// pending retry.
        /// </summary>
        protected void TryClaim()
        {
            if (claimTimer != null)
            {
                claimTimer.Stop();
            }
            claimTimer = new SimpleTimer(3, () => PremiumPurchaseCallback(), false);

        }

        /// <summary>
        /// A failed result with retries left schedules another claim, and the failure branch below
        /// still runs. On success every chest still attached flashes and is counted in
        /// chestFlashes, and gem items are enabled only when affordable: with 400 gems a 500-gem
        /// item is disabled, while token or money items stay enabled.
        /// </summary>
        protected void BuyCallback(bool ok, List<UserLootHandler.ChestLootDetails> lootDetails)
        {
            if (!ok && claimTries > 0)
            {
                claimTries--;
                TryClaim();
            }

            gameController.TutorialEvents.FireBoughtChests();

            UpdateCurrency();
			if (ok)
			{
				lastBuyLootDetails = lootDetails;
				chestFlashes = 0;
				for (var i = 0; i < chestDropDisplay.Chests.Count; i++)
				{
					if (chestDropDisplay.Chests[i].Parent != null)
					{
						chestFlashes++;
						chestDropDisplay.Chests[i].Flash(FinishedFlash);
					}
				}

				foreach (var b in itemButtons.SmallButtons)
				{
					b.Enabled = !b.Details.Rubies || !(b.Details.Cost > CrusadersGame.User.UserData.Instance.RedRubies);
				}
				foreach (var b in itemButtons.Buttons)
				{
					b.Enabled = !b.Details.Rubies || !(b.Details.Cost > CrusadersGame.User.UserData.Instance.RedRubies);
				}

				Debug.Log("Buy Callback OK, Flashing " + chestFlashes + "Chests");
			}
			else
			{
				lastBuyLootDetails = null;
				waiting = false;
				Reset();
				UpdateCurrency();
				Debug.Log("Buy Callback Not OK :(");
			}
		}

		/// <summary>
		/// Called once per flashing chest. The counter reaching zero resets the dialog; the loot
		/// goes to the open-chest dialog on the first call and is then cleared, so later calls
		/// don't open it again.
		/// </summary>
		protected void FinishedFlash(DropChestAnimation chest)
		{
			waiting = false;
			if (chest != null && chest.Parent != null)
			{
				chest.Parent.removeChild(chest);
			}
			chestFlashes--;

			if (chestFlashes == 0)
			{
				Reset();
				UpdateCurrency();
			}
			if (lastBuyLootDetails != null && lastBuyLootDetails.Count > 0)
			{

				if (chestDialog == null)
				{
					chestDialog = GameDialogs.Instance.ShowOpenChestDialog(gameController);
				}
				chestDialog.SetInitalLoot(lastBuyLootDetails);
				chestDialog.OpenInitalLoot();
				lastBuyLootDetails = null;
				Hide();
			}
		}

		public void ClearSale()
		{
			activeSale = null;
			salePanel.Visible = false;
		}

		/// <summary>
		/// A different sale after an earlier one clears the item sale banners; the first sale keeps
		/// them.
		/// </summary>
		public void AddSale(UserSaleHandler.Sale sale)
		{
			ClearSale();
			activeSale = sale;
			if (activeSale != lastSale && lastSale != null)
			{
				itemButtons.SaleBanners = new List<ShopItemButtons.ShopDialogSaleBanner>();
			}
			lastSale = sale;
			salePanel.Init(sale);
		}

		public void CloseClicked()
		{   
            Hide();
        }

        /// <summary>
        /// Also removes the GUI callback that FinishSlide registered for the redeem-code display.
        /// </summary>
        public override void Hide(bool instant = false)
        {
            IsOpen = false;
            base.Hide(instant);
            freeBuff.Clear();
            GUIManager.Instance.Remove(this);
        }

        public override void FinishSlide()
		{
			base.FinishSlide();
			GUIManager.Instance.Add(this, redeemCodeDisplay.OnGUI);

			if (activeSale != null)
			{
				RevealSale();
			}

			if (SelectBuyChestsReady)
			{
				gameController.TutorialEvents.FireTutorialClipAvailable("select_buy_chests_button");
			}
		}

		public bool SelectBuyChestsReady
		{
			get {
				// True only once the shop data has arrived and the dialog is active, attached and
				// not sliding.
				return !IsTransitioning && shopLoaded && Active && HasParent;
			}
		}

		private EffectGlowBoxFlash saleReveal = new EffectGlowBoxFlash();

		/// <summary>
		/// With flashing effects disabled the panel just appears; otherwise a glow the size of the
		/// panel background plays over it and removes itself when done.
		/// </summary>
		protected virtual void RevealSale()
		{
			salePanel.Visible = true;

			if (UserOptions.DisableFlashingEffects)
			{
				return;
			}
			saleReveal.Init(.5f, (int)salePanel.Background.Width, (int)salePanel.Background.Height, null, 30, 33);
			saleReveal.OnFinish = SaleRevealFinished;
			addChild(saleReveal);
			saleReveal.X = salePanel.X;
			saleReveal.Y = salePanel.Y;
			saleReveal.Go();
		}

		private void SaleRevealFinished()
		{
			if(saleReveal.Parent != null)
			{
				saleReveal.Parent.removeChild(saleReveal);
			}
		}

		public override void ResolutionChanged(int width, int height)
		{
			base.ResolutionChanged(width, height);
			Layout(origWidth, origHeight);
		}

		/// <summary>
		/// Runs each frame once ShopLoaded has registered it. The sale panel updates only when the
		/// time left changes, and when it reaches zero or less the sale is cleared and the tab
		/// rebuilt unless a purchase is in flight.
		/// </summary>
		public override void Update(float timeElapsed)
		{
			base.Update(timeElapsed);
			if (activeSale != null)
			{
				if (activeSale.TimeLeft != lastSaleTime || lastSaleTime == null)
				{
					lastSaleTime = activeSale.TimeLeft;
					salePanel.UpdateSaleTime();

					if (lastSaleTime > 0 == false)
					{
						ClearSale();
						if (waiting == false)
						{
							ShowTab(currentTab);
						}
					}
				}
			}
		}

		public override IGamepadElement[] GetAllGamepadElements()
		{
			IEnumerable<IGamepadElement> result = Enumerable.Empty<IGamepadElement>();
			result = result.Concat(itemButtons.GetAllGamepadElements());
			result = result.Concat(new[] { buyButton });
			return result.ToArray();
		}

		public override IGamepadElement GetDefaultGamepadElement()
		{
			return itemButtons.GetDefaultGamepadElement();
		}

		/// <summary>
		/// Bumpers move one tab and stop at the ends: LeftBump on tab 0 stays at 0, so no change
		/// happens and the press goes to the base handler.
		/// </summary>
		public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
		{
			if (mode == GamepadButtonMode.Up)
			{
				var tab = selectedTab;
				switch (button)
				{
					case GamepadButton.LeftBump:
						tab = Math.Max(selectedTab - 1, 0);
						break;
					case GamepadButton.RightBump:
						tab = Math.Min(selectedTab + 1, tabButtons.Count - 1);
						break;
				}

				if (tab != selectedTab)
				{
					ShowTab(tab);
					GamepadManager.Instance.RefreshOwner(GamepadManager.SelectionType.Default);
					return true;
				}
			}

			return base.OnGamepadOwnerButton(button, mode);
		}

		public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
		{
			return base.OnGamepadOwnerAxis(axis, mode, vector);
		}

		/// <summary>
		/// The bumper glyphs are enabled only while this dialog owns gamepad focus.
		/// </summary>
		protected override void ChangeFocusEvent(IGamepadElementOwner newOwner)
		{
			base.ChangeFocusEvent(newOwner);
			leftBump.Enabled =
				rightBump.Enabled = (this == newOwner);
		}
	}
}
