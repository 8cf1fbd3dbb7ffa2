using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using CrusadersGame.ChatHandler;
using UnityGameEngine.Core;
using Xunit;

namespace Game.Tests
{
    public class ChatTests
    {
        // The chat server stand-in runs for the whole test run on a free local port, and the chat's
        // server list names it: the game screens that the tests build (with no login to name one) ask it
        // for its status, and the test below chats on it.
        [ModuleInitializer]
        internal static void StartChatServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string dll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "Game.Tests"), Path.Combine("stubs", "ChatServer")), "ChatServer.dll");
            var lines = new ConcurrentQueue<string>();
            var server = StartTests.Start(lines, dll, "--port", port.ToString());
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => server.Kill();
            for (var clock = Stopwatch.StartNew(); lines.IsEmpty && clock.Elapsed.TotalSeconds < 10; Thread.Sleep(50)) { }
            ChatSettings.ServerList.Add(new ChatServerDetails(new Dictionary<string, object> { { "id", 1 }, { "name", "Tavern" }, { "server_addess", "127.0.0.1:" + port } }));
        }

        static bool Pump(Func<bool> done)
        {
            for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 15; Thread.Sleep(20))
            {
                if (done())
                    return true;
                BestHTTP.HTTPManager.OnUpdate();
                EnterFrameManager.Instance.EnterFrame(0.02f, 0.02f);
            }
            return done();
        }

        // The handler asks the chat server stand-in's status, connects to its web socket, validates
        // the user, and a line it sends comes back into the room's messages.
        [Fact]
        public void ALineSentComesBackIntoTheRoomsMessages()
        {
            ChatSettings.UserID = 7;
            var chat = new ChatHandler();
            try
            {
                chat.Connect();
                Assert.True(Pump(() => chat.ActiveRoom.HasUser(7)));
                chat.SendMessage("Well met", chat.ActiveRoom.RoomID);
                Assert.True(Pump(() => chat.ActiveRoom.Messages.Any(m => m.UserID == 7 && m.Message == "Well met")));
                Assert.Equal("Player 7", chat.ActiveRoom.LastMessage.Name);
            }
            finally
            {
                chat.Disconnect();
                Pump(() => !chat.IsConnected);
            }
        }
    }
}
