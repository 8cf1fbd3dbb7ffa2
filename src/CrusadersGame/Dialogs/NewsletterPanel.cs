/*
 * Runs the newsletter subscription dialog as a series of screens that all reuse one
 * FancyIconDisplay child. Init picks the first screen from UserData's sign-up flag. Each Show
 * method re-inits the display with its texts, adds or removes the email text field and wires its
 * buttons: gamepad-bound buttons on console, mouse buttons otherwise. Every screen ends in
 * LayoutDisplay, which also notifies the host through ParentLayout. Submitting validates the
 * entered email before UserData is asked to store it, and unsubscribing shows a processing state
 * until UserData answers.
 */
using System;
using System.Collections.Generic;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
 
using UnityEngine;
using CrusadersGame.User;

namespace CrusadersGame.Dialogs
{
	public class NewsletterPanel : Drawable
	{
		/// <summary>
		/// Called after every layout of the display, so the host can reposition itself around the
		/// new content. It may be null.
		/// </summary>
		public Action ParentLayout;
		private FancyIconDisplay fancyIconDisplay = new FancyIconDisplay();
		/// <summary>
		/// Stays false until Init runs, and decides whether the sign-up screen shows
		/// exclusiveContentGraphic.
		/// </summary>
		private bool showIcon = false;
		/// <summary>
		/// Inserted into the sign-up description. Init overwrites this default before any screen is
		/// built.
		/// </summary>
		private string exclusiveContent = "get exclusive content";
		UniformScaledGraphic exclusiveContentGraphic = new UniformScaledGraphic();
		/// <summary>
		/// Raised by Close, which every Cancel and Close button calls. It may be null.
		/// </summary>
		public Action OnClose;

		public NewsletterPanel ()
		{
			addChild(fancyIconDisplay);
			// Lets gamepad navigation reach the panel; its buttons live in the display child.
			isGamepadTraversible = true;
		}
			
		/// <summary>
		/// Must be called before the panel shows anything. It sets the icon state and the
		/// description text first, because ShowSignUpForNewsletter reads both while building its
		/// screen.
		/// </summary>
		public void Init()
		{
			showIcon = true;
			exclusiveContent = "get Hitch";
			exclusiveContentGraphic.SetGraphicByID(1027, 1);
			if (!CrusadersGame.User.UserData.Instance.SignedUpForNewsLetter)
			{
				ShowSignUpForNewsletter();
			}
			else
			{
				ShowYouveAlreadySignedUp(CrusadersGame.User.UserData.Instance.NewsletterEmail);
			}
		}


		public void Close(bool instant = false)
		{
			// This runs before OnClose, so the display has no text field left by the time the host
			// handles the close.
			fancyIconDisplay.RemoveTextField();
			if (OnClose != null)
			{
				OnClose();
			}		
		}

		private void ShowSignUpForNewsletter()
		{
			// Each screen starts with Init on the shared display, which replaces the previous
			// title, texts and buttons. This description embeds exclusiveContent.
			fancyIconDisplay.Init(702, "Newsletter Sign-Up", $"Keep up to date with exciting new content, events, and {exclusiveContent}!", "Please enter your email below", null);
			fancyIconDisplay.SetFonts("Tiamat20", "Verdana14", "Verdana12");
			fancyIconDisplay.AddTextField();

			if (showIcon)
			{
				fancyIconDisplay.Content = exclusiveContentGraphic;
				fancyIconDisplay.addChild(fancyIconDisplay.Content);
			}
			// Console builds get a single Submit button bound to A and no Cancel. Elsewhere, a
			// Cancel button closes the panel.
			if (GameSettings.IsConsole)
			{
				fancyIconDisplay.SetConsoleButtons(new List<string>{"Submit"}, new List<Action>{() => SubmitEmail(ShowThankYouForSigningUpMessage)}, new List<GamepadButton>{ GamepadButton.A});
			}
			else
			{
				fancyIconDisplay.SetButtons(new List<string> {"Submit", "Cancel"}, new List<Action>{() => SubmitEmail(ShowThankYouForSigningUpMessage), () => Close()});
			}
			LayoutDisplay();
		}

