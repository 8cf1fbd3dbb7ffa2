/*
 * Shows one chat user's name and mute state. When a message is given, it also shows that message
 * with a report button, and admins get timeout and ban buttons. Show stores the user, message and
 * ChatHandler, adds the admin controls only for admin users, and enables the buttons based on
 * whether the clicked user is the viewer. It then calls Layout, which adds or removes the message
 * controls and works out the dialog height from what is attached. Mute toggles through
 * ChatHandler. Report also mutes, and timeout and ban act only after a confirmation box returns
 * true.
 */
using UnityGameEngine.Display;

using UnityGameEngine.Dialogs;
using UnityEngine;
using CrusadersGame.ChatHandler;

namespace CrusadersGame.Dialogs
{
	/// <summary>
	/// A dialog box showing a chat user, with mute, report and admin actions.
	/// </summary>
	public class ChatUserMessageDialog : Dialog
	{
		protected GenericDialogBackground background;

		CrusadersGame.ChatHandler.ChatHandler chatHandler;
		ChatUserDef clickedUser;
		ChatMessageDef clickedMessage;

	    protected Drawable messageLabel = new Drawable();
		protected Drawable nameLabel = new Drawable();
		protected Drawable userNameText = new Drawable();
		protected Drawable muteLabel = new Drawable();

		protected Drawable userChatsBG = new Drawable("BGThin");
		protected Drawable userChats = new Drawable();
		protected DrawableButton reportButton = new DrawableButton("Button_SimpleRed", "Report and Mute");
		protected DrawableButton muteButton = new DrawableButton("Button_SimpleRed", "Mute");

		protected Drawable adminBG = new Drawable("BGThin");
		protected Drawable adminText = new Drawable();
		protected DrawableButton timeoutButton = new DrawableButton("Button_SimpleRed", "Timeout");
		protected DrawableButton banButton = new DrawableButton("Button_SimpleRed", "Ban");

		public ChatUserMessageDialog(Drawable parentClip) : base(parentClip)
		{
			// The background gets Close as its callback, and 500 × 300 is only a starting size,
			// because Layout resizes it to the content.
			background = new GenericDialogBackground("Chat User", 500, 300, Close, false, true);

			userChatsBG.NineRect = Drawable.DefaultNineRect;

			adminBG.NineRect = Drawable.DefaultNineRect;

			reportButton.OnClick = () => {
				Reported();
			};

			muteButton.OnClick = () => {
				Muted();
			};

			timeoutButton.OnClick = () => {
				Timeout();
			};

			banButton.OnClick = () => {
				Ban();
			};

			addChild(background);
			addChild(nameLabel);
			addChild(userNameText);
			addChild(muteLabel);
			addChild(messageLabel);

			addChild(userChatsBG);
			addChild(userChats);
			addChild(reportButton);
			addChild(muteButton);
			addChild(adminBG);
			addChild(adminText);
			addChild(timeoutButton);
			addChild(banButton);

			adminText.SetText("Admin Actions", "Tiamat16", "left");
			banButton.MatchTextSize = false;
			timeoutButton.MatchTextSize = false;
			reportButton.MatchTextSize = false;
			muteButton.MatchTextSize = false;
			ClickBackgroundToClose = true;
		}

		public void Show(ChatUserDef clickedUser, ChatHandler.ChatHandler chatHandler, ChatMessageDef message = null)
		{
			this.clickedUser = clickedUser;
			clickedMessage = message;
			this.chatHandler = chatHandler;

			nameLabel.SetText("Name:", "Tiamat20", "left");
			userNameText.SetText(string.Empty + clickedUser.Name, "Tiamat20", "left");

			muteLabel.SetText("Mute:", "Tiamat20", "left");

			messageLabel.SetText("Message:", "Tiamat20", "left");

			// The admin controls are always removed first so that a dialog reused for another user
			// never keeps admin buttons from an earlier Show; Layout later checks
			// adminBG.HasParent to decide on the admin section.
			removeChild(adminBG);
			removeChild(adminText);
			removeChild(timeoutButton);
			removeChild(banButton);

			if(chatHandler.IsAdminUser)
			{
				addChild(adminBG);
				addChild(adminText);
				addChild(timeoutButton);
				addChild(banButton);
			}

			muteButton.Enabled = true;
			reportButton.Enabled = true;

			// Users cannot mute or report themselves, so both buttons are disabled when the
			// clicked ID matches the viewer's own ID.
			if (chatHandler.UserID == clickedUser.ID)
			{
				muteButton.Enabled = false;
				reportButton.Enabled = false;
			}

			// The button label is the action it will perform: "Unmute" when the user is already
			// muted.
			muteButton.SetButtonText(chatHandler.IsUserMuted(clickedUser.ID) ? "Unmute" : "Mute", "Tiamat14", "left");
			// Layout must run after clickedMessage and the admin controls are set, because it
			// chooses sections and the height from them.
			Layout(500, 300);
			if (message != null)
			{
				userChats.SetText(message.Message, "Tiamat12", "left");
			}
			ShowDialog();
		}

		void Close()
		{
			Hide();
		}

