/*
 * Process-wide static chat settings: ChatServerRequests copies UserID and SocketHash into each
 * outgoing message and will not connect while SocketServer is empty.
 */
using System;
using System.Collections.Generic;

namespace CrusadersGame.ChatHandler {
    public class ChatSettings
    {
        public ChatSettings()
        {
        }

		public static int UserID=0;
		public static string SocketServer=String.Empty;
		public static string SocketHash=String.Empty;
		public static int GameID=1;

		public static List<ChatServerDetails> ServerList=new List<ChatServerDetails>();
    }
}
