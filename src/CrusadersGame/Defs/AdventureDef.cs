/*
 * Holds one adventure definition and the state around playing it. ReadData fills fields from a
 * data dictionary, including rewards, objectives, costs and requirement lists, and records any
 * event-token cost. AllDataLoaded then gathers the adventure's areas by area set, and
 * GetAreaByLevel cycles through them by level, caching one AreaLevel per level until ResetAreas
 * clears the cache. GetGameRules lazily merges campaign and adventure game changes, and
 * GetFormationDef and IsQAOnly read from the result. The requirement, cost and objective checks
 * read global user data through UserData.Instance, and a completed objective fires an adventure
 * status change event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CrusadersGame.GameChanges;
using CrusadersGame.GameScreen;
using CrusadersGame.SpecialEvent;
using CrusadersGame.User;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;
using UnityEngine;
using System.Text;
using CrusadersGame.GameUtils;

namespace CrusadersGame.Defs
{
    public class AdventureDef : DataDef
	{
		/// <summary>
		/// Challenging uses the colour halfway between red and yellow (Lerp factor 0.5).
		/// </summary>
		public static Dictionary<AdventureDifficulty, Color> difficultyToColor = new Dictionary<AdventureDifficulty, Color>()
		{
			{AdventureDifficulty.Easy,Color.green},
			{AdventureDifficulty.Fair,Color.yellow},
			{AdventureDifficulty.Challenging,Color.Lerp(Color.red, Color.yellow, 0.5f)},
			{AdventureDifficulty.Deadly, Color.red},
		};
		public static Dictionary<AdventureDifficulty, string> difficultyToString = new Dictionary<AdventureDifficulty, string>()
		{
			{AdventureDifficulty.Easy, "Easy"},
			{AdventureDifficulty.Fair, "Fair"},
			{AdventureDifficulty.Challenging, "Challenging"},
			{AdventureDifficulty.Deadly, "Deadly"},
		};
		private List<AdventureRewardData> firstRewards= new List<AdventureRewardData>();
		private List<AdventureRewardData> repeatRewards= new List<AdventureRewardData>();
		
		public enum AdventureDifficulty
		{
            Easy,
			Fair,
			Challenging,
			Deadly,
		}
		public string Name;
		public int GraphicID;
		public string Description;
		public List<Dictionary<string, object>> GameChanges;
		public List<Dictionary<string, object>> Requirements;
		/// <summary>
		/// -1 means no variant; DisplayName looks this ID up for "Free Play" adventures.
		/// </summary>
		public int VariantAdventureID =-1;
		public int CampaignID =-1;
		public int LocationID = -1;
		public bool Repeatable = true;
		public List<Dictionary<string,object>> Costs;

		private string requirementsText;
		private string objectivesText;
		private string restrictionsText;

		/// <summary>
		/// Both event fields are set from an "event_tokens" entry in costs and stay null when there
		/// is none.
		/// </summary>
		private int? eventID;
		private int? eventTokenCost;

		public int AreaSetID = -1;

		private Dictionary<string, object> properties;

		private bool previouslyCompleted = false;
		private List<ObjectiveCondition> objectiveConditions = new List<ObjectiveCondition>();
		private UserObjectiveHandler.ObjectiveStatusData objectiveStatus = new UserObjectiveHandler.ObjectiveStatusData();

		//Other Data
		public AdventureDifficulty Difficulty;
		private List<AreaDef> areas;
        private GameRules rules;
        private FormationDef formationDef;

		/// <summary>
		/// Cache of built area levels keyed by level number; entries persist until ResetAreas is
		/// called.
		/// </summary>
		private Dictionary<int, AreaLevel> areaLevelsByLevel = new Dictionary<int, AreaLevel>();

		public AdventureDef()
			: base(null)
		{
		}

		public AdventureDef(Dictionary<string, object> readFromData): base(null)
		{
		    if (readFromData != null)
		    {
		        ReadData(readFromData);
		    }
		}

	    public List<AdventureRewardData> FirstRewards
        {
            get { return firstRewards; }
            set { firstRewards = value; }
        }

	    public List<AdventureRewardData> RepeatRewards
        {
            get { return repeatRewards; }
            set { repeatRewards = value; }
        }

		public string RequirementsText
		{
			get { return requirementsText; }
			set { requirementsText = value; }
		}

		public string ObjectivesText
		{
			get { return objectivesText; }
			set { objectivesText = value; }
		}

		public string RestrictionsText
		{
			get { return restrictionsText; }
			set { restrictionsText = value; }
		}

		public int? EventID {
			get { return eventID; }
		}

		public int? EventTokenCost {
			get { return eventTokenCost; }
		}

		public CampaignDef CampaignDef
		{
			// Looked up from the data set on every access rather than stored.
			get { return CrusadersGameDataSet.Instance.GetCampaignDefByID(CampaignID); }
		}

		public Dictionary<string, object> Properties
		{
			get { return properties; }
		}

		public IEnumerable<ObjectiveCondition> ObjectiveConditions { get { return objectiveConditions; } }
		public UserObjectiveHandler.ObjectiveStatusData ObjectiveStatus { get { return objectiveStatus; } set { objectiveStatus = value; } }

		public bool PreviouslyCompleted
		{
			get { return previouslyCompleted; }
			set { previouslyCompleted = value; }
		}

		public bool Locked { get; set; }

		/// <summary>
		/// Equal to Repeatable; no other data affects it.
		/// </summary>
		public bool IsFreePlay
		{
			get
			{
				return Repeatable;
			}
		}

		/// <summary>
		/// Reads one flag on the user's objective handler, not anything stored on this adventure.
		/// </summary>
		public bool LocalComplete { get { return UserData.Instance.ObjectiveHandler.ObjectiveCompletedLocal; } }

		/// <summary>
		/// Returns the "android_achieve" property, or an empty string when there are no properties
		/// or no such key.
		/// </summary>
		public string GetAchievementKey()
		{
			string achievementKey = string.Empty;
			achievementKey = "android_achieve";
			if (properties != null && properties.ContainsKey(achievementKey))
			{
				return SafeRead.GetString(properties, achievementKey);
			}
			return string.Empty;
		}

		/// <summary>
		/// Returns the "android_leaderboard" property, or an empty string when there are no
		/// properties or no such key.
		/// </summary>
		public string GetLeaderboardKey()
		{
			string achievementKey = string.Empty;
			achievementKey = "android_leaderboard";
			if (properties != null && properties.ContainsKey(achievementKey))
			{
				return SafeRead.GetString(properties, achievementKey);
			}
			return string.Empty;
		}

		public override void ReadData(Dictionary<string, object> details)
		{
			// "id" is read without a ContainsKey check, unlike every other key here.
			ID = details.Int("id");
	
			if(details.ContainsKey("name"))
			{
				Name = details.GetString("name");
			}
			if(details.ContainsKey("graphic_id"))
			{
				GraphicID = details.Int("graphic_id");
			}
			
			if (details.ContainsKey("variant_adventure_id"))
			{
				VariantAdventureID = details.Int("variant_adventure_id");
			}
			if (details.ContainsKey("description"))
			{
				Description = details.GetString("description");
			}

			if(details.ContainsKey("game_changes")){
				GameChanges = details.ListDictStrObj("game_changes");
			}

			if(details.ContainsKey("requirements"))
			{
				Requirements = details.ListDictStrObj("requirements");
			}

			if(details.ContainsKey("costs"))
			{
				Costs = details.ListDictStrObj("costs");
			}

			if(details.ContainsKey("campaign_id"))
			{
				CampaignID = details.Int("campaign_id");
			}

			if (details.ContainsKey("location_id"))
			{
				LocationID = details.Int("location_id");
			}

			if(details.ContainsKey("properties")){
				properties = details.DictStrObj("properties");
			}

			if (details.ContainsKey("area_set_id"))
			{
				AreaSetID = details.Int("area_set_id");
			}

			if (details.ContainsKey("repeatable"))
			{
				Repeatable = details.Bool("repeatable");
			}

			if (details.ContainsKey("objectives"))
			{
				// A present "objectives" key replaces the whole condition list, with one
				// ObjectiveCondition per entry in data order.
				objectiveConditions = new List<ObjectiveCondition>();
				List<Dictionary<string, object>> objectives = details.ListDictStrObj("objectives");
				for (int i = 0; i < objectives.Count; i++)
				{
					ObjectiveCondition objCondition = new ObjectiveCondition();
					objCondition.ReadData(objectives[i]);
					objectiveConditions.Add(objCondition);
				}
			}

			if (details.ContainsKey("rewards"))
			{
				List<Dictionary<string, object>> data = details.ListDictStrObj("rewards");
				// The reward lists are replaced only when their key is present; otherwise the
				// empty lists set at construction remain.
				FirstRewards = new List<AdventureRewardData>();
				foreach (Dictionary<string, object> rewardData in data)
				{
					AdventureRewardData reward = new AdventureRewardData(rewardData);
					FirstRewards.Add(reward);
				}
			}

			if (details.ContainsKey("repeat_rewards"))
			{
				List<Dictionary<string, object>> data = details.ListDictStrObj("repeat_rewards");
			    RepeatRewards = new List<AdventureRewardData>();
				foreach (Dictionary<string, object> rewardData in data)
				{
					AdventureRewardData reward = new AdventureRewardData(rewardData);
                    RepeatRewards.Add(reward);
				}
			}

		    // Matches a CRLF followed by one space, so "a\r\n b" becomes "a\nb"; a CRLF with no
		    // following space is left as is.
		    Regex cleanup = new Regex(@"\r\n ");
            if (details.ContainsKey("requirements_text")) 
            {
                RequirementsText = cleanup.Replace(details.GetString("requirements_text"), "\n");
            }
            if (details.ContainsKey("objectives_text"))
            {
                ObjectivesText = cleanup.Replace(details.GetString("objectives_text"), "\n");
            }
            if (details.ContainsKey("restrictions_text"))
            {
                RestrictionsText = cleanup.Replace(details.GetString("restrictions_text"), "\n");
            }
            // Costs is read again here regardless of the earlier ContainsKey check, and the scan
            // below records event and token amount from each "event_tokens" entry, so the last one
            // wins.
            Costs = details.ListDictStrObj("costs");
            foreach (Dictionary<string, object> cost in Costs)
            {
                if (cost.GetString("cost") == "event_tokens")
                {
                    eventID = cost.Int("event_id");
                    eventTokenCost = cost.Int("amount");
                }
            }
		}

		/// <summary>
		/// The copy shares the same lists, dictionaries, rewards and objective status objects as
		/// this instance, since only references are assigned.
		/// </summary>
		public AdventureDef Copy()
		{
			var newAdventure = new AdventureDef();
			newAdventure.ID = ID;
			newAdventure.Name = Name;
			newAdventure.Description = Description;
			newAdventure.GameChanges = GameChanges;
			newAdventure.Requirements = Requirements;
			newAdventure.GraphicID = GraphicID;
			
			newAdventure.eventID = EventID;
            newAdventure.eventTokenCost = eventTokenCost;
			newAdventure.Difficulty = Difficulty;
            newAdventure.Costs = Costs;

            newAdventure.LocationID = LocationID;
			newAdventure.CampaignID = CampaignID;
			newAdventure.AreaSetID = AreaSetID;
			newAdventure.Repeatable = Repeatable;
			newAdventure.properties = properties;

            newAdventure.FirstRewards = FirstRewards;
            newAdventure.RepeatRewards = RepeatRewards;
		    newAdventure.GameChanges = GameChanges;
            newAdventure.VariantAdventureID = VariantAdventureID;
			newAdventure.previouslyCompleted = previouslyCompleted;
			
			newAdventure.objectiveConditions = objectiveConditions;
			newAdventure.objectiveStatus = objectiveStatus;

            newAdventure.RequirementsText = RequirementsText;
		    newAdventure.ObjectivesText = ObjectivesText;
		    newAdventure.RestrictionsText = RestrictionsText;
			return newAdventure;
		}

		/// <summary>
		/// Returns the first requirement whose "condition" equals the argument, or null if none
		/// does.
		/// </summary>
		public Dictionary<string, object> GetRequirement(string condition)
		{
            foreach (Dictionary<string, object> req in Requirements)
            {
                if (req.GetString("condition") != condition)
                {
                    continue;
                }
                return req;
            }
			return null;
		}

		public int BaseNumAreas
		{
			get
			{
				return areas.Count;
			}
		}

		/// <summary>
		/// Levels start at 1, and any level of 0 or less returns null. The area index wraps around
		/// the area list: with 5 areas, level 7 gives index (7-1)%5 = 1 and area id 2. The current
		/// rules may substitute that area, and the result is cached under the level. AllDataLoaded
		/// must have filled areas first, and with an empty list the modulo throws
		/// DivideByZeroException.
		/// </summary>
		public AreaLevel GetAreaByLevel(ActiveCampaignData activeCampaign, int level)
		{
			if (level <= 0)
			{
				return null;
			}
			if (areaLevelsByLevel.ContainsKey(level))
			{
				return areaLevelsByLevel[level];
			}
			int index = (level-1) % areas.Count;
			AreaDef areaDef = areas[index];

            int id = index + 1;
			areaDef = activeCampaign.CurrentRules.GetRulesArea(level, id, areaDef);
			AreaLevel newAreaLevel = new AreaLevel(activeCampaign, areaDef, index, level);

			areaLevelsByLevel.Add(level, newAreaLevel);

			return newAreaLevel;
		}

		public void ResetAreas()
		{
			areaLevelsByLevel.Clear();
		}

        /// <summary>
        /// Built once on first use, reading the campaign's game changes first and this adventure's
        /// after them; later calls return the same instance even if the data changes.
        /// </summary>
        public GameRules GetGameRules()
        {
            if (rules == null)
            {
                rules = new GameRules();
                rules.ReadGameChanges(CampaignDef.GameChanges, CampaignDef.Name);
                rules.ReadGameChanges(GameChanges, Name); 
            }
            return rules;
        }

        /// <summary>
        /// A null formation from the rules is not cached, so each call reads the rules again until
        /// one is found.
        /// </summary>
        public FormationDef GetFormationDef()
        {
            if (formationDef != null)
            {
                return formationDef;
            }
            var rules = GetGameRules();
            formationDef = rules.Formation;
            return formationDef;
        }

        public bool IsQAOnly
        {
            get
            {
                GameRules rules = GetGameRules();
                return rules.IsQAOnly;
            }
        }

        /// <summary>
        /// Returns the first cost entry whose "cost" equals costKey, or null if none does.
        /// </summary>
        public Dictionary<string, object> GetCost(string costKey)
        {
            foreach (Dictionary<string, object> cost in Costs)
            {
                if (cost.GetString("cost") != costKey)
                {
                    continue;
                }
                return cost;
            }
            return null;
        }

        /// <summary>
        /// Returns true for an empty cost list. Any cost type other than "event_tokens" makes the
        /// result false, and so does a missing event or fewer tokens than the amount.
        /// </summary>
        public bool UserSatisfiesCosts()
        {
            foreach (Dictionary<string, object> cost in Costs)
            {
                switch (cost.GetString("cost"))
                {
                    case "event_tokens":
                        int eventID = cost.Int("event_id");
                        double amount = cost.Double("amount");
                        SpecialEventHandler eventHandler = CrusadersGame.User.UserData.Instance.SpecialEvents.GetEvent(eventID);
                        if (eventHandler == null || eventHandler.EventToken.UserCount < amount)
                        {
                            return false;
                        }
                        break;
                    default:
                        return false;
                }
            }
            return true; //must've fulfilled everything
        }

        /// <summary>
        /// The stored event-token cost is checked first, and a missing event fails it. Among the
        /// requirements, only "event_active" is tested here, and it needs an active event with time
        /// left. Every other condition counts as met.
        /// </summary>
        public bool CheckRequirements()
        {
            if (eventID != null)
            {
                SpecialEventHandler eventHandle = UserData.Instance.SpecialEvents.GetEvent(eventID.Value);
                if (eventHandle == null || eventHandle.EventToken.UserCount < eventTokenCost)
                {
                    return false;
                }
            }
            foreach (Dictionary<string,object> req in Requirements)
            {
                bool hitRequirements = false;
                switch (req.GetString("condition"))
                {
                    case "event_active":
                        SpecialEventHandler eventHandle = CrusadersGame.User.UserData.Instance.SpecialEvents.GetEvent(req.Int("event_id"));
                        if (eventHandle != null && eventHandle.Active && eventHandle.TimeLeft > 0)
                        {
                            hitRequirements = true;
                        }
                        break;
                    default:
                        hitRequirements = true;
                        break;
                }
                if (!hitRequirements)
                {
                    return false;
                }
            }
            
            //All the requirments were met
            return true;
        }

        /// <summary>
        /// First() throws InvalidOperationException when no campaign in the list has this
        /// CampaignID. The token-cost line is appended only when the event and its token exist,
        /// keyed as in "Costs 50 Tokens" for a cost of 50 and plural name "Tokens".
        /// </summary>
        public Dictionary<string, bool> GetRequirements(List<CampaignDef> campaignDefs)
        {
            CampaignDef campaign = campaignDefs.Where(def => def.ID == CampaignID).First();
            List<bool> completedRequirements = campaign.AdventureConditionsMet[ID];
            Dictionary<string, bool> requirements = ConditionUtil.GetRequirementList(Requirements, completedRequirements, campaignDefs);
            if (eventTokenCost != null && eventID != null && UserData.Instance.SpecialEvents != null)
            {
                SpecialEventHandler eventHandle = UserData.Instance.SpecialEvents.GetEvent(eventID.Value);
                if (eventHandle != null && eventHandle.EventToken != null)
                {
                    requirements.Add("Costs " + eventTokenCost + " " + eventHandle.EventToken.NamePlural, UserSatisfiesCosts());
                }
            }
            return requirements;
        }

	    public void SetObjectiveCompleteness(List<UserObjectiveHandler.ObjectiveStatusData> objectiveStatus) {
		}

		/// <summary>
		/// Skips all work once the shared local-complete flag is set. The objective counts as
		/// complete only when no condition has failed and every condition is met; with no
		/// conditions at all it counts as complete. Setting the flag before firing the event means
		/// the event fires at most once until the flag is reset elsewhere. The stat handler is
		/// notified on every call that gets past the early return.
		/// </summary>
		public void UpdateObjectiveCompleted() {
			if (UserData.Instance.ObjectiveHandler.ObjectiveCompletedLocal) {
				return;
			}

			bool completed = true;
			bool failed = false;
			for (int i = 0; i < objectiveConditions.Count; i++) {
				if (objectiveConditions[i].HasFailed)
				{
					failed = true;
				}
			}

			for (int i = 0; i < objectiveConditions.Count; i++) {
				if (objectiveConditions[i].ConditionMet == false) {
					completed = false;
				}
			}

			if (failed) {
				completed = false;
			}

			if (completed) {
				UserData.Instance.ObjectiveHandler.ObjectiveCompletedLocal = true;
				UserData.Instance.ActiveCampaignData.EventDispatcher.FireAdventureStatusChanged(this);
			}
			UserData.Instance.StatHandler.ObjectiveStatusUpdated();
		}

        public bool UserHasFailed()
        {
            for (int i = 0; i < objectiveConditions.Count; i++)
            {
                if (objectiveConditions[i].HasFailed)
                {
                    return true;
                }
            }
            return false;
        }

		public bool HasCondition(ObjectiveCondition.ConditionType conditionType)
		{
			for (int i = 0; i < objectiveConditions.Count; i++)
			{
				if (objectiveConditions[i].Condition == conditionType)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Takes every area in this adventure's area set, ordered by ID, which fixes the order
		/// GetAreaByLevel cycles through.
		/// </summary>
		public override void AllDataLoaded()
		{
			areas = CrusadersGameDataSet.Instance.AreaDefines.Where(areaDef => areaDef.AreaSetID == AreaSetID).OrderBy(areaDef => areaDef.ID).ToList();
		}

	    /// <summary>
	    /// Only an adventure named exactly "Free Play" gets a prefix: with a variant named "Forest"
	    /// the result is "Forest - Free Play", and without a found variant it is just "Free Play".
	    /// </summary>
	    public string DisplayName()
	    {
	        string displayName = string.Empty;
	        if (Name == "Free Play")
	        {
	            var variantName = string.Empty;
                AdventureDef variant = CrusadersGameDataSet.Instance.GetAdventureDefByID(VariantAdventureID);
	            if (variant != null)
	            {
	                variantName = variant.Name + " - ";
	            }
	            displayName = variantName + Name;
	        }
	        else
	        {
	            displayName = Name;
	        }
	        return displayName;
	    }
	}
}
