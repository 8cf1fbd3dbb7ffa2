/*
 * Coordinates a running game session. It owns the area, formation, area transitioner, goober
 * manager and tutorial pieces, and passes itself to each of them as their shared hub. Init binds
 * the user and campaign data. Start replays saved offline buff time, subscribes to campaign events
 * and enters the current area, and Clear undoes this so the session can run again; Update does
 * nothing until Init has run. Area changes go either through the transitioner or, when instant,
 * straight through SetNewArea, which also resets weather effects, night shading and per-area
 * rules. It also keeps a pause state with a timed auto-resume and a per-type cache of full-screen
 * effects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using UnityGameEngine.Utilities;
using UnityEngine;
using UnityGameEngine.Display;
using CrusadersGame.Payments;
using CrusadersGame.Tutorial;
using UnityGameEngine.Display.LiveEffects;
using CrusadersGame.User;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.GameScreen.Goobers;
using CrusadersGame.GameUtils;
using CrusadersGame.GameChanges;
using CrusadersGame.Dialogs;

namespace CrusadersGame.GameScreen
{
  public class CrusadersGameController
  {
    public static int PAUSEDURATION = 300; // 300 = 5 minutes
    
    private CrusadersGameScreen gameScreen;
    private Area area;
    private GamePlayAreaRect playAreaRect = new GamePlayAreaRect();
    private Game game;
    private PaymentsController paymentController;
    private Formation formation;
    private ActiveCampaignData activeCampaignData;
    private AreaTransitioner areaTransitioner;
    private GooberManager gooberManager;
    private HotKeyManager hotkeyManager;
    private TutorialController tutorialController;
    private TutorialEvents tutorialEvents;
    private TutorialBlocker tutorialBlocker;
    private UserData userData;
    private bool inited;
    /// <summary>
    /// Holds one effect per concrete type; entries stay after an effect stops, so it can be
    /// restarted instead of recreated.
    /// </summary>
    private Dictionary<System.Type, FullScreenEffect> fullScreenEffects = new Dictionary<System.Type, FullScreenEffect>();
    /// <summary>
    /// Makes CheckTutorialShouldStart act only once per Start; Start and Clear reset it.
    /// </summary>
    private bool checkedForTutorial;
    public Action<int, int> OnResize;
    //Pausing Part
    private float pauseTimeRemaining;
    public bool Paused { get { return paused; } }
    private bool paused;
    /// <summary>
    /// Set by Pause(true) and cleared only by Resume(true); while it is set, plain Resume calls and
    /// the pause timeout leave the game paused.
    /// </summary>
    private bool pauseForced;
    private float secondTick;
    public Action OnPause;
    public Action OnResume;
    /// <summary>
    /// When false, Update stops counting down pauseTimeRemaining, so a pause lasts until Resume is
    /// called.
    /// </summary>
    private bool pauseTimerEnabled = true;

    public CrusadersGameController(CrusadersGameScreen gameScreen)
    {
      this.gameScreen = gameScreen;
      area = new Area(this);
      formation = new Formation(this);
      paymentController = PaymentsController.GetPaymentController(this);
      areaTransitioner = new AreaTransitioner(this);
      gooberManager = new GooberManager(this, gameScreen.GooberLayer, gameScreen.GooberFlyLayer);
      tutorialEvents = new TutorialEvents(this);
      // Registers this instance globally so other code can reach it without a reference.
      CrusadersObjects.SetGameController(this);

      UnityGameEngine.Utilities.SoundPlayer.Instance.Muted = true;
      // The music option is a 0–100 percentage scaled to 0–1, e.g. 50 becomes 0.5.
      UnityGameEngine.Utilities.SoundPlayer.Instance.MusicVolume = UserOptions.Music / 100f;
    }
    public CrusadersGameScreen GameScreen { get{ return gameScreen; } }
    public Area Area { get { return area; } }
    public Game Game { get { return game; } set { game = value; } }
    public PaymentsController PaymentsController { get { return paymentController; } }
    public Formation Formation { get { return formation; } }
    public ActiveCampaignData ActiveCampaignData { get { return activeCampaignData; } }
    public UserData UserData { get { return activeCampaignData.UserData; } }
    public GameRules CurrentRules { get { return activeCampaignData.CurrentRules; } }
    public GamePlayAreaRect PlayAreaRect { get { return playAreaRect; } }
    public bool Transistioning { get { return areaTransitioner.Transitioning; } }
    public bool TransitionReachedNewArea { get { return areaTransitioner.ReachedNewArea; } }
    public GooberManager GooberManager { get { return gooberManager; } }
    public HotKeyManager HotkeyManager { get { return hotkeyManager; } set { hotkeyManager = value; } }
    public TutorialController TutorialController { get { return tutorialController; } }
    public bool TutorialActive { get { return tutorialController != null && tutorialController.Active; } }
    /// <summary>
    /// Also true before the tutorial controller exists, as long as the forced tutorial is not
    /// recorded as done; it reads userData, so it needs Init to have run.
    /// </summary>
    public bool TutorialActiveOrStarting { get { return TutorialActive || !userData.StatHandler.ForcedTutorialDone; } }

    /// <summary>
    /// Runs the action now if the forced tutorial is done and no tutorial is running. Otherwise it
    /// queues the action on OnTutorialFinished, where it stays until that event fires or
    /// CancelOnTutorialDone removes it; queuing the same delegate twice adds it twice.
    /// </summary>
    public void RunOnTutorialDone(Action action)
    {
      // Have to check if user has even done the forced tutorial yet.
      if (!TutorialActive && userData.StatHandler.ForcedTutorialDone)
      {
        action();
        return;
      }

      // TutorialController isn't started yet
      tutorialEvents.OnTutorialFinished += action;
    }

    public void CancelOnTutorialDone(Action action)
    {
      tutorialEvents.OnTutorialFinished -= action;
    }

    public TutorialEvents TutorialEvents { get { return tutorialEvents; } }
    public TutorialBlocker TutorialBlocker{ get { return tutorialBlocker; } }
    public bool IsInited { get { return inited; } }
    /// <summary>
    /// Must run before Start, SetNewArea and Update: it sets the userData and activeCampaignData
    /// they read, and setting inited lets Update start ticking.
    /// </summary>
    public void Init(UserData userData)
    {
      inited = true;
      this.userData = userData;
      activeCampaignData = userData.ActiveCampaignData;
      activeCampaignData.SetGameController(this);
      area.Setup();
      formation.Init(activeCampaignData.GetFormationDef());
    }

    /// <summary>
    /// Rebuilds everything area-specific in this order: stops all full-screen effects, picks
    /// weather, initialises the area, sets night shading, then notifies the formation, the rules
    /// and the hero handler of the new level.
    /// </summary>
    public void SetNewArea(AreaLevel areaLevel, bool wasUserAction)
    {
      userData.AnalyticsAreaLevel = areaLevel.Level;

      RemoveAllFullScreenEffects();
      // Rules can override the area's own weather by tag; the first of the area's tags found in
      // WeatherByTags wins, e.g. with tags [A, B] both mapped, A's weather is used.
      AreaDef.WeatherType weather = areaLevel.AreaDef.Weather;
      if( CurrentRules.WeatherByTags != null )
      {
        foreach( string tag in areaLevel.AreaDef.Tags )
        {
          if( CurrentRules.WeatherByTags.ContainsKey( tag ) )
          {
            weather = CurrentRules.WeatherByTags[tag];
            break;
          }
        }
      }
      switch(weather)
      {
        case AreaDef.WeatherType.Thunderstorm:
        // Thunderstorm shares the rain effect; only the lightning flag below tells them apart.
        case AreaDef.WeatherType.Rain:
          RainEffect rain = AddFullScreenEffect<RainEffect>();
          break;
        case AreaDef.WeatherType.Snow:
          SnowEffect snow = AddFullScreenEffect<SnowEffect>();
          break;
      }
      // Set on every area change, so lightning from an earlier thunderstorm area is switched off.
      RainEffect.SetLightning( weather == AreaDef.WeatherType.Thunderstorm );

      area.Init(areaLevel, wasUserAction);

      // Only Night gives full night shading; every other time of day resets it to none.
      switch(areaLevel.AreaDef.TimeOfDay)
      {
        case AreaDef.TimeOfDayType.Night:
          area.ScrollingBackground.SetNightPercent(1);
          break;
        default:
          area.ScrollingBackground.SetNightPercent(0);
          break;
      }
      formation.SetNewArea(areaLevel);
      activeCampaignData.CurrentRules.AreaChanged(areaLevel.Level, this);
      activeCampaignData.HeroHandler.SetNewArea(areaLevel, this);
    }

    /// <summary>
    /// Tears down a session in roughly the reverse order of Init and Start. The event
    /// unsubscriptions here mirror Start's subscriptions, so a Start after Clear does not attach
    /// the handlers twice.
    /// </summary>
    public void Clear()
    {
      checkedForTutorial = false;
      inited = false;
      gameScreen.UIController.Clear();
      if (tutorialController != null && tutorialController.Active)
        tutorialController.CancelTutorial();
      gooberManager.Clear();
      area.Clear();
      area.Deactivate();
      area.Teardown();
      formation.Clear();
      activeCampaignData.Clear();
      areaTransitioner.Clear();
      userData.Reset(this);
      activeCampaignData.EventDispatcher.HeroPurchased -= NewHeroPurchased;
      activeCampaignData.EventDispatcher.AreaCompleted -= AreaCompleted;
      activeCampaignData.EventDispatcher.AreaFailed -= AreaFailed;
      GameDialogs.Instance.DismissReloadDialogs();
      // Forces off any effects still active after teardown, then logs how many remained, how many
      // were removed this way, and the count of leftover effect keys.
      int manualRemoved = Effect.EnsureAllEffectsRemoved();
      Debug.LogError("LEFTOVER EFFECTS: " + Effect.NumActiveEffects + " (manually removed: " + manualRemoved + " after teardown)  LEFTOVER KEYS: " + EffectKeyCollection.DebugNumEffectKeys);
    }
    /// <summary>
    /// Expects Init to have run. It resets the tutorial check, and creates the tutorial blocker
    /// once and reuses it on later starts.
    /// </summary>
    public void Start()
    {
      checkedForTutorial = false;
      if (tutorialBlocker == null)
        tutorialBlocker = new TutorialBlocker(this);

      paymentController.Init();

      // Because the offline buff data is ephemeral, and the user can save and quit midway through a long offline buff, we have to do this.
      double offlineTimeRemaining = userData.UserLoadTimeSinceLastSave;
      // Spends the saved offline time in steps no longer than the shortest remaining offline buff.
      // E.g. 100 s offline, with buffs ending after 30 s and then 50 s more, gives steps of 30,
      // 50, then 20 s. A minimum of 0 means no buff limits the step, so the rest is spent in one
      // step.
      while ( offlineTimeRemaining > 0 )
      {
        // The min buff is the min amount of time we can wait to update other offline buffs and reduce their timer so they don't have to constantly calculate it.
        double minBuff = userData.BuffHandler.GetMinRemainingOfflineBuffSeconds();
        if ( minBuff == 0 )
          minBuff = offlineTimeRemaining;
        minBuff = Math.Min( offlineTimeRemaining, minBuff );

        userData.BuffHandler.RunOffOfflineBuffSeconds( minBuff );
        offlineTimeRemaining -= minBuff;
      }

      gameScreen.UIController.Init(activeCampaignData);
      activeCampaignData.EventDispatcher.HeroPurchased += NewHeroPurchased;
      activeCampaignData.EventDispatcher.AreaCompleted += AreaCompleted;
      activeCampaignData.EventDispatcher.AreaFailed += AreaFailed;

      // Enters the saved area without a transition and as a non-user action.
      SetNewArea(activeCampaignData.CurrentArea, false);

      // Unfinished purchases are reported and retried only when an adventure is in progress.
      if( User.UserData.Instance.ObjectiveHandler.CurrentAdventure != null )
      {
        if( User.UserData.Instance.NumUnfinishedTransactions > 0 )
        {
          int unfinished = User.UserData.Instance.NumUnfinishedTransactions;
          Dialogs.GameDialogs.Instance.ShowPrettyMessageBox("We found " + User.UserData.Instance.NumUnfinishedTransactions + " unfinished transaction" + ( unfinished > 1 ? "s" : "" ) + ". We will now attempt to finish them.", "", "Ok");
          paymentController.ClearUnfinishedTransactions();
        }
      }

      // Sets the play rect from the current scale without a width; Resize later passes the actual
      // width.
      playAreaRect.Set1080Preset(this.GameScreen.PlayerAreaScale);

      // The area is activated as the callback of the start cinematic check rather than directly.
      area.CheckCinematic( CinematicDef.CinematicSequenceType.Start, area.Activate );
      UserData.StatHandler.RunLootStatVerification();
    }

    /// <summary>
    /// Shows at most one load-time notice: auto-credit coupons take priority, and DLC credited
    /// while offline is reported only when no coupons are available.
    /// </summary>
    public void CheckForOnLoadDialogs()
    {
      if( User.UserData.Instance.ObjectiveHandler.CurrentAdventure != null )
      {
        if( User.UserData.Instance.NumAutoCreditCouponsAvailable > 0 )
        {
          Dialogs.GameDialogs.Instance.ShowAutoCreditCoupon(this, UserData.NumAutoCreditCouponsAvailable);
        }
        // If we found anything offline
        else if( User.UserData.Instance.DLCCreditedOnLoad != null && User.UserData.Instance.DLCCreditedOnLoad.Count > 0 )
        {
          int dlcCount = User.UserData.Instance.DLCCreditedOnLoad.Count;
          string message = "We found and credited the following DLC Package" + ( dlcCount > 1 ? "s" : "" ) + ":";
          string comma = "";
          List<CrusadersGame.Defs.PremiumItemDef.PremiumItemLoot> allLoot = new List<Defs.PremiumItemDef.PremiumItemLoot>();
          foreach( int premiumItemID in User.UserData.Instance.DLCCreditedOnLoad )
          {
            var premiumItemDef = CrusadersGame.Defs.CrusadersGameDataSet.Instance.GetPremiumItemDefByID(premiumItemID);
            // IDs with no matching def are skipped; they are neither listed nor marked as seen.
            if( premiumItemDef != null )
            {
              // Puts each name on its own line, with a comma ending every line but the last, e.g.
              // header:\nA,\nB.
              message = message + comma + "\n" + premiumItemDef.Name;
              comma = ",";
              allLoot.AddRange(premiumItemDef.Loot);
              // tell server we saw it so we don't tell the client again
              ServerRequests.Instance.SetCreditedDLCSeen(premiumItemDef.ID);
            }
          }
          Dialogs.GameDialogs.Instance.ShowPrettyMessageBox(message, "", "Ok");
          // Loot from all listed packages is recorded in one call, after the dialog is shown.
          UserData.StatHandler.UpdateLootAcquiredOffline(allLoot);
          paymentController.ClearUnfinishedTransactions();
        }
      }
    }

    /// <summary>
    /// Acts at most once per Start. If the forced tutorial is not done, it builds the tutorial
    /// controller on first use, starts it and fires the activation event.
    /// </summary>
    public void CheckTutorialShouldStart()
    {
      if (!checkedForTutorial)
      {
        checkedForTutorial = true;
        if (!userData.StatHandler.ForcedTutorialDone)
        {
          if (tutorialController == null)
          {
            tutorialController = new TutorialControllerProTipStyle(this);
            tutorialController.Init(CrusadersGameDataSet.Instance.TutorialStateDefines);
          }

          tutorialController.Start();
          tutorialEvents.FireTutorialActivated();
        }
      }
    }

    private void NewHeroPurchased(ActiveCampaignData e, Hero hero)
    {
      // A blocked hero is kept out of the formation only when the rules block heroes by area and
      // forbid fielding blocked crusaders; every other purchase is placed in a free slot.
      if( hero.Blocked && CurrentRules.HeroesBlockedByArea != null && !CurrentRules.HeroesBlockedByArea.CanFieldBlockedCrusaders )
      {
        return;
      }
      formation.PlaceInAvailableSlot(hero);
    }

    private void AreaCompleted(ActiveCampaignData e, AreaLevel area)
    {
      // With auto progress on, each completed area moves on to the next as a non-user action.
      if (UserOptions.AutoProgress)
        Area.GotoNextArea(false);
    }

    private void AreaFailed(ActiveCampaignData e, AreaLevel area)
    {
      // A failure switches auto progress off both in the saved option and in the top bar toggle,
      // so the two stay in agreement.
      if( UserOptions.AutoProgress )
      {
        UserOptions.AutoProgress = false;
        gameScreen.UIController.TopBar.ObjectiveProgressBox.AreaLevelBar.AutoProgress = false;
      }
    }

    public bool SetActiveAreaByID( int areaID, bool isUserAction )
    {
      // Area levels start at 1, so an ID of 0 or below is raised to 1.
      areaID = Math.Max(1, areaID);
      AreaLevel areaLevel = ActiveCampaignData.AdventureDef.GetAreaByLevel( ActiveCampaignData, areaID );
      return SetActiveArea( areaLevel, isUserAction, false );
    }

    /// <summary>
    /// Picks up all goobers first in every case. Returns false only when the forced-reset rule
    /// blocks the move; otherwise it returns the transitioner's result, or true for an instant
    /// change.
    /// </summary>
    public bool SetActiveArea( AreaLevel area, bool isUserAction, bool instant )
    {
      GooberManager.PickupAllActiveGoobers();
      int? forceResetArea = this.ActiveCampaignData.CurrentRules.ForceResetArea;
      // A ForceResetArea of N blocks moving to level N+1 and shows the soft reset warning instead,
      // e.g. N = 50 blocks level 51. With no value set, nothing is blocked.
      if (forceResetArea.GetValueOrDefault() == area.Level - 1 && forceResetArea.HasValue)
      {
          UserData.ResetHandler.ShowSoftResetWarningDialog();
      }
      else
      {
        if (!instant)
        {
          var direction = AreaTransitioner.AreaTransitionDirection.Forward;
          // Going to the current level or a lower one counts as backward.
          if (area.Level <= activeCampaignData.CurrentAreaLevel)
            direction = AreaTransitioner.AreaTransitionDirection.Backward;

          var currentAreaDef = Area.AreaLevel.AreaDef;
          var toAreaDef = area.AreaDef;

          var currentBackgroundDef = Area.AreaLevel.AreaDef.BackgroundDef;
          var toBackgroundDef = area.AreaDef.BackgroundDef;

          // Moving between fixed areas that share the same background uses the static direction.
          if (toAreaDef.IsFixed && currentAreaDef.IsFixed && toBackgroundDef.ID == currentBackgroundDef.ID)
            direction = AreaTransitioner.AreaTransitionDirection.Static;

          return areaTransitioner.TransitionTo(area, direction, isUserAction);
        }
        else
        {
          // The instant path does synchronously what a transition ends with: it clears the area,
          // updates the campaign position, rebuilds the area, activates it and shows the hero UI.
          Area.Clear();
          ActiveCampaignData.CurrentAreaLevel = area.Level;
          ActiveCampaignData.CurrentArea = area;
          this.SetNewArea( area, isUserAction );
          this.Area.Activate();
          this.Formation.ShowHeroUIDisplays();
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// The play rect and the area react to the new width first; OnResize listeners then get the raw
    /// width and height.
    /// </summary>
    public void Resize(int width, int height)
    {
      Rect r = gameScreen.UIController.GetCenterRegion();
      playAreaRect.Set1080Preset(gameScreen.PlayerAreaScale, width);
      area.PlayAreaSizeChanged();

      if (OnResize != null)
        OnResize.Invoke(width, height);
      foreach(FullScreenEffect effect in fullScreenEffects.Values)
      {
        if (effect.HasParent)
        {
          // Attached effects are sized to the screen divided by the play scale and rounded up,
          // e.g. 1920x1080 at scale 0.75 gives 2560x1440.
          effect.Resize((int)Math.Ceiling(GameSettings.ScreenWidth / gameScreen.PlayerAreaScale), (int)Math.Ceiling(GameSettings.ScreenHeight / gameScreen.PlayerAreaScale));
        }
      }
    }

    /// <summary>
    /// Does nothing until Init has run. User data receives the paused flag, while the area,
    /// formation, goobers and campaign data are updated on every frame, paused or not.
    /// </summary>
    public void Update(float timeElapsed)
    {
      if (!inited)
        return;

      User.UserData.Instance.Update(timeElapsed, paused);
      area.Update(timeElapsed);
      formation.CheckUpdateTintCutouts();
      if (gooberManager != null)
        gooberManager.Update(timeElapsed);
      if( activeCampaignData != null )
        activeCampaignData.Update(timeElapsed);

      // The auto-resume countdown runs only while paused, with the timer enabled and time left.
      if( paused && pauseTimerEnabled && pauseTimeRemaining > 0 )
      {
        pauseTimeRemaining -= timeElapsed;
        secondTick -= timeElapsed;
        if( secondTick <= 0 )
        {
          secondTick = 1f;
        }
        // On timeout a plain Resume is called, which leaves a forced pause in place;
        // pauseTimeRemaining is then at or below 0, so the countdown stops.
        if( pauseTimeRemaining <= 0 )
        {
          // pause timeout!
          Resume();
        }
      }
    }

    public float PauseTimeRemaining { get {return pauseTimeRemaining; } }
    /// <summary>
    /// Each call restarts the countdown at PAUSEDURATION, even if already paused, while OnPause
    /// fires only on the change to paused.
    /// </summary>
    public void Pause( bool force = false )
    {
      if( force )
        pauseForced = true;

      if( !paused )
      {
        paused = true;
        if (OnPause != null )
          OnPause();
      }
      pauseTimeRemaining = PAUSEDURATION;
    }

    /// <summary>
    /// Unless a forced pause is still set, clears paused and raises OnResume, even if the game was
    /// not paused.
    /// </summary>
    public void Resume( bool force = false )
    {
      if( force )
        pauseForced = false;

      if( !pauseForced )
      {
        paused = false;
        if (OnResume != null )
          OnResume();
      }
    }

    public void EnablePauseTimer( bool enable )
    {
      pauseTimerEnabled = enable;
    }

    public T AddFullScreenEffect<T>() where T : FullScreenEffect, new()
    {
      return GetFullScreenEffect<T>(true);
    }

    /// <summary>
    /// An active cached effect is returned as is. An inactive cached one is resized, restarted and
    /// reattached if detached when createIfNotFound is true, and null is returned otherwise. An
    /// uncached type is created, hooked to OnDone, started, attached and cached when
    /// createIfNotFound is true, and null is returned otherwise.
    /// </summary>
    public T GetFullScreenEffect<T>( bool createIfNotFound ) where T : FullScreenEffect, new()
    {
      System.Type t = typeof(T);
      if (fullScreenEffects.ContainsKey(t))
      {
        if( ! fullScreenEffects[t].Active )
        {
          if( createIfNotFound )
          {
            fullScreenEffects[t].Resize((int)Math.Ceiling(GameSettings.ScreenWidth/gameScreen.PlayerAreaScale), (int)Math.Ceiling(GameSettings.ScreenHeight/gameScreen.PlayerAreaScale));
            fullScreenEffects[t].Start();
            if( !fullScreenEffects[t].HasParent )
              gameScreen.FullScreenEffectLayer.addChild(fullScreenEffects[t]);
            return (T) fullScreenEffects[t];
          }
        }
        else
          return (T) fullScreenEffects[t];
      }
      else if( createIfNotFound )
      {
        FullScreenEffect effect = new T();
        effect.SetController(this);
        effect.OnDone += FullScreenEffectDone;
        effect.Resize((int)Math.Ceiling(GameSettings.ScreenWidth/gameScreen.PlayerAreaScale), (int)Math.Ceiling(GameSettings.ScreenHeight/gameScreen.PlayerAreaScale));
        effect.Start();
        gameScreen.FullScreenEffectLayer.addChild(effect);
        fullScreenEffects.Add(t, effect);
        return (T) effect;
      }
      return null;
    }

    /// <summary>
    /// A finished effect is only detached; it stays cached, so GetFullScreenEffect can restart it.
    /// </summary>
    private void FullScreenEffectDone(FullScreenEffect effect)
    {
      effect.RemoveFromParent();
    }

    /// <summary>
    /// Stops the cached effect of that type if there is one; its entry is kept.
    /// </summary>
    public void RemoveFullScreenEffect<T>() where T : FullScreenEffect
    {
      System.Type t = typeof(T);
      if (fullScreenEffects.ContainsKey(t))
      {
        fullScreenEffects[t].Stop();
      }
    }

    public void RemoveAllFullScreenEffects()
    {
      foreach(FullScreenEffect fullScreenEffect in fullScreenEffects.Values)
      {
        fullScreenEffect.Stop();
      }
    }

    // Currently all timers should run except when a transition is in progress or a cinematic is being played.
    public bool ShouldGameTimersRun()
    {
      // A null area counts as not being in a cinematic.
      return Transistioning == false && ( area == null || area.InCinematic == false );
    }
  }
}
