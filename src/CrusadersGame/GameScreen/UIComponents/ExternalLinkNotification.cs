/*
 * A small popup with a message, a button that opens an external link, and a close button, which
 * also hides itself after a timeout. Init must be called before showing: it sets the link, message
 * and button layout, starts the timeout and enables event reporting. Opening the link or hiding
 * records an event through ServerRequests, but at most one event is sent per Init. Whichever of
 * click, close or timeout comes first decides which event is sent.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class ExternalLinkNotification : Drawable
    {
        Drawable background = new Drawable("BGThin");
        Drawable messageText = new Drawable();

        DrawableButton linkButton = new DrawableButton("Button_SimpleGreen", "OK");
        DrawableButton closeButton = new DrawableButton("Button_SimpleRed", "Close");

        Dictionary<string, object> openEventData;
        Dictionary<string, object> closeEventData;

        string link;
        bool canSendClickNotifications;

        SimpleTimer timeout = new SimpleTimer();

        /// <summary>
        /// Builds a fixed 300 by 100 panel with placeholder text and puts the close button
        /// top-right; Init later moves both buttons to the bottom.
        /// </summary>
        public ExternalLinkNotification()
        {
            this.background.NineRect = Drawable.DefaultNineRect;
            this.background.Height = 100;
            this.background.Width = 300;

            this.messageText.TextAreaWidth = this.background.Width - 14;
            

            this.messageText.SetText("Come check out this awesome stream!", "Tiamat14", "center");
            this.messageText.X = 7;
            this.messageText.Y = (this.background.Height - this.messageText.TextHeight) / 2;

            this.background.MouseEnabled = false;
            this.messageText.MouseEnabled = false;

            this.addChild(this.background);
            this.addChild(this.messageText);

            this.addChild(this.linkButton);
            this.addChild(this.closeButton);

            this.closeButton.X = this.Width - this.closeButton.Width - 2;
            this.closeButton.Y = 2;

            this.linkButton.OnClick = OpenLink;
            this.closeButton.OnClick = Hide;
        }

        /// <summary>
        /// The event data is built once and reused. Opening the link does not hide the popup.
        /// </summary>
        public void OpenLink()
        {
            if (this.openEventData == null)
            {
                this.openEventData = new Dictionary<string, object> {
                    {"action", "notification_clicked"}
                };
            }
            this.sendClickNotifications(this.openEventData);
            Application.OpenURL(this.link);
        }

        public void Init(string message, string link, float timeout)
        {
            this.link = link;

            this.messageText.SetText(message, "Tiamat14", "center");
            this.linkButton.SetButtonText("Check it Out", "Tiamat14");

            // When the timeout elapses it calls Hide, which is the same route as the close button.
            this.timeout.Start(timeout, Hide);

            // Centres the pair of buttons with a 5-pixel gap. Example: a 300-wide panel with a
            // 120-wide link button and a 75-wide close button puts the link button at 50 and the
            // close button at 175.
            this.linkButton.X = (this.background.Width - this.linkButton.Width - this.closeButton.Width - 5) / 2;
            this.linkButton.Y = this.background.Height - this.linkButton.Height - 7;

            this.closeButton.X = this.linkButton.X + this.linkButton.Width + 5;
            this.closeButton.Y = this.linkButton.Y;

            // Centres the message vertically in the space above the buttons.
            this.messageText.Y = (this.closeButton.Y - this.messageText.TextHeight) / 2;

            this.canSendClickNotifications = true;  // Initialise for the button to send a click response
        }

        /// <summary>
        /// Records the close event only if nothing has been sent since Init. It also stops the
        /// timer so a manual close does not trigger a second Hide.
        /// </summary>
        public void Hide()
        {
            if (this.closeEventData == null)
            {
                this.closeEventData = new Dictionary<string, object> {
                    {"action", "notification_closed"}
                };
            }
            this.sendClickNotifications(this.closeEventData);
            this.RemoveFromParent();
            if (this.timeout.Active)
            {
                this.timeout.Stop();
            }
        }

        /// <summary>
        /// The flag is cleared before sending, and only Init sets it again.
        /// </summary>
        private void sendClickNotifications(Dictionary<string, object> data)
        {
            if (this.canSendClickNotifications)
            {
                this.canSendClickNotifications = false;  // This is to make sure we only send 1 response to the server
                ServerRequests.Instance.RecordEvent(data);
            }
        }
    }
}
