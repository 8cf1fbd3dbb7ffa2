/*
 * Modal yes/no message box with up to two buttons. It reports the choice as a bool to a callback
 * before hiding. Show fills in the text, hides a button whose label is empty and centres the
 * other, and on console swaps the mouse buttons for gamepad-labelled ones. A controller passed to
 * Show pauses an active tutorial, and Hide resumes it through the same stored controller.
 */
using System;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
	public class PrettyMessageBox : Dialog
	{
		public delegate void MessageBoxCallback(bool doSomething);

		Drawable background;
		Drawable backgroundBounds;

		CrusadersGameController controller;

		Action<bool> callbackFunction;

		DrawableButton okButton = new DrawableButton("Button_SimpleGreen", "OK");
		DrawableButton cancelButton = new DrawableButton("Button_SimpleRed", "Cancel");

		ConsoleButton consoleOkButton = new ConsoleButton();
		ConsoleButton consoleCancelButton = new ConsoleButton();

		Drawable text = new Drawable();

		int boxWidth = 380;
		int boxHeight = 200;

		public PrettyMessageBox(Drawable parentClip)
			: base(parentClip)
		{
			background = new Drawable("BGStandard");
			text.TextAreaWidth = boxWidth * .75f;
			text.TextAreaHeight = boxHeight * .75f;

			name = "MessageBox";
			background.NineRect = new Rect(.4f, .4f, .6f, .6f);
			background.Width = boxWidth;
			background.Height = boxHeight;

			backgroundBounds = new Drawable();
			// Builds a translucent black box the size of the dialog; it is not added as a child
			// here.
			backgroundBounds.GetSprite().SetAsBox(boxWidth, boxHeight, (Texture2D)null, false,
				default(Rect), new Color(0, 0, 0, 127), new Color(0, 0, 0, 127), true);

			addChild(background);
			addChild(text);

			okButton.SetWidth(100);
			cancelButton.SetWidth(100);
			// Splits the free width into three equal gaps. Example: (380 - 100 - 100) / 3 = 60,
			// putting OK at 60 and Cancel at 220.
			int space = (int)(boxWidth - okButton.Width - cancelButton.Width) / 3;

			okButton.Y = boxHeight - okButton.Height * 1.5f;
			okButton.X = space;

			cancelButton.Y = okButton.Y;
			cancelButton.X = okButton.X + okButton.Width + space;

			addChild(okButton);
			addChild(cancelButton);

			cancelButton.OnClick += ClickedCancel;
			okButton.OnClick += ClickedOK;

			DialogWidth = boxWidth;
			DialogHeight = boxHeight;
		}

		public void ClickedCancel()
		{
			if (callbackFunction != null)
				callbackFunction(false);
			Hide();
		}

		public void ClickedOK()
		{
			if (callbackFunction != null)
				callbackFunction(true);
			Hide();
		}

		public void Show(string message, string okText, string closeText, Action<bool> callbackFunction, CrusadersGameController controller = null)
		{
			Active = true;
			// Replaced on every Show, so only the latest caller is notified.
			this.callbackFunction = callbackFunction;

			parentClip.addChild(this);

			this.controller = controller;

			if (controller != null && controller.TutorialActive)
				controller.TutorialController.PauseForDialog();

			text.SetText(message, "Arial14", "left");

			Vector2 size = text.GetSprite().TextDimensions;

			// Centred using the measured text size; the text area itself is 75% of the box.
			text.X = (boxWidth - size.x) / 2f;
			text.Y = 30;

			okButton.SetButtonText(okText, "Tiamat14", "left");
			cancelButton.SetButtonText(closeText, "Tiamat14", "left");

			okButton.Y = boxHeight - okButton.Height * 1.5f; ;

			cancelButton.Y = boxHeight - cancelButton.Height * 1.5f;

			// The labels may have changed the button widths, so the gaps are recomputed before the
			// empty-label checks below.
			int space = (int)(boxWidth - okButton.Width - cancelButton.Width) / 3;

			okButton.X = space;
			cancelButton.X = okButton.X + okButton.Width + space;

			// An empty label removes its button and centres the remaining one; a non-empty label
			// re-adds a button that an earlier Show removed.
			if (closeText == string.Empty)
			{
				removeChild(cancelButton);
				okButton.X = (int)(boxWidth / 2 - okButton.Width / 2f);
			}
			else
				addChild(cancelButton);

			if (okText == string.Empty)
			{
				removeChild(okButton);
				cancelButton.X = (int)(boxWidth / 2 - cancelButton.Width / 2f);
			}
			else
				addChild(okButton);

			if (GameSettings.IsConsole)
			{
				text.SetText(message, "Tiamat18", "left");

				// Only buttons still shown after the empty-label checks get a console replacement,
				// centred over the mouse button's position.
				if (okButton.HasParent)
				{
					consoleOkButton.Init(new ConsoleButtonData(GamepadButton.A, "$"+okText, "Tiamat22"));
					removeChild(okButton);
					addChild(consoleOkButton);
					consoleOkButton.X = okButton.X + (okButton.Width - consoleOkButton.Width) / 2f;
					consoleOkButton.Y = boxHeight - consoleOkButton.Height * 1.4f;
				}

				if (cancelButton.HasParent)
				{
					consoleCancelButton.Init(new ConsoleButtonData(GamepadButton.B, "$"+closeText, "Tiamat22"));
					removeChild(cancelButton);
					addChild(consoleCancelButton);
					consoleCancelButton.X = cancelButton.X + (cancelButton.Width - consoleCancelButton.Width) / 2f;
					consoleCancelButton.Y = boxHeight - consoleCancelButton.Height * 1.4f;
				}
			}

			ShowDialog();
		}

		public override void Hide(bool instant = false)
		{
			// Uses the controller from the last Show; without one, no tutorial is resumed.
			if (controller != null && controller.TutorialActive)
				controller.TutorialController.ResumeAfterDialog();
			
			base.Hide(instant);
		}
		
		public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
		{
			if (mode == GamepadButtonMode.Down)
			{
				switch (button)
				{
					case GamepadButton.A:
						// Gamepad presses go through the mouse buttons' click handlers, so the
						// callback and Hide run the same way as for a click.
						okButton.Clicked(okButton);
						break;
					case GamepadButton.B:
						cancelButton.Clicked(cancelButton);
						break;
				}
			}

			// Claims every gamepad button and mode, including ones it ignores.
			return true;
		}
	}
}
