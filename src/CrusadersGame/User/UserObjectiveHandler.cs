/*
 * Tracks which adventure the player is on and applies that adventure's rules and bonuses during
 * active play. ReadData takes the server's adventure id, growth constants and completion flags.
 * SelectAdventure sends a new choice to the server, and SelectObjectiveCallback feeds the reply
 * back through a user reload or ReadData. InitActive and ResetActive bracket a play session:
 * InitActive creates the game-rules DPS effect and the reset-currency effects, subscribes to
 * escort-death stat changes and, for timed adventures, starts a per-frame timer, and ResetActive
 * undoes these. GetCampaignDetails fetches campaign data and returns per-user copies of the
 * campaign definitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Utilities;

namespace CrusadersGame.User
{
    public class UserObjectiveHandler : UserDataHandler
    {
        #region Constructors, Destructor

        public UserObjectiveHandler(UserData parentUser) : base(parentUser)
        {
            
        }

        #endregion

        #region Properties

        /// <summary>
        /// Per-objective record read from the server. CountCompletedObjectives and InitActive treat
        /// Complete == 1 as finished. The dictionary constructor does not read ShouldShow, so it
        /// stays true, and the empty constructor leaves ID at -1.
        /// </summary>
        public class ObjectiveStatusData
        {
            public int ID = -1;
            public int Complete = 0;
            public bool ShouldShow = true;
            public bool CanStart = false;
            public int Status = 0;
            public ObjectiveStatusData(){}
            public ObjectiveStatusData(Dictionary<string, object> data)
            {
                ID = SafeRead.Int(data, "id");
                Complete = SafeRead.Int(data, "complete");
                CanStart = SafeRead.Bool(data, "can_start");
                Status = SafeRead.Int(data, "objective_status");
            }
        }

        /// <summary>
        /// Within this class, both completion flags are only ever written together and to the same
        /// value.
        /// </summary>
        public bool objectiveCompletedLocal = false;
        public bool ObjectiveCompletedLocal
        {
            get { return objectiveCompletedLocal; }
            set { objectiveCompletedLocal = value; }
        }

        public bool objectiveCompleted = false;
        public bool ObjectiveCompleted
        {
            get { return objectiveCompleted; }
            set { objectiveCompleted = value; }
        }

        /// <summary>
        /// ReadData replaces this with a new empty list on every call; it stays null until the
        /// first ReadData or a set through AdventureStatus.
        /// </summary>
        private List<ObjectiveStatusData> adventureStatus;
        public List<ObjectiveStatusData> AdventureStatus
        {
            get { return adventureStatus; }
            set { adventureStatus = value; }
        }
        public AdventureDef CurrentAdventure = null;

        /// <summary>
        /// Always 1, so level costs are not scaled here.
        /// </summary>
        public double CampaignCrusaderLevelCostMultiplier
        {
            get { return 1; }
        }
        public double CampaignCrusaderUpgradeCostMultiplier = 1;

        public Dictionary<string, object> AdventureSpecificData = new Dictionary<string, object>();        

        /// <summary>
        /// Linear search that returns the first entry with a matching ID, or null if none matches.
        /// adventureStatus must not be null, because iterating a null list throws.
        /// </summary>
        public ObjectiveStatusData GetObjectiveStatusByID(int id)
        {
            foreach (ObjectiveStatusData objectStatus in adventureStatus)
            {
                if (objectStatus.ID == id)
                {
                    return objectStatus;
                }
            }
            return null;
        }

        private Effect resetCurrencyGoldEffect;
        private Effect resetCurrencyDPSEffect;
        private Effect crusaderDPSEffect;
        /// <summary>
        /// The adventure whose escort-death listener InitActive registered. ResetActive checks this
        /// adventure's conditions rather than CurrentAdventure's, so it unsubscribes exactly what
        /// was subscribed even if CurrentAdventure changed in between.
        /// </summary>
        private AdventureDef lastObjectForEventListeners;
        /// <summary>
        /// Null when no adventure is selected; ApplyEffects then creates no reset-currency effects.
        /// </summary>
        public ResetCurrencyDef ResetCurrency
        {
            get
            {
                return CurrentAdventure != null ? CurrentAdventure.CampaignDef.ResetCurrency : null;
            }
        }
        
        private CrusadersGameController controller = null;

        /// <summary>
        /// Defaults for the reset-currency formula; ReadData overwrites all three whenever the
        /// server sends adventure_data.
        /// </summary>
        private float GoldGrowthRate = 2;
        private float CurrencyGrowthRate = 1.25f;
        private float FirstCurrency = 1024 * 160;

        private float ResetCurrencyMultDPS = 1;
        private float ResetCurrencyMultGold = 1;

        /// <summary>
        /// The exponent is the log, base GoldGrowthRate, of GoldGained / FirstCurrency, so each
        /// GoldGrowthRate-fold rise in gold multiplies the reward by CurrencyGrowthRate. With the
        /// defaults (2, 1.25, 163840) and 2621440 gold, which is 16 times FirstCurrency, the
        /// exponent is 4 and 1.25^4 = 2.44, which floors to 2. Gold below FirstCurrency gives a
        /// negative exponent and a result of 0, and so does zero gold.
        /// </summary>
        public double ResetCurrencyEarnedThisReset()
        {
            return Math.Floor(Math.Pow(CurrencyGrowthRate, (Math.Log(parentUser.StatHandler.GoldGained, GoldGrowthRate) - Math.Log(FirstCurrency, GoldGrowthRate))));
        }

        #endregion

        /// <summary>
        /// Effects created by ApplyEffects, kept so UnApplyEffects can remove exactly those and
        /// then empty the list.
        /// </summary>
        private List<Effect> resetCurrencyEffects = new List<Effect>();
        /// <summary>
        /// Rebuilds adventure state from a server reply. CurrentAdventure stays null when
        /// current_adventure_id is missing and also when the data set does not know the id.
        /// </summary>
        public override void ReadData(Dictionary<string, object> details)
        {
            adventureStatus = new List<ObjectiveStatusData>();
            CurrentAdventure = null;
            int adventureDefId = -1;
            if (details.ContainsKey("current_adventure_id"))
            {
                adventureDefId = SafeRead.Int(details, "current_adventure_id");
            }
            if(adventureDefId!=-1)
            {
                CurrentAdventure = CrusadersGameDataSet.Instance.GetAdventureDefByID(adventureDefId);
                if (CurrentAdventure != null)
                {
                    CurrentAdventure.UpdateObjectiveCompleted();
                }
            }
            else
            {
                CurrentAdventure = null;
            }
            
            if(details.ContainsKey("adventure_data"))
            {
                var data = SafeRead.DictStrObj(details, "adventure_data");
                GoldGrowthRate = (float)SafeRead.Double(data, "gold_growth_rate");
                CurrencyGrowthRate = (float)SafeRead.Double(data, "currency_growth_rate");
                FirstCurrency = (float)SafeRead.Double(data, "first_currency");

                // Missing multipliers become 0 rather than keeping the field default of 1.
                ResetCurrencyMultGold = data.ContainsKey("reset_currency_mult_gold") ? (float) SafeRead.Double(data, "reset_currency_mult_gold") : 0 ;
                ResetCurrencyMultDPS = data.ContainsKey("reset_currency_mult_dps") ? (float)SafeRead.Double(data, "reset_currency_mult_dps") : 0;

                // Both completion flags take the server value, so any earlier local value is
                // overwritten on every read.
                ObjectiveCompletedLocal = ObjectiveCompleted = SafeRead.Bool(data, "completed");
                if (CurrentAdventure != null)
                {
                    CurrentAdventure.PreviouslyCompleted = SafeRead.Bool(data, "previously_completed");
                }
            }
            //force progress of choose Adventure protip (the ui element it points to will no longer be back)
            if(CurrentAdventure!=null && CurrentAdventure.ID == 2)
            {
                parentUser.CompletedProtipTutorialStates.Add("choose_adventure_1");
                parentUser.isDirty = true;
            }
            //update adventure specific data
            AdventureSpecificData.Clear();
            // The old dictionary was emptied in place, so without this key the adventure-specific
            // data ends up empty rather than stale; with the key, the server's dictionary replaces
            // the instance.
            if (details.ContainsKey("adventure_specific_data"))
            {
                AdventureSpecificData = SafeRead.DictStrObj(details, "adventure_specific_data");
        }
        }        

        /// <summary>
        /// Both overloads send the id to the server and route the reply, along with the caller's
        /// callback, to SelectObjectiveCallback.
        /// </summary>
        public void SelectAdventure(AdventureDef AdventureDef, System.Action<bool> callback)
        {
            ServerRequests.Instance.SetCurrentObjective(AdventureDef.ID, (details) => SelectObjectiveCallback(details, callback));
        }

        public void SelectAdventure(int adventureID, System.Action<bool> callback)
        {
            ServerRequests.Instance.SetCurrentObjective(adventureID, (details) => SelectObjectiveCallback(details, callback));
        }

        /// <summary>
        /// Fires ObjectiveChanged before looking at the reply, so listeners hear of it even when
        /// the request failed. A null reply counts as failure: the campaign map dialog is reopened
        /// using the controller stored by InitActive, with NewObjectiveSelected as its action. The
        /// callback, if given, runs last with the success flag.
        /// </summary>
        protected void SelectObjectiveCallback(Dictionary<string, object> details, System.Action<bool> callback)
        {
            this.parentUser.EventDispatcher.FireObjectiveChanged();
            bool success = false;
            if (details != null)
            {
                success = true;                
                // A loaded user is fully reloaded from the reply; before loading, only this
                // handler's data is read. Actions are read in both cases, after the state they
                // apply to.
                if (parentUser.Loaded)
                {
                    parentUser.ReloadUser(details);
                }
                else
                {
                    ReadData(details);
                }
                parentUser.ReadActions(details);
            }else
            {
                GameDialogs.Instance.ShowCampaignMapDialog(controller, this, new Action(parentUser.ResetHandler.NewObjectiveSelected), false);
            }

            if (callback != null)
            {
                callback.Invoke(success);
            }
        }

        public List<Dictionary<string, object>> GetObjectiveGameChanges()
        {
            return new List<Dictionary<string, object>>();
        }

        /// <summary>
        /// Returns null without a current adventure, otherwise a new empty dictionary.
        /// </summary>
        public Dictionary<string, object> GetGameChange(string type)
        {
            if (CurrentAdventure == null)
            {
                return null;
            }
            var dict = new Dictionary<string, object>();
            

            return dict;
        }

        /// <summary>
        /// AdventureStatusChanged fires only when the server's objective_completed value differs
        /// from the current one. A missing key leaves both flags and listeners untouched.
        /// </summary>
        public void ReadObjectiveCompleteData(Dictionary<string, object> details)
        {
            bool objectiveCompleteChanged = false;

            if (details.ContainsKey("objective_completed"))
            {
                var oldComplete = ObjectiveCompleted;
                ObjectiveCompleted = SafeRead.Bool(details, "objective_completed");
                if (oldComplete != ObjectiveCompleted)
                    objectiveCompleteChanged = true;
                ObjectiveCompletedLocal = ObjectiveCompleted;
            }

            if (objectiveCompleteChanged)
            {
                parentUser.ActiveCampaignData.EventDispatcher.FireAdventureStatusChanged(CurrentAdventure);
            }
        }
        /// <summary>
        /// Counts entries with Complete == 1; returns 0 before the status list exists.
        /// </summary>
        public int CountCompletedObjectives()
        {
            if (adventureStatus == null)
                return 0;
            int complete = 0;
            for (int i = 0; i < adventureStatus.Count; i++)
            {
                if (adventureStatus[i].Complete == 1)
                    complete++;
            }
            return complete;
        }

        #region save
        /// <summary>
        /// A save reply may carry objective_completed, so completion is re-read from it.
        /// </summary>
        public override void SaveFinished(Dictionary<string, object> details)
        {
            ReadObjectiveCompleteData(details);
        }

        #endregion

        #region active

        /// <summary>
        /// Sets up one play session. ResetActive must run before the next call, or the
        /// reset-currency effects are applied a second time on top of the first set.
        /// </summary>
        public override void InitActive(CrusadersGameController controller)
        {
            this.controller = controller;
            
            double globalDpsMultiplier = controller.ActiveCampaignData.CurrentRules.CrusaderDPSMultiplier;
            if(globalDpsMultiplier!=1)
            {
                // The multiplier becomes a percent bonus over the base, so 1.5 gives
                // "global_dps_multiplier_mult,50". A multiplier of exactly 1 creates no effect.
                this.crusaderDPSEffect = new Effect(controller,
                    new SimpleEffectSource("GameRules"),
                    EffectDef.GetEffectDefFromString("global_dps_multiplier_mult," + ((globalDpsMultiplier-1) * 100), null),
                    parentUser.ActiveCampaignData);
                this.crusaderDPSEffect.CheckRequirementsAndApply();
            }

            // The null check stops the escort-death handler from being subscribed twice if
            // InitActive runs again before ResetActive.
            if (lastObjectForEventListeners == null && CurrentAdventure!=null)
            {
                lastObjectForEventListeners = CurrentAdventure;

                var noEscortDeathCond = CurrentAdventure.HasCondition(ObjectiveCondition.ConditionType.NoEscortDeaths);
                if (noEscortDeathCond)
                {
                    parentUser.ActiveCampaignData.EventDispatcher.StatChanged += StatChanged;
                }
            }

            if (adventureStatus != null)
            {
                for (int i = 0; i < adventureStatus.Count; i++)
                {
                    ObjectiveStatusData objective = adventureStatus[i];
                    if (objective.Complete == 1)
                    {
                        var objectiveDef = CrusadersGameDataSet.Instance.GetAdventureDefByID(objective.ID);
                        if (objectiveDef !=null && objectiveDef.GetAchievementKey()!=String.Empty)
                            UserAchievementHandler.ReportSocialAchievement(objectiveDef.GetAchievementKey());
                    }
                }
            }
            
            // Reset-currency bonuses are left out entirely when the rules set NoIdolBonuses.
            if (!controller.ActiveCampaignData.CurrentRules.NoIdolBonuses)
            {
                ApplyEffects(controller);
            }
            parentUser.ActiveCampaignData.CurrentRules.InitActive(controller);

            // Only adventures with a time limit get the per-frame timer, and its counter restarts
            // from zero each session.
            if (CurrentAdventure != null &&
                CurrentAdventure.ObjectiveConditions.Any(c => c.Condition == ObjectiveCondition.ConditionType.TimeLimit))
            {
                this.secondsCounter = 0;
                EnterFrameUpdate timeUpdate = Update;
                EnterFrameManager.Instance.Add(this, timeUpdate, false);
                timeUpdateRegistered = true;
            }
        }

        private bool timeUpdateRegistered = false;
        private float secondsCounter = 0;
        /// <summary>
        /// Adds up frame time, and once more than one second has built up it keeps only the
        /// fractional part and refreshes completion and listeners. With 0.6 s frames the counter
        /// goes 0.6, then 1.2, which fires and leaves 0.2. A single 2.3 s frame fires once and
        /// leaves 0.3, so missed seconds are not replayed.
        /// </summary>
        private void Update(float timeElapsed)
        {
            this.secondsCounter += timeElapsed;
            if (secondsCounter > 1)
            {
                this.secondsCounter = this.secondsCounter - (float)Math.Floor(this.secondsCounter);
                CurrentAdventure.UpdateObjectiveCompleted();
                parentUser.ActiveCampaignData.EventDispatcher.FireAdventureStatusChanged(CurrentAdventure);
            }
        }

        /// <summary>
        /// Undoes InitActive: drops the escort-death listener, removes every applied effect and
        /// unregisters the timer.
        /// </summary>
        public override void ResetActive(CrusadersGameController controller)
        {
            if (lastObjectForEventListeners != null)
            {
                var noEscortDeathCond = lastObjectForEventListeners.HasCondition(ObjectiveCondition.ConditionType.NoEscortDeaths);
                if (noEscortDeathCond)
                {
                    parentUser.ActiveCampaignData.EventDispatcher.StatChanged -= StatChanged;
                }

                lastObjectForEventListeners = null;
            }
            
            UnApplyEffects();

            if (timeUpdateRegistered)
            {
                EnterFrameManager.Instance.Remove(this);
                timeUpdateRegistered = false;
            }
        }
        
        /// <summary>
        /// Builds one effect per reset-currency effect definition, putting the current
        /// reset-currency amount into the $(reset_currency_count) placeholder of the original
        /// effect string; an amount of 12 turns the placeholder into "12". Earlier effects are not
        /// removed here, which is why ReapplyEffects unapplies first.
        /// </summary>
        public void ApplyEffects(CrusadersGameController controller)
        {
            
            if(ResetCurrency!=null)
            {
                var resetCurrencyEffectsArv = ResetCurrency.Effects;
                foreach(var d in resetCurrencyEffectsArv)
                {
                    var descWithResetCount = d.BaseEffectKeyParams.OriginalEffectString.Replace("$(reset_currency_count)", ResetCurrency.CurrentAmount + string.Empty);
                    var def = EffectDef.GetEffectDefFromString(descWithResetCount, new Dictionary<string, object>());
                    var e = new Effect(controller, new SimpleEffectSource("ResetCurrency"), def, parentUser.ActiveCampaignData);
                    e.Name = "Reset Currency";
                    e.BaseEffectKey.SetEffectAmount(ResetCurrency.CurrentAmount,true);
                    e.CheckRequirementsAndApply();
                    resetCurrencyEffects.Add(e);
                }
            } 
        }

        /// <summary>
        /// Clears the list after unapplying, so the next ApplyEffects starts from an empty set.
        /// </summary>
        public void UnApplyEffects()
        {
            if (crusaderDPSEffect != null)
            {
                crusaderDPSEffect.UnApply();
                crusaderDPSEffect = null;
            }

            foreach (var e in resetCurrencyEffects)
            {
                e.UnApply();
            }
            resetCurrencyEffects.Clear();


            //depracated effects
            if (resetCurrencyGoldEffect != null)
            {
                resetCurrencyGoldEffect.UnApply();
                resetCurrencyGoldEffect = null;
            }
            if (resetCurrencyDPSEffect != null)
            {
                resetCurrencyDPSEffect.UnApply();
                resetCurrencyDPSEffect = null;
            }
        }

        public void ReapplyEffects(CrusadersGameController controller)
        {
            this.UnApplyEffects();
            this.ApplyEffects(controller);
        }

        /// <summary>
        /// Only the escort-death counter triggers a status refresh; all other stats are ignored.
        /// </summary>
        private void StatChanged(ActiveCampaignData e, string stat)
        {
            if (stat == "EscortDeathsThisReset")
            {
                parentUser.ActiveCampaignData.EventDispatcher.FireAdventureStatusChanged(CurrentAdventure);
            }
        }

        #endregion

        #region Campaign

        public void GetCampaignDetails(Action<List<CampaignDef>, ResetDetailsData> callback)
        {
            ServerRequests.Instance.GetCampaignDetails((details) => CampaignDetailsLoaded(details, callback));
        }

        /// <summary>
        /// Defines are read before any campaign is looked up by id. Campaign ids the data set does
        /// not know are skipped, and for the others user data is written into a copy rather than
        /// into the data set's own definition. reset_details is optional and is passed on as null
        /// when absent.
        /// </summary>
        private void CampaignDetailsLoaded(Dictionary<string, object> details, Action<List<CampaignDef>, ResetDetailsData> callback)
        {
            parentUser.ReadDefines(details);
            List<CampaignDef> campaigns = new List<CampaignDef>();
            var campaignsRaw = SafeRead.ListDictStrObj(details, "campaigns");
            for (int i = 0; i < campaignsRaw.Count; i++)//loop through campaign data
            {
                int cid = SafeRead.Int(campaignsRaw[i], "campaign_id");
                var rawCampaign = CrusadersGameDataSet.Instance.GetCampaignDefByID(cid);

                if (rawCampaign == null)
                {
                    continue;
                }
                var campaign = rawCampaign.Copy();
                campaign.ReadUserData(campaignsRaw[i]);
                campaigns.Add(campaign);
            }

            ResetDetailsData resetDetails = null;
            if (details.ContainsKey("reset_details"))
            {
                resetDetails = new ResetDetailsData(SafeRead.DictStrObj(details, "reset_details"));
            }

            if (callback != null)
            {
                callback.Invoke(campaigns, resetDetails);
            }
        }
        #endregion Campaign

        /// <summary>
        /// Writes only the adventure-specific data, whatever includeAllData says; allData receives
        /// a reference to the same dictionary, not a copy.
        /// </summary>
        public override void AddSaveData(Dictionary<string, object> allData, bool includeAllData)
        {
            allData["adventure_specific_data"] = AdventureSpecificData;
        }
    }
}
