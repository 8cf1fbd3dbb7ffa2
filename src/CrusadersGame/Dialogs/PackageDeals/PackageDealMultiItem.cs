/*
 * Shows a package deal's rewards either as a row of up to six small loot tiles or as a chest icon
 * with an amount. One Init overload fills and attaches the loot tiles and detaches the chest icon.
 * The other attaches the icon and amount and detaches every tile. Layout places both sets, so it
 * works whichever Init was used.
 */
namespace CrusadersGame.Dialogs.PackageDeals
{
	using CrusadersGame.Defs;
	using CrusadersGame.GameUtils;
	using System.Collections.Generic;
	using UnityGameEngine;
	using UnityGameEngine.Display;
	using UnityGameEngine.Utilities;
	public class PackageDealMultiItem : Drawable
	{
		private int heroId;
		private Drawable background = new Drawable("FancyInnerContainerBox");
		/// <summary>
		/// Fixed at six slots; all of them are created and attached in the constructor.
		/// </summary>
		private PackageDealLootBox[] lootIcons = new PackageDealLootBox[6];
		private UniformScaledGraphic goldChestIcon = new UniformScaledGraphic();
		private Drawable goldChestAmount = new Drawable();
		public PackageDealMultiItem()
	{
		this.background.NineRect = Drawable.DefaultNineRect;
		this.goldChestIcon.SetGraphicByID(758, 1);
		for (int i = 0; i < this.lootIcons.Length; i++)
		{
			this.lootIcons[i] = new PackageDealLootBox();
			this.addChild(this.lootIcons[i]);
		}
		this.isGamepadTraversible = true;
	}

	public void Init(int heroId, List<LootDef> loot)
	{
		// Each list entry fills the tile at the same index, without its name.
		for (int i = 0; i < loot.Count; i++)
		{
			this.lootIcons[i].Init(loot[i], false);
			this.addChild(this.lootIcons[i]);
		}
		this.goldChestIcon.RemoveFromParent();
	}

	public void Init(int numberOfChests)
	{
		this.addChild(this.goldChestIcon);
		this.addChild(this.goldChestAmount);
		this.lootIcons.ForEach(delegate(PackageDealLootBox icon)
		{
			icon.RemoveFromParent();
		});
		this.goldChestAmount.SetText("x" + numberOfChests, UIConstants.TiamatFont.Tiamat19, "left", 1f);
	}

	public void Layout(int width, int height)
	{
		this.background.Width = width;
		this.background.Height = height;
		int lootMaxSize = 32;
		int padding = 3;
		int xOffset = 0;
		// Tiles are 32 pixels square, 3 pixels apart and centred vertically; for example, height
		// 40 gives Y 4 and X at 0, 35, 70 and so on.
		int defaultY = (height - lootMaxSize) / 2;
		foreach (PackageDealLootBox loot in this.lootIcons)
		{
			loot.X = xOffset;
			loot.Y = defaultY;
			xOffset += padding + lootMaxSize;
			loot.Layout(lootMaxSize, lootMaxSize, 2);
		}
		this.goldChestIcon.SetHeight(height, 1f, false);
		// The icon and amount are centred together as one group, icon first and then a 3-pixel
		// gap.
		int combinedWidth = (int)(this.goldChestIcon.MaxWidth + (float)padding + this.goldChestAmount.TextWidth);
		this.goldChestIcon.X = (width - combinedWidth) / 2f;
		this.goldChestIcon.CenterVerticallyOn(this.background);
		this.goldChestAmount.X = this.goldChestIcon.X + this.goldChestIcon.Width + padding;
		this.goldChestAmount.CenterVerticallyOn(this.background);
	}
}
}
