/*
 * Turns one effect-key entry of an effect definition into typed settings. The constructor derives
 * the key and its definition from the effect string. It then copies each recognised optional entry
 * from the data dictionary only when that entry is present, so absent entries leave nullable
 * fields null and other fields at their defaults. It ends by looking for a $(level_amount)
 * placeholder so the amount can later be scaled by level through EffectLevelInfo.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Effects
{
	public class EffectKeyParams
	{
		private System.Collections.Generic.Dictionary<string, object> data;
		private EffectTargetParams target;

		public string OriginalEffectKey;
		public string OriginalEffectString;
		public EffectStringLevelingParamInfo EffectLevelInfo;
		public LevelGrowth LevelGrowth;
		public bool ForceShowBonus;
		public bool SplitEffectAmount;
		public bool SingleInstanceOnly;
		public EffectApplyTimerInfo TimerInfo;
		public string OnTrigger;
		/// <summary>
		/// Nullable so that null can mean the entry was absent, as distinct from an explicit false
		/// or zero.
		/// </summary>
		public bool? SticksToTarget;
		public int? ForRandomTargets;
		public float? ForTime;
		public string StacksOnTrigger;
		public float? StackDuration;
		public int? MaxStacks;
		public bool FormationArrowsForEffectedOnly;
		public List<Dictionary<string, object>> AmountTweens;
		public RefPair<double, double> TweenResetRange;
		public bool RepeatTween;
		public EffectKeyDef.EffectKeyTimeStacking? TimeStacking;
		public bool StackAcrossEffects;
		public string OverrideKeyDescription;
		private List<EffectFilterParams> targetFilters = new List<EffectFilterParams>();
		/// <summary>
		/// These three start true and are turned off only by an explicit false in data; the "all"
		/// target case in EffectTargetParams filters slots by them.
		/// </summary>
		public bool TargetDeadHeroes = true;
        public bool TargetEscorts = true;
        public bool TargetEmptySlots = true;
		
		public EffectKeyParams(EffectDef parentEffectDef, Dictionary<string, object> data)
			: this(parentEffectDef, data.GetString("effect_string"), data)
		{
		}
		
		public EffectKeyParams(EffectDef parentEffectDef, string effectString, Dictionary<string, object> data)
		{
			// Created before the null check on data so TimerInfo is never null; ReadData fills it
			// further down when data exists.
			TimerInfo = new EffectApplyTimerInfo(parentEffectDef);
			
			this.data = data;
			OriginalEffectString = effectString;
			OriginalEffectKey = effectString.EffectKey();
			Def = CrusadersGameDataSet.Instance.GetEffectKeyDefByKey(OriginalEffectKey);
			
			if (data != null)
			{
				if (data.ContainsKey("targets"))
				{
					// Only the first element of the targets list is used; without that entry
					// Target stays null.
					target = new EffectTargetParams(data.ListObject("targets")[0]);
				}
				if (data.ContainsKey("show_bonus"))
				{
					ForceShowBonus = data.Bool("show_bonus");
				}
				if (data.ContainsKey("split"))
				{
					SplitEffectAmount = data.Bool("split");
				}
				if (data.ContainsKey("single_effect_per_slot"))
				{
					SingleInstanceOnly = data.Bool("single_effect_per_slot");
				}
                TimerInfo.ReadData(data);
				if (data.ContainsKey("on_trigger"))
				{
					OnTrigger = data.GetString("on_trigger");
				}
				if (data.ContainsKey("sticks_to_target"))
				{
					SticksToTarget = data.Bool("sticks_to_target");
				}
				if (data.ContainsKey("for_random"))
				{
					ForRandomTargets = data.Int("for_random");
				}
				if (data.ContainsKey("for_time"))
				{
					ForTime = (float)data.Double("for_time");
				}
				if (data.ContainsKey("stacks_on_trigger"))
				{
					StacksOnTrigger = data.GetString("stacks_on_trigger");
					// Stack duration and max stacks are ignored unless stacks_on_trigger is
					// present.
					if (data.ContainsKey("stack_duration"))
					{
						StackDuration = (float)data.Double("stack_duration");
					}
					if (data.ContainsKey("max_stacks"))
					{
						MaxStacks = data.Int("max_stacks");
					}
				}
				if (data.ContainsKey("amount_tweens"))
				{
					AmountTweens = data.ListDictStrObj("amount_tweens");
					
					// The tween options below are read only when amount_tweens is present.
					if (data.ContainsKey("repeat_tween"))
					{
						RepeatTween = data.Bool("repeat_tween");
					}
					if (data.ContainsKey("reset_tween_time_range") || data.ContainsKey("reset_tween_time"))
					{
						TweenResetRange = data.DoubleRangeRef("reset_tween_time");
					}
				}
				if (data.ContainsKey("filter_targets"))
				{
					var targetFiltersList = data.ListDictStrObj("filter_targets");
					// Each filter entry becomes one EffectFilterParams; the list starts empty, so
					// TargetFilters is never null.
					foreach(var detail in targetFiltersList)
					{
						targetFilters.Add(new EffectFilterParams(detail));
					}
				}
				if (data.ContainsKey("time_stack_type"))
				{
					TimeStacking = EffectKeyDef.GetTimeStackType(data.GetString("time_stack_type"));
				}
				if (data.ContainsKey("stack_across_effects"))
				{
					StackAcrossEffects = data.Bool("stack_across_effects");
				}
				if (data.ContainsKey("formation_arrows_for_effected_only"))
				{
					FormationArrowsForEffectedOnly = data.Bool("formation_arrows_for_effected_only");
				}
				// Null unless growth, base_amount and factor are all present; values round to
				// nearest.
				LevelGrowth = LevelGrowth.ReadFromDetails(data, "growth", "base_amount", "factor", LevelGrowth.RoundMode.Round);
				if (data.ContainsKey("override_key_desc"))
				{
					OverrideKeyDescription = data.GetString("override_key_desc");
				}
				if (data.ContainsKey("target_dead"))
				{
					TargetDeadHeroes = data.Bool("target_dead");
				}
				if (data.ContainsKey("target_escorts"))
				{
					TargetEscorts = data.Bool("target_escorts");
				}
				if (data.ContainsKey("target_empty_slots"))
				{
					TargetEmptySlots = data.Bool("target_empty_slots");
				}
			}
			
			// Runs even when data is null; stays null when the string has no standalone
			// placeholder parameter, which makes LevelParamReplacementKey null too.
			EffectLevelInfo = EffectStringLevelingParamInfo.TryGetEffectLevelInfo(OriginalEffectString, "$(level_amount)");
		}
		
		/// <summary>
		/// Full data dictionary. 
		/// Do not change it unless you want the vicious bugs.
		/// It's expected to behave as readonly with Data accessing members.
		/// </summary>
		public Dictionary<string, object> Data 
		{
			get { return data; }
		}
		
		public EffectTargetParams Target
		{
			get { return target; }
		}
		
		public List<EffectFilterParams> TargetFilters
		{
			get { return targetFilters; }
		}
		
		public EffectKeyDef Def
		{
			get; private set;
		}
		
		public string LevelParamReplacementKey
		{
			get { return EffectLevelInfo == null ? null : EffectLevelInfo.ReplacementKey; }
		}
	}
}
