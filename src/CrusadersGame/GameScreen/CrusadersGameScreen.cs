/*
 * Builds the game screen's display tree and forwards frames and resizes to the game controller and
 * the UI controller. The world layers sit under gameWorldLayer, which is scaled together with
 * gooberFlyLayer by PlayerAreaScale, the screen height over 1080. The transition, UI and tooltip
 * layers above it stay at screen size. Each Update ticks the controller, then the UI, then the
 * base screen, and records whether the mouse is over the game world. It also provides screen shake
 * and toggles for bloom and blur.
 */
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using UnityGameEngine.GameScreenController;
using CrusadersGame.Defs;
using UnityGameEngine.Display.LiveEffects;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.Payments;
using CrusadersGame.GameScreen;
using CrusadersGame.Effects;
using CrusadersGame.User;
using CrusadersGame.Tutorial;
using UnityGameEngine.GamePad;
using CrusadersGame.GameScreen.Goobers;
using CrusadersGame.Dialogs;

namespace CrusadersGame.GameScreen
{
  /// <summary>
  /// Owns the layers that the controller and the UI draw into; the controller reaches them through
  /// the properties below.
  /// </summary>
  public class CrusadersGameScreen : UnityGameEngine.GameScreenController.GameScreen
  {
    protected UIController uiController;
    public CrusadersGameController gameController;
    private Drawable gameWorldLayer = new Drawable();
    protected Drawable areaBackgroundLayer = new Drawable();
    protected Drawable areaForegroundLayer = new Drawable();
    private Drawable transitionLayer = new Drawable();
    protected Drawable gooberLayer = new Drawable();
    protected Drawable tooltipLayer = new Drawable();
    protected Drawable clickLayer = new Drawable();
    protected Drawable characterLayer = new Drawable();
    protected Drawable fullScreenEffectLayer = new Drawable();
    protected Drawable uiLayer = new Drawable();
    protected Drawable gooberFlyLayer = new Drawable();
    /// <summary>
    /// Replaced in the constructor and on every Resize by the screen height over 1080; 0.75 holds
    /// only until then.
    /// </summary>
    private float playAreaScale = 0.75f;
    private BloomEffect bloom = new BloomEffect();
    private BlurEffect blur = new BlurEffect();
    public bool MouseOverWorld { get; private set; }
    public CrusadersGameScreen(Game parentGame, ScreenController screenController)
    {
      // Field initializers have already created the layers, so the controller can take GooberLayer
      // and GooberFlyLayer here; the UI controller is created last, after the layers are attached.
      gameController = new CrusadersGameController(this);
      this.screenController = screenController;
      this.parentGame = parentGame;
      
      areaBackgroundLayer.SetGameObjectName("Area Background Layer");
      gooberLayer.SetGameObjectName("Goober Layer");
      tooltipLayer.SetGameObjectName("Tooltip Layer");
      characterLayer.SetGameObjectName("Character Layer");
      // The character layer sorts its children by Z instead of keeping insertion order.
      characterLayer.ContainerSortMode = Drawable.SortMode.Z;
      // The effect and foreground layers take no mouse input, either themselves or through their
      // children.
      fullScreenEffectLayer.MouseEnabled = false;
      fullScreenEffectLayer.MouseChildren = false;
      fullScreenEffectLayer.SetGameObjectName("Full Screen Effect Layer");
      areaForegroundLayer.MouseEnabled = false;
      areaForegroundLayer.MouseChildren = false;
      areaForegroundLayer.SetGameObjectName("Area foreground layer");
      uiLayer.SetGameObjectName("Game UI Layer");
      gooberFlyLayer.SetGameObjectName("Goober Fly Layer");
      // Children are attached in this order: inside the world, background, goobers, click,
      // characters, foreground, then full-screen effects; above the world, the transition, UI,
      // goober fly and tooltip layers.
      addChild(gameWorldLayer);
      gameWorldLayer.addChild(areaBackgroundLayer);
      gameWorldLayer.addChild(gooberLayer);
      gameWorldLayer.addChild(clickLayer);
      gameWorldLayer.addChild(characterLayer);
      gameWorldLayer.addChild(areaForegroundLayer);
      gameWorldLayer.addChild(fullScreenEffectLayer);
      addChild(transitionLayer);

      addChild (uiLayer);
      addChild(gooberFlyLayer);

      addChild(tooltipLayer);

      // Scale follows the screen height against a 1080 reference, e.g. 720 gives about 0.667 and
      // 1440 about 1.333.
      PlayerAreaScale = EngineSettings.ScreenHeight / 1080f;

      uiController = new UIController(uiLayer, gameController);
    }

