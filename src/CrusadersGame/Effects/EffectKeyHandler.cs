/*
 * Keeps one parsed effect key of a parent Effect applied to its targets for as long as the effect
 * is active. The constructor parses the effect string and its data. It then decides whether this
 * handler owns the keys it creates, or whether an apply timer, a trigger or sticking to the target
 * governs them, and it sets up duration and stack rules. ApplyEffect starts leveling, timers,
 * trigger listeners, amount tweens and per-frame updates, then AddEffectToTargets runs
 * ProcessTargets and creates one EffectKey per target. Slot, hero, upgrade and ability listeners
 * lead to RetargetEffects, which compares the new target set with effectKeys. UnapplyEffect undoes
 * ApplyEffect's subscriptions and removes the tracked keys.
 */
#region Using Statements

using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Actions;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

#endregion

namespace CrusadersGame.Effects
{
	/// <summary>
	/// GetAs returns the parent Effect, so this handler can stand as an ISource&lt;Effect&gt;; each
	/// EffectKey created here is constructed with this handler.
	/// </summary>
	public class EffectKeyHandler : ISource<Effect>
	{
		#region ActiveEffectKeyHandlers

		/// <summary>
		/// AddEffects holds back keys until the trigger event, then applies them on every event.
		/// StackEffects applies keys right away, and each event raises stackCount, which scales the
		/// keys' BonusMult.
		/// </summary>
		private enum TriggerType
		{
			AddEffects,
			StackEffects
		}

		/// <summary>
		/// Tags each entry in additionalSlotTargetListeners. RemoveTargetChangeListeners uses it to
		/// know whether the stored object is a FormationSlot (hero change) or a Hero (incoming
		/// formation abilities).
		/// </summary>
		private enum SlotTargetListenerType
		{
			HeroChange,
			FormationAbilityChange
		}

		/// <summary>
		/// Target names for which ReceiveAllFormationAbilitiesCanBeApplied returns false, so
		/// ProcessTargets adds no extra heroes through "receive_all_formation_abilities".
		/// </summary>
		private static readonly HashSet<string> NonPositionalTargetNames = new HashSet<string>
		{
			"self",
			"by_tags",
			"crusader",
			"by_most_tags"
		};

		/// <summary>
		/// Targets that involve the current position of a slot (Etc farthest away from ...)
		/// </summary>
		private static readonly HashSet<string> TargetsNeedingSlotChangedListeners = new HashSet<string>
		{
			"farthest_away",
			"crusaders_col",
			"by_tags",
			"crusader",
			"by_most_tags"
		};

		private Effect parent;
		private EffectKeyParams effectKeyParams;
		private EffectKeyDef def;
		/// <summary>
		/// Starts as the same dictionary object as effectKeyParams.Data, or a new empty one when
		/// that is null. Writes such as SetEffectAmount land in that shared dictionary until
		/// EnsureCopiedEffectData swaps in a copy.
		/// </summary>
		private Dictionary<string, object> effectData;

		/// <summary>
		/// Set by EnsureCopiedEffectData, so the data is copied at most once.
		/// </summary>
		private bool hasCopiedEffectData;

		/// <summary>
		/// Stays true unless the key params or the parent def carry a timer, OnTrigger is set, or
		/// SticksToTarget is true. While true, keys are tracked in effectKeys and registered as
		/// owned by the parent, target change listeners are installed and RetargetEffects may run.
		/// </summary>
		private bool abilityOwnsEffects = true;
		/// <summary>
		/// Created only when the key params have their own timer; its OnApplyEffects runs
		/// DoTimerEffect.
		/// </summary>
		private EffectApplyTimer applyTimer;
		/// <summary>
		/// Comes from OnTrigger or, for owned handlers, from StacksOnTrigger. Both are never read
		/// together, because OnTrigger clears abilityOwnsEffects before the StacksOnTrigger branch
		/// is reached.
		/// </summary>
		private string effectTrigger;
		private TriggerType effectTriggerType;

		/// <summary>
		/// force the effect to go on target slot only (in case of stacking effects, etc. it disables adding this to all crusader abilities by force)
		/// </summary>
		private bool forceToTargetSlot;

		/// <summary>
		/// Seconds that applied keys, or the current stack, last after parent.GetBuffedEffectTime.
		/// It is null when no expiry is configured, and it is only set while the handler owns its
		/// keys.
		/// </summary>
		private float? effectKeyDuration;
		/// <summary>
		/// Created lazily by AddEffectToTargets or TriggerHit; when it runs out, AbilityTimerDone
		/// removes the keys.
		/// </summary>
		private SimpleTimer effectKeyTimer;
		/// <summary>
		/// Set through SetEffectKeyTimeStack. It takes precedence over effectKeyParams.TimeStacking
		/// in SetupEffectKey, and when it is null AddEffectToTargets treats it as TimeReset.
		/// </summary>
		private EffectKeyDef.EffectKeyTimeStacking? effectTimeStack;
		private bool hasStackCount;
		/// <summary>
		/// Starts at 0 and rises by one per trigger up to maxStacks (default 1). Because
		/// SetEffectKeyBonus multiplies by it, keys applied before the first trigger have a
		/// BonusMult of 0.
		/// </summary>
		private int stackCount;
		private int maxStacks = 1;
		/// <summary>
		/// Drives Amount through the "from"/"to"/"time" segments of AmountTweens, one linear
		/// segment each; it loops when RepeatTween is set.
		/// </summary>
		MultiTween amountTween;
		/// <summary>
		/// Effect keys of every choice of a "pick_random_effect". The SingleInstanceOnly check uses
		/// them in place of def.Key.
		/// </summary>
		private HashSet<string> randomEffectKeysSet;

		/// <summary>
		/// Invoked at the end of SetEffectAmount and of RedoEffectAmounts.
		/// </summary>
		public Action OnAbilityEffectAmountUpdated;

		/// <summary>
		/// Mirrored into effectData["amount"] by SetEffectAmount.
		/// </summary>
		protected double amount;

		/// <summary>
		/// Factor passed to each slot's key through SetAmountFactor. Normal targets get
		/// parent.BaseAmountForTargets; heroes added through "receive_all_formation_abilities" get
		/// that value times their effect value divided by 100.
		/// </summary>
		private Dictionary<FormationSlot, double> effectScaleAmountOnSlot = new Dictionary<FormationSlot, double>();
		/// <summary>
		/// Every slot target before filtering; ProcessTargets narrows it into cachedSlotTargets,
		/// and non-slot owners go to cachedOtherTargets.
		/// </summary>
		private HashSet<FormationSlot> cachedUnfilteredSlotTargets = new HashSet<FormationSlot>();
		private List<FormationSlot> cachedSlotTargets = new List<FormationSlot>();
		private HashSet<IEffectOwner> cachedOtherTargets = new HashSet<IEffectOwner>();

		/// <summary>
		/// Restarts amountTween after a random delay drawn from TweenResetRange.
		/// </summary>
		private SimpleTimer amountTweenResetTimer;

		/// <summary>
		/// Slots whose OnSlotHeroChange calls RedoEffectAmounts; the set prevents a second
		/// subscription to the same slot.
		/// </summary>
		private HashSet<FormationSlot> amountSlotChangeListeners = new HashSet<FormationSlot>();
		/// <summary>
		/// Records each subscription made by AddTargetChangeListeners, so
		/// RemoveTargetChangeListeners can undo every one of them.
		/// </summary>
		private List<Pair<SlotTargetListenerType, object>> additionalSlotTargetListeners = new List<Pair<SlotTargetListenerType, object>>();

		/// <summary>
		/// Interval length in seconds and the whole-interval count last seen, used by CheckInterval
		/// for "global_dps_reduce_per_interval".
		/// </summary>
		private double updateInterval;
		private int lastIntervalCount;

		/// <summary>
		/// Scratch set for RetargetEffects: it holds the previous targets during one call and is
		/// emptied before that call returns.
		/// </summary>
		private HashSet<IEffectOwner> lastEffectTargets = new HashSet<IEffectOwner>();

		/// <summary>
		/// Active heroes extra added because of incoming ability "receive_all_formation_abilities"
		/// </summary>
		private HashSet<Hero> cotuAddedHeroes;

		/// <summary>
		/// One key per target. A slot is entered when the handler owns its keys or
		/// forceToTargetSlot is set; other owners are entered only when it owns its keys. Keys that
		/// are not entered here are never removed by RemoveEffectsFromTargets.
		/// </summary>
		private Dictionary<IEffectOwner, EffectKey> effectKeys = new Dictionary<IEffectOwner, EffectKey>();

		/// <summary>
		/// GetActiveEffectKeyHandler adds an entry only when none assignable to T is present.
		/// </summary>
		private List<ActiveEffectKeyHandler> activeEffectHandlers = new List<ActiveEffectKeyHandler>();

		/// <summary>
		/// EffectAction from the last instant action; RemoveEffectsFromTargets calls Finished on
		/// it.
		/// </summary>
		private EffectAction activeAction;
		/// <summary>
		/// Hero count seen by the previous SplitEffectOverTargets call; a change fires a
		/// description update.
		/// </summary>
		private int? lastSplitTargets;

