/*
 * Shows a confirmation dialog with a message, a "Don't Show Again" checkbox and accept/refuse
 * buttons, and reports the answer through a callback before hiding itself. Show stores the
 * callbacks, resets the checkbox, sizes the panel from the text, toggle and button heights, and
 * then calls Layout to position the children. On console builds the checkbox, border flair and
 * mouse buttons are taken out of the display list. Gamepad A/B prompts replace them and are placed
 * over where the hidden buttons would be.
 */
using CrusadersGame.Dialogs.Settings;
using System;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs
{
	public class DontShowAgainDialog : Dialog
	{
		protected Drawable background = new Drawable("BGStandard");
		protected Drawable message = new Drawable();
		protected ResponseButtonsHolder responseButtons = new ResponseButtonsHolder("Yes", "Cancel", "Tiamat18");
		protected TitledCheckbox toggle = new TitledCheckbox(true);
		private GenericDialogBackground.FlairContainer borderFlair = new GenericDialogBackground.FlairContainer();
		/// <summary>
		/// Set on each Show; when null, a button press just hides the dialog.
		/// </summary>
		private Action<bool> OnButton;
		private Action<bool> OnToggle;
		private int FixedWidth = 600;
		private int FixedHeight = 90;
		private float yPadding = 10f;
		private ConsoleButton consoleAcceptButton = new ConsoleButton();
		private ConsoleButton consoleRefuseButton = new ConsoleButton();

		public DontShowAgainDialog(Drawable parentClip) : base(parentClip)
		{
			background.NineRect = Drawable.DefaultNineRect;
			borderFlair.Init();
			addChild(background);
			addChild(borderFlair);
			addChild(message);
			addChild(toggle);
			addChild(responseButtons);

			// Both buttons go through ClickedButton, and the gamepad A/B handler reaches it by
			// invoking these same delegates.
			responseButtons.AcceptButton.OnClick = delegate
			{
				ClickedButton(true);
			};
			responseButtons.RefuseButton.OnClick = delegate
			{
				ClickedButton(false);
			};
			message.TextAreaWidth = FixedWidth * 0.85f;
			responseButtons.Layout(FixedWidth);
			// The removed responseButtons are still laid out, because Layout centers the console
			// prompts on their button positions.
			if (GameSettings.IsConsole)
			{
				removeChild(borderFlair);
				removeChild(toggle);
				removeChild(responseButtons);
				consoleAcceptButton.Init(new ConsoleButtonData(GamepadButton.A, "$Yep", "Tiamat22"));
				addChild(consoleAcceptButton);
				consoleRefuseButton.Init(new ConsoleButtonData(GamepadButton.B, "$Nope", "Tiamat22"));
				addChild(consoleRefuseButton);
			}
		}

		private void ClickedToggle()
		{
			if (OnToggle != null)
			{
				OnToggle(toggle.Selected);
			}
		}

		private void ClickedButton(bool yes)
		{
			if (OnButton != null)
			{
				OnButton(yes);
			}
			Hide();
		}

		public void Show(string bodyText, int? posX = null, int? posY = null, Action<bool> buttonCallback = null, Action<bool> toggleCallback = null, string okText = "Ok", string cancelText = "Cancel")
		{
			OnButton = buttonCallback;
			OnToggle = toggleCallback;
			message.SetText(bodyText, "Tiamat18", "center", 1f);
			toggle.Init("Don't Show Again", "Tiamat14");
			toggle.SetTextTint(Color.white);
			toggle.OnClick = ClickedToggle;
			// Reset on every Show, so a reused dialog never starts ticked from an earlier showing.
			toggle.Selected = false;
			responseButtons.UpdateTexts(okText, cancelText);
			responseButtons.Layout(FixedWidth);
			// Example: buttons 40, text 50 and toggle 20 high give 90 + 40 + 50 + 20 + 10 = 210.
			int height = FixedHeight + (int)(responseButtons.Height + message.TextHeight + toggle.Height + yPadding);
			// Only when both coordinates are given does the dialog expand from that point to a box
			// centered on it; width 600 and height 210 at (500, 400) give a target corner of (200,
			// 295).
			if (posX.HasValue && posY.HasValue)
			{
				dt = new DialogTransitionerExpand(this);
				((DialogTransitionerExpand)dt).SetValues(posX.Value, posY.Value, posX.Value - FixedWidth / 2, posY.Value - height / 2, false);
			}
			background.Width = FixedWidth;
			background.Height = height;
			DialogWidth = FixedWidth;
			DialogHeight = height;
			Layout(FixedWidth, height);
			ShowDialog();
		}

		private void Layout(int width, int height)
		{
			borderFlair.TopLeft.X = borderFlair.BottomLeft.X = -9f;
			borderFlair.TopRight.X = borderFlair.BottomRight.X = width + 9;
			borderFlair.TopLeft.Y = borderFlair.TopRight.Y = -10f;
			borderFlair.BottomLeft.Y = borderFlair.BottomRight.Y = height - 31;
			// The buttons leave half their height of margin below them and the toggle sits just
			// above them. The message is centered in the gap between the fixed 17-pixel top and
			// the toggle.
			responseButtons.Y = height - 3f * responseButtons.Height / 2f;
			toggle.Y = responseButtons.Y - toggle.Height - yPadding;
			toggle.X = (width - toggle.Width) / 2f;
			float textTop = 17f;
			message.Y = textTop + (toggle.Y - textTop - message.TextHeight) / 2f;
			message.X = (width - message.TextAreaWidth) / 2f;
			if (GameSettings.IsConsole)
			{
				// Each console prompt is centered horizontally over the matching hidden button.
				consoleAcceptButton.X = responseButtons.AcceptButton.X + (responseButtons.AcceptButton.Width - consoleAcceptButton.Width) / 2f;
				consoleAcceptButton.Y = height - (int)(consoleAcceptButton.Height * 1.5f);
				consoleRefuseButton.X = responseButtons.RefuseButton.X + (responseButtons.RefuseButton.Width - consoleRefuseButton.Width) / 2f;
				consoleRefuseButton.Y = consoleAcceptButton.Y;
			}
		}

		public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
		{
			// Only presses (Down) act; every event, handled or not, is still passed on to the base
			// class.
			if (mode == GamepadButtonMode.Down)
			{
				if (button == GamepadButton.A)
				{
					responseButtons.AcceptButton.OnClick();
				}
				else if (button == GamepadButton.B)
				{
					responseButtons.RefuseButton.OnClick();
				}
			}
			return base.OnGamepadOwnerButton(button, mode);
		}
	}
}
