/*
 * Defines the data for one inventory entry and the tile that shows it, including its icon, count,
 * rarity tint, tooltip and click handling. The dialog and panel create InventoryItemData values,
 * and each InventoryItem tile is filled by Init and emptied by Clear. A click either confirms a
 * single use directly or opens a quantity selector, then reports the chosen count through the
 * click callback. For buffs that don't wait on an inventory event, the tile lowers its own count
 * and reports its box ID through the depletion callback when the count reaches zero. Mouse and
 * gamepad input both drive the same tooltip and highlight logic.
 */
using System;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;

namespace CrusadersGame.Dialogs.Inventory
{

	/// <summary>
	/// A value type, so each copy, such as a tile's currData, carries its own Amount.
	/// </summary>
	public struct InventoryItemData
	{
		public enum ItemType { Chest = 0, Buff, Gem };

		public ItemType Type;
		public ChestTypeDef chestDef;
		public BuffDef buffDef;

		public int Amount;
		public int GraphicID;
		public int Order;

		/// <summary>
		/// For chests, def must be a ChestTypeDef, and for buffs it must be a BuffDef; the gem
		/// ignores def. Order is orderStart plus the def's ID, or orderStart alone for the gem.
		/// </summary>
		public InventoryItemData(ItemType type, object def, int amount, int orderStart = 0)
		{
			// Every field is assigned before the branches because a C# struct constructor must
			// assign all fields.
			Type = type;
			chestDef = null;
			buffDef = null;
			Amount = amount;
			GraphicID = 1;
			Order = 0;

			//if we're a box, then the def is the chestTypeDef
			if (type == ItemType.Chest)
			{
				chestDef = (ChestTypeDef)def;
				GraphicID = chestDef.InventoryGraphicID;
				Order = orderStart + chestDef.ID;
			}
			else if(type == ItemType.Gem)
			{
				GraphicID = 707;
				Order = orderStart;
			}
			//if we're a buff then the def is a buff def
			else if (type == ItemType.Buff)
			{
				buffDef = (BuffDef)def;
				GraphicID = buffDef.InventoryGraphic;
				Order = orderStart + buffDef.ID;
			}
		}

		public string Name
		{
			get
			{
				switch (Type)
				{
					case ItemType.Gem: return "Gem";
					case ItemType.Chest: return chestDef.Name;
					case ItemType.Buff: return buffDef.Name;
					default: return "???";
				}
			}
		}
	}

	public class InventoryItem : Drawable, IGamepadElement
	{
		/// <summary>
		/// Console builds use larger tiles and icons; the spacing stays the same on both.
		/// </summary>
		public static readonly int IconSize = GameSettings.IsConsole ? 85 : 57;
		public static readonly int ItemWidth = GameSettings.IsConsole ? 92 : 64;
		public static readonly int ItemHeight = GameSettings.IsConsole ? 92 : 64;
		public static readonly int ItemSpacing = 16;

		private InventoryItemData currData;
		/// <summary>
		/// The tile's slot index, passed to OnDepleted and used by the dialog to refresh a box.
		/// </summary>
		public int BoxID { get; internal set; }
		public bool IsSet { get; internal set; }

		public InventoryItemData CurrData
		{
			get { return currData; }
		}
		private ToolTipData toolTipData;

		/// <summary>
		/// Tint per rarity, indexed by the Rarity value cast to int, so the order must follow that
		/// enum.
		/// </summary>
		private static Color[] colors = {   new Color(0.3f, 0.3f, 0.3f, 1f), 		//Trash
											new Color(0.65f, 0.65f, 0.65f, 1f), 	//Common
											new Color(0f,   0.624f, 0f, 1f), 		//Uncommon
											new Color(0.059f, 0.431f, 0.729f, 1f), 	//Rare
											new Color(0.624f, 0f,   1f, 1f), 		//Epic
                                            new Color(1f, 0.86f, 0f, 1f),			//Legendary
										};

		private CrusadersGameController controller;
		private Action<InventoryItemData, int> OnClicked;
		private Action<int> OnDepleted;
		private DrawableButton itemBox = new DrawableButton(Ref.sp.UI_Inventory_ItemBox);
		private UniformScaledGraphic icon = new UniformScaledGraphic(IconSize, IconSize, 1);
		private OutlineText counter = new OutlineText();
		private Drawable highlight = new Drawable();

