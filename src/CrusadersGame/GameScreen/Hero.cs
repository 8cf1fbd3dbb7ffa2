/*
 * Models one party member, either a hero or an escort, and owns its level, health, temporary HP,
 * upgrades, attacks and cooldowns together with the effect keys that change them. Init or
 * InitEscort runs Setup, which builds the effect collection and registers callbacks so that stat
 * keys recompute max health, cooldowns, the base attack and blocked properties. InitActive must
 * come after Setup because its steps read that collection. InitActive also stores the controller
 * that most later calls use, copies the upgrades, reapplies purchased ones and starts the escort
 * and permanent effects. Slot moves arrive through SlotUpdated and HeroBeingBenched, and health
 * changes run through ChangeHealthBy, SetHealth and KillHero. ReadUserData and GetSaveData persist
 * state, and MarkAsDirty flags changes for non-escorts only.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;
using CrusadersGame.Defs;

using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

using CrusadersGame.Dialogs;
using CrusadersGame.Effects;
using CrusadersGame.GameChanges;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.GameUtils;

namespace CrusadersGame.GameScreen {
	/// <summary>
	/// Besides owning effects, the hero is an effect source and an ISource of FormationSlot whose
	/// explicit GetAs hands back the slot last set by SetActiveSlot.
	/// </summary>
	public class Hero : IEffectOwner, IEffectSource, ISource<FormationSlot>, ICrusadersObject
	{
		/// <summary>
		/// Collections whose add, remove and amount events this hero is subscribed to.
		/// WatchEffectKeys uses it to avoid subscribing twice, and Remove drains it to unsubscribe
		/// from all of them.
		/// </summary>
		private HashSet<EffectKeyCollection> watchedEffectKeys = new HashSet<EffectKeyCollection>();
		private HeroDef def;
		private ActiveCampaignData activeCampaign;

		/// <summary>
		/// InitEscort chooses Escort or InvincibleEscort from the escort health it is given, and
		/// Init always resets the type to Hero. Alive is true for InvincibleEscort whatever its
		/// health.
		/// </summary>
		public enum HeroType {
			Hero,
			Escort,
			InvincibleEscort,
		}
		public HeroType Type;
		/// <summary>
		/// Escort effect definitions are stored by InitEscort but only become live Effects in
		/// InitActive, once a controller exists. Both effect lists are unapplied and emptied in
		/// Remove.
		/// </summary>
		private List<EffectDef> escortEffectDefs;
		private List<Effect> permanentEffects;
		private List<Effect> escortEffects;
		private CrusadersGameController controller;
		
		/// <summary>
		/// Set only by MarkAsDirty, which skips escorts, so escorts never report unsaved changes.
		/// </summary>
		public bool SaveDataDirty;
		public bool Owned;
		private bool inSeat;

		/// <summary>
		/// True while a slot-changed event is waiting for formation events to be unblocked. It
		/// keeps FireSlotChanged from adding its handler to OnUnblockFormationEvents more than
		/// once.
		/// </summary>
		private bool needsSlotChangedEvent;
		private FormationSlot activeSlot;
		/// <summary>
		/// -1 means the hero has no slot. Setting SlotID to -1 is what fires the benched event.
		/// </summary>
		private int slotId = -1;
		/// <summary>
		/// Starts true. UnbenchHero clears it and HeroBeingBenched sets it again.
		/// </summary>
		public bool Benched = true;

		protected EffectKeyCollection effects;
		/// <summary>
		/// Keys carrying "alternate_attack_sequence" data, added and removed by EffectKeyAdded and
		/// EffectKeyRemoved.
		/// </summary>
		private HashSet<EffectKey> attackAnimationChangers = new HashSet<EffectKey>();
		/// <summary>
		/// At most one running visual per effect key. Each is stopped when its key is removed or
		/// when Remove runs.
		/// </summary>
		private Dictionary<EffectKey, EffectKeyVisual> effectKeyVisuals = new Dictionary<EffectKey, EffectKeyVisual>();
		
		/// <summary>
		/// A null override means the def's own graphic is shown; see HeroGraphic and
		/// HeroPortraitGraphic.
		/// </summary>
		private int? overrideHeroGraphic;
		private int? overrideHeroPortraitGraphic;
		public Action OnHeroGraphicChanged;
		public Action OnHeroPortraitGraphicChanged;

		/// <summary>
		/// Listeners return a Drawable, but every call in this class ignores the returned value.
		/// </summary>
		public delegate Drawable OverlayGraphicEvent(OverlayGraphic overlay);

		public OverlayGraphicEvent OnAddEffectOverlay;
		public OverlayGraphicEvent OnRemoveEffectOverlay;
		public OverlayGraphicEvent OnEffectOverlayChanged;
		/// <summary>
		/// Keyed by the OverlaySource struct value. Each OverlayGraphic carries a reference count,
		/// so several effects can share one overlay.
		/// </summary>
		protected Dictionary<OverlaySource, OverlayGraphic> overlayGraphics = new Dictionary<OverlaySource, OverlayGraphic>();

		/// <summary>
		/// Holds keys with "active_graphic_id" aimed at this hero, mapped to whether their overlay
		/// is currently shown. CheckEffectAmountChanged uses it to add or remove an overlay exactly
		/// once when the amount crosses zero.
		/// </summary>
		private Dictionary<EffectKey, bool> activeGraphicEffects = new Dictionary<EffectKey, bool>();

		/// <summary>
		/// Each tracker groups incoming effect keys by a selector. Formation abilities are grouped
		/// by parent Effect, tracked effects by tracking name, and upgrades by UpgradeDef.
		/// </summary>
		private SourceGroupedEffectKeyTracker<Effect> incomingFormationAbilities;
		/// <summary>
		/// Formation abilities this hero is currently projecting outward, kept by
		/// OutgoingEffectActivated and OutgoingEffectDeactivated.
		/// </summary>
		protected HashSet<Effect> activeFormationAbilities = new HashSet<Effect>();
		private SourceGroupedEffectKeyTracker<string> incomingTrackedEffects;
		private SourceGroupedEffectKeyTracker<UpgradeDef> incomingUpgrades;
		/// <summary>
		/// Cleared while a "disable_hero_properties" key sets attacks_flag to 1. While false,
		/// battle timers freeze and ReadyAttack returns null.
		/// </summary>
		private bool attacksEnabled = true;

		public Action<Effect> OnFormationAbilityAdded;
		public Action<Effect> OnFormationAbilityRemoved;

		/// <summary>
		/// Static countdowns shared by all heroes in the process. Each of these four allows five
		/// debug exception reports in total, and each report decrements its counter.
		/// </summary>
		private static int reportedRead0Health = 5;
		private static int reportedInit0Health = 5;
		private static int reportedSet0Health = 5;
		private static int reportedInjured = 5;
		/// <summary>
		/// Per hero def ID counts of RestoreHealth debug reports, before and after InitHealth. Each
		/// hero reports at most three times in each dictionary.
		/// </summary>
		private static Dictionary<int, int> debuggedRestoreHealth = new Dictionary<int, int>();
		private static Dictionary<int, int> debuggedRestoreHealthPost = new Dictionary<int, int>();
		/// <summary>
		/// The ratio health / MaxHealth recorded by SetHealth. RestoreLastHealthPercent reapplies
		/// it when max health changes or the hero is unbenched. It starts at 1, so a first restore
		/// gives full health.
		/// </summary>
		private double lastHealthPercent = 1;

		/// <summary>
		/// Graphic ID used both for the one-time clip in ActivateTemporaryHP and for the overlay
		/// source that RemoveTempHP and KillHero remove.
		/// </summary>
		public static readonly int TemporaryHPGraphicID = 867;

		/// <summary>
		/// Static scale factors on the time subtracted in UpdateBattleTimers. They apply to every
		/// hero at once.
		/// </summary>
		public static float AdminBaseAttackCooldownMultiplier = 1f;
		public static float AdminUltimateAttackCooldownMultiplier = 1f;

		/// <summary>
		/// Damage popups are taken from this pool, and each popup returns itself to the pool
		/// through ReturnToPool.
		/// </summary>
		private ObjectPool<HeroDamageText> damageTextPool = new ObjectPool<HeroDamageText>();
		private System.Random random = new System.Random();
		/// <summary>
		/// Sound IDs chosen at random in KillHero, depending on the def's animal, female or male
		/// flag.
		/// </summary>
		private int[] killSounds = new int[]{12, 13, 18, 26, 38, 39, 40, 41, 42};
		private int[] femaleDeathSounds = new int[]{43, 44};
		private int[] maleDeathSounds = new int[]{45, 46};

		/// <summary>
		/// The constructor builds three trackers whose selectors map an effect key to a group,
		/// where null means the key is ignored. The first two accept only keys whose target is this
		/// hero: formation-ability keys are grouped by their parent Effect, and keys whose effect
		/// has a TrackingName are grouped by that name. The upgrade tracker takes keys aimed at any
		/// UpgradeDef and groups them under the def that the data set returns for that ID. The
		/// selectors run only later, after Setup has made the effect collection.
		/// </summary>
		public Hero(ActiveCampaignData activeCampaign, HeroDef def) {
			this.activeCampaign = activeCampaign;
			this.def = def;
			baseAttack = def.BaseAttack;

			incomingFormationAbilities = new SourceGroupedEffectKeyTracker<Effect>((key) => {
				var hero = key.Target.GetThisAs<Hero>();
				if (hero == this && key.ParentEffect.Def.IsFormationAbility) {
					return key.ParentEffect;
				}
				return null;
			});
			incomingTrackedEffects = new SourceGroupedEffectKeyTracker<string>((key) => {
				var hero = key.Target.GetThisAs<Hero>();
				if (hero == this && key.ParentEffect.Def.TrackingName != null) {
					return key.ParentEffect.Def.TrackingName;
				}
				return null;
			});
			incomingUpgrades = new SourceGroupedEffectKeyTracker<UpgradeDef>((key) => {
				var upgradeDef = key.Target.GetThisAs<UpgradeDef>();
				if (upgradeDef != null) {
					return CrusadersGameDataSet.Instance.GetUpgradeDefByID(upgradeDef.ID);
				}
				return null;
			});
		}

		public HeroDef Def {
			get {
				return def;
			}
		}

		public bool IsEscort {
			get {
				return Type != HeroType.Hero;
			}
		}

		/// <summary>
		/// Resetting Type before Setup lets an object that was an escort come back as an ordinary
		/// hero.
		/// </summary>
		public void Init(long? timeSinceLastSave = null) {
			Type = HeroType.Hero;
			Setup(timeSinceLastSave);
		}
		/// <summary>
		/// Escort health of 0 or less gives InvincibleEscort and is stored as 0. For example, -5
		/// yields InvincibleEscort with MaxHealth 0 and Alive always true.
		/// </summary>
		public void InitEscort(int escortHealth, List<EffectDef> escortEffectDefs) {
			Type = escortHealth > 0 ? HeroType.Escort : HeroType.InvincibleEscort;
			this.escortHealth = Math.Max(0, escortHealth);
			this.escortEffectDefs = escortEffectDefs;
			Setup();
		}

		/// <summary>
		/// Builds a fresh effect collection bound to the campaign each time it runs, so callbacks
		/// from a removed run are not carried over. Callbacks are registered by key name and fire
		/// when keys of that name change. WatchEffectKeys(this) feeds the hero's own keys into the
		/// trackers and the overlay and visual handlers. InitHealth runs last because MaxHealth
		/// reads the new collection.
		/// </summary>
		protected void Setup(long? timeSinceLastSave = null) {
			attacksEnabled = true;
			effects = new EffectKeyCollection(activeCampaign, this, activeCampaign.EffectKeys);
			effects.AddCallback("max_health_mod", UpdateMaxHealthEffects);
			effects.AddCallback("set_max_health", UpdateMaxHealthEffects);
			effects.AddCallback("dark_helper_effect", UpdateMaxHealthEffects);
			effects.AddCallback("disable_hero_properties", UpdateHeroProperties);
			effects.AddCallback("receive_all_formation_abilities", RetargetAllFormationEffects);
			effects.AddCallback("base_attack_speed_mod", CalculateAttackCooldownReduction);
			effects.AddCallback("attack_timer_mod", CalculateAttackCooldownReduction);
			effects.AddCallback("base_attack_speed_decrease_next_attack", CalculateAttackCooldownReduction);
			effects.AddCallback("ult_attack_speed_mod", CalculateUltimateCooldownReduction);
			effects.AddCallback("reduce_ultimate_cooldown", CalculateUltimateCooldownReduction);
			effects.AddCallback("ultimate_cooldown_override", CalculateUltimateCooldownReduction);
			effects.EffectKeyAmountChanged += CheckEffectAmountChanged;
			
			effects.AddCallback("change_base_attack", UpdateBaseAttack);

			// Own collection is added to the watched set here, so Remove later unsubscribes it
			// along with upgrade and ability collections.
			WatchEffectKeys(this);
			
			InitHealth(timeSinceLastSave);
		}

		/// <summary>
		/// Each field is overwritten only when its key is present, so missing keys keep the current
		/// values. Stored health may be negative, which marks an injury countdown (see Injured).
		/// </summary>
		public void ReadUserData(Dictionary<string, object> data) {
			if (data.ContainsKey("health")) {
				health = data.Double("health");
			}
			if (data.ContainsKey("level")) {
				_level = data.Int("level");
			}
			if (data.ContainsKey("upgrades")) {
				purchasedUpgradeIds = new HashSet<int>(data.ListInt("upgrades", null, true));
			}
			// Debug-only report of a leveled hero loading with zero health during a transition. It
			// runs only while the shared budget of five lasts and only when a controller is set.
			if (Type == HeroType.Hero && health == 0 && _level > 0 && reportedRead0Health > 0 && activeCampaign.UserData.DebugHeroHealth && controller != null && controller.Transistioning) {
				--reportedRead0Health;
				ServerRequests.Instance.ReportException("(" + GameSettings.Instance.InstanceID + ") ReadUserData() Hero " + def.Name + ", set to 0/" + MaxHealth.FormatBigNumber() + "\n" + Environment.StackTrace);
			}
			if (data.ContainsKey("grind_time")) {
				GrindTime = data.Int("grind_time");
			}
			if (data.ContainsKey("disenchant")) {
				LocalDisenchantPoints = data.Int("disenchant");
			}
			if (data.ContainsKey("owned")) {
				Owned = data.Int("owned") == 1;
			}
			// "owned" is read before "in_seat" in this method, so a seat flag is kept only for a
			// hero that is owned.
			if (data.ContainsKey("in_seat")) {
				inSeat = Owned && data.Int("in_seat") == 1;
			}
		}

		/// <summary>
		/// Set by InitActive and cleared through ClearInitTimeWillBeInFormationFlag.
		/// </summary>
		public bool InitTimeWillBeInFormation { get; private set; }
		public void ClearInitTimeWillBeInFormationFlag() {
			InitTimeWillBeInFormation = false;
		}

		/// <summary>
		/// The controller is stored first because AddUpgrade, the Effect constructors and the
		/// cooldown calculations below all use it. UpdateHeroUpgrades appends copies to allUpgrades
		/// with Dictionary.Add, which throws on a repeated ID, so that dictionary must be empty
		/// beforehand. RedoSpecializationChoices clears it before calling.
		/// </summary>
		public void InitActive(CrusadersGameController controller, bool initTimeWillBeInFormation) {
			this.controller = controller;
			InitTimeWillBeInFormation = initTimeWillBeInFormation;
			UpdateHeroUpgrades();
			// Purchased upgrades are reapplied with firstTimePurchased false, so loading does not
			// reset the ultimate cooldown. Each upgrade's collection is watched whether purchased
			// or not, so keys added on it later reach the trackers.
			foreach (UpgradeDef upgradeDef in allUpgradesOrdered) {
				if (upgradeDef.IsPurchased) {
					AddUpgrade(upgradeDef, controller, false);
				}
				WatchEffectKeys(upgradeDef);
				// Upgrades that unlock an ability also watch that ability's collection. The
				// ability ID is the first parameter of the upgrade's effect string, read with a
				// default of 0.
				if (upgradeDef.EffectDef.BaseEffectKeyParams.OriginalEffectKey == "unlock_ability") {
					AbilityDef abilityDef = CrusadersGameDataSet.Instance.GetAbilityDefByID(CrusadersUtils.EffectParam<int>(upgradeDef.EffectDef.BaseEffectKeyParams.OriginalEffectString, 0, 0));
					WatchEffectKeys(abilityDef);
				}
			}
			SetFullyEquipped();
			// Escort and permanent effects use the hero as source, target and owner, and are
			// applied only if their requirements pass.
			if (escortEffectDefs != null) {
				escortEffects = new List<Effect>();
				foreach (var escortEffectDef in escortEffectDefs) {
					Effect effect = new Effect(controller, this, escortEffectDef, this);
					effect.Owner = this;
					effect.CheckRequirementsAndApply();
					escortEffects.Add(effect);
				}
			}
			if(def != null && def.PermanentEffects != null) {
				permanentEffects = new List<Effect>();
				foreach(var permanentEffectDef in def.PermanentEffects) {
					Effect effect = new Effect(controller, this, permanentEffectDef, this);
					effect.Owner = this;
					effect.CheckRequirementsAndApply();
					permanentEffects.Add(effect);
				}
			}

			// The cooldown callbacks fire only on later key changes, so both cooldowns are
			// computed once here from the state just built.
			CalculateAttackCooldownReduction();
			CalculateUltimateCooldownReduction();
		}

		/// <summary>
		/// Idempotent: a collection already in the set is skipped, so handlers are never attached
		/// twice to the same collection.
		/// </summary>
		private void WatchEffectKeys(IEffectOwner effectKeyOwner) {
			if (watchedEffectKeys.Contains(effectKeyOwner.EffectKeys)) {
				return;
			}
			watchedEffectKeys.Add(effectKeyOwner.EffectKeys);
			incomingFormationAbilities.AddEffectKeyCollection(effectKeyOwner.EffectKeys);
			IncomingTrackedEffects.AddEffectKeyCollection(effectKeyOwner.EffectKeys);
			incomingUpgrades.AddEffectKeyCollection(effectKeyOwner.EffectKeys);
			effectKeyOwner.EffectKeys.EffectKeyAdded += EffectKeyAdded;
			effectKeyOwner.EffectKeys.EffectKeyRemoved += EffectKeyRemoved;
			effectKeyOwner.EffectKeys.EffectKeyAmountChanged += CheckEffectAmountChanged;
		}
		/// <summary>
		/// The reverse of WatchEffectKeys. A collection that is not being watched is left alone.
		/// </summary>
		private void UnwatchEffectKeys(IEffectOwner effectKeyOwner) {
			if (!watchedEffectKeys.Contains(effectKeyOwner.EffectKeys)) {
				return;
			}
			watchedEffectKeys.Remove(effectKeyOwner.EffectKeys);
			incomingFormationAbilities.RemoveEffectKeyCollection(effectKeyOwner.EffectKeys);
			incomingTrackedEffects.RemoveEffectKeyCollection(effectKeyOwner.EffectKeys);
			incomingUpgrades.RemoveEffectKeyCollection(effectKeyOwner.EffectKeys);
			effectKeyOwner.EffectKeys.EffectKeyAdded -= EffectKeyAdded;
			effectKeyOwner.EffectKeys.EffectKeyRemoved -= EffectKeyRemoved;
			effectKeyOwner.EffectKeys.EffectKeyAmountChanged -= CheckEffectAmountChanged;
		}

		/// <summary>
		/// Tears down everything Setup and InitActive attached so the object can be set up again.
		/// The collection's keys are removed first, then upgrade effects are unapplied and
		/// forgotten, trackers emptied and event handlers detached.
		/// </summary>
		public void Remove() {
			attacksEnabled = true;
			effects.Remove();
			HealthChanged = null; // Remove these because we may want to reuse this Hero.
			activeGraphicEffects.Clear();
			foreach (Effect effect in effectsByUpgradeId.Values) {
				effect.UnApply();
			}
			effectsByUpgradeId.Clear();
			effects.EffectKeyAdded -= EffectKeyAdded;
			effects.EffectKeyRemoved -= EffectKeyRemoved;
			incomingFormationAbilities.ClearSources();
			incomingTrackedEffects.ClearSources();
			incomingUpgrades.ClearSources();

			// Each UnwatchEffectKeys call removes one entry from the set, so the loop ends once
			// every watched collection, found through its Owner, has been released.
			while(watchedEffectKeys.Count > 0) {
				UnwatchEffectKeys(watchedEffectKeys.First().Owner);
			}

			if(escortEffects != null) {
				foreach(var effect in escortEffects) {
					effect.UnApply();
				}
				escortEffects.Clear();
			}
			if(permanentEffects != null) {
				foreach(var effect in permanentEffects) {
				   effect.UnApply();
				}
			   permanentEffects.Clear();
			}

			attackAnimationChangers.Clear();
			foreach (var evisual in effectKeyVisuals.Values) {
				evisual.Stop();
			}
			effectKeyVisuals.Clear();
		}

		/// <summary>
		/// Escorts are never saved, so they neither set SaveDataDirty nor notify the hero handler.
		/// </summary>
		private void MarkAsDirty() {
			if (IsEscort) {
				return;
			}
			SaveDataDirty = true;
			activeCampaign.HeroHandler.MarkAsDirty();
		}

		FormationSlot ISource<FormationSlot>.GetAs() {
			return activeSlot;
		}

		/// <summary>
		/// The setter marks the hero dirty only when the value actually changes.
		/// </summary>
		public bool InSeat {
			get {
				return inSeat;
			}
			set {
				if (inSeat != value) {
					inSeat = value;
					MarkAsDirty();
				}
			}
		}
		/// <summary>
		/// The setter does nothing when the value is unchanged. For non-escorts it fires the
		/// benched event when the value becomes -1 and tells the hero handler to save. Escorts
		/// change slot silently.
		/// </summary>
		public int SlotID {
			get {
				return slotId;
			}
			set {
				if (slotId != value) {
					slotId = value;
					if (!IsEscort) {
						if (slotId == -1) {
							activeCampaign.EventDispatcher.FireHeroBenched(this);
						}
						activeCampaign.HeroHandler.MarkAsDirty();
					}
				}
			}
		}
		/// <summary>
		/// Writes the slot ID directly, skipping the events and dirty marking the SlotID setter
		/// performs.
		/// </summary>
		public void SetInitialSlotId(int slotId) {
			this.slotId = slotId;
		}
		/// <summary>
		/// Returns null while benched or before the controller is initialised. Otherwise it indexes
		/// the formation's Slots by SlotID, so SlotID must be a valid index whenever the hero is
		/// unbenched.
		/// </summary>
		public FormationSlot Slot {
			get {
				if (Benched) {
					return null;
				}
				if (!controller.IsInited) {
					return null;
				}
				return controller.Formation.Slots[SlotID];
			}
		}
		public bool Unbenched {
			get {
				return !Benched;
			}
		}
		/// <summary>
		/// Keeps activeSlot and SlotID in step, with a null slot stored as -1.
		/// </summary>
		private void SetActiveSlot(FormationSlot slot) {
			activeSlot = slot;
			SlotID = activeSlot == null ? -1 : activeSlot.SlotID;
		}

		/// <summary>
		/// The grind timer is stopped so grind time only accrues while fielded. All three trackers
		/// are rechecked after the slot has been cleared, then the hero-changed and slot-changed
		/// events follow.
		/// </summary>
		public void HeroBeingBenched() {
			Benched = true;
			SetActiveSlot(null);
			if (grindTimer.Active) {
				grindTimer.Stop();
			}
			incomingFormationAbilities.Recheck();
			incomingTrackedEffects.Recheck();
			incomingUpgrades.Recheck();
			activeCampaign.EventDispatcher.FireHeroChanged(this);
			FireSlotChanged();
		}
		/// <summary>
		/// While the formation blocks its events, the slot-changed event is deferred. The method
		/// registers itself once on OnUnblockFormationEvents and fires when called again after
		/// unblocking.
		/// </summary>
		private void FireSlotChanged() {
			if (controller.Formation.TempBlockFormationEvents) {
				if (!needsSlotChangedEvent) {
					controller.Formation.OnUnblockFormationEvents += FireSlotChanged;
				}
				needsSlotChangedEvent = true;
			} else {
				needsSlotChangedEvent = false;
				activeCampaign.EventDispatcher.FireHeroSlotChanged(this);
			}
		}
		/// <summary>
		/// A fielded hero that moves only gets a slot-changed event. A benched hero placed into a
		/// slot goes through UnbenchHero instead. Here only the formation-ability and upgrade
		/// trackers are rechecked.
		/// </summary>
		public void SlotUpdated(FormationSlot slot) {
			SetActiveSlot(slot);
			incomingFormationAbilities.Recheck();
			incomingUpgrades.Recheck();
			if (Benched) {
				UnbenchHero(slot.ParentFormation);
			} else {
				FireSlotChanged();
			}
		}

		/// <summary>
		/// Grind time counts minutes, since AddXPWhileAway divides seconds by 60 and NextXPTime
		/// multiplies by 60. The timer is therefore started with 60 and credits one unit per tick.
		/// Health is rescaled to the current max, and cooldowns and upgrade key values are
		/// refreshed for the fielded state.
		/// </summary>
		private void UnbenchHero(Formation formation) {
			Benched = false;
			if (!grindTimer.Active) {
				grindTimer.Start(60, CreditGrindTime, true);
			}
			FireSlotChanged();
			RestoreLastHealthPercent();
			activeCampaign.EventDispatcher.FireHeroUnbenched(this);
			activeCampaign.DisplayValuesUpdated();
			CalculateAttackCooldownReduction();
			CalculateUltimateCooldownReduction();
			foreach (Effect effect in effectsByUpgradeId.Values) { // May contain abilities that were given to the Hero as trackable stuff.
				effect.RefreshKeyValues();
			}
		}
		/// <summary>
		/// Raises grind time by one and fires XP events only when the whole-number XP crosses a
		/// boundary. For example, with XPTime 30, going from 29 to 30 moves EXPPoints from 0 to 1.
		/// </summary>
		private void CreditGrindTime() {
			int originalXP = EXPPoints;
			++GrindTime;
			if (originalXP != EXPPoints) {
				XPIncreased();
			}
			MarkAsDirty();
		}

		// BEGIN Hero Effect Keys
		public EffectKeyCollection EffectKeys {
			get {
				return effects;
			}
		}
		/// <summary>
		/// Also finds keys held by parent collections.
		/// </summary>
		public bool CheckHasEffect(string effectKey) {
			return effects.HasEffect(effectKey, EffectKeyCollection.ParentMode.IncludeParents);
		}
		/// <summary>
		/// Recomputes whatever an amount change touches. The search uses the def key of the changed
		/// key's handler, so chained keys match through EffectInChain, while the next-attack,
		/// cooldown-reduction and override keys are compared by exact name.
		/// </summary>
		private void CheckEffectAmountChanged(EffectKeyCollection collection, EffectKey effectKey) {
			string effectSearchKey = effectKey.ParentEffectKeyHandler.Def.Key;

			bool hasAttackCooldownEffect = EffectKeyCollection.EffectInChain(effectSearchKey, "base_attack_speed_mod") || EffectKeyCollection.EffectInChain(effectSearchKey, "attack_timer_mod");
			if (hasAttackCooldownEffect || effectSearchKey == "base_attack_speed_decrease_next_attack") {
				CalculateAttackCooldownReduction();
			}

			bool hasUltimateCooldownEffect = EffectKeyCollection.EffectInChain(effectSearchKey, "ult_attack_speed_mod");
			if (hasUltimateCooldownEffect || effectSearchKey == "reduce_ultimate_cooldown" || effectSearchKey == "ultimate_cooldown_override") {
				CalculateUltimateCooldownReduction();
			}

			if (EffectKeyCollection.EffectInChain(effectSearchKey, "max_health_mod")) {
				UpdateMaxHealthEffects();
			}

			// For keys marked with-amount-only, the overlay is added when the amount turns
			// non-zero and removed when it returns to zero. The stored flag keeps each transition
			// from being applied twice.
			if (activeGraphicEffects.ContainsKey(effectKey)) {
				if (effectKey.Data.ContainsKey("active_graphic_with_amount_only")) {
					double amt = effectKey.GetDefaultComputedAmount();
					if (amt != 0 && !activeGraphicEffects[effectKey]) {
						AddGraphicOverlayForEffect(effectKey);
						activeGraphicEffects[effectKey] = true;
					} else if (amt == 0 && activeGraphicEffects[effectKey]) {
						RemoveGraphicOverlayForEffect(effectKey);
						activeGraphicEffects[effectKey] = false;
					}
				}
				// The frame (0 when the amount is zero, otherwise 1) is part of the OverlaySource
				// dictionary key. The matching entry is therefore found by graphic and flags
				// alone, removed and re-added under a key with the new frame. The break is
				// required because the dictionary is changed while its keys are being enumerated.
				if (effectKey.Data.ContainsKey("active_graphic_any_amount_frame")) {
					OverlaySource original = new OverlaySource(effectKey.Data);
					int amt = effectKey.GetDefaultComputedAmount() == 0 ? 0 : 1;
					
					foreach (OverlaySource search in overlayGraphics.Keys) {
						if (search.Graphic == original.Graphic && search.ShowFlags == original.ShowFlags) {
							OverlayGraphic og = overlayGraphics[search];
							overlayGraphics.Remove(search);
							original.Frame = amt;
							og.Frame = amt;
							overlayGraphics.Add(original, og);
							OverlayUpdated(og);
							break;
						}
					}
				}
			}
		}

		// Graphic Change Support
		public int? OverrideHeroGraphic {
			get {
				return overrideHeroGraphic;
			}
		}
		/// <summary>
		/// The override from an effect or a blocked rule wins over the def's graphic.
		/// </summary>
		public int HeroGraphic {
			get {
				return overrideHeroGraphic.HasValue ? overrideHeroGraphic.Value : def.Graphic;
			}
		}
		public int HeroPortraitGraphic {
			get {
				return overrideHeroPortraitGraphic.HasValue ? overrideHeroPortraitGraphic.Value : def.PortraitGraphic;
			}
		}

		// Graphic Overlay Support
		protected OverlayGraphic GetGreyscalePortraitOverlay(bool createIfNotFound) {
			OverlayGraphic res = overlayGraphics.Values.FirstOrDefault(o => o.GreyscalePortrait);
			if (res != null || createIfNotFound == false) {
				return res;
			}

			res = new OverlayGraphic() {
				Def = null,
				ShowFlags = OverlayShowFlags.Portrait,
				Count = 0,
				OffsetX = 0,
				OffsetY = 0,
				SortBottom = false,
				GreyscalePortrait = true,
				SequenceFromCount = false
			};
			overlayGraphics.Add(new OverlaySource() {
				Graphic = null,
				ShowFlags = OverlayShowFlags.Portrait,
				Frame = null
			}, res);
			return res;
		}
		/// <summary>
		/// Looks up by the struct's field values. Offsets, sort settings and frame apply only when
		/// the entry is first created, and later calls with other values get the existing entry
		/// unchanged.
		/// </summary>
		protected OverlayGraphic GetOverlayGraphic(OverlaySource src, bool createIfNotFound, double offsetX = 0, double offsetY = 0, bool sortBottom = false, bool sequenceFromCount = false, double sortOffset = 0) {
			if (overlayGraphics.ContainsKey(src)) {
				return overlayGraphics[src];
			} else if (createIfNotFound) {
				OverlayGraphic res = new OverlayGraphic() {
					Def = src.Graphic,
					ShowFlags = src.ShowFlags,
					Count = 0,
					OffsetX = offsetX,
					OffsetY = offsetY,
					SortBottom = sortBottom,
					SequenceFromCount = sequenceFromCount,
					SortOffset = sortOffset,
					Frame = src.Frame
				};
				overlayGraphics.Add(src, res);
				return res;
			}
			return null;
		}


		public void AddGreyscalePortraitOverlay() {
			OverlayGraphic overlay = GetGreyscalePortraitOverlay(true);
			AddOverlayInternal(overlay);
		}
		public void RemoveGreyscalePortraitOverlay() {
			OverlayGraphic overlay = GetGreyscalePortraitOverlay(false);
			if (overlay != null) RemoveOverlayGraphic(overlay);
		}
		/// <summary>
		/// Each call adds one reference and must be balanced by a RemoveOverlayGraphic with an
		/// equal source.
		/// </summary>
		public OverlayGraphic AddOverlayGraphic(OverlaySource src, double x = 0, double y = 0, bool sortBottom = false, bool sequenceFromCount = false, double sortOffset = 0) {
			OverlayGraphic overlay = GetOverlayGraphic(src, true, x, y, sortBottom, sequenceFromCount, sortOffset);
			AddOverlayInternal(overlay);
			return overlay;
		}
		/// <summary>
		/// The first reference fires the add event. Further references only fire the changed event,
		/// for example so a count can be shown.
		/// </summary>
		private void AddOverlayInternal(OverlayGraphic overlay) {
			++overlay.Count;
			if (overlay.Count == 1) {
				if (OnAddEffectOverlay != null) {
					OnAddEffectOverlay(overlay);
				}
			} else {
				OverlayUpdated(overlay);
			}
		}
		public void OverlayUpdated(OverlayGraphic overlay) {
			if (OnEffectOverlayChanged != null) OnEffectOverlayChanged(overlay);
		}
		/// <summary>
		/// Does nothing when no overlay exists for that source.
		/// </summary>
		public void RemoveOverlayGraphic(OverlaySource src) {
			OverlayGraphic overlay = GetOverlayGraphic(src, false);
			if (overlay != null) RemoveOverlayGraphic(overlay);
		}
		/// <summary>
		/// The count never drops below zero. An entry at zero stays in the dictionary hidden, since
		/// OverlayGraphics filters it out, and adding it again fires the add event anew.
		/// </summary>
		public void RemoveOverlayGraphic(OverlayGraphic overlay) {
			if (overlay.Count <= 0) return;
			--overlay.Count;
			if (overlay.Count == 0) {
				if (OnRemoveEffectOverlay != null) {
					OnRemoveEffectOverlay(overlay);
				}
			} else if (overlay.Count > 0) {
				OverlayUpdated(overlay);
			}
		}
		/// <summary>
		/// Bit values, so flags can be combined; UpdateBlocked uses Hero | Portrait, which is 3.
		/// </summary>
		public enum OverlayShowFlags {
			None = 0x0,
			Hero = 0x1,
			Portrait = 0x2,
			Slot = 0x4
		}
		/// <summary>
		/// Identifies an overlay. No custom equality is defined, so dictionary lookups compare the
		/// graphic reference, the flags and the frame.
		/// </summary>
		public struct OverlaySource {
			public GraphicDef Graphic;
			public OverlayShowFlags ShowFlags;
			public int? Frame;
			/// <summary>
			/// The slot flag replaces the Hero flag rather than adding to it, and the frame stays
			/// null unless the data gives one.
			/// </summary>
			public OverlaySource(Dictionary<string, object> details) {
				 Graphic = GraphicFactory.Instance.GetGraphicDefByID(details.Int("active_graphic_id"));
				 ShowFlags = OverlayShowFlags.Hero;
				 if (details.ContainsKey("active_graphic_slot") && details.Bool("active_graphic_slot")) {
					  ShowFlags = OverlayShowFlags.Slot;
				 }
				 Frame = details.ContainsKey("active_graphic_frame") ? details.Int("active_graphic_frame") : (int?)null;
			}
		}
		/// <summary>
		/// A reference type, so views holding it see later changes to Count and Frame made through
		/// OverlayUpdated.
		/// </summary>
		public class OverlayGraphic {
			public GraphicDef Def;
			public OverlayShowFlags ShowFlags;
			public int Count;
			public double OffsetX, OffsetY, SortOffset;
			public bool SortBottom, GreyscalePortrait, SequenceFromCount;

			public int? Frame;
		}

		public IEnumerable<EffectKey> AttackAnimationChangers {
			get {
				return attackAnimationChangers;
			}
		}
		/// <summary>
		/// Only overlays with at least one live reference are returned.
		/// </summary>
		public IEnumerable<OverlayGraphic> OverlayGraphics {
			get {
				return overlayGraphics.Values.Where(overlay => overlay.Count > 0);
			}
		}

		/// <summary>
		/// Overlays and visuals start only for keys whose target is this hero. An owner-only flag,
		/// or a zero amount under with-amount-only, records the key as hidden so a later amount
		/// change can show it. Dictionary.Add throws if the same key is added twice.
		/// </summary>
		protected void EffectKeyAdded(EffectKeyCollection collection, EffectKey effectKey) {
			if (effectKey.Data.ContainsKey("active_graphic_id") && effectKey.Target.GetThisAs<Hero>() == this) {
				bool showGraphic = true;
				if (effectKey.Data.ContainsKey("active_graphic_owner_only")) {
					if (effectKey.Data.Bool("active_graphic_owner_only")) {
						showGraphic = false;
					}
				}
				if (effectKey.Data.ContainsKey("active_graphic_with_amount_only")) {
					if (effectKey.Data.Bool("active_graphic_with_amount_only") && effectKey.GetDefaultComputedAmount() == 0) {
						showGraphic = false;
					}
				}
				activeGraphicEffects.Add(effectKey, showGraphic);
				if (showGraphic) {
					AddGraphicOverlayForEffect(effectKey);
				}
			}
			if (effectKey.Data.ContainsKey("visual_effect") && effectKey.Target.GetThisAs<Hero>() == this) {
				if(!effectKeyVisuals.ContainsKey(effectKey)) {
					// The first comma-separated token picks the visual. Unknown types start
					// nothing, and a key that already has a visual is skipped.
					string[] effectParams = effectKey.Data.GetString("visual_effect").Split(',');
					string effectType = effectParams[0];
					EffectKeyVisual visual = null;
					switch (effectType) {
						case "stars":
							visual = new EffectStars();
							break;
						case "red_sparks":
							visual = new EffectRedSparks();
							break;
						case "greyscale":
							visual = new EffectGreyscale(controller);
							break;
					}
					if(visual != null) {
						visual.Start(this);
						effectKeyVisuals.Add(effectKey, visual);
					}
				}
			}
			// Unlike the overlay and visual branches, these graphic overrides do not check the
			// key's target. The first replaces both the world and the portrait graphic.
			if (effectKey.Data.ContainsKey("change_crusader_graphic_id")) {
				int newGraphic = effectKey.Data.Int("change_crusader_graphic_id");
				SetOverrideHeroGraphic(newGraphic);
				SetOverrideHeroPortraitGraphic(newGraphic);
			}
			if (effectKey.Data.ContainsKey("change_crusader_world_graphic_id")) {
				int newGraphic = effectKey.Data.Int("change_crusader_world_graphic_id");
				SetOverrideHeroGraphic(newGraphic);
			}
			if (effectKey.Data.ContainsKey("change_crusader_portrait_graphic_id")) {
				int newGraphic = effectKey.Data.Int("change_crusader_portrait_graphic_id");
				SetOverrideHeroPortraitGraphic(newGraphic);
			}
			if (effectKey.Data.ContainsKey("alternate_attack_sequence")) {
				attackAnimationChangers.Add(effectKey);
			}
		}
		/// <summary>
		/// The overlay source comes from the key's data. When any-amount-frame is set, the frame is
		/// forced to 0 for a zero amount and 1 otherwise, so it matches the key that
		/// CheckEffectAmountChanged later rewrites. Optional position and sorting values default to
		/// zero or false when absent.
		/// </summary>
		private void AddGraphicOverlayForEffect(EffectKey effectKey) {
			int graphicId = effectKey.Data.Int("active_graphic_id");
			GraphicDef gDef = GraphicFactory.Instance.GetGraphicDefByID(graphicId);
			OverlayShowFlags showFlags = OverlayShowFlags.Hero;
			if (effectKey.Data.ContainsKey("active_graphic_slot") && effectKey.Data.Bool("active_graphic_slot")) {
				showFlags = OverlayShowFlags.Slot;
			}
			int? frame = effectKey.Data.ContainsKey("active_graphic_frame") ? (int?)effectKey.Data.Int("active_graphic_frame") : null;
			if (effectKey.Data.ContainsKey("active_graphic_any_amount_frame")) {
				frame = effectKey.GetDefaultComputedAmount() == 0 ? 0 : 1;
			}

			OverlaySource og = new OverlaySource(effectKey.Data);
			og.Frame = frame;
			AddOverlayGraphic(og,
				 effectKey.Data.ContainsKey("active_graphic_x") ? effectKey.Data.Double("active_graphic_x") : 0,
				 effectKey.Data.ContainsKey("active_graphic_y") ? effectKey.Data.Double("active_graphic_y") : 0,
				 effectKey.Data.ContainsKey("active_graphic_under") ? effectKey.Data.Bool("active_graphic_under") : false,
				 effectKey.Data.ContainsKey("active_graphic_use_count") ? effectKey.Data.Bool("active_graphic_use_count") : false,
				 effectKey.Data.ContainsKey("active_graphic_sort_offset") ? effectKey.Data.Double("active_graphic_sort_offset") : 0
				 );
		}
		/// <summary>
		/// An overlay is removed if the key targeted this hero or was tracked. An untracked key
		/// defaults to shown. The graphic overrides are cleared to null, which restores the def's
		/// graphics.
		/// </summary>
		protected void EffectKeyRemoved(EffectKeyCollection collection, EffectKey effectKey) {
			if (effectKey.Data.ContainsKey("active_graphic_id")) {
				if (effectKey.Target.GetThisAs<Hero>() == this || activeGraphicEffects.ContainsKey(effectKey)) {
					bool showGraphic = activeGraphicEffects.GetValueOrDefault(effectKey, true);
					activeGraphicEffects.Remove(effectKey);
					if (showGraphic) {
						RemoveGraphicOverlayForEffect(effectKey);
					}
				}
			}
			if (effectKeyVisuals.ContainsKey(effectKey)) {
				effectKeyVisuals[effectKey].Stop();
				effectKeyVisuals.Remove(effectKey);
			}
			if (effectKey.Data.ContainsKey("change_crusader_graphic_id")) {
				SetOverrideHeroGraphic(null);
				SetOverrideHeroPortraitGraphic(null);
			}
			if (effectKey.Data.ContainsKey("change_crusader_world_graphic_id")) {
				SetOverrideHeroGraphic(null);
			}
			if (effectKey.Data.ContainsKey("change_crusader_portrait_graphic_id")) {
				SetOverrideHeroPortraitGraphic(null);
			}
			if (effectKey.Data.ContainsKey("alternate_attack_sequence")) {
				attackAnimationChangers.Remove(effectKey);
			}
		}
		/// <summary>
		/// The source is rebuilt the same way AddGraphicOverlayForEffect built it, with the frame
		/// taken from the current amount, so it matches the stored entry.
		/// </summary>
		private void RemoveGraphicOverlayForEffect(EffectKey effectKey) {
			OverlaySource og = new OverlaySource(effectKey.Data);
			if (effectKey.Data.ContainsKey("active_graphic_any_amount_frame")) {
				og.Frame = effectKey.GetDefaultComputedAmount() == 0 ? 0 : 1;
			}
			RemoveOverlayGraphic(og);
		}
		/// <summary>
		/// The change callback fires even when the value is the same as before.
		/// </summary>
		public void SetOverrideHeroGraphic(int? graphic) {
			overrideHeroGraphic = graphic;
			if (OnHeroGraphicChanged != null) OnHeroGraphicChanged();
		}
		private void SetOverrideHeroPortraitGraphic(int? graphic) {
			overrideHeroPortraitGraphic = graphic;
			if (OnHeroPortraitGraphicChanged != null) OnHeroPortraitGraphicChanged();
		}


		public SourceGroupedEffectKeyTracker<Effect> IncomingFormationAbilities {
			get {
				return incomingFormationAbilities;
			}
		}
		public SourceGroupedEffectKeyTracker<string> IncomingTrackedEffects {
			get {
				return incomingTrackedEffects;
			}
		}
		public SourceGroupedEffectKeyTracker<UpgradeDef> IncomingUpgrades {
			get {
				return incomingUpgrades;
			}
		}

		public IEnumerable<Effect> ActiveFormationAbilities {
			get {
				return activeFormationAbilities;
			}
		}
		/// <summary>
		/// Only formation abilities are recorded, and each only once, so listeners hear about each
		/// ability a single time.
		/// </summary>
		public void OutgoingEffectActivated(Effect effect) {
			if (effect.Def.IsFormationAbility && !activeFormationAbilities.Contains(effect)) {
				activeFormationAbilities.Add(effect);
				if (OnFormationAbilityAdded != null) {
					OnFormationAbilityAdded(effect);
				}
			}
		}
		public void OutgoingEffectDeactivated(Effect effect) {
			if (effect.Def.IsFormationAbility && activeFormationAbilities.Contains(effect)) {
				activeFormationAbilities.Remove(effect);
				if (OnFormationAbilityRemoved != null) {
					OnFormationAbilityRemoved(effect);
				}
			}
		}

		private int _level; // Represents current HERO level.
		/// <summary>
		/// These accumulate across BulkLevelUp calls made with fireEvents false, until
		/// FinalizeBulkHeroUpdate fires the summary events and resets them.
		/// </summary>
		private bool wasNew;
		private int totalLevels;
		protected int disenchantPoints;
		public bool IsFullyEquipped;

		/// <summary>
		/// Values above the handler's maximum level are rejected and reported as bad values, and
		/// the level is left unchanged.
		/// </summary>
		public int Level {
			get {
				return _level;
			}
			set {
				if (value > activeCampaign.HeroHandler.MaxHeroLevel) {
					CrusadersGame.User.UserData.Instance.BadValuesDetected();
					return;
				}
				_level = value;
				MarkAsDirty();
			}
		}
		/// <summary>
		/// Negative health is an injury countdown that RegenHealth raises by one per tick. For
		/// example, Injure(30) needs thirty ticks to reach 0. It writes the field directly, so no
		/// events fire and lastHealthPercent keeps the ratio from before the injury.
		/// </summary>
		public void Injure(double timer) {
			health = -timer;
		}
		/// <summary>
		/// Nothing happens if the hero cannot be bought or the summed cost exceeds gold. Upgrades
		/// are unlocked for the new levels before Level changes. For example, Level 10 and
		/// numLevels 5 unlock required levels 11 to 15. A new hero starts at full health, while
		/// others are rescaled to their previous ratio. A living hero then heals 10% of max per
		/// level, so 5 levels heal 50% with clamping.
		/// </summary>
		public void BulkLevelUp(int numLevels, bool fireEvents = true, bool obtainUpgradesToo = false) {
			UnityEngine.Debug.LogWarning("BULK LEVEL UP! OBTAIN UPGRADES IS " + (obtainUpgradesToo ? "TRUE" : "FALSE"));
			if (activeCampaign.HeroHandler.CanPurchaseHero(def.ID) == false) {
				return;
			}
			bool isNew = Level == 0;
			double cost = FutureLevelCost(numLevels);
			if (activeCampaign.Gold < cost) {
				return;
			}
			double origGold = activeCampaign.Gold;
			activeCampaign.AddGold(-cost, true);
			UnlockUpgradesInLevelRange(Level + 1, numLevels);
			if (obtainUpgradesToo) {
				AddUpgradesInLevelRange(Level + 1, numLevels);
			}
			Level += numLevels;
			if (!Injured) {
				if (isNew) {
					SetHealth(MaxHealth);
				} else {
					RestoreLastHealthPercent();
				}
			}
			if (Health > 0) {
				// Healing with the hero itself as source applies its own healer multiplier and
				// does not trigger ally-heal effects.
				HealHealthFromSource(MaxHealth * 0.10 * numLevels, this);
			}
			if (fireEvents) {
				FireLevelUpEvents(numLevels, isNew);
			} else {
				wasNew |= isNew;
				totalLevels += numLevels;
			}
			UnityGameEngine.Utilities.SoundPlayer.Instance.PlaySound(24, 0.5f, true);
		}
		public void FireLevelUpEvents(int numLevels, bool isNew) {
			if (isNew) {
				activeCampaign.EventDispatcher.FireHeroPurchased(this);
			}
			activeCampaign.EventDispatcher.FireHeroChanged(this);
			activeCampaign.EventDispatcher.FireHeroLeveled(this);
			activeCampaign.DisplayValuesUpdated();
			controller.TutorialEvents.ResetTutorialFlagTime("level_up_available");
		}
		/// <summary>
		/// Fires a purchase event if any batched level-up made the hero new, but no leveled event.
		/// </summary>
		public void FinalizeBulkHeroUpdate() {
			if (wasNew) {
				activeCampaign.EventDispatcher.FireHeroPurchased(this);
			}
			activeCampaign.EventDispatcher.FireHeroChanged(this);
			activeCampaign.DisplayValuesUpdated();
			wasNew = false;
			totalLevels = 0;
		}
		/// <summary>
		/// Adds every upgrade whose required level lies from startingLevel up to startingLevel +
		/// numLevels - 1, then fires an unlock event for each.
		/// </summary>
		public void UnlockUpgradesInLevelRange(int startingLevel, int numLevels) {
			List<UpgradeDef> rangedUpgrades = new List<UpgradeDef>();
			foreach (UpgradeDef upgradeDef in allUpgradesOrdered) {
				if (upgradeDef.RequiredLevel >= startingLevel && upgradeDef.RequiredLevel < startingLevel + numLevels) {
					rangedUpgrades.Add(upgradeDef);
				}
			}
			availableUpgrades.AddRange(rangedUpgrades);
			foreach (UpgradeDef upgradeDef in rangedUpgrades) {
				activeCampaign.EventDispatcher.FireUpgradeUnlocked(upgradeDef);
			}
		}

		/// <summary>
		/// Walks the ordered upgrades, treating the list as sorted by required level.
		/// lastUpgradeLevel tracks the latest purchased upgrade. Candidates are the unpurchased
		/// upgrades at the lowest higher level whose prerequisite is met. Example: 10 bought, two
		/// at 25, one at 50, Level 12. Both 25s are collected, 50 breaks the walk, and the result
		/// is (2, 15). A purchased upgrade at or above the current candidate level clears the
		/// candidates and restarts the search.
		/// </summary>
		private object GetNextUpgradeAlgorithm(bool GetUpgrade)
		{
			List<UpgradeDef> upgrades = new List<UpgradeDef>();
			UpgradeDef lastPurchasedUpgrade = null;
			
			int lastUpgradeLevel = 0;
			int nextUpgradeLevel = int.MaxValue;
			
			foreach (UpgradeDef upgradeDef in allUpgradesOrdered)
			{
				if (upgradeDef.RequiredLevel <= lastUpgradeLevel)
				{
					continue;
				}
				if (upgradeDef.RequiredUpgradeID > 0 && !purchasedUpgradeIds.Contains(upgradeDef.RequiredUpgradeID))
				{
					continue;
				}
				
				if (upgradeDef.IsPurchased)
				{
					lastUpgradeLevel = upgradeDef.RequiredLevel;
					lastPurchasedUpgrade = upgradeDef;
					if (nextUpgradeLevel <= lastUpgradeLevel)
					{
						nextUpgradeLevel = int.MaxValue;
						upgrades.Clear();
					}
					continue;
				}
				
				if (upgradeDef.RequiredLevel > nextUpgradeLevel)
				{
					// Once the hero has already reached the candidate level, the walk continues
					// past higher upgrades instead of stopping.
					if (nextUpgradeLevel <= Level)
					{
						continue;
					}
					break;
				}
				else
				{
					nextUpgradeLevel = upgradeDef.RequiredLevel;
					upgrades.Add(upgradeDef);
				}
			}
			
			if (!GetUpgrade)
			{
				// With no further upgrade the pair is (Level, Level), which reads as complete
				// progress.
				if (nextUpgradeLevel == int.MaxValue)
				{
					return new Pair<int, int>(Level, Level);
				}
				return new Pair<int, int>(Level - lastUpgradeLevel, nextUpgradeLevel - lastUpgradeLevel);
			}
			return upgrades;
		}

		public Pair<int, int> GetProgressToNextUpgrade() {
			return (Pair<int, int>)GetNextUpgradeAlgorithm(false);
		}

		public List<UpgradeDef> GetNextUpgrades() {
			return (List<UpgradeDef>)GetNextUpgradeAlgorithm(true);
		}

		/// <returns>Returns true if all new upgrades were purchased automatically.</returns>
		public bool AddUpgradesInLevelRange(int startingLevel, int numLevels) {
			bool autoPurchasedAll = true;
			List<UpgradeDef> rangedUpgrades = new List<UpgradeDef>();
			foreach (UpgradeDef def in allUpgradesOrdered) {
				if (def.RequiredLevel >= startingLevel && def.RequiredLevel < startingLevel + numLevels) {
					if (def.RequiredUpgradeID <= 0 || IsUpgradePurchased(def.RequiredUpgradeID)) { // Upgrade requirements are in the same level range or not at all.
						rangedUpgrades.Add(def);
					}
				}
			}
			// Check for specialization upgrades.
			var levelToUpgrades = new Dictionary<int, List<UpgradeDef>>();
			foreach (var udef in rangedUpgrades) {
				if (!levelToUpgrades.ContainsKey(udef.RequiredLevel)) {
					levelToUpgrades.Add(udef.RequiredLevel, new List<UpgradeDef>());
				}
				levelToUpgrades[udef.RequiredLevel].Add(udef);
			}
			foreach (var kvp in levelToUpgrades) {
				if (kvp.Value.Count > 1) {
					int upgradeChoiceLevel = kvp.Value[0].RequiredLevel;
					GameDialogs.Instance.ShowSpecializationDialog(controller, kvp.Value, (d) => {
						UpgradeSpecializationSelected(d, upgradeChoiceLevel + 1, numLevels - (upgradeChoiceLevel + 1 - startingLevel));
					});
					autoPurchasedAll = false;
					break;
				} else {
					UpgradeDef ud = kvp.Value[0];
					ud.IsPurchased = true;
					availableUpgrades.Remove(ud);
					purchasedUpgradeIds.Add(ud.ID);
					AddUpgrade(ud, controller, true);
					activeCampaign.EventDispatcher.FireHeroUpgradeAdded(this, ud);
				}
			}
			MarkAsDirty();
			return autoPurchasedAll;
		}

		/// <summary>
		/// Empties the available list, the effect map and the purchased IDs. allUpgrades and the
		/// ordered list keep their copies.
		/// </summary>
		public void ClearUpgrades(bool fireEvents = true) {
			availableUpgrades.Clear();
			effectsByUpgradeId.Clear();
			purchasedUpgradeIds.Clear();
			if (fireEvents) {
				activeCampaign.EventDispatcher.FireHeroChanged(this);
			}
		}

		/// <summary>
		/// Buys the chosen specialization, then continues the level-range pass that the dialog
		/// interrupted.
		/// </summary>
		public void UpgradeSpecializationSelected(UpgradeDef selectedDef, int startingLevel, int numLevels) {
			selectedDef.IsPurchased = true;
			availableUpgrades.Remove(selectedDef);
			purchasedUpgradeIds.Add(selectedDef.ID);
			AddUpgrade(selectedDef, controller, true);
			controller.ActiveCampaignData.EventDispatcher.FireHeroChanged(this);
			activeCampaign.EventDispatcher.FireHeroUpgradeAdded(this, selectedDef);
			AddUpgradesInLevelRange(startingLevel, numLevels);
		}

		public int LocalDisenchantPoints {
			get {
				return disenchantPoints;
			}
			set {
				disenchantPoints = value;
			}
		}
		/// <summary>
		/// A fraction: the global seat-share value starts at 30, is combined additively and divided
		/// by 100, so it is 0.30 when no effects apply.
		/// </summary>
		public double DISENCHANTBONUSRATE {
			get {
				return activeCampaign.EffectKeys.GetEffectKeyValue("global_ep_seat_share_bonus", null, 30, EffectKeyCombineMode.Additive, new EffectKeyQueryParams(null, false, true, true, false, true)) / 100;
			}
		}
		/// <summary>
		/// Sums contributions from every hero sharing this def's seat, read through the global user
		/// data handler. For example, own 100 points plus a seat-mate's 50 give 100 + round(50 ×
		/// 0.30) = 115.
		/// </summary>
		public int TotalDisenchantPoints {
			get {
				int points = 0;
				var seats = CrusadersGame.User.UserData.Instance.HeroHandler.GetHeroesBySeatID(Def.SeatID);
				foreach(var hero in seats) {
					points += hero.GetDisenchantContribution(this);
				}
				return points;
			}
		}
		/// <returns>How much the caller Hero contributes to the <paramref name="inSeatHero"/>.</returns>
		public int GetDisenchantContribution(Hero inSeatHero) {
			if (Def.ID == inSeatHero.Def.ID) {
				return LocalDisenchantPoints;
			}
			if (Def.SeatID == inSeatHero.Def.SeatID) {
				return (int)Math.Round(LocalDisenchantPoints * DISENCHANTBONUSRATE);
			}
			return 0;
		}
		/// <summary>
		/// 25 times a multiplicative global effectiveness multiplier that starts at 1.
		/// </summary>
		public double GetDisenchantEffectiveness() {
			return 25 * activeCampaign.EffectKeys.GetEffectKeyValue("global_ep_effectiveness_mult", null, 1, EffectKeyCombineMode.Multiplicative, new EffectKeyQueryParams(null, false, true, true, false, true));
		}
		/// <summary>
		/// Never below 1. With 115 points and effectiveness 25, the result is 1 + 115 × 25 / 100 =
		/// 29.75.
		/// </summary>
		public double DisenchantMult {
			get {
				double result = (1 + TotalDisenchantPoints * GetDisenchantEffectiveness() / 100);
				return Math.Max(1, result);
			}
		}

		protected bool allowedUpgrades = true;

		public bool AttacksEnabled {
			get {
				return attacksEnabled;
			}
		}

		/// <summary>
		/// Runs whenever a "disable_hero_properties" key changes. The attack flag change fires an
		/// event and resets the slot's graphic state; upgrade and equipment permissions are then
		/// recomputed.
		/// </summary>
		private void UpdateHeroProperties(EffectKeyCollection.EventCallbackType type, string key, EffectKeyCollection collection) {
			var attacksBefore = attacksEnabled;
			attacksEnabled = !CheckEffectsForBlockAttacks();
			if (attacksEnabled != attacksBefore) {
				activeCampaign.EventDispatcher.FireHeroAttacksEnabledChanged(this);
				if (Slot != null) {
					Slot.HeroGraphic.SetNormalGraphicState(null);
				}
			}
			UpdateAllowUpgrades();
			UpdateAllowEquipment();
		}

		private void UpdateAllowEquipment() {
			if (ShouldApplyEquipment) {
				activeCampaign.UserData.LootHandler.EnableHeroEquipment(this);
			} else {
				activeCampaign.UserData.LootHandler.DisableHeroEquipment(this);
			}
		}

		/// <summary>
		/// When this hero gains or loses the receive-all key, every fielded hero's active formation
		/// abilities are asked to pick their targets again.
		/// </summary>
		private void RetargetAllFormationEffects(EffectKeyCollection.EventCallbackType type, string key, EffectKeyCollection collection) {
			foreach (Hero hero in activeCampaign.HeroHandler.Heroes) {
				if (!hero.Benched) {
					foreach (Effect effect in hero.ActiveFormationAbilities) {
						if (effect.EffectActive && effect.Def.IsFormationAbility) {
							effect.RecieveAllFormationAbilitiesRequestsRetarget();
						}
					}
				}
			}
		}

		public List<LootDef> Loot {
			get {
				return activeCampaign.UserData.LootHandler.GetLootByHeroID(def.ID);
			}
		}

		/// <summary>
		/// Returns the first worn item in that slot, or null when none matches.
		/// </summary>
		public LootDef GetLootBySlotID(int slotId) {
			var lootHandler = Loot;
			for(int i = 0; i < lootHandler.Count; i++) {
				if(lootHandler[i].SlotID == slotId) {
					return lootHandler[i];
				}
			}
			return null;
		}

		/// <summary>
		/// Fully equipped means exactly six loot entries for this hero.
		/// </summary>
		public void SetFullyEquipped() {
			IsFullyEquipped = this.Loot.Count == 6;
		}



		/// <summary>
		/// An injured hero has the elapsed time added to its countdown before regeneration resumes;
		/// for example, -100 with 40 elapsed becomes -60. Otherwise health is set to full.
		/// MaxHealth is read with health temporarily set to 1 so it is computed as for a living
		/// hero, and the real value is restored first so SetHealth reports the true change.
		/// </summary>
		public void InitHealth(long? timeSinceLastSave = null) {
			if (Injured) {
				health += timeSinceLastSave == null ? 0 : (long)timeSinceLastSave;
				RegenHealth();
			} else {
				double origHealth = health;
				health = 1;
				double max = MaxHealth;
				health = origHealth;
				SetHealth(max);
				if (Type == HeroType.Hero && health == 0 && !Benched && _level > 0 && reportedInit0Health > 0 && activeCampaign.UserData.DebugHeroHealth && controller != null && controller.Transistioning) {
					--reportedInit0Health;
					ServerRequests.Instance.ReportException("(" + GameSettings.Instance.InstanceID + ") InitHealth() Hero " + def.Name + ", set to 0/" + MaxHealth.FormatBigNumber() + "\n" + Environment.StackTrace);
				}
			}
			if (!Benched) {
				activeCampaign.DisplayValuesUpdated();
			}
		}

		/// <summary>
		/// Anomalies are reported up to three times per hero ID, both before and after InitHealth.
		/// The revived event fires even when the hero is still injured.
		/// </summary>
		public void RestoreHealth() {
			if (Injured || MaxHealth == 0) {
				if (!Benched && CrusadersGame.User.UserData.Instance.DebugHeroHealth && Level > 0) {
					if (!debuggedRestoreHealth.ContainsKey(def.ID) || debuggedRestoreHealth[def.ID] < 3) {
						if (!debuggedRestoreHealth.ContainsKey(def.ID)) {
							debuggedRestoreHealth.Add(def.ID, 0);
						}
						++debuggedRestoreHealth[def.ID];
						ServerRequests.Instance.ReportException("(" + GameSettings.Instance.InstanceID + ") RestoreHealth() Hero " + def.Name + "(" + Level + ") had weird health stuff: " + MaxHealth.FormatBigNumber() + " (" + Injured + ")");
					}
				}
			}
			InitHealth();
			if (health == 0 && !Benched && CrusadersGame.User.UserData.Instance.DebugHeroHealth && Level > 0) {
				if (!debuggedRestoreHealthPost.ContainsKey(def.ID) || debuggedRestoreHealthPost[def.ID] < 3) {
					if (!debuggedRestoreHealthPost.ContainsKey(def.ID)) {
						debuggedRestoreHealthPost.Add(def.ID, 0);
					}
					++debuggedRestoreHealthPost[def.ID];
					ServerRequests.Instance.ReportException("(" + GameSettings.Instance.InstanceID + ") RestoreHealth()-post Hero " + def.Name + "(" + Level + ") had weird health stuff: " + health.FormatBigNumber() + "/" + MaxHealth.FormatBigNumber() + " (" + Injured + ")");
				}
			}
			activeCampaign.EventDispatcher.FireHeroRevived(this);
		}

		public Action<Hero, double> HealthChanged;
		public Action<Hero, double, double> TempHPChanged;
		public Action<Hero> OnHeroAliveStatusChanged;

		/// <summary>
		/// maxTemporaryHP is set by each activation and cleared only by KillHero, so after
		/// absorption it still holds the last activated amount.
		/// </summary>
		private double temporaryHP;
		private double maxTemporaryHP;

		/// <summary>
		/// Only one source's removal callback is kept. It runs when another source takes over, when
		/// the temporary HP is used up, or when the hero dies.
		/// </summary>
		private Effect lastTempHPSource;
		private Action tempHPSourceChangedCallback;

		public double TemporaryHP {
			get {
				return temporaryHP;
			}
		}
		public double MaxTemporaryHP {
			get {
				return maxTemporaryHP;
			}
		}
		/// <summary>
		/// Temporary HP does not stack: it only rises to a larger amount. With 40 held, 100 raises
		/// it to 100 with a gain of 60 and returns true, while 30 changes nothing and returns
		/// false. The clip is played only when fielded.
		/// </summary>
		public bool ActivateTemporaryHP(double amount, Effect source = null, Action whenRemovedCallback = null) { // This action is considered to be taken by the source effect.
			var origTempHP = temporaryHP;
			if (amount > temporaryHP) {
				double gainAmount = (amount - temporaryHP);
				temporaryHP = amount;
				maxTemporaryHP = amount;
				if (source != lastTempHPSource) {
					if (tempHPSourceChangedCallback != null) {
						tempHPSourceChangedCallback();
					}
					tempHPSourceChangedCallback = whenRemovedCallback;
					lastTempHPSource = source;
				}
				if (!Benched) {
					Slot.PlayOneTimeClip(TemporaryHPGraphicID, 0, -100, false);
				}
				FireTempHPChanged();
				activeCampaign.EventDispatcher.FireHeroGaveTemporaryHP(source, this, gainAmount);
				return true;
			}
			return false;
		}
		private void FireTempHPChanged() {
			if (TempHPChanged != null) {
				TempHPChanged(this, temporaryHP, maxTemporaryHP);
			}
		}

		/// <summary>
		/// Does not clamp. The ratio to MaxHealth is recorded, falling back to 1 when max is 0; for
		/// example, 50 of 200 gives 0.25. Change events fire only when the ratio or amount changes,
		/// and the hero is marked dirty only when the raw amount changes.
		/// </summary>
		public void SetHealth(double health) {
			bool wasAlive = Alive;
			double lastHP = lastHealthPercent;
			double prevHP = this.health; // hp amount not percent
			this.health = health;
			if (MaxHealth == 0) {
				lastHealthPercent = 1;
			} else {
				lastHealthPercent = health / MaxHealth;
			}
			if (lastHP != lastHealthPercent || prevHP != health) { // only fire this event if there was an actual change
				if (HealthChanged != null) {
					HealthChanged(this, health - prevHP);
				}
				activeCampaign.EventDispatcher.FireHeroHealthChanged(this);
			}
			if (Type == HeroType.Hero && health == 0 && MaxHealth > 0 && reportedSet0Health > 0 && activeCampaign.UserData.DebugHeroHealth && controller != null && controller.Transistioning) {
				--reportedSet0Health;
				ServerRequests.Instance.ReportException("(" + GameSettings.Instance.InstanceID + ") SetHealth() Hero " + def.Name + ", set to 0/" + MaxHealth.FormatBigNumber() + "\n" + Environment.StackTrace);
			}
			if (prevHP != health) {
				MarkAsDirty();
			}
			if (wasAlive != Alive && OnHeroAliveStatusChanged != null) {
				OnHeroAliveStatusChanged(this);
			}
		}

		public double Health {
			get {
				return health;
			}
		}
		/// <summary>
		/// Escorts use their fixed escort health. Heroes use HPAtLevel at the current level,
		/// including set-max-health overrides.
		/// </summary>
		public double MaxHealth {
			get {
				if (IsEscort) {
					return EscortHealth;
				}
				return HPAtLevel(Level, true);
			}
		}
		public bool Alive {
			get {
				return health > 0 || Type == HeroType.InvincibleEscort;
			}
		}
		/// <summary>
		/// Forces this Hero's health to 1 to get MaxHealth.
		/// </summary>
		/// <returns>Hero's MaxHealth.</returns>
		public double GetMaxHealthIfAlive() {
			// Escorts skip the temporary health swap and return escort health directly.
			if (IsEscort) {
				return EscortHealth;
			}
			var origHealth = health;
			health = 1;
			double max = HPAtLevel(Level, true);
			health = origHealth;
			return max;
		}
		protected int escortHealth;
		public int EscortHealth {
			get {
				return escortHealth;
			}
		}
		/// <summary>
		/// Damage first drains temporary HP. For example, with 30 temporary HP, -50 leaves -20 for
		/// health and 0 temporary HP. The result is clamped to 0 to MaxHealth, and events report
		/// the requested amount alongside the actual change. Reaching exactly 0 kills the hero.
		/// </summary>
		public void ChangeHealthBy(double amount, bool canReviveIfDead = true) {
			double origHealth = health;
			bool damaged = amount < 0;
			if (amount < 0) { // Should only be damage type things
				double temporaryHPReduce = Math.Min(temporaryHP, Math.Abs(amount));
				if (temporaryHPReduce > 0) {
					amount += temporaryHPReduce;
					RemoveTempHP(temporaryHPReduce);
				}
			}
			double newHealth = Math.Max(0, Math.Min(MaxHealth, health + amount));
			if (health != newHealth) {
				SetHealth(newHealth);
				if (damaged) {
					CrusadersGame.User.UserData.Instance.ActiveCampaignData.EventDispatcher.FireHeroDamaged(this, -amount, Math.Max(0, origHealth - health));
				} else {
					CrusadersGame.User.UserData.Instance.ActiveCampaignData.EventDispatcher.FireHeroHealed(this, amount, Math.Max(0, health - origHealth));
				}
				if (health == 0) {
					KillHero(canReviveIfDead);
				}
			}
		}
		/// <summary>
		/// Once temporary HP runs out, its overlay is removed and the source callback runs and is
		/// forgotten.
		/// </summary>
		public void RemoveTempHP(double amount) {
			if (temporaryHP > 0) {
				temporaryHP -= amount;
				if (temporaryHP <= 0) {
					temporaryHP = 0;
					RemoveOverlayGraphic(new OverlaySource() {
						Graphic = GraphicFactory.Instance.GetGraphicDefByID(TemporaryHPGraphicID),
						ShowFlags = OverlayShowFlags.Slot
					});
					if (tempHPSourceChangedCallback != null) {
						tempHPSourceChangedCallback();
					}
					tempHPSourceChangedCallback = null;
					lastTempHPSource = null;
				}
				FireTempHPChanged();
			}
		}

		/// <summary>
		/// Damage is scaled by the damage-type modifier and becomes 0 when the slot parries. Each
		/// reduce-with-limit key subtracts its amount but never goes below its limit percentage of
		/// the pre-limit damage. For example, 1000 damage with limit 20 and amount 900 gives
		/// max(200, 100) = 200. While transitioning, health is untouched but the scaled damage is
		/// still returned.
		/// </summary>
		public double TakeDamage(double amount, IEffectSource source, HeroDamageType damageType = HeroDamageType.Other) {
			double damageCompMult = GetDamageModifier(damageType);
			if (!Benched && controller.Formation.Slots[SlotID].DamageIsParried()) {
				damageCompMult = 0;
			}
			double actualDamage = amount * damageCompMult;
			double actualDamageBeforeLimits = actualDamage;

			foreach (var key in effects.GetEffectsByKey("reduce_damage_with_limit", EffectKeyCollection.ParentMode.IncludeParents, new EffectKeyQueryParams(controller, false, true, true, false, true))) {
				double minDamage = key.Data.Double("limit") / 100 * actualDamageBeforeLimits;
				if (actualDamage > minDamage) {
					actualDamage = Math.Max(minDamage, actualDamage - key.GetDefaultComputedAmount());
				}
			}

			if (!controller.Transistioning) {
				ChangeHealthBy(-actualDamage);
				if (!Benched) {
					PopDamageText(actualDamage);
				}
				Monster sourceMonster = source.GetThisAs<Monster>();
				// Each return-damage key sends its percentage of the base attack's damage back to
				// a living attacking monster. The loop stops after a hit for which DamageMonster
				// returns true.
				if(baseAttack != null && sourceMonster != null && sourceMonster.IsAlive) {
					foreach(var key in effects.GetEffectsByKey("return_damage_when_hit", EffectKeyCollection.ParentMode.IncludeParents, new EffectKeyQueryParams(controller, false, true, true, false, true))){
						double percent = key.GetDefaultComputedAmount() / 100;
						double returnAmount = AttackDamage(baseAttack) * percent;
						sourceMonster.DoMonsterHitEffect(returnAmount);
						if (sourceMonster.DamageMonster(returnAmount, Monster.MonsterDamageCategory.Other, 1, this)) {
							break;
						}
					}
				}
			}
			// Hit procs run only for positive melee or ranged damage. Each targets and is owned by
			// the hero that is the source of the key.
			if (actualDamage > 0 && damageType != HeroDamageType.Other) {
				foreach (EffectKey key in effects.GetEffectsByKey("add_hit_effect_to_source", EffectKeyCollection.ParentMode.IncludeParents, new EffectKeyQueryParams(controller, false, true, true, false, true))) {
					Hero matchingHero = key.Source.GetThisAs<Hero>();
					if (matchingHero != null && key.Data.ContainsKey("hit_effect")) {
						ProcEffect(key, key.Data.DictStrObj("hit_effect"), matchingHero, matchingHero);
					}
				}
			}

			return actualDamage;
		}
		/// <summary>
		/// One popup is active at a time and further hits add to it. Its finish callback clears the
		/// field so the next hit starts a new popup. It needs a fielded hero, because Slot must not
		/// be null.
		/// </summary>
		public void PopDamageText(double modAmount) {
			if (damageText == null) {
				Drawable slot = Slot.HeroGraphic;
				damageText = damageTextPool.GetNextObject();
				damageText.ReturnToPool = damageTextPool.ReturnObject;
				damageText.Play(modAmount, UnityEngine.Color.red, (int)slot.X, (int)Slot.SlotBasePosition.y - def.EyeHeight + 20,
					() => {
						damageText = null;
					}, slot.Parent, slot);
				damageText.Clip.Z = slot.Y + 1;
			} else {
				damageText.AddDamage(modAmount);
			}
		}

		private HeroDamageText damageText;

		public double HealHealth(double amount) {
			return HealHealthInternal(amount, null, null);
		}
		/// <summary>
		/// A generated effect's heal passes no ability ID, so ability-specific healing multipliers
		/// are not applied to it.
		/// </summary>
		public double HealHealthFromSource(double amount, Effect fromEffect) {
			int? id = null;
			IEffectSource source = null;
			if (fromEffect != null) {
				if (!fromEffect.Def.Generated) { // Meaning this was a healing ability and not an on-heal proc.
					id = fromEffect.Def.ID;
				}
				source = fromEffect.Source;
			}
			return HealHealthInternal(amount, id, source);
		}
		public double HealHealthFromSource(double amount, Hero fromHero) {
			return HealHealthInternal(amount, null, fromHero);
		}
		/// <summary>
		/// The amount is multiplied by this hero's healing modifier, the healing hero's healer
		/// modifier and, for abilities, a multiplier filtered by matching ability_id. For example,
		/// 100 with 1.5 and 2 becomes 300. The scaled request is returned, not the actual gain.
		/// Ally-heal procs fire only when health rose and the source was not this hero.
		/// </summary>
		private double HealHealthInternal(double amount, int? fromEffectId, IEffectSource source) {
			double healMult = GetHealModifier();
			if (source != null && source.IsThis<Hero>()) {
				healMult *= source.GetThisAs<Hero>().GetHealFromModifier();
			}
			amount *= healMult;
			if (fromEffectId != null) {
				amount = effects.GetEffectKeyValue("healing_mult_from_ability", null, amount, EffectKeyCombineMode.Multiplicative, new EffectKeyQueryParams(controller, false, true, true, false, true, (effect) => {
					return effect.Data.ContainsKey("ability_id") && effect.Data.Int("ability_id") == fromEffectId.Value;
				}));
			}
			double origHealth = health;
			ChangeHealthBy(amount);
			if (origHealth < health) {
				Hero other = source != null ? source.GetThisAs<Hero>() : null;
				if (other == null || other != this) {
					foreach (var key in effects.GetEffectsByKey("add_ally_effective_heal_effects", EffectKeyCollection.ParentMode.IncludeParents, new EffectKeyQueryParams(controller, false, true, true, false, true))) {
						if (key.Data.ContainsKey("heal_effect")) {
							ProcEffect(key, key.Data.DictStrObj("heal_effect"), this, this);
						}
					}
				}
			}
			return amount;
		}
		/// <summary>
		/// Builds and applies a one-off effect from template data. "$amount" and "$(amount)" become
		/// the base key's computed amount. Each listed copy key is either substituted into the
		/// string or, when no placeholder exists, copied into the proc data. The result is written
		/// back into the dictionary passed in.
		/// </summary>
		private void ProcEffect(EffectKey baseEffect, Dictionary<string, object> procEffect, IEffectOwner target, Hero setOwner) {
			string copy = procEffect.GetString("effect_string");
			double baseEffectmodAmount = baseEffect.GetDefaultComputedAmount();
			copy = copy.Replace("$amount", baseEffectmodAmount.ToString()).Replace("$(amount)", baseEffectmodAmount.ToString());
			if (baseEffect.Data.ContainsKey("copy_keys")) {
				foreach (string copyKey in baseEffect.Data.ListString("copy_keys", null, true)) {
					if (baseEffect.Data.ContainsKey(copyKey)) {
						if (copy.Contains("$" + copyKey)) {
							copy = copy.Replace("$" + copyKey, string.Empty + baseEffect.Data[copyKey]);
						} else if (copy.Contains("$(" + copyKey + ")")) {
							copy = copy.Replace("$(" + copyKey + ")", string.Empty + baseEffect.Data[copyKey]);
						} else {
							procEffect[copyKey] = baseEffect.Data[copyKey].CopyObject();
						}
					}
				}
			}
			procEffect["effect_string"] = copy;
			EffectDef eDef = EffectDef.GetEffectDefFromString(null, procEffect);
			IEffectSource origSource = baseEffect.Source;
			string overrideOwnerName = null;
			// With override_from the effect gets a named simple source, and the owner is not set;
			// the owner name is overridden only after the effect is applied.
			if (baseEffect.Data.ContainsKey("override_from")) {
				overrideOwnerName = baseEffect.Data.GetString("override_from");
				origSource = new CrusadersGame.Effects.SimpleEffectSource(overrideOwnerName);
			}
			Effect adhocEffect = new Effect(controller, origSource, eDef, target);
			adhocEffect.BaseEffectKey.Amount = baseEffectmodAmount;
			adhocEffect.RequiresActiveOwner = false;
			if (overrideOwnerName == null) {
				adhocEffect.Owner = setOwner;
			}
			adhocEffect.RemoveOnFinish();
			adhocEffect.CheckRequirementsAndApply();
			if (overrideOwnerName != null) {
				adhocEffect.OverrideOwnerName(overrideOwnerName);
			}
		}

		public Action<Hero, double, double, double> OnPerformedHeal;

		public void PerformedHeal(Hero target, double triedAmount, double scaledAmount, double realAmount) {
			if (OnPerformedHeal != null) OnPerformedHeal(target, triedAmount, scaledAmount, realAmount);
		}

		/// <summary>
		/// Temporary HP is cleared before SetHealth(0) so the death is not absorbed. Listeners of
		/// the pre-killed event may revive the hero, so the killed event and any death wipe happen
		/// only if the hero is still dead. The wipe triggers when the current rule lists this
		/// hero's slot.
		/// </summary>
		private void KillHero(bool canRevive) {
			if (temporaryHP > 0) {
				temporaryHP = 0;
				maxTemporaryHP = 0;
				RemoveOverlayGraphic(new OverlaySource() {
					Graphic = GraphicFactory.Instance.GetGraphicDefByID(TemporaryHPGraphicID),
					ShowFlags = OverlayShowFlags.Slot
				});
				if (tempHPSourceChangedCallback != null) {
					tempHPSourceChangedCallback();
				}
				tempHPSourceChangedCallback = null;
				lastTempHPSource = null;
			}
			SetHealth(0);
			CrusadersGame.User.UserData.Instance.ActiveCampaignData.EventDispatcher.FireHeroPreKilled(this, canRevive);
			activeCampaign.DisplayValuesUpdated();
			if (!Alive) {
				CrusadersGame.User.UserData.Instance.ActiveCampaignData.EventDispatcher.FireHeroKilled(this);
				GameRules.HeroDeathWipeData wipeDef = activeCampaign.CurrentRules.HeroDeathWipes.UpdateAndGetCurrentChange(activeCampaign.CurrentAreaLevel);
				if (!Benched && wipeDef != null && wipeDef.SlotIDs.Contains(activeSlot.SlotID)) {
					controller.Formation.ActivateWipeAll(this, wipeDef.KillGraphic);
				}
			}
			// The animal flag is checked before the female and male flags. Defs with none of the
			// three play no death sound.
			if (this.def.IsAnimal) {
				int choice = this.random.Next(this.killSounds.Length);
				UnityGameEngine.Utilities.SoundPlayer.Instance.PlaySound(this.killSounds[choice], 0.5f, true);
			} else if (this.def.IsFemale) {
				int choice = this.random.Next(this.femaleDeathSounds.Length);
				UnityGameEngine.Utilities.SoundPlayer.Instance.PlaySound(this.femaleDeathSounds[choice], 0.5f, true);
			} else if (this.def.IsMale) {
				int choice = this.random.Next(this.maleDeathSounds.Length);
				UnityGameEngine.Utilities.SoundPlayer.Instance.PlaySound(this.maleDeathSounds[choice], 0.5f, true);
			}
		}
		/// <summary>
		/// Both multipliers start at 1 and combine multiplicatively. GetHealModifier scales heals
		/// received, and GetHealFromModifier scales heals given.
		/// </summary>
		public double GetHealModifier() {
			return effects.GetEffectKeyValue("healing_mult", null, 1, EffectKeyCombineMode.Multiplicative, new EffectKeyQueryParams(controller, false, true, true, false, true));
		}
		public double GetHealFromModifier() {
			return effects.GetEffectKeyValue("healer_mult", null, 1, EffectKeyCombineMode.Multiplicative, new EffectKeyQueryParams(controller, false, true, true, false, true));
		}

		/// <summary>
		/// Unlike SetHealth, this does not guard against a MaxHealth of 0, so floating-point
		/// division yields NaN or infinity.
		/// </summary>
		public double HealthPercent {
			get {
				return health / MaxHealth;
			}
		}
		public bool Injured {
			get {
				return health < 0;
			}
		}
		SimpleTimer regenTimer = new SimpleTimer();
		/// <summary>
		/// Each tick raises an injury countdown by one and fires a heal of 1. Reaching 0 reapplies
		/// the ratio from before the injury, which Injure never overwrote. While health is below
		/// max, the old timer is stopped and a new one-tick timer scheduled.
		/// </summary>
		public void RegenHealth() {
			if (health < 0) {
				if (Type == HeroType.Hero && health <= 0 && MaxHealth > 0 && reportedInjured > 0 && activeCampaign.UserData.DebugHeroHealth && controller != null && controller.Transistioning) {
					--reportedInjured;
					ServerRequests.Instance.ReportException("(" + GameSettings.Instance.InstanceID + ") RegenHealth() Hero " + def.Name + ", seemed injured? (health " + health + "), max " + MaxHealth.FormatBigNumber() + "\n" + Environment.StackTrace);
				}
				++health;
				CrusadersGame.User.UserData.Instance.ActiveCampaignData.EventDispatcher.FireHeroHealed(this, 1, 1);
				if (health >= 0) {
					RestoreLastHealthPercent();
					CrusadersGame.User.UserData.Instance.ActiveCampaignData.EventDispatcher.FireHeroChanged(this);
				}
			}
			if (health < MaxHealth) {
				if (regenTimer.Active) {
					regenTimer.Stop();
				}
				regenTimer = new SimpleTimer(1, RegenHealth);
			}
		}
		/// <summary>
		/// For example, a ratio of 0.5 with max 400 sets health to 200.
		/// </summary>
		public void RestoreLastHealthPercent() {
			double maxHealth = MaxHealth;
			double amount = maxHealth * lastHealthPercent;
			SetHealth(amount);
		}
		protected double health;

		/// <summary>
		/// Level 0 always has 0 HP. With overrides, the first set-max-health key found returns its
		/// amount at once. Otherwise the def's health for that level runs through the max-health
		/// modifier chain. Level-up previews pass false to ignore overrides.
		/// </summary>
		public double HPAtLevel(int level, bool includeHealthOverrides) {
			if (level == 0) {
				return 0;
			}
			if (includeHealthOverrides) {
				foreach (var key in effects.GetEffectsByKey("set_max_health", EffectKeyCollection.ParentMode.IncludeParents, null)) {
					return key.GetDefaultComputedAmount();
				}
			}
			double origDefHP = Def.GetHealthAtLevel(level);
			return effects.GetEffectChainValue("max_health_mod", origDefHP, new EffectKeyQueryParams(controller, false, true, true, false, true));
		}
		private void UpdateMaxHealthEffects() {
			RestoreLastHealthPercent();
		}
		private void UpdateMaxHealthEffects(EffectKeyCollection.EventCallbackType type, string key, EffectKeyCollection collection) {
			RestoreLastHealthPercent();
		}

		/// <summary>
		/// Blocked comes from area rules through UpdateBlocked. The Check methods read flags from
		/// "disable_hero_properties" keys.
		/// </summary>
		public bool ShouldApplyUpgrades {
			get {
				return !Blocked && !CheckEffectsForBlockUpgrades();
			}
		}
		public bool ShouldApplyDPS {
			get {
				return !Blocked && !Frozen && !CheckEffectsForBlockDPS();
			}
		}
		public bool ShouldApplyCLK {
			get {
				return !Blocked;
			}
		}
		public bool ShouldAllowAbilities {
			get {
				return !Blocked;
			}
		}
		public bool ShouldApplyEquipment {
			get {
				return !CheckEffectsForBlockEquipment();
			}
		}
		private bool CheckEffectsForBlockUpgrades() {
			return CheckEffectIntFlag("disable_hero_properties", "upgrades_flag");
		}
		private bool CheckEffectsForBlockDPS() {
			return CheckEffectIntFlag("disable_hero_properties", "damage_flag");
		}
		private bool CheckEffectsForBlockEquipment() {
			return CheckEffectIntFlag("disable_hero_properties", "equipment_flag");
		}
		private bool CheckEffectsForBlockAttacks() {
			return CheckEffectIntFlag("disable_hero_properties", "attacks_flag");
		}
		/// <summary>
		/// A flag counts only when present and exactly equal to 1, and one matching key is enough.
		/// </summary>
		private bool CheckEffectIntFlag(string key, string flagName) {
			foreach (var effect in effects.GetEffectsByKey(key, EffectKeyCollection.ParentMode.IncludeParents)) {
				if (effect.Data.ContainsKey(flagName) && effect.Data.Int(flagName) == 1) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Upgrade effects are applied or unapplied only when permission actually flips, so
		/// repeated calls do not reapply them.
		/// </summary>
		private void UpdateAllowUpgrades() {
			bool shouldApplyNow = ShouldApplyUpgrades;
			if (shouldApplyNow != allowedUpgrades) {
				allowedUpgrades = shouldApplyNow;
				foreach (var effect in effectsByUpgradeId.Values) {
					if (shouldApplyNow) {
						effect.CheckRequirementsAndApply();
					} else {
						effect.UnApply();
					}
				}
			}
		}
		public Action<Hero> OnStatusChanged;
		private bool blocked;
		public bool Blocked {
			get {
				return blocked;
			}
		}
		/// <summary>
		/// The same rule must be passed when unblocking, because reversal removes the graphics that
		/// rule names. Nothing happens when the state is unchanged.
		/// </summary>
		public void UpdateBlocked(bool blocked, GameRules.AreaHeroesBlocked rule) {
			if (this.blocked != blocked) {
				this.blocked = blocked;
				if (blocked) {
					if (rule.EffectGraphic.HasValue) {
						AddOverlayGraphic(new OverlaySource() {
							Graphic = GraphicFactory.Instance.GetGraphicDefByID(rule.EffectGraphic.Value),
							ShowFlags = OverlayShowFlags.Hero | OverlayShowFlags.Portrait
						});
					}
					if (rule.FormationReplaceGraphic.HasValue) {
						SetOverrideHeroGraphic(rule.FormationReplaceGraphic.Value);
					}
					if (rule.PortraitReplaceGraphic.HasValue) {
						SetOverrideHeroPortraitGraphic(rule.PortraitReplaceGraphic.Value);
					}
					if (rule.GreyscaleBlocked) {
						AddGreyscalePortraitOverlay();
					}
				} else {
					if (rule.EffectGraphic.HasValue) {
						RemoveOverlayGraphic(new OverlaySource() {
							Graphic = GraphicFactory.Instance.GetGraphicDefByID(rule.EffectGraphic.Value),
							ShowFlags = OverlayShowFlags.Hero | OverlayShowFlags.Portrait
						});
					}
					if (rule.FormationReplaceGraphic.HasValue) {
						SetOverrideHeroGraphic(null);
					}
					if (rule.PortraitReplaceGraphic.HasValue) {
						SetOverrideHeroPortraitGraphic(null);
					}
					if (rule.GreyscaleBlocked) {
						RemoveGreyscalePortraitOverlay();
					}
				}
				UpdateAllowUpgrades();
				if (OnStatusChanged != null) {
					OnStatusChanged.Invoke(this);
				}
				activeCampaign.EventDispatcher.FireHeroChanged(this);
			}
		}

		public bool Frozen {
			get {
				return CheckHasEffect("freeze");
			}
		}

		public bool ForceHeroActive;
		public bool CheckHealthForHeroActive = true;

		// Grind time stuff here.
		public int GrindTime;
		SimpleTimer grindTimer = new SimpleTimer();
		/// <summary>
		/// Whole XP points: GrindTime 95 with XPTime 30 gives floor(3.17) = 3.
		/// </summary>
		public int EXPPoints {
			get {
				return (int)Math.Floor((double)GrindTime / activeCampaign.XPTime);
			}
		}
		/// <summary>
		/// Seconds until the next point: (30 - 95 % 30) × 60 = 1500.
		/// </summary>
		public int NextXPTime {
			get {
				return (activeCampaign.XPTime - (GrindTime % activeCampaign.XPTime)) * 60;
			}
		}
		public double EXPMult {
			get {
				return 1 + EXPPoints;
			}
		}
		/// <summary>
		/// Only fielded heroes gain. Seconds become whole minutes, so 150 seconds add 2 and the
		/// remainder is dropped.
		/// </summary>
		public void AddXPWhileAway(int seconds) {
			int gainGrind = seconds / 60;
			if (!Benched && gainGrind > 0) {
				int origXP = EXPPoints;
				GrindTime += gainGrind;
				if (EXPPoints > origXP) {
					XPIncreased();
				}
				MarkAsDirty();
			}
		}
		public void XPIncreased() {
			activeCampaign.EventDispatcher.FireHeroXpGained(this);
			activeCampaign.DisplayValuesUpdated();
			activeCampaign.EventDispatcher.FireHeroChanged(this);
		}

		// BEGIN Upgrades
		public List<UpgradeDef> AllUpgradesOrdered {
			get {
				return allUpgradesOrdered;
			}
		}

		/// <summary>
		/// Per-hero copies of upgrade defs, so IsPurchased is tracked per hero. purchasedUpgradeIds
		/// is the set saved and checked for prerequisites, and effectsByUpgradeId holds the live
		/// Effect of each applied upgrade.
		/// </summary>
		private Dictionary<int, UpgradeDef> allUpgrades = new Dictionary<int, UpgradeDef>();
		private List<UpgradeDef> allUpgradesOrdered = new List<UpgradeDef>();
		private HashSet<int> purchasedUpgradeIds = new HashSet<int>();
		private List<UpgradeDef> availableUpgrades = new List<UpgradeDef>();
		private Dictionary<int, Effect> effectsByUpgradeId = new Dictionary<int, Effect>();
		/// <summary>
		/// Starts true so the first DPS read computes the value.
		/// </summary>
		private bool needsDPSUpdate = true;
		/// <summary>
		/// Copies only upgrades the handler allows, marking each from purchasedUpgradeIds. Every
		/// unpurchased copy is added to the available list.
		/// </summary>
		public void UpdateHeroUpgrades() {
			List<UpgradeDef> upgrades = CrusadersGameDataSet.GetUpgradesByHero(def.ID);
			foreach (UpgradeDef upgrade in upgrades) {
				if (activeCampaign.HeroHandler.CanPurchaseUpgrade(upgrade.ID)) {
					UpgradeDef copy = upgrade.Copy();
					copy.IsPurchased = IsUpgradePurchased(copy.ID);
					allUpgrades.Add(copy.ID, copy);
					allUpgradesOrdered.Add(copy);
					if (!copy.IsPurchased) {
						availableUpgrades.Add(copy);
					}
				}
			}
		}

		public IEnumerable<UpgradeDef> GetDisplayUpgrades() {
			foreach (var upgrade in allUpgradesOrdered) {
				if (upgrade.MeetsRequiredLevel(activeCampaign) && upgrade.IsPurchased) {
					yield return upgrade;
				}
			}
		}
		
		public List<UpgradeDef> UpgradesWithTips {
			get {
				return allUpgradesOrdered.Where(upgrade => upgrade.TipText != string.Empty).ToList();
			}
		}
		
		public int NumPurchasedUpgrades {
			get {
				return purchasedUpgradeIds.Count;
			}
		}
		public IEnumerable<int> PurchasedUpgradeIDs {
			get {
				return purchasedUpgradeIds;
			}
		}
		public List<UpgradeDef> AvailableUpgrades {
			get {
				return availableUpgrades;
			}
		}
		public Effect GetEffectForUpgradeId(int upgradeId) {
			return effectsByUpgradeId.ContainsKey(upgradeId) ? effectsByUpgradeId[upgradeId] : null;
		}
		public bool IsUpgradePurchased(int upgradeId) {
			return purchasedUpgradeIds.Contains(upgradeId);
		}
		/// <summary>
		/// Unknown, already purchased, under-level or unaffordable upgrades are refused.
		/// </summary>
		public bool CanPurchaseUpgrade(int upgradeId) {
			if (!allUpgrades.ContainsKey(upgradeId)) {
				return false;
			}
			UpgradeDef def = allUpgrades[upgradeId];
			if (def.IsPurchased) {
				return false;
			}
			if (!def.MeetsRequiredLevel(activeCampaign)) {
				return false;
			}
			if (activeCampaign.Gold < def.GetFinalCost(activeCampaign)) {
				return false;
			}
			return true;
		}

		public UpgradeDef LastUnlockedUpgrade() {
			return availableUpgrades.LastOrDefault();
		}

		/// <summary>
		/// Dictionary indexing throws for an ID that was never loaded.
		/// </summary>
		public UpgradeDef UpgradeById(int id) {
			return allUpgrades[id];
		}

		/// <summary>
		/// The ultimate is read before applying, so an upgrade that newly grants one, when bought
		/// for the first time, sets its timer to 0 and makes it ready at once. The effect's source
		/// is the UpgradeDef and its owner is this hero. It is applied only while upgrades are
		/// allowed; otherwise UpdateAllowUpgrades applies it later. A repeated upgrade ID throws
		/// from Dictionary.Add.
		/// </summary>
		protected void AddUpgrade(UpgradeDef upgradeDef, CrusadersGameController controller, bool firstTimePurchased) {
			var origUlt = UltimateAttack;
			Effect effect = new Effect(controller, upgradeDef, upgradeDef.EffectDef, this);
			effect.Name = upgradeDef.Name;
			effect.Owner = this;
			effectsByUpgradeId.Add(upgradeDef.ID, effect);
			if (ShouldApplyUpgrades) {
				effect.CheckRequirementsAndApply();
			}
			controller.TutorialEvents.ResetTutorialFlagTime("non_spec_upgrade_available");
			controller.TutorialEvents.ResetTutorialFlagTime("spec_available");
			controller.ActiveCampaignData.EventDispatcher.FireUpgradePurchased(upgradeDef);
			UnityGameEngine.Utilities.SoundPlayer.Instance.PlaySound(23, 0.5f, true);
			if(firstTimePurchased && origUlt == null && UltimateAttack != null) {
				UltimateAttack.CooldownTimer = 0;
				activeCampaign.EventDispatcher.FireHeroUltimateAttackTimerChanged(this, UltimateAttack);
			}
		}
		/// <summary>
		/// Only purchased IDs are processed. The copy's IsPurchased flag is left as it is, so
		/// RedoSpecializationChoices rebuilds the copies afterwards.
		/// </summary>
		protected void RemoveUpgrade(int upgradeId, CrusadersGameController controller) {
			if (purchasedUpgradeIds.Contains(upgradeId)) {
				purchasedUpgradeIds.Remove(upgradeId);
				if (effectsByUpgradeId.ContainsKey(upgradeId)) {
					Effect previousEffect = effectsByUpgradeId[upgradeId];
					previousEffect.UnApply();
					effectsByUpgradeId.Remove(upgradeId);
				}
			}
		}
		/// <summary>
		/// Deducts the cost and marks the copy purchased before applying its effect, then fires
		/// events and marks the hero dirty.
		/// </summary>
		public bool PurchaseUpgrade(int upgradeID, CrusadersGameController controller) {
			if (!allUpgrades.ContainsKey(upgradeID)) {
				return false;
			}
			UpgradeDef def = allUpgrades[upgradeID];
			if (!def.MeetsRequiredLevel(activeCampaign)) {
				return false;
			}
			double cost = def.GetFinalCost(activeCampaign);
			if (activeCampaign.Gold < cost) {
				return false;
			}
			activeCampaign.AddGold(-cost, true);
			def.IsPurchased = true;
			availableUpgrades.Remove(def);
			purchasedUpgradeIds.Add(def.ID);
			AddUpgrade(def, controller, true);
			activeCampaign.EventDispatcher.FireHeroChanged(this);
			activeCampaign.EventDispatcher.FireHeroUpgradeAdded(this, def);
			activeCampaign.DisplayValuesUpdated();
			MarkAsDirty();
			return true;
		}

		/// <summary>
		/// The all-damage chain starts at 1, and the ranged or melee chain is then seeded with that
		/// result. Each step is clamped at zero. The type Other uses the all-damage value alone.
		/// </summary>
		public double GetDamageModifier(HeroDamageType damageType) {
			double modifier = Math.Max(0, effects.GetEffectChainValue("all_damage_mod", 1, new EffectKeyQueryParams(controller, false, true, true, false, true)));
			if (damageType == HeroDamageType.Ranged) {
				modifier = Math.Max(0, effects.GetEffectChainValue("ranged_damage_mod", modifier, new EffectKeyQueryParams(controller, false, true, true, false, true)));
			} else if (damageType == HeroDamageType.Melee) {
				modifier = Math.Max(0, effects.GetEffectChainValue("melee_damage_mod", modifier, new EffectKeyQueryParams(controller, false, true, true, false, true)));
			}
			return modifier;
		}
		/// <summary>
		/// The chain result is truncated to an int.
		/// </summary>
		public int GetTargetPriority() {
			return (int)effects.GetEffectChainValue("target_priority_mod", 0, new EffectKeyQueryParams(controller, false, true, true, false, true));
		}

		/// <summary>
		/// At or above the maximum level the cost is infinite, so any bulk total reaching it can
		/// never be afforded. Otherwise the cost is round(base cost ^ CrusaderCostPower ×
		/// CrusaderCostMultiplier); for example, base 100 with power 1 and multiplier 1 costs 100.
		/// </summary>
		public double GetCostOfLevelUpAtLevel(int level) {
			if (level >= activeCampaign.HeroHandler.MaxHeroLevel) {
				return double.PositiveInfinity;
			}
			if (activeCampaign != null) {
				GameRules rules = activeCampaign.CurrentRules;
				if (rules != null) {
					if (Def != null) {
						return Math.Round(Math.Pow(Def.GetLevelUpCost(level), rules.CrusaderCostPower) * rules.CrusaderCostMultiplier);
					}
					UnityEngine.Debug.LogError("hero def was null when cost of level up was requested.");
				} else {
					UnityEngine.Debug.LogError("Current rules were null when cost of level up was requested.");
				}
			} else {
				UnityEngine.Debug.LogError("Active Campaign Data was null when cost of level up was requested.");
			}
			return 0;
		}
		public double LevelCost {
			get {
				return GetCostOfLevelUpAtLevel(Level);
			}
		}
		/// <summary>
		/// Sums the costs starting at the current level, so Level 10 with 3 levels adds the costs
		/// at 10, 11 and 12.
		/// </summary>
		public double FutureLevelCost(int numLevels) {
			double cost = 0;
			for (int i = 0; i < numLevels; i++) {
				cost += GetCostOfLevelUpAtLevel(Level + i);
			}
			return cost;
		}

		public HeroStatParams GetLocalHeroQueryBenched() {
			return new HeroStatParams(false, false, false, true, false, true, null);
		}
		public HeroStatParams GetDefaultHeroQuery() {
			return new HeroStatParams(true, true, false, true, true, false, null);
		}

		/// <summary>
		/// Counts levels until the next one would exceed the given gold. For example, 250 gold with
		/// costs 100, 120 and 140 gives 2 levels for 220. NextLevelCost always holds the first
		/// cost, even if it is unaffordable. Without gold every level is counted and CanAfford is
		/// false. Stat gains compare the current level against at least one level ahead.
		/// </summary>
		public LevelUpProperties GetLevelUpInformation(int numLevels, bool includeAdvancedStats, double? userGold = null) {
			LevelUpProperties properties = new LevelUpProperties(this);
			double totalCost = 0;
			int levels = 0;
			for (int i = 0; i < numLevels; i++) {
				double levelCost = GetCostOfLevelUpAtLevel(Level + i);
				if (i == 0) {
					properties.NextLevelCost = levelCost;
				}
				if (userGold.HasValue && totalCost + levelCost > userGold.Value) {
					break;
				}
				levels++;
				totalCost += levelCost;
			}
			properties.NumLevels = levels;
			properties.Cost = totalCost;
			properties.FinalLevel = Level + levels;
			properties.CanAfford = userGold.HasValue && levels > 0 && totalCost <= userGold.Value;
			int targetLevel = Level + Math.Max(1, levels);
			if (includeAdvancedStats) {
				HeroStatParams baseQuery = GetLocalHeroQueryBenched();
				HeroStatParams fullQuery = new HeroStatParams(true, true, false, true, true, false, null);
				properties.BaseClickDamageIncrease = Math.Floor(GetClickDamageAtLevel(targetLevel, baseQuery) - GetClickDamageAtLevel(Level, baseQuery));
				properties.ClickDamageIncrease = Math.Floor(GetClickDamageAtLevel(targetLevel, fullQuery) - GetClickDamageAtLevel(Level, fullQuery));
				properties.BaseDPSIncrease = Math.Floor(GetDPSAtLevel(targetLevel, baseQuery) - GetDPSAtLevel(Level, baseQuery));
				properties.DPSIncrease = Math.Floor(GetDPSAtLevel(targetLevel, fullQuery) - GetDPSAtLevel(Level, fullQuery));
				properties.HPIncrease = Math.Floor(HPAtLevel(targetLevel, false) - HPAtLevel(Level, false));
				properties.LastAdvancedStatsNumLevels = levels;
				properties.LastAdvancedStatsFinalLevel = Level + levels;
				properties.NeedsAdvancedStatsUpdate = false;
			}
			return properties;
		}

		/// <summary>
		/// An offline query carries no controller, and the local-only flag feeds two arguments,
		/// once negated.
		/// </summary>
		private EffectKeyQueryParams GetQueryParamsFromHeroStatParams(HeroStatParams statParams) {
			return new EffectKeyQueryParams(statParams.Offline ? null : controller, statParams.Offline, statParams.IncludeBuffs, !statParams.LocalOnly, statParams.LocalOnly, statParams.WithStatus, statParams.FilterFunc);
		}

		public void SetNeedsDPSUpdate() {
			needsDPSUpdate = true;
		}
		/// <summary>
		/// Cached until SetNeedsDPSUpdate is called, so callers must invalidate it whenever DPS
		/// inputs change.
		/// </summary>
		public double DPS {
			get {
				if (needsDPSUpdate) {
					cachedDPS = GetDPSAtLevel(Level, new HeroStatParams(true, true, false, true, true, false, null));
					needsDPSUpdate = false;
				}
				return cachedDPS;
			}
		}

		/// <summary>
		/// Damage of one attack across all its targets, divided by the attack's current cooldown
		/// time.
		/// </summary>
		public double BaseAttackDPS {
			get {
				if (BaseAttack == null) {
					return 0;
				}
				return AttackDamage(BaseAttack, FieldedMode.UseFieldedStatus, TargetsMode.ForNumAttackTargets, ChainedAttacksMode.ThisAttackOnly) / BaseAttack.CooldownTime;
			}
		}

		/// <summary>
		/// DPS times base cooldown times modifier gives the damage of one attack. For example, 50 ×
		/// 4 × 1.5 = 300, and a matching buff of 25 raises that to 375. An ultimate discards this
		/// and uses the campaign's attack-based DPS through its own chain. Counting targets
		/// multiplies the result, and chained attacks add their own damage recursively.
		/// </summary>
		private double AttackBuffedDamage(double dps, AttackDef attack, TargetsMode targets, ChainedAttacksMode chainedAttacks) {
			double autoDamage = dps * attack.GetBaseCooldownTimeForDamage(activeCampaign) * attack.DamageModifier;
			foreach (EffectKey key in effects.GetEffectsByKey("buff_attack_damage", EffectKeyCollection.ParentMode.IncludeParents, new EffectKeyQueryParams(controller, false, true, true, false, true))) {
				if (key.Data.ContainsKey("attack_id") && key.Data.Int("attack_id") == attack.ID) {
					autoDamage = autoDamage * (1 + key.GetDefaultComputedAmount() / 100);
				}
			}

			if (attack.IsUltimate) {
				autoDamage = activeCampaign.AttackBasedDPS * attack.GetBaseCooldownTimeForDamage(activeCampaign) * attack.DamageModifier;
				autoDamage = effects.GetEffectChainValue("ultimate_attack_damage_mod", autoDamage, new EffectKeyQueryParams(controller, false, true, true, false, true));
			}

			if (targets == TargetsMode.ForNumAttackTargets) {
				autoDamage *= attack.GetNumTargets(controller, effects, false);
			}
			if (chainedAttacks == ChainedAttacksMode.IncludeChainedAttacks && attack.ChainedAttackDef != null) {
				autoDamage += AttackBuffedDamage(dps, attack.ChainedAttackDef, targets, ChainedAttacksMode.IncludeChainedAttacks);
			}
			return autoDamage;
		}

		public double AttackDamage(AttackDef attack, int level, HeroStatParams queryParams, TargetsMode targets = TargetsMode.ForSingleTarget, ChainedAttacksMode chainedAttacks = ChainedAttacksMode.ThisAttackOnly) {
			if (attack == null) {
				return 0;
			}
			if (attack.UseDamageFromOtherAttack != null) {
				AttackDef damageSource = CrusadersGameDataSet.Instance.GetAttackDefByID((int)attack.UseDamageFromOtherAttack);
				if (damageSource != null) {
					attack = damageSource; // using this instead so that ultimates still get their special handling.
				}
			}

			var dps = GetDPSAtLevel(level, queryParams);
			return AttackBuffedDamage(dps, attack, targets, chainedAttacks);
		}
		/// <summary>
		/// Normally uses the cached fielded DPS. With ForceAsIfFielded, a benched or level-0 hero
		/// is instead valued at max(1, Level) with a separate query, not the cache.
		/// </summary>
		public double AttackDamage(AttackDef attack, FieldedMode fielded = FieldedMode.UseFieldedStatus, TargetsMode targets = TargetsMode.ForSingleTarget, ChainedAttacksMode chainedAttacks = ChainedAttacksMode.ThisAttackOnly) {
			if (attack == null) {
				return 0;
			}
			if (attack.UseDamageFromOtherAttack != null) {
				AttackDef damageSource = CrusadersGameDataSet.Instance.GetAttackDefByID((int)attack.UseDamageFromOtherAttack);
				if (damageSource != null) {
					attack = damageSource; // using this instead so that ultimates still get their special handling.
				}
			}

			var fieldedFlag = true;
			if (fielded == FieldedMode.ForceAsIfFielded) {
				if (Benched || Level == 0) {
					fieldedFlag = false;
				}
			}

			var dps = fieldedFlag ? DPS : GetDPSAtLevel(Math.Max(1, Level), new HeroStatParams(false, false, false, true, true, false, null));
			return AttackBuffedDamage(dps, attack, targets, chainedAttacks);
		}

		/// <summary>
		/// The inDPSCalc guard makes a re-entrant call return 0. Escorts, and heroes excluded by
		/// the query's fielded, status or alive filters, have 0. Otherwise the def's DPS runs
		/// through the hero DPS chain, clamped at zero.
		/// </summary>
		public double GetDPSAtLevel(int level, HeroStatParams query) {
			if (inDPSCalc) {
				return 0; // Future-proof this in case something pops up that calls an ability from DPS (such as a DPS-a-strophe type ability).
			}
			if (IsEscort) {
				return 0;
			}
			if (query.OnlyFielded && Benched) {
				return 0;
			}
			if (query.WithStatus && !ShouldApplyDPS) {
				return 0;
			}
			if (query.OnlyAlive && !Alive) {
				return 0;
			}
			inDPSCalc = true;
			double origDefDPS = def.GetBaseDPSAtLevel(level);
			EffectKeyQueryParams check = GetQueryParamsFromHeroStatParams(query);
			double DPS = effects.GetEffectChainValue("hero_dps_mod", origDefDPS, check);
			inDPSCalc = false;
			return Math.Max(0, DPS);
		}
		public double ClickDamage {
			get {
				return GetClickDamageAtLevel(Level, new HeroStatParams(true, true, false, true, true, false, null));
			}
		}
		/// <summary>
		/// Click-damage heroes multiply by XP and disenchant; for example, 1000 × EXPMult 4 ×
		/// DisenchantMult 1.5 = 6000.
		/// </summary>
		public double GetClickDamageAtLevel(int level, HeroStatParams query) {
			if (IsEscort) {
				return 0;
			}
			if (query.OnlyFielded && Benched) {
				return 0;
			}
			if (query.WithStatus && !ShouldApplyCLK) {
				return 0;
			}
			if (query.OnlyAlive && !Alive) {
				return 0;
			}
			double origDefClickDamage = def.GetBaseClickDamageAtLevel(level);
			EffectKeyQueryParams check = GetQueryParamsFromHeroStatParams(query);
			double clkDmg = effects.GetEffectChainValue("hero_click_damage_mod", origDefClickDamage, check);
			if (def.HeroDamage == HeroDef.DamageType.CLK) {
				clkDmg *= EXPMult * DisenchantMult;
			}
			return Math.Max(0, clkDmg);
		}

		private double cachedDPS;
		private bool inDPSCalc;

		/// <summary>
		/// Rises with every accepted attack, so counted keys are decremented only once per attack.
		/// </summary>
		private int currentAttackId;
		private HeroAttackInstance currentAttack;
		public HeroAttackInstance CurrentAttack {
			get {
				return currentAttack;
			}
		}

		public Action<HeroAttackInstance> OnAttackStarted;
		public Action<HeroAttackInstance> OnAttackEnded;

		/// <summary>
		/// Scratch lists: the first holds keys removed as an attack starts, the second keys removed
		/// when it ends.
		/// </summary>
		List<EffectKey> tmpRemoveEffects = new List<EffectKey>();
		List<EffectKey> tmpRemoveEffectsAtEnd = new List<EffectKey>();

		/// <summary>
		/// Keys without "attacks_remaining" are single-use and always queued for removal. Counted
		/// keys decrement once per attack id, with copied data before the write. For example, 3
		/// becomes 2, and the key is queued once it reaches 0.
		/// </summary>
		private void CheckEffectKeyForRemoval(string key, List<EffectKey> removalList) {
			foreach (var effect in effects.GetEffectsByKey(key, EffectKeyCollection.ParentMode.IncludeParents)) {
				if (effect.Data.ContainsKey("attacks_remaining")) {
					var eHandler = effect.ParentEffectKeyHandler;
					int maxAttacks = eHandler.EffectData.Int("attacks_remaining");
					if (!eHandler.EffectData.ContainsKey("last_attack_id") || eHandler.EffectData.Int("last_attack_id") != currentAttackId) {
						eHandler.EnsureCopiedEffectData();
						maxAttacks--;
						eHandler.EffectData["attacks_remaining"] = (int)maxAttacks;
						eHandler.EffectData["last_attack_id"] = (int)currentAttackId;
						var counterEffectHandler = effect.GetActiveEffectKeyHandler<AttacksRemainingIndicator>(controller);
						if (counterEffectHandler != null) {
							counterEffectHandler.UpdateCount();
						}
					}
					if (maxAttacks <= 0) {
						removalList.Add(effect);
					}
				} else {
					removalList.Add(effect);
				}
			}
		}

		/// <summary>
		/// An attack older than the current one is ignored, and the current attack is finished
		/// first. Non-ultimate attacks consume next-attack keys: the speed decrease is removed at
		/// once, while damage and cooldown keys stay until AttackDone.
		/// </summary>
		public void AttackStarted(HeroAttackInstance attack) {
			if (currentAttack != null && attack.AttackTime < currentAttack.AttackTime) {
				return;
			}
			AttackDone(currentAttack);
			attacking = true;
			currentAttack = attack;
			++currentAttackId;
			if (OnAttackStarted != null) {
				OnAttackStarted(attack);
			}
			if (!attack.AttackDef.IsUltimate) {
				CheckEffectKeyForRemoval("base_attack_speed_decrease_next_attack", tmpRemoveEffects);
				CheckEffectKeyForRemoval("next_attack_damage_multiplier", tmpRemoveEffectsAtEnd);
				CheckEffectKeyForRemoval("next_attack_reduce_cooldown", tmpRemoveEffectsAtEnd);
				CheckEffectKeyForRemoval("next_attack_bonus_damage", tmpRemoveEffectsAtEnd);
				foreach (var effect in tmpRemoveEffects) {
					activeCampaign.RemoveEffectKey(effect);
				}
				tmpRemoveEffects.Clear();
			}
			activeCampaign.EventDispatcher.FireHeroAttackStarted(this, attack);
		}
		/// <summary>
		/// Acts only on the current attack, so a stale or null instance is ignored.
		/// </summary>
		public void AttackDone(HeroAttackInstance attack) {
			if (currentAttack != null && currentAttack == attack) {
				if (!attack.AttackDef.IsUltimate) {
					foreach (var effect in tmpRemoveEffectsAtEnd) {
						activeCampaign.RemoveEffectKey(effect);
					}
					tmpRemoveEffectsAtEnd.Clear();
				}
				attacking = false;
				var toEvent = currentAttack;
				currentAttack = null;
				if (OnAttackEnded != null) {
					OnAttackEnded(toEvent);
				}
				activeCampaign.EventDispatcher.FireHeroAttackEnded(this, toEvent);
			}
		}
		private AttackDef baseAttack;
		public AttackDef BaseAttack {
			get {
				return baseAttack;
			}
		}
		/// <summary>
		/// The last change-base-attack key wins, and the def's attack is used when none exists. The
		/// cooldown fraction carries over: a timer of 2 of 4 becomes 3 of a new 6. Without a
		/// previous attack the new one starts at a full wait.
		/// </summary>
		private void UpdateBaseAttack(EffectKeyCollection.EventCallbackType type, string key, EffectKeyCollection collection) {
			AttackDef attackBefore = baseAttack;
			var effect = effects.GetEffectsByKey("change_base_attack", EffectKeyCollection.ParentMode.IncludeParents, new EffectKeyQueryParams(controller, false, true, true, true, true)).LastOrDefault();
			if (effect != null) {
				baseAttack = CrusadersGameDataSet.Instance.GetAttackDefByID(effect.Data.Int("attack_id"));
			} else {
				baseAttack = def.BaseAttack;
			}
			if (baseAttack != attackBefore) {
				if (baseAttack != null) {
					CalculateAttackCooldownReduction();
					float origPercent = attackBefore == null ? 1 : attackBefore.CooldownTimer / attackBefore.CooldownTime;
					baseAttack.CooldownTimer = origPercent * baseAttack.CooldownTime;
				}
				activeCampaign.EventDispatcher.FireHeroAttackChanged(this, baseAttack);
			}
		}
		private int lastUltimateLevelUnlock;
		private AttackDef ultimateAttack;
		public AttackDef UltimateAttack {
			get {
				return ultimateAttack;
			}
		}

		/// <summary>
		/// Replaced only when the unlock level is higher than the last one or null, and null resets
		/// the recorded level to 0. For example, after 50, an unlock at 25 is ignored and one at
		/// 100 is accepted. A new ultimate needs manual queueing and starts unqueued.
		/// </summary>
		public void SetNewUltimateAttack(AttackDef attackDef, int? levelUnlock) {
			if (attackDef != ultimateAttack) {
				if (levelUnlock == null || (int)levelUnlock > lastUltimateLevelUnlock) {
					AttackDef lastAttack = ultimateAttack;
					lastUltimateLevelUnlock = (int)(levelUnlock == null ? 0 : levelUnlock);
					ultimateAttack = attackDef;
					if (ultimateAttack != null) {
						ultimateAttack.RequiresManualQueue = true;
						ultimateAttack.Queued = false;
					}
					UpdateUltimateAttackCooldown();
					activeCampaign.EventDispatcher.FireHeroUltimateAttackChanged(this, ultimateAttack);
				}
			}
		}

		// BEGIN: Attack cooldown changes

		private double ultimateCooldownReduction;
		private double ultimateCooldownMult = 1;
		private double? ultimateCooldownOverride;
		private void CalculateUltimateCooldownReduction(EffectKeyCollection.EventCallbackType type, string key, EffectKeyCollection collection) {
			CalculateUltimateCooldownReduction();
		}
		/// <summary>
		/// Flat reduction adds up from 0, and the speed chain is inverted into a multiplier. The
		/// shortest override time among all keys wins.
		/// </summary>
		private void CalculateUltimateCooldownReduction() {
			EffectKeyQueryParams p = new EffectKeyQueryParams(controller, false, true, true, false, true);
			ultimateCooldownReduction = effects.GetEffectKeyValue("reduce_ultimate_cooldown", null, 0, EffectKeyCombineMode.Additive, p);
			ultimateCooldownMult = 1 / effects.GetEffectChainValue("ult_attack_speed_mod", 1, p);

			ultimateCooldownOverride = null;
			var cdr = effects.GetEffectsByKey("ultimate_cooldown_override", EffectKeyCollection.ParentMode.IncludeParents, p);
			foreach (var cdrE in cdr) {
				double cd = cdrE.GetDefaultComputedAmount("time");
				if (ultimateCooldownOverride == null || cd < ultimateCooldownOverride) {
					ultimateCooldownOverride = cd;
				}
			}
			UpdateUltimateAttackCooldown();
		}
		/// <summary>
		/// The cooldown is max(25% of base, (base - reduction) × multiplier). For example, 100 with
		/// reduction 20 and speed 2 gives 40. An override bypasses the floor. The remaining
		/// fraction is kept once user data is initialised.
		/// </summary>
		private void UpdateUltimateAttackCooldown() {
			if (ultimateAttack != null) {
				var percentDone = ultimateAttack.CooldownTimer / Math.Max(1, ultimateAttack.CooldownTime);
				ultimateAttack.CooldownTime = Math.Max(ultimateAttack.BaseCooldownTime * 0.25f, (ultimateAttack.BaseCooldownTime - (float)ultimateCooldownReduction) * (float)ultimateCooldownMult);
				if (ultimateCooldownOverride != null) {
					ultimateAttack.CooldownTime = (float)ultimateCooldownOverride;
				}
				if (activeCampaign.UserData.Inited) {
					ultimateAttack.CooldownTimer = (float)Math.Max(0, ultimateAttack.CooldownTime * percentDone);
					activeCampaign.DisplayValuesUpdated();
				}
			}
		}

		private double attackCooldownReduction;
		private double attackCooldownMult;
		private void CalculateAttackCooldownReduction(EffectKeyCollection.EventCallbackType type, string key, EffectKeyCollection collection) {
			CalculateAttackCooldownReduction();
		}
		/// <summary>
		/// Only keys matching the base attack's IDs count. The largest next-attack decrease wins
		/// without summing; for example, speed 1.25 with 20% gives 1.25 × 0.8 = 1.
		/// </summary>
		private void CalculateAttackCooldownReduction() {
			EffectKeyQueryParams p;
			p = new EffectKeyQueryParams(controller, false, true, true, false, true, AttackDef.GetOptionalAttackIdsFilterFunc(baseAttack));
			attackCooldownReduction = effects.GetEffectChainValue("attack_timer_mod", 0, p);
			var mult = effects.GetEffectChainValue("base_attack_speed_mod", 1, p);

			double addReduction = 0;
			foreach (var testKey in effects.GetEffectsByKey("base_attack_speed_decrease_next_attack", EffectKeyCollection.ParentMode.IncludeParents, p)) {
				double amt = testKey.GetDefaultComputedAmount();
				if (amt > addReduction) {
					addReduction = amt;
				}
			}
			mult *= 1d - (addReduction) / 100d;

			attackCooldownMult = 1 / mult;
			UpdateAttackCooldown();
		}
		/// <summary>
		/// Same floor and fraction handling as the ultimate.
		/// </summary>
		private void UpdateAttackCooldown() {
			if (baseAttack != null) {
				var percentDone = baseAttack.CooldownTimer / Math.Max(1, baseAttack.CooldownTime);
				baseAttack.CooldownTime = Math.Max(baseAttack.BaseCooldownTime * 0.25f, (baseAttack.BaseCooldownTime - (float)attackCooldownReduction) * (float)attackCooldownMult);
				if (activeCampaign.UserData.Inited) {
					baseAttack.CooldownTimer = (float)Math.Max(0, baseAttack.CooldownTime * percentDone);
					activeCampaign.DisplayValuesUpdated();
				}
			}
		}
		// END: Attack cooldown changes

		private bool attacking;
		public bool Attacking {
			get {
				return attacking;
			}
		}

		/// <summary>
		/// Timers count down by elapsed time scaled by the admin multipliers, and stay frozen while
		/// attacks are disabled.
		/// </summary>
		public void UpdateBattleTimers(float timeElapsed) {
			if (!attacksEnabled) {
				return;
			}
			var query = new EffectKeyQueryParams(controller, false, true, true, false, true);
			if (BaseAttack != null) {
				BaseAttack.CooldownTimer -= timeElapsed * AdminBaseAttackCooldownMultiplier;
			}
			if(UltimateAttack != null) {
				UltimateAttack.CooldownTimer -= timeElapsed * AdminUltimateAttackCooldownMultiplier;
			}
		}
		/// <summary>
		/// Each click removes 10% of the current cooldown time.
		/// </summary>
		public void ReduceAttackCooldownClick() {
			if (BaseAttack != null) {
				BaseAttack.CooldownTimer -= BaseAttack.CooldownTime * 0.1f;
			}
		}

		public bool AttackReady {
			get {
				return ReadyAttack != null;
			}
		}

		/// <summary>
		/// The ultimate takes priority. An attack counts only when both ready and queued.
		/// </summary>
		public AttackDef ReadyAttack {
			get {
				if (!attacksEnabled) {
					return null;
				}
				if (UltimateAttack != null && UltimateAttack.Ready && UltimateAttack.Queued) {
					return UltimateAttack;
				}
				if (BaseAttack != null && BaseAttack.Ready && BaseAttack.Queued) {
					return BaseAttack;
				}
				return null;
			}
		}

		/// <summary>
		/// Does nothing unless the current rules allow ultimates.
		/// </summary>
		public void SetUltimateAttackReady() {
			if (UltimateAttack != null && activeCampaign.CurrentRules.AllowUltimates) {
				UltimateAttack.CooldownTimer = 0f;
				UltimateAttack.Queue();
			}
		}

		public Action<HeroAttackInstance, MonsterTarget, Target.DamageResult, double> OnAttackLanded;

		public void AttackLanded(HeroAttackInstance attack, MonsterTarget target, Target.DamageResult result, double damageAmount) {
			if (OnAttackLanded != null) {
				OnAttackLanded(attack, target, result, damageAmount);
			}
		}

		public enum FieldedMode {
			UseFieldedStatus,
			ForceAsIfFielded
		}
		public enum ChainedAttacksMode {
			ThisAttackOnly,
			IncludeChainedAttacks
		}
		public enum TargetsMode {
			ForSingleTarget,
			ForNumAttackTargets
		}
		public enum HeroDamageType {
			Melee,
			Ranged,
			Other
		}

		/// <summary>
		/// Purchases are saved from the IsPurchased flags of the copies. Double.Equals treats NaN
		/// as equal to NaN, unlike ==, so NaN health is caught, saved as 0 and reported once per
		/// Hero instance.
		/// </summary>
		public Dictionary<string, object> GetSaveData() {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["hero_id"] = Def.ID;
			data["level"] = Level;
			List<int> purchasedUpgrades = new List<int>();
			foreach (UpgradeDef upgradeDef in allUpgradesOrdered) {
				if (upgradeDef.IsPurchased) {
					purchasedUpgrades.Add(upgradeDef.ID);
				}
			}
			data["upgrades"] = purchasedUpgrades;
			if (Double.NaN.Equals(health)) {
				UnityEngine.Debug.LogError("Hero health was NaN for " + Def.Name + "(" + Def.ID + ") somebody yell at somebody");
				if (!everReportedNaNHealth && CrusadersGame.User.UserData.Instance.DebugHeroHealth) {
					ServerRequests.Instance.ReportException("(" + GameSettings.Instance.InstanceID + ") GetSaveData() Hero " + def.Name + " had health NaN (only reporting once this session)");
					everReportedNaNHealth = true;
				}
				health = 0;
			}
			data["health"] = health;
			data["grind_time"] = GrindTime;
			data["in_seat"] = InSeat ? 1 : 0;
			return data;
		}

		private bool everReportedNaNHealth;

		/// <summary>
		/// Counts distinct non-zero slot IDs among the worn items, so duplicates count once.
		/// </summary>
		public int CountEquipSlotsFull() {
			List<LootDef> currentlywornLoot = Loot;
			HashSet<int> active = new HashSet<int>();
			int slots = 0;
			for (int i = 0; i < currentlywornLoot.Count; i++) {
				if (currentlywornLoot[i].SlotID != 0 && !active.Contains(currentlywornLoot[i].SlotID)) {
					active.Add(currentlywornLoot[i].SlotID);
					slots++;
				}
			}
			return slots;
		}

		/// <summary>
		/// Weighted score: matching tags × 10000, plus summed rarity × 100, plus disenchant points.
		/// For example, 2 tags, rarity 7 and 30 points give 20730.
		/// </summary>
		public int getMissionQualityRating(List<string> outstandingReqTags)
		{
			return def.Tags.Intersect(outstandingReqTags).ToList().Count*10000 + ((Loot.Count > 0)? Loot.Sum(l => (int)l.RarityValue) : 0)*100 + LocalDisenchantPoints;
		}

		/// <summary>
		/// Sorts this hero's upgrades by level, then by prerequisite. Adjacent upgrades sharing
		/// both are alternatives, and purchased alternatives are returned in level order.
		/// </summary>
		public List<UpgradeDef> GetChosenSpecializationUpgrades() {
			List<UpgradeDef> available = CrusadersGameDataSet.GetUpgradesByHero(def.ID);
			available.Sort(delegate(UpgradeDef a, UpgradeDef b) {
				if (a.RequiredLevel == b.RequiredLevel) {
					return a.RequiredUpgradeID - b.RequiredUpgradeID;
				}
				return a.RequiredLevel - b.RequiredLevel;
			});
			HashSet<int> possibleIds = new HashSet<int>();
			UpgradeDef lastDef = null;
			foreach (UpgradeDef upgradeDef in available) {
				if (lastDef != null && upgradeDef.RequiredLevel == lastDef.RequiredLevel && upgradeDef.RequiredUpgradeID == lastDef.RequiredUpgradeID) {
					possibleIds.Add(lastDef.ID);
					possibleIds.Add(upgradeDef.ID);
				}
				lastDef = upgradeDef;
			}
			List<UpgradeDef> chosen = new List<UpgradeDef>();
			foreach (int id in PurchasedUpgradeIDs) {
				if (possibleIds.Contains(id)) {
					chosen.Add(CrusadersGameDataSet.Instance.GetUpgradeDefByID(id));
				}
			}
			chosen.Sort(delegate(UpgradeDef a, UpgradeDef b) {
				return a.RequiredLevel - b.RequiredLevel;
			});
			return chosen;
		}

		/// <summary>
		/// Finds the highest purchased level, removes every upgrade and rebuilds fresh copies, then
		/// reruns the pass. For example, a highest level of 75 reruns levels 1 to 75 and offers
		/// specializations again.
		/// </summary>
		public void RedoSpecializationChoices(CrusadersGameController controller) {
			// Get our last level.
			int lastUpgradableLevel = 0;
			foreach (var upgradeDef in allUpgradesOrdered) {
				if (purchasedUpgradeIds.Contains(upgradeDef.ID) && upgradeDef.RequiredLevel > lastUpgradableLevel) {
					lastUpgradableLevel = upgradeDef.RequiredLevel;
				}
			}

			HashSet<int> oldUpgradesIds = new HashSet<int>(this.purchasedUpgradeIds);
			while (purchasedUpgradeIds.Count > 0) {
				RemoveUpgrade(purchasedUpgradeIds.First(), controller);
			}

			allUpgrades.Clear();
			allUpgradesOrdered.Clear();
			availableUpgrades.Clear();
			UpdateHeroUpgrades();
			AddUpgradesInLevelRange(1, lastUpgradableLevel);
			MarkAsDirty();
			activeCampaign.EventDispatcher.FireHeroChanged(this);
		}

		/// <summary>
		/// Start is exclusive and end inclusive, so 10 with 5 covers 11 to 15, excluding
		/// specializations.
		/// </summary>
		public List<UpgradeDef> GetTooltipUpgradesInRange(int startingLevel, int numLevels) {
			List<UpgradeDef> rangedUpgrades = new List<UpgradeDef>();
			foreach (UpgradeDef def in allUpgradesOrdered) {
				if (!def.IsSpecialization() && def.RequiredLevel > startingLevel && def.RequiredLevel <= startingLevel + numLevels) {
					if (def.RequiredUpgradeID <= 0 || IsUpgradePurchased(def.RequiredUpgradeID)) { // Upgrade requirements are in the same level range or not at all.
						rangedUpgrades.Add(def);
					}
				}
			}
			return rangedUpgrades;
		}

		// END Upgrades
	}
}
