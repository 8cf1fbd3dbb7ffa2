/*
 * Builds a fixed-size dialog with instructions, a user ID label and five buttons: support,
 * feedback, forums, account reset and a chest claim. The constructor creates and lays out every
 * element once. Show must then be called, because the link handlers use the game reference it
 * stores. A chest claim goes to the server, and the reply sets the shared chest countdown.
 * SetupChestButton then disables the claim button and registers a per-frame countdown, which
 * re-enables the button at zero. Hide clears the waiting flag, then starts the game if it has not
 * started or resumes a paused tutorial.
 */
namespace CrusadersGame.Dialogs.Alpha {
	using System;
    using System.Collections.Generic;
    using System.Linq;
    using CrusadersGame.Defs;
    using CrusadersGame.GameScreen;
    using CrusadersGame.User;
    using UnityEngine;
    using UnityGameEngine;
    using UnityGameEngine.Core;
    using UnityGameEngine.Display;
    using UnityGameEngine.Dialogs;
    using static UnityGameEngine.Display.Animation;
    using UnityGameEngine.Utilities;

    public class AlphaDialog : Dialog {
		private DrawableButton addChests = new DrawableButton("Button_SimpleGreen", "Claim 5 Chests"); // DrawableButtons
		private DrawableButton support = new DrawableButton("Button_SimpleGreen", "Support");
		private DrawableButton feedback = new DrawableButton("Button_SimpleGreen", "Feedback");
		private DrawableButton forums = new DrawableButton("Button_SimpleGreen", "Forums");
		private DrawableButton reset = new DrawableButton("Button_SimpleGreen", "Reset Account");
		private Drawable userID = new Drawable(); // Drawable
		private Drawable instructions = new Drawable();
		private Drawable chestTimerText = new Drawable();
		private List<DrawableButton> buttons = new List<DrawableButton>(); // List
		private Drawable drawablesText = new Drawable(); // Drawable

		/// <summary>
		/// Seconds left until chests can be claimed again, as a float that drops by each frame's
		/// elapsed time. It is seeded from user data in Show or from the server reply in
		/// ChestsAdded.
		/// </summary>
		private float secondsLeftForChests;
		private GenericDialogBackground background; // GenericDialogBackground
		private int boxWidth = 750;
		private int boxHeight = 588;
		/// <summary>
		/// Keeps SetupChestButton from adding the timer text and frame callback more than once.
		/// Only Hide clears it.
		/// </summary>
		private bool isChestWaiting = false;
		private GameScreen.CrusadersGameController controller; // CrusadersGameController
		private Game game;
		private Action<bool> callbackFunction;
		/// <summary>
		/// Last whole-second value shown, so the timer text is rebuilt only when the rounded-up
		/// seconds change.
		/// </summary>
		private int displaySeconds;

