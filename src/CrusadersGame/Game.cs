/*
 * Runs the game's top level: the constructor picks the user object, wires the data set and
 * managers, shows the loading screen and starts loading, whose completion leads through the
 * terms-of-service check to StartGame. StartGame either opens the campaign map or builds or reuses
 * the game screen, initialises its controller and user data in a fixed order, and marks the game
 * started. TogglePause records when the app was paused and holds back pause-unsafe actions; on
 * unpause a short pause resumes in place, while a longer one pauses the controller and restarts
 * the mobile session. ClearAndReload rebuilds state from new data, retrying through CallResume, or
 * reloads the user and calls StartGame again. Closing saves first and quits once the save reports
 * or after a timeout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SocialPlatforms;
using GooglePlayGames;
using GooglePlayGames.BasicApi;
using UnityGameEngine;
using UnityGameEngine.UserLogin;
using UnityGameEngine.Utilities;
using UnityGameEngine.Data;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.GamePad;
using CrusadersGame;
using CrusadersGame.Dialogs;
using CrusadersGame.Defs;
using CrusadersGame.User;
using CrusadersGame.UserLogin;
using CrusadersGame.GameScreen;
using CrusadersGame.GamePad;
using CrusadersGame.TestScreen;
using CrusadersGame.ResetScreen;
using CrusadersGame.Razer;
using TwitchPlays;
using BestHTTP;

namespace CrusadersGame {
	public class Game : GameBase {
		/// <summary>
		/// Value that ResetLocalNotificationTimer puts back into notificationTimer.
		/// </summary>
		static readonly float NotificationRescheduleTime = 60;

		/// <summary>
		/// Pause length in seconds below which an unpause resumes in place; resumeAfterSeconds is
		/// reset to this after every unpause.
		/// </summary>
		public static readonly int DefaultResumeAfterSeconds = 60;
		/// <summary>
		/// When NextResumeDisabled is set, pauses shorter than this many seconds also resume in
		/// place. For example, a 120 s pause reloads with the defaults but resumes in place with
		/// the flag set.
		/// </summary>
		public static readonly int DefaultForceResumeAfterSeconds = 600;

		/// <summary>
		/// Translucent overlay that ShowConsoleSafeSpace places over the area inside the console
		/// unsafe margins.
		/// </summary>
		private readonly Drawable consoleSafeSpace = new Drawable("SafeSpace");
		private bool gameStarted;

		public const bool IS_MOBILE_ALPHA = false;
		public const bool IS_ALPHA = false;
		
		private RazerManager razerManager;

		private HotKeyManager hotKeyManager;

		private float notificationTimer = NotificationRescheduleTime;
		public bool GameStarted {
			get { return gameStarted; }
		}
		
		private LoadingScreen loadingScreen;
		public LoadingScreen LoadingScreen {
			get { return loadingScreen; }
		}

		private SoftResetScreen resetScreen;

		private CrusadersGameScreen gameScreen;
		private DrawableTestScreen drawableTestScreen;

		public Action<bool> OnGameEnabled;

		/// <summary>
		/// Lets callers ask for a session restart that Update then performs on the next frame.
		/// </summary>
		private bool clearAndReloadOnNextUpdate;
		public bool ClearAndReloadOnNextUpdate {
			get { return clearAndReloadOnNextUpdate; }
			set { clearAndReloadOnNextUpdate = value; }
		}

		private TwitchPlaysHandler twitchPlaysHandler;
		public TwitchPlaysHandler TwitchPlaysHandler {
			get {
				return twitchPlaysHandler;
			}
		}

		public GameUser gameUser;
		private TestScreen.TestScreen testScreen;
		/// <summary>
		/// When true, StartGame shows the test screen instead of the game screen, but only once an
		/// adventure is active.
		/// </summary>
		public bool TestScreen;
		
		/// <summary>
		/// Failed ReadUserData attempts in a row inside ClearAndReload; set back to 0 after a
		/// successful read.
		/// </summary>
		private int resumeAttempts = 0;
		/// <summary>
		/// One-shot flag: it only affects the next unpause and is cleared there.
		/// </summary>
		public bool NextResumeDisabled = false;
		private SimpleTimer resumeTimer = new SimpleTimer();
		/// <summary>
		/// Time recorded at pause; -1 while not paused.
		/// </summary>
		private long secondPaused = -1;
		private bool allowPauseUnsafeActions = true;
		private int resumeAfterSeconds = DefaultResumeAfterSeconds;
		/// <summary>
		/// Actions queued while paused; they run in order when AllowPauseUnsafeActions is called.
		/// </summary>
		private List<Action> waitingPauseUnsafeActions = new List<Action>();
		/// <summary>
		/// Box shown on the long-resume path; StartGame hides it and clears it.
		/// </summary>
		private LoadingTextBox resumingBox;

		/// <summary>
		/// Marks that the first close has already been cancelled, so a second Closing lets the quit
		/// go through.
		/// </summary>
		private bool closeRequested;
		/// <summary>
		/// Tracked so that losing focus does not replace the minimized frame rate with the
		/// half-rate value.
		/// </summary>
		private bool minimized = false;

		public Game(Drawable root)
			: base(root) {
			screenController.transition = new UnityGameEngine.GameScreenController.ScreenTransitionFade();

			gameUser = new GameUser();
			// The device user is the default; on the Facebook platform it is replaced by
			// StupidUser.
			gameUser = new DeviceUser();

			if(GameSettings.Platform == GameSettings.FACEBOOK) {
				gameUser = new StupidUser();
			}

			GameData.Instance.CurrentDataSet = CrusadersGameDataSet.Instance;

			UserData.Instance.GameRef = this;

			hotKeyManager = new HotKeyManager();
			razerManager = new RazerManager();

			loadingScreen = new LoadingScreen(this, screenController);
			loadingScreen.Show();

			if(razerManager != null) {
				// Lets the Razer manager follow loading progress.
				loadingScreen.ProgressUpdated += razerManager.LoadingScreenUpdate;
			}

			if(GameSettings.IsTwitchPlays) {
				twitchPlaysHandler = new TwitchPlaysHandler();
				twitchPlaysHandler.Init();
			}
			// Called last, after the loading screen, managers and Twitch handler exist.
			StartLoading();
		}


		/// <summary>
		/// Sets up Google Play Games with a default config and activates it. It then hands gameUser
		/// to the loading screen with CheckForTermsOfServiceDialog as the completion callback.
		/// </summary>
		public void StartLoading() {
			PlayGamesClientConfiguration config = new PlayGamesClientConfiguration.Builder().Build();
			PlayGamesPlatform.InitializeInstance(config);
			PlayGamesPlatform.DebugLogEnabled = true;
			PlayGamesPlatform.Activate ();

			loadingScreen.BeginLoading(gameUser, CheckForTermsOfServiceDialog);
		}

		public void ShowTestScreen() {
			testScreen = new TestScreen.TestScreen(this, screenController);
			testScreen.Show();
		}

		public void ShowGamePadTestScreen() {
			GamePadTestScreen gamePadTestScreen = new GamePadTestScreen(this, screenController);
			// The test screen becomes the gamepad input owner before it is shown.
			GamepadManager.Instance.PushOwner(gamePadTestScreen);
			gamePadTestScreen.Show();
		}

		/// <summary>
		/// Insets the overlay by UnsafeSpaceSide on the left and right and by UnsafeSpaceEnd on the
		/// top and bottom. For example, with a width of 1920 and a side of 96 it is 1728 wide.
		/// Mouse input is off so the overlay does not take clicks.
		/// </summary>
		public void ShowConsoleSafeSpace() {
			consoleSafeSpace.NineRect = new Rect(0.4f, 0.4f, 0.6f, 0.6f);
			consoleSafeSpace.Alpha = 0.2f;
			consoleSafeSpace.MouseEnabled = false;
			consoleSafeSpace.SetGameObjectName("Console Safe Space");
			consoleSafeSpace.X = GameSettings.UnsafeSpaceSide;
			consoleSafeSpace.Y = GameSettings.UnsafeSpaceEnd;
			consoleSafeSpace.Width = GameSettings.ScreenWidth - 2 * consoleSafeSpace.X;
			consoleSafeSpace.Height = GameSettings.ScreenHeight - 2 * consoleSafeSpace.Y;
			DialogManager.Instance.GetTutorialLayer().addChild(consoleSafeSpace);
		}

		/// <summary>
		/// Per-frame order is: hot keys, splash skip, Twitch, Razer, then the base update, then the
		/// gamepad, then any deferred session restart.
		/// </summary>
		public override void Update(float timeElapsed) {
			if(hotKeyManager != null) {
				hotKeyManager.Update(timeElapsed);
			}

			// Any key skips the splash screen, but only before the game has started.
			if(loadingScreen.ShowingSplashScreen && Input.anyKeyDown && !gameStarted) {
				loadingScreen.SkipSplashScreen();
			}

			if(GameSettings.IsTwitchPlays && twitchPlaysHandler != null) {
				twitchPlaysHandler.Update(timeElapsed);
			}

			if(razerManager != null) {
				razerManager.Update(timeElapsed);
			}

			base.Update(timeElapsed);

			// Update the gamepadmanager after the normal game update has been called. That way, we know we've done all our drawing by now ready to get input.
			if(GameSettings.IsConsole) {
				GamepadManager.Instance.Update(timeElapsed);
			}

			if(ClearAndReloadOnNextUpdate) {
				// The flag is cleared before the call, so setting it again during the restart
				// schedules another restart for the next frame.
				ClearAndReloadOnNextUpdate = false;
				UserData.Instance.ReStartMobileSession();
			}

		}

		/// <summary>
		/// Sends the answer to the server; when it is false it only shows the guardian message.
		/// </summary>
		void birthdayConfirmedAction(bool birthdayOK) {
			ServerRequests.Instance.SubmitTermsOfServiceAccept(birthdayOK);
			if(!birthdayOK) {
				DialogManager.Instance.ShowMessageBox(
				                                                  "Please have your parent or guardian contact customer service.");
			}
		}

		public void ResetLocalNotificationTimer() {
			notificationTimer = NotificationRescheduleTime;
		}

		public CrusadersGameScreen GetGameScreen() {
			return gameScreen;
		}

		// Callback on Splash screen 
		public void CheckForTermsOfServiceDialog() {
			if(UserData.Instance.ShouldShowToS && Application.platform != RuntimePlatform.XboxOne) {
 				GameDialogs.Instance.ShowTermsOfServiceDialog(TermsOfServiceSubmited );
			} else {
				StartGame();
			}
		}
		
		/// <summary>
		/// If the terms are declined the game does not start; only the message box appears.
		/// </summary>
		void TermsOfServiceSubmited(bool accepted) {
			ServerRequests.Instance.SubmitTermsOfServiceAccept(accepted);
			if(accepted) {
				StartGame();
			} else {
				DialogManager.Instance.ShowMessageBox(
				                                                  "Please have your parent or guardian contact customer service.");
			}
		}

		/// <summary>
		/// Without an active adventure it opens the campaign map dialog. Otherwise it creates the
		/// game screen once and reuses it on later calls, such as after a reload. Either way it
		/// ends by setting gameStarted and firing GameStarted.
		/// </summary>
		public void StartGame() {
			ActiveCampaignData ap = UserData.Instance.ActiveCampaignData;
			if(GameSettings.IsConsole) {
				GamepadManager.Instance.Initialize();
				GamepadManager.Instance.DebugLayer = DialogManager.Instance.GetTutorialLayer();
			}
			if(ap.AdventureDef == null) {
				Dialog dialog = GameDialogs.Instance.ShowCampaignMapDialog(null, UserData.Instance.ObjectiveHandler, null, false);
				if(GameSettings.IsConsole) {
					GamepadManager.Instance.PushOwner(dialog);
				}
			} else {
				if(TestScreen) {
					ShowTestScreen();
				} else {

					if(this.gameScreen == null) {
						if(GameSettings.IsConsole) {
							Debug.Log("Creating a new Console gamescreen");
							ConsoleCrusadersGameScreen consoleGameScreen = new ConsoleCrusadersGameScreen(this, screenController);
							gameScreen = consoleGameScreen;
						} else {
							Debug.Log("Creating a new gamescreen");
							gameScreen = new CrusadersGameScreen(this, screenController);
						}
					}

					// The controller must be initialised before UserData.InitActive and the active
					// campaign data use it, and it is started only after they are ready.
					this.gameScreen.gameController.Init(UserData.Instance);
					this.gameScreen.gameController.Game = this;
					// The Twitch handler gets the controller only the first time, since later
					// calls find it already set.
					if(GameSettings.IsTwitchPlays && twitchPlaysHandler.GameController == null) {
						twitchPlaysHandler.SetGameController(gameScreen.gameController);
						twitchPlaysHandler.RunFirstTimeStartCleanup();
					}

					UserData.Instance.InitActive(this.gameScreen.gameController);
					ap.InitActive();
					ap.ForceDisplayValuesUpdate();

					this.gameScreen.gameController.Start();
					UserData.Instance.StartGame();
					ap.EventDispatcher.FireActiveDataLoaded();
					if(GameSettings.IsConsole) {
						GamepadManager.Instance.PushOwner(gameScreen as ConsoleCrusadersGameScreen);
						GamepadManager.Instance.GamepadLayer = gameScreen as ConsoleCrusadersGameScreen;
						(gameScreen as ConsoleCrusadersGameScreen).Init();
					}
					// A screen that is already active, as after a reload, is resized instead of
					// shown again.
					if(!this.gameScreen.Active) {
						this.gameScreen.Show();
					} else {
						this.gameScreen.Resize(GameSettings.ScreenWidth, GameSettings.ScreenHeight);
					}

					hotKeyManager.Init(this.gameScreen.gameController);
					
					if(this.razerManager != null) {
						this.razerManager.Init(this.gameScreen.gameController);
					}

					List<NewsDef> newsDefines = CrusadersGameDataSet.Instance.NewsDefines;
					// Sorts the shared news list in place by timestamp, oldest first, so the last
					// entry is the newest.
					newsDefines.Sort(delegate(NewsDef a, NewsDef b){
						return a.Timestamp.CompareTo(b.Timestamp);
					});
					
					// Shows news only when the newest item's ID is above LastNewsSeen, and never
					// on the user's first day or in Twitch mode.
					if(!UserData.Instance.FirstDay && newsDefines.Count > 0 && newsDefines[newsDefines.Count - 1].ID > UserData.Instance.LastNewsSeen && !GameSettings.IsTwitchPlays) {
						GameDialogs.Instance.ShowNewsDialog( UserData.Instance);
					}
				}
			}

			if(GameSettings.IsTwitchPlays) {
				twitchPlaysHandler.Start(false);
				if(ap.AdventureDef == null) {
					// With no adventure active, Twitch viewers vote on a campaign.
					twitchPlaysHandler.StartCamapaignVote();
				}
			}

			if(resumingBox != null) {
				resumingBox.Hide(false);
				resumingBox = null;
			}

			gameStarted = true;
			UserData.Instance.EventDispatcher.FireGameStarted();
			MobileNotificationsManager.Instance.CleariOSNotificationCount();

			// Update-loop exception reporting is switched on only once the game has started.
			GameManager.CatchAndReportExceptionsInUpdateLoop = true;
			GameManager.EnableEnterframeExceptionTracking();
		}

		/// <summary>
		/// Has three paths. With data, it reads the user data and resumes directly. With
		/// reRequestUser, it reloads the platform user, optionally after a transition callback that
		/// is given ReRequestUser to call. Otherwise it reloads the user and then calls StartGame.
		/// </summary>
		public void ClearAndReload(bool reRequestUser = false, Action<Action> reRequestUserTransitionCallback = null, Dictionary<string, object> data = null) {
			ActiveCampaignData ap = UserData.Instance.ActiveCampaignData;
			// If a controller exists, the active campaign is reset and the controller cleared;
			// otherwise only the user data is reset.
			if(gameScreen != null && gameScreen.gameController != null) {
				ap.ResetActive();

				gameScreen.gameController.Clear();
			} else {
				UserData.Instance.ResetData();
			}

			UserData.Instance.ActiveCampaignData.EventDispatcher.Active = false;
			if(data != null) {
				try {
					UserData.Instance.ReadUserData(data);
				} catch (Exception e) {
					Debug.LogError(e.StackTrace);
					// A failed read retries through CallResume while the count before incrementing
					// is 0, 1 or 2. The fourth failure in a row shows the message and rethrows.
					if(resumeAttempts++ < 3){
						CallResume();
						return;
					} else {
						DisplayCannotLoadDataMessage();
						throw e;
					}
				}
				resumeAttempts = 0;
				// This path needs gameScreen to exist already, because the controller is resumed
				// before StartGame runs.
				gameScreen.gameController.Resume(true);
				StartGame();
				AllowPauseUnsafeActions ();
			} else {
				if(reRequestUser) {
					if(reRequestUserTransitionCallback != null) {
						reRequestUserTransitionCallback(ReRequestUser);
					} else {
						ReRequestUser();
					}
				} else {
					UserData.Instance.ReloadUser(StartGame);
				}
			}
		}

		/// <summary>
		/// Resets the platform user and loads it again; GameUserReloaded then reloads the user data
		/// and calls StartGame.
		/// </summary>
		private void ReRequestUser() {
			gameUser.ResetUser();
			gameUser.LoadFromPlatform(GameUserReloaded);
		}

		private void GameUserReloaded() {
			UserData.Instance.ReloadUser(StartGame);
		}

		/// <summary>
		/// Sets the resume after seconds.
		/// </summary>
		/// <param name="resumeAfterSeconds">Resume after seconds.</param>
		public void SetResumeAfterSeconds(int resumeAfterSeconds) {
			// Applies only to the next unpause; TogglePause restores the default afterwards.
			this.resumeAfterSeconds = resumeAfterSeconds;
		}

		/// <summary>
		/// Toggles Pause and Resume event callbacks.
		/// </summary>
		/// <param name="pause">Sets up Pause if true, otherwise resumes.</param>
		public void TogglePause(bool pause) {
			// Before the game has started with a screen, pause handling goes to the loading
			// screen.
			if(!(gameStarted && gameScreen != null)) {
				// We really shouldn't be in a situation where this would happen when the game hasn't been hit once.
				loadingScreen.TogglePause(pause);
				return;
			}
			if(pause) {
				// Once Paused, don't allow access to game unpause requirements. Force our user to pause for X amount of time.
				allowPauseUnsafeActions = false;
				secondPaused = Utils.NowTime();
				// Stops the periodic save and forces a save right away, so progress is stored
				// before the app may be suspended.
				if(UserData.Instance.saveTimer.Active) {
					UserData.Instance.saveTimer.Stop();
				}
				// Attempt to apply a save before we get our loop in. This should avoid compression concerns about painfully eating the 5-10MB of data.
				UserData.Instance.ForceSave(null, false);
			} else {
				// The gap is compared in seconds. If no pause was recorded, secondPaused is -1 and
				// the gap is large, so the reload path is taken.
				long secondsUnpaused = Utils.NowTime() - secondPaused;
				secondPaused = -1;
                if((NextResumeDisabled && secondsUnpaused < DefaultForceResumeAfterSeconds) || (secondsUnpaused < resumeAfterSeconds)) {
                    UserData.Instance.saveTimer.Resume();
                    AllowPauseUnsafeActions();
                } else if(secondsUnpaused >= resumeAfterSeconds) {
					// For a long pause the controller is paused and gameStarted is cleared;
					// CallResume then restarts the session, and StartGame later hides the resuming
					// box.
					gameScreen.gameController.Pause(true);
					gameStarted = false;
					resumingBox = (LoadingTextBox)DialogManager.Instance.ShowLoadingTextBox(CrusadersGameDataSet.Instance.GetTextDefineByKey("resuming_dialog"));
					CallResume();
				}

				NextResumeDisabled = false;
				resumeAfterSeconds = DefaultResumeAfterSeconds;
			}
		}

		/// <summary>
		/// Does a pause unsafe action is a pause occurs. Used to arbitrarily block people from doing major
		/// cheat or other unusual choices to pause and unpause.
		/// </summary>
		/// <param name="action">Action.</param>
		public void DoPauseUnsafeAction(Action action) {
			// When blocked, a null action is queued but later skipped.
			if(allowPauseUnsafeActions) {
				if(action != null) {
					action();
				}
			} else {
				waitingPauseUnsafeActions.Add(action);
			}
		}

		/// <summary>
		/// Fires all of the waiting <see cref="waitingPauseUnsafeActions"/> on resume/start game.
		/// </summary>
		private void AllowPauseUnsafeActions() {
			// The flag is set before the loop, so actions that call DoPauseUnsafeAction run at
			// once instead of being added to the list being iterated.
			if(!allowPauseUnsafeActions) {
				allowPauseUnsafeActions = true;
				foreach(Action action in waitingPauseUnsafeActions) {
					if(action != null) {
						action();
					}
				}
				waitingPauseUnsafeActions.Clear();
			}
		}

		/// <summary>
		/// Displays the cannot load data message if a resume case fails 3 times in a row.
		/// </summary>
		public void DisplayCannotLoadDataMessage() {
			// resumingBox is only set on the long-resume path.
			if(resumingBox != null && resumingBox.Active) {
				resumingBox.Hide(false);
			}
			GameDialogs.Instance.ShowPrettyMessageBox(CrusadersGameDataSet.Instance.GetTextDefineByKey("could_not_load_user"));
		}

		/// <summary>
		/// Restarts the mobile session; ClearAndReload uses this to retry a failed read.
		/// </summary>
		public void CallResume() {
			UserData.Instance.ReStartMobileSession();
		}

		/// <summary>
		/// The reset screen is created once and reused on later calls.
		/// </summary>
		public void ShowResetScreen(UserResetHandler.ResetInfo resetInfo, Action resetScreenClosed) {
			if(resetScreen == null) {
				resetScreen = new SoftResetScreen(this, screenController);
			}
			resetScreen.Show();
			resetScreen.Start(resetInfo, resetScreenClosed);
		}

		/// <summary>
		/// The first call cancels the quit, starts the save and sets a 3-second timer, so the app
		/// quits when the save reports back or when the timer fires. The success flag is not
		/// checked when quitting.
		/// </summary>
		public override void Closing() {
			base.Closing();

			if(GameSettings.IsTwitchPlays && twitchPlaysHandler != null) {
				twitchPlaysHandler.Stop();
			}
			UserData.Instance.ForceSave(QuitSaveComplete, false);
			if(!closeRequested) {
				Application.CancelQuit();
				SimpleTimer timeOut = new SimpleTimer(3.0f, delegate () {
					QuitSaveComplete(false);
				});
				closeRequested = true;
			}
		}

		public void QuitSaveComplete(bool success) {
			Application.Quit();
		}

		public void OpenSupportURL() {
			Application.OpenURL(gameUser.GetSupportUrl());
		}

		public void OpenURL(string URL) {
			Application.OpenURL(URL);
		}

		public void ApplicationFocus(bool gainedFocus) {
			if(gainedFocus) {
				if(UserOptions.MuteWhenNotActive) {
					// Options store volume as a percentage, so 80 becomes 0.8.
					SoundPlayer.Instance.MusicVolume = UserOptions.Music / 100f;
					SoundPlayer.Instance.SoundVolume = UserOptions.Sound / 100f;
				}

				if(GameSettings.ReduceFramerateWhenNotInFocus) {
					Application.targetFrameRate = GameSettings.TargetFramerate;
					// vSync is on only when the target is exactly 60 fps.
					QualitySettings.vSyncCount = GameSettings.TargetFramerate == 60 ? 1 : 0;
				}
			} else {
				if(UserOptions.MuteWhenNotActive) {
					SoundPlayer.Instance.MusicVolume = 0f;
					SoundPlayer.Instance.SoundVolume = 0f;
				}

				if(GameSettings.ReduceFramerateWhenNotInFocus && !minimized) {
					// Losing focus halves the frame rate, for example 60 to 30, with vSync off.
					// This is skipped while minimized so the 5 fps setting stays.
					Application.targetFrameRate = GameSettings.TargetFramerate / 2;
					QualitySettings.vSyncCount = 0;
				}
			}
		}
		
		/// <summary>
		/// Minimizing drops to 5 fps. Restoring brings back the target frame rate and the
		/// configured resolution, and vSync then follows whichever rate was set.
		/// </summary>
		public void ApplicationMinimized(bool minimized) {
			this.minimized = minimized;
			if(minimized) {
				Application.targetFrameRate = 5;
			} else {
                Application.targetFrameRate = GameSettings.TargetFramerate;
                // Sets the display back to its original works for resolution size
                Screen.SetResolution(GameSettings.ResolutionWidth, GameSettings.ResolutionHeight, GameSettings.IsFullscreen);
            }
			QualitySettings.vSyncCount = Application.targetFrameRate == 60 ? 1 : 0;
		}

		/// <summary>
		/// Running product of every MultTimeScale factor; calling it with 2 and then 0.5 returns it
		/// to 1.
		/// </summary>
		public float CurrentTimeScaleMultiplier = 1;

		/// <summary>
		/// Subscribers get the factor of each call, not the running product.
		/// </summary>
		public Action<float> TimeScaleMult;

		public void MultTimeScale(float mult) {
			CurrentTimeScaleMultiplier *= mult;
			if(TimeScaleMult != null) {
				TimeScaleMult(mult);
			}
		}
	}
}