		/// <summary>
		/// Reports the stored message, so it is only reachable when Show got a message, since
		/// Layout removes the report button otherwise.
		/// </summary>
		void Reported()
		{
			chatHandler.ReportMessage(clickedMessage);
			GameDialogs.Instance.ShowPrettyMessageBox("This message has been reported. Appropriate action will be taken.", "", "Close");
			reportButton.Enabled = false;
			// Muted toggles, so it is called only when the user is not yet muted; calling it on a
			// muted user would unmute them.
			if (!chatHandler.IsUserMuted(clickedUser.ID))
			{
				Muted();
			}
		}

		void Muted()
		{
			// Toggles the mute state and then relabels the button from the handler's state after
			// the change.
			if (!chatHandler.IsUserMuted(clickedUser.ID))
			{
				chatHandler.MuteUser(clickedUser.ID);
			}
			else
			{
				chatHandler.UnmuteUser(clickedUser.ID);
			}
			muteButton.SetButtonText(chatHandler.IsUserMuted(clickedUser.ID) ? "Unmute" : "Mute", "Tiamat14", "left");
		}

		void Timeout()
		{
			// Kicking happens in KickIfSuccess and only if the confirmation box reports true.
			GameDialogs.Instance.ShowPrettyMessageBox("Are you sure you want to kick?", "Yes", "Oops", KickIfSuccess);

		}

		void KickIfSuccess(bool success)
		{
			if (success)
			{
				chatHandler.KickUser(clickedUser.ID);
			}
			Debug.Log("Banned");
		}

		void Ban()
		{
			GameDialogs.Instance.ShowPrettyMessageBox("Are you sure you want to ban?", "Yes", "Oops", BanIfSuccess);
		}

		void BanIfSuccess(bool success)
		{
			if (success)
			{
				// The ban is sent only on a true result from the confirmation box.
				chatHandler.BanUser(clickedUser.ID);
			}
			Debug.Log("Banned");
		}
		/// <summary>
		/// The height argument is replaced by a value computed from the attached controls, so only
		/// width matters to the result.
		/// </summary>
		public void Layout(int width, int height)
		{
			adminBG.Height = 90f;

			DrawableButton[] buttons = new DrawableButton[4] {reportButton, muteButton, timeoutButton, banButton};

			foreach (var button in buttons)
			{
				float imageRatio = .25f;
				// Each button is a quarter of the width, at least 65, with height a quarter of
				// that. Width 500 gives 125 × 31.
				int newWidth = width / 4;
				newWidth = newWidth < 65 ? 65 : newWidth;
				button.SetWidth(newWidth);
				button.SetHeight((int)(newWidth * imageRatio));
			}

			float bottomYPosition = 40;

			nameLabel.X = 12;
			nameLabel.Y = bottomYPosition;
			userNameText.X = nameLabel.X + nameLabel.TextWidth + 10f;
			userNameText.Y = bottomYPosition;

			muteLabel.X = nameLabel.X;
			muteLabel.Y = userNameText.Y + userNameText.TextHeight + 20;

			muteButton.X = muteLabel.X + muteLabel.TextWidth + 10f;
			muteButton.Y = muteLabel.Y + (muteLabel.TextHeight - muteButton.Height) / 2;

			// The message section is attached only when a message was given; otherwise the next
			// branch detaches it so it takes no space.
			if (clickedMessage != null)
			{
				addChild(reportButton);
				addChild(messageLabel);
				addChild(userChatsBG);
				addChild(userChats);

				messageLabel.X = nameLabel.X;
				messageLabel.Y = muteLabel.Y + muteLabel.TextHeight + 15;

				userChatsBG.X = 7f;
				userChatsBG.Y = messageLabel.Y + messageLabel.TextHeight + 5;
				userChatsBG.Width = width - userChatsBG.X - 7f;

				userChats.X = userChatsBG.X + 7;
				userChats.Y = userChatsBG.Y + 10f;

				userChats.TextAreaWidth = userChatsBG.Width - 14f;
				userChats.SetText(clickedMessage.Message, "Tiamat12", "left");
				userChatsBG.Height = userChats.TextHeight + 20f;

				reportButton.X = width - reportButton.Width - 10f;
				reportButton.Y = userChatsBG.Y + userChatsBG.Height + 5f;
				// With a message, the content ends 20 below the report button, which is
				// right-aligned 10 in from the edge.
				height = (int)(reportButton.Y + reportButton.Height + 20f);
			}
			else
			{

				removeChild(messageLabel);
				removeChild(reportButton);
				removeChild(userChats);
				removeChild(userChatsBG);
				height = (int)(muteButton.Y + muteButton.Height + 20f);
			}

			// The admin section goes below everything else and adds its 90 height plus 20 to the
			// total.
			if (adminBG.HasParent)
			{
				adminBG.X = 7f;
				adminBG.Y = height;
				adminBG.Width = width - adminBG.X - 7f;

				adminText.X = adminBG.X + 7;
				adminText.Y = adminBG.Y + 5f;

				// The two admin buttons sit at a quarter and three quarters of the free width. A
				// 500-wide background with 125-wide buttons gives offsets of about 94 and 281.
				timeoutButton.X = background.X + (background.Width - timeoutButton.Width) / 4;
				timeoutButton.Y = adminText.Y + adminText.Height + 10f;

				banButton.X = background.X + 3 * (background.Width - banButton.Width) / 4;
				banButton.Y = timeoutButton.Y;

				height = (int)(adminBG.Y + adminBG.Height + 20f);
			}

			DialogWidth = width;
			DialogHeight = height;
			// The background is laid out last, because it needs the final height computed above.
			background.Layout(width, height);
		}
	}
}
