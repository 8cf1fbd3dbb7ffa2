/*
 * Parses an effect's target spec and resolves it to the owners the effect should reach. The spec
 * is a plain string or a dictionary whose type entry names the target; a comma-separated name is
 * split into the name plus param1, param2 entries in Data, and a missing name means self.
 * Formation target names are resolved by the formation definition relative to a base slot, other
 * names case by case in the static GetTargets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Effects
{
	public class EffectTargetParams
	{
		public Dictionary<string, object> Data = new Dictionary<string, object>();
		private bool isFormationTargetString;

		public EffectTargetParams(object data)
		{
			if (data is string)
			{
				this.TargetName = (string)data;
			}
			if (data is Dictionary<string, object>)
			{
				this.Data.SetFrom((Dictionary<string, object>)data);
				if (this.Data.ContainsKey("type"))
				{
					this.TargetName = this.Data.GetString("type");
				}
			}
			if (TargetName == null)
			{
				TargetName = "self";
			}
			// Example: "crusader,12" leaves TargetName "crusader" and sets Data["param1"] to "12",
			// overwriting any same-named dictionary entry.
			var split = TargetName.Split(',');
			if (split.Length > 1)
			{
				TargetName = split[0];
				if (Data == null) Data = new Dictionary<string, object>();
				for(int i = 1; i < split.Length; ++i)
				{
					Data["param" + i] = split[i];
				}
			}
			this.isFormationTargetString = FormationDef.FormationTargetStrings.Contains(TargetName);
			// The private flag, which routes GetTargets, is set for every formation target name;
			// IsFormationTarget also requires that the name needs a base slot.
			this.IsFormationTarget = isFormationTargetString && FormationDef.NeedsBaseSlot(TargetName);
		}
		
		public string TargetName
		{
			get; internal set;
		}
		
		public bool IsSelf
		{
			get
			{
				return TargetName != null && (TargetName == "self" || TargetName == "self_slot");
			}
		}
		
		public bool IsFormationTarget
		{
			get; internal set;
		}
		
		public IEnumerable<IEffectOwner> GetTargets(
		    Effect effect, 
		    CrusadersGameController controller, 
		    IEffectSource source, 
		    FormationSlotDef overrideBaseSlotDef = null, 
		    EffectKeyHandler keyHandler = null)
		{
			return GetTargets(TargetName, this.isFormationTargetString, this.Data, effect, controller, source, overrideBaseSlotDef, keyHandler);
		}
		
		public static IEnumerable<IEffectOwner> GetTargets(
		    string targetName, 
		    bool isFormationTarget, 
		    Dictionary<string, object> data, 
		    Effect effect, 
		    CrusadersGameController controller, 
		    IEffectSource source, 
		    FormationSlotDef overrideBaseSlotDef = null, 
		    EffectKeyHandler keyHandler = null)
		{
			// An explicit base slot wins, else the owner's slot; if BaseSlotIsOK rejects it
			// nothing is targeted, and the slot definitions returned are mapped back to live slots
			// by SlotID.
			FormationSlotDef usedSlotDef = overrideBaseSlotDef;
			if (isFormationTarget)
			{
				if (usedSlotDef == null)
				{
					FormationSlot slot = effect.GetOwnerFormationSlot();
					if (slot != null)
					{
						usedSlotDef = slot.SlotDef;
					}
				}
				if (!(FormationDef.BaseSlotIsOK(usedSlotDef, targetName)))
				{
					return System.Linq.Enumerable.Empty<IEffectOwner>();
				}
				return controller.Formation.Def.ProcessTargetsFromKey(controller.Formation, targetName, usedSlotDef, data).Select(slot => (IEffectOwner)controller.Formation.Slots[slot.SlotID]);
			}
			else
			{
				switch(targetName)
				{
				case "self":
					// An effect without an owner breaks out of the switch and gets an empty
					// result.
					if (effect.Owner != null)
					{
						return effect.Owner.ToSingleEnumerable<IEffectOwner>();
					}
					break;

					//HACK: In the case that the effect string is one which applies a non-changing instance 
					// buff (i.e.!not a heal or deal damage which has instance-based values at its time of 
					// application) and the targets are everyone (i.e. the TargetName == "all" case), we 
					// have to filter the target list for the targeting info on the EffectKeyParams.
					case "all":
						// With the flag set, a slot survives only if it passes every target filter
						// (all pass when there are none) and is not excluded by the dead-hero,
						// non-zero hero Type or empty-slot checks whose setting is false.
						if (keyHandler != null && keyHandler.EffectKeyParams.FormationArrowsForEffectedOnly == true)
						{
							return controller.Formation.Slots
							.Where(slot => (keyHandler.EffectKeyParams.TargetFilters.All(filter => keyHandler.TargetAllowed(filter,slot))))
							.Where(slot => !slot.HasHero || slot.GetHero().Alive==true || keyHandler.EffectKeyParams.TargetDeadHeroes==true)
							.Where(slot => !slot.HasHero || (int)slot.GetHero().Type == 0 || keyHandler.EffectKeyParams.TargetEscorts==true)
						    .Where(slot => slot.HasHero || keyHandler.EffectKeyParams.TargetEmptySlots==true)
							.Select(t => t);
						}
						else{
							return controller.Formation.Slots.Select(slot => slot);
						}

					case "by_tags":
					if (data != null && data.ContainsKey("tags"))
					{
						string tagExpression = string.Empty;
						if (data["tags"] is List<object>)
						{
							// A tag list becomes an OR of grouped terms, e.g. ["a","b"] gives
							// "(a)|(b)"; a string is used as written, and only occupied slots
							// whose hero definition matches are returned.
							tagExpression = string.Join("|", data.ListString("tags").Select(tag => "(" + tag + ")").ToArray());
						}
						else if (data["tags"] is string)
						{
							tagExpression = (string)data["tags"];
						}
						return controller.Formation.Slots.Where(slot => (slot.HasHero && slot.GetHero().Def.ParseTagExpression(tagExpression, false))).Select(slot => slot);
					}
					break;
					
				case "crusader":
					if (data.ContainsKey("param1"))
					{
						// param1 is the hero ID; a missing or benched hero falls through to an
						// empty result.
						var hero = controller.UserData.HeroHandler.GetHeroByID(Int32.Parse(string.Empty + data["param1"]));
						if (hero != null && hero.Benched == false)
						{
							return hero.Slot.ToSingleEnumerable();
						}
					}
					break;
					
				case "crusaders_col":
					if (data != null && data.ContainsKey("param1"))
					{
						// A non-numeric param1 is caught here and yields an empty result.
						try
						{
							int heroID = Int32.Parse(string.Empty + data["param1"]);
							var hero = controller.ActiveCampaignData.HeroHandler.GetHeroByID(heroID);
							if (hero != null && hero.Benched == false)
							{
								FormationSlotDef slotDef = hero.Slot.SlotDef;
								// Targets are whatever the formation's "col" key selects relative
								// to the hero's own slot.
								return controller.Formation.Def.ProcessTargetsFromKey(controller.Formation, "col", slotDef, null).Select(slot => (IEffectOwner)controller.Formation.Slots[slot.SlotID]);
							}
						}
						catch(FormatException)
						{
							
						}
						
					}
					break;
				}
				return Enumerable.Empty<IEffectOwner>();
			}
		}
		
		public string GetTargetDescription(EffectDescription baseDesc, bool? plural)
		{
			// Every Data entry except type becomes a description parameter, so split params such
			// as param1 reach the text; plural overrides the default only when given.
			var newDesc = baseDesc.GetNewSubDescription();
			foreach(var pair in Data)
			{
				if (pair.Key != "type")
				{
					newDesc.AddData(pair.Key, pair.Value);
				}
			}
			if (this.TargetName != null)
			{
				string finalKey = CrusadersUtils.GetKeyAndSetDescriptionParams(this.TargetName, newDesc);
				string targetDescription = EffectDescription.GetEffectTargetDescription(finalKey);
				if (plural.HasValue)
				{
					newDesc.Plural = plural.Value;
				}
				newDesc.InitFromDescriptionString(targetDescription);
				return newDesc.GetDescription();
			}
			
			else return "NO DESCRIPTION";
			
		}
	}
}
