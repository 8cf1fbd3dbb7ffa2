/*
 * Shows the player's inventory in the console menu by building a sorted item list and handing it
 * to an InventoryPanel. The list holds chest counts, red rubies when there are any, and inventory
 * buffs. Init rebuilds this list from user data each time the panel is shown. Layout scales the
 * display from a 1152-wide reference and centres it. Gamepad navigation moves over the display's
 * own elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.Inventory;
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs
{
public class ConsoleModalInventoryPanel : ConsoleModalPanel
{
	private InventoryPanel inventoryDisplay;
	private int BaseWidth = 1152;
	private CrusadersGameController controller;
	private IGamepadElement[] noElements = new IGamepadElement[0];
	
	private int width, height;
			
	public ConsoleModalInventoryPanel()
	{
		inventoryDisplay = new InventoryPanel(null, null);
		addChild(inventoryDisplay);
	}

	public override bool Enterable { get { return true; } }

	public override void Init(CrusadersGameController controller)
	{
		this.controller = controller;
		inventoryDisplay.Init(controller, GetInventoryItems());
	}
	
	private List<InventoryItemData> GetInventoryItems()
	{
		List<InventoryItemData> items = new List<InventoryItemData>();
		UserChestHandler chestHandler = controller.UserData.ChestHandler;
		// Ends up holding the largest chest def ID seen, or 0 when there are no chests. Gems and
		// buffs are ordered just above it.
		int lowestInventoryID = 0;
		
		foreach(KeyValuePair<int, int> chest in chestHandler.NonPackChestCounts)
		{
			ChestTypeDef def = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chest.Key);
			InventoryItemData itemData = new InventoryItemData(InventoryItemData.ItemType.Chest, def, chest.Value);
			
			lowestInventoryID = Math.Max(lowestInventoryID, def.ID);
			
			items.Add(itemData);
		}
		
		// Rubies are read from the UserData singleton, not the controller's user data, and are
		// listed only when the count is positive.
		if(CrusadersGame.User.UserData.Instance.RedRubies > 0)
		{
			// With chest IDs 3 and 7, rubies get order 8 and every buff gets order 9.
			InventoryItemData itemData = new InventoryItemData(InventoryItemData.ItemType.Gem, null, CrusadersGame.User.UserData.Instance.RedRubies, lowestInventoryID + 1);
			items.Add(itemData);
		}
		
		List<BuffDef> buffs = controller.UserData.BuffHandler.BuffsForInventory;
		
		foreach(BuffDef buff in buffs)
		{
			InventoryItemData itemData = new InventoryItemData(InventoryItemData.ItemType.Buff, buff, buff.InventoryAmount, lowestInventoryID + 1 + 1);
			items.Add(itemData);
		}
		
		// List.Sort is not stable, so buffs that share the same order can come out in any order
		// relative to each other.
		items.Sort((InventoryItemData a, InventoryItemData b)=>
		{
			return a.Order.CompareTo(b.Order);
		});
		
		return items;
	}
	
	private void Layout()
	{
		Layout(width, height);
	}

	public override void Layout(int width, int height)
	{
		this.width = width;
		this.height = height;
		float scale = (float)width / (float)BaseWidth;
		// The display first lays itself out at its own size, and is then scaled and centred in the
		// panel.
		inventoryDisplay.Layout();
		
		inventoryDisplay.ScaleX = inventoryDisplay.ScaleY = scale;
		
		inventoryDisplay.X = (width - inventoryDisplay.Width) / 2;
		inventoryDisplay.Y = (height - inventoryDisplay.Height) / 2;
	}

	#region gamepad
	
	public override IGamepadElement[] GetAllGamepadElements()
	{
		// Gamepad selection moves over the inventory display's elements.
		return inventoryDisplay.GetAllGamepadElements();
	}

	public override IGamepadElement GetDefaultGamepadElement()
	{
		return inventoryDisplay.GetDefaultGamepadElement();
	}

	public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
	{
		// Buttons and axes are left to the dialog, which handles B and the bumpers.
		return false;
	}

	public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
	{
		return false;
	}
	
	#endregion
}
}
