using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CrusadersGame;
using CrusadersGame.Razer;
using CrusadersGame.Tutorial;
using CrusadersGame.Tutorial.Conditions;
using CrusadersGame.User;
using TestAdGame;
using TwitchPlays;
using Xunit;

namespace Game.Tests
{
    public class RestTests
    {
        // Reads the chat commands the handler has run, in order.
        class ChatLog : TwitchPlaysHandler
        {
            public string[] Executed => commands.ToArray();
        }

        [Fact]
        public void TwitchPlaysRunsWellFormedChatCommandsAndDropsMalformedOnes()
        {
            var handler = new ChatLog();
            var parser = new TwitchCommandParser(handler);
            foreach (var line in new[] { "vote 1", "!", "!dance", "!vote", "!vote maybe", "!3", "!VOTE   Yes ", "!v 2" })
                parser.Parse(line, "ann");
            for (int i = 0; i < 8; i++)
                handler.Update(0f);
            Assert.Equal(new[] { "ann: !vote yes", "ann: !v 2" }, handler.Executed);
        }

        // A bare "!u" names no hero: it parses to nothing rather than throwing (which drops the chat).
        [Fact]
        public void TwitchPlaysUltimateWithoutAHeroParsesToNothing()
        {
            var command = new UltimateCommand(null);
            command.Init("ann", new[] { "u" });
            Assert.False(command.Success);
        }

        // A prefix that two hero names share names neither of them; the whole names still do.
        [Fact]
        public void TwitchPlaysHeroNamesSharingAPrefixLeaveThePrefixToNeither()
        {
            var names = new CrusadersGame.TwitchPlays.TrieTable<int>(new[] { "Aria", "Arin", "Bram" }, new[] { 1, 2, 3 });
            Assert.Equal(0, names.GetValue("ari"));
            Assert.Equal(0, names.GetValue("ar"));
            Assert.Equal(1, names.GetValue("aria"));
            Assert.Equal(2, names.GetValue("Arin"));
            Assert.Equal(3, names.GetValue("br"));
        }

        // A voter who leaves the leading option for a third one hands the lead to the option then ahead.
        [Fact]
        public void TwitchPlaysVoteGoesToTheOptionAheadWhenAVoterLeavesTheLeader()
        {
            var vote = new TwitchPlaysVoteHandler();
            VoteData winner = null;
            vote.StartVote(10, new[] { new VoteData("Ogres"), new VoteData("Spine Pass"), new VoteData("Reroll") }.ToList(), w => winner = w, null, "Vote", string.Empty);
            foreach (var (voter, option) in new[] { ("ann", 0), ("bob", 0), ("cat", 1), ("dan", 1), ("ann", 2) })
                vote.VoteCast(voter, option);
            vote.Update(11);
            Assert.Equal("Spine Pass", winner.Label);
        }

        // A chat server of the test's own on 127.0.0.1 takes the next login and greets it.
        static Task<TcpClient> Greet(TcpListener listener)
        {
            return listener.AcceptTcpClientAsync().ContinueWith(t => { t.Result.GetStream().Write(Encoding.ASCII.GetBytes(":tmi.twitch.tv 001 bot :Welcome, GLHF!\r\n")); return t.Result; });
        }

        // The handler joined to that server, its reader thread running; server is the server's side.
        static ChatLog JoinChat(TcpListener listener, out TcpClient server)
        {
            GameSettings.TwitchPlaysHost = "127.0.0.1";
            GameSettings.TwitchPlaysPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            GameSettings.TwitchPlaysListenChannels = new[] { "stream" };
            var login = Greet(listener);
            var handler = new ChatLog();
            handler.Init();
            handler.Start();
            server = login.Result;
            server.ReceiveTimeout = 5000;
            return handler;
        }

