/*
 * Keeps one Hero object for every hero defined in the game data and the per-user state around
 * them. ReadData builds lookups by id and by seat, merges saved hero entries, seats the saved
 * formation and restores ultimate cooldowns; AddSaveData writes the same keys back. InitActive
 * depends on ReadData having filled heroesBySeat and initialFormation: it resets the visible
 * seats, applies forced heroes, fills the controller's formation slots and attaches portrait
 * overlays collected by UpdateFromGameRules. UpdateAvailableHeroes opens seats in order, triggered
 * by gold, purchase and max-level events. SetNewArea adds and removes rule-driven effects that are
 * tracked in addedEffectsByHero, and ResetActive unapplies all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameChanges;
using CrusadersGame.GameScreen;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.User
{
    /// <summary>
    /// Seat ids start at 1 throughout. lastAvailableSeatID marks the highest seat the player can
    /// currently see, and maxSeat marks the highest seat any hero definition uses.
    /// </summary>
    public class UserHeroHandler : UserDataHandler
    {
        /*****************************************************************************************************/
        #region Properties

        private static readonly int MAX_HERO_LEVEL_BASE = 5000;

        //formation loaded from the save, as hero ids per slot
        private List<int> initialFormation;

        /// <summary>
        /// Set only in InitActive. InjureHero checks it for null, and GetFirstSwappableSeat reads
        /// it without a check, so that method needs InitActive to have run.
        /// </summary>
        private CrusadersGameController controller;

        //maximum number of crusaders at any one time, max allowed.
        private int maxSeat = 1;
        public int MaxSeat { get { return maxSeat; } }

        //dictionary of all the crusaders, use to purchase, level up, etc
        private Dictionary<int, Hero> heroesByID = new Dictionary<int, Hero>();
        public Dictionary<int, Hero> HeroesByID { get { return heroesByID; } }

        //list of all crusaders, used for updating everyone
        private List<Hero> heroes = new List<Hero>();
        public List<Hero> Heroes { get { return heroes; } }

        //dictionary of heroes by seat, used to purchase, level up, etc
        private Dictionary<int, List<Hero>> heroesBySeat = new Dictionary<int, List<Hero>>();
        public Dictionary<int, List<Hero>> HeroesBySeatID => heroesBySeat;

        /// <summary>
        /// Filled by UpdateFromGameRules with one entry per hero definition.
        /// </summary>
        private Dictionary<int, bool> allowHeroPurchase = new Dictionary<int, bool>();
        /// <summary>
        /// A hero id that UpdateFromGameRules has not seen yet counts as not purchasable, rather
        /// than causing a failed lookup.
        /// </summary>
        public bool CanPurchaseHero(int heroId) { return allowHeroPurchase.ContainsKey(heroId) && allowHeroPurchase[heroId]; }

        /// <summary>
        /// Filled by UpdateFromGameRules with one entry per upgrade definition.
        /// </summary>
        private Dictionary<int, bool> allowUpgradePurchase = new Dictionary<int, bool>();
        /// <summary>
        /// As with heroes, an upgrade id with no entry is reported as not purchasable.
        /// </summary>
        public bool CanPurchaseUpgrade(int upgradeId) { return allowUpgradePurchase.ContainsKey(upgradeId) && allowUpgradePurchase[upgradeId]; }

        //The index of the last seat the user has purchased or bought
        private int lastAvailableSeatID = 1;
        public int LastAvailableSeatID { get { return lastAvailableSeatID; } }

        //List of hero defs to show on the formation screen
        private List<Hero> showHeroes = new List<Hero>();
        public IEnumerable<Hero> ShowHeroes { get { return showHeroes; } }

        public bool AllHeroesAlive = true;

        #endregion
        /*****************************************************************************************************/
        #region Constructor

        public UserHeroHandler(UserData parentUser) : base(parentUser)
        {
        }

        #endregion
        /*****************************************************************************************************/
        #region Setup

        private struct AddedEffect
        {
            /// <summary>
            /// The applied effect, kept so it can be unapplied later.
            /// </summary>
            public Effect Effect;
            /// <summary>
            /// Records which rule added the effect, so that each kind can be cleared without
            /// touching the other.
            /// </summary>
            public AddedEffectType Type;
        }

        /// <summary>
        /// Seat-or-hero effects are all replaced whenever the AddedHeroEffects rule changes,
        /// whereas blocked-hero effects are removed one hero at a time when that hero becomes
        /// unblocked.
        /// </summary>
        private enum AddedEffectType
        {
            SeatOrHeroAdditionalEffect,
            BlockedHeroEffect,
        }
        /// <summary>
        /// Keyed by hero definition id. ClearAddedEffectsForHero removes a key once its list is
        /// empty, so a key is present only while that hero has added effects.
        /// </summary>
        private Dictionary<int, List<AddedEffect>> addedEffectsByHero = new Dictionary<int, List<AddedEffect>>();

        /// <summary>
        /// Must run before ReadData and InitActive use maxSeat. HeroDefines has to be non-empty,
        /// because LINQ Max throws on an empty sequence.
        /// </summary>
        public override void Setup()
        {
            maxSeat = CrusadersGameDataSet.Instance.HeroDefines.Max(def => def.SeatID);
            parentUser.ActiveCampaignData.EventDispatcher.HoardedGoldChanged += HoardedGoldChanged;
            parentUser.ActiveCampaignData.EventDispatcher.HeroPurchased += OnHeroPurchased;
        }

        /// <summary>
        /// Only a purchase in the highest visible seat can satisfy the "highest seat owned +1" rule
        /// in UpdateAvailableHeroes, so purchases in lower seats are ignored.
        /// </summary>
        private void OnHeroPurchased(ActiveCampaignData activeCampaign, Hero hero)
        {
            if (hero.Def.SeatID == lastAvailableSeatID)
            {
                UpdateAvailableHeroes(true);
            }
        }

        /// <summary>
        /// Runs on every change to hoarded gold. The early return at the top of
        /// UpdateAvailableHeroes keeps this cheap once every seat is open.
        /// </summary>
        private void HoardedGoldChanged(ActiveCampaignData activeCampaign, double hoarded)
        {
            UpdateAvailableHeroes(true);
        }

        /// <summary>
        /// Opens seats after lastAvailableSeatID in order and stops at the first seat that fails.
        /// Example: last = 3, the seated hero in seat 4 costs 500 and the highest hoard is 600, so
        /// seat 4 opens; seat 5 costs 2000 and no levelled hero sits at seat 5 or above, so the
        /// loop stops. If the seat-4 hero already has levels and seat 5 has an owned seated hero, a
        /// second step then opens seat 5 as well.
        /// </summary>
        private void UpdateAvailableHeroes(bool sendEvents)
        {
            // Once every seat is open there is nothing left to reveal.
            if (lastAvailableSeatID >= maxSeat)
                return;

            List<Hero> newHeroes = null;

            //This is a bug fix that takes of those low level comps that keep showing up cause they had a higher level 
            //back then when stacking download gold didn't work
            var levelledHeroes = heroes.Where(h => h.Level > 0);
            // maxHero is the levelled hero with the highest seat id; the null check below covers
            // the case where none is found.
            var maxHero = levelledHeroes.MaxValue(h => h.Def.SeatID);

            // A seat opens if its seated hero's first level is affordable from the highest gold
            // ever hoarded, or if some levelled hero sits at this seat or above. Breaking on the
            // first failure keeps the visible seats contiguous.
            for (int i = lastAvailableSeatID + 1; i <= maxSeat; i++)
            {
                // Only an owned, seated hero counts, so a seat with no such hero can pass only
                // through the maxHero test.
                var hero = GetHeroInSeat(i);

                //We want to show an available seat if the player has enough gold
                //To purchase that hero, or if it is significantly lower in power
                //This allows players to grinded out dps to buy top crusaders before
                //moving on to unlocking new stuff.
                if ((hero != null && parentUser.StatHandler.HighestGoldHoarded >= hero.GetCostOfLevelUpAtLevel(0)) ||
                    (maxHero != null && maxHero.Def.SeatID >= i))
                {
                    lastAvailableSeatID = i;
                    // The seat's whole hero list is shown, including heroes that are not owned, so
                    // the formation screen can offer them.
                    showHeroes.AddRange(heroesBySeat[i]);
                    if (newHeroes == null)
                    {
                        newHeroes = new List<Hero>();
                    }
                    newHeroes.AddRange(heroesBySeat[i]);
                }
                else
                {
                    break;
                }
            }

            //Always show the highest seat owned +1
            var currentHighest = GetHeroInSeat(lastAvailableSeatID);
            // The bonus step moves at most one seat per call, and only after the current top
            // seat's hero has at least one level.
            if (currentHighest != null && currentHighest.Level > 0 && lastAvailableSeatID < maxSeat)
            {
                // The next seat opens through this step only if it has an owned, seated hero of
                // its own.
                if (GetHeroInSeat(lastAvailableSeatID + 1) != null)
                {
                    lastAvailableSeatID += 1;
                    showHeroes.AddRange(heroesBySeat[lastAvailableSeatID]);
                    if (newHeroes == null)
                    {
                        newHeroes = new List<Hero>();
                    }
                    newHeroes.AddRange(heroesBySeat[lastAvailableSeatID]);
                }
            }

            // The event carries only the heroes revealed during this call; InitActive passes
            // sendEvents as false so that loading fires nothing.
            if ((newHeroes != null) && sendEvents)
            {
                parentUser.ActiveCampaignData.EventDispatcher.FireAvailableHeroesChanged(newHeroes);
            }
        }

        /// <summary>
        /// Counts heroes that are both owned and have at least one level; being owned alone does
        /// not count.
        /// </summary>
        public int GetPurchasedHeroCount()
        {
            int result = 0;

            for (int i = 0; i < Heroes.Count; i++)
            {
                var hero = Heroes[i];
                if (hero.Level > 0 && hero.Owned)
                {
                    result += 1;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a Hero for every definition, applies saved entries on top of them, seats the
        /// saved formation and restores ultimate cooldowns. If the data has no "heroes" key the
        /// method returns before doing any of this, and the lookups and initialFormation stay
        /// unset.
        /// </summary>
        public override void ReadData(Dictionary<string, object> data)
        {
            Debug.Log("UserHeroHandler read data called");
            //Add all the crusaders from the game data
            if (!data.ContainsKey("heroes"))
            {
                return;
            }

            //create crusader objects
            foreach (HeroDef heroDef in CrusadersGameDataSet.Instance.HeroDefines)
            {
                // Unowned heroes get objects too, so every lookup covers the full hero list
                // defined in the game data.
                Hero hero = new Hero(parentUser.ActiveCampaignData, heroDef);
                heroes.Add(hero);
                // Dictionary.Add throws on an id that is already present, so ResetData has to
                // clear these collections before ReadData runs again.
                heroesByID.Add(heroDef.ID, hero);

                int seatId = heroDef.SeatID;

                if (heroesBySeat.ContainsKey(seatId) == false)
                {
                    heroesBySeat.Add(seatId, new List<Hero>());
                }

                heroesBySeat[seatId].Add(hero);
            }

            List<Dictionary<string, object>> savedHeroes = SafeRead.ListDictStrObj(data, "heroes");

            foreach (var savedHero in savedHeroes)
            {
                // An entry without hero_id becomes -1 and is skipped; an id with no matching
                // definition is also ignored.
                int heroId = savedHero.ContainsKey("hero_id") ? SafeRead.Int(savedHero, "hero_id") : -1;
                if (heroId == -1)
                {
                    continue;
                }
                if (heroesByID.ContainsKey(heroId))
                {
                    var hero = heroesByID[heroId];
                    hero.ReadUserData(savedHero);
                }
            }

            foreach (Hero hero in heroes)
            {
                // Every hero is initialised, including those with no saved entry, using the time
                // elapsed since the last save.
                hero.Init((long)parentUser.UserLoadTimeSinceLastSave);
            }

            //load in the seats
            if (data.ContainsKey("formation"))
            {
                initialFormation = SafeRead.ListInt(data, "formation", null, true);
            }
            else
            {
                initialFormation = new List<int>();
            }

            // The list index is the slot id and -1 marks an empty slot. Seating a hero unseats the
            // others in its seat, so if two slots hold heroes from the same seat, the later slot's
            // hero ends up seated.
            for (int i = 0; i < initialFormation.Count; i++)
            {
                if (initialFormation[i] != -1 && heroesByID.ContainsKey(initialFormation[i]))
                {
                    var hero = heroesByID[initialFormation[i]];

                    hero.SetInitialSlotId(i);
                    hero.InSeat = true;

                    foreach (var otherHero in heroesBySeat[hero.Def.SeatID])
                    {
                        if (otherHero != hero)
                        {
                            otherHero.InSeat = false;
                        }
                    }
                }
            }
            //Temporary work around to ensure that no seat is empty.
            //This is a problem with older clients that save the slot IDs the wrong way
            //will also make it so the active client uses the dead formation's slot ids.
            foreach (var seat in heroesBySeat)
            {
                List<Hero> heroes = seat.Value;
                bool anyoneInSeat = false;

                foreach (var hero in heroes)
                {
                    if (hero.InSeat && hero.Owned)
                    {
                        anyoneInSeat = true;
                    }
                }

                if (!anyoneInSeat)
                {
                    if (heroes.Count(hero => hero.Owned) > 0)
                        heroes[0].InSeat = true;
                }
            }

            // Only ultimate attacks are restored. Offline time is subtracted and the result is
            // clamped to between 0 and the attack's full cooldown. Example: 300 remaining, 120
            // elapsed and a 600 cooldown give 180; with 400 elapsed the result clamps to 0. The
            // value is written onto the shared attack definition.
            if (data.ContainsKey("attack_cooldowns"))
            {
                var timers = new Dictionary<int, int>();
                var attackCooldowns = SafeRead.ListDictStrObj(data, "attack_cooldowns");
                foreach (var attackCooldown in attackCooldowns)
                {
                    var attackId = SafeRead.Int(attackCooldown, "attack_id");
                    var remainingTime = SafeRead.Int(attackCooldown, "cooldown_remaining");

                    var attackDef = CrusadersGameDataSet.Instance.GetAttackDefByID(attackId);
                    if ((attackDef != null) && attackDef.IsUltimate)
                    {
                        //The timer is the total amount of time saved in the game - the remaining time
                        attackDef.CooldownTimer = Math.Max(0f, Math.Min(attackDef.CooldownTime, (float)(remainingTime - parentUser.UserLoadTimeSinceLastSave)));
                    }
                }
            }
        }

        /// <summary>
        /// Undoes InitActive: it removes the max-level callback that InitActive registered,
        /// unapplies every tracked added effect while the heroes still exist, and then removes each
        /// hero.
        /// </summary>
        public override void ResetActive(CrusadersGameController controller)
        {
            parentUser.ActiveCampaignData.EffectKeys.RemoveCallback("increase_max_crusader_level", MaxHeroLevelChanged);
            ClearAllAddedEffects();

            foreach (Hero hero in heroes)
            {
                hero.Remove();
            }
        }

        /// <summary>
        /// Clears the hero lookups so that ReadData can rebuild them. The effect keys on every
        /// upgrade definition are also cleared, because that data is shared and not held per user.
        /// </summary>
        public override void ResetData()
        {
            Debug.Log("UserHeroHandler resset data called");
            heroes.Clear();
            heroesBySeat.Clear();
            heroesByID.Clear();

            //Reset all the upgrades
            foreach (UpgradeDef upgradeDef in CrusadersGameDataSet.Instance.UpgradeDefines)
            {
                upgradeDef.EffectKeys.ClearEffectKeys();
            }
            AllHeroesAlive = true;
        }

        /// <summary>
        /// Hero entries are written only for dirty heroes unless includeAllData is set, and the
        /// "heroes" key is left out when there are none; "formation" and "attack_cooldowns" are
        /// always written. Dictionary.Add throws if allData already holds any of these keys.
        /// </summary>
        public override void AddSaveData(Dictionary<string, object> allData, bool includeAllData = false)
        {
            List<Dictionary<string, object>> saveData = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> attackCooldownData = new List<Dictionary<string, object>>();
            Dictionary<int, int> attackCooldownTimers = new Dictionary<int, int>();

            FormationDef formation = parentUser.ActiveCampaignData.GetFormationDef();
            // Sized from the current formation definition, so a hero whose SlotID falls outside it
            // is left out of the saved formation.
            var formationHeroIDs = new int[formation.Slots.Count];

            foreach (Hero hero in heroes)
            {
                if (includeAllData || hero.SaveDataDirty)
                {
                    saveData.Add(hero.GetSaveData());
                }
                if (hero.SlotID >= 0 && hero.SlotID < formationHeroIDs.Length)
                    formationHeroIDs[hero.SlotID] = hero.Def.ID;

                if (hero.UltimateAttack != null)
                {
                    // Keyed by attack id, so heroes that share an ultimate produce a single entry.
                    // The value is clamped to between 0 and the full cooldown and truncated to
                    // whole units.
                    attackCooldownTimers[hero.UltimateAttack.ID] = (int)(Math.Max(0, Math.Min(hero.UltimateAttack.CooldownTime, hero.UltimateAttack.CooldownTimer)));
                }
            }

            foreach (int attackId in attackCooldownTimers.Keys)
            {
                attackCooldownData.Add(new Dictionary<string, object>() { { "attack_id", attackId }, { "cooldown_remaining", attackCooldownTimers[attackId] } });
            }

            if (saveData.Count > 0)
            {
                allData.Add("heroes", saveData);
            }

            //Add in the formation
            var slotIDs = new List<int>();
            // Slots never filled still hold 0 and, like any id of 0 or below, are written as -1.
            // Example: three slots with hero 12 in slot 0 and hero 7 in slot 2 save as [12, -1,
            // 7], the layout ReadData expects.
            for (int i = 0; i < formationHeroIDs.Length; i++)
            {
                slotIDs.Add(formationHeroIDs[i] > 0 ? formationHeroIDs[i] : -1);
            }

            allData.Add("formation", slotIDs);

            allData.Add("attack_cooldowns", attackCooldownData);
        }

        /*****************************************************************************************************/
        #endregion
        /*****************************************************************************************************/
        #region Helper Functions

        public Hero GetHeroByID(int heroID)
        {
            // Returns null for an unknown id instead of throwing; callers such as
            // ClearAddedEffectsForHero rely on that.
            if (heroesByID.ContainsKey(heroID) == false)
            {
                return null;
            }

            return heroesByID[heroID];
        }

        //Get all the heroes in a seat with the given id
        public List<Hero> GetHeroesBySeatID(int seatID)
        {
            // A known seat returns the stored list itself, so changes made by a caller affect this
            // handler; an unknown seat gets a new empty list.
            if (heroesBySeat.ContainsKey(seatID))
            {
                return heroesBySeat[seatID];
            }

            return new List<Hero>();
        }

        /// <summary>
        /// Returns the first hero in the seat's list that is both owned and seated, or null if
        /// there is none.
        /// </summary>
        public Hero GetHeroInSeat(int seatID)
        {
            if (heroesBySeat.ContainsKey(seatID))
            {
                foreach (Hero hero in heroesBySeat[seatID])
                {
                    if (hero.InSeat && hero.Owned)
                    {
                        return hero;
                    }
                }
            }

            return null;
        }

        public void MarkAsDirty()
        {
            parentUser.isDirty = true;
        }

        #endregion

        /*****************************************************************************************************/
        #region Save Functions

        //called after save progress has succeeded
        public override void SaveFinished(Dictionary<string, object> details)
        {
            // Clearing the flags means the next save that is not a full save leaves out heroes
            // that have not changed since this save.
            foreach (var hero in heroes)
            {
                hero.SaveDataDirty = false;
            }
        }

        #endregion
        /*****************************************************************************************************/
        #region Formation Handling

        public Hero GetHeroBySlotID(int slotId)
        {
            // List.Find returns null when no hero has this slot id, and the first match when more
            // than one does.
            return Heroes.Find(hero => hero.SlotID == slotId);
        }

        #endregion

        #region Time Based Changes

        /// <summary>
        /// Portrait graphic ids for each hero definition; UpdateFromGameRules rebuilds this and
        /// InitActive attaches the entries to heroes.
        /// </summary>
        private readonly Dictionary<CrusadersGame.Defs.HeroDef, List<int>> additionalOverlays = new Dictionary<CrusadersGame.Defs.HeroDef, List<int>>();

        private int maxHeroLevel = MAX_HERO_LEVEL_BASE;


        /// <summary>
        /// Order matters here: the visible seats are rebuilt without events, heroes are
        /// initialised, forced heroes are written into initialFormation, slots are filled, and only
        /// then are the per-hero init flags cleared. The controller field is set first, because
        /// UpdateMaxHeroLevel uses it in its query.
        /// </summary>
        public override void InitActive(CrusadersGameController controller)
        {
            this.controller = controller;

            //The seats are owned by the user account, but are defined in the saved formation
            //so it makes more sense for the Formation manager to update the seats than to 
            //let the user do at as part of load game
            showHeroes.Clear();

            lastAvailableSeatID = 1;

            // Seat 1 is always visible, so heroesBySeat must contain seat 1 at this point.
            showHeroes.AddRange(heroesBySeat[lastAvailableSeatID]);
            UpdateAvailableHeroes(false);

            //initialize the crusaders
            foreach (Hero hero in heroesByID.Values)
            {
                // Formation membership is read before the forced-hero edits below, so a hero
                // swapped in by ForceUseHeroes is passed false here.
                hero.InitActive(controller, initialFormation.Contains(hero.Def.ID));
            }

            // Each forced hero missing from the formation first replaces the first occupied slot
            // whose hero is not forced, then falls back to the first slot of any kind whose id is
            // not forced. Example: [5, -1, 9] with forced {9, 4} becomes [4, -1, 9]; [9, -1]
            // becomes [9, 4] through the second pass. If every slot already holds a forced hero,
            // the forced hero is not placed.
            if (controller.CurrentRules != null && controller.CurrentRules.ForceUseHeroes != null)
            {
                foreach (var forcedHeroID in controller.CurrentRules.ForceUseHeroes)
                {
                    if (!initialFormation.Contains(forcedHeroID))
                    {
                        var replaced = false;
                        //First look for an unblocked hero to replace
                        for (int i = 0; i < initialFormation.Count; i++)
                        {
                            if (initialFormation[i] != -1 && !controller.CurrentRules.ForceUseHeroes.Contains(initialFormation[i]))
                            {
                                replaced = true;
                                initialFormation[i] = forcedHeroID;
                                break;
                            }
                        }
                        if (!replaced)
                        {
                            //if that fails, just replace a blocked hero with another blocked hero
                            for (int i = 0; i < initialFormation.Count; i++)
                            {
                                if (!controller.CurrentRules.ForceUseHeroes.Contains(initialFormation[i]))
                                {
                                    replaced = true;
                                    initialFormation[i] = forcedHeroID;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // Saved slots beyond the controller's current formation are skipped, as are empty
            // entries and unknown ids.
            for (int i = 0; i < initialFormation.Count; i++)
            {
                int heroId = initialFormation[i];
                if ((heroId != -1) && this.HeroesByID.ContainsKey(heroId))
                {
                    if (i < controller.Formation.Slots.Count)
                        controller.Formation.Slots[i].Init(this.HeroesByID[heroId]);
                }
            }

            // Paired with the RemoveCallback call in ResetActive.
            parentUser.ActiveCampaignData.EffectKeys.AddCallback("increase_max_crusader_level", MaxHeroLevelChanged);

            UpdateMaxHeroLevel();

            foreach (Hero hero in heroes)
            {
                hero.ClearInitTimeWillBeInFormationFlag();

                // Overlays appear only if UpdateFromGameRules has filled additionalOverlays before
                // this runs.
                if (additionalOverlays.ContainsKey(hero.Def))
                {
                    foreach (var heroOverlay in additionalOverlays[hero.Def])
                    {
                        hero.AddOverlayGraphic(new Hero.OverlaySource
                        {
                            Graphic = GraphicFactory.Instance.GetGraphicDefByID(heroOverlay),
                            ShowFlags = Hero.OverlayShowFlags.Portrait
                        });
                    }
                }
            }
        }


        /// <summary>
        /// Two independent rule sections each act only when their SetNewAreaAndCheckForChange
        /// reports a change at this area level, and each then refreshes the displayed values.
        /// </summary>
        public void SetNewArea(AreaLevel areaLevel, CrusadersGameController controller)
        {
            var rules = parentUser.ActiveCampaignData.CurrentRules;

            if ((rules.HeroesBlockedByArea != null) && rules.HeroesBlockedByArea.SetNewAreaAndCheckForChange(areaLevel.Level))
            {
                foreach (var hero in heroes)
                {
                    var oldBlocked = hero.Blocked;
                    var newBlocked = false;
                    // A null current change unblocks every hero; otherwise a hero is blocked when
                    // the change lists its seat.
                    if (rules.HeroesBlockedByArea.CurrentChange != null)
                    {
                        newBlocked = rules.HeroesBlockedByArea.CurrentChange.Seats.Contains(hero.Def.SeatID);
                    }
                    hero.UpdateBlocked(newBlocked, rules.HeroesBlockedByArea);
                    // A blocked hero that is not benched is taken out of its formation slot unless
                    // the rules allow blocked heroes to be fielded.
                    if (hero.Blocked && !hero.Benched && !rules.HeroesBlockedByArea.CanFieldBlockedCrusaders)
                    {
                        //Remove any slotted blocked crusaders
                        controller.Formation.Slots[hero.SlotID].Init(null);
                    }
                    // Effects are added or removed only when the blocked state changes, so
                    // repeated area changes that keep the same state do not stack blocked effects.
                    if (newBlocked != oldBlocked)
                    {
                        if (!newBlocked)
                        {
                            ClearAddedEffectsForHero(hero.Def.ID, AddedEffectType.BlockedHeroEffect);
                        }
                        else
                        {
                            foreach (var effectId in rules.HeroesBlockedByArea.BlockedHeroEffects)
                            {
                                var effectDef = CrusadersGameDataSet.Instance.GetEffectDefByID(effectId);
                                var effect = new Effect(controller, parentUser.ActiveCampaignData, effectDef, hero);

                                effect.Owner = hero;
                                AddExtraHeroEffect(hero, effect, controller, AddedEffectType.BlockedHeroEffect);
                            }
                        }
                    }
                }

                //this forces the formation screen to add any dps from added hero effects
                parentUser.ActiveCampaignData.DisplayValuesUpdated();
            }

            if ((rules.AddedHeroEffects != null) && rules.AddedHeroEffects.SetNewAreaAndCheckForChange(areaLevel.Level))
            {
                // All seat-or-hero effects are dropped before the current change is applied, so a
                // null change simply leaves none.
                ClearAddedEffects(AddedEffectType.SeatOrHeroAdditionalEffect);

                if (rules.AddedHeroEffects.CurrentChange != null)
                {
                    // Merges the seat-based and hero-based effect ids for each hero, keeping
                    // duplicates. Example: seat 3 holds heroes 10 and 11, EffectsBySeat is {3:
                    // [100]} and EffectsByHero is {10: [200]}, giving 10: [100, 200] and 11:
                    // [100].
                    var allEffects = new Dictionary<int, List<int>>();
                    var addedHeroEffect = rules.AddedHeroEffects.CurrentChange;

                    foreach (var seatId in addedHeroEffect.EffectsBySeat.Keys)
                    {
                        // The indexer requires the seat to exist in heroesBySeat.
                        foreach (var hero in HeroesBySeatID[seatId])
                        {
                            if (allEffects.ContainsKey(hero.Def.ID) == false)
                            {
                                allEffects.Add(hero.Def.ID, new List<int>());
                            }
                            allEffects[hero.Def.ID].AddRange(addedHeroEffect.EffectsBySeat[seatId]);
                        }
                    }

                    foreach (var heroId in addedHeroEffect.EffectsByHero.Keys)
                    {
                        if (allEffects.ContainsKey(heroId) == false)
                        {
                            allEffects.Add(heroId, new List<int>());
                        }
                        allEffects[heroId].AddRange(addedHeroEffect.EffectsByHero[heroId]);
                    }

                    foreach (var heroId in allEffects.Keys)
                    {
                        // Hero ids from the rules that match no hero are skipped.
                        var hero = GetHeroByID(heroId);
                        if (hero != null)
                        {
                            foreach (var effectId in allEffects[heroId])
                            {
                                var effectDef = CrusadersGameDataSet.Instance.GetEffectDefByID(effectId);
                                var effect = new Effect(controller, parentUser.ActiveCampaignData, effectDef, hero);

                                if (rules.AddedHeroEffects.FromName != null)
                                {
                                    effect.OverrideOwnerName(rules.AddedHeroEffects.FromName);
                                }

                                // The overlay uses the effect definition's graphic;
                                // ClearAddedEffectsForHero removes an overlay built from the same
                                // fields when it clears this effect type.
                                if (rules.AddedHeroEffects.PortraitOverlay)
                                {
                                    hero.AddOverlayGraphic(new Hero.OverlaySource
                                    {
                                        Graphic = GraphicFactory.Instance.GetGraphicDefByID(effectDef.GraphicId),
                                        ShowFlags = Hero.OverlayShowFlags.Portrait
                                    });
                                }

                                if (rules.AddedHeroEffects.OwnedByHero)
                                {
                                    effect.Owner = hero;
                                }

                                AddExtraHeroEffect(hero, effect, controller, AddedEffectType.SeatOrHeroAdditionalEffect);
                            }
                        }
                    }
                }

                //this forces the formation screen to add any dps from added hero effects
                parentUser.ActiveCampaignData.DisplayValuesUpdated();
            }
        }

        /// <summary>
        /// The effect is applied first and then recorded, so that the clear methods can later
        /// unapply it and tell its kind apart.
        /// </summary>
        private void AddExtraHeroEffect(Hero hero, Effect effect, CrusadersGameController controller, AddedEffectType type)
        {
            effect.CheckRequirementsAndApply();

            if (addedEffectsByHero.ContainsKey(hero.Def.ID) == false)
            {
                addedEffectsByHero[hero.Def.ID] = new List<AddedEffect>();
            }
            addedEffectsByHero[hero.Def.ID].Add(new AddedEffect { Effect = effect, Type = type });
        }

        /// <summary>
        /// Clears both kinds of effect by looping over every AddedEffectType value.
        /// </summary>
        private void ClearAllAddedEffects()
        {
            foreach (AddedEffectType type in Enum.GetValues(typeof(AddedEffectType)))
            {
                ClearAddedEffects(type);
            }
        }

        private void ClearAddedEffects(AddedEffectType type)
        {
            // Iterates over a copy of the keys, because ClearAddedEffectsForHero can remove keys
            // from the dictionary while the loop runs.
            foreach (var heroId in addedEffectsByHero.Keys.ToList())
            {
                ClearAddedEffectsForHero(heroId, type);
            }
        }

        /// <summary>
        /// Unapplies each effect of the given kind for this hero, and for seat-or-hero effects also
        /// removes the portrait overlay added with it. Effects of the other kind are left in place.
        /// </summary>
        private void ClearAddedEffectsForHero(int heroId, AddedEffectType type)
        {
            if (addedEffectsByHero.ContainsKey(heroId))
            {
                // Matches are gathered into a separate list because the list being iterated cannot
                // be changed inside the foreach.
                var toRemove = new List<AddedEffect>();
                foreach (var addedEffect in addedEffectsByHero[heroId])
                {
                    if (addedEffect.Type == type)
                    {
                        toRemove.Add(addedEffect);
                        addedEffect.Effect.UnApply();
                        var hero = GetHeroByID(heroId);
                        if ((hero != null) && (addedEffect.Type == AddedEffectType.SeatOrHeroAdditionalEffect))
                        {
                            hero.RemoveOverlayGraphic(new Hero.OverlaySource
                            {
                                Graphic = GraphicFactory.Instance.GetGraphicDefByID(addedEffect.Effect.Def.GraphicId),
                                ShowFlags = Hero.OverlayShowFlags.Portrait
                            });
                        }
                    }
                }

                addedEffectsByHero[heroId].RemoveRange(toRemove);
                if (addedEffectsByHero[heroId].Count == 0)
                {
                    addedEffectsByHero.Remove(heroId);
                }
            }
        }

        /// <summary>
        /// Appends without checking for duplicates, so the same graphic added twice is attached
        /// twice.
        /// </summary>
        private void AddAdditionalHeroPortrait(CrusadersGame.Defs.HeroDef hero, int overlayGraphicId)
        {
            if (!additionalOverlays.ContainsKey(hero))
            {
                additionalOverlays.Add(hero, new List<int>());
            }
            additionalOverlays[hero].Add(overlayGraphicId);
        }

        /// <summary>
        /// Rebuilds the purchase permissions and the portrait overlays from the current rules, and
        /// then clears formation slots whose hero is no longer allowed.
        /// </summary>
        public void UpdateFromGameRules()
        {
            additionalOverlays.Clear();

            var rules = parentUser.ActiveCampaignData.CurrentRules;

            var allowedHeroesInfo = rules.AllowedAndBlockedHeroes.Where(info => info.AllowFlag == GameRules.AllowedHeroesFlag.Allow).ToList();
            var blockedHeroesInfo = rules.AllowedAndBlockedHeroes.Where(info => info.AllowFlag == GameRules.AllowedHeroesFlag.Block).ToList();

            allowHeroPurchase.Clear();

            var additionalAllowedPortraits = new List<int>();
            var additionalBlockedPortraits = new List<int>();

            foreach (var hero in CrusadersGameDataSet.Instance.HeroDefines)
            {
                bool result = true; //default to true if no allowed heroes

                additionalAllowedPortraits.Clear();
                additionalBlockedPortraits.Clear();

                // If any allow rules exist, a hero is allowed only when at least one of them
                // accepts it; with no allow rules, every hero starts out allowed.
                if (allowedHeroesInfo.Count > 0)
                {
                    result = false;
                    foreach (var allowedInfo in allowedHeroesInfo)
                    {
                        if (allowedInfo.IsHeroAvailable(hero))
                        {
                            result = true;
                            if (allowedInfo.AllowedPortrait.HasValue)
                            {
                                additionalAllowedPortraits.Add(allowedInfo.AllowedPortrait.Value);
                            }
                        }
                        else if (allowedInfo.BlockedPortrait.HasValue)
                        {
                            additionalBlockedPortraits.Add(allowedInfo.BlockedPortrait.Value);
                        }
                    }
                }

                // Block rules are checked only for heroes that are still allowed, and any one of
                // them can make the hero disallowed.
                if (result)
                {
                    //Check to see if the herodef is blocked
                    foreach (var blockedInfo in blockedHeroesInfo)
                    {
                        if (!blockedInfo.IsHeroAvailable(hero))
                        {
                            //Blocked heroes have precedence over shows, so only hide if a user owns it and its blocked
                            result = false;
                            if (blockedInfo.BlockedPortrait.HasValue)
                            {
                                additionalBlockedPortraits.Add(blockedInfo.BlockedPortrait.Value);
                            }
                        }
                        else if (blockedInfo.AllowedPortrait.HasValue)
                        {
                            additionalAllowedPortraits.Add(blockedInfo.AllowedPortrait.Value);
                        }
                    }
                }

                allowHeroPurchase[hero.ID] = result;

                // Only the portrait list matching the final result is attached. Example: allow
                // rule A accepts the hero with allowed portrait 50, and block rule B rejects it
                // with blocked portrait 60; the result is false, so only 60 is added.
                if (result)
                {
                    foreach (var overlay in additionalAllowedPortraits)
                    {
                        AddAdditionalHeroPortrait(hero, overlay);
                    }
                }
                else
                {
                    foreach (var overlay in additionalBlockedPortraits)
                    {
                        AddAdditionalHeroPortrait(hero, overlay);
                    }
                }
            }

            allowUpgradePurchase.Clear();

            foreach (var upgrade in CrusadersGameDataSet.Instance.UpgradeDefines)
            {
                // Starts from the upgrade's default, which the enabled list turns on; the disabled
                // list is checked last, so it wins when an id is in both lists.
                var result = upgrade.IsDefaultEnabled;

                if (rules.EnabledUpgrades.Contains(upgrade.ID))
                {
                    result = true;
                }
                if (rules.DisabledUpgrades.Contains(upgrade.ID))
                {
                    result = false;
                }

                allowUpgradePurchase[upgrade.ID] = result;
            }

            // A saved slot holding a hero the rules no longer allow becomes empty, which
            // InitActive then leaves unfilled.
            for (int i = 0; i < initialFormation.Count; i++)
            {
                if ((initialFormation[i] != -1) && !CanPurchaseHero(initialFormation[i]))
                {
                    initialFormation[i] = -1;
                }
            }
        }

        #endregion

        #region Injury

        /// <summary>
        /// Reads hero_id and timer from the action. A hero that is not benched is removed from its
        /// slot before being injured, and only when the controller is set; an unknown hero id does
        /// nothing.
        /// </summary>
        public void InjureHero(Dictionary<string, object> action)
        {
            int heroId = SafeRead.Int(action, "hero_id");
            double endTime = SafeRead.Double(action, "timer");

            var hero = GetHeroByID(heroId);

            if (hero != null)
            {
                if (!hero.Benched && controller != null)
                {
                    controller.Formation.Slots[hero.SlotID].Init(null);
                }
                hero.Injure(endTime);
            }
        }

        #endregion

        #region Max Hero Level

        /// <summary>
        /// A change in the level cap recalculates the cap, rechecks which seats are open, and then
        /// notifies listeners.
        /// </summary>
        private void MaxHeroLevelChanged(EffectKeyCollection.EventCallbackType type, string key, EffectKeyCollection collection)
        {
            UpdateMaxHeroLevel();
            UpdateAvailableHeroes(true);
            parentUser.ActiveCampaignData.EventDispatcher.FireMaxHeroLevelChanged();
        }

        private void UpdateMaxHeroLevel()
        {
            // Queries the effect key with MAX_HERO_LEVEL_BASE as the default and floors the result
            // to a whole level.
            maxHeroLevel = (int)Math.Floor(parentUser.ActiveCampaignData.EffectKeys.GetEffectKeyValue("increase_max_crusader_level", null, UserHeroHandler.MAX_HERO_LEVEL_BASE, EffectKeyCombineMode.Additive, new EffectKeyQueryParams(controller, false, true, true, false, true, null), null));
        }

        public int MaxHeroLevel
        {
            get
            {
                return maxHeroLevel;
            }
        }

        #endregion

        /*****************************************************************************************************/
        #region CheckForUpgradeAvailable


        public Effect GetActiveUpgradeEffect(int upgradeId)
        {
            // Returns null when the upgrade's hero is missing or benched, so an upgrade on a
            // benched hero has no active effect here.
            var upgrade = CrusadersGameDataSet.Instance.GetUpgradeDefByID(upgradeId);

            var hero = GetHeroByID(upgrade.HeroID);

            if (hero != null && !hero.Benched)
            {
                return hero.GetEffectForUpgradeId(upgradeId);
            }
            return null;
        }

        /// <summary>
        /// Marks the hero as owned, then fires the claim event and a seat change for the hero's
        /// seat.
        /// </summary>
        public void ClaimHero(int claimCrusaderID)
        {
            var hero = parentUser.HeroHandler.GetHeroByID(claimCrusaderID);
            hero.Owned = true;

            parentUser.ActiveCampaignData.EventDispatcher.FireHeroClaimed(hero.Def.ID);
            parentUser.ActiveCampaignData.EventDispatcher.FireSeatChanged(hero.Def.SeatID);
        }

        /// <summary>
        /// Scans the open seats from 1 upwards for the first one with an owned seated hero and
        /// another owned, unseated hero whose first level the current gold can buy. Returns null
        /// when no seat qualifies.
        /// </summary>
        public int? GetFirstSwappableSeat()
        {
            for (var i = 1; i <= lastAvailableSeatID; i++)
            {
                bool hasInFormation = false;
                var canPurchaseUnowned = false;

                foreach (var hero in GetHeroesBySeatID(i))
                {
                    if (hero.Owned && hero.InSeat)
                    {
                        hasInFormation = true;
                    }
                    if (hero.Owned && !hero.InSeat &&
                        (controller.ActiveCampaignData.Gold >= hero.GetCostOfLevelUpAtLevel(0)))
                    {
                        canPurchaseUnowned = true;
                    }
                }

                if (hasInFormation && canPurchaseUnowned)
                {
                    return i;
                }
            }

            return null;
        }

        /// <summary>
        /// The same scan as GetFirstSwappableSeat, but over seats that are not yet open and without
        /// the gold check.
        /// </summary>
        public int? GetFirstSwappableLockedSeat()
        {
            for (var i = lastAvailableSeatID + 1; i <= maxSeat; i++)
            {
                bool hasInFormation = false;
                bool hasUnowned = false;

                foreach (var hero in GetHeroesBySeatID(i))
                {
                    if (hero.Owned && hero.InSeat)
                    {
                        hasInFormation = true;
                    }
                    if (hero.Owned && !hero.InSeat)
                    {
                        hasUnowned = true;
                    }
                }

                if (hasInFormation && hasUnowned)
                {
                    return i;
                }
            }

            return null;
        }

        #endregion
        /*****************************************************************************************************/
    }
}
