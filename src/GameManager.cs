using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Utilities;
using UnityGameEngine.Core;
using UnityGameEngine.Display;

public class GameManager : MonoBehaviour
{
    public OrthoCamera _2dCamera;
    protected UnityGameEngine.Core.MouseUpdater mouseUpdater;
    protected UnityGameEngine.Utilities.MouseClickIndicator mouseClickIndicator;
    protected Vector2 res;
    protected UnityGameEngine.Display.Drawable rootDrawable;
    public bool ShowFPS = true;
    public int SmallestResolution = 675;
    public bool ShowMouseSpeed = false;
    public bool ShowMouseCoords = false;
    public bool ShowClickLocation = false;
    public float TimeScale = 1f;
    public bool ScaleResolution = true;

    static public bool DrawableUpdatePaused = false;

    private Drawable fpsText = null;
    private Drawable mouseText = null;
    private Drawable mouseCoords = null;
    private WWW www = null;
    private bool iphone4GarbageHack = false;
    private bool noScale = false;

    private int frames = 0;
    private float fpsTimer = 0;
    private int frameRate = 0;
    protected List<float> scales = new List<float>() {1.5f, 2.0f, 2.5f, 2.75f};
    protected int MinVerticalResolution = 800;

    private bool unityRecompileCheck = false;

    private int gcFrameCount = 0;

    public static bool CatchAndReportExceptionsInUpdateLoop = false;

    private int debugCOunt;
    private SimpleTimer focusTimer = new SimpleTimer();
    private bool minimized = false;

    void Awake() {
        Debug.Log("Game Manager Awake!");
        GameObject.DontDestroyOnLoad(this);
    }
    public void EnableIphone4GarbageHack() {
        var deviceMemory = SystemInfo.systemMemorySize;
        if (deviceMemory < 550) {
            UnityGameEngine.Display.GraphicLoader.ScaleSpriteTextures = true;
            iphone4GarbageHack = true;
        }
    }

    public virtual void LoadDefaultGraphicSheets() {
        string language = CrusadersGame.GameSettings.LanguageID == 1 ? "fonts" : "fonts_extended";
        GraphicFactory.Instance.LoadFromResource<UnityGameEngine.Display.SpriteSheetLoader>(language, false, false, false);
        GraphicFactory.Instance.LoadFromResource<UnityGameEngine.Display.SpriteSheetLoader>("splash", false, false, true);
        GraphicFactory.Instance.LoadFromResource<UnityGameEngine.Display.SpriteSheetLoader>("sharedUI", false, false, true);
        GraphicFactory.Instance.LoadFromResource<UnityGameEngine.Display.SpriteSheetLoader>("ConsoleDnDUI", false, false, true);
        GraphicFactory.Instance.LoadFromResource<UnityGameEngine.Display.SpriteSheetLoader>("DnDUI", false, false, true);
        GraphicFactory.Instance.LoadFromResource<UnityGameEngine.Display.SpriteSheetLoader>("DnDUIDave", false, false, false);
        GraphicFactory.Instance.LoadFromResource<UnityGameEngine.Display.SpriteSheetLoader>("CardPack", false, false, false);
    }

    public virtual void CreateRootDrawable() {
        rootDrawable = new UnityGameEngine.Display.Drawable();
        rootDrawable.SetGameObjectName("Drawable Root");
        rootDrawable.Y = -_2dCamera.resolution.y;
        UnityGameEngine.Display.Drawable.SetRoot(rootDrawable);
    }

    public virtual void Create2DCamera() {
        var camObj = new GameObject("2D Camera");
        var cam = camObj.AddComponent<Camera>();
        cam.depth = 2;
        cam.transform.position = new Vector3(0, 0, -20f);
        _2dCamera = camObj.AddComponent<UnityGameEngine.Display.OrthoCamera>();
        cam.clearFlags = CameraClearFlags.Skybox;
        cam.cullingMask = 1 << 0;
        camObj.AddComponent<AudioListener>();

        CrusadersGame.GameSettings.Default2DCamera = _2dCamera;
    }

    public virtual void CreateMouseUpdater() {
        mouseUpdater = UnityGameEngine.Core.MouseUpdater.Instance;
        mouseUpdater.SetCamera(_2dCamera);

        if (ShowClickLocation) {
            mouseClickIndicator = new MouseClickIndicator();
            mouseClickIndicator.Init(rootDrawable, "circle_16_centered");
        }
    }