		public AlphaDialog(Drawable parentClip) : base(parentClip) {
			this.SetGameObjectName("Alpha Dialog");
			// add background panel
			this.background = new GenericDialogBackground("IDLE CHAMPIONS ALPHA TEST", this.boxWidth, this.boxHeight, this.CloseClicked, false, true);
			this.addChild(this.background);

			this.addChild(this.instructions);

			// List order sets left-to-right placement in the layout loop below, so addChests,
			// added last, ends up rightmost.
			this.buttons.Add(this.support);
			this.buttons.Add(this.feedback);
			this.buttons.Add(this.forums);
			this.buttons.Add(this.reset); 
			this.buttons.Add(this.addChests);

			this.userID.X = 20;
			this.userID.Y = 10;
			this.addChild(this.userID);
			this.userID.SetText("UserID:" + GameSettings.UserID, "Verdana12", "left", 1f);

			foreach (DrawableButton button in this.buttons) {
			    this.addChild(button);
			}

			this.background.Layout(this.boxWidth, this.boxHeight);

			int xPad = 20;

			this.instructions.TextAreaWidth = this.boxWidth - xPad * 2;
			this.instructions.X = xPad;
			this.instructions.Y = 65f;

			string msg = "Welcome to the Idle Champions of the Forgotten Realms Alpha Test. Thanks for helping us test the game.\n\n";
			msg += "Below you will see buttons for Support, Feedback, Forums, Reset Account and Add Chests.\n\n";
			msg += "If you feel something in the game is broken or stuck report it in the Support system. This will allow us to more quickly check your account and resolve the problem\n\n";
			msg += "Use the Feedback link to leave your general thoughts about the game.\n\n";
			msg += "Discuss the game with your fellow alpha testers in the Forum.\n\n";
			msg += "If you would like to start the game over from the beginning use Reset Account.\n\n";
			msg += "Once a day you can claim 5 free Gold Chests.\n\n";
			msg += "{All data will be reset when the Alpha is over!}\n\n";
			msg += "Thanks again! Have Fun!";

			this.instructions.SetTextWithHighlightFormating(msg,Color.yellow,"Tiamat18","left",1f);

			// Splits the box width into Count + 1 equal gaps, so buttons sit on the inner
			// dividers: with 5 buttons, 750 / 6 = 125, giving slots at 125, 250, 375, 500 and 625.
			int buttonInterval = this.boxWidth / (this.buttons.Count + 1);
			// Reads TextHeight, so it must come after the instructions text is set; the buttons
			// sit 20 below the measured text.
			int buttonY = (int)(this.instructions.Y + this.instructions.TextHeight + 20f);

			int addPad = 25;
			int count = 0;
			foreach (var button in this.buttons) {
				// Subtracts 60, half of the 120 width set below, to center each button on its
				// slot; the first button gets X = 125 - 60 = 65.
				button.X = buttonInterval * (count + 1) - 60;
				button.Y = buttonY;
				addPad += 140;
				button.MatchTextSize = false;
				button.SetWidth(120);
				count++;
			}

			// Uses addChests' width and position after the loop has sized and placed it, putting
			// the timer 40 above the button. The timer text is only added as a child in
			// SetupChestButton.
			this.chestTimerText.TextAreaWidth = this.addChests.Width;
			this.chestTimerText.X = this.addChests.X;
			this.chestTimerText.Y = this.addChests.Y - 40;

			this.DialogWidth = this.boxWidth;
			this.DialogHeight = this.boxHeight;

			this.support.OnClick = this.SupportClicked;
			this.feedback.OnClick = this.FeedbackClicked;
			this.forums.OnClick = this.ForumsClicked;
			this.addChests.OnClick = this.AddChestsClicked;
			this.reset.OnClick = this.ResetClicked;
		} // end AlphaDialog

		private void SupportClicked() {
			// Nothing opens until the player confirms. The URL call uses this.game, which Show
			// assigns.
			GameDialogs.Instance.ShowPrettyMessageBox("Support will open a new browser tab", "Ok", "Cancel", (ok) => {
				if (ok) {
					this.game.OpenSupportURL();
				}
			}, null, false);
		}

		private void FeedbackClicked() {
			GameDialogs.Instance.ShowPrettyMessageBox("Feedback will open a new browser tab", "Ok", "Cancel", (ok) => {
				if (ok) {
					this.game.OpenURL(GameSettings.FeedbackURL);
				}
			}, null, false);
		}

		private void ForumsClicked() {
			GameDialogs.Instance.ShowPrettyMessageBox("Forums will open a new browser tab", "Ok", "Cancel", (ok) => {
				if (ok) {
					this.game.OpenURL(GameSettings.ForumURL);
				}
			}, null, false);
		}

		/// <summary>
		/// Switches the global monster speed override between 1 and 0.1; any value other than
		/// exactly 1 is set back to 1.
		/// </summary>
		private void ToggleSlowMonsters() {
			if (Monster.ADMIN_SPEED_OVERRIDE == 1f) {
				Monster.ADMIN_SPEED_OVERRIDE = 0.1f;
			} else {
				Monster.ADMIN_SPEED_OVERRIDE = 1f;
			}
		}

		private void AddChestsClicked() {
			// The server reply is handled in ChestsAdded.
			ServerRequests.Instance.AlphaChests(this.ChestsAdded);
		}

		private void ChestsAdded(Dictionary<string, object> deserializedResponse) {
			// Applies the reply's actions to user data first. The countdown starts only if the
			// reply carries alpha_chest_seconds_remaining; without it the button stays as it was.
			CrusadersGame.User.UserData.Instance.ReadActions(deserializedResponse);
			if (deserializedResponse.ContainsKey("alpha_chest_seconds_remaining")) {
				this.secondsLeftForChests = (float)SafeRead.Double(deserializedResponse, "alpha_chest_seconds_remaining");
				CrusadersGame.User.UserData.Instance.SecondsUntilAlphaChests = this.secondsLeftForChests;
				this.SetupChestButton();
			}
		}

		public void CloseClicked()
		{
			if (this.callbackFunction != null) {
				this.callbackFunction(false);
			}
			this.Hide();
		}

