/*
 * Holds one player's account state for the running game as a lazily created, lock-guarded
 * singleton, and coordinates a fixed list of per-feature handlers that all read from, save into
 * and tick with the same server "details" dictionary. Loading runs InitializeSession, then
 * ReadInitializedData, then LoadUser, then ReadUserData, which fills these fields, broadcasts
 * ReadData to every handler, runs Setup on them once and initialises the active campaign.
 * InitActive must follow once a game controller exists: it lets handlers bind to the controller
 * and replays any server actions that arrived earlier and were buffered. StartGame then starts the
 * save timer and shows the welcome-back notifications. Saves build one JSON object from these
 * fields plus every handler's AddSaveData, and read any actions returned in the server's reply.
 * The preventSave, isDirty and inited flags are shared by loading, saving and reset, so the order
 * of these calls matters.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using MiniJSON;
using UnityGameEngine.Data;
using UnityGameEngine.Dialogs;
using UnityGameEngine;
using  UnityGameEngine.Utilities ;
using CrusadersGame.Tutorial;
using CrusadersGame.SpecialEvent;
using CrusadersGame.Dialogs;
using System;
using CrusadersGame.GameScreen;
using CrusadersGame.Defs;

namespace CrusadersGame.User
{
    public class UserData
    {


        public UserHeroHandler HeroHandler;
        public UserLootHandler LootHandler;
        public UserChestHandler ChestHandler;
        public UserBuffHandler BuffHandler;
        public UserStatHandler StatHandler;
        public UserAbilityHandler AbilityHandler;
        public UserFormationSaveHandler FormationSaveHandler;
        public UserObjectiveHandler ObjectiveHandler;
        public UserResetHandler ResetHandler;
        public UserSaleHandler SaleHandler;
        public UserSpecialEvents SpecialEvents;
        public UserPromotionHandler PromotionHandler;
        public UserAchievementHandler AchievementHandler;
        public UserAnalyticsHandler AnalyticsHandler;
        public UserPackageDealsHandler PackageDealsHandler;
        public UserResetUpgradeHandler ResetUpgradeHandler;
        public UserServerDataHandler ServerDataHandler;
        public UserResetCurrencyHandler ResetCurrencyHandler;
        public UserReferralHandler ReferralHandler;
        public UserMarketingPromoHandler MarketingPromoHandler;
        public UserFamiliarHandler FamiliarHandler;
        public UserExternalAchievementHandler ExternalAchievementHandler;

        public UserEventDispatcher EventDispatcher;

        public ActiveCampaignData ActiveCampaignData;

        /// <summary>
        /// Every handler in this list receives ReadData, Setup, InitActive, ResetActive, ResetData,
        /// AddSaveData, SaveFinished and Update, in insertion order. A handler held in a public
        /// field but missing from this list gets none of those broadcasts.
        /// </summary>
        private List<UserDataHandler> dataHandlers = new List<UserDataHandler>();

        /// <summary>
        /// Set by the first ReadUserData that has a "details" block, so later reads (fetch or
        /// reload) refresh handler data without running Setup again.
        /// </summary>
        protected bool handlersSetup = false;

        public Game GameRef;
        public GameData GameDataRef;

        public string UserID = string.Empty;
        public string UnlinkedUserID = string.Empty;

        public int LastDamageAmount = 0;

        public int LastChangelogSeen = -1;
        public int LastEventChestTypeID = 1;

        public int AnalyticsAreaLevel = 1;  //for tracking where player currently is

        public int LastNewsSeen = -1;
        public string NewsletterEmail = string.Empty;
        public bool SignedUpForNewsLetter = false;
        public int TimesNewsletterShown = 0;
        public int LastNewsletterDialogShownTime = 0;

        public int ClickLevel = 0;

        /// <summary>
        /// Link code state: the code text, the seconds the server said it has left, and the local
        /// timer second when it arrived. LinkCodeTimeLeft combines the last two.
        /// </summary>
        protected string linkCode = string.Empty;
        protected int linkCodeTimeLeft = 0;
        protected int linkCodeSet = 0;


        public bool DebugHeroHealth;
        public bool DebugBlockedSlots;

        /// <summary>
        /// serverReferenceTime is the server clock when it was last set, and serverReferenceTimeSet
        /// is the local Utils.NowTime() at that moment. Together they let ServerReferenceTime
        /// advance between server updates.
        /// </summary>
        protected uint serverReferenceTimeSet = 0;
        protected uint serverReferenceTime = 0;
        public bool ShouldShowRateUsDialog;

        //All the heroes are less than this, except for Naali. So we hitch a ride
        private const int Hitch = 13;
        /// <summary>
        /// Counted down in Update by the frame time. It is only decremented while positive, so it
        /// can end slightly below zero.
        /// </summary>
        private float secondsUntilAlphaChests = 0.0f;
        private bool shouldShowToS = true;


        /// <summary>
        /// Start at -1 until ReadUserData assigns them from the server details.
        /// </summary>
        private int redRubies = -1;
        private int redRubiesSpent = -1;

        private bool isFirstPlaythrough;

        private UnityGameEngine.Utilities.SimpleTween hideSavePopupTween;
        protected Dictionary<string, object> currentSaveObject;
        protected Dictionary<string, object> lastSaveObject;
        private float secondTick = 1f;

        #region Singleton
        private static volatile UserData _instance;
        private static object _lock = new object();

        /// <summary>
        /// Private so the only instance comes from Instance. EventDispatcher is created before the
        /// handlers, so it already exists when each handler is constructed with this object.
        /// </summary>
        private UserData()
        {
            EventDispatcher = new UserEventDispatcher(this);
            HeroHandler = new UserHeroHandler(this);
            LootHandler = new UserLootHandler(this);
            ChestHandler = new UserChestHandler(this);
            BuffHandler = new UserBuffHandler(this);
            StatHandler = new UserStatHandler(this);
            // AbilityHandler stays null, and ServerDataHandler below is created but never added to
            // dataHandlers, so neither takes part in the broadcast calls.
            AbilityHandler = null;
            FormationSaveHandler = new UserFormationSaveHandler(this);
            ObjectiveHandler = new UserObjectiveHandler(this);
            ResetHandler = new UserResetHandler(this);
            SaleHandler = new UserSaleHandler(this);
            SpecialEvents = new UserSpecialEvents(this);
            PromotionHandler = new UserPromotionHandler(this);
            AchievementHandler = new UserAchievementHandler(this);
            AnalyticsHandler = new UserAnalyticsHandler(this);
            PackageDealsHandler = new UserPackageDealsHandler(this);
            ResetUpgradeHandler = new UserResetUpgradeHandler(this);
            ServerDataHandler = new UserServerDataHandler(this);
            ResetCurrencyHandler = new UserResetCurrencyHandler(this);
            ReferralHandler = new UserReferralHandler(this);
            MarketingPromoHandler = new UserMarketingPromoHandler(this);
            FamiliarHandler = new UserFamiliarHandler(this);
            ExternalAchievementHandler = new UserExternalAchievementHandler(this);

            // The order of these Add calls is the order handlers read, set up, save and update in.
            dataHandlers.Add(HeroHandler);
            dataHandlers.Add(LootHandler);
            dataHandlers.Add(ChestHandler);
            dataHandlers.Add(BuffHandler);
            dataHandlers.Add(StatHandler);
            dataHandlers.Add(FormationSaveHandler);
            dataHandlers.Add(ObjectiveHandler);
            dataHandlers.Add(ResetHandler);
            dataHandlers.Add(SaleHandler);
            dataHandlers.Add(SpecialEvents);
            dataHandlers.Add(PromotionHandler);
            dataHandlers.Add(AchievementHandler);
            dataHandlers.Add(AnalyticsHandler);
            dataHandlers.Add(PackageDealsHandler);
            dataHandlers.Add(ResetUpgradeHandler);
            dataHandlers.Add(ResetCurrencyHandler);
            dataHandlers.Add(ReferralHandler);
            dataHandlers.Add(MarketingPromoHandler);
            dataHandlers.Add(FamiliarHandler);
            UnityEngine.Debug.Log("UserData Added Extenral");
            dataHandlers.Add(ExternalAchievementHandler);


            ActiveCampaignData = new ActiveCampaignData();
        }

        /// <summary>
        /// Double-checked locking: the unlocked null test avoids taking the lock once the instance
        /// exists, and the second test inside the lock stops two threads that both saw null from
        /// each building an instance. The volatile field keeps a thread from seeing an instance
        /// that is not fully constructed.
        /// </summary>
        public static UserData Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new UserData();

                        }
                    }
                }
                return _instance;
            }
        }
        #endregion

        public void AdWatched()
        {
            StatHandler.RecordAdWatched();
        }

        /// <summary>
        /// Replaces StatHandler with a fresh object. The old one is taken out of dataHandlers, and
        /// the new one is not added, so from then on it receives none of the broadcast calls from
        /// this class.
        /// </summary>
        public void ResetStatHandlerForTestAccountReset()
        {
            dataHandlers.Remove(StatHandler);
            StatHandler = new UserStatHandler(this);
        }

        public List<string> DontShowKongMobileLinkIds
        {
            get
            {
                return dontShowKongMobileLinkKongIds;
            }
        }
        private List<string> dontShowKongMobileLinkKongIds = new List<string>();

        /// <summary>
        /// Seconds left on the current link code, or -1 when no code has been received. It takes
        /// the server's seconds_left minus whole seconds elapsed on the local timer since receipt,
        /// and never goes below zero. Example: a code received at timer second 100 with 300 seconds
        /// left reads 150 at second 250 and 0 from second 400 on.
        /// </summary>
        public int LinkCodeTimeLeft
        {
            get
            {
                if (linkCode != string.Empty)
                {
                    int currentTime = (int)System.Math.Ceiling((double)(Utils.GetTimer() / 1000));
                    return System.Math.Max(0, linkCodeTimeLeft - (currentTime - linkCodeSet));
                }
                return -1;
            }
        }

        public HashSet<string> CompletedProtipTutorialStates = new HashSet<string>();

        public List<Dictionary<string, object>> LinkedAccounts = new List<Dictionary<string, object>>();

        /// <summary>
        /// Reads as the last server time plus seconds elapsed locally since it was set. Setting it
        /// also records the local time, which ReadUserData then passes to every handler as
        /// serverReferenceTimeSet.
        /// </summary>
        public uint ServerReferenceTime
        {
            get
            {
                return serverReferenceTime + (Utils.NowTime() - serverReferenceTimeSet);
            }
            set
            {
                serverReferenceTimeSet = Utils.NowTime();
                serverReferenceTime = value;
            }
        }

        /// <summary>
        /// Never shows once the player is signed up, has completed fewer than 10 areas, owns the
        /// hero with ID Hitch, or is in Twitch Plays mode. Otherwise the first showing needs more
        /// than 172800 seconds played, and the second needs more than 604800 played seconds since
        /// LastNewsletterDialogShownTime. After two showings it stays false.
        /// </summary>
        public bool ShowNewsletterAtLoad
        {
            get
            {
                if (SignedUpForNewsLetter || StatHandler.HighestAreaCompletedEver < 10.0 || (HeroHandler != null && HeroHandler.GetHeroByID(Hitch) != null && HeroHandler.GetHeroByID(Hitch).Owned) || GameSettings.IsTwitchPlays)
                {
                    return false;
                }
                else if (TimesNewsletterShown == 0)
                {
                    return StatHandler.SecondsPlayed > 2 * 24 * 60 * 60; // more than 2 days
                }
                else if (TimesNewsletterShown == 1)
                {
                    return StatHandler.SecondsPlayed - LastNewsletterDialogShownTime > 7 * 24 * 60 * 60; // more than 7 days after they last saw it
                }

                return false;
            }
        }

        public bool FirstDay
        {
            get
            {
                // 86400 seconds of played time, counted by StatHandler rather than by the wall
                // clock.
                return StatHandler.SecondsPlayed < 86400; // 1 day
            }
        }

        public float SecondsUntilAlphaChests 
        {
            get
            {
                return secondsUntilAlphaChests;
            }

            set
            {
                secondsUntilAlphaChests = value;
            }
        }

        public bool ShouldShowToS
        {
            get
            {
                return shouldShowToS;
            }
        }

        /// <summary>
        /// The setter fires FireRedRubiesChanged only when the value actually changes, so writing
        /// the same number again notifies no one.
        /// </summary>
        public int RedRubies
        {
            get
            {
                return redRubies;
            }

            set
            {
                if (value != redRubies)
                {
                    redRubies = value;
                    EventDispatcher.FireRedRubiesChanged();
                }
            }
        }
        /// <summary>
        /// Unlike RedRubies, a change here fires no event.
        /// </summary>
        public int RedRubiesSpent
        {
            get
            {
                return redRubiesSpent;
            }

            set
            {
                if (value != redRubiesSpent)
                {
                    redRubiesSpent = value;

                }
            }
        }

        public ResetCurrencyDef CurrentCampaignResetCurrency
        {
            get
            {
                // Follows the chain from the active adventure to its campaign, so it throws if it
                // is read before ActiveCampaignData has an AdventureDef.
                return ActiveCampaignData.AdventureDef.CampaignDef.ResetCurrency;
            }
        }

        public bool IsFirstPlaythrough
        {
            get
            {
                return isFirstPlaythrough;
            }
        }

        public int NumUnfinishedTransactions = 0;
        public int NumAutoCreditCouponsAvailable = 0;
        public List<int> DLCCreditedOnLoad = new List<int>();

        protected Dictionary<string, object> claimChestData = null;

        /// <summary>
        /// Offline-time bounds for CreateAutoProgressionBuffs: buffs are granted only after more
        /// than 1800 seconds away, and 86400 seconds away earns the full set.
        /// </summary>
        private int minSecondsBeforeAutoProgress = 1800;
        private int maxSecondsBeforeAutoProgress = 86400;

        /// <summary>
        /// Parallel to buffTimes: entry i of one array goes with entry i of the other, so both
        /// arrays must keep the same length and order.
        /// </summary>
        private int[] buffIDs = new int[]{ 
			44, // Naali (Max Kobolds)
			47, // Lucy (Bonus Clicks)
			48,	// Barbarian King (Boss DMG)
        }; 

        private int [] buffTimes = new int[]{ 
			450, // Naali (Max Kobolds)
			300, // Lucy (Bonus Clicks)
			150, //Barbarian King (Boss Gold)
		};

        /// <summary>
        /// Share of idle gold per missed boss-second that ComputeGoldGainedOverTime pays on login
        /// for levels already passed.
        /// </summary>
        private const double previousLevelsGoldFactor = 0.1;

        #region Remote Data Loading

        /// <summary>
        /// Stores both callbacks before the server call, since ReadInitializedData reads them when
        /// the response arrives. The IDs are copied from GameSettings as strings.
        /// </summary>
        public void InitializeSession(System.Action loadCallback, System.Action initializdCallback = null)
        {
            this.loadCallback = loadCallback;
            this.initializdCallback = initializdCallback;
            UserID = GameSettings.UserID + "";
            UnlinkedUserID = GameSettings.UnlinkedUserID + "";
            ServerRequests.Instance.InitializeMobileSessionCall(ReadInitializedData);

        }

        /// <summary>
        /// Passing FetchDataAndResume as the initialized callback makes ReadInitializedData skip
        /// LoadUser and go to the fetch-and-reload path instead.
        /// </summary>
        public void ReinitializeSession()
        {
            InitializeSession(null, FetchDataAndResume);
        }

        public void ReStartMobileSession()
        {
            UnityGameEngine.Data.GameData.Instance.LoadServerData(ReinitializeSession, true);
        }

        /// <summary>
        /// Uses the InstanceKey that ReadInitializedData stored from the latest session response.
        /// </summary>
        public void FetchDataAndResume()
        {
            ServerRequests.Instance.GetUserDetailsCall(ResumeFromFetchedData, InstanceKey);
        }

        /// <summary>
        /// Counts consecutive failed fetch replies. It is reset only when a reload with a GameRef
        /// succeeds.
        /// </summary>
        private int reloadAttempts = 0;

        /// <summary>
        /// A null reply shows the cannot-load message at once. An explicit success=false triggers
        /// one new session, and a second failure in a row shows the message instead of retrying.
        /// Any other reply reloads the game from the fetched data.
        /// </summary>
        private void ResumeFromFetchedData(Dictionary<string,object> data)
        {
            if (data == null)
            {
                if (GameRef != null)
                {
                    GameRef.DisplayCannotLoadDataMessage();
                }
                return;
            }

            if (data.ContainsKey("success") && ! SafeRead.Bool(data,"success"))
            {
                // The post-increment tests the old value, so the first failure (0) falls through
                // to ReinitializeSession and the second (1) gives up.
                if (reloadAttempts++ > 0)
                {
                    if (GameRef != null)
                    {
                        GameRef.DisplayCannotLoadDataMessage();
                    }
                    return;
                }

                ReinitializeSession();
            }
            else
            {
                if (GameRef != null)
                {
                    reloadAttempts = 0;
                    GameRef.ClearAndReload(false,null,data);
                }
                else
                {
                    UnityEngine.Debug.LogError("Tried to RELOAD data when there was no GameRef set on the user WTF?!");
                }
            }
        }

        /// <summary>
        /// Keeps the previous InstanceKey when the response has no instance_key. It then takes the
        /// full load path (LoadUser) unless an initialized callback was given.
        /// </summary>
        private void ReadInitializedData(Dictionary<string,object> response)
        {
            if(response.ContainsKey("instance_key"))
            {
                InstanceKey = SafeRead.Long(response,"instance_key");
            }

            if (initializdCallback == null)
            {
                LoadUser();
            }
            else
            {
                System.Action tempCall = initializdCallback;
                string test = string.Empty;
                test = tempCall.Method.Name;
                UnityEngine.Debug.Log("Should be calling initialized call back... " + test);
                tempCall();
            }

        }

        public bool Inited { get { return inited; } }
        private bool inited = false;

        public int UserLoadTimeSinceLastSave { get { return userLoadTimeSinceLastSave; } }
        private int userLoadTimeSinceLastSave = 0;

        /// <summary>
        /// The response goes to ReadUserData, which finishes the load and calls any stored
        /// loadCallback.
        /// </summary>
        private void LoadUser()
        {
            UserID = GameSettings.UserID + "";
            UnlinkedUserID = GameSettings.UnlinkedUserID + "";
            ServerRequests.Instance.GetUserDetailsCall(ReadUserData, InstanceKey);
        }
        #endregion

        #region Data Loading

        /// <summary>
        /// Defines and the top-level fields of data are read even when "details" is missing. In
        /// that case the method returns early, so Loaded stays unset, handlers are not touched and
        /// loadCallback is not invoked.
        /// </summary>
        public void ReadUserData(Dictionary<string, object> data)
        {
            if (data == null)
            {
                return;
            }

            // Localizes these text keys wherever they appear in data before any define or handler
            // reads them.
            Defs.CrusadersGameDataSet.LocalizeKeys(new List<string> { "name", "description", "desc", "text", "requirements_text", "promo_buff_title", "promo_buff_desc" }, data);


            ReadDefines(data);
            Dictionary<string, object> details = null;
            if (data.ContainsKey("details"))
            {
                details = SafeRead.DictStrObj(data, "details");
            }
            if (data.ContainsKey("link_code"))
            {
                LinkCodeRecieved(data, null);
            }

            if (data.ContainsKey("linked_accounts"))
            {
                LinkedAccounts = SafeRead.ListDictStrObj(data, "linked_accounts");
            }


            if (data.ContainsKey("last_event_chest_type_id"))
            {
                LastEventChestTypeID = SafeRead.Int(data, "last_event_chest_type_id");
            }

            if (data.ContainsKey("actions"))
            {
                List<Dictionary<string, object>> actions = SafeRead.ListDictStrObj(data, "actions");
                
                foreach (Dictionary<string, object> action in actions)
                {
                    // Only the first matching action matters, so the loop stops there. Twitch
                    // Plays never gets the rating dialog.
                    if (action.ContainsKey("action") && SafeRead.GetString(action, "action").Equals("show_ratings_dialog") && ! GameSettings.IsTwitchPlays)
                    {
                        ShouldShowRateUsDialog = true;
                        break;
                    }
                }
            }

            if (details == null)
            {
                return;
            }

            if (details.ContainsKey("num_unfinished_transactions"))
            {
                NumUnfinishedTransactions = SafeRead.Int(details, "num_unfinished_transactions");
            }

            if (details.ContainsKey("credited_dlc_packages"))
            {
                DLCCreditedOnLoad = SafeRead.ListInt(details, "credited_dlc_packages");
            }

            if (details.ContainsKey("autocredit_coupons_available"))
            {
                NumAutoCreditCouponsAvailable = SafeRead.Int(details, "autocredit_coupons_available");
            }

            if (details.ContainsKey("instance_id"))
            {
                GameSettings.Instance.InstanceID = SafeRead.Long(details, "instance_id");
            }

            if (details.ContainsKey("signed_up_for_newsletter"))
            {
                SignedUpForNewsLetter = SafeRead.Bool(details, "signed_up_for_newsletter");
            }

            if (details.ContainsKey("shown_newsletter_dialog"))
            {
                TimesNewsletterShown = SafeRead.Int(details, "shown_newsletter_dialog");
            }

            if (details.ContainsKey("last_newsletter_dialog_time"))
            {
                LastNewsletterDialogShownTime = SafeRead.Int(details, "last_newsletter_dialog_time");
            }

            if (SignedUpForNewsLetter && details.ContainsKey("newsletter_email"))
            {
                NewsletterEmail = SafeRead.GetString(details, "newsletter_email");
            }
            if (details.ContainsKey("click_level"))
            {
                ClickLevel = SafeRead.Int(details, "click_level");
            }

            if (details.ContainsKey("last_changelog_seen"))
            {
                LastChangelogSeen = SafeRead.Int(details, "last_changelog_seen");
            }

            if (details.ContainsKey("last_news_seen"))
            {
                LastNewsSeen = SafeRead.Int(details, "last_news_seen");
            }

            if (details.ContainsKey("dont_show_kong_mobile_link"))
            {
                dontShowKongMobileLinkKongIds = SafeRead.ListString(details, "dont_show_kong_mobile_link");
            }

            // Copies the top-level sales block into details, because handlers are given only
            // details in ReadData.
            if (data.ContainsKey("current_sales"))
            {
                details["current_sales"] = data["current_sales"];
            }
            // In Twitch Plays every tutorial state is marked complete. Otherwise the saved states
            // are added to the set, and entries already present from an earlier load are kept.
            if (GameSettings.IsTwitchPlays)
            {
                foreach (TutorialStateDef def in CrusadersGameDataSet.Instance.TutorialStateDefines)
                {
                    CompletedProtipTutorialStates.Add(def.Name);
                }
            }
            else if (details.ContainsKey("complete_tutorial_states"))
            {
                CompletedProtipTutorialStates.AddRange(SafeRead.ListString(details, "complete_tutorial_states"));
            }
            // DebugBlockedSlots defaults to true on each read unless the data sends
            // debug_blocked_slots.
            DebugBlockedSlots = true;
            if (data.ContainsKey("debug_hero_health"))
            {
                DebugHeroHealth = SafeRead.Bool(data, "debug_hero_health");
            }
            if (data.ContainsKey("debug_blocked_slots"))
            {
                DebugBlockedSlots = SafeRead.Bool(data, "debug_blocked_slots");
            }

            RedRubies = SafeRead.Int(details, "red_rubies");
            RedRubiesSpent = SafeRead.Int(details, "red_rubies_spent");


            ActiveCampaignData.SetGold(SafeRead.Double(details, "gold"));

            SecondsUntilAlphaChests = (float)SafeRead.Double(details, "alpha_chest_seconds_remaining");
            // A missing show_tos key means the terms are shown.
            shouldShowToS = details.ContainsKey("show_tos") ? SafeRead.Bool(details, "show_tos") : true;

            IsNewGame = details.ContainsKey("is_new_game") && SafeRead.Int(details, "is_new_game") == 1;

            // Must run before the handler loop below, because the setter records
            // serverReferenceTimeSet, which each handler receives.
            ServerReferenceTime = SafeRead.UInt(data, "current_time");

            // Sound volumes are stored as 0 to 100 and converted to 0 to 1 for the player.
            UserOptions.Load(SafeRead.DictStrObj(details, "options"));
            SoundPlayer.Instance.MusicVolume = UserOptions.Music / 100f;
            SoundPlayer.Instance.SoundVolume = UserOptions.Sound / 100f;

            GameSettings.SetGameQuality(UserOptions.Quality);

            int currentAreaLevel = SafeRead.Int(details, "current_area");
            AnalyticsAreaLevel = currentAreaLevel;
            int highestAreaLevel = SafeRead.Int(details, "highest_area");
            ActiveCampaignData.HighestAvailableAreaLevel = highestAreaLevel;
            userLoadTimeSinceLastSave = SafeRead.Int(details, "seconds_since_last_save");

            if (highestAreaLevel == 1)
            {
                //This is so you don't get blasted for not playing on the world map if in a tutorial.
                userLoadTimeSinceLastSave = 0;
            }

            

            // Handlers read before isFirstPlaythrough is computed, since that value comes from
            // StatHandler.Resets, which is filled here.
            foreach (UserDataHandler handler in dataHandlers)
            {
                handler.ReadData(details, serverReferenceTimeSet);
            }

            isFirstPlaythrough = StatHandler.Resets == 0;

            //already setup?  aka this is a 'fetch' call instead of a full load
            if (!handlersSetup)
            {
                handlersSetup = true;
                foreach (UserDataHandler handler in dataHandlers)
                {
                    handler.Setup();
                }
            }

            

            // Needs ObjectiveHandler to have read its data already, because it supplies the
            // current adventure.
            ActiveCampaignData.Init(ObjectiveHandler.CurrentAdventure, currentAreaLevel, highestAreaLevel);

            ActiveCampaignData.EventDispatcher.Active = true;

            // On a first load inited is still false, so these actions are buffered in
            // savedActionsData until InitActive replays them.
            ReadActions(data);

            Loaded = true;
            if (loadCallback != null)
            {
                // loadCallback is cleared before it is invoked, so the callback can start another
                // load with a new callback without that callback being overwritten.
                System.Action tempCall = loadCallback;
                loadCallback = null;
                tempCall();
            }
        }

        public void ReadDefines(Dictionary<string, object> data)
        {
            Dictionary<string, object> defines = null;
            if (data.ContainsKey("defines"))
            {
                defines = SafeRead.DictStrObj(data, "defines");
            }
            // A null defines dictionary is passed on as null when the key is missing.
            CrusadersGameDataSet.Instance.ReadData(defines);
        }
        /// <summary>
        /// Turns off campaign events until ReadUserData turns them back on at the end of the
        /// reload.
        /// </summary>
        public void ReloadUser(System.Action loadCallback)
        {
            ActiveCampaignData.EventDispatcher.Active = false;
            this.loadCallback = loadCallback;
            LoadUser();
        }
        #endregion

        public bool Loaded = false;
        public bool IsNewGame = false;
        public long InstanceKey = 0;
        public System.Action loadCallback = null;
        public System.Action initializdCallback = null;

        /// <summary>
        /// Runs once until ResetActive clears inited. Handlers bind to the controller first. Then
        /// buffered action batches are replayed in arrival order, because inited is now true and
        /// ReadActions processes them rather than storing them again.
        /// </summary>
        public void InitActive(CrusadersGameController controller)
        {
            if (inited)
            {
                return;
            }
            foreach (UserDataHandler handler in dataHandlers)
            {
                handler.InitActive(controller);
            }
            inited = true;

            foreach (var actionsData in savedActionsData)
            {
                ReadActions(actionsData);
            }
            savedActionsData.Clear();
        }

        #region Save

        /// <summary>
        /// Replaced on every Save call, so only the most recent timer is held and stopped by
        /// ResetActive.
        /// </summary>
        public UnityGameEngine.Utilities.SimpleTimer saveTimer = null;

        //check on timer to see if data is dirty
        public void StartGame()
        {
            preventSave = false;
            // The first save attempt fires 5 seconds after start. Each Save afterwards schedules
            // the next one 120 seconds later.
            saveTimer = new UnityGameEngine.Utilities.SimpleTimer(5.0f,new UnityGameEngine.Utilities.SimpleTimerTick(Save),false);

            UnityEngine.Debug.Log("Sending Login Notifications!");

            SendLoginNotifications();

            CheckIfInvitedByFriend();

           

        }

        /// <summary>
        /// ResetActive runs first so the save timer is stopped and inited cleared before handler
        /// data is wiped. ResetData leaves preventSave set until StartGame clears it.
        /// </summary>
        public void Reset(CrusadersGameController controller)
        {
            ResetActive(controller);
            ResetData();
        }

        public void ResetActive(CrusadersGameController controller)
        {
            inited = false;


            if (saveTimer != null && saveTimer.Active)
            {
                saveTimer.Stop();
            }

            foreach (UserDataHandler handler in dataHandlers)
            {
                handler.ResetActive(controller);
            }
        }

        public void ResetData()
        {
            preventSave = true;

            foreach (UserDataHandler handler in dataHandlers)
            {
                handler.ResetData();
            }
        }
        /// <summary>
        /// For a returning player this computes offline gold, adjusts and grants offline buffs,
        /// queues gold, XP and event token notifications, and records the welcome-back history. For
        /// a new game it marks the newest changelog and news entries as seen. Both paths then show
        /// any chest compensation, fire the final loaded event and apply sound settings.
        /// </summary>
        public void SendLoginNotifications()
        {

            if (!IsNewGame)
            {
                double startingGold = ActiveCampaignData.Gold;
                //Will compute the background gold
                double afkGoldAdded = ComputeGoldGainedOverTime(UserLoadTimeSinceLastSave, false, 0, true);

                // CheckForOnLoadDialogs is reached only through this branch. After more than 300
                // seconds away it is deferred until the gold notification and the others are
                // dismissed.
                if (afkGoldAdded > 0)
                {
                    // The amount is computed first and zeroed afterwards. So when the rules forbid
                    // offline gold, the buffs and notification still run, showing zero gold.
                    if (!ActiveCampaignData.CurrentRules.AllowOfflineGold)
                    {
                        afkGoldAdded = 0;
                    }
                    UnityEngine.Debug.Log("Gold Gained while away : " + afkGoldAdded);

                    int endingLevel = 0;
                    endingLevel = CreateAutoProgressionBuffs();

                    if (UserLoadTimeSinceLastSave > 300)
                    {
                        GameRef.GetGameScreen().UIController.NotificationManager.GoldGainedNotification(UserLoadTimeSinceLastSave, afkGoldAdded, endingLevel);
                        GameRef.GetGameScreen().UIController.NotificationManager.AllNotificationsCleared = () =>
                        {
                            ActiveCampaignData.GameController.CheckForOnLoadDialogs();
                        };
                    }
                    else
                    {
                        ActiveCampaignData.GameController.CheckForOnLoadDialogs();
                    }

                    if (afkGoldAdded > 0)
                    {
                        ActiveCampaignData.AddGold(afkGoldAdded, false);
                    }
                }
                // XP
                int xpGained = 0;
                foreach (Hero hero in ActiveCampaignData.HeroHandler.Heroes)
                {
                    int xpStart = hero.EXPPoints;
                    hero.AddXPWhileAway(UserLoadTimeSinceLastSave);
                    xpGained += hero.EXPPoints - xpStart;
                }
                // XP gains under 5 points are applied without a notification.
                if (xpGained >= 5)
                {
                    GameRef.GetGameScreen().UIController.NotificationManager.XPGainedNotification(xpGained);
                }

                SpecialEventHandler activeEvent = SpecialEvents.GetActiveEvent();
                int eventId = 0;
                int startingTokens = 0;
                int endingTokens = 0;
                // Tokens
                if (activeEvent != null && activeEvent.EventToken != null && activeEvent.EventToken.LastOfflineTokens > 0)
                {
                    int tokensGained = activeEvent.EventToken.LastOfflineTokens;
                    eventId = activeEvent.EventID;
                    // The starting count is taken as the current count minus the offline tokens
                    // that an offline_event_tokens action recorded.
                    startingTokens = activeEvent.EventToken.UserCount - activeEvent.EventToken.LastOfflineTokens;
                    endingTokens = activeEvent.EventToken.UserCount;
                    GameRef.GetGameScreen().UIController.NotificationManager.EventTokensGainedNotification(activeEvent, tokensGained);
                }

                ServerDataHandler.RecordWelcomeBackPlayHistory(startingGold, ActiveCampaignData.Gold, UserLoadTimeSinceLastSave, (int)startingTokens, (int)endingTokens, eventId);
                
                if (ShowNewsletterAtLoad)
                {
                    GameDialogs.Instance.ShowNewsletterDialog();
                    // The dialog appears at once, and the server is told 2 seconds later through a
                    // one-shot timer.
                    new SimpleTimer(2.0f, () => { ServerRequests.Instance.NewsletterDialogShown(NewsletterDialogShownResponse); }, false);  // delay recording this by 2 seconds to front load time-sensitive stuff
                }

                if (ShouldShowRateUsDialog)
                {
                    // Cleared before showing, so a later call in the same session does not show
                    // the dialog again.
                    ShouldShowRateUsDialog = false;
                    GameDialogs.Instance.ShowRateUsDialog();
                    new SimpleTimer(2.0f, () => { ServerRequests.Instance.RateUsDialogShown((d) => { }); }, false);  // delay recording this by 2 seconds to front load time-sensitive stuff
                }
            }
            else
            {
                // Set all of the Last_seen IDs, since the player won't see any of the changelog from before if it's a new game
                List<ChangeLogDef> changelogList = CrusadersGameDataSet.Instance.ChangeLogDefines;
                // The list is sorted oldest first, so the last index is the newest entry.
                changelogList.Sort((ChangeLogDef a, ChangeLogDef b) => { return a.Timestamp.CompareTo(b.Timestamp); });
                if (changelogList.Count > 0)
                {
                    SetLastChangelogSeen(changelogList[changelogList.Count - 1].ID, null);
                }

                List<NewsDef> newsList = CrusadersGameDataSet.Instance.NewsDefines;
                // Both Sort calls reorder the shared define lists in place. The ID passed on is
                // that of the entry with the latest timestamp.
                newsList.Sort((NewsDef a, NewsDef b) => { return a.Timestamp.CompareTo(b.Timestamp); });
                if (newsList.Count > 0)
                {
                    SetLastNewsSeen(newsList[newsList.Count - 1].ID, null);
                }
            }

            if (claimChestData != null)
            {
                ChestHandler.ShowChestCompensationDialog(claimChestData);
            }

            EventDispatcher.FireUserLoadedFinal();
            SoundPlayer.Instance.Muted = (UserOptions.Sound == 0);
            SoundPlayer.Instance.MusicVolume = UserOptions.Music / 100f;
            SoundPlayer.Instance.SoundVolume = UserOptions.Sound / 100f;
        }

        /// <summary>
        /// Returns the longest duration granted, in seconds, which the caller passes to the gold
        /// notification as its third argument. After more than 60 seconds away, each tracked active
        /// buff loses the offline time and expires at zero. After more than 1800 seconds, buffs are
        /// granted in array order, each getting a share of the away time over 86400 split into
        /// thirds, with at least 10 percent of its base time. Example: 43200 seconds away gives a
        /// share of 0.5, so the first buff gets 450 seconds, the second 150, and the third none.
        /// </summary>
        private int CreateAutoProgressionBuffs()
        {
            int longestBuffTime = 0;
            if (userLoadTimeSinceLastSave > 60)
            {
                foreach (int buffId in buffIDs)
                {
                    BuffDef buff = BuffHandler.GetActiveBuff(buffId);
                    if (buff != null)
                    {
                        // The subtraction is capped at the remaining time so the result is never
                        // negative.
                        buff.RemainingTime = (float)(buff.RemainingTime - System.Math.Min(buff.RemainingTime, userLoadTimeSinceLastSave));
                        if (buff.RemainingTime <= 0)
                        {
                            BuffHandler.ExpireBuff(buffId);
                        }
                    }
                }


            }
            if (UserLoadTimeSinceLastSave > minSecondsBeforeAutoProgress)
            {
                float buffSecondsToGive = (float)UserLoadTimeSinceLastSave / (float)maxSecondsBeforeAutoProgress;

                float X = 1 / (float)buffIDs.Length;

                for (int i = 0; buffSecondsToGive > 0 && i < buffIDs.Length; ++i)
                {
                    // A full third of the share gives ratio 1, a partial third gives its fraction,
                    // and anything under 0.1 is raised to 0.1. Example: 3600 seconds away gives a
                    // share of about 0.042, so the ratio is 0.125 and the first buff gets 56
                    // seconds.
                    float ratio = System.Math.Max(.1f, System.Math.Min(X, buffSecondsToGive) / X);
                    BuffHandler.AddActiveBuff(buffIDs[i], (int)(buffTimes[i] * ratio));
                    if ((int)(buffTimes[i] * ratio) > longestBuffTime)
                    {
                        longestBuffTime = (int)(buffTimes[i] * ratio);
                    }

                    // Takes one third off the share. The loop stops when the share is used up, so
                    // later buffs are granted only for longer absences.
                    buffSecondsToGive -= X;
                }
            }
            return longestBuffTime;
        }

        private void NewsletterDialogShownResponse(Dictionary<string, object> details)
        {
            // do nothing
        }

        public void ReloadUser(Dictionary<string, object> data)
        {
        }

        private void CheckIfInvitedByFriend()
        {
        }

        /// <summary>
        /// Action batches that arrive before InitActive. They are replayed and cleared there.
        /// </summary>
        private List<Dictionary<string, object>> savedActionsData = new List<Dictionary<string, object>>();

        #endregion

        /// <summary>
        /// Only a true answer changes the option, so declining leaves an earlier setting as it is.
        /// </summary>
        public void ChatPopupCallback(bool chat)
        {
            if (chat)
            {
                UserOptions.ChatEnabled = chat;
            }
        }

        /// <summary>
        /// Until InitActive has run, the whole batch is stored for replay. Without an "actions" key
        /// nothing is applied, and chest counts in the batch are read only when the actions list is
        /// empty.
        /// </summary>
        public void ReadActions(Dictionary<string, object> details)
        {
            if (details == null)
            {
                return;
            }

            if (!inited)
            {
                savedActionsData.Add(details);
                return;
            }
            if (details.ContainsKey("actions"))
            {
                List<Dictionary<string, object>> actions = SafeRead.ListDictStrObj(details, "actions");

            
                if (actions.Count == 0)
                {
                    //if there are no actions going on then we need to check for chest counts since that is core to the game
                    //otherwise it does not really matter
                    if (details.ContainsKey("normal_chests_remaining"))
                    {
                        ChestHandler.SetChestCount(1, SafeRead.Int(details, "normal_chests_remaining"));
                    }
                    if (details.ContainsKey("rare_chests_remaining"))
                    {
                        ChestHandler.SetChestCount(2, SafeRead.Int(details, "rare_chests_remaining"));
                    }
                }

                for (int i = 0; i < actions.Count; ++i)
                {
                    Dictionary<string, object> action = actions[i];



                    ReadAction(action);
                }
            }
        }

        /// <summary>
        /// Unknown action names fall through the switch and are ignored. Each case reads its own
        /// fields from the action dictionary.
        /// </summary>
        public void ReadAction(Dictionary<string, object> action)
        {


            switch (SafeRead.GetString(action, "action"))
            {
                case "external_notification":
                    {
                        string message = SafeRead.GetString(action, "message");
                        string link = SafeRead.GetString(action, "link");
                        float timeout = (float)SafeRead.Double(action, "timeout");
                        if (!GameSettings.IsTwitchPlays)
                        {
                            GameRef.GetGameScreen().UIController.ShowExternalLinkNotification(message, link, timeout);
                        }
                        break;
                    }
                case "update_chest_count":
                    {
                        int chestType = SafeRead.Int(action, "chest_type_id");
                        int count = SafeRead.Int(action, "count");
                        ChestHandler.SetChestCount(chestType, count);
                        break;
                    }
                case "award_boss_loot":
                    {
                        List<UserLootHandler.ChestLootDetails> loot = LootHandler.ProcessChestLoot(SafeRead.ListDictStrObj(action, "loot"));

                        ChestHandler.SetWaitingBossLoot(loot);
                        break;
                    }
                case "show_external_survey":
                    {
                        break;
                    }
                case "display_ticket":
                    {

                        // The ticket indicator is shown for every such action. The prompt that
                        // leads to the support page appears only when show_dialog is present.
                        GameRef.GetGameScreen().ShowNewTicketIndicator(SafeRead.Int(action, "last_update_time"));

                        if (action.ContainsKey("show_dialog"))
                        {
                            GameDialogs.Instance.ShowPrettyMessageBox("You have a new response to your support ticket waiting to be read!", "Read Now", "Wait", delegate (bool show) { ShowSupportPage(show); }, null, false);
                        }

                        break;
                    }
                case "update_idols":
                    {
                        EventDispatcher.FireIdolsChanged();
                        ActiveCampaignData.DisplayValuesUpdated();
                        break;
                    }
                case "update_idols_spent":
                    {
                        EventDispatcher.FireIdolsChanged();
                        ActiveCampaignData.DisplayValuesUpdated();
                        break;
                    }
                // Records the tokens earned offline for the welcome-back notification, then adds
                // the difference between the server's total and the displayed count. Example:
                // amount 120 with 100 displayed adds 20.
                case "offline_event_tokens":
                    {
                        int tokensAdded = SafeRead.Int(action, "added");
                        int tokenAmount = SafeRead.Int(action, "amount");
                        SpecialEventHandler activeEvent = SpecialEvents.GetActiveEvent();

                        if (activeEvent != null && activeEvent.EventToken != null)
                        {
                            activeEvent.EventToken.LastOfflineTokens = tokensAdded;
                            activeEvent.EventToken.AddTokens(tokenAmount - activeEvent.EventToken.DisplayCount);
                        }
                        break;
                    }
                case "remove_event_tokens":
                    {
                        int eventId = SafeRead.Int(action, "event_id");
                        int tokensRemoved = SafeRead.Int(action, "removed");
                        // Looks up the event named in the action, which need not be the active
                        // one.
                        SpecialEventHandler handler = SpecialEvents.GetEvent(eventId, -1);

                        if (handler != null && handler.EventToken != null)
                        {
                            handler.EventToken.RemoveTokens(tokensRemoved);
                        }
                        break;
                    }
                case "update_stat":
                    {
                        StatHandler.UpdateStatByStatKey(SafeRead.GetString(action, "stat"), action["value"]);
                        break;
                    }
                case "update_stats":
                    {
                        StatHandler.UpdateStatsByStatKey(SafeRead.DictStrObj(action, "stats"));
                        break;
                    }
                case "force_reset":
                    {
                        DialogManager.Instance.ShowMessageBox("As part of the Alpha testing, specifically early game balance we are resetting all accounts. Press continue to reset.", "", "Continue", delegate (bool show) { ResetContinue(show); });

                        break;

                    }
                case "change_active_buff_effect":
                    {
                        int buffId = SafeRead.Int(action, "buff_id");
                        BuffDef activeBuff = BuffHandler.GetActiveBuff(buffId);

                        if (activeBuff != null)
                        {
                            activeBuff.UpdateEffectString(SafeRead.GetString(action, "effect_string"));
                            BuffHandler.ReapplyBuff(buffId);
                        }

                        break;
                    }
                case "show_marketing_promotion_notification":
                    {
                        MarketingPromoHandler.ReadAction(action);

                        break;
                    }
                case "message_box":
                    {
                        CrusadersGame.Dialogs.GameDialogs.Instance.ShowPrettyMessageBox(SafeRead.GetString(action, "message"), string.Empty, SafeRead.GetString(action, "button"), null, null, false); 

                        break;

                    }
                // Sets the enchant level from the server, recomputes the item's bonus, then fires
                // the hero and blacksmith events and refreshes the displayed values so the UI
                // shows the new bonus.
                case "level_up_loot":
                    {
                        Hero hero = HeroHandler.GetHeroByID(SafeRead.Int(action, "hero_id"));

                        if (hero != null)
                        {
                            LootDef loot = hero.GetLootBySlotID(SafeRead.Int(action, "slot_id"));

                            if (loot != null)
                            {
                                loot.Enchant = SafeRead.Int(action, "enchant_level");

                                LootHandler.UpdateLootBonus(loot);
                                ActiveCampaignData.EventDispatcher.FireHeroChanged(hero);
                                ActiveCampaignData.EventDispatcher.FireLootBlacksmithLeveled(loot);
                                ActiveCampaignData.DisplayValuesUpdated();
                            }
                        }
                        break;
                    }
                case "gild_loot":
                    {
                        Hero hero = HeroHandler.GetHeroByID(SafeRead.Int(action, "hero_id"));

                        if (hero != null)
                        {
                            LootDef loot = hero.GetLootBySlotID(SafeRead.Int(action, "slot_id"));

                            if (loot != null)
                            {
                                // The server sends the gild level as an integer, which is cast
                                // straight to the Shininess enum.
                                loot.Gild = (Shininess)SafeRead.Int(action, "gild_level");

                                LootHandler.UpdateLootBonus(loot);
                                ActiveCampaignData.EventDispatcher.FireHeroChanged(hero);
                                ActiveCampaignData.EventDispatcher.FireLootGildChanged(loot);
                                ActiveCampaignData.DisplayValuesUpdated();
                            }
                        }

                        break;
                    }
            }
        }

        #region Action Responses
        private void ResetContinue(bool obj)
        {
            // Saving is blocked first so no periodic save sends the old state while the reset
            // request is pending.
            PreventSave = true;
            ServerRequests.Instance.ResetExternalIDLookup(delegate (Dictionary<string, object> results) { ResetReturned(); });

        }

        private void ResetReturned()
        {
            CrusadersGame.Dialogs.GameDialogs.Instance.ShowPrettyMessageBox("Please close and restart the game to activate reset account.", "Ok", "Sure", delegate (bool b) { ResetReturned(); });

        }

        protected void ShowSupportPage(bool show)
        {
            if (show)
            {
                GameRef.OpenSupportURL();
            }
        }

        #endregion

        /// <summary>
        /// Gold is rate times seconds, using the idle rate raised to at least the failsafe rate. On
        /// login, each area level gained since load counts as 40 seconds of boss time paid at 10
        /// percent, and those seconds are taken out of the main term. Example: rate 100, 3 levels
        /// and 1000 seconds give round(120 * 100 * 0.1) = 1200 plus 880 * 100, so 89200. When 40
        /// seconds per level exceeds the time, the remaining term is negative.
        /// </summary>
        public double ComputeGoldGainedOverTime(double time, bool includeBuffs = true, int minLevel = 0, bool isLogin = false)
        {
            double goldGained = 0;
            double goldRate = ActiveCampaignData.CalculateIdleGoldRate(minLevel, includeBuffs);
            double minGoldRate = ActiveCampaignData.FailsafeGoldRate();
            if (goldRate < minGoldRate)
            {
                goldRate = minGoldRate;
            }
            if (isLogin)
            {
                int levelsMissed = ActiveCampaignData.CurrentAreaLevel - ActiveCampaignData.LoadTimeHighestAvailableAreaLevel;

                if (levelsMissed > 0)
                {
                    double bossesMissed = levelsMissed * 40;
                    goldGained += System.Math.Round(bossesMissed * goldRate * previousLevelsGoldFactor);

                    time -= bossesMissed;
                }
            }
            goldGained += goldRate * time;

            return goldGained;
        }

        #region Misc

        public bool PreventSave
        {
            get
            {
                return preventSave;
            }
            set
            {
                preventSave = value;
            }
        }

        #region Save

        protected bool preventSave = false;

        protected bool saveFailed = false; // to prevent too many attempts

        /// <summary>
        /// Returns without a request, and without calling the callback, when the game has not
        /// started, when saveFailed is set or when saving is prevented. Otherwise it shows the save
        /// indicator and sends the JSON with an MD5 of the JSON followed by a fixed salt string, so
        /// the server can check the payload.
        /// </summary>
        public void MakeSaveCall(string saveJSONString, System.Action<Dictionary<string, object>> callback)
        {
            if (GameRef == null || !GameRef.GameStarted)
            {
                return;
            }

            // Don't allow if save already failed once - stop save spam and bad data etc
            if (saveFailed)
            {
                return;
            }

            if (preventSave)
            {
                return;
            }

            GameRef.GetGameScreen().UIController.ShowSaveIndicator();

            string md5 = Utils.md5(saveJSONString + "<SAVE_CHECKSUM_SALT>");
            ServerRequests.Instance.SaveUserDetailsCall(saveJSONString, md5, details => { SaveCallCompleted(details, callback); });
        }

        /// <summary>
        /// Hides the indicator and reports a null reply as an exception, but still passes the null
        /// to the callback, which decides how to handle the failure.
        /// </summary>
        protected void SaveCallCompleted(Dictionary<string, object> details, System.Action<Dictionary<string, object>> callback)
        {
            GameRef.GetGameScreen().UIController.HideSaveIndicator();

            if (details == null)
            {
                ServerRequests.Instance.ReportException("Failed Save Call:\nCurrentSystemFailMessage:" + ServerRequests.Instance.SystemFailMessage);
            }

            if (callback != null)
            {
                callback(details);
            }
        }

        #endregion


        #endregion

        #region Save

        /// <summary>
        /// Counts 120-second ticks that did not save. More than 12 forces a save even when nothing
        /// is dirty, so a save goes out at least every 13 ticks (about 26 minutes) while saving is
        /// allowed.
        /// </summary>
        private int skippedSaves = 0;
        public void Save()
        {
            // Saving waits while a chest request is pending or a reset is running. Those ticks
            // still count toward the forced save.
            if (!ChestHandler.WaitingForAddChestCall && !ResetHandler.Resetting)
            {
                if (isDirty || skippedSaves > 12)
                {
                    skippedSaves = 0;

                    string saveJSON = GetSaveJSON();
                    if (saveJSON != null)
                    {
                        MakeSaveCall(saveJSON, details => { Saved(details); });
                    }

                    // Fires even when GetSaveJSON returned null and no request was sent.
                    EventDispatcher.FireSaveStarted();
                }
                else
                {
                    skippedSaves++;
                }


            }
            else
            {
                skippedSaves++;
            }

            // The next tick is always scheduled, whether this one saved or not.
            saveTimer = new UnityGameEngine.Utilities.SimpleTimer(120f, new UnityGameEngine.Utilities.SimpleTimerTick(Save), false);
        }

        /// <summary>
        /// Set only by ForceSave, and read by Saved for every save reply. So a ForceSave with
        /// showErrorBox false also silences error dialogs for the periodic saves that follow, until
        /// another ForceSave changes it.
        /// </summary>
        public bool showSaveErrorBox = true;

        /// <summary>
        /// Skips the dirty check and builds the save with includeAll set. A null save object
        /// reports false to the callback at once. If MakeSaveCall returns early instead, the
        /// callback is never invoked.
        /// </summary>
        public void ForceSave(System.Action<bool> callback = null, bool showErrorBox = false, Dictionary<string, object> extraParams = null)
        {
            if (ResetHandler.Resetting)
            {
                return;
            }

            string saveJSON = GetSaveJSON(showErrorBox, true, extraParams);
            if (saveJSON == null)
            {
                if (showErrorBox)
                {
                    SaveFailed();
                }

                if (callback != null)
                {
                    callback(false);
                }
                return;
            }

            showSaveErrorBox = showErrorBox;

            MakeSaveCall(saveJSON, details => { Saved(details, callback); });
        }




        //when save is finished - setup some variables to help handler systematically and incremental/smartly resave based on timer
        public void Saved(Dictionary<string, object> details, System.Action<bool> successCallback = null)
        {
            if (details == null)
            {
                if (showSaveErrorBox)
                {
                    SaveFailed();
                }
                if (successCallback != null)
                {
                    successCallback(false);
                }
                return;
            }

            if (ActiveCampaignData != null && ActiveCampaignData.GameController != null)
            {
                ActiveCampaignData.GameController.GameScreen.UIController.HideConnectionFailedIndicator();
            }

            saveFailedMessageShown = false;
            isDirty = false;
            EventDispatcher.FireSaveFinished();

            foreach (UserDataHandler handler in dataHandlers)
            {
                handler.SaveFinished(details);
            }

            if (successCallback != null)
            {
                successCallback(true);
            }

            ReadActions(details);
        }

        private bool saveFailedMessageShown = false;

        /// <summary>
        /// The dialog and indicator are shown once until a successful save clears
        /// saveFailedMessageShown, so repeated failures do not stack dialogs.
        /// </summary>
        public void SaveFailed()
        {
            if (!saveFailedMessageShown)
            {
                saveFailedMessageShown = true;
                CrusadersGame.Dialogs.GameDialogs.Instance.ShowPrettyMessageBox("There was a problem connecting with the server. Please check your network connection to avoid losing any further progress.", string.Empty, "Ok", null, null, false);

                if (ActiveCampaignData != null && ActiveCampaignData.GameController != null)
                {
                    ActiveCampaignData.GameController.GameScreen.UIController.ShowConnectionFailedIndicator();
                }
            }
        }

        /// <summary>
        /// Calls this.GetSaveObject & serializes it into JSON string
        /// </summary>
        /// <param name="showErrorBox">
        /// See <see cref="GetSaveObject()"/>
        /// </param>
        /// <param name="includeAll">
        /// See <see cref="GetSaveObject()"/>
        /// </param>
        /// <param name="extraParams">
        /// Extra parameters to be added onto the root of object being serialized
        /// </param>
        /// <returns>
        /// JSON string of the object returned by <see cref="GetSaveObject()"/>, additionally containing extraParams
        /// </returns>
        public string GetSaveJSON(bool showErrorBox = true, bool includeAll = false, System.Collections.Generic.Dictionary<string, object> extraParams = null)
        {
            Dictionary<string, object> saveObject = GetSaveObject(includeAll);
            if (saveObject == null)
            {
                if (showErrorBox)
                {
                    SaveFailed();
                }
                return null;
            }

            // Add any extra parameters to the root of the serialized object
            if (extraParams != null)
            {
                // Uses Dictionary.Add, so an extra key that matches a key already in the save
                // object throws ArgumentException.
                System.Collections.Generic.Dictionary<string, object>.Enumerator kvp = extraParams.GetEnumerator();
                while (kvp.MoveNext())
                    saveObject.Add(kvp.Current.Key, kvp.Current.Value);
            }

            return Json.Serialize(saveObject);
        }

        /// <summary>
        /// Returns serializable object containing all of the parameters to be saved by the server
        /// </summary>
        /// <param name="includeAll">
        /// Determines whether or not this method should call "AddAllSaveData" methods on data handlers
        /// instead of the standard "AddSaveData" methods
        /// </param>
        /// <returns></returns>
        protected Dictionary<string, object> GetSaveObject(bool includeAll = false)
        {
            // The achievements list is placed before the handlers run, so every save carries the
            // key.
            Dictionary<string, object> saveObject = new Dictionary<string, object>();
            saveObject.Add("achievements", new List<Dictionary<string, object>>());

            // Without an active adventure there is nothing to save, and callers treat the null as
            // a failed save.
            if (ActiveCampaignData.AdventureDef == null)
            {
                return null;
            }

            int currentAreaLevel = ActiveCampaignData.HighestAvailableAreaLevel;

            saveObject.Add("current_area", ActiveCampaignData.CurrentAreaLevel);
            saveObject.Add("highest_area", currentAreaLevel);
            // The saved highest_area is the highest available area, one beyond the last one
            // completed. Example: with 51 available and a stat of 49, the stat becomes 50.
            if (currentAreaLevel > StatHandler.HighestAreaCompletedEverThisCampaign)
            {
                StatHandler.HighestAreaCompletedEverThisCampaign = currentAreaLevel - 1;
            }

            // Gold is passed through SanitizeNumber and written as a string.
            saveObject.Add("gold", Utils.SanitizeNumber(ActiveCampaignData.Gold) + "");
            saveObject.Add("options", UserOptions.GetSaveData());

            saveObject.Add("click_level", ClickLevel);


            saveObject.Add("complete_tutorial_states", CompletedProtipTutorialStates.Select(s => s as object).ToList());

            Dictionary<string, object> adWatchSaveData = StatHandler.GetAdWatchSaveData();
            if (adWatchSaveData != null)
            {
                saveObject.Add("ad_watch_save_data", adWatchSaveData);
            }

            foreach (UserDataHandler handler in dataHandlers)
            {
                handler.AddSaveData(saveObject, includeAll);
            }

            return saveObject;
        }


        #endregion

        /// <summary>
        /// Handlers are updated every call, paused or not, and each receives the paused flag.
        /// </summary>
        public void Update(float timeElapsed, bool paused)
        {
            if (secondsUntilAlphaChests > 0.0f)
            {
                secondsUntilAlphaChests -= timeElapsed;
            }

            foreach (UserDataHandler handler in dataHandlers)
            {
                handler.Update(timeElapsed, paused);
            }
        }

        /// <summary>
        /// Clicks spaced closer than 1/30 second (about 33 ms) are rejected.
        /// </summary>
        private static int MAXCLICKSPERSECOND = 30;

        float lastClickTime = -1f;

        /// <summary>
        /// The timer is in milliseconds, so the difference is divided by 1000 to get seconds. The
        /// very first click is always valid. lastClickTime is updated on rejected clicks too, so a
        /// steady stream of fast clicks keeps failing. Example: clicks at 1000 and 1020 ms give
        /// 0.02 s, which is rejected.
        /// </summary>
        public bool CheckClicksPerSecond()
        {
            bool valid = true;

            float time = Utils.GetTimer();

            float diff = (time - lastClickTime) / 1000;

            if (lastClickTime != -1f && diff < 1d / MAXCLICKSPERSECOND)
            {
                valid = false;
            }

            lastClickTime = time;

            return valid;
        }


        public void SetLastNewsSeen(int lastNewsId, RequestResponse callback)
        {
            // Updated locally before the request, so the value changes even if the server call
            // fails.
            LastNewsSeen = lastNewsId;

            ServerRequests.Instance.SetLastNewsSeen(lastNewsId, callback);
        }

        public void SetLastChangelogSeen(int lastChangelogId, RequestResponse callback)
        {
            // Only the server is told. LastChangelogSeen keeps its loaded value until the next
            // read.
            ServerRequests.Instance.SetLastChangelogSeen(lastChangelogId, callback);
        }


        public void UnsubscribeNewsletter(RequestResponse callback)
        {
            ServerRequests.Instance.UnsubscribeNewsletterEmail(details => { NewsletterUnsubCallback(details, callback); });
        }

        /// <summary>
        /// The callback is invoked without a null check, so callers must pass one. Local newsletter
        /// state is cleared whatever the reply says.
        /// </summary>
        public void NewsletterUnsubCallback(Dictionary<string, object> details, RequestResponse callback)
        {
            NewsletterEmail = string.Empty;
            SignedUpForNewsLetter = false;

            callback(details);
        }

        public void SubmitNewsletterEmail(string email, RequestResponse callback)
        {
            ServerRequests.Instance.SubmitNewsletterEmail(email, details => { NewsletterCallback(details, callback, email); });
        }

        /// <summary>
        /// Marks the player as signed up and fires the signup event whatever the reply contains,
        /// then calls the callback, which must not be null.
        /// </summary>
        public void NewsletterCallback(Dictionary<string, object> details, RequestResponse callback, string email)
        {
            NewsletterEmail = email;
            SignedUpForNewsLetter = true;
            EventDispatcher.FireNewsletterSignup();

            callback(details);
        }

        /// <summary>
        /// Three passes over every hero: remove each one, set its level to 1, then clear its
        /// upgrades.
        /// </summary>
        public void BadValuesDetected()
        {
            HeroHandler.Heroes.ForEach(h => h.Remove());
            HeroHandler.Heroes.ForEach(h => h.Level = 1);
            HeroHandler.Heroes.ForEach(h => h.ClearUpgrades(true));
        }


        public void GetLinkCode(System.Action<string, int> callback, bool createIfNotFound)
        {
            ServerRequests.Instance.GetLinkCode(createIfNotFound, details => { LinkCodeRecieved(details, callback); });
        }

        /// <summary>
        /// Also called from ReadUserData with no callback, when the user data contains a link code.
        /// Without a link_code entry the stored code is kept, and the callback receives an empty
        /// code with LinkCodeTimeLeft for whatever code is stored.
        /// </summary>
        protected void LinkCodeRecieved(Dictionary<string, object> details, System.Action<string, int> callback)
        {
            string linkCode = string.Empty;
            if (details != null)
            {
                if (details.ContainsKey("link_code"))
                {
                    Dictionary<string, object> linkCodeData = SafeRead.DictStrObj(details, "link_code");
                    linkCode = SafeRead.GetString(linkCodeData, "code");
                    this.linkCode = linkCode;
                    linkCodeTimeLeft = SafeRead.Int(linkCodeData, "seconds_left");
                    // The receipt time is floored to whole timer seconds, while LinkCodeTimeLeft
                    // ceils the current time, so elapsed seconds round up.
                    linkCodeSet = (int)System.Math.Floor(Utils.GetTimer() / 1000d);

                   
                }
            }

            if (callback != null)
            {
                callback(linkCode, LinkCodeTimeLeft);
            }
        }

        public void LinkAccount(string linkCode)
        {
            // Saving is stopped before linking, and is not re-enabled by the callback. Both result
            // messages ask the player to restart.
            preventSave = true;
            ServerRequests.Instance.LinkAccount(linkCode, LinkAccountCallback);
        }

        protected void LinkAccountCallback(Dictionary<string, object> details)
        {
            bool success = false;
            if (details != null)
            {
                success = SafeRead.Bool(details, "okay");
                if (success)
                {
                    string message = "Accounts successfully Linked!\n\nPlease restart/reload the game to Continue.";
                    CrusadersGame.Dialogs.GameDialogs.Instance.ShowPrettyMessageBox(message, string.Empty, string.Empty, null, null, false);
                }
            }

            if (!success)
            {
                string message = "An error occurred with Linking.\n\nPlease restart/reload the game.";
                CrusadersGame.Dialogs.GameDialogs.Instance.ShowPrettyMessageBox(message, string.Empty, string.Empty, null, null, false);
            }
        }


        /// <summary>
        /// Cleared by Saved after a successful save. Save sends a request only when this is true or
        /// enough ticks have been skipped.
        /// </summary>
        public bool isDirty = false;
    }
}