		public EffectKeyHandler(Effect parent, EffectKeyParams effectKeyParams)
		{
			this.parent = parent;
			this.effectKeyParams = effectKeyParams;

			// The data is shared with effectKeyParams until EnsureCopiedEffectData runs, so
			// anything written to it here would also change the params.
			effectData = effectKeyParams.Data;
			if (effectData == null)
				effectData = new Dictionary<string, object>();

			// Collects the key of each listed "effect_string", so single-instance checks can look
			// for every key this random pick might produce.
			if (effectKeyParams.OriginalEffectKey == "pick_random_effect" && EffectKeyParams.Data.ContainsKey("random_effects"))
			{
				randomEffectKeysSet = new HashSet<string>();

				var ls = EffectKeyParams.Data.ListDictStrObj("random_effects");
				foreach (var rd in ls)
					if (rd.ContainsKey("effect_string"))
						randomEffectKeysSet.Add(rd.GetString("effect_string").EffectKey());
			}

			// The replacement key from the level info is passed to the parser as its override key.
			string overrideKey = null;
			if (effectKeyParams.EffectLevelInfo != null)
			{
				// Falls back to the parent's growth when the params give none; BuildLevelingParams
				// uses the same rule.
				var growth = effectKeyParams.LevelGrowth == null ? parent.EffectLevelGrowth : effectKeyParams.LevelGrowth;
				LevelingParam = new EffectKeyLevelingParam
				{
					Info = effectKeyParams.EffectLevelInfo,
					LevelSource = parent.LevelSource,
					Growth = growth
				};

				overrideKey = LevelingParam.Value.Info.ReplacementKey;
			}
			else
			{
				LevelingParam = null;
			}

			// Only the parsed EffectKeyDef is kept from the result.
			var stringInfo = EffectKeyDef.ProcessEffectStringAndData(effectKeyParams.OriginalEffectString, EffectData,
				false, String.Empty, false, overrideKey);
			def = stringInfo.EffectKeyDef;

			// With either the handler's own timer or the parent def's global timer, the handler no
			// longer owns its keys. applyTimer is created only for the handler's own timer.
			if (effectKeyParams.TimerInfo.HasTimer || parent.Def.GlobalTimerInfo.HasTimer)
			{
				abilityOwnsEffects = false;

				if (effectKeyParams.TimerInfo.HasTimer)
				{
					applyTimer = new EffectApplyTimer(parent, effectKeyParams.TimerInfo);
					applyTimer.OnApplyEffects = DoTimerEffect;
				}
			}

			if (effectKeyParams.OnTrigger != null)
			{
				abilityOwnsEffects = false;

				effectTrigger = effectKeyParams.OnTrigger;
				effectTriggerType = TriggerType.AddEffects;
			}

			// SticksToTarget false forces keys onto the slot and tracks them even when they are
			// not owned. SticksToTarget true makes the handler give up ownership, so
			// AddEffectToFormationSlot gives the key to the slot's hero, unowned.
			forceToTargetSlot = effectKeyParams.SticksToTarget.HasValue && effectKeyParams.SticksToTarget.Value == false;

			if (effectKeyParams.SticksToTarget.HasValue && effectKeyParams.SticksToTarget.Value == true)
				abilityOwnsEffects = false;

			if (abilityOwnsEffects)
			{
				// The data is copied first so that removing "for_time" leaves effectKeyParams.Data
				// untouched; RecalculateEffectTime then keeps the duration in effectKeyDuration.
				if (effectKeyParams.ForTime.HasValue && !effectKeyParams.StackAcrossEffects)
				{
					EnsureCopiedEffectData();
					effectData.Remove("for_time");
				}

				// Stacking is set up only for owned handlers, since OnTrigger has already taken
				// effectTrigger otherwise.
				if (effectKeyParams.StacksOnTrigger != null)
				{
					hasStackCount = true;
					effectTrigger = effectKeyParams.StacksOnTrigger;
					effectTriggerType = TriggerType.StackEffects;

					if (effectKeyParams.MaxStacks.HasValue)
						maxStacks = effectKeyParams.MaxStacks.Value;
				}

				RecalculateEffectTime();
			}

			// Read after any copy; a missing "amount" gives 0.
			amount = effectData.ContainsKey("amount") ? effectData.Double("amount") : 0;
		}
		#endregion

		#region Public accessors

		public Effect Parent
		{
			get { return parent; }
		}

		public EffectKeyParams EffectKeyParams
		{
			get { return effectKeyParams; }
		}

		public EffectKeyDef Def
		{
			get { return def; }
		}

		public Dictionary<string, object> EffectData
		{
			get { return effectData; }
		}

		/// <summary>
		/// Replaces effectData with a shallow copy of effectKeyParams.Data, so later writes stay in
		/// this handler; later calls do nothing.
		/// </summary>
		public void EnsureCopiedEffectData()
		{
			if (!hasCopiedEffectData)
			{
				hasCopiedEffectData = true;
				effectData = new Dictionary<string, object>(effectKeyParams.Data);
			}
		}

		/// <summary>
		/// Built in the constructor when EffectLevelInfo exists, and null otherwise.
		/// </summary>
		public EffectKeyLevelingParam? LevelingParam { get; internal set; }

		public bool HasTimer
		{
			get
			{
				// Reports true only while a duration is configured and the timer exists and is
				// running.
				return effectKeyDuration != null && effectKeyTimer != null && effectKeyTimer.Active;
			}
		}

		public int TimeLeft
		{
			// Rounds up, so 2.1 seconds left reads as 3; gives 0 when no timer has been created.
			get { return effectKeyTimer != null ? (int)Math.Ceiling(effectKeyTimer.TimeLeft) : 0; }
		}

		public void SetEffectKeyTimeStack(EffectKeyDef.EffectKeyTimeStacking stack)
		{
			effectTimeStack = stack;
		}

		private IEnumerable<string> CalculatePossibleEffectKeys()
		{
			// Either the random-pick key set or just def.Key.
			return randomEffectKeysSet ?? def.Key.ToSingleEnumerable();
		}

		public double Amount
		{
			get { return amount; }
			set { SetEffectAmount(value); }
		}

		/// <summary>
		/// Does nothing for handlers that do not own their keys. When both values apply, the stack
		/// duration wins because it is assigned second: ForTime 10 with StackDuration 5 and a stack
		/// trigger gives a buffed 5.
		/// </summary>
		public void RecalculateEffectTime()
		{
			if (abilityOwnsEffects)
			{
				if (effectKeyParams.ForTime.HasValue && !effectKeyParams.StackAcrossEffects)
					effectKeyDuration = (float)parent.GetBuffedEffectTime(effectKeyParams.ForTime.Value);

				if (effectKeyParams.StacksOnTrigger != null && effectKeyParams.StackDuration.HasValue)
					effectKeyDuration = (float)parent.GetBuffedEffectTime(effectKeyParams.StackDuration.Value);
			}
		}

		/// <summary>
		/// With StackAcrossEffects the time goes into effectData["time"] for the keys to read.
		/// Otherwise it replaces effectKeyDuration, which takes effect the next time the timer is
		/// started or reset.
		/// </summary>
		public void SetEffectKeyTime(double time)
		{
			if (abilityOwnsEffects)
			{
				if (effectKeyParams.StackAcrossEffects)
				{
					effectData["time"] = time;
				}
				else
				{
					effectKeyDuration = (float)time;
				}
			}
		}

		#endregion

		#region ApplyEffect

