/*
 * Shows a hero's equipment as a row of six small slot boxes; box i shows the loot whose SlotID is
 * i + 1, or an empty-slot look. Layout scales the boxes to fit a width and centres the row.
 * Hovering a filled box shows a coloured tooltip above it, and leaving hides it. Hover handlers
 * are attached in the constructor and can be detached and reattached with DisableToolTips and
 * EnableToolTips; a flag keeps them from being added twice.
 */
using System;
using UnityEngine;
using UnityGameEngine.Display;

using CrusadersGame.Defs;
using CrusadersGame.Dialogs;

namespace CrusadersGame.GameScreen.UIComponents
{
	public class HeroEquipmentCompactDisplay : Drawable
	{	
		private const int max_items = 6;
		
		private CrusadersGameController controller;
		private Hero hero;
		
		protected HeroEquipmentCompactDisplayItem[] heroEquipment = new HeroEquipmentCompactDisplayItem[max_items];

		private float scale = 1.0f;
		
		private int width;
		
		private const int itemWidth = 14;
		private const int itemHeight = 14;
		private const int itemSpacing = 3;
		private bool tooltipsEnabled;
	
		private ToolTipData equipmentData;
		
		public HeroEquipmentCompactDisplay() : base()
		{		
			for(int i = 0;i<max_items;i++)
			{
				heroEquipment[i] = new HeroEquipmentCompactDisplayItem();

				heroEquipment[i].MouseEnter += HeroEquipmentMouseOver;
				heroEquipment[i].MouseExit += HeroEquipmentMouseExit;
				heroEquipment[i].NineRect = Drawable.DefaultNineRect;

				addChild(heroEquipment[i]);
			}

			tooltipsEnabled = true;
		}
		
		/// <summary>
		/// A null hero returns early and the boxes keep their previous contents. Find returns the
		/// first loot in a slot; an empty slot passes null, which shows the empty-slot icon.
		/// </summary>
		public void Init(CrusadersGameController controller, Hero hero)
		{
			this.controller = controller;
			this.hero = hero;
		
			if(hero == null)
				return;
									
			for(int i =0;i < heroEquipment.Length;i++)
			{
				LootDef equipped = hero.Loot.Find(loot => loot.SlotID == i + 1);
					
				heroEquipment[i].Init(equipped);
			}
		}

		public int CurrentWidth { get { return width; } }
		public int CurrentHeight { get { return (int)(itemHeight * scale); } }


		/// <summary>
		/// Scale is (width - 15) / 84, never below 1, so boxes never shrink under 14 pixels.
		/// Example: width 183 gives scale 2, boxes 28 wide, a row of 6·28 + 5·3 = 183, and a
		/// starting x of (183 - 168 - 15) / 2 = 0.
		/// </summary>
		public void Layout(float width)
		{
			this.width = (int)width;

			float layoutWidth = width - 15;
			float defWidth = (itemWidth * max_items);
	
			scale = layoutWidth/defWidth;
			scale = Math.Max(1.0f, scale);
			// covert scale into int
			int scaledWidth = (int)(itemWidth * scale);

			// The centring offset is cut to a whole number before use.
			float iconX = ((float)((int)((width - ((float)scaledWidth*(float)max_items) - (float)(itemSpacing*5))/2f)));
		
			for(int i = 0; i<max_items;i++)
			{
				heroEquipment[i].Layout(scaledWidth, scale*itemHeight, scale);
				heroEquipment[i].X = iconX;

				iconX += scaledWidth + itemSpacing;
			}
		}
		
		public void EnableToolTips()
		{
			if(!tooltipsEnabled)
			{
				for(int i = 0; i< max_items; ++i)
				{
					heroEquipment[i].MouseEnter += HeroEquipmentMouseOver;
					heroEquipment[i].MouseExit += HeroEquipmentMouseExit;
				}
				tooltipsEnabled = true;
			}
		}
		
		/// <summary>
		/// Assigning null also removes any other handler added to these delegates elsewhere;
		/// EnableToolTips restores only these two.
		/// </summary>
		public void DisableToolTips()
		{
			if(tooltipsEnabled)
			{
				for(int i = 0; i< max_items; ++i)
				{
					heroEquipment[i].MouseEnter = null;
					heroEquipment[i].MouseExit = null;
				}
				tooltipsEnabled = false;
			}
		}
		
		
		
		
		/// <summary>
		/// ToolTipData is created on first hover because the controller it needs is only set by
		/// Init. The hovered box is found by Equals; empty slots show nothing. The tooltip is
		/// centred on the box, 10 pixels above it.
		/// </summary>
		private void HeroEquipmentMouseOver(Drawable box)
		{
			if(equipmentData == null)
				equipmentData = new ToolTipData(controller);
			
			foreach(HeroEquipmentCompactDisplayItem item in heroEquipment)
				if(item.Equals(box))
				{
					LootDef def = item.Loot;
					if(def == null)
						return;
			
					equipmentData.BuildFrom(def);
					GameDialogs.Instance.ShowColoredToolTip(equipmentData, item.ScreenX + (item.BGWidth/2), item.ScreenY - 10, null, ColoredGameToolTip.Position.Above);
				}
		}

		private void HeroEquipmentMouseExit(Drawable e)
		{
			GameDialogs.Instance.HideColoredToolTip();
		}
	}
}
