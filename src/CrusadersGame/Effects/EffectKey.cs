/*
 * Represents one applied instance of an effect key on a target and runs its lifetime. Added sets
 * up per-key behaviour chosen by the def's Key or AmountFuncName: timed slot heal or damage
 * actions, event subscriptions, resurrectors, companion effects and active handler objects.
 * Removed undoes what was recorded, and both methods notify the parent effect. The numeric value
 * starts from the parent handler's Amount and passes through amountFactor, calculators, bonuses
 * and a hero-to-hero multiplier in GetComputedAmount; GetEffectKeyValue then folds it into an
 * input by combine mode and the parent effect's Count. Event callbacks all lead to AmountUpdated,
 * and SetController has to run before Added or any amount query, because those paths read the
 * controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using CrusadersGame.GameScreen;
using CrusadersGame.Defs;
using UnityGameEngine.Utilities;
using CrusadersGame.GameUtils;
using CrusadersGame.SpecialEvent;

namespace CrusadersGame.Effects
{
	public class EffectKey
	{
		#region consts & statics

		#endregion

		#region members



		// passed into constructor
		private EffectKeyHandler parentEffectKeyHandler;
		/// <summary>
		/// The owner this key acts on; it may be a Hero or a FormationSlot, and many branches in
		/// Added and AllowForQuery check which.
		/// </summary>
		protected IEffectOwner target;

		/// <summary>
		/// Extra amount functions run in insertion order inside GetComputedAmount, after the
		/// BeforeBonus calculator and before bonuses; created lazily, so null means none were
		/// added.
		/// </summary>
		private List<AmountFunction> additionalCalculation;

		/// <summary>
		/// For example, a parent Amount of 50 with a factor of 0.5 gives a base amount of 25 in
		/// GetBaseAmount.
		/// </summary>
		private double amountFactor = 1.0; // only used for multiplicative; this is that factor

		/// <summary>
		/// When SameEffectOnly, time stacking is refused unless Effect.KeysAreMatching accepts both
		/// handlers.
		/// </summary>
		public EffectKeyDef.EffectKeyAllowedStacking AllowedStacking;
		/// <summary>
		/// Replaced in the constructor by the def's value; compared with the other side's mode in
		/// CanAddStackTime and AddStackingTime.
		/// </summary>
		public EffectKeyDef.EffectKeyTimeStacking TimeStackType = EffectKeyDef.EffectKeyTimeStacking.TimeAdd;

		/// <summary>
		/// Lazy cache: the disabled-keys lookup runs once, on the first Added, and AllowForQuery
		/// then rejects the key if it was disabled.
		/// </summary>
		private bool blockedByGameChangeChecked = false;
		private bool blockedByGameChange = false;

		// set for child keys via parent effect
		protected List<IEffectOwner> collections = new List<IEffectOwner>();
		/// <summary>
		/// Set through SetController rather than the constructor; GetComputedAmount throws while it
		/// is still null.
		/// </summary>
		protected CrusadersGameController controller;

		/// <summary>
		/// When true, AllowForQuery also checks the owning or target hero for being dead, benched
		/// or blocked.
		/// </summary>
		private bool owned = true;
		/// <summary>
		/// In GetComputedAmount the amount is multiplied by this first and the additive is added
		/// after, unless the def does its own bonus calculation.
		/// </summary>
		protected double bonusMult = 1.0;
		protected double bonusAdditive = 0.0;
		/// <summary>
		/// Timed actions registered through AddTimerAction, kept so AmountUpdated can push new
		/// amounts to them and Removed can switch them off.
		/// </summary>
		protected List<EffectKeyTimedAction> timerActions;

		// subclass registered timers, cleanly removed when effectkey is removed
		protected List<ActiveEffectKeyHandler> localActiveEffectKeyHandlers = new List<ActiveEffectKeyHandler>();

		/// <summary>
		/// Created on the first SetTimeLimit and set back to null in Removed; its expiry calls
		/// TimeUp.
		/// </summary>
		private SimpleTimer timeLimit;

		// Used for things like mercenaries, who temporarily grant another effect with an effect key
		private Effect matchingEffect;
		/// <summary>
		/// Hero whose incoming formation abilities received this effect as an extra source in
		/// Added, remembered so Removed can take it out again.
		/// </summary>
		private Hero extraEffectSourceFor = null;

		/// <summary>
		/// Guards Removed so teardown only runs after Added, and only once per Added.
		/// </summary>
		private bool isEffectKeyAdded = false;

		/// <summary>
		/// Slots this key subscribed to for attacker changes, so Removed can unsubscribe each one.
		/// </summary>
		private List<FormationSlot> slotAttackListeners = null;

		#endregion

		#region constructor, get/set, add/remove methods

		// constructor, get/set methods
		public EffectKey(EffectKeyHandler parentEffectKeyHandler)
		{
			this.parentEffectKeyHandler = parentEffectKeyHandler;

			// The field initializer's TimeAdd is always overwritten here by the def's stacking
			// mode.
			TimeStackType = parentEffectKeyHandler.Def.TimeStackType;
		}
		//constructor, get/set methods ========================================================================

		public EffectKeyHandler ParentEffectKeyHandler
		{
			get {
				return parentEffectKeyHandler;
			}
		}

		public Effect ParentEffect
		{
			get {
				return parentEffectKeyHandler.Parent;
			}
		}

		public IEffectOwner Target
		{
			set {
				target = value;
			}
			get {
				return target;
			}
		}

		public IEffectSource Source
		{
			get {
				// Not stored on the key; read through the parent effect on every access.
				return ParentEffect.Source;
			}
		}

		public List<IEffectOwner> Collections
		{
			get {
				// Returns the live list rather than a copy, so Removed clearing it is seen by
				// every holder.
				return collections;
			}
		}

		public void AddAdditionalCalculation(AmountFunction calculation)
		{
			// The list is created on first use; calculations then run in the order they were
			// added.
			if (additionalCalculation == null) {
				additionalCalculation = new List<AmountFunction>();
			}
			this.additionalCalculation.Add(calculation);
		}

		public void RemoveAdditionalCalculation(AmountFunction calculation)
		{
			// Nothing was ever added, so there is nothing to remove.
			if (additionalCalculation == null) {
				return;
			}
			this.additionalCalculation.Remove(calculation);
		}

		public void SetAmountFactor(double amountFactor)
		{
			this.amountFactor = amountFactor;
		}

		public double GetBaseAmount()
		{
			return parentEffectKeyHandler.Amount * amountFactor;
		}

		public bool Owned
		{
			get {
				return owned;
			}
			set {
				owned = value;
			}
		}

		public void SetController(CrusadersGameController controller)
		{
			this.controller = controller;
		}

		public Dictionary<string, object> Data
		{
			get {
				// The parent handler's dictionary, so keys under the same handler read the same
				// parameters.
				return parentEffectKeyHandler.EffectData;
			}
		}

		public double BonusMult
		{
			get {
				return bonusMult;
			}
			set {
				// Each half goes through SetBonus with the other half unchanged, so the companion
				// effect, local handlers and listeners are refreshed as well.
				SetBonus(value, bonusAdditive);
			}
		}

		public double BonusAdditive
		{
			get {
				return bonusAdditive;
			}
			set {
				SetBonus(bonusMult, value);
			}
		}

		public bool IsEffectKeyAdded
		{
			get {
				return isEffectKeyAdded;
			}
		}

		// runtime methods
		public void Added()
		{
			// Each branch below is an independent test on Key or AmountFuncName, so one key can
			// enter several; Removed checks the same names to undo subscriptions.
			string key = parentEffectKeyHandler.Def.Key;
			string amountFunc = parentEffectKeyHandler.Def.AmountFuncName;

			// The first Hero found among the collections counts as the source; when it differs
			// from the target hero (including when none is found), this effect is added as an
			// extra incoming source and remembered for Removed.
			if (this.ParentEffect.Def.IsFormationAbility) {
				Hero targetHero = this.target.GetThisAs<Hero>();
				if (targetHero != null) {
					var sourceHero = collections.Select((c)=> {
						return c.GetThisAs<Hero>();
					}).FirstOrDefault((c) => {
						return c != null; 
					});

					if (sourceHero != targetHero) {
						this.extraEffectSourceFor = targetHero;
						targetHero.IncomingFormationAbilities.AddExtraSource(this.ParentEffect);
					}
				}
			}

			// Rules are consulted only on the first Added; later re-adds reuse the cached result.
			if (!blockedByGameChangeChecked) {
				blockedByGameChangeChecked = true;
				blockedByGameChange = controller.ActiveCampaignData.CurrentRules.DisabledEffectKeys.Contains(key);
			}

			if (key == "heal" && target.IsThis<FormationSlot>()) {
				// Heals the slot every 1.0 second by the computed amount as an absolute value.
				AddTimerAction(1.0f, new SlotHealOrDamageHandler(SlotHealOrDamageHandler.Mode.Heal, ParentEffect, GetDefaultComputedAmount(), 
					SlotHealOrDamageHandler.ValueModeType.Absolute, target.GetThisAs<FormationSlot>()));
			}

			if (key == "percent_damage_per_second" && target.IsThis<FormationSlot>()) {
				// The amount is a percentage, so 5 becomes 0.05 and is passed in Percent mode.
				AddTimerAction(1.0f, new SlotHealOrDamageHandler(SlotHealOrDamageHandler.Mode.Damage, ParentEffect, GetDefaultComputedAmount() / 100.0, 
					SlotHealOrDamageHandler.ValueModeType.Percent, target.GetThisAs<FormationSlot>()));
			}
			if (key == "weather_percent_damage_per_second" && target.IsThis<FormationSlot>() && Data.ContainsKey("weather")) {
				// A local handler bound to this key, so Removed removes it together with the other
				// local handlers.
				WeatherBasedHandler effectKeyHandler = GetActiveEffectKeyHandler<WeatherBasedHandler>(controller, true, false);
				effectKeyHandler.Init(this, Data["weather"]);
				effectKeyHandler.Add();
			}

			if (key == "heal_if_damaged_below" && target.IsThis<FormationSlot>()) {
				// The limit is a percent: 50 becomes 0.5, and the heal only applies while the
				// hero's health percent is below it; the condition is false when no Hero can be
				// obtained.
				double limit = SafeRead.Double(Data, "limit") / 100.0;
				AddTimerAction(1.0f, new SlotHealOrDamageHandler(SlotHealOrDamageHandler.Mode.Heal, ParentEffect, GetDefaultComputedAmount(), 
					SlotHealOrDamageHandler.ValueModeType.Absolute, target.GetThisAs<FormationSlot>(), null, () => {
						Hero hero = target.GetThisAs<Hero>();
						return hero != null && hero.HealthPercent < limit;
					}));
			}
			if (key == "self_heal_reduced_by_attackers" && target.IsThis<FormationSlot>()) {
				// On each tick the heal percent passes through HealModifierAttackersReduce, which
				// lowers it for every attacking monster.
				AddTimerAction(1.0f, new SlotHealOrDamageHandler(SlotHealOrDamageHandler.Mode.Heal, ParentEffect, GetDefaultComputedAmount() / 100.0,
					SlotHealOrDamageHandler.ValueModeType.Percent, target.GetThisAs<FormationSlot>(), HealModifierAttackersReduce));
			}

			if (key == "dot_all_crusaders") {
				// Uses the raw base amount, so calculators and bonuses are not applied; 10 becomes
				// 0.1.
				AddTimerAction(1.0f, new SlotDOTHandler(false, GetBaseAmount() / 100.0));
			}

			if (Data.ContainsKey("for_time")) {
				// The limit is the parent effect's buffed version of for_time.
				SetTimeLimit((float)GetTimeLimit());
			}

			if (key == "absorb_and_buff_dps_percent" && Data.ContainsKey("absorb") && ParentEffect.Owner != null) {

				target.IfThis<Hero>((hero) => {
					// Builds add_hero_percent_dps,<absorb>,<hero id> with invariant-culture number
					// text, carrying this key's bonus multiplier; AddMatchingEffectKey applies it
					// below.
					matchingEffect = new Effect(controller, Source, EffectDef.GetEffectDefFromString("add_hero_percent_dps," + SafeRead.Double(Data, "absorb").ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + hero.Def.ID), target);
					matchingEffect.Name = ParentEffect.Name;
					matchingEffect.SetStaticBonusMult(this.BonusMult);
				});
			}
			if (key == "transfer_dps" && Data.ContainsKey("transfer") && Data.ContainsKey("buff")) {

				target.IfThis<FormationSlot>((slot) => {
					// Rebuilds the companion effect each time the slot's hero changes, and builds
					// it once now.
					slot.OnSlotHeroChange += TransferSlotChanged;
				});
				CreateTransferEffectKey();
			}
			if (key == "add_chance_revive") {
				target.IfThis<FormationSlot>((slot) => {
					// Registers this key as a resurrector for its own slot only; the all variant
					// registers every formation slot.
					controller.ActiveCampaignData.ResurrectionHandler.AddResurrector(this, slot.ToSingleEnumerable());
				});
			}
			if (key == "add_chance_revive_all") {
				controller.ActiveCampaignData.ResurrectionHandler.AddResurrector(this, controller.Formation.Slots);
			}

			// Applies any companion effect created above; does nothing if none was.
			AddMatchingEffectKey();

			if (amountFunc == "monsters_on_screen") {
				// These amount functions depend on live game state, so the key listens for the
				// events that change it and recomputes through AmountUpdated.
				controller.Area.OnMonsterOnscreen += MonstersChanged;
				controller.Area.OnMonsterOffscreen += MonstersChanged;
			}
			if (amountFunc == "monsters_killed" || amountFunc == "area_or_boss_monsters_killed") {
				controller.ActiveCampaignData.EventDispatcher.MonsterKilled += MonsterKilled;
				controller.ActiveCampaignData.EventDispatcher.AreaChanged += AreaChanged;
			}
			if (amountFunc == "attacking_monsters") {
				FormationSlot slot = null;
				// With an id and a non-upgrade owner, the watched slot is the one holding that
				// hero; otherwise the target itself is watched.
				if (Data.ContainsKey("id") && this.ParentEffectKeyHandler.Def.Owner != EffectKeyDef.EffectKeyOwner.Upgrade) {
					Hero slotHero = controller.ActiveCampaignData.HeroHandler.GetHeroByID(SafeRead.Int(Data, "id"));
					if (slotHero != null) {
						slot = slotHero.GetThisAs<FormationSlot>();
					}
				} else {
					slot = target.GetThisAs<FormationSlot>();
				}

				if (slot != null) {
					slot.OnAttackingMonstersChanged += AttackersChanged;
					if (slotAttackListeners == null) {
						slotAttackListeners = new List<FormationSlot>();
					}
					// Recorded so Removed can unsubscribe it.
					slotAttackListeners.Add(slot);
				}
			}
			if (amountFunc == "per_tagged_crusader" || amountFunc == "reduce_per_tagged_crusader"
				|| amountFunc =="per_any_tagged_crusader" || amountFunc == "per_target_crusader" || amountFunc == "additional_per_any_tagged_crusader") {
				controller.ActiveCampaignData.EventDispatcher.HeroSlotChanged += AmountChangedBySlot;
			}
			if (amountFunc == "attacking_monsters_col" && Data.ContainsKey("id")) {
				Hero slotHero = controller.ActiveCampaignData.HeroHandler.GetHeroByID(SafeRead.Int(Data, "id"));
				if (slotHero != null && slotHero.IsThis<FormationSlot>()) {
					FormationSlot slot = slotHero.GetThisAs<FormationSlot>();
					if (slotAttackListeners == null) {
						slotAttackListeners = new List<FormationSlot>();
					}
					// Watches every slot in the same formation column as the identified hero's
					// slot.
					List<FormationSlotDef> column = slot.ParentFormation.Def.Columns[slot.SlotDef.Column];
					foreach (FormationSlotDef def in column) {
						FormationSlot slotColumn = slot.ParentFormation.GetSlotFromDef(def);
						slotColumn.OnAttackingMonstersChanged += AttackersChanged;
						slotAttackListeners.Add(slotColumn);
					}
				}
			}

			if (key == "storm_of_flame_chance_any_death") {
				StormOfFlameHandler handler = GetActiveEffectKeyHandler<StormOfFlameHandler>(controller);
				// Chance and amount are percents turned into fractions; the default lookup is
				// persistent, so this handler lives on the parent handler.
				handler.Init(SafeRead.Double(Data, "chance") / 100.0, this.GetBaseAmount() / 100.0, SafeRead.Int(Data, "max_charges"), SafeRead.Int(Data, "cooldown"));
				handler.Add();
			}

			if (key == "event_buff" && Data.ContainsKey("id")) {
				AddEventBuffEffectKeys();
			}

			if (key == "parry_damage" && target.IsThis<FormationSlot>()) {
				ParryDamageHandler handler = GetActiveEffectKeyHandler<ParryDamageHandler>(controller);
				ParryDamageHandler.MaxTimeInfo maxTimeInfo = null;
				// The max-time cap is only built when both max_time and cooldown_time exist;
				// otherwise null is passed.
				if (Data.ContainsKey("max_time") && Data.ContainsKey("cooldown_time")) {
					maxTimeInfo = new ParryDamageHandler.MaxTimeInfo() {
						MaxTime = (float)SafeRead.Double(Data, "max_time"),
						Cooldown = (float)SafeRead.Double(Data, "cooldown_time")
					};
				}
				handler.Init(target.GetThisAs<FormationSlot>(), (float)SafeRead.Double(Data, "time"), maxTimeInfo);
				handler.Add();

			}

			if (key == "revive_with_dps_reduction") {
				ReviveWithReductionHandler handler = GetActiveEffectKeyHandler<ReviveWithReductionHandler>(controller);
				handler.Init(this, target.GetThisAs<FormationSlot>(), SafeRead.Int(Data, "limit"));
				handler.Add();
			}
			if (key == "revive_with_health_transfer") {
				Hero source = Source.GetThisAs<Hero>();
				if (source != null) {
					ReviveWithHealthTransferHandler handler = GetActiveEffectKeyHandler<ReviveWithHealthTransferHandler>(controller);
					// The shared handler is initialised only once; each later key adds its own
					// slot as a target, and Removed looks it up without creating one to drop that
					// slot.
					if (!handler.Inited) {
						handler.Init(source, ParentEffect, Data);
					}
					handler.AddTarget(target.GetThisAs<FormationSlot>());
					handler.Add();
				}
			}

			if (key == "spawn_special_monster") {
				SpawnSpecialMonsterHandler handler = GetActiveEffectKeyHandler<SpawnSpecialMonsterHandler>(controller);
				handler.Init(SafeRead.Int(Data, "id"), SafeRead.GetString(Data, "condition"));
				handler.Add();
			}
			if (key == "effect_to_random_monsters") {
				ApplyEffectToRandomMonsters handler = GetActiveEffectKeyHandler<ApplyEffectToRandomMonsters>(controller, true, false);
				handler.Init(SafeRead.DictStrObj(Data, "apply_effect"), SafeRead.Int(Data, "count"), Source, target);
				handler.Add();

			}

			if (key == "health_for_global_dps_multiplier_mult" || key == "health_for_hero_dps_multiplier_mult") {
				if (ParentEffect.Owner != null) {
					TradeHealthForEffectKeyAmount trader = GetActiveEffectKeyHandler<TradeHealthForEffectKeyAmount>(controller);
					// The health entry is a percent turned into a fraction; the branch is skipped
					// when the parent effect has no owner hero.
					trader.Init(Source, ParentEffect.Owner, SafeRead.Double(Data, "health") / 100.0, SafeRead.Double(Data, "time"));
					trader.Add();
				}
			}

			// CEL
			if (key == "duplicate_target_formation_abilities") {
				FormationSlot slot = target.GetThisAs<FormationSlot>();
				if (ParentEffect.Owner != null && slot != null) {
					DuplicateFormationAbilities duplicater = GetActiveEffectKeyHandler<DuplicateFormationAbilities>(controller, true, false);
					duplicater.Init(Source, ParentEffect.Owner, slot, GetDefaultComputedAmount());
					duplicater.Add();
				}
			}
			// Saubel CEL
			if (key == "receive_self_healing" && ParentEffect.Owner != null) {
				ReceiveSelfHealingHandler handler = GetActiveEffectKeyHandler<ReceiveSelfHealingHandler>(controller, true, false);
				handler.Init(ParentEffect.Owner, this);
				handler.Add();
			}
			// giph CEL
			if (key == "grant_temporary_hp") {
				var slot = target.GetThisAs<FormationSlot>();
				if (slot != null) {
					// Needs a slot target and a cooldown entry; otherwise nothing is set up.
					if (Data != null && Data.ContainsKey("cooldown")) {
						TemporaryHPEffectHandler handler = GetActiveEffectKeyHandler<TemporaryHPEffectHandler>(controller, true, false);
						handler.Init(ParentEffect, slot, GetBaseAmount(), SafeRead.Double(Data, "cooldown"));
						handler.Add();
					}
				}
			}

			// grant to formation time limit EFFECT KEY

			if (key == "grant_timed_temporary_hp") {
				var slot = target.GetThisAs<FormationSlot>();
				if (slot != null) {
					if (Data != null && Data.ContainsKey("time_limit")) {
						TimedTemporaryHPEffectHandler handler = GetActiveEffectKeyHandler<TimedTemporaryHPEffectHandler>(controller, true, false);
						handler.Init(ParentEffect, slot, GetBaseAmount(), SafeRead.Double(Data, "time_limit"));
						handler.Add();
					}
				}
			}

			// hatshepsut EFFECT KEY
			if (key == "grant_attack_damage_timed_temporary_hp") {
				var slot = target.GetThisAs<FormationSlot>();
				if (slot != null && slot.HasHero) {
					if (Data != null && Data.ContainsKey("time_limit") && Data.ContainsKey("attack")) {
						Hero hero = slot.GetHero();
						TimedTemporaryHPEffectHandler handler = GetActiveEffectKeyHandler<TimedTemporaryHPEffectHandler>(controller, true, false);
						// Temporary HP is the base amount as a percent of one single-target hit of
						// the ultimate (attack = ultimate) or base attack; 20 with a 5000 hit
						// gives 1000, and a missing attack gives 0.
						double heroDamageAttackPercent = GetBaseAmount()/100.0;
						string attackParam = SafeRead.GetString(Data, "attack");
						AttackDef attackDef = attackParam == "ultimate" ? hero.UltimateAttack : hero.BaseAttack;
						double baseAmount = heroDamageAttackPercent * (attackDef == null ? 0 : hero.AttackDamage(attackDef, Hero.FieldedMode.UseFieldedStatus, Hero.TargetsMode.ForSingleTarget, Hero.ChainedAttacksMode.ThisAttackOnly));
						handler.Init(ParentEffect, slot, baseAmount, SafeRead.Double(Data, "time_limit"));
						handler.Add();
					}
				}
			}

			// CEL
			if (key == "attacks_ricochet" && ParentEffect.Owner != null) {
				AttackRicochetHandler handler = GetActiveEffectKeyHandler<AttackRicochetHandler>(controller, true, false);
				handler.Init(ParentEffect.Owner, SafeRead.Int(Data, "count"), GetDefaultComputedAmount(), Data);
				handler.Add();
			}
			if (key == "add_damage_over_time" && ParentEffect.Owner != null) {
				AttackDOTHandler handler = GetActiveEffectKeyHandler<AttackDOTHandler>(controller, true, false);
				// The graphic id is optional and passed as null when absent.
				handler.Init(ParentEffect.Owner, SafeRead.Double(Data, "time"), GetDefaultComputedAmount(), Data.ContainsKey("graphic_id") ? (int?)SafeRead.Int(Data, "graphic_id") : null);
				handler.Add();
			}
			if (key == "attack_landed_frightens_enemy" && ParentEffect.Owner != null) {
				AttackStunHandler handler = GetActiveEffectKeyHandler<AttackStunHandler>(controller, true, false);
				handler.Init(ParentEffect.Owner, GetDefaultComputedAmount(), Data.ContainsKey("stun_graphic_id") ? (int?)SafeRead.Int(Data, "stun_graphic_id") : null);
				handler.Add();
			}
			if (key == "unlock_ability") {
				UnlockAbilityHandler handler = GetActiveEffectKeyHandler<UnlockAbilityHandler>(controller, true, false);
				handler.Init(SafeRead.Int(Data, "id"), ParentEffect.Owner);
				handler.Add();
			}

			// Boo CEL
			if (key == "boo_attack_increase_damage" && ParentEffect.Owner != null) {
				BooAttackHandler handler = GetActiveEffectKeyHandler<BooAttackHandler>(controller, true, false);
				// The computed amount is appended after increase_monster_damage to form the effect
				// string given to the handler.
				handler.Init("increase_monster_damage," + GetDefaultComputedAmount(), ParentEffect.Owner, SafeRead.Double(Data, "time"));
				handler.Add();
			}

			// cat EFFECT KEY
			if (key == "guenhwyvar_stalking") {
				AttackDef attack = CrusadersGameDataSet.Instance.GetAttackDefByID(SafeRead.Int(Data, "attack_id"));
				// Skipped when attack_id resolves to no attack or the effect has no owner.
				if (attack != null && ParentEffect.Owner != null) {
					GuenhwyvarStalkingHandler handler = GetActiveEffectKeyHandler<GuenhwyvarStalkingHandler>(controller, true, false);
					handler.Init(ParentEffect.Owner, attack);
					handler.Add();
				}
			}

			// Trog EFFECT KEY
			if (key == "buff_effects_from_upgrade_fa") {
				Hero slot = target.GetThisAs<Hero>();
				if (slot != null) {
					// Needs a Hero target and an upgrade_id entry.
					if (Data.ContainsKey("upgrade_id")) {
						PerHeroFABuffHandler handler = GetActiveEffectKeyHandler<PerHeroFABuffHandler>(controller, true, false);
						handler.Init(
							             SafeRead.Int(Data, "upgrade_id"), GetDefaultComputedAmount(), slot);
						handler.Add();
					}
				}
			}

			// Dviejipo EFFECT KEY - slow down / speed up time
			if (key == "time_scale") {
				// Multiplies the game time scale; Removed multiplies by the reciprocal, so a mult
				// of 2 doubles speed here and halves it back there.
				controller.Game.MultTimeScale((float)SafeRead.Double(Data, "mult"));
			}

			// Dirge EFFECT KEY - Increase DPS per dead champion.
			if (amountFunc == "per_dead_champion") {
				controller.ActiveCampaignData.EventDispatcher.HeroKilled += DeadChampionsChanged;
			}

			// Harri EFFECT KEY - add DPS if formation under attack
			if (amountFunc == "if_formation_under_attack") {
				controller.Formation.OnAttackingMonstersChanged += FormationUnderAttackChanged;
			}

			// Strix EFFECT KEY - extra effect when ultimate happens
			if (key == "strix_ultimate") {
				Hero hero = target.GetThisAs<Hero>();
				if (hero != null) {
				    StrixUltimateHandler handler = GetActiveEffectKeyHandler<StrixUltimateHandler>(controller);
				    handler.Init(hero, Data, ParentEffect);
				    handler.Add();
				}
			}

			if (amountFunc == "if_has_attack") {
				controller.ActiveCampaignData.EventDispatcher.HeroUltimateAttackChanged += HeroAttackChanged;
				controller.ActiveCampaignData.EventDispatcher.HeroAttackChanged += HeroAttackChanged;
			}

			// Any key carrying every_num_attacks gets the shared handler, whatever its Key.
			if (Data.ContainsKey("every_num_attacks")) {
				EveryAttackHandler handler = GetActiveEffectKeyHandler<EveryAttackHandler>(controller);
				handler.Init(SafeRead.Int(Data, "every_num_attacks"));
				handler.Add();
			}

			if (key == "stun_does_cooldown_and_damage_mult") {
				Hero hero = Target.GetThisAs<Hero>();
				if (hero != null) {
					StunDoesCooldownAndBuffHandler handler = GetActiveEffectKeyHandler<StunDoesCooldownAndBuffHandler>(controller, true, false);
					handler.Init(hero, this);
					handler.Add();
				}
			}
			if (key == "single_hit_attacks_again") {
				Hero hero = Target.GetThisAs<Hero>();
				if (hero != null) {
					SingleAttackHitsAgainHandler handler = GetActiveEffectKeyHandler<SingleAttackHitsAgainHandler>(controller, true, false);
					handler.Init(hero, this);
					handler.Add();
				}
			}

			if (Data.ContainsKey("attacks_remaining") && Data.ContainsKey("attacks_remaining_graphic_id")) {
				// Both entries must be present; Init gets the slot or hero form to match the
				// target's type.
				if (Target is FormationSlot || Target is Hero) {
					AttacksRemainingIndicator handler = GetActiveEffectKeyHandler<AttacksRemainingIndicator>(controller, true, false);
					if (Target is FormationSlot) {
						handler.Init((FormationSlot)Target, this);
					}
					if (Target is Hero) {
						handler.Init((Hero)Target, this);
					}
					handler.Add();
				}
			}
			
			// Marked added only after all setup, then the parent effect counts one more active
			// child key.
			isEffectKeyAdded = true;

			ParentEffect.ChildEffectKeyActivated();
		}
		private void HeroAttackChanged(ActiveCampaignData e, Hero hero, AttackDef attack) {
			// Reacts only when the changed hero is this key's source hero and the new attack is
			// not null.
			if (attack != null && hero == Source.GetThisAs<Hero>()) {
				AmountUpdated();
				controller.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default);
			}
		}
		private void FormationUnderAttackChanged(int attacking, int ranged, int oldAttacking, int oldRanged) {
			// Updates only when the formation switches between under attack (any melee or ranged
			// attacker) and not: going from 0 to 2 attackers updates, 2 to 3 does not.
			bool wasUnderAttack = oldAttacking + oldRanged > 0;
			bool isUnderAttack = attacking + ranged > 0;
			if (wasUnderAttack != isUnderAttack) {
				AmountUpdated();
			}
		}

		private double GetTimeLimit()
		{
			// Returns 0 without for_time; otherwise the parent effect's buffed version of that
			// time.
			double timeLimitSeconds = 0.0;
			if (Data.ContainsKey("for_time")) {
				timeLimitSeconds = parentEffectKeyHandler.Parent.GetBuffedEffectTime(SafeRead.Double(Data, "for_time"));
			}
			return timeLimitSeconds;
		}

		private void CreateTransferEffectKey()
		{
			// Drops any current companion effect and builds
			// receive_transfered_dps,<buff>,<transfer>,<hero id> owned by the parent's owner; it
			// does not apply it, so callers follow with AddMatchingEffectKey. Nothing happens
			// without an owner or a Hero target.
			if (ParentEffect.Owner != null) {
				target.IfThis<Hero>((hero) => {
					hero.SetNeedsDPSUpdate();
					RemoveMatchingEffectKey();
					string effectString = "receive_transfered_dps," + SafeRead.Double(Data, "buff") + "," + SafeRead.Double(Data, "transfer") + "," + hero.Def.ID;
					matchingEffect = new Effect(controller, Source, EffectDef.GetEffectDefFromString(effectString), ParentEffect.Owner);
					matchingEffect.Name = ParentEffect.Name;
					matchingEffect.SetStaticBonusMult(this.BonusMult);
				});
			}
		}

		private void AddMatchingEffectKey()
		{
			if (matchingEffect != null) {
				matchingEffect.CheckRequirementsAndApply();
			}
		}

		public void SetTimeLimit(float time)
		{
			// One timer is reused, so a second call restarts it with the new time; the seconds
			// listener is attached only at creation and only if the def asks for per-target timer
			// descriptions.
			if (timeLimit == null) {
				timeLimit = new SimpleTimer();
				if (ParentEffect.Def.IndividualTargetTimersDesc) {
					timeLimit.OnSecondsChanged += TimerSecondsChanged;
				}
			}
			timeLimit.Start(time, TimeUp);
		}

		private void TimerSecondsChanged(int seconds)
		{
			ParentEffect.FireDescriptionUpdated();
		}

		public bool HasTimer
		{
			get {
				return timeLimit != null && timeLimit.Active;
			}
		}

		public int TimeRemaining
		{
			get {
				// Rounds up, so 2.1 seconds left shows as 3; 0 when no timer is running.
				return HasTimer ? (int)Math.Ceiling(timeLimit.TimeLeft) : 0;
			}
		}

		public void AddTimeLimitTime(float time)
		{
			// Ignored when no timer is running.
			if (timeLimit != null && timeLimit.Active) {
				timeLimit.AddTime(time);
			}
		}

		private void AddEventBuffEffectKeys()
		{
			// Looks up the special event named by id and turns on its effects; an unknown id does
			// nothing.
			int eventID = SafeRead.Int(Data, "id");
			CrusadersGame.SpecialEvent.SpecialEventHandler handler = controller.ActiveCampaignData.UserData.SpecialEvents.GetEvent(eventID);
			if (handler != null) {
				handler.ActivateEventEffects(controller);
			}
		}


		private double HealModifierAttackersReduce(double percent)
		{
			// Subtracts reduction percent per attacker from the heal fraction, floored at 0: heal
			// 0.10, reduction 3 and 2 attackers gives 0.04; with 4 attackers 0.10 - 0.12 is
			// clamped to 0. Targets that are not slots keep the input.
			if (target.IsThis<FormationSlot>()) {
				double reductionPercent = 0.0;
				FormationSlot slot = target.GetThisAs<FormationSlot>();
				if (slot.NumAttackers > 0 && Data.ContainsKey("reduction")) {
					reductionPercent = SafeRead.Double(Data, "reduction") / 100.0 * slot.NumAttackers;
				}
				return Math.Max(0, percent - reductionPercent);
			}
			return percent;
		}

		private void DeadChampionsChanged(ActiveCampaignData e, Hero hero)
		{
			// Ignores the dead hero and just recomputes the amount.
			AmountUpdated();
		}
		private void AttackersChanged(FormationSlot slot, FormationSlot.AttackingMonsterChangeType type)
		{
			// These callbacks ignore their arguments, recompute the amount and refresh displayed
			// values without DPS animation.
			AmountUpdated();
			controller.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.DontAnimate);
		}
		private void MonstersChanged()
		{
			AmountUpdated();
			controller.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.DontAnimate);
		}
		private void MonsterKilled(ActiveCampaignData e, MonsterDef def)
		{
			AmountUpdated();
			controller.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.DontAnimate);
		}
		private void AreaChanged(ActiveCampaignData e, AreaLevel level, bool wasUserAction)
		{
			AmountUpdated();
			controller.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.DontAnimate);
		}

		private void TransferSlotChanged(FormationSlot slot)
		{
			// Replaces the companion effect so it follows the slot's new hero, applies it, then
			// refreshes the display, animating only for DPS effects.
			RemoveMatchingEffectKey();
			CreateTransferEffectKey();
			AddMatchingEffectKey();
			controller.ActiveCampaignData.DisplayValuesUpdated(parentEffectKeyHandler.Def.IsDPSEffect ? ActiveCampaignData.AnimateDPSMode.Animate : ActiveCampaignData.AnimateDPSMode.Default);
		}

		private void TimeUp()
		{
			// Expiry removes the key through campaign data instead of calling Removed directly,
			// then refreshes displayed values.
			controller.ActiveCampaignData.RemoveEffectKey(this);
			controller.ActiveCampaignData.DisplayValuesUpdated(parentEffectKeyHandler.Def.IsDPSEffect ? ActiveCampaignData.AnimateDPSMode.Animate : ActiveCampaignData.AnimateDPSMode.Default);
		}

		public void AddTimerAction(float time, EffectKeyTimedAction action)
		{
			// Keeps the action for later deactivation and hands it to the formation's timed
			// actions with the given interval.
			if (timerActions == null) {
				timerActions = new List<EffectKeyTimedAction>();
			}
			timerActions.Add(action);
			controller.Formation.TimedActions.AddAction(time, action);
		}

		public void Removed()
		{
			// Returns at once unless the key is currently added, so a second call does nothing.
			if (!isEffectKeyAdded) {
				return;
			}
			isEffectKeyAdded = false;

			string key = parentEffectKeyHandler.Def.Key;
			string amountFunc = parentEffectKeyHandler.Def.AmountFuncName;

			if (extraEffectSourceFor != null) {
				// Withdraws the extra formation-ability source registered in Added.
				extraEffectSourceFor.IncomingFormationAbilities.RemoveExtraSource(this.ParentEffect);
				extraEffectSourceFor = null;
			}

			collections.Clear();
			// Timed actions are switched off rather than taken out of the formation's list;
			// clearing this list stops AmountUpdated from reaching them.
			if (timerActions != null) {
				foreach (EffectKeyTimedAction action in timerActions) {
					action.Active = false;
				}
				timerActions.Clear();
			}

			if (timeLimit != null) {
				timeLimit.Stop();
				timeLimit = null;
			}

			// Unapplies any companion effect and forgets it.
			RemoveMatchingEffectKey();

			if (amountFunc == "per_tagged_crusader" || amountFunc == "reduce_per_tagged_crusader"
				|| amountFunc =="per_any_tagged_crusader" || amountFunc == "per_target_crusader" || amountFunc == "additional_per_any_tagged_crusader") {
				controller.ActiveCampaignData.EventDispatcher.HeroSlotChanged -= AmountChangedBySlot;
			}
			if (amountFunc == "monsters_on_screen") {
				controller.Area.OnMonsterOnscreen -= MonstersChanged;
				controller.Area.OnMonsterOffscreen -= MonstersChanged;
			}
			if (amountFunc == "monsters_killed" || amountFunc == "area_or_boss_monsters_killed") {
				controller.ActiveCampaignData.EventDispatcher.MonsterKilled -= MonsterKilled;
				controller.ActiveCampaignData.EventDispatcher.AreaChanged -= AreaChanged;
			}
			if (slotAttackListeners != null) {
				foreach (FormationSlot slot in slotAttackListeners) {
					slot.OnAttackingMonstersChanged -= AttackersChanged;
				}
				slotAttackListeners.Clear();
			}
			if (key == "add_chance_revive") {
				target.IfThis<FormationSlot>((slot) => {
					controller.ActiveCampaignData.ResurrectionHandler.RemoveResurrector(this, slot.ToSingleEnumerable());
				});
			}
			if (key == "add_chance_revive_all") {
				controller.ActiveCampaignData.ResurrectionHandler.RemoveResurrector(this, controller.Formation.Slots);
			}

			// Removes each local handler created with persistence off; shared handlers on the
			// parent are only touched where a key looks one up below.
			foreach (ActiveEffectKeyHandler handler in localActiveEffectKeyHandlers) {
				handler.Remove();
			}
			localActiveEffectKeyHandlers.Clear();
			if (key == "event_buff" && Data.ContainsKey("id")) {
				int eventID = SafeRead.Int(Data, "id");
				CrusadersGame.SpecialEvent.SpecialEventHandler handler = controller.ActiveCampaignData.UserData.SpecialEvents.GetEvent(eventID);
				if (handler != null) {
					handler.DeactivateEventEffects(controller);
				}
			}

			if (key == "transfer_dps") {
				target.IfThis<FormationSlot>((slot) => {
					slot.OnSlotHeroChange -= TransferSlotChanged;
				});
			}
			if (key == "time_scale") {
				// Undoes the time_scale multiplication from Added using the reciprocal of the same
				// mult.
				controller.Game.MultTimeScale(1f/(float)SafeRead.Double(Data, "mult"));
			}

			if (key == "revive_with_health_transfer") {
				Hero source = Source.GetThisAs<Hero>();
				if (source != null) {
					// Looks the shared handler up without creating one and only removes this key's
					// slot from its targets.
					ReviveWithHealthTransferHandler handler = GetActiveEffectKeyHandler<ReviveWithHealthTransferHandler>(controller, false, true);
					if (handler != null) {
						handler.RemoveTarget(target.GetThisAs<FormationSlot>());
					}
				}
			}

			if (amountFunc == "per_dead_champion") {
				controller.ActiveCampaignData.EventDispatcher.HeroKilled -= DeadChampionsChanged;
			}
			
			if (amountFunc == "if_formation_under_attack") {
				controller.Formation.OnAttackingMonstersChanged -= FormationUnderAttackChanged;
			}
			
			if (amountFunc == "if_has_attack") {
				controller.ActiveCampaignData.EventDispatcher.HeroUltimateAttackChanged -= HeroAttackChanged;
				controller.ActiveCampaignData.EventDispatcher.HeroAttackChanged -= HeroAttackChanged;
			}

			// Tells the parent effect one fewer child key is active.
			ParentEffect.ChildEffectKeyDeactivated();
		}

		public void ForceRemove()
		{
			// Only flips the added flag and notifies the parent; none of Removed's teardown runs.
			if (isEffectKeyAdded) {
				isEffectKeyAdded = false;
				ParentEffect.ChildEffectKeyDeactivated();
			}
		}

		private void RemoveMatchingEffectKey()
		{
			// Unapplies the companion effect and clears it so a later Create can build a fresh
			// one.
			if (matchingEffect != null) {
				matchingEffect.UnApply();
				matchingEffect = null;
			}
		}

		private void AmountChangedBySlot(ActiveCampaignData e, Hero hero)
		{
			AmountUpdated();
		}
		public void SetBonus(double bonusMult, double bonusAdditive)
		{
			// Both values are stored before anything reads them, so the companion effect, each
			// local handler's new default amount and AmountUpdated all see the new bonus.
			this.bonusMult = bonusMult;
			this.bonusAdditive = bonusAdditive;
			if (matchingEffect != null) {
				matchingEffect.SetStaticBonusMult(bonusMult);
				matchingEffect.SetStaticBonusAdditive(bonusAdditive);
			}
			foreach (ActiveEffectKeyHandler localHandler in localActiveEffectKeyHandlers) {
				localHandler.UpdateEffectAmount(GetDefaultComputedAmount());
			}
			AmountUpdated();
		}

		public bool CanAddStackTime(EffectKeyHandler otherEffectKeyHandler)
		{
			// Checks whether an incoming handler's time may stack onto this key. A mode that
			// resets others restarts this running timer with the incoming buffed for_time and
			// still returns false.
			if (AllowedStacking == EffectKeyDef.EffectKeyAllowedStacking.SameEffectOnly && !Effect.KeysAreMatching(parentEffectKeyHandler, otherEffectKeyHandler)) {
				return false;
			}
			if (otherEffectKeyHandler.EffectKeyParams.TimeStacking.HasValue && otherEffectKeyHandler.EffectKeyParams.TimeStacking.Value.StackingResetsOthers()) {
				if (timeLimit != null && timeLimit.Active) {
					if (otherEffectKeyHandler.EffectData.ContainsKey("for_time")) {
						timeLimit.SetTime((float)otherEffectKeyHandler.Parent.GetBuffedEffectTime(SafeRead.Double(otherEffectKeyHandler.EffectData, "for_time")));
					}
				}
				return false;
			}
			// Otherwise both sides need for_time and an explicit, matching, non-None stacking
			// mode.
			return Data.ContainsKey("for_time") && otherEffectKeyHandler.EffectData.ContainsKey("for_time") && otherEffectKeyHandler.EffectKeyParams.TimeStacking.HasValue
				&& TimeStackType == otherEffectKeyHandler.EffectKeyParams.TimeStacking.Value
				&& otherEffectKeyHandler.EffectKeyParams.TimeStacking.Value != EffectKeyDef.EffectKeyTimeStacking.None;
		}
		public bool CanAddStackTime(EffectKey otherEffectKey)
		{
			// Same rules as the handler overload, using the other key's own stacking mode and time
			// limit.
			if (AllowedStacking == EffectKeyDef.EffectKeyAllowedStacking.SameEffectOnly && !Effect.KeysAreMatching(parentEffectKeyHandler, otherEffectKey.parentEffectKeyHandler)) {
				return false;
			}
			if (otherEffectKey.TimeStackType.StackingResetsOthers()) {
				if (timeLimit != null && timeLimit.Active) {
                    timeLimit.SetTime((float)otherEffectKey.GetTimeLimit());
				}
				return false;
			}
			return Data.ContainsKey("for_time") && otherEffectKey.Data.ContainsKey("for_time")
				&& TimeStackType == otherEffectKey.TimeStackType
                && otherEffectKey.TimeStackType != EffectKeyDef.EffectKeyTimeStacking.None;
		}
		public void AddStackingTime(EffectKey otherEffectKey)
		{
			// Uses this key's own for_time: with TimeAdd and for_time 10 a timer with 4 left goes
			// to 14, with TimeReset it is set to 10; different modes or no timer change nothing.
			if (otherEffectKey.TimeStackType != TimeStackType) {
				return;
			}
			switch (TimeStackType) {
			case EffectKeyDef.EffectKeyTimeStacking.TimeAdd:
				if (timeLimit != null) {
					timeLimit.AddTime((float)GetTimeLimit());
				}
				break;
			case EffectKeyDef.EffectKeyTimeStacking.TimeReset:
				if (timeLimit != null) {
					timeLimit.SetTime((float)GetTimeLimit());
				}
				break;
			default:
				break;
			
			}
		}
		public bool AllowForQuery(EffectKeyQueryParams queryParams)
		{
			// Filters this key out of a query, in order: disabled by rules, slot without a hero,
			// escort hero not owning the effect, then for owned keys a dead, benched or blocked
			// hero, then buff sources and the custom filter.
			if (blockedByGameChange) {
				return false;
			}
			FormationSlot slot = target.GetThisAs<FormationSlot>();
			if (slot != null) {
				if (!slot.HasHero) {
					return false;
				}
				if (slot.GetHero().IsEscort) {
					bool allowed = false;
					// An escort's slot only takes effects owned by that escort hero.
					if (ParentEffect.Owner != null && ParentEffect.Owner == slot.GetHero()) {
						allowed = true;
					}
					if (!allowed) {
						return false;
					}
				}
			}

			if (this.Owned) {
				Hero hero = ParentEffect.Owner;
				if (hero == null) {
					// Falls back to the target hero when the effect has no owner.
					hero = target.GetThisAs<Hero>();
				}
				if (hero != null) {
					if (!queryParams.IncludeFromDeadHeroes && !hero.Alive) {
						return false;
					}
					// A benched hero still counts if it will be in the formation at init time.
					if (!queryParams.IncludeBenchedHeroes && hero.Benched && !hero.InitTimeWillBeInFormation) {
						return false;
					}
					if (queryParams.WithStatus && hero.Blocked) {
						bool allowed = false;
						if (controller.ActiveCampaignData.CurrentRules.HeroesBlockedByArea != null && controller.ActiveCampaignData.CurrentRules.HeroesBlockedByArea.BlockedHeroEffects != null)
						{
							// A blocked hero's effect only counts when the area rules list this
							// effect's def ID.
							allowed = controller.ActiveCampaignData.CurrentRules.HeroesBlockedByArea.BlockedHeroEffects.Contains(ParentEffect.Def.ID);
						}
						if (!allowed)
							return false;
					}
				}
			}
			if (!queryParams.IncludeBuffs && Source.IsThis<BuffDef>()) {
				return false;
			}
			if (queryParams.FilterFunc != null && !queryParams.FilterFunc(this)) {
				return false;
			}
			return true;
		}

		public double GetDefaultComputedAmount(string amountKey = null)
		{
			// Uses the base amount with default query params and the first collection.
			return GetComputedAmount(amountKey, null, null);
		}

		public double GetComputedAmount(string amountKey, EffectKeyQueryParams queryParams, IEffectOwner collection)
		{
			// Defaults are a fresh query params object and the first collection, if any.
			if (queryParams == null) {
				queryParams = new EffectKeyQueryParams(controller, false, true, true, false, true, null);
			}
			if (collection == null) {
				collection = collections.FirstOrDefault();
			}
			if (controller == null) {
				throw new Exception("GetComputedAmount(): EffectKey.controller == null!");
			}
			if (controller.ActiveCampaignData == null) {
				throw new Exception("GetComputedAmount(): EffectKey.controller.ActiveCampaignData == null!");
			}
			if (parentEffectKeyHandler == null) {
				throw new Exception("GetComputedAmount(): EffectKey.parentEffectKeyHandler == null!");
			}
			if (parentEffectKeyHandler.Def == null) {
				throw new Exception("GetComputedAmount(): EffectKey.parentEffectKeyHandler.Def == null!");
			}

			double targetAmount;
			// A null key means the scaled base amount; otherwise the named Data entry is read
			// directly, without amountFactor.
			if (amountKey == null) {
				targetAmount = GetBaseAmount();
			} else {
				targetAmount = SafeRead.Double(Data, amountKey);
			}

            EffectKeyDef key = parentEffectKeyHandler.Def;
			
			// Order matters: BeforeBonus calculator, added calculations, bonus, hero multiplier,
			// AfterBonus calculator. For base 10, bonusMult 2, additive 5 and hero multiplier 1.5
			// with no calculators: (10*2+5)*1.5 = 37.5.
			if (key.AmountCalculator != null && key.AmountCalcLocation == EffectKeyDef.AmountCalculationLocation.BeforeBonus) {
				targetAmount = key.AmountCalculator(this, queryParams, collection, targetAmount, controller.ActiveCampaignData);
            }

			if (additionalCalculation != null) {
				for (int i = 0; i < additionalCalculation.Count; i++) {
					AmountFunction function = additionalCalculation[i];
					targetAmount = function(this, queryParams, collection, targetAmount, controller.ActiveCampaignData);
				}
            }

			if (!key.ManualBonusCalc) {
				// if this is an artifact, it should filter itself externally and use ManualBonusCalc
				if (key.BonusKeys == null || key.BonusKeys.Contains(amountKey)) {
					targetAmount *= bonusMult;
					targetAmount += bonusAdditive;
				}
			}

			// The key that GetHeroSpecificMultipliers queries is exempt from that multiplier.
			if (key.Key != "increase_buff_effects_from_crusader") {
				targetAmount *= GetHeroSpecificMultipliers(collection);
			}

			if (key.AmountCalculator != null && key.AmountCalcLocation == EffectKeyDef.AmountCalculationLocation.AfterBonus) {
				targetAmount = key.AmountCalculator(this, queryParams, collection, targetAmount, controller.ActiveCampaignData);
			}
			
			return targetAmount;
		}

		/// <summary>
		/// Gets the specific multipliers from hero-to-hero.
		/// </summary>
		/// <returns>The specific multipliers.</returns>
		private double GetHeroSpecificMultipliers(IEffectOwner collection)
		{
			// Only applies when the owner hero grants to a different hero: the target's
			// increase_buff_effects_from_crusader keys whose source_hero is the owner are combined
			// multiplicatively starting from 1.0.
			Hero sourceHero = this.ParentEffect.Owner;
			// for targeting like dps boost to crit etc
			Hero targetHero = Target.GetThisAs<Hero>();
			if (targetHero == null) {
				// Targets that are not heroes fall back to the collection's hero.
				targetHero = collection.GetThisAs<Hero>();
			}

			if (sourceHero != null && targetHero != null && sourceHero != targetHero) {
				// 'sourceHero' is granting an EK to 'targetHero'
				// 'targetHero' may have EKs that otherwise effect the multiplier return (like grith)
				EffectKeyQueryParams queryParams = new EffectKeyQueryParams(controller, false, true, true, false, true, (effectKey) => {
					return effectKey.Data.ContainsKey("source_hero") && SafeRead.Int(effectKey.Data, "source_hero") == sourceHero.Def.ID;
				});

				// this is incredibly confusing...but the effectkey values are stored on the SOURCE, so even though the EK call is called off the targetHero
				// it isn't a local effectkey and it queries the source. In other cases like Grith, it is querying local effectkeys of the same hero
				// so in some cases there are 0 effectkeys, and the first multiplier mult isn't added in, messing up the write back
				return targetHero.EffectKeys.GetEffectKeyValue("increase_buff_effects_from_crusader", null, 1.0, EffectKeyCombineMode.Multiplicative, queryParams);
			}

			// Same hero, or no owner or target hero, leaves the amount unscaled.
			return 1.0;

		}

		public double GetEffectKeyValue(double input, EffectKeyQueryParams queryParams, EffectKeyCombineMode combineMode, IEffectOwner collection, string amountKey = null)
		{
			EffectKeyDef def = parentEffectKeyHandler.Def;

			// Folds this key's amount into input, scaled by the parent effect's Count.
			double amount = GetComputedAmount(amountKey, queryParams, collection);

			switch (combineMode) {
				case EffectKeyCombineMode.NotUsed:
					UnityEngine.Debug.LogError("WARNING! Shouldn't query the effect value of a chain that uses EffectKeyCombineMode.NotUsed. This is only for grouping related effects!");
					return 0.0;
				case EffectKeyCombineMode.Additive:
					if (def.Negative) {
						// Additive: amount 5 with Count 3 changes input by 15, subtracted for
						// negative keys.
						return input - (amount * ParentEffect.Count);
					}
					return input + (amount * ParentEffect.Count);
				case EffectKeyCombineMode.Multiplicative:
				case EffectKeyCombineMode.MultiplicativeAddPools:
					if (def.IsPercentBonus) {
						// Percent: amount 10 with Count 2 gives 1.1^2 - 1 = 0.21, so input*1.21,
						// or input*0.79 when negative; AddPools uses 0.1*2 = 0.2 instead.
						double amountMult = Math.Pow((amount / 100.0) + 1, ParentEffect.Count) - 1.0;
						if (combineMode == EffectKeyCombineMode.MultiplicativeAddPools) {
							amountMult = (amount / 100.0) * ParentEffect.Count;
						}
						if (def.Negative) {
							return input * (1.0 - amountMult);
						}
						return input * (1.0 + amountMult);
					} else {
						// Plain multiplier: amount 2 with Count 3 gives input*8, or input/8 when
						// negative; AddPools uses 2*3 = 6.
						double amountMult = Math.Pow(amount, ParentEffect.Count);
						if (combineMode == EffectKeyCombineMode.MultiplicativeAddPools) {
							amountMult = amount * ParentEffect.Count;
						}
						if (def.Negative) {
							return input / amountMult;
						}
						return input * amountMult;
					}
			}
			// Any other mode leaves input unchanged.
			return input;
		}

		public T GetActiveEffectKeyHandler<T>(CrusadersGameController controller, bool createIfNotFound = true, bool persistentIfPossible = true) where T: ActiveEffectKeyHandler, new()
		{
			// Persistent handlers live on the parent EffectKeyHandler and are shared; otherwise a
			// local one is found or created here, Setup with the controller, and removed in
			// Removed.
			if (persistentIfPossible) {
				return parentEffectKeyHandler.GetActiveEffectKeyHandler<T>(controller, createIfNotFound);
			}
			T localHandler = GetExistingActiveEffectKeyHandler<T>();
			if (localHandler != null) {
				return localHandler;
			}
			// Returns null when none exists and creation is off.
			if (!createIfNotFound) {
				return null;
			}
			T newLocalHandler = new T();
			newLocalHandler.Setup(controller);
			localActiveEffectKeyHandlers.Add(newLocalHandler);
			return newLocalHandler;

		}
		public T GetExistingActiveEffectKeyHandler<T>() where T: ActiveEffectKeyHandler
		{
			// Checks the parent handler first, then local ones, returning the first handler of
			// type T.
			T parentHandler = parentEffectKeyHandler.GetExistingActiveEffectKeyHandler<T>();
			if (parentHandler != null) {
				return parentHandler;
			}
			foreach (ActiveEffectKeyHandler localHandler in localActiveEffectKeyHandlers) {
				if (localHandler is T) {
					return (T)localHandler;
				}
			}
			return null;

		}
		public void RemoveActiveEffectKeyHandler<T>() where T: ActiveEffectKeyHandler, new()
		{
			// Prefers the parent's handler; otherwise drops the first local match from the list
			// without calling its Remove.
			if (parentEffectKeyHandler.GetExistingActiveEffectKeyHandler<T>() != null) {
				parentEffectKeyHandler.RemoveActiveEffectKeyHandler<T>();
				return;
			}
			for (int i = 0; i < localActiveEffectKeyHandlers.Count; i++) {
				if (localActiveEffectKeyHandlers[i] is T) {
					localActiveEffectKeyHandlers.RemoveAt(i);
					return;
				}
			}

		}

		public void AmountUpdated()
		{
			// Pushes the fresh default amount to each timed action, then tells every collection
			// this key's amount changed.
			if (timerActions != null) {
				foreach (EffectKeyTimedAction action in timerActions) {
					action.AmountChanged(GetDefaultComputedAmount());
				}
			}

			foreach (IEffectOwner collection in collections) {
				collection.EffectKeys.FireEffectKeyAmountChanged(this);
			}
		}

		public string GetBonusString(CrusadersGameController controller, bool isApplied, double accountForAppliedRate = 1)
		{
			string retStr = null;
			// Returns null unless the def shows a bonus, there is a positive additive, or the
			// params force it.
			if (parentEffectKeyHandler.Def.BonusDisplay != EffectKeyDef.BonusDisplayType.None || BonusAdditive > 0 || ParentEffectKeyHandler.EffectKeyParams.ForceShowBonus) {
				if (parentEffectKeyHandler.Def.Key == "store_dps_for_clk_dmg") {
					retStr = CrusadersGameDataSet.Instance.GetTextDefineByKey("stored_clk") + ": " + Utils.FormatBigNumber(controller.ActiveCampaignData.StoredClick);
				} else if (!isApplied) {
					retStr = CrusadersGameDataSet.Instance.GetTextDefineByKey("current_bonus") + ": 0%";
				} else {
					double bonusMult;
					if (collections.Count > 0) {
						// With collections, the value is the multiplicative fold onto 1.0 for the
						// first collection; otherwise the raw computed amount is read as a
						// multiplier.
						bonusMult = GetEffectKeyValue(1.0, new EffectKeyQueryParams(controller, false, true, true, false, true, null), EffectKeyCombineMode.Multiplicative, Collections.First());
					} else {
						bonusMult = GetDefaultComputedAmount();
					}
					// Spreads the bonus over the applied rate: multiplier 1.5 with rate 1 shows
					// 50%, with rate 2 shows 25%; below 1 the debuff label is used.
					bonusMult = ((bonusMult - 1.0) / accountForAppliedRate) + 1.0;
					string prefix = string.Empty;
					if (bonusMult >= 1) {
						prefix = CrusadersGameDataSet.Instance.GetTextDefineByKey("current_bonus") + ": ";
					} else {
						prefix = CrusadersGameDataSet.Instance.GetTextDefineByKey("current_debuff") + ": ";
					}
					retStr = prefix + ((bonusMult - 1.0) * 100.0) + "%";
				}
			}
			return retStr;
		}

		#endregion
	}
}