		/// <summary>
		/// Handlers that own their keys add them on every call. A handler that does not own them
		/// skips AddEffectToTargets when isRefreshingAllowedState is true.
		/// </summary>
		public void ApplyEffect(bool isRefreshingAllowedState)
		{
			bool addEffectsNow = true;

			if (LevelingParam.HasValue)
			{
				// Writes the current level value into the data before any key is built, then
				// follows later level changes through LevelUpdated.
				UpdateLeveledParam(false);
				LevelingParam.Value.LevelSource.OnLevelChanged += LevelUpdated;
			}

			// The handler's own timer defers application to DoTimerEffect.
			if (effectKeyParams.TimerInfo.HasTimer)
			{
				addEffectsNow = false;
				applyTimer.Go();
			}

			// An AddEffects trigger defers application, while StackEffects still applies keys now
			// at 0 stacks; both subscribe here.
			if (effectTrigger != null)
			{
				if (effectTriggerType == TriggerType.AddEffects)
					addEffectsNow = false;

				AddTriggerListeners();
			}

			if (addEffectsNow)
			{
				if (abilityOwnsEffects || !isRefreshingAllowedState)
					AddEffectToTargets();

				if (abilityOwnsEffects)
				{
					// Must run after AddEffectToTargets, since the filter listeners iterate
					// cachedUnfilteredSlotTargets, which ProcessTargets fills.
					AddTargetChangeListeners();

					if (parent.Def.IsFormationAbility)
						parent.ActiveCampaign.EventDispatcher.FireFormationAbilityTargetsChanged(parent);
				}
			}

			if (def.Key == "store_dps_for_clk_dmg")
			{
				// Registers a per-frame callback that refreshes the parent's description;
				// UnapplyEffect removes it.
				EnterFrameManager.Instance.Add(this, UpdateBonusDesc);
			}

			if (def.Key == "global_dps_reduce_per_interval")
			{
				// Defaults to 1 second. lastIntervalCount is the number of whole intervals so far:
				// with an interval of 2 and 5.3 seconds since the last click, it is 2.
				updateInterval = 1;
				if (effectKeyParams.Data.ContainsKey("interval"))
				{
					updateInterval = UnityGameEngine.Utilities.SafeRead.Double(effectKeyParams.Data, "interval");
				}

				lastIntervalCount = (int)Math.Floor(parent.Controller.Area.TimeSinceLastClickOrAreaStart / updateInterval);
				EnterFrameManager.Instance.Add(this, CheckInterval);
			}

			if (effectKeyParams.AmountTweens != null)
			{
				// The tween is created once and reused: its segments are cleared and rebuilt on
				// each apply.
				if (amountTween == null)
				{
					amountTween = new MultiTween(null, AmountTweenUpdate);
					amountTween.Loop = effectKeyParams.RepeatTween;
				}

				amountTween.Clear();

				foreach (var d in effectKeyParams.AmountTweens)
					amountTween.AddSimpleTween(SimpleTween.TweenType.EaseLinear, (float)d.Double("from"), (float)d.Double("to"),
						(float)d.Double("time"), false);

				amountTween.Start();
				// Pushes the starting tween value into Amount at once rather than waiting for the
				// first tween update.
				AmountTweenUpdate(amountTween.TweenValue);

				if (effectKeyParams.TweenResetRange != null)
				{
					SetAmountTweenResetTimer();
				}
			}

			// Shows an overlay on the owning hero when "active_graphic_owner_only" is true.
			// Optional offsets, frame, layering, count and sort values default to 0, null or
			// false.
			if (parent.Owner != null && EffectData.ContainsKey("active_graphic_id") && EffectData.ContainsKey("active_graphic_owner_only") && EffectData.Bool("active_graphic_owner_only"))
			{
				var overlayID = EffectData.Int("active_graphic_id");
				GraphicDef overlayGraphic = GraphicFactory.Instance.GetGraphicDefByID(overlayID);

				var hero = parent.Owner;
				hero.AddOverlayGraphic(new Hero.OverlaySource
				{
					Graphic = overlayGraphic,
					ShowFlags = Hero.OverlayShowFlags.Hero,
					Frame = EffectData.ContainsKey("active_graphic_frame") ? (int?)EffectData.Int("active_graphic_frame") : null
				},
					EffectData.ContainsKey("active_graphic_x") ? EffectData.Double("active_graphic_x") : 0,
					EffectData.ContainsKey("active_graphic_y") ? EffectData.Double("active_graphic_y") : 0,
					EffectData.ContainsKey("active_graphic_under") ? EffectData.Bool("active_graphic_under") : false,
					EffectData.ContainsKey("active_graphic_use_count") ? EffectData.Bool("active_graphic_use_count") : false,
					EffectData.ContainsKey("active_graphic_sort_offset") ? EffectData.Double("active_graphic_sort_offset") : 0
				);
			}
		}

		/// <summary>
		/// Stores the leveled value under the parameter's name. When that parameter is a double
		/// "amount", it also sets amount from the rounded growth value. ApplyEffect passes false;
		/// LevelUpdated passes true, so existing keys are told and the display refreshes.
		/// </summary>
		public void UpdateLeveledParam(bool withEvent)
		{
			EffectData[LevelingParam.Value.Info.EffectKeyParam.Name] = LevelingParam.Value.Info.GetValueAsParamObject(
				LevelingParam.Value.LevelSource, LevelingParam.Value.Growth, parent.ActiveCampaign
				);

			if (LevelingParam.Value.Info.EffectKeyParam.Name == "amount")
			{
				if (LevelingParam.Value.Info.EffectKeyParam.Type == EffectKeyDef.ParamType.Double)
				{
					SetEffectAmount(LevelingParam.Value.Growth.GetRoundedValueAtLevel(LevelingParam.Value.LevelSource, parent.ActiveCampaign), withEvent);
				}
			}

			if (withEvent)
			{
				parent.ActiveCampaign.DisplayValuesUpdated(def.IsDPSEffect ? ActiveCampaignData.AnimateDPSMode.Animate : ActiveCampaignData.AnimateDPSMode.DontAnimate);
			}
		}

		private void LevelUpdated(IEffectLevelSource src)
		{
			// Ignores level changes from other sources that share the same event.
			if (LevelingParam != null && LevelingParam.Value.LevelSource == src)
				UpdateLeveledParam(true);
		}

		private void SetAmountTweenResetTimer()
		{
			if (amountTweenResetTimer == null)
			{
				amountTweenResetTimer = new SimpleTimer();
			}

			double from = effectKeyParams.TweenResetRange.First;
			double to = effectKeyParams.TweenResetRange.Second;
			// Picks a random delay inside the range: with a range of 5 to 15 and a random value of
			// 0.3, the tween restarts after 8 seconds.
			double time = from + Utils.RandomDouble() * (to - from);
			amountTweenResetTimer.Start((float)time, ResetAmountTween);
		}

		private void ResetAmountTween()
		{
			if (amountTween != null)
			{
				// Restarts from the first segment and forces an update, so Amount jumps back to
				// the start value, then a new random delay is scheduled.
				amountTween.Stop();
				amountTween.OnUpdate = AmountTweenUpdate;
				amountTween.Start();
				amountTween.ForceUpdateCall();

				if (effectKeyParams.TweenResetRange != null)
				{
					SetAmountTweenResetTimer();
				}

				parent.ActiveCampaign.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.DontAnimate, true);
			}
		}

		private void CheckInterval(float timeElapsed)
		{
			// Refreshes only when the whole-interval count changes. With an interval of 2, moving
			// from 3.9 to 4.0 seconds turns 1 into 2 and refreshes once; a new click can lower the
			// count, which also counts as a change.
			int newIntervalCount = (int)Math.Floor(parent.Controller.Area.TimeSinceLastClickOrAreaStart / updateInterval);
			if (newIntervalCount != lastIntervalCount)
			{
				parent.ActiveCampaign.DisplayValuesUpdated(def.IsDPSEffect ? ActiveCampaignData.AnimateDPSMode.Animate : ActiveCampaignData.AnimateDPSMode.DontAnimate);
				UpdateBonusDesc(timeElapsed);
				lastIntervalCount = newIntervalCount;
			}
		}

		void AmountTweenUpdate(float amountValue)
		{
			SetEffectAmount(amountValue);
		}

		/// <summary>
		/// withEvent only controls whether tracked keys get AmountUpdated; the display refresh,
		/// description update and OnAbilityEffectAmountUpdated run in every case.
		/// </summary>
		public void SetEffectAmount(double amountValue, bool withEvent = true)
		{
			amount = amountValue;
			EffectData["amount"] = amountValue;

			if (withEvent)
			{
				foreach (EffectKey key in effectKeys.Values)
					key.AmountUpdated();
			}

			parent.ActiveCampaign.DisplayValuesUpdated(def.IsDPSEffect ? ActiveCampaignData.AnimateDPSMode.Animate : ActiveCampaignData.AnimateDPSMode.DontAnimate);
			parent.FireDescriptionUpdated();

			if (OnAbilityEffectAmountUpdated != null)
				OnAbilityEffectAmountUpdated();
		}
		#endregion

		#region Target filters

