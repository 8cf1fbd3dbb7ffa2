/*
 * Tracks achievement progress by mirroring stat values per achievement ID and unlocking any
 * achievement whose value meets its defined comparison. ReadData builds the stat-to-achievement
 * index and clears per-user state; InitActive then seeds every value from the stat handler, runs
 * an initial unlock pass and subscribes to stat changes. Each later stat change refreshes the
 * values of the achievements tied to that stat and re-checks those still locked. An unlock fires
 * the dispatcher's achievement event and applies the achievement's effect, which is kept until
 * ResetActive unapplies it and unsubscribes.
 */
namespace CrusadersGame.User
{
    using System.Collections.Generic;
    using Effects;
    using GameScreen;
    using Defs;
    using UnityEngine;

    public class UserAchievementHandler : UserDataHandler
    {
        /// <summary>
        /// Latest stat value per achievement ID; achievements that share one stat each hold their
        /// own copy, refreshed together in StatChanged.
        /// </summary>
        protected Dictionary<int, double> userValues = new Dictionary<int, double>();
        /// <summary>
        /// Stat name to the IDs of every achievement driven by that stat; it is built only on the
        /// first ReadData, because it depends on the definitions alone.
        /// </summary>
        protected Dictionary<string, List<int>> achievementsByStat;

        protected HashSet<int> unlockedAchievements = new HashSet<int>();

        /// <summary>
        /// Effects granted by unlocks, held so ResetActive can unapply each one.
        /// </summary>
        private HashSet<Effect> activeEffects = new HashSet<Effect>();
        private CrusadersGameController controller;

        public UserAchievementHandler(UserData userData)
            : base(userData)
        {
        }

        public HashSet<int> UnlockedAchievements
        {
            get
            {
                return this.unlockedAchievements;
            }
        }

        public int NumUnlockedAchievements
        {
            get
            {
                return this.unlockedAchievements.Count;
            }
        }

        public override void ReadData(Dictionary<string, object> data)
        {
            if (this.achievementsByStat == null)
            {
                this.achievementsByStat = new Dictionary<string, List<int>>();
                // Groups definitions by stat name, so two achievements on the same stat end up in
                // one list.
                foreach (AchievementDef def in CrusadersGameDataSet.Instance.AchievementDefines.Values)
                {
                    if (!this.achievementsByStat.ContainsKey(def.AchievementStatName))
                    {
                        this.achievementsByStat.Add(def.AchievementStatName, new List<int>());
                    }

                    this.achievementsByStat[def.AchievementStatName].Add(def.ID);
                }
            }

            this.userValues.Clear();
            this.unlockedAchievements.Clear();
        }

        /// <summary>
        /// Seeds values and unlocks achievements already met by the current stats, which fires
        /// unlock events and applies effects before stat changes are subscribed.
        /// </summary>
        public override void InitActive(CrusadersGameController controller)
        {
            this.controller = controller;
            this.userValues.Clear();
            this.unlockedAchievements.Clear();

            List<AchievementDef> metaDefs = new List<AchievementDef>();
            foreach (AchievementDef achievementDef in CrusadersGameDataSet.Instance.AchievementDefines.Values)
            {
                if (achievementDef.AchievementStatName != "AchievementsUnlocked")
                {
                    this.userValues.Add(achievementDef.ID, this.parentUser.StatHandler.GetStatValue(achievementDef.AchievementStatName));
                    this.CheckAchievementUnlocked(achievementDef);
                }
                else
                {
                    metaDefs.Add(achievementDef);
                }
            }

            // Meta achievements have to be last in the list, because they should be checked last
            foreach (AchievementDef achievementDef in metaDefs)
            {
                this.userValues.Add(achievementDef.ID, this.parentUser.StatHandler.GetStatValue(achievementDef.AchievementStatName));
                this.CheckAchievementUnlocked(achievementDef);
            }

            // ResetActive removes this same handler, so each InitActive should be paired with one
            // ResetActive.
            this.parentUser.ActiveCampaignData.EventDispatcher.StatChanged += this.StatChanged;
        }

