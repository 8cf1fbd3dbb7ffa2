/*
 * Tracks the user's referral reward definitions and referral records from server data, and shows
 * one active reward as a top-bar notification that opens the referrals dialog when clicked.
 * ReadData and the server response parsers all pass their data to ReadActiveReferrals. It merges
 * reward definitions by ID and replaces the referral list outright. InitActive has to run before
 * any notification is shown or closed, because those paths reach the top bar through the
 * controller it stores. A per-frame Update, registered in the constructor, drops expired rewards
 * and closes their notification. Marketing promotions are linked to a reward through their
 * ReferralId.
 */
using CrusadersGame.Dialogs;
using CrusadersGame.Dialogs.Referrals;
using CrusadersGame.Dialogs.Tutorial;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.User;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityGameEngine.Core;
using UnityGameEngine.Utilities;
using Corale.Colore.Razer;
using UnityEngine;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityGameEngine.Dialogs;

namespace CrusadersGame.User
{
    public class UserReferralHandler : UserDataHandler
    {
        /// <summary>
        /// A single notification object is created on first use and re-initialized with whichever
        /// reward is being shown, so this handler puts at most one referral notification on screen.
        /// </summary>
        private TopNotification<ReferralRewardDef> notification;
        private CrusadersGameController controller;
        public List<Referral> Referrals = new List<Referral>();
        public List<ReferralRewardDef> RewardDefines = new List<ReferralRewardDef>();
        public UserReferralHandler(UserData parentUser)
        {
            this.parentUser = parentUser;
            // Registers Update with the frame manager at construction, so expiry checks run every
            // frame from then on, even before InitActive has set the controller.
            EnterFrameManager.Instance.Add(this, Update, false);
        }

        public override void ReadData(Dictionary<string, System.Object> data)
        {
            // When the key is missing, both lists are left as they were rather than cleared.
            if (data.ContainsKey("active_referrals"))
            {
                Dictionary<string, object> activeReferrals = SafeRead.DictStrObj(data, "active_referrals");
                ReadActiveReferrals(activeReferrals);
            }
        }

        public override void InitActive(CrusadersGameController controller)
        {
            this.controller = controller;
            // Needs at least one referral and one reward define. Only the first define gets a
            // notification: with three active defines, only RewardDefines[0] is shown.
            if (Referrals.Count == 0 || RewardDefines.Count == 0)
            {
                return;
            }

            ShowNotificationForReferralReward(RewardDefines.FirstOrDefault());
        }

        private void Update(float timeElapsed)
        {
            // Loops over a copy because RewardDefines is changed inside the loop, and removing
            // from a List while enumerating it throws.
            List<ReferralRewardDef> removals = RewardDefines.ToList();
            foreach (ReferralRewardDef reward in removals)
            {
                // The test is strictly below zero, so a reward with exactly zero time left stays
                // until a later frame.
                if (reward.GetTimeLeft() < 0)
                {
                    RewardDefines.Remove(reward);
                    HideNotificiationForReferralReward(reward);
                }
            }
        }

        private void ShowNotificationForReferralReward(ReferralRewardDef reward, bool force = false)
        {
            // The notification counts as visible when it has a ParentStack.
            bool notificationOnScreen = notification != null && notification.ParentStack != null;
            if (notificationOnScreen)
            {
                // Without force, a visible notification wins and the new reward is ignored. With
                // force, the visible one is closed first and the same object is reused for the new
                // reward.
                if (force)
                {
                    controller.GameScreen.UIController.TopBar.NotificationDisplay.CloseNotification(notification);
                }
                else
                {
                    return;
                }
            }
            else if (notification == null)
            {
                notification = new TopNotification<ReferralRewardDef>();
            }

            notification.Init(reward.Notification, reward);
            notification.OnClick = ShowReferralDialog;
            controller.GameScreen.UIController.TopBar.NotificationDisplay.AddNotification(notification);
        }

        private void HideNotificiationForReferralReward(ReferralRewardDef reward)
        {
            // Closes only when the shown notification belongs to the expiring reward, so an
            // unrelated reward expiring leaves it in place.
            if (notification != null && notification.Data.ID == reward.ID)
            {
                controller.GameScreen.UIController.TopBar.NotificationDisplay.CloseNotification(notification);
            }
        }

        public void ShowNotificationForPromo(MarketingPromotionDef def)
        {
            ShowNotificationForPromoInternal(def, false);
        }

        /// <summary>
        /// secondTry limits the refresh to a single server round trip before giving up.
        /// </summary>
        private void ShowNotificationForPromoInternal(MarketingPromotionDef def, bool secondTry)
        {
            if (!def.ReferralId.HasValue)
            {
                return;
            }

            ReferralRewardDef rewardDef = RewardDefines.FirstOrDefault(reward => reward.ID == def.ReferralId.Value);
            if (rewardDef == null)
            {
                // On a miss, the referral status is fetched and the lookup repeats once with
                // secondTry true. The error below is still logged on the first miss, before that
                // refresh returns.
                if (!secondTry)
                {
                    GetReferralStatus((List<Referral> referrals) =>
                    {
                        ShowNotificationForPromoInternal(def, true);
                    });
                }
                Debug.LogError("Can't find referral reward associated with marketing promotion" + (secondTry ? " on the second try!" : string.Empty));
                return;
            }

            ShowNotificationForReferralReward(rewardDef);
        }

