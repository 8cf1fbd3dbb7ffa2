/*
 * Holds the live state of the campaign being played: the adventure and its game rules, current and
 * highest area, gold, click damage, crit stats, DPS, power score and a campaign-wide effect key
 * collection. Derived stats are recomputed lazily: callers mark them dirty through
 * DisplayValuesUpdated, and the next Update runs DoDisplayValuesUpdate, which recalculates each
 * stat, fires change events through the event dispatcher and invalidates the cached offline DPS.
 * Init must run with an adventure before InitActive, which reads the rules and objective it sets;
 * ResetActive undoes InitActive's global effects and Clear drops the adventure and rules. The idle
 * methods estimate how fast heroes clear each area to choose an idle area, a gold rate, or a
 * simulated auto-progress over elapsed seconds. Effect keys are routed by
 * DetermineCollectionOwners to the owners that store them.
 */
using CrusadersGame.Effects;
using CrusadersGame.GameChanges;
using CrusadersGame.GameUtils;
using CrusadersGame.User;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
	public class ActiveCampaignData : IEffectOwner, IEffectSource, ICrusadersObject
	{
		/// <summary>
		/// One hit entry for CalculatePowerScore: damage per hit and the cooldown used for damage,
		/// added once per target the attack can hit.
		/// </summary>
		private struct HeroAttack
		{
			public double Damage;

			public float Time;

			public HeroAttack(double damage, float time)
			{
				Damage = damage;
				Time = time;
			}
		}

		/// <summary>
		/// The order matters: DisplayValuesUpdated only replaces the pending mode with a larger
		/// integer value, so Animate beats DontAnimate, which beats Default.
		/// </summary>
		public enum AnimateDPSMode
		{
			Default,
			DontAnimate,
			Animate
		}

		/// <summary>
		/// Static, so it is shared by every instance; CalculateIdleGoldRate overwrites it from the
		/// current rules (0.25 without rules), and RunOfflineAutoProgressCurrentIdleArea uses
		/// whatever value was last stored.
		/// </summary>
		private static double IdlingGoldFactor = 1.0;

		private int currentAreaID = 1;

		/// <summary>
		/// Set by Init together with highestAvailableAreaID, but AreaCompleted and offline progress
		/// move only the latter.
		/// </summary>
		private int loadTimehighestAvailableAreaID = 1;

		private int highestAvailableAreaID = 1;

		private Defs.AdventureDef adventureDef;

		private Defs.AdventureDef currentObjective;

		private List<Effect> gameRuleGlobalEffects = new List<Effect>();

		private ResurrectionHandler resurrectionHandler = new ResurrectionHandler();

		private GameRules currentRules;

		/// <summary>
		/// Floor on the simulated time spent in each area during offline auto-progress, even when
		/// the kill goal would be met sooner.
		/// </summary>
		public const double MinimumSecondsToFinishLevel = 40.0;

		private AreaLevel currentArea;

		private ActiveCampaignEventDispatcher eventDispatcher;

		protected CrusadersGameController controller;

		private double powerScore;

		private double clickDamage;

		/// <summary>
		/// Damage banked for click attacks; AddStoredClick grows it and ConsumeStoredClick releases
		/// a percentage of it.
		/// </summary>
		private double storedClick;

		/// <summary>
		/// Set when a caller forces the animate mode, freezing it against later
		/// DisplayValuesUpdated calls until DoDisplayValuesUpdate clears it.
		/// </summary>
		private bool blockAnimateDPSChange;

		private AnimateDPSMode animateDPS = AnimateDPSMode.Default;

		private double goldMultiplier = 1.0;

		private double critChance = 0.01;

		private double critMultiplier = 2.0;

		private double offlineDPS;

		private double offlineDPSWithBuffs;

		/// <summary>
		/// Set after every display update and cleared when GetOfflineDPS recomputes both cached
		/// values.
		/// </summary>
		private bool needsOfflineDPSUpdate = true;

		/// <summary>
		/// Starts true so the first Update computes every display value.
		/// </summary>
		private bool displayValuesNeedUpdate = true;

		private EffectKeyCollection effects;

		/// <summary>
		/// Recomputed from xp_time_reduction starting from 300 on each display update.
		/// </summary>
		private int xpTime = 300;

		private double gold;

		/// <summary>
		/// Together with adminGoldRateTimer, which Update advances, this feeds
		/// AdminGoldRatePerMinute; ResetAdminGoldRate zeroes both.
		/// </summary>
		public double adminGoldGainedThisSession;

		public float adminGoldRateTimer;

		public Defs.AdventureDef AdventureDef => adventureDef;

		public Defs.AdventureDef CurrentObjective => currentObjective;

		public GameRules CurrentRules => currentRules;

		public int CurrentAreaLevel
		{
			get
			{
				return currentAreaID;
			}
			set
			{
				currentAreaID = value;
			}
		}

		public int LoadTimeHighestAvailableAreaLevel
		{
			get
			{
				return loadTimehighestAvailableAreaID;
			}
			set
			{
				loadTimehighestAvailableAreaID = value;
			}
		}

		public int HighestAvailableAreaLevel
		{
			get
			{
				return highestAvailableAreaID;
			}
			set
			{
				highestAvailableAreaID = value;
			}
		}

		public AreaLevel CurrentArea
		{
			get
			{
				return currentArea;
			}
			set
			{
				currentArea = value;
			}
		}

		public UserHeroHandler HeroHandler => UserData.Instance.HeroHandler;

		public UserData UserData => UserData.Instance;

		public ActiveCampaignEventDispatcher EventDispatcher => eventDispatcher;

		public ResurrectionHandler ResurrectionHandler => resurrectionHandler;

		public CrusadersGameController GameController => controller;

		/// <summary>
		/// The dispatcher and effect collection are created before SetupDefBuffs, because each
		/// ability and upgrade def activates against this campaign; the same activation re-runs
		/// whenever the defs are updated.
		/// </summary>
		public ActiveCampaignData()
		{
			eventDispatcher = new ActiveCampaignEventDispatcher(this);
			effects = new EffectKeyCollection(this, this, null);
			SetupDefBuffs();
			Defs.CrusadersGameDataSet.Instance.OnDefsUpdated += SetupDefBuffs;
		}

		/// <summary>
		/// Init re-inits the resurrection handler only when a controller is already set, so this
		/// call covers the case where the controller arrives later.
		/// </summary>
		public void SetGameController(CrusadersGameController controller)
		{
			this.controller = controller;
			resurrectionHandler.Init(controller);
		}

		private void SetupDefBuffs()
		{
			Defs.CrusadersGameDataSet.Instance.AbilityDefines.ForEach(delegate(Defs.AbilityDef def)
			{
				def.CampaignActivated(this);
			});
			Defs.CrusadersGameDataSet.Instance.UpgradeDefines.ForEach(delegate(Defs.UpgradeDef def)
			{
				def.CampaignActivated(this);
			});
		}

		/// <summary>
		/// A null adventure leaves all state unchanged. Campaign game changes are read before the
		/// adventure's own, and heroes refresh from the new rules before the current area is looked
		/// up. Each call subscribes AreaCompleted and Clear removes it, so each Init should be
		/// paired with a Clear.
		/// </summary>
		public void Init(Defs.AdventureDef AdventureDef, int currentAreaID, int highestAvailableAreaID)
		{
			if (AdventureDef == null)
			{
				return;
			}
			adventureDef = AdventureDef;
			adventureDef.ResetAreas();
			currentObjective = AdventureDef;
			loadTimehighestAvailableAreaID = highestAvailableAreaID;
			this.highestAvailableAreaID = highestAvailableAreaID;
			currentRules = new GameRules();
			currentRules.ReadGameChanges(adventureDef.CampaignDef.GameChanges, adventureDef.CampaignDef.Name);
			currentRules.ReadGameChanges(AdventureDef.GameChanges, AdventureDef.Name);
			UserData.HeroHandler.UpdateFromGameRules();
			this.currentAreaID = currentAreaID;
			currentArea = adventureDef.GetAreaByLevel(this, currentAreaID);
			EventDispatcher.AreaCompleted += AreaCompleted;
			resurrectionHandler.Clear();
			if (controller != null)
			{
				resurrectionHandler.Init(controller);
			}
		}

		public void InitActive()
		{
			// -1 guarantees the next DoDisplayValuesUpdate sees a change and fires FireDPSChanged,
			// even when the real DPS is 0.
			BaseDPS = -1.0;
			AttackBasedDPS = -1.0;
			foreach (Defs.EffectDef globalEffect in currentRules.GlobalEffects)
			{
				// Each rule-wide effect is owned by the current objective and kept in
				// gameRuleGlobalEffects so ResetActive can unapply it.
				Effect effect = new Effect(controller, new SimpleEffectSource(currentObjective.Name), globalEffect, this);
				effect.OverrideOwnerName(CurrentObjective.Name);
				effect.CheckRequirementsAndApply();
				gameRuleGlobalEffects.Add(effect);
			}
			DisplayValuesUpdated(AnimateDPSMode.DontAnimate);
		}

		public void ResetActive()
		{
			foreach (Effect gameRuleGlobalEffect in gameRuleGlobalEffects)
			{
				gameRuleGlobalEffect.UnApply();
			}
			gameRuleGlobalEffects.Clear();
		}

		/// <summary>
		/// Resets currentAreaID to -1 and empties the campaign effect keys; the rule-wide effects
		/// applied by InitActive are released only by ResetActive.
		/// </summary>
		public void Clear()
		{
			adventureDef = null;
			currentObjective = null;
			EventDispatcher.AreaCompleted -= AreaCompleted;
			currentAreaID = -1;
			if (currentRules != null)
			{
				currentRules.Clear();
				currentRules = null;
			}
			effects.ClearEffectKeys();
		}

		private void AreaCompleted(ActiveCampaignData e, AreaLevel area)
		{
			// Completing an area unlocks the next one, e.g. completing area 7 makes 8 the highest
			// available.
			highestAvailableAreaID = area.Level + 1;
		}

		public Defs.FormationDef GetFormationDef()
		{
			return currentRules.Formation;
		}

		public double AttackBasedDPS
		{
			get;
			private set;
		}

		public double BaseDPS
		{
			get;
			private set;
		}

		public double PowerScore
		{
			get
			{
				return powerScore;
			}
			set
			{
				powerScore = value;
				// Fires on every set, with no equality check; the event animates unless the
				// pending mode is DontAnimate.
				eventDispatcher.FirePowerScoreChanged(animateDPS != AnimateDPSMode.DontAnimate);
			}
		}

		public double ClickDamage
		{
			get
			{
				return clickDamage;
			}
			private set
			{
				// Equal values are ignored; an invalid number is reported through
				// BadValuesDetected and the old value kept with no event. GoldMultiplier,
				// CritChance and CritMultiplier follow the same pattern.
				if (clickDamage != value)
				{
					if (Utils.IsNumberInvalid(value))
					{
						UserData.Instance.BadValuesDetected();
						return;
					}
					clickDamage = value;
					eventDispatcher.FireClickDamageChanged();
				}
			}
		}

		public double StoredClick => storedClick;

		public double ConsumeStoredClick()
		{
			// With 1000 stored and a released value of 25, this returns 250 and leaves 750 banked.
			double result = storedClick * GetPercentStoredCLKReleased();
			storedClick -= result;
			return result;
		}

		public void AddStoredClick(double amount)
		{
			storedClick += amount;
		}

		public double GetPercentDPSStoredForCLK()
		{
			// Effect values are percentages summed additively and divided by 100; with no such key
			// the result is 0.
			return effects.GetEffectKeyValue("store_dps_for_clk_dmg", "stored", 0.0, EffectKeyCombineMode.Additive, new EffectKeyQueryParams(controller)) / 100.0;
		}

		public double GetPercentStoredCLKReleased()
		{
			return effects.GetEffectKeyValue("store_dps_for_clk_dmg", "released", 0.0, EffectKeyCombineMode.Additive, new EffectKeyQueryParams(controller)) / 100.0;
		}

		public double GoldMultiplier
		{
			get
			{
				return goldMultiplier;
			}
			set
			{
				if (goldMultiplier != value)
				{
					if (Utils.IsNumberInvalid(value))
					{
						UserData.Instance.BadValuesDetected();
						return;
					}
					goldMultiplier = value;
					eventDispatcher.FireGoldMultiplierChanged();
				}
			}
		}

		public double CritChance
		{
			get
			{
				return critChance;
			}
			set
			{
				if (critChance != value)
				{
					if (Utils.IsNumberInvalid(value))
					{
						UserData.Instance.BadValuesDetected();
						return;
					}
					critChance = value;
					eventDispatcher.FireCritChanceChanged();
				}
			}
		}

		public double CritMultiplier
		{
			get
			{
				return critMultiplier;
			}
			set
			{
				if (critMultiplier != value)
				{
					if (Utils.IsNumberInvalid(value))
					{
						UserData.Instance.BadValuesDetected();
						return;
					}
					critMultiplier = value;
					eventDispatcher.FireCritMultiplierChanged();
				}
			}
		}

		public void Update(float timeElapsed)
		{
			if (displayValuesNeedUpdate)
			{
				DoDisplayValuesUpdate();
			}
			adminGoldRateTimer += timeElapsed;
			eventDispatcher.Update(timeElapsed);
		}

		/// <summary>
		/// Both variants are recomputed together on the first call after invalidation, so
		/// requesting either one refreshes both.
		/// </summary>
		public double GetOfflineDPS(bool includeBuffs)
		{
			if (needsOfflineDPSUpdate)
			{
				needsOfflineDPSUpdate = false;
				offlineDPS = CalculateOfflineDPS();
				offlineDPSWithBuffs = CalculateOfflineDPS(includeBuffs: true);
			}
			if (includeBuffs)
			{
				return offlineDPSWithBuffs;
			}
			return offlineDPS;
		}

		/// <summary>
		/// Stats are recomputed in a fixed order, XP time first and power score last, and each
		/// setter is called only on an actual change.
		/// </summary>
		private void DoDisplayValuesUpdate()
		{
			UpdateXPTime();
			double newClickDamage = CalculateClickDamage();
			if (newClickDamage != clickDamage)
			{
				ClickDamage = newClickDamage;
			}
			double newCritChance = CalculateCritChance();
			if (newCritChance != critChance)
			{
				CritChance = newCritChance;
			}
			double newCritMultiplier = CalculateCritMultiplier();
			if (newCritMultiplier != critMultiplier)
			{
				CritMultiplier = newCritMultiplier;
			}
			double newGoldMultiplier = CalculateGoldMultiplier();
			if (newGoldMultiplier != goldMultiplier)
			{
				GoldMultiplier = newGoldMultiplier;
			}
			CalculateDPS(out double baseDPS, out double attackBasedDPS);
			if (baseDPS != BaseDPS || attackBasedDPS != AttackBasedDPS)
			{
				// Invalid DPS values are reported and the previous BaseDPS and AttackBasedDPS
				// kept, with no DPS event.
				if (Utils.IsNumberInvalid(baseDPS) || Utils.IsNumberInvalid(attackBasedDPS))
				{
					UserData.Instance.BadValuesDetected();
				}
				else
				{
					BaseDPS = baseDPS;
					AttackBasedDPS = attackBasedDPS;
					eventDispatcher.FireDPSChanged(animateDPS != AnimateDPSMode.DontAnimate);
				}
			}
			double newPowerScore = CalculatePowerScore();
			if (newPowerScore != PowerScore)
			{
				PowerScore = newPowerScore;
			}
			needsOfflineDPSUpdate = true;
			// The animate mode and its block reset here so the next batch of DisplayValuesUpdated
			// calls starts from Default.
			animateDPS = AnimateDPSMode.Default;
			eventDispatcher.FireDisplayValuesUpdated();
			displayValuesNeedUpdate = false;
			blockAnimateDPSChange = false;
		}

		public void DisplayValuesUpdated(AnimateDPSMode animateDPS = AnimateDPSMode.Default, bool forceAnimateDPSValue = false)
		{
			// E.g. pending Default (0) then Animate (2) raises it to Animate; a later DontAnimate
			// (1) is ignored. The dirty flag is set either way.
			if ((int)animateDPS > (int)this.animateDPS && !blockAnimateDPSChange)
			{
				this.animateDPS = animateDPS;
				if (forceAnimateDPSValue)
				{
					blockAnimateDPSChange = true;
				}
			}
			displayValuesNeedUpdate = true;
		}

		public void ForceDisplayValuesUpdate()
		{
			DoDisplayValuesUpdate();
		}

		private void CalculateDPS(out double baseDPS, out double attackBasedDPS)
		{
			// Every hero is flagged in a pass of its own before any DPS is read and summed.
			foreach (Hero hero in HeroHandler.HeroesByID.Values)
			{
				hero.SetNeedsDPSUpdate();
			}
			baseDPS = 0.0;
			foreach (Hero hero in HeroHandler.HeroesByID.Values)
			{
				baseDPS += hero.DPS;
			}
			attackBasedDPS = 0.0;
			foreach (Hero hero in HeroHandler.HeroesByID.Values)
			{
				attackBasedDPS += hero.BaseAttackDPS;
			}
		}

		public double CalculateAbsorbedDPS(Func<EffectKey, bool> filterFunc = null)
		{
			// Sums each hero's add_hero_percent_dps keys; the optional filter is passed into the
			// query to restrict which keys count.
			double absorbedDPS = 0.0;
			foreach (Hero hero in HeroHandler.HeroesByID.Values)
			{
				absorbedDPS += hero.EffectKeys.GetEffectKeyValue("add_hero_percent_dps", null, 0.0, EffectKeyCombineMode.Additive, new EffectKeyQueryParams(controller, false, true, true, false, true, filterFunc));
			}
			return absorbedDPS;
		}

		private double CalculateClickDamage()
		{
			// Base click damage comes from the rules at the user's click level, each hero's click
			// damage is added, and the total runs through the global_click_damage_mod chain.
			double damage = CurrentRules.ClickDamage.DamageAtLevel(UserData.ClickLevel);
			foreach (Hero hero in HeroHandler.HeroesByID.Values)
			{
				damage += hero.ClickDamage;
			}
			return effects.GetEffectChainValue("global_click_damage_mod", damage, new EffectKeyQueryParams(controller));
		}

		public double FutureClickLevelCost(int levels)
		{
			double cost = 0.0;
			// Sums the cost of each level from the current one up to but not including current
			// plus levels, e.g. level 5 and levels 3 add the costs at 5, 6 and 7; zero or negative
			// levels cost 0.
			for (int i = UserData.ClickLevel; i < UserData.ClickLevel + levels; i++)
			{
				cost += CurrentRules.ClickDamage.CostAtLevel(i);
			}
			return cost;
		}

		public double GetFutureCostOfLevels(int levels)
		{
			double cost = 0.0;
			// Same sum as FutureClickLevelCost.
			for (int i = UserData.ClickLevel; i < UserData.ClickLevel + levels; i++)
			{
				cost += CurrentRules.ClickDamage.CostAtLevel(i);
			}
			return cost;
		}

		public bool BuyClickLevels(int levels)
		{
			double cost = FutureClickLevelCost(levels);
			// Only a cost above current gold is refused; an exactly equal cost is allowed.
			if (cost > Gold)
			{
				return false;
			}
			// The level is raised before click damage is recalculated, because
			// CalculateClickDamage reads ClickLevel.
			UserData.ClickLevel += levels;
			AddGold(-cost);
			ClickDamage = CalculateClickDamage();
			eventDispatcher.FireClickLevelChanged(UserData.ClickLevel);
			return true;
		}

		private double CalculateCritChance()
		{
			// The chain starts at 1 percent, so without effects this gives 0.01, the field's
			// initial value.
			return effects.GetEffectChainValue("crit_chance_mod", 1.0, new EffectKeyQueryParams(controller)) / 100.0;
		}

		private double CalculateCritMultiplier()
		{
			// The chain starts at 2.0, the field's initial value.
			return effects.GetEffectChainValue("crit_multiplier_mod", 2.0, new EffectKeyQueryParams(controller));
		}

		private double CalculateGoldMultiplier()
		{
			// A set adjustment replaces the effect chain entirely, giving 1 + value.
			if (currentRules.GoldBonusAdjustmentChange != null && currentRules.GoldBonusAdjustmentChange.Type == GameRules.GoldBonusAdjustment.AdjustmentType.Set)
			{
				return 1.0 + currentRules.GoldBonusAdjustmentChange.Value;
			}
			// The rule adjustment is applied after the chain, e.g. a chain value of 1.5 becomes
			// 3.0 with Multiplier 2 or 0.75 with Divisor 2; other types leave it as is.
			double multiplier = EffectKeys.GetEffectChainValue("gold_mod", 1.0, new EffectKeyQueryParams(controller));
			if (currentRules.GoldBonusAdjustmentChange != null)
			{
				switch (currentRules.GoldBonusAdjustmentChange.Type)
				{
				case GameRules.GoldBonusAdjustment.AdjustmentType.Multiplier:
					multiplier *= currentRules.GoldBonusAdjustmentChange.Value;
					break;
				case GameRules.GoldBonusAdjustment.AdjustmentType.Divisor:
					multiplier /= currentRules.GoldBonusAdjustmentChange.Value;
					break;
				}
			}
			return multiplier;
		}

		public int XPTime => xpTime;

		private void UpdateXPTime()
		{
			// Keys combine multiplicatively from a base of 300 and the result is rounded to a
			// whole number with Math.Round.
			xpTime = (int)Math.Round(effects.GetEffectKeyValue("xp_time_reduction", null, 300.0, EffectKeyCombineMode.Multiplicative, new EffectKeyQueryParams(controller)));
		}

		private double CalculateOfflineDPS(bool includeBuffs = false)
		{
			// Only heroes with a base attack count; each adds its base attack damage at its
			// current level divided by the cooldown, e.g. 50 damage every 2.5 s adds 20.
			double totalDPS = 0.0;
			HeroStatParams statParams = new HeroStatParams(true, false, true, includeBuffs, true, false, null);
			double dpsAtLevelSum = 0.0;
			foreach (Hero hero in HeroHandler.HeroesByID.Values)
			{
				if (hero.BaseAttack != null)
				{
					dpsAtLevelSum += hero.GetDPSAtLevel(hero.Level, statParams);
					double baseAttackDPS = hero.AttackDamage(hero.BaseAttack, hero.Level, statParams, Hero.TargetsMode.ForNumAttackTargets, Hero.ChainedAttacksMode.IncludeChainedAttacks) / hero.BaseAttack.CooldownTime;
					totalDPS += baseAttackDPS;
				}
			}
			return totalDPS;
		}

		public double CalculateOfflineGoldMultiplier(bool includeBuffs = false)
		{
			// No controller is passed; includeBuffs decides whether buff effects enter the
			// gold_mod chain.
			EffectKeyQueryParams queryParams = new EffectKeyQueryParams(null, true, includeBuffs);
			return EffectKeys.GetEffectChainValue("gold_mod", 1.0, queryParams);
		}

		/// <summary>
		/// Walks down from the highest available area through PreviousArea and returns the first
		/// area where an average wave dies before the next spawn. E.g. health 100, offline DPS 50
		/// and 3 monsters give 6 s, which qualifies against a spawn time of 8. Returns 0 without an
		/// adventure or a highest area, and 1 when no area qualifies.
		/// </summary>
		public int CalculateHighestIdleArea(bool includeBuffs = true)
		{
			double offlineDPS = GetOfflineDPS(includeBuffs);
			if (AdventureDef == null)
			{
				return 0;
			}
			AreaLevel areaLevel = AdventureDef.GetAreaByLevel(this, HighestAvailableAreaLevel);
			if (areaLevel == null)
			{
				return 0;
			}
			while (areaLevel != null)
			{
				int averageNumberOfMonstersPerWave = areaLevel.GetAverageNumberOfMonstersPerWave(CurrentRules);
				int timeUntilAttack = (int)areaLevel.GetMonsterAverageTimeUntilAttack();
				double waveKillTime = areaLevel.GetAverageMonsterHealth() / offlineDPS * (double)averageNumberOfMonstersPerWave;
				if (waveKillTime < areaLevel.GetSpawnTime(CurrentRules))
				{
					return areaLevel.Level;
				}
				areaLevel = areaLevel.PreviousArea;
			}
			return 1;
		}

		protected double CalculateKillsPerSecond(AreaLevel area, bool includeBuffs)
		{
			double offlineDPS = GetOfflineDPS(includeBuffs);
			int averageNumberOfMonstersPerWave = area.GetAverageNumberOfMonstersPerWave(CurrentRules);
			double waveKillTime = area.GetAverageMonsterHealth() / offlineDPS * (double)averageNumberOfMonstersPerWave;
			double walkInTime = (Monster.MONSTER_SPAWN_X_OFFSCREEN + Monster.MONSTER_TRANSITION_THRESHOLD) / Monster.BaseSpawnSpeed;
			double staggerDelay = StandardMonsterGenerator.MonsterSpawnStaggerDelay;
			// Arrival time is the walk-in distance over spawn speed plus one stagger delay per
			// monster after the first. E.g. 3 monsters, 6 s kill time, 2 s walk-in and 0.5 s
			// stagger give a 9 s cycle, or 1/3 kill per second.
			double waveArrivalTime = walkInTime + staggerDelay * (double)(averageNumberOfMonstersPerWave - 1);
			double cycleTime = waveKillTime + waveArrivalTime;
			return (double)averageNumberOfMonstersPerWave / cycleTime;
		}

		public double CalculateBonusIdolPercent()
		{
			return effects.GetEffectChainValue("idols_multiplier", 1.0, new EffectKeyQueryParams(controller)) - 1.0;
		}

		/// <summary>
		/// The same wave-kill-time test as CalculateHighestIdleArea, for a single area.
		/// </summary>
		protected bool CanIdle(AreaLevel area, bool includeBuffs)
		{
			double offlineDPS = GetOfflineDPS(includeBuffs);
			int averageNumberOfMonstersPerWave = area.GetAverageNumberOfMonstersPerWave(CurrentRules);
			int timeUntilAttack = (int)area.GetMonsterAverageTimeUntilAttack();
			double waveKillTime = area.GetAverageMonsterHealth() / offlineDPS * (double)averageNumberOfMonstersPerWave;
			return waveKillTime < area.GetSpawnTime(CurrentRules);
		}

		/// <summary>
		/// Returns 0 seconds when there is no current area or auto-progress is off. Otherwise steps
		/// up from the current area while heroes can idle there, spending the remaining time area
		/// by area, and returns the seconds left over, never negative.
		/// </summary>
		public double RunOfflineAutoProgressCurrentIdleArea(double seconds, bool includeBuffs = true)
		{
			if (CurrentArea == null || !User.UserOptions.AutoProgress)
			{
				return 0.0;
			}
			double goldEarned = 0.0;
			double offlineDPS = CalculateOfflineDPS(includeBuffs);
			double offlineGoldMultiplier = CalculateOfflineGoldMultiplier(includeBuffs);
			double goldPerSecond = 0.0;
			int level = CurrentArea.Level;
			int simulatedLevel = level;
			AreaLevel area = AdventureDef.GetAreaByLevel(this, simulatedLevel);
			while (seconds > 0.0)
			{
				area = AdventureDef.GetAreaByLevel(this, simulatedLevel);
				// If an area above the start cannot be idled, the simulation falls back to the
				// previous one, which was already marked complete.
				if (!CanIdle(area, includeBuffs))
				{
					if (simulatedLevel > level)
					{
						simulatedLevel--;
						area = AdventureDef.GetAreaByLevel(this, simulatedLevel);
					}
					break;
				}
				double killsPerSecond = CalculateKillsPerSecond(area, includeBuffs);
				double goldPerKill = area.MonsterGold * offlineGoldMultiplier;
				goldPerSecond = goldPerKill * killsPerSecond * IdlingGoldFactor;
				// E.g. a kill goal of 25 at 0.5 kills per second needs 50 s; at 2 kills per second
				// it needs 12.5, rounded up to 13 and then raised to the 40 s floor.
				double secondsInArea = Math.Ceiling((double)currentRules.QuestKillGoal / killsPerSecond);
				secondsInArea = Math.Max(secondsInArea, MinimumSecondsToFinishLevel);
				secondsInArea = Math.Min(seconds, secondsInArea);
				goldEarned += goldPerSecond * secondsInArea;
				seconds -= secondsInArea;
				// An area is marked complete only when time remains after it; if time ran out
				// inside it, it stays incomplete.
				if (seconds > 0.0)
				{
					simulatedLevel++;
					area.SetQuestComplete();
				}
			}
			// Progress is applied only above the starting level: a completed final area unlocks
			// the next level, otherwise the final area becomes current, and boss chests are
			// checked up to the level below it.
			if (area.Level > level)
			{
				highestAvailableAreaID = (area.IsComplete ? (area.Level + 1) : area.Level);
				currentArea = AdventureDef.GetAreaByLevel(this, highestAvailableAreaID);
				currentAreaID = highestAvailableAreaID;
				Debug.LogWarning("Checking for boss chests after up to level " + area.Level);
				UserData.ChestHandler.CheckBossCompleteChest(highestAvailableAreaID - 1, UpdateOfflineChestsEarned);
			}
			return Math.Max(0.0, seconds);
		}

		/// <summary>
		/// Sums chest counts across all chest types and shows the bottom-bar indicator only when at
		/// least one was earned.
		/// </summary>
		private void UpdateOfflineChestsEarned(Dictionary<int, int> chestCounts, bool blockingChest)
		{
			int chestsEarned = 0;
			foreach (KeyValuePair<int, int> chestCount in chestCounts)
			{
				chestsEarned += chestCount.Value;
			}
			if (chestsEarned > 0)
			{
				controller.GameScreen.UIController.BottomBar.ShowNewChestIndicator();
			}
		}

		public double CalculateIdleGoldRate(int minLevel = 1, bool includeBuffs = true)
		{
			// Sets the shared static factor before anything else, so offline auto-progress later
			// uses this rate.
			IdlingGoldFactor = ((CurrentRules != null) ? CurrentRules.IdleGoldRateModifier : 0.25);
			double offlineDPS = GetOfflineDPS(includeBuffs);
			double offlineGoldMultiplier = CalculateOfflineGoldMultiplier(includeBuffs);
			double goldPerSecond = 0.0;
			if (CurrentArea == null)
			{
				return 0.0;
			}
			int area = CalculateHighestIdleArea(includeBuffs);
			if (area == 0)
			{
				return 0.0;
			}
			// The idle area is raised to at least minLevel, itself at least 1, e.g. idle area 3
			// with minLevel 5 prices gold at area 5.
			minLevel = Math.Max(1, minLevel);
			area = Math.Max(minLevel, area);
			AreaLevel areaByLevel = AdventureDef.GetAreaByLevel(this, area);
			int averageNumberOfMonstersPerWave = areaByLevel.GetAverageNumberOfMonstersPerWave(CurrentRules);
			double waveKillTime = areaByLevel.GetAverageMonsterHealth() / offlineDPS * (double)averageNumberOfMonstersPerWave;
			double walkInTime = (Monster.MONSTER_SPAWN_X_OFFSCREEN + Monster.MONSTER_TRANSITION_THRESHOLD) / Monster.BaseSpawnSpeed;
			double staggerDelay = StandardMonsterGenerator.MonsterSpawnStaggerDelay;
			double waveArrivalTime = walkInTime + staggerDelay * (double)(averageNumberOfMonstersPerWave - 1);
			double cycleTime = waveKillTime + waveArrivalTime;
			// Same cycle model as CalculateKillsPerSecond; the result is gold per kill times kills
			// per second times the idle factor.
			double killsPerSecond = (double)averageNumberOfMonstersPerWave / cycleTime;
			double goldPerKill = areaByLevel.MonsterGold * offlineGoldMultiplier;
			return goldPerKill * killsPerSecond * IdlingGoldFactor;
		}

		public double FailsafeGoldRate()
		{
			// One monster's gold every 15 seconds, e.g. 30 gold gives 2 per second; without a
			// current area the rate is 0.25.
			double monstersPerSecond = 1.0 / 15.0;
			if (CurrentArea != null)
			{
				return CurrentArea.MonsterGold * monstersPerSecond;
			}
			return 0.25;
		}

		/// <summary>
		/// Multiplier chains start at 1.0; the percentage-style mods below start at 0 and are
		/// divided by 100.
		/// </summary>
		public double CalculateGlobalDPSMultiplier()
		{
			return effects.GetEffectChainValue("stat_global_dps_multiplier", 1.0, new EffectKeyQueryParams(controller));
		}

		public double CalculateClickDamageFromDPSMod()
		{
			return effects.GetEffectChainValue("stat_global_click_damage_from_dps_mod", 0.0, new EffectKeyQueryParams(controller)) / 100.0;
		}

		public double CalculateDamageToAllMonstersFromDPS()
		{
			return effects.GetEffectChainValue("damage_to_all_monsters_mod", 0.0, new EffectKeyQueryParams(controller)) / 100.0;
		}

		public double CalculateGlobalAbilityCooldownMod()
		{
			return EffectKeys.GetEffectChainValue("global_ability_cooldown_mod", 1.0, new EffectKeyQueryParams(controller));
		}

		/// <summary>
		/// Counts how many monster health levels the unbenched heroes' base attacks can keep up
		/// with, adding one entry per target. Attacks below a quarter of a level's health count
		/// nothing and the rest add damage over health, capped at 1; the sum over average cooldown
		/// is that level's score. Returns 0 without attacking heroes.
		/// </summary>
		public double CalculatePowerScore()
		{
			Dictionary<int, double> dictionary = new Dictionary<int, double>();
			Dictionary<int, float> dictionary2 = new Dictionary<int, float>();
			List<HeroAttack> attacks = new List<HeroAttack>();
			float longestCooldown = 0f;
			int attackingHeroCount = 0;
			float totalCooldown = 0f;
			List<Hero> heroes = UserData.HeroHandler.Heroes;
			for (int i = 0; i < heroes.Count; i++)
			{
				if (!heroes[i].Benched && heroes[i].BaseAttack != null)
				{
					Defs.AttackDef baseAttack = heroes[i].BaseAttack;
					double damage = heroes[i].AttackDamage(baseAttack, Hero.FieldedMode.UseFieldedStatus, Hero.TargetsMode.ForNumAttackTargets, Hero.ChainedAttacksMode.IncludeChainedAttacks);
					totalCooldown += baseAttack.CooldownTime;
					if (longestCooldown < baseAttack.CooldownTime)
					{
						longestCooldown = baseAttack.CooldownTime;
					}
					attackingHeroCount++;
					for (int j = 0; j < baseAttack.GetNumTargets(controller, heroes[i].EffectKeys, false); j++)
					{
						attacks.Add(new HeroAttack(damage, baseAttack.GetBaseCooldownTimeForDamage(this)));
					}
				}
			}
			List<double> monsterHealthByLevel = currentRules.MonsterHealthByLevel;
			List<float> levelScores = new List<float>();
			levelScores.Add(1f);
			if (attackingHeroCount == 0)
			{
				return 0.0;
			}
			float averageCooldown = totalCooldown / (float)attackingHeroCount;
			foreach (double monsterHealth in monsterHealthByLevel)
			{
				float damageRatioSum = 0f;
				int usefulAttackCount = attackingHeroCount;
				for (int k = 0; k < attacks.Count; k++)
				{
					if (attacks[k].Damage < monsterHealth / 4.0)
					{
						usefulAttackCount--;
						continue;
					}
					float damageRatio = (float)Math.Min(1.0, attacks[k].Damage / monsterHealth);
					damageRatioSum += damageRatio;
				}
				float levelScore = damageRatioSum / averageCooldown;
				levelScores.Add(levelScore);
				// The first level under 0.5 is still counted before stopping. E.g. two 100-damage
				// attacks with average cooldown 2 score 0.67 at health 150, but at health 500 both
				// fall below 125, score 0 and stop the loop.
				if (levelScore < 0.5f)
				{
					break;
				}
			}
			// Subtracts the seeded entry, so the result is the number of levels scored.
			return levelScores.Count - 1;
		}

		public EffectKeyCollection EffectKeys => effects;

		/// <summary>
		/// Returns false, leaving the key untouched, when no owner is resolved. Otherwise the key
		/// is offered to each non-null owner, the accepting ones are recorded in its Collections,
		/// and only if at least one accepted is the key activated, given the controller and
		/// announced.
		/// </summary>
		public bool AddEffectKey(EffectKey effectKey, IEffectOwner owner)
		{
			IEnumerable<IEffectOwner> collectionOwners = DetermineCollectionOwners(effectKey.ParentEffectKeyHandler.Def, effectKey.Data, owner);
			if (collectionOwners.Count() == 0)
			{
				return false;
			}
			effectKey.Target = owner;
			int acceptedCount = 0;
			foreach (IEffectOwner collectionOwner in collectionOwners)
			{
				if (collectionOwner != null && collectionOwner.EffectKeys.AddEffectKey(effectKey, controller))
				{
					effectKey.Collections.Add(collectionOwner);
					acceptedCount++;
				}
			}
			if (acceptedCount > 0)
			{
				effectKey.Added();
				effectKey.SetController(controller);
				EventDispatcher.FireEffectKeyChanged(effectKey, ActiveCampaignEventDispatcher.EffectChangedType.Added);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Removes the key from every collection recorded by AddEffectKey; null Collections means
		/// nothing is removed and no event fires.
		/// </summary>
		public void RemoveEffectKey(EffectKey effectKey)
		{
			if (effectKey.Collections == null)
			{
				return;
			}
			foreach (IEffectOwner collection in effectKey.Collections)
			{
				collection.EffectKeys.RemoveEffectKey(effectKey);
			}
			effectKey.Removed();
			EventDispatcher.FireEffectKeyChanged(effectKey, ActiveCampaignEventDispatcher.EffectChangedType.Removed);
		}

		/// <summary>
		/// Chooses which owners store a key from the def's owner kind: Global uses this campaign,
		/// Hero uses the hero named by "id" or a hero target, AreaDefault uses a monster target or
		/// the controller's area, AllHeroes uses every hero, Resurrect uses the handler, and
		/// anything else uses the target.
		/// </summary>
		public IEnumerable<IEffectOwner> DetermineCollectionOwners(Defs.EffectKeyDef def, Dictionary<string, object> effectKeyData, IEffectOwner target)
		{
			switch (def.Owner)
			{
			case Defs.EffectKeyDef.EffectKeyOwner.Global:
				return this.ToSingleEnumerable();
			case Defs.EffectKeyDef.EffectKeyOwner.Ability:
			case Defs.EffectKeyDef.EffectKeyOwner.Upgrade:
			{
				List<int> ids = null;
				if (def.ForceTargetID.HasValue)
				{
					ids = new List<int>();
					ids.Add(def.ForceTargetID.Value);
				}
				// For abilities and upgrades, "ids" overrides "id", which overrides ForceTargetID;
				// with no ids the target itself is returned.
				if (effectKeyData.ContainsKey("id"))
				{
					ids = new List<int>();
					ids.Add(SafeRead.Int(effectKeyData, "id"));
				}
				if (effectKeyData.ContainsKey("ids"))
				{
					ids = SafeRead.ListInt(effectKeyData, "ids");
				}
				Func<int, IEffectOwner> getOwnerByID = null;
				if (def.Owner == Defs.EffectKeyDef.EffectKeyOwner.Ability)
				{
					getOwnerByID = Defs.CrusadersGameDataSet.Instance.GetAbilityDefByID;
				}
				if (def.Owner == Defs.EffectKeyDef.EffectKeyOwner.Upgrade)
				{
					getOwnerByID = Defs.CrusadersGameDataSet.Instance.GetUpgradeDefByID;
				}
				if (getOwnerByID == null || ids == null)
				{
					return target.ToSingleEnumerable();
				}
				return ids.Select(getOwnerByID);
			}
			case Defs.EffectKeyDef.EffectKeyOwner.Hero:
				if (effectKeyData.ContainsKey("id"))
				{
					return HeroHandler.GetHeroByID(SafeRead.Int(effectKeyData, "id")).ToSingleEnumerable();
				}
				if (CrusadersObjects.IsThis<Hero>(target))
				{
					return CrusadersObjects.GetThisAs<Hero>(target).ToSingleEnumerable();
				}
				// An empty result makes AddEffectKey return false.
				return Enumerable.Empty<IEffectOwner>();
			case Defs.EffectKeyDef.EffectKeyOwner.AreaDefault:
				if (target is Monster)
				{
					return target.ToSingleEnumerable();
				}
				return controller.Area.ToSingleEnumerable();
			case Defs.EffectKeyDef.EffectKeyOwner.AllHeroes:
			{
				List<IEffectOwner> allHeroes = new List<IEffectOwner>();
				foreach (Hero hero in HeroHandler.Heroes)
				{
					allHeroes.Add(hero);
				}
				return allHeroes;
			}
			case Defs.EffectKeyDef.EffectKeyOwner.Resurrect:
				return resurrectionHandler.ToSingleEnumerable();
			default:
				return target.ToSingleEnumerable();
			}
		}

		public double Gold => gold;

		/// <summary>
		/// No event fires; UpdateGoldWithEvents can announce later, though it reports a change of 0
		/// since SetGold compares against the current value.
		/// </summary>
		public void SetGoldNoUpdates(double val)
		{
			gold = val;
		}

		public void UpdateGoldWithEvents()
		{
			SetGold(gold);
		}

		public void SetGold(double value)
		{
			// The event carries the difference, e.g. going from 100 to 250 reports 150.
			double amount = value - gold;
			gold = value;
			EventDispatcher.FireGoldChanged(amount);
		}

		public void ResetAdminGoldRate()
		{
			adminGoldGainedThisSession = 0.0;
			adminGoldRateTimer = 0f;
		}

		public double AdminGoldRatePerMinute()
		{
			// E.g. 600 gold over 120 seconds gives 300 per minute.
			return adminGoldGainedThisSession / (double)adminGoldRateTimer * 60.0;
		}

		/// <summary>
		/// Negative amounts spend gold, as BuyClickLevels does; GoldChanged fires before
		/// GoldGained, and the session tally counts spending too.
		/// </summary>
		public void AddGold(double amount, bool gainedAtCurrentTime = true)
		{
			SetGold(gold + amount);
			EventDispatcher.FireGoldGained(amount, gainedAtCurrentTime);
			adminGoldGainedThisSession += amount;
		}

		/// <summary>
		/// False without a controller; otherwise true only when every formation slot holds a hero,
		/// including when there are no slots.
		/// </summary>
		public bool GetIsFormationFull()
		{
			if (controller != null)
			{
				foreach (FormationSlot slot in controller.Formation.Slots)
				{
					if (!slot.HasHero)
					{
						return false;
					}
				}
				return true;
			}
			return false;
		}
	}
}
