using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;
using UnityGameEngine.GamePad;
using CrusadersGame.GameScreen;
using CrusadersGame.Dialogs.ChampionDialog;
using CrusadersGame.User;

namespace CrusadersGame.Dialogs
{
	/// <summary>
	/// Modal character sheet with a strip of seated heroes across the top and the info panel below
	/// it. Init runs again on every hero switch, not just on open.
	/// </summary>
	class ChampionInfoDialog : Dialog
	{
		public static int BaseWidth = 1200;
		public static int BaseHeight = 770;

		private Drawable background = new Drawable("BGStandard");
		private ChampionInfoChampionSelectPanel championSelectPanel = new ChampionInfoChampionSelectPanel();
		private ChampionInfoInfoPanel infoPanel = new ChampionInfoInfoPanel();

		private CrusadersGameController controller = null;
		private Hero hero = null;
		public System.Action<Hero> heroInitCallback = null;

		private int padding = 10;
		private int innerPadding = 5;

		private bool showAnimationDone;
		
		private float returnToX;
		private float returnToY;

		List<IGamepadElement> elements = new List<IGamepadElement>();

		public ChampionInfoDialog(Drawable parentClip) : base(parentClip)
		{
			addChild(background);
			addChild(championSelectPanel);
			addChild(infoPanel);
			
			background.NineRect = Drawable.CenterNineRect;
			
			// PopIn casts dt to DialogTransitionerExpand, so it must stay that type.
			dt = new DialogTransitionerExpand(this);

			if (GameSettings.IsConsole)
			{
				// Set up everything we need for the console controls and navigation
				ConsoleButtonData[] bottomContextButtons = {
					
				};

				SetBottomContextMenu(bottomContextButtons, true, true);

				// Inserted directly after the background in child order, ahead of both panels
				// added earlier.
				addChildAt(bottomContextMenu, getChildIndex(background) + 1);
			}
		}

		#region Object Accessors

		public Hero Hero
		{
			get { return this.hero; }
		}

		public ChampionInfoChampionSelectPanel ChampionSelectPanel
		{
			get { return this.championSelectPanel; }
		}
		
		public ChampionInfoInfoPanel InfoPanel
		{
			get { return this.infoPanel; }
		}

		#endregion

		public void Init(Hero hero, CrusadersGameController controller)
		{
			// Fires before the null check, so listeners also get null heroes, and it fires on
			// every selector or seat change.
			if (this.heroInitCallback != null)
				this.heroInitCallback(hero);
			
			// Capture the controller instance
			if (this.controller == null)
			{
				this.controller = controller;
				controller.ActiveCampaignData.EventDispatcher.SeatChanged += SeatSwapped;
			}

			// A null hero, such as from an empty seat, leaves the previous hero and panels on
			// screen.
			if (hero == null)
				return;

			// Capture the hero
			this.hero = hero;

			// Initialize the display panels
			this.championSelectPanel.Init(controller.ActiveCampaignData.HeroHandler.ShowHeroes.Where(h => h.InSeat).ToList(), hero);
			this.championSelectPanel.OnHeroSelected = this.SelectedHeroChanged;
			this.infoPanel.Init(controller, hero, OnCloseClicked);
		}

		private void SelectedHeroChanged(Hero hero)
		{
			// Goes back through Init so the callback, strip and info panel all refresh together.
			Init(hero, this.controller);
		}
		
		private void SeatSwapped(ActiveCampaignData e, int seatId)
		{
			// GetSeatedHero may return null, which Init ignores.
			SelectedHeroChanged(GetSeatedHero(seatId));
		}

		/// <summary>
		/// Gets Seated hero on a seat, returns null if hero does not exist or not seated
		/// </summary>
		private Hero GetSeatedHero(int seatID)
		{
			// Seats are 1-based, valid from 1 to MaxSeat inclusive. MaxSeat comes from UserData
			// while the heroes come from ActiveCampaignData.
			if (seatID > this.controller.UserData.HeroHandler.MaxSeat || seatID < 1)
			{
				return null;
			}

			List<Hero> heroesInSeat = this.controller.ActiveCampaignData.HeroHandler.GetHeroesBySeatID(seatID);

			// List.Find gives null when no hero on that seat is seated.
			return heroesInSeat.Find(h => h.InSeat == true);
		}