        public override void ResetActive(CrusadersGameController controller)
        {
            foreach (Effect effect in this.activeEffects)
            {
                effect.UnApply();
            }

            this.activeEffects.Clear();
            // The unlocked set and values are left as they are here; InitActive clears them again.
            this.parentUser.ActiveCampaignData.EventDispatcher.StatChanged -= this.StatChanged;
        }

        /// <summary>
        /// Depends on achievementsByStat having been built by ReadData. Stats that no achievement
        /// tracks are ignored, and values of unlocked achievements are still updated so
        /// GetUserAchievementValue reports the current stat.
        /// </summary>
        protected void StatChanged(ActiveCampaignData campaignData, string statName)
        {
            if (this.achievementsByStat.ContainsKey(statName))
            {
                double statValue = this.parentUser.StatHandler.GetStatValue(statName);
                foreach (int id in this.achievementsByStat[statName])
                {
                    this.userValues[id] = statValue;

                    if (!this.unlockedAchievements.Contains(id))
                    {
                        AchievementDef def = CrusadersGameDataSet.Instance.GetAchievementDefByID(id);
                        this.CheckAchievementUnlocked(def);
                    }
                }
            }
        }

        public double GetUserAchievementValue(int id)
        {
            // IDs with no recorded value, such as before InitActive, read as 0.
            return this.userValues.ContainsKey(id) ? this.userValues[id] : 0;
        }

        /// <summary>
        /// Example: with GreaterThanOrEqual and a required value of 100, a stored value of 99 stays
        /// locked and 100 unlocks.
        /// </summary>
        protected void CheckAchievementUnlocked(AchievementDef def)
        {
            if (!this.userValues.ContainsKey(def.ID))
            {
                return;
            }

            if (this.unlockedAchievements.Contains(def.ID))
            {
                return;
            }

            bool unlocked = false;
            double userValue = this.userValues[def.ID];
            switch (def.Comparison)
            {
                case AchievementDef.AchievementComparison.LessThan:
                    unlocked = userValue < def.RequiredAchievementValue;
                    break;
                case AchievementDef.AchievementComparison.LessThanOrEqual:
                    unlocked = userValue <= def.RequiredAchievementValue;
                    break;
                case AchievementDef.AchievementComparison.Equal:
                    unlocked = userValue == def.RequiredAchievementValue;
                    break;
                case AchievementDef.AchievementComparison.GreaterThan:
                    unlocked = userValue > def.RequiredAchievementValue;
                    break;
                case AchievementDef.AchievementComparison.GreaterThanOrEqual:
                    unlocked = userValue >= def.RequiredAchievementValue;
                    break;
                // A comparison outside these cases never unlocks.
                default:
                    break;
            }

            if (unlocked)
            {
                // Once recorded, an ID is not checked again until ReadData or InitActive clears
                // the set, even if the stat later falls back.
                this.unlockedAchievements.Add(def.ID);
                this.parentUser.ActiveCampaignData.EventDispatcher.FireAchievementUnlocked(def);
                Effect newEffect = new Effect(
                    this.controller, def, def.EffectDef, this.parentUser.ActiveCampaignData);
                newEffect.Name = def.Name;
                newEffect.CheckRequirementsAndApply();
                this.activeEffects.Add(newEffect);
            }
        }

        public bool IsAchievementUnlocked(int id)
        {
            return this.unlockedAchievements.Contains(id);
        }

        public static void ReportSocialAchievement(string key)
        {
            // Progress 100.0 reports the achievement as fully complete; the success flag passed to
            // the callback is ignored.
            Social.ReportProgress(key, 100.0, (bool success) => { });
        }

        public static void ReportSocialLeaderboard(string key, long amount)
        {
            // The score is reported to the leaderboard named by key, and the outcome is ignored.
            Social.ReportScore(amount, key, (bool success) => { });
        }
    }
}