		/// <summary>
		/// Unknown filter types, and filters without their required data, let the slot through.
		/// </summary>
		public bool TargetAllowed(EffectFilterParams filter, FormationSlot slot)
		{
			switch (filter.FilterType)
			{
				case "exclude_heroes":
					// An empty slot, or a hero not in the list, passes.
					if (filter.Data.ContainsKey("hero_ids"))
					{
						var heroIds = filter.Data.ListInt("hero_ids", null);

						if (slot.HasHero)
							if (heroIds.Contains(slot.GetHero().Def.ID))
								return false;
					}
					break;
				case "hero_ids":
					// When ids are given, only a listed hero passes, and an empty slot fails.
					if (filter.Data.ContainsKey("hero_ids"))
					{
						var heroIds = filter.Data.ListInt("hero_ids", null);

						if (slot.HasHero)
							if (heroIds.Contains(slot.GetHero().Def.ID))
								return true;

						return false;
					}
					break;
				case "affected_by_upgrade":
				case "not_affected_by_upgrade":
					// "upgrade_ids" overrides "upgrade_id" when both are present. A hero counts as
					// affected if it holds any key from a listed upgrade's effect def. With ids
					// [3,7] and keys only from 7, "affected" passes and "not_affected" fails; an
					// empty slot fails "affected" and passes "not_affected".
					bool add = filter.FilterType == "affected_by_upgrade";
					List<int> ids = null;
					if (filter.Data.ContainsKey("upgrade_id"))
						ids = new List<int> { filter.Data.Int("upgrade_id") };
					if (filter.Data.ContainsKey("upgrade_ids"))
						ids = filter.Data.ListInt("upgrade_ids", null);

					if (ids != null)
					{
						foreach (int iduprgrade in ids)
						{
							var upgradeDef = CrusadersGameDataSet.Instance.GetUpgradeDefByID(iduprgrade);
							int count = 0;

							if (slot.HasHero)
								count = slot.GetHero().EffectKeys.GetEffectKeysFromEffectDef(upgradeDef.EffectDef, EffectKeyCollection.ParentMode.IncludeParents).Count();

							if (add)
							{
								if (count > 0)
									return true;
							}
							else
							{
								if (count > 0)
									return false;
							}
						}
					}

					if (add)
						return false;

					break;
				case "by_tags":
					if (filter.Data.ContainsKey("tags"))
					{
						var tagsData = filter.Data["tags"];
						string tags = String.Empty;

						// A list becomes an alternation of parenthesised tags: ["a","b"] becomes
						// "(a)|(b)". A string is used as given, and any other type leaves an empty
						// expression. An empty slot fails.
						if (tagsData is List<object>)
						{
							tags = String.Join("|", UnityGameEngine.Utilities.SafeRead.ListString(filter.Data, "tags")
								.Select(tag => "(" + tag + ")")
								.ToArray());
						}
						else if (tagsData is string)
						{
							tags = (string)tagsData;
						}

						return slot.HasHero && slot.GetHero().Def.ParseTagExpression(tags);
					}

					break;
				case "stat_score":
					//{ "type": "stat_score", "data": { "stat": "<str/cha/con/dex/int/wis>", "score": 5, "check": "<greater_than/less_than/greater_than_or_equal/less_than_or_equal/equal(<,>,<=,>=,==)>" }
					if (filter.Data.ContainsKey("stat") && filter.Data.ContainsKey("score") && filter.Data.ContainsKey("check"))
					{
						// Empty slots and non-Hero types such as escorts fail, as do an unknown
						// stat or comparison.
						if (!slot.HasHero || slot.GetHero().Type != Hero.HeroType.Hero)
							return false;

						int heroScore = 0;
						switch (SafeRead.GetString(filter.Data, "stat"))
						{
							case "cha":
								heroScore = slot.HeroDef.CharacterDetails.Cha;
								break;
							case "con":
								heroScore = slot.HeroDef.CharacterDetails.Con;
								break;
							case "dex":
								heroScore = slot.HeroDef.CharacterDetails.Dex;
								break;
							case "int":
								heroScore = slot.HeroDef.CharacterDetails.Int;
								break;
							case "str":
								heroScore = slot.HeroDef.CharacterDetails.Str;
								break;
							case "wis":
								heroScore = slot.HeroDef.CharacterDetails.Wis;
								break;
							default:
								return false;
						}

						int score = SafeRead.Int(filter.Data, "score");
						switch (SafeRead.GetString(filter.Data, "check"))
						{
							case "greater_than":
							case ">":
								return heroScore > score;
							case "less_than":
							case "<":
								return heroScore < score;
							case "greater_than_or_equal":
							case ">=":
								return heroScore >= score;
							case "less_than_or_equal":
							case "<=":
								return heroScore <= score;
							case "equal":
							case "==":
								return heroScore == score;
							default:
								return false;
						}
					}

					break;
				case "limit_per_hero_attack":
					// Counts keys of the same original effect key on the collection owner whose
					// source is the same attack def and hero def, plus the same upgrade when both
					// sides name one. With a limit of 2, a second matching key blocks the slot.
					// The count is skipped, and the slot passes, when the parent's source is not
					// an attack instance.
					var owner = parent.Controller.ActiveCampaignData.DetermineCollectionOwners(def, effectData, slot.GetHero()).FirstOrDefault();
					if (owner == null)
						return false;
					UpgradeDef upgradeSource = parent.Source.GetThisAs<UpgradeDef>();
					var attackInstanceSrc = parent.Source.GetThisAs<HeroAttackInstance.AttackSource>();
					if (attackInstanceSrc != null)
					{
						int limit = filter.Data.Int("limit");
						int attacksMade = 0;
						foreach (EffectKey key in owner.EffectKeys.GetEffectsByKey(effectKeyParams.OriginalEffectKey, EffectKeyCollection.ParentMode.IncludeParents))
						{
							var attackDefFromKey = key.Source.GetThisAs<AttackDef>();
							var heroFromKey = key.Source.GetThisAs<Hero>();
							var upgradeDefFromKey = key.Source.GetThisAs<UpgradeDef>();
							if (attackDefFromKey != null && attackDefFromKey.ID == attackInstanceSrc.AttackDef.ID && heroFromKey != null && heroFromKey.Def.ID == attackInstanceSrc.Hero.Def.ID)
							{
								if (upgradeSource == null || upgradeDefFromKey == null || upgradeSource.ID == upgradeDefFromKey.ID)
								{
									++attacksMade;
									if (attacksMade >= limit)
										return false;
								}
							}
						}
					}
					break;
				case "limit_per_effect":
					// Counts keys of the same original effect key that come from any effect
					// sharing the parent's def ID; reaching the limit blocks the slot.
					var ownerEffect = parent.Controller.ActiveCampaignData.DetermineCollectionOwners(def, effectData, slot.GetHero()).FirstOrDefault();
					if(ownerEffect == null)
						return false;
					int limitEffect = filter.Data.Int("limit");
					int effectsMade = 0;
					foreach(EffectKey key in ownerEffect.EffectKeys.GetEffectsByKey(
					effectKeyParams.OriginalEffectKey, EffectKeyCollection.ParentMode.IncludeParents))
					{
						if(key.ParentEffect.Def.ID==parent.Def.ID)
						{
							effectsMade++;
							if(effectsMade >= limitEffect)
								return false;
						}
					}
					break;
			}

			return true;
		}
		#endregion

		#region Targets

		/// <summary>
		/// Given effect amount multiplied for each individual target
		/// </summary>
		/// <param name="target">FormationSlot for crusader target</param>
		/// <returns>Percent (0.0-1.0) of effect amount for the given slot target</returns>
		public double GetEffectAmountOnTarget(FormationSlot target)
		{
			// Gives 1 for null or for slots that ProcessTargets gave no factor.
			if (target != null && effectScaleAmountOnSlot.ContainsKey(target))
				return effectScaleAmountOnSlot[target];

			return 1;
		}

		public bool WasCOTUAddedForHero(Hero hero)
		{
			// True when ProcessTargets added this hero through "receive_all_formation_abilities"
			// and its slot survived filtering.
			return cotuAddedHeroes != null && cotuAddedHeroes.Contains(hero);
		}

		/// <summary>
		/// Lazily yields slot targets first, then other owners, reading the caches as they stand
		/// while enumeration runs.
		/// </summary>
		public IEnumerable<IEffectOwner> GetAllCachedTargets()
		{
			foreach (var slot in cachedSlotTargets)
				yield return slot;

			foreach (var target in cachedOtherTargets)
				yield return target;
		}

		public IEnumerable<FormationSlot> GetAllCachedSlotTargets()
		{
			return cachedSlotTargets;
		}

		/// <summary>
		/// Sends slots to the unfiltered slot set and everything else to cachedOtherTargets; both
		/// are sets, so repeats collapse.
		/// </summary>
		private void CacheGivenTargets(IEnumerable<IEffectOwner> targets)
		{
			foreach (IEffectOwner target in targets)
			{
				if (target is FormationSlot)
				{
					cachedUnfilteredSlotTargets.Add((FormationSlot)target);
				}
				else
				{
					cachedOtherTargets.Add(target);
				}
			}
		}

		public IEnumerable<IEffectOwner> GetTargets()
		{
			// With no target spec, the parent's default target is the only target.
			if (effectKeyParams.Target == null)
				return parent.DefaultTarget.ToSingleEnumerable();

			return effectKeyParams.Target.GetTargets(parent, parent.Controller, parent.Source, null, null);
		}

