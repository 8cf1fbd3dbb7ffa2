/*
 * Grid of inventory slots that pages through a list of item data, showing at most maxCols ×
 * maxRows items at a time. Init takes the list and controller and loads page 0. LoadPage fills
 * each fixed slot from the list or clears it, and TurnPageLeft and TurnPageRight move within the
 * page count. Each slot is built with RefreshPage and OnItemSelected as callbacks: using up an
 * item removes it from the list and reloads, while selecting one opens a chest, opens the shop or
 * activates buffs. Layout must be called to place the slots in rows.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs.Inventory {
	public class InventoryPanel : Drawable {
		private InventoryItem[] visibleItems;
		private List<InventoryItemData> allItems = new List<InventoryItemData>();

		private int maxCols = 7;
		private int maxRows = 4;
		/// <summary>
		/// Grid width without trailing spacing: 7 columns of width w and spacing s give 7w + 6s.
		/// </summary>
		public readonly int FixedWidth;
		public readonly int FixedHeight;
		/// <summary>
		/// Zero-based; ActivePage reports it one-based for page labels.
		/// </summary>
		private int activePageIndex;

		private int pages = 1;

		private Action UpdatePageText;
		private Action CloseCallBack;
		private CrusadersGameController controller;

		public InventoryPanel(Action updatePageText, Action closeCallback, int maxCols= 7, int maxRows = 4)
		{
			this.UpdatePageText = updatePageText;
			this.CloseCallBack = closeCallback;
			this.maxCols = maxCols;
			this.maxRows = maxRows;

			FixedWidth = (InventoryItem.ItemWidth + InventoryItem.ItemSpacing) * maxCols - InventoryItem.ItemSpacing;
			FixedHeight = (InventoryItem.ItemHeight + InventoryItem.ItemSpacing) * maxRows - InventoryItem.ItemSpacing;

			// Allocated after maxCols and maxRows are assigned, since MaxItems reads them; the
			// slot count never changes afterwards.
			visibleItems = new InventoryItem[MaxItems];

			for (int i = 0; i < visibleItems.Length; i++)
			{
				// Each slot learns its grid index, which it reports back to RefreshPage as
				// emptyBoxID.
				visibleItems[i] = new InventoryItem(i, RefreshPage, OnItemSelected);
				addChild(visibleItems[i]);
			}
		} // End of InventoryPanel()

		private int MaxItems { get { return maxCols * maxRows; } }

		public int PageCount { get { return pages; } }

		public int ActivePage { get { return this.activePageIndex + 1; } }

		/// <summary>
		/// emptyBoxID is a slot index on the current page: with 28 slots on page index 1, slot 3
		/// maps to list index 31.
		/// </summary>
		public void RefreshPage(int emptyBoxID)
		{
			// Remove the used item from data.
			int index = this.activePageIndex * this.MaxItems;
			this.allItems.RemoveAt(index + emptyBoxID);

			int lastPages = this.pages;
			// Integer division truncates: 30 items with 28 slots give 1 + 1 = 2 pages.
			this.pages = 1 + (this.allItems.Count / this.MaxItems);

			if (lastPages != this.pages)
			{
				// When the page count changes, step back one page (never below 0) and let the
				// owner refresh its page label.
				this.activePageIndex = Math.Max(0, this.activePageIndex - 1);

				if (this.UpdatePageText != null)
					this.UpdatePageText();
			}

			this.LoadPage(this.activePageIndex);
		} // End of RefreshPage()

		private void LoadPage(int page)
		{
			int itemIndex = page * this.MaxItems;
			int i = 0;
			// Walks exactly MaxItems list positions from the page start, clearing slots past the
			// list's end.
			for (int index = itemIndex; index < itemIndex + this.MaxItems; index++)
			{
				if (index < this.allItems.Count)
					this.visibleItems[i].Init( this.controller, this.allItems[index]);
				else
					this.visibleItems[i].Clear();
				++i;
			}
		} // End of LoadPage()

		public void TurnPageLeft()
		{
			if (activePageIndex > 0)
				this.LoadPage(--this.activePageIndex);
		} // End of TurnPageLeft()

		public void TurnPageRight()
		{
			if (activePageIndex < this.pages - 1)
				this.LoadPage(++this.activePageIndex);
		} // End of TurnPageRight()

		public void Init(CrusadersGameController controller,List<InventoryItemData> data)
		{
			// Only the first controller supplied is kept; later calls reuse it.
			if (this.controller == null)
				this.controller = controller;

			// The list is kept by reference, not copied, so removals in RefreshPage also change
			// the caller's list.
			this.allItems = data;
			this.pages = 1 + (this.allItems.Count / this.MaxItems);

			this.activePageIndex = 0;
			this.LoadPage(this.activePageIndex);
		} // End of Init()

		/// <summary>
		/// Returns the first visible slot whose CurrData equals data, or null; only the current
		/// page is searched.
		/// </summary>
		public InventoryItem GetItemFromData(InventoryItemData data)
		{
			foreach (InventoryItem item in this.visibleItems)
			{
				if (item != null && item.CurrData.Equals(data))
					return item;
			}

			return null;
		} // End of GetItemFromData()

		/// <summary>
		/// Places slots left to right and wraps after maxCols; with 7 columns, slot 7 starts the
		/// second row at x 0.
		/// </summary>
		public void Layout()
		{
			int x = 0;
			int y = 0;
			int col = 1;

			for (int i = 0; i < visibleItems.Length; i++)
			{
				visibleItems[i].X = x;
				visibleItems[i].Y = y;

				if (col == maxCols)
				{
					x = 0;
					y += InventoryItem.ItemHeight + InventoryItem.ItemSpacing;
					col = 1;
				}
				else
				{
					x += InventoryItem.ItemWidth + InventoryItem.ItemSpacing;
					col++;
				}
			}
		} // End of Layout()

		private void OnItemSelected(InventoryItemData item, int numToUse)
		{
			// Chests open the chest dialog and gems open the shop, each then calling the close
			// callback. Any other type is treated as a buff.
			if (item.Type == InventoryItemData.ItemType.Chest)
			{
				Debug.Log("Selected " + item.chestDef.Name + " from inventory");

				List<CrusadersGame.User.UserLootHandler.ChestLootDetails> lootAwards = new List<CrusadersGame.User.UserLootHandler.ChestLootDetails>();

				OpenChestDialog d = CrusadersGame.Dialogs.GameDialogs.Instance.ShowOpenChestDialog(this.controller, null);
				d.OpenLoot(item.chestDef, null, null);

				if (this.CloseCallBack != null)
					this.CloseCallBack();
			}
			else if (item.Type == InventoryItemData.ItemType.Gem)
			{
				Debug.Log("Selected gems from inventory");

				GameDialogs.Instance.ShowShopDialog(this.controller.ActiveCampaignData, this.controller);

				if (this.CloseCallBack != null)
					this.CloseCallBack();
			}
			else
			{
				Debug.Log("Selected " + item.buffDef.Name + " from inventory");
				
				// Sanity check to ensure that num being used is not over what's in inventory.
				if (numToUse > item.Amount)
					numToUse = item.Amount;

				// Each unit is a separate UserActivateBuff call; numToUse 5 with Amount 3
				// activates 3 times.
				for (int i = 0; i < numToUse; i++)
					this.controller.UserData.BuffHandler.UserActivateBuff(this.controller, item.buffDef.ID);
			}
		} // End of OnItemSelected()

		public IGamepadElement[] GetAllGamepadElements()
		{
			// Returns the slot array itself, so all MaxItems slots are offered, filled or cleared.
			return visibleItems;
		} // End of GetAllGamepadElements()

		public IGamepadElement GetDefaultGamepadElement()
		{
			return visibleItems[0];
		} // End of GetDefaultGamepadElement()
	} // End of InventoryPanel class
} // End of namespace
