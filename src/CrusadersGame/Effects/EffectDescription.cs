/*
 * Turns an effect's template text into display text for the game UI. An instance is first primed
 * by InitFromEffectString, which parses an effect string into an EffectKeyDef and picks its
 * description template, or by InitFromDescriptionString, which takes a template directly;
 * GetDescription throws until one of them has run. GetDescription localizes the template, then
 * scans it for $-placeholders and resolves each one in MakeReplacement using the data dictionary,
 * the source object, the target hero and game state reached through the controller. Nested text
 * such as target phrases, random effect lists and applied effects is rendered by sub-descriptions
 * that copy this instance's context. Every placeholder name resolved is recorded so callers can
 * later ask which parameters the text used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Effects
{
	/// <summary>
	/// Holds the state for rendering one description: parsed definition, parameter data, source,
	/// target, bonus multipliers and leveling info.
	/// </summary>
	public class EffectDescription
	{
		/// <summary>
		/// Selects which template def.GetDescriptionString returns; Short also makes the time_str
		/// and buffed_effect_time placeholders use compact time formatting.
		/// </summary>
		public enum DescriptionType
		{
			Normal,
			Short,
			Bonus
		}

		protected EffectDescription.DescriptionType type;

		/// <summary>
		/// Assigned only by InitFromEffectString or copied from a parent; an instance primed only
		/// by InitFromDescriptionString keeps whatever it already had, which is null for a fresh
		/// instance.
		/// </summary>
		private EffectKeyDef def;

		/// <summary>
		/// Parameter values that placeholders read by name; filled by AddData, by the Init methods'
		/// additionalData, by effect parsing and by evaluated leveling values.
		/// </summary>
		private Dictionary<string, object> data = new Dictionary<string, object>();

		/// <summary>
		/// Type-tested in several placeholders: as Hero, Monster, Area or BuffDef for names, as
		/// IEffectOwner for effect-key buffs, and as IEffectLevelSource in the constructor.
		/// </summary>
		private IEffectSource source;

		/// <summary>
		/// When non-null, wins over the source for $source and $target.
		/// </summary>
		public string TargetName;

		public Hero TargetHero;

		/// <summary>
		/// Multiplies "amount" and any key in AdditionalBonusAppliedParams when that value is
		/// stored as a double; with AdditiveCount, amount 50, Bonus 1.5 and AdditiveCount 2 display
		/// as 150.
		/// </summary>
		public double Bonus = 1.0;

		/// <summary>
		/// Second multiplier beside Bonus; GetTotalDescription sets it on a sub-description to show
		/// a total over several stacks.
		/// </summary>
		public int AdditiveCount = 1;

		/// <summary>
		/// Drives the $s, $es, $'s and $!s suffixes and pluralize_verb; targets_desc_plural sets it
		/// on the sub-description it creates.
		/// </summary>
		public bool Plural = false;

		/// <summary>
		/// Data keys besides "amount" that receive Bonus and AdditiveCount; filled from
		/// def.BonusKeys, else from the effect's amount keys, else left as inherited.
		/// </summary>
		public HashSet<string> AdditionalBonusAppliedParams;

		protected CrusadersGameController controller;

		/// <summary>
		/// Leveling info per data key, created lazily; at init each entry is combined with
		/// baseLevelReplacementInfo and evaluated into data under its key.
		/// </summary>
		private Dictionary<string, EffectKeyLevelingParam> levelReplacementInfos;

		/// <summary>
		/// Info combined into every keyed entry; its LevelSource is set by the public constructor
		/// when the source is an IEffectLevelSource, and AddLevelReplacementInfo with a null key
		/// merges into it.
		/// </summary>
		private EffectKeyLevelingParam baseLevelReplacementInfo = new EffectKeyLevelingParam
		{
			Info = null,
			Growth = null,
			LevelSource = null
		};

		/// <summary>
		/// Accumulates across every GetDescription call on this instance and is never cleared.
		/// </summary>
		private HashSet<string> usedParams = new HashSet<string>();

		/// <summary>
		/// Template before localization; placeholders are still unresolved here.
		/// </summary>
		protected string rawDescription;

		private bool inited;

		/// <summary>
		/// Three alternatives: group 1 matches "$$" for a literal dollar, group 2 matches "$(...)"
		/// whose inner text may hold a space-separated argument, group 3 matches "$" followed by
		/// word characters; "$(hero_name param0)" lands in group 2 and "$amount" in group 3.
		/// </summary>
		private static Regex replacementRegex = new Regex("(\\$\\$)|(\\$\\([^\\)]+\\))|(\\$\\w+)");

		/// <summary>
		/// Matches a trailing "___" plus digits so an indexed key such as "amount___2" is treated
		/// as "amount" when deciding whether bonuses apply, while the value is still read under the
		/// full key.
		/// </summary>
		private static Regex RemoveIndexPropertyForDescription = new Regex("___\\d+$");

		/// <summary>
		/// Target keys mapped to templates that contain their own placeholders; targets_desc
		/// expands them in a sub-description, so "Hero$es" becomes "Heroes" only when that
		/// sub-description is plural.
		/// </summary>
		private static Dictionary<string, string> effectTargetDescriptions = new Dictionary<string, string>

		{
			{
				"self",
				"$source"
			},

			{
				"self_slot",
				"$source"
			},

			{
				"col",
				"Hero$es in the same column as $source"
			},

			{
				"next_col",
				"Hero$es in the column in front of $source"
			},

			{
				"prev_col",
				"Hero$es in the column behind $source"
			},

			{
				"all",
				"all Hero$es in the formation"
			},

			{
				"all_slots",
				"all Hero$es in the formation"
			},

			{
				"adj",
				"Hero$es next to $source"
			},

			{
				"non_adj",
				"Hero$es not next to $source"
			},

			{
				"farthest_away",
				"Hero$es farthest away from $source"
			},

			{
				"next_two_col",
				"Hero$es in the two columns in front of $source"
			},

			{
				"crusader",
				"$(hero_name param0)"
			},

			{
				"crusaders_col",
				"Hero$es in the same column as $(hero_name param0)"
			},

			{
				"by_tags",
				"BY_TAGS_PLEASE_FILL_IN"
			},

			{
				"front_col",
				"Hero$es in the front-most column"
			},

			{
				"front_occupied_col",
				"Hero$es in the front-most occupied column"
			},

			{
				"behind",
				"Hero$es behind $source"
			},

			{
				"ahead",
				"Hero$es ahead of $source"
			},

			{
				"by_most_tags",
				"BY_MOST_TAGS_PLEASE_FILL_IN"
			},

			{
				"distance",
				"WITHIN_DISTANCE_PLEASE_FILL_IN"
			},

			{
				"other",
				"all other Hero$es in the formation"
			},

			{
				"edge",
				"Champions at the edge of the formation"
			},

			{
				"front_2_columns",
				"Champions in the front two columns of the formation"
			},

			{
				"back_column",
				"Champions in the rearmost column of the formation"
			},

			{
				"pixel_distance",
				"WITHIN_PIXEL_DISTANCE_PLEASE_FILL_IN"
			}
		};

		/// <summary>
		/// Requirement keys mapped to templates handed out by GetEffectRequirementDescription;
		/// their placeholders, such as $count_req_desc, are resolved by whichever description
		/// renders them.
		/// </summary>
		private static Dictionary<string, string> effectRequirementDescriptions = new Dictionary<string, string>

		{
			{
				"hero_in_formation",
				"when $(hero_name target_hero_id) is also in the formation"
			},

			{
				"formation_full",
				"when the formation is full"
			},

			{
				"formation_not_full",
				"when the formation is not full"
			},

			{
				"no_adjacent",
				"when no one is next to $source"
			},

			{
				"num_in_formation",
				"when there $count_req_desc Heroes in the formation"
			},

			{
				"no_front",
				"when no one is in front of $source"
			},

			{
				"no_adjacent_humans",
				"when there are no human Heroes next to $source"
			},

			{
				"has_adjacent",
				"when a Heroes is next to $source"
			},

			{
				"num_in_column",
				"when there $count_req_desc_only Heroes total in $(source)'s column"
			},

			{
				"other_crusaders_in_col_under_attack",
				"if a Hero in the same column as $source is being attacked"
			},

			{
				"any_crusaders_in_col_under_attack",
				"if any Hero in $source's column is being attacked"
			},

			{
				"crusader_behind",
				"when $(hero_name target_hero_id) is behind $source"
			},

			{
				"crusader_same_col",
				"when $(hero_name target_hero_id) is in the same column as $source"
			},

			{
				"crusader_ahead",
				"when $(hero_name target_hero_id) is ahead of $source"
			},

			{
				"num_adjacent",
				"when there $count_req_desc Heroes adjacent to $source"
			},

			{
				"in_front_col",
				"when $source is in the front column"
			},

			{
				"formation_not_moving",
				"when the formation is not moving"
			},

			{
				"crusaders_under_attack",
				"when $(general_any_all_crusaders_are) under attack"
			},

			{
				"formation_not_under_attack",
				"when the Formation is not under attack"
			},

			{
				"num_in_target_slots",
				"when there $count_req_desc_only Heroes total in the target slots"
			}
		};

		public EffectKeyDef Def
		{
			get
			{
				return this.def;
			}
		}

		public IEffectSource Source
		{
			get
			{
				return this.source;
			}
		}

		public CrusadersGameController Controller
		{
			get
			{
				return this.controller;
			}
		}

		/// <summary>
		/// Copy used for nested rendering; Bonus and AdditiveCount fall back to their field
		/// initializers (1.0 and 1), and rawDescription, inited and usedParams start fresh, so the
		/// copy must be initialized before GetDescription.
		/// </summary>
		private EffectDescription(EffectDescription parent)
		{
			this.controller = parent.controller;
			this.source = parent.source;
			this.type = parent.type;
			// The same HashSet object is shared with the parent, not duplicated.
			this.AdditionalBonusAppliedParams = parent.AdditionalBonusAppliedParams;
			this.Plural = parent.Plural;
			// The child owns its own dictionary object, so keys it adds or removes, as
			// random_effect_list does, do not touch the parent's data.
			this.data.SetFrom(parent.data);
			this.def = parent.def;
			this.TargetName = parent.TargetName;
			this.TargetHero = parent.TargetHero;
			this.baseLevelReplacementInfo = parent.baseLevelReplacementInfo;

			if (parent.levelReplacementInfos != null)
			{
				// Duplicated into a new dictionary so AddLevelReplacementInfo on the child leaves
				// the parent's map unchanged.
				this.levelReplacementInfos = new Dictionary<string, EffectKeyLevelingParam>(parent.levelReplacementInfos);
			}
		}

		public EffectDescription(CrusadersGameController controller, IEffectSource source, EffectDescription.DescriptionType type = EffectDescription.DescriptionType.Normal)
		{
			this.controller = controller;
			this.source = source;
			this.type = type;

			if (source is IEffectLevelSource)
			{
				this.baseLevelReplacementInfo.LevelSource = (IEffectLevelSource)source;
			}
		}

		/// <summary>
		/// Net effect is insert-or-replace, so a later AddData for the same key wins.
		/// </summary>
		public void AddData(string key, object d)
		{
			if (data.ContainsKey(key))
			{
				data.Remove(key);
			}

			this.data[key] = d;
		}

		/// <summary>
		/// A null target clears TargetHero but keeps any earlier TargetName.
		/// </summary>
		public void SetTargetHero(Hero target)
		{
			this.TargetHero = target;

			if (target != null)
			{
				this.TargetName = target.Def.Name;
			}
		}

		/// <summary>
		/// A non-null key merges with any existing entry for that key through AddInfoFrom instead
		/// of overwriting it; a null key merges into the base info that is applied to every keyed
		/// entry at init.
		/// </summary>
		public void AddLevelReplacementInfo(string replacementKey, EffectKeyLevelingParam levelParam)
		{
			if (replacementKey != null)
			{
				levelReplacementInfos = levelReplacementInfos ?? new Dictionary<string, EffectKeyLevelingParam>();

				if (levelReplacementInfos.ContainsKey(replacementKey))
				{
					levelParam = levelReplacementInfos[replacementKey].AddInfoFrom(levelParam);
				}

				levelReplacementInfos[replacementKey] = levelParam;
			}
			else
			{
				baseLevelReplacementInfo = baseLevelReplacementInfo.AddInfoFrom(levelParam);
			}
		}

		public EffectDescription GetNewSubDescription()
		{
			return new EffectDescription(this);
		}

		/// <summary>
		/// Order matters: additionalData is merged into data before parsing so the parser receives
		/// it, the amount override runs after parsing, and leveled values are written last so they
		/// replace anything earlier steps put under the same keys.
		/// </summary>
		public void InitFromEffectString(string effectString, Dictionary<string, object> additionalData = null, bool dataAmountOverridesKey = false, string overrideDescription = null)
		{
			this.inited = true;

			this.data.SetFrom(additionalData);
			string replacementKey = null;

			// Only the first entry in the dictionary's enumeration order supplies the replacement
			// key passed to the parser.
			if (levelReplacementInfos != null && levelReplacementInfos.Count > 0)
			{
				EffectKeyLevelingParam firstReplacement = levelReplacementInfos.Values.First();

				if (firstReplacement.Info != null)
				{
					replacementKey = firstReplacement.Info.ReplacementKey;
				}
			}

			var effect = EffectKeyDef.ProcessEffectStringAndData(effectString, data, false, string.Empty, false, replacementKey);
			this.def = effect.EffectKeyDef;

			// When dataAmountOverridesKey is true, additionalData must be non-null; the amount
			// from additionalData is then what placeholders read.
			if (dataAmountOverridesKey && additionalData.ContainsKey("amount"))
			{
				this.data["amount"] = SafeRead.Double(additionalData, "amount");
			}

			// Definition-declared bonus keys take precedence; if neither source yields keys the
			// set stays as it was, for example inherited from a parent description.
			if (def.BonusKeys != null)
			{
				AdditionalBonusAppliedParams = new HashSet<string>(def.BonusKeys);
			}
			else if (EffectKeyDef.GetAmountKeysForEffect(def.Key).Count() > 0)
			{
				AdditionalBonusAppliedParams = new HashSet<string>(EffectKeyDef.GetAmountKeysForEffect(def.Key));
			}

			// A supplied overrideDescription replaces the template the definition would give for
			// this type.
			this.rawDescription = overrideDescription ?? def.GetDescriptionString(type);

			if (levelReplacementInfos != null)
			{
				foreach (string param in levelReplacementInfos.Keys)
				{
					EffectKeyLevelingParam paramInfo = baseLevelReplacementInfo.AddInfoFrom(levelReplacementInfos[param]);

					if (paramInfo.Info != null)
					{
						// Values are evaluated against the active campaign, so they reflect
						// current levels at the time of init, not at the time of GetDescription.
						this.data[param] = paramInfo.Info.GetValueAsParamObject(paramInfo.LevelSource, paramInfo.Growth, controller.ActiveCampaignData);
					}
				}
			}
		}

		/// <summary>
		/// Skips effect parsing, so def and AdditionalBonusAppliedParams are not changed; leveled
		/// values are still evaluated into data the same way as in InitFromEffectString.
		/// </summary>
		public void InitFromDescriptionString(string rawDescription, Dictionary<string, object> additionalData = null)
		{
			this.inited = true;
			this.data.SetFrom(additionalData);
			this.rawDescription = rawDescription;

			if (levelReplacementInfos != null)
			{
				foreach (string param in levelReplacementInfos.Keys)
				{
					var paramInfo = baseLevelReplacementInfo.AddInfoFrom(levelReplacementInfos[param]);

					if (paramInfo.Info != null)
					{
						this.data[param] = paramInfo.Info.GetValueAsParamObject(paramInfo.LevelSource, paramInfo.Growth, controller.ActiveCampaignData);
					}
				}
			}
		}

		/// <summary>
		/// Localization happens before placeholder expansion, so localized templates may carry
		/// placeholders of their own.
		/// </summary>
		public string GetDescription()
		{
			if (!this.inited)
			{
				throw new Exception("Please call an InitXXXXX function on this EffectDescription first!");
			}
			string desc = CrusadersGameDataSet.LocalizeString(this.rawDescription);

			return GetDescriptionInternal(desc);
		}

		/// <summary>
		/// Walks the text from left to right: literal text up to each match is copied, "$$" becomes
		/// "$", and other matches go to MakeReplacement with the "$" or "$(" and ")" stripped;
		/// "Deal $amount to $(cap_first source)" calls MakeReplacement with "amount" and then
		/// "cap_first source".
		/// </summary>
		private string GetDescriptionInternal(string desc)
		{
			var output = string.Empty;

			for (int i = 0; i < desc.Length; )
			{
				// Finds the next placeholder starting at or after position i.
				Match m = EffectDescription.replacementRegex.Match(desc, i);

				if (m.Success)
				{
					output += desc.Substring(i, m.Index - i);

					// The pattern has three capture groups, so Groups.Count is four on every
					// match.
					if (m.Groups.Count == 4)
					{
						if (m.Groups[1].Success)
						{
							output += "$";
						}
						else
						{
							var replace = string.Empty;

							if (m.Groups[2].Success)
							{
								replace = m.Groups[2].Value.Substring(2, m.Groups[2].Value.Length - 3);
							}
							else if (m.Groups[3].Success)
							{
								replace = m.Groups[3].Value.Substring(1);
							}

							output += this.MakeReplacement(replace);
						}
					}

					// Every match is at least two characters long, so i always advances and the
					// loop ends.
					i = m.Index + m.Value.Length;
				}
				else
				{
					output += desc.Substring(i);
					i = desc.Length;
				}
			}

			// Runs after substitution, so a '^' inside a replaced value also becomes a line break.
			return output.Replace('^', '\n');
		}

		/// <summary>
		/// Renders suffix with this data in a sub-description whose AdditiveCount is the given
		/// count and whose Bonus is back to 1.0; with amount 10 and additiveCount 3, "$amount"
		/// gives "30". The suffix is passed to GetDescriptionInternal directly and is not
		/// localized.
		/// </summary>
		public string GetTotalDescription(string suffix, int additiveCount)
		{
			var subDescription = this.GetNewSubDescription();
			subDescription.AdditiveCount = additiveCount;
			subDescription.InitFromDescriptionString(suffix, this.data);

			return subDescription.GetDescriptionInternal(suffix);
		}

		/// <summary>
		/// A single word is either a keyword below or a data key; two words are a function name and
		/// its argument, usually a data key; three or more words fall through to the uppercased
		/// text, which makes them visible in the output.
		/// </summary>
		private string MakeReplacement(string replace)
		{
			usedParams.Add(replace);

			// Only a single space separates function and argument.
			var split = replace.Split(new[] { ' ' });

			if (split.Length == 1)
			{
				switch (replace)
				{
					// Suffixes that appear only when Plural is set.
					case "s":
					case "es":
					case "'s":
						return this.Plural ? replace : string.Empty;

					// The "!" forms invert that: with Plural false, "$!s" yields "s" and "$!'s"
					// yields "'s".
					case "!s":
					case "!'s":
						return this.Plural ? string.Empty : replace.Substring(1);

					case "idols":
						return Utils.FormatBigNumber(this.controller.UserData.ResetHandler.CalculateResetCurrency(), false);

					case "hero_levels":
						return Utils.FormatNumber(this.controller.UserData.StatHandler.CountHeroLevels());

					// Precedence is TargetName, then a Hero source's name, then fixed phrases for
					// Monster, Area and BuffDef sources.
					case "source":
					case "target":
						if (this.TargetName != null)
						{
							return this.TargetName;
						}

						if (CrusadersObjects.IsThis<Hero>((ICrusadersObject)this.source))
						{
							return CrusadersObjects.GetThisAs<Hero>((ICrusadersObject)this.source).Def.Name;
						}

						if (CrusadersObjects.IsThis<Monster>((ICrusadersObject)this.source))
						{
							return "this monster";
						}

						if (CrusadersObjects.IsThis<Area>((ICrusadersObject)this.source))
						{
							return "all monsters";
						}

						if (CrusadersObjects.IsThis<BuffDef>((ICrusadersObject)this.source))
						{
							return "all Champions";
						}
						return "UNKNOWN_TARGET";

					// Later checks overwrite earlier ones, so less_than beats greater_than, which
					// beats amount. Example: greater_than 2 gives the text for "are", then 3, then
					// the text for "or_more"; less_than 1 gives the text for "is" and then 0.
					case "count_req_desc":
					case "count_req_desc_only":
						string countType = null;

						if (data.ContainsKey("amount"))
						{
							countType = "amount";
						}

						if (data.ContainsKey("greater_than"))
						{
							countType = "greater_than";
						}

						if (data.ContainsKey("less_than"))
						{
							countType = "less_than";
						}

						if (countType == null)
						{
							return "are SOME NUMBER";
						}

						int count = SafeRead.Int(data, countType);
						string description = count > 1 ? "are" : "is";

						// The "_only" wording is used only for plain amounts, not for bounded
						// counts.
						if (countType == "amount" && replace == "count_req_desc_only")
						{
							description = count > 1 ? "are_only" : "is_only";
						}

						int displayCount = count;

						if (countType == "greater_than")
						{
							displayCount++;
						}

						if (countType == "less_than")
						{
							displayCount--;
						}

						string extraString = string.Empty;

						if (countType == "greater_than")
						{
							extraString = " " + CrusadersGameDataSet.Instance.GetTextDefineByKey("or_more");
						}

						if (countType == "less_than")
						{
							extraString = " " + CrusadersGameDataSet.Instance.GetTextDefineByKey("or_fewer");
						}

						string tag_expression = string.Empty;

						// An optional tag expression is described and appended, so the count can
						// be limited to Heroes with given tags.
						if (data.ContainsKey("satisfies_tag_exp"))
						{
							tag_expression = " " + TagParser.Describe(SafeRead.GetString(data, "satisfies_tag_exp"));
						}

						return CrusadersGameDataSet.Instance.GetTextDefineByKey(description) + " " + displayCount + extraString + tag_expression;

					// A flag counts only when it reads exactly 1; labels join in the order Damage,
					// Abilities, Equipment, Attacks, and equipment_flag maps to the "Equipment"
					// label.
					case "disabled_properties":
						List<string> disabledProperties = new List<string>();
						bool damageFlag = false;
						bool upgradesFlag = false;
						bool relicsFlag = false;
						bool attacksFlag = false;

						if (data.ContainsKey("damage_flag") && SafeRead.Int(data, "damage_flag") == 1)
						{
							damageFlag = true;
						}

						if (data.ContainsKey("upgrades_flag") && SafeRead.Int(data, "upgrades_flag") == 1)
						{
							upgradesFlag = true;
						}

						if (data.ContainsKey("equipment_flag") && SafeRead.Int(data, "equipment_flag") == 1)
						{
							relicsFlag = true;
						}

						if (data.ContainsKey("attacks_flag") && SafeRead.Int(data, "attacks_flag") == 1)
						{
							attacksFlag = true;
						}

						if (damageFlag)
						{
							disabledProperties.Add("Damage");
						}

						if (upgradesFlag)
						{
							disabledProperties.Add("Abilities");
						}

						if (relicsFlag)
						{
							disabledProperties.Add("Equipment");
						}

						if (attacksFlag)
						{
							disabledProperties.Add("Attacks");
						}

						return CrusadersUtils.GetListString(disabledProperties.ToArray(), CrusadersUtils.ListType.And);

					// A positive bonus is shown in parentheses on the same line when
					// will_replace_newlines is true, otherwise two line breaks below; zero or
					// negative gives empty text.
					case "current_storm_rider_bonus":
						double bonus = this.controller.ActiveCampaignData.UserData.AbilityHandler.GetCurrentStormRiderBonus();

						if (bonus > 0)
						{
							string desc = CrusadersGameDataSet.Instance.GetTextDefineByKey("current_bonus") + ": " + bonus + "%";

							if (data.ContainsKey("will_replace_newlines") && SafeRead.Bool(data, "will_replace_newlines"))
							{
								return " (" + desc + ")";
							}

							return "\n\n" + desc;
						}

						return string.Empty;

					case "idols_bonus_text":
						return controller.UserData.ResetHandler.GetIdolsBonusString();

					// Each entry is either an effect string or a dictionary holding effect_string;
					// an entry of any other type renders with an empty effect string. Each is
					// described by a sub-description and the results are joined as an "or" list.
					case "random_effect_list":
						if (data.ContainsKey("random_effects") && data["random_effects"] is List<object>)
						{
							List<string> effectStrings = new List<string>();
							List<object> objects = (List<object>)data["random_effects"];

							for (int i = 0; i < objects.Count; i++)
							{
								var effectName = string.Empty;

								if (objects[i] is string)
								{
									effectName = (string)objects[i];
								}

								if (objects[i] is Dictionary<string, object>)
								{
									Dictionary<string, object> posDict = (Dictionary<string, object>)objects[i];

									if (posDict.ContainsKey("effect_string"))
									{
										effectName = SafeRead.GetString(posDict, "effect_string");
									}
								}

								EffectDescription tempDesc = this.GetNewSubDescription();
								// Removed so the nested effect does not read the outer effect
								// string or the list itself from the copied data.
								tempDesc.data.Remove("effect_string");
								tempDesc.data.Remove("random_effects");
								tempDesc.InitFromEffectString(effectName);

								effectStrings.Add(tempDesc.GetDescription());
							}

							return CrusadersUtils.GetListString(effectStrings.ToArray(), CrusadersUtils.ListType.Or);
						}
						return "NO RANDOM EFFECTS";

					case "monster_condition_desc":
						if (data.ContainsKey("condition"))
						{
							string condition = SafeRead.GetString(data, "condition");
							// The condition is comma-separated: type first, then its arguments;
							// monsters_killed expects a monster ID and a remaining kill count,
							// both parsed as integers.
							string[] conditionParams = condition.Split(',');
							string conditionType = conditionParams[0];
							string[] remainingParams = conditionParams.Skip(1).ToArray();

							switch (conditionType)
							{
								case "monsters_killed":
									int monsterId = int.Parse(remainingParams[0]);
									int remainingKillcount = int.Parse(remainingParams[1]);
									MonsterDef monsterDef = CrusadersGameDataSet.Instance.GetMonsterDefByID(monsterId);
									string monsterName = monsterDef == null ? "UNKNOWN MONSTER" : monsterDef.Name;
									string monsterKillDescription = CrusadersGameDataSet.Instance.GetTextDefineByKey("monsters_killed_desc");
									return monsterKillDescription.Replace("$(monster_name)", monsterName).Replace("$(amount)", string.Empty + remainingKillcount);
							}

							return "UNKNOWN CONDITION";
						}
						return "NO CONDITION";

					case "source_hero":
						Hero sourceHeroId = CrusadersObjects.GetThisAs<Hero>((ICrusadersObject)this.source);

						if (sourceHeroId != null)
						{
							return sourceHeroId.Def.Name;
						}
						return "UNKNOWN HERO";

					// The apply_effect dictionary serves as both the effect's data and its source
					// for effect_string; TargetName is set after init and before rendering so
					// $source and $target read "a random monster".
					case "effect_random_monster_desc":
						if (data.ContainsKey("apply_effect"))
						{
							var dict = SafeRead.DictStrObj(data, "apply_effect");
							EffectDescription tempDescription = this.GetNewSubDescription();

							var effectString = SafeRead.GetString(dict, "effect_string");
							tempDescription.InitFromEffectString(effectString, dict);
							tempDescription.TargetName = "a random monster";
							return tempDescription.GetDescription();
						}

						return "UNKNOWN EFFECT";

					case "buffed_effect_time":
						if (data.ContainsKey("for_time") && this.source is IEffectOwner)
						{
							double time = SafeRead.Double(data, "for_time");

							EffectKeyCollection entityKeys = ((IEffectOwner)this.source).EffectKeys;
							// The base time is scaled multiplicatively by the source's
							// buff_upgrade_effect_times keys, then floored to whole seconds for
							// formatting.
							time = entityKeys.GetEffectKeyValue("buff_upgrade_effect_times", null, time, EffectKeyCombineMode.Multiplicative, new EffectKeyQueryParams(controller));

							return Utils.FormatTime2((int)Math.Floor(time), Utils.TimeResolution.Seconds, this.type == DescriptionType.Short, 2);
						}

						return "UNKNOWN TIME";

					case "buffed_explosion_chance":
						if (data.ContainsKey("chance"))
						{
							// The base chance runs through the area's effect chain, so area-wide
							// modifiers are included; the number is not formatted.
							return string.Empty + this.controller.Area.EffectKeys.GetEffectChainValue("monster_explodes_chance_mod", SafeRead.Double(data, "chance"), new EffectKeyQueryParams(controller));
						}

						return "UNKNOWN CHANCE";

					case "buffed_explosion_damage":
						if (data.ContainsKey("damage"))
						{
							return string.Empty + this.controller.Area.EffectKeys.GetEffectChainValue("monster_explodes_damage_mod", SafeRead.Double(data, "damage"), new EffectKeyQueryParams(controller));
						}

						return "UNKNOWN DAMAGE";

					case "pluralize_shots":
						// Any amount other than 1, including 0, picks the plural; a missing amount
						// picks the singular.
						if (data.ContainsKey("amount") && SafeRead.Double(data, "amount") != 1)
						{
							return CrusadersGameDataSet.Instance.GetTextDefineByKey("word_shots");
						}

						return CrusadersGameDataSet.Instance.GetTextDefineByKey("word_shot");

					case "pluralize_targets":
						if (data.ContainsKey("amount") && SafeRead.Double(data, "amount") != 1)
						{
							return "targets";
						}

						return "target";

					// A count of 1 yields empty text so the phrase can be left out; 3 yields "3
					// Times " with its trailing space.
					case "count_times":
						if (data.ContainsKey("count"))
						{
							int times = SafeRead.Int(data, "count");

							if (times == 1)
							{
								return string.Empty;
							}

							return times + " Time" + (times == 1 ? string.Empty : "s") + " ";
						}

						return "COUNT ";

					case "target_ult_name":
						if (this.TargetHero != null && this.TargetHero.UltimateAttack != null)
						{
							return this.TargetHero.UltimateAttack.Name;
						}

						return "NO ULTIMATE";

					// Both comparison and check are needed; ">=" with check 5 yields "5 seconds or
					// higher", and an unlisted operator gives "UNKNOWN VALUE".
					case "seconds_comparison_description":
						if (data.ContainsKey("comparison") && data.ContainsKey("check"))
						{
							string comparisonString = SafeRead.GetString(data, "comparison");
							double secondCount = SafeRead.Double(data, "check");
							string maxString = secondCount == 1 ? "second" : "seconds";

							switch (comparisonString)
							{
								case ">":
									return "greater than " + secondCount + " " + maxString;

								case ">=":
									return secondCount + " " + maxString + " or higher";

								case "<":
									return "less than " + secondCount + " " + maxString;

								case "<=":
									return secondCount + " " + maxString + " or lower";

								case "=":
								case "==":
									return "is " + secondCount + " " + maxString;
							}
						}

						return "UNKNOWN VALUE";

					case "champ_deaths":
						if (this.TargetHero != null && this.controller.UserData.ObjectiveHandler.AdventureSpecificData != null && this.controller.UserData.ObjectiveHandler.AdventureSpecificData.ContainsKey("champion_deaths"))
						{
							Dictionary<string, object> championDeaths = SafeRead.DictStrObj(this.controller.UserData.ObjectiveHandler.AdventureSpecificData, "champion_deaths");

							// Death counts are keyed by the target hero's ID written as a string.
							if (championDeaths.ContainsKey(string.Empty + this.TargetHero.Def.ID))
							{
								int deathCount = SafeRead.Int(championDeaths, string.Empty + this.TargetHero.Def.ID);
								return Utils.FormatNumber(deathCount) + (deathCount == 1 ? " Death" : " Deaths");
							}
						}
						return "UNKNOWN";

					// Defaults to one attack when no count is stored; base_attacks_remaining with
					// 3 yields "3 base attacks".
					case "attacks_remaining":
					case "base_attacks_remaining":
						string baseString = string.Empty;

						if (split[0] == "base_attacks_remaining")
						{
							baseString = "base ";
						}

						int attacksRemaining = 1;

						if (data.ContainsKey("attacks_remaining"))
						{
							attacksRemaining = SafeRead.Int(data, "attacks_remaining");
						}

						if (attacksRemaining == 1)
						{
							return baseString + "attack";
						}

						return attacksRemaining + " " + baseString + "attacks";

					// Any other single word is a data key rendered with bonuses applied; a name
					// with no data renders uppercased.
					default:
						if (data.ContainsKey(replace))
						{
							return this.GetAmountStringWithPotentialBonus(data, replace);
						}
						return replace.ToUpper();
				}
			}
			else if (split.Length == 2)
			{
				// Both parts are recorded so UsedParam reports the argument key as well as the
				// function name.
				usedParams.Add(split[0]);
				usedParams.Add(split[1]);

				switch (split[0])
				{
					case "minutes":
						// Converts stored seconds to minutes without number formatting, so 90
						// yields "1.5".
						return string.Empty + (SafeRead.Double(data, split[1]) / 60.0);

					case "time_str":
						return Utils.FormatTime2(SafeRead.Int(data, split[1]), Utils.TimeResolution.Seconds, this.type == DescriptionType.Short, 2);

					case "time_gold":
						// Multiplies the rate returned by CalculateIdleGoldRate(1) by the stored
						// integer and formats the product as a big number.
						return Utils.FormatBigNumber(this.controller.ActiveCampaignData.CalculateIdleGoldRate(1) * SafeRead.Int(data, split[1]), false);

					// The stored duration runs through the source's effect_duration_mod chain when
					// the source owns effect keys; the minutes form then divides by 60.
					case "effect_duration":
					case "effect_duration_minutes":
						if (data.ContainsKey(split[1]))
						{
							double duration = SafeRead.Double(data, split[1]);

							if (this.source is IEffectOwner)
							{
								EffectKeyCollection entityKeys = ((IEffectOwner)this.source).EffectKeys;
								duration = entityKeys.GetEffectChainValue("effect_duration_mod", duration, new EffectKeyQueryParams(controller));
							}

							if (split[0].Contains("minutes"))
							{
								return string.Empty + (duration / 60.0);
							}
							return string.Empty + duration;
						}

						return "NO_DURATION";

					case "ability_name":
						return CrusadersGameDataSet.Instance.GetAbilityDefByID(SafeRead.Int(data, split[1])).Name;

					case "upgrade_name":
						return CrusadersGameDataSet.Instance.GetUpgradeDefByID(SafeRead.Int(data, split[1])).Name;

					case "upgrade_names":
						// The stored list of IDs is looked up as upgrade definitions and their
						// names joined as an "and" list.
						string[] upgradeNames = SafeRead.ListInt(data, split[1], null, true).Select(CrusadersGameDataSet.Instance.GetUpgradeDefByID).Select((UpgradeDef def) =>
						{
							return def.Name;
						}).ToArray();

						return CrusadersUtils.GetListString(upgradeNames, CrusadersUtils.ListType.And);

					case "ability_list":
						// IDs are looked up as upgrade definitions, duplicate names are dropped,
						// and the suffix is "ability" only when one distinct name remains.
						string[] abilityNames = SafeRead.ListInt(data, split[1], null, true).Select(CrusadersGameDataSet.Instance.GetUpgradeDefByID).Select((UpgradeDef def) =>
						{
							return def.Name;
						}).Distinct().ToArray();

						return CrusadersUtils.GetListString(abilityNames, CrusadersUtils.ListType.And) + " " + (abilityNames.Length == 1 ? "ability" : "abilities");

					// Accepts either a list, of which only the first ID is used, or a single ID;
					// an upgrade with HeroID 0 or an unknown ID yields "NO HERO".
					case "upgrade_hero":
						if (data.ContainsKey(split[1]))
						{
							int? upgrade = null;

							if ((data[split[1]] is List<int>) || (data[split[1]] is List<object>))
							{
								List<int> upgrades = SafeRead.ListInt(data, split[1], null, true);

								if (upgrades.Count > 0)
								{
									upgrade = upgrades[0];
								}
							}
							else
							{
								upgrade = SafeRead.Int(data, split[1]);
							}

							if (upgrade.HasValue)
							{
								UpgradeDef upgradeDef = CrusadersGameDataSet.Instance.GetUpgradeDefByID(upgrade.Value);

								if (upgradeDef != null && upgradeDef.HeroID != 0)
								{
									HeroDef heroDef = CrusadersGameDataSet.Instance.GetHeroDefByID(upgradeDef.HeroID);

									if (heroDef != null)
									{
										return heroDef.Name;
									}
								}
							}
						}

						return "NO HERO";

					case "ability_effect":
						AbilityDef ability = CrusadersGameDataSet.Instance.GetAbilityDefByID(SafeRead.Int(data, split[1]));
						return controller.UserData.AbilityHandler.GetAbilityDescription(controller, ability);

					case "hero_name":
						return CrusadersGameDataSet.Instance.GetHeroDefByID(SafeRead.Int(data, split[1])).Name;

					// The argument is itself resolved as a placeholder name, then the first letter
					// of each whitespace-separated word is uppercased, so "all heroes" becomes
					// "All Heroes".
					case "cap_first":
						string firstString = this.MakeReplacement(split[1]);
						Regex regex = new Regex("(^|\\s)(\\w)");
						return regex.Replace(firstString, delegate (Match match)
						{
							return match.Groups[1].Value + match.Groups[2].Value.ToUpper();
						});

					// The stored target key selects a template from the target table, expanded
					// with this data; an unknown key gives the template "SOURCE", which has no
					// placeholders and renders as is.
					case "targets_desc":
					case "targets_desc_plural":
						if (data.ContainsKey(split[1]))
						{
							string target = SafeRead.GetString(data, split[1]);

							EffectDescription d = this.GetNewSubDescription();
							d.Plural = (split[0] == "targets_desc_plural");
							d.InitFromDescriptionString(EffectDescription.GetEffectTargetDescription(target), this.data);
							return d.GetDescription();
						}

						return "TARGETS DESCRIPTION";

					case "resurrect_damage_buff":
						if (data.ContainsKey(split[1]))
						{
							int strengthAmount = SafeRead.Int(data, split[1]);
							// The stored strength count is multiplied by the current resurrection
							// damage buff.
							return string.Empty + (strengthAmount * controller.ActiveCampaignData.ResurrectionHandler.GetDamageBuff());
						}

						return "NO_VALUE";

					case "resurrect_cooldown_buff":
						if (data.ContainsKey(split[1]))
						{
							int cdrAmount = SafeRead.Int(data, split[1]);
							// The stored count is multiplied by the current resurrection cooldown
							// buff.
							return string.Empty + (cdrAmount * controller.ActiveCampaignData.ResurrectionHandler.GetCooldownBuff());
						}

						return "NO_VALUE";

					case "describe_tags":
						if (data.ContainsKey(split[1]))
						{
							string tag_expression = SafeRead.GetString(data, split[1]);
							return TagParser.Describe(tag_expression);
						}

						return "SOME_TAGS";

					// Builds a text key "verb_" plus the argument and adds "_plural" when Plural
					// is set, flipped for the rev form; "$(pluralize_verb is)" with Plural set
					// reads the key "verb_is_plural".
					case "pluralize_verb":
					case "rev_pluralize_verb":
						bool rev = replace.IndexOf("rev") == 0;

						bool pluralize = this.Plural;

						if (rev)
						{
							pluralize = !pluralize;
						}

						var verb_str_key = "verb_" + split[1];

						if (pluralize)
						{
							verb_str_key += "_plural";
						}

						return CrusadersGameDataSet.Instance.GetTextDefineByKey(verb_str_key);

					// Bonus and AdditiveCount apply as in GetAmountStringWithPotentialBonus, only
					// to double values, then a Hero source's
					// buff_eiralon_blood_magic_health_and_dps keys scale the result; the number is
					// not formatted.
					case "eiralon_buff":
						if (data.ContainsKey(split[1]))
						{
							double amount = SafeRead.Double(data, split[1]);

							if (split[1] == "amount" || (this.AdditionalBonusAppliedParams != null && this.AdditionalBonusAppliedParams.Contains(split[1])))
							{
								if (data[split[1]] is double)
								{
									amount = amount * this.Bonus * this.AdditiveCount;
								}
							}

							Hero heroSource = CrusadersObjects.GetThisAs<Hero>((ICrusadersObject)source);

							if (heroSource != null)
							{
								amount = heroSource.EffectKeys.GetEffectKeyValue("buff_eiralon_blood_magic_health_and_dps", null, amount, EffectKeyCombineMode.Multiplicative, new EffectKeyQueryParams(controller));
							}

							return string.Empty + amount;
						}

						return "UNKNOWN AMOUNT";

					case "effect_cap_buff":
						if (data.ContainsKey(split[1]))
						{
							double cap = SafeRead.Double(data, split[1]);

							if (this.source is IEffectOwner)
							{
								EffectKeyCollection entityKeys = ((IEffectOwner)this.source).EffectKeys;
								// The stored cap is scaled multiplicatively by the source's
								// buff_upgrade_cap keys.
								cap = entityKeys.GetEffectKeyValue("buff_upgrade_cap", null, cap, EffectKeyCombineMode.Multiplicative, new EffectKeyQueryParams(controller));
							}

							return string.Empty + cap;
						}

						return "NO CAP FOUND";

					case "monster_name":
						if (data.ContainsKey(split[1]))
						{
							int monsterId = SafeRead.Int(data, split[1]);
							MonsterDef monsterDef = CrusadersGameDataSet.Instance.GetMonsterDefByID(monsterId);

							if (monsterDef != null)
							{
								return monsterDef.Name;
							}
						}

						return "UNKNOWN MONSTER";

					case "attack_name":
						if (data.ContainsKey(split[1]))
						{
							int attackId = SafeRead.Int(data, split[1]);
							AttackDef attackDef = CrusadersGameDataSet.Instance.GetAttackDefByID(attackId);

							if (attackDef != null)
							{
								return attackDef.Name;
							}
						}

						return "UNKNOWN ATTACK";

					// The "or" and "and" forms differ only in the joining word; the "Attack"
					// suffix is pluralized by the number of IDs, so two IDs give "... Attacks".
					case "attack_names_or":
					case "attack_names_and":
						if (data.ContainsKey(split[1]))
						{
							var ids = SafeRead.ListInt(data, split[1], null, true);

							if (ids.Count > 0)
							{
								CrusadersUtils.ListType listType = CrusadersUtils.ListType.Or;

								if (split[0] == "attack_names_and")
								{
									listType = CrusadersUtils.ListType.And;
								}

								string result = CrusadersUtils.GetListString(ids.Select((int id) =>
								{
									return CrusadersGameDataSet.Instance.GetAttackDefByID(id).Name;
								}).ToArray(), listType);

								result += " Attack" + (ids.Count == 1 ? string.Empty : "s");
								return result;
							}
						}
						return "UNKNOWN ATTACK";

					case "percent_per_second":
						if (data.ContainsKey(split[1]))
						{
							// Converts a period into a percentage floored to two decimals: a
							// stored 3 gives floor(3333.33) / 100 = 33.33.
							return string.Empty + (Math.Floor(10000.0 * (1.0 / SafeRead.Double(data, split[1]))) / 100.0);
						}

						return "UNKNOWN PERCENT";

					// Values under 100 yield a phrase such as " at 50 percent", with a leading
					// space; 100 or more yields empty text.
					case "at_percent_damage":
						if (data.ContainsKey(split[1]))
						{
							double percentDamage = SafeRead.Double(data, split[1]);

							if (percentDamage < 100)
							{
								return " at " + (Math.Floor(100 * percentDamage) / 100.0) + " percent";
							}
						}

						return string.Empty;

					case "attack_type":
						if (data.ContainsKey(split[1]))
						{
							string type = SafeRead.GetString(data, split[1]);

							if (type == "ultimate")
							{
								return "Ultimate Attack";
							}

							return "Base Attack";
						}

						return "UNKNOWN ATTACK";

					// Uses the bonused numeric value: 50 becomes (50 + 100) / 100 = 1.5.
					case "as_multiplier":
						if (data.ContainsKey(split[1]))
						{
							double? attackSpeed;
							this.GetAmountStringWithPotentialBonus(data, split[1], out attackSpeed);

							if (attackSpeed == null)
							{
								return "UNKNOWN MULTIPLIER";
							}

							return Utils.FormatBigNumber((attackSpeed.Value + 100) / 100, false);
						}

						return "UNKNOWN MULTIPLIER";

					case "reset_currency_name":
						if (data.ContainsKey(split[1]))
						{
							ResetCurrencyDef def = CrusadersGameDataSet.Instance.GetResetCurrencyDefByID(SafeRead.Int(data, split[1]));

							if (def == null)
							{
								return "UNKNOWN FAVOR";
							}

							return def.Name;
						}

						// Without the argument key the phrase covers every currency.
						return "all Favor";

					// Shows one less than the bonused value, so an amount of 4 renders as 3.
					case "prev":
						double? numericValue = 0;
						this.GetAmountStringWithPotentialBonus(data, split[1], out numericValue);

						if (numericValue != null)
						{
							return Utils.FormatBigNumber(numericValue.Value - 1, false);
						}

						return "UNKNOWN";

					case "seconds_plural":
						double? numValue = null;
						this.GetAmountStringWithPotentialBonus(data, split[1], out numValue);

						if (numValue != null)
						{
							return numValue + " second" + (numValue == 1 && numValue != null ? string.Empty : "s");
						}

						return "UNKNOWN";

					// The argument is a literal number, not a data key, and must parse as a
					// double; a Hero source's buff_nrakk_ultimate keys then scale it.
					case "nrakk_ult_buffed":
						double n = double.Parse(split[1]);
						Hero heroSrc = CrusadersObjects.GetThisAs<Hero>((ICrusadersObject)this.source);

						if (heroSrc != null)
						{
							n = heroSrc.EffectKeys.GetEffectKeyValue("buff_nrakk_ultimate", null, n, EffectKeyCombineMode.Multiplicative, new EffectKeyQueryParams(controller));
						}

						return string.Empty + Utils.FormatBigNumber(n, false);

					case "buffed_crit_chance":
						if (data.ContainsKey(split[1]))
						{
							double chance = SafeRead.Double(data, "chance");

							if (this.source is IEffectOwner)
							{
								chance = ((IEffectOwner)this.source).EffectKeys.GetEffectKeyValue("buff_crit_chance", null, chance, EffectKeyCombineMode.Multiplicative, new EffectKeyQueryParams(controller));
							}

							return string.Empty + Utils.FormatBigNumber(chance, false);
						}

						return "UNKNOWN CHANCE";
				}
			}
			// Reached for an unlisted function or three or more words.
			return replace.ToUpper();
		}

		private string GetAmountStringWithPotentialBonus(Dictionary<string, object> data, string replace)
		{
			double? numericValue = null;
			return GetAmountStringWithPotentialBonus(data, replace, out numericValue);
		}

		/// <summary>
		/// The value under replace must exist. Doubles for "amount" or a bonus key, judged after
		/// the index suffix is stripped, are multiplied by Bonus and AdditiveCount: "amount___1" =
		/// 20.0 with Bonus 1.5 gives 30. Other doubles are formatted unchanged, and non-doubles use
		/// ToString with numericValue left null.
		/// </summary>
		private string GetAmountStringWithPotentialBonus(Dictionary<string, object> data, string replace, out double? numericValue)
		{
			string strippedReplace = RemoveIndexPropertyForDescription.Replace(replace, delegate (Match m)
			{
				return string.Empty;
			});

			if (strippedReplace == "amount" || (this.AdditionalBonusAppliedParams != null) && this.AdditionalBonusAppliedParams.Contains(strippedReplace))
			{
				if (data[replace] is double)
				{
					double value = SafeRead.Double(data, replace);
					double bonusedValue = value * this.Bonus * this.AdditiveCount;

					numericValue = bonusedValue;

					return Utils.FormatBigNumber(bonusedValue, false);
				}
			}

			if (data[replace] is double)
			{
				double value = SafeRead.Double(data, replace);
				numericValue = value;

				return Utils.FormatBigNumber(value, false);
			}
			else
			{
				numericValue = null;
				return data[replace].ToString();
			}
		}

		/// <summary>
		/// Reports whether a name was resolved during any GetDescription call on this instance so
		/// far.
		/// </summary>
		public bool UsedParam(string param)
		{
			return usedParams.Contains(param);
		}

		/// <summary>
		/// Unknown target keys yield the plain text "SOURCE".
		/// </summary>
		public static string GetEffectTargetDescription(string target)
		{
			if (EffectDescription.effectTargetDescriptions.ContainsKey(target))
			{
				return EffectDescription.effectTargetDescriptions[target];
			}

			return "SOURCE";
		}

		/// <summary>
		/// Unknown requirement keys yield the plain text "REQUIREMENT".
		/// </summary>
		public static string GetEffectRequirementDescription(string requirement)
		{
			if (EffectDescription.effectRequirementDescriptions.ContainsKey(requirement))
			{
				return EffectDescription.effectRequirementDescriptions[requirement];
			}

			return "REQUIREMENT";
		}
	}
}