		/// <summary>
		/// Together with canClick, this suppresses a click when the pointer has stayed on the box
		/// for more than one second after entering or pressing, so a long press only shows the
		/// tooltip.
		/// </summary>
		private SimpleTimer noClickTimer = new SimpleTimer();
		private bool canClick = true;
		private Vector2 emptyVector = new Vector2();

		public InventoryItem(int ID, Action<int> depleteCallback, Action<InventoryItemData, int> clickCallback)
		{
			OnClicked = clickCallback;
			OnDepleted = depleteCallback;
			itemBox.SetWidth(ItemWidth);
			itemBox.SetHeight(ItemHeight);
			icon.SetSize(IconSize, IconSize);
			BoxID = ID;
			IsSet = false;

			itemBox.Enabled = false;
			SetBoxColor();

			icon.MouseEnabled = false;
			counter.MouseEnabled = false;

			itemBox.OnClick = OnClick;
			// Pressing or entering shows the tooltip and waits for the global mouse-up. Leaving
			// the box or releasing the mouse hides it and removes that mouse-up handler.
			itemBox.background.Events.MouseDown += ShowToolTipAndWaitForMouseUp;
			itemBox.background.Events.MouseEnter += ShowToolTipAndWaitForMouseUp;
			itemBox.background.Events.MouseExit += HideToolTipAndStopMouseUpExit;

			// An additive white box over the icon, hidden at alpha 0 and raised to 0.05 while the
			// item is hovered or selected.
			highlight.GetSprite().SetAsBox(IconSize, IconSize, Color.white, Color.white);
			highlight.MouseEnabled = false;
			highlight.Additive = true;
			highlight.Alpha = 0f;

			addChild(itemBox);
			addChild(icon);
			addChild(highlight);
			addChild(counter);
		}

		private void HideToolTipAndStopMouseUpExit(Drawable e)
		{
			HideToolTipAndStopMouseUp(emptyVector);
		}

		private void ShowToolTipAndWaitForMouseUp(Drawable e)
		{
			canClick = true;
			noClickTimer.Start(1f, PreventClick);
			ShowToolTip(e);
			MouseUpdater.Instance.MouseUp += HideToolTipAndStopMouseUp;
		}

		private void PreventClick()
		{
			canClick = false;
		}

		private void HideToolTipAndStopMouseUp(Vector2 e)
		{
			HideToolTip(itemBox.background);
			MouseUpdater.Instance.MouseUp -= HideToolTipAndStopMouseUp;
		}

		private void ShowToolTip(Drawable e)
		{
			if (!IsSet) return;
			highlight.Alpha = 0.05f;

			// Only buffs get a tooltip; chests and gems only get the highlight.
			if (currData.Type != InventoryItemData.ItemType.Buff) return;
			toolTipData.BuildFrom(currData.buffDef);
			GameDialogs.Instance.ShowColoredToolTip(toolTipData, ScreenX, ScreenY, null, ColoredGameToolTip.Position.Above);
		}

		private void HideToolTip(Drawable e)
		{
			if (!IsSet) return;
			highlight.Alpha = 0f;

			if (currData.Type == InventoryItemData.ItemType.Chest) return;

			GameDialogs.Instance.HideColoredToolTip();
		}

		private void OnClick()
		{
			if (!IsSet) return;
			if (!canClick) return;

			// Buffs without use counts skip the quantity dialog and are used once straight away.
			if (currData.Type == InventoryItemData.ItemType.Buff && currData.buffDef != null && !currData.buffDef.HasUseCounts)
			{
				ItemSelectConfirmed(1);
				return;
			}

			// The selector is placed at the box's centre in global coordinates.
			VectorD pos = LocalToGlobal(new VectorD(itemBox.X + itemBox.Width / 2f, itemBox.Y + itemBox.Height / 2f));
			GameDialogs.Instance.ShowInventoryItemSelectDialog(currData, (int)pos.x, (int)pos.y, ItemSelectConfirmed);
		}

