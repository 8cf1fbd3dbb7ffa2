/*
 * Builds the narrow box at the bar's right edge: a stretched background with News, Change Log and
 * Support buttons stacked vertically. A chat button and a hotkey info display are added and then
 * removed in the constructor, so neither shows, although Layout still positions both. Pressing a
 * button shows a tooltip naming it until the next global mouse-up. A click opens the matching
 * dialog, and Support asks for confirmation before opening the support URL.
 */
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using CrusadersGame.Dialogs;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	public class BottomRightMenuBox : Drawable
	{
		CrusadersGameController controller;

		public System.Action OnChatPressed;

		Drawable background = new Drawable("BottomBarRightSide_BG");
		ButtonWithIcon chatButton = new ButtonWithIcon();
		ButtonWithIcon newsButton = new ButtonWithIcon();
		ButtonWithIcon changeLogButton = new ButtonWithIcon();
		ButtonWithIcon supportButton = new ButtonWithIcon();
		ColoredGameToolTip tooltip = new ColoredGameToolTip();

		HotKeyInfoDisplay hotKeyInfo = new HotKeyInfoDisplay();
		/// <summary>
		/// A single tooltip data object is rebuilt with each button's text.
		/// </summary>
		private ToolTipData data = new ToolTipData(null);

		public BottomRightMenuBox(CrusadersGameController controller)
		{
			this.controller = controller;


			background.NineRect = Drawable.DefaultNineRect;

			chatButton.SetButtonBG("Button_SimpleBlue");
			newsButton.SetButtonBG("Button_SimpleBlue");
			changeLogButton.SetButtonBG("Button_SimpleBlue");
			supportButton.SetButtonBG("Button_SimpleBlue");

			chatButton.SetIcon("Icon_Social_Chat", 25, 22);
			newsButton.SetIcon("Icon_Social_News", 25, 22);
			changeLogButton.SetIcon("Icon_Social_Forums", 25, 22);
			supportButton.SetIcon("Icon_Social_Social", 25, 22);

			newsButton.Button.background.Events.MouseDown += (button) => { OnButtonOverAndListen(button, "News"); };
			changeLogButton.Button.background.Events.MouseDown += (button) => { OnButtonOverAndListen(button, "Change Log"); };
			supportButton.Button.background.Events.MouseDown += (button) => { OnButtonOverAndListen(button, "Support"); };


			chatButton.OnClick += ChatPressed;
			newsButton.OnClick += NewsPressed;
			changeLogButton.OnClick += ChangeLogPressed;
			supportButton.OnClick += SupportPressed;

			tooltip.MouseEnabled = false;
			tooltip.MouseChildren = false;

			addChild(background);
			addChild(chatButton);
			addChild(newsButton);
			addChild(changeLogButton);
			addChild(supportButton);
			addChild(hotKeyInfo);

			this.removeChild(chatButton);
			this.removeChild(hotKeyInfo);

		}

		/// <summary>
		/// Listens for MouseUpdater's mouse-up so the tooltip closes wherever the button is
		/// released. The handler unsubscribes itself, so each press adds one subscription and the
		/// next mouse-up removes it.
		/// </summary>
		private void OnButtonOverAndListen(Drawable button, string text)
		{
			OnButtonOver(button, text);
			MouseUpdater.Instance.MouseUp += OnButtonExitAndStopListen;
		}

		private void OnButtonExitAndStopListen(Vector2 v)
		{
			OnButtonExit();
			MouseUpdater.Instance.MouseUp -= OnButtonExitAndStopListen;
		}

		public void OnButtonOver(Drawable button, string text)
		{
			data.BuildFromDescription(text);
			tooltip.Init(data);
			tooltip.SetBackground("BGThin");
			tooltip.SetArrow(true, "ToolTip_AboveArrow");
			tooltip.SetGarnishes(false, false);
			// The tooltip goes on the dialog UI layer at the button's screen X and vertical
			// middle, positioned to the left.
			tooltip.Show(DialogManager.Instance.GetUILayer(), button.ScreenX, (int)(button.ScreenY + button.Height / 2), ColoredGameToolTip.Position.Left);
			tooltip.MouseEnabled = false;
			tooltip.MouseChildren = false;
		}

		public void OnButtonExit()
		{
			tooltip.RemoveFromParent();
		}

		public void Layout(int width, int height)
		{
			background.Width = width;
			background.Height = height;

			chatButton.SetYOffset(-1);
			newsButton.SetYOffset(-2);
			changeLogButton.SetYOffset(-1);
			supportButton.SetYOffset(-2);

			chatButton.Layout(37, 36);
			newsButton.Layout(37, 36);
			changeLogButton.Layout(37, 36);
			supportButton.Layout(37, 36);

			int pad = 13;
			int buttonCount = 4;
			int space = (int)((height - 2 - (pad + newsButton.Height * buttonCount)) / (buttonCount - 1));
			if (space < 0)
			{
				pad += space * (buttonCount - 1);
				space = 0;
			}

			// Three evenly spaced slots with a 10-pixel allowance. If height is 245 and buttons
			// report height 36, then space = 61, pad = 61 - 23 = 38 and space becomes 61 - 26 =
			// 35, so the buttons sit at Y 38, 109 and 180.
			buttonCount = 3;
			int extra = 10;
			space = (int)(height / (buttonCount + 1));
			pad = space - (int)(newsButton.Height + extra) / 2;
			space = space - (int)(newsButton.Height - extra);

			newsButton.Y = pad;
			changeLogButton.Y = newsButton.Y + newsButton.Height + space;
			supportButton.Y = changeLogButton.Y + changeLogButton.Height + space;
			// Centres the buttons with a 7-pixel nudge; a width of 56 and a button width of 37
			// give X of about 13.
			newsButton.X = changeLogButton.X = supportButton.X = chatButton.X = (width + 7 - chatButton.Width) / 2;

			// Centres the hotkey display under the Support button and vertically in the space left
			// below it.
			hotKeyInfo.X = supportButton.X + (supportButton.Width - hotKeyInfo.Icon.Width) / 2;
			pad = (int)(supportButton.Y + supportButton.Height);
			hotKeyInfo.Y = pad + (background.Height - pad - hotKeyInfo.Icon.Height) / 2;
		}

		private void ChatPressed()
		{
			// The callback is optional and is set by the bottom bar to its UI controller's chat
			// toggle.
			if (OnChatPressed != null) { OnChatPressed(); }
		}

		private void NewsPressed()
		{
			GameDialogs.Instance.ShowNewsDialog(controller.UserData);
		}

		private void ChangeLogPressed()
		{
			GameDialogs.Instance.ShowChangelogDialog(controller.UserData);
		}

		private void SupportPressed()
		{
			// Opens the support URL only when the player confirms; cancelling does nothing.
			GameDialogs.Instance.ShowPrettyMessageBox("Support will open a new browser tab", "Ok", "Cancel", (ok) =>
			{
				if (ok)
				{
					controller.Game.OpenSupportURL();
				}
			});
		}
	}
}
