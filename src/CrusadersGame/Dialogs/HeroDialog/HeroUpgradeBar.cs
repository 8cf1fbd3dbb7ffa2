/*
 * Shows a hero's display upgrades as a row of reusable upgrade buttons on a fixed background and
 * sends their clicks to the parent info box. A single click shows an upgrade's details. A double
 * click tries to buy the upgrade and then shows its details. UpdateButtonStates refreshes every
 * button against the current gold.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.HeroDialog
{
	public class HeroUpgradeBar : Drawable
	{
		Hero hero;
		CrusadersGameController controller;
		HeroInfoBox parentHeroInfoBox;
		List<HeroUpgradeButtonLarge> heroUpgradeBoxes = new List<HeroUpgradeButtonLarge>();

		Drawable upgradesBG = new Drawable("UIPhone_HeroBench_HeroBackground");

		public HeroUpgradeBar()
		{
			addChild(upgradesBG);
			upgradesBG.NineRect = new Rect(0.45f, 0.45f, 0.5f, 0.5f);
			upgradesBG.Width = 560;
			upgradesBG.Height = 100;
		}

		public void Init(HeroInfoBox parentHeroInfoBox, Hero hero, CrusadersGameController controller)
		{
			this.hero = hero;
			this.parentHeroInfoBox = parentHeroInfoBox;
			this.controller = controller;
			ShowHeroUpgrades();
		}

		public void ShowHeroUpgrades()
		{
			// Buttons stay in heroUpgradeBoxes between calls. All of them are detached here, and
			// only as many as there are display upgrades are attached again.
			foreach (var upgradeBox in heroUpgradeBoxes)
			{
				removeChild(upgradeBox);
			}

			int upgradeBoxCounter = 0;
			foreach (UpgradeDef upgradeDef in hero.GetDisplayUpgrades())
			{
				// A new button is built only when the upgrade count passes the number already
				// built.
				if(heroUpgradeBoxes.Count < upgradeBoxCounter + 1)
				{
					heroUpgradeBoxes.Add(new HeroUpgradeButtonLarge(controller,"UIPhone_Character_SkillContainer"));
				}

				var upgradeBox = heroUpgradeBoxes[upgradeBoxCounter];
				addChild(upgradeBox);

				upgradeBox.Init(hero, upgradeDef);
				upgradeBox.SetPurchaseButtonState(controller.ActiveCampaignData.Gold);

				upgradeBox.OnClick = UpgradeIconPressed;
				upgradeBox.OnDoubleClick = UpgradeIconPressedDouble;
				upgradeBoxCounter++;
			}

			for (int i = 0; i < heroUpgradeBoxes.Count; i++)
			{
				// Buttons are spaced 78 apart, starting 45 from the background's left edge, so the
				// third (i = 2) sits at 201. Each is centred vertically on the background.
				heroUpgradeBoxes[i].X = upgradesBG.X + 45f + 78 * i;
				heroUpgradeBoxes[i].Y = upgradesBG.Y + upgradesBG.Height / 2f;
			}
		}

		void UpgradeIconPressedDouble(UpgradeDef upgradeDef)
		{
			PurchaseUpgrade(upgradeDef);
			parentHeroInfoBox.ShowUpgradeDetails(upgradeDef);
		}

		public void PurchaseUpgrade(UpgradeDef upgradeDef)
		{
			// The hero is looked up again by ID, so the purchase goes to the instance the hero
			// handler holds.
			this.hero = controller.ActiveCampaignData.HeroHandler.GetHeroByID(this.hero.Def.ID);
			if (!upgradeDef.IsPurchased)
			{
				// After a successful purchase the row is rebuilt and the parent is laid out again.
				// A failed purchase changes nothing.
				if(this.hero.PurchaseUpgrade(upgradeDef.ID, controller))
				{
					ShowHeroUpgrades();
					parentHeroInfoBox.Layout();
				}
			}
		}

		void UpgradeIconPressed(UpgradeDef upgradeDef)
		{
			parentHeroInfoBox.ShowUpgradeDetails(upgradeDef);
		}

		public void UpdateButtonStates(ActiveCampaignData acd)
		{
			foreach (var upgradeBox in heroUpgradeBoxes)
			{
				upgradeBox.SetPurchaseButtonState(acd.Gold);
			}
		}
	}
}
