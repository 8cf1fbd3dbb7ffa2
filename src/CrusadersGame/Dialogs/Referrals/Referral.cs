/*
 * Holds one referral record parsed from server data: who sent or received the invite, the redeem
 * code, whether it was redeemed, which rewards were claimed and the progress on each reward.
 * ReadData copies only the keys present, so a partial update keeps earlier values. CanClaimCode,
 * GetProgress and GetMaxProgress answer per reward index, where index 0 is the reward for
 * redeeming the code. A CurrentRewardIndex of -1 marks the referral complete, and from then on
 * every progress query returns zero or empty text.
 */
using System.Collections.Generic;
using System.Linq;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.Referrals {
    public class Referral {
        /// <summary>
        /// Set from created_by_me inverted: true marks the record in which someone else invited
        /// this player, which the dialog shows in its invited-by panel.
        /// </summary>
        public bool IsMe;

        public string WhoInvitedYou = string.Empty;
        public string Email = string.Empty;
        /// <summary>
        /// Placeholder defaults, kept when the data has no matching key.
        /// </summary>
        public string Name = "Frank";
        public string RedeemCode = "IDLE-CHAM-PION-SNOW";

        public bool IsComplete {
            get {
                return this.CurrentRewardIndex == -1;
            }
        }

        public int Id;

        /// <summary>
        /// One entry per reward index, each holding the condition dictionaries of that reward.
        /// </summary>
        List<RewardProgress> rewardProgresses = new List<RewardProgress>();

        public int ReferralRewardID = 1;

        public List<bool> LocalRewardClaimed = new List<bool>();

        public int CurrentRewardIndex;

        public bool CodeRedeemed;

        public Referral() { }

        public void ReadData(Dictionary<string, object> data) {
            if (data.ContainsKey("id")) {
                this.Id = SafeRead.Int(data, "id");
            }

            if (data.ContainsKey("created_by_me")) {
                this.IsMe = !SafeRead.Bool(data, "created_by_me");
            }

            // created_by_me is read before this line, so the sender is stored only on the record
            // that names this player as the invitee.
            if (data.ContainsKey("sent_from") && this.IsMe) {
                this.WhoInvitedYou = SafeRead.GetString(data, "sent_from");
            }
            if (data.ContainsKey("sent_to")) {
                this.Email = SafeRead.GetString(data, "sent_to");
            }

            if (data.ContainsKey("code")) {
                this.RedeemCode = SafeRead.GetString(data, "code");
            }

            if (data.ContainsKey("code_redeemed")) {
                // Any non-zero integer counts as redeemed.
                this.CodeRedeemed = !(SafeRead.Int(data, "code_redeemed") == 0);
            }

            if (data.ContainsKey("referral_reward_id")) {
                this.ReferralRewardID = SafeRead.Int(data, "referral_reward_id");
            }

            if (data.ContainsKey("reward_status")) {
                // One flag per reward index, with non-zero meaning claimed; CanClaimCode and the
                // list row index into it directly.
                this.LocalRewardClaimed = SafeRead.ListInt(data, "reward_status", null, true).Select(i => i != 0).ToList();
            }

            if (data.ContainsKey("current_reward_index")) {
                this.CurrentRewardIndex = SafeRead.Int(data, "current_reward_index");
            }
            if (data.ContainsKey("reward_progress")) {
                // Cleared before refilling, so a new read replaces the old progress instead of
                // appending to it.
                this.rewardProgresses.Clear();
                List<List<object>> progress = SafeRead.ListListObj(data, "reward_progress");
                foreach (List<object> pro in progress) {
                    RewardProgress rp = new RewardProgress(pro);
                    this.rewardProgresses.Add(rp);
                }
            }
        }

        public bool CanClaimCode(int index) {
            // The redeem reward needs only a redeemed code; no claimed flag or progress is checked
            // for index 0.
            if (index == 0 && this.CodeRedeemed) {
                return true;
            }

            // Any later reward needs a redeemed code, an incomplete referral, an index inside both
            // lists, an unclaimed flag, and progress at or above the requirement.
            if (!(this.CodeRedeemed && !IsComplete && index < this.LocalRewardClaimed.Count
                && index < rewardProgresses.Count && !LocalRewardClaimed[index]
                && this.GetProgress(index) >= this.GetMaxProgress(index))) {
                return false;
            }

            // Rewards are claimed in order. With claimed flags [true, false] and progress 3 of 3
            // at index 1, index 1 passes; with [false, false], this loop rejects it.
            for (int i = 0; i < index; i++) {
                if (!this.LocalRewardClaimed[i]) {
                    return false;
                }
            }

            return true;
        }

        public int GetMaxProgress(int index) {
            if (!IsComplete && index < this.rewardProgresses.Count) {
                return this.rewardProgresses[index].GetRequiredProgress();
            }

            return 0;
        }

        public int GetProgress(int index) {
            if (this.IsComplete) {
                return 0;
            }

            if (index < this.rewardProgresses.Count) {
                return this.rewardProgresses[index].GetCurrentProgress();
            }

            return 0;
        }

        public string GetDisplayString(int index) {
            if (!IsComplete && index < this.rewardProgresses.Count) {
                return rewardProgresses[index].GetDisplayString();
            }

            return string.Empty;
        }

        private struct RewardProgress {
            private List<Dictionary<string, object>> Conditions;

            public RewardProgress(List<object> conditions) {
                // Each element must be a dictionary; any other type throws InvalidCastException
                // here.
                this.Conditions = conditions.Select(condition => (Dictionary<string, object>)condition).ToList();
            }

            public string GetDisplayString() {
                // These getters read only the first condition of a reward; an empty list gives
                // empty text or zero.
                if (this.Conditions.Count > 0) {
                    return SafeRead.GetString(this.Conditions[0], "display");
                }

                return string.Empty;
            }

            public int GetRequiredProgress() {
                if (this.Conditions.Count > 0) {
                    return SafeRead.Int(this.Conditions[0], "req");
                }

                return 0;
            }

            public int GetCurrentProgress() {
                if (this.Conditions.Count > 0) {
                    return SafeRead.Int(this.Conditions[0], "progress");
                }

                return 0;
            }
        }
    }
}
