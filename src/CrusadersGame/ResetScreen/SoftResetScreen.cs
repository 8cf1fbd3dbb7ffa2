/*
 * Drives the screen shown after a soft reset. Start stores the reset info and completion callback,
 * removes any earlier rewards panel and resets the background pan. PanBackground then shows the
 * rewards panel and pans the background up over 6 s. Closing the panel, by click or gamepad A,
 * drops gamepad ownership on console, invokes the completion callback and hides the screen.
 */
using System;
using CrusadersGame.Defs;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.GamePad;
using UnityGameEngine.GameScreenController;
using UnityGameEngine.Utilities;

namespace CrusadersGame.ResetScreen
{
	public class SoftResetScreen : UnityGameEngine.GameScreenController.GameScreen, IGamepadElementOwner
	{
		ResetBackground background;
		ResetAdventureCompletePanel completePanel;
		Action resetScreenComplete;
		UserResetHandler.ResetInfo resetInfo;
		AdventureDef AdventureDef;

		/// <summary>
		/// Empty, and GetDefaultGamepadElement returns null, so there are no navigable elements.
		/// </summary>
		IGamepadElement[] elements = {};

		public SoftResetScreen(Game parentGame, ScreenController screenController)
		{
			GraphicFactory.Instance.LoadFromResource<SpriteSheetLoader>("resetUI");
			background = new ResetBackground();
			completePanel = new ResetAdventureCompletePanel();
			
			this.screenController = screenController;
			this.parentGame = parentGame;
			addChild(background);
		}

		public override void Show()
		{
			DialogManager.Instance.HideAllActiveDialogs();
			Resize(GameSettings.ScreenWidth, GameSettings.ScreenHeight);
			base.Show();

			if (GameSettings.IsConsole)
				GamepadManager.Instance.PushOwner(this);
		}

		public override void Update(float timeElapsed)
		{
			base.Update(timeElapsed);
		}

		public void Start(UserResetHandler.ResetInfo resetInfo, Action resetScreenComplete)
		{
			// The timer is built with a 3-second duration and PanBackground as its callback; only
			// this local refers to it.
			var panTimer = new SimpleTimer(3.0f, PanBackground);
			background.PanUpPercent(0);

			// Removes any panel left from an earlier run so nothing shows before the rewards step.
			removeChild(completePanel);

			this.resetInfo = resetInfo;
			this.AdventureDef = resetInfo.AdventureBeforeReset;
			this.resetScreenComplete = resetScreenComplete;
		}

		void PanBackground()
		{
			ShowRewards();
			background.PanUp(6.0f);
		}

		public void ShowRewards()
		{
			completePanel.Show(resetInfo, AdventureDef, this);
			completePanel.OnClose = CloseClicked;
		}

		void CloseClicked()
		{

			if (GameSettings.IsConsole)
				GamepadManager.Instance.RemoveOwner(this);

			if (resetScreenComplete != null)
				resetScreenComplete();

			Hide();
		}

		public override void Resize(int width, int height)
		{
			base.Resize(width, height);
			background.PositionBasedOnScreenSize(width, height);

			completePanel.Layout(width, height);
		}

		// IGamepadElementOwner
		public IGamepadElement[] GetAllGamepadElements()
		{
			return elements;
		}

		public IGamepadElement GetDefaultGamepadElement()
		{
			return null;
		}

		/// <summary>
		/// Returns true for every button and mode, so the screen consumes all button input. Only A
		/// on press-down acts.
		/// </summary>
		public bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
		{
			if (mode == GamepadButtonMode.Down)
			{
				switch (button)
				{
					case GamepadButton.A:
						completePanel.CloseButtonPressed();
						break;
				}
			}
			return true;
		}

		public bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
		{
			return false;
		}
	}
}
