/*
 * Runs one game effect built from an EffectDef. It creates one EffectKeyHandler per key parameter
 * in the definition, decides from the definition's requirements whether those handlers should be
 * applied, and subscribes to formation, hero and campaign events so it can check again whenever
 * something a requirement depends on changes. CheckRequirementsAndApply is the central entry
 * point: it switches effectActive through ApplyEffects or RemoveEffects, fires events when the
 * state changes, and rebuilds the subscriptions recorded in requirementListeners so
 * RemoveListeners can undo exactly those. When the source is an IEffectOwner, its key collection
 * supplies bonus multipliers, additive bonuses, duration modifiers and extra spawned effects, all
 * pushed into the owned EffectKeys. A static set and two counters track live effects and when an
 * effect may remove itself, and the rest builds UI description text.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Effects {
    public class Effect {
        /// <summary>
        /// Stores controller and source first so TrySetEffectBonusesCollection can subscribe to the
        /// source's key collection before any handler exists. It then creates one EffectKeyHandler
        /// per EffectKeyParams entry, in definition order, which is the order BaseEffectKey and
        /// KeysAreMatching depend on. Nothing is applied here; a caller must invoke
        /// CheckRequirementsAndApply.
        /// </summary>
        public Effect(CrusadersGameController controller, IEffectSource source, EffectDef effectDef, IEffectOwner defaultTarget) {
            this.controller = controller;
            this.source = source;

            // poolName stays "NONE" when source is null; a SimpleEffectSource contributes its
            // Name, any other source its runtime class name.
            if (source != null) {
                if (source is SimpleEffectSource) {
                    poolName = ((SimpleEffectSource)source).Name;
                }
                else {
                    poolName = source.GetType().Name;
                }
            }

            TrySetEffectBonusesCollection();

            this.defaultTarget = defaultTarget;
            LevelSource = null;
            EffectLevelGrowth = null;
            def = effectDef;
            // Falls back to "test" when the definition has no effect_name property; copies spawned
            // in SetupAdditionalEffect overwrite Name with this effect's.
            Name = effectDef.Properties.ContainsKey("effect_name") ? effectDef.Properties.GetString("effect_name") : "test";
            foreach (EffectKeyParams eParam in def.EffectKeyParams) {
                EffectKeyHandler newEffectKeyHandler = new EffectKeyHandler(this, eParam);
                effectKeyHandlers.Add(newEffectKeyHandler);
            }
        }
        public bool RequiresActiveOwner = true;

        /// <summary>
        /// Tags each entry in requirementListeners with the event it was subscribed to, so
        /// RemoveListeners knows which event to detach and from which object.
        /// </summary>
        protected enum RequirementType {
            SlotChanged,
            AttackersChanged,
            HeroStatusChanged,
            HeroAliveStatusChanged,
            FormationStartStop,
            FormationUnderAttack,
            OwnerBenched,
            OwnerUnbenched,
            OwnerSlotChanged,
            TrackedEffect
        }

        protected EffectDef def;
        public EffectDef Def {
            get { return def; }
        }

        private IEffectSource source;
        public IEffectSource Source {
            get { return source; }
        }

        /// <summary>
        /// Throws while effectHandlersApplied is true, that is between ApplyEffectHandlers and
        /// UnapplyEffectHandlers; otherwise swaps the source and rebinds effectBonuses to the new
        /// source's key collection.
        /// </summary>
        public void UpdateSource(IEffectSource source) {
            if (effectHandlersApplied)
            {
                throw new Exception("Don't change the effect Source while the effec is active, please!");
            }
            this.source = source;
            TrySetEffectBonusesCollection();
        }

        /// <summary>
        /// Detaches the three change handlers from the previous collection before rebinding, so a
        /// replaced source no longer triggers BonusEffectChanged here. A source that is not an
        /// IEffectOwner, or that has no key collection, leaves effectBonuses null, which makes
        /// CalculateBonus, UpdateAdditionalEffects and GetAdditiveBonusDescription return early and
        /// GetBuffedEffectTime return its input unchanged.
        /// </summary>
        private void TrySetEffectBonusesCollection() {
            if (effectBonuses != null) {
                effectBonuses.EffectKeyAdded -= BonusEffectChanged;
                effectBonuses.EffectKeyRemoved -= BonusEffectChanged;
                effectBonuses.EffectKeyAmountChanged -= BonusEffectChanged;
            }

            effectBonuses = null;
            if (source is IEffectOwner) {
                effectBonuses = (source as IEffectOwner).EffectKeys;
                if (effectBonuses != null) {
                    effectBonuses.EffectKeyAdded += BonusEffectChanged;
                    effectBonuses.EffectKeyRemoved += BonusEffectChanged;
                    effectBonuses.EffectKeyAmountChanged += BonusEffectChanged;
                }
            }
        }

        private Hero owner;
        public Hero Owner {
            get { return owner; }
            // Keeps OwnerName in step with the owner's definition name unless OverrideOwnerName
            // has pinned a custom name; setting a null owner clears it to an empty string.
            set {
                owner = value;
                if (!isOverrideOwnerName) {
                    OwnerName = Owner == null ? string.Empty : Owner.Def.Name;
                }
            }
        }

        public string OwnerName { get; internal set; }
        private bool isOverrideOwnerName;
        /// <summary>
        /// A non-null name pins OwnerName so later Owner changes leave it alone; passing null
        /// unpins it and restores the owner-derived value at once.
        /// </summary>
        public void OverrideOwnerName(string name) {
            if (name != null) {
                isOverrideOwnerName = true;
                OwnerName = name;
            }
            else {
                isOverrideOwnerName = false;
                if (Owner == null) {
                    OwnerName = string.Empty;
                }
                else {
                    OwnerName = Owner.Def.Name;
                }
            }
        }

        /// <summary>
        /// Prefers the owning hero's current slot; with no owner, or an owner without a slot, it
        /// falls back to the default target when that target resolves to a FormationSlot, else
        /// null. A null result for a definition with formation components makes the requirement
        /// check fail outright.
        /// </summary>
        public FormationSlot GetOwnerFormationSlot() {
            if (Owner != null && Owner.Slot != null) {
                return Owner.Slot;
            }

            FormationSlot effectSlot = defaultTarget.GetThisAs<FormationSlot>();
            if (effectSlot != null) {
                return effectSlot;
            }

            return null;
        }

        private string poolName = "NONE";
        private CrusadersGameController controller;
        /// <summary>
        /// Nesting depth of StartIteratingKeyLists calls; while above zero, StopIteratingKeyLists
        /// and ChildEffectKeyDeactivated hold back self-removal.
        /// </summary>
        private int iteratingKeyLists = 0;
        /// <summary>
        /// Number of child effect keys reported active through ChildEffectKeyActivated;
        /// CheckSelfRemove unapplies only when it is zero.
        /// </summary>
        private int numChildEffectKeys = 0;

        public CrusadersGameController Controller {
            get {
                return controller;
            }
        }

        public ActiveCampaignData ActiveCampaign {
            get {
                return controller.ActiveCampaignData;
            }
        }

        public Formation Formation {
            get {
                return controller.Formation;
            }
        }

        /// <summary>
        /// One handler per key in the definition, in definition order; index 0 is BaseEffectKey and
        /// the index is what KeysAreMatching compares.
        /// </summary>
        protected List<EffectKeyHandler> effectKeyHandlers = new List<EffectKeyHandler>();
        public IEnumerable<EffectKeyHandler> EffectKeyHandlers {
            get { return effectKeyHandlers; }
        }
        /// <summary>
        /// Linear search returning the first handler whose definition key equals effectKey, or
        /// null; when two handlers share a key only the first is found.
        /// </summary>
        public EffectKeyHandler GetHandlerByEffectKey(string effectKey) {
            foreach (EffectKeyHandler handler in effectKeyHandlers) {
                if (handler.Def.Key == effectKey) {
                    return handler;
                }
            }
            return null;
        }
        /// <summary>
        /// Indexes the list directly, so it throws for a definition with no key params; spawned
        /// effects in SetupAdditionalEffect are built from a one-key string and always have this
        /// handler.
        /// </summary>
        public EffectKeyHandler BaseEffectKey {
            get { return effectKeyHandlers[0]; }
        }

        public string PoolName {
            get { return poolName; }
        }

        /// <summary>
        /// Every EffectKey this effect currently owns across all handlers; bonus updates,
        /// additional calculations, timers and descriptions iterate this list.
        /// </summary>
        protected List<EffectKey> allOwnedEffectKeys = new List<EffectKey>();
        public IEnumerable<EffectKey> AllOwnedEffectKeys {
            get { return allOwnedEffectKeys; }
        }

        /// <summary>
        /// Also attaches every calculation registered through AddAdditionalCalculation, so keys
        /// added later get the same treatment as keys that existed when the calculation was added.
        /// Adding the same key twice stores it twice.
        /// </summary>
        public void AddOwnedEffectKey(EffectKey effectKey) {
            allOwnedEffectKeys.Add(effectKey);
            if (abilityAdditionalCalculations != null) {
                foreach (AmountFunction abilityFunc in abilityAdditionalCalculations) {
                    effectKey.AddAdditionalCalculation(abilityFunc);
                }
            }
        }

        /// <summary>
        /// Calculations are detached only if the key was in the list; removing an unknown key does
        /// nothing, and only the first occurrence is removed.
        /// </summary>
        public void RemoveOwnedEffectKey(EffectKey effectKey) {
            if(allOwnedEffectKeys.Remove(effectKey)) {
                if (abilityAdditionalCalculations != null) {
                    foreach (AmountFunction abilityFunc in abilityAdditionalCalculations) {
                        effectKey.RemoveAdditionalCalculation(abilityFunc);
                    }
                }
            }
        }

        /// <summary>
        /// Opens a span during which the effect must not remove itself; calls nest and each must be
        /// paired with StopIteratingKeyLists.
        /// </summary>
        public void StartIteratingKeyLists() {
            iteratingKeyLists += 1;
        }

        /// <summary>
        /// Extra Stop calls at depth zero are ignored. When the outermost Stop returns the depth to
        /// zero and no child keys are active, a pending RemoveOnFinish request can now unapply the
        /// effect.
        /// </summary>
        public void StopIteratingKeyLists() {
            if (iteratingKeyLists > 0) {
                iteratingKeyLists -= 1;
                if (iteratingKeyLists == 0 && numChildEffectKeys == 0) {
                    CheckSelfRemove();
                }
            }
        }

        public void ChildEffectKeyActivated() {
            numChildEffectKeys += 1;
        }

        /// <summary>
        /// Mirrors StopIteratingKeyLists: an unmatched deactivation at zero is ignored, and
        /// CheckSelfRemove runs only when the last child deactivates outside any iteration span.
        /// </summary>
        public void ChildEffectKeyDeactivated() {
            if (numChildEffectKeys > 0) {
                numChildEffectKeys -= 1;
                if (numChildEffectKeys == 0 && iteratingKeyLists == 0) {
                    CheckSelfRemove();
                }
            }
        }

        protected int count = 1;
        public int Count {
            get {
                return count;
            }
            set {
                count = value;
            }
        }

        protected bool effectActive = false;
        public bool EffectActive {
            get {
                return effectActive;
            }
        }

        /// <summary>
        /// True from AddListeners until RemoveListeners; the requirement event handlers check it so
        /// a callback arriving after RemoveListeners does not re-run the requirement check.
        /// </summary>
        protected bool hasRequirementListeners = false;
        /// <summary>
        /// Result of the last requirement check; also false when the definition has formation
        /// components but no slot could be found.
        /// </summary>
        protected bool meetsRequirements = false;
        public bool MeetsRequirements {
            get { return meetsRequirements; }
        }

        /// <summary>
        /// Created on the first activation of a definition with a global timer and reused
        /// afterwards; when it fires it calls GlobalTimerHit to apply the handlers.
        /// </summary>
        private EffectApplyTimer globalTimer;
        public EffectApplyTimer GlobalTimer {
            get { return globalTimer; }
        }


        public bool BlockedFromReceiveAllFormationAbilities;
        public bool BlockedFromDuplication;
        /// <summary>
        /// Every subscription made by the listener setup methods, paired with the object subscribed
        /// to, or null for campaign-wide, formation-wide or background events. RemoveListeners
        /// walks it to unsubscribe and then clears it.
        /// </summary>
        protected List<Pair<object, RequirementType>> requirementListeners;
        protected EffectKeyCollection effectBonuses;

        public EffectKeyCollection EffectBonuses {
            get { return effectBonuses; }
        }

        /// <summary>
        /// Target given at construction; also the slot fallback in GetOwnerFormationSlot.
        /// </summary>
        private IEffectOwner defaultTarget;
        public IEffectOwner DefaultTarget {
            get { return defaultTarget; }
        }

        /// <summary>
        /// Level source and growth are passed to every describer this effect builds; both start
        /// null and are set by callers.
        /// </summary>
        public IEffectLevelSource LevelSource { get; set; }
        public LevelGrowth EffectLevelGrowth { get; set; }

        /// <summary>
        /// When true, requirements count as met, but the formation-slot check in
        /// CheckRequirementsAndApplyInternal still runs first and can still fail the effect.
        /// </summary>
        public bool OverrideRequirementChecks;

        /// <summary>
        /// Invoked at the very end of UnApply, after handlers are cleared and deactivation events
        /// have fired.
        /// </summary>
        public Action<Effect> OnUnapplied;

        /// <summary>
        /// Union of the cached targets of all handlers; a target shared by several handlers appears
        /// once.
        /// </summary>
        public HashSet<IEffectOwner> GetAllTargets() {
            return new HashSet<IEffectOwner>(effectKeyHandlers.SelectMany(handler => handler.GetAllCachedTargets()));
        }

        /// <summary>
        /// Retargets only handlers for which ReceiveAllFormationAbilitiesCanBeApplied returns true;
        /// the others keep their current targets.
        /// </summary>
        public void RecieveAllFormationAbilitiesRequestsRetarget() {
            foreach (EffectKeyHandler handler in effectKeyHandlers) {
                if (handler.ReceiveAllFormationAbilitiesCanBeApplied()) {
                    handler.RetargetEffects();
                }
            }
        }

        /// <summary>
        /// Shared by all Effect instances: an effect joins on every requirement check, whether or
        /// not it met its requirements, and leaves only in UnApply.
        /// </summary>
        private static HashSet<Effect> activeEffects = new HashSet<Effect>();
        public static int NumActiveEffects {
            get { return activeEffects.Count; }
        }

        /// <summary>
        /// Unapplies effects one at a time until the set is empty; UnApply removes the effect from
        /// the set first, so each pass shrinks it. Effects unapplied as a side effect, such as
        /// spawned additional effects, leave the set too but are not counted, so the result counts
        /// loop passes rather than every effect removed.
        /// </summary>
        public static int EnsureAllEffectsRemoved() {
            int removedCount = 0;
            while (activeEffects.Count > 0) {
                ++removedCount;
                activeEffects.First().UnApply();
            }
            return removedCount;
        }

        /// <summary>
        /// Entry point for a fresh check; the owner bench, owner slot and tracked-effect handlers
        /// use the internal form with isRefreshingAllowedState true, which is passed down to each
        /// handler's ApplyEffect.
        /// </summary>
        public void CheckRequirementsAndApply() {
            CheckRequirementsAndApplyInternal(false);
        }

        private void CheckRequirementsAndApplyInternal(bool isRefreshingAllowedState) {
            // Holds an iteration span for the whole check so self-removal cannot happen midway;
            // the closing StopIteratingKeyLists may unapply the effect once the check is done.
            StartIteratingKeyLists();

            // Joins the shared set even when requirements fail, so EnsureAllEffectsRemoved also
            // reaches effects that only hold listeners.
            activeEffects.Add(this);

            // check if active
            bool wasActive = effectActive;

            bool formationIssue = false;
            // A definition with formation components cannot be evaluated without a slot, so
            // requirements fail outright and the listeners below are replaced by a single unbench
            // listener.
            if (def.HasFormationComponents && GetOwnerFormationSlot() == null) {
                meetsRequirements = false;
                formationIssue = true;
            }
            else {
                // Met when overridden, when there is no requirement list, or when every
                // requirement passes; All stops at the first failure and returns true for an empty
                // list.
                meetsRequirements = OverrideRequirementChecks || def.Requirements == null || def.Requirements.All(req => req.IsRequirementMet(controller, this));
            }

            // ApplyEffects and RemoveEffects each return at once if the effect is already in the
            // requested state, so a repeated check with an unchanged outcome only rebuilds
            // listeners.
            if (meetsRequirements) {
                ApplyEffects(isRefreshingAllowedState);
            }
            else {
                RemoveEffects();
            }

            // if the active state changed, add remove other bonuses
            if (wasActive != effectActive) {
                // Events fire only on a transition: inactive to active fires formation-ability and
                // tracked-effect activation and tells the owning hero; active to inactive first
                // tears down active handlers and tells the owner through RemoveActiveEffects, then
                // fires the deactivation events.
                if (effectActive) {
                    if (def.IsFormationAbility) {
                        ActiveCampaign.EventDispatcher.FireFormationAbilityActivated(this);
                    }
                    if (def.TrackingName != null) {
                        ActiveCampaign.EventDispatcher.FireTrackedEffectActivated(this);
                    }
                    if (Owner != null) { // if we're owned by a hero, tell the hero for applying benched effects
                        Owner.OutgoingEffectActivated(this);
                    }
                }
                else {
                    RemoveActiveEffects();
                    if (def.IsFormationAbility) {
                        ActiveCampaign.EventDispatcher.FireFormationAbilityDeactivated(this);
                    }
                    if (def.TrackingName != null) {
                        ActiveCampaign.EventDispatcher.FireTrackedEffectDeactivated(this);
                    }
                }
            }

            // remove the listeners, we need to add new ones
            if (formationIssue) {
                // With no slot the slot-based listeners are dropped; the unbench listener makes
                // OwnerBenchedChanged re-run the check when the owner returns, and it works even
                // though RemoveListeners has just cleared hasRequirementListeners.
                RemoveListeners();

                // add an unbench listen if this is attached to a hero and they are benched
                if (Owner != null) {
                    AddUnbenchListener();
                }
            }
            else {
                // AddListeners clears old subscriptions first, so each check leaves one set of
                // requirement listeners; the bench and slot-change subscriptions are added
                // afterwards so they are recorded and removed on the next check too.
                AddListeners();

                // add a hero slot change event
                if (Owner != null && def.HasFormationComponents) {
                    AddSlotChangeListener();
                }
            }

            // May unapply the effect if RemoveOnFinish was requested and no child keys are active.
            StopIteratingKeyLists();
        }

        /// <summary>
        /// Asks every owned key to recompute its amount without re-running requirements or bonuses.
        /// </summary>
        public void RefreshKeyValues() {
            foreach (EffectKey key in allOwnedEffectKeys) {
                key.AmountUpdated(); 
            }
        }

        /// <summary>
        /// Deactivates the handlers and drops all subscriptions but leaves the effect in the shared
        /// set and keeps handler state; UnApply is the full teardown.
        /// </summary>
        public void RemoveEffectKeys() {
            RemoveEffects();
            RemoveListeners();
        }

        /// <summary>
        /// Full teardown: leaves the shared set first, then deactivates, unsubscribes, removes
        /// active handlers, clears each handler and fires deactivation events and OnUnapplied. The
        /// deactivation events fire here even if the effect was already inactive, unlike the
        /// transition-only events in CheckRequirementsAndApplyInternal.
        /// </summary>
        public void UnApply() {
            activeEffects.Remove(this);
            RemoveEffectKeys();
            RemoveActiveEffects();
            foreach (EffectKeyHandler handler in effectKeyHandlers) {
                handler.Clear();
            }
            if (def.IsFormationAbility) {
                ActiveCampaign.EventDispatcher.FireFormationAbilityDeactivated(this);
            }
            if (def.TrackingName != null) {
                ActiveCampaign.EventDispatcher.FireTrackedEffectDeactivated(this);
            }
            if (OnUnapplied != null) {
                OnUnapplied(this);
            }
        }

        /// <summary>
        /// Also runs when a requirement check turns the effect off; Owner.OutgoingEffectDeactivated
        /// pairs with the OutgoingEffectActivated call made on activation.
        /// </summary>
        private void RemoveActiveEffects() {
            foreach (EffectKeyHandler handler in effectKeyHandlers) {
                handler.RemoveActiveEffectHandlers();
            }
            if (Owner != null) {
                Owner.OutgoingEffectDeactivated(this);
            }
        }

        /// <summary>
        /// Pushes the same time to every handler; SetEffectTimeStack below does the same for the
        /// stacking mode.
        /// </summary>
        public void SetEffectTime(float time) {
            foreach (EffectKeyHandler handler in effectKeyHandlers) {
                handler.SetEffectKeyTime(time);
            }
        }

        public void SetEffectTimeStack(EffectKeyDef.EffectKeyTimeStacking stack) {
            foreach (EffectKeyHandler handler in effectKeyHandlers) {
                handler.SetEffectKeyTimeStack(stack);
            }
        }

        /// <summary>
        /// Marks the effect active before any handler runs. With a global timer the handlers are
        /// not applied now: the timer is created on first use and started, and GlobalTimerHit
        /// applies them later. Either way bonuses and buff-driven additional effects are refreshed
        /// immediately, and UpdateAdditionalEffects needs effectActive already true to do anything.
        /// </summary>
        protected void ApplyEffects(bool isRefreshingAllowedState) {

            //if effect is already applied,no further treatment is required.
            if (effectActive)
                return;

            effectActive = true;

            //if global timer, execute later
            if (def.GlobalTimerInfo.HasTimer) {
                if (globalTimer == null) {
                    globalTimer = new EffectApplyTimer(this, def.GlobalTimerInfo);
                    globalTimer.OnApplyEffects = GlobalTimerHit;
                }
                globalTimer.Go();
            }
            //else apply.
            else {
                ApplyEffectHandlers(isRefreshingAllowedState);
            }

            CalculateBonus();
            UpdateAdditionalEffects();
            ActiveCampaign.DisplayValuesUpdated(def.HasDPSEffects ? ActiveCampaignData.AnimateDPSMode.Animate : ActiveCampaignData.AnimateDPSMode.DontAnimate);
        }

        /// <summary>
        /// Each timer hit withdraws the previous application before applying again, and always
        /// applies with isRefreshingAllowedState false.
        /// </summary>
        private void GlobalTimerHit() {
            UnapplyEffectHandlers();
            ApplyEffectHandlers(false);
            ActiveCampaign.DisplayValuesUpdated(def.HasDPSEffects ? ActiveCampaignData.AnimateDPSMode.Animate : ActiveCampaignData.AnimateDPSMode.DontAnimate);
        }

        /// <summary>
        /// Sets effectHandlersApplied, which blocks UpdateSource and tells UnapplyEffectHandlers
        /// there is something to undo.
        /// </summary>
        private void ApplyEffectHandlers(bool isRefreshingAllowedState) {
            effectHandlersApplied = true;
            foreach (EffectKeyHandler handler in effectKeyHandlers) {
                handler.ApplyEffect(isRefreshingAllowedState);
            }
        }

        protected void RemoveEffects() {
            // if effect is not active, no further treatment is required
            if (!effectActive)
                return;

            // No longer active
            effectActive = false;

            // Unapply all effect keys
            UnapplyEffectHandlers();

            // Stops the global timer so a pending hit cannot apply handlers again to an inactive
            // effect; the timer object is kept for reuse.
            if (globalTimer != null) {
                globalTimer.Stop();
            }

            // remove the additional effects
            if (additionalEffects != null) {
                // Spawned effects are unapplied and the dictionary cleared, so the next activation
                // builds them from scratch in UpdateAdditionalEffects.
                foreach (List<Effect> additionalEffectList in additionalEffects.Values) {
                    foreach (Effect additionalEffect in additionalEffectList) {
                        additionalEffect.UnApply();
                    }
                }
                additionalEffects.Clear();
            }

            ActiveCampaign.DisplayValuesUpdated(def.HasDPSEffects ? ActiveCampaignData.AnimateDPSMode.Animate : ActiveCampaignData.AnimateDPSMode.DontAnimate);
        }

        private void UnapplyEffectHandlers() {
            // The flag makes this idempotent: while a global timer has not fired yet nothing was
            // applied, so nothing is undone.
            if (effectHandlersApplied) {
                effectHandlersApplied = false;
                foreach (EffectKeyHandler handler in effectKeyHandlers) {
                    handler.UnapplyEffect();
                }
            }
        }

        private bool effectHandlersApplied;
        private bool removeOnFinish;
        /// <summary>
        /// Requests that the effect unapply itself. If active, CheckSelfRemove runs at once and
        /// unapplies when no child keys are active; otherwise the request waits for a later
        /// CheckSelfRemove, such as the one at the end of each requirement check.
        /// </summary>
        public void RemoveOnFinish() {
            removeOnFinish = true;
            if (effectActive) {
                CheckSelfRemove();
            }
        }

        /// <summary>
        /// Unapplies only when removal was requested and no child keys are active; the
        /// iteration-depth check is made by StopIteratingKeyLists and ChildEffectKeyDeactivated
        /// before they call this.
        /// </summary>
        public void CheckSelfRemove() {
            if (removeOnFinish && numChildEffectKeys == 0) {
                UnApply();
            }
        }


        // additional effects from buff/debuff key

        private Dictionary<string, List<Effect>> additionalEffects;

        /// <summary>
        /// For each buff key in the two static maps that the source's collection holds directly,
        /// parents excluded, sets up or refreshes spawned effects. Per-target entries make one copy
        /// per current target of this effect, with targets computed once and only if needed; global
        /// entries make a single copy aimed at the active campaign. Spawned copies are torn down
        /// only by RemoveEffects.
        /// </summary>
        private void UpdateAdditionalEffects() {
            if (effectBonuses == null || !effectActive) {
                return;
            }

            HashSet<IEffectOwner> targets = null;
            foreach (string buffKey in EffectDef.AddedEffectFromBuffEffect.Keys) {
                if (effectBonuses.HasEffect(buffKey, EffectKeyCollection.ParentMode.DontIncludeParents)) {
                    if (targets == null) {
                        targets = GetAllTargets();
                    }
                    SetupAdditionalEffect(buffKey, EffectDef.AddedEffectFromBuffEffect[buffKey], targets);
                }
            }
            foreach (string buffKey in EffectDef.AddedGlobalEffectFromBuffEffect.Keys) {
                if (effectBonuses.HasEffect(buffKey, EffectKeyCollection.ParentMode.DontIncludeParents)) {
                    SetupAdditionalEffect(buffKey, EffectDef.AddedGlobalEffectFromBuffEffect[buffKey], ActiveCampaign.ToSingleEnumerable<IEffectOwner>());
                }
            }
        }

        /// <summary>
        /// Set when a value is pushed through SetStaticBonusMult or SetStaticBonusAdditive and
        /// cleared when null is passed, which then recomputes from the source.
        /// </summary>
        private bool staticBonusMult;
        private bool staticBonusAdditive;

        /// <summary>
        /// The amount comes from the definition and the source's bonus collection; a null amount
        /// means nothing is created or updated. An existing entry is refreshed in place with this
        /// effect's current bonus values and the new amount. Otherwise a one-key definition string
        /// is built, e.g. map value "key_name" with amount 25.5 gives "key_name,25.5"; the
        /// invariant culture keeps a decimal comma from splitting the amount.
        /// </summary>
        private void SetupAdditionalEffect(string buffKey, string effectKeyName, IEnumerable<IEffectOwner> targets) {
            double? additionalEffectAmount = def.GetAdditionalEffectAmount(controller, effectBonuses, buffKey);
            if (additionalEffectAmount != null) {
                if (additionalEffects != null && additionalEffects.ContainsKey(buffKey)) {
                    foreach (Effect additionalEffect in additionalEffects[buffKey]) {
                        // we need to update the values of static bonus effects (portal effects)
                        additionalEffect.SetStaticBonusMult(bonusMult);
                        additionalEffect.SetStaticBonusAdditive(bonusAdditive);
                        additionalEffect.BaseEffectKey.SetEffectAmount((double)additionalEffectAmount, true);
                    }
                }
                else {
                    if (additionalEffects == null) {
                        additionalEffects = new Dictionary<string, List<Effect>>();
                    }
                    additionalEffects.Add(buffKey, new List<Effect>());
                    string effectString = effectKeyName + "," + additionalEffectAmount.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    EffectDef newEffectDef = EffectDef.GetEffectDefFromString(effectString);
                    // Each copy is built with the same source, so it binds to the same bonus
                    // collection; Name and Owner are copied from this effect before the copy's
                    // first requirement check.
                    foreach (IEffectOwner target in targets) {
                        Effect newEffect = new Effect(controller, source, newEffectDef, target);
                        newEffect.Name = Name;
                        newEffect.Owner = Owner;
                        newEffect.SetStaticBonusMult(bonusMult); // so that if this effect changes we can pass the change
                        newEffect.SetStaticBonusAdditive(bonusAdditive);
                        newEffect.CheckRequirementsAndApply();
                        additionalEffects[buffKey].Add(newEffect);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the list on first use; entries leave it only when RemoveListeners clears the
        /// whole list.
        /// </summary>
        private void AddActiveRequirementListener(Pair<object, RequirementType> listener) {
            if (requirementListeners == null) {
                requirementListeners = new List<Pair<object, RequirementType>>();
            }
            requirementListeners.Add(listener);
        }

        /// <summary>
        /// Campaign-wide subscription; OwnerBenchedChanged ignores heroes other than the owner.
        /// </summary>
        protected void AddUnbenchListener() {
            ActiveCampaign.EventDispatcher.HeroUnbenched += OwnerBenchedChanged;
            AddActiveRequirementListener(new Pair<object, RequirementType>(null, RequirementType.OwnerUnbenched));
        }

        /// <summary>
        /// Subscribes to benching and slot changes for all heroes; the handlers filter to the
        /// owner, so benching triggers a refreshing check and a slot move a full unapply and check.
        /// </summary>
        protected void AddSlotChangeListener() {
            ActiveCampaign.EventDispatcher.HeroBenched += OwnerBenchedChanged;
            AddActiveRequirementListener(new Pair<object, RequirementType>(null, RequirementType.OwnerBenched));
            ActiveCampaign.EventDispatcher.HeroSlotChanged += OwnerSlotChanged;
            AddActiveRequirementListener(new Pair<object, RequirementType>(null, RequirementType.OwnerSlotChanged));
        }

        /// <summary>
        /// Always starts from a clean slate and sets hasRequirementListeners even when there are no
        /// requirements, so the event handlers stay enabled until the next RemoveListeners.
        /// </summary>
        protected void AddListeners() {
            RemoveListeners();

            hasRequirementListeners = true;

            if (def.Requirements != null) {
                foreach (EffectRequirement req in def.Requirements) {
                    StartRequirementListener(req);
                }
            }
        }

        /// <summary>
        /// Maps each requirement name to the formation slot-selection key whose slots it depends
        /// on, subscribes to hero changes in those slots, or attacker changes for the under-attack
        /// requirements, and adds the campaign, hero or background events that specific
        /// requirements need. Every subscription is recorded for RemoveListeners. Requirement names
        /// not listed in the switch get no slot listener.
        /// </summary>
        protected void StartRequirementListener(EffectRequirement req) {

            FormationDef formationDef = Formation.Def;
            string slotKey = null;

            switch (req.Requirement) {

                //these requirements should look at formation changes anywhere.
                case "no_front":
                    slotKey = "next_col";
                    break;
                case "num_in_formation":
                case "formation_full":
                case "formation_not_full":
                case "hero_in_formation":
                case "crusader_ahead":
                case "crusaders_under_attack":
                case "compare_targets":
                    slotKey = "all";
                    break;

                    //these requirements should look at changes to the adjacent slots in the formation.
                case "crusader_adjacent":
                case "num_adjacent":
                case "has_adjacent":
                case "no_adjacent":
                case "no_adjacent_humans":
                    slotKey = "adj";
                    break;

                    //these requirements should look at changes to the slot on the left in the formation.
                case "no_adjacent_behind":
                    slotKey = "adj_behind";
                    break;

                    //these requirements should look at changes to the slot on the right in the formation.
                case "no_adjacent_ahead":
                    slotKey = "adj_ahead";
                    break;

                    //these requirements should look at changes to the slots in the previous column
                case "crusader_behind":
                    slotKey = "prev_col";
                    break;

                    //these requirements should look at changes to the slots in the column
                case "num_in_column":
                case "other_crusaders_in_col_under_attack":
                case "any_crusaders_in_col_under_attack":
                case "crusader_same_col":
                    slotKey = "col";
                    break;

                // The slot key here comes from the requirement's own targets data; without it no
                // slot listener is added.
                case "num_in_target_slots":
                    if (req.Data.ContainsKey("targets")) {
                        slotKey = req.Data.GetString("targets");
                    }
                    break;
            }

            FormationSlot ownerSlot = GetOwnerFormationSlot();

            // Slots are subscribed only if FormationDef.BaseSlotIsOK accepts the owner slot for
            // this key; processed target slots are mapped by ID back to the current
            // Formation.Slots objects so the subscriptions land on the live slots.
            if (slotKey != null && FormationDef.BaseSlotIsOK(ownerSlot, slotKey)) {
                IEnumerable<FormationSlot> targetSlots = formationDef.ProcessTargetsFromKey(Formation, slotKey, ownerSlot).Select(slot => Formation.Slots[slot.ID]);

                foreach (FormationSlot slot in targetSlots) {
                    // The three under-attack requirements react to monsters attacking the slot
                    // rather than to heroes entering or leaving it; both events lead to
                    // RequirementsSlotChanged.
                    if (req.Requirement == "other_crusaders_in_col_under_attack"
                        || req.Requirement == "crusaders_under_attack"
                        || req.Requirement == "any_crusaders_in_col_under_attack") {
                        slot.OnAttackingMonstersChanged += RequirementsSlotChanged;
                        AddActiveRequirementListener(new Pair<object, RequirementType>(slot, RequirementType.AttackersChanged));
                    }
                    else {
                        slot.OnSlotHeroChange += RequirementsSlotChanged;
                        AddActiveRequirementListener(new Pair<object, RequirementType>(slot, RequirementType.SlotChanged));
                    }
                }
            }

            // Any requirement carrying a with_tracked_effect entry listens to tracked-effect
            // activation and deactivation campaign-wide; ReqTrackedEffectEvent filters by tracking
            // name.
            if (req.Data != null && req.Data.ContainsKey("with_tracked_effect")) {
                ActiveCampaign.EventDispatcher.TrackedEffectActivated += ReqTrackedEffectEvent;
                ActiveCampaign.EventDispatcher.TrackedEffectDeactivated += ReqTrackedEffectEvent;
                AddActiveRequirementListener(new Pair<object, RequirementType>(null, RequirementType.TrackedEffect));
            }
            if (req.Requirement == "formation_not_under_attack") {
                Formation.OnAttackingMonstersChanged += FormationUnderAttackChanged;
                AddActiveRequirementListener(new Pair<object, RequirementType>(null, RequirementType.FormationUnderAttack));
            }

            // Watches the alive status of the non-escort hero now in each target slot and hero
            // changes in the slot; a hero who moves in later is watched only after that slot
            // change triggers a check, which rebuilds all listeners.
            if (req.Requirement == "dead_hero_in_target_slots" && req.Data.ContainsKey("targets")) {
                List<string> targetSlots = req.Data.ListString("targets");
                foreach (string slot in targetSlots) {
                    if (FormationDef.BaseSlotIsOK(ownerSlot, slot)) {
                        foreach (FormationSlot effectSlot in formationDef.ProcessTargetsFromKey(Formation, slot, ownerSlot).Select(s => Formation.Slots[s.ID])) {
                            if (effectSlot.HasHero && !effectSlot.GetHero().IsEscort) {
                                effectSlot.GetHero().OnHeroAliveStatusChanged += HeroStatusChanged;
                                AddActiveRequirementListener(new Pair<object, RequirementType>(effectSlot.GetHero(), RequirementType.HeroAliveStatusChanged));
                            }
                            effectSlot.OnSlotHeroChange += RequirementsSlotChanged;
                            AddActiveRequirementListener(new Pair<object, RequirementType>(effectSlot, RequirementType.SlotChanged));
                        }
                    }
                }
            }

            // Without an owner the sleeping requirement gets no listener.
            if (req.Requirement == "sleeping" && Owner != null) {
                Owner.OnStatusChanged += HeroStatusChanged;
                AddActiveRequirementListener(new Pair<object, RequirementType>(Owner, RequirementType.HeroStatusChanged));
            }

            // Formation movement is followed through the scrolling background's pause and resume
            // events.
            if (req.Requirement == "formation_not_moving") {
                controller.Area.ScrollingBackground.OnPause += FormationStartStop;
                controller.Area.ScrollingBackground.OnResume += FormationStartStop;
                AddActiveRequirementListener(new Pair<object, RequirementType>(null, RequirementType.FormationStartStop));
            }
        }

        /// <summary>
        /// Disables the event handlers first, then unsubscribes once per recorded entry. Each C# -=
        /// removes one delegate instance, so an event subscribed twice, for instance by two
        /// formation_not_moving requirements, is recorded twice and fully undone.
        /// </summary>
        public void RemoveListeners() {
            hasRequirementListeners = false;

            if (requirementListeners == null)
                return;

            foreach (Pair<object, RequirementType> listener in requirementListeners) {
                switch (listener.Second) {
                    case RequirementType.SlotChanged:
                        if (listener.First is FormationSlot) {
                            FormationSlot slot = (FormationSlot)listener.First;
                            slot.OnSlotHeroChange -= RequirementsSlotChanged;
                        }
                        break;
                    case RequirementType.AttackersChanged:
                        if (listener.First is FormationSlot) {
                            FormationSlot slot = (FormationSlot)listener.First;
                            slot.OnAttackingMonstersChanged -= RequirementsSlotChanged;
                        }
                        break;
                    case RequirementType.HeroStatusChanged:
                        if (listener.First is Hero) {
                            Hero hero = (Hero)listener.First;
                            hero.OnStatusChanged -= HeroStatusChanged;
                        }
                        break;
                    case RequirementType.HeroAliveStatusChanged:
                        if (listener.First is Hero) {
                            Hero hero = (Hero)listener.First;
                            hero.OnHeroAliveStatusChanged -= HeroStatusChanged;
                        }
                        break;
                    case RequirementType.FormationStartStop:
                        controller.Area.ScrollingBackground.OnPause -= FormationStartStop;
                        controller.Area.ScrollingBackground.OnResume -= FormationStartStop;
                        break;
                    case RequirementType.FormationUnderAttack:
                        Formation.OnAttackingMonstersChanged -= FormationUnderAttackChanged;
                        break;
                    case RequirementType.OwnerBenched:
                        ActiveCampaign.EventDispatcher.HeroBenched -= OwnerBenchedChanged;
                        break;
                    case RequirementType.OwnerUnbenched:
                        ActiveCampaign.EventDispatcher.HeroUnbenched -= OwnerBenchedChanged;
                        break;
                    case RequirementType.OwnerSlotChanged:
                        ActiveCampaign.EventDispatcher.HeroSlotChanged -= OwnerSlotChanged;
                        break;
                    case RequirementType.TrackedEffect:
                        ActiveCampaign.EventDispatcher.TrackedEffectActivated -= ReqTrackedEffectEvent;
                        ActiveCampaign.EventDispatcher.TrackedEffectDeactivated -= ReqTrackedEffectEvent;
                        break;
                }
            }
            requirementListeners.Clear();
        }

        /// <summary>
        /// Handlers match when their effects share a definition ID and the handlers sit at the same
        /// index in their effects' lists; e.g. the second handlers of two effects from one
        /// definition match, while a first and a second handler do not.
        /// </summary>
        public static bool KeysAreMatching(EffectKeyHandler effectA, EffectKeyHandler effectB) {
            if (effectA.Parent.Def.ID != effectB.Parent.Def.ID) {
                return false;
            }
            if (effectA.Parent.effectKeyHandlers.IndexOf(effectA) != effectB.Parent.effectKeyHandlers.IndexOf(effectB)) {
                return false;
            }
            return true;
        }
        public string Name { get; internal set; }

        /// <summary>
        /// Checks again at most once per event, and only when some requirement names the tracking
        /// name of the effect that changed; runs as a refresh.
        /// </summary>
        void ReqTrackedEffectEvent(ActiveCampaignData e, Effect effect) {
            if (def.Requirements != null && hasRequirementListeners) {
                foreach (EffectRequirement req in def.Requirements) {
                    if (req.Data != null && req.Data.ContainsKey("with_tracked_effect")) {
                        string trackedEffect = req.Data.GetString("with_tracked_effect");
                        if (effect.Def.TrackingName == trackedEffect) {
                            CheckRequirementsAndApplyInternal(true);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks again as a refresh when the owner is benched or unbenched; it skips the
        /// hasRequirementListeners test because the unbench listener is added after RemoveListeners
        /// cleared that flag.
        /// </summary>
        void OwnerBenchedChanged(ActiveCampaignData act, Hero hero) {
            if (hero == Owner) {
                CheckRequirementsAndApplyInternal(true);
            }
        }

        /// <summary>
        /// When the unbenched owner moves, the effect is fully unapplied, dropping it from the
        /// shared set, clearing handlers and calling OnUnapplied, and then checked again so targets
        /// follow the new slot.
        /// </summary>
        void OwnerSlotChanged(ActiveCampaignData act, Hero hero) {
            if (hero == Owner && !hero.Benched) {
                UnApply();
                CheckRequirementsAndApplyInternal(true);
            }
        }

        /// <summary>
        /// Attack counts are ignored; any change triggers a full requirement check while listeners
        /// are live, as do the two handlers below.
        /// </summary>
        void FormationUnderAttackChanged(int reachedHero, int rangedMonsters, int oldReachedHero, int oldRangedMonsters) {
            if (hasRequirementListeners) {
                CheckRequirementsAndApply();
            }
        }


        void FormationStartStop() {
            if (hasRequirementListeners) {
                CheckRequirementsAndApply();
            }
        }

        void HeroStatusChanged(Hero obj) {
            if (hasRequirementListeners) {
                CheckRequirementsAndApply();
            }
        }

        /// <summary>
        /// Adapter for the attacking-monsters event signature so one method serves both slot
        /// events.
        /// </summary>
        protected void RequirementsSlotChanged(FormationSlot slot, FormationSlot.AttackingMonsterChangeType type) {
            RequirementsSlotChanged(slot);
        }

        protected void RequirementsSlotChanged(FormationSlot slot) {
            if (hasRequirementListeners) {
                CheckRequirementsAndApply();
            }
        }

        #region BonusStuff
        //BONUS STUFF
        protected double bonusMult = 1.0;
        /// <summary>
        /// Starts at the neutral 1.0 and is replaced by CalculateBonus from the source's
        /// effect_bonuses_mult chain or by a static value passed to SetStaticBonusMult.
        /// </summary>
        public double BonusMult {
            get {
                return bonusMult;
            }
        }
        /// <summary>
        /// Starts at 0, the neutral additive bonus, and is replaced by the effect_bonuses_add chain
        /// or a static value.
        /// </summary>
        protected double bonusAdditive = 0;
        public double BonusAdditive {
            get {
                return bonusAdditive;
            }
        }
        /// <summary>
        /// A value pins the multiplier and pushes it to the keys only if it differs; e.g. passing
        /// 1.5 when bonusMult is 1.0 updates every key, passing 1.5 again does nothing. Null
        /// releases an earlier pin and recomputes from the source; with no pin it does nothing.
        /// </summary>
        public void SetStaticBonusMult(double? bonus) {
            if (bonus != null) {
                staticBonusMult = true;
                //if the bonus is different, recalculate
                if (bonusMult != (double)bonus)
                {
                    bonusMult = (double)bonus;
                    UpdateBonus();
                }
            } 
            //if previously set, but no bonusMult, recalculate
            else if (staticBonusMult) {
                staticBonusMult = false;
                CalculateBonus();
            }
        }
        /// <summary>
        /// Same rules as SetStaticBonusMult for the additive part; the parameter shadows the field,
        /// hence the this qualifier.
        /// </summary>
        public void SetStaticBonusAdditive(double? bonusAdditive) {
            if (bonusAdditive != null) {
                staticBonusAdditive = true;
                //if the additive bonus is different, recalculate
                if (this.bonusAdditive != (double)bonusAdditive)
                {
                    this.bonusAdditive = (double)bonusAdditive;
                    UpdateBonus();
                }
            }
            //if previously set, but no bonusAdditive, recalculate
            else if (staticBonusAdditive) {
                staticBonusAdditive = false;
                CalculateBonus();
            }
        }

        /// <summary>
        /// Routes a change in the source's key collection: a key in the effect_duration_mod chain
        /// recomputes handler timings, a key listed as a buff trigger rebuilds spawned effects, and
        /// anything else recomputes bonuses. Only the first matching branch runs.
        /// </summary>
        protected void BonusEffectChanged(EffectKeyCollection collection, EffectKey effectKey) {
            string effectKeyID = effectKey.ParentEffectKeyHandler.Def.Key;
            if (EffectKeyCollection.EffectInChain(effectKeyID, "effect_duration_mod")) {
                foreach (EffectKeyHandler effectKeyHandler in effectKeyHandlers) {
                    effectKeyHandler.RecalculateEffectTime();
                }
            }
            else if (EffectDef.AddedEffectFromBuffEffect.Keys.Contains(effectKeyID) || EffectDef.AddedGlobalEffectFromBuffEffect.Keys.Contains(effectKeyID)) {
                UpdateAdditionalEffects();
            }
            else {
                CalculateBonus();
            }
        }

        /// <summary>
        /// Reads the source's effect_bonuses_mult chain starting from 1 and effect_bonuses_add
        /// chain starting from 0; e.g. a chain yielding 1.25 with the additive unchanged sets
        /// bonusMult to 1.25 and triggers one UpdateBonus for both. Nothing is pushed when both
        /// values are unchanged.
        /// </summary>
        protected void CalculateBonus() {
            if (effectBonuses == null) {
                return;
            }

            bool bonusChanged = false;
            double newBonusMult = 1;
            if (effectBonuses != null) {
                EffectKeyQueryParams queryParams = new EffectKeyQueryParams (controller, false, true, true, false);
                newBonusMult = effectBonuses.GetEffectChainValue("effect_bonuses_mult", newBonusMult, queryParams);
            }
            if (newBonusMult != bonusMult) {
                //make this new value the same as the bonusMult
                bonusMult = newBonusMult;
                bonusChanged = true;
            }

            double newBonusAdditive = 0;
            if (effectBonuses != null)
            {
                EffectKeyQueryParams queryParams = new EffectKeyQueryParams (controller, false, true, true, false);
                newBonusAdditive = effectBonuses.GetEffectChainValue("effect_bonuses_add", newBonusAdditive, queryParams);
            }
            if (newBonusAdditive != bonusAdditive) {
                //make this new value the same as the bonusAdditive
                bonusAdditive = newBonusAdditive;
                bonusChanged = true;
            }

            //if the bonus changed, recalculate
            if (bonusChanged) {
                UpdateBonus();
            }
        }

        /// <summary>
        /// Pushes the current pair to every owned key and to the handlers' active key handlers,
        /// then refreshes displayed values, descriptions and OnBonusesChanged listeners.
        /// </summary>
        private void UpdateBonus() {
            foreach (EffectKey effectKey in allOwnedEffectKeys) {
                effectKey.SetBonus(bonusMult, bonusAdditive);
            }
            foreach (EffectKeyHandler handler in effectKeyHandlers) {
                handler.UpdateActiveEffectKeyHandlersBonus(bonusMult, bonusAdditive);
            }

            ActiveCampaign.DisplayValuesUpdated(def.HasDPSEffects ? ActiveCampaignData.AnimateDPSMode.Animate : ActiveCampaignData.AnimateDPSMode.DontAnimate);

            FireDescriptionUpdated();

            if (OnBonusesChanged != null) {
                OnBonusesChanged();
            }
        }

        /// <summary>
        /// Runs a duration through the source's effect_duration_mod chain; without a bonus
        /// collection the time comes back unchanged.
        /// </summary>
        public double GetBuffedEffectTime(double time) {
            if (effectBonuses == null) {
                return time;
            }
            return effectBonuses.GetEffectChainValue("effect_duration_mod", time, new EffectKeyQueryParams(controller, false, true, true, false));
        }

        public Action OnBonusesChanged;
        #endregion

        #region Descriptions
        /// <summary>
        /// When set, descriptions use this template through the definition's custom description
        /// path together with CustomDescriptionData.
        /// </summary>
        public string CustomDescription;

        /// <summary>
        /// Base describer labelled with OwnerName and carrying this effect's level source and
        /// growth.
        /// </summary>
        private EffectDescription GetBaseEffectDescriber() {
            EffectDescription describer = new EffectDescription(Formation.GameController, source, EffectDescription.DescriptionType.Normal);
            describer.TargetName = OwnerName;
            def.AddEffectLevelParamsTo(describer, new EffectKeyLevelingParam { LevelSource = LevelSource, Growth = EffectLevelGrowth });
            return describer;
        }

        private Dictionary<string, object> customDescriptionData;
        /// <summary>
        /// The getter lazily copies the definition's description data so edits don't change the
        /// definition; the setter resets to the definition's data and then adds the given entries
        /// on top.
        /// </summary>
        public Dictionary<string, object> CustomDescriptionData {
            get {
                if (customDescriptionData == null) {
                    customDescriptionData = new Dictionary<string, object>(def.DescriptionData);
                }
                return customDescriptionData;
            }
            set {
                if (customDescriptionData == null) {
                    customDescriptionData = new Dictionary<string, object>();
                }
                customDescriptionData.Clear();
                customDescriptionData.AddRange(def.DescriptionData);
                customDescriptionData.AddRange(value);
            }
        }

        /// <summary>
        /// Builds hero-independent text: the definition's normal or custom description scaled by
        /// bonusMult and BaseAmountForTargets, then any additive bonus clauses and bonus or timer
        /// lines.
        /// </summary>
        public string GetDescription() {

            EffectDescription baseEffectDescriber = GetBaseEffectDescriber();

            string output = string.Empty;
            if (CustomDescription != null) {
                output = Def.GetCustomEffectDescription(CustomDescription, CustomDescriptionData, baseEffectDescriber, EffectDescription.DescriptionType.Normal, bonusMult, true, BaseAmountForTargets);
            }
            else {
                output = Def.GetEffectDescription(baseEffectDescriber, EffectDescription.DescriptionType.Normal, bonusMult, true, BaseAmountForTargets);
            }
            
            //add in additive bonuses
            output += GetAdditiveBonusDescription(null);
            //add in additional effect descriptions e.g. timers
            output += GetAdditionalEffectDescriptions(null);

            return output;
        }

        /// <summary>
        /// Describes what this effect does to one hero. Definitions flagged
        /// UseOutgoingDescriptionAlways reuse the outgoing description; otherwise each key applied
        /// to the hero becomes one clause, and the clauses are joined with " and ".
        /// </summary>
        public string GetActiveDescriptionForHero(Hero targetHero) {

            if (def.UseOutgoingDescriptionAlways) {
                string output = string.Empty;
                if (CustomDescription != null) {
                    output = Def.GetCustomEffectDescription(controller, CustomDescription, CustomDescriptionData, source, targetHero, null);
                } else {
                    output = Def.GetEffectDescription(controller, source, targetHero);
                }
                //add in additive bonuses
                output += GetAdditiveBonusDescription(null);
                //add in additional effect descriptions e.g. timers
                output += GetAdditionalEffectDescriptions(null);
                return output;
            }

            List<string> descriptions = new List<string>();

            FormationSlot targetSlot = null;
            // A benched hero or an out-of-range slot ID leaves targetSlot null, which is still
            // passed to GetEffectAmountOnTarget below.
            if (!targetHero.Benched && targetHero.SlotID >= 0 && targetHero.SlotID < controller.Formation.Slots.Count) {
                targetSlot = controller.Formation.Slots[targetHero.SlotID];
            }

            //Adding in Raw tower effect keys in the same handler position
            IEnumerable<EffectKey> handlerKeys = targetHero.EffectKeys.GetEffectKeysFromEffect(this, EffectKeyCollection.ParentMode.IncludeParents);
            //This is the list of effect keys for which applied effect keys could not be found (the linking effect on the target were regenerated),
            //we fallback to the raw key generated by the tower.
            if (handlerKeys.Count(k => k.ParentEffectKeyHandler.Def.Key != "do_nothing") == 0) {
                // Keeps only owned keys aimed at this hero that are not do_nothing and whose
                // definitions allow target-change-safe descriptions.
                handlerKeys = allOwnedEffectKeys.Where(k => {
                    if (k.Target.GetThisAs<Hero>() != targetHero) return false;
                    if (k.ParentEffectKeyHandler.Def.Key == "do_nothing") return false;
                    if (!k.ParentEffectKeyHandler.Def.TargetChangeSafeDescription) return false;
                    return true;
                });
            }
            foreach (EffectKey key in handlerKeys) {
                // The first branch can still hand back do_nothing keys, so they are skipped here.
                if(key.ParentEffectKeyHandler.Def.Key == "do_nothing") {
                    continue;
                }

                EffectDescription describer = new EffectDescription(controller, source, EffectDescription.DescriptionType.Normal);
                def.AddEffectLevelParamsTo(describer, new EffectKeyLevelingParam { LevelSource = LevelSource, Growth = EffectLevelGrowth });
                describer.InitFromEffectString(key.ParentEffectKeyHandler.Def.Key, key.Data, overrideDescription: key.ParentEffectKeyHandler.EffectKeyParams.OverrideKeyDescription);
                describer.Bonus = bonusMult;
                describer.SetTargetHero(targetHero);
                string description = describer.GetDescription();

                // Anything other than full strength is noted as a percentage; e.g. 0.75 reads
                // "(Applied at 75% rate of original)" and 1.25 reads 125%.
                double targetAmount = key.ParentEffectKeyHandler.GetEffectAmountOnTarget(targetSlot);
                if(targetAmount != 1) {
                    description += " (Applied at " + (int)Math.Round (targetAmount * 100) + "% rate of original)";
                }
                descriptions.Add(description);
            }

            // With no qualifying keys this is empty, leaving only bonus and timer text.
            string finalOutput = string.Join(" and ", descriptions.ToArray());
            
            //add in additive bonuses
            finalOutput += GetAdditiveBonusDescription(targetHero);
            //add in additional effect descriptions e.g. timers
            finalOutput += GetAdditionalEffectDescriptions(targetHero);
            return finalOutput;
        }

        /// <summary>
        /// Appends " + " and one clause per additive_formation_ability_bonus key in the source's
        /// collection, parents included, each described with its own key's source; e.g. two keys
        /// give " + A + B". Returns empty without a bonus collection.
        /// </summary>
        public string GetAdditiveBonusDescription(Hero targetHero)
        {
            string bonusDescription = string.Empty;
            if (effectBonuses == null) {
                return bonusDescription;
            }

            IEnumerable<EffectKey> effectKeys = effectBonuses.GetEffectsForOutput("additive_formation_ability_bonus", EffectKeyCollection.ParentMode.IncludeParents);
            foreach (EffectKey key in effectKeys) {
                EffectDescription describer = new EffectDescription(controller, key.Source, EffectDescription.DescriptionType.Bonus);
                def.AddEffectLevelParamsTo(describer, new EffectKeyLevelingParam { LevelSource = LevelSource, Growth = EffectLevelGrowth });
                describer.Bonus = bonusMult;
                describer.InitFromEffectString(key.ParentEffectKeyHandler.Def.Key, key.Data, overrideDescription: key.ParentEffectKeyHandler.EffectKeyParams.OverrideKeyDescription);
                if (targetHero != null)
                {
                    describer.SetTargetHero(targetHero);
                }
                bonusDescription += " + " + describer.GetDescription();
            }


            return bonusDescription;
        }

        public string GetAdditionalEffectDescriptions(Hero targetHero)
        {
            string effectDescription = string.Empty;

            // The first extra line is set apart by a blank line; later lines use a single newline.
            string separator = "\n\n";
            //add in any additional effect descriptions that are specified for the effect
            string bonusDescription = GetBonusDescription(targetHero);
            if (bonusDescription != null) {
                effectDescription += separator + bonusDescription;
                separator = "\n";
            }
            //generate timer description if any
            int? timeLeft = null;
            // An effect-level timer wins; per-target timers are searched only for definitions
            // asking for individual timer descriptions, and only when the effect itself has no
            // timer.
            if (this.HasTimer)
                timeLeft = this.TimeRemaining;

            if (targetHero != null && def.IndividualTargetTimersDesc)
            {
                if (!timeLeft.HasValue)
                {
                    //at first, try by looking for the effect keys that were applied on that hero
                    IEnumerable<EffectKey> individualKeys = targetHero.EffectKeys.GetEffectKeysFromEffect(this, EffectKeyCollection.ParentMode.IncludeParents);
                    foreach (EffectKey key in individualKeys)
                    {
                        if (key.HasTimer)
                        {
                            timeLeft = key.TimeRemaining;
                            break;
                        }
                    }
                }

                //if still haven't found the time, look for the active effect key for the target.
                if (!timeLeft.HasValue)
                {
                    foreach (EffectKey key in allOwnedEffectKeys)
                    {
                        Hero keyTarget = key.Target.GetThisAs<Hero>();
                        // Keys whose target does not resolve to a hero, giving null, are accepted
                        // as well as keys on this hero.
                        if (keyTarget == targetHero || keyTarget == null)
                        {
                            if (key.HasTimer)
                            {
                                timeLeft = key.TimeRemaining;
                                break;
                            }
                        }
                    }
                }
            }


            if (timeLeft != null) {
                string timerDescription = "Time Remaining: " + ((int)timeLeft).FormatTime2(Utils.TimeResolution.Seconds, false, 2);
                effectDescription += separator + timerDescription;
                separator = "\n";
            }
            
            return effectDescription;
        }

        /// <summary>
        /// Uses the first owned key that shows a general bonus, has a positive additive bonus or
        /// forces its bonus display, evaluated in its first collection if it has one or else from
        /// its default amount, and turns the multiplier into a percentage: 1.3 gives 30, 0.8 gives
        /// -20. Returns 0 when no key qualifies.
        /// </summary>
        public double GetGeneralBonusAmount() {
            foreach (EffectKey effectKey in allOwnedEffectKeys) {
                if (effectKey.ParentEffectKeyHandler.Def.BonusDisplay == EffectKeyDef.BonusDisplayType.General || effectKey.BonusAdditive > 0 || effectKey.ParentEffectKeyHandler.EffectKeyParams.ForceShowBonus) {
                    double targetAmount = 1;
                    FormationSlot tSlot = effectKey.Target.GetThisAs<FormationSlot>();
                    if (tSlot != null) {
                        targetAmount = effectKey.ParentEffectKeyHandler.GetEffectAmountOnTarget(tSlot);
                    }
                    double bonusAmount = 0;
                    if (effectKey.Collections.Count > 0) {
                        bonusAmount = effectKey.GetEffectKeyValue(1, new EffectKeyQueryParams(controller, false, true, true, false), EffectKeyCombineMode.Multiplicative, effectKey.Collections.First());
                    }
                    else {
                        bonusAmount = effectKey.GetDefaultComputedAmount();
                    }
                    return (bonusAmount - 1.0) * 100.0;
                }
            }
            return 0;
        }
        #endregion

        #region Additional Calculations
        /// <summary>
        /// Calculations registered on the effect, kept so keys added later through
        /// AddOwnedEffectKey receive them too.
        /// </summary>
        List<AmountFunction> abilityAdditionalCalculations;
        public void AddAdditionalCalculation(AmountFunction calc) {
            if (abilityAdditionalCalculations == null) {
                abilityAdditionalCalculations = new List<AmountFunction>();
            }

            abilityAdditionalCalculations.Add(calc);

            foreach (EffectKey key in allOwnedEffectKeys) {
                key.AddAdditionalCalculation(calc);
            }
        }

        /// <summary>
        /// Does nothing if no calculation was ever added; otherwise removes it from the list and
        /// from every owned key.
        /// </summary>
        public void RemoveAdditionalCalculation(AmountFunction calc) {
            if (abilityAdditionalCalculations != null) {
                abilityAdditionalCalculations.Remove(calc);
                foreach (EffectKey key in allOwnedEffectKeys) {
                    key.RemoveAdditionalCalculation(calc);
                }
            }
        }
        #endregion

        /// <summary>
        /// True if any handler has a timer.
        /// </summary>
        public bool HasTimer
        {
            get
            {
                foreach (EffectKeyHandler handler in effectKeyHandlers)
                {
                    if (handler.HasTimer)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Time left of the first handler with a timer, in handler order; 0 when none has one.
        /// </summary>
        public int TimeRemaining
        {
            get
            {
                foreach (EffectKeyHandler handler in effectKeyHandlers)
                {
                    if (handler.HasTimer)
                    {
                        return handler.TimeLeft;
                    }
                }
                return 0;
            }
        }

        #region Target Setup
        /// <summary>
        /// Uses the first handler that targets the slot; with no handlers, or none targeting it,
        /// returns 1, full strength.
        /// </summary>
        public double GetAbilityAmountOnTarget(FormationSlot target) {
            if(effectKeyHandlers.Count == 0) {
                return 1;
            }
            foreach (EffectKeyHandler effectHandler in effectKeyHandlers) {
                if (effectHandler.DoesTarget(target)) {
                    return effectHandler.GetEffectAmountOnTarget(target);
                }
            }
            return 1;
        }

        /// <summary>
        /// Sample amount from the base handler; 0 when there are no handlers.
        /// </summary>
        public double GetSampleEffectAmount() {
            if (effectKeyHandlers.Count > 0) {
                return effectKeyHandlers[0].GetSampleEffectAmount();
            }
            return 0;
        }

        public bool WasCOTUAddedForHero(Hero hero) {
            return effectKeyHandlers.Any(h => h.WasCOTUAddedForHero(hero));
        }
        #endregion

        /// <summary>
        /// For a Dynamic definition, the first key on the target, parent collections included, that
        /// came from this effect decides: a negative key means debuff, otherwise buff, and no such
        /// key defaults to buff. Other definitions return their fixed type.
        /// </summary>
        public EffectDef.EffectBuffType GetBuffOrDebuffOn(IEffectOwner target) {
            if (def.BuffType == EffectDef.EffectBuffType.Dynamic) {
                IEnumerable<EffectKey> effectKeys = target.EffectKeys.GetAllEffectKeys(EffectKeyCollection.ParentMode.IncludeParents);
                foreach(EffectKey key in effectKeys) {
                    if(key.ParentEffect == this) {
                        return key.ParentEffectKeyHandler.Def.Negative ? EffectDef.EffectBuffType.Debuff : EffectDef.EffectBuffType.Buff;
                    }
                }
                return EffectDef.EffectBuffType.Buff;
            }
            return def.BuffType;
        }

        /// <summary>
        /// With a target hero, the first key this effect applied to that hero that has any bonus
        /// display, a positive additive bonus or a forced display supplies the text. Otherwise the
        /// first owned key with general display, positive additive or forced display is used,
        /// scaled by this effect's amount on the key's slot. Returns null when nothing qualifies,
        /// which adds no bonus line.
        /// </summary>
        public string GetBonusDescription(Hero targetHero) {
            if (targetHero != null) {
                IEnumerable<EffectKey> effectKeys = targetHero.EffectKeys.GetEffectKeysFromEffect(this, EffectKeyCollection.ParentMode.IncludeParents);
                foreach (EffectKey key in effectKeys) {
                    if (key.ParentEffectKeyHandler.Def.BonusDisplay != EffectKeyDef.BonusDisplayType.None || key.BonusAdditive > 0 || key.ParentEffectKeyHandler.EffectKeyParams.ForceShowBonus) {
                        return key.GetBonusString(controller, EffectActive);
                    }
                }
            }
            foreach (EffectKey effectKey in allOwnedEffectKeys) {
                if (effectKey.ParentEffectKeyHandler.Def.BonusDisplay == EffectKeyDef.BonusDisplayType.General || effectKey.BonusAdditive > 0 || effectKey.ParentEffectKeyHandler.EffectKeyParams.ForceShowBonus) {
                    double targetAmount = 1;
                    FormationSlot tSlot = effectKey.Target.GetThisAs<FormationSlot>();
                    if (tSlot != null) {
                        targetAmount = GetAbilityAmountOnTarget(tSlot);
                    }
                    return effectKey.GetBonusString(controller, EffectActive, targetAmount);
                }
            }
            return null;
        }

        #region Description Events

        public Action<Effect> OnDescriptionUpdated { get; set; }

        /// <summary>
        /// Notifies the instance callback and, for formation abilities, the campaign-wide
        /// bonus-changed event; UpdateBonus calls this after every bonus change.
        /// </summary>
        public void FireDescriptionUpdated() {
            if (OnDescriptionUpdated != null) {
                OnDescriptionUpdated(this);
            }
            if (def.IsFormationAbility) {
                ActiveCampaign.EventDispatcher.FireFormationAbilityBonusChanged(this);
            }
        }

        #endregion

        /// <summary>
        /// Mirrors IsFormationAbility.
        /// </summary>
        public bool HasArrows {
            get {
                return def.IsFormationAbility;
            }
        }

        /// <summary>
        /// Scale passed to the definition's description calls in GetDescription; defaults to full
        /// strength.
        /// </summary>
        public double BaseAmountForTargets = 1.0;

    }
}