		/// <summary>
		/// Rebuilds every target cache in order: base targets, then extra targets from
		/// "upgrade_targets_mod", then base amount factors, then extra heroes, then filters, then
		/// removal of single-instance duplicates, then random ordering.
		/// </summary>
		private void ProcessTargets()
		{
			cachedSlotTargets.Clear();
			cachedUnfilteredSlotTargets.Clear();
			cachedOtherTargets.Clear();
			effectScaleAmountOnSlot.Clear();
			if (cotuAddedHeroes != null)
			{
				cotuAddedHeroes.Clear();
			}

			CacheGivenTargets(GetTargets());

			if (parent.EffectBonuses != null)
			{
				var formationSlotOwnerForParent = parent.GetOwnerFormationSlot();

				// Each bonus key's "targets" string adds more targets, but only when
				// FormationDef.BaseSlotIsOK accepts it for the slot that owns the parent.
				foreach (var effectKeyForMod in parent.EffectBonuses.GetEffectsForOutput("upgrade_targets_mod", EffectKeyCollection.ParentMode.IncludeParents, new EffectKeyQueryParams(parent.Controller)))
				{
					if (effectKeyForMod.Data.ContainsKey("targets"))
					{
						var slotTarget = UnityGameEngine.Utilities.SafeRead.GetString(effectKeyForMod.Data, "targets");

						if (FormationDef.BaseSlotIsOK(formationSlotOwnerForParent, slotTarget))
						{
							var formation = parent.Formation.Def;
							CacheGivenTargets(EffectTargetParams.GetTargets(slotTarget, FormationDef.FormationTargetStrings.Contains(slotTarget), null, parent, parent.Controller, parent.Source, formationSlotOwnerForParent.SlotDef, this));
						}
					}
				}
			}

			// Every slot gathered so far gets the base factor; heroes added below get their own
			// factor.
			foreach (FormationSlot target in cachedUnfilteredSlotTargets)
				effectScaleAmountOnSlot.Add(target, parent.BaseAmountForTargets);

			// Adds heroes whose "receive_all_formation_abilities" effect lets them receive this
			// buff even though they are not targeted. With a base factor of 1 and an effect value
			// of 50, the slot gets 0.5. Debuffs, blocked parents and handlers that neither own
			// their keys nor force the target slot are excluded.
			if (!parent.BlockedFromReceiveAllFormationAbilities && parent.Def.CanHaveCOTUApplied && parent.Def.BuffType != EffectDef.EffectBuffType.Debuff)
			{
				if (abilityOwnsEffects || forceToTargetSlot)
				{
					foreach (FormationSlot target in parent.Controller.Formation.Slots)
					{
						if (target.HasHero && ReceiveAllFormationAbilitiesCanBeAppliedForHero(target.GetHero()))
						{
							var hero = target.GetHero();
							if (!hero.IsEscort)
								if (!cachedUnfilteredSlotTargets.Contains(target))
								{
									if (hero.CheckHasEffect("receive_all_formation_abilities"))
									{
										if (cotuAddedHeroes == null)
											cotuAddedHeroes = new HashSet<Hero>();
										cotuAddedHeroes.Add(hero);
										cachedUnfilteredSlotTargets.Add(target);
										effectScaleAmountOnSlot[target] = parent.BaseAmountForTargets *
																		  (hero.EffectKeys.GetEffectKeyValue("receive_all_formation_abilities", null, 0, EffectKeyCombineMode.Additive, new EffectKeyQueryParams(parent.Controller)) / 100);
									}
								}
						}
					}
				}
			}

			foreach (var target in cachedUnfilteredSlotTargets)
			{
				bool allow = true;

				// A slot must pass every filter. Dead heroes, non-Hero types and empty slots are
				// also dropped unless the matching Target* flag allows them.
				foreach (var filter in effectKeyParams.TargetFilters)
				{
					if (!TargetAllowed(filter, target))
					{
						allow = false;
						break;
					}
				}

				if (target.HasHero)
				{
					if (!target.GetHero().Alive && !effectKeyParams.TargetDeadHeroes)
						allow = false;
					if (target.GetHero().Type != Hero.HeroType.Hero && !effectKeyParams.TargetEscorts)
						allow = false;
				}
				else if (!effectKeyParams.TargetEmptySlots)
				{
					allow = false;
				}

				if (allow) //If target both passes our filters AND meets the HeroType criteria we're good
					cachedSlotTargets.Add(target);
			}

			if (effectKeyParams.SingleInstanceOnly)
			{
				// Drops slots already holding a possible key from an effect with the parent's def
				// ID. Keys from this very parent are ignored while the handler owns them, so
				// retargeting does not drop its own slots.
				cachedSlotTargets.RemoveAll(slot =>
				{
					foreach (var key in CalculatePossibleEffectKeys())
						foreach (var effectKey in slot.GetEffectCollectionLeaf().GetEffectsByKey(key, EffectKeyCollection.ParentMode.IncludeParents))
							if (effectKey.ParentEffect.Def.ID == parent.Def.ID)
								if (effectKey.ParentEffect != parent || !abilityOwnsEffects)
									return true;

					return false;
				});
			}

			if (effectKeyParams.ForRandomTargets.HasValue)
			{
				// Orders targets by descending random score; AddEffectToTargets and
				// RetargetEffects then take the first ForRandomTargets of them.
				var slotWeights = cachedSlotTargets.Select(target => new Pair<FormationSlot, double>(target, GetSlotScoreForRandom(target))).ToList();
				slotWeights.Sort((a, b) =>
				{
					double da = a.Second;
					double db = b.Second;
					if (da > db)
						return -1;
					if (da == db)
						return 0;
					return 1;
				});

				cachedSlotTargets.Clear();
				cachedSlotTargets.AddRange(slotWeights.Select(slotWithScore => slotWithScore.First));
			}

			if (cotuAddedHeroes != null)
			{
				// Forgets extra heroes whose slots did not survive filtering.
				cotuAddedHeroes.RemoveWhere(hero => !cachedSlotTargets.Contains(parent.Controller.Formation.Slots[hero.SlotID]));
			}
		}

		public bool DoesTarget(FormationSlot target)
		{
			return cachedSlotTargets.Contains(target);
		}

		public bool ReceiveAllFormationAbilitiesCanBeApplied()
		{
			// Non-positional targets and a missing target spec rule out extra heroes.
			if (effectKeyParams.Target == null || NonPositionalTargetNames.Contains(effectKeyParams.Target.TargetName))
				return false;

			return true;
		}

		public bool ReceiveAllFormationAbilitiesCanBeAppliedForHero(Hero hero)
		{
			if (!ReceiveAllFormationAbilitiesCanBeApplied())
				return false;

			// A hero fails if its slot fails any filter; a benched hero fails too, but only when
			// at least one filter exists.
			if (effectKeyParams.TargetFilters.Any(filter => hero.Benched || !TargetAllowed(filter, parent.Formation.Slots[hero.SlotID])))
				return false;

			return true;
		}

		private bool CheckSlotHasCurrentEffect(FormationSlot slot)
		{
			var leaf = slot.GetEffectCollectionLeaf();
			// Checks only the slot's own leaf collection, not its parents.
			return leaf.HasEffect(def.Key, EffectKeyCollection.ParentMode.DontIncludeParents);
		}

		private double GetSlotScoreForRandom(FormationSlot slot)
		{
			double score = Utils.RandomDouble();

			var leaf = slot.GetEffectCollectionLeaf();

			foreach (var key in leaf.GetEffectsByKey(def.Key, EffectKeyCollection.ParentMode.DontIncludeParents))
			{
				if (key.ParentEffect == parent)
				{
					// Lowers the score of slots that already carry this parent's key, which ranks
					// them behind fresh slots in the descending sort.
					score -= 10; //Force random to not take the same target twice ... Shouldn't be a problem drastically since there is a maximum stack count
					break;
				}
			}

			return score;
		}
		#endregion

		#region AddEffects

		private void ClearAmountSlotChangeListeners()
		{
			// Unsubscribes every slot before clearing, so no slot keeps calling RedoEffectAmounts.
			foreach (var target in amountSlotChangeListeners)
				target.OnSlotHeroChange -= RedoEffectAmounts;
			amountSlotChangeListeners.Clear();
		}

		private void AddAmountSlotChangeListener(FormationSlot slot)
		{
			if (!amountSlotChangeListeners.Contains(slot))
			{
				slot.OnSlotHeroChange += RedoEffectAmounts;
				amountSlotChangeListeners.Add(slot);
			}
		}

