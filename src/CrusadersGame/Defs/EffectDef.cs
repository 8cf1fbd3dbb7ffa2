/*
 * Builds effect definitions and turns them into readable description text. A definition comes
 * either from a loaded data dictionary through ReadData, or from a single effect string through
 * GetEffectDefFromString, which returns an existing definition when the string is a numeric ID and
 * otherwise creates a generated one with a temporary ID. ReadData applies the definition-level
 * properties, builds one EffectKeyParams per effect key, merges effect key data into
 * DescriptionData with any level replacement parameters, and then calls Init to derive the
 * formation and DPS flags. The description methods create a sub-description and mark the
 * parameters that take a bonus. They then append extra phrases for buff-driven effects such as
 * health multipliers, and a note when the effect is applied at a reduced rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
	public class EffectDef : DataDef
	{
		public enum EffectBuffType
		{
			Buff,
			Debuff,
			Dynamic
		}

		/// <summary>
		/// Matches a bare integer with an optional "effect_def," prefix; the last group holds the
		/// digits, so both "effect_def,42" and "42" yield 42.
		/// </summary>
		private static readonly Regex FromEffectDefRegex = new Regex("^(effect_def,)?(\\d+)$");
		/// <summary>
		/// Static counter shared by every generated definition; each one takes the current value as
		/// its ID and then increments the counter.
		/// </summary>
		public static int NextAvailableTmpID;
		public string FlavourText = string.Empty;
		public string Description = string.Empty;
		/// <summary>
		/// After ReadData or the string constructor this holds at least one entry, because ReadData
		/// adds a placeholder when no effect keys are given.
		/// </summary>
		public List<EffectKeyParams> EffectKeyParams;
		public List<EffectRequirement> Requirements;
		public Dictionary<string, object> Properties = new Dictionary<string, object>();
		public int GraphicId;
		public bool DisplayOutgoingBonus = true;
		public bool IsDuplicatable = true;
		public bool CanHaveCOTUApplied = true;
		public bool ShowIncomingDescription = true;
		public bool IsDataBackedEffectDef = true;
		/// <summary>
		/// Maps a level replacement parameter name to its leveling info. It is filled while
		/// DescriptionData is built, and AddEffectLevelParamsTo reads it; when two effect keys
		/// report the same name, the later one wins.
		/// </summary>
		private Dictionary<string, EffectKeyLevelingParam> descriptionLevelReplacements = new Dictionary<string, EffectKeyLevelingParam>();
		/// <summary>
		/// Values substituted into Description when the text is rendered, merged from the effect
		/// keys' data.
		/// </summary>
		public Dictionary<string, object> DescriptionData;
		public bool RequiresOwnerSlot;
		public string TrackingName;
		public EffectBuffType BuffType;
		public EffectApplyTimerInfo GlobalTimerInfo;
		public string EffectsPoolName;
		public bool UseOutgoingDescriptionAlways;
		public bool IndividualTargetTimersDesc;

		/// <summary>
		/// Maps a buff effect key found on the effect owner to the effect key used to build an
		/// extra description phrase; GetAdditionalEffectAmount computes the amount for this key.
		/// </summary>
		public static readonly Dictionary<string, string> AddedEffectFromBuffEffect = new Dictionary<string, string>
		{
			{ "add_health_mult_to_formation_ability", "health_mult" }
		};
		/// <summary>
		/// Same mapping for the global DPS buff, kept separate so GetAllAdditionalEffectStrings
		/// lists these phrases after the health ones.
		/// </summary>
		public static readonly Dictionary<string, string> AddedGlobalEffectFromBuffEffect = new Dictionary<string, string>
		{
			{ "add_percent_global_dps_to_formation_abilities", "global_dps_mult_fa_amount_percent" }
		};
		/// <summary>
		/// Property keys copied from the definition's properties into every effect key's data
		/// before EffectKeyParams are built, so each effect key inherits a definition-level
		/// "for_time".
		/// </summary>
		private static readonly HashSet<string> copyToEffectKeys = new HashSet<string>
		{
			"for_time",
		};

		public EffectDef()
			: base(null)
		{
			// Created in the base constructor so that ReadData and the other constructors can fill
			// it through GlobalTimerInfo.ReadData.
			GlobalTimerInfo = new EffectApplyTimerInfo(this);
		}

		public EffectDef(Dictionary<string, object> data)
			: this()
		{
			// With null data nothing is read, and only the defaults and the timer info are set.
			if (data != null)
			{
				ReadData(data);
			}
		}

		private EffectDef(string effectString, Dictionary<string, object> data)
			: this()
		{
			// Marks the definition as built from a string rather than from a data record.
			IsDataBackedEffectDef = false;
			ReadDataForSingleEffectString(effectString, data);
		}

		/// <summary>
		/// A data dictionary's "effect_string" overrides the effectString argument. A numeric match
		/// returns the shared definition from the data set, for example "effect_def,7" returns
		/// definition 7. Any other string creates a new generated definition on every call, and a
		/// null string returns null.
		/// </summary>
		public static EffectDef GetEffectDefFromString(string effectString, Dictionary<string, object> data = null)
		{
			if (data != null && data.ContainsKey("effect_string"))
			{
				effectString = SafeRead.GetString(data, "effect_string");
			}
			if (effectString == null)
			{
				return null;
			}
			Match match = FromEffectDefRegex.Match(effectString);
			if (match.Success)
			{
				// The last group is used because group 1 is the optional prefix and may be empty.
				return CrusadersGameDataSet.Instance.GetEffectDefByID(int.Parse(match.Groups[match.Groups.Count - 1].Value));
			}
			return new EffectDef(effectString, data);
		}

		public static EffectDef GetEffectDefFromJSONObject(object jsonObj)
		{
			// A string is treated as an effect string, and a dictionary as data that may carry
			// "effect_string"; null and any other type return null.
			if (jsonObj is string)
			{
				return GetEffectDefFromString((string)jsonObj, null);
			}
			if (jsonObj is Dictionary<string, object>)
			{
				return GetEffectDefFromString(null, (Dictionary<string, object>)jsonObj);
			}
			return null;
		}

		public bool Generated { get; internal set; }

		public EffectKeyParams BaseEffectKeyParams
		{
			get
			{
				// Returns null when there are no entries rather than throwing.
				return (EffectKeyParams.Count == 0) ? null : EffectKeyParams[0];
			}
		}

		public bool IsFormationAbility { get; set; }

		public bool HasFormationComponents { get; private set; }

		public bool HasDPSEffects { get; private set; }

		public bool ShowOutgoingDescription { get; set; }

		public override void ReadData(Dictionary<string, object> data)
		{
			// Resets Generated because the string path sets it to true.
			Generated = false;
			if (data.ContainsKey("id"))
			{
				ID = SafeRead.Int(data, "id");
			}
			if (data.ContainsKey("requirements"))
			{
				Requirements = (from d in SafeRead.ListDictStrObj(data, "requirements")
					select new EffectRequirement(d)).ToList();
			}
			if (data.ContainsKey("graphic_id"))
			{
				GraphicId = SafeRead.Int(data, "graphic_id");
			}
			List<Dictionary<string, object>> list = null;
			// A missing "effect_keys" key yields an empty list, which later receives the
			// placeholder entry.
			list = data.ContainsKey("effect_keys") ? SafeRead.ListDictStrObj(data, "effect_keys") : new List<Dictionary<string, object>>();
			// Defaults to true on every read; only an explicit "show_outgoing_description"
			// property turns it off.
			ShowOutgoingDescription = true;
			if (data.ContainsKey("properties"))
			{
				Properties = SafeRead.DictStrObj(data, "properties");
				if (Properties.ContainsKey("debuff") && SafeRead.Bool(Properties, "debuff"))
				{
					BuffType = EffectBuffType.Debuff;
				}
				// Checked after "debuff", so Dynamic wins when both are true. When neither is set,
				// BuffType keeps its current value, Buff by default.
				if (Properties.ContainsKey("dynamic_buff_type") && SafeRead.Bool(Properties, "dynamic_buff_type"))
				{
					BuffType = EffectBuffType.Dynamic;
				}
				if (Properties.ContainsKey("dont_duplicate"))
				{
					IsDuplicatable = !SafeRead.Bool(Properties, "dont_duplicate");
				}
				if (Properties.ContainsKey("dont_apply_cotu"))
				{
					CanHaveCOTUApplied = !SafeRead.Bool(Properties, "dont_apply_cotu");
				}
				if (Properties.ContainsKey("display_outgoing_bonus"))
				{
					DisplayOutgoingBonus = SafeRead.Bool(Properties, "display_outgoing_bonus");
				}
				// The timer info reads its own keys from the same property dictionary.
				GlobalTimerInfo.ReadData(Properties);
				foreach (string copyToEffectKey in copyToEffectKeys)
				{
					if (!Properties.ContainsKey(copyToEffectKey))
					{
						continue;
					}
					// Writes into the same dictionaries that are passed to EffectKeyParams below,
					// which is why properties must be read before the effect keys are built.
					foreach (Dictionary<string, object> item in list)
					{
						item[copyToEffectKey] = Properties[copyToEffectKey];
					}
				}
				if (Properties.ContainsKey("effect_pool_name"))
				{
					EffectsPoolName = SafeRead.GetString(Properties, "effect_pool_name");
				}
				if (Properties.ContainsKey("use_outgoing_description"))
				{
					UseOutgoingDescriptionAlways = SafeRead.Bool(Properties, "use_outgoing_description");
				}
				if (Properties.ContainsKey("show_outgoing_description"))
				{
					ShowOutgoingDescription = SafeRead.Bool(Properties, "show_outgoing_description");
				}
				if (Properties.ContainsKey("requires_owner_slot"))
				{
					RequiresOwnerSlot = SafeRead.Bool(Properties, "requires_owner_slot");
				}
				if (Properties.ContainsKey("tracking_name"))
				{
					TrackingName = SafeRead.GetString(Properties, "tracking_name");
				}
				if (Properties.ContainsKey("show_incoming"))
				{
					ShowIncomingDescription = SafeRead.Bool(Properties, "show_incoming");
				}
				if (Properties.ContainsKey("individual_target_timers_desc"))
				{
					IndividualTargetTimersDesc = SafeRead.Bool(Properties, "individual_target_timers_desc");
				}
			}
			EffectKeyParams = (from effectData in list
				select new EffectKeyParams(this, effectData)).ToList();
			if (EffectKeyParams.Count == 0)
			{
				// Placeholder so BaseEffectKeyParams and the description code always have an entry
				// to work with.
				EffectKeyParams.Add(new EffectKeyParams(this, "no_effect_strings_present", null));
			}
			// Without a description, DescriptionData is not rebuilt and stays null on a fresh
			// definition; Init still runs so the flags are set.
			if (!data.ContainsKey("description"))
			{
				Init();
				return;
			}
			DescriptionData = new Dictionary<string, object>();
			Description = CrusadersGameDataSet.LocalizeString(SafeRead.GetString(data, "description"));
			descriptionLevelReplacements.Clear();
			// Only the chosen effect key feeds the description. For example, index 1 with three
			// keys uses the second key's data. An out-of-range index leaves DescriptionData empty
			// with no level replacements.
			if (Properties.ContainsKey("desc_values_from_effect_index"))
			{
				int descEffectIndex = SafeRead.Int(Properties, "desc_values_from_effect_index");
				if (descEffectIndex >= 0 && descEffectIndex < EffectKeyParams.Count)
				{
					EffectKeyParams effectKeyParams = EffectKeyParams[descEffectIndex];
					DescriptionData.SetFrom(effectKeyParams.Data);
					// The raw effect string is removed because it is passed to
					// ProcessEffectStringAndData separately and is not a description value.
					DescriptionData.Remove("effect_string");
					EffectKeyDef.EffectStringInfo effectStringInfo = EffectKeyDef.ProcessEffectStringAndData(SafeRead.GetString(effectKeyParams.Data, "effect_string"), DescriptionData, false, string.Empty, false, effectKeyParams.LevelParamReplacementKey);
					if (effectStringInfo.LevelReplacementParamName != null)
					{
						descriptionLevelReplacements[effectStringInfo.LevelReplacementParamName] = new EffectKeyLevelingParam
						{
							Info = effectKeyParams.EffectLevelInfo,
							Growth = effectKeyParams.LevelGrowth
						};
					}
				}
			}
			else
			{
				// In indexed mode the first key's data goes in unsuffixed, and each later key's
				// data gets a 1-based "___N" suffix, so "amount" from the second key becomes
				// "amount___2". Without indexed mode, later keys overwrite earlier values of the
				// same name.
				bool indexedEffectProperties = Properties.ContainsKey("indexed_effect_properties") && SafeRead.Bool(Properties, "indexed_effect_properties");
				for (int i = 0; i < EffectKeyParams.Count; i++)
				{
					EffectKeyParams effectKeyParams = EffectKeyParams[i];
					if (i > 0 && indexedEffectProperties)
					{
						{
							foreach (KeyValuePair<string, object> datum in effectKeyParams.Data)
							{
								DescriptionData[datum.Key + "___" + (i + 1)] = datum.Value;
							}
							EffectKeyDef.EffectStringInfo suffixedStringInfo = EffectKeyDef.ProcessEffectStringAndData(SafeRead.GetString(effectKeyParams.Data, "effect_string"), DescriptionData, false, "___" + (i + 1), false, effectKeyParams.LevelParamReplacementKey);
							if (suffixedStringInfo.LevelReplacementParamName != null)
							{
								descriptionLevelReplacements[suffixedStringInfo.LevelReplacementParamName] = new EffectKeyLevelingParam
								{
									Info = effectKeyParams.EffectLevelInfo,
									Growth = effectKeyParams.LevelGrowth
								};
							}
							// Skips the unsuffixed merge below, so suffixed keys never overwrite
							// the first key's values.
							continue;
						}
					}
					DescriptionData.SetFrom(effectKeyParams.Data);
					EffectKeyDef.EffectStringInfo effectStringInfo = EffectKeyDef.ProcessEffectStringAndData(SafeRead.GetString(effectKeyParams.Data, "effect_string"), DescriptionData, false, string.Empty, false, effectKeyParams.LevelParamReplacementKey);
					if (effectStringInfo.LevelReplacementParamName != null)
					{
						descriptionLevelReplacements[effectStringInfo.LevelReplacementParamName] = new EffectKeyLevelingParam
						{
							Info = effectKeyParams.EffectLevelInfo,
							Growth = effectKeyParams.LevelGrowth
						};
					}
				}
				// Only the unsuffixed "effect_string" is removed; suffixed copies such as
				// "effect_string___2" stay in DescriptionData.
				DescriptionData.Remove("effect_string");
			}
			Init();
		}

		/// <summary>
		/// The text comes from the effect key definition's normal description unless data supplies
		/// "description". DescriptionData is a copy of data, so processing the string does not
		/// change the caller's dictionary.
		/// </summary>
		private void ReadDataForSingleEffectString(string effectString, Dictionary<string, object> data)
		{
			if (data == null)
			{
				data = new Dictionary<string, object>();
			}
			string effectKey = CrusadersUtils.EffectKey(effectString);
			EffectKeyDef effectKeyDefByKey = CrusadersGameDataSet.Instance.GetEffectKeyDefByKey(effectKey);
			Generated = true;
			// Generated definitions take IDs from the shared temporary counter instead of the data
			// set.
			ID = NextAvailableTmpID++;
			Requirements = null;
			EffectKeyParams = new List<EffectKeyParams>
			{
				new EffectKeyParams(this, effectString, data)
			};
			Description = effectKeyDefByKey.GetDescriptionString(EffectDescription.DescriptionType.Normal);
			if (data.ContainsKey("description"))
			{
				Description = SafeRead.GetString(data, "description");
			}
			DescriptionData = new Dictionary<string, object>(data);
			EffectKeyDef.EffectStringInfo effectStringInfo = EffectKeyDef.ProcessEffectStringAndData(effectString, DescriptionData, false, string.Empty, false, EffectKeyParams[0].LevelParamReplacementKey);
			if (effectStringInfo.LevelReplacementParamName != null)
			{
				descriptionLevelReplacements[effectStringInfo.LevelReplacementParamName] = new EffectKeyLevelingParam
				{
					Info = EffectKeyParams[0].EffectLevelInfo,
					Growth = EffectKeyParams[0].LevelGrowth
				};
			}
			Init();
		}

		private void Init()
		{
			// True when any effect key targets the formation, has target filters, or turns off
			// when benched; when any requirement is a formation requirement; or when the owner
			// slot is required.
			HasFormationComponents = EffectKeyParams.Any((EffectKeyParams ekp) => (ekp.Target != null && ekp.Target.IsFormationTarget) || (ekp.TargetFilters != null && ekp.TargetFilters.Count > 0) || ekp.Def.TurnOffWhenBenched) || (Requirements != null && Requirements.Any((EffectRequirement req) => req.IsFormationRequirement)) || RequiresOwnerSlot;
			// An explicit "is_formation_ability" property overrides the derived value in both
			// directions.
			if (Properties != null && Properties.ContainsKey("is_formation_ability"))
			{
				IsFormationAbility = SafeRead.Bool(Properties, "is_formation_ability");
			}
			else
			{
				// Otherwise an effect key that is a formation effect is enough, even without
				// formation components.
				IsFormationAbility = HasFormationComponents || EffectKeyParams.Any((EffectKeyParams ekp) => ekp.Def.IsFormationEffect);
			}
			HasDPSEffects = EffectKeyParams.Any((EffectKeyParams ekp) => ekp.Def.IsDPSEffect);
		}

		public string GetEffectDescription(EffectDescription source, EffectDescription.DescriptionType type, double bonus = 1.0, bool addBonusStrings = true, double appliedRate = 1.0)
		{
			// Uses the definition's own description text and data; GetCustomEffectDescription
			// passes other text through the same path.
			return GetEffectDescriptionInternal(source, Description, DescriptionData, type, bonus, addBonusStrings, appliedRate);
		}

		private string GetEffectDescriptionInternal(EffectDescription source, string description, Dictionary<string, object> descriptionData, EffectDescription.DescriptionType type, double bonus = 1.0, bool addBonusStrings = true, double appliedRate = 1.0)
		{
			// A sub-description of the caller's source is used so the controller, source and
			// target settings carry over.
			EffectDescription effectDescription = source.GetNewSubDescription();
			effectDescription.Bonus = bonus;
			effectDescription.InitFromDescriptionString(description, descriptionData);
			foreach (EffectKeyParams effectKeyParams in EffectKeyParams)
			{
				// Bonus parameters come from the key definition's BonusKeys when present;
				// otherwise they come from the amount keys of the original effect key, and a key
				// with neither adds nothing.
				if (effectKeyParams.Def.BonusKeys != null)
				{
					if (effectDescription.AdditionalBonusAppliedParams == null)
					{
						effectDescription.AdditionalBonusAppliedParams = new HashSet<string>();
					}
					effectDescription.AdditionalBonusAppliedParams.AddRange(effectKeyParams.Def.BonusKeys);
				}
				else if (EffectKeyDef.GetAmountKeysForEffect(effectKeyParams.OriginalEffectKey).Count() > 0)
				{
					if (effectDescription.AdditionalBonusAppliedParams == null)
					{
						effectDescription.AdditionalBonusAppliedParams = new HashSet<string>();
					}
					effectDescription.AdditionalBonusAppliedParams.AddRange(EffectKeyDef.GetAmountKeysForEffect(effectKeyParams.OriginalEffectKey));
				}
			}
			string text = effectDescription.GetDescription();
			foreach (string additionalEffectStringDescription in GetAdditionalEffectStringDescriptions(source, bonus))
			{
				// Each buff-driven phrase is appended with " and ", for example "X and Y".
				text = text + " and " + additionalEffectStringDescription;
			}
			// For example, an appliedRate of 0.5 appends "(Applied at 50% rate of original)" on a
			// new line; a rate of exactly 1.0 adds no note.
			if (appliedRate != 1.0)
			{
				text = text + "\n(Applied at " + Math.Round(appliedRate * 100.0) + "% rate of original)";
			}
			return text;
		}

		public string GetCustomEffectDescription(CrusadersGameController controller, string customDesc, Dictionary<string, object> descriptionData, IEffectSource source, Hero targetHero = null, string overrideTargetName = null)
		{
			// Starts from 1.0, takes the source's multiplier bonus if it has one, and then runs
			// that value through the owner's "effect_bonuses_mult" chain, so a source implementing
			// both interfaces gets the chained result.
			double bonus = 1.0;
			if (source is IEffectBonus)
			{
				bonus = ((IEffectBonus)source).GetMultBonus();
			}
			if (source is IEffectOwner)
			{
				bonus = ((IEffectOwner)source).EffectKeys.GetEffectChainValue("effect_bonuses_mult", bonus, new EffectKeyQueryParams(controller));
			}
			EffectDescription effectDescription = new EffectDescription(controller, source, EffectDescription.DescriptionType.Normal);
			if (overrideTargetName != null)
			{
				effectDescription.TargetName = overrideTargetName;
			}
			if (targetHero != null)
			{
				effectDescription.SetTargetHero(targetHero);
			}
			return GetEffectDescriptionInternal(effectDescription, customDesc, descriptionData, EffectDescription.DescriptionType.Normal, bonus);
		}

		public string GetCustomEffectDescription(string customDesc, Dictionary<string, object> descriptionData, EffectDescription source, EffectDescription.DescriptionType type, double bonus = 1.0, bool addBonusStrings = true, double appliedRate = 1.0)
		{
			return GetEffectDescriptionInternal(source, customDesc, descriptionData, type, bonus, addBonusStrings, appliedRate);
		}

		/// <summary>
		/// Computes the bonus the same way as GetCustomEffectDescription, but renders the
		/// definition's own description.
		/// </summary>
		public string GetEffectDescription(CrusadersGameController controller, IEffectSource source, Hero targetHero = null, string overrideTargetName = null)
		{
			double bonus = 1.0;
			if (source is IEffectBonus)
			{
				bonus = ((IEffectBonus)source).GetMultBonus();
			}
			if (source is IEffectOwner)
			{
				bonus = ((IEffectOwner)source).EffectKeys.GetEffectChainValue("effect_bonuses_mult", bonus, new EffectKeyQueryParams(controller));
			}
			EffectDescription effectDescription = new EffectDescription(controller, source, EffectDescription.DescriptionType.Normal);
			if (overrideTargetName != null)
			{
				effectDescription.TargetName = overrideTargetName;
			}
			if (targetHero != null)
			{
				effectDescription.SetTargetHero(targetHero);
			}
			return GetEffectDescription(effectDescription, EffectDescription.DescriptionType.Normal, bonus);
		}

		private IEnumerable<string> GetAdditionalEffectStringDescriptions(EffectDescription source, double bonus)
		{
			// Only effect owners carry the buffs that produce extra phrases.
			if (!(source.Source is IEffectOwner))
			{
				return Enumerable.Empty<string>();
			}
			List<EffectTargetParams> allTargets = (from effect in EffectKeyParams
				where effect.Target != null
				select effect.Target).ToList();
			return GetAllAdditionalEffectStrings(source.Controller, ((IEffectOwner)source.Source).EffectKeys).Select(delegate(string effectString)
			{
				EffectDescription effectDesc = source.GetNewSubDescription();
				effectDesc.InitFromEffectString(effectString);
				bool hasTargets = false;
				if (allTargets.Count > 0)
				{
					hasTargets = true;
					// Plural when there are several targets, or a single target that is not the
					// owner itself.
					effectDesc.Plural = allTargets.Count > 1 || !allTargets[0].IsSelf;
					effectDesc.Bonus = bonus;
					effectDesc.TargetName = ConcatTargetDescriptions(effectDesc, allTargets);
				}
				string text = effectDesc.GetDescription();
				// Appends " for each <targets>" only when the phrase does not already mention its
				// target, its key definition allows a target description, and the effect is not
				// globally owned.
				if (hasTargets && !effectDesc.UsedParam("target") && !effectDesc.Def.NoTargetDescription && effectDesc.Def.Owner != EffectKeyDef.EffectKeyOwner.Global)
				{
					text = text + " for each " + ConcatTargetDescriptions(source, allTargets, false);
				}
				return text;
			});
		}

		public double? GetAdditionalEffectAmount(CrusadersGameController controller, EffectKeyCollection buffs, string buffEffectKey)
		{
			// Without a controller or a buff collection there is nothing to query, so no amount is
			// returned.
			if (controller == null || buffs == null)
			{
				return null;
			}
			switch (buffEffectKey)
			{
			case "add_health_mult_to_formation_ability":
			{
				double effectKeyValue = buffs.GetEffectKeyValue("add_health_mult_to_formation_ability", null, 1.0, EffectKeyCombineMode.Multiplicative, new EffectKeyQueryParams(controller));
				// Multipliers combine starting from 1.0 and are converted to a whole percentage;
				// 1.25 gives floor(25) = 25. A value of 1.0 or less returns null.
				return (effectKeyValue > 1.0) ? (double?)Math.Floor((effectKeyValue - 1.0) * 100.0) : null;
			}
			case "add_percent_global_dps_to_formation_abilities":
			{
				double globalDpsPercent = buffs.GetEffectKeyValue("add_percent_global_dps_to_formation_abilities", null, 0.0, EffectKeyCombineMode.Additive, new EffectKeyQueryParams(controller));
				// Percentages add up from 0.0, and only a positive total is returned.
				return (globalDpsPercent > 0.0) ? (double?)globalDpsPercent : null;
			}
			default:
				// Keys other than the two mapped buffs produce no amount.
				return null;
			}
		}

		public List<string> GetAllAdditionalEffectStrings(CrusadersGameController controller, EffectKeyCollection buffs)
		{
			// Health-derived strings are added before global DPS strings.
			List<string> list = new List<string>();
			AddAdditionalEffectStringsToList(controller, buffs, AddedEffectFromBuffEffect, list);
			AddAdditionalEffectStringsToList(controller, buffs, AddedGlobalEffectFromBuffEffect, list);
			return list;
		}

		private void AddAdditionalEffectStringsToList(CrusadersGameController controller, EffectKeyCollection buffs, Dictionary<string, string> addedEffectFromBuffEffect, List<string> ret)
		{
			foreach (string key in addedEffectFromBuffEffect.Keys)
			{
				double? additionalEffectAmount = GetAdditionalEffectAmount(controller, buffs, key);
				if (additionalEffectAmount.HasValue)
				{
					// Produces an effect string such as "health_mult,25", where the amount is the
					// value computed for that buff.
					ret.Add(addedEffectFromBuffEffect[key] + "," + additionalEffectAmount);
				}
			}
		}

		private string ConcatTargetDescriptions(EffectDescription baseDesc, List<EffectTargetParams> targets, bool? plural = null)
		{
			// Joins the target descriptions with " and ", for example "Hero A and Hero B".
			return string.Join(" and ", targets.Select((EffectTargetParams target) => target.GetTargetDescription(baseDesc, plural)).ToArray());
		}

		public void AddEffectLevelParamsTo(EffectDescription effectDesc, EffectKeyLevelingParam? additionalInfo = null)
		{
			foreach (string key in descriptionLevelReplacements.Keys)
			{
				EffectKeyLevelingParam effectKeyLevelingParam = descriptionLevelReplacements[key];
				if (additionalInfo.HasValue)
				{
					// Merges the caller's extra leveling info into a copy of each stored entry
					// before handing it to the description.
					effectKeyLevelingParam = effectKeyLevelingParam.AddInfoFrom(additionalInfo.Value);
				}
				effectDesc.AddLevelReplacementInfo(key, effectKeyLevelingParam);
			}
		}

		/// <summary>
		/// Nothing needs resolving after every definition has loaded.
		/// </summary>
		public override void AllDataLoaded()
		{
		}
	}
	public static class EffectKeyDefHelpers
	{
		public static bool StackingResetsOthers(this EffectKeyDef.EffectKeyTimeStacking stacking)
		{
			// True for both stacking modes that reset other timers, and false for every other
			// mode.
			return stacking == EffectKeyDef.EffectKeyTimeStacking.NoneAndResetOthers || stacking == EffectKeyDef.EffectKeyTimeStacking.NoneAndAlwaysResetOthers;
		}
	}
}
