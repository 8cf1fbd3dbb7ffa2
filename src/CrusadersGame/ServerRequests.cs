/*
 * Builds and sends the game's server calls. Most request methods start from
 * ValidatedRequestBestHTTP, which seeds a JSONRequestBase with the call name plus the language,
 * user id and hash from GameSettings. Each method then adds its own variables, with numbers and
 * booleans turned into strings and some guarded by MD5 checksums, and passes ParseAndCallBack as
 * the response handler to MakeBuiltRequest. A single lazily created instance is shared, and its
 * constructor installs GenericErrorCallback as the base class's error hook. That hook and
 * ReportException hold the only mutable state: a guard that keeps one opened-elsewhere dialog on
 * screen at a time, and per-hash counters that throttle repeated exception reports.
 */
using System;
using System.Collections.Generic;
using MiniJSON;
using UnityGameEngine;
using UnityGameEngine.Utilities;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Network;
using CrusadersGame.Defs;

namespace CrusadersGame
{
    /// <summary>
    /// The private constructor means Instance is the only way to get an object of this class.
    /// </summary>
    public class ServerRequests : ServerRequestsBase
    {
        /// <summary>
        /// Marked volatile so that the unlocked null check in Instance sees a fully constructed
        /// object once another thread has published it.
        /// </summary>
        static volatile ServerRequests _instance;
        /// <summary>
        /// Static monitor object for the creation lock in Instance, so construction is serialised
        /// across all callers.
        /// </summary>
        static object _lock = new object();

        /// <summary>
        /// The opened-elsewhere dialog that is currently shown. While it is non-null,
        /// GenericErrorCallback will not open another one. ReinitializeMobileSession sets it back
        /// to null.
        /// </summary>
        Dialog invalidInstanceMessage = null;

        /// <summary>
        /// Keyed by the MD5 of the exception text. Holds the Utils.NowTime() value of the last
        /// report that was actually sent for that text, which ReportException uses to suppress
        /// repeats.
        /// </summary>
        protected Dictionary<string, uint> exceptionTimesByHash = new Dictionary<string, uint>();
        /// <summary>
        /// Uses the same key as exceptionTimesByHash. It counts every occurrence passed to
        /// ReportException, including suppressed ones, so the next report that goes out can say how
        /// many times the error happened.
        /// </summary>
        protected Dictionary<string, int> numExceptionsByHash = new Dictionary<string, int>();

        /// <summary>
        /// Assigning the base class's static ErrorCallback here ties it to this instance, so the
        /// hook is installed the first time Instance is read and not before.
        /// </summary>
        ServerRequests()
        {
            ServerRequestsBase.ErrorCallback = GenericErrorCallback;
        }

        /// <summary>
        /// Double-checked lazy creation. The outer check skips the lock on every call after the
        /// first. The inner check stops two threads that both passed the outer check from each
        /// building an instance.
        /// </summary>
        public static ServerRequests Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new ServerRequests();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Builds a JSONRequest carrying the four identifying variables. Concatenating with
        /// string.Empty turns each value into text, and a null value becomes an empty string.
        /// </summary>
        protected JSONRequest ValidatedRequest(string call)
        {
            JSONRequest j = new JSONRequest {
                Variables = {{"call", call }, {"language_id", string.Empty + GameSettings.LanguageID}, {"user_id", string.Empty + GameSettings.UserID}, {"hash", string.Empty + GameSettings.Hash}}
            };
            return j;
        }

        /// <summary>
        /// Sets the same four variables as ValidatedRequest, but on a JSONRequestBestHTTP returned
        /// as the base type. Callers add their own variables afterwards and may overwrite these, as
        /// LinkKongAccountForMobile does with user_id and hash.
        /// </summary>
        protected JSONRequestBase ValidatedRequestBestHTTP(string call)
        {
            JSONRequestBase j = null;

            j = new JSONRequestBestHTTP();

            j.Variables["call"] = call;
            j.Variables["language_id"] = string.Empty + GameSettings.LanguageID;
            j.Variables["user_id"] = string.Empty + GameSettings.UserID;
            j.Variables["hash"] = string.Empty + GameSettings.Hash;
            return j;
        }

        #region Server Request Functions

