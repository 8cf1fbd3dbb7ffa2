using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class StartTests
    {
        // The start job: the player runs IdleGameManager against the server stand-in on 127.0.0.1,
        // goes through loading to the campaign map, clicks the map's location and then the start
        // button, and the game screen opens and saves the player to the server.
        [Fact]
        public void StartReachesTheGameScreenAndSavesToTheServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string dir = Path.Combine(Path.GetTempPath(), "start-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(Application.streamingAssetsPath, "settings-override.txt"), "{\"host\": \"http://127.0.0.1:" + port + "/\"}");
            Application.persistentDataPath = dir;

            string serverDll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "Game.Tests"), Path.Combine("stubs", "GameServer")), "GameServer.dll");
            var calls = new ConcurrentQueue<string>();
            var server = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { serverDll, "--port", port.ToString(), "--state", Path.Combine(dir, "state.json") }, RedirectStandardOutput = true });
            server.OutputDataReceived += (s, e) => { if (e.Data != null) calls.Enqueue(e.Data); };
            server.BeginOutputReadLine();
            var output = new StringWriter();
            var console = Console.Out;
            try
            {
                var clock = Stopwatch.StartNew();
                while (calls.IsEmpty && clock.Elapsed.TotalSeconds < 10) System.Threading.Thread.Sleep(50);
                Console.SetOut(output);
                Assert.True(Player.Run("IdleGameManager", 560, (new Vector2(630, 356), 200), (new Vector2(810, 250), 330)));
            }
            finally
            {
                Console.SetOut(console);
                server.Kill();
                server.WaitForExit();
                Directory.Delete(dir, true);
            }
            Assert.Contains("Screen: CrusadersGameScreen", output.ToString());
            Assert.Contains(calls, line => line.Contains(" setcurrentobjective adventure_id=1 -> ok"));
            Assert.Contains(calls, line => line.Contains(" saveuserdetails ") && line.EndsWith("-> ok"));
        }
    }
}