		private void AddEffectToTargets()
		{
			// An instant action is parsed from the original effect string and executed once,
			// creating no tracked keys; an EffectAction result is kept so it can be finished
			// later.
			if (def.IsInstantAction)
			{
				var parser = new EffectActionParser(effectKeyParams.OriginalEffectString, this);
				var act = parser.GetAction(parent.ActiveCampaign);
				act.Execute(parent.Controller);

				if (act is EffectAction)
					activeAction = (EffectAction)act;
			}
			else
			{
				// If the effect isn't an instant action, reset the timer if it exists.
				if (effectKeyDuration != null && !effectKeyParams.StackAcrossEffects && effectKeyTimer != null && effectKeyTimer.Active) //Timer already running...
				{
					// While the timer is running, a new application only changes time and skips
					// retargeting. With a duration of 10 and 4 seconds left, TimeAdd gives 14 and
					// TimeReset gives 10; any other stacking value leaves the time as it is.
					switch (effectTimeStack ?? EffectKeyDef.EffectKeyTimeStacking.TimeReset)
					{
						case EffectKeyDef.EffectKeyTimeStacking.TimeAdd:
							effectKeyTimer.AddTime((float)effectKeyDuration);
							break;
						case EffectKeyDef.EffectKeyTimeStacking.TimeReset:
							effectKeyTimer.SetTime((float)effectKeyDuration);
							break;
					}

					parent.FireDescriptionUpdated();

					return;
				}

				ProcessTargets();
				// Amount listeners are cleared here and re-added by AddEffectToFormationSlot only
				// for split amounts.
				ClearAmountSlotChangeListeners();

				int? randomTargets = effectKeyParams.ForRandomTargets;
				foreach (FormationSlot target in cachedSlotTargets)
				{
					AddEffectToFormationSlot(target);

					if (randomTargets != null)
					{
						// Counts down the random target budget: with ForRandomTargets 2, only the
						// first two slots in score order get keys.
						--randomTargets;
						if (randomTargets <= 0)
							break;
					}
				}

				// Non-slot owners get a key each, tracked only when the handler owns its keys and
				// the campaign accepted the key.
				foreach (IEffectOwner other in cachedOtherTargets)
				{
					var key = new EffectKey(this);
					SetupEffectKey(key);

					var added = parent.ActiveCampaign.AddEffectKey(key, other);

					if (abilityOwnsEffects)
						if (added)
						{
							effectKeys.Add(other, key);
							parent.AddOwnedEffectKey(key);
						}
				}

				if (effectData.ContainsKey("for_time") && effectKeyParams.TimeStacking != null && effectKeyParams.TimeStacking == EffectKeyDef.EffectKeyTimeStacking.NoneAndAlwaysResetOthers)
				{
					foreach (var slot in cachedUnfilteredSlotTargets)
					{
						if (!cachedSlotTargets.Contains(slot))
						{
							var owner = parent.Controller.ActiveCampaignData.DetermineCollectionOwners(def, effectData, parent.DefaultTarget).FirstOrDefault();
							if (owner != null)
							{
								foreach (var ekOwner in owner.EffectKeys.GetEffectsByKey(def.Key, EffectKeyCollection.ParentMode.DontIncludeParents))
								{
									if (ekOwner.CanAddStackTime(this))
									{
									}
								}
							}
						}
					}
				}

				// Stacking handlers start their timer in TriggerHit instead, and stack-across keys
				// carry "time" in their data.
				if (effectKeyDuration != null && !hasStackCount && !effectKeyParams.StackAcrossEffects)
				{
					if (effectKeyTimer == null)
					{
						effectKeyTimer = new SimpleTimer();
						effectKeyTimer.OnSecondsChanged = UpdateTimerSeconds;
					}

					effectKeyTimer.Start((float)effectKeyDuration, AbilityTimerDone);
				}
			}
		}

		/// <summary>
		/// A hero change on a split-amount slot changes the hero count, so every tracked key
		/// recomputes its amount.
		/// </summary>
		private void RedoEffectAmounts(FormationSlot slot)
		{
			foreach (var eKey in effectKeys.Values)
				eKey.AmountUpdated();

			if (OnAbilityEffectAmountUpdated != null)
				OnAbilityEffectAmountUpdated();
		}

		/// <summary>
		/// Builds the same value the constructor stores in LevelingParam, or null without level
		/// info.
		/// </summary>
		public EffectKeyLevelingParam? BuildLevelingParams()
		{
			if (effectKeyParams.EffectLevelInfo == null)
			{
				return null;
			}

			var growth = effectKeyParams.LevelGrowth ?? parent.EffectLevelGrowth;

			return new EffectKeyLevelingParam
			{
				Info = effectKeyParams.EffectLevelInfo,
				LevelSource = parent.LevelSource,
				Growth = growth
			};
		}

		/// <summary>
		/// Owned or forced keys go onto the slot and are tracked, and formation abilities also
		/// register on the slot. Otherwise the key is marked unowned and goes to the slot's hero,
		/// is not tracked, and an empty slot gets nothing.
		/// </summary>
		private void AddEffectToFormationSlot(FormationSlot target)
		{
			var key = new EffectKey(this);
			SetupEffectKey(key);

			if (effectScaleAmountOnSlot.ContainsKey(target))
				key.SetAmountFactor(effectScaleAmountOnSlot[target]);

			if (abilityOwnsEffects || forceToTargetSlot)
			{

				if (effectKeyParams.SplitEffectAmount)
				{
					key.AddAdditionalCalculation(SplitEffectOverTargets);
				}

				bool added = parent.ActiveCampaign.AddEffectKey(key, target);

				if (added)
				{
					effectKeys.Add(target, key);
					parent.AddOwnedEffectKey(key);

					if (parent.Def.IsFormationAbility)
						target.AddFormationAbilityEffect(this);
				}
			}
			else
			{
				key.Owned = false;

				if (target.HasHero)
					parent.ActiveCampaign.AddEffectKey(key, target.GetHero());
			}
			if (abilityOwnsEffects || forceToTargetSlot)
			{
				if (effectKeyParams.SplitEffectAmount)
				{
					AddAmountSlotChangeListener(target);
				}
			}
		}

		public void UpdateActiveEffectKeyHandlersBonus(double bonusMult, double bonusAdditive)
		{
			// Pushes the current sample amount to every active handler.
			foreach (var handler in activeEffectHandlers)
				handler.UpdateEffectAmount(GetSampleEffectAmount());
		}

		private void AbilityTimerDone()
		{
			RemoveEffectsFromTargets();

			parent.ActiveCampaign.DisplayValuesUpdated(def.IsDPSEffect ? ActiveCampaignData.AnimateDPSMode.Animate : ActiveCampaignData.AnimateDPSMode.DontAnimate);
		}

		private void SetupEffectKey(EffectKey effectKey)
		{
			// effectTimeStack overrides the params' TimeStacking. Stack-across keys stack only
			// with the same effect, and a parent that does not require an active owner makes the
			// key unowned.
			SetEffectKeyBonus(effectKey);

			if (effectTimeStack != null)
				effectKey.TimeStackType = effectTimeStack.Value;
			else if (effectKeyParams.TimeStacking != null)
				effectKey.TimeStackType = effectKeyParams.TimeStacking.Value;

			if (effectKeyParams.StackAcrossEffects)
				effectKey.AllowedStacking = EffectKeyDef.EffectKeyAllowedStacking.SameEffectOnly;

			if (!parent.RequiresActiveOwner)
				effectKey.Owned = false;
		}

		private void SetEffectKeyBonus(EffectKey effectKey)
		{
			// Example: a parent BonusMult of 1.5 at 3 stacks gives keys 4.5; BonusAdditive is
			// copied unchanged.
			double bonusMult = parent.BonusMult;
			if (hasStackCount)
				bonusMult *= stackCount;
			effectKey.BonusMult = bonusMult;
			effectKey.BonusAdditive = parent.BonusAdditive;
		}

		private void DoTimerEffect()
		{
			AddEffectToTargets();

			parent.ActiveCampaign.DisplayValuesUpdated(def.IsDPSEffect ? ActiveCampaignData.AnimateDPSMode.Animate : ActiveCampaignData.AnimateDPSMode.DontAnimate);
		}
		#endregion

		#region RemoveEffects

		/// <summary>
		/// Undoes ApplyEffect. The tween and reset timer are paused rather than stopped, so a later
		/// ApplyEffect can restart them; Clear stops and drops them.
		/// </summary>
		public void UnapplyEffect()
		{
			if (LevelingParam != null)
			{
				LevelingParam.Value.LevelSource.OnLevelChanged -= LevelUpdated;
			}

			RemoveEffectsFromTargets();

			if (applyTimer != null)
				applyTimer.Stop();

			if (amountTween != null)
				amountTween.Pause();

			if (amountTweenResetTimer != null)
				amountTweenResetTimer.Pause();

			if (effectTrigger != null)
				RemoveTriggerListeners();

			if (def.Key == "store_dps_for_clk_dmg")
			{
				EnterFrameManager.Instance.Remove(this);
			}

			if (def.Key == "global_dps_reduce_per_interval")
			{
				EnterFrameManager.Instance.Remove(this);
			}

			if (abilityOwnsEffects)
				RemoveTargetChangeListeners();

			if (parent.Owner != null && EffectData.ContainsKey("active_graphic_id") && EffectData.ContainsKey("active_graphic_owner_only") && EffectData.Bool("active_graphic_owner_only"))
			{
				var overlayID = EffectData.Int("active_graphic_id");
				GraphicDef overlayGraphic = GraphicFactory.Instance.GetGraphicDefByID(overlayID);
				// Removes the overlay by matching graphic and show flags, the same values
				// ApplyEffect used.
				parent.Owner.RemoveOverlayGraphic(new Hero.OverlaySource
				{
					Graphic = overlayGraphic,
					ShowFlags = Hero.OverlayShowFlags.Hero
				});
			}
		}
		#endregion

		#region Add/Remove target listeners

