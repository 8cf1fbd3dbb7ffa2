/*
 * Builds a horizontal row of tab buttons, one per entry in tabGraphics, where the button at index
 * i stands for the BottomBarTab member with value i. The constructor lays all buttons side by side
 * in a large or a small style, and SetVisibleTabs later shows a chosen subset in a chosen order. A
 * click goes through a per-button closure to SetTab, which disables the selected button, enables
 * the rest and reports the choice through OnTabChanged. The position and lookup helpers expect the
 * same visible-tab list the caller gave SetVisibleTabs.
 */
using System;
using System.Collections.Generic;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.UIComponents
{
	public class BottomBarTabs : Drawable
    {
        public Action<BottomBarTab> OnTabChanged;
        public enum BottomBarTab
        {
            Heros,
            Inventory,
            DailyQuests,
            Achievements,
            Stats,
            Trinkets,
            Chests,
            AchieveStats,
            Abilities,
            ConsoleAttack,
            ConsoleDefault,
        }
		List<string> tabGraphics;
		List<string> largeTabGraphics;
		List<Action> tabCallbacks;
		List<DrawableButton> tabButtons;

        public BottomBarTabs()
        {
            // The order matches the enum's first nine members, because a tab's enum value indexes
            // this list and tabButtons alike.
            tabGraphics = new List<string>
            {
                "UIPhone_TabIcon_Crusaders",
                "UIPhone_TabIcon_Inventory",
                "UIPhone_TabIcon_Quests",
                "UIPhone_TabIcon_Achieves",
                "TabIcon_Stats",
                "UIPhone_TabIcon_Trinket",
                "UIPhone_TabIcon_Inventory",
                "UIPhone_TabIcon_Achieves",
                "UIPhone_TabIcon_Abilities"
            };

            largeTabGraphics = new List<string>
            {
                "TabIcon_Crusaders",
                "TabIcon_Inventory",
                "TabIcon_Quests",
                "TabIcon_Achieves",
                "TabIcon_Stats",
                "TabIcon_Inventory",
                "ChestTabIcon",
                "TabIcon_Achieves",
                "TabIcon_Achieves"
            };

            tabButtons = new List<DrawableButton>();
			for (int i = 0; i < tabGraphics.Count; i++)
			{
				DrawableButton tabButton = null;
				int yOffset = 5;
				// The large style changes both the button graphic and the icon's vertical offset,
				// from 5 to 10.
				if (UISettings.LargeBottomBarTabs)
				{
					tabButton = new DrawableButton("UIPhone_HeroBench_Tab", string.Empty);
					tabButton.MatchTextSize = false;
					yOffset = 10;
				}
				else
				{
					tabButton = new DrawableButton("UI_BrownTabBarTab", string.Empty);
					tabButton.MatchTextSize = false;
				}

				tabButtons.Add(tabButton);

				Drawable tabIcon = null;
				if (UISettings.LargeBottomBarTabs)
				{
					tabIcon = new Drawable(tabGraphics[i]);
					tabIcon.Y = yOffset;
					tabIcon.X = tabButton.Width/2;
				}
				else
				{
					int dim = 40;
					UniformScaledGraphic scaledIcon = new UniformScaledGraphic( dim, dim );
					scaledIcon.SetGraphicByName( tabGraphics[i] );
                    tabIcon = scaledIcon;
                    // The 40x40 icon is shifted back by half its size, so its centre sits at half
                    // the button width and at y = 5 - 20 = -15.
                    tabIcon.Y = yOffset - (dim/2);
                    tabIcon.X = tabButton.Width / 2 - (dim/2);
				}

				// Disable the children to allow clicks on the tabs
				tabIcon.MouseEnabled = false;

				tabButton.addChild(tabIcon);

                addChild(tabButton);
				// Buttons are placed edge to edge by index.
				tabButton.X = tabButton.Width * i;

				AddTabClickClosure(tabButton, i);
			}
		}

        public void SetVisibleTabs(List<BottomBarTab> tabs)
        {
            for (int i = 0; i < tabButtons.Count; i++)
            {
                // Every button is detached first so that only the listed tabs remain.
                if (tabButtons[i].Parent != null)
                {
                    tabButtons[i].Parent.removeChild(tabButtons[i]);
                }
            }

            // Tabs are re-added in list order and packed from x = 0, so [Inventory, Stats] puts
            // Inventory at 0 and Stats at one button width.
            for (int i = 0; i < tabs.Count; i++)
            {
                DrawableButton tab = tabButtons[(int)tabs[i]];
                addChild(tab);
                tab.X = tab.Width * i;
            }
        }

        /// <summary>
        /// Returns the centre x of tab within the given visible list: with width 80 and tab third
        /// in the list, 80*2 + 40 = 200. If tab is not listed, the result is the left edge of the
        /// last listed button, or 0 for an empty list.
        /// </summary>
        public float GetXPositionOfTab(List<BottomBarTab> tabs, BottomBarTab tab)
        {
            float result = 0;

            for (int i = 0; i < tabs.Count; i++)
            {
                DrawableButton tabButton = tabButtons[(int)tabs[i]];
                result = tabButton.Width * i;
                if (tabs[i] == tab)
                {
                    result += tabButton.Width / 2;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the button only if tab appears in the given list, otherwise null.
        /// </summary>
        public DrawableButton GetTab(List<BottomBarTab> tabs, BottomBarTab tab)
        {
            for (int i = 0; i < tabs.Count; i++)
            {
                DrawableButton tabButton = tabButtons[(int)tabs[i]];
                if (tabs[i] == tab)
                {
                    return tabButton;
                }
            }

            return null;
        }

        public float GetTabButtonWidth()
        {
            // Uses the first button's width; every button built in one style shares its graphic.
            return tabButtons[0].Width;
        }

		/// <summary>
		/// A separate method gives each closure its own tab and tabIndex; capturing the
		/// constructor's loop variable directly would leave every closure holding its final value.
		/// </summary>
		public void AddTabClickClosure(DrawableButton tab, int tabIndex)
		{
			tab.OnClick = () =>
			{
				TabClicked(tab, tabIndex);
			};
		}

		public void TabClicked(DrawableButton tab, int tabIndex)
		{
			SetTab((BottomBarTab)tabIndex);
		}

		public void EnableAllTabs()
		{
			for (int i = 0; i < tabButtons.Count; i++)
			{
				tabButtons[i].Enabled = true;
			}
		}

        public void SetTab(BottomBarTab tab)
        {
            // The enum value indexes tabButtons directly, so it must be below the number of
            // buttons built.
            DrawableButton tabButton = tabButtons[(int)tab];

            for (int i = 0; i < tabButtons.Count; i++)
            {
                // Only the selected button is disabled; all the others are re-enabled.
                tabButtons[i].Enabled = (tabButton != tabButtons[i]);
            }

            if (OnTabChanged != null)
            {
                OnTabChanged(tab);
            }
        }
    }
}
