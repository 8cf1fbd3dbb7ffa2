/*
 * Draws one row of the sent-referrals list: the friend's email, the redeem code, a status column
 * and a progress column. Init stores the referral and the claim callback and fills the progress
 * bar and texts. ShowRequiredChildren then picks which status and progress widgets are attached,
 * and Layout places fixed-width columns across the given width. Both claim buttons pass the
 * referral to the callback, which in the dialog claims the referral's current reward index.
 */
using System;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GameUtils;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.Referrals {
    public class ReferralListItem : Drawable {
        /// <summary>
        /// Supplied by the owner in Init; claim presses are forwarded only when it is set.
        /// </summary>
        private Action<Referral> onRewardClaim;

        private Drawable background = new Drawable("FancyInnerContainerBox");

        private Drawable friendName = new Drawable();
        private Drawable code = new Drawable();
        private Drawable status = new Drawable();
        private DrawableButton statusClaimButton = new DrawableButton("Button_SimpleGreen", string.Empty);

        private ProgressBar progress = new ProgressBar("QuestBar_QuestProgressBorder", "QuestBar_QuestProgressBar");

        private DrawableButton completedClaimButton = new DrawableButton("Button_SimpleGreen", string.Empty);
        private Drawable completedClaimed = new Drawable();
        private Referral friend;

        /// <summary>
        /// Reused on each Layout to set the bar's inner size.
        /// </summary>
        private Rect progressBarRect = new Rect();

        /// <summary>
        /// Ordered from largest to smallest and handed to ScaleTextToFit, so a long email can drop
        /// to a smaller font.
        /// </summary>
        private string[] fonts = {
                UIConstants.TiamatFont.Tiamat16,
                UIConstants.TiamatFont.Tiamat15,
                UIConstants.TiamatFont.Tiamat14,
                UIConstants.TiamatFont.Tiamat13,
                UIConstants.TiamatFont.Tiamat12,
                UIConstants.TiamatFont.Tiamat11,
                UIConstants.TiamatFont.Tiamat10
            };

        public ReferralListItem() {
            this.progress.TextOffsetY = -1;

            this.statusClaimButton.OnClick = ClaimStatusButtonPressed;
            this.completedClaimButton.OnClick = ClaimCompleteButtonPressed;

            this.background.NineRect = Drawable.DefaultNineRect;

            this.code.Tint = Utils.CreateColor(211, 211, 211);

            this.addChild(this.background);
            this.addChild(this.friendName);
            this.addChild(this.code);
        }

        private void ClaimStatusButtonPressed() {
            // Only the redeem reward, index 0, can be claimed from the status column.
            if (friend.CanClaimCode(0) && this.onRewardClaim != null && this.friend != null) {
                this.onRewardClaim(this.friend);
            } else {
                Debug.LogWarning("How did you get here? HUH?!");
            }
        }

        private void ClaimCompleteButtonPressed() {
            // This button checks the current reward index, the same one the claim request will
            // use.
            if (friend.CanClaimCode(friend.CurrentRewardIndex) && this.onRewardClaim != null && this.friend != null) {
                this.onRewardClaim(this.friend);
            } else {
                Debug.LogWarning("How did you get here? HUH?!");
            }
        }

        public void Init(Referral friend, Action<Referral> onRewardClaim) {
            this.friend = friend;
            this.onRewardClaim = onRewardClaim;

            // Index 0 and index -1 both show stage 1; for a complete referral every progress query
            // returns 0, so the bar reads 0 / 0.
            int progressStage = Math.Max(friend.CurrentRewardIndex, 1);

            int max = friend.GetMaxProgress(progressStage);
            int current = friend.GetProgress(progressStage);
            // Progress beyond the requirement is shown as full: 5 of 3 becomes 3 / 3.
            current = Math.Min(current, max);
            this.progress.Init(0.2f, 0.6f, 0.5f);
            this.progress.UpdateBar(current, max);
            this.progress.OverrideText($"{current} / {max} " + friend.GetDisplayString(progressStage), "Verdana9");

            this.friendName.SetText(friend.Email, UIConstants.TiamatFont.Tiamat16, "left");
            this.code.SetText(friend.RedeemCode, "Verdana14", "left");
            // Text for the status column when no claim button is shown there.
            this.status.SetText(friend.CodeRedeemed ? "Claimed" : "Unused", "Verdana14", "left");
            this.statusClaimButton.SetButtonText("Claim", "Verdana14", "left");
            this.completedClaimButton.SetButtonText("Claim", "Verdana14", "left");
            this.completedClaimed.SetText("Claimed", "Verdana14", "left");

            ShowRequiredChildren();
        }

        private void ShowRequiredChildren() {
            // All optional widgets are detached first, so repeated Init calls never attach them
            // twice.
            this.statusClaimButton.RemoveFromParent();
            this.status.RemoveFromParent();
            this.progress.RemoveFromParent();
            this.completedClaimButton.RemoveFromParent();
            this.completedClaimed.RemoveFromParent();

            // This needs LocalRewardClaimed to hold index 0 whenever the code is redeemed, and to
            // hold CurrentRewardIndex for the checks further down.
            if (this.friend.CodeRedeemed && !this.friend.LocalRewardClaimed[0]) {
                addChild(this.statusClaimButton);
            } else {
                addChild(this.status);
            }

            // An unredeemed code leaves the progress column empty.
            if (!this.friend.CodeRedeemed) { return; }

            // With the code redeemed, a complete referral shows Claimed and an unclaimed redeem
            // reward shows the bar. A finished current stage shows the claim button until it is
            // claimed, then nothing; any other case shows the bar.
            if (this.friend.IsComplete) {
                addChild(this.completedClaimed);
            } else if (!this.friend.LocalRewardClaimed[0]) {
                addChild(this.progress);
            } else if (this.friend.GetProgress(friend.CurrentRewardIndex) >= this.friend.GetMaxProgress(friend.CurrentRewardIndex)) {
                if (!this.friend.LocalRewardClaimed[friend.CurrentRewardIndex]) {
                    addChild(this.completedClaimButton);
                }
            } else {
                addChild(this.progress);
            }
        }

        public void Layout(int width, int height) {
            this.background.X = 4;
            this.background.Y = 4;
            // The background is inset 4 px on each side.
            this.background.Width = width - 8;
            this.background.Height = height - 8;

            this.friendName.TextAreaWidth = 100;
            // The text is set again after the width change, then ScaleTextToFit steps through the
            // font list.
            this.friendName.SetText(this.friendName.GetText(), this.friendName.GetFont(), "left");
            this.friendName.ScaleTextToFit(35, this.fonts);

            this.code.TextAreaWidth = 200;

            this.status.TextAreaWidth = 70;

            int progressHeight = 23;
            // The fixed parts add up to 465 px (left margin 15, name 100, code 200, status 70, and
            // four 20 px gaps), so a 760 px row leaves a 295 px progress bar.
            int progressWidth = width - (int)(15 + this.friendName.TextAreaWidth + 20 + this.code.TextAreaWidth + 20 + this.status.TextAreaWidth + 20 + 20);
            this.progress.Layout(progressWidth, progressHeight);
            // The bar's fill area is inset 3 px, and is 100 px narrower and 7 px shorter than the
            // bar.
            progressBarRect.Set(3, 3, progressWidth - 100, progressHeight - 7);
            this.progress.SetProgressBarMaxSize(progressBarRect);

            this.completedClaimed.TextAreaWidth = progressWidth;
            this.completedClaimed.SetText(this.completedClaimed.GetText(), this.completedClaimed.GetFont(), "center");

            this.code.RecenterText();
            this.status.RecenterText();
            this.completedClaimButton.RecenterText();

            friendName.X = 15;
            // Each widget is centred vertically in the row height.
            friendName.Y = (height - friendName.TextHeight) / 2;

            this.code.X = this.friendName.X + this.friendName.TextAreaWidth + 20;
            this.code.Y = (height - this.code.TextHeight) / 2;

            this.status.X = this.code.X + this.code.TextAreaWidth + 20;
            this.status.Y = (height - this.status.TextHeight) / 2;

            // The status claim button is centred in the status column, taking the place of the
            // status text.
            this.statusClaimButton.X = this.status.X + (this.status.TextAreaWidth - this.statusClaimButton.Width) / 2;
            this.statusClaimButton.Y = (height - this.statusClaimButton.Height) / 2;

            this.progress.X = this.status.X + this.status.TextAreaWidth + 20;
            this.progress.Y = (height - progressHeight) / 2;

            // The claim button and the Claimed text sit in the progress column, which holds at
            // most one of them or the bar at a time.
            this.completedClaimButton.X = this.progress.X + (progressWidth - this.completedClaimButton.Width) / 2;
            this.completedClaimButton.Y = (height - this.completedClaimButton.Height) / 2;

            this.completedClaimed.X = this.status.X + this.status.TextAreaWidth + 20;
            this.completedClaimed.Y = (height - this.completedClaimed.TextHeight) / 2;
        }
    }
}
