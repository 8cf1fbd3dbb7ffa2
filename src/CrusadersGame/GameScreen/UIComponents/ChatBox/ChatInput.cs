/*
 * Bottom input row of the chat panel. It shows the typed message as a masked text label over a
 * background. Clicking the background registers OnGUI with GUIManager, which draws a transparent
 * Unity IMGUI text field in the same place and sends the text on Return. The next MouseDown from
 * MouseUpdater removes the field and shows the typed text in the label again. After a disconnect,
 * the label gives way to a reconnect button until that button is clicked.
 */
using System;
using CrusadersGame.Dialogs;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.ChatBox
{
    public class ChatInput : Drawable
    {
        /// <summary>
        /// Width kept free at the right edge for the panel's resize button. Layout and OnGUI use
        /// the same value as a literal.
        /// </summary>
        private const int resizeWidth = 36;

        private ChatBox chatBox;

        public Action<string> OnMessage;

        public Action OnReconnect;

        protected DrawableButton reconnectButton = new DrawableButton("Button_SimpleBlue", "Reconnect");

        protected Drawable background = new Drawable("ChatBoxBottom");

        protected Drawable textfieldReplacement = new Drawable();

        protected Drawable mask = new Drawable();

        private string chatMessage = string.Empty;

        private Rect textfieldRect = default(Rect);

        public ChatInput(ChatBox chatBox)
        {
            this.chatBox = chatBox;
            this.background.NineRect = Drawable.DefaultNineRect;
            addChild(background);
            addChild(mask);
            addChild(textfieldReplacement);
            // The text label is clipped by the mask so long messages stay within the background.
            mask.SetMask(10);
            textfieldReplacement.SetMaskedBy(mask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);
            mask.MouseEnabled = false;
            this.textfieldReplacement.MouseEnabled = false;
            this.background.Events.MouseClick += delegate
            {
                Activate();
            };
            reconnectButton.MatchTextSize = false;
            reconnectButton.OnClick = Reconnect;
        }

        /// <summary>
        /// Puts the text label back in place of the button, then asks the owner to reconnect.
        /// </summary>
        private void Reconnect()
        {
            this.addChild(this.textfieldReplacement);
            this.removeChild(this.reconnectButton);
            if (this.OnReconnect != null)
            {
                this.OnReconnect();
            }
        }

        /// <summary>
        /// Insets the mask 4 pixels and shortens it by 12. The reconnect button leaves 36 pixels
        /// free on the right and sits 7 pixels above the bottom.
        /// </summary>
        public void Layout(int width, int height)
        {
            this.background.Width = (float)width;
            this.background.Height = (float)height;
            this.mask.X = this.background.X + 4f;
            this.mask.Y = this.background.Y + 4f;
            this.mask.GetSprite().SetAsBox((int)this.background.Width - 8, (int)this.background.Height - 12, Color.clear, Color.clear);
            this.reconnectButton.SetWidth(width - 36);
            this.reconnectButton.SetHeight(height - 8);
            this.reconnectButton.X = 4f;
            this.reconnectButton.Y = (float)height - this.reconnectButton.Height - 7f;
        }

        public void Activate()
        {
            GUIManager.Instance.Add(this, OnGUI);
            MouseUpdater.Instance.MouseDown += ClickedOffChatBox;
            // Clears the label so it does not show under the live text field; the typed text
            // itself stays in chatMessage.
            this.textfieldReplacement.SetText(string.Empty, "Verdana10", "left");
            Debug.Log("Activating chat box");
        }

        public void Deactivate()
        {
            GUIManager.Instance.Remove(this);
        }

        private void ClickedOffChatBox(Vector2 position)
        {
            Debug.Log("Clicked off chat box");
            // Unhooks itself, so the first mouse down after activation ends editing.
            MouseUpdater.Instance.MouseDown -= ClickedOffChatBox;
            Deactivate();
            ShowText();
        }

        private void ShowText()
        {
            Layout((int)this.Width, (int)this.Height);
            textfieldReplacement.X = this.background.X + 8f;
            textfieldReplacement.Y = this.background.Y + 5f;
            textfieldReplacement.TextAreaWidth = this.background.Width - 36f - 8f;
            textfieldReplacement.SetText(chatMessage, "Verdana11", "left");
            textfieldReplacement.Tint = new Color(0.9f, 0.9f, 0.9f);
        }

        /// <summary>
        /// Runs in Unity's IMGUI pass while registered, and refocusing the named field on each call
        /// keeps keystrokes going to it. On a Return event with text, the message is passed to
        /// OnMessage and cleared, and the field is not drawn during that pass.
        /// </summary>
        public void OnGUI()
        {
            GUI.FocusControl("chat input");
            Event current = Event.current;
            if (current.keyCode == KeyCode.Return && chatMessage != string.Empty)
            {
                if (this.OnMessage != null)
                {
                    this.OnMessage(chatMessage);
                }
                chatMessage = string.Empty;
            }
            else
            {
                // Null backgrounds make every field state transparent so the background art shows
                // through.
                GUI.skin.textField.normal.background = null;
                GUI.skin.textField.active.background = null;
                GUI.skin.textField.onHover.background = null;
                GUI.skin.textField.hover.background = null;
                GUI.skin.textField.onFocused.background = null;
                GUI.skin.textField.focused.background = null;
                float scale = GameSettings.Default2DCamera.scale;
                GUI.SetNextControlName("chat input");
                // The field matches the label's placement (8 in, 5 down, minus the 36-pixel resize
                // space), multiplied by the camera scale to convert from layout coordinates to GUI
                // coordinates.
                textfieldRect.Set((background.ScreenX + 8) * scale, (background.ScreenY + 5) * scale, (background.Width - 36f - 8f) * scale, (background.Height - 5f - 10f) * scale);
                chatMessage = GUI.TextField(textfieldRect, chatMessage);
            }
        }

        /// <summary>
        /// Replaces the text label with the reconnect button; Reconnect reverses this.
        /// </summary>
        public void Disconnected()
        {
            Debug.Log("Calling disconnected in chatinput");
            removeChild(textfieldReplacement);
            addChild(reconnectButton);
        }
    }
}
