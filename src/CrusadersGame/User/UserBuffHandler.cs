/*
 * Keeps a user's buffs in two lists: inventory entries that hold owned counts, and active entries
 * that hold running timers and an attached Effect. ReadData rebuilds the inventory from the save
 * dictionary, and InitActive then stores the controller and turns any inventory entry with
 * remaining time into an active one. Activation paths (inventory use, direct grants, pickups, ad
 * buffs) add duration to an active entry and build an Effect only on its first use. Update counts
 * the timers down and expires them. Changed buff IDs collect in dirtyBuffs until AddSaveData
 * writes them and SaveFinished clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.User
{
    public class UserBuffHandler : UserDataHandler
    {
        /// <summary>
        /// Buff IDs checked by CreateAdvertisementBuff and looked up by the ad-buff getters.
        /// </summary>
        public const int OPTINADBUFFID = 21;
        public const int GOLDADBUFFID = 22;

        /// <summary>
        /// Per-user buff entries that carry InventoryAmount; ReadData clears and refills this list,
        /// and GetBuff appends to it.
        /// </summary>
        private List<BuffDef> inventoryBuffs = new List<BuffDef>();
        /// <summary>
        /// IDs whose state goes into the next save; being a set, marking the same buff twice still
        /// yields one record.
        /// </summary>
        private HashSet<int> dirtyBuffs = new HashSet<int>();
        /// <summary>
        /// Entries separate from inventoryBuffs, so one buff ID can have an owned count here and
        /// running timers there; ResetData empties it.
        /// </summary>
        private List<BuffDef> activeBuffs = new List<BuffDef>();
        /// <summary>
        /// Set by activations and count changes, and read through DataChanged.
        /// </summary>
        private bool dataChanged;
        /// <summary>
        /// Counter for BuffUse record IDs; at -1 the first record gets ID 0 unless ReadData
        /// restores the counter from "last_buff_saved".
        /// </summary>
        protected int lastBuffUseID = -1;

        /// <summary>
        /// Buff ID of the most recent successful UserActivateBuff call.
        /// </summary>
        protected int lastBuffUsedID = -1;
        /// <summary>
        /// One record per inventory decrement; AddSaveData writes every record under "used_buffs".
        /// </summary>
        protected List<BuffUse> buffUses = new List<BuffUse>();
        /// <summary>
        /// Multiplier for the ad-buff cap: with a 1800 second duration, timers cannot grow past
        /// 9000.
        /// </summary>
        public readonly int MAX_AD_BUFFS = 5;

        /// <summary>
        /// Set by InitActive and passed to every Effect this class builds, so InitActive must run
        /// before any activation path.
        /// </summary>
        private CrusadersGameController controller;
        /// <summary>
        /// Seconds gathered by Update since its last countdown tick.
        /// </summary>
        private float time;
        /// <summary>
        /// When true, Update leaves all timers untouched.
        /// </summary>
        public bool PauseBuffCountdown;
        private float updateAccumulator;

        public UserBuffHandler(UserData parentUser) : base(parentUser) { }

        public List<BuffDef> InventoryBuffs
        {
            get { return inventoryBuffs; }
        }

        /// <summary>
        /// Builds a new list on each call, leaving out entries with a zero count and entries whose
        /// Properties has the "dont_show_on_buff_panel" key, whatever its value.
        /// </summary>
        public List<BuffDef> BuffsForInventory
        {
            get
            {
                var buffs = new List<BuffDef>();
                foreach (var x in inventoryBuffs)
                {
                    if (x.InventoryAmount == 0)
                        continue;
                    if (x.Properties.ContainsKey("dont_show_on_buff_panel"))
                        continue;
                    buffs.Add(x);
                }

                return buffs;
            }
        }

        public List<BuffDef> ActiveBuffs
        {
            get { return activeBuffs; }
        }

        public bool DataChanged
        {
            get { return dataChanged; }
        }

        public int LastBuffUsedID
        {
            get { return lastBuffUsedID; }
        }

        /// <summary>
        /// The inventory and dirty set are cleared before the key check, so a payload without
        /// "buffs" leaves the inventory empty and also skips the "last_buff_saved" restore below.
        /// </summary>
        public override void ReadData(Dictionary<string, object> data)
        {
            inventoryBuffs.Clear();
            dirtyBuffs.Clear();
            if (!data.ContainsKey("buffs"))
                return;

            List<Dictionary<string, object>> ibuds = SafeRead.ListDictStrObj(data, "buffs");
            foreach (var buff in ibuds)
            {
                // Entries with a missing, zero or negative buff_id are skipped.
                int id = buff.ContainsKey("buff_id") ? SafeRead.Int(buff, "buff_id") : -1;
                if (id <= 0)
                    continue;

                // IDs the dataset does not know are logged and dropped.
                BuffDef def = CrusadersGameDataSet.Instance.GetBuffDefByID(id);
                if (def != null)
                {
                    BuffDef userBuff = def.Copy();
                    userBuff.ReadData(buff);
                    // Missing keys default to 0; a nonzero remaining_time is what later makes
                    // InitActive recreate the buff as active.
                    userBuff.InventoryAmount = buff.ContainsKey("inventory_amount") ? SafeRead.Int(buff, "inventory_amount") : 0;
                    userBuff.RemainingTime = buff.ContainsKey("remaining_time") ? SafeRead.Int(buff, "remaining_time") : 0;
                    userBuff.TotalDuration = buff.ContainsKey("total_duration") ? SafeRead.Int(buff, "total_duration") : 0;
                    // Changes the buff reports through OnBuffChanged are routed to BuffChanged,
                    // which marks it dirty.
                    userBuff.OnBuffChanged = BuffChanged;
                    inventoryBuffs.Add(userBuff);
                }
                else
                {
                    Debug.LogError("buff Def " + id + " null");
                }
            }

            // Restores the use counter so new BuffUse records carry on numbering after the saved
            // value.
            if (data.ContainsKey("last_buff_saved"))
                SetLastBuffUseId(SafeRead.Int(data, "last_buff_saved"));
        }

        public override void AddSaveData(Dictionary<string, object> allData, bool includeAllData)
        {
            List<Dictionary<string, object>> sdatarr = new List<Dictionary<string, object>>();

            // Every active buff goes into each save, while inventory-only buffs are added only
            // when includeAllData is set; the IDs stay in dirtyBuffs until SaveFinished.
            dirtyBuffs.AddRange(activeBuffs.Select(def => def.ID));
            if (includeAllData)
                dirtyBuffs.AddRange(inventoryBuffs.Select(def => def.ID));

            foreach (int id in dirtyBuffs)
            {
                // Each ID yields one record that merges its active and inventory state.
                sdatarr.Add(GetSaveData(id));
            }

            // The key is left out when nothing is dirty; Dictionary.Add throws if allData already
            // holds "buffs".
            if (sdatarr.Count > 0)
                allData.Add("buffs", sdatarr);

            List<Dictionary<string, object>> buffuses = new List<Dictionary<string, object>>();
            foreach (var buffuse in this.buffUses)
            {
                // Both IDs are stored as strings by concatenating with string.Empty.
                buffuses.Add(new Dictionary<string, object>
                {
                    {"id", string.Empty + buffuse.ID},
                    {"buff_id", string.Empty + buffuse.buffID},
                });
            }

            if (buffuses.Count > 0)
                allData.Add("used_buffs",buffuses);
        }

        /// <summary>
        /// Builds one save record, writing zeros for whichever side (active or inventory) has no
        /// entry for the ID.
        /// </summary>
        private Dictionary<string, object> GetSaveData(int buffId)
        {
            Dictionary<string, object> buffdata = new Dictionary<string, object>();
            buffdata["buff_id"] = buffId;
            var activeBuff = GetActiveBuff(buffId);
            if (activeBuff != null)
            {
                // Stored pickup time is folded into both timers: RemainingTime 12.5 with
                // ActiveBuffSavedTime 60 writes remaining_time 72.5.
                buffdata["remaining_time"] = activeBuff.RemainingTime + activeBuff.ActiveBuffSavedTime;
                buffdata["total_duration"] = activeBuff.TotalDuration + activeBuff.ActiveBuffSavedTime;
            }
            else
            {
                buffdata["remaining_time"] = 0;
                buffdata["total_duration"] = 0;
            }
            var inventoryBuff = GetInventoryBuff(buffId);
            if (inventoryBuff != null)
            {
                buffdata["inventory_amount"] = inventoryBuff.InventoryAmount;
            }
            else
            {
                buffdata["inventory_amount"] = 0;
            }
            return buffdata;
        }

        /// <summary>
        /// The controller is stored first because every Effect built here and later is constructed
        /// with it.
        /// </summary>
        public override void InitActive(CrusadersGameController controller)
        {
            this.controller = controller;
            UserData.Instance.EventDispatcher.FireBuffInventoryUpdated();

            foreach (BuffDef def in inventoryBuffs)
            {
                if(def.RemainingTime > 0)
                {
                    // Creates the active entry if needed and copies the loaded timers and count
                    // onto it.
                    BuffDef activeBuff = GetActiveBuff(def.ID, true);
                    activeBuff.TotalDuration = def.TotalDuration;
                    activeBuff.RemainingTime = def.RemainingTime;
                    activeBuff.InventoryAmount = def.InventoryAmount;

                    // The Effect is attached only when the buff can be used in the active
                    // campaign, but the activated event and sound fire either way.
                    if(def.CanUse(this.parentUser.ActiveCampaignData))
                    {
                        Effect effect = new Effect(controller, activeBuff, activeBuff.EffectDef, parentUser.ActiveCampaignData);
                        effect.Name = activeBuff.Name;
                        activeBuff.ActiveEffect =  effect;
                        effect.CheckRequirementsAndApply();
                    }

                    UserData.Instance.EventDispatcher.FireBuffActivated(activeBuff);
                    SoundPlayer.Instance.PlaySound(85, 0.5f);
                }

                // Runs once per inventory entry, whether or not it had remaining time.
                this.parentUser.ActiveCampaignData.DisplayValuesUpdated();
            }
        }

        /// <summary>
        /// Only empties the list; attached Effects are unapplied by ResetActive, which needs the
        /// entries still present.
        /// </summary>
        public override void ResetData()
        {
            activeBuffs.Clear();
        }

        /// <summary>
        /// Unapplies and drops each attached Effect but keeps the entries and their timers.
        /// </summary>
        public override void ResetActive(CrusadersGameController controller)
        {
            foreach(BuffDef def in activeBuffs)
            {
                if(def.ActiveEffect != null)
                {
                    def.ActiveEffect.UnApply();
                    def.ActiveEffect = null;
                }
            }
        }

        /// <summary>
        /// Callback from a buff: queues its ID for the next save and flags the user as needing one.
        /// </summary>
        public void BuffChanged(BuffDef def)
        {
            dirtyBuffs.Add(def.ID);
            parentUser.isDirty = true;
        }

        /// <summary>
        /// Does nothing unless the inventory entry exists, has a count above zero and can be used
        /// in the active campaign.
        /// </summary>
        public void UserActivateBuff(CrusadersGameController controller, int buffID)
        {
            BuffDef inventoryBuff = GetInventoryBuff(buffID);
            if (inventoryBuff != null && inventoryBuff.InventoryAmount > 0 && inventoryBuff.CanUse(parentUser.ActiveCampaignData))
            {
                lastBuffUsedID = buffID;
                // With WaitForInventoryDecrement set, the count is left alone, no BuffUse record
                // is made, and the inventory event and dirty flags below are skipped.
                if (!inventoryBuff.WaitForInventoryDecrement)
                {
                    inventoryBuff.InventoryAmount--;

                    var buffuse = new BuffUse();
                    buffuse.buffID = buffID;
                    // Numbers the record one past the counter and then advances it: counter 4
                    // gives record 5 and leaves the counter at 5.
                    buffuse.ID = lastBuffUseID + 1;
                    ++lastBuffUseID;

                    buffUses.Add(buffuse);
                }

                if(inventoryBuff.IsInstant)
                {
                    ActivateInstantBuff(inventoryBuff);
                }
                else
                {
                    BuffDef activeBuff = GetActiveBuff(buffID, true);
                    // A TotalDuration of 0 marks a new or expired entry, the only case in which an
                    // Effect is built.
                    bool isFirstUse = activeBuff.TotalDuration == 0;

                    int buffedDurationTime = GetBuffedDurationTime(inventoryBuff);

                    // Uses add time to both timers: 300 left of 600 plus a 600 second use gives
                    // 900 left of 1200.
                    activeBuff.TotalDuration += buffedDurationTime;
                    activeBuff.RemainingTime += buffedDurationTime;
                    // Mirrors the decremented count onto the active entry.
                    activeBuff.InventoryAmount = inventoryBuff.InventoryAmount;
                    if (isFirstUse)
                    {
                        AddBuffEffect(activeBuff);
                    }
                    else
                    {
                        UserData.Instance.EventDispatcher.FireBuffCooldown();
                        UserData.Instance.EventDispatcher.FireBuffCooldownIncreased(activeBuff);
                    }
                }
                if (!inventoryBuff.WaitForInventoryDecrement)
                {
                    UserData.Instance.EventDispatcher.FireBuffInventoryUpdated();
                    parentUser.isDirty = true;
                    dataChanged = true;
                }
                // This campaign-level event fires for both instant and timed uses, with the
                // inventory entry.
                this.parentUser.ActiveCampaignData.EventDispatcher.FireBuffActivated(inventoryBuff);
            }
        }

        /// <summary>
        /// Creates the inventory entry if missing; events and dirty flags fire only when the count
        /// actually changes.
        /// </summary>
        public void SetBuffInventoryCount(int buffId, int count)
        {
            BuffDef inventoryBuff = GetInventoryBuff(buffId, true);
            int old = inventoryBuff.InventoryAmount;
            inventoryBuff.InventoryAmount = count;
            if (old != count)
            {
                UserData.Instance.EventDispatcher.FireBuffInventoryUpdated();
                this.parentUser.ActiveCampaignData.EventDispatcher.FireBuffInventoryChanged(inventoryBuff);
                parentUser.isDirty = true;
                dataChanged = true;
            }
        }

        /// <summary>
        /// Applies offline seconds only to buffs flagged ApplyOffline: 100 remaining with 250
        /// offline seconds drops to 0 and expires, while 400 remaining drops to 150.
        /// </summary>
        public void RunOffOfflineBuffSeconds(double buffSeconds)
        {
            var expiredBuffs = new List<BuffDef>();
            foreach (var buff in ActiveBuffs.Where(buff => buff.ApplyOffline))
            {
                // cap at 0 to avoid negatives
                buff.RemainingTime -= Math.Min(buff.RemainingTime, (float) buffSeconds);
                if (buff.RemainingTime <= 0)
                    expiredBuffs.Add(buff);
            }

            // unapply and remove expired buffs
            foreach (var buff in expiredBuffs)
                ExpireBuff(buff.ID);
        }

        // gets the minimum remaining buff seconds of all offline applicable buffs
        public double GetMinRemainingOfflineBuffSeconds()
        {
            // Zero-remaining entries are excluded so stored pickups do not give a minimum of 0.
            var applicableBuffs =
                ActiveBuffs.Where(buff => buff.ApplyOffline && buff.RemainingTime > 0).ToList();

            // if no applicable buffs then return 0
            return applicableBuffs.Count > 0
                ? applicableBuffs.Min(buff => buff.RemainingTime)
                : 0;
        }

        /// <summary>
        /// Grants timed or instant buffs without touching inventory counts or making BuffUse
        /// records.
        /// </summary>
        public void ActivateNonInventoryBuff(CrusadersGameController controller, BuffDef def, int duration, int timeRemaining, bool shouldBuffTime = false, bool shouldStack = false)
        {
            if(def.IsInstant)
            {
                ActivateInstantBuff(def);
            }
            else
            {
                BuffDef activeBuff = GetActiveBuff(def.ID, true);
                bool isFirstUse = activeBuff.TotalDuration == 0;

                // shouldBuffTime discards both passed values and uses the buffed duration for
                // each.
                if(shouldBuffTime)
                {
                    duration = GetBuffedDurationTime(def);
                    timeRemaining = duration;
                }

                // stacking avoids a sideways cooldown when stacking DPS buff packs.
                activeBuff.TotalDuration = shouldStack ? activeBuff.TotalDuration + duration : duration;
                // With existing timers 100 of 300 and a 600 second grant, stacking gives 700 of
                // 900, and replacing gives 600 of 600.
                activeBuff.RemainingTime = shouldStack ? activeBuff.RemainingTime + timeRemaining : timeRemaining;

                if (isFirstUse)
                {
                    // If CanUse fails on first use, the timers still run without an Effect, and
                    // since TotalDuration is now nonzero later grants take the cooldown branch
                    // until expiry.
                    if(activeBuff.CanUse(parentUser.ActiveCampaignData))
                        AddBuffEffect(activeBuff);
                }
                else
                {
                    UserData.Instance.EventDispatcher.FireBuffCooldown();
                    UserData.Instance.EventDispatcher.FireBuffCooldownIncreased(activeBuff);
                }
            }
            this.parentUser.isDirty = true;
            dataChanged = true;
            this.parentUser.ActiveCampaignData.EventDispatcher.FireBuffActivated(def);
        }

        /// <summary>
        /// Stores the Effect on the buff so ResetActive, ReapplyBuff and BuffExpired can unapply it
        /// later.
        /// </summary>
        private void AddBuffEffect(BuffDef activeBuff, bool fireActivated = true)
        {
            Effect effect = new Effect(controller, activeBuff,  activeBuff.EffectDef, parentUser.ActiveCampaignData);
            effect.Name = activeBuff.Name;
            activeBuff.ActiveEffect = effect;
            effect.CheckRequirementsAndApply();
            if (fireActivated)
                UserData.Instance.EventDispatcher.FireBuffActivated(activeBuff);
            this.parentUser.ActiveCampaignData.DisplayValuesUpdated();
        }

        /// <summary>
        /// Rebuilds the Effect of a running buff without firing the activated event, and without a
        /// CanUse check; unknown IDs are ignored.
        /// </summary>
        public void ReapplyBuff(int buffId)
        {
            BuffDef activeBuff = GetActiveBuff(buffId);
            if (activeBuff != null)
            {
                if (activeBuff.ActiveEffect != null)
                {
                    activeBuff.ActiveEffect.UnApply();
                    activeBuff.ActiveEffect = null;
                }
                AddBuffEffect(activeBuff, false);
            }
        }

        /// <summary>
        /// Creates the entry if missing; a negative amount lowers the count with no floor, and only
        /// positive amounts fire the change event.
        /// </summary>
        public void AddBuffInventory(int id, int amount = 1)
        {
            BuffDef inventoryBuff = GetInventoryBuff(id, true);
            inventoryBuff.InventoryAmount += amount;
            
            if( amount > 0)
            {
                this.parentUser.ActiveCampaignData.EventDispatcher.FireBuffInventoryChanged(inventoryBuff);
            }
        }

        /// <summary>
        /// A positive overrideSeconds replaces the buffed duration; zero or less uses
        /// GetBuffedDurationTime.
        /// </summary>
        public void AddActiveBuff(int id, int overrideSeconds = 0)
        {
            BuffDef def = CrusadersGameDataSet.Instance.GetBuffDefByID(id);
            if(def.IsInstant)
            {
                ActivateInstantBuff(def);
            }
            else
            {
                BuffDef activeBuff = GetActiveBuff(id, true);
                int duration;
                if(overrideSeconds > 0)
                {
                    duration = overrideSeconds;
                }
                else
                {
                    duration = GetBuffedDurationTime(def);
                }
                // Unlike UserActivateBuff, first use here is judged by RemainingTime rather than
                // TotalDuration.
                bool isFirstUse = activeBuff.RemainingTime == 0;

                activeBuff.RemainingTime += duration;
                activeBuff.TotalDuration += duration;

                if(isFirstUse)
                {
                    if(activeBuff.CanUse(parentUser.ActiveCampaignData))
                        AddBuffEffect(activeBuff);
                }
                else
                {
                    UserData.Instance.EventDispatcher.FireBuffCooldown();
                }
            }
            parentUser.isDirty = true;
            dirtyBuffs.Add(id);
        }

        public BuffDef GetActiveBuff(int id, bool createIfNotFound = false)
        {
            return GetBuff(activeBuffs, id, createIfNotFound);
        }

        public BuffDef GetInventoryBuff(int id, bool createIfNotFound = false)
        {
            return GetBuff(inventoryBuffs, id, createIfNotFound);
        }

        /// <summary>
        /// Linear search by ID; when asked to create, it appends a copy of the dataset definition
        /// with timers and count zeroed.
        /// </summary>
        private BuffDef GetBuff(List<BuffDef> list, int id, bool createIfNotFound)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].ID == id)
                    return list[i];
            }

            if (createIfNotFound)
            {
                BuffDef newBuff = CrusadersGameDataSet.Instance.GetBuffDefByID(id).Copy();
                newBuff.RemainingTime = 0;
                newBuff.TotalDuration = 0;
                newBuff.InventoryAmount = 0;

                list.Add(newBuff);
                return newBuff;
            }

            return null;
        }

        public void SetLastBuffUseId(int buff_id)
        {
            lastBuffUseID = buff_id;
        }

        public void SetLastBuffSaved(int buff_id)
        {
        }

        public void Clear()
        {
        }

        /// <summary>
        /// Clears every queued ID once a save completes; a null details dictionary is accepted.
        /// </summary>
        public override void SaveFinished(Dictionary<string, object> details)
        {
            dirtyBuffs.Clear();
            
            if (details != null)
            {
                if (details.ContainsKey("last_buff_saved")) 
                    SetLastBuffSaved(SafeRead.Int(details, "last_buff_saved"));
            }
        }
        
        /// <summary>
        /// Sums counts across all entries, including ones BuffsForInventory hides.
        /// </summary>
        public int GetNumInventoryBuffs()
        {
            int numBuffs = 0;
            for (int i = 0; i < inventoryBuffs.Count; i++)
            {
                numBuffs += inventoryBuffs[i].InventoryAmount;
            }

            return numBuffs;
        }

        /// <summary>
        /// True unless the current campaign rules list this effect key as disabled.
        /// </summary>
        public bool CanUseBuffType(string effectKey)
        {
            return !parentUser.ActiveCampaignData.CurrentRules.DisabledBuffEffects.Contains(effectKey);
        }

        /// <summary>
        /// Matches on the effect's OriginalEffectKey and keeps only entries with a positive count.
        /// </summary>
        public List<BuffDef> GetBuffsByType(string effectKey)
        {
            return inventoryBuffs
                .Where(buff => buff.EffectDef.BaseEffectKeyParams.OriginalEffectKey == effectKey && buff.InventoryAmount > 0)
                .ToList();
        }

        public override void Update(float timeElapsed, bool isPaused)
        {
            if (isPaused || PauseBuffCountdown)
                return;

            // Elapsed time is divided by the time-scale multiplier: 0.5 seconds at multiplier 2
            // adds 0.25.
            float delta = timeElapsed / parentUser.GameRef.CurrentTimeScaleMultiplier;
            time += delta;
            // don't tick every frame for efficiency
            if (time > 1)
            {
                // The whole accumulated amount, such as 1.02, is subtracted from each running
                // buff; entries at 0, such as stored pickups, are skipped.
                foreach (BuffDef def in activeBuffs)
                {
                    if (def.RemainingTime > 0)
                    {
                        parentUser.isDirty = true;
                        def.RemainingTime -= time;
                        if (def.RemainingTime <= 0)
                        {
                            // Besides the reason given below, returning also stops the foreach
                            // after BuffExpired may have removed this entry from activeBuffs; time
                            // is left unreset, so the next frame ticks again.
                            BuffExpired(def);

                            // returning here so that we don't call FireBuffCooldown twice
                            // when multiple buffs expire at the same time
                            // just let it get call again next tick
                            // return is not ideal, but it works fine - don't @ me
                            return;
                        }
                    }
                }

                UserData.Instance.EventDispatcher.FireBuffCooldown();

                // we recompute based incoming timeElapsed instead of wall clock so that the tests
                // continue to function accurately with large time ticks
                time = 0;
            }
        }

        /// <summary>
        /// Ignores IDs with no active entry.
        /// </summary>
        public void ExpireBuff(int buffId)
        {
            BuffDef activeBuff = GetActiveBuff(buffId);
            if (activeBuff != null)
                BuffExpired(activeBuff);
        }

        /// <summary>
        /// Zeroes both timers, so a later use counts as a first use and builds a new Effect.
        /// </summary>
        private void BuffExpired(BuffDef activeBuff)
        {
            parentUser.isDirty = true;
            activeBuff.RemainingTime = 0;
            activeBuff.TotalDuration = 0;
            if (activeBuff.ActiveEffect != null)
            {
                activeBuff.ActiveEffect.UnApply();
                activeBuff.ActiveEffect = null;
            }

            dirtyBuffs.Add(activeBuff.ID);
            // don't remove stored buffs from active list
            if(activeBuff.ActiveBuffSavedTime == 0)
                activeBuffs.Remove(activeBuff);

            UserData.Instance.EventDispatcher.FireBuffExpired();
            parentUser.ActiveCampaignData.DisplayValuesUpdated();
        }

        /// <summary>
        /// Instant buffs report 0; otherwise the base Duration is used as is, or passed through the
        /// "buff_duration_mult" effect key multiplicatively and floored, so a query result of 67.5
        /// gives 67.
        /// </summary>
        public int GetBuffedDurationTime(BuffDef def)
        {
            if (def.IsInstant) 
                return 0;
            if (def.ShouldBuffDuration)
            {
                return (int)Math.Floor( parentUser.ActiveCampaignData.EffectKeys.GetEffectKeyValue("buff_duration_mult", null, def.Duration, EffectKeyCombineMode.Multiplicative, new EffectKeyQueryParams(), null));
            }
            else
                return def.Duration;
        }

        /// <summary>
        /// Banks one buffed duration as stored time without starting the timers, so Update skips
        /// the entry until BuffPickedUp moves the time.
        /// </summary>
        public BuffDef AddBuffForPickup(BuffDef def)
        {
            BuffDef activeBuff = GetActiveBuff(def.ID, true);
            activeBuff.ActiveBuffSavedTime += GetBuffedDurationTime(def);
            parentUser.isDirty = true;
            dirtyBuffs.Add(activeBuff.ID);
            return activeBuff;
        }

        /// <summary>
        /// Only marks the buff dirty when no active entry exists, since nothing was banked for it.
        /// </summary>
        public void BuffPickedUp(BuffDef def)
        {
            if(def.IsInstant)
            {
                ActivateInstantBuff(def);
            }
            else
            {
                BuffDef activeBuff = GetActiveBuff(def.ID, false);
                if(activeBuff != null)
                {
                    bool isFirstUse = activeBuff.RemainingTime == 0;
                    // Moves at most one buffed duration out of stored time: 1200 stored with a 600
                    // duration leaves 600 stored and adds 600 to both timers, and Math.Min keeps
                    // stored time from going negative.
                    int buffedDurationTime = Math.Min(GetBuffedDurationTime(def), activeBuff.ActiveBuffSavedTime);

                    activeBuff.ActiveBuffSavedTime -= buffedDurationTime;
                    activeBuff.RemainingTime += buffedDurationTime;
                    activeBuff.TotalDuration += buffedDurationTime;
                    if (isFirstUse)
                    {
                        if(activeBuff.CanUse(parentUser.ActiveCampaignData))
                            AddBuffEffect(activeBuff);
                    }
                    else
                    {
                        UserData.Instance.EventDispatcher.FireBuffCooldown();
                    }
                }
            }
            parentUser.isDirty = true;
            dirtyBuffs.Add(def.ID);
        }

        /// <summary>
        /// The Effect is applied and unapplied within this call, and no active entry is created or
        /// kept.
        /// </summary>
        private void ActivateInstantBuff(BuffDef def, bool fireActivated = true)
        {
            Effect effect = new Effect(controller, def,  def.EffectDef, parentUser.ActiveCampaignData);
            effect.Name = def.Name;
            effect.CheckRequirementsAndApply();

            if (fireActivated)
                UserData.Instance.EventDispatcher.FireBuffActivated(def);
            effect.UnApply();
            this.parentUser.ActiveCampaignData.DisplayValuesUpdated();
        }

        /// <summary>
        /// Returns null when that ad buff has no active entry.
        /// </summary>
        public BuffDef GetDPSAdBuff()
        {
            return GetActiveBuff(OPTINADBUFFID);
        }

        public BuffDef GetGoldAdBuff()
        {
            return GetActiveBuff(GOLDADBUFFID);
        }

        /// <summary>
        /// Returns the dataset definitions, not the user's entries.
        /// </summary>
        public List<BuffDef> GetAdvertismentBuffDefs()
        {
            return new List<BuffDef>()
            {
                    CrusadersGameDataSet.Instance.GetBuffDefByID(OPTINADBUFFID),
                    CrusadersGameDataSet.Instance.GetBuffDefByID(GOLDADBUFFID)
            };
        }

        public void CreateDPSAdBuff()
        {
            CreateAdvertisementBuff(CrusadersGameDataSet.Instance.GetBuffDefByID(OPTINADBUFFID));
        }

        /// <summary>
        /// IDs other than the two ad buffs are ignored.
        /// </summary>
        public void CreateAdvertisementBuff(BuffDef def)
        {
            if (def.ID == OPTINADBUFFID || def.ID == GOLDADBUFFID)
            {
                var activeBuff = GetActiveBuff(def.ID);
                if (activeBuff != null)
                {
                    int duration = GetBuffedDurationTime(activeBuff);
                    int totalDuration = duration * MAX_AD_BUFFS;
                    // Each grant adds one duration capped at MAX_AD_BUFFS durations: with a 1800
                    // duration and 8000 remaining, the result is 9000, not 9800.
                    activeBuff.RemainingTime = Math.Min(totalDuration, activeBuff.RemainingTime + duration);
                    activeBuff.TotalDuration = Math.Min(totalDuration, activeBuff.TotalDuration + duration);
                    UserData.Instance.EventDispatcher.FireBuffCooldown();
                    UserData.Instance.EventDispatcher.FireBuffCooldownIncreased(activeBuff);
                }
                else
                {
                    // A first grant banks one duration and picks it up at once, so it takes the
                    // pickup path that builds the Effect when CanUse allows.
                    var newActiveBuff = CrusadersGameDataSet.Instance.GetBuffDefByID(def.ID);
                    AddBuffForPickup(newActiveBuff);
                    BuffPickedUp(newActiveBuff);
                }
            }
        }
    }
}