		/// <summary>
		/// Resets the waiting flag so a later Show can run SetupChestButton again.
		/// </summary>
		public override void Hide(bool instant = false) {
			this.isChestWaiting = false;
			// If the game has not started, closing this dialog starts it. Otherwise, the tutorial
			// resumes to match the PauseForDialog call in Show.
			if (!CrusadersGame.User.UserData.Instance.GameRef.GameStarted) {
				CrusadersGame.User.UserData.Instance.GameRef.StartGame();
			} else if (this.controller != null && this.controller.TutorialActive) {
				this.controller.TutorialController.ResumeAfterDialog();
			}
			base.Hide(instant);
		}

		private void ResetClicked() {
			GameDialogs.Instance.ShowPrettyMessageBox("Reset this account? All Data will be unlinked!", "Reset!", "Nevermind.", this.ResetConfirmed);
		}

		private void ResetConfirmed(bool reset) {
			if (reset) {
				// PreventSave is set on user data before the reset request is sent, and nothing in
				// this class clears it.
				CrusadersGame.User.UserData.Instance.PreventSave = true;
				ServerRequests.Instance.ResetExternalIDLookup(new RequestResponse(this.ResetReturned));
			}
		}

		private void ResetReturned(Dictionary<string, object> results) {
			// The reply's contents are ignored. Either button leads to ReShowMessage.
			GameDialogs.Instance.ShowPrettyMessageBox("Please close and restart the game to activate reset account.", "Ok", "Sure", this.ReShowMessage);
		}

		/// <summary>
		/// Reopens the same message with itself as callback, so the box comes back after every
		/// press.
		/// </summary>
		private void ReShowMessage(bool result) {
			GameDialogs.Instance.ShowPrettyMessageBox("Please close and restart the game to activate reset account.", "Ok", "Sure", this.ReShowMessage);
		}

		private void UserIDReloaded() {
			this.Hide();
			CrusadersGame.User.UserData.Instance.GameRef.ClearAndReload(false);
		}

		/// <summary>
		/// Disables the claim button, shows the formatted countdown and registers
		/// CountdownChestTimer with this dialog as the key.
		/// </summary>
		private void SetupChestButton() {
			if (!this.isChestWaiting) {
				this.isChestWaiting = true;
				this.addChests.Enabled = false;
				this.addChild(this.chestTimerText);
				this.chestTimerText.SetText("Available in:\n" + Utils.FormatCountdown(this.secondsLeftForChests), "Tiamat16", "center", 1f);
				EnterFrameManager.Instance.Add(this, this.CountdownChestTimer);
			}
		}

		/// <summary>
		/// Order matters: the countdown is read from user data, controller and game are stored for
		/// later handlers, any active tutorial is paused, and the dialog is attached to its parent
		/// and shown.
		/// </summary>
		public void Show(CrusadersGameController controller, Game game)
		{
			this.secondsLeftForChests = CrusadersGame.User.UserData.Instance.SecondsUntilAlphaChests;
			// Only a positive remaining time starts the countdown; zero or negative leaves the
			// claim button as it is.
			if (this.secondsLeftForChests > 0) {
				this.SetupChestButton();
			} 
			this.controller = controller;
			this.game = game;
			if (controller != null && controller.TutorialActive) {
				this.controller.TutorialController.PauseForDialog();
			}
			this.DialogWidth = this.boxWidth;
			this.DialogHeight = this.boxHeight;

			this.Active = true;

			this.parentClip.addChild(this);
			this.ShowDialog(null);
		} // end Show

		/// <summary>
		/// Called every frame with the elapsed seconds. With 90.3 seconds left, Math.Ceiling gives
		/// 91, and the text is redrawn only once the value rounds up to 90.
		/// </summary>
		private void CountdownChestTimer(float timeElapsed) {
			this.secondsLeftForChests -= timeElapsed;
			int seconds = (int)Math.Ceiling(this.secondsLeftForChests);
			if (seconds != this.displaySeconds) {
				this.displaySeconds = seconds;
				this.chestTimerText.SetText("Available in:\n" + Utils.FormatCountdown(this.secondsLeftForChests), "Tiamat16", "center", 1f);
			}
			// At zero or below, the timer text is removed, the button is re-enabled and the frame
			// callback is unregistered using the same key as Add.
			if (this.secondsLeftForChests <= 0f) {
				this.removeChild(this.chestTimerText);
				this.addChests.Enabled = true;
				EnterFrameManager.Instance.Remove(this);
			}
		}
	} // end AlphaDialog
} // end namespace CrusadersGame.Dialogs.Alpha
