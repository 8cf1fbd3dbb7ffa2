/*
 * Reads a referral reward campaign: an expiry turned into an absolute UTC end time, reward tiers
 * built from three parallel lists, an optional notification and a referral cap taken from
 * properties. Each tier pairs the requirement dictionaries, reward dictionaries and description
 * found at the same index. GetTimeLeft measures the seconds from now to the stored end time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
    public class ReferralRewardDef : DataDef
    {
        /// <summary>
        /// One reward tier. Requirements and Rewards are lazy LINQ projections over the raw lists,
        /// so each element is cast to a dictionary only when enumerated, and a non-dictionary
        /// element throws InvalidCastException at that point.
        /// </summary>
        public struct Reward
        {
            public IEnumerable<Dictionary<string, object>> Requirements;
            public IEnumerable<Dictionary<string, object>> Rewards;
            public string Description;

            public Reward(IEnumerable<Dictionary<string, object>> requirements, IEnumerable<Dictionary<string, object>> rewards, string description) 
            {
                this.Requirements = requirements;
                this.Rewards = rewards;
                this.Description = description;
            }
        }
        public List<Reward> Rewards = new List<Reward>();
        public StackDisplayNotificationDef Notification;
        public DateTime EndTime;
        public Dictionary<string, object> Properties;
        public int MaxReferrals;

        public ReferralRewardDef() : base(null) { }
        public override void ReadData(Dictionary<string, object> data)
        {
            // Cleared first so that rereading replaces the tiers instead of appending to them.
            this.Rewards.Clear();
            if (data.ContainsKey("id"))
                this.ID = SafeRead.Int(data, "id");
            // The expiry is relative to read time; e.g. a value of 3600 puts EndTime one hour
            // after the current UTC time.
            if (data.ContainsKey("expiry_in_seconds"))
                this.EndTime = System.DateTime.UtcNow + new System.TimeSpan(0, 0, 0, SafeRead.Int(data, "expiry_in_seconds"));
            if (data.ContainsKey("reward_requirements") && data.ContainsKey("reward_descriptions") && data.ContainsKey("rewards"))
            {
                List<List<object>> rewardRequirements = SafeRead.ListListObj(data, "reward_requirements");
                List<string> rewardDescriptions = SafeRead.ListString(data, "reward_descriptions", null, true);
                List<List<object>> rewards = SafeRead.ListListObj(data, "rewards");

                // All three lists must have the same length. On a mismatch the method logs and
                // returns, leaving Rewards empty and skipping the notification and properties
                // reads below.
                if (rewardRequirements.Count != rewardDescriptions.Count || rewardDescriptions.Count != rewards.Count)
                {
                    Debug.LogError("Referral reward not set up properly.");
                    return;
                }

                for (int i = 0; i < rewardRequirements.Count; i++)
                {
                    var requirement = rewardRequirements[i];
                    IEnumerable<Dictionary<string, object>> requirementDicts = requirement.Select(condition => (Dictionary<string, object>)condition);
                    var reward = rewards[i];
                    IEnumerable<Dictionary<string, object>> rewardDicts = reward.Select(item => (Dictionary<string, object>)item);
                    string description = rewardDescriptions[i];
                    var Reward = new Reward(requirementDicts, rewardDicts, description);
                    this.Rewards.Add(Reward);
                }
            }
            if (data.ContainsKey("notification_data"))
            {
                // Constructed as an Event notification, then filled from notification_data by its
                // own ReadData.
                this.Notification = new StackDisplayNotificationDef(StackDisplayNotificationDef.StackDisplayNotificationType.Event, -1, -1, string.Empty, 0, true);
                this.Notification.ReadData(SafeRead.DictStrObj(data, "notification_data"));
            }
            if (data.ContainsKey("properties"))
            {
                var properties = SafeRead.DictStrObj(data, "properties");
                if (properties.ContainsKey("max_referrals"))
                    this.MaxReferrals = SafeRead.Int(properties, "max_referrals");
            }
        }
        /// <summary>
        /// Not clamped: once EndTime has passed, this returns a negative number of seconds.
        /// </summary>
        public double GetTimeLeft() { return (this.EndTime - System.DateTime.UtcNow).TotalSeconds; }
    }
}
