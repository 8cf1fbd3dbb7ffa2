/*
 * Shows a horizontal strip of hero boxes between two scroll controls and reports which hero the
 * player picks. Init stores the hero list and the selected hero, fills the scroll window and lays
 * everything out at the base size. The scroll window asks GetHeroBox for a pooled box when a hero
 * needs one and hands it back through ReturnHeroBox. Clicking a box and calling ShiftSelectedHero
 * both end in OnHeroSelected, but the highlighted hero only changes on the next Init.
 */
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using System.Collections.Generic;
using System;

namespace CrusadersGame.Dialogs.ChampionDialog
{
	public class ChampionInfoChampionSelectPanel : Drawable
	{
		public Action<Hero> OnHeroSelected;
		Hero selectedHero;

		public const int BaseWidth = 1180;
		public const int BaseHeight = 85;

		int paddingX;

		protected Drawable background = new Drawable("BGStandard");
		DrawableButton leftButton = new DrawableButton("Button_SimpleYellow", string.Empty);
		DrawableButton rightButton = new DrawableButton("Button_SimpleYellow", string.Empty);
        Drawable leftIcon = new Drawable("Icon_ScrollArrow");
		Drawable rightIcon = new Drawable("Icon_ScrollArrow");
		ConsoleButton leftHeroButton = new ConsoleButton();
		ConsoleButton rightHeroButton = new ConsoleButton();

		ScrollWindow<Hero, ChampionInfoSelectBox> scrollWindow = new ScrollWindow<Hero, ChampionInfoSelectBox>("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray", false, 2);
		List<Hero> heroes = new List<Hero>();

		int buttonPadding = 5;

		/// <summary>
		/// Boxes taken from the pool are also listed in activeCharacterBoxes until the scroll
		/// window returns them.
		/// </summary>
		protected ObjectPool<ChampionInfoSelectBox> characterPool = new ObjectPool<ChampionInfoSelectBox>();
		protected List<ChampionInfoSelectBox> activeCharacterBoxes = new List<ChampionInfoSelectBox>();

		public ChampionInfoChampionSelectPanel()
		{
			addChild(background);
			background.NineRect = Drawable.CenterNineRect;

			addChild(leftButton);
            addChild(leftIcon);
            addChild(rightButton);
            addChild(rightIcon);

            addChild(scrollWindow);

			// A scale of -1 mirrors the shared arrow graphic so the right icon points the other
			// way, and Layout takes the absolute value of its width.
			rightIcon.ScaleX = -1;

			leftButton.NineRect = Drawable.DefaultNineRect;
			rightButton.NineRect = Drawable.DefaultNineRect;

			leftButton.OnClick = LeftButtonClicked;
			rightButton.OnClick = RightButtonClicked;

			leftButton.SetHeight(64);
			leftButton.SetWidth(30);

			rightButton.SetHeight(64);
			rightButton.SetWidth(30);

			scrollWindow.RemoveScrollBar();
			scrollWindow.Horz = true;
			scrollWindow.DisplayItemSource = GetHeroBox;
			scrollWindow.DisplayItemReturn = ReturnHeroBox;

			leftIcon.MouseEnabled = false;
			rightIcon.MouseEnabled = false;

			// On consoles the arrow buttons and icons are removed again and trigger prompts take
			// their place, and Layout positions those prompts as well.
			if(GameSettings.IsConsole)
			{
				removeChild(leftButton);
				removeChild(leftIcon);
				removeChild(rightButton);
				removeChild(rightIcon);

				leftHeroButton.Init(new ConsoleButtonData(GamepadButton.LeftTrigger));
				rightHeroButton.Init(new ConsoleButtonData(GamepadButton.RightTrigger));
				addChild(leftHeroButton);
				addChild(rightHeroButton);
			}
		}

		public void Init(List<Hero> heroes, Hero selectedHero = null)
		{
			this.selectedHero = selectedHero;

			this.heroes = heroes;

			scrollWindow.Clear();
			foreach (Hero hero in heroes)
			{
				// Each hero gets a slot 69 wide (64 plus the 5 padding) and 64 high.
				scrollWindow.AddItem(hero, 64 + buttonPadding, 64);
			}

			scrollWindow.Enabled = true;

			Layout(BaseWidth, BaseHeight);
		}

