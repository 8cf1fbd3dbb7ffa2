/*
 * A tabbed panel with Bio, Upgrades and Buffs tabs over one shared background. Each Show method
 * first calls Clear to hide and detach every content view, then attaches one view and disables the
 * button of its tab. Init supplies the hero and controller that the Show methods read. Layout
 * stores the content-area size that the formation box is initialized with. Equipment details
 * appear as a tooltip at the background's center. Gamepad scrolling goes to the view of whichever
 * tab reports itself as Selected.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using System.Linq;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.HeroDialog
{
	public class HeroInfoDetailsDisplay : Drawable
	{
		Drawable background = new Drawable("ContainerBox1");

		HeroInfoFormationBuffs formationBuffs = new HeroInfoFormationBuffs();
		ColoredGameToolTip cardToolTip = new ColoredGameToolTip();

		FormationDescriptionBox formationDescriptionBox = new FormationDescriptionBox();

		ToolTipData toolTipData;
		ScrollingTextBox scrollingTextArea = new ScrollingTextBox("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray");
		HeroInfoUpgradeList upgradeList = new HeroInfoUpgradeList();

		Hero hero;
		CrusadersGameController controller;

		int layoutWidth;
		int layoutHeight;

		/// <summary>
		/// Tab order is fixed as 0 Bio, 1 Upgrades, 2 Buffs; the Show methods and ScrollByGamepad
		/// index into it.
		/// </summary>
		private List<DrawableButton> tabs = new List<DrawableButton>();

		
		public HeroInfoDetailsDisplay()
		{
			this.SetGameObjectName("HeroInfoDetailsDisplay");

			background.NineRect = CenterNineRect;
			background.Width = 290;
			background.Height = 400;

			addChild(background);

			DrawableButton bioTab = new DrawableButton("UI_CharacterSheet_Tab", string.Empty);
			bioTab.MatchTextSize = false;
			bioTab.SetButtonText("Bio", "Tiamat14", "left", 1);
			bioTab.OnClick = () =>
			{
				TabSelected(bioTab);
				ShowBio();
			};

			tabs.Add(bioTab);

			DrawableButton upgradeTab = new DrawableButton("UI_CharacterSheet_Tab", string.Empty);
			upgradeTab.MatchTextSize = false;
			upgradeTab.SetButtonText("Upgrades", "Tiamat14", "left", 1);
			
			upgradeTab.OnClick = () =>
			{
				TabSelected(upgradeTab);
                ShowUpgradeList();
			};

			tabs.Add(upgradeTab);

			DrawableButton buffTab = new DrawableButton("UI_CharacterSheet_Tab", string.Empty);
			buffTab.MatchTextSize = false;
			buffTab.SetButtonText("Buffs", "Tiamat14", "left", 1);
			buffTab.OnClick = () =>
			{
				TabSelected(buffTab);
				ShowFormationDetails();
			};

			tabs.Add(buffTab);

			for (int i = 0; i < tabs.Count; i++)
			{
				addChild(tabs[i]);
			}

			scrollingTextArea.ShowScrollBar = true;
		}

		private void TabSelected(DrawableButton tab)
		{
			// The chosen tab is disabled and the rest are enabled, so passing null enables all of
			// them.
			for (int i = 0; i < tabs.Count; i++)
			{
				tabs[i].Enabled = tabs[i] != tab;
			}
		}

		public void Init(Hero hero, CrusadersGameController controller)
		{
			// The tooltip data is created on the first Init only and kept for later heroes.
			if (toolTipData == null)
			{
				toolTipData = new ToolTipData(controller);
			}

			this.hero = hero;
			this.controller = controller;
		}

		public void ShowBio()
		{
			TabSelected(tabs[0]);

			Clear();
			addChild(scrollingTextArea);
			
            string bio = hero.Def.CharacterDetails.Backstory;
			scrollingTextArea.SetText(bio);
			// Each time the bio is shown, it scrolls back to the top.
			scrollingTextArea.ScrollPane.SetScrollPercent(0);
		}

		/// <summary>
		/// Copies the bio and inserts a newline after a period once at least 150 characters have
		/// passed since the last break. lastPeriod equals the current character's index at the
		/// check, so no break is added after a period that ends the text.
		/// </summary>
		private string FormatBioString(string bio)
		{
			string newString = string.Empty;

			int charCount = 0;
			int lastPeriod = 0;
			int lastIndex = bio.Length - 1;
			foreach (char c in bio)
			{
				newString += c;
				charCount += 1;

				if (c == '.')
				{
					if (charCount >= 150 && lastPeriod != lastIndex)
					{
						newString += "\n";
						charCount = 0;
					}
				}
				lastPeriod += 1;
			}

			return newString;
		}

		/// <summary>
		/// Only the content views are hidden and detached; the tabs and background stay.
		/// </summary>
		public void Clear()
		{
			cardToolTip.Hide();
			formationDescriptionBox.Hide();

			removeChild(formationDescriptionBox);
			removeChild(scrollingTextArea);
			removeChild(upgradeList);
		}

		public void ShowFormationDetails()
		{
			Clear();
			addChild(formationDescriptionBox);
			// Sized from the values stored by the last Layout call.
			formationDescriptionBox.Init(hero, controller, layoutWidth, layoutHeight);

			TabSelected(tabs[2]);
		}
		
		public void ShowUpgradeDetails(UpgradeDef upgradeDef)
		{
			Clear();
			
			TabSelected(tabs[1]);
		}

		public void ShowEquipmentDetails(LootDef lootDef)
		{
			Clear();

			// For empty loot, the panel is cleared and all tabs are enabled.
			if (lootDef == null)
			{
				TabSelected(null);
				return;
			}

			toolTipData.BuildFrom(lootDef);

			// The tooltip is moved to the background's center after Show, overriding where Show
			// put it.
			float cx = background.Width / 2;
			float cy = background.Height / 2;

			cardToolTip.Init(toolTipData, null, true);
			cardToolTip.Show(this, -1, -1, ColoredGameToolTip.Position.Above);
			cardToolTip.X = cx;
			cardToolTip.Y = cy;
		
			TabSelected(null);
		}

		public void ShowMessage(string message)
		{
			Clear();
		}

		public void GoldChangedEvent(ActiveCampaignData acd, double goldChange)
		{

		}

		public float Width { get { return background.Width; } }

		public void Layout(int width, int height)
		{
			int backgroundYOffset = 24;
			int tabOffsetX = 3;

            for (int i = 0; i < tabs.Count; i++)
            {
                // Tabs are spaced 97 px apart from x 3, giving x 3, 100 and 197.
                tabs[i].X = tabOffsetX + i * 97;
            }
        
			// The background starts 24 px down to leave room for the tabs. The content area is 10
			// px narrower and 24 px shorter than the given size.
			layoutWidth = width - 10;
			layoutHeight = height - backgroundYOffset;

			background.Y = backgroundYOffset;
			background.Width = width;
			background.Height = height - backgroundYOffset + 10;

			formationDescriptionBox.X = 5;
			formationDescriptionBox.Y = background.Y + 5;
			// Only a formation box that is on screen is rebuilt, so a resize refreshes it.
			if (formationDescriptionBox.Parent != null)
			{
				formationDescriptionBox.Init(hero, controller, layoutWidth, layoutHeight);
			}

			scrollingTextArea.X = 10;
			scrollingTextArea.Y = background.Y + 5;
			scrollingTextArea.Layout(layoutWidth - 5, layoutHeight - 10);
			upgradeList.X = 5;
			upgradeList.Y = background.Y + 5;
			upgradeList.Layout(layoutWidth, layoutHeight);
		}

		public void ShowUpgradeList()
		{
			Clear();

			addChild(upgradeList);

			upgradeList.Init(hero.GetDisplayUpgrades().ToList(), controller, hero);
		}

		public IGamepadElement[] GetAllGamepadElements()
		{
			return tabs.Select(x => (IGamepadElement)x).ToArray();
		}

		public IGamepadElement GetDefaultGamepadElement()
		{
			return tabs[0];
		}
		
		public void ScrollByGamepad(float velocity)
		{
			// Each tab whose Selected flag is set scrolls its own view.
			if (tabs[0].Selected)
			{
				scrollingTextArea.ScrollByGamepad(velocity);
			}
			if (tabs[1].Selected)
			{
				upgradeList.ScrollWindow.ScrollByGamepad(velocity);
			}
			if (tabs[2].Selected)
			{

				formationDescriptionBox.ScrollWindow.ScrollByGamepad(velocity);
			}
		}

		
	}
}
