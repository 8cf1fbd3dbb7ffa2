/*
 * Drives the loading screen through a chain of callbacks. BeginLoading starts optional mobile
 * social sign-in and queues local resources, and Update loads those resources. Then game
 * definitions are fetched, the user is logged in, their session is started, the current area's
 * background graphic is preloaded, and the caller's completion action runs after a short delay.
 * Sign-in and definitions loading run side by side and meet in LoadGameUser, which waits until
 * both have finished. Each step adds to loadingProgress, and Update turns that into a bar
 * fraction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using UnityGameEngine.UserLogin;

namespace CrusadersGame
{
    public class LoadingScreen : UnityGameEngine.GameScreenController.GameScreen
    {
        Drawable devServerText = new Drawable();
        Drawable loadingText = new Drawable();
        Drawable title = new Drawable("LoadScreen_Crusaders");
        Drawable background = new Drawable("SplashBackground");
        Drawable codename = new Drawable("CodenameLogo");
        Drawable dndLogo = new Drawable("DnDLogo");
        Drawable userIDText = new Drawable();
        Drawable userID = new Drawable();
        protected DrawableButton supportButton;

        Drawable splashBackground = new Drawable();
        /// <summary>
        /// Its OnFinished is used to defer completion while ShowingSplashScreen is true.
        /// </summary>
        SplashScreen splashScreen = new SplashScreen();

        GameScreen.UIComponents.LoadingScreenProgressBar progressBar =
            new GameScreen.UIComponents.LoadingScreenProgressBar(300);

        /// <summary>
        /// Grows in steps of 10 as stages finish; Update adds loadingDefinitionsProgress (0 to 40)
        /// and divides by loadingProgressStates (130) to get the bar fraction.
        /// </summary>
        int loadingProgress = 0;
        int loadingProgressStates = 130;
        /// <summary>
        /// English defaults, replaced in the constructor for the languages its switch handles.
        /// </summary>
        string loadingString = "Loading";
        string loadingDefinitionsString = "Loading Game Definitions";

        /// <summary>
        /// Starts at -1 so the first Update always pushes a value to the bar, since loadingProgress
        /// starts at 0.
        /// </summary>
        int lastLoadingProgress = -1;
        System.Action loadingComplete;
        GameUser gameUser;
        /// <summary>
        /// These three flags coordinate the two paths into LoadGameUser:
        /// socialUserAuthenticationDone marks sign-in finished or declined, loadUserReady records
        /// that definitions finished while sign-in was still pending, and loadingGameUser blocks a
        /// second login while one is in flight.
        /// </summary>
        bool socialUserAuthenticationDone = false;
        bool loadUserReady = false;
        bool loadingGameUser = false;
        bool loadingDefinitions = false;
        /// <summary>
        /// Simulated progress for the definitions download: Update raises it by 4 per unit of
        /// elapsed time, capped at 40, while loadingDefinitions is set, and LoadUser pins it at 40.
        /// </summary>
        float loadingDefinitionsProgress = 0;
        /// <summary>
        /// Receives the same fraction as the bar each time Update recalculates it.
        /// </summary>
        public Action<float> ProgressUpdated;
        /// <summary>
        /// Runs AuthenticateFailed if the platform sign-in callback has not arrived before it ends.
        /// </summary>
        SimpleTimer authenticateFailedTimer = new SimpleTimer();

        /// <summary>
        /// Maps a resource name to the flag passed as the second argument of LoadFromResource;
        /// entries are removed as they are loaded.
        /// </summary>
        Dictionary<string, bool> LocalResourcesToLoad = new Dictionary<string, bool>();

        /// <summary>
        /// Parallel queues: index 0 of each list is the same pending graphic, and both are dequeued
        /// together.
        /// </summary>
        List<int> preloadGraphicIDs = new List<int>();
        List<string> graphicNames = new List<string>();

        int width;
        int height;

        public LoadingScreen(Game parentGame, UnityGameEngine.GameScreenController.ScreenController screenController)
            : base()
        {
            SetGameObjectName("Loading Screen");
            this.screenController = screenController;
            this.parentGame = parentGame;

            addChild(background);

            addChild(title);
            addChild(codename);
            addChild(progressBar);

            addChild(loadingText);
            addChild(dndLogo);
            
            // Admin builds show the web root and a warning line across the top of the screen.
            if (GameSettings.ADMIN)
            {
                devServerText.TextAreaWidth = GameSettings.ScreenWidth;
                devServerText.Y = 20;
                devServerText.SetText(GameSettings.WebRoot + "\n" + "***** GAME POINTS AT DEV - DO NOT SHIP! *****", "Tiamat14", "center");
                addChild(devServerText);
            }

            // Languages not listed keep the English defaults.
            switch (GameSettings.LanguageID)
            {
                case (int) GameLanguage.GERMAN:
                    loadingString = "Laden";
                    loadingDefinitionsString = "Laden Definitionen";
                    break;
                case (int) GameLanguage.RUSSIAN:
                    loadingString = "Загрузка";
                    loadingDefinitionsString = "Загрузка Определения";
                    break;
                case (int) GameLanguage.FRENCH:
                    loadingString = "Chargement";
                    loadingDefinitionsString = "Définitions de chargement";
                    break;
                case (int) GameLanguage.PORTUGUESE:
                    loadingString = "Carregando";
                    loadingDefinitionsString = "Carregando Definições";
                    break;
            }
        }

        /// <summary>
        /// Places the button in the bottom-right corner with a 5-pixel margin, so width and height
        /// must already have been set by Resize.
        /// </summary>
        protected void AddSupportButton()
        {
            string textValue = CrusadersGame.Defs.CrusadersGameDataSet.Instance.GetTextDefineByKey("get_support_button_text");

            supportButton = new DrawableButton("Button_SimpleGreen");
            addChild(supportButton);
            supportButton.SetButtonText(textValue, "Tiamat14", "left");
            supportButton.OnClick = SupportClicked;
            supportButton.X = (width - supportButton.Width) - 5;
            supportButton.Y = (height - supportButton.Height) - 5;
        }

        /// <summary>
        /// Needs gameUser from BeginLoading; anchors the ID text to the bottom-left corner in dark
        /// grey.
        /// </summary>
        protected void AddUserID()
        {
            addChild(userID);
            userID.SetText(string.Empty + gameUser.ID, "Verdana12", "left");
            userID.X = 0;
            userID.Y = height - userID.TextHeight;
            userID.Tint = new Color(0.2f, 0.2f, 0.2f);
        }

        void SupportClicked()
        {
            Application.OpenURL(gameUser.GetSupportUrl());
        }

        /// <summary>
        /// On Android and iOS, loading waits on social sign-in; elsewhere sign-in counts as done at
        /// once. The callback is stored for MakeCallback, and only the local resource queue is
        /// filled here; the actual loading starts in the next Update.
        /// </summary>
        public void BeginLoading(GameUser gameUser, System.Action loadingComplete)
        {
            this.gameUser = gameUser;
            if (Application.platform == RuntimePlatform.Android ||
                Application.platform == RuntimePlatform.IPhonePlayer)
            {
                // If the sign-in callback has not come back when this timer ends,
                // AuthenticateFailed prompts the player.
                authenticateFailedTimer.Start(10, AuthenticateFailed,false);
                Social.localUser.Authenticate((success) =>
                {
                    SocialUserAuthenticated(success);
                });
            }
            else
            {
                socialUserAuthenticationDone = true;
            }

            this.loadingComplete = loadingComplete;
            LoadGraphics();
        }

        public bool ShowingSplashScreen { get; internal set; }

        public void ShowSplashScreens()
        {
            
        }

        public void SkipSplashScreen()
        {
            splashScreen.Skip();
        }

        /// <summary>
        /// Tweens the splash background's alpha from 1 to 0 over time and removes it when the tween
        /// finishes; ShowingSplashScreen is cleared immediately, not at the end of the fade.
        /// </summary>
        void FadeOutSplashBackground(float time = 1)
        {
            SimpleTween t = new SimpleTween((a) =>
            {
                splashBackground.Alpha = a;
            }, SimpleTween.TweenType.EaseLinear,1,0,time);

            t.OnFinish = () =>
            {
                removeChild(splashBackground);
            };

            ShowingSplashScreen = false;
        }

        private string GameCenterName
        {
            get
            {
                return "Play Games";
            }
        }

        /// <summary>
        /// Handles the first sign-in attempt (showRetry true) and the retry or cancel choices
        /// (showRetry false), so a second failure ends sign-in instead of prompting again.
        /// </summary>
        void SocialUserAuthenticated(bool success,bool showRetry = true)
        {
            // Stops the timeout so AuthenticateFailed does not also prompt once a result has
            // arrived.
            if(authenticateFailedTimer.Active)
            {
                authenticateFailedTimer.Stop();
            }
            Debug.LogWarning("Social Autenticated! "+ (success ? "SUCCESS TRUE" : "SUCCESS FALSE"));
            if (success)
            {
                GameSettings.SocialLocalUserId = Social.localUser.id;
                GameSettings.SocialLocalUserName = Social.localUser.userName;

                Debug.LogWarning("Social ID "+Social.localUser.id+" "+Social.localUser.userName);
                socialUserAuthenticationDone = true;
            }
            else
            {
                // Only the first failure asks the player; the dialog is given RetrySocialLocal and
                // CancelSocialLocal as its callbacks.
                if(showRetry)
                {
                    Dialogs.GameDialogs.Instance.ShowGenericConfirmationDialog("We've noticed you aren't signed into " + GameCenterName + ".  We highly recommend that you do.  If you do not sign in we cannot guarantee that you do not lose progress.", GameCenterName + " Login", "I've Signed In", "No Thanks", "", null, null, RetrySocialLocal, CancelSocialLocal);
                }
                else
                {
                    socialUserAuthenticationDone = true;
                }
            }

            // If definitions already finished and LoadGameUser returned early to wait for sign-in,
            // resume it now.
            if (socialUserAuthenticationDone && loadUserReady && !loadingGameUser)
            {
                LoadGameUser();
            }
        }

        /// <summary>
        /// Timeout handler: it does nothing if sign-in has already finished, and otherwise shows
        /// the same prompt as a failed sign-in.
        /// </summary>
        void AuthenticateFailed()
        {
            if(socialUserAuthenticationDone)
            {
                return;
            }
            Dialogs.GameDialogs.Instance.ShowGenericConfirmationDialog("We've noticed you aren't signed into " + GameCenterName + ".  We highly recommend that you do.  If you do not sign in we cannot guarantee that you do not lose progress.", GameCenterName + " Login", "I've Signed In", "No Thanks", "", null, null, RetrySocialLocal, CancelSocialLocal);
        }

        /// <summary>
        /// Declining is treated as a final failure, which marks sign-in done and lets loading
        /// continue.
        /// </summary>
        void CancelSocialLocal()
        {
            SocialUserAuthenticated(false,false);
        }

        void RetrySocialLocal()
        {
            Social.localUser.Authenticate((success) =>
            {
                SocialUserAuthenticated(success, false);
            });
        }

        void SocialNotificationClosed(bool success)
        {
            
        }

        void ProcessLoadedAchievements(UnityEngine.SocialPlatforms.IAchievement[] achievements)
        {
        }


        /// <summary>
        /// Queues the local resource; Update picks it up through LoadNextGraphic.
        /// </summary>
        public void LoadGraphics()
        {
            LocalResourcesToLoad.Add("VisualEffects", true);
        }

        /// <summary>
        /// Loads only the first queued entry per call, because the loop breaks after one item, then
        /// adds 10 to progress and removes the entry. Once the queue is empty it moves on to
        /// LoadDefinitions. With the single "VisualEffects" entry, the first call loads it and
        /// starts definitions straight away.
        /// </summary>
        public void LoadNextGraphic()
        {
            string resourcesKey = string.Empty;
            foreach (var item in LocalResourcesToLoad)
            {
                GraphicFactory.Instance.LoadFromResource<SpriteSheetLoader>(item.Key, item.Value);
                resourcesKey = item.Key;
                loadingProgress+=10;
                SetLoadingText(loadingString + ": " + resourcesKey);
                break;
            }
            // The entry is removed after the loop because a Dictionary cannot be changed while it
            // is being enumerated.
            if (resourcesKey != string.Empty)
            {
                LocalResourcesToLoad.Remove(resourcesKey);
            }

            if (LocalResourcesToLoad.Count == 0)
            {
                LoadDefinitions();
            }
        }

        /// <summary>
        /// While a login is pending, unpausing calls SetLoggedInUser again for the same user.
        /// </summary>
        public void TogglePause(bool pause)
        {
            if (loadingGameUser && !pause)
            {
                LoginManager.Instance.SetLoggedInUser(gameUser);
            }
        }

        /// <summary>
        /// Called as the LoadServerData callback and again from SocialUserAuthenticated. If sign-in
        /// is still pending, it only records loadUserReady and returns. Otherwise it clears that
        /// flag, marks the login in flight and subscribes UserLoggedIn before asking LoginManager
        /// to log in.
        /// </summary>
        public void LoadGameUser()
        {
            loadUserReady = true;
            if (!socialUserAuthenticationDone)
            {
                return;
            }
            loadUserReady = false;
            loadingGameUser = true;
            SetLoadingText(CrusadersGame.Defs.CrusadersGameDataSet.Instance.GetTextDefineByKey("connecting_to_server"));

            LoginManager.Instance.LogginChanged += UserLoggedIn;
            LoginManager.Instance.SetLoggedInUser(gameUser);
        }

        /// <summary>
        /// Unsubscribes first so later login changes do not rerun the loading chain. Each manager's
        /// Init is wrapped separately, so an exception in one is logged and does not stop the other
        /// or the rest of loading.
        /// </summary>
        void UserLoggedIn(GameUser e)
        {
            LoginManager.Instance.LogginChanged -= UserLoggedIn;

            loadingGameUser = false;

            try
            {
                IncentivizedAdsManager.Instance.Init();
            }
            catch (System.Exception ex)
            {
                Debug.Log("InitException: IncentivizedAdsManager:\n" + ex.StackTrace);
            }

            try
            {
                MobileNotificationsManager.Instance.Init();
            }
            catch (System.Exception ex)
            {
                Debug.Log("InitException: MobileNotificationsManager:\n" + ex.StackTrace);
            }

            // Only a loaded user continues to the session; otherwise this chain stops at a message
            // box and the completion callback is not reached.
            if (e.Loaded)
            {
                LoadUser();
                AddUserID();
            }
            else
            {
                UnityGameEngine.Dialogs.DialogManager.Instance.ShowMessageBox("Could not connect to Steam.", "", "Ok", null);
            }
        }

        /// <summary>
        /// The loadingDefinitions flag turns repeated calls into no-ops and makes Update animate
        /// loadingDefinitionsProgress. Local data loads first, then a server is chosen, and
        /// ContinueDefinitions fetches server data with LoadGameUser as its callback.
        /// </summary>
        public void LoadDefinitions()
        {
            if(loadingDefinitions)
            {
                return;
            }
            loadingDefinitions = true;
            SetLoadingText(loadingDefinitionsString);

            UnityGameEngine.Data.GameData.Instance.LoadLocalData();

            UnityGameEngine.ServerRequestsUnityGameEngine.Instance.SelectPlayServerForDefinitions(ContinueDefinitions);            
        }

        void ContinueDefinitions()
        {
            UnityGameEngine.Data.GameData.Instance.LoadServerData(LoadGameUser, false);
        }

        /// <summary>
        /// Pins the definitions share at its 40 maximum and clears loadingDefinitions so Update
        /// stops animating it, then starts the session with PreloadGraphics as the callback.
        /// </summary>
        public void LoadUser()
        {
            loadingDefinitionsProgress = 40;
            loadingDefinitions = false;
            SetLoadingText(CrusadersGame.Defs.CrusadersGameDataSet.Instance.GetTextDefineByKey("loading_user_account"));
            loadingProgress+=10;
            User.UserData.Instance.InitializeSession(PreloadGraphics);
        }

        public void PreloadGraphics()
        {
            SetLoadingText(CrusadersGame.Defs.CrusadersGameDataSet.Instance.GetTextDefineByKey("loading_background_graphics"));
            loadingProgress += 10;
            // Without a current area, nothing is queued and PreloadNextGraphic goes straight to
            // completion.
            if (User.UserData.Instance.ActiveCampaignData.CurrentArea != null)
            {
                int graphID = User.UserData.Instance.ActiveCampaignData.CurrentArea.AreaDef.BackgroundDef.NearGraphicID;
                preloadGraphicIDs.Add(graphID);
                graphicNames.Add("Background Graphics");
            }

            PreloadNextGraphic();
        }

        /// <summary>
        /// Loads queued graphics one at a time: each finished load calls GraphicPreloaded, which
        /// discards the temporary Drawable and calls this again. With an empty queue it completes
        /// at once, or, while the splash screen is showing, hands completion to the splash screen's
        /// OnFinished.
        /// </summary>
        protected void PreloadNextGraphic()
        {
            if (preloadGraphicIDs.Count > 0)
            {
                int id = preloadGraphicIDs[0];
                preloadGraphicIDs.RemoveAt(0);
                string nameID = graphicNames[0];
                graphicNames.RemoveAt(0);
                loadingProgress += 10;
                SetLoadingText("Loading: " + nameID);
                Drawable d = new Drawable();
                d.OnGraphicLoaded += GraphicPreloaded;
                d.LoadFromGraphicID(id);
            }
            else
            {
                if(ShowingSplashScreen)
                {
                    splashScreen.OnFinished = CompleteFromSplash;
                }
                else
                {
                    Complete();
                }
            }
        }

        protected void GraphicPreloaded(Drawable d)
        {
            d.OnGraphicLoaded -= GraphicPreloaded;
            d.Destroy();
            PreloadNextGraphic();
        }

        void CompleteFromSplash()
        {
            FadeOutSplashBackground(0.5f);
            Complete();
        }

        /// <summary>
        /// Adds the last progress step and delays the caller's callback by 0.5 through a timer that
        /// is not kept in a field.
        /// </summary>
        public void Complete()
        {
            SetLoadingText(CrusadersGame.Defs.CrusadersGameDataSet.Instance.GetTextDefineByKey("starting_game"));
            loadingProgress += 10;
            SimpleTimer t = new SimpleTimer(0.5f, MakeCallback);
        }

        public void MakeCallback()
        {
            if (loadingComplete != null)
            {
                loadingComplete();
            }
        }

        public override void Show()
        {
            Resize(GameSettings.ScreenWidth, GameSettings.ScreenHeight);
            base.Show();
        }

        public void UnloadGraphics()
        {
            GraphicFactory.Instance.UnloadGraphicDef(background.Graphic);
            GraphicFactory.Instance.UnloadGraphicDef(title.Graphic);
        }

        /// <summary>
        /// Centres the text over the stored width and sets its bottom edge at the top of the
        /// progress bar.
        /// </summary>
        public void SetLoadingText(string text)
        {
            loadingText.SetText(text, "Tiamat16", "left");
            loadingText.X = (width - loadingText.TextWidth)/2;
            loadingText.Y = progressBar.Y - loadingText.TextHeight;
            
        }

        /// <summary>
        /// Runs every frame. It advances the simulated definitions progress, loads queued local
        /// resources, and refreshes the bar only when loadingProgress has changed or definitions
        /// are loading. For example, with loadingProgress at 10 and loadingDefinitionsProgress at
        /// 20, the bar gets 30 / 130, about 0.23.
        /// </summary>
        public override void Update(float timeElapsed)
        {
            if (loadingDefinitions)
            {
                loadingDefinitionsProgress += (timeElapsed * 4);
                if(loadingDefinitionsProgress > 40)
                {
                    loadingDefinitionsProgress = 40;
                }
            }
            if (LocalResourcesToLoad.Count > 0)
            {
                LoadNextGraphic();
            }
            if (lastLoadingProgress != loadingProgress || loadingDefinitions == true)
            {
                // Adding an int to a float yields a float, so this is not integer division.
                float percent = (loadingProgress + loadingDefinitionsProgress) / loadingProgressStates;
                if (ProgressUpdated != null)
                {
                    ProgressUpdated(percent);
                }
                progressBar.UpdateBar(percent);
                lastLoadingProgress = loadingProgress;
            }
            base.Update(timeElapsed);

        }

        /// <summary>
        /// Stores the size for the layout helpers, scales the background to the screen and
        /// positions the rest: codename centred 80 down, dndLogo bottom-right with a 15 margin, the
        /// bar centred 160 above the bottom, and the loading text just above the bar.
        /// </summary>
        public override void Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            base.Resize(width, height);

            background.ScaleX = 1f;
            background.ScaleY = 1f;
            background.ScaleX = width/background.Width;
            background.ScaleY = height/background.Height;

            title.X = width / 2;
            title.Y = height / 2;

            codename.X = (width - codename.Width) / 2;
            codename.Y = 80;

            dndLogo.X = (width - dndLogo.Width) - 15;
            dndLogo.Y = (height - dndLogo.Height) - 15;

            progressBar.X = (width - progressBar.Width) / 2;
            progressBar.Y = height - 160;

            loadingText.X = (width - loadingText.TextWidth) / 2;
            loadingText.Y = progressBar.Y - loadingText.TextHeight - 10;
        }
    }
}