		void HeroClicked(Hero hero)
		{
			if (OnHeroSelected != null)
			{
				OnHeroSelected(hero);
			}
		}

		public void ShiftSelectedHero(int i)
		{
			// The target index is clamped to 0 to (heroes - 1). For example, index 3 with i
			// = -1 gives 2. A hero missing from the list has index -1, so +1 lands on index 0. It
			// only notifies; selectedHero changes on the next Init.
			var newIndex = Mathf.Max(0, Mathf.Min(heroes.Count - 1, heroes.IndexOf(selectedHero) + i));

			// Nothing fires when clamping leaves the index unchanged, for example when shifting
			// right from the last hero.
			if (heroes.IndexOf(selectedHero) != newIndex)
			{
				HeroClicked(heroes[newIndex]);
			}
		}

		void LeftButtonClicked()
		{
			scrollWindow.ScrollPane.ScrollUpOneItem();
		}

		void RightButtonClicked()
		{
			scrollWindow.ScrollPane.ScrollDownOneItem();
		}

		void ReturnHeroBox(ChampionInfoSelectBox heroBox)
		{
			activeCharacterBoxes.Remove(heroBox);
			characterPool.ReturnObject(heroBox);
		}

		ChampionInfoSelectBox GetHeroBox(Hero hero)
		{
			var box = characterPool.GetNextObject();
			activeCharacterBoxes.Add(box);

			box.Init(hero);
			box.OnClicked = HeroClicked;
			// The highlight is set when the box is created, from the hero passed to the last Init.
			box.Selected = hero == selectedHero;

			return box;
		}

		public void Layout(int width, int height)
		{
			background.Width = width;
			background.Height = height;

			// At the base height this is (85 - 64) / 2 - 1 = 9.5.
			leftButton.Y = (background.Height - leftButton.Height) * 0.5f - 1;

			// The horizontal padding equals the gap left below the button. With background.Y at 0
			// this is 85 - (9.5 + 64) = 11.5, truncated to 11.
			paddingX = (int)(background.Y + background.Height - (leftButton.Y + leftButton.Height));
			leftButton.X = paddingX;
            leftIcon.X = leftButton.X + (leftButton.Width - leftIcon.Width) / 2f;
            leftIcon.Y = leftButton.Y + (leftButton.Height - leftIcon.Height) / 2f;

            rightButton.X = background.Width - paddingX - rightButton.Width;
            rightButton.Y = leftButton.Y;
            // The mirrored icon extends leftward from its X, so adding half its absolute width to
            // the button's centre keeps it centred.
            rightIcon.X = rightButton.X + (rightButton.Width + Mathf.Abs(rightIcon.Width)) / 2f;
            rightIcon.Y = rightButton.Y + (rightButton.Height - rightIcon.Height) / 2f;

            // At base size this gives 1180 - (30 + 30 + 4 * 11) = 1076, and the window starts at
            // 11 + 30 + 11 = 52.
            int scrollWindowWidth = width - (int)(leftButton.Width + rightButton.Width + 4 * paddingX);

			scrollWindow.Layout(scrollWindowWidth, 64, 1, new Vector2(), true);
			scrollWindow.X = leftButton.X + leftButton.Width + paddingX;
			scrollWindow.Y = leftButton.Y + 2;

			// On consoles the window is laid out a second time, sized and placed against the
			// trigger prompts instead of the removed arrows. Its Y from above is kept.
			if(GameSettings.IsConsole)
			{
				leftHeroButton.X = leftButton.X;
				leftHeroButton.Y = leftButton.Y + (leftButton.Height - leftHeroButton.Height) / 2f;
				rightHeroButton.X = background.Width - paddingX - rightHeroButton.Width;
				rightHeroButton.Y = leftHeroButton.Y;

				scrollWindowWidth = width - (int)(leftHeroButton.Width + rightHeroButton.Width + 4 * paddingX);

				scrollWindow.Layout(scrollWindowWidth, 64, 1, new Vector2(), true);
				scrollWindow.X = leftHeroButton.X + leftHeroButton.Width + paddingX;
			}
		}
	}
}