    public virtual void SetupDeviceScaling() {
        if (noScale) {
            return;
        }

        // Scale up for extra high vertical resolutions
        float scale = 1.0f;

        float screenRes = System.Math.Min(_2dCamera.resolution.y, _2dCamera.resolution.x);
        if (screenRes < MinVerticalResolution) {
            scale = screenRes / MinVerticalResolution;
        }
        if (screenRes > MinVerticalResolution * 1.5) { scale = 1.5f;}
        if (screenRes > MinVerticalResolution * 2.0) {scale = 2.0f;}
        if (screenRes > MinVerticalResolution * 2.5) {scale = 2.5f;}
        if (screenRes > MinVerticalResolution * 2.75) {scale = 2.75f;}

        _2dCamera.scale = scale;
        _2dCamera.UpdateCameraMatrix();
    }

    public void SetupFPSCounter() {
        fpsText = new UnityGameEngine.Display.Drawable();
        rootDrawable.addChild(fpsText);
        fpsText.X = 15f;
        fpsText.Y = 15f;
    }

    public void SetupMouseSpeedDisplay() {
        mouseText = new UnityGameEngine.Display.Drawable();
        rootDrawable.addChild(mouseText);
        mouseText.X = 15f;
        mouseText.Y = 200f;
    }

    void SetupMouseCoordDisplay() {
        mouseCoords = new UnityGameEngine.Display.Drawable();
        rootDrawable.addChild(mouseCoords);
        mouseCoords.X = 15f;
        mouseCoords.Y = 160f;
    }


    // Use this for initialization
    void Start() {
        UnityGameEngine.Core.Display.OverrideTablet(false);
        CrusadersGame.GameSettings.Instance.Load();
        CrusadersGame.GameSettings.Instance.SaveLocalLanguage(1);
        SetScreenResolution();
        EnableIphone4GarbageHack();
        LoadDefaultGraphicSheets();
        Create2DCamera();
        CreateRootDrawable();
        if (CrusadersGame.GameSettings.IsConsole) {
            CrusadersGame.GameScreen.UISettings.SetForConsole();
        }
        else {
            CrusadersGame.GameScreen.UISettings.SetForDesktop();
        }
        CreateMouseUpdater();
        SetupDeviceScaling();
        ResolutionChanged();
        SetupFPSCounter();
        SetupMouseSpeedDisplay();
        SetupMouseCoordDisplay();
        StartGame();
    }

    private void SetScreenResolution() {
        // Certain tablets fail on trying to set these standard resolutions.
        float gameHeight = Math.Max(Screen.width, Screen.height);
        float gameWidth = Math.Min(Screen.width, Screen.height);
        var correctedScale = GetScaledDownTabletResolutions(gameHeight, gameWidth);
        if (correctedScale.x != 0 && correctedScale.y != 0) {
            Screen.SetResolution((int)correctedScale.x, (int)correctedScale.y, CrusadersGame.GameSettings.IsFullscreen);
            noScale = true;
        }
    }

    private Vector2 GetScaledDownTabletResolutions(float width, float height) {
        if (width >= 1280 && height >= 720) {
            var currentAspect = width / height;
            if (currentAspect > 1.32 && currentAspect < 1.34) {
                //Most of today's ipads resolution.
                //Retina Tablet (for both landscape and portrait mode)
                return new Vector2(1280, 960);
            }
            if (currentAspect > 1.59 && currentAspect < 1.61) {
                //Surface tablet. Default 3:2 Aspect Ratio. NOT 16:9 Aspect Ratio (for both landscape and portrait mode)
                return new Vector2(1280, 800);
            }
            if (currentAspect > 1.70 && currentAspect < 1.701) {
                // 1280 x 752 display mode for Android
                return new Vector2(1280, 752);
            }
            if (currentAspect > 1.76 && currentAspect < 1.78) {
                // Older Tablet (for both landscape and portrait mode)
                return new Vector2(1280, 720);
            }
        }

        return new Vector2(0,0);

    }
    protected virtual void StartGame() {
    }

    protected virtual void ResolutionChanged() {
        res.x = _2dCamera.resolution.x;
        res.y = _2dCamera.resolution.y;
        CrusadersGame.GameSettings.ScreenWidth = (int)res.x;
        CrusadersGame.GameSettings.ScreenHeight = (int)res.y;
        if (rootDrawable != null) {
            rootDrawable.Y = -(int)res.y;
        }
    }

    void Update() {
        GameUpdate();
    }