		private void AddTargetChangeListeners()
		{
			//If we're a target changing effect (EG a I-N-J-K-LINE Death Ranger ability)...
			if (effectKeyParams.Target != null && TargetsNeedingSlotChangedListeners.Contains(effectKeyParams.Target.TargetName))
				parent.ActiveCampaign.EventDispatcher.HeroSlotChanged += UpdateTargetsHeroEvent;

			if (effectKeyParams.SingleInstanceOnly)
			{
				parent.ActiveCampaign.EventDispatcher.HeroSlotChanged += UpdateTargetsHeroEvent;
				parent.ActiveCampaign.EventDispatcher.FormationAbilityActivated += UpdateTargetsFormationAbilityActive;
				parent.ActiveCampaign.EventDispatcher.FormationAbilityDeactivated += UpdateTargetsFormationAbilityActive;
			}

			if (parent.EffectBonuses != null)
				parent.EffectBonuses.AddCallback("upgrade_targets_mod", AddTargetsCallback);

			// Runs once per filter and slot. Hero-based filters watch the slot's hero; upgrade
			// filters watch the hero's incoming formation abilities, or the slot when it is empty.
			// Several filters can subscribe the same slot more than once, and each subscription is
			// recorded.
			foreach (var filter in effectKeyParams.TargetFilters)
			{
				foreach (var target in cachedUnfilteredSlotTargets)
				{
					switch (filter.FilterType)
					{
						case "by_tags":
						case "hero_ids":
						case "exclude_heroes":
						case "stat_score":
							AddHeroChangeListener(target);
							break;
						case "affected_by_upgrade":
						case "not_affected_by_upgrade":
							if (target.HasHero)
								AddFormationAbilityChangeListener(target);
							else
								AddHeroChangeListener(target);
							break;
					}
				}
			}
		}

		private void AddHeroChangeListener(FormationSlot target)
		{
			target.OnSlotHeroChange += TargetSlotChanged;
			additionalSlotTargetListeners.Add(new Pair<SlotTargetListenerType, object>(SlotTargetListenerType.HeroChange, target));
		}

		private void AddFormationAbilityChangeListener(FormationSlot target)
		{
			target.GetHero().IncomingFormationAbilities.OnSourceAdded += FilterFormationAbilitiesChanged;
			target.GetHero().IncomingFormationAbilities.OnSourceRemoved += FilterFormationAbilitiesChanged;
			additionalSlotTargetListeners.Add(new Pair<SlotTargetListenerType, object>(SlotTargetListenerType.FormationAbilityChange, target.GetHero()));
		}

		private void RemoveTargetChangeListeners()
		{
			if (effectKeyParams.Target != null && TargetsNeedingSlotChangedListeners.Contains(effectKeyParams.Target.TargetName))
				parent.ActiveCampaign.EventDispatcher.HeroSlotChanged -= UpdateTargetsHeroEvent;

			if (effectKeyParams.SingleInstanceOnly)
			{
				parent.ActiveCampaign.EventDispatcher.HeroSlotChanged -= UpdateTargetsHeroEvent;
				parent.ActiveCampaign.EventDispatcher.FormationAbilityActivated -= UpdateTargetsFormationAbilityActive;
				parent.ActiveCampaign.EventDispatcher.FormationAbilityDeactivated -= UpdateTargetsFormationAbilityActive;
			}

			if (parent.EffectBonuses != null)
				parent.EffectBonuses.RemoveCallback("upgrade_targets_mod", AddTargetsCallback);

			// Undoes each recorded subscription using the object stored with it, so a hero that
			// has since left its slot is still unsubscribed.
			foreach (var s in additionalSlotTargetListeners)
			{
				switch (s.First)
				{
					case SlotTargetListenerType.HeroChange:
						if (s.Second is FormationSlot)
							(s.Second as FormationSlot).OnSlotHeroChange -= TargetSlotChanged;
						break;
					case SlotTargetListenerType.FormationAbilityChange:
						if (s.Second is Hero)
						{
							var hero = s.Second as Hero;
							hero.IncomingFormationAbilities.OnSourceAdded -= FilterFormationAbilitiesChanged;
							hero.IncomingFormationAbilities.OnSourceRemoved -= FilterFormationAbilitiesChanged;
						}
						break;
				}
			}

			additionalSlotTargetListeners.Clear();
		}

		/// <summary>
		/// Retargets once, as soon as the added or removed ability comes from an upgrade named by
		/// an upgrade filter.
		/// </summary>
		private void FilterFormationAbilitiesChanged(Effect source)
		{
			foreach (var filter in effectKeyParams.TargetFilters)
			{
				if (filter.FilterType == "affected_by_upgrade" || filter.FilterType == "not_affected_by_upgrade")
				{
					var asUpgrade = source.Source.GetThisAs<UpgradeDef>();
					if (asUpgrade != null)
					{
						if (filter.Data.ContainsKey("upgrade_id") && asUpgrade.ID == filter.Data.Int("upgrade_id"))
						{
							RetargetEffects();
							return;
						}

						if (filter.Data.ContainsKey("upgrade_ids") && filter.Data.ListInt("upgrade_ids", null).Contains(asUpgrade.ID))
						{
							RetargetEffects();
							return;
						}
					}
				}
			}
		}

		private void AddTargetsCallback(EffectKeyCollection.EventCallbackType type, string key, EffectKeyCollection collection)
		{
			RetargetEffects();
		}

		private void UpdateTargetsFormationAbilityActive(ActiveCampaignData e, Effect ability)
		{
			// Reacts only to activation or deactivation of abilities with the same def as the
			// parent.
			if (ability.Def == parent.Def)
				RetargetEffects();
		}

		private void UpdateTargetsHeroEvent(ActiveCampaignData e, Hero hero)
		{
			RetargetEffects();
		}

		private void TargetSlotChanged(FormationSlot slot)
		{
			RetargetEffects();
		}

		/// <summary>
		/// Only owned handlers without timers or an OnTrigger retarget. It remembers the previous
		/// targets, rebuilds the caches, adds keys to new targets, then removes keys from owners no
		/// longer targeted, bracketed by parent.StartIteratingKeyLists and StopIteratingKeyLists.
		/// </summary>
		public void RetargetEffects()
		{
			if (!abilityOwnsEffects
				|| effectKeyParams.TimerInfo.HasTimer
				|| parent.Def.GlobalTimerInfo.HasTimer
				|| effectKeyParams.OnTrigger != null)
				return;

			parent.StartIteratingKeyLists();
			var changed = false;

			ClearAmountSlotChangeListeners();

			foreach (var target in cachedSlotTargets)
				lastEffectTargets.Add(target);
			lastEffectTargets.AddRange(cachedOtherTargets);

			ProcessTargets();

			//First, handle adding new effects
			int? randomTargets = effectKeyParams.ForRandomTargets;
			foreach (FormationSlot target in cachedSlotTargets)
			{
				if (!lastEffectTargets.Contains(target)) //Add effect...
				{
					changed = true;

					lastEffectTargets.Remove(target);
					AddEffectToFormationSlot(target);

					if (randomTargets != null)
					{
						--randomTargets;
						if (randomTargets <= 0)
							break;
					}
				}
			}

			foreach (IEffectOwner other in cachedOtherTargets)
			{
				if (!lastEffectTargets.Contains(other)) //Add effect...
				{
					changed = true;

					var key = new EffectKey(this);
					SetupEffectKey(key);

					var added = parent.ActiveCampaign.AddEffectKey(key, other);

					if (abilityOwnsEffects)
					{
						if (added)
						{
							effectKeys.Add(other, key);
							parent.AddOwnedEffectKey(key);
						}
					}
				}
			}

			//Now delete effects that should not be applied to ya
			HashSet<IEffectOwner> remove = null;
			// Removals are gathered first, because a dictionary cannot change while its Keys are
			// being enumerated.
			foreach (var target in effectKeys.Keys)
			{
				bool removeThis = false;

				if (target is FormationSlot)
				{
					if (!cachedSlotTargets.Contains(target as FormationSlot))
						removeThis = true;
				}
				else if (!cachedOtherTargets.Contains(target))
				{
					removeThis = true;
				}

				if (removeThis)
				{
					changed = true;

					RemoveEffectKey(effectKeys[target]);

					if (remove == null)
						remove = new HashSet<IEffectOwner>();

					remove.Add(target);
				}
			}

			if (remove != null)
				foreach (var target in remove)
					effectKeys.Remove(target);

			lastEffectTargets.Clear();

			// Re-subscribes every current slot to amount updates, whether or not the amount is
			// split.
			foreach (FormationSlot target in cachedSlotTargets)
				AddAmountSlotChangeListener(target);

			// The targets-changed event fires only when something was added or removed.
			if (changed && parent.Def.IsFormationAbility)
				parent.ActiveCampaign.EventDispatcher.FireFormationAbilityTargetsChanged(parent);

			parent.StopIteratingKeyLists();
		}

		private void RemoveEffectsFromTargets()
		{
			parent.StartIteratingKeyLists();

			if (activeAction != null)
			{
				activeAction.Finished();
				activeAction = null;
			}

			if (effectKeyTimer != null)
				effectKeyTimer.Stop();

			// Drops all stacks, so a later trigger starts again from 1.
			if (hasStackCount)
			{
				stackCount = 0;
				if (parent.Def.IsFormationAbility)
					parent.ActiveCampaign.EventDispatcher.FireFormationAbilityStacksLost(parent);
			}
			cachedSlotTargets.Clear();
			cachedOtherTargets.Clear();
			cachedUnfilteredSlotTargets.Clear();

			// Only tracked keys are removed; unowned keys given to heroes stay.
			foreach (var eKey in effectKeys.Values)
				RemoveEffectKey(eKey);

			effectKeys.Clear();

			if (abilityOwnsEffects)
				if (parent.Def.IsFormationAbility)
					parent.ActiveCampaign.EventDispatcher.FireFormationAbilityTargetsChanged(parent);
			ClearAmountSlotChangeListeners();
			parent.StopIteratingKeyLists();
		}

