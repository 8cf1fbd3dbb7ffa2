/*
 * Shows a collection browser for the owned heroes, with a top selector strip and a scrolling list
 * of hero equipment kept in step in both directions. Picking a hero in the selector calls
 * ShowHero, which scrolls the list to it, and scrolling the list calls HeroScrolledTo, which
 * updates the selector. Show must run first, since it builds the hero query and initializes both
 * widgets; it also sets the static IsOpen flag that Hide clears. On console builds the chains,
 * flairs and close button are dropped. Gamepad input then drives selection and scrolling, and each
 * move is mirrored onto the selector's scroll position.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Dialogs;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs
{
	public class EquipmentCollectionDialog : Dialog
	{
		/// <summary>
		/// Static, so it is shared by every instance; it is true from Show until Hide.
		/// </summary>
		public static bool IsOpen = false;
		// Children
		private Drawable collectionsTextBG = new Drawable("BGStandard");
		private Drawable title = new Drawable();

		private Drawable heroSelectBG = new Drawable("BGStandard");
		private DrawableButton closeButton = new DrawableButton("UI_CloseButton");
		private EquipmentTopCharacterSelect heroSelector = new EquipmentTopCharacterSelect();

		private Drawable characterScrollBG = new Drawable("BGStandard");
		private EquipmentCollectionScroll scroller = new EquipmentCollectionScroll();
		private Drawable scrollBarLine = new Drawable();
		private Color lineColor = new Color(0.8509804f, 0.8862745f, 0.9098039f);
		/// <summary>
		/// Three small vertical chains join the selector panel to the scroll panel, placed at left,
		/// center and right in Layout.
		/// </summary>
		private Drawable[] connectorChains = new Drawable[3];

		private Drawable topLeftChain = new Drawable("UI_BorderChain_TopLeft");
		private Drawable topRightChain = new Drawable("UI_BorderChain_TopRight");
		private Drawable bottomLeftChain = new Drawable("UI_BorderChain_BottomLeft");
		private Drawable bottomRightChain = new Drawable("UI_BorderChain_BottomRight");

		private Drawable topRightFlair = new Drawable("BorderFlair_1");
		private Drawable topLeftFlair = new Drawable("BorderFlair_1");
		private Drawable bottomRightFlair = new Drawable("BorderFlair_2");
		private Drawable bottomLeftFlair = new Drawable("BorderFlair_2");

		// Non-Children
		private CrusadersGameController controller;
		/// <summary>
		/// A deferred LINQ query built in Show; each enumeration re-reads the campaign's hero list,
		/// filtered to owned heroes and ordered by seat.
		/// </summary>
		private IEnumerable<Hero> heroes;

		public EquipmentCollectionDialog(Drawable parentClip) : base(parentClip)
		{
			for (int i = 0; i < connectorChains.Length; i++)
			{
				connectorChains[i] = new Drawable("Chain_SmallVertical");
				addChild(connectorChains[i]);
			}

			addChild(topLeftChain);
			addChild(topRightChain);
			addChild(bottomLeftChain);
			addChild(bottomRightChain);

			addChild(characterScrollBG);
			addChild(bottomLeftFlair);
			addChild(bottomRightFlair);
			addChild(scroller);
			addChild(scrollBarLine);

			addChild(heroSelectBG);
			addChild(heroSelector);
			addChild(topLeftFlair);
			addChild(topRightFlair);
			addChild(closeButton);
			addChild(collectionsTextBG);
			addChild(title);

			// Negative horizontal scale mirrors the flair art so the right corners match the left
			// ones.
			topRightFlair.ScaleX = -1;
			bottomRightFlair.ScaleX = -1;

			collectionsTextBG.NineRect = Drawable.DefaultNineRect;
			heroSelectBG.NineRect = Drawable.DefaultNineRect;
			characterScrollBG.NineRect = Drawable.DefaultNineRect;

			title.SetText("Collections", "Tiamat26");

			heroSelector.OnHeroSelected = ShowHero;
			closeButton.OnClick += delegate
			{
				Hide();
			};
			scroller.HeroScrolledTo = HeroScrolledTo;
			ClickBackgroundToClose = true;

			if (GameSettings.IsConsole)
			{
				removeChild(topLeftChain);
				removeChild(topRightChain);
				removeChild(bottomLeftChain);
				removeChild(bottomRightChain);
				removeChild(topLeftFlair);
				removeChild(topRightFlair);
				removeChild(bottomLeftFlair);
				removeChild(bottomRightFlair);
				// Importantly removing all of the connector chains but adding the bottomContext menu
				foreach (Drawable connectorChain in connectorChains)
				{
					removeChild(connectorChain);
				}
				removeChild(closeButton);
				// An empty menu is still installed, so the bottomContextMenu child exists for
				// Layout to position.
				ConsoleButtonData[] bottomMenu = new ConsoleButtonData[]
					{
					};
				SetBottomContextMenu(bottomMenu, true);
				addChild(bottomContextMenu);
			}
		}

		public void Show(CrusadersGameController controller)
		{
			this.controller = controller;
			heroes = controller.ActiveCampaignData.HeroHandler.Heroes;
			heroes = heroes.Where((Hero h) => h.Owned);
			heroes = heroes.OrderBy((Hero h) => h.Def.SeatID);

			// Requires at least one owned hero, since LINQ's First throws on an empty sequence;
			// the lowest seat is selected first.
			heroSelector.Init(heroes.ToList(), heroes.First());
			// The list gets hero definitions, and ViewHeroSheet is its callback for opening a
			// hero.
			scroller.Init(controller, heroes.Select((Hero h) => h.Def).ToList(), ViewHeroSheet);
			ShowHero(heroes.First());
			Layout(950, 600);
			IsOpen = true;
			base.ShowDialog();
		}

		private void ViewHeroSheet(HeroDef hero)
		{
			// A null definition is ignored and leaves the dialog open.
			if (hero == null)
			{
				return;
			}
			// Closes this dialog first, then opens the hero's info panel at screen center, looking
			// up the live Hero by the definition's ID.
			Hide();
			GameDialogs.Instance.ShowHeroInfoPanelDialog(controller.ActiveCampaignData.HeroHandler.GetHeroByID(hero.ID), controller, GameSettings.ScreenWidth / 2, GameSettings.ScreenHeight / 2);
		}

		public override void Hide(bool instant = false)
		{
			IsOpen = false;
			base.Hide(instant);
			// Scroller listeners are removed on every hide, including instant ones.
			scroller.RemoveListeners();
		}

		private void HeroScrolledTo(HeroDef heroDef)
		{
			// Matches by definition reference; if no owned hero matches, null is passed to the
			// selector.
			Hero hero = heroes.Where((Hero h) => h.Def == heroDef).FirstOrDefault();
			heroSelector.SetSelectedHero(hero);
		}

		private void ShowHero(Hero hero)
		{
			heroSelector.SetSelectedHero(hero);
			scroller.ScrollToHero(hero.Def);
		}

		public void Layout(int width, int height)
		{
			DialogWidth = width;
			DialogHeight = height;
			collectionsTextBG.Width = 300;
			collectionsTextBG.Height = 60;
			// With width 950 the 300-wide title box starts at X 325. The selector panel starts
			// halfway down it, at Y 30, and grows by that same 30, so the part below the title is
			// selector height plus 20.
			collectionsTextBG.X = (width - collectionsTextBG.Width) / 2f;
			collectionsTextBG.Y = 0;

			title.X = collectionsTextBG.X + (collectionsTextBG.Width - title.TextWidth) / 2f;
			title.Y = collectionsTextBG.Y + (collectionsTextBG.Height - title.TextHeight) / 2f;
			heroSelectBG.Y = collectionsTextBG.Y + collectionsTextBG.Height / 2f;
			heroSelectBG.Width = width;
			heroSelectBG.Height = heroSelector.Height + 20 + (collectionsTextBG.Height / 2f);

			closeButton.X = width - closeButton.Width - 3;
			closeButton.Y = heroSelectBG.Y + 3;

			heroSelector.X = heroSelectBG.X + (width - heroSelector.Width) / 2f;
			heroSelector.Y = heroSelectBG.Y + (heroSelectBG.Height - heroSelector.Height) / 2f;

			// The scroll panel starts 10 below the selector panel and fills the rest of the
			// height.
			characterScrollBG.Y = heroSelectBG.Y + heroSelectBG.Height + 10;
			characterScrollBG.Height = height - characterScrollBG.Y;
			characterScrollBG.Width = width;

			float scrollBarSpacing = 16;
			// Centers one item column in the panel width less the 16-pixel scroll bar gap. The
			// scroller then stretches from there to 4 pixels short of the right edge, and the bar
			// line sits at the left of that gap.
			float scrollerX = characterScrollBG.X + (characterScrollBG.Width - scrollBarSpacing - EquipmentCollectionItem.ItemWidth) / 2f;
			scroller.Layout((int)(characterScrollBG.X + characterScrollBG.Width - scrollerX - 4), (int)characterScrollBG.Height - 9);
			scroller.X = scrollerX;
			scroller.Y = characterScrollBG.Y + 4;
			scrollBarLine.X = characterScrollBG.X + characterScrollBG.Width - 4f - scrollBarSpacing;
			scrollBarLine.Y = scroller.Y;
			scrollBarLine.GetSprite().SetAsBox(1, (int)characterScrollBG.Height - 10, lineColor, lineColor);

			topLeftChain.X = collectionsTextBG.X - topLeftChain.Width + 5;
			topLeftChain.Y = collectionsTextBG.Y + 3;
			topRightChain.X = collectionsTextBG.X + collectionsTextBG.Width - 5;
			topRightChain.Y = topLeftChain.Y;

			bottomLeftChain.X = characterScrollBG.X + 20;
			bottomLeftChain.Y = characterScrollBG.Y + characterScrollBG.Height - 5;
			bottomRightChain.X = characterScrollBG.X + characterScrollBG.Width - bottomRightChain.Width - 20;
			bottomRightChain.Y = bottomLeftChain.Y - 10;

			connectorChains[0].X = 10;
			connectorChains[0].Y = heroSelectBG.Y + heroSelectBG.Height - 5;

			connectorChains[1].X = heroSelectBG.X + (heroSelectBG.Width - connectorChains[1].Width) / 2f;
			connectorChains[1].Y = connectorChains[0].Y;

			connectorChains[2].X = heroSelectBG.X + heroSelectBG.Width - connectorChains[2].Width - 5;
			connectorChains[2].Y = connectorChains[0].Y;

			topLeftFlair.X = heroSelectBG.X - 9;
			topLeftFlair.Y = heroSelectBG.Y - 9;

			topRightFlair.X = heroSelectBG.X + heroSelectBG.Width + 9;
			topRightFlair.Y = topLeftFlair.Y;

			bottomLeftFlair.X = topLeftFlair.X;
			bottomLeftFlair.Y = characterScrollBG.Y + characterScrollBG.Height - 31;

			bottomRightFlair.X = topRightFlair.X;
			bottomRightFlair.Y = bottomLeftFlair.Y;
			if (GameSettings.IsConsole)
			{
				// The context menu goes directly below the scroll panel, at Y equal to the dialog
				// height, so it sits outside the height set above.
				bottomContextMenu.Layout(DialogWidth, 60);
				bottomContextMenu.X = characterScrollBG.X;
				bottomContextMenu.Y = characterScrollBG.Y + characterScrollBG.Height;
			}
		}

		/// <summary>
		/// Only the scroll list's elements are offered for gamepad navigation.
		/// </summary>
		public override IGamepadElement[] GetAllGamepadElements()
		{
			return scroller.GetAllGamepadElements();
		}

		public override IGamepadElement GetDefaultGamepadElement()
		{
			return scroller.GetDefaultGamepadElement();
		}

		public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
		{
			switch (button)
			{
				// Bumpers jump three selection steps: LeftBump sends (0, 1) and RightBump (0, -1),
				// the same vectors the right-stick handler uses for Up and Down. They return true
				// in every mode, so the base never sees them.
				case (GamepadButton.LeftBump):
				case (GamepadButton.RightBump):
					if (mode == GamepadButtonMode.Down)
					{
						int bumpDir = button == GamepadButton.LeftBump ? -1 : 1;
						for (int i = 0; i < 3; i++)
						{
							GamepadManager.Instance.Moved(new Vector2(0, -bumpDir));
						}
						IGamepadElement element = GamepadManager.Instance.SelectedElement;
						Drawable heroDrawable = element as Drawable;
						// Assumes the selected element is a Drawable whose grandparent is the
						// hero's background.
						Drawable heroBG = heroDrawable.Parent.Parent;
						Drawable windowMask = scroller.ScrollWindow.Mask;
						int howManyPixelToScroll = 0;
						// Scrolls so the hero background sits a third of the free space below the
						// mask top. A background at screen Y 500, a mask at 200, a mask 400 high
						// and a background 100 high give 500 - 200 - 100 = 200 pixels.
						howManyPixelToScroll = heroBG.ScreenY - windowMask.ScreenY - (int)(windowMask.Height - heroBG.Height) / 3;
						scroller.ScrollWindow.ScrollPixelAmount(howManyPixelToScroll);
						// Copies the list's scroll percent onto the selector strip so both stay
						// aligned.
						heroSelector.HeroWindow.SetScrollPercent(scroller.ScrollWindow.GetScrollPercent());
					}
					return true;
			}
			return base.OnGamepadOwnerButton(button, mode);
		}

		public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
		{
			AxisDirection dir = GamepadUtils.GetDirectionFromVector(vector);

			if (mode == GamepadAxisMode.Impulse)
			{
				// A left-stick flick moves the selection one step, then applies the same one-third
				// scroll, passing false as the second argument.
				if (axis == GamepadAxis.LeftStick)
				{
					GamepadManager.Instance.Moved(vector);
					IGamepadElement element = GamepadManager.Instance.SelectedElement;
					Drawable heroDrawable = element as Drawable;
					Drawable heroBG = heroDrawable.Parent.Parent;
					Drawable windowMask = scroller.ScrollWindow.Mask;
					int howManyPixelToScroll = 0;
					howManyPixelToScroll = heroBG.ScreenY - windowMask.ScreenY - (int)(windowMask.Height - heroBG.Height) / 3;
					scroller.ScrollWindow.ScrollPixelAmount(howManyPixelToScroll, false);
					heroSelector.HeroWindow.SetScrollPercent(scroller.ScrollWindow.GetScrollPercent());
					return true;
				}
			}
			// Holding the right stick up or down scrolls continuously at a speed taken from the
			// stick's magnitude, positive for Up.
			if (mode == GamepadAxisMode.Sustain)
			{
				if (dir == AxisDirection.Up || dir == AxisDirection.Down)
				{
					if (axis == GamepadAxis.RightStick)
					{
						float moveSpeed = dir == AxisDirection.Up ? vector.magnitude : -vector.magnitude;
						scroller.ScrollWindow.ScrollByGamepad(moveSpeed);
						heroSelector.HeroWindow.SetScrollPercent(scroller.ScrollWindow.GetScrollPercent());
						Drawable selectedDrawable = GamepadManager.Instance.SelectedElement as Drawable;
						Drawable windowMask = scroller.ScrollWindow.Mask;
						// If the selected element has left the visible mask, the selection steps
						// in the stick direction so focus follows the scroll.
						if (selectedDrawable.ScreenY < windowMask.ScreenY ||
							selectedDrawable.ScreenY + selectedDrawable.Height > windowMask.ScreenY + windowMask.Height)
						{
							Vector2 dirVector = new Vector2(0, dir == AxisDirection.Down ? -1 : 1);
							GamepadManager.Instance.Moved(dirVector);
						}
						return true;
					}
				}
			}

			// Left-stick sustain, right-stick impulse and sideways directions fall through to the
			// base class.
			return base.OnGamepadOwnerAxis(axis, mode, vector);
		}

		protected override void ChangeFocusEvent(IGamepadElementOwner newOwner)
		{
			base.ChangeFocusEvent(newOwner);
			// Selector console buttons are enabled only while this dialog holds gamepad focus.
			heroSelector.EnableConsoleButtons(this == newOwner);
		}
	}
}