        /// <summary>
        /// Looks the account up by platform user id and platform, and also sends the local social
        /// user id and name, all read from GameSettings. The waiting text comes from the localised
        /// define table, as it does for most calls here.
        /// </summary>
        public void GetUserDetailsFromPlatformIDCall(RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("getuserdetailsfromplatformid");

            j.Variables["platform_user_id"] = string.Empty + GameSettings.PlatformID;
            j.Variables["platform_id"] = string.Empty + GameSettings.Platform;

            j.Variables["social_local_user_id"] = string.Empty + GameSettings.SocialLocalUserId;
            j.Variables["social_local_user_name"] = string.Empty + GameSettings.SocialLocalUserName;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_getting_user"), 1.5f);
        }

        /// <summary>
        /// Sends only the identifying variables, and uses a fixed English waiting text instead of a
        /// localised define.
        /// </summary>
        public void CheckXboxInventory(RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("xboxbinventorycheck");
            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), "Checking Xbox Inventory", 0.5f);
        }

        /// <summary>
        /// Passes the caller's Kong user id and auth token. A null token is sent as an empty string
        /// because of the string.Empty concatenation.
        /// </summary>
        public void GetKongDetails(long kongUserId, string kongAuthToken, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("getkongdetails");

            j.Variables["kong_user_id"] = string.Empty + kongUserId;
            j.Variables["kong_auth_token"] = string.Empty + kongAuthToken;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_getting_kong_info"), 1.5f);
        }

        /// <summary>
        /// Sends the purchase payload and its signature as given, alongside the platform
        /// identifiers from GameSettings.
        /// </summary>
        public void VerifyMobilePurchase(string purchaseData, string signature, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("verifypremium");

            j.Variables["platform_user_id"] = string.Empty + GameSettings.PlatformID;
            j.Variables["platform_id"] = string.Empty + GameSettings.Platform;

            j.Variables["purchase_data"] = string.Empty + purchaseData;
            j.Variables["signature"] = string.Empty + signature;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_verify"), 0f);
        }

        #endregion

        /// <summary>
        /// This overload takes the currency definition and reads its ID, so a null currentCurrency
        /// throws NullReferenceException before any request is built. It sends the same call and
        /// variable as the int overload further down, but with a localised waiting message.
        /// </summary>
        internal void ResetResetUpgrade(ResetCurrencyDef currentCurrency, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("resetresetupgrades");

            j.Variables["reset_currency_id"] = currentCurrency.ID.ToString();

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_starting_session"), 1.5f);

        }

        /// <summary>
        /// auth_ticket is always sent as an empty string on this call.
        /// </summary>
        public void InitializeMobileSessionCall(RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("initializemobilesession");

            j.Variables["auth_ticket"] = string.Empty;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_starting_session"), 1.5f);
        }

        /// <summary>
        /// instance_key is forwarded as given. Free-play objectives are always requested along with
        /// the user details.
        /// </summary>
        public void GetUserDetailsCall(RequestResponse callback, long instanceKey)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("getuserdetails");
            j.Variables["instance_key"] = string.Empty + instanceKey;
            j.Variables["include_free_play_objectives"] = "true";
            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_loading_user"), 1.5f);
        }

        /// <summary>
        /// The save JSON and the caller-computed checksum are sent exactly as passed in, with an
        /// empty waiting message.
        /// </summary>
        public void SaveUserDetailsCall(string saveJSONString, string checksum, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("saveuserdetails");
            j.Variables["details"] = saveJSONString;
            j.Variables["checksum"] = checksum;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), string.Empty, 0f);
        }

        /// <summary>
        /// Sends only the identifying variables, with a fixed English waiting text.
        /// </summary>
        public void GetCampaignDetails(RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("getcampaigndetails");

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), "Getting Campaign Progress", 2f);
        }

        /// <summary>
        /// The checksum is the MD5 of the level number followed by a fixed salt string. Level 12,
        /// for example, hashes the text "12" followed by the salt. area_id and the checksum input
        /// come from the same level value, so the two agree.
        /// </summary>
        public void CheckBossCompleteChest(int level, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("addnormalchest");

            j.Variables["area_id"] = string.Empty + level;
            string checksum = Utils.md5(level + "CHEST_CHECKSUM_SALT_PLACEHOLDER");
            j.Variables["checksum"] = checksum;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_searching_for_loot"), 1.5f);
        }

        /// <summary>
        /// The booleans go out as the literal strings "true" or "false", and reset_number is
        /// converted to decimal text.
        /// </summary>
        public void SoftReset(RequestResponse callback, int reset_number, bool abandon = false, bool bonusAdWatched = false)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("softreset");
            j.Variables["include_free_play_objectives"] = "true";

            j.Variables["abandon_objective"] = (abandon ? "true" : "false");
            j.Variables["ad_buff_enabled"] = (bonusAdWatched ? "true" : "false");
            j.Variables["reset_number"] = reset_number + string.Empty;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_resetting_softly"), 1.5f);
        }

        public void SetResetDetailsSeen(RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("seenresetdetails");

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), "Reset Details Confirmed", 1.5f);
        }

        /// <summary>
        /// SetLastChangelogSeen, SetLastNewsSeen and SetCreditedDLCSeen each send a single id under
        /// their own variable name, with a localised waiting message.
        /// </summary>
        public void SetLastChangelogSeen(int lastChangelogId, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("setlastchangelogseen");

            j.Variables["changelog_id"] = string.Empty + lastChangelogId;


            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_hiding_changelog"), 1.5f);
        }



        public void SetLastNewsSeen(int newsID, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("setlastnewsseen");

            j.Variables["news_id"] = string.Empty + newsID;


            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_hiding_news"), 1.5f);
        }

        /// <summary>
        /// callback defaults to null and is still handed on to ParseAndCallBack.
        /// </summary>
        public void SetCreditedDLCSeen(int premiumItemID, RequestResponse callback = null)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("setcrediteddlcseen");

            j.Variables["premium_item_id"] = string.Empty + premiumItemID;


            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_hiding_dlc_credit"), 1.5f);
        }


        /// <summary>
        /// Sends the unlinked user id from GameSettings in addition to the regular user_id.
        /// </summary>
        public void TriggerChatAnnouncement(int announcementID, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("triggerchatannouncement");

            j.Variables["unlinked_user_id"] = string.Empty + GameSettings.UnlinkedUserID;
            j.Variables["announcement_id"] = string.Empty + announcementID;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_triggering_chat_announcement"), 2f);
        }


        /// <summary>
        /// The adventure id is sent as decimal text.
        /// </summary>
        public void SetCurrentObjective(int adventure_id, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("setcurrentobjective");

            j.Variables["adventure_id"] = string.Empty + adventure_id;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_starting_objective"), 2f);
        }

        /// <summary>
        /// Buys count chests of the given type in one call. Both numbers are sent as decimal
        /// strings.
        /// </summary>
        public void BuySoftCurrencyChest(RequestResponse callback, int chestTypeID, int count)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("buysoftcurrencychest");

            j.Variables["chest_type_id"] = string.Empty + chestTypeID;
            j.Variables["count"] = string.Empty + count;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_buying"), 2f);
        }

        public void BuyFamiliar(RequestResponse callback, int familiar_id)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("buyfamiliar");

            j.Variables["familiar_id"] = string.Empty + familiar_id;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_buying"), 2f);
        }


        public void RedeemCode(string code, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("redeemcoupon");

            j.Variables["code"] = code;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_redeeming"), 2f);
        }


        public void UnsubscribeNewsletterEmail(RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("unsubscribenewsletteremail");

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_submitting_details"), 2f);
        }

        /// <summary>
        /// is_mobile is always "1" on this call, and the email is passed as given.
        /// </summary>
        public void SubmitNewsletterEmail(string email, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("submitnewsletteremail");

            j.Variables["email"] = email;

            j.Variables["is_mobile"] = "1";

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_submitting_details"), 2f);
        }

        /// <summary>
        /// NewsletterDialogShown and RateUsDialogShown send only the identifying variables, with
        /// "..." as the waiting text.
        /// </summary>
        public void NewsletterDialogShown(RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("newsletterdialogshown");

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), "...", 2f);
        }

        public void RateUsDialogShown(RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("seenratingsdialog");

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), "...", 2f);
        }


        /// <summary>
        /// return_all_items is always "true".
        /// </summary>
        public void GetShop(RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("getshop");

            j.Variables["return_all_items"] = "true";

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_loading_the_shop"), 2f);
        }

        /// <summary>
        /// The event id is sent as decimal text. The waiting message is the same one GetShop uses.
        /// </summary>
        public void InitializePremiumPurchaseCall(int eventID, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("initializepurchase");

            j.Variables["event_id"] = string.Empty + eventID;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_loading_the_shop"), 2f);
        }

        public void ClaimPremium(RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("claimpremium");
            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_claiming_purchased_items"), 2f);
        }

        public void GetNewDailyQuests(RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("getnewdailyquests");
            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_getting_new_daily_quests"), 2f);
        }

        /// <summary>
        /// The caller supplies the checksum input, and only its MD5 is sent, never the raw string.
        /// </summary>
        public void CompleteDailyQuests(int quest_id, string checksum, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("completedailyquest");
            j.Variables["quest_id"] = string.Empty + quest_id;
            j.Variables["checksum"] = Utils.md5(checksum);
            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_completing_quest"), 2f);
        }

        public void ClaimCompensationChests(RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("claimcompensationchests");

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_getting_chests"), 2f);
        }

        /// <summary>
        /// type uses -1 to mean "not given". With the default value, the type variable is left out
        /// of the request entirely.
        /// </summary>
        public void GetPlayHistory(int page, RequestResponse callback, int type = -1)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("getPlayHistory");

            j.Variables["call"] = "getPlayHistory";
            j.Variables["page"] = string.Empty + page;
            if (type != -1) { j.Variables["type"] = string.Empty + type; }

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_getting_play_history"), 2f);
        }

        /// <summary>
        /// goldPerSecond is converted to text once for gold_per_second and again inside the
        /// checksum input, both by the same double-to-string concatenation, so the two match. A
        /// null packId is sent as -1.
        /// </summary>
        public void OpenGenericChest(double goldPerSecond, int chestTypeId, int? packId, RequestResponse callback, int count = 1)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("openGenericChest");

            j.Variables["gold_per_second"] = string.Empty + goldPerSecond;
            j.Variables["chest_type_id"] = string.Empty + chestTypeId;
            j.Variables["checksum"] = Utils.md5(goldPerSecond + "OPEN_CHEST_CHECKSUM_SALT_PLACEHOLDER");
            j.Variables["count"] = string.Empty + count;
            j.Variables["pack_id"] = string.Empty + packId.GetValueOrDefault(-1);

            // This is the only call in the class that changes RetryTimes; every other call keeps
            // the base default.
            j.RetryTimes = 0;
            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_opening"), 2f);
        }


        /// <summary>
        /// The flag is sent as 1 or 0, not as true or false.
        /// </summary>
        public void GetLinkCode(bool createIfNotFound, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("getlinkcode");

            j.Variables["create_if_not_found"] = string.Empty + (createIfNotFound ? 1 : 0);

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_getting_code"), 2f);
        }

        /// <summary>
        /// ValidateLinkCode and LinkAccount send the same link_code variable to different calls,
        /// passing the code string as given.
        /// </summary>
        public void ValidateLinkCode(string linkCode, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("validatelinkcode");

            j.Variables["link_code"] = linkCode;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_validating_code"), 2f);
        }

        public void LinkAccount(string linkCode, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("linkaccount");

            j.Variables["link_code"] = linkCode;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_linking"), 2f);
        }

        public void BuyTalentLevel(int talentId, int level, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("buyTalentLevel");

            j.Variables["talent_id"] = string.Empty + talentId;
            j.Variables["level"] = string.Empty + level;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_upgrading"), 2f);
        }

        public void RespecTalents(RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("respectalents");

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_respecing"), 2f);
        }


        /// <summary>
        /// Sends only the identifying variables.
        /// </summary>
        public void ResetExternalIDLookup(RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("resetexternalidlookup");

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_unlinking_account"), 2f);
        }

        public void AlphaChests(RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("alphachests");

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_adding_chests"), 2f);
        }

        /// <summary>
        /// AdminAddChests and AdminAddIdols share the admincheats call and differ only in
        /// admin_action and the waiting text.
        /// </summary>
        public void AdminAddChests(RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("admincheats");
            j.Variables["admin_action"] = "give_chests";
            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_adding_chests"), 2f);
        }

        public void AdminAddIdols(RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("admincheats");
            j.Variables["admin_action"] = "give_idols";
            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_adding_idols"), 2f);
        }

        public void GetKongAccountForMobile(long kongUserId, string gameAuthToken, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("getkongaccountformobile");


            j.Variables["kong_id"] = string.Empty + kongUserId;
            j.Variables["game_auth_token"] = gameAuthToken;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_checking_account"), 2f);
        }

        /// <summary>
        /// The crusader ids are serialized into a single JSON array string, for example [3,7,12],
        /// and sent as one variable.
        /// </summary>
        public void StartMission(int missionID, List<int> crusaderIDs, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("startmission");

            j.Variables["mission_id"] = string.Empty + missionID;
            j.Variables["crusaders"] = Json.Serialize(crusaderIDs);

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_generic"), 2f);
        }
        /// <summary>
        /// CompleteMission and GetMissionsUpdate use the same generic waiting message as
        /// StartMission.
        /// </summary>
        public void CompleteMission(int missionID, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("completemission");

            j.Variables["mission_id"] = string.Empty + missionID;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_generic"), 2f);
        }

        public void GetMissionsUpdate(RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("getmissionsupdate");
            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_generic"), 2f);
        }



        /// <summary>
        /// Overwrites the user_id and hash set by ValidatedRequestBestHTTP with the caller's
        /// values, so the request is made as callUserId rather than as the user in GameSettings.
        /// language_id still comes from GameSettings. The direction flag is sent as 1 or 0.
        /// </summary>
        public void LinkKongAccountForMobile(int callUserId, string callHash, long kongUserId, string gameAuthToken, bool linkingMobileToKong, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("linkkongaccountformobile");

            j.Variables["user_id"] = string.Empty + callUserId;
            j.Variables["hash"] = string.Empty + callHash;
            j.Variables["kong_id"] = string.Empty + kongUserId;
            j.Variables["game_auth_token"] = gameAuthToken;
            j.Variables["linking_mobile_to_kong"] = string.Empty + (linkingMobileToKong ? 1 : 0);

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_linking_account"), 2f);
        }

        /// <summary>
        /// Sends the premium item id with a fixed English waiting text.
        /// </summary>
        public void QAPurchase(int premiumItemID, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("makeqapurchase");

            j.Variables["premium_item_id"] = string.Empty + premiumItemID;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), "Testing Purchase", 2f);
        }

        /// <summary>
        /// Serializes the dictionary to a JSON string and forwards it to the string overload.
        /// </summary>
        public void ReportAnalytics(string type, Dictionary<string, object> data)
        {
            ReportAnalytics(type, Json.Serialize(data));
        }

        public void ReportAnalytics(string type, string data)
        {

        }

        /// <summary>
        /// The Steam id, name and auth ticket are passed as given, with an empty waiting message.
        /// </summary>
        public void AuthenticateSteamUser(string steamID, string steamName, string authTicket, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("authenticatesteamuser");
            j.Variables["steam_user_id"] = steamID;
            j.Variables["steam_name"] = steamName;
            j.Variables["auth_ticket"] = authTicket;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), string.Empty, 5f);
        }

        /// <summary>
        /// Start and finalize share the steamtransaction call and are told apart by the action
        /// variable. Start sends the item id.
        /// </summary>
        public void StartSteamTransaction(string steamID, int itemID, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("steamtransaction");
            j.Variables["steam_user_id"] = steamID;
            j.Variables["action"] = "startTransaction";
            j.Variables["item_id"] = String.Empty + itemID;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), string.Empty, 5f);

        }

        /// <summary>
        /// Finalize sends the 64-bit order id as decimal text under the same call as
        /// StartSteamTransaction.
        /// </summary>
        public void FinalizeSteamTransaction(string steamID, UInt64 orderID, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("steamtransaction");
            j.Variables["steam_user_id"] = steamID;
            j.Variables["order_id"] = String.Empty + orderID;
            j.Variables["action"] = "finalizeTransaction";

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), string.Empty, 0.25f);

        }

        /// <summary>
        /// Sends only the identifying variables, with an empty waiting message.
        /// </summary>
        public void ClearUnfinishedTransactions(RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("clearunfinishedtransactions");


            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), string.Empty, 0.25f);

        }

        /// <summary>
        /// The upgrade id is sent as decimal text, with a fixed English waiting text.
        /// </summary>
        public void PurchaseResetUpgrade(int reset_upgrade_id, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("purchaseresetupgrade");

            j.Variables["reset_upgrade_id"] = string.Empty + reset_upgrade_id;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), "Purchasing upgrade...", 2f);
        }

        /// <summary>
        /// Int overload of ResetResetUpgrade. It sends the same call and variable as the
        /// ResetCurrencyDef version, with a fixed English waiting text.
        /// </summary>
        public void ResetResetUpgrade(int reset_currency_id, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("resetresetupgrades");

            j.Variables["reset_currency_id"] = string.Empty + reset_currency_id;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), "Resetting reset upgrade...", 2f);
        }



        /// <summary>
        /// accepted goes out as "true" or "false". callback defaults to null.
        /// </summary>
        public void SubmitTermsOfServiceAccept(bool accepted, RequestResponse callback = null)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("termsofserviceaccept");

            j.Variables["accepted"] = string.Empty + (accepted ? "true" : "false");

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), "Submitting Acceptance...", 2f);
        }


        public void CheckDLCPurchase(RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("checkdlcpurchase");

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), "Checking for DLC...", 2f);
        }

        /// <summary>
        /// The event is serialized once, and that same string is both sent as data and hashed with
        /// a fixed salt to make the checksum, so the two always describe identical text. The method
        /// passes null as the callback and returns nothing to the caller.
        /// </summary>
        public void RecordEvent(Dictionary<string, object> eventData)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("reportaction");
            string serializedEventData = Json.Serialize(eventData);
            string checksum = Utils.md5(serializedEventData + "EVENT_CHECKSUM_SALT_PLACEHOLDER");
            j.Variables["data"] = serializedEventData;
            j.Variables["checksum"] = checksum;
            j.MakeBuiltRequest(response => ParseAndCallBack(response, null), string.Empty, 2f);
        }

        /// <summary>
        /// Unlike the other calls, this builds a plain JSONRequest against the given host, sets the
        /// base URL itself and sends no user identifiers. hash is the MD5 of a fixed string, and
        /// game_id and test are both 1.
        /// </summary>
        public void ChatServerStatus(string serverAddress, RequestResponse callback)
        {
            JSONRequestBase j = new JSONRequest();
            j.BaseURL = "http://" + serverAddress + "/?";
            j.Variables["call"] = "allserverstatus";
            j.Variables["hash"] = Utils.md5("CHAT_SERVER_STATUS_SECRET_PLACEHOLDER");
            j.Variables["game_id"] = string.Empty + 1;
            j.Variables["test"] = string.Empty + 1;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), string.Empty, 0f);
        }

        /// <summary>
        /// The ids are converted with ToString, which gives the same decimal text for an int as the
        /// concatenation used elsewhere.
        /// </summary>
        public void ConvertResetCurrency(int convertedCurrencyID, int targetCurrencyID, RequestResponse callback)
        {

            JSONRequestBase j = ValidatedRequestBestHTTP("convertresetcurrency");
            j.Variables["converted_currency_id"] = convertedCurrencyID.ToString();
            j.Variables["target_currency_id"] = targetCurrencyID.ToString();

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), string.Empty, 0f);
        }

        public void GetReferralStatus(RequestResponse callback){
            JSONRequestBase j = ValidatedRequestBestHTTP("getreferralstatus");

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), string.Empty, 0f);
        }

        /// <summary>
        /// The email and name are passed as given, and the reward id is sent as decimal text.
        /// </summary>
        public void SendReferral(int referralRewardId, string sendToEmail, string name, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("sendreferralemails");

            j.Variables["referral_reward_id"] = referralRewardId.ToString();
            j.Variables["email"] = sendToEmail;
            j.Variables["name"] = name;

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), string.Empty, 0f);
        }

        /// <summary>
        /// Sends the referral id and reward index as decimal text.
        /// </summary>
        public void ClaimReferralRewards(int referralID, int rewardIndex, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("claimreferralrewards");


            j.Variables["user_referral_id"] = referralID.ToString();
            j.Variables["reward_index"] = rewardIndex.ToString();

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), string.Empty, 0f);
        }

        /// <summary>
        /// buffId is always sent. hero_id is added only when heroId has a value.
        /// </summary>
        public void UseServerBuff(int buffId, int? heroId, RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("useServerBuff");

            j.Variables["buff_id"] = buffId + string.Empty;

            if (heroId != null)
            {
                j.Variables["hero_id"] = heroId.Value + string.Empty;
            }

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), string.Empty, 0f);
        }

        public void ClaimAutoCreditCoupons(RequestResponse callback)
        {
            JSONRequestBase j = ValidatedRequestBestHTTP("claimAutoCreditCoupons");

            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), string.Empty, 0f);
        }

        /// <summary>
        /// Returns true when a report is sent, and false when the same text was already sent within
        /// the last 120 Utils.NowTime() units. Example with one text seen at times 100, 150 and
        /// 230: the first is sent as-is; the second is suppressed (count 2, since 50 &lt; 120); the
        /// third is sent (since 130 &gt;= 120) with the prefix "(Repeated x3)".
        /// </summary>
        public bool ReportException(string exceptionText, RequestResponse callback = null)
        {
            string exceptionHash = Utils.md5(exceptionText);
            if (!numExceptionsByHash.ContainsKey(exceptionHash))
            {
                numExceptionsByHash.Add(exceptionHash, 0);
            }

            // The count rises before the throttle check, so suppressed occurrences still show up
            // in the next report that goes out.
            numExceptionsByHash[exceptionHash]++;


            if (exceptionTimesByHash.ContainsKey(exceptionHash))
            {

                uint lastReportedTime = exceptionTimesByHash[exceptionHash];
                // The arithmetic is unsigned, so if NowTime() were below the stored time, the
                // difference would wrap to a large value and the report would be sent.
                if (Utils.NowTime() - lastReportedTime < 120u)
                {
                    return false;
                }
            }

            // The timestamp is recorded only for reports that go out, so the window runs from the
            // last sent report and not from the last occurrence.
            exceptionTimesByHash[exceptionHash] = Utils.NowTime();


            JSONRequestBase j = ValidatedRequestBestHTTP("reportException");
            // The repeat prefix appears whenever the count is not 1, which means on every sent
            // report after the first. The mobile client version is attached as mcv.
            j.Variables["exception"] = (numExceptionsByHash[exceptionHash] != 1 ? "(Repeated x" + numExceptionsByHash[exceptionHash] + ")\n" : string.Empty) + exceptionText;
            j.Variables["mcv"] = string.Empty + GameSettings.MobileClientVersion;
            j.MakeBuiltRequest(response => ParseAndCallBack(response, callback), CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_reporting_error"), 2f);

            return true;
        }


        /// <summary>
        /// A null response is ignored. The error_code check and the failure_reason check run
        /// independently, so one response can raise both dialogs.
        /// </summary>
        public void GenericErrorCallback(Dictionary<string, object> deserializedResponse)
        {

            if (deserializedResponse != null)
            {
                if (deserializedResponse.ContainsKey("error_code"))
                {
                    // This dialog has no guard, so each response with this code opens another copy
                    // of it.
                    if (SafeRead.Int(deserializedResponse, "error_code") == (int)JSONRequestBase.ErrorType.ECD_INVALID_IDENTIFIERS)
                    {
                        DialogManager.Instance.ShowMessageBox(CrusadersGameDataSet.Instance.GetTextDefineByKey("game_refreshed_message"),
                        string.Empty, CrusadersGameDataSet.Instance.GetTextDefineByKey("ok_button"));
                    }
                }


                if (deserializedResponse.ContainsKey("failure_reason"))
                {
                    string reason = SafeRead.GetString(deserializedResponse, "failure_reason");
                    // Matches only this exact reason text. Any other failure_reason is ignored
                    // here.
                    if (reason == "Outdated instance id")
                    {
                        // Only one opened-elsewhere dialog is shown at a time. The field stays set
                        // until ReinitializeMobileSession clears it, so later failures with the
                        // same reason show nothing.
                        if (invalidInstanceMessage == null)
                        {
                            invalidInstanceMessage = DialogManager.Instance.ShowMessageBox("It appears you have opened the game somewhere else. Only your most recently opened game will save your progress.", string.Empty, string.Empty, null, 400, 200);
                        }

                    }
                }

            }
        }

        /// <summary>
        /// Clears the opened-elsewhere guard, so a later outdated-instance failure can show the
        /// dialog again, then asks UserData to reinitialize the session.
        /// </summary>
        private void ReinitializeMobileSession(bool success)
        {
            invalidInstanceMessage = null;
            CrusadersGame.User.UserData.Instance.ReinitializeSession();
        }
    }
}
