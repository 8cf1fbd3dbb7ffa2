/*
 * Panel of gamepad button hints that chooses among three option lists: one while a hero is being
 * dragged, one with no hero selected and one for a selected hero. Init picks the list. UpdateHero
 * first rebuilds the level-up entry at index 2 from the hero's cost, the campaign gold and the
 * bottom bar's mode. SetButtons maps the chosen list onto a reused pool of ConsoleButton objects,
 * and Layout places them in a two-by-two grid. Focus changes and the gamepad wheel flip
 * menuShowing, which disables every button, and then rebuild from the parent panel's current hero
 * and drag state.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GamePad;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	public class HeroControlsPanel : Drawable
	{
		private CrusadersGameController controller;
        private ConsoleHeroPanel parentPanel;
        private Hero hero;
        /// <summary>
        /// True while another gamepad element owner has focus or the wheel is shown.
        /// </summary>
        public bool menuShowing;
        private int embedHeight;
        /// <summary>
        /// The game screen cast to the console screen type. Focus returning to it clears
        /// menuShowing.
        /// </summary>
        private IGamepadElementOwner elementOwner;

        private List<ConsoleButton> buttons = new List<ConsoleButton>();
        private List<ConsoleButtonData> draggingHeroOptions = new List<ConsoleButtonData>();
        private List<ConsoleButtonData> heroOptions = new List<ConsoleButtonData>();
        private List<ConsoleButtonData> noHeroOptions = new List<ConsoleButtonData>();
        /// <summary>
        /// Held at index 2 of heroOptions, the slot that SetButtons pulses and Layout places
        /// bottom-left.
        /// </summary>
        private ConsoleButtonData levelButtonData = new ConsoleButtonData();
        private SimpleTween levelUpPulse = new SimpleTween();

        /// <summary>
        /// Design size; Layout scales every button by width / 740.
        /// </summary>
        private int baseWidth = 740;
        private int baseHeight = 110;

		public HeroControlsPanel(ConsoleHeroPanel parentPanel, CrusadersGameController controller)
		{
			this.parentPanel = parentPanel;
			this.controller = controller;
            string levelText = "Unknown";
            bool hasGold = false;

            // hero is not assigned earlier in the constructor, so this block is skipped. The level
            // button starts as "Unknown" in red until UpdateHero rebuilds it.
            if (hero != null)
            {

                int amount = parentPanel.DisplayHeroBox.LevelUpAmount;
                double cost = hero.FutureLevelCost(amount);
                hasGold = (controller.ActiveCampaignData != null && controller.ActiveCampaignData.Gold >= cost);
                int newLevel = controller.GameScreen.UIController.BottomBar.LevelUpAmount;
                // A bottom-bar LevelUpAmount of -100 makes the label read "to Upg" instead of
                // "+amount".
                levelText = "$Level " + (newLevel == -100 ? "to Upg" : "+" + amount)
                    + " for [DPSBar_Coin]{" + Utils.FormatBigNumber(cost) + "}";
            }

            embedHeight = 52;

            heroOptions.Add(new ConsoleButtonData(GamepadButton.A, "$Move Champion", "Tiamat26", embedHeight));
            heroOptions.Add(new ConsoleButtonData(GamepadButton.Y, "$Pickup Items", "Tiamat26", embedHeight));
            levelButtonData = new ConsoleButtonData(GamepadButton.X, levelText, "Tiamat26", embedHeight, hasGold ? Color.yellow : Color.red);
            heroOptions.Add(levelButtonData);
            heroOptions.Add(new ConsoleButtonData(GamepadButton.DPadUp, "$Change Level Up Amount", "Tiamat26", embedHeight));

            noHeroOptions.Add(new ConsoleButtonData(GamepadButton.LeftTrigger, "$Select Champion", "Tiamat26", embedHeight));
            noHeroOptions.Add(new ConsoleButtonData(GamepadButton.Y, "$Pickup Items", "Tiamat26", embedHeight));

            draggingHeroOptions.Add(new ConsoleButtonData(GamepadButton.A, "$Move Champion", "Tiamat26", embedHeight));
            draggingHeroOptions.Add(new ConsoleButtonData(GamepadButton.B, "$Cancel", "Tiamat26", embedHeight));

            // The explicit cast throws InvalidCastException if GameScreen is not a
            // ConsoleCrusadersGameScreen.
            elementOwner = (ConsoleCrusadersGameScreen)controller.GameScreen;

            GamepadManager.Instance.EventDispatcher.ChangeFocus += ChangeFocusEvent;
			GamepadManager.Instance.EventDispatcher.WheelShown += WheelShownEvent;

            menuShowing = false;
		}

        public void Init(Hero hero, bool currentlyDragging)
        {
            // A drag in progress takes precedence over hero selection.
            if (currentlyDragging)
            {
                SetButtons(draggingHeroOptions);
            }
            else if (hero == null)
            {
                SetButtons(noHeroOptions);
            }
            else
            {
                UpdateHero(hero);
            }
        }

        private void SetButtons(List<ConsoleButtonData> options)
        {
            // Every pooled button is detached first. The first options.Count buttons are
            // reinitialized and reattached, and the pool grows as needed; extra buttons stay
            // detached.
            buttons.ForEach(b => b.RemoveFromParent());
            for(int i =0; i < options.Count; i++)
            {
                if (buttons.Count <= i)
                {
                    buttons.Add(new ConsoleButton());
                }
                buttons[i].Init(options[i]);
                // Every button is disabled while a menu shows.
                buttons[i].Enabled = !menuShowing;
                addChild(buttons[i]);
            }
            // Reference comparison: only the hero list pulses its level button at index 2, and
            // only while it is enabled.
            if (options == heroOptions)
            {
                if (buttons[2].Enabled)
                {
                    buttons[2].StartPulseEmbed(0);
                }
                else
                {
                    buttons[2].StopPulseEmbed();
                }
            }
        }

        public void UpdateHero(Hero hero)
        {
            int amount = parentPanel.DisplayHeroBox.LevelUpAmount;
            bool needsUpgradeSelection = false;
            List<UpgradeDef> defs = hero.GetNextUpgrades();
            // Same due-upgrade test as DisplayHeroBox.CallLevelUp, so the X hint matches what
            // levelling up will do.
            if (defs.Count > 0 && defs[0].RequiredLevel <= hero.Level)
            {
                needsUpgradeSelection = true;
            }
            if (!needsUpgradeSelection)
            {
                double cost = hero.FutureLevelCost(amount);
                bool hasGold = (controller.ActiveCampaignData != null && controller.ActiveCampaignData.Gold >= cost);
                int newLevel = controller.GameScreen.UIController.BottomBar.LevelUpAmount;
                string levelText = "$Level " + (newLevel == -100 ? "to Upg " : "+" + amount)
                    + " for [DPSBar_Coin] {" + Utils.FormatBigNumber(cost) + "}";
                levelButtonData = new ConsoleButtonData(GamepadButton.X, levelText, "Tiamat26", embedHeight, hasGold ? Color.yellow : Color.red);
                if (buttons.Count > 2)
                {
                    buttons[2].Enabled = hasGold;
                }
            }
            else
            {
                levelButtonData = new ConsoleButtonData(GamepadButton.X, "$Choose Specilization", "Tiamat26", embedHeight);
            }
            // Replacing slot 2 lets the new label reach the buttons through SetButtons.
            heroOptions[2] = levelButtonData;
            SetButtons(heroOptions);
        }

		public void Layout(int width, int height)
		{
            float scale = width / (float)baseWidth;
            for (int i = 0; i < buttons.Count; i++)
            {
                buttons[i].ScaleX = buttons[i].ScaleY = scale;

                // Each row is half the height, with its button centered. Example: height 110 and a
                // 40-high button give a 7.5 margin and rows at 7.5 and 62.5. Even indices go in
                // the left column and odd ones at width / 2 + 10 * scale.
                float xMargin = (((height/2.0f) - buttons[i].Height)/2.0f);
                float x;
                if (i % 2 == 0)
                {
                    x = 0;
                }
                else
                {
                    x = width / 2 + 10 * scale;
                }
                float y;
                if (i < 2)
                {
                    y = xMargin;
                }
                else
                {
                    y = height / 2 + xMargin;
                }
                buttons[i].X = x;
                buttons[i].Y = y;
            }
		}

		public void Update(float timeElapsed)
		{

		}

        private void ChangeFocusEvent(IGamepadElementOwner newOwner)
        {
            // Focus returning to the game screen clears menuShowing; focus on any other owner sets
            // it.
            menuShowing = !(elementOwner == newOwner);

            // Buttons are rebuilt only while campaign rules exist.
            if (controller.ActiveCampaignData.CurrentRules != null)
            {
                Init(parentPanel.hero, parentPanel.currentlyDragging);
            }
        }

        private void WheelShownEvent(bool shown)
        {
            menuShowing = shown;
            // Unlike a focus change, this rebuild does not check CurrentRules.
            Init(parentPanel.hero, parentPanel.currentlyDragging);
        }
	}
}