		private void ItemSelectConfirmed(int numToUse)
		{
			if (OnClicked != null)
				OnClicked(currData, numToUse);

			if (currData.Type == InventoryItemData.ItemType.Buff)
			{
				// Buffs flagged WaitForInventoryDecrement keep their count here and are updated
				// through the dialog's BuffInventoryChanged. Other buffs decrement locally: with
				// Amount 3, using 2 leaves 1 and updates the counter, while using 3 clears the
				// tile and reports its BoxID.
				bool WaitForInventoryDecrement = currData.buffDef != null && currData.buffDef.WaitForInventoryDecrement;
				if (!WaitForInventoryDecrement)
				{
					if (currData.Amount - numToUse > 0)
					{
						currData.Amount -= numToUse;
						UpdateCounterText(currData.Amount);
					}
					else
					{
						Clear();

						if (OnDepleted != null)
							OnDepleted(BoxID);
					}
				}
			}
		}

		public void UpdateCounterText(int amt)
		{
			counter.SetText("x" + amt, "Tiamat14", "left", 1f);
		}

		public void Init(CrusadersGameController controller, InventoryItemData data)
		{
			// The tooltip data is created once per tile and reused on later Init calls.
			if (toolTipData == null)
			{
				toolTipData = new ToolTipData(controller);
			}

			currData = data;
			// Icon and counter are added again because Clear removes them.
			addChild(icon);
			addChild(counter);
			itemBox.Enabled = true;
			icon.SetGraphicByID(data.GraphicID, 1);
			UpdateCounterText(data.Amount);
			IsSet = true;

			// Non-buffs always get the Common tint, and buffs take theirs from their rarity value.
			SetBoxColor(((data.Type != InventoryItemData.ItemType.Buff)) ? Rarity.Common : (Rarity)(int)data.buffDef.RarityValue);
			Layout();
		}

		private void SetBoxColor(Rarity rarity = Rarity.Trash)
		{
			itemBox.Tint = colors[(int)rarity];
		}

		public void Clear()
		{
			// Does nothing on an empty tile; otherwise it returns the tile to the same empty state
			// the constructor sets up, with a disabled Trash-tinted box.
			if (IsSet)
			{
				removeChild(icon);
				removeChild(counter);
				itemBox.Enabled = false;
				SetBoxColor();
				IsSet = false;
			}
		}

		private void Layout()
		{
			icon.X = (itemBox.Width - icon.MaxWidth) / 2f;
			icon.Y = (itemBox.Width - icon.MaxWidth) / 2f;
			highlight.X = icon.X;
			highlight.Y = icon.Y;

			// The counter sits in the bottom-right corner with a 4 px and 3 px inset.
			counter.X = itemBox.Width - counter.TextWidth - 4;
			counter.Y = itemBox.Height - counter.TextHeight - 3;
		}

		#region IGamepadElement implementation
		public bool OnGamepadSelectionChanged(bool wasSelected)
		{
			return false;
		}

		public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
		{
            // A pressed button hides the tooltip and a released one shows it again, so it stays
            // out of the way while input is held.
            if (mode == GamepadButtonMode.Down) HideToolTip(this);
            else if (mode == GamepadButtonMode.Up) ConsoleShowToolTip(this);

			if (button == GamepadButton.A && mode == GamepadButtonMode.Down)
			{
				OnClick();
				return true;
			}

			return false;
		}

		public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
		{
            // Holding a stick hides the tooltip while selection moves, and releasing it shows the
            // tooltip for the tile now selected.
            if (mode == GamepadAxisMode.Sustain) HideToolTip(this);
            else if (mode == GamepadAxisMode.Release) ConsoleShowToolTip(this);

            return false;
		}

        private void ConsoleShowToolTip(Drawable e)
        {
			if (!IsSet) return;
			highlight.Alpha = 0.05f;

            if (currData.Type != InventoryItemData.ItemType.Buff) return;

            toolTipData.BuildFrom(currData.buffDef);

            // Unlike the mouse version, this tooltip is anchored at the tile's horizontal centre.
            GameDialogs.Instance.ShowColoredToolTip(toolTipData, (int)(ScreenX + Width / 2f), ScreenY , null, ColoredGameToolTip.Position.Above);
        }
        #endregion
    }
}