        public void HideNotificationForPromo(MarketingPromotionDef def)
        {
            // A null ReferralId never equals the int ID, so nothing closes for promotions without
            // a referral. The notification is also closed only while the user has no referrals.
            if (notification != null && notification.Data.ID == def.ReferralId && def.ReferralId.HasValue && Referrals.Count == 0)
            {
                controller.GameScreen.UIController.TopBar.NotificationDisplay.CloseNotification(notification);
            }
        }

        /// <summary>
        /// Returns whether the server sent as many referral records as were held before the read,
        /// for example 2 held and 3 received gives false. It returns true when referral_data is
        /// absent. Defines whose ID is already held are skipped, so an existing define keeps its
        /// earlier data.
        /// </summary>
        private bool ReadActiveReferrals(Dictionary<string, object> activeReferrals)
        {
            bool matchingAmount = true;

            if (activeReferrals.ContainsKey("defines"))
            {
                List<Dictionary<string, object>> referralDefs = SafeRead.ListDictStrObj(activeReferrals, "defines");
                foreach (var referralDef in referralDefs)
                {
                    ReferralRewardDef rewardDef = new ReferralRewardDef();
                    rewardDef.ReadData(referralDef);
                    if (RewardDefines.Any(reward => reward.ID == rewardDef.ID))
                    {
                        continue;
                    }
                    RewardDefines.Add(rewardDef);
                }
            }

            if (activeReferrals.ContainsKey("referral_data"))
            {
                List<Dictionary<string, object>> activeReferralData = SafeRead.ListDictStrObj(activeReferrals, "referral_data");
                matchingAmount = activeReferralData.Count == Referrals.Count;
                // Referral records are replaced wholesale, not merged by ID.
                Referrals.Clear();
                foreach (Dictionary<string,object>referral in activeReferralData)
                {
                    Referral referralData = new Referral();
                    referralData.ReadData(referral);
                    Referrals.Add(referralData);
                }           
            }           
            return matchingAmount;
        }

        private MarketingPromotionDef GetCurrentMarketingPromo()
        {
            // Takes the first current promotion tied to a referral. The result is null when there
            // is none, and it is passed to the dialog as is.
            return parentUser.MarketingPromoHandler.CurrentMarketingPromotions
                                .FirstOrDefault(promo => promo.ReferralId.HasValue);
        }

        public void ShowReferralDialog(TopNotification<ReferralRewardDef> reward)
        {
            MarketingPromotionDef promo = GetCurrentMarketingPromo();
            GameDialogs.Instance.ShowReferralsDialog(reward.Data, promo);
        }
        #region Server Interface

        public void GetReferralStatus(Action<List<Referral>> onFriendsGotten)
        {
            ServerRequests.Instance.GetReferralStatus((Dictionary<string, System.Object> res) => { ParseReferralStatusResponse(res, onFriendsGotten); });
        }

        public void ParseReferralStatusResponse(Dictionary<string, System.Object> response, Action<List<Referral>> onFriendsGotten)
        {
            if (response.ContainsKey("referrals"))
            {
                ReadActiveReferrals(SafeRead.DictStrObj(response, "referrals"));
            }
            // The callback runs even without a referrals key, and then receives the list
            // unchanged.
            onFriendsGotten(Referrals);
        }

        public void SendReferral(int rewardId, string email, Action<bool> referralsUpdate, string name = "")
        {
            ServerRequests.Instance.SendReferral(rewardId, email, name, (Dictionary<string, System.Object> res) => { ParseSendReferralResponse(res, referralsUpdate); });
        }

        public void ParseSendReferralResponse(Dictionary<string, System.Object> response, Action<bool> referralsUpdate)
        {            
            // The bool passed on is ReadActiveReferrals' count comparison, not a success flag from
            // the server.
            referralsUpdate(ReadActiveReferrals(SafeRead.DictStrObj(response, "active_referrals")));
        }

        public void ClaimReferralRewards(int referralId, int index, Action<Dictionary<string, System.Object>> onRewardReturned)
        {
            ServerRequests.Instance.ClaimReferralRewards(referralId, index, (Dictionary<string, System.Object> res) => { ParseClaimReferralRewards(res, onRewardReturned); });
        }

        public void ParseClaimReferralRewards(Dictionary<string, System.Object> response, Action<Dictionary<string, System.Object>> onRewardReturned)
        {
            // The raw response is handed on; no local referral state is updated here.
            onRewardReturned.Invoke(response);
        }
        #endregion
    }

    
}
