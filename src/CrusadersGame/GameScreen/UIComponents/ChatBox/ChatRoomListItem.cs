/*
 * Draws one 16-pixel-high room row whose label reads "Name (UserCount)". The row sits under an
 * invisible box that shows at 30% alpha while hovered and reports the row's room through OnClick
 * when clicked.
 */
using CrusadersGame.ChatHandler;
using System;
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.UIComponents.ChatBox
{
    public class ChatRoomListItem : Drawable
    {
        public const int FixedHeight = 16;
        public static string Font = "Verdana10";

        private ChatRoomDef chatRoomDef;

        public Action<ChatRoomDef> OnClick;

        private Drawable roomName = new Drawable();

        private Drawable clickRegion = new Drawable();

        public ChatRoomListItem()
        {
            clickRegion.Alpha = 0;
            // The box starts 120 wide and is resized to the real width by Layout.
            clickRegion.GetSprite().SetAsBox(120, FixedHeight, Color.white, Color.white);
            addChild(roomName);
            addChild(clickRegion);

            clickRegion.Events.MouseClick += Events_MouseClick;
            clickRegion.Events.MouseEnter += Events_MouseEnter;
            clickRegion.Events.MouseExit += Events_MouseExit;
        }

        private void Events_MouseExit(Drawable e)
        {
            clickRegion.Alpha = 0;
        }

        private void Events_MouseEnter(Drawable e)
        {
            clickRegion.Alpha = 0.3f;
        }

        private void Events_MouseClick(Drawable e)
        {
            // OnClick may be null, in which case the click does nothing.
            OnClick?.Invoke(chatRoomDef);
        }

        public void Init(ChatRoomDef chatRoomDef)
        {
            this.chatRoomDef = chatRoomDef;
            roomName.SetText(chatRoomDef.Name + " (" + chatRoomDef.UserCount + ")", Font, "center");
        }

        public void Layout(int width)
        {
            roomName.TextAreaWidth = width;
            // The current text is set again so the new TextAreaWidth takes effect on the centered
            // label.
            roomName.SetText(roomName.GetText(), Font, "center");
            clickRegion.GetSprite().SetAsBox(width, FixedHeight, Color.white, Color.white);
        }
    }
}
