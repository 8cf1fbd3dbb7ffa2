/*
 * Extends the base manager to run a Game on the root drawable, plus an optional 3D camera. The
 * Game's callbacks can scale TimeScale and switch the frame loop off; while the loop is off,
 * GameUpdate skips the entire base frame for up to ten seconds. ResolutionChanged passes the new
 * size to the game and moves the 3D camera. Pause, quit, focus and minimize events are forwarded
 * to the game once it exists.
 */
using CrusadersGame;
using UnityEngine;
using UnityGameEngine.Utilities;
using UnityGameEngine.Core;
using UnityGameEngine.Display;

using UnityGameEngine.Display.LiveEffects;

public class IdleGameManager : GameManager
{
    public readonly static int CameraLayer3D = 8;
    private Game game = null;

    public bool TestScreen = false;

    private GameObject camera3d = null;

    private float numSecsDisabled = 0;
    private bool gameDisabled = false;

    protected override void StartGame() {
        base.StartGame();

        EngineSettings.AllowTextureCompression = false;
        game = new Game(rootDrawable);

        // Timescale Overrides
        game.TimeScaleMult = MultiplyTimeScale;
        game.TestScreen = TestScreen;
        game.OnGameEnabled = EnableGame;
        // Turns off all output through Unity's default logger from here on.
        ILogger l = Debug.unityLogger;
        l.logEnabled = false;

        Reporter rep = GameObject.FindObjectOfType<Reporter>();
        GameObject.DestroyImmediate(rep);

        SteamManager sman = GameObject.FindObjectOfType<SteamManager>();
        GameObject.DestroyImmediate(sman);
    }

    /// <summary>
    /// The effect compounds: a TimeScale of 1 scaled by 2 and then by 0.5 returns to 1.
    /// </summary>
    void MultiplyTimeScale(float scaleMult) {
        TimeScale *= scaleMult;
    }

    public void Create3DCamera() {
        camera3d = new GameObject("3D Camera");
        Camera cam3d = camera3d.AddComponent<Camera>();
        // Depth 4 renders after the 2D camera's depth of 2. Clearing only depth keeps the 2D image
        // underneath, and the mask limits this camera to layer 8.
        cam3d.depth = 4f;
           cam3d.transform.position = new Vector3(Screen.width/2, Screen.height/2, -500.0f);
        cam3d.clearFlags = CameraClearFlags.Depth;
        cam3d.cullingMask = 1 << (int)CameraLayer3D;

        LiveEffectHandler.Instance.SetUnityLayerAlreadyInUse((int)CameraLayer3D);
            ResolutionChanged();
    }

    protected override void ResolutionChanged() {
        base.ResolutionChanged();

        if (game != null) {
            game.ResolutionChanged((int)res.x, (int)res.y);
        }


        if (camera3d != null) {
            float heig = ((int)this.res.y);
            Camera cam = camera3d.GetComponent<Camera>();
            // This is the distance at which the vertical field of view spans exactly the screen
            // height. For a height of 1080 at 60 degrees, 540 / tan(30°) ≈ 935.
            float dist = (heig *.5f) / Mathf.Tan(cam.fieldOfView * .5f * Mathf.Deg2Rad);
            dist = dist - UnityGameEngine.Display.Drawable.ZRange;
            cam.transform.position = new Vector3(Screen.width/2, Screen.height/2, -dist);
        }
    }

    protected override void GameUpdate() {
        if (gameDisabled) {
            numSecsDisabled += Time.deltaTime;

            // Counts real seconds while the loop is disabled. Past 10 seconds, the loop resumes
            // even if the game never re-enables it.
            if (numSecsDisabled > 10) {
                EnableGame(true);
            }
        }
        else {
            base.GameUpdate();
        }
    }

    public void EnableGame(bool enabled) {
        // Only disabling resets the counter, so each disabled period restarts the ten-second
        // count.
        if (!enabled) {
            numSecsDisabled = 0;
        }

        gameDisabled = !enabled;
    }

    protected override void ApplicationQuit() {
        if (game != null) {
            game.Closing();
        }
    }

    protected override void ApplicationPause(bool pause) {
        Debug.Log("Pause Triggered " + pause);

        if (game != null) {
            game.TogglePause(pause);
        }
    }

    protected override void OnApplicationFocussed(bool focus) {
        base.OnApplicationFocussed(focus);

        if (game != null) {
            game.ApplicationFocus(focus);
        }
    }

    protected override void OnApplicationMinimized(bool minimized) {
        base.OnApplicationMinimized(minimized);

        Debug.Log("Minimized " + minimized);
        if (game != null) {
            game.ApplicationMinimized(minimized);
        }
    }
}
