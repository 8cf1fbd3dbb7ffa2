using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class StartTests
    {
        internal static Process Start(ConcurrentQueue<string> lines, string dll, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, WorkingDirectory = AppContext.BaseDirectory };
            info.ArgumentList.Add(dll);
            foreach (var a in args) info.ArgumentList.Add(a);
            var process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        // A server state for a player already on the first adventure: the definitions' new player,
        // with what the test changes in its details.
        internal static void WriteAdventureState(string path, Action<JsonNode> change)
        {
            string definitions = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "Game.Tests"), Path.Combine("stubs", "GameServer")), "definitions.json");
            var details = JsonNode.Parse(File.ReadAllText(definitions))["new_player"].DeepClone();
            details["current_adventure_id"] = 1;
            change(details);
            File.WriteAllText(path, new JsonObject { ["user_id"] = 1, ["hash"] = "h", ["last_save"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["chest_area"] = 0,
                ["completed_adventure_ids"] = new JsonArray(), ["reset_details"] = new JsonObject(), ["details"] = details }.ToJsonString());
        }

        // The server stand-in as a process on a free port of 127.0.0.1, keeping its player in state,
        // with the client's host pointed at it and the extra arguments given; its lines (one per
        // call) go to calls.
        internal static Process StartServer(ConcurrentQueue<string> calls, string state, params string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            File.WriteAllText(Path.Combine(Application.streamingAssetsPath, "settings-override.txt"), "{\"host\": \"http://127.0.0.1:" + port + "/\"}");
            string serverDll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "Game.Tests"), Path.Combine("stubs", "GameServer")), "GameServer.dll");
            var server = Start(calls, serverDll, new[] { "--port", port.ToString(), "--state", state }.Concat(args).ToArray());
            var clock = Stopwatch.StartNew();
            while (calls.IsEmpty && clock.Elapsed.TotalSeconds < 10) System.Threading.Thread.Sleep(50);
            return server;
        }

        // The player (in its own process, as the engine's statics are shared by the tests here) runs
        // IdleGameManager with the arguments given (killed after wait ms) against the server
        // stand-in, given the server's extra arguments and keeping its player in state, with the
        // client's settings changed by settings for the run; the server's lines go to calls, the
        // player's to output. Returns the state the server kept; its file is deleted.
        internal static JsonNode Play(string state, ConcurrentQueue<string> calls, ConcurrentQueue<string> output, string[] serverArgs, Func<string, string> settings, int wait, params string[] args)
        {
            string settingsPath = Path.Combine(Application.streamingAssetsPath, "settings-override.txt");
            var server = StartServer(calls, state, serverArgs);
            string host = File.ReadAllText(settingsPath);
            File.WriteAllText(settingsPath, settings(host));
            try
            {
                var player = Start(output, "UnityPlayer.dll", new[] { "IdleGameManager" }.Concat(args).ToArray());
                if (!player.WaitForExit(wait)) player.Kill();
                player.WaitForExit();
            }
            finally
            {
                File.WriteAllText(settingsPath, host);
                server.Kill();
                server.WaitForExit();
            }
            try
            {
                return JsonNode.Parse(File.ReadAllText(state));
            }
            finally
            {
                File.Delete(state);
            }
        }

        // The start job: the player runs IdleGameManager against the server stand-in on 127.0.0.1,
        // loads, opens the campaign map, clicks the map's location and the start button, and the
        // game screen opens and saves the player to the server.
        [Fact]
        public void StartReachesTheGameScreenAndSavesToTheServer()
        {
            string state = Path.Combine(Path.GetTempPath(), "start-test-" + Guid.NewGuid().ToString("N") + ".json");
            var calls = new ConcurrentQueue<string>();
            var output = new ConcurrentQueue<string>();
            Play(state, calls, output, new string[0], host => host, 50000, "--frames", "700", "--click", "630,356@300", "--click", "810,187@420");
            Assert.Contains("Screen: CrusadersGameScreen", output);
            Assert.Contains(calls, line => line.Contains(" setcurrentobjective adventure_id=1 -> ok"));
            Assert.Contains(calls, line => line.Contains(" saveuserdetails ") && line.EndsWith("-> ok"));
        }

        // The setting gamepad_desktop turns the console mode on: with a gamepad plugged in, A picks
        // the map's location and A starts its adventure, and the console game screen opens.
        [Fact]
        public void GamepadSettingOpensTheConsoleScreenAtStart()
        {
            string state = Path.Combine(Path.GetTempPath(), "gamepad-test-" + Guid.NewGuid().ToString("N") + ".json");
            var output = new ConcurrentQueue<string>();
            Play(state, new ConcurrentQueue<string>(), output, new string[0], host => host.Replace("}", ", \"gamepad_desktop\": true}"), 50000,
                "--frames", "600", "--joystick", "Controller (XBOX 360 For Windows)", "--key", "JoystickButton0@300", "--key", "JoystickButton0@420");
            Assert.Contains("Screen: ConsoleCrusadersGameScreen", output);
        }

        // In the console mode a new player's first map has no game yet: Escape there opens the
        // console main menu without an error reported to the server.
        [Fact]
        public void GamepadEscapeOnTheFirstMapOpensTheMenu()
        {
            string state = Path.Combine(Path.GetTempPath(), "gamepad-menu-test-" + Guid.NewGuid().ToString("N") + ".json");
            var calls = new ConcurrentQueue<string>();
            Play(state, calls, new ConcurrentQueue<string>(), new string[0], host => host.Replace("}", ", \"gamepad_desktop\": true}"), 50000,
                "--frames", "400", "--joystick", "Controller (XBOX 360 For Windows)", "--key", "Escape@300");
            Assert.Contains(calls, line => line.Contains(" seenresetdetails "));
            Assert.DoesNotContain(calls, line => line.Contains(" reportException "));
        }

        // On the console game screen a press on the d-pad's left goes to its hotkey's dialog: with
        // none chosen yet the inventory's (10) becomes the left hotkey, which the save keeps.
        [Fact]
        public void DPadLeftOpensItsHotkeyDialogOnTheConsoleScreen()
        {
            string state = Path.Combine(Path.GetTempPath(), "dpad-test-" + Guid.NewGuid().ToString("N") + ".json");
            var output = new ConcurrentQueue<string>();
            var saved = Play(state, new ConcurrentQueue<string>(), output, new string[0], host => host.Replace("}", ", \"gamepad_desktop\": true}"), 50000,
                "--frames", "700", "--joystick", "Controller (XBOX 360 For Windows)", "--key", "JoystickButton0@300", "--key", "JoystickButton0@420",
                "--axis", "J_XB360Win_DPad_X=-1@600", "--axis", "J_XB360Win_DPad_X=0@605");
            Assert.Contains("Screen: ConsoleCrusadersGameScreen", output);
            Assert.Equal(10, (int)saved["details"]["options"]["left_dpad_hotkey"]);
        }

        // Once the first adventure is completed the second one's location (the Spine Pass) shows on
        // the map, where a click on it and on the start button begins that adventure.
        [Fact]
        public void FinishedFirstAdventureOpensTheSecondOnTheMap()
        {
            string state = Path.Combine(Path.GetTempPath(), "map-test-" + Guid.NewGuid().ToString("N") + ".json");
            WriteAdventureState(state, details => details.AsObject().Remove("current_adventure_id"));
            var saved = JsonNode.Parse(File.ReadAllText(state));
            saved["completed_adventure_ids"] = new JsonArray(1);
            File.WriteAllText(state, saved.ToJsonString());
            var calls = new ConcurrentQueue<string>();
            Play(state, calls, new ConcurrentQueue<string>(), new string[0], host => host, 50000, "--frames", "600", "--click", "870,416@300", "--click", "810,187@420");
            Assert.Contains(calls, line => line.Contains(" setcurrentobjective adventure_id=2 -> ok"));
        }
    }
}
