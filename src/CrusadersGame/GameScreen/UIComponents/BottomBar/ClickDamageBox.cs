/*
 * Draws the bottom-bar box for buying click-damage levels: background, icon, title, current level
 * and damage, a progress bar, a level-up button and a familiar slot. Init binds the campaign data
 * and must run before anything calls SetButtonStatesAndLevelUpText, which reads acd.
 * AttachChangeListener subscribes to gold and level-amount events, and each of them ends in
 * SetButtonStatesAndLevelUpText. That method recomputes how many levels can be bought, refreshes
 * the texts and reruns Layout with the size stored by the last Layout call, which is zero until
 * one is made.
 */
using System;
using UnityGameEngine.Display;
using Utils = UnityGameEngine.Utilities.Utils;
using UnityEngine;
using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	public class ClickDamageBox : Drawable
	{
		/// <summary>
		/// Layout divides the given height by BaseHeight to get its scale, so a height of 244 gives
		/// scale 1 and 122 gives 0.5.
		/// </summary>
		public static int BaseHeight = 244;
		public static int BaseWidth = 169;

		protected Familiars.FamiliarSlot familiarSlot;

		private CrusadersGameController controller;
		private ActiveCampaignData acd;

		protected bool eventsAdded = false;
		protected int layoutWidth, layoutHeight;
		protected HeroBoxLevelUpButton levelUpButtonDisplay = new HeroBoxLevelUpButton();

		protected readonly Drawable background = new Drawable("BottomBar_HeroContainerTop"); //Hero Background
		protected readonly Drawable backgroundGlow = new Drawable("Button_Green");
		protected readonly Drawable upgradeBarBG = new Drawable("BottomBar_HeroContainerBottom"); //Upgrade background
		protected readonly Drawable levelUpgradeBar = new Drawable("QuestBar_QuestProgressBar");
		protected readonly DropShadowText lvlText = new DropShadowText(); //Almost always we want shadow text
		protected readonly DropShadowText dmgText = new DropShadowText();
		protected readonly UniformScaledGraphic iconGraphic = new UniformScaledGraphic();
		protected readonly DropShadowText titleText = new DropShadowText();

		protected string heroDPSFont = "Tiamat12";
		protected string levelUpCostFont = "Tiamat14";

		/// <summary>
		/// levelUpAmount is the batch size requested from the bottom bar. maxLevelUpAllowed is what
		/// GetMaxAmountOfLevels returns for that batch at the current gold, and it is what LevelUp
		/// actually buys.
		/// </summary>
		int levelUpAmount = 1;
		int maxLevelUpAllowed = 1;
		/// <summary>
		/// Nothing here changes this value, so the progress bar is drawn at full width.
		/// </summary>
		float upgradeProgressPercent = 1;

		int iconWidth = 170;
		int iconHeight = 160;

		public ClickDamageBox(CrusadersGameController controller)
		{
			this.controller = controller;

			backgroundGlow.MouseEnabled = false;
			backgroundGlow.MouseChildren = false;

			background.LoadFromGraphicName("BottomBar_HeroContainerTop", -1, -1);
			background.NineRect = Drawable.DefaultNineRect;
			backgroundGlow.NineRect = Drawable.DefaultNineRect;

			backgroundGlow.Width = iconWidth;
			backgroundGlow.Height = iconHeight;
			backgroundGlow.gotoAndStop(2);

			addChild(background);

			addChild(levelUpButtonDisplay);
			levelUpButtonDisplay.OnClick = LevelUp;

			heroDPSFont = "Tiamat14";
			// lvlFont is virtual, so a subclass override already applies here, while the
			// constructor is still running.
			titleText.SetText("Click Damage", lvlFont, "left");

			upgradeBarBG.NineRect = Drawable.DefaultNineRect;
			levelUpgradeBar.NineRect = Drawable.DefaultNineRect;

			iconGraphic.SetGraphicByName("Icon_ClickDamage");

			titleText.SetColors(null, new Color(0.2f,0.2f,0.2f,0.7f));
			dmgText.SetColors(null, new Color(0.2f, 0.2f, 0.2f, 0.7f));

			addChild(upgradeBarBG);
			addChild(levelUpgradeBar);
			addChild(lvlText);

			addChild(iconGraphic);
			addChild(titleText);
			addChild(dmgText);

		}

		public DrawableButton LevelUpButton { get { return levelUpButtonDisplay.Button; } }

		protected virtual string lvlFont { get { return "Tiamat12"; } }

		/// <summary>
		/// Buys the count computed on the last refresh, not the requested batch, then refreshes
		/// with the gold left after the purchase so the button shows the next cost.
		/// </summary>
		void LevelUp()
		{
			var levelsToBuy = maxLevelUpAllowed;
			acd.BuyClickLevels(levelsToBuy);
			SetButtonStatesAndLevelUpText(acd.Gold);
		}

		public void FamiliarClick()
		{
			LevelUp();
		}

		public int LevelUpAmount
		{
			get
			{
				return levelUpAmount;
			}
		}

		/// <summary>
		/// The familiar slot is created and registered with FamiliarDisplay only on the first call.
		/// Every call reassigns it as a Seat slot whose callback levels up the click damage.
		/// </summary>
		public virtual void Init(ActiveCampaignData acd, double gold)
		{
			this.acd = acd;

			levelUpButtonDisplay.Init (acd, null);
			SetButtonStatesAndLevelUpText (gold);
			// Passing the bottom bar's current amount syncs the requested batch size at once,
			// before any event arrives.
			HeroLevelAmountEvent (acd, controller.GameScreen.UIController.BottomBar.LevelUpAmount);

			if (familiarSlot == null)
			{
				familiarSlot = new Familiars.FamiliarSlot(controller.GameScreen.UIController.FamiliarDisplay);
				controller.GameScreen.UIController.FamiliarDisplay.AddSlot(familiarSlot);

				addChild(familiarSlot);
			}

			familiarSlot.SetAssignment(FamiliarDef.AssignmentType.Seat, 99, () =>
			{
				FamiliarClick();
			});

			familiarSlot.Dropable = true;
		}

		/// <summary>
		/// The flag keeps the handlers from being added twice, which would run each refresh twice
		/// per event. It is per box, so a later call with a different acd subscribes nothing.
		/// </summary>
		public virtual void AttachChangeListener(ActiveCampaignData acd)
		{
			if (!eventsAdded)
			{
				acd.EventDispatcher.GoldChanged += GoldChangedEvent;
				acd.EventDispatcher.HeroLevelAmount += HeroLevelAmountEvent;
				eventsAdded = true;
			}
		}

		public void HeroLevelAmountEvent(ActiveCampaignData e, int levelAmount)
		{
			// A -1 means the bottom bar's own amount is used. If that amount is LEVEL_TO_UPGRADE,
			// the next line still turns it into 1.
			if (levelAmount == -1) levelAmount = e.GameController.GameScreen.UIController.BottomBar.LevelUpAmount;
			if (levelAmount == BottomBar.LEVEL_TO_UPGRADE) levelAmount = 1;//Clicker level cap
			levelUpAmount = levelAmount;
			SetButtonStatesAndLevelUpText(e.Gold);
		}

		void GoldChangedEvent(ActiveCampaignData e, double amount)
		{
			SetButtonStatesAndLevelUpText(e.Gold);
		}

		protected virtual void SetButtonStatesAndLevelUpText(double gold)
		{
			maxLevelUpAllowed = HeroBoxLevelUpButton.GetMaxAmountOfLevels(levelUpAmount, gold, acd.FutureClickLevelCost);

			levelUpButtonDisplay.SetlevelUpButtonText(maxLevelUpAllowed, gold, layoutHeight / (float)BaseHeight, maxLevelUpAllowed);

			lvlText.SetText("Lvl " + acd.UserData.ClickLevel, lvlFont, "left");

			dmgText.SetText(Utils.FormatBigNumber(Math.Round(acd.ClickDamage)), lvlFont, "left");

			Layout(layoutWidth, layoutHeight);
		}

		public virtual void Layout(int width, int height)
		{
			layoutWidth = width;
			layoutHeight = height;
			// Worked example: height 122 gives scale 0.5, h = 80, w = (int)84.5 = 84, an upgrade
			// bar 14 tall and a cost area 25 tall.
			float scale = height / (float)BaseHeight;

			int h = (int)(160 * scale);
			int w = (int)(BaseWidth * scale); //use base width or width

			int upgradeBarHeight = (int)(28 * scale);
			int costHeight = (int)(50 * scale);

			background.Width = w;
			background.Height = h-1;

			iconGraphic.X = 4;
			iconGraphic.Y = 4;
			iconGraphic.SetSize(w - 8, h - 8);

			// Texts are centered on the width argument, while the background uses the scaled w, so
			// the two can differ.
			dmgText.X = (width - dmgText.TextWidth) / 2;
			titleText.X = (width - titleText.TextWidth) / 2;

			dmgText.Y = h - dmgText.TextHeight * 2.5f;
			titleText.Y = dmgText.Y + dmgText.TextHeight + 2;

			upgradeBarBG.X = 0;
			// Parts stack downward: background, then the upgrade bar, then the level-up button.
			// The familiar slot sits a fixed, unscaled 50 px above the button.
			upgradeBarBG.Y = background.Y + background.Height;
			upgradeBarBG.Width = w;
			upgradeBarBG.Height = upgradeBarHeight;

			// The fill is inset 3 px on each side. With w = 84 and full progress it is 78 wide.
			levelUpgradeBar.Width = (int)((upgradeBarBG.Width - 6) * upgradeProgressPercent);
			levelUpgradeBar.Height = upgradeBarBG.Height - 5;
			levelUpgradeBar.X = upgradeBarBG.X + 3;
			levelUpgradeBar.Y = upgradeBarBG.Y + 1;

			lvlText.X = (background.Width - lvlText.TextWidth) * 0.5f;
			lvlText.Y = levelUpgradeBar.Y + (levelUpgradeBar.Height - lvlText.TextHeight) / 2;

			levelUpButtonDisplay.Layout(maxLevelUpAllowed, layoutWidth, costHeight, scale);
			levelUpButtonDisplay.X = 0;
			levelUpButtonDisplay.Y = upgradeBarBG.Y + upgradeBarBG.Height;

			if (familiarSlot != null)
			{
				familiarSlot.X = levelUpButtonDisplay.X;
				familiarSlot.Y = levelUpButtonDisplay.Y - 50;
			}
		}

	}
}
