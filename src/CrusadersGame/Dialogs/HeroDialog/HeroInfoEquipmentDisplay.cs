/*
 * Shows a hero's six equipment slot boxes, which are created once and reused across Init calls.
 * Each box is filled with the hero loot whose SlotID matches its slot number, from 1 to 6.
 * Clicking an icon passes the loot to the details display, which shows it as a tooltip.
 */
using UnityGameEngine.Display;
using CrusadersGame.GameScreen;
using System.Collections.Generic;
using CrusadersGame.Defs;
using UnityGameEngine.GamePad;
using System.Linq;

namespace CrusadersGame.Dialogs.HeroDialog
{
	public class HeroInfoEquipmentDisplay : Drawable
	{
		Hero hero;
		CrusadersGameController controller;
		HeroInfoDetailsDisplay detailsDisplay;

		List<HeroEquipmentBox> heroEquipmentBoxes = new List<HeroEquipmentBox>();

		public HeroInfoEquipmentDisplay()
		{
		}

		public void Init(Hero hero, CrusadersGameController controller, HeroInfoDetailsDisplay detailsDisplay)
		{
			this.hero = hero;
			this.controller = controller;
			this.detailsDisplay = detailsDisplay;

			foreach (HeroEquipmentBox box in heroEquipmentBoxes)
			{
				removeChild(box);
			}

			List<LootDef> modifiableLootDef = hero.Loot;

			int x = 0;
			int y = 0;
			int maxBoxes = 0;
			int maxBoxWidth = 280;

			// Boxes stack down with a 7 px gap, and a new 280 px column would start after every
			// sixth box. With six slots they form one column, with box i at y =
			// i*(EquipBoxHeight+7).
			for (int i = 0; i < 6; i++)
			{
				maxBoxes++;

				if (heroEquipmentBoxes.Count < (i + 1))
				{
					heroEquipmentBoxes.Add(new HeroEquipmentBox(controller, "UI_EquipmentBox", false));
				}

				HeroEquipmentBox herb = heroEquipmentBoxes[i];
				addChild(herb);
				// Each box is reset to empty first, so a slot without loot shows nothing. If
				// several loot items share a slot, the last one wins.
				herb.Init(null, null, false);

				foreach (LootDef lootDef in modifiableLootDef)
				{
					if (lootDef.SlotID == i + 1)
					{
						herb.Init(lootDef, hero, false);
					}
				}
				
				herb.OnIconClick = EquipmentClicked;

				herb.X = x;
				herb.Y = y;

				y += (int)herb.EquipBoxHeight + 7;

				if (maxBoxes == 6)
				{
					maxBoxes = 0;
					y = 0;
					x += maxBoxWidth;
				}	
			}

		}
		
		void EquipmentClicked(LootDef lootDef)
		{
			detailsDisplay.ShowEquipmentDetails(lootDef);
		}


		public IGamepadElement[] GetAllGamepadElements()
		{
			return heroEquipmentBoxes.Select(x => (IGamepadElement)x).ToArray();
		}

		public IGamepadElement GetDefaultGamepadElement()
		{
			return heroEquipmentBoxes[0];
		}
	}
}
