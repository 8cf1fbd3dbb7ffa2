/*
 * Keeps a tree of collections that hold effect keys grouped by key name, where each collection can
 * link to a parent whose keys it inherits for queries and events. The static constructor registers
 * amount functions by name and builds named chains of application groups. GetEffectChainValue
 * passes an input through a chain's groups in order: each group gathers matching keys from this
 * collection and its active ancestors, combines them internally, and folds the result into the
 * running value. Queries stage keys in a shared static pool of reusable records, and
 * EnterApplicationCall/ExitApplicationCall reset that pool only when the outermost query ends.
 * Adding or removing keys fires per-key callbacks and events, which child collections relay
 * downward, and Remove must be called to unlink a collection from its parent and from the static
 * set.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Effects {
    /// <summary>
    /// One node in the effect key tree. A collection answers queries from its own keys and, when
    /// asked, from the keys of every active ancestor reached through Parent.
    /// </summary>
    public class EffectKeyCollection {
	    /// <summary>
	    /// The collection argument is the collection that actually holds the key. For events
	    /// relayed from an ancestor, that is the ancestor, not the collection raising the event.
	    /// </summary>
	    public delegate void EffectKeyEvent(EffectKeyCollection collection, EffectKey effectKey);
	    /// <summary>
	    /// Raised by AddEffectKey, FireCallbacksForAllLocalEffectKeys and SetParent, and re-raised
	    /// when the parent raises its own. Because each child subscribes to its parent, one
	    /// addition at the root reaches every descendant.
	    /// </summary>
	    public EffectKeyEvent EffectKeyAdded;
	    /// <summary>
	    /// Raised by RemoveEffectKey and SetParent, and relayed from the parent in the same way as
	    /// EffectKeyAdded. It is not raised for keys that ClearEffectKeys drops directly from a
	    /// list.
	    /// </summary>
	    public EffectKeyEvent EffectKeyRemoved;
	    /// <summary>
	    /// Raised only through FireEffectKeyAmountChanged or by relaying from the parent. Unlike
	    /// the added and removed paths, it never runs the per-key callbacks.
	    /// </summary>
	    public EffectKeyEvent EffectKeyAmountChanged;

	    /// <summary>
	    /// Passed to group CustomProcessing functions and to the customProcessing argument of
	    /// GetEffectKeyValue.
	    /// </summary>
	    protected ActiveCampaignData activeCampaign;
	    /// <summary>
	    /// Passed to every EffectKey.GetEffectKeyValue call made by CombineEffectKeys, and stored
	    /// in each staged application record.
	    /// </summary>
	    protected IEffectOwner owner;

	    /// <summary>
	    /// Invoked with no arguments when any hero that owns a key in this collection reports a
	    /// status change, so listeners cannot tell which hero changed.
	    /// </summary>
	    public Action OnHeroStatusChanged;
	    
	    /// <summary>
	    /// Effect Keys are grouped into a chain, where the outputs of a grouping feed into the next chain
	    /// Each group will either combine its effect keys additively or multiplicatively
	    /// Then they will combine their results and apply to the input to get the next output
	    /// 
	    /// The arrays below are the groups (names of effect keys) used for each output type, in order
	    /// 
	    /// BONUSES THAT MIGHT NOT STACK ADDITIVELY PROPERLY
	    ///  - hero_dps_multipliers: if one group of hero_dps_multiplier bonus to one hero, the others will use the pool
	    ///  - hero_add_percent_dps_multipliers: if one hero gets an additional bonus to another, the others will use the pool
	    ///  - global_dps_multiplier: any buffs that are based on a global multiplier will be based on the pools
	    /// </summary>
	    public static readonly EffectKeyApplicationGroup GlobalDpsMult = new EffectKeyApplicationGroup(
		    internalCombineMode: EffectKeyCombineMode.Multiplicative,
		    outputCombineMode:   EffectKeyCombineMode.Multiplicative,
		    customProcessing: null,
		    new [] {
			    "global_dps_multiplier_mult",
			    "global_dps_multiplier_reduce",
			    "surplus_cooldown_inc_dps",
			    "crit_chance_inc_dps",
			    "attacking_monsters_global_dps_mult",
			    "attacking_monsters_col_global_dps_mult",
			    "stack_dps_mult_per_clk",
			    "global_dps_reduce_per_interval",
			    "health_for_global_dps_multiplier_mult",
			    "global_dps_multiplier_mult_minus_targets",
			    "global_dps_multiplier_times_desc",
			    "global_dps_multiplier_per_target_tag",
			    "global_dps_multiplier_per_dead_champion_additive",
		    });
	    /// <summary>
	    /// Multiplicative both inside and out: the group's keys fold into a running value that
	    /// starts at 1, and the result multiplies the chain value. For example, a combined 1.5
	    /// turns 2000 into 3000.
	    /// </summary>
	    public static readonly EffectKeyApplicationGroup HeroDpsMult = new EffectKeyApplicationGroup(
		    internalCombineMode: EffectKeyCombineMode.Multiplicative,
		    outputCombineMode:   EffectKeyCombineMode.Multiplicative,
		    customProcessing: null,
		    new [] {
			    "hero_dps_multiplier_mult",
			    "hero_dps_multiplier_reduce",
			    "hero_level_dps_mult(mult)",
			    "absorb_and_buff_dps_percent(buff)",
			    "draw_power_to",
			    "draw_power_from",
			    "target_hero_dps_multiplier_mult",
			    "targets_with_tag_hero_dps_mult",
			    "targets_with_tag_hero_dps_reduce",
			    "monsters_on_screen_hero_dps_mult",
			    "monsters_on_screen_hero_dps_reduce",
			    "full_equip_dps_mult",
			    "buffed_from_formation_ability",
			    "hero_dps_mult_reduced_by_tag",
			    "attacking_monsters_hero_dps_mult",
			    "dist_from_center_hero_dps_mult_reduce",
			    "hero_epics_dps_mult",
			    "seat_hero_epics_dps_mult",
			    "hero_dps_mult_increase_by_tag_reduced_by_tag",
			    "hero_dps_mult_per_target_crusader",
			    "transfer_dps(transfer)",
			    "health_for_hero_dps_multiplier_mult",
			    "hero_dps_multiplier_mult_plus_upgrade_bonus",
			    "other_targets_with_tag_hero_dps_mult",
			    "hero_dps_multiplier_if_attack_cooldown",
			    "hero_dps_multiplier_reduced_by_age",
			    "hero_dps_multiplier_if_attack",
	    });

	    /// <summary>
	    /// Sums its keys from 0 as percentage points. Because the inner mode is Additive and the
	    /// outer mode is Multiplicative, ProcessValueWithEffectGroups turns the sum into a factor:
	    /// keys of 50 and 30 give 80, which becomes ×1.8.
	    /// </summary>
	    public static readonly EffectKeyApplicationGroup HeroDpsMultAdd = new EffectKeyApplicationGroup(
		    internalCombineMode: EffectKeyCombineMode.Additive, 
		    outputCombineMode: EffectKeyCombineMode.Multiplicative,
		    customProcessing: null, 
		    new [] {
			    "hero_dps_multiplier_add",
			    "hero_dps_multiplier_add_reduce",
			    "hero_dps_mult_by_tag_additive",
			    "hero_dps_mult_increased_by_tag_additive",
			    "revive_with_dps_reduction",
	    });
	    /// <summary>
	    /// Keys are summed inside pools named by their parent effect's PoolName, and each pool
	    /// becomes (1 + sum/100) before the pools are multiplied. For example, pool a holding 10
	    /// and 20 and pool b holding 50 give 1.3 × 1.5 = 1.95. That factor is applied as is,
	    /// without the percent conversion used for Additive groups.
	    /// </summary>
	    public static readonly EffectKeyApplicationGroup GlobalDpsMultAdd = new EffectKeyApplicationGroup(
		    internalCombineMode: EffectKeyCombineMode.MultiplicativeAddPools, 
		    outputCombineMode: EffectKeyCombineMode.Multiplicative,
		    customProcessing: null, 
		    new [] {
			    "global_dps_multiplier_add",
			    "global_dps_mult_by_tag_additive",
			    "global_dps_mult_per_hero_xp_additive",
			    "global_dps_reduce_per_area_kill"
	    });
	    /// <summary>
	    /// Additive both inside and out, so the raw sum is added to the chain value rather than
	    /// read as a percent. For example, 5400 plus keys of 60 and 40 gives 5500.
	    /// </summary>
	    public static readonly EffectKeyApplicationGroup HeroDpsAdd = new EffectKeyApplicationGroup(
		    internalCombineMode: EffectKeyCombineMode.Additive, 
		    outputCombineMode: EffectKeyCombineMode.Additive,
		    customProcessing: null, 
		    new [] {
			    "add_hero_percent_dps",
			    "receive_transfered_dps(buff)"
	    });
	    /// <summary>
	    /// Assigned in the static constructor, which readonly allows. The static field initializers
	    /// above, and the dictionaries declared further down, have all run by the time the
	    /// constructor body builds chains from them.
	    /// </summary>
	    public static readonly EffectKeyApplicationGroup GoldMultAdd;
	    public static readonly EffectKeyApplicationGroup GoldMultMult;

	    /// <summary>
	    /// When false, GetEffectKeySetForQuery, GetEffectsByKey and HasEffect treat this collection
	    /// as empty and do not walk past it to its ancestors. GetAllEffectKeys ignores the flag.
	    /// </summary>
	    private bool active = true;

		//Dictionary to track the number of "statuses" for any hero this collection affects
		private Dictionary<Hero, int> trackHeroStatuses = new Dictionary<Hero, int>();
	    /// <summary>
	    /// Lists are keyed by the key name of the handler's def. A list can stay in the dictionary
	    /// after its last key is removed, so checks must look at Count and not only at ContainsKey.
	    /// parent is the link walked by every IncludeParents query.
	    /// </summary>
	    private Dictionary<string, List<EffectKey>> effectKeysByKeyName = new Dictionary<string, List<EffectKey>>();	    private EffectKeyCollection parent;

		/// <summary>
		/// Assigning through the Parent property runs SetParent, which subscribes to the parent's
		/// events and announces the parent chain's keys as Added. At this point no callbacks or
		/// handlers can be registered on the new instance, so those announcements reach no
		/// listener.
		/// </summary>
		public EffectKeyCollection(ActiveCampaignData activeCampaign, IEffectOwner owner, EffectKeyCollection parent = null) {
		    this.activeCampaign = activeCampaign;
		    this.owner = owner;
		    Parent = parent;
		    // Every collection is kept in AllEffectKeyCollections until Remove, and
		    // DebugNumEffectKeys sums over them.
		    AllEffectKeyCollections.Add(this);
	    }

	    /// <summary>
	    /// Lets a key whose amount changed notify this collection's listeners, and through
	    /// relaying, every descendant's listeners.
	    /// </summary>
	    public void FireEffectKeyAmountChanged(EffectKey effectKey) {
		    EffectKeyAmountChanged?.Invoke(this, effectKey);
	    }

	    public IEffectOwner Owner => owner;

		/// <summary>
		/// Setting the flag raises no events and does not resubscribe anything. It only changes
		/// what later queries and walks see.
		/// </summary>
		public bool Active {
			get { return active; }
			set { active = value; }
		}

		//AddTrackHeroStatus and RemoveTrackHeroStatus: private methods to handle keeping track of which heroes
		//this Effect Key Collection will need to listen to when calling the OnHeroStatusChanged event
		private void AddTrackHeroStatus(Hero hero) {
			// Reference count per hero, so the hero's event is subscribed once however many of its
			// keys are here. For example, two keys from one hero give a count of 2 and one
			// subscription, and removing one leaves the count at 1 and the subscription in place.
			if (!trackHeroStatuses.ContainsKey(hero)) trackHeroStatuses.Add(hero, 0);
			trackHeroStatuses[hero]++;
			if (trackHeroStatuses[hero] == 1) hero.OnStatusChanged += HeroStatusChanged;
		}

		/// <summary>
		/// Unsubscribes only when the count falls to 0. A hero that is not tracked is ignored, so
		/// extra removals never drive the count below zero.
		/// </summary>
		private void RemoveTrackHeroStatus(Hero hero) {
			if (trackHeroStatuses.ContainsKey(hero)) {
				trackHeroStatuses[hero]--;
				if (trackHeroStatuses[hero] == 0) {
					trackHeroStatuses.Remove(hero);
					hero.OnStatusChanged -= HeroStatusChanged;
				}
			}
		}

		//HeroStatusChanged: private method listening to any events that concern HeroStatus change
		//from heroes this Effect Key Collection is listening to
		private void HeroStatusChanged(Hero hero) {
			OnHeroStatusChanged?.Invoke();
		}

		/// <summary>
		/// Counts keys only in collections still in AllEffectKeyCollections. A key held by a parent
		/// is counted once, in the parent, and empty lists add 0.
		/// </summary>
		public static int DebugNumEffectKeys =>
			AllEffectKeyCollections.Sum(ekc =>
				ekc.effectKeysByKeyName.Values.Sum(l => l.Count));

		/// <summary>
		/// By default a missing name gets a new empty list stored under it, so the add path always
		/// receives a list it can fill. RemoveEffectKey passes false so that lookups for absent
		/// names add nothing.
		/// </summary>
		private List<EffectKey> GetEffectKeyList(string key, bool createIfNotFound = true) {
		    if (effectKeysByKeyName.ContainsKey(key)) return effectKeysByKeyName[key];
		    if (!createIfNotFound) return null;

		    var list = new List<EffectKey>();
		    effectKeysByKeyName[key] = list;
		    return list;
		}

		/// <summary>
		/// Returns false only when the new key was merged into an existing timed key and was not
		/// stored. It returns true otherwise, including when the same key instance was already
		/// present and nothing changed.
		/// </summary>
		public bool AddEffectKey(EffectKey effectKey, CrusadersGameController controller) {
		    List<EffectKey> list = GetEffectKeyList(effectKey.ParentEffectKeyHandler.Def.Key);

		    // For keys that have for_time, the first existing key in the same list whose
		    // CanAddStackTime accepts the new key absorbs its time. Only the Added callbacks run
		    // for that existing key: EffectKeyAdded is not raised and hero tracking is unchanged.
		    if (effectKey.Data.ContainsKey("for_time")) {
			    //check to see if we already have a stackable time effect to add to
			    foreach (var otherEffectKey in list) {
				    if (otherEffectKey.CanAddStackTime(effectKey)) {
					    otherEffectKey.AddStackingTime(effectKey);
					    CallCallbacks(EventCallbackType.Added, otherEffectKey, this);
					    return false;
				    }
			    }
			    //if not, fall through
		    }
		    
		    // The Contains check keeps one instance per list. A new key gets its controller before
		    // it becomes visible, then callbacks run, then the event is raised, then its owner
		    // hero is tracked.
		    if (!list.Contains(effectKey)) {
			    effectKey.SetController(controller);
			    list.Add(effectKey);
			    CallCallbacks(EventCallbackType.Added, effectKey, this);
			    EffectKeyAdded?.Invoke(this, effectKey);
			    // Each tracked add here is paired with the RemoveTrackHeroStatus call in
			    // RemoveEffectKey for the same owner, which keeps the per-hero count balanced.
			    if (effectKey.ParentEffect.Owner != null) {
				    AddTrackHeroStatus(effectKey.ParentEffect.Owner);
			    }
		    }
			return true;
	    }

	    /// <summary>
	    /// Does nothing for a key that is not held here, so hero tracking is decremented only for a
	    /// key that this collection actually removed.
	    /// </summary>
	    public void RemoveEffectKey(EffectKey effectKey) {
		    List<EffectKey> list = GetEffectKeyList(effectKey.ParentEffectKeyHandler.Def.Key, createIfNotFound: false);
		    if (list != null && list.Contains(effectKey)) {
			    list.Remove(effectKey);
			    CallCallbacks(EventCallbackType.Removed, effectKey, this);
			    EffectKeyRemoved?.Invoke(this, effectKey);
			    if (effectKey.ParentEffect.Owner != null) {
				    RemoveTrackHeroStatus(effectKey.ParentEffect.Owner);
			    }
		    }
	    }

	    public EffectKeyCollection Parent {
		    get => parent ;
		    set => SetParent(value);
	    }

	    /// <summary>
	    /// Notifies listeners only about the difference between the old and new ancestor chains.
	    /// For example, say the old parent B and the new parent C share parent A. Keys in B are
	    /// reported Removed and keys in C are reported Added, but keys in A are not re-reported,
	    /// because each walk stops at the first node that is an ancestor of, or equal to, the other
	    /// parent.
	    /// </summary>
	    private void SetParent(EffectKeyCollection value, bool doEvents = true) {
		    List<Pair<EffectKeyCollection, EffectKey>> oldKeySet = null;
		    if (parent != null) {
			    parent.EffectKeyAdded -= ParentEffectKeyAdded;
			    parent.EffectKeyRemoved -= ParentEffectKeyRemoved;
			    parent.EffectKeyAmountChanged -= ParentEffectKeyAmountChanged;
			    // ToList freezes the keys that were visible through the old parent. The Removed
			    // notifications below then walk a fixed list even if a handler changes key lists
			    // while they run.
			    oldKeySet = parent.GetEffectKeysNotSharedWith(value).ToList();
		    }

		    var oldParent = parent;
		    parent = value;

		    // Remove passes doEvents false, which detaches from the old parent without any
		    // notifications.
		    if (oldKeySet != null && doEvents) {
			    foreach (var pair in oldKeySet) {
				    // Per-key callbacks receive the collection that holds the key (pair.First),
				    // while the EffectKeyRemoved raised here reports this collection as the
				    // source.
				    CallCallbacks(EventCallbackType.Removed, pair.Second, pair.First);
				    EffectKeyRemoved?.Invoke(this, pair.Second);
			    }
		    }

		    // Subscribes to the new parent before announcing its keys. When there was no old
		    // parent, GetEffectKeysNotSharedWith(null) walks every active node of the new chain,
		    // so all of its keys are reported.
		    if (parent != null) {
			    parent.EffectKeyAdded += ParentEffectKeyAdded;
			    parent.EffectKeyRemoved += ParentEffectKeyRemoved;
			    parent.EffectKeyAmountChanged += ParentEffectKeyAmountChanged;
			    if (doEvents) {
				    var newKeySet = new List<Pair<EffectKeyCollection, EffectKey>>(value.GetEffectKeysNotSharedWith(oldParent));
				    foreach (var pair in newKeySet) {
					    CallCallbacks(EventCallbackType.Added, pair.Second, pair.First);
					    EffectKeyAdded?.Invoke(this, pair.Second);
				    }
			    }
		    }
	    }

	    /// <summary>
	    /// Walks from this collection upward and gathers each node's keys paired with that node.
	    /// The walk stops at null, at an inactive node, or at the first node that is an ancestor
	    /// of, or equal to, sharedParent. The walk itself runs at once, but the key enumeration is
	    /// deferred until the result is read.
	    /// </summary>
	    private IEnumerable<Pair<EffectKeyCollection, EffectKey>> GetEffectKeysNotSharedWith(
		    EffectKeyCollection sharedParent) {
		    EffectKeyCollection node = this;
		    var sum = Enumerable.Empty<Pair<EffectKeyCollection, EffectKey>>();
		    while (node != null && node.Active && (sharedParent == null || !node.IsParentOfOrEqual(sharedParent))) {
			    var current = node;
			    sum = sum.Concat(current.effectKeysByKeyName.Values.SelectMany(list =>
				    list.Select(e => new Pair<EffectKeyCollection, EffectKey>(current, e))));
			    node = node.Parent;
		    }

		    return sum;
	    }

	    /// <summary>
	    /// Walks upward from the argument through the raw parent field, ignoring Active. A
	    /// collection is always parent-or-equal of itself, so A.IsParentOfOrEqual(A) is true.
	    /// </summary>
	    public bool IsParentOfOrEqual(EffectKeyCollection collection) {
		    for (EffectKeyCollection curr = collection; curr != null; curr = curr.parent) {
			    if (curr == this) return true;
		    }

		    return false;
	    }

	    /// <summary>
	    /// key is the effect key's own name even when the callback was registered under a chain
	    /// name. That lets a chain listener see which key changed.
	    /// </summary>
	    public delegate void EventCallback(EventCallbackType type, string key, EffectKeyCollection collection);

	    public enum EventCallbackType {
		    Added,
		    Removed,
	    }

	    public enum ParentMode {
		    IncludeParents,
		    DontIncludeParents,
	    }

	    /// <summary>
	    /// Keys are either effect key names or chain names. Subtracting the last delegate can leave
	    /// a null value stored under a key, which CallCallbacks checks for.
	    /// </summary>
	    private Dictionary<string, EventCallback> callbacks = new Dictionary<string, EventCallback>();
	    /// <summary>
	    /// Handlers registered under the same key are combined into one multicast delegate and
	    /// invoked in registration order.
	    /// </summary>
	    public void AddCallback(string key, EventCallback callback) {
		    if (callbacks.ContainsKey(key)) {
			    callbacks[key] += callback;
		    } else {
			    callbacks[key] = callback;
		    }
	    }

	    public void RemoveCallback(string key, EventCallback callback) {
		    if (callbacks.ContainsKey(key)) {
			    callbacks[key] -= callback;
		    }
	    }

	    /// <summary>
	    /// Re-announces only this collection's own keys as Added, not those of its ancestors. A
	    /// listener attached after the keys arrived can use it to receive the additions it missed.
	    /// </summary>
	    public void FireCallbacksForAllLocalEffectKeys() {
			foreach (var effectKey in effectKeysByKeyName.Values.SelectMany(list => list)) {
				CallCallbacks(EventCallbackType.Added, effectKey, this);
				EffectKeyAdded?.Invoke(this, effectKey);
		    }
	    }

	    /// <summary>
	    /// Runs this collection's callbacks for the ancestor's key and re-raises the event with the
	    /// holding collection as the source, which is how a change travels down the tree one level
	    /// at a time.
	    /// </summary>
	    private void ParentEffectKeyAdded(EffectKeyCollection collection, EffectKey effectKey) {
		    CallCallbacks(EventCallbackType.Added, effectKey, collection);
		    EffectKeyAdded?.Invoke(collection, effectKey);
	    }

	    private void ParentEffectKeyRemoved(EffectKeyCollection collection, EffectKey effectKey) {
		    CallCallbacks(EventCallbackType.Removed, effectKey, collection);
		    EffectKeyRemoved?.Invoke(collection, effectKey);
	    }

	    private void ParentEffectKeyAmountChanged(EffectKeyCollection collection, EffectKey effectKey) {
		    EffectKeyAmountChanged?.Invoke(collection, effectKey);
	    }

	    /// <summary>
	    /// GetCallbacksByKey lists the key's own name plus every chain whose groups name it. For
	    /// example, a key listed in both base_attack_speed_mod and ult_attack_speed_mod reaches
	    /// callbacks registered under its own name and under both chain names.
	    /// </summary>
	    private void CallCallbacks(EventCallbackType type, EffectKey effectKey, EffectKeyCollection collection) {
		    var callbacksForKey = GetCallbacksByKey(effectKey.ParentEffectKeyHandler.Def.Key);
		    foreach (var key in callbacksForKey) {
			    if (callbacks.ContainsKey(key) && callbacks[key] != null) {
				    callbacks[key](type, effectKey.ParentEffectKeyHandler.Def.Key, collection);
			    }
		    }
	    }

	    /// <summary>
	    /// Lets each key run its own Removed logic first. If the key is still at the front of the
	    /// list afterwards, it is taken out directly, so the loop always moves on. Keys taken out
	    /// directly skip the callbacks, events and hero tracking of RemoveEffectKey.
	    /// </summary>
	    public void ClearEffectKeys() {
		    foreach (var list in effectKeysByKeyName.Values) {
			    while (list.Count > 0) {
				    var ek = list[0];
				    ek.Removed();
				    if (list.Count > 0 && list[0] == ek) list.RemoveAt(0);
			    }
		    }

		    // Drops the now empty lists so that later ContainsKey checks and DebugNumEffectKeys
		    // see nothing left.
		    effectKeysByKeyName.Clear();

		    //Fix any attached hero events that haven't been properly unsubscribed due to Effect Keys being improperly removed
		    foreach (var hero in trackHeroStatuses.Keys) {
			    hero.OnStatusChanged -= HeroStatusChanged;
		    }
		    trackHeroStatuses.Clear();
	    }

	    /// <summary>
	    /// Callbacks are cleared first so that the key removals below run none of this collection's
	    /// per-key callbacks. The collection is then unlinked from its parent without notifications
	    /// and dropped from the static set used by DebugNumEffectKeys.
	    /// </summary>
	    public void Remove() {
		    callbacks.Clear();
			ClearEffectKeys();
		    SetParent(null, false);
		    AllEffectKeyCollections.Remove(this);
	    }

	    /// <summary>
	    /// Queries a single key name instead of a chain, and uses combine both to merge the keys
	    /// and to fold them into input. There is no percent conversion here: with Multiplicative
	    /// keys combining to 1.5, an input of 200 returns 300. customProcessing receives input,
	    /// which holds the product in the multiplicative cases and the unchanged input in the
	    /// additive case, and its return value replaces result.
	    /// </summary>
	    public double GetEffectKeyValue(string effectKey, string amountKey, double input, EffectKeyCombineMode combine, EffectKeyQueryParams queryParams, EffectKeyApplicationGroup.CustomProcessingFunction customProcessing = null) {
		    // Entering before staging reserves the records that GetEffectKeySetForQuery hands out
		    // until the matching exit, so any query started in the meantime gets records after
		    // them.
		    EnterApplicationCall();
		    var applicationSet = GetEffectKeySetForQuery(effectKey, queryParams, amountKey);
		    var value = CombineEffectKeys(combine, applicationSet, queryParams);
		    double result = 0.0;

			switch (combine) {
				case EffectKeyCombineMode.NotUsed:
					Debug.LogError("WARNING! Shouldn't query the effect value of a chain that uses EffectKeyCombineMode.NotUsed. This is only for grouping related effects!");
					result = 0;
					break;
				case EffectKeyCombineMode.Multiplicative:
				case EffectKeyCombineMode.MultiplicativeAddPools:
					result = input = input * value;
					break;
				case EffectKeyCombineMode.Additive:
				default://Added
					result = input + value;
					break;
			}

		    if (customProcessing != null) {
			    result = customProcessing(activeCampaign, input);
		    }
		    ExitApplicationCall();
		    return result;
	    }

	    /// <summary>
	    /// Get a cached, temporary, EffectKeyApplication. Note that these objects are frequently reused.
	    /// Thus, don't create them yourself or expect to hold onto them.
	    /// Create with GetEffectKeySetForQuery() and access them with CachedApplications
	    /// </summary>
	    private class EffectKeyApplication {
		    /// <summary>
		    /// Fixed position of this record in cachedApplications, set once when the record is
		    /// created. Ranges in EffectKeyApplicationSet are built from these positions.
		    /// </summary>
		    public readonly int Index;
		    public IEffectOwner Owner;
		    public EffectKey EffectKey;
		    public string AmountKey;

		    public EffectKeyApplication(int index) {
			    Index = index;
		    }

		    /// <summary>
		    /// Every field is overwritten on reuse, so a record never carries data over from an
		    /// earlier query.
		    /// </summary>
		    public void Init(IEffectOwner owner, EffectKey effectKey, string amountKey) {
			    Owner = owner;
			    EffectKey = effectKey;
			    AmountKey = amountKey;
		    }
	    }

		/// <summary>
		/// A half-open index range [StartRange, EndRange) into cachedApplications. It works because
		/// records are handed out one after another, so everything staged for one query sits in one
		/// contiguous run. For example, own keys at 5 and 6 give [5,7), a parent query then stages
		/// 7 and 8 as [7,9), and AddSet widens the first set to [5,9). An invalid (empty) set is
		/// skipped, and an empty set adopts the first range added to it.
		/// </summary>
		private struct EffectKeyApplicationSet {
		    public bool Valid;
		    public int StartRange, EndRange;

		    public void AddApplication(EffectKeyApplication app) {
			    if (!Valid) {
				    StartRange = app.Index;
				    EndRange = app.Index + 1;
				    Valid = true;
			    } else {
				    EndRange++;
			    }
		    }

		    public void AddSet(EffectKeyApplicationSet set) {
			    if (!set.Valid) return;

			    if (!Valid) {
				    StartRange = set.StartRange;
				    EndRange = set.EndRange;
				    Valid = true;
			    } else {
				    EndRange = set.EndRange;
			    }
		    }
	    }

	    /// <summary>
	    /// Grows on demand and is never trimmed. Records keep references to their last keys and
	    /// owners until they are reused.
	    /// </summary>
	    private static List<EffectKeyApplication> cachedApplications = new List<EffectKeyApplication>();

	    /// <summary>
	    /// Next free index in cachedApplications, and the high-water mark for the current outermost
	    /// query.
	    /// </summary>
	    private static int cachedApplicationsUsed = 0;
	    /// <summary>
	    /// Nesting depth of active queries. The pool is rewound only when this returns to zero.
	    /// </summary>
	    private static int applicationCallEntries = 0;

	    /// <summary>
	    /// Growth at least doubles the pool and adds no fewer than 64 records: empty becomes 64,
	    /// then 128, then 256. Each new record's Index equals its list position, which keeps the
	    /// range arithmetic valid.
	    /// </summary>
	    private static EffectKeyApplication NewEffectKeyApplication(IEffectOwner owner, EffectKey effectKey, string amountKey) {
		    int index = cachedApplicationsUsed;
		    if (cachedApplicationsUsed >= cachedApplications.Count) {
			    int toCreate = Math.Max(64, cachedApplications.Count);
			    for (int i = 0; i < toCreate; i++) cachedApplications.Add(new EffectKeyApplication(cachedApplications.Count));
		    }
		    var app = cachedApplications[index];
		    app.Init(owner, effectKey, amountKey);
		    cachedApplicationsUsed++;
		    return app;
	    }

	    private static void EnterApplicationCall() {
		    applicationCallEntries++;
	    }

	    /// <summary>
	    /// Extra exits at depth zero are ignored. Resetting only at the outermost exit means a
	    /// query started inside another stages records after the outer ones, so the outer ranges
	    /// still point at the right records when the inner query returns.
	    /// </summary>
	    private static void ExitApplicationCall() {
		    if (applicationCallEntries > 0) {
			    applicationCallEntries--;
			    if (applicationCallEntries == 0) {
				    cachedApplicationsUsed = 0;
			    }
		    }
	    }

	    /// <summary>
	    /// Folds every staged key that passes AllowForQuery into a running value, passing the
	    /// querying collection's owner instead of the record's own Owner. Keys are visited in
	    /// staging order: the group's key names in order, and for each name this collection's keys
	    /// before its ancestors'.
	    /// </summary>
	    private double CombineEffectKeys(EffectKeyCombineMode internalCombineMode,
		    EffectKeyApplicationSet effectKeySet,
		    EffectKeyQueryParams queryParams) {
		    //Create a set of additive pools
		    //So something like (+10% +20% | +30% = +60%)
		    if (internalCombineMode == EffectKeyCombineMode.MultiplicativeAddPools) {
			    // With no allowed keys there are no pools and the result stays at 1. Each pool's
			    // sum starts at 0 and grows through the key's additive GetEffectKeyValue.
			    double result = 1d;
			    Dictionary<string, double> pools = new Dictionary<string, double>(20);
			    for (var x = effectKeySet.StartRange; x < effectKeySet.EndRange; x++) {
				    var app = cachedApplications[x];
				    if (app.EffectKey.AllowForQuery(queryParams)) {
					    if (pools.ContainsKey(app.EffectKey.ParentEffect.PoolName)) {
						    pools[app.EffectKey.ParentEffect.PoolName] =
							    app.EffectKey.GetEffectKeyValue(pools[app.EffectKey.ParentEffect.PoolName], queryParams,
								    EffectKeyCombineMode.Additive, owner, app.AmountKey);
					    } else {
						    pools.Add(app.EffectKey.ParentEffect.PoolName,
							    app.EffectKey.GetEffectKeyValue(0, queryParams, EffectKeyCombineMode.Additive, owner, app.AmountKey));
					    }
				    }
			    }

			    foreach (var pool in pools.Values) {
				    result *= (pool / 100 + 1);
			    }
			    return result;
		    }

		    // Starting values are the identities of their modes: 1 for products and 0 for sums.
		    // NotUsed logs an error and starts from 0.
		    double current;
		    switch (internalCombineMode) {
			    case EffectKeyCombineMode.NotUsed:
				    Debug.LogError("WARNING! Shouldn't query the effect value of a chain that uses EffectKeyCombineMode.NotUsed. This is only for grouping related effects!");
				    current = 0;
				    break;
			    case EffectKeyCombineMode.Multiplicative:
			    case EffectKeyCombineMode.MultiplicativeAddPools:
				    current = 1d;
				    break;
			    case EffectKeyCombineMode.Additive:
			    default:
				    current = 0.0d;
				    break;
		    }

		    for (int x = effectKeySet.StartRange; x < effectKeySet.EndRange; x++) {
			    var app = cachedApplications[x];
			    if (app.EffectKey.AllowForQuery(queryParams)) {
				    current = app.EffectKey.GetEffectKeyValue(current, queryParams, internalCombineMode, owner, app.AmountKey);
			    }
		    }

		    return current;
	    }

	    /// <summary>
	    /// An unknown chain name returns input unchanged.
	    /// </summary>
	    public double GetEffectChainValue(string chainName, double input, EffectKeyQueryParams queryParams) {
		    if (!groupsByOutputType.ContainsKey(chainName)) return input;
		    return ProcessValueWithEffectGroups(groupsByOutputType[chainName], input, queryParams);
	    }

	    /// <summary>
	    /// Applies each group in list order to a running value. Taking hero_dps_mod with 1000 and
	    /// group results of 2, 1.5, 50, 1.2 and 100: the first group gives 2000, the second 3000,
	    /// the sum of 50 becomes ×1.5 for 4500, the pools give 5400, and the additive group gives
	    /// 5500.
	    /// </summary>
	    public double ProcessValueWithEffectGroups(List<EffectKeyApplicationGroup> groups, double input, EffectKeyQueryParams queryParams) {
		    EnterApplicationCall();
		    var current = input;
		    for (int x = 0; x < groups.Count; x++) {
			    var group = groups[x];
			    
			    // The set is rebuilt for each group and joins the ranges of all the group's key
			    // names. Each GetEffectKeySetForQuery call stages its records right after the
			    // previous one, so the joined range stays contiguous.
			    EffectKeyApplicationSet applicationSet = new EffectKeyApplicationSet();
			    for (int i = 0; i < group.EffectKeysWithAmountTags.Count; i++) {
				    var pair = group.EffectKeysWithAmountTags[i];
				    applicationSet.AddSet(GetEffectKeySetForQuery(pair.First, queryParams, pair.Second));
			    }

			    var value = CombineEffectKeys(group.InternalCombineMode, applicationSet, queryParams);
			    // Custom processing sees the raw combined value before any percent conversion. For
			    // ability_cooldown_mod, that is the summed percentage points that
			    // LimitCooldownReduction clamps.
			    if (group.CustomProcessing != null) {
				    value = group.CustomProcessing(activeCampaign, value);
			    }

			    switch (group.OutputCombineMode) {
				    case EffectKeyCombineMode.NotUsed:
					    // A NotUsed output sets the running value to 0 after the error, discarding
					    // what earlier groups produced.
					    Debug.LogError(
						    "WARNING! Shouldn't query the effect value of a chain that uses EffectKeyCombineMode.NotUsed. This is only for grouping related effects!");
					    current = 0.0d;
					    break;
				    case EffectKeyCombineMode.Multiplicative:
				    case EffectKeyCombineMode.MultiplicativeAddPools:
					    //if the group combined the effect keys additively then the percent bonus is assumed to be too
					    //so convert it to a multiplier for the output combine
					    if (group.InternalCombineMode == EffectKeyCombineMode.Additive) {
						    value = (value / 100.0) + 1;
					    }
					    current = current * value;
					    break;
				    case EffectKeyCombineMode.Additive:
				    default: //Added
					    current = current + value;
					    break;
			    }
		    }

		    ExitApplicationCall();
		    return current;
	    }

		/// <summary>
		/// An inactive collection returns an invalid set and does not consult its parent. Otherwise
		/// it stages its own keys first, then recurses into an active parent when IncludeParent is
		/// set, so the whole chain lands in one contiguous range. Each level stages its records
		/// with its own owner and the caller's amountKey.
		/// </summary>
		private EffectKeyApplicationSet GetEffectKeySetForQuery(string key, EffectKeyQueryParams queryParams, string amountKey) {
		    var set = new EffectKeyApplicationSet();
		    if (!active) return set;
			if (effectKeysByKeyName.ContainsKey(key)) {
				var list = effectKeysByKeyName[key];
				for (int x = 0; x < list.Count; x++) {
					var app = NewEffectKeyApplication(owner, list[x], amountKey);
					set.AddApplication(app);
				}
			}

			if (queryParams.IncludeParent && parent != null && parent.Active) {
				var parentSet = parent.GetEffectKeySetForQuery(key, queryParams, amountKey);
				set.AddSet(parentSet);
			}

			return set;
		}

	    /// <summary>
	    /// The seen-names set is cleared when enumeration starts, so each key name shared by
	    /// several handlers of the effect is looked up once. Matches are kept only when the key's
	    /// ParentEffect is this very effect instance.
	    /// </summary>
	    public IEnumerable<EffectKey> GetEffectKeysFromEffect(Effect effect, ParentMode parentMode) {
		    tmpAlreadySeenStrings.Clear();
		    foreach (EffectKeyHandler ekh in effect.EffectKeyHandlers) {
			    if (tmpAlreadySeenStrings.Contains(ekh.Def.Key)) continue;

			    tmpAlreadySeenStrings.Add(ekh.Def.Key);
			    foreach (var effectKey in GetEffectsByKey(ekh.Def.Key, parentMode)) {
				    if (effectKey.ParentEffect == effect) { 
					    yield return effectKey;
				    }
			    }
		    }
	    }

	    /// <summary>
	    /// Matches by def ID, so keys from any effect instance of that def are returned. Each
	    /// param's name is looked up separately, so a key is yielded once per param that names it.
	    /// </summary>
	    public IEnumerable<EffectKey> GetEffectKeysFromEffectDef(EffectDef effectDef, ParentMode parentMode) {
		    foreach (var ekp in effectDef.EffectKeyParams) {
			    foreach (var effectKey in GetEffectsByKey(ekp.OriginalEffectKey, parentMode)) {
				    if (effectKey.ParentEffect.Def.ID == effectDef.ID) {
					    yield return effectKey;
				    }
			    }
		    }
        }

	    /// <summary>
	    /// Stops at the first inactive node. With DontIncludeParents only this collection is
	    /// checked, and a name mapped to an empty list counts as absent.
	    /// </summary>
	    public bool HasEffect(string effectKey, ParentMode parentMode) {
		    var curr = this;
		    while (curr != null && curr.Active) {
			    if (curr.effectKeysByKeyName.ContainsKey(effectKey) && curr.effectKeysByKeyName[effectKey].Count > 0) {
				    return true;
			    }
			    curr = parentMode == ParentMode.IncludeParents ? curr.Parent : null;
		    }
		    return false;
	    }

	    /// <summary>
	    /// Lazy, and it ignores Active at every level, unlike the query methods above.
	    /// </summary>
	    public IEnumerable<EffectKey> GetAllEffectKeys(ParentMode parentMode) {
		    var curr = this;
		    while (curr != null) {
			    foreach (var effectKeyList in curr.effectKeysByKeyName.Values) {
				    foreach (var effectKey in effectKeyList) {
					    yield return effectKey;
				    }
			    }
			    curr = parentMode == ParentMode.IncludeParents ? curr.Parent : null;
		    }
	    }

	    /// <summary>
	    /// Returns a lazy sequence. When there is no filter and no parent, it can be this
	    /// collection's live internal list. The query filter is applied separately at each level
	    /// through the recursive call, and the walk stops at the first inactive collection.
	    /// </summary>
	    public IEnumerable<EffectKey> GetEffectsByKey(string key, ParentMode parentMode = ParentMode.IncludeParents, EffectKeyQueryParams queryParams = null) {
		    if (!active) return Enumerable.Empty<EffectKey>();

		    bool hasKeys = effectKeysByKeyName.ContainsKey(key);
		    IEnumerable<EffectKey> result = hasKeys ? effectKeysByKeyName[key] : Enumerable.Empty<EffectKey>();

		    if (queryParams != null) {
			    result = result.Where(e => e.AllowForQuery(queryParams));
		    }

		    if (parentMode == ParentMode.IncludeParents && parent != null && parent.Active) {
			    result = result.Concat(parent.GetEffectsByKey(key, parentMode, queryParams));
		    }

		    return result;
	    }
	    
	    /// <summary>
	    /// An unknown chain name yields nothing.
	    /// </summary>
	    public IEnumerable<EffectKey> GetEffectsForOutput(string outputType, ParentMode parentMode, EffectKeyQueryParams queryParams = null) {
		    if (!groupsByOutputType.ContainsKey(outputType)) return Enumerable.Empty<EffectKey>();
		    return GetEffectsForOutput(groupsByOutputType[outputType], parentMode, queryParams);
	    }

	    /// <summary>
	    /// Collects the keys for every name in every group of the chain. A name listed in two
	    /// groups yields its keys twice. The query filter is applied once to the whole result
	    /// instead of being passed to GetEffectsByKey.
	    /// </summary>
	    public IEnumerable<EffectKey> GetEffectsForOutput(List<EffectKeyApplicationGroup> groups, ParentMode parentMode, EffectKeyQueryParams queryParams = null) {
		    var result = groups.SelectMany(group => group.EffectKeysWithAmountTags.SelectMany(keyAndTag => GetEffectsByKey(keyAndTag.First, parentMode)));
		    if (queryParams != null) {
			    result = result.Where(e => e.AllowForQuery(queryParams));
		    }
		    return result;
	    }

	    /// <summary>
	    /// Filled by the static constructor, and read when a key's amount function name is
	    /// resolved.
	    /// </summary>
	    private static Dictionary<string, AmountFunction> amountFunctionByName = new Dictionary<string, AmountFunction>();

	    /// <summary>
	    /// Unknown names fall back to BlankAmount, which returns its input untouched.
	    /// </summary>
	    public static AmountFunction GetAmountFunctionByName(string name) {
		    if (amountFunctionByName.ContainsKey(name)) return amountFunctionByName[name];
		    return BlankAmount;
	    }

	    private static double BlankAmount(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner collection, double input, ActiveCampaignData activeCampaignData) {
		    return input;
	    }

	    /// <summary>
	    /// The first registration for a name wins and later ones are ignored. percent_to_party and
	    /// percent_from_party both map to DistanceFromParty, which tells them apart by the
	    /// handler's AmountFuncName.
	    /// </summary>
	    public static void SetAmountFunction(string name, AmountFunction func) {
		    if (!amountFunctionByName.ContainsKey(name)) {
			    amountFunctionByName.Add(name, func);
		    }
	    }

	    /// <summary>
	    /// Chain name mapped to its ordered groups. A second SetupEffectKeyChain with the same name
	    /// replaces the first.
	    /// </summary>
	    private static Dictionary<string, List<EffectKeyApplicationGroup>> groupsByOutputType =
		    new Dictionary<string, List<EffectKeyApplicationGroup>>();
	    /// <summary>
	    /// Effect key name mapped to the callback registration names that CallCallbacks fires for
	    /// it.
	    /// </summary>
	    private static Dictionary<string, List<string>> callbacksByKey = new Dictionary<string, List<string>>();

	    /// <summary>
	    /// On first request, creates a list holding only the key itself and stores it. The stored
	    /// list is returned, so SetupEffectKeyChain appends chain names to it directly.
	    /// </summary>
	    public static List<string> GetCallbacksByKey(string key) {
		    if (callbacksByKey.ContainsKey(key)) return callbacksByKey[key];
		    var result = new List<string>();
		    result.Add(key);
		    callbacksByKey[key] = result;
		    return result;
	    }
	    
	    /// <summary>
	    /// An enumeration of all known effect key collections, used for debugging
	    /// As some will be lost to the world outside Unity
	    /// </summary>
	    private static HashSet<EffectKeyCollection> AllEffectKeyCollections = new HashSet<EffectKeyCollection>();
	    /// <summary>
	    /// Scratch set for GetEffectKeysFromEffect. It is an instance field, so every enumeration
	    /// of that method on this collection uses the same set.
	    /// </summary>
	    private HashSet<string> tmpAlreadySeenStrings = new HashSet<string>();

		/// <summary>
		/// Registers amount functions first, then builds every chain. Each SetupEffectKeyChain also
		/// records amount tags and extends callback lists, so the set of chain names a key reports
		/// to is fixed here.
		/// </summary>
		static EffectKeyCollection() {
		    SetAmountFunction("target_hero_dps", TargetHeroDPS);
		    SetAmountFunction("step_levels", StepLevels);
		    SetAmountFunction("monsters_on_screen", MonstersOnScreen);
		    SetAmountFunction("monsters_on_screen_max", MonstersOnScreenMax);
		    SetAmountFunction("draw_power_to", DrawPowerTo);
		    SetAmountFunction("surplus_cooldown", SurplusCooldown);
		    SetAmountFunction("per_tagged_crusader", PerTaggedCrusader);
		    SetAmountFunction("per_any_tagged_crusader", PerAnyTaggedCrusader);
		    SetAmountFunction("per_target_crusader", PerTargetCrusader);
		    SetAmountFunction("attacking_monsters", AttackingMonsters);
		    SetAmountFunction("attacking_monsters_col", AttackingMonstersColumn);
		    SetAmountFunction("crit_chance", CritChance);
		    SetAmountFunction("full_equip", FullEquipment);
		    SetAmountFunction("reduce_per_tagged_crusader", ReducePerTaggedCrusader);
		    SetAmountFunction("monsters_killed", MonstersKilled);
		    SetAmountFunction("area_or_boss_monsters_killed", AreaOrBossMonstersKilled);
		    SetAmountFunction("distance_from_center", DistanceFromCenter);
		    SetAmountFunction("num_epics", NumEpics);
		    SetAmountFunction("num_seat_epics", NumSeatEpics);
		    SetAmountFunction("per_100_areas", Per100Areas);
		    SetAmountFunction("increase_decrease_by_tags", IncreaseDecreasePerTaggedCrusader);
		    SetAmountFunction("per_xp_point", PerXPPoint);
		    SetAmountFunction("additional_per_any_tagged_crusader", AdditionalPerAnyTaggedCrusader);
		    SetAmountFunction("per_hero_death", PerHeroDeath);
		    SetAmountFunction("per_click_or_change_area_seconds", PerClickOrChangeAreaSeconds);
		    SetAmountFunction("target_hero_dps_transfered", TargetHeroDPSTransfered);
		    SetAmountFunction("with_eiralon_buff", WithEiralonBuff);
		    SetAmountFunction("if_monster_has_tag", IfMonsterHasTag);
		    SetAmountFunction("minus_targets", MinusTargets);
		    SetAmountFunction("plus_upgrade_bonus", PlusUpgradeBonus);
		    SetAmountFunction("if_attack_cooldown", IfAttackCooldown);
		    SetAmountFunction("if_attack_base_cooldown", IfAttackBaseCooldown);
		    SetAmountFunction("if_correct_reset_currency", IfCorrectResetCurrency);
		    SetAmountFunction("decrease_by_age", DecreaseByAge);
		    SetAmountFunction("if_event_campaign", IfEventCampaign);
		    SetAmountFunction("percent_to_party", DistanceFromParty);
		    SetAmountFunction("percent_from_party", DistanceFromParty);
		    SetAmountFunction("per_dead_champion", PerDeadChampion);
		    SetAmountFunction("if_formation_under_attack", IfFormationUnderAttack);
		    SetAmountFunction("if_has_attack", IfHasAttack);
		    
		    // The shared DPS groups are reused by reference in two chains below.
		    EffectKeyApplicationGroup dpsGroup1 = GlobalDpsMult;
		    EffectKeyApplicationGroup dpsGroup2 = HeroDpsMult;
		    EffectKeyApplicationGroup dpsGroup3 = HeroDpsMultAdd;
		    EffectKeyApplicationGroup dpsGroup4 = GlobalDpsMultAdd;
		    EffectKeyApplicationGroup dpsGroup5 = HeroDpsAdd;
		    // Order matters for mixed modes: the three multiplicative groups and the pooled group
		    // scale the input before HeroDpsAdd's flat amount is added, so that flat amount is not
		    // multiplied.
		    SetupEffectKeyChain("hero_dps_mod", dpsGroup1, dpsGroup2, dpsGroup3, dpsGroup4, dpsGroup5);
		    // Reuses groups 1 and 4 unchanged. Because SetupEffectKeyChain overwrites OutputType
		    // on each group, those two groups end up tagged with this chain's name.
		    SetupEffectKeyChain("stat_global_dps_multiplier", dpsGroup1, dpsGroup4);

		    //GLOBAL CLICKING BIT
		    SetupEffectKeyChain("additional_attack_damage_mod",
				new EffectKeyApplicationGroup(EffectKeyCombineMode.Multiplicative, EffectKeyCombineMode.Multiplicative, null, new[] {
					"next_attack_damage_multiplier",
				}));
		    // The flat base click amount is added first, then the multiplicative group scales the
		    // total, base included.
		    SetupEffectKeyChain("hero_click_damage_mod",
			    new EffectKeyApplicationGroup(EffectKeyCombineMode.Additive, EffectKeyCombineMode.Additive, null, new[] {
				    "hero_base_click_damage",
			    }),
				new EffectKeyApplicationGroup(EffectKeyCombineMode.Multiplicative, EffectKeyCombineMode.Multiplicative, null, new[] {
					"hero_click_damage_percent",
					"hero_level_click_damage_mult(mult)",
			    }));

			// The base click damage is added raw, then the pooled percentages scale it. For
			// example, 100 with pools giving 1.2 becomes 120.
			SetupEffectKeyChain("global_click_damage_mod",
				new EffectKeyApplicationGroup(EffectKeyCombineMode.Additive, EffectKeyCombineMode.Additive, null, new[] {
					"base_click_damage",
				}),
				new EffectKeyApplicationGroup(EffectKeyCombineMode.MultiplicativeAddPools, EffectKeyCombineMode.Multiplicative, null, new[] {
					"global_click_damage_multiplier_add",
			    }));
		    
		    // A single additive group, so the sum of global_click_damage_dps_percent keys is added
		    // to the input as is.
		    SetupEffectKeyChain("stat_global_click_damage_from_dps_mod",
			    new EffectKeyApplicationGroup(EffectKeyCombineMode.Additive, EffectKeyCombineMode.Additive, null, new[] {
				    "global_click_damage_dps_percent",
			    }));

			//GOLD BITS
		    GoldMultAdd = new EffectKeyApplicationGroup(EffectKeyCombineMode.MultiplicativeAddPools, EffectKeyCombineMode.Multiplicative, null,
			    new[] {
				    "gold_multiplier_add",
				    "gold_multiplier_add_reduce",
		    });
		    // Follows the pooled gold group in gold_mod. Both groups only multiply, so their order
		    // does not change the result.
		    GoldMultMult = new EffectKeyApplicationGroup(EffectKeyCombineMode.Multiplicative, EffectKeyCombineMode.Multiplicative, null,
			    new[] {
				    "gold_multiplier_mult",
				    "gold_multiplier_reduce",
				    "targets_with_tag_gold_multiplier_mult",
				    "attacking_monsters_gold_multiplier_mult",
		    });
		    // Registers both gold groups, which also sets their OutputType to gold_mod.
		    SetupEffectKeyChain("gold_mod", GoldMultAdd, GoldMultMult);
		    
		    
		    //OTHER BITS
		    SetupSimpleEffectKeyChain("crit_chance_mod", EffectKeyCombineMode.Additive, new [] {
			    "critical_click_chance",
			    "critical_click_chance_damage_mult(chance)",
		    });
		    // A single additive group: the summed values are added to the input without percent
		    // conversion.
		    SetupSimpleEffectKeyChain("crit_multiplier_mod", EffectKeyCombineMode.Additive, new [] {
			    "critical_click_damage_multiplier",
			    "critical_click_chance_damage_mult(damage)",
		    });
		    // The output mode matches the inner mode for simple chains, so buff_ultimate keys
		    // multiply the input directly.
		    SetupSimpleEffectKeyChain("ultimate_attack_damage_mod", EffectKeyCombineMode.Multiplicative, new [] {
			    "buff_ultimate",
		    });
		    // Cooldown changes here are summed and added raw to the attack timer input.
		    SetupSimpleEffectKeyChain("attack_timer_mod", EffectKeyCombineMode.Additive, new [] {
			    "reduce_attack_cooldown",
			    "reduce_attack_cooldown_if",
			    "increase_attack_cooldown_if",
			    "reduce_attack_cooldown_if_formation_under_attack",
			    "increase_attack_cooldown",
			    "next_attack_reduce_cooldown",
		    });
		    // attack_speed_mult also appears in ult_attack_speed_mod, so such keys affect both
		    // chains and fire callbacks for both.
		    SetupSimpleEffectKeyChain("base_attack_speed_mod", EffectKeyCombineMode.Multiplicative, new [] {
			    "attack_speed_mult",
			    "base_attack_speed_mult",
			    "base_attack_speed_decrease",
		    });
		    // Shares attack_speed_mult with base_attack_speed_mod and adds its own ultimate-only
		    // keys.
		    SetupSimpleEffectKeyChain("ult_attack_speed_mod", EffectKeyCombineMode.Multiplicative, new [] {
			    "attack_speed_mult",
			    "ult_attack_speed_mult",
			    "ult_attack_speed_decrease",
		    });
		    // Simple multiplicative chain for the upgrade buff keys.
		    SetupSimpleEffectKeyChain("effect_bonuses_mult", EffectKeyCombineMode.Multiplicative, new [] {
			    "buff_upgrade",
			    "buff_upgrades",
			    "buff_upgrade_per_target_crusader",
			    "buff_upgrade_per_attacking_monster",
		    });
		    // Additive counterpart of effect_bonuses_mult, kept as a separate chain name.
		    SetupSimpleEffectKeyChain("effect_bonuses_add", EffectKeyCombineMode.Additive, new []{
			    "buff_upgrade_by_tag_additive",
		    });
		    // Single additive key, added raw to the input.
		    SetupSimpleEffectKeyChain("gold_click_percent", EffectKeyCombineMode.Additive, new [] {
			    "gold_clicks_percent",
		    });
		    
		    // Multiplies before adding, so flat health is not scaled: a base of 100 with ×1.2
		    // gives 120, and adding 30 gives 150.
		    SetupEffectKeyChain("max_health_mod",
				new EffectKeyApplicationGroup(EffectKeyCombineMode.Multiplicative, EffectKeyCombineMode.Multiplicative, null, new[] {
					"health_mult",
					"health_reduce",
					"global_health_reduce",
			    }),
				new EffectKeyApplicationGroup(EffectKeyCombineMode.Additive, EffectKeyCombineMode.Additive, null, new []
				{
					"health_add",
				}));
		    
		    // Priority changes are summed and added to the input.
		    SetupSimpleEffectKeyChain("target_priority_mod", EffectKeyCombineMode.Additive, new [] {
			    "increase_monster_attack_priority",
			    "decrease_monster_attack_priority",
		    });
		    // Both keys multiply the incoming damage in one group.
		    SetupSimpleEffectKeyChain("all_damage_mod", EffectKeyCombineMode.Multiplicative, new [] {
			    "damage_reduction",
			    "damage_increase",
		    });
		    // Separate chain so melee-only reductions can be queried on their own.
		    SetupSimpleEffectKeyChain("melee_damage_mod", EffectKeyCombineMode.Multiplicative, new [] {
			    "damage_reduction_melee",
		    });
		    // Ranged counterpart of melee_damage_mod.
		    SetupSimpleEffectKeyChain("ranged_damage_mod", EffectKeyCombineMode.Multiplicative, new [] {
			    "damage_reduction_ranged",
		    });
		    

		    // Summed and added raw to the input.
		    SetupSimpleEffectKeyChain("damage_to_all_monsters_mod", EffectKeyCombineMode.Additive, new []{
			    "dps_to_all_monsters",
			    "monsters_on_screen_dps_to_all_monsters",
		    });

		    // The first group's summed percentage points are clamped before conversion. For
		    // example, -30 and -40 sum to -70, which is clamped to -50 and gives ×0.5. The second
		    // group scales again as a percent factor, and the last adds ability_cooldown_reduction
		    // raw.
		    SetupEffectKeyChain("ability_cooldown_mod",
				new EffectKeyApplicationGroup(EffectKeyCombineMode.Additive, EffectKeyCombineMode.Multiplicative, LimitCooldownReduction, new[] {
					"cooldown_reduction",
				}),
			    new EffectKeyApplicationGroup(EffectKeyCombineMode.Additive, EffectKeyCombineMode.Multiplicative, null, new[] {
				    "ability_cooldown_reduction_mult",
			    }),
			    new EffectKeyApplicationGroup(EffectKeyCombineMode.Additive, EffectKeyCombineMode.Additive, null, new[] {
				    "ability_cooldown_reduction",
			    }));
		    
		    // Same key as the first group above but without the clamp, so this chain can report
		    // reductions beyond 50 percent.
		    SetupEffectKeyChain("global_ability_cooldown_mod",
				new EffectKeyApplicationGroup(EffectKeyCombineMode.Additive, EffectKeyCombineMode.Multiplicative, null, new[] {
					"cooldown_reduction",
				}));
		    
		    // Both keys sum as percentage points and become one factor, for example 20 and -10
		    // give ×1.1.
		    SetupEffectKeyChain("spawn_speed_mod", new EffectKeyApplicationGroup(EffectKeyCombineMode.Additive, EffectKeyCombineMode.Multiplicative,null,new[] {
			    "increase_monster_spawn_time_mult",
			    "decrease_monster_spawn_time_mult",
		    }));
		    
		    // All three keys multiply the input in one group.
		    SetupEffectKeyChain("idols_multiplier", new EffectKeyApplicationGroup(EffectKeyCombineMode.Multiplicative, EffectKeyCombineMode.Multiplicative,null,new[] {
			    "bonus_favor_earned_from_reset",
			    "idols_earned_bonus_per_100_areas",
			    "bonus_event_favor_earned_from_reset",
		    }));
		    
		    // One multiplicative group over every damage-taken modifier.
		    SetupEffectKeyChain("monster_take_damage_mod", new EffectKeyApplicationGroup(EffectKeyCombineMode.Multiplicative, EffectKeyCombineMode.Multiplicative, null, new[] {
			    "increase_monster_damage",
			    "reduce_monster_damage",
			    "increase_monster_damage_if_has_fa",
			    "monster_with_tag_more_damage",
			    "increase_monster_damage_percent_to_party",
			    "increase_monster_damage_percent_from_party_range",
		    }));
		    // Multiplicative chain for monster outgoing damage.
		    SetupEffectKeyChain("monster_attack_damage_mod", new EffectKeyApplicationGroup(EffectKeyCombineMode.Multiplicative, EffectKeyCombineMode.Multiplicative, null, new[] {
			    "monster_scale_increase(damage_amount)",
			    "monster_damage_increase",
		    }));
		    // Single multiplicative key, kept separate from monster_health_mod.
		    SetupEffectKeyChain("monster_dynamic_health_mod", new EffectKeyApplicationGroup(EffectKeyCombineMode.Multiplicative, EffectKeyCombineMode.Multiplicative, null, new[] {
			    "monster_health_increase_dynamic",
		    }));
		    // Multiplicative chain for monster health.
		    SetupEffectKeyChain("monster_health_mod", new EffectKeyApplicationGroup(EffectKeyCombineMode.Multiplicative, EffectKeyCombineMode.Multiplicative, null, new[] {
			    "monster_health_increase",
			    "monster_health_reduce",
		    }));
		    // Multiplicative chain for monster movement speed.
		    SetupEffectKeyChain("monster_speed_mod", new EffectKeyApplicationGroup(EffectKeyCombineMode.Multiplicative, EffectKeyCombineMode.Multiplicative, null, new[] {
			    "monster_speed_increase",
			    "monster_speed_reduce",
		    }));
		    // Simple multiplicative chain for monster attack speed.
		    SetupSimpleEffectKeyChain("monster_attack_speed_mod", EffectKeyCombineMode.Multiplicative, new[] {
			    "monster_attack_speed_increase",
			    "monster_attack_speed_reduce",
		    });
		    // Summed and added raw to the input.
		    SetupEffectKeyChain("monster_explodes_chance_mod", new EffectKeyApplicationGroup(EffectKeyCombineMode.Additive, EffectKeyCombineMode.Additive, null, new[] {
			    "monster_explodes_chance_increase_per_enemy",
		    }));
		    // Summed and added raw to the input.
		    SetupEffectKeyChain("monster_explodes_damage_mod", new EffectKeyApplicationGroup(EffectKeyCombineMode.Additive, EffectKeyCombineMode.Additive, null, new[] {
			    "monster_explodes_damage_increase",
		    }));

		    // Simple multiplicative chain for effect durations.
		    SetupSimpleEffectKeyChain("effect_duration_mod", EffectKeyCombineMode.Multiplicative, new[] {
			    "buff_upgrade_effect_times",
			    "increase_upgrade_effect_duration",
		    });

		    // NotUsed chains exist for grouping. Listing and membership work through
		    // GetEffectsForOutput, EffectInChain and the callbacks, but asking for a value logs an
		    // error and yields 0.
		    SetupSimpleEffectKeyChain("additional_monster_hit_effects", EffectKeyCombineMode.NotUsed, new[] {
			    "add_upgrade_monster_hit_effects",
		    });

		    // Grouping-only chain, like additional_monster_hit_effects.
		    SetupSimpleEffectKeyChain("upgrade_targets_mod", EffectKeyCombineMode.NotUsed, new []{
			    "add_target_to_upgrade",
			    "add_target_to_upgrades",
		    });
		    
			// Grouping-only chain, like additional_monster_hit_effects.
			SetupSimpleEffectKeyChain("add_aoe_targets_mod", EffectKeyCombineMode.NotUsed, new []{
				"add_attack_aoe_targets",
				"add_attack_aoe_targets_every",
			});
		    
	    }

	    /// <summary>
	    /// Cap the reduction at some global rate
	    /// Called after the Additive Equal Pool for the Cooldown Mod
	    /// </summary>
	    private static double LimitCooldownReduction(ActiveCampaignData activeCampaign, double input) {
		    // Works in percentage points: with MaxAbilityCooldownReduction at 0.5 the floor is
		    // -50, so -70 becomes -50 and -20 stays -20.
		    return Math.Max(input, -MaxAbilityCooldownReduction * 100d);
	    }

	    /// <summary>
	    /// Read as a fraction. LimitCooldownReduction scales it to percentage points, and
	    /// SurplusCooldown compares it with the fractional gain directly.
	    /// </summary>
	    public static readonly double MaxAbilityCooldownReduction = .5;

	    /// <summary>
	    /// For each group, sets OutputType, records any non-default amount tag with EffectKeyDef,
	    /// and appends the chain name to each key's callback list. It then stores a copy of the
	    /// groups array under the chain name.
	    /// </summary>
	    private static void SetupEffectKeyChain(string outputType, params EffectKeyApplicationGroup[] groups) {
		    foreach (var group in groups) {
			    group.OutputType = outputType;
			    foreach (var pair in group.EffectKeysWithAmountTags) {
				    if (pair.Second != "amount") {
					    EffectKeyDef.AddEffectUsesAmountKey(pair.First, pair.Second);
				    }
					GetCallbacksByKey(pair.First).Add(outputType);
			    }
			    
		    }
		    groupsByOutputType[outputType] = new List<EffectKeyApplicationGroup>(groups);
	    }

	    /// <summary>
	    /// Wraps the keys in one group with no custom processing. A MultiplicativeAddPools inner
	    /// mode gets a Multiplicative outer mode; other modes are used for both.
	    /// </summary>
	    private static void SetupSimpleEffectKeyChain(string outputType, EffectKeyCombineMode combineMode, params string[] effectKeys) {
		    //Multiplicative add pools is a special case!
		    EffectKeyCombineMode reserveMode = combineMode;
		    if (combineMode == EffectKeyCombineMode.MultiplicativeAddPools) {
			    reserveMode = EffectKeyCombineMode.Multiplicative;
		    }
		    SetupEffectKeyChain(outputType, new EffectKeyApplicationGroup(combineMode, reserveMode, null, effectKeys));
	    }

	    /// <summary>
	    /// Compares against the key half of each pair, and returns false for unknown chains.
	    /// </summary>
	    public static bool EffectInChain(string effectKey, string chain) {
			if (groupsByOutputType.ContainsKey(chain)) {
				foreach (var group in groupsByOutputType[chain]) {
				    foreach (var pair in group.EffectKeysWithAmountTags) {
					    if (effectKey == pair.First) return true;
				    }
			    }
			}
		    return false;
	    }
	    
	    #region AmountFunctions for the AmountKeys

	    //target_hero_dps
	    private static double TargetHeroDPS(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaign) {
		    // Reads amount as a percent of the hero's DPS: 20 with 5000 DPS gives 1000. A missing
		    // id or an unknown hero gives 0.
		    if (effectKey.Data.ContainsKey("id")) {
			    var heroID = SafeRead.Int(effectKey.Data, "id");
			    var hero = activeCampaign.HeroHandler.GetHeroByID(heroID);

			    if (hero != null) {
				    return (amount / 100) * hero.DPS;
			    }
		    }
		    return 0.0d;
	    }

	    /// <summary>
	    /// transfer is a percent converted to a fraction. Dividing by (1 − transfer) recovers the
	    /// DPS from before the transfer. For example, with transfer 25 and hero DPS 750, the
	    /// recovered DPS is 1000. With amount 10 and BonusMult 1, bonusMult is 1.1, so the result
	    /// is 1.1 × 1000 × 0.25 = 275.
	    /// </summary>
	    private static double TargetHeroDPSTransfered(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaign) {
		    if (effectKey.Data.ContainsKey("id")) {
			    var heroID = SafeRead.Int(effectKey.Data, "id");
			    var hero = activeCampaign.HeroHandler.GetHeroByID(heroID);

			    var bonusMult = (amount * effectKey.BonusMult / 100.0) + 1.0;
			    var transfer = SafeRead.Double(effectKey.Data, "transfer") / 100.0;
			    if (hero != null) {
				    var actualDps = (hero.DPS / (1.0 - transfer));
				    return bonusMult * actualDps * transfer;
			    }

		    }
		    return 0.0d;
	    }

	    /// <summary>
	    /// Feeds amount as the input of a multiplicative query on the owner hero's own collection.
	    /// That query is started while the caller's query may still be active, which the nesting
	    /// counter allows. Without an owner, amount is returned unchanged.
	    /// </summary>
	    private static double WithEiralonBuff(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner collection, double amount,
		    ActiveCampaignData activeCampaign) {
		    if (effectKey.ParentEffect.Owner != null) {
			    return effectKey.ParentEffect.Owner.EffectKeys.GetEffectKeyValue(
				    "buff_eiralon_blood_magic_health_and_dps", null, amount, EffectKeyCombineMode.Multiplicative, query);
		    }

		    return amount;
	    }

	    /// <summary>
	    /// Raises amount to the number of level steps reached. With gte_levels 100 and step_levels
	    /// 25, level 160 gives floor(60/25) + 1 = 3, so the result is amount³. Level 90 gives
	    /// floor(-0.4) + 1 = 0, so the result is 1. Missing data or a target that is not a hero
	    /// also gives 1, the neutral factor.
	    /// </summary>
	    private static double StepLevels(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner collection,
		    double amount, ActiveCampaignData activeCampaign) {
		    if (!effectKey.Data.ContainsKey("gte_levels") || !effectKey.Data.ContainsKey("step_levels")) return 1;
		    var hero = effectKey.Target.GetThisAs<Hero>();
		    if (hero == null) return 1;

		    int gte_levels = SafeRead.Int(effectKey.Data, "gte_levels");
		    int step_levels = SafeRead.Int(effectKey.Data, "step_levels");

		    int slot = Math.Max(0, (int) Math.Floor((float) (hero.Level - gte_levels) / (float) step_levels) + 1);
		    return Math.Pow(amount, slot);
	    }

	    //monsters_on_screen: return the amount of monsters on the screen, useful for bosses
	    private static double MonstersOnScreen(EffectKey effectKey, EffectKeyQueryParams query,
		    IEffectOwner collection, double amount, ActiveCampaignData activeCampaign) {
		    // Without a controller there is nothing to count, so amount is returned unscaled.
		    if (query.Controller != null) {
			    return amount * query.Controller.Area.NumMonstersOnScreen;
		    }

		    return amount;
	    }
	    
	    /// <summary>
	    /// Scales by monsters on screen, then caps. The cap may itself be scaled by the parent
	    /// effect's buff_formation_ability_cap bonus. For example, 5 × 8 monsters = 40 with a max
	    /// of 30 gives 30.
	    /// </summary>
	    private static double MonstersOnScreenMax(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaign) {
		    if (query.Controller != null) {
			    amount *= query.Controller.Area.NumMonstersOnScreen;
		    }

		    if (effectKey.Data.ContainsKey("max")) {
			    double max = SafeRead.Double(effectKey.Data, "max");
			    if (effectKey.ParentEffect.EffectBonuses != null) {
				    max = effectKey.ParentEffect.EffectBonuses.GetEffectKeyValue("buff_formation_ability_cap",
						    null, max, EffectKeyCombineMode.Multiplicative, query);
			    }
			    amount = Math.Min(amount, max);
		    }
		    
		    return amount;
	    }
	    
	    /// <summary>
	    /// Counts heroes in other slots, excluding escorts, whose leaf collection holds a
	    /// draw_power_from key owned by this hero. The break stops each slot from counting more
	    /// than once. For example, 3 such heroes with amount 10 give 30.
	    /// </summary>
	    private static double DrawPowerTo(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData) {
		    var sum = 0;
		    var self = effectKey.ParentEffect.Owner;
		    if (query.Controller != null && self != null) {
			    for (int x = 0; x < query.Controller.Formation.Slots.Count; x++) {
				    var slot = query.Controller.Formation.Slots[x];
				    if (slot.HasHero && slot.GetHero() != self && !slot.GetHero().IsEscort) {
					    var effectKeys = slot.GetEffectCollectionLeaf();
					    foreach (var key in effectKeys.GetEffectsByKey("draw_power_from", ParentMode.IncludeParents)) {
						    if (key.ParentEffect.Owner == self) {
							    sum++;
							    break;
						    }
					    }
				    }
			    }
		    }

		    return amount * sum;
	    }

	    /// <summary>
	    /// For example, a global cooldown mod of 0.35 gives a gain of 0.65, which is 15 points past
	    /// 0.5, so the result is amount × 15. A mod of 0.6 gives a gain of 0.4 and a result of 0.
	    /// </summary>
	    private static double SurplusCooldown(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData) {
		    // Calculate how many percentage points there are in excess of -50%
		    // This is a special case for the way that this cooldown reduction is calculated!
		    // It is not the standard, generic use case!
		    // Do not use this as a way to calculate cooldown reduction in general
		    
		    double currentCooldownMod = activeCampaignData.CalculateGlobalAbilityCooldownMod();
		    double abilityCooldownGain = 1d - currentCooldownMod;
		    double excessCooldown = Math.Max(0d, abilityCooldownGain - MaxAbilityCooldownReduction) * 100d;

		    return amount * excessCooldown;
	    }

	    /// <summary>
	    /// Needs targets, tag and a controller, and returns 0 if any is missing.
	    /// </summary>
	    private static double PerTaggedCrusader(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData) {
		    if (effectKey.Data.ContainsKey("targets")) {
			    string target = SafeRead.GetString(effectKey.Data, "targets");
			    if (effectKey.Data.ContainsKey("tag")) {
				    if (query.Controller != null) {
					    string tag = SafeRead.GetString(effectKey.Data, "tag");
					    return PerTargetTaggedCrusader(target, tag, effectKey, query, collection, amount, activeCampaignData);
				    }
			    }
		    }

		    return 0d;
	    }

	    /// <summary>
	    /// Same count as PerTaggedCrusader but always over the all target set, so only tag and a
	    /// controller are needed.
	    /// </summary>
	    private static double PerAnyTaggedCrusader(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData) {
			if (effectKey.Data.ContainsKey("tag")) {
				if (query.Controller != null) {
					string tag = SafeRead.GetString(effectKey.Data, "tag");
					const string target = "all";
					return PerTargetTaggedCrusader(target, tag, effectKey, query, collection, amount, activeCampaignData);
				}
			}
		    return 0d;
	    }

	    /// <summary>
	    /// Reads the singular target key. A null tag makes every non-escort hero in the target
	    /// slots count.
	    /// </summary>
	    private static double PerTargetCrusader(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner collection,
		    double amount, ActiveCampaignData activeCampaignData) {
		    if (effectKey.Data.ContainsKey("target")) {
			    if (query.Controller != null) {
				    string target = SafeRead.GetString(effectKey.Data, "target");
				    const string tag = null;
				    return PerTargetTaggedCrusader(target, tag, effectKey, query, collection, amount, activeCampaignData);
			    }
		    }

		    return 0d;
	    }

	    /// <summary>
	    /// Counts non-escort heroes in the target slots that match the tag expression, skipping
	    /// heroes with the owner's def ID when ExcludeSelfTags is set. For example, amount 10 with
	    /// 3 matches gives 30, and a limit of 2 would give 20. An owner slot rejected by
	    /// BaseSlotIsOK gives 0.
	    /// </summary>
	    private static double PerTargetTaggedCrusader(string targets, string tag, EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData, int? limit = default(int?)) {
		    if (query.Controller != null) {
			    FormationSlot ownerSlot = effectKey.ParentEffect.GetOwnerFormationSlot();
			    
			    if (FormationDef.BaseSlotIsOK(ownerSlot, targets)) {
				    int x = 0;
				    foreach (var slotDef in query.Controller.Formation.Def.ProcessTargetsFromKey(query.Controller.Formation, targets, ownerSlot)) {
					    var slot = query.Controller.Formation.GetSlotFromDef(slotDef);
					    if (slot.HasHero && !slot.GetHero().IsEscort) {
						    if (tag == null || slot.GetHero().Def.ParseTagExpression(tag, false)) {
							    bool includeThis = true;
							    if (effectKey.ParentEffectKeyHandler.Def.ExcludeSelfTags) {
								    var parentHero = effectKey.ParentEffect.Owner;
								    if (parentHero != null && slot.GetHero().Def.ID == parentHero.Def.ID) {
									    includeThis = false;
								    }
							    }
							    if (includeThis) {
								    x++;
							    }
						    }
					    }
				    }

				    if (limit != null) {
					    return amount * Math.Min(limit.Value, x);
				    }

				    return amount * x;
			    }
		    }

		    return 0d;
	    }

	    /// <summary>
	    /// Adds the tagged count times additional_amount on top of amount. For example, 100 + 5 × 4
	    /// matches = 120. Without additional_amount, amount is returned unchanged.
	    /// </summary>
	    private static double AdditionalPerAnyTaggedCrusader(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData) {
		    if (effectKey.Data.ContainsKey("additional_amount")) {
			    double additionalAmount = SafeRead.Double(effectKey.Data, "additional_amount");
			    amount = amount + PerAnyTaggedCrusader(effectKey, query, collection, additionalAmount, activeCampaignData);
		    }

		    return amount;
	    }

	    /// <summary>
	    /// Subtracts reduction once per target slot whose hero has the tag, here through HasTag and
	    /// without the escort check, and never goes below 0. For example, 50 − 10 × 3 = 20, while 6
	    /// matches would give 0.
	    /// </summary>
	    private static double ReducePerTaggedCrusader(EffectKey effectKey, EffectKeyQueryParams query,
		    IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData) {
		    var ownerSlot = effectKey.ParentEffect.GetOwnerFormationSlot();
		    
		    if (effectKey.Data.ContainsKey("targets") && effectKey.Data.ContainsKey("tag") &&
		        effectKey.Data.ContainsKey("reduction") && query.Controller != null &&
		        FormationDef.BaseSlotIsOK(ownerSlot, SafeRead.GetString(effectKey.Data,"targets"))) {
			    double reduction = SafeRead.Double(effectKey.Data, "reduction");
			    string target = SafeRead.GetString(effectKey.Data, "targets");
			    string tag = SafeRead.GetString(effectKey.Data, "tag");

		    int x = 0;
				foreach (var slotDef in query.Controller.Formation.Def.ProcessTargetsFromKey(query.Controller.Formation, target, ownerSlot)) {
				    var slot = query.Controller.Formation.GetSlotFromDef(slotDef);
				    if (slot.HasHero && slot.GetHero().Def.HasTag(tag)) {
					    x++;
				    }
			    }

			    return Math.Max(0, amount - (reduction * x));
		    }

		    return 0d;
	    }

	    /// <summary>
	    /// Walks the same target slots twice: once counting increase_tag matches and once counting
	    /// decrease_tag matches. For example, amount 20 with 3 increases and reduction 15 with 2
	    /// decreases gives 60 − 30 = 30, floored at 0.
	    /// </summary>
	    private static double IncreaseDecreasePerTaggedCrusader(EffectKey effectKey, EffectKeyQueryParams query,
		    IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData) {
		    var ownerSlot = effectKey.ParentEffect.GetOwnerFormationSlot();
		    
		    if (effectKey.Data.ContainsKey("targets") && effectKey.Data.ContainsKey("increase_tag") &&
		        effectKey.Data.ContainsKey("decrease_amount") && effectKey.Data.ContainsKey("decrease_tag") && 
		        query.Controller != null && FormationDef.BaseSlotIsOK(ownerSlot, SafeRead.GetString(effectKey.Data, "targets"))) {
			    double reduction = SafeRead.Double(effectKey.Data, "decrease_amount");
			    string target = SafeRead.GetString(effectKey.Data, "targets");
			    string tag = SafeRead.GetString(effectKey.Data, "increase_tag");
			    string decreaseTag = SafeRead.GetString(effectKey.Data, "decrease_tag");

			    int x = 0;
			    foreach (var slotDef in query.Controller.Formation.Def.ProcessTargetsFromKey(query.Controller.Formation, target, ownerSlot)) {
				    var slot = query.Controller.Formation.GetSlotFromDef(slotDef);
				    if (slot.HasHero && slot.GetHero().Def.ParseTagExpression(tag, false)) {
					    x++;
				    }
			    }

			    int y = 0;
			    foreach (var slotDef in query.Controller.Formation.Def.ProcessTargetsFromKey(query.Controller.Formation, target, ownerSlot)) {
				    var slot = query.Controller.Formation.GetSlotFromDef(slotDef);
				    if (slot.HasHero && slot.GetHero().Def.ParseTagExpression(decreaseTag, false)) {
					    y++;
				    }
			    }

			    return Math.Max(0, (amount * x) - (reduction * y));
		    }

		    return 0d;
	    }

	    /// <summary>
	    /// Keys owned by an upgrade skip the id lookup and use the key's target slot instead.
	    /// Either way the result scales with that slot's attacker count, and it is 0 when no slot
	    /// is found.
	    /// </summary>
	    private static double AttackingMonsters(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData) {
		    FormationSlot slot = null;
			if (effectKey.Data.ContainsKey("id") && effectKey.ParentEffectKeyHandler.Def.Owner != EffectKeyDef.EffectKeyOwner.Upgrade) {
				var heroID = SafeRead.Int(effectKey.Data, "id");
			    var hero = activeCampaignData.HeroHandler.GetHeroByID(heroID);
			    if (hero != null) {
				    slot = hero.GetThisAs<FormationSlot>();
			    }
			} else if (effectKey.Target.IsThis<FormationSlot>()) {
				slot = effectKey.Target.GetThisAs<FormationSlot>();
		    }

		    if (slot != null) {
			    return amount * slot.NumAttackers;
		    }

		    return 0d;
	    }

	    /// <summary>
	    /// Sums attackers over every slot in the hero's formation column. For example, columns
	    /// holding 2, 0 and 1 attackers give amount × 3.
	    /// </summary>
	    private static double AttackingMonstersColumn(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData) {
			if (effectKey.Data.ContainsKey("id")) {
				var heroID = SafeRead.Int(effectKey.Data, "id");
			    var hero = activeCampaignData.HeroHandler.GetHeroByID(heroID);
				if (hero != null && hero.IsThis<FormationSlot>()) {
					int x = 0;
					
					FormationSlot slot = hero.GetThisAs<FormationSlot>();
					var formationColumn = slot.ParentFormation.Def.Columns[slot.SlotDef.Column];
					foreach (var colSlotDef in formationColumn) {
						x += slot.ParentFormation.GetSlotFromDef(colSlotDef).NumAttackers;
					}
					
					return amount * x;
				}
		    }
		    return 0.0d;
	    }

	    /// <summary>
	    /// Multiplies by CritChance × 100. For example, a CritChance of 0.05 and amount 2 give 10.
	    /// </summary>
	    private static double CritChance(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData) {
		    return amount * activeCampaignData.CritChance * 100;
	    }

	    /// <summary>
	    /// Counts only when exactly six equip slots are full. Any other count, or an owner that is
	    /// not a hero, gives 0.
	    /// </summary>
	    private static double FullEquipment(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData) {
		    var hero = collection.GetThisAs<Hero>();
		    if (hero != null && hero.CountEquipSlotsFull() == 6) {
			    return amount;
		    }

		    return 0d;
	    }

	    /// <summary>
	    /// The cap defaults to 99, can be replaced by limit, and can then be scaled by the parent
	    /// effect's buff_formation_ability_cap bonus. For example, amount 2 × 60 kills = 120 is
	    /// capped at 99.
	    /// </summary>
	    private static double AreaOrBossMonstersKilled(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner owner, double amount,
		    ActiveCampaignData activeCampaignData) {
		    if (query.Controller == null) {
			    return 0d;
		    }

		    var limit = 99d;

		    if (effectKey.Data.ContainsKey("limit")) {
			    limit = SafeRead.Double(effectKey.Data, "limit");
		    }

		    if (effectKey.ParentEffect.EffectBonuses != null) {
			    limit = effectKey.ParentEffect.EffectBonuses.GetEffectKeyValue("buff_formation_ability_cap",
					    null, limit, EffectKeyCombineMode.Multiplicative, query);
		    }

		    return Math.Min(limit, amount * query.Controller.Area.MonstersKilledThisAreaOrBoss);
	    }

	    /// <summary>
	    /// Same capping as AreaOrBossMonstersKilled, but counts kills in the current area only.
	    /// </summary>
	    private static double MonstersKilled(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner owner, double amount,
		    ActiveCampaignData activeCampaignData) {
		    if (query.Controller == null) {
			    return 0d;
		    }

		    var limit = 99d;

		    if (effectKey.Data.ContainsKey("limit")) {
			    limit = SafeRead.Double(effectKey.Data, "limit");
		    }

		    if (effectKey.ParentEffect.EffectBonuses != null) {
			    limit = effectKey.ParentEffect.EffectBonuses.GetEffectKeyValue("buff_formation_ability_cap",
					    null, limit, EffectKeyCombineMode.Multiplicative, query);
		    }

		    return Math.Min(limit, amount * query.Controller.Area.MonstersKilledThisArea);
	    }

	    /// <summary>
	    /// Measures from the slot named by slot, or from the owner's slot when there is none. A
	    /// target slot missing from the distance table returns amount unscaled, and a target that
	    /// is not a slot, or a missing controller, gives 0.
	    /// </summary>
	    private static double DistanceFromCenter(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner owner, double amount,
		    ActiveCampaignData activeCampaignData) {
		    if (query.Controller != null && effectKey.Target.IsThis<FormationSlot>()) {
			    Formation formation = query.Controller.Formation;
			    FormationDef formationDef = formation.Def;
			    FormationSlotDef limitSlotDef = null;
			    if (effectKey.Data.ContainsKey("slot")) {
				    limitSlotDef = formationDef.SlotByID(SafeRead.Int(effectKey.Data, "slot"));
			    } else {
				    var slot = effectKey.ParentEffect.GetOwnerFormationSlot();
				    if (slot != null) limitSlotDef = slot.SlotDef;
			    }
			    Dictionary<FormationSlotDef, int> distances = formationDef.GetSlotDistances(limitSlotDef);
			    FormationSlotDef target = effectKey.Target.GetThisAs<FormationSlot>().SlotDef;
			    if (distances.ContainsKey(target)) {
				    return amount * distances[target];
			    } else {
				    return amount;
			    }
		    }

		    return 0.0d;
	    }

	    /// <summary>
	    /// Counts loot whose rarity is at or above Epic by comparing the enum values as ints.
	    /// </summary>
	    private static double NumEpics(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner collection, double amount,
		    ActiveCampaignData activeCampaignData) {
		    var hero = collection.GetThisAs<Hero>();
		    if (hero != null) {
			    int epicCount = 0;
			    for (int x = 0; x < hero.Loot.Count; x++) {
				    LootDef loot = hero.Loot[x];
				    if ((int) loot.RarityValue >= (int) Rarity.Epic) epicCount++;
			    }

			    return amount * epicCount;
		    }

		    return 0.0d;
	    }

	    /// <summary>
	    /// Counts epics on the other heroes sharing this hero's seat; the hero's own loot is
	    /// excluded by def ID.
	    /// </summary>
	    private static double NumSeatEpics(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner collection, double amount,
		    ActiveCampaignData activeCampaignData) {
		    var hero = collection.GetThisAs<Hero>();
		    if (hero != null) {
			    int epicCount = 0;
			    var seat = activeCampaignData.HeroHandler.GetHeroesBySeatID(hero.Def.SeatID);
			    for (int i = 0; i < seat.Count; i++) {
				    if (seat[i].Def.ID != hero.Def.ID) {
					    for (int x = 0; x < seat[i].Loot.Count; x++) {
						    LootDef loot = seat[i].Loot[x];
						    if ((int) loot.RarityValue >= (int) Rarity.Epic) epicCount++;
					    }
				    }
			    }
			    return amount * epicCount;
		    }
		    return 0.0d;
	    }

	    /// <summary>
	    /// Not floored: highest area 251 with amount 10 gives 10 × 250 / 100 = 25, and area 1 gives
	    /// 0.
	    /// </summary>
	    private static double Per100Areas(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData) {
		    return amount * (activeCampaignData.HighestAvailableAreaLevel - 1) / 100.0d;
	    }

	    private static double PerXPPoint(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData) {
		    if (effectKey.ParentEffect.Owner != null) {
			    return amount * (effectKey.ParentEffect.Owner.EXPPoints);
		    }
		    return 0;
	    }

	    /// <summary>
	    /// Uses the death count of an existing active revive handler on the key, or 0 when there is
	    /// none.
	    /// </summary>
	    private static double PerHeroDeath(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData) {
		    var collector = effectKey.GetExistingActiveEffectKeyHandler<ReviveWithReductionHandler>();
		    return amount * (collector == null ? 0 : collector.NumDeaths);
	    }
	    
	    /// <summary>
	    /// Counts whole intervals since the last click or the start of the area. For example, 7.5
	    /// seconds with interval 2 gives 3. Without a controller the multiplier stays 0, and the
	    /// max cap still applies.
	    /// </summary>
	    private static double PerClickOrChangeAreaSeconds(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData) {
			var interval = 1.0d;
			var multiplier = 0;
			if (query.Controller != null) {
				if (effectKey.Data.ContainsKey("interval")) {
					interval = SafeRead.Double(effectKey.Data, "interval");
				}
				multiplier = (int) Math.Floor(query.Controller.Area.TimeSinceLastClickOrAreaStart / interval);
			}

			if (effectKey.Data.ContainsKey("max")) {
				return Math.Min(SafeRead.Double(effectKey.Data, "max"), amount * multiplier);
			}
			return amount * multiplier;
	    }

	    /// <summary>
	    /// Only a monster owner whose def tags contain the tag string gets amount. Everything else
	    /// gets 0.
	    /// </summary>
	    private static double IfMonsterHasTag(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner owner,
		    double amount, ActiveCampaignData activeCampaignData) {
		    var monster = owner.GetThisAs<Monster>();
		    if (monster != null && effectKey.Data.ContainsKey("tag") &&
		        monster.MonsterDef.Tags.Contains(SafeRead.GetString(effectKey.Data, "tag"))) {
			    return amount;
		    }

		    return 0d;
	    }

	    /// <summary>
	    /// Subtracts reduce for each hero-type target in turn, flooring at 0 at every step. For
	    /// example, 100 with reduce 30 and 4 heroes goes 70, 40, 10, 0. A missing or benched owner
	    /// passes a null slot to BaseSlotIsOK.
	    /// </summary>
	    private static double MinusTargets(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData) {
		    FormationSlot slot = null;
			if (effectKey.ParentEffect.Owner != null && !effectKey.ParentEffect.Owner.Benched) {
			    slot = effectKey.ParentEffect.Owner.Slot;
		    }

		    if (effectKey.Data.ContainsKey("targets")) {
			    string targetKey = SafeRead.GetString(effectKey.Data, "targets");
			    if (FormationDef.BaseSlotIsOK(slot, targetKey) && query.Controller != null && effectKey.Data.ContainsKey("reduce")) {
				    double reduce = SafeRead.Double(effectKey.Data, "reduce");
				    var formation = query.Controller.Formation;
				    foreach (var slotDef in formation.Def.ProcessTargetsFromKey(formation, targetKey, slot)) {
						var targetSlot = formation.Slots[slotDef.SlotID];
						if (targetSlot.HasHero && targetSlot.GetHero().Type == Hero.HeroType.Hero) {
							amount = Math.Max(0, amount - reduce);
						}
				    }
					return amount;
			    }
		    }
		    return 0.0d;
	    }

	    /// <summary>
	    /// Adds the active upgrade effect's general bonus, scaled by bonus_mult (default 1).
	    /// Without an id or an active upgrade, amount is returned unchanged.
	    /// </summary>
	    private static double PlusUpgradeBonus(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaign) {
		    if (effectKey.Data.ContainsKey("id")) {
			    int upgradeID = SafeRead.Int(effectKey.Data, "id");
			    var upgradeEffect = activeCampaign.UserData.HeroHandler.GetActiveUpgradeEffect(upgradeID);
			    if (upgradeEffect != null) {
				    double multiplier = 1.0;
				    if (effectKey.Data.ContainsKey("bonus_mult")) {
					    multiplier = SafeRead.Double(effectKey.Data, "bonus_mult");
				    }
				    amount += upgradeEffect.GetGeneralBonusAmount() * multiplier;
			    }
		    }

		    return amount;
	    }

	    private static double BuffedFromUpgrade(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner owner,
		    double amount, ActiveCampaignData activeCampaignData) {
		    if (!effectKey.Data.ContainsKey("targets")) return 1;
		    if (!effectKey.Data.ContainsKey("id")) return 1;

		    var target = SafeRead.GetString(effectKey.Data, "targets");
		    var upgradeID = SafeRead.Int(effectKey.Data, "id");
		    var upgradeDef = CrusadersGameDataSet.Instance.GetUpgradeDefByID(upgradeID);

		    FormationSlot slot = effectKey.Target.GetThisAs<FormationSlot>();
		    if (FormationDef.BaseSlotIsOK(slot, target)) {
			    int x = 0;
			    Formation formation = slot.ParentFormation;
			    FormationDef def = formation.Def;
			    foreach (FormationSlotDef slotDef in def.ProcessTargetsFromKey(formation, target, slot)) {
				    var testSlot = formation.GetSlotFromDef(slotDef);
				    if (testSlot.HasHero && testSlot.GetHero().IncomingUpgrades.HasSource(upgradeDef)) {
					    x++;
				    }
			    }

			    return amount * x;
		    }

		    return 1;
	    }

	    /// <summary>
	    /// Compares the hero's current attack cooldown with the check value, and returns 0 when the
	    /// target is not a hero or has no base attack.
	    /// </summary>
	    private static double IfAttackCooldown(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner owner,
		    double amount, ActiveCampaignData activeCampaignData) {
		    var hero = effectKey.Target.GetThisAs<Hero>();
		    if (hero != null && hero.BaseAttack != null && CheckAttackCooldown(effectKey, hero.BaseAttack, false)) {
			    return amount;
		    }

		    return 0d;
	    }

	    /// <summary>
	    /// Falls back to the owner when the target is not a hero, and compares against the base
	    /// cooldown instead of the current one.
	    /// </summary>
	    private static double IfAttackBaseCooldown(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner owner,
		    double amount, ActiveCampaignData activeCampaignData) {
		    var hero = effectKey.Target.GetThisAs<Hero>();
		    if (hero == null) {
			    hero = owner.GetThisAs<Hero>();
		    }

		    if (hero != null && hero.BaseAttack != null && CheckAttackCooldown(effectKey, hero.BaseAttack, true)) {
			    return amount;
		    }

		    return 0f;
	    }

	    /// <summary>
	    /// Needs both comparison and check. Any operator other than &gt;, &gt;=, &lt;, &lt;=, = or
	    /// == gives false, and equality is an exact double comparison.
	    /// </summary>
	    private static bool CheckAttackCooldown(EffectKey effectKey, AttackDef attackDef, bool baseCooldown) {
		    if (effectKey.Data.ContainsKey("comparison") && effectKey.Data.ContainsKey("check")) {
			    double duration = attackDef.CooldownTime;
			    if (baseCooldown) duration = attackDef.BaseCooldownTime;
			    double check = SafeRead.Double(effectKey.Data, "check");
			    switch (SafeRead.GetString(effectKey.Data, "comparison")) {
				    case ">":
					    if (duration > check) return true;
					    break;
				    case ">=":
					    if (duration >= check) return true;
					    break;
				    case "<":
					    if (duration < check) return true;
					    break;
				    case "<=":
					    if (duration <= check) return true;
					    break;
				    case "=":
				    case "==":
					    if (duration == check) return true;
					    break;
			    }
		    }

		    return false;
	    }

	    /// <summary>
	    /// Keys without optional_currency always pass. Otherwise amount is returned only when the
	    /// current objective's campaign uses that reset currency, and a missing objective or
	    /// campaign gives 0.
	    /// </summary>
	    private static double IfCorrectResetCurrency(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner owner,
		    double amount, ActiveCampaignData activeCampaignData) {
		    if (!effectKey.Data.ContainsKey("optional_currency")) {
			    return amount;
		    }

		    if (activeCampaignData.CurrentObjective == null) {
			    return 0;
		    }

		    if (activeCampaignData.CurrentObjective.CampaignDef == null) {
			    return 0;
		    }

		    return activeCampaignData.CurrentObjective.CampaignDef.ResetCurrencyID ==
		           SafeRead.Int(effectKey.Data, "optional_currency")
			    ? amount
			    : 0;
	    }

		/// <summary>
		/// Reduces by reduce for each full every_years past start_years, floored at min. For
		/// example, amount 50, start 30, every 10, reduce 5 and age 55 give 50 − 2 × 5 = 40.
		/// Missing data or a target that is not a hero gives 0.
		/// </summary>
		private static double DecreaseByAge(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner owner, 
			double amount, ActiveCampaignData activeCampaignData) {
			var hero = effectKey.Target.GetThisAs<Hero>();
		    if (hero != null && effectKey.Data.ContainsKey("reduce") && effectKey.Data.ContainsKey("start_years")
			    && effectKey.Data.ContainsKey("every_years") && effectKey.Data.ContainsKey("min")) {
				var reduce = SafeRead.Double(effectKey.Data, "reduce");
				var interval = SafeRead.Double(effectKey.Data, "every_years");
			    var start = SafeRead.Double(effectKey.Data, "start_years");
			    var min = SafeRead.Double(effectKey.Data, "min");
				return Math.Max(min, amount - Math.Floor(Math.Max(0.0d, hero.Def.CharacterDetails.Age - start) / interval) * reduce);
			}

		    return 0d;
	    }

	    /// <summary>
	    /// Passes amount only when the current objective has a positive event ID.
	    /// </summary>
	    private static double IfEventCampaign(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner owner, 
		    double amount, ActiveCampaignData activeCampaignData) {
		    if (activeCampaignData.CurrentObjective != null) {
			    if (activeCampaignData.CurrentObjective.EventID != null) {
				    if (activeCampaignData.CurrentObjective.EventID.Value > 0) {
					    return amount;
				    }
			    }
		    }
		    return 0.0d;
	    }
	    
	    /// <summary>
	    /// The mode comes from which name the handler's def used for its amount function.
	    /// </summary>
	    private static double DistanceFromParty(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner owner, double amount,
		    ActiveCampaignData activeCampaignData) {
		    var monster = owner.GetThisAs<Monster>();
		    if (monster != null && query.Controller != null) {
			    var mode = PartyDistanceMode.DistanceToParty;

			    if (effectKey.ParentEffectKeyHandler.Def.AmountFuncName == "percent_from_party") {
				    mode = PartyDistanceMode.DistanceFromParty;
			    }
			    return DistanceFromPartyValue(monster, query.Controller, mode, amount, effectKey.Data);
		    }

		    return 0d;
	    }

	    public enum PartyDistanceMode {
		    DistanceToParty,
		    DistanceFromParty,
	    }
	    
		/// <summary>
		/// In to-party mode the value rises from 0 to amount, and in from-party mode it falls from
		/// amount to 0. percent_to_party gives a single step at that distance. start_percent and
		/// end_percent give a linear ramp: start 20, end 60, amount 10 and distance 0.4 give 5 in
		/// to-party mode. Details with neither form give 0.
		/// </summary>
		public static double DistanceFromPartyValue(Monster monster, CrusadersGameController controller, PartyDistanceMode mode, double amount, Dictionary<string, object> details) {
			
		    double minValue = 0;
		    double maxValue = 0;
		    if (mode == PartyDistanceMode.DistanceToParty) maxValue = amount;
		    if (mode == PartyDistanceMode.DistanceFromParty) minValue = amount;
			
			if (details.ContainsKey("percent_to_party")) {
				float to = (float)SafeRead.Double(details, "percent_to_party") / 100f;
				return LerpFormationDistance(controller, monster, to, minValue, to, maxValue);
			}
			if (details.ContainsKey("start_percent") && details.ContainsKey("end_percent")) {
				float start = (float)SafeRead.Double(details, "start_percent") / 100f;
				float end = (float)SafeRead.Double(details, "end_percent") / 100f;
				return LerpFormationDistance(controller, monster, start, minValue, end, maxValue);
			}

		    return 0d;
	    }

	    /// <summary>
	    /// With equal bounds, as in the percent_to_party case, the two early returns cover every
	    /// distance, so the division is never reached.
	    /// </summary>
	    private static double LerpFormationDistance(CrusadersGameController controller, Monster monster, float minDistance, double minValue,
		    float maxDistance, double maxValue) {
		    float distance = monster.PercentDistanceToFormationEdge();
		    if (distance <= minDistance) return minValue;
		    if (distance > maxDistance) return maxValue;
		    float percent = (distance - minDistance) / (maxDistance - minDistance);
		    return minValue * (1f - percent) + maxValue * percent;
	    }

	    /// <summary>
	    /// Counts hero-type, non-escort... only hero-type heroes that are not alive in the
	    /// formation, so 2 dead champions with amount 15 give 30.
	    /// </summary>
	    private static double PerDeadChampion(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner owner,
		    double amount, ActiveCampaignData activeCampaignData) {
		    if (query.Controller != null) {
			    return query.Controller.Formation.Slots.Count(s => s.HasHero 
			                                                       && s.GetHero().Type == Hero.HeroType.Hero 
			                                                       && !s.GetHero().Alive) * amount;
		    }

		    return 0d;
	    }

	    /// <summary>
	    /// Any monster that has reached the formation, or any ranged attacker, makes the result
	    /// amount. Otherwise, or without a controller, it is 0.
	    /// </summary>
	    private static double IfFormationUnderAttack(EffectKey effectKey, EffectKeyQueryParams query,
		    IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData) {
		    if (query.Controller != null) {
			    return query.Controller.Formation.NumAttackingMonstersReached > 0 ||
			           query.Controller.Formation.NumRangedAttackingMonsters > 0
				    ? amount
				    : 0;
		    }

		    return 0;
	    }

		/// <summary>
		/// Checks the key's source hero rather than its target. amount is returned when either the
		/// base or the ultimate attack ID is listed in attack_ids.
		/// </summary>
		private static double IfHasAttack(EffectKey effectKey, EffectKeyQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData) {
			var hero = effectKey.Source.GetThisAs<Hero>();
			if (hero != null) {
				var attackIDs = SafeRead.ListInt(effectKey.Data, "attack_ids");
			    if (hero.BaseAttack != null && attackIDs.Contains(hero.BaseAttack.ID)) return amount;
			    if (hero.UltimateAttack != null && attackIDs.Contains(hero.UltimateAttack.ID)) return amount;
			}
			
			return 0;
		}
	    
	    #endregion
    }
}
