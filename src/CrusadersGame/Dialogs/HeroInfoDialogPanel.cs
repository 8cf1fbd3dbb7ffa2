/*
 * A modal dialog that hosts a HeroInfoBox for one hero, expanding in from a given point and
 * transitioning out on close. Init refills the box and the hero selector. Seat-change events and
 * selector picks both route back into Init with the new hero. Show lays out, subscribes to
 * SeatChanged and starts the pop-in; FinishPop marks the animation done and, on console, removes
 * the controls lock Show added. Hide unsubscribes, plays the out transition and hides the
 * sub-panels. On console, the bumpers cycle the selected hero and the right stick scrolls the
 * details display.
 */
using CrusadersGame.Defs;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using CrusadersGame.Dialogs.HeroDialog;


namespace CrusadersGame.Dialogs
{
	class HeroInfoDialogPanel : Dialog
	{

		CrusadersGameController controller;
		Hero hero;
		HeroInfoBox currentInfoBox = new HeroInfoBox();
		bool waiting = false;
		private bool canTransitionLeft = true;
		private bool canTransitionRight = true;

		/// <summary>
		/// Called at the start of every Init with the new hero, including null.
		/// </summary>
		public System.Action<Hero> heroInitCallback;

		bool showAnimationDone = false;

		private float returnToX;
		private float returnToY;
		private int levelUpAmount = 1;

		protected HeroDialogSwapSeatPanel swapPanel = new HeroDialogSwapSeatPanel();

		public HeroInfoDialogPanel(Drawable parentClip)
			: base(parentClip)
		{
			addChild(currentInfoBox);

			dt = new DialogTransitionerExpand(this);
			// A 65% black blocker, replaced by the console color on consoles.
			BlockerInfo.BlockerColor = new Color(0, 0, 0, .65f);

			if (GameSettings.IsConsole)
			{
				BlockerInfo.BlockerColor = BlockerInfo.ConsoleBlockerColor;
				ConsoleButtonData[] data = new ConsoleButtonData[1] { GetCMBData(GamepadButton.A, "$Select")};
				SetBottomContextMenu(data, true);
				addChild(bottomContextMenu);
			}
		}

		public HeroInfoBox CurrentInfoBox { get { return currentInfoBox; } }
		public Hero Hero { get { return currentInfoBox != null ? currentInfoBox.Hero : null; } }
		public HeroInfoUpgradeDetails UpgradeDetails { get { return null; } }

		public void CloseClicked()
		{
			if (currentInfoBox != null)
			{
				currentInfoBox.CloseClicked();
			}
		}


		public void Init(Hero hero, CrusadersGameController controller)
		{
			if (heroInitCallback != null)
			{
				heroInitCallback(hero);
			}
			// Only the first Init keeps a controller and subscribes; later calls ignore the
			// controller passed in.
			if (this.controller == null)
			{
				this.controller = controller;
				controller.ActiveCampaignData.EventDispatcher.SeatChanged += SeatChanged;
			}
			this.hero = hero;
			
			currentInfoBox.Init(hero, controller, OnCloseClicked, swapPanel);
			// With a null hero, the info box is still initialized but the selector keeps its
			// previous contents.
			if (hero == null)
				return;


			int maxSeat = controller.ActiveCampaignData.HeroHandler.ShowHeroes.Max(h => h.Def.SeatID);

			canTransitionLeft = hero.Def.SeatID > 1;
						

			// The selector lists only seated heroes, and a pick there calls SelectedHeroChanged.
			currentInfoBox.TopSelectorBox.Init(controller.ActiveCampaignData.HeroHandler.ShowHeroes.Where(h => h.InSeat).ToList(), hero);
			currentInfoBox.TopSelectorBox.OnHeroSelected = SelectedHeroChanged;
		

			if (GameSettings.IsConsole)
			{
				GamepadManager.Instance.RemoveOwner(this); // Have to remove then re-add to have it lower priority than upgrade dialog which may add itself before it is initialized
				GamepadManager.Instance.PushOwner(this);
			}
		}
        


		void SeatChanged(ActiveCampaignData acd, int seatID)
		{
			SelectedHeroChanged(GetSeatedHero(seatID));
		}

		void SelectedHeroChanged(Hero hero)
		{
			// Re-running Init rebuilds the whole box for the new hero, and the swap panel is
			// closed.
			Init(hero, controller);
			swapPanel.Hide();
		}

		Hero GetSeatedHero(int seatID)
		{
			// Returns null for a seat outside 1..MaxSeat, or when no hero for that seat is in it.
			if (seatID > controller.UserData.HeroHandler.MaxSeat || seatID < 1)
			{
				return null;
			}

			List<Hero> possibleHeroes = controller.ActiveCampaignData.HeroHandler.GetHeroesBySeatID(seatID);

			foreach(Hero h in possibleHeroes) {
				if (h.InSeat) {
					return h;
				}
			}

			return null;

		}
		

		void OnCloseClicked()
		{
			Hide(false);
		}
		
