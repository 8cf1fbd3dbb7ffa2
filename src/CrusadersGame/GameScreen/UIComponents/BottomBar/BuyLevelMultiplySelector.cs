/*
 * Buy-amount picker: a selector button labelled with the buy word and the current multiplier,
 * which toggles a column of small x1, x10, x25 and x100 buttons. The small buttons are created
 * once in the constructor and are attached only while shown. They stack above or below the
 * selector, depending on ExpandDirection, with 2-unit gaps. Picking one stores the multiplier,
 * relabels the selector, hides the column and reports the value through OnMultiplierSelected. Init
 * must run before either buy-max confirmation is accepted, because those start MaxHeroLevelBuyer
 * with the stored campaign data or MaxHeroUpgradeBuyer with the stored controller.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;
using UnityGameEngine.GamePad;

using CrusadersGame.User;
using CrusadersGame.Dialogs;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GameScreen.UIComponents.BottomBar;


namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	public class BuyLevelMultiplySelector : Drawable
	{
		public enum ExpandDirection { UP, DOWN };
		const int BUTTON_SPACING = 2;
		private DrawableButton selectorButton;
		private List<DrawableButton> multiplyerButtons = new List<DrawableButton>();
		
		
		/// <summary>
		/// List order sets the stacking order, with the first entry placed nearest the selector.
		/// </summary>
		private  List<int> multipliers = new List<int>() { 1, 10, 25, 100 };
		/// <summary>
		/// Invoked with the chosen value after the column is hidden; it may be left null.
		/// </summary>
		public Action<int> OnMultiplierSelected;
		/// <summary>
		/// Starts at 1 to match the "x1" label set in the constructor.
		/// </summary>
		private int multiplier = 1;
		private bool optionsShowing;
		
		public DrawableButton Button { get { return selectorButton; } }
		public int Multiplier { get { return multiplier; } }
		
		private CrusadersGameController controller;
		private ActiveCampaignData activeCampaignData;
		
		private CrusadersGame.User.MaxHeroLevelBuyer maxLevelBuyer = new CrusadersGame.User.MaxHeroLevelBuyer();
		private CrusadersGame.User.MaxHeroUpgradeBuyer maxUpgradeBuyer = new CrusadersGame.User.MaxHeroUpgradeBuyer();
		private ExpandDirection expandDir;
		
		private bool maxLevelButtonAdded = false;
		private bool maxUpgradesButtonAdded = false;
		
		public BuyLevelMultiplySelector(ExpandDirection expandDir = ExpandDirection.UP) : base() 
		{	
			this.expandDir = expandDir;
			// DOWN selects the downward skin; any other value uses the upward one.
			if(expandDir == ExpandDirection.DOWN)
				selectorButton = new DrawableButton("UIPhone_BuyXLevelsButtonDown", string.Empty);
			else
				selectorButton = new DrawableButton("UIPhone_BuyXLevelsButton", string.Empty);
				
			selectorButton.TextOffsetX = -15;
			selectorButton.TextOffsetY = -3;
			selectorButton.OnClick = ToggleOptions;
			selectorButton.MatchTextSize = false;
			selectorButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("buy_word") + " x1", "Tiamat14", "left", 1f);
			
			foreach(int i in multipliers)
			{
				DrawableButton b = new DrawableButton("UIPhone_BuyXLevelsButtonSmall",string.Empty);
				b.MatchTextSize = false;
				b.SetButtonText("x" + i, "Tiamat14", "left", 1f);
				multiplyerButtons.Add(b);
				SetupButtonClick(b, i);
			}
			
			addChild(selectorButton);
		}

		public void Init(CrusadersGameController controller)
		{
			this.controller = controller;
			this.activeCampaignData = controller.ActiveCampaignData;
		}

		public void InitBuyMaxButtons()
		{
			AddMaxLevelsButton();
			AddMaxUpgradesButton();
		}
		
		public void AddMaxLevelsButton()
		{
		}

		private void ConfirmBuyMaxLevels()
		{
			CrusadersGameDataSet gameDataSet = CrusadersGameDataSet.Instance;
			
			GameDialogs.Instance.ShowPrettyMessageBox(
					gameDataSet.GetTextDefineByKey("max_hero_levels_warning"),
					gameDataSet.GetTextDefineByKey("yes_button"),
					gameDataSet.GetTextDefineByKey("cancel_button"),
					BuyMaxLevels
					);
		}
		
		/// <summary>
		/// Dialog callback that starts the purchase and closes the column only when passed true.
		/// </summary>
		private void BuyMaxLevels(bool doit)
		{
			if(doit)
			{
				maxLevelBuyer.Start(activeCampaignData);
				HideOptions();
			}
		}
		
		
		public void AddMaxUpgradesButton()
		{
		}

		private void ConfirmBuyMaxUpgrades()
		{
			CrusadersGameDataSet gameDataSet = CrusadersGameDataSet.Instance;
			
			GameDialogs.Instance.ShowPrettyMessageBox(
					gameDataSet.GetTextDefineByKey("max_hero_upgrades_warning"),
					gameDataSet.GetTextDefineByKey("yes_button"),
					gameDataSet.GetTextDefineByKey("cancel_button"),
					BuyMaxUpgrades
					);
		}
		
		private void BuyMaxUpgrades(bool doit)
		{
			if(doit)
			{
				maxUpgradeBuyer.Start(controller);
				HideOptions();
			}
		}
		
		public void ToggleOptions()
		{
			if(optionsShowing)
				HideOptions();
			else
				ShowOptions();
		}
		
		public void ShowOptions()
		{
			// Each step moves by the button height plus 2: with 30-high buttons expanding UP, they
			// land at Y−32, Y−64, Y−96 and Y−128.
			int y = (int)selectorButton.Y;
			
			foreach(DrawableButton button in multiplyerButtons)
			{
				
				if(expandDir == ExpandDirection.UP)
					y -= (int)(button.Height + BUTTON_SPACING);
				else if(expandDir == ExpandDirection.DOWN)
					y += (int)(button.Height + BUTTON_SPACING);
				
				button.Y = y;
				addChild(button);
			}
			
			// ToggleOptions reads this flag to alternate between showing and hiding.
			optionsShowing = true;
		}
		
		public void HideOptions()
		{
			foreach(DrawableButton button in multiplyerButtons)
				removeChild(button);
			
			optionsShowing = false;
		}
		
		public void SetupButtonClick(DrawableButton button, int multiplier)
		{
			// Each closure captures its own multiplier parameter, so every button reports its own
			// value.
			button.OnClick = () => {MultiplierSelected(multiplier);};
		}
		
		public void MultiplierSelected(int m)
		{
			multiplier = m;
			selectorButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("buy_word") + " x" + m, "Tiamat14", "left", 1f);
			// The column is hidden before the callback runs, so the handler already sees it
			// closed.
			HideOptions();
			
			if(OnMultiplierSelected != null)
				OnMultiplierSelected(m);
		}
	}
}
