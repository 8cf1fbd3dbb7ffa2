/*
 * Turns requirement dictionaries, keyed by their "condition" entry, into human-readable text.
 * GetRequirementString gives the full sentence and GetShortConditionString a shorter lowercase
 * form. GetRequirementList pairs each sentence with its met flag. A requirement whose data cannot
 * be resolved yields null, and an unknown condition logs a warning and also yields null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CrusadersGame.Defs;
using UnityGameEngine.Utilities;
using UnityEngine;

namespace CrusadersGame.GameUtils
{
	public class ConditionUtil
	{
		public ConditionUtil()
		{
		}
		
		/// <summary>
		/// conditionsMet is read by the same index as Requirements, so it must be at least as long.
		/// Requirements whose text is null are skipped. Two requirements with identical text make
		/// Dictionary.Add throw.
		/// </summary>
		public static Dictionary<string, bool> GetRequirementList(List<Dictionary<string, object>> Requirements,
			List<bool> conditionsMet, List<CampaignDef> campaignDefs = null)
		{
			var retVal = new Dictionary<string, bool>();
			for (var i = 0; i < Requirements.Count; i++)
			{
				var req = Requirements[i];
				var text = GetRequirementString(req, campaignDefs);	
				if (text == null)
				{
					continue;	
				}
				var met = conditionsMet[i];
				retVal.Add(text, met);
			}
			return retVal;
		}
		
		public static string GetRequirementString(Dictionary<string, object> requirement, List<CampaignDef> campaignDefs = null)
		{
			var condition = requirement.GetString("condition");			
			string text = null;
			switch (condition)
			{
				case "adventure_complete":
				{
					AdventureDef def = null;
					if (requirement.ContainsKey("adventure_id"))
					{
						var adventureID = requirement.Int("adventure_id");
						def = CrusadersGameDataSet.Instance.GetAdventureDefByID(adventureID);
					}
					if (def == null)
					{
						// An absent adventure_id and an id with no matching def both end here with
						// null.
						return null;
					}
					text = string.Format("Must have completed \"{0}\"", def.Name);
					break;
				}
				case "adventures_completed":
				{
					var requiredCount = 0;
					// This fails only when both keys are absent. Count alone takes the generic
					// branch, and any campaign_id, with or without count, takes the else branch.
					if (!requirement.ContainsKey("count") && !requirement.ContainsKey("campaign_id"))
					{
						Debug.LogError("Could not find count and campaign_id for requirement");
						return null;
					}
					if (!requirement.ContainsKey("campaign_id") && requirement.ContainsKey("count"))
					{
						requiredCount = requirement.Int("count");
						text = "Must have completed " + requiredCount + " adventures or variants";
					}
					else
					{
						requiredCount = requirement.Int("count");
						var campaignId = requirement.Int("campaign_id");
						// When campaignDefs is null, text stays null, so GetRequirementList drops
						// this requirement without logging.
						if (campaignDefs != null)
						{
							var campaignDef = campaignDefs.Where(cDef => cDef.ID == campaignId).FirstOrDefault();
							if (campaignDef == null)
							{
								Debug.LogError("Could not find campaign def with ID: " + campaignId + " for requirement checking");
								return null;
							}
							text = "Must have completed " + requiredCount + " " + campaignDef.ShortName + " adventures or variants";
						}
					}
				}
					break;
				case "is_qa":
					text = "Is QA";
					break;
					
				default:
					Debug.LogWarning("Unknown condition for requirements: " + condition);
					break;
			}
			return text;
		}
		
		/// <summary>
		/// Unlike the full form, adventures_completed here uses only count and ignores campaign_id.
		/// It returns null when count is absent. A count of 1 reads "complete 1 adventure" and 3
		/// reads "complete 3 adventures".
		/// </summary>
		public static string GetShortConditionString(Dictionary<string, object> requirement)
		{
			var condition = requirement.GetString("condition");			
			string text = null;
			switch (condition)
			{
				case "adventure_complete":
				{
					AdventureDef def = null;
					if (requirement.ContainsKey("adventure_id"))
					{
						var adventureID = requirement.Int("adventure_id");
						def = CrusadersGameDataSet.Instance.GetAdventureDefByID(adventureID);
					}
					if (def == null)
					{
						return null;
					}
					text = string.Format("completed \"{0}\"", def.Name);
					break;
				}
				case "adventures_completed":
				{
					if (requirement.ContainsKey("count"))
					{
						var numCompleted = requirement.Int("count");
						text = "complete " + numCompleted + " adventure" + (numCompleted > 1 ? "s" : string.Empty);
					}
				}
					break;
				case "is_qa":
					text = "Is QA";
					break;
					
				default:
					Debug.LogWarning("Unknown condition for requirements: " + condition);
					break;
			}
			return text;
		}
	}
}
