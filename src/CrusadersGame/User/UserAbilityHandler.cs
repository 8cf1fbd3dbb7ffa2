/*
 * Keeps the user's own copies of every ability define, which of them are unlocked, and which are
 * running now. It also works out the cooldown, duration, bonus and description values shown for
 * them. ReadData builds the copies from the game data set and applies saved state; AddSaveData
 * writes them and SaveFinished clears their dirty flags; ResetData and ResetActive clear the data
 * and the live state. ActivateAbility starts an Ability, keeps it registered until its OnDone
 * callback, and restarts the define's cooldown. Effect-key queries on the defines and on the
 * campaign supply the modified values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Abilities;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using UnityGameEngine.Utilities;

namespace CrusadersGame.User
{
    public class UserAbilityHandler : UserDataHandler
    {
        /// <summary>
        /// Per-user copies of the ability defines keyed by ID, filled by ReadData; indexer lookups
        /// throw for an ID that isn't present.
        /// </summary>
        protected Dictionary<int, AbilityDef> abilities = new Dictionary<int, AbilityDef>();
        /// <summary>
        /// Running abilities keyed by define ID; an entry lives from ActivateAbility until that
        /// ability's OnDone fires.
        /// </summary>
        protected Dictionary<int, Ability> activeAbilities = new Dictionary<int, Ability>();
        protected Effect stormRiderEffect;

        /// <summary>
        /// Holds the copies from abilities, so membership is tested by reference against the copy
        /// for an ID.
        /// </summary>
        private HashSet<AbilityDef> unlockedAbilities = new HashSet<AbilityDef>();
        protected double abilityMultiplier = 1;
        
        public IEnumerable<AbilityDef> Abilities
        {
            get { return this.abilities.Values; }
        }

        public IEnumerable<AbilityDef> UnlockedAbilities
        {
            get { return this.unlockedAbilities; }
        }

        public double AbilityMultiplier
        {
            get { return this.abilityMultiplier; }
        }

        public void AddAbilityMultiplier(double amount)
        {
            // Only the first call counts: adding 0.5 gives 1.5, and a later 0.25 is ignored while
            // the value differs from 1; an amount of 0 leaves it at 1, so the next call still
            // applies.
            if (this.abilityMultiplier == 1)
                this.abilityMultiplier += amount;
        }

        public UserAbilityHandler(UserData parentUser) : base(parentUser)
        {
            
        }

        private float cooldownUpdateCheck;

        public override void ReadData(Dictionary<string, object> data)
        {
            var gameDefines = CrusadersGameDataSet.Instance.AbilityDefines;
            foreach (var abilityDef in gameDefines)
            {
                // Each define is copied so the user state read below changes the copy and not the
                // shared define; Add throws on a repeated ID, so ReadData needs an empty
                // dictionary, as after ResetData or on a new handler.
                var copy = abilityDef.Copy();
                this.abilities.Add(copy.ID, copy);
            }

            // Without an "abilities" entry the copies keep the defines' values.
            if (!data.ContainsKey("abilities"))
                return;

            var savedAbilities = SafeRead.ListDictStrObj(data, "abilities");
            foreach (var abilityData in savedAbilities)
            {
                // Entries without an ability_id are skipped; an ID not among the defines throws on
                // the lookup below.
                var abilityId = abilityData.ContainsKey("ability_id") ? SafeRead.Int(abilityData, "ability_id") : -1;
                if (abilityId == -1)
                    continue;

                var ability = this.abilities[abilityId];
                ability.ReadUserData(abilityData);

                // Time since the last save counts against the cooldown, e.g. 300 remaining with
                // 120 elapsed leaves 180.
                ability.CooldownRemaining -= this.parentUser.UserLoadTimeSinceLastSave;
            }
        }

        public override void InitActive(CrusadersGameController controller)
        {
            
        }

        public override void ResetData()
        {
            this.abilities.Clear();
            foreach (var def in CrusadersGameDataSet.Instance.AbilityDefines)
            {
                // Effect keys are cleared on the shared defines from the data set, not on the
                // copies just removed.
                def.EffectKeys.ClearEffectKeys();
            }
        }

        public override void ResetActive(CrusadersGameController controller)
        {
            this.unlockedAbilities.Clear();

            if (this.stormRiderEffect != null)
            {
                // The effect is unapplied before the reference is dropped, so its bonus does not
                // linger once the field is null.
                this.stormRiderEffect.UnApply();
                this.stormRiderEffect = null;
            }

            DeactivateAllAbilities();
        }

        private void DeactivateAllAbilities()
        {
            this.activeAbilities.Clear();
        }

        public void UpdateStormRider()
        {
            this.stormRiderEffect.BaseEffectKey.SetEffectAmount(0);

            this.parentUser.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default);
        }

        public override void AddSaveData(Dictionary<string, object> allData, bool includeAllData)
        {
            List<Dictionary<string, object>> saveData = new List<Dictionary<string, object>>();
            IEnumerable<AbilityDef> defsToSave;
            if (includeAllData)
            {
                defsToSave = this.abilities.Values;
            }
            else
            {
                // Without includeAllData, only defines changed since the last SaveFinished are
                // written.
                defsToSave = this.abilities.Values.Where(def => def.DataDirty);
            }

            foreach (AbilityDef def in defsToSave)
            {
                saveData.Add(def.GetSaveData());
            }

            // The key is added only when there is something to save; Dictionary.Add throws if
            // allData already has an "abilities" entry.
            if (saveData.Count > 0)
                allData.Add("abilities", saveData);
        }

        public void UnlockAbility(int id)
        {
            var ability = this.abilities[id];
            // Events fire only when the unlocked state actually changes, so repeated unlocks stay
            // silent; LockAbility follows the same rule.
            if (!this.unlockedAbilities.Contains(ability))
            {
                this.unlockedAbilities.Add(ability);
                this.parentUser.ActiveCampaignData.EventDispatcher.FireAbilityUnlocked(ability);
                this.parentUser.ActiveCampaignData.EventDispatcher.FireAbilityChanged(ability);
            }
        }

        public void LockAbility(int id)
        {
            var ability = this.abilities[id];
            if (this.unlockedAbilities.Contains(ability))
            {
                this.unlockedAbilities.Remove(ability);
                this.parentUser.ActiveCampaignData.EventDispatcher.FireAbilityLocked(ability);
                this.parentUser.ActiveCampaignData.EventDispatcher.FireAbilityChanged(ability);
            }
        }

        public bool AbilityUnlockedButHeroBenched(AbilityDef def)
        {
            return false;
        }

        public bool AbilityAvailable(AbilityDef def)
        {
            // Looks up the handler's copy by ID, so either a data-set define or a copy can be
            // passed; an unknown ID throws.
            return this.unlockedAbilities.Contains(this.abilities[def.ID]);
        }

        public bool AbilityActive(AbilityDef def)
        {
            return this.activeAbilities.ContainsKey(def.ID);
        }

        public bool AbilityReady(AbilityDef def)
        {
            // An ID with no copy, or an ability already running, is never ready.
            if (!this.abilities.ContainsKey(def.ID) || AbilityActive(def))
                return false;

            return (this.abilities[def.ID].CooldownRemaining == 0 && AbilityAvailable(def));
        }

        public void ActivateAbility(AbilityDef def, CrusadersGameController controller)
        {
            if (this.activeAbilities.ContainsKey(def.ID))
                return;

            var ability = new Ability();
            ability.Init(controller, def);
            // The ability is registered and OnDone is hooked before ExecuteAbility, so one that
            // finishes during execution is removed again by AbilityDone.
            this.activeAbilities.Add(def.ID, ability);
            ability.OnDone += this.AbilityDone;
            ability.ExecuteAbility();

            this.parentUser.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default);

            // The cooldown restarts at the modified value from GetReducedCooldownTime.
            def.CooldownRemaining = this.GetReducedCooldownTime(def);
            this.parentUser.ActiveCampaignData.EventDispatcher.FireAbilityChanged(def);
            this.parentUser.ActiveCampaignData.EventDispatcher.FireAbilityActivated(def);
            
            // DataDirty puts this define into the next partial save.
            def.UseCount++;
            def.DataDirty = true;

            SoundPlayer.Instance.PlaySound(85, 0.5f);
        }

        public List<string> GetAdditionalEffectStrings(CrusadersGameController controller, AbilityDef def)
        {
            List<string> toReturn = new List<string>();
            EffectKeyCollection keys = def.EffectKeys;

            // The multiplicative query defaults to 1, so anything above 1 means keys add to the
            // ability; e.g. 1.25 becomes "global_dps_multiplier_mult,25", a string that
            // GetAbilityDescription feeds to EffectDescription.
            double testMult = keys.GetEffectKeyValue("add_global_dps_increase_to_ability", null, 1, EffectKeyCombineMode.Multiplicative, new EffectKeyQueryParams(controller));
            if (testMult > 1)
            {
                toReturn.Add("global_dps_multiplier_mult," + Math.Floor((testMult - 1) * 100));
            }

            double glblReduc = keys.GetEffectKeyValue("add_global_damage_reduction_to_ability", null, 1, EffectKeyCombineMode.Multiplicative, new EffectKeyQueryParams(controller));
            if (glblReduc > 1)
            {
                toReturn.Add("damage_reduction," + Math.Floor((glblReduc - 1) * 100));
            }

            return toReturn;
        }

        public double GetCurrentStormRiderBonus()
        {
            // Zero when no storm-rider effect is applied.
            if (this.stormRiderEffect == null)
                return 0;

            return this.stormRiderEffect.GetSampleEffectAmount();
        }

        protected void AbilityDone(Ability ability)
        {
            activeAbilities.Remove(ability.Def.ID);
            this.parentUser.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default);
        }

        public override void SaveFinished(Dictionary<string, object> details)
        {
            foreach (AbilityDef ability in this.abilities.Values)
            {
                ability.DataDirty = false;
            }
        }

        public override void Update(float timeElapsed, bool isPaused)
        {
            if (isPaused)
                return;

            this.cooldownUpdateCheck += timeElapsed;
            // Paused frames add nothing; the accumulator goes back to 0 once it passes 1.
            if (this.cooldownUpdateCheck > 1)
            {
                this.cooldownUpdateCheck = 0;
            }
        }

        public double GetCurrentBonus(int id)
        {
            var def = CrusadersGameDataSet.Instance.GetAbilityDefByID(id);
            EffectActionParser parser = new EffectActionParser(def.EffectDef.EffectKeyParams[0].OriginalEffectString, null);
            // Abilities whose first effect is a next-ability multiplier report a neutral bonus of
            // 1.
            if (parser.Action == EffectActionParser.ActionType.NextAbilityMultiplier)
                return 1;
            EffectKeyCollection keys = def.EffectKeys;
            double testMult = keys.GetEffectKeyValue(
                "buff_ability", null, 1, 
                EffectKeyCombineMode.Multiplicative, 
                new EffectKeyQueryParams(null));
            // Product of the buff_ability keys times the handler multiplier, e.g. keys of 2 and a
            // multiplier of 1.5 give 3.
            return testMult * this.AbilityMultiplier;
        }

        public int GetReducedCooldownTime(AbilityDef def)
        {
            EffectKeyCollection keys = def.EffectKeys;
            // The effect chain starts from BaseCooldown, and the result is floored to whole units.
            return (int)Math.Floor(keys.GetEffectChainValue(
                "ability_cooldown_mod", def.BaseCooldown,
                new EffectKeyQueryParams(null)));
        }

        public int GetBuffedDurationTime(AbilityDef def)
        {
            // -1 marks instant abilities; otherwise e.g. a duration of 30 with campaign keys
            // multiplying to 1.5 gives 45.
            if (def.IsInstant)
                return -1;

            return (int)Math.Floor(this.parentUser.ActiveCampaignData.EffectKeys.GetEffectKeyValue(
                "ability_duration_mult", null, def.Duration, 
                EffectKeyCombineMode.Multiplicative, 
                new EffectKeyQueryParams(null)));
        }

        public string GetDurationText(AbilityDef def)
        {
            if (def.IsInstant)
                return "Instant";

            return Utils.FormatTime(GetBuffedDurationTime(def));
        }

        public string GetCooldownString(AbilityDef def)
        {
            string toRet = Utils.FormatTime(GetReducedCooldownTime(def));
            
            double glblReduc = this.parentUser.ActiveCampaignData.CalculateGlobalAbilityCooldownMod();
            // The mod is the fraction that remains, so 1 minus it is the reduction; e.g. 0.75
            // gives 0.25, shown as "(25% reduction)". At or above MaxAbilityCooldownReduction the
            // capped maximum is shown instead, and a mod of 1 or more adds nothing.
            double curGlblReduc = 1 - glblReduc;

            if (curGlblReduc > 0)
            {
                // Integer division cuts the value to a whole percent: (int)(0.25 * 1000) is 250,
                // and 250 / 10 is 25.
                int cm = ((int)(curGlblReduc * 1000) / 10);
                if (curGlblReduc < EffectKeyCollection.MaxAbilityCooldownReduction)
                    toRet += " (" + cm + "% reduction)";
                else
                    toRet += " (Max " + (int)(EffectKeyCollection.MaxAbilityCooldownReduction * 100) + "% reduction)";
            }

            return toRet;
        }

        public string GetAbilityDescription(CrusadersGameController controller, AbilityDef abilityDef, Hero hero = null, bool willReplaceNewlines = false)
        {
            if (hero == null)
                hero = this.GetActiveHeroForAbility(abilityDef.ID);

            var additionalEffects = controller.UserData.AbilityHandler.GetAdditionalEffectStrings(controller, abilityDef);
            // Slot 0 holds the base effect description; the rest hold one description per
            // additional effect string.
            string[] allDescriptions = new string[additionalEffects.Count + 1];
            allDescriptions[0] = abilityDef.EffectDef.GetEffectDescription(controller, abilityDef, hero);
            for (int i = 0; i < additionalEffects.Count; i++)
            {
                EffectDescription effDesc = new EffectDescription(controller, hero, EffectDescription.DescriptionType.Normal);
                effDesc.InitFromEffectString(additionalEffects[i],null, false);
                allDescriptions[i+1] = effDesc.GetDescription();
            }

            return CrusadersUtils.GetListString(allDescriptions);

        }

        public Hero GetActiveHeroForAbility(int id)
        {
            var abilityToAct = CrusadersGameDataSet.Instance.GetAbilityDefByID(id);
            if (abilityToAct == null || abilityToAct.HeroIDs.Count == 0)
                return null;

            // HeroIDs are tried in order; the first hero that exists and is owned, seated and not
            // benched wins.
            foreach (var heroId in abilityToAct.HeroIDs)
            {
                Hero hero = this.parentUser.HeroHandler.GetHeroByID(heroId);
                if (hero != null && hero.InSeat && hero.Owned && !hero.Benched)
                    return hero;
            }

            return null;
        }
    }
}
