/*
 * A level-up control for one hero: a dark backing with the hero's level on the left and a green
 * button showing the cost of one or several levels. Init binds a hero and a controller.
 * SetLevelUpAmount and UpdateButton read the campaign gold, count the affordable levels through
 * MaxPurchasableLevels and pass that count to SetlevelUpButtonText. That method sets the labels,
 * the enabled state and the lock icon, and Layout then places everything. Clicking the enabled
 * button raises OnLevelUpClicked.
 */
using System;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs.HeroDialog
{
	public class LevelUpButton : Drawable
	{
		public Action OnLevelUpClicked;

		Hero hero;
		CrusadersGameController controller;

		Drawable background = new Drawable("circle_14");
		Drawable levelUpText = new Drawable();
		Drawable levelUpCostText = new Drawable();
		Drawable levelUpTextShadow = new Drawable();
		Drawable levelUpCostTextShadow = new Drawable();
		Drawable levelUpCoin = new Drawable("UIPhone_HeroBench_GoldIcon");
		DrawableButton levelUpButton = new DrawableButton("Button_Green", string.Empty);
		protected Drawable locked = new Drawable("UI_Missions_RewardLock");

		Drawable levelText = new Drawable();

		string levelUpFont = "Tiamat18";
		string levelUpCostFont = "Tiamat26";
		int levelUpAmount = 1;

		int boxHeight = 59;
		int boxWidth = 230;

		int buttonHeight = 55;
		int buttonWidth = 160;

		public LevelUpButton()
		{
			background.NineRect = Drawable.CenterNineRect;
			background.Tint = Color.black;
			background.Alpha = 0.5f;

			background.Width = boxWidth;
			background.Height = boxHeight;

			addChild(background);

			addChild(levelUpButton);

			levelUpButton.NineRect = Drawable.CenterNineRect;
			levelUpButton.SetWidth(buttonWidth);
			levelUpButton.SetHeight(buttonHeight);

			levelUpButton.OnClick += LevelUpClicked;

			// Shadows are added before the texts so the texts draw over them.
			levelUpButton.addChild(levelUpTextShadow);
			levelUpButton.addChild(levelUpCostTextShadow);

			levelUpButton.addChild(levelUpText);
			levelUpButton.addChild(levelUpCostText);
			levelUpButton.addChild(levelUpCoin);
			levelUpCoin.MouseEnabled = false;

			locked.ScaleX = locked.ScaleY = 1.5f;

			levelUpTextShadow.Tint = new Color(0.24705882f, 0.6f, 0.11764706f);
			levelUpCostTextShadow.Tint = new Color(0.49411765f, 0.20392157f, 0.003921569f);

			levelText.TextAreaWidth = boxWidth - buttonWidth;
			// A sample text is set so TextHeight can be measured, which centres the level label
			// vertically in the 59-high box.
			levelText.SetText("999", "Tiamat26", "center");
			levelText.Y = (boxHeight - levelText.TextHeight) / 2;
			addChild(levelText);
			Layout();
		}

		public void Init(Hero hero, CrusadersGameController controller)
		{
			this.hero = hero;
			this.controller = controller;

			Layout();
		}

		void LevelUpClicked()
		{
			if (OnLevelUpClicked != null)
			{
				OnLevelUpClicked();
			}
		}

		public bool Enabled
		{
			get { return levelUpButton.Enabled; }
			set { levelUpButton.Enabled = value; }
		}

		/// <summary>
		/// The label and the enabled check both use the cost of levelAmount levels.
		/// </summary>
		void SetlevelUpButtonText(int levelAmount, double gold)
		{
			if (hero == null)
				return;

			var futureCost = hero.FutureLevelCost(levelAmount);

			string levelUpTextString = "Lvl";

			string levelUpCostTextString = string.Empty;
			Color levelUpCostTintColor = Color.white;

			bool showLevelUpCoin = false;

			// For several levels the label reads "x" followed by the count, with the summed future
			// cost in white.
			if (levelAmount > 1)
			{
				showLevelUpCoin = !double.IsPositiveInfinity(futureCost);
				levelUpTextString = "x" + levelAmount;
				levelUpCostTextString = FormatLevelCost(futureCost);
			}
			else
			{
				// For a single level the label shows "Recruit" for a hero at level 0 and "Lvl"
				// otherwise, with that one level's cost in yellow.
				levelUpTextString = hero.Level == 0 ? "Recruit" : "Lvl";
				var levelCost = hero.LevelCost;
				levelUpCostTextString = FormatLevelCost(levelCost);
				levelUpCostTintColor = Color.yellow;
				// An infinite cost means no further level. FormatLevelCost then returns the
				// max-level text and the coin is hidden.
				showLevelUpCoin = !double.IsPositiveInfinity(levelCost);
			}

			bool unlockedPtBonus = controller.ActiveCampaignData.HeroHandler.CanPurchaseHero(hero.Def.ID);
			// The button needs both enough gold for the future cost and a passing CanPurchaseHero
			// check. When that check fails, the lock icon is shown as well.
			levelUpButton.Enabled = gold >= futureCost && unlockedPtBonus;

			removeChild(locked);
			if (!unlockedPtBonus)
				addChild(locked);

			levelUpText.SetText(levelUpTextString, levelUpFont, "left");
			levelUpCostText.SetText(levelUpCostTextString, levelUpCostFont, "left");
			levelUpCostText.SetTint(levelUpCostTintColor);

			levelUpTextShadow.SetText(levelUpText.GetText(), levelUpFont, "left");
			levelUpCostTextShadow.SetText(levelUpCostText.GetText(), levelUpCostFont, "left");

			// The coin is removed and re-added only when a finite cost is shown. Layout checks for
			// it when centring the cost text.
			levelUpButton.removeChild(levelUpCoin);
			if (showLevelUpCoin)
			{
				levelUpButton.addChild(levelUpCoin);
			}

			levelText.SetText(hero.Level + string.Empty, "Tiamat26", "center");

			Layout();
		}

		public static string FormatLevelCost(double levelCost)
		{
			if (double.IsPositiveInfinity(levelCost))
			{
				return CrusadersGameDataSet.Instance.GetTextDefineByKey("talent_dialog_talent_max_level");
			}
			return Utils.FormatBigNumber(levelCost);
		}

		/// <summary>
		/// Adds the cost of each level from the current one until the total passes the gold or
		/// levelUpAmount levels are summed. With gold 100, levelUpAmount 3 and costs 40, 50, 60,
		/// the totals run 40, 90, 150 and the result is 2. Because levelIndex starts at 0, an
		/// unaffordable first level still gives 1, and a null hero gives 0.
		/// </summary>
		public int MaxPurchasableLevels(double gold)
		{
			if (hero == null)
				return 0;

			int levelIndex = 0;

			double totalCost = 0.0;
			for (int i = 0; i < levelUpAmount; i++)
			{
				totalCost += hero.GetCostOfLevelUpAtLevel(hero.Level + i);
				if (totalCost > gold)
				{
					break;
				}
				levelIndex = i;
			}
			return levelIndex + 1;
		}

		public void SetLevelUpAmount(int levelAmount)
		{
			if (controller == null)
				return;

			levelUpAmount = levelAmount;

			double gold = controller.ActiveCampaignData.Gold;

			// The count is capped at the requested amount and is never below 1, so the label shows
			// at least one level's cost even without enough gold.
			int maxLevels = Math.Min(MaxPurchasableLevels(gold), levelAmount);
			if (maxLevels == 0)
				maxLevels = 1;

			SetlevelUpButtonText(maxLevels, gold);
		}

		public void UpdateButton()
		{
			if(controller == null)
				return;

			// With a hero bound, MaxPurchasableLevels returns at least 1, so this test only skips
			// when no hero is set.
			if (MaxPurchasableLevels(controller.ActiveCampaignData.Gold) > 0)
			{
				SetlevelUpButtonText(MaxPurchasableLevels(controller.ActiveCampaignData.Gold), controller.ActiveCampaignData.Gold);
			}
		}

		public void Layout()
		{
			// The button sits at 230 - 160 - 2 = 68, leaving the left 70 for the level label.
			levelUpButton.X = (boxWidth - buttonWidth) - 2;
			levelUpButton.Y = 2;

			float coinWidth = levelUpCoin.Width;
			float coinPadding = 5;

			if (!levelUpButton.contains(levelUpCoin))
			{
				coinWidth = 0;
				coinPadding = 0;
			}

			levelUpText.X = (levelUpButton.Width - levelUpText.TextWidth) * 0.5f;
			levelUpText.Y = 1;

			// When the coin is present, the cost text, a 5 gap and the coin are centred together
			// in the 160-wide button. Without the coin, only the text is centred.
			levelUpCostText.X = (buttonWidth - levelUpCostText.TextWidth - coinWidth - coinPadding) * 0.5f;
			levelUpCostText.Y = buttonHeight - 32;

			levelUpCoin.Y = levelUpCostText.Y + (levelUpCostText.TextHeight * 0.5f);
			levelUpCoin.X = levelUpCostText.X + levelUpCostText.TextWidth + 5 + (levelUpCoin.Width * 0.5f);

			// Each shadow sits 2 right and 2 down from its text.
			levelUpCostTextShadow.X = levelUpCostText.X + 2;
			levelUpCostTextShadow.Y = levelUpCostText.Y + 2;

			levelUpTextShadow.X = levelUpText.X + 2;
			levelUpTextShadow.Y = levelUpText.Y + 2;

			// The lock icon, scaled 1.5, is centred on the button.
			locked.X = levelUpButton.X + (buttonWidth - locked.Width) / 2;
			locked.Y = levelUpButton.Y + (buttonHeight - locked.Height) / 2;
		}
	}
}
