/*
 * A horizontal, scrolling strip of hero portraits for choosing a hero, with arrow buttons at both
 * ends, or bumper buttons on console. Init loads the heroes into the ScrollWindow as 69x64 items.
 * The window requests and returns display boxes through GetHeroBox and ReturnHeroBox, which use an
 * object pool and keep activeCharacterBoxes matching the boxes handed out. The choice lives in
 * selectedHero: a click or shiftSelectedHero raises OnHeroSelected, and SetSelectedHero refreshes
 * the highlights.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

using UnityGameEngine;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs
{
	public class EquipmentTopCharacterSelect : Drawable
	{
        public Action<CrusadersGame.GameScreen.Hero> OnHeroSelected;

        /// <summary>
        /// Init passes boxWidth as Layout's width.
        /// </summary>
        protected int boxWidth = 876;
		protected int boxHeight = 90;
		protected int buttonPadding = 5;

		DrawableButton leftButton = new DrawableButton("Button_SimpleYellow", string.Empty);
        DrawableButton rightButton = new DrawableButton("Button_SimpleYellow", string.Empty);

        Drawable leftIcon = new Drawable("Icon_ScrollArrow");
        Drawable rightIcon = new Drawable("Icon_ScrollArrow");

        ConsoleButton leftBump = new ConsoleButton();
        ConsoleButton rightBump = new ConsoleButton();

        ScrollWindow<CrusadersGame.GameScreen.Hero> heroWindow = new ScrollWindow<CrusadersGame.GameScreen.Hero>("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray", false);

        protected List<HeroDialog.HeroInfoTopSelectorCharacterBox> activeCharacterBoxes = new List<HeroDialog.HeroInfoTopSelectorCharacterBox>();
        protected ObjectPool<HeroDialog.HeroInfoTopSelectorCharacterBox> characterPool = new ObjectPool<HeroDialog.HeroInfoTopSelectorCharacterBox>();

        /// <summary>
        /// Last known index of the selected hero among the active boxes. shiftSelectedHero falls
        /// back to it when the selected hero has no active box.
        /// </summary>
        int characterSelectedIndex = 0;

        CrusadersGame.GameScreen.Hero selectedHero;


		public EquipmentTopCharacterSelect()
		{
			addChild(heroWindow);
			addChild(leftButton);
			addChild(leftIcon);
			addChild(rightButton);
			addChild(rightIcon);
			// Mirrors the shared arrow sprite so it points right.
			rightIcon.ScaleX = -1f;
            
			leftButton.NineRect = Drawable.DefaultNineRect;
			rightButton.NineRect = Drawable.DefaultNineRect;
			leftButton.OnClick = LeftButtonPressed;
			rightButton.OnClick = RightButtonPressed;
			leftButton.SetHeight(64);
            leftButton.SetWidth(30);

			rightButton.SetHeight(64);
            rightButton.SetWidth(30);

            heroWindow.RemoveScrollBar();
            heroWindow.Horz = true;

            heroWindow.DisplayItemReturn = ReturnHeroBox;
            heroWindow.DisplayItemSource = GetHeroBox;

            leftIcon.MouseEnabled = false;
            rightIcon.MouseEnabled = false;

            // On console the mouse buttons and their icons come off, and bumper buttons sit at the
            // two ends instead.
            if (GameSettings.IsConsole)
            {
                removeChild(leftButton);
                removeChild(leftIcon);
                removeChild(rightButton);
                removeChild(rightIcon);
                leftBump.Init(new ConsoleButtonData(GamepadButton.LeftBump, null));
                rightBump.Init(new ConsoleButtonData(GamepadButton.RightBump, null));
                addChild(leftBump);
                addChild(rightBump);
            }
        }

        public ScrollWindow<CrusadersGame.GameScreen.Hero> HeroWindow
        {
            get
            {
                return heroWindow;
            }
        }

        public void Init(List<CrusadersGame.GameScreen.Hero> heroes, CrusadersGame.GameScreen.Hero selectedHero = null)
        {
            this.selectedHero = selectedHero;
            // Cleared first so a repeated Init replaces the list. Each item is a 64 px box plus
            // padding.
            heroWindow.Clear();

            foreach( CrusadersGame.GameScreen.Hero hero in heroes)
            {
                heroWindow.AddItem(hero, 64 + buttonPadding, 64);
            }

            heroWindow.Enabled = true;
            Layout(boxWidth);
        }

		private void LeftButtonPressed()
		{
            // The pane is horizontal, so "up" scrolls toward the start of the list.
            heroWindow.ScrollPane.ScrollUpOneItem();
		}

		private void RightButtonPressed()
		{
            heroWindow.ScrollPane.ScrollDownOneItem();
        }

        private void HeroClicked(HeroDialog.HeroInfoTopSelectorCharacterBox box)
        {
            // OnHeroSelected fires before selectedHero is updated. Box highlights are not changed
            // here.
            if (OnHeroSelected != null) OnHeroSelected(box.Hero);
            selectedHero = box.Hero;
        }


        public void SetSelectedHero(CrusadersGame.GameScreen.Hero hero)
        {
            selectedHero = hero;
            for(int i = 0; i < activeCharacterBoxes.Count; i++)
            {
                // Only boxes now active are updated. Boxes made later take their highlight from
                // selectedHero in GetHeroBox.
                activeCharacterBoxes[i].Selected = activeCharacterBoxes[i].Hero == hero;
                if(activeCharacterBoxes[i].Hero == hero)
                    characterSelectedIndex = i;
            }
        }


        void ReturnHeroBox(Drawable heroBox)
        {
            // The box leaves the active list before pooling, so the indices used by
            // shiftSelectedHero cover only boxes on display.
            activeCharacterBoxes.Remove(heroBox as HeroDialog.HeroInfoTopSelectorCharacterBox);
            characterPool.ReturnObject(heroBox as HeroDialog.HeroInfoTopSelectorCharacterBox);
        }

        Drawable GetHeroBox(CrusadersGame.GameScreen.Hero hero)
        {
            HeroDialog.HeroInfoTopSelectorCharacterBox box = characterPool.GetNextObject();
            activeCharacterBoxes.Add(box);
            box.Init(hero);
            box.OnClicked = HeroClicked;
            box.Selected = hero == selectedHero;
            return box;
        }


		public void Layout(int width=-1, int height=-1)
		{
            // The window fills the width between the two buttons and their padding. With width 876
            // and 30 px buttons: 876 - 70 = 806. rightButton then sits at 0 + 30 + 5 + 806 + 5 =
            // 846.
            int scrollWidth = width - (int)((leftButton.Width + buttonPadding) * 2);
            heroWindow.Layout(scrollWidth, 64);


            leftButton.X = 0;
            rightButton.X = leftButton.X + leftButton.Width + buttonPadding + scrollWidth + buttonPadding;
            leftButton.Y = 7;
            rightButton.Y = leftButton.Y;

            leftIcon.X = leftButton.X + (leftButton.Width - leftIcon.Width) / 2;
            leftIcon.Y = leftButton.Y + (leftButton.Height - leftIcon.Height) / 2;

            // The icon is mirrored, so its absolute width is used and it is shifted right by the
            // half-sum, which centers it in the button.
            rightIcon.X = rightButton.X + (rightButton.Width + Math.Abs(rightIcon.Width)) / 2;
            rightIcon.Y = rightButton.Y + (rightButton.Height - rightIcon.Height) / 2;


            heroWindow.X = leftButton.X + leftButton.Width + buttonPadding;
            heroWindow.Y = 8;

            if (GameSettings.IsConsole)
            {
                leftBump.X = 0;
                leftBump.Y = heroWindow.Y + (heroWindow.Height - leftBump.Height) / 2;
                rightBump.X = width - rightBump.Width;
                rightBump.Y = leftBump.Y;
                // On console the window is resized to fit between the bumpers, with 8 px on each
                // side.
                scrollWidth = (int)(rightBump.X - (leftBump.X + leftBump.Width) - 16);
                heroWindow.Layout(scrollWidth, 64);
                heroWindow.X = leftBump.X + leftBump.Width + 8;
            }
        }
        public void shiftSelectedHero(int shift)
        {
            int current = activeCharacterBoxes.FindIndex(b => b.Hero == selectedHero);
            if (current >= 0) characterSelectedIndex = current;
            // Wraps around: with 5 boxes, index 4 and shift +1 give (4+1+5)%5 = 0, and index 0
            // with shift -1 gives 4. Needs at least one active box.
            HeroClicked(activeCharacterBoxes[(characterSelectedIndex + shift + activeCharacterBoxes.Count) % activeCharacterBoxes.Count]);
        }

        public void EnableConsoleButtons(bool enable)
        {
            leftBump.Enabled = rightBump.Enabled = enable;
        }
    }
}
