/*
 * Tracks which external achievements the player has been credited with. ReadData loads the IDs
 * credited in earlier sessions into a lookup. Setup then groups every achievement definition not
 * in that lookup by its internal stat name, and subscribes to stat changes on the active campaign.
 * ResetActive removes that subscription. RemoveAchievement drops one definition from its group.
 * AddSaveData sends any queued credited IDs under "external_achievements" and empties the queue.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.User
{
    public class UserExternalAchievementHandler : UserDataHandler
    {
        private UserData user;

        /// <summary>
        /// Static lookup with a single entry, pairing the internal stat name "MonsterKills" with
        /// the key "monsters-killed".
        /// </summary>
        private static Dictionary<string, string> IsFeaturedStat =
            new Dictionary<string, string>() {{"MonsterKills", "monsters-killed"}};

        /// <summary>
        /// IDs waiting to be saved; AddSaveData copies them into the save dictionary and then
        /// clears this list.
        /// </summary>
        private List<int> creditedAchievements = new List<int>();
        /// <summary>
        /// Acts as a set of achievement IDs already credited; only the keys are checked, and every
        /// stored value is true.
        /// </summary>
        private Dictionary<int, bool> previouslyCredited = new Dictionary<int, bool>();
        /// <summary>
        /// Uncredited definitions grouped by InternalStatName; a stat name has an entry only while
        /// at least one definition remains in its list.
        /// </summary>
        private Dictionary<string, List<ExternalAchievementDef>> remainingAchievements = new Dictionary<string, List<ExternalAchievementDef>>();
        private UserLogin.XboxUser xboxUser;
        private bool hasChanges;

        public UserExternalAchievementHandler(UserData parentUser) : base(parentUser)
        {
        }

        public override void ReadData(Dictionary<string, object> data)
        {
            if (data.ContainsKey("external_achievements"))
            {
                // A repeated ID just overwrites the same key, so duplicates collapse into one
                // entry.
                var achievements = data.ListInt("external_achievements", null, true);
                foreach (var achievementID in achievements)
                {
                    this.previouslyCredited[achievementID] = true;
                }
            }
        }

        private void StatChangedEvent(ActiveCampaignData e, string statName)
        {
            var statChanged = parentUser.StatHandler.GetStatValue(statName);
        }

        public override void AddSaveData(Dictionary<string, object> allData, bool includeAllData)
        {
            {
                // Send the accumulated achievements to the server, then clear the local list.
                if (this.creditedAchievements.Count > 0)
                {
                    // The save data gets a copy because the list is cleared right after; handing
                    // over the field itself would empty the data being sent.
                    var achievementsCopy = new List<int>();
                    achievementsCopy.AddRange(this.creditedAchievements);
                    allData["external_achievements"] = achievementsCopy;
                    this.creditedAchievements.Clear();
                }
            }
        }

        public void RemoveAchievement(int id)
        {
            var achievement = CrusadersGameDataSet.Instance.GetExternalAchievementByID(id);
            // Unknown IDs, and stats that have no remaining group, are ignored.
            if (achievement != null && this.remainingAchievements.ContainsKey(achievement.InternalStatName))
            {
                var stat = this.remainingAchievements[achievement.InternalStatName];
                stat.Remove(achievement);
                // When the last definition for a stat is removed, the stat's key is deleted, so a
                // lookup by that stat finds nothing rather than an empty list.
                if (stat.Count == 0)
                {
                    this.remainingAchievements.Remove(achievement.InternalStatName);
                }
            }
        }
        
        public override void Setup()
        {
            var achievementDefs = CrusadersGameDataSet.Instance.ExternalAchievementDefines;
            foreach (var achievementDef in achievementDefs)
            {
                // Achievements credited in earlier sessions are skipped, so ReadData must run
                // before Setup for them to be left out.
                if (!previouslyCredited.ContainsKey(achievementDef.ID))
                {
                    if (!remainingAchievements.ContainsKey(achievementDef.InternalStatName))
                    {
                        remainingAchievements[achievementDef.InternalStatName] =
                            new List<ExternalAchievementDef>();
                    }

                    remainingAchievements[achievementDef.InternalStatName].Add(achievementDef);
                }
            }

            // Paired with the unsubscribe in ResetActive; calling Setup twice without it would
            // attach a second handler and add each definition again.
            this.parentUser.ActiveCampaignData.EventDispatcher.StatChanged += this.StatChangedEvent;
        }

        public override void ResetActive(CrusadersGameController controller)
        {
            this.parentUser.ActiveCampaignData.EventDispatcher.StatChanged -= this.StatChangedEvent;
        }
    }
}