        // Two chat lines and a ping in one read: both commands run and the ping is answered.
        [Fact]
        public void TwitchPlaysHandlesEachLineOfOneRead()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var handler = JoinChat(listener, out var server);
            var reader = new StreamReader(server.GetStream());
            while (reader.ReadLine() != "JOIN #stream") { }
            server.GetStream().Write(Encoding.ASCII.GetBytes(":ann!ann@ann.tmi.twitch.tv PRIVMSG #stream :!vote yes\r\n:bob!bob@bob.tmi.twitch.tv PRIVMSG #stream :!v 2\r\nPING :tmi.twitch.tv\r\n"));
            Assert.Equal("PONG :tmi.twitch.tv", reader.ReadLine());
            handler.Update(0f);
            handler.Update(0f);
            handler.Stop();
            listener.Stop();
            Assert.Equal(new[] { "ann: !vote yes", "bob: !v 2" }, handler.Executed);
        }

        // Stop while the reader waits on the chat: its failed read asks no reconnect, so the next
        // Update leaves the handler stopped rather than joining the chat again.
        [Fact]
        public void TwitchPlaysStopKeepsTheChatClosed()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var handler = JoinChat(listener, out _);
            // A rejoin would be greeted too, so Update would not wait on it.
            Greet(listener);
            Thread.Sleep(200);
            handler.Stop();
            Thread.Sleep(500);
            handler.Update(0f);
            bool rejoined = handler.Running;
            handler.Stop();
            listener.Stop();
            Assert.False(rejoined);
        }

        // The chat stand-in on a free port and the client pointed at it by the settings, for a player
        // already in the adventure with gold to spend: a line typed on the stand-in's console reaches
        // the player over the socket and levels the hero (the handler records it among the commands
        // that succeeded), and the player still quits cleanly, its reader thread stopped.
        [Fact]
        public void TwitchPlaysChatLineFromTheStandInLevelsAHeroAndThePlayerQuitsCleanly()
        {
            string Stub(string name) => AppContext.BaseDirectory.Replace(Path.Combine("tests", "Game.Tests"), Path.Combine("stubs", name));
            string state = Path.Combine(Path.GetTempPath(), "twitch-test-" + Guid.NewGuid().ToString("N"));
            StartTests.WriteAdventureState(state + ".json", details => details["gold"] = "100");
            var calls = new ConcurrentQueue<string>();
            var chatLines = new ConcurrentQueue<string>();
            var output = new ConcurrentQueue<string>();
            var server = StartTests.StartServer(calls, state + ".json");
            string settings = Path.Combine(UnityEngine.Application.streamingAssetsPath, "settings-override.txt");
            string hostOnly = File.ReadAllText(settings);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            File.WriteAllText(settings, hostOnly.TrimEnd('}') + ", \"twitch_plays_oauth\": \"-\", \"twitch_plays_nickname\": \"bot\", \"twitch_plays_listen_channel\": \"stream\", \"twitch_plays_host\": \"127.0.0.1\", \"twitch_plays_port\": " + port + "}");
            var chat = StartTests.Start(chatLines, Path.Combine(Stub("TwitchChat"), "TwitchChat.dll"), "--port", port.ToString());
            // The player keeps its files (the commands that succeeded among them) in a folder of its own.
            Directory.CreateDirectory(state);
            string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            try
            {
                SpinWait.SpinUntil(() => !chatLines.IsEmpty, 10000);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", state);
                var player = StartTests.Start(output, "UnityPlayer.dll", "IdleGameManager", "--frames", "300");
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
                SpinWait.SpinUntil(() => output.Contains("Screen: CrusadersGameScreen"), 30000);
                chat.StandardInput.WriteLine("ann: !level aria 1");
                if (!player.WaitForExit(40000)) player.Kill();
                player.WaitForExit();
                Assert.Equal(0, player.ExitCode);
                Assert.Equal("ann: !level aria 1", File.ReadAllText(Path.Combine(state, "UnityPlayer", "executed_commands_list.txt")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
                File.WriteAllText(settings, hostOnly);
                chat.Kill();
                server.Kill();
                chat.WaitForExit();
                server.WaitForExit();
                File.Delete(state + ".json");
                Directory.Delete(state, true);
            }
        }

        [Fact]
        public void RazerSettingLightsTheDevicesAndTheLoadingBarFillsTheChromaLink()
        {
            GameSettings.RazerSupport = false;
            var razer = new RazerManager();
            Assert.True(RazerManager.ShowInSettingsPanel);
            razer.LoadingScreenUpdate(1f);
            Assert.Equal(UnityEngine.Color.clear, ChromaLinkTester.Instance.LEDs[0]);

            GameSettings.RazerSupport = true;
            // Halfway rounds to 2, so only the first LED shows the half-red, half-green colour.
            razer.LoadingScreenUpdate(0.5f);
            var leds = ChromaLinkTester.Instance.LEDs;
            Assert.Equal(new UnityEngine.Color(127 / 255f, 127 / 255f, 0), leds[0]);
            Assert.All(leds.Skip(1), c => Assert.Equal(UnityEngine.Color.black, c));
            GameSettings.RazerSupport = false;
        }

        [Fact]
        public void TutorialAutoProgressConditionCompletesOnlyOnceAutoProgressIsOn()
        {
            UserOptions.AutoProgress = false;
            var condition = new AutoProgressCondition();
            condition.Init("auto_progress", null, null);
            int updates = 0;
            condition.OnConditionUpdate = () => updates++;
            var autoProgress = new TutorialStateDef.NameAndParams { Name = "auto_progress", Params = new string[0] };

            condition.WaitOnCondition(autoProgress);
            Assert.False(condition.CheckCondition(autoProgress));
            UserOptions.AutoProgress = true;
            Assert.Equal(1, updates);
            Assert.True(condition.CheckCondition(autoProgress));

            // Once the state has moved on, a change is no longer reported.
            condition.ClearWaiting();
            UserOptions.AutoProgress = false;
            Assert.Equal(1, updates);
        }

        static Business LemonadeStand(AdCapGame game)
        {
            var def = new BusinessDef();
            def.SetValues(1, "Lemonade Stand", 3.738, 1, .6, 1.07, 2);
            return new Business(game, def);
        }

        [Fact]
        public void AdGameBusinessBuysLevelsAndPaysOncePerManualRun()
        {
            var game = new AdCapGame();
            var stand = LemonadeStand(game);
            Assert.Equal(3.738, stand.NextLevelCost, 6);

            stand.LevelUp();
            stand.LevelUp();
            Assert.Equal(2, stand.Level);
            Assert.Equal(3.738 * 1.07 * 1.07, stand.NextLevelCost, 6);

            stand.BeginProduction();
            stand.Update(0.3f);
            Assert.Equal(0, game.Cash);
            Assert.Equal(0.5f, stand.ProgressToNextRevenue, 3);
            stand.Update(0.31f);
            Assert.Equal(2, game.Cash);
            stand.Update(5f);
            Assert.Equal(2, game.Cash);
        }

        [Fact]
        public void AdGameMilestoneDoublesSpeedAndTurnsOnAutoProduction()
        {
            var game = new AdCapGame();
            var stand = LemonadeStand(game);
            for (int i = 0; i < 10; i++)
                stand.LevelUp();
            Assert.Equal(0.4f, stand.ProgressToNextUpdate, 3);
            for (int i = 0; i < 15; i++)
                stand.LevelUp();
            Assert.Equal(50, stand.NextUpgrade.LevelRequirement);

            // Now one run takes 0.3 s and restarts by itself, carrying the overshoot.
            stand.BeginProduction();
            stand.Update(0.65f);
            Assert.Equal(50, game.Cash);
            stand.Update(0.3f);
            Assert.Equal(75, game.Cash);
        }

        // A milestone that doubles the global speed halves the next business's run (3 s) too.
        [Fact]
        public void AdGameGlobalSpeedMilestoneSpeedsTheOtherBusinesses()
        {
            var game = new AdCapGame();
            game.Init();
            var stand = game.ActiveBusinesses[0];
            stand.Def.Upgrades[0].UpgradeEffects.Add(new UpgradeEffect { EffectKey = "global_speed_multiplier", EffectValue = 2, Combine = UpgradeEffect.CombineType.Multiplicative });
            for (int i = 0; i < 25; i++)
                stand.LevelUp();
            var paper = game.ActiveBusinesses[1];
            paper.BeginProduction();
            paper.Update(0.75f);
            Assert.Equal(0.5f, paper.ProgressToNextRevenue, 3);
        }
    }
}
