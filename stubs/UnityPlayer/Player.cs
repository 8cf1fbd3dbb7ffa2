// Part of the stand-in for Unity's player: loads the scene's script from the Game assembly and runs it frame by frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Player
{
    public const float FrameTime = 1f / 30f;

    /// <summary>
    /// usage: UnityPlayer [SceneScript] [--frames N] [--click X,Y@FRAME ...] [--move X,Y@FRAME ...]
    /// [--key NAME@FRAME ...] [--type TEXT@FRAME ...] [--axis NAME=VALUE@FRAME ...] [--joystick NAME]  (default
    /// IdleGameManager, 300 frames). A click presses the left mouse button at screen pixel X,Y (origin
    /// bottom left) on that frame and lets go two frames later; a move only puts the mouse there. A key
    /// is a KeyCode name, '+' joining keys held together (LeftControl+A, JoystickButton7); they are
    /// pressed on that frame and let go two frames later. Typed text goes to the focused text field;
    /// an axis (a trigger or stick) keeps its value from that frame on. [--joystick NAME] plugs in a
    /// gamepad of that name from the start. [--set NAME=VALUE ...] sets a public field of the scene
    /// script (bool, int, float, string) before its Start, as the scene file gives it.
    /// </summary>
    static int Main(string[] args)
    {
        int at = Array.IndexOf(args, "--frames");
        int frames = at >= 0 ? int.Parse(args[at + 1]) : 300;
        int joystick = Array.IndexOf(args, "--joystick");
        if (joystick >= 0) Input.joystickNames = new[] { args[joystick + 1] };
        var input = new List<Scripted>();
        var set = new List<string>();
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i - 1] == "--set") { set.Add(args[i]); continue; }
            int sign = args[i].LastIndexOf('@');
            if (!args[i - 1].StartsWith("--") || sign < 0) continue;
            string what = args[i].Substring(0, sign);
            int frame = int.Parse(args[i].Substring(sign + 1));
            string[] xy = what.Split(',');
            switch (args[i - 1])
            {
                case "--click": input.Add(new Scripted(frame) { At = new Vector2(float.Parse(xy[0]), float.Parse(xy[1])), Click = true }); break;
                case "--move": input.Add(new Scripted(frame) { At = new Vector2(float.Parse(xy[0]), float.Parse(xy[1])) }); break;
                case "--key": input.Add(new Scripted(frame) { Keys = what.Split('+').Select(k => Enum.Parse<KeyCode>(k)).ToArray() }); break;
                case "--type": input.Add(new Scripted(frame) { Text = what }); break;
                case "--axis": input.Add(new Scripted(frame) { Axis = what.Substring(0, what.IndexOf('=')), Value = float.Parse(what.Substring(what.IndexOf('=') + 1)) }); break;
            }
        }
        string scene = args.Where((a, i) => !a.StartsWith("--") && (i == 0 || !args[i - 1].StartsWith("--"))).FirstOrDefault() ?? "IdleGameManager";
        try
        {
            return Run(scene, frames, set.ToArray(), input.ToArray()) ? 0 : 1;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            return 1;
        }
    }

    /// <summary>
    /// Sets the screen to 1280x800 and builds the scene object with the script (Awake runs as it is
    /// added), then each frame sets the clock, gives each new script its Start, calls Update,
    /// LateUpdate and OnGUI on every enabled script of the active objects, ends the frame's input and
    /// waits out the frame time, so the web replies the game waits for arrive as in a real player.
    /// Each scripted click and key is pressed on its frame and let go two frames later. Each OnGUI
    /// round is given the frame's events first (a mouse press at its point, each key down, each
    /// typed character), one Event.current each, then a Repaint. When the active objects named "...Screen" change, one "Screen: ..." line is printed.
    /// On Application.Quit the scripts get OnApplicationQuit and the run stops if the quit still
    /// stands (a script may cancel it); after the last frame they get it once more. Then the scene is
    /// cleared; false when the script is not in the build. Each NAME=VALUE of set is given to the
    /// script's public field of that name right after its Awake, before its Start.
    /// </summary>
    public static bool Run(string scene, int frames, string[] set, params Scripted[] input)
    {
        var type = Assembly.Load("Game").GetType(scene);
        if (type == null || !typeof(MonoBehaviour).IsAssignableFrom(type))
        {
            Console.Error.WriteLine("The scene script " + scene + " is not in the build.");
            return false;
        }
        Application.CancelQuit();
        Screen.width = 1280;
        Screen.height = 800;
        var script = new GameObject(scene).AddComponent(type);
        foreach (var field in set.Select(s => s.Split('=', 2))) type.GetField(field[0]).SetValue(script, Convert.ChangeType(field[1], type.GetField(field[0]).FieldType));
        var started = new HashSet<MonoBehaviour>();
        bool quit = false;
        string screens = "";
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (int frame = 0; frame < frames && !quit; frame++)
        {
            Time.Advance(FrameTime);
            var events = new List<Event>();
            foreach (var c in input)
            {
                if (c.Frame == frame)
                {
                    if (c.At != null) Input.mousePosition = c.At.Value;
                    if (c.Click)
                    {
                        Input.PressMouse(0);
                        events.Add(new Event { type = EventType.MouseDown, mousePosition = new Vector2(c.At.Value.x, Screen.height - c.At.Value.y) });
                    }
                    foreach (var k in c.Keys)
                    {
                        Input.Press(k);
                        events.Add(new Event { type = EventType.KeyDown, keyCode = k });
                    }
                    if (c.Text != null)
                    {
                        Input.inputString += c.Text;
                        events.AddRange(c.Text.Select(ch => new Event { type = EventType.KeyDown, character = ch }));
                    }
                    if (c.Axis != null) Input.SetAxis(c.Axis, c.Value);
                }
                if (c.Frame + 2 == frame)
                {
                    if (c.Click) Input.ReleaseMouse(0);
                    foreach (var k in c.Keys) Input.Release(k);
                }
            }
            events.Add(new Event { type = EventType.Repaint });
            var scripts = Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.enabled).ToArray();
            foreach (var s in scripts) if (started.Add(s)) s.Call("Start");
            foreach (var message in new[] { "Update", "LateUpdate" })
                foreach (var s in scripts) if (s && s.enabled) s.Call(message);
            foreach (var e in events)
            {
                Event.current = e;
                foreach (var s in scripts) if (s && s.enabled) s.Call("OnGUI");
            }
            Input.EndFrame();
            string now = string.Join(", ", Object.FindObjectsOfType<GameObject>().Where(g => g.activeInHierarchy && g.name.EndsWith("Screen")).Select(g => g.name));
            if (now != screens) Console.WriteLine("Screen: " + (screens = now));
            if (Application.quitRequested) quit = CallQuit();
            var wait = TimeSpan.FromSeconds((frame + 1) * FrameTime) - clock.Elapsed;
            if (wait > TimeSpan.Zero) System.Threading.Thread.Sleep(wait);
        }
        if (!quit) CallQuit();
        foreach (var g in Object.FindObjectsOfType<GameObject>()) Object.Destroy(g);
        return true;
    }

    /// <summary>OnApplicationQuit to every script; true when the quit still stands afterwards.</summary>
    static bool CallQuit()
    {
        foreach (var s in Object.FindObjectsOfType<MonoBehaviour>()) s.Call("OnApplicationQuit");
        return Application.quitRequested;
    }

    /// <summary>One piece of the player's scripted input, given on its frame.</summary>
    public class Scripted
    {
        public Scripted(int frame) { Frame = frame; }

        public int Frame;
        public Vector2? At;
        public bool Click;
        public KeyCode[] Keys = new KeyCode[0];
        public string Text;
        public string Axis;
        public float Value;
    }
}