		private void RemoveEffectKey(EffectKey effectKey)
		{
			// Detaches the split calculation before removal, then removes any formation ability
			// bubble from a slot target.
			if (effectKeyParams.SplitEffectAmount)
			{
				effectKey.RemoveAdditionalCalculation(SplitEffectOverTargets);
			}

			parent.ActiveCampaign.RemoveEffectKey(effectKey);

			effectKey.Target.IfThis<FormationSlot>(slot => slot.RemoveFormationAbilityEffectBubble(this));

			parent.RemoveOwnedEffectKey(effectKey);
		}
		#endregion

		#region Trigger

		private void AddTriggerListeners()
		{
			// Trigger names not listed here subscribe to nothing, so the trigger never fires.
			switch (effectTrigger)
			{
				case "any_death":
					parent.ActiveCampaign.EventDispatcher.HeroKilled += HeroKilledTrigger;
					break;
				case "any_crusader_level_purchase":
					parent.ActiveCampaign.EventDispatcher.HeroLeveled += HeroLeveledTrigger;
					break;
				case "activate_ability":
					parent.ActiveCampaign.EventDispatcher.AbilityActivated += AbilityActivated;
					break;
				case "activate_buff":
					parent.ActiveCampaign.EventDispatcher.BuffActivated += BuffActivated;
					break;
				case "click_monster":
					parent.ActiveCampaign.EventDispatcher.MonsterClicked += MonsterClicked;
					break;
			}
		}

		private void RemoveTriggerListeners()
		{
			switch (effectTrigger)
			{
				case "any_death":
					parent.ActiveCampaign.EventDispatcher.HeroKilled -= HeroKilledTrigger;
					break;
				case "any_crusader_level_purchase":
					parent.ActiveCampaign.EventDispatcher.HeroLeveled -= HeroLeveledTrigger;
					break;
				case "activate_ability":
					parent.ActiveCampaign.EventDispatcher.AbilityActivated -= AbilityActivated;
					break;
				case "activate_buff":
					parent.ActiveCampaign.EventDispatcher.BuffActivated -= BuffActivated;
					break;
				case "click_monster":
					parent.ActiveCampaign.EventDispatcher.MonsterClicked -= MonsterClicked;
					break;
			}
		}

		private void HeroKilledTrigger(ActiveCampaignData activeCampaign, Hero hero)
		{
			TriggerHit();
		}

		private void HeroLeveledTrigger(ActiveCampaignData activeCampaign, Hero hero)
		{
			TriggerHit();
		}

		private void AbilityActivated(ActiveCampaignData e, AbilityDef def)
		{
			TriggerHit();
		}

		private void BuffActivated(ActiveCampaignData e, BuffDef def)
		{
			TriggerHit();
		}

		private void MonsterClicked(ActiveCampaignData e, MonsterDef def)
		{
			TriggerHit();
		}

		private void TriggerHit()
		{
			// Example with maxStacks 3: hits one to three raise the stacks and rebonus every key,
			// the third fires StacksMaxed, and later hits only refresh the timer and description.
			if (effectTriggerType == TriggerType.StackEffects)
			{
				if (hasStackCount)
				{
					if (stackCount < maxStacks)
					{
						++stackCount;

						foreach (var eKey in effectKeys.Values)
							SetEffectKeyBonus(eKey);

						if (stackCount == maxStacks && parent.Def.IsFormationAbility)
							parent.ActiveCampaign.EventDispatcher.FireFormationAbilityStacksMaxed(parent);

						parent.ActiveCampaign.DisplayValuesUpdated(def.IsDPSEffect ? ActiveCampaignData.AnimateDPSMode.Animate : ActiveCampaignData.AnimateDPSMode.DontAnimate);
					}

					if (effectKeyDuration != null)
					{
						if (effectKeyTimer == null)
						{
							effectKeyTimer = new SimpleTimer();
							effectKeyTimer.OnSecondsChanged = UpdateTimerSeconds;
						}

						// A running timer is reset to the full duration without touching the
						// stacks; only when it runs out does AbilityTimerDone clear them.
						if (effectKeyTimer.Active)
							effectKeyTimer.SetTime((float)effectKeyDuration); //Won't reset stack count
						else
							effectKeyTimer.Start((float)effectKeyDuration, AbilityTimerDone);
					}

					parent.FireDescriptionUpdated();
				}
			}

			if (effectTriggerType == TriggerType.AddEffects)
			{
				// Each event applies the keys again, and AddEffectToTargets extends or resets time
				// if its timer is running.
				AddEffectToTargets();

				parent.ActiveCampaign.DisplayValuesUpdated(def.IsDPSEffect ? ActiveCampaignData.AnimateDPSMode.Animate : ActiveCampaignData.AnimateDPSMode.DontAnimate);
			}
		}
		#endregion

		#region Misc

		/// <summary>
		/// Stops and drops every timer and tween, so the next ApplyEffect or trigger creates fresh
		/// ones.
		/// </summary>
		public void Clear()
		{
			if (applyTimer != null)
			{
				applyTimer.Stop();
				applyTimer = null;
			}

			if (effectKeyTimer != null)
			{
				effectKeyTimer.Stop();
				effectKeyTimer = null;
			}

			if (amountTween != null)
			{
				amountTween.Stop();
				amountTween = null;
			}

			if (amountTweenResetTimer != null)
			{
				amountTweenResetTimer.Stop();
				amountTweenResetTimer = null;
			}
		}

		/// <summary>
		/// Returns the first handler assignable to T; otherwise creates one, runs Setup with the
		/// controller, and keeps it, unless createIfNotFound is false.
		/// </summary>
		public T GetActiveEffectKeyHandler<T>(CrusadersGameController controller, bool createIfNotFound = true) where T : ActiveEffectKeyHandler, new()
		{
			var existing = GetExistingActiveEffectKeyHandler<T>();

			if (existing != null)
				return existing;

			if (createIfNotFound)
			{
				var newHandler = new T();
				newHandler.Setup(controller);
				activeEffectHandlers.Add(newHandler);

				return newHandler;
			}

			return null;
		}

		public T GetExistingActiveEffectKeyHandler<T>()
			where T : ActiveEffectKeyHandler
		{
			foreach (var handler in activeEffectHandlers)
				if (handler is T)
					return (T)handler;

			return null;
		}

		/// <summary>
		/// Drops the first handler assignable to T from the list without calling its Remove;
		/// RemoveActiveEffectHandlers calls Remove on each handler.
		/// </summary>
		public void RemoveActiveEffectKeyHandler<T>() where T : ActiveEffectKeyHandler
		{
			for (var i = 0; i < activeEffectHandlers.Count; i++)
			{
				if (activeEffectHandlers[i] is T)
				{
					activeEffectHandlers.RemoveAt(i);
					break;
				}
			}
		}

		public void RemoveActiveEffectHandlers()
		{
			foreach (var handler in activeEffectHandlers)
				handler.Remove();

			activeEffectHandlers.Clear();
		}
		#endregion

		#region Misc

		private void UpdateTimerSeconds(int seconds)
		{
			parent.FireDescriptionUpdated();
		}

		private void UpdateBonusDesc(float timeElapsed)
		{
			parent.FireDescriptionUpdated();
		}
		#endregion

		#region ISource

		Effect ISource<Effect>.GetAs()
		{
			return parent;
		}
		#endregion

		private double SplitEffectOverTargets(EffectKey effect, EffectKeyQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
		{
			// Divides among slots holding a non-escort hero: an amount of 300 over 3 such heroes
			// gives 100 each. With none, the amount is returned unchanged.
			int numTargets = cachedSlotTargets.Where(slot => slot.HasHero && ! slot.GetHero().IsEscort).Count();

			if (!lastSplitTargets.HasValue)
			{
				lastSplitTargets = numTargets;
			}

			if (lastSplitTargets.Value != numTargets)
			{
				lastSplitTargets = numTargets;
				parent.FireDescriptionUpdated();
			}

			if (numTargets <= 0)
			{
				return amount;
			}
			else
			{
				return amount / numTargets;
			}
		}

		public double GetSampleEffectAmount()
		{
			// Uses the first tracked key's computed amount. With no keys, a data amount of 10,
			// BonusMult 2 and BonusAdditive 5 give 25, and it returns 0 without an amount.
			if (effectKeys.Count > 0)
				return effectKeys.First().Value.GetDefaultComputedAmount(null);
			else if (effectData.ContainsKey("amount"))
			{
				return effectData.Double("amount") * parent.BonusMult + parent.BonusAdditive;
			}
			return 0;
		}
	}
}