		private void ShowYouveAlreadySignedUp(string email)
		{
			fancyIconDisplay.Init(702, "Newsletter Sign-Up", $"You have already signed up for the newsletter with \"{email}\"", string.Empty, null);
			fancyIconDisplay.SetFonts("Tiamat20", "Verdana14", "Verdana12");
			fancyIconDisplay.RemoveTextField();
			if (GameSettings.IsConsole)
			{
				// On console the two actions are bound to X and Y. Only the mouse layout has a
				// Close button.
				fancyIconDisplay.SetConsoleButtons(new List<string> {"Change Email", "Unsubscribe"}, new List<Action>{() => ShowResignUpForNewsletter(), () => ShowUnsubscribeAreYouSure()}, new List<GamepadButton> {GamepadButton.X, GamepadButton.Y});
			}
			else
			{
				fancyIconDisplay.SetButtons(new List<string> {"Change Email", "Unsubscribe", "Close"}, new List<Action> {() => ShowResignUpForNewsletter(), () => ShowUnsubscribeAreYouSure(), () => Close()});
			}
			LayoutDisplay();
		}

		private void ShowUnsubscribeAreYouSure()
		{
			fancyIconDisplay.Init(702, "Newsletter Sign-Up", "Are you sure you would like to unsubscribe?", $"You will no longer receive notifications for new events and exclusive content.", null);
			fancyIconDisplay.SetFonts("Tiamat20", "Verdana14", "Verdana12");
			fancyIconDisplay.RemoveTextField();

			if (GameSettings.IsConsole)
			{
				// Unsubscribe shows a processing state first, then ShowSuccessfulUnsubscribe once
				// UserData replies.
				fancyIconDisplay.SetConsoleButtons(new List<string>{"Unsubscribe"}, new List<Action>{() => Unsubscribe(ShowSuccessfulUnsubscribe)}, new List<GamepadButton> {GamepadButton.A});
			}
			else
			{
				fancyIconDisplay.SetButtons(new List<string> {"Unsubscribe", "Cancel"}, new List<Action> {() => Unsubscribe(ShowSuccessfulUnsubscribe), () => Close()});
			}
			
			LayoutDisplay();
		}

		private void ShowSuccessfulUnsubscribe()
		{
			fancyIconDisplay.Init(702, "Newsletter Sign-Up", "You have successfully unsubscribed.", string.Empty, null);
			fancyIconDisplay.SetFonts("Tiamat20", "Verdana14", "Verdana12");
			fancyIconDisplay.RemoveTextField();			
			if (GameSettings.IsConsole)
			{
				// On console, result screens get empty button lists, so the display offers no
				// button here. The mouse layout offers Close.
				fancyIconDisplay.SetConsoleButtons(new List<string>(), new List<Action>{}, new List<GamepadButton> {});
			}
			else
			{
				fancyIconDisplay.SetButtons(new List<string> {"Close"}, new List<Action> {() => Close()});
			}
			
			LayoutDisplay();
		}

		private void ShowResignUpForNewsletter()
		{
			fancyIconDisplay.Init(702, "Newsletter Sign-Up", "Please enter a new email.", string.Empty, null);
			fancyIconDisplay.SetFonts("Tiamat20", "Verdana14", "Verdana12");
			fancyIconDisplay.AddTextField();
			if (GameSettings.IsConsole)
			{
				// A valid new email goes through the same Subscribe path as a first sign-up, but
				// ends on the email-changed screen.
				fancyIconDisplay.SetConsoleButtons(new List<string>{"Submit"}, new List<Action> {() => SubmitEmail(ShowSuccessfulEmailChange)}, new List<GamepadButton> {GamepadButton.A});
			}
			else
			{
				fancyIconDisplay.SetButtons(new List<string> {"Submit", "Cancel"}, new List<Action> {() => SubmitEmail(ShowSuccessfulEmailChange), () => Close()});
			}
			LayoutDisplay();
		}

