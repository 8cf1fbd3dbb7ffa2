/*
 * Delivers gameplay notifications for one campaign to any code that subscribes to them. Each Fire
 * method checks the public Active switch and whether any handler is attached, then calls the
 * handlers synchronously with the ActiveCampaignData given to the constructor as the first
 * argument. Most events are plain C# multicast events, so handlers run inside the Fire call in the
 * order they were attached. The hero pre-kill notification instead uses a priority-ordered
 * registry: it stops as soon as the hero is alive again, and it holds back listener changes made
 * during dispatch until the loop ends. Slot changes are announced at once on one event and also
 * collected, so a second event fires once per hero when Update runs.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using UnityGameEngine.Utilities;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen.Distractions;
using CrusadersGame.SpecialEvent;

namespace CrusadersGame.GameScreen
{
	/// <summary>
	/// One dispatcher serves one ActiveCampaignData. Its only state besides the subscriber lists is
	/// the Active switch, the pre-kill priority registry with its pending-change sets, and the set
	/// of heroes whose slot changed this frame.
	/// </summary>
	public class ActiveCampaignEventDispatcher
	{
		/// <summary>
		/// Passed as the first argument to every handler, so handlers need not capture the campaign
		/// themselves. It is set only in the constructor.
		/// </summary>
		private ActiveCampaignData activeCampaignData;

		public ActiveCampaignEventDispatcher(ActiveCampaignData activeCampaignData) {
			this.activeCampaignData = activeCampaignData;
		}

		/// <summary>
		/// Checked each time an event is fired, not when handlers subscribe. Switching it off drops
		/// notifications without detaching anyone, and nothing fired while it is false is replayed
		/// later. FireResetScreenClosed and Update do not read it.
		/// </summary>
		public bool Active = true;

		/// <summary>
		/// Every handler takes the campaign data first, followed by zero to four payload values.
		/// The overloads differ only by generic arity, so EventHandler&lt;double&gt; and
		/// EventHandler&lt;double, bool&gt; are distinct types, and inside this class these nested
		/// types hide System.EventHandler.
		/// </summary>
		public delegate void EventHandler(ActiveCampaignData e);
		public delegate void EventHandler<T>(ActiveCampaignData e, T data);
		public delegate void EventHandler<T1, T2>(ActiveCampaignData e, T1 data1, T2 data2);
		public delegate void EventHandler<T1, T2, T3>(ActiveCampaignData e, T1 data1, T2 data2, T3 data3);
		public delegate void EventHandler<T1, T2, T3, T4>(ActiveCampaignData e, T1 data1, T2 data2, T3 data3, T4 data4);

		#region ActiveCampaignData Loaded
		public event EventHandler ActiveDataLoaded;
		public void FireActiveDataLoaded() {
			// An event with no subscribers is null, and invoking it would throw
			// NullReferenceException. That is why every inline Fire method tests for null before
			// calling.
			if(Active && ActiveDataLoaded != null) ActiveDataLoaded(activeCampaignData);
		}
		#endregion

		#region GoldChanged
		public event EventHandler<double> GoldChanged;
		public void FireGoldChanged(double amount) {
			// The amount is handed through unchanged. Handlers get whatever value the caller
			// computed, whether it is a new total or a difference.
			if(Active && GoldChanged != null) GoldChanged(activeCampaignData, amount);
		}
		#endregion
		
		#region ConsoleDragHeroChanged
		public event EventHandler<FormationSlot> ConsoleDragHeroChanged;
		public void FireConsoleDragHeroChanged(FormationSlot dragSlot) {
			if(Active && ConsoleDragHeroChanged != null) ConsoleDragHeroChanged(activeCampaignData, dragSlot);
		}
		#endregion
		
		#region GoldGained
		public event EventHandler<double, bool> GoldGained;
		public void FireGoldGained(double amount, bool gainedAtCurrentTime) {
			// A two-value event. The bool travels alongside the amount, so handlers can tell the
			// two kinds of gain apart without a second event.
			if(Active && GoldGained != null) GoldGained(activeCampaignData, amount, gainedAtCurrentTime);
		}
		#endregion
		
		#region HoardedGoldChanged
		public event EventHandler<double> HoardedGoldChanged;
		public void FireHoardedGoldChanged(double amount) {
			if(Active && HoardedGoldChanged != null) HoardedGoldChanged(activeCampaignData, amount);
		}
		#endregion
		
		#region DPSChanged
		public event EventHandler<bool> DPSChanged;
		public void FireDPSChanged(bool countUpNumbers) {
			// The flag is passed straight to handlers. Unlike FirePowerScoreChanged, callers here
			// must always supply it.
			if(Active && DPSChanged != null) DPSChanged(activeCampaignData, countUpNumbers);
		}
		#endregion
		
		#region PowerScoreChanged
		public event EventHandler<bool> PowerScoreChanged;
		/// <summary>
		/// The optional parameter defaults to true, so FirePowerScoreChanged() with no argument
		/// delivers countUpNumbers = true.
		/// </summary>
		public void FirePowerScoreChanged(bool countUpNumbers = true) {
			if(Active && PowerScoreChanged != null) PowerScoreChanged(activeCampaignData, countUpNumbers);
		}
		#endregion
		
		#region ClickLevelChanged
		public event EventHandler<int> ClickLevelChanged;
		public void FireClickLevelChanged(int level) {
			if(Active && ClickLevelChanged != null) ClickLevelChanged(activeCampaignData, level);
		}
		#endregion
		
		#region ClickDamageChanged
		public event EventHandler ClickDamageChanged;
		public void FireClickDamageChanged() {
			if(Active && ClickDamageChanged != null) ClickDamageChanged(activeCampaignData);
		}
		#endregion
		
		#region CritChanceChanged
		public event EventHandler CritChanceChanged;
		public void FireCritChanceChanged() {
			if(Active && CritChanceChanged != null) CritChanceChanged(activeCampaignData);
		}
		#endregion
		
		#region CritMultiplierChanged
		public event EventHandler CritMultiplierChanged;
		public void FireCritMultiplierChanged() {
			if(Active && CritMultiplierChanged != null) CritMultiplierChanged(activeCampaignData);
		}
		#endregion
		
		#region GoldMultiplierChanged
		public event EventHandler GoldMultiplierChanged;
		public void FireGoldMultiplierChanged() {
			if(Active && GoldMultiplierChanged != null) GoldMultiplierChanged(activeCampaignData);
		}
		#endregion
		
		#region DisplayValuesUpdated
		public event EventHandler DisplayValuesUpdated;
		public void FireDisplayValuesUpdated() {
			if(Active && DisplayValuesUpdated != null) DisplayValuesUpdated(activeCampaignData);
		}
		#endregion
		
		#region AreaChanged
		public event EventHandler<AreaLevel, bool> AreaChanged;
		public void FireAreaChanged(AreaLevel areaLevel, bool wasUserAction) {
			// The bool is forwarded as given, letting handlers treat area changes the player made
			// differently from automatic ones.
			if(Active && AreaChanged != null) AreaChanged(activeCampaignData, areaLevel, wasUserAction);
		}
		#endregion
		
		#region AreaCompleted
		public event EventHandler<AreaLevel> AreaCompleted;
		public void FireAreaCompleted(AreaLevel areaLevel) {
			if(Active && AreaCompleted != null) AreaCompleted(activeCampaignData, areaLevel);
		}
		#endregion
		
		#region AreaFailed
		public event EventHandler<AreaLevel> AreaFailed;
		public void FireAreaFailed(AreaLevel areaLevel) {
			if(Active && AreaFailed != null) AreaFailed(activeCampaignData, areaLevel);
		}
		#endregion
		
		#region AreaQuestUpdated
		public event EventHandler<AreaLevel> AreaQuestUpdated;
		public void FireAreaQuestUpdated(AreaLevel areaLevel) {
			if(Active && AreaQuestUpdated != null) AreaQuestUpdated(activeCampaignData, areaLevel);
		}
		#endregion
		
		#region MonsterKilledPreDeactivate
		public event EventHandler<Monster, Monster.LastHitInfo> MonsterKilledPreDeactivate;
		public void FireMonsterKilledPreDeactivate(Monster monster, Monster.LastHitInfo killer) {
			// Carries the live Monster and its last-hit info. MonsterKilled, by contrast, passes
			// only the MonsterDef.
			if(Active && MonsterKilledPreDeactivate != null) MonsterKilledPreDeactivate(activeCampaignData, monster, killer);
		}
		#endregion

		#region MonsterKilled
		public event EventHandler<MonsterDef> MonsterKilled;
		public void FireMonsterKilled(MonsterDef monsterDef) {
			if(Active && MonsterKilled != null) MonsterKilled(activeCampaignData, monsterDef);
		}
		#endregion

		#region DOTKilledMonster
		public event EventHandler<Monster, Hero, AttackDef> DOTKilledMonster;
		public void FireDOTKilledMonster(Monster monster, Hero attacker, AttackDef attackDef) {
			// A three-value event. Handlers receive the monster, the hero credited and the attack
			// definition in that order.
			if(Active && DOTKilledMonster != null) DOTKilledMonster(activeCampaignData, monster, attacker, attackDef);
		}
		#endregion

		#region KillingBlowGold
		public event EventHandler<Hero, double> KillingBlowGold;
		public void FireKillingBlowGold(Hero killer, double gold) {
			// Pairs the hero with the gold amount so handlers can attribute it.
			if(Active && KillingBlowGold != null) KillingBlowGold(activeCampaignData, killer, gold);
		}
		#endregion
		
		#region MonsterExplosionKills
		public event EventHandler<int> MonsterExplosionKills;
		public void FireMonsterExplosionKills(int numKills) {
			if(Active && MonsterExplosionKills != null) MonsterExplosionKills(activeCampaignData, numKills);
		}
		#endregion

		#region MonsterClicked
		public event EventHandler<MonsterDef> MonsterClicked;
		public void FireMonsterClicked(MonsterDef monsterDef) {
			if(Active && MonsterClicked != null) MonsterClicked(activeCampaignData, monsterDef);
		}
		#endregion

		#region MonsterOnScreen
		public event EventHandler<int> MonsterOnScreen; // (count)
		public void FireMonsterOnScreen(int countMonstersOnScreen) {
			// The count is whatever the caller passes. Nothing here tracks or checks it.
			if(Active && MonsterOnScreen != null) MonsterOnScreen(activeCampaignData, countMonstersOnScreen);
		}
		#endregion
		#region MonsterSpawned
		public event EventHandler<Monster> MonsterSpawned;
		public void FireMonsterSpawned(Monster monster) {
			if(Active && MonsterSpawned != null) MonsterSpawned(activeCampaignData, monster);
		}
		#endregion

		#region FormationResumedWalking
		public event EventHandler FormationResumedWalking;
		public void FireFormationResumedWalking() {
			if(Active && FormationResumedWalking != null) FormationResumedWalking(activeCampaignData);
		}
		#endregion

		#region FormationAttackersChanged
		public event EventHandler<int> FormationAttackersChanged; // (number of attackers in attack radius)
		public void FireFormationAttackersChanged(int numAttackers) {
			// The count is forwarded without checks, so zero or any other value reaches handlers
			// as given.
			if(Active && FormationAttackersChanged != null) FormationAttackersChanged(activeCampaignData, numAttackers);
		}
		#endregion
		
		#region DistractionSpawned
		public event EventHandler<Distraction> DistractionSpawned;
		public void FireDistractionSpawned(Distraction distraction) {
			if(Active && DistractionSpawned != null) DistractionSpawned(activeCampaignData, distraction);
		}
		#endregion
		
		#region DistractionRemoved
		public event EventHandler<Distraction> DistractionRemoved;
		public void FireDistractionRemoved(Distraction distraction) {
			if(Active && DistractionRemoved != null) DistractionRemoved(activeCampaignData, distraction);
		}
		#endregion
		
		#region DistractionClicked
		public event EventHandler<Distraction> DistractionClicked;
		public void FireDistractionClicked(Distraction distraction) {
			if(Active && DistractionClicked != null) DistractionClicked(activeCampaignData, distraction);
		}
		#endregion
		
		#region FormationHeroClicked
		public event EventHandler<Hero> FormationHeroClicked;
		public void FireFormationHeroClicked(Hero hero) {
			if(Active && FormationHeroClicked != null) FormationHeroClicked(activeCampaignData, hero);
		}
		#endregion
		
		#region HeroChanged
		public event EventHandler<Hero> HeroChanged; // general hero change event for general stuff
		public void FireHeroChanged(Hero hero) {
			if(Active && HeroChanged != null) HeroChanged(activeCampaignData, hero);
		}
		#endregion
		
		#region HeroUpgradeAdded
		public event EventHandler<Hero, UpgradeDef> HeroUpgradeAdded;
		public void FireHeroUpgradeAdded(Hero hero, UpgradeDef upgradeDef) {
			if(Active && HeroUpgradeAdded != null) HeroUpgradeAdded(activeCampaignData, hero, upgradeDef);
		}
		#endregion
		
		#region HeroPurchased
		public event EventHandler<Hero> HeroPurchased;
		public void FireHeroPurchased(Hero hero) {
			if(Active && HeroPurchased != null) HeroPurchased(activeCampaignData, hero);
		}
		#endregion
		
		#region AvailableHeroesChanged
		public event EventHandler<List<Hero>> AvailableHeroesChanged;
		public void FireAvailableHeroesChanged(List<Hero> heroes) {
			// List<Hero> is a reference type, so every handler sees the very list the caller
			// passed. Any change a handler makes to it is visible to the caller and to later
			// handlers.
			if(Active && AvailableHeroesChanged != null) AvailableHeroesChanged(activeCampaignData, heroes);
		}
		#endregion
		
		#region HeroAttackStarted
		public event EventHandler<Hero, HeroAttackInstance> HeroAttackStarted;
		public void FireHeroAttackStarted(Hero hero, HeroAttackInstance attack) {
			// Start and end notifications carry the same HeroAttackInstance type, so a handler can
			// match an end to its start.
			if(Active && HeroAttackStarted != null) HeroAttackStarted(activeCampaignData, hero, attack);
		}
		#endregion
		
		#region HeroAttackEnded
		public event EventHandler<Hero, HeroAttackInstance> HeroAttackEnded;
		public void FireHeroAttackEnded(Hero hero, HeroAttackInstance attack) {
			if(Active && HeroAttackEnded != null) HeroAttackEnded(activeCampaignData, hero, attack);
		}
		#endregion
		
		#region RandomOrbStackCount
		public event EventHandler<AttackDef, int> RandomOrbStackCount;
		public void FireRandomOrbStackCount(AttackDef attackDef, int count) {
			// The attack definition and its stack count are delivered together.
			if(Active && RandomOrbStackCount != null) RandomOrbStackCount(activeCampaignData, attackDef, count);
		}
		#endregion
		
		#region HeroUltimateAttackChanged
		public event EventHandler<Hero, AttackDef> HeroUltimateAttackChanged;
		public void FireHeroUltimateAttackChanged(Hero hero, AttackDef attack) {
			if(Active && HeroUltimateAttackChanged != null) HeroUltimateAttackChanged(activeCampaignData, hero, attack);
		}
		#endregion

		#region HeroAttackChanged
		public event EventHandler<Hero, AttackDef> HeroAttackChanged;
		public void FireHeroAttackChanged(Hero hero, AttackDef attack) {
			if(Active && HeroAttackChanged != null) HeroAttackChanged(activeCampaignData, hero, attack);
		}
		#endregion
		
		#region HeroUltimateAttackTimerChanged
		public event EventHandler<Hero, AttackDef> HeroUltimateAttackTimerChanged;
		public void FireHeroUltimateAttackTimerChanged(Hero hero, AttackDef attack) {
			// Same payload shape as HeroAttackChanged and HeroUltimateAttackChanged. A single
			// handler method with the matching signature can be attached to all three.
			if(Active && HeroUltimateAttackTimerChanged != null) HeroUltimateAttackTimerChanged(activeCampaignData, hero, attack);
		}
		#endregion

        #region EvelynUltHits
        public event EventHandler<int> EvelynUltHits;
        public void FireEvelynUltHits(int hits)
        {
            // Uses the same Active and null gating as the other events. The hit count is passed
            // through unchanged.
            if (Active && EvelynUltHits != null) EvelynUltHits(activeCampaignData, hits);
        }
        #endregion

		#region HeroPreKilled
		/// <summary>
		/// Listeners are grouped by integer priority. SortedDictionary enumerates keys in ascending
		/// order, so lower numbers run first: with buckets at 10 and -1, the -1 set is called
		/// before the 10 set. Within one priority the HashSet gives no set order, and adding an
		/// equal delegate twice keeps one entry. Buckets emptied by removal stay in the dictionary.
		/// </summary>
		private SortedDictionary<int, HashSet<EventHandler<Hero, bool>>> heroPreKilled = new SortedDictionary<int, HashSet<EventHandler<Hero, bool>>>();
		/// <summary>
		/// True only while FireHeroPreKilled is enumerating. Changing the dictionary or one of its
		/// sets during a foreach would throw InvalidOperationException, so Add and Remove check
		/// this flag and queue their changes instead.
		/// </summary>
		private bool inEventLoop;
		/// <summary>
		/// Additions requested while listeners are being called, stored as (priority, listener)
		/// pairs. They are applied after the loop finishes.
		/// </summary>
		private HashSet<Pair<int, EventHandler<Hero, bool>>> toAdd = new HashSet<Pair<int, EventHandler<Hero, bool>>>();
		/// <summary>
		/// Removals requested during dispatch. They are applied before the queued additions.
		/// </summary>
		private HashSet<Pair<int, EventHandler<Hero, bool>>> toRemove = new HashSet<Pair<int, EventHandler<Hero, bool>>>();
		/// <summary>
		/// Outside dispatch, this creates the priority bucket the first time it is needed and
		/// inserts the listener. During dispatch, it first withdraws any queued removal of the same
		/// pair and then queues the add, so the most recent call for a pair decides the outcome.
		/// </summary>
		public void AddHeroPreKilledListener(int priority, EventHandler<Hero, bool> listener) {
			if(inEventLoop) {
				var p = new Pair<int, EventHandler<Hero, bool>>(priority, listener);
				if(toRemove.Contains(p)) toRemove.Remove(p);
				toAdd.Add(p);
			} else {
				// Each priority gets its own set on first use, so listeners at different
				// priorities never share a bucket.
				if(!heroPreKilled.ContainsKey(priority)) heroPreKilled[priority] = new HashSet<EventHandler<Hero, bool>>();
				heroPreKilled[priority].Add(listener);
			}
		}
		/// <summary>
		/// Mirrors AddHeroPreKilledListener. During dispatch it cancels any queued add of the same
		/// pair and queues the removal. Otherwise it removes directly, and asking for a priority
		/// that was never registered does nothing.
		/// </summary>
		public void RemoveHeroPreKilledListener(int priority, EventHandler<Hero, bool> listener) {
			if(inEventLoop) {
				var p = new Pair<int, EventHandler<Hero, bool>>(priority, listener);
				if(toAdd.Contains(p)) toAdd.Remove(p);
				toRemove.Add(p);
			} else {
				if(heroPreKilled.ContainsKey(priority)) heroPreKilled[priority].Remove(listener);
			}
		}
		/// <summary>
		/// Lets listeners bring a hero back before the death is final. hero.Alive is checked before
		/// each listener call, so once any listener revives the hero, every remaining listener at
		/// every priority is skipped. If the hero is already alive on entry, no listener runs at
		/// all. For example, with buckets {0: A, 5: B}, if A revives the hero then B never runs.
		/// </summary>
		public void FireHeroPreKilled(Hero hero, bool canRevive) {
			// An inactive dispatcher returns before touching the flag or the pending sets, so
			// queued changes from earlier stay as they were.
			if(!Active) return;
			inEventLoop = true; // it's kind of important, so fire off synchronously
			foreach(var kv in heroPreKilled) {
				foreach(var listener in kv.Value) {
					// Placed before the call rather than after, so a hero who is alive on entry
					// never reaches a listener.
					if(hero.Alive) break;
					listener(activeCampaignData, hero, canRevive);
				}
				// The inner break only leaves the current priority's set. This second check ends
				// the walk over the remaining priorities.
				if(hero.Alive) break;
			}
			// Cleared before the queued changes are applied, so the Add and Remove calls below
			// take their direct path instead of queuing again.
			inEventLoop = false;
			// Removals go first, then additions. A listener that asked to be removed and re-added
			// during dispatch therefore ends up registered.
			foreach(var p in toRemove) RemoveHeroPreKilledListener(p.First, p.Second);
			toRemove.Clear();
			// Both pending sets are cleared after being applied, so each queued change takes
			// effect once.
			foreach(var p in toAdd) AddHeroPreKilledListener(p.First, p.Second);
			toAdd.Clear();
		}
		#endregion
		
		#region HeroKilled
		public event EventHandler<Hero> HeroKilled;
		public void FireHeroKilled(Hero hero) {
			if(Active && HeroKilled != null) HeroKilled(activeCampaignData, hero);
		}
		#endregion
		
		#region EntireFormationKilled
		/// <summary>
		/// Takes no payload. Handlers read whatever they need from the campaign data.
		/// </summary>
		public event EventHandler AllHeroesKilled;
		public void FireAllHeroesKilled() {
			if(Active && AllHeroesKilled != null) AllHeroesKilled(activeCampaignData);
		}
		#endregion
		
		#region HeroAttacksEnabledChanged
		public event EventHandler<Hero> HeroAttacksEnabledChanged;
		public void FireHeroAttacksEnabledChanged(Hero hero) {
			if(Active && HeroAttacksEnabledChanged != null) HeroAttacksEnabledChanged(activeCampaignData, hero);
		}
		#endregion

		#region HeroRevived
		public event EventHandler<Hero> HeroRevived;
		public void FireHeroRevived(Hero hero) {
			if(Active && HeroRevived != null) HeroRevived(activeCampaignData, hero);
		}
		#endregion
		
		#region HeroBenched
		public event EventHandler<Hero> HeroBenched;
		public void FireHeroBenched(Hero hero) {
			if(Active && HeroBenched != null) HeroBenched(activeCampaignData, hero);
		}
		#endregion
		
		#region HeroUnbenched
		public event EventHandler<Hero> HeroUnbenched;
		public void FireHeroUnbenched(Hero hero) {
			if(Active && HeroUnbenched != null) HeroUnbenched(activeCampaignData, hero);
		}
		#endregion
		
		#region HeroHealed
		public event EventHandler<Hero, double, double> HeroHealed; // amount, realAmount (between + and missing health)
		public void FireHeroHealed(Hero hero, double amount, double realAmount) {
			// Both amounts are forwarded as the caller computed them. This code does no clamping
			// or comparison.
			if(Active && HeroHealed != null) HeroHealed(activeCampaignData, hero, amount, realAmount);
		}
		#endregion

		#region HealApplied
		public event EventHandler<Hero, double, double> HealApplied; // amount, realAmount (between + and missing health)
		public void FireHealApplied(Hero fromHero, double amount, double realAmount) {
			// Its delegate type is identical to HeroHealed's, so one handler method fits both
			// events. Here the Hero parameter is named fromHero, while in FireHeroHealed it is
			// named hero.
			if(Active && HealApplied != null) HealApplied(activeCampaignData, fromHero, amount, realAmount);
		}
		#endregion

		#region HeroDamaged
		public event EventHandler<Hero, double, double> HeroDamaged; // amount, realAmount (between + and missing health)
		public void FireHeroDamaged(Hero hero, double amount, double realAmount) {
			if(Active && HeroDamaged != null) HeroDamaged(activeCampaignData, hero, amount, realAmount);
		}
		#endregion

		#region HeroGaveTemporaryHP
		public event EventHandler<Effect, Hero, double> HeroGaveTemporaryHP;
		public void FireHeroGaveTemporaryHP(Effect source, Hero toHero, double amount) {
			// The Effect, the receiving hero and the amount reach handlers in that order.
			if(Active && HeroGaveTemporaryHP != null) HeroGaveTemporaryHP(activeCampaignData, source, toHero, amount);
		}
		#endregion

		#region HeroXpGained
		public event EventHandler<Hero> HeroXpGained;
		public void FireHeroXpGained(Hero hero) {
			if(Active && HeroXpGained != null) HeroXpGained(activeCampaignData, hero);
		}
		#endregion
		
		#region HeroLeveled
		public event EventHandler<Hero> HeroLeveled;
		public void FireHeroLeveled(Hero hero) {
			if(Active && HeroLeveled != null) HeroLeveled(activeCampaignData, hero);
		}
		#endregion
		
		#region HeroEnchanted
		public event EventHandler<Hero> HeroEnchanted;
		public void FireHeroEnchanted(Hero hero) {
			if(Active && HeroEnchanted != null) HeroEnchanted(activeCampaignData, hero);
		}
		#endregion
		
		#region LootEnchanted
		public event EventHandler<LootDef> LootEnchanted;
		public void FireLootEnchanted(LootDef lootDef) {
			if(Active && LootEnchanted != null) LootEnchanted(activeCampaignData, lootDef);
		}
		#endregion
		
		#region LootBlacksmithLeveled
		public event EventHandler<LootDef> LootBlacksmithLeveled;
		public void FireLootBlacksmithLeveled(LootDef lootDef) {
			if(Active && LootBlacksmithLeveled != null) LootBlacksmithLeveled(activeCampaignData, lootDef);
		}
		#endregion
		
		#region LootGildChanged
		public event EventHandler<LootDef> LootGildChanged;
		public void FireLootGildChanged(LootDef lootDef) {
			if(Active && LootGildChanged != null) LootGildChanged(activeCampaignData, lootDef);
		}
		#endregion
		
		#region ShinyLootShown
		public event EventHandler<LootDef> ShinyLootShown;
		public void FireShinyLootShown(LootDef lootDef) {
			if(Active && ShinyLootShown != null) ShinyLootShown(activeCampaignData, lootDef);
		}
		#endregion
		
		#region ShinyLootDisenchanted
		public event EventHandler<LootDef> ShinyLootDisenchanted;
		public void FireShinyLootDisenchanted(LootDef lootDef) {
			if(Active && ShinyLootDisenchanted != null) ShinyLootDisenchanted(activeCampaignData, lootDef);
		}
		#endregion
		
		#region LootEquipped
		public event EventHandler<LootDef> LootEquipped;
		public void FireLootEquipped(LootDef lootDef) {
			if(Active && LootEquipped != null) LootEquipped(activeCampaignData, lootDef);
		}
		#endregion
		
		#region HeroHealthChanged
		public event EventHandler<Hero> HeroHealthChanged;
		public void FireHeroHealthChanged(Hero hero) {
			if(Active && HeroHealthChanged != null) HeroHealthChanged(activeCampaignData, hero);
		}
		#endregion
		
		#region HeroClaimed
		public event EventHandler<int> HeroClaimed; // heroId
		public void FireHeroClaimed(int heroId) {
			// Sends a hero id rather than a Hero object, so handlers must look the hero up
			// themselves.
			if(Active && HeroClaimed != null) HeroClaimed(activeCampaignData, heroId);
		}
		#endregion
		
		#region SeatChanged
		public event EventHandler<int> SeatChanged; // seatId, when a hero is added or removed from a seat
		public void FireSeatChanged(int seatId) {
			if(Active && SeatChanged != null) SeatChanged(activeCampaignData, seatId);
		}
		#endregion
		
		#region SeatSwapped
		public event EventHandler<int> SeatSwapped; // seatId
		public void FireSeatSwapped(int seatId) {
			if(Active && SeatSwapped != null) SeatSwapped(activeCampaignData, seatId);
		}
		#endregion
		
		#region UpgradePurchased
		public event EventHandler<UpgradeDef> UpgradePurchased;
		public void FireUpgradePurchased(UpgradeDef def) {
			if(Active && UpgradePurchased != null) UpgradePurchased(activeCampaignData, def);
		}
		#endregion
		
		#region UpgradeUnlocked
		public event EventHandler<UpgradeDef> UpgradeUnlocked;
		public void FireUpgradeUnlocked(UpgradeDef def) {
			if(Active && UpgradeUnlocked != null) UpgradeUnlocked(activeCampaignData, def);
		}
		#endregion
		
		#region AchievementUnlocked
		public event EventHandler<AchievementDef> AchievementUnlocked;
		public void FireAchievementUnlocked(AchievementDef def) {
			if(Active && AchievementUnlocked != null) AchievementUnlocked(activeCampaignData, def);
		}
		#endregion
		
		#region StatChanged
		public event EventHandler<string> StatChanged;
		public void FireStatChanged(string statName) {
			// The stat is identified only by a string. Handlers compare names, so the sender and
			// the handlers must spell the name the same way.
			if(Active && StatChanged != null) StatChanged(activeCampaignData, statName);
		}
		#endregion
		
		#region HeroLevelAmount
		public event EventHandler<int> HeroLevelAmount;
		public void FireHeroLevelAmount(int levelAmount) {
			if(Active && HeroLevelAmount != null) HeroLevelAmount(activeCampaignData, levelAmount);
		}
		#endregion

		#region MaxHeroLevelChanged
		public event EventHandler MaxHeroLevelChanged;
		public void FireMaxHeroLevelChanged() {
			if(Active && MaxHeroLevelChanged != null) MaxHeroLevelChanged(activeCampaignData);
		}
		#endregion

		#region LevelToNextUpgradePressed
		public event EventHandler<bool> LevelToNextUpgradePressed;
		/// <summary>
		/// Raises LevelToNextUpgradePressed even though the method name leaves out "Next". Search
		/// for both names when tracing callers.
		/// </summary>
		public void FireLevelToUpgradePressed(bool buyUpgrade) {
			if(Active && LevelToNextUpgradePressed != null) LevelToNextUpgradePressed(activeCampaignData, buyUpgrade);
		}
		#endregion

		#region Slot Changes
		/// <summary>
		/// Fires at once on every FireHeroSlotChanged call.
		/// </summary>
		public event EventHandler<Hero> HeroSlotChanged;
		/// <summary>
		/// Fires from Update, once per distinct hero whose slot changed since the previous Update,
		/// however many changes there were.
		/// </summary>
		public event EventHandler<Hero> Stats_HeroSlotChanged;
		/// <summary>
		/// A HashSet, so the same hero reported several times in one frame is stored once.
		/// </summary>
		private HashSet<Hero> frameSlotChangedHeroes = new HashSet<Hero>();
		public void FireHeroSlotChanged(Hero hero) {
			// A hero is recorded only while Active is true, so slot changes made while inactive
			// never reach Stats_HeroSlotChanged later.
			if(Active) {
				if(HeroSlotChanged != null) HeroSlotChanged(activeCampaignData, hero);
				// The hero is recorded even when HeroSlotChanged has no subscribers. If the same
				// hero changes slot three times before Update, HeroSlotChanged fires three times
				// and Stats_HeroSlotChanged fires once.
				frameSlotChangedHeroes.Add(hero);
			}
		}
		#endregion
		
		#region AdventureStatusChanged
		public event EventHandler<AdventureDef> AdventureStatusChanged;
		public void FireAdventureStatusChanged(AdventureDef adventureDef) {
			if(Active && AdventureStatusChanged != null) AdventureStatusChanged(activeCampaignData, adventureDef);
		}
		#endregion
		
		#region AbilityChanged
		public event EventHandler<AbilityDef> AbilityChanged;
		public void FireAbilityChanged(AbilityDef abilityDef) {
			if(Active && AbilityChanged != null) AbilityChanged(activeCampaignData, abilityDef);
		}
		#endregion
		
		#region AbilityUnlocked
		public event EventHandler<AbilityDef> AbilityUnlocked;
		public void FireAbilityUnlocked(AbilityDef abilityDef) {
			if(Active && AbilityUnlocked != null) AbilityUnlocked(activeCampaignData, abilityDef);
		}
		#endregion
		
		#region AbilityLocked
		public event EventHandler<AbilityDef> AbilityLocked;
		public void FireAbilityLocked(AbilityDef abilityDef) {
			if(Active && AbilityLocked != null) AbilityLocked(activeCampaignData, abilityDef);
		}
		#endregion
		
		#region AbilityActivated
		public event EventHandler<AbilityDef> AbilityActivated;
		public void FireAbilityActivated(AbilityDef abilityDef) {
			if(Active && AbilityActivated != null) AbilityActivated(activeCampaignData, abilityDef);
		}
		#endregion
		
		#region BuffInventoryChanged
		public event EventHandler<BuffDef> BuffInventoryChanged;
		public void FireBuffInventoryChanged(BuffDef def) {
			if(Active && BuffInventoryChanged != null) BuffInventoryChanged(activeCampaignData, def);
		}
		#endregion
		
		#region BuffActivated
		public event EventHandler<BuffDef> BuffActivated;
		public void FireBuffActivated(BuffDef def) {
			if(Active && BuffActivated != null) BuffActivated(activeCampaignData, def);
		}
		#endregion
		
		#region FormationAbilityActivated
		public event EventHandler<Effect> FormationAbilityActivated;
		public void FireFormationAbilityActivated(Effect def) {
			if(Active && FormationAbilityActivated != null) FormationAbilityActivated(activeCampaignData, def);
		}
		#endregion
		
		#region FormationAbilityDeactivated
		public event EventHandler<Effect> FormationAbilityDeactivated;
		public void FireFormationAbilityDeactivated(Effect def) {
			if(Active && FormationAbilityDeactivated != null) FormationAbilityDeactivated(activeCampaignData, def);
		}
		#endregion
		
		#region FormationAbilityTargetsChanged
		public event EventHandler<Effect> FormationAbilityTargetsChanged;
		public void FireFormationAbilityTargetsChanged(Effect ability) {
			if(Active && FormationAbilityTargetsChanged != null) FormationAbilityTargetsChanged(activeCampaignData, ability);
		}
		#endregion
		
		#region FormationAbilityStacksMaxed
		public event EventHandler<Effect> FormationAbilityStacksMaxed;
		public void FireFormationAbilityStacksMaxed(Effect ability) {
			if(Active && FormationAbilityStacksMaxed != null) FormationAbilityStacksMaxed(activeCampaignData, ability);
		}
		#endregion
		
		#region FormationAbilityStacksLost
		public event EventHandler<Effect> FormationAbilityStacksLost;
		public void FireFormationAbilityStacksLost(Effect ability) {
			if(Active && FormationAbilityStacksLost != null) FormationAbilityStacksLost(activeCampaignData, ability);
		}
		#endregion
		
		#region FormationAbilityBonusChanged
		public event EventHandler<Effect> FormationAbilityBonusChanged;
		public void FireFormationAbilityBonusChanged(Effect ability) {
			if(Active && FormationAbilityBonusChanged != null) FormationAbilityBonusChanged(activeCampaignData, ability);
		}
		#endregion
		
		#region FamiliarAssignmentChanged
		public event EventHandler<FamiliarDef> FamiliarAssignmentChanged;
		public void FireFamiliarAssignmentChanged(FamiliarDef def) {
			if(Active && FamiliarAssignmentChanged != null) FamiliarAssignmentChanged(activeCampaignData, def);
		}
		#endregion

		#region FamiliarUnlocked
		public event EventHandler<FamiliarDef> FamiliarUnlocked;
		public void FireFamiliarUnlocked(FamiliarDef def) {
			if(Active && FamiliarUnlocked != null) FamiliarUnlocked(activeCampaignData, def);
		}
		#endregion
		
		#region EffectKeyChanged
		/// <summary>
		/// Both directions share one event, and handlers tell them apart by this value rather than
		/// subscribing twice.
		/// </summary>
		public enum EffectChangedType {
			Added,
			Removed,
		}
		public event EventHandler<EffectKey, EffectChangedType> EffectKeyChanged;
		public void FireEffectKeyChanged(EffectKey effectKey, EffectChangedType type) {
			// The key and the change direction are delivered together.
			if(Active && EffectKeyChanged != null) EffectKeyChanged(activeCampaignData, effectKey, type);
		}
		#endregion
		
		#region TrackedEffectActivated
		public event EventHandler<Effect> TrackedEffectActivated;
		public void FireTrackedEffectActivated(Effect effect) {
			if(Active && TrackedEffectActivated != null) TrackedEffectActivated(activeCampaignData, effect);
		}
		#endregion
		
		#region TrackedEffectDeactivated
		public event EventHandler<Effect> TrackedEffectDeactivated;
		public void FireTrackedEffectDeactivated(Effect effect) {
			if(Active && TrackedEffectDeactivated != null) TrackedEffectDeactivated(activeCampaignData, effect);
		}
		#endregion

		#region NewHeroUnderDuplicateFormationAbilities
		public event EventHandler<IEffectSource, Hero> NewHeroUnderDuplicateFormationAbilities;
		public void FireNewHeroUnderDuplicateFormationAbilities(IEffectSource source, Hero hero) {
			// Passes the effect source together with the hero it now covers.
			if(Active && NewHeroUnderDuplicateFormationAbilities != null) NewHeroUnderDuplicateFormationAbilities(activeCampaignData, source, hero);
		}
		#endregion

		#region HeroTransitionOffComplete
		public event EventHandler HeroTransitionOffComplete;
		/// <summary>
		/// Routed through the FireEvent helper, which applies the same Active and null checks as
		/// the inline pattern.
		/// </summary>
		public void FireHeroTransitionOffComplete() { FireEvent(HeroTransitionOffComplete); }
		#endregion

		#region ResetScreenClosed
		public event EventHandler ResetScreenClosed;
		public void FireResetScreenClosed() {
			// Does not check Active, so subscribers hear this event even while the dispatcher is
			// switched off.
			if(ResetScreenClosed != null) ResetScreenClosed(activeCampaignData);
		}
		#endregion

		#region EventEffectsAdded
		public event EventHandler<SpecialEventHandler> EventEffectsAdded;
		/// <summary>
		/// The generic helper infers T as SpecialEventHandler from the event's type.
		/// </summary>
		public void FireEventEffectsAdded(SpecialEventHandler handler) { FireEvent(EventEffectsAdded, handler); }
		#endregion

		#region EventEffectsRemoved
		public event EventHandler<SpecialEventHandler> EventEffectsRemoved;
		public void FireEventEffectsRemoved(SpecialEventHandler handler) { FireEvent(EventEffectsRemoved, handler); }
		#endregion

		/// <summary>
		/// Flushes the slot changes gathered since the last call. It does not read timeElapsed or
		/// Active. The set is cleared whether or not Stats_HeroSlotChanged has subscribers, so
		/// collected heroes are not kept for later.
		/// </summary>
		public void Update(float timeElapsed) {
			foreach(var hero in frameSlotChangedHeroes) {
				// The set is being enumerated here, so a Stats_HeroSlotChanged handler must not
				// call FireHeroSlotChanged synchronously. Adding to a HashSet during foreach
				// throws InvalidOperationException.
				if(Stats_HeroSlotChanged != null) Stats_HeroSlotChanged(activeCampaignData, hero);
			}
			frameSlotChangedHeroes.Clear();
		}

		#region Event Helpers
		/// <summary>
		/// Because the event is passed as an argument, the handler receives a snapshot of the
		/// invocation list taken at the call. The null check and the call then act on that same
		/// delegate value.
		/// </summary>
		void FireEvent(EventHandler handler) {
			if(!Active) return;
			if(handler != null) handler(activeCampaignData);
		}
		/// <summary>
		/// Generic one-value form. Events with more payload values still use the inline pattern.
		/// </summary>
		void FireEvent<T>(EventHandler<T> handler, T data) {
			if(!Active) return;
			if(handler != null) handler(activeCampaignData, data);
		}
		#endregion
	}
}