		private void OnCloseClicked()
		{
			Hide();
		}

		#region Render and Animation Methods

		/// <summary>
		/// Accessor for seeing if the ChampionInfoDialog has finished showing
		/// </summary>
		public bool ShowAnimationDone
		{
			get { return this.showAnimationDone; }
		}

		/// <summary>
		/// Shows the ChampionInfoDialog
		/// </summary>
		public void Show(float x, float y)
		{
			this.ClickBackgroundToClose = true;

			this.showAnimationDone = false;

			// Laid out before being added so the first frame is already centred.
			this.Layout();

			this.parentClip.addChild(this);
			this.Active = true;
			if (this.controller != null)
			{
				this.controller.ActiveCampaignData.EventDispatcher.SeatChanged -= SeatSwapped;
				this.controller.ActiveCampaignData.EventDispatcher.SeatChanged += SeatSwapped;
			}

			// Pop in
			this.PopIn(x, y);

			// Play sound
			SoundPlayer.Instance.PlaySound(66, 0.5f, true);

			if (GameSettings.IsConsole)
			{
				// Let the system know the dialog is opened
				DialogManager.Instance.FireDialogOpenOrClosed(this, DialogManager.TransitionType.Shown);

				// Listen for when focus is changed
				GamepadManager.Instance.EventDispatcher.ChangeFocus += ChangeFocusEvent;
				GamepadManager.Instance.EventDispatcher.WheelShown += WheelShownEvent;
				// Blocks gamepad input during the pop-in. FinishPop removes this lock.
				GamepadManager.Instance.AddControlsLock();
			}
		}

		/// <summary>
		/// Pops in the ChampionInfoDialog
		/// </summary>
		private void PopIn(float x, float y)
		{
			// Stored as the point the expand transition grows from.
			this.returnToX = x;
			this.returnToY = y;

			((DialogTransitionerExpand)this.dt).SetValues(returnToX, returnToY, 0, 0, true);
			// FinishPop runs only once the transition completes.
			this.dt.TransitionIn(this.FinishPop);
		}

		/// <summary>
		/// Finish the ChampionInfoDialog pop in event
		/// </summary>
		public void FinishPop()
		{
			base.FinishSlide();
			this.showAnimationDone = true;

			// The tutorial clip is offered only after the sheet is fully shown.
			if (this.controller.TutorialActive)
			{
				this.controller.TutorialEvents.FireTutorialClipAvailable("hero_info");
			}
			
			if (GameSettings.IsConsole)
			{
				// Pairs with the AddControlsLock in Show.
				GamepadManager.Instance.RemoveControlsLock();
			}
		}

		/// <summary>
		/// Pops out the ChampionInfoDialog
		/// </summary>
		private void PopOut()
		{
			this.dt.TransitionOut(this.FinishHide);
		}

		/// <summary>
		/// Hides the ChampionInfoDialog
		/// </summary>
		/// <param name="instant">true if hide immediately, false otherwise</param>
		public override void Hide(bool instant = false)
		{
			// Prevent double-hiding
			if (this.hiding)
			{
				// A repeated Hide returns here, so the sound and panel hide run once.
				return;
			}

			this.hiding = true;

			if (this.controller != null)
			{
				this.controller.ActiveCampaignData.EventDispatcher.SeatChanged -= SeatSwapped;
			}

			if (GameSettings.IsConsole)
			{
				GamepadManager.Instance.AddControlsLock();

				DialogManager.Instance.FireDialogOpenOrClosed(this, DialogManager.TransitionType.Hidden);
			}

			if (instant)
			{
				// Instant skips the pop-out transition.
				this.FinishHide();
			}
			else
			{
				this.PopOut();
			}

			// Cleared as soon as hiding starts, not when the transition ends.
			this.showAnimationDone = false;

			// Play sound
			SoundPlayer.Instance.PlaySound(65, 0.5f, true);
			
			this.infoPanel.Hide();
		}

		#endregion