		public bool ShowAnimationDone
		{ 
			get { return this.showAnimationDone; }
		}

		private void PopIn(float x, float y)
		{
			DialogTransitionerExpand d = (DialogTransitionerExpand)dt;
			
			// The pop-in starts from the point given to Show, and FinishPop runs when it ends.
			this.returnToX = x;
			this.returnToY = y;
			d.SetValues(returnToX, returnToY, 0, 0, true);
			dt.TransitionIn(FinishPop);
		}
		
		void PopOut()
		{
			dt.TransitionOut(FinishHide);
		}

		public void Show(float x, float y)
		{
			ClickBackgroundToClose = true;
			showAnimationDone = false;

			Layout();
			parentClip.addChild(this);
			Active = true;
			if (controller != null)
			{
				// Removing before adding leaves one subscription even after repeated Show calls.
				controller.ActiveCampaignData.EventDispatcher.SeatChanged -= SeatChanged;
				controller.ActiveCampaignData.EventDispatcher.SeatChanged += SeatChanged;
			}
			PopIn (x, y);

			SoundPlayer.Instance.PlaySound(66, 0.5f, true);

			if (GameSettings.IsConsole)
			{
				GamepadManager.Instance.EventDispatcher.ChangeFocus += ChangeFocusEvent;
				GamepadManager.Instance.EventDispatcher.WheelShown += WheelShownEvent;
				GamepadManager.Instance.AddControlsLock(); // until show animation done
			}
		}

		public override void Hide(bool instant = false)
		{
			// Once hiding is set, further Hide calls return at once.
			if (hiding) 
			{
				return;
			}
			
			hiding = true;

			if (controller != null)
			{
				controller.ActiveCampaignData.EventDispatcher.SeatChanged -= SeatChanged;
			}
			
			if (GameSettings.IsConsole)
			{
				GamepadManager.Instance.AddControlsLock();
			}

			DialogManager.Instance.FireDialogOpenOrClosed(this, DialogManager.TransitionType.Hidden);
			// An instant hide skips the out animation and finishes right away.
			if (instant)
			{
				FinishHide();
			}
			else
			{
				PopOut();
			}

			showAnimationDone = false;

			SoundPlayer.Instance.PlaySound(65, 0.5f, true);

			swapPanel.Hide();
			currentInfoBox.Hide();
		}

		new public void FinishPop()
		{
			base.FinishSlide();
			showAnimationDone = true;


			if (controller.TutorialActive)
			{
				controller.TutorialEvents.FireTutorialClipAvailable("hero_info");
			}

			if (GameSettings.IsConsole)
			{
				GamepadManager.Instance.RemoveControlsLock();
			}
		}

		public void Layout()
		{
			int width = 960;
			int height = 700;
			
			// Centers the 960x700 box; on a 1280x720 screen it lands at X 160, Y 10.
			currentInfoBox.X = (GameSettings.ScreenWidth - width) / 2;
			currentInfoBox.Y = (GameSettings.ScreenHeight - height) / 2;

			int thisMargin = 10;
			float columnWidth = GameSettings.ScreenWidth - width - 2 * thisMargin;

			if (GameSettings.IsConsole)
			{
				// The console button bar sits directly under the box at the same width and 60 px
				// tall.
				bottomContextMenu.Layout(width, 60);
				bottomContextMenu.X = currentInfoBox.X;
				bottomContextMenu.Y = currentInfoBox.Y + currentInfoBox.Height;
			}
		}

		public override IGamepadElement[] GetAllGamepadElements()
		{
			return currentInfoBox.GetAllGamepadElements();
		}

		public override IGamepadElement GetDefaultGamepadElement()
		{
			return currentInfoBox.GetDefaultGamepadElement();
		}

		public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
		{
			if (mode == GamepadButtonMode.Down)
			{
				switch(button)
				{
					case GamepadButton.A:
						break;
					case GamepadButton.B:
						break;
					case GamepadButton.LeftBump:
					case GamepadButton.RightBump:
						{
							// The left bumper moves the selection back one hero and the right
							// bumper forward one. A and B fall through to the base handler.
							currentInfoBox.TopSelectorBox.shiftSelectedHero((button==GamepadButton.LeftBump)?-1:1);
							return true;
						}
				}
			}

			return base.OnGamepadOwnerButton(button, mode);
		}
	
		public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
		{
			// Only a sustained up or down on the right stick scrolls the details; up gives a
			// positive amount. Anything else goes to the base handler.
			var direction = GamepadUtils.GetDirectionFromVector(vector);
			if (mode == GamepadAxisMode.Sustain)
			{
				if (direction == AxisDirection.Up || direction == AxisDirection.Down)
				{
					if (axis == GamepadAxis.RightStick)
					{
						float amount = direction == AxisDirection.Up ? vector.magnitude : -vector.magnitude;
						currentInfoBox.DetailsDisplay.ScrollByGamepad(amount);
						return true;
					}
				}
			}
			
			return base.OnGamepadOwnerAxis(axis, mode, vector);
		}

		
	}
}
