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
    /// usage: UnityPlayer [SceneScript] [--frames N] [--click X,Y@FRAME ...]  (default IdleGameManager,
    /// 300 frames); a click presses the left mouse button at screen pixel X,Y (origin bottom left) on
    /// that frame and lets go two frames later.
    /// </summary>
    static int Main(string[] args)
    {
        int at = Array.IndexOf(args, "--frames");
        int frames = at >= 0 ? int.Parse(args[at + 1]) : 300;
        var clicks = args.Select((a, i) => i > 0 && args[i - 1] == "--click" ? a.Split(',', '@') : null).Where(c => c != null)
            .Select(c => (new Vector2(float.Parse(c[0]), float.Parse(c[1])), int.Parse(c[2]))).ToArray();
        string scene = args.Where((a, i) => !a.StartsWith("--") && (i == 0 || !args[i - 1].StartsWith("--"))).FirstOrDefault() ?? "IdleGameManager";
        try
        {
            return Run(scene, frames, clicks) ? 0 : 1;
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
    /// Each scripted click presses the left button at its point on its frame and lets go two frames
    /// later. When the active objects named "...Screen" change, one "Screen: ..." line is printed.
    /// On Application.Quit the scripts get OnApplicationQuit and the run stops if the quit still
    /// stands (a script may cancel it); after the last frame they get it once more. Then the scene is
    /// cleared; false when the script is not in the build.
    /// </summary>
    public static bool Run(string scene, int frames, params (Vector2 at, int frame)[] clicks)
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
        new GameObject(scene).AddComponent(type);
        var started = new HashSet<MonoBehaviour>();
        bool quit = false;
        string screens = "";
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (int frame = 0; frame < frames && !quit; frame++)
        {
            Time.Advance(FrameTime);
            foreach (var c in clicks)
            {
                if (c.frame == frame)
                {
                    Input.mousePosition = c.at;
                    Input.PressMouse(0);
                }
                if (c.frame + 2 == frame) Input.ReleaseMouse(0);
            }
            var scripts = Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.enabled).ToArray();
            foreach (var s in scripts) if (started.Add(s)) s.Call("Start");
            foreach (var message in new[] { "Update", "LateUpdate", "OnGUI" })
                foreach (var s in scripts) if (s && s.enabled) s.Call(message);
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
}