    public Drawable GameWorldLayer { get { return gameWorldLayer; } }
    public Drawable AreaBackgroundLayer { get { return areaBackgroundLayer; } }
    public Drawable AreaForegroundLayer { get { return areaForegroundLayer; } }
    public Drawable TransitionLayer { get { return transitionLayer; } }
    public Drawable GooberLayer { get { return gooberLayer; } }
    public Drawable TooltipLayer { get { return tooltipLayer; } }
    public Drawable ClickLayer { get { return clickLayer; } }
    public Drawable CharacterLayer { get { return characterLayer; } }
    public Drawable FullScreenEffectLayer { get { return fullScreenEffectLayer; } }
    public Drawable UILayer { get { return uiLayer; } }
    public Drawable GooberFlyLayer { get { return gooberFlyLayer; } }
    public UIController UIController { get { return uiController; } }
    public float PlayerAreaScale { 
      get { 
        return playAreaScale; 
      } 
      // Only the world and goober fly layers are scaled; the UI and tooltips stay at screen size.
      set {
        playAreaScale = value; 
        gameWorldLayer.ScaleX = playAreaScale;
        gameWorldLayer.ScaleY = playAreaScale;
        gooberFlyLayer.ScaleX = playAreaScale;
        gooberFlyLayer.ScaleY = playAreaScale; }
    }

    public void ShakeScreen(float strength, float time = 0.4f)
    {
      if (UserOptions.DisableScreenShake == true)
        return;

      // Tweens from 0 to 1 over time seconds, moving the world to a new random offset at each
      // step.
      SimpleTween tween = new SimpleTween((float f) => { ShakeUpdate(strength, f); }, SimpleTween.TweenType.EaseLinear, 0.0f, 1.0f, time);
      tween.OnFinish = ShakeFinished;
    }
    public void ShakeUpdate(float strength, float percent)
    {
      // The offset is strength minus a random factor times twice the strength: a factor of 0 gives
      // +strength, 0.5 gives 0, and 1 gives -strength.
      gameWorldLayer.X = strength - (float)Utils.RandomDouble() * strength * 2;
      gameWorldLayer.Y = strength - (float)Utils.RandomDouble() * strength * 2;
    }
    public void ShakeFinished()
    {
      // Puts the world back at 0,0 when the tween ends.
      gameWorldLayer.X = 0;
      gameWorldLayer.Y = 0;
    }

    /// <summary>
    /// Bloom applies only to the area background, while the blur below applies to the whole screen,
    /// UI included.
    /// </summary>
    public void BloomBackground(bool enabled)
    {
      if (enabled)
      {
        areaBackgroundLayer.AddLiveEffect(bloom);
      }
      else
      {
        areaBackgroundLayer.RemoveLiveEffect(bloom);
      }
    }

    public void BlurGameScreen(bool enabled)
    {
      if (enabled)
      {
        AddLiveEffect(blur);
      }
      else
      {
        RemoveLiveEffect(blur);
      }
    }

    public override void Show()
    {
      base.Show();
      // Lays out for the current screen size as soon as the screen is shown.
      Resize(GameSettings.ScreenWidth, GameSettings.ScreenHeight);
    }
    public override void TransitionComplete()
    {
      // Once the transition to this screen finishes, the loading screen's graphics are released
      // and the UI is told the screen is shown.
      base.TransitionComplete();

      ((Game)parentGame).LoadingScreen.UnloadGraphics();

      uiController.GameScreenShown();
    }

    public override void Update(float timeElapsed)
    {
      gameController.Update(timeElapsed);
      uiController.Update(timeElapsed);
      base.Update(timeElapsed);

      // Walks up from the mouse target through its parents. MouseOverWorld is true when the target
      // is the world layer or inside it, and false when nothing is under the mouse.
      MouseOverWorld = false;
      Drawable container = MouseUpdater.Instance.MouseOverTarget;
      while (container != null)
      {
        if (container == gameWorldLayer)
        {
          MouseOverWorld = true;
          break;
        }
  
        container = container.Parent;
      }
   
      GraphicFactory.Instance.UpdateUnreferencedGraphics(timeElapsed);
    }

    public override void Resize(int width, int height)
    {
      base.Resize(width, height);
      // The scale is recomputed before layout and before the controller's Resize, which reads
      // PlayerAreaScale for the play rect and the effect sizes.
      PlayerAreaScale = EngineSettings.ScreenHeight / 1080f;

      uiController.Layout(width,height);
      gameController.Resize(width, height);

      // Refreshes the default gamepad selection once the new layout is in place.
      GamepadManager.Instance.RefreshOwner(GamepadManager.SelectionType.Default);
    }

    public void ShowNewTicketIndicator(int lastUpdatedTicketTime)
    {
    }

    public void HideNewTicketIndicator()
    {
    }
  }
}
