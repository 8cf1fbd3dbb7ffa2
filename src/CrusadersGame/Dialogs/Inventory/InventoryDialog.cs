/*
 * Builds and shows a paged inventory of the player's chests, red rubies and inventory buffs inside
 * a dialog with page arrows and a page counter. Show rebuilds the item list from user data, sorts
 * it, hands it to the InventoryPanel and then lays out and opens the dialog. While open, the
 * dialog listens for buff inventory changes and updates the matching visible item. On console
 * builds the arrow buttons give way to shoulder-button prompts, and bumper presses turn pages
 * through the same path as the arrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using CrusadersGame.GameScreen.UIComponents;

namespace CrusadersGame.Dialogs.Inventory
{
	public class InventoryDialog : Dialog
	{
		/// <summary>
		/// Page-turn buttons; their arrow icons are added as children, centred and made
		/// mouse-transparent so that clicks reach the button.
		/// </summary>
		protected DrawableButton leftPageButton = new DrawableButton(Ref.sp.Button_SimpleYellow);
		protected DrawableButton rightPageButton = new DrawableButton(Ref.sp.Button_SimpleYellow);
		protected Drawable leftIcon = new Drawable(Ref.sp.Icon_ScrollArrow);
		protected Drawable rightIcon = new Drawable(Ref.sp.Icon_ScrollArrow);
		protected ConsoleButton leftBump = new ConsoleButton();
		protected ConsoleButton rightBump = new ConsoleButton();

		protected GenericDialogBackground mainBackground;
		protected DropShadowText pageText = new DropShadowText();

		/// <summary>
		/// Starting size used only to build the background; Layout recalculates both from the panel
		/// size.
		/// </summary>
		private int CurrentWidth = 700;
		private int CurrentHeight = 500;
		/// <summary>
		/// Static, so other code can check whether an inventory dialog is showing; Show sets it and
		/// Hide clears it.
		/// </summary>
		public static bool IsOpen = false;

		public CrusadersGameController gameController;

		protected InventoryPanel panel;

		private List<InventoryItemData> inventory = new List<InventoryItemData>();

		public InventoryDialog(Drawable parentClip)
			: base(parentClip)
		{
			mainBackground = new GenericDialogBackground("Inventory", CurrentWidth, CurrentHeight, OnClosed, true, true);

			// The panel calls UpdatePageText whenever its page changes, and OnClosed to close the
			// dialog.
			panel = new InventoryPanel(UpdatePageText, OnClosed, 7, 4);

			int arrowWidth = 30;
			int arrowHeight = 40;
			leftPageButton.MatchTextSize = false;
			leftPageButton.SetWidth(arrowWidth);
			leftPageButton.SetHeight(arrowHeight);
			leftPageButton.MinimumClickRegionSize = 80;
			leftPageButton.addChild(leftIcon);
			rightPageButton.MatchTextSize = false;
			rightPageButton.SetWidth(arrowWidth);
			rightPageButton.SetHeight(arrowHeight);
			rightPageButton.MinimumClickRegionSize = 80;
			// Mirrors the shared arrow sprite horizontally so the right button points the other
			// way.
			rightIcon.ScaleX = -1f;
			rightPageButton.addChild(rightIcon);

			leftIcon.X = (arrowWidth - leftIcon.Width) / 2f;
			leftIcon.Y = (arrowHeight - leftIcon.Height) / 2f;
			rightIcon.X = (arrowWidth - rightIcon.Width) / 2f;
			rightIcon.Y = (arrowHeight - rightIcon.Height) / 2f;

			leftIcon.MouseEnabled = false;
			rightIcon.MouseEnabled = false;

			leftPageButton.OnClick = () => TurnPageClicked(true);
			rightPageButton.OnClick = () => TurnPageClicked(false);

			addChild(mainBackground);
			addChild(panel);
			addChild(leftPageButton);
			addChild(rightPageButton);
			addChild(pageText);

			// Console builds drop the clickable arrows and instead show bumper prompts plus an
			// A-to-select context menu.
			if (GameSettings.IsConsole)
			{
				removeChild(leftPageButton);
				removeChild(leftIcon);
				removeChild(rightPageButton);
				removeChild(rightIcon);
				leftBump.Init(new ConsoleButtonData(GamepadButton.LeftBump));
				rightBump.Init(new ConsoleButtonData(GamepadButton.RightBump));
				addChild(leftBump);
				addChild(rightBump);

				ConsoleButtonData[] cmbData = {
						GetCMBData(GamepadButton.A, "$Select", "Tiamat22"),
					};

				SetBottomContextMenu(cmbData, true, true);
				addChild(bottomContextMenu);
			}
		}

		public override void Hide(bool instant = false)
		{
			// Detaches the handler that Show attached, so Hide relies on gameController having
			// been set by an earlier Show.
			gameController.ActiveCampaignData.EventDispatcher.BuffInventoryChanged -= BuffInventoryChanged;
			IsOpen = false;
			base.Hide(instant);
		}

		private void OnClosed()
		{
			Hide();
		}

		private void TurnPageClicked(bool left)
		{
			// The panel owns the page index; the label is refreshed afterwards so it matches the
			// new page.
			if (left) panel.TurnPageLeft();
			else panel.TurnPageRight();

			UpdatePageText();
		}

		public void UpdatePageText()
		{
			pageText.SetText("Page " + panel.ActivePage + "/" + panel.PageCount, "Tiamat20", "left", 1f);
		}

		public void Show(CrusadersGameController gameController)
		{
			this.gameController = gameController;
			// The list is rebuilt on every Show, so counts reflect the user data at that moment.
			inventory.Clear();

			// add chests
			UserChestHandler userChests = gameController.UserData.ChestHandler;

			int orderStart = 0;
			// Chests get Order equal to their chest ID, and orderStart tracks the highest chest ID
			// so that later groups sort after every chest.
			foreach (KeyValuePair<int,int> pair in userChests.NonPackChestCounts)
			{
				ChestTypeDef def = CrusadersGameDataSet.Instance.GetChestTypeDefByID(pair.Key);
				InventoryItemData item = new InventoryItemData(InventoryItemData.ItemType.Chest, def, pair.Value);
				orderStart = Math.Max(orderStart, def.ID);
				inventory.Add(item);
			}

			//add gems
			if(CrusadersGame.User.UserData.Instance.RedRubies > 0)
			{
				// The gem entry goes just after the chests; with chest IDs 1 and 3, orderStart is
				// 3 and the gem's Order is 4.
				InventoryItemData item = new InventoryItemData(InventoryItemData.ItemType.Gem, null, CrusadersGame.User.UserData.Instance.RedRubies, orderStart + 1);
				inventory.Add(item);
			}

			//add buffs
			List<BuffDef> buffsForInventory = gameController.UserData.BuffHandler.BuffsForInventory;
			foreach (BuffDef buff in buffsForInventory)
			{
				// Buffs get Order orderStart + 2 + buff ID, so they follow the gem; with
				// orderStart 3, a buff with ID 5 gets Order 10.
				InventoryItemData item = new InventoryItemData(InventoryItemData.ItemType.Buff, buff, buff.InventoryAmount, orderStart + 1 + 1);
				inventory.Add(item);
			}
			gameController.ActiveCampaignData.EventDispatcher.BuffInventoryChanged += BuffInventoryChanged;

			// Sorting by Order gives the display sequence: chests by ID, then the gem, then buffs
			// by ID.
			inventory.Sort((a, b) => a.Order.CompareTo(b.Order));

			panel.Init(gameController, inventory);
			UpdatePageText();

			IsOpen = true;

			Layout();
			ShowDialog();
		}

		/// <summary>
		/// Only handles buffs flagged WaitForInventoryDecrement; for these the item tile does not
		/// lower its own count and waits for this event. It stops at the first buff entry with that
		/// def. If its tile is on the current page, an amount of zero makes the panel refresh that
		/// box, and any other amount updates the counter.
		/// </summary>
		void BuffInventoryChanged(ActiveCampaignData e, Defs.BuffDef buffDef)
		{
			if(buffDef.WaitForInventoryDecrement)
			{
				foreach(InventoryItemData data in inventory)
				{
					if(data.Type == InventoryItemData.ItemType.Buff && data.buffDef == buffDef)
					{
						InventoryItem item = panel.GetItemFromData(data);
						if (item != null)
						{
							if(buffDef.InventoryAmount == 0)
								panel.RefreshPage(item.BoxID);
							else
								item.UpdateCounterText(buffDef.InventoryAmount);
						}
						break;
					}
				}
			}
		}

		public void Layout()
		{
			// Vertical offset of the panel, which sits half a title box plus 1.5 item spacings
			// below the top; with the spacing of 16 that is half the title height plus 24.
			int titleBoxOverlap = (int)(mainBackground.TitleBoxHeight / 2f + InventoryItem.ItemSpacing * 1.5f);
			// Width is the panel plus three spacings, so 48 px of margin shared across both sides.
			CurrentWidth = panel.FixedWidth + 3 * InventoryItem.ItemSpacing;
			CurrentHeight = (int)titleBoxOverlap + (int)mainBackground.TitleBoxHeight / 2 + panel.FixedHeight + InventoryItem.ItemHeight + InventoryItem.ItemSpacing;
			DialogWidth = CurrentWidth;
			DialogHeight = CurrentHeight;

			panel.Layout();
			panel.X = (CurrentWidth - panel.FixedWidth) / 2;
			panel.Y = (int)titleBoxOverlap;

			mainBackground.Layout(CurrentWidth, CurrentHeight);

			// The page controls are centred vertically in the strip between the panel's bottom and
			// the background's bottom.
			float topMargin = titleBoxOverlap + panel.FixedHeight;
			float totalHeight = mainBackground.BackgroundHeight - topMargin;

			const float xOffset = 100f;
			leftPageButton.Y = topMargin + (totalHeight - leftPageButton.Height) / 2f;
			rightPageButton.Y = topMargin + (totalHeight - rightPageButton.Height) / 2f;
			pageText.Y = topMargin + (totalHeight - pageText.TextHeight) / 2f;

			// The arrows sit 100 px left and right of the centre, with the page label centred
			// between them.
			leftPageButton.X = (CurrentWidth - leftPageButton.Width) / 2f - xOffset;
			rightPageButton.X = (CurrentWidth - rightPageButton.Width) / 2f + xOffset;
			pageText.X = (CurrentWidth - pageText.TextWidth) / 2f;

			if (GameSettings.IsConsole)
			{
				// Each bumper prompt is centred over the position of the arrow it replaces.
				leftBump.X = leftPageButton.X + (leftPageButton.Width - leftBump.Width) / 2f;
				leftBump.Y = leftPageButton.Y + (leftPageButton.Height - leftBump.Height) / 2f;
				rightBump.X = rightPageButton.X + (rightPageButton.Width - rightBump.Width) / 2f;
				rightBump.Y = leftBump.Y;

				bottomContextMenu.Layout(DialogWidth, 60);
				bottomContextMenu.X = mainBackground.X;
				bottomContextMenu.Y = mainBackground.Y + DialogHeight;
			}

		}

		#region Gamepad implementation
		public override IGamepadElement[] GetAllGamepadElements()
		{
			return panel.GetAllGamepadElements();
		}


		public override IGamepadElement GetDefaultGamepadElement()
		{
			return panel.GetDefaultGamepadElement();
		}

		public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
		{
			if (mode == GamepadButtonMode.Down)
			{

				switch (button)
				{

					// B breaks out of the switch and falls through to the base handler.
					case GamepadButton.B:
						break;

					case GamepadButton.LeftBump:
					case GamepadButton.RightBump:
						TurnPageClicked(button == GamepadButton.LeftBump);
						return true;
				}
			}
			return base.OnGamepadOwnerButton(button, mode);
		}

		public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
		{
			return base.OnGamepadOwnerAxis(axis, mode, vector);
		}

		protected override void ChangeFocusEvent(IGamepadElementOwner newOwner)
		{
			base.ChangeFocusEvent(newOwner);
			// Bumper prompts are enabled only while this dialog owns gamepad focus.
			leftBump.Enabled = rightBump.Enabled = (this == newOwner);
		}
		#endregion
	}
}
