/*
 * One line of chat: the sender name, with an optional bracketed prefix, in the sender's colour,
 * followed by the message in a related colour. A transparent box sized to the text passes clicks
 * to the callback given to Init.
 */
using CrusadersGame.ChatHandler;
using System;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class ChatMessageItem : Drawable
    {
        private ChatMessageDef chatMessageDef;

        private System.Action<ChatMessageDef> OnClick;

        private Drawable nameText = new Drawable();

        private Drawable chatText = new Drawable();

        private Drawable clickRegion = new Drawable();

        protected string font = "Verdana10";

        private bool ShowPrefix = true;

        public ChatMessageItem()
        {
            this.addChild(this.nameText);
            this.addChild(this.chatText);
            this.addChild(this.clickRegion);
            this.clickRegion.Events.MouseClick += delegate
            {
                this.OnMouseClick();
            };
        }

        public void Init(ChatMessageDef chatMessageDef, System.Action<ChatMessageDef> OnClick)
        {
            this.OnClick = OnClick;
            this.chatMessageDef = chatMessageDef;
            // Example: prefix "Mod", name "Ann" and message "hi" give the label "[Mod]Ann" (8
            // characters) and the text ": hi", so ChangeTextRangeColor below gets 8 to 12.
            // Link-only messages show the bare name with no prefix and no message text.
            string nameLabel = ((chatMessageDef.Prefix != string.Empty && this.ShowPrefix) ? ("[" + chatMessageDef.Prefix + "]") : string.Empty) + chatMessageDef.Name;
            uint color = chatMessageDef.Color;
            string messageText = ": " + chatMessageDef.Message;
            if (chatMessageDef.UserLinkOnly)
            {
                messageText = string.Empty;
                nameLabel = chatMessageDef.Name;
            }
            string hexColor = chatMessageDef.HexColor;
            string messageHexColor = hexColor;
            // White names get grey message text and one shade of blue gets a slightly different
            // blue; every other colour is used for both name and message.
            if (hexColor == "#FFFFFF")
            {
                messageHexColor = "#CCCCCC";
            }
            else if (hexColor == "#0099FF")
            {
                messageHexColor = "#0099EE";
            }
            Color nameColor = Utils.HexToColor(hexColor);
            Color messageColor = Utils.HexToColor(messageHexColor);
            // Clears overrides left by an earlier Init before range colours are applied again.
            this.chatText.GetSprite().ClearOverrideColors();
            this.chatText.SetTextWithHighlightFormating("{" + nameLabel + "}" + messageText, nameColor, this.font, "left");
            this.chatText.GetSprite().ChangeTextRangeColor(nameLabel.Length, nameLabel.Length + messageText.Length, messageColor);
            this.chatText.GetSprite().UpdateVertexColors();
            this.Layout((int)this.chatText.TextAreaWidth);
        }

        private void OnMouseClick()
        {
            if (this.OnClick != null)
            {
                this.OnClick(this.chatMessageDef);
            }
        }

        /// <summary>
        /// Sizes the transparent click box to the text height at this width, so taller wrapped
        /// messages get a taller click area.
        /// </summary>
        public void Layout(int width)
        {
            this.chatText.TextAreaWidth = width;
            this.clickRegion.GetSprite().SetAsBox(width, (int)this.chatText.TextHeight, Color.clear, Color.clear);
        }

        public float GetMessageHeight()
        {
            return this.chatText.TextHeight;
        }
    }
}