    protected virtual void GameUpdate() {

        Drawable.DoQueuedFrameEvents();
        BestHTTP.HTTPManager.OnUpdate();

    #if UNITY_EDITOR || UNITY_STANDALONE
        if(CrusadersGame.GameSettings.ADMIN && Input.GetKeyDown(KeyCode.KeypadPlus)){
            TimeScale += 0.1f;
            Application.targetFrameRate = 400;
            QualitySettings.vSyncCount = 0;
        }
        if(CrusadersGame.GameSettings.ADMIN && Input.GetKeyDown(KeyCode.KeypadMinus)){
            TimeScale -= 0.1f;
        }
        if(CrusadersGame.GameSettings.ADMIN && Input.GetKeyDown(KeyCode.Equals)){
            TimeScale = 1f;
        }
    #endif

        float timeMult = Time.deltaTime;
        float realFrameRate = Time.deltaTime * TimeScale;
        if (realFrameRate > 0.3f) {
            realFrameRate = 0.3f;
        }

        if(unityRecompileCheck){return;}


        if (mouseUpdater == null) {
            unityRecompileCheck = true;
        }

        this.gcFrameCount++;
        if (this.gcFrameCount >= 500 && iphone4GarbageHack) {
            GC.Collect();
            this.gcFrameCount = 0;
        }

        if (res.x != _2dCamera.resolution.x || res.y != _2dCamera.resolution.y) {
            ResolutionChanged();
        }

        fpsTimer += realFrameRate;

        if (fpsTimer > 1) {

            frameRate = frames;
            frames = 0;
            fpsTimer = 0;
        }
        frames++;

        if (ShowFPS) {
            fpsText.SetText("" + System.Math.Round(1 / realFrameRate) + " FPS", "Tiamat26", "left", 1f);
            rootDrawable.setChildIndex(fpsText, rootDrawable.NumChildren -1);
        }

        if (ShowMouseSpeed && MouseUpdater.Instance != null) {
            mouseText.SetText("CurSpeed: " + MouseUpdater.Instance.LastFrameMouseVelocity +
                " AVGSpeed: " + MouseUpdater.Instance.AvgMouseVelocity +
                " distance: " + MouseUpdater.Instance.TotalTravel, "Tiamat26", "left", 1f);
            rootDrawable.setChildIndex(mouseText, rootDrawable.NumChildren -1);
        }

        if (CatchAndReportExceptionsInUpdateLoop) {
            try{
                EnterFrameManager.Instance.EnterFrame(realFrameRate, timeMult);
                mouseUpdater.Update(timeMult);
            } catch (Exception e) {
                CrusadersGame.ServerRequests.Instance.ReportException(e.Message + "\n" + e.StackTrace);
            }
        }
        else {
            EnterFrameManager.Instance.EnterFrame(realFrameRate, timeMult);

            if (mouseUpdater != null) {
                mouseUpdater.Update(timeMult);
            }
        }

        if (ShowMouseCoords) {
            mouseCoords.SetText("Unity: " + Input.mousePosition + "\nInternal: " + UnityGameEngine.Core.MouseUpdater.MousePos, "Tiamat26", "left", 1f);
            rootDrawable.setChildIndex(mouseCoords, rootDrawable.NumChildren -1);
        }

        Drawable.DoDrawableUpdate(realFrameRate, DrawableUpdatePaused);

        EnterFrameManager.Instance.PostFrame(realFrameRate, timeMult);

        CheckFocus();
    }

    static public void EnableEnterframeExceptionTracking(){
        EnterFrameManager.Instance.OnException = EnterFrameException;
    }

    static void EnterFrameException(Exception e){
        if(CrusadersGame.ServerRequests.Instance.ReportException(e.Message + "\n" + e.StackTrace)){
            if(CrusadersGame.GameSettings.ADMIN){
                CrusadersGame.Dialogs.GameDialogs.Instance.ShowLoadingError(e.Message + "\n" + e.StackTrace);
            }
        }
    }

    public void OnGUI() {
        GUIManager.Instance.GUIEvent();
    }

    protected virtual void ApplicationQuit() {
    }
    protected virtual void ApplicationPause(bool pause) {
    }
    protected virtual void OnApplicationFocussed(bool focus) {
        Debug.Log("Checking Focus " + focus);
        focusTimer.Start(0.1f, delegate { CheckMinimized(); });
    }

    protected virtual void OnApplicationMinimized(bool minimized) {
    }

    void OnApplicationQuit() {
        this.ApplicationQuit();
    }

    void OnApplicationPause(bool pause) {
        this.ApplicationPause(pause);
    }

    public void CheckMinimized() {
    }

    public void CheckFocus() {
    }

    static public bool IsApplicationFocussed() {
        return true;
    }
}
