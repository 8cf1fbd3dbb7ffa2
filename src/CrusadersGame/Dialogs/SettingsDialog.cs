/*
 * Shows a settings dialog: a settings panel inside a titled background that also closes when the
 * background is clicked. Init must run before Show, Layout or ResolutionChanged, because those use
 * the panel that Init creates once. After a non-null controller is stored, later Init calls do
 * nothing. Show reloads the panel with current campaign data, lays it out and pauses an active
 * tutorial, and Hide resumes it. A hide request from the panel, or any dialog it opens, closes
 * this dialog.
 */
using UnityEngine;

using UnityGameEngine.Dialogs;

using CrusadersGame.Dialogs.Settings;
using CrusadersGame.GameScreen;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs
{
	class SettingsDialog : Dialog
	{
		GenericDialogBackground dialogBG;

		SettingsPanel settingsPanel;

		CrusadersGameController gameController;

		public SettingsDialog(Drawable parentClip) : base(parentClip)
		{
			dialogBG = new GenericDialogBackground("Settings", 400, 500, () =>
			{
				Hide(false);
			}, false, true);
			// Strips the bottom chain corners and all four border corners, which leaves only the
			// top chain corners.
			dialogBG.chainFlair.BottomLeft.RemoveFromParent();
			dialogBG.chainFlair.BottomRight.RemoveFromParent();

			dialogBG.borderFlair.BottomLeft.RemoveFromParent();
			dialogBG.borderFlair.BottomRight.RemoveFromParent();

			dialogBG.borderFlair.TopRight.RemoveFromParent();
			dialogBG.borderFlair.TopLeft.RemoveFromParent();

			addChild(dialogBG);

			ClickBackgroundToClose = true;

			// The console context menu is made only here, so Layout must check IsConsole in the
			// same way before it uses it.
			if (GameSettings.IsConsole)
			{
				var contextMenuItems = new UnityGameEngine.GamePad.ConsoleButtonData[1]
				{
					GetCMBData(GamepadButton.A, "$Select", "Tiamat22", null)
				};
				SetBottomContextMenu(contextMenuItems, true, true);
				addChild(bottomContextMenu);
			}
		}

		void OnCloseButtonClicked()
		{
			Hide(false);
		}

		public void Init(CrusadersGameController gameController)
		{
			if (this.gameController == null)
			{
				this.gameController = gameController;

				if (settingsPanel == null)
				{
					settingsPanel = new SettingsPanel(gameController);
					settingsPanel.OnHide = () =>
					{
						Hide();
					};
					settingsPanel.OnDialogShown += OtherDialogShown;
					addChild(settingsPanel);
				}
				// A null controller gives the panel null campaign data.
				ActiveCampaignData campaignData = gameController == null ? null : gameController.ActiveCampaignData;
				settingsPanel.Init(campaignData);
			}
		}

		void OtherDialogShown()
		{
			OnCloseButtonClicked();
		}

		public void Show()
		{
			if (gameController != null && gameController.TutorialActive)
				gameController.TutorialController.PauseForDialog();

			// The panel is loaded again on each Show, so it reflects the campaign data of that
			// moment.
			settingsPanel.Init(gameController == null ? null : gameController.ActiveCampaignData);
			
			Layout();

			ShowDialog(null);
		}

		public override void Hide(bool instant = false)
		{
			// This pairs with the pause in Show and runs on every close path.
			if (gameController != null && gameController.TutorialActive)
				gameController.TutorialController.ResumeAfterDialog();
			
			base.Hide(instant);
		}

		public override void ResolutionChanged(int width, int height)
		{
			base.ResolutionChanged(width, height);

			settingsPanel.ResolutionChanged(width, height);
		}

		public void Layout()
		{
			int w = 525;
			// The panel is laid out first, since the background height is the title height plus
			// the panel height. The background is 525 + 32 = 557 wide, and the panel sits 16 in
			// from its left edge.
			settingsPanel.Layout(-1, -1);

			dialogBG.Layout(w + 32, (int) (dialogBG.TitleBoxHeight + settingsPanel.Height));
			
			settingsPanel.X = dialogBG.X + 16;
			settingsPanel.Y = dialogBG.BottomOfTitleBar + 12;

			if (GameSettings.IsConsole)
			{
				bottomContextMenu.Layout((int)dialogBG.Width, 60);
				bottomContextMenu.X = 0;
				// At 60 high and 30 above the bottom edge, the menu hangs half below the
				// background.
				bottomContextMenu.Y = (int)dialogBG.Height - 30;
			}
		}

		public override IGamepadElement GetDefaultGamepadElement()
		{
			// Falls back to null when the dialog has no gamepad elements.
			IGamepadElement[] elements = GetAllGamepadElements();
			if (elements.Length > 0)
				return elements[0];
			return null;
		}

		public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
		{
			return base.OnGamepadOwnerButton(button, mode);
		}

		public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
		{
			return base.OnGamepadOwnerAxis(axis, mode, vector);
		}
	}
}
