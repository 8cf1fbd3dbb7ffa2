/*
 * Builds slot-targeted and formation-wide effects from data and applies whichever set is current.
 * SlotEffects first parses the shared effect list. It then builds one SlotEffectsSet from the top
 * level, or one per area entry; each set maps formation slot numbers to effects by index into that
 * list and holds candidate global effect sets. ApplyEffects records the controller, applies every
 * slot effect of the current set to its slot and applies one randomly chosen global set to the
 * campaign data. It can also create a timer that calls ReapplyEffects. RemoveEffects unapplies
 * everything and clears the controller, which later timer callbacks check.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.GameScreen;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using UnityGameEngine.Utilities;
using CrusadersGame.GameChanges;
using CrusadersGame.GameUtils;

namespace CrusadersGame.GameChanges
{
	/// <summary>
	/// One area's configuration; its entries reference the SlotEffect objects held by SlotEffects,
	/// so the same instance can sit in several sets and slots.
	/// </summary>
	public class SlotEffectsSet : GameRules.MinAreaChange, IComparable<SlotEffectsSet>
	{
		/// <summary>
		/// Keyed by formation slot number; a slot listed under several entries, or twice in one
		/// entry, collects each effect in order, duplicates included.
		/// </summary>
		public Dictionary<int, List<SlotEffect>> EffectsBySlot = new Dictionary<int, List<SlotEffect>>();
		/// <summary>
		/// Each inner list is one candidate; ApplyEffects picks one of them at random.
		/// </summary>
		public List<List<SlotEffect>> GlobalEffectSets = new List<List<SlotEffect>>();

		public SlotEffectsSet(Dictionary<string, object> data, List<SlotEffect> effectList)
		{
			if (data.ContainsKey("min_area"))
			{
				this.MinArea = SafeRead.Int(data, "min_area");
			}

			List<Dictionary<string, object>> effectData = null;

			if (data.ContainsKey("slot_effects"))
			{
				effectData = SafeRead.ListDictStrObj(data, "slot_effects");
			}
			// When both keys are present, slots_by_effect replaces slot_effects rather than
			// merging with it.
			if (data.ContainsKey("slots_by_effect"))
			{
				effectData = SafeRead.ListDictStrObj(data, "slots_by_effect");
			}

			if (effectData != null)
			{
				foreach (Dictionary<string, object> slotEffectData in effectData)
				{
					// Entries that lack effect_index or slots are skipped without notice.
					if (slotEffectData.ContainsKey("effect_index") && slotEffectData.ContainsKey("slots"))
					{
						int effectIndex = SafeRead.Int(slotEffectData, "effect_index");

						// An index outside effectList skips the whole entry.
						if (effectIndex >= 0 && effectIndex < effectList.Count)
						{
							SlotEffect slotEffect = effectList[effectIndex];
							List<int> slots = SafeRead.ListInt(slotEffectData, "slots");

							foreach (int slot in slots)
							{
								if (!this.EffectsBySlot.ContainsKey(slot))
								{
									this.EffectsBySlot[ slot ] = new List<SlotEffect>();
								}
								this.EffectsBySlot[ slot ].Add(slotEffect);
							}
						}
					}
				}
			}

			// global_effects adds one fixed candidate and random_global_effect_sets adds more, so
			// with both present the fixed list is only one of the choices.
			if (data.ContainsKey("global_effects"))
			{
				List<SlotEffect> globalEffectSet = new List<SlotEffect>();

				List<int> globalEffectIndices = SafeRead.ListInt(data, "global_effects");

				foreach (int globalEffectIndex in globalEffectIndices)
				{
					globalEffectSet.Add(effectList[globalEffectIndex]);
				}

				this.GlobalEffectSets.Add(globalEffectSet);
			}

			if (data.ContainsKey("random_global_effect_sets"))
			{
				if (data[ "random_global_effect_sets" ] is List<object>)
				{
					foreach (object globalSetObj in (List<object>)data[ "random_global_effect_sets" ])
					{
						// Non-list entries are skipped; each index is parsed from its text form,
						// so any numeric type whose text is an integer is accepted.
						if (globalSetObj is List<object>)
						{
							List<SlotEffect> globalEffectSet = new List<SlotEffect>();

							foreach (object effectIndexObj in (List<object>)globalSetObj)
							{
								int effectIndex = int.Parse(effectIndexObj.ToString());

								globalEffectSet.Add(effectList[effectIndex]);
							}

							this.GlobalEffectSets.Add(globalEffectSet);
						}
					}
				}
			}
		}

		/// <summary>
		/// Ordering is left entirely to the base area-change comparison.
		/// </summary>
		public int CompareTo(SlotEffectsSet other)
		{
			return base.CompareTo(other);
		}
	}

	public class SlotEffects : GameRules.ChangeByArea<SlotEffectsSet>, IActiveGameChange
	{
		private string sourceName;
		private CrusadersGameController controller;
		private SimpleTimer reapplyTimer = new SimpleTimer();
		/// <summary>
		/// Null means no reapply; otherwise First and Second bound the random reapply delay.
		/// </summary>
		private RefPair<double,double> reapplyTimeRange;

		private List<SlotEffect> effectList = new List<SlotEffect>();
		/// <summary>
		/// Effects created by the latest ApplyEffects; RemoveEffects unapplies and clears them.
		/// </summary>
		private List<Effect> activeSlotEffects = new List<Effect>();

		public SlotEffects(Dictionary<string, object> data, string sourceName)
		{
			this.sourceName = sourceName;

			this.ReadLoopAt(data);

			if (data.ContainsKey("effects"))
			{
				List<Dictionary<string, object>> effectsData = SafeRead.ListDictStrObj(data, "effects");

				foreach(Dictionary<string, object> effect in effectsData)
				{
					// The top-level flag is written into each effect's own dictionary, changing
					// the input data, before the SlotEffect reads it.
					if (data.ContainsKey("always_show_effect_graphic"))
					{
						effect[ "always_show_effect_graphic" ] = data[ "always_show_effect_graphic" ];
					}
					this.effectList.Add(new SlotEffect(this, effect));
				}
			}

			if (data.ContainsKey("type"))
			{
				string type = SafeRead.GetString(data, "type");

				// slot_effects reads one set from the top-level dictionary and
				// slot_effects_by_area reads one set per area_slot_effects entry; any other type
				// leaves no sets.
				if (type == "slot_effects")
				{
					this.AddChange(new SlotEffectsSet(data, this.effectList));
				}
				if (type == "slot_effects_by_area")
				{
					if (data.ContainsKey("area_slot_effects"))
					{
						List<Dictionary<string, object>> effectSets = SafeRead.ListDictStrObj(data, "area_slot_effects");

						foreach (Dictionary<string, object> effectSetData in effectSets)
						{
							this.AddChange(new SlotEffectsSet(effectSetData, this.effectList));
						}
					}
				}
			}

			if (data.ContainsKey("reapply_timer"))
			{
				if (data[ "reapply_timer" ] is string)
				{
					string[] reApplyTimes = SafeRead.GetString(data, "reapply_timer").Split(new char[] { ',' });

					// A string such as "5,15" gives a random delay between 5 and 15; a string with
					// any other number of parts leaves the range null, so no reapply happens.
					if (reApplyTimes.Length == 2)
					{
						this.reapplyTimeRange = new RefPair<double, double>(double.Parse(reApplyTimes[ 0 ]), double.Parse(reApplyTimes[ 1 ]));
					}
				}
				else
				{
					// A plain number gives a fixed delay, with both bounds equal.
					double reApplyTime = SafeRead.Double(data, "reapply_timer");
					this.reapplyTimeRange = new RefPair<double, double>(reApplyTime, reApplyTime);
				}
			}
		}

		public string SourceName
		{
			get { return this.sourceName; }
		}
		public CrusadersGameController Controller
		{
			get { return this.controller; }
		}

		public IEnumerable<Effect> ActiveSlotEffects
		{
			get { return this.activeSlotEffects; }
		}

		public void ApplyEffects(CrusadersGameController controller)
		{
			// Stored first because ReapplyEffects and RemoveEffects read it; RemoveEffects later
			// sets it to null.
			this.controller = controller;

			SlotEffectsSet change = this.CurrentChange;

			if (change != null)
			{
				foreach (int slot in change.EffectsBySlot.Keys)
				{
					foreach (SlotEffect slotEffect in change.EffectsBySlot[ slot ])
					{
						// Each slot number is used directly as an index into
						// controller.Formation.Slots.
						Effect effect = new Effect(controller, slotEffect, slotEffect.EffectDef, controller.Formation.Slots[ slot ]);

						effect.OverrideOwnerName(controller.ActiveCampaignData.CurrentObjective.Name);
						effect.CheckRequirementsAndApply();

						this.activeSlotEffects.Add(effect);
					}
				}

				if (change.GlobalEffectSets.Count > 0)
				{
					// Uniform pick: with 3 candidate sets and a random value of 0.7, floor(2.1)
					// selects index 2.
					int effectSet = (int)System.Math.Floor(Utils.RandomDouble() * change.GlobalEffectSets.Count);

					List<SlotEffect> globalSetEffect = change.GlobalEffectSets[ effectSet ];

					foreach (SlotEffect globalEffect in globalSetEffect)
					{
						Effect effect = new Effect(controller, globalEffect, globalEffect.EffectDef, controller.ActiveCampaignData);

						effect.OverrideOwnerName(controller.ActiveCampaignData.CurrentObjective.Name);
						effect.CheckRequirementsAndApply();

						this.activeSlotEffects.Add(effect);
					}
				}
			}

			// The delay is First + r * (Second - First); for a range of 10..20 and r = 0.5 it is
			// 15. Each apply replaces the previous timer with a new one.
			if (this.reapplyTimeRange != null)
			{
				this.reapplyTimer = new SimpleTimer(
					(float)(this.reapplyTimeRange.First +
					(Utils.RandomDouble() * (this.reapplyTimeRange.Second - this.reapplyTimeRange.First))),
					this.ReapplyEffects);
			}
		}

		private void ReapplyEffects()
		{
			CrusadersGameController oldController = this.controller;

			// Effects already removed stay removed when a pending timer fires.
			if (oldController == null)
			{
				return;
			}

			this.RemoveEffects();

			// Reapplying reruns the random global-set choice and builds a timer with a new random
			// delay.
			this.ApplyEffects(oldController);

			this.controller.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default);
		}

		public void RemoveEffects()
		{
			// A null controller means nothing is applied, so repeated calls do nothing.
			if (this.controller != null)
			{
				foreach (Effect effect in this.activeSlotEffects)
				{
					effect.UnApply();
				}

				this.activeSlotEffects.Clear();

				this.controller = null;
			}
		}
	}
}