		/// <summary>
		/// Lay out the Champion Info Dialog's visual assets.
		/// </summary>
		public void Layout()
		{
			this.background.Width = ChampionInfoDialog.BaseWidth;
			this.background.Height = ChampionInfoDialog.BaseHeight;

			// Centred on screen. With a 1920x1080 screen, X = (1920-1200)/2 = 360 and Y =
			// (1080-770)/2 = 155.
			this.background.X = (GameSettings.ScreenWidth - this.background.Width) / 2f;
			this.background.Y = (GameSettings.ScreenHeight - this.background.Height) / 2f;

			// 1180 = 1200 minus 10 padding on each side.
			this.championSelectPanel.Layout(1180, 85);
			this.championSelectPanel.X = this.background.X + this.padding;
			this.championSelectPanel.Y = this.background.Y + this.padding;

			this.infoPanel.Layout(1180, 660);
			this.infoPanel.X = this.championSelectPanel.X;
			// Y = background.Y + 10 + 85 + 5 = background.Y + 100. The 660 height then ends 10
			// above the 770 bottom.
			this.infoPanel.Y = this.championSelectPanel.Y + this.championSelectPanel.Height + this.innerPadding;

			if (GameSettings.IsConsole)
			{
				// Position the console bottom context menu controls
				bottomContextMenu.Layout((int)background.Width, 60);
				bottomContextMenu.X = background.X;
				// Sits just below the background, outside its 770 height.
				bottomContextMenu.Y = background.Y + background.Height;
			}
		}

		/// <summary>
		/// This returns all the relavent Gamepad Elements of this
		/// class for quick navagation (and for the navigation tree).
		/// </summary>
		/// <returns>List of relavent Gamepad Elements</returns>
		public override IGamepadElement[] GetAllGamepadElements()
		{
			// Gamepad navigation covers only the tab panel. Heroes and swapping are reached
			// through the buttons below.
			return this.infoPanel.TabPanel.AllGamepadElements();
		}

		/// <summary>
		/// This returns the default Gamepad Element for this panel. So when
		/// it is displayed, this Gamepad Element is chosen the be focused.
		/// </summary>
		/// <returns>Default Gamepad Element</returns>
		public override IGamepadElement GetDefaultGamepadElement()
		{
			return this.infoPanel.TabPanel.DefaultGamepadElement();
		}

		#region Gamepad Input Overrides

		/// <summary>
		/// This is called when this class is focused and a button has been pressed on
		/// the gamepad. We need to handle the translation of the gamepad buttons to
		/// specific actions that need to occur.
		/// </summary>
		/// <param name="button">Button that was pressed</param>
		/// <param name="mode">The mode that the button is in</param>
		/// <returns>True if action was taken</returns>
		public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
		{
			// route button presses to tab panel first, it will return true if button was handled internally
			if (infoPanel.TabPanel.OnGamepadButton(button, mode))
			{
				// The tab panel gets first refusal on every button.
				return true;
			}

			// Only Pressed is handled here; other modes go to the base dialog.
			if (mode == GamepadButtonMode.Down)
			{
				if (button == GamepadButton.Y) // SWAP HERO
				{
					infoPanel.SwapPanel.Swap();
					return true;
				}
				else if (button == GamepadButton.B) // CLOSE TABS
				{
					
				}
				else if (button == GamepadButton.LeftBump || button == GamepadButton.RightBump) // SWAP TABS
				{
					// Bumpers step the tab by -1 or +1.
					infoPanel.TabPanel.ShiftSelectedTab(button == GamepadButton.LeftBump ? -1 : 1);
					return true;
				}
				else if (button == GamepadButton.LeftTrigger || button == GamepadButton.RightTrigger)
				{
					// Triggers step through the seated heroes in the strip.
					championSelectPanel.ShiftSelectedHero((button == GamepadButton.LeftTrigger) ? -1 : 1);
					return true;
				}
			}
			
			// Anything not returned above, including B, goes to the base dialog.
			return base.OnGamepadOwnerButton(button, mode);
		}

		/// <summary>
		/// This is called when this class is focused and an axis has moved
		/// on the gamepad. We need to handle the translation of the gamepad axis
		/// to specific actions that need to occur.
		/// </summary>
		/// <param name="axis">Axis that last moved</param>
		/// <param name="mode">The mode the axis is in</param>
		/// <param name="vector">The axis position</param>
		/// <returns>True if action was taken</returns>
		public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
		{
			// route axis to tab panel first, it will return true if handled internally
			if (infoPanel.TabPanel.OnGamepadAxis(axis, mode, vector))
			{
				return true;
			}
			
			return base.OnGamepadOwnerAxis(axis, mode, vector);
		}

		#endregion
	}
}