		private void ShowSuccessfulEmailChange()
		{
			fancyIconDisplay.Init(702, "Newsletter Sign-Up", "You have successfully changed your email.", "We hope you enjoy the exclusive content and updates on new contents!", null);
			fancyIconDisplay.SetFonts("Tiamat20", "Verdana14", "Verdana12");
			fancyIconDisplay.RemoveTextField();
			if (GameSettings.IsConsole)
			{
				fancyIconDisplay.SetConsoleButtons(new List<string>(), new List<Action>{}, new List<GamepadButton> {});
			}
			else
			{
				fancyIconDisplay.SetButtons(new List<string> {"Close"}, new List<Action> {() => Close()});
			}
			LayoutDisplay();
		}

		private void ShowInvalidEmailMessage(string email)
		{
			// Reached when validation fails. The entered text is echoed back, and the field is
			// shown again for another try.
			fancyIconDisplay.Init(702, "Newsletter Sign-Up", $"\"{email}\" does not appear to be a valid email address", "Try re-entering your email", null);
			fancyIconDisplay.AddTextField();
			if (GameSettings.IsConsole)
			{
				fancyIconDisplay.SetConsoleButtons(new List<string> {"Retry"}, new List<Action> {() => SubmitEmail(ShowThankYouForSigningUpMessage)}, new List<GamepadButton> {GamepadButton.A});
			}
			else
			{
				fancyIconDisplay.SetButtons(new List<string> {"Retry", "Close"}, new List<Action> {() => SubmitEmail(ShowThankYouForSigningUpMessage), () => Close()});
			}
			LayoutDisplay();
		}

		private void ShowProcessingMessage()
		{
			// Unlike the other screens, this keeps the current title. It only replaces the
			// description and disables the buttons, so nothing can be pressed while UserData's
			// reply is pending.
			fancyIconDisplay.SetDescription("Processing...");
			fancyIconDisplay.DisableButtons();
			LayoutDisplay();
		}

		private void ShowThankYouForSigningUpMessage()
		{
			fancyIconDisplay.Init(702, "Newsletter Sign-Up", "Thank you for signing up!", string.Empty, null);
			fancyIconDisplay.RemoveTextField();
			if (GameSettings.IsConsole)
			{
				fancyIconDisplay.SetConsoleButtons(new List<string>(), new List<Action>{}, new List<GamepadButton> {});
			}
			else
			{
				fancyIconDisplay.SetButtons(new List<string> {"Close"}, new List<Action> {() => Close()});
			}
			LayoutDisplay();
		}

		private void LayoutDisplay()
		{
            // The host is notified only after the display has laid itself out, so it sees the
            // display's new size.
            fancyIconDisplay.Layout(360, -1, 30);
			if (ParentLayout != null)
			{
				ParentLayout();
			}
		}
			
		private void SubmitEmail(Action onSuccess)
		{
			// Reads whatever is in the text field at the moment the button is pressed.
			// IsValidEmail is an extension on string.
			string email = fancyIconDisplay.GetTextFromTextField();
			if (email.IsValidEmail())
			{
				// Valid input is sent to UserData, and onSuccess runs only when its callback comes
				// back. Invalid input rebuilds the screen with a retry prompt instead, without
				// contacting UserData.
				Subscribe(email, () => onSuccess());
			}		
			else
			{
				ShowInvalidEmailMessage(email);
			}
		}

		private void Subscribe(string email, Action WhenDone)
		{
            // The response dictionary isn't read; WhenDone runs whenever the callback fires.
            CrusadersGame.User.UserData.Instance.SubmitNewsletterEmail(email, delegate(Dictionary<string, object> d)
			{
				WhenDone();
			});
		}

		private void Unsubscribe(Action whenDone)
		{
			// The processing state goes up before the request is sent, so the display is already
			// locked when a quick reply replaces it.
			ShowProcessingMessage();
            CrusadersGame.User.UserData.Instance.UnsubscribeNewsletter(delegate(Dictionary<string, object> d)
			{
				whenDone();
			});
		}

		public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
        {
	        // Returns true only when the display consumed the button, letting the caller pass
	        // unhandled input on.
	        if (fancyIconDisplay.OnGamepadButton(button, mode))
	        {
		        return true;
	        }
	        return false;
        }
    }
}
