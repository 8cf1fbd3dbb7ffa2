/*
 * Centre label for a menu wheel: a title, an A "Open" prompt, and optional D-pad "Set Hotkey"
 * prompts. Init sets the title, attaches the D-pad prompts chosen by hotkeyShow, and calls Layout.
 * Layout uses HasParent to learn which prompts are attached and stacks them below A.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.VisualEffects;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using CrusadersGame.User;

namespace CrusadersGame.GamePad
{
	public class MenuWheelCenterDisplay : Drawable
	{
		/// <summary>
		/// Chooses which D-pad hotkey prompts appear. None attaches neither.
		/// </summary>
		public enum HotkeyShow
		{
			None,
			Left,
			Right,
			Both,
		}

		private DropShadowText title = new DropShadowText();

		private ConsoleButton contextButtonA = new ConsoleButton();
		private ConsoleButton contextButtonDPL = new ConsoleButton();
		private ConsoleButton contextButtonDPR = new ConsoleButton();

		public MenuWheelCenterDisplay()
		{
			this.addChild(title);

			this.addChild(contextButtonA);
			this.contextButtonA.Init(new ConsoleButtonData(GamepadButton.A, "$Open", "Tiamat26", new int?(48)));

			this.contextButtonDPL.Init(new ConsoleButtonData(GamepadButton.DPadLeft, "$Set Hotkey", "Tiamat18", new int?(32)));
			this.contextButtonDPR.Init(new ConsoleButtonData(GamepadButton.DPadRight, "$Set Hotkey", "Tiamat18", new int?(32)));
		}

		public void Init(string titleText, int width, MenuWheelCenterDisplay.HotkeyShow hotkeyShow)
		{
			// The width becomes the title's text area, and Layout centres the title on it.
			this.title.TextAreaWidth = width;
			this.title.SetText(titleText, "Tiamat36", "center");

			this.removeChild(this.contextButtonDPL);
			this.removeChild(this.contextButtonDPR);

			switch (hotkeyShow)
			{
				case HotkeyShow.Left:
					this.addChild(contextButtonDPL);
					break;

				case HotkeyShow.Right:
					this.addChild(contextButtonDPR);
					break;

				case HotkeyShow.Both:
					this.addChild(contextButtonDPL);
					this.addChild(contextButtonDPR);
					break;
			}

			Layout();
		}

		private void Layout()
		{
			this.title.X = -title.TextAreaWidth / 2;
			// The title is centred vertically 35 pixels above the origin.
			this.title.Y = -title.TextHeight / 2 - 35;

			contextButtonA.X = -contextButtonA.Width / 2;
			contextButtonA.Y = 25f;

			// Prompts start 8 pixels below the A prompt, with a 2-pixel gap after each one.
			float nextY = contextButtonA.Y + contextButtonA.Height + 8;

			if (contextButtonDPL.HasParent)
			{
				contextButtonDPL.X = -contextButtonDPL.Width / 2;
				contextButtonDPL.Y = nextY;
				nextY += contextButtonDPL.Height + 2;
			}

			if (contextButtonDPR.HasParent)
			{
				// When both prompts show, the right one takes the left one's X, so their left
				// edges line up.
				contextButtonDPR.X = contextButtonDPL.HasParent ? contextButtonDPL.X : -contextButtonDPR.Width / 2;
				contextButtonDPR.Y = nextY;
				nextY += contextButtonDPL.Height + 2;
			}
		}
	}
}
