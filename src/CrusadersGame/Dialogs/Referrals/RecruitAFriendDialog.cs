/*
 * Shows the recruit-a-friend dialog. It holds a recruit panel for sending email invites and a list
 * of the referrals this player sent. When the player was invited by someone, it also attaches an
 * invited-by panel below the main background. Show stores the reward and the optional promotion,
 * then FriendInfoLoaded rebuilds both lists from the referral handler and lays everything out.
 * Invite results and reward claims come back through handler callbacks that end in
 * FriendInfoLoaded or OnClaimComplete. Show must run before Update, invites or claims, because all
 * of them read rewardDef.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.Referrals {
    public class RecruitAFriendDialog : Dialog {
        Drawable background = new Drawable("BGStandard");
        GenericDialogBackground.FlairContainer flairs = new GenericDialogBackground.FlairContainer();

        /// <summary>
        /// The placeholder passed here must equal defaultTextfieldText, because both the panel and
        /// SendInviteCheck treat that exact text as no input.
        /// </summary>
        RecruitPanel recruitPanel = new RecruitPanel("friend@email.com");
        InvitedReferralsList invitedPanel = new InvitedReferralsList();
        InvitedByPanel invitedByPanel = new InvitedByPanel();

        DrawableButton closeButton = new DrawableButton("UI_CloseButton", string.Empty);

        private const string defaultTextfieldText = "friend@email.com";

        ReferralRewardDef rewardDef;
        MarketingPromotionDef marketingPromo;

        private const int LayoutWidth = 800;
        private const int LayoutHeight = 550;

        public RecruitAFriendDialog(Drawable parentClip) : base(parentClip) {
            background.NineRect = Drawable.DefaultNineRect;

            // Both ways the panel sends an invite, the Enter key and the Send button, end in
            // SendInviteCheck.
            recruitPanel.OnInvite = SendInviteCheck;
            invitedByPanel.RewardClaim = RewardClaim;

            this.closeButton.OnClick = this.Hide;

            flairs.Init();
            // Only the lower flairs stay; SetPositions in Layout places them against either the
            // invited-by panel or the background.
            flairs.TopLeft.RemoveFromParent();
            flairs.TopRight.RemoveFromParent();

            addChild(background);
            addChild(invitedPanel);
            addChild(flairs);
            addChild(recruitPanel);
            addChild(closeButton);

        }

        public void Show(ReferralRewardDef def, MarketingPromotionDef marketingPromo = null) {
            this.rewardDef = def;
            this.marketingPromo = marketingPromo;

            recruitPanel.Init(def, marketingPromo);
            // The callback refreshes the dialog whenever the handler reports status; the direct
            // call below fills it at once from the referrals the handler already holds.
            CrusadersGame.User.UserData.Instance.ReferralHandler.GetReferralStatus(FriendInfoLoaded);
            FriendInfoLoaded(CrusadersGame.User.UserData.Instance.ReferralHandler.Referrals);

            this.Layout(LayoutWidth, LayoutHeight);
            this.ShowDialog();
        }

        private void Hide() {
            recruitPanel.Deactivate();
            base.Hide(false);
        }

        public void Layout(int width, int height) {
            this.DialogWidth = width;
            // The invited-by panel sits below the background (Y is height minus 5, and it is 80
            // tall), so the dialog grows by 95 only while that panel is attached.
            this.DialogHeight = height + (invitedByPanel.HasParent ? 95 : 0);

            background.Width = width;
            background.Height = height;

            closeButton.X = width - closeButton.Width - 3;
            closeButton.Y = 3;

            recruitPanel.Layout();
            // The recruit panel is centred by its background width, and the invited list below
            // reuses its X and width.
            LayoutUtils.CenterHorizontally(recruitPanel, 0, width, recruitPanel.GetWidth());
            recruitPanel.Y = 15;

            invitedPanel.X = recruitPanel.X;
            invitedPanel.Y = recruitPanel.Y + recruitPanel.GetHeight() + 4;
            // The list fills the space left, down to 15 px above the bottom of the background.
            invitedPanel.Layout(recruitPanel.GetWidth(), height - (int)invitedPanel.Y - 15);

            invitedByPanel.X = 0;
            invitedByPanel.Y = height - 5;
            invitedByPanel.Layout(width, 80, 15);
            if (invitedByPanel.HasParent) {
                flairs.Y = invitedByPanel.Y;
                flairs.SetPositions(invitedByPanel);
            } else {
                flairs.Y = background.Y;
                flairs.SetPositions(background);
            }
        }

        public override void Update(float timeElapsed) {
            // This is checked every frame: once the promotion is absent or its time is up, the
            // email field is kept deactivated.
            if (IsRecruitmentOver()) {
                recruitPanel.Deactivate();
            }

            if (IsOfferOver())
                this.Hide();

            recruitPanel.Update(timeElapsed);
        }

        private void InviteFriend(string email) {
            CrusadersGame.User.UserData.Instance.ReferralHandler.SendReferral(rewardDef.ID, email, AddFriend);
        }

        /// <summary>
        /// The handler passes true when no referral was created; the list is refreshed either way.
        /// </summary>
        private void AddFriend(bool noOneAdded) {
            if (noOneAdded) {
                GameDialogs.Instance.ShowPrettyMessageBox("Could not invite friend. Their email may have already been used.",
                        "Aww", "Shucks", null, null, true);
            }
            FriendInfoLoaded(CrusadersGame.User.UserData.Instance.ReferralHandler.Referrals);
        }

        private void FriendInfoLoaded(List<Referral> referrals) {
            // The invited-by entry is looked up in the handler's own list, not in the referrals
            // argument, while the invited list below is built from the argument.
            Referral me = CrusadersGame.User.UserData.Instance.ReferralHandler.Referrals.FirstOrDefault(friend => friend.IsMe);

            // The panel is detached first so a refresh never adds it twice; it is put back at
            // child index 0.
            invitedByPanel.RemoveFromParent();
            if (me != null) {
                invitedByPanel.Init(me, rewardDef);
                addChildAt(invitedByPanel, 0);
            }

            List<Referral> invited = referrals.Where(referral => !referral.IsMe).ToList();

            invitedPanel.Init(invited, RewardClaim);

            // For example, MaxReferrals 5 with 2 sent invites shows 3 left.
            recruitPanel.SetReferralsLeft(rewardDef.MaxReferrals - invited.Count);

            Layout(LayoutWidth, LayoutHeight);
        }

        private bool IsRecruitmentOver() {
            return marketingPromo == null || marketingPromo.GetTimeUntilEnd() <= 0;
        }

        private bool IsOfferOver() {
            return rewardDef.GetTimeLeft() < 0;
        }

        private void RewardClaim(Referral referral) {
            // The claim always targets the referral's CurrentRewardIndex, whichever button in the
            // row raised it.
            CrusadersGame.User.UserData.Instance.ReferralHandler.ClaimReferralRewards(referral.Id, referral.CurrentRewardIndex, OnClaimComplete);
        }

        private void OnClaimComplete(Dictionary<string, object> loot) {
            ActiveCampaignData acd = CrusadersGame.User.UserData.Instance.ActiveCampaignData;
            List<UserLootHandler.ChestLootDetails> cldList = new List<UserLootHandler.ChestLootDetails>();
            // Each entry in loot_details becomes a chest whose AddChestID is its own chest type;
            // without that key the chest dialog opens with an empty list.
            if (loot.ContainsKey("loot_details")) {
                List<Dictionary<string, object>> detailsList = SafeRead.ListDictStrObj(loot, "loot_details");
                cldList.AddRange(detailsList.Select(lootDict => {
                    var cld = new UserLootHandler.ChestLootDetails(acd, lootDict);
                    cld.AddChestID = cld.ChestTypeDefID;
                    return cld;
                }));
            }

            GameDialogs.Instance.ShowOpenChestDialog(CrusadersGame.User.UserData.Instance.ActiveCampaignData.GameController,
                    cldList);

            this.Hide();
        }

        private void SendInviteCheck(string email) {
            // The cap counts only referrals this player sent, the same count that drives the
            // recruits-left label.
            if (rewardDef.MaxReferrals <= CrusadersGame.User.UserData.Instance.ReferralHandler.Referrals.Count(refer => !refer.IsMe)) {
                GameDialogs.Instance.ShowPrettyMessageBox("You have reached the max amount of people you can recruit.", "ok", "close",
                        null, null, true);
                return;
            }

            // Invalid emails and the untouched placeholder are dropped without any message.
            if (Utils.IsValidEmail(email) && !email.Equals(defaultTextfieldText)) {
                this.InviteFriend(email);
            }
        }
    }
}
