/*
 * Shows a dialog saying that a Game Center sign-in is required, made from a stretched background,
 * a title, a wrapped description and two buttons. The constructor adds the children and wires the
 * buttons. Show sets the description, calls Layout to size and place everything, then displays the
 * dialog. Hide resumes an active tutorial before it hides.
 */
using UnityEngine;
using CrusadersGame.GameScreen;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using System;

namespace CrusadersGame.Dialogs
{
	public class GameCenterRequiredDialog : Dialog
	{
		protected Drawable background = new Drawable ("UIPhone_TitledBackground");
		protected Drawable titleText = new Drawable ();
		protected Drawable descText = new Drawable ();
		protected DrawableButton allowButton = new DrawableButton ("UIPhone_GenericGreenButton", string.Empty);
		protected DrawableButton closeButton = new DrawableButton ("UIPhone_CloseButton", string.Empty);
		private CrusadersGameController controller;
		private string descTextKey;

		public GameCenterRequiredDialog (Drawable parentClip)
			: base (parentClip)
		{
			// The nine-rect lets the background stretch to the size Layout works out.
			background.NineRect = Drawable.DefaultNineRect;
			addChild (background);
			addChild (titleText);
			addChild (descText);
			addChild (allowButton);
			addChild (closeButton);

			allowButton.OnClick = ClickedAllow;
			closeButton.OnClick = ClickedClose;
			allowButton.MatchTextSize = false;
			allowButton.SetButtonText ("Ok", "Tiamat20", "left", 1.0f);
			allowButton.SetWidth (120);
			allowButton.SetHeight (80);
		}

		public void Show (Action<bool> callback)
		{
			descTextKey = "To ensure that your data is not lost this game requires that you sign in to iOS Game Center!";
			// Layout must run after the description is set, because it measures that text to size
			// the dialog.
			Layout ();
			ShowDialog (null);
		}

		private void ClickedAllow ()
		{
		}

		private void ClickedClose ()
		{
			Close ();
		}

		private void Close ()
		{
			Hide ();
		}

		public override void Hide (bool instant = false)
		{
			// The tutorial is resumed only when a controller is present and its tutorial is
			// active.
			if (controller != null) {
				if (controller.TutorialActive) {
					controller.TutorialController.ResumeAfterDialog ();
				}
			}

			base.Hide (instant);
		}

		private void Layout ()
		{
			string titleFont = "Tiamat36";
			string textFont = "Tiamat20";

			// Screens under 600 pixels tall use smaller title and body fonts.
			if (GameSettings.ScreenHeight < 600) {
				titleFont = "Tiamat26";
				textFont = "Tiamat18";
			}

			int width = 550;

			titleText.SetTint (255, 232, 66);
			titleText.SetText ("Game Center Login Required", titleFont, "left", 1.0f);
			// The text wraps within 500 units, which leaves 25 on each side since descText.X is
			// 25.
			descText.TextAreaWidth = width - 50;
			descText.TextAreaHeight = 1000;
			descText.SetText (descTextKey, textFont, "center", 1.0f);

			// Stacks the measured text, the close button and 120 of padding; for example, title
			// 40, description 100 and button 50 give 310.
			int height = (int)(titleText.TextHeight + descText.TextHeight + closeButton.Height + 120.0f);

			Vector2 textLoadDimensions = titleText.GetSprite ().TextDimensions;
			titleText.X = (width - textLoadDimensions.x) / 2.0f;
			titleText.Y = 20.0f;

			Rect closeBounds = closeButton.GetBounds ();
			// The bounds offsets are taken away so the visible edge of the button sits 20 units in
			// from the top-right corner.
			closeButton.X = width - closeBounds.xMax - 20.0f;
			closeButton.Y = -closeBounds.yMin + 20.0f;

			Rect allowButtonBounds = allowButton.GetBounds ();
			// Centres the visible width of the button and puts its bottom 10 units above the
			// bottom of the dialog.
			allowButton.X = ((width - allowButtonBounds.width) / 2.0f) - allowButtonBounds.xMin;
			allowButton.Y = height - allowButtonBounds.yMax - 10.0f;

			descText.X = 25.0f;
			descText.Y = 85.0f;

			DialogWidth = width;
			DialogHeight = height;

			background.Width = width;
			background.Height = height;
		}
	}
}
