/*
 * Runs the in-game main menu: a dimmed overlay with a centred background panel, logo, a column of
 * buttons and a version label. Show marks the menu as open, blurs the game screen, and lays
 * everything out before displaying the dialog. Hide undoes the blur and clears the static IsOpen
 * flag only once the hide has finished. Each button forwards to another dialog or action, and
 * clicking outside the buttons closes the menu.
 */
using UnityEngine;
using System.Collections.Generic;

using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;

namespace CrusadersGame.Dialogs
{
	using GameScreen;

	class MainMenuDialog : Dialog
	{
		protected List<HoverButton> buttons;
		/// <summary>
		/// A static flag, so other code can test it without holding an instance. Show sets it, and
		/// it is cleared in the hide-finish callback.
		/// </summary>
		public static bool IsOpen = false;

		protected MainMenuBackground background = new MainMenuBackground();

		protected Drawable logo = new Drawable("GameMenuLogo");

		protected HoverButton resume = new HoverButton("RESUME", "Tiamat20");
		protected HoverButton options = new HoverButton("SETTINGS", "Tiamat20");

		protected HoverButton newsLetter = new HoverButton("NEWSLETTER", "Tiamat20");
		protected HoverButton credits = new HoverButton("CREDITS", "Tiamat20");
		protected HoverButton support = new HoverButton("SUPPORT", "Tiamat20");
		protected HoverButton exit = new HoverButton("QUIT GAME", "Tiamat20");

		protected Drawable versionNumber = new Drawable();

		/// <summary>
		/// An invisible full-screen box that is added first, so it sits behind the panel and
		/// buttons. A mouse-down on it hides the menu.
		/// </summary>
		protected Drawable clickHideRegion = new Drawable();

		private CrusadersGameController controller;

		private int width;
		private int height;

		public
		MainMenuDialog(Drawable parentClip)
		:
		base(parentClip)
		{
			BlockerInfo.BlockerColor = new Color(0, 0, 0, 0.8f);

			buttons = new List<HoverButton> { resume, options, newsLetter, credits, support, exit };
			foreach (HoverButton b in buttons)
			{
				// Puts every button into texture highlight mode, with red text on hover and white
				// text otherwise.
				b.SetHighlightColors("FancyInnerContainerBox", Color.red, Color.white);
			}

			clickHideRegion.Alpha = 0;
			clickHideRegion.Events.MouseDown += HideRegionClicked;

			resume.OnClick = Resume;
			options.OnClick = OpenSettings;
			newsLetter.OnClick = OpenNewsLetter;
			credits.OnClick = OpenCredits;
			support.OnClick = OpenSupport;
			exit.OnClick = Exit;

			addChild(clickHideRegion);
			addChild(background);
			addChild(logo);

			buttons.ForEach((HoverButton b) => { addChild(b); });
			addChild(versionNumber);
		}

		private void HideRegionClicked(Drawable e)
		{
			Hide();
		}

		public void Show(CrusadersGameController controller)
		{
			IsOpen = true;
			this.controller = controller;

			// controller may be null. In that case no blur is applied, and Settings and Support
			// fall back as shown below.
			if(controller != null)
				controller.GameScreen.BlurGameScreen(true);

			versionNumber.SetText("v0." + GameSettings.MobileClientVersion, "Verdana9");
			Layout(GameSettings.ScreenWidth, GameSettings.ScreenHeight);
			ShowDialog();
		}

		public override void Hide(bool instant = false)
		{
			// The callback is reassigned on every hide, so the unblur and the IsOpen reset happen
			// after the hide finishes and not when it starts.
			OnHideFinish = () =>
			{
				if(controller != null)
					controller.GameScreen.BlurGameScreen(false);

				IsOpen = false;
			};
			base.Hide(instant);
		}

		public void Layout(int width, int height)
		{
			this.width = width;
			this.height = height;

			clickHideRegion.GetSprite().SetAsBox(width, height, Color.white, Color.white);

			// The panel is always 530 wide and sized from GameSettings.ScreenHeight, not from the
			// height argument. It is then centred.
			background.Layout(530, GameSettings.ScreenHeight);
			background.X = (width - background.Width) / 2;
			background.Y = (height - background.Height) / 2;

			DialogWidth = width;
			DialogHeight = height;

			logo.X = (width - logo.Width) / 2;
			// The logo is centred vertically in the top third and clamped to 0. For example, with
			// height 768 and a logo height of 100, logo.Y = (256 - 100) / 2 = 78.
			logo.Y = (height / 3 - logo.Height) / 2;
			if(logo.Y < 0)
				logo.Y = 0;

			// Buttons start 50 px below the logo. Each one is laid out at 175x35, and the next one
			// starts 10 px below the previous button's bottom.
			int yOff = (int)(logo.Y + logo.Height + 50);
			for(int i = 0; i < buttons.Count; i++)
			{
				HoverButton b = buttons[i];
				b.Layout(175, 35);
				b.X = (width - b.Width) / 2;
				b.Y = yOff;
				yOff = (int)(b.Y + b.Height + 10);
			}

			versionNumber.X = (width - versionNumber.TextWidth) / 2;
			// The version label sits 30 px above the bottom edge.
			versionNumber.Y = height - versionNumber.TextHeight - 30;
		}

		public override void ResolutionChanged(int width, int height)
		{
			Layout(width, height);
		}

		private void Resume()
		{
			Hide();
		}

		private void OpenSettings()
		{
			GameDialogs.Instance.ShowSettingsDialog(controller);
		}

		private void OpenNewsLetter()
		{
			GameDialogs.Instance.ShowNewsletterDialog();
		}

		private void OpenNews()
		{
			GameDialogs.Instance.ShowNewsDialog(controller.UserData);
		}

		private void OpenCredits()
		{
			GameDialogs.Instance.ShowCreditsDialog();
		}

		private void OpenSupport()
		{
			GameDialogs.Instance.ShowPrettyMessageBox("Support will open a new browser tab", "Ok", "Cancel", (ok) =>
			{
				if (ok)
				{
					(controller != null ? controller.Game : CrusadersGame.User.UserData.Instance.GameRef).OpenSupportURL();
				}
			});
		}

		private void Exit()
		{
			Application.Quit();
		}
	}
}
