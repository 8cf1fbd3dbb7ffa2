/*
 * Holds a campaign's definition from game data and, separately, the player's progress in it.
 * ReadData fills the definition fields, and ReadUserData overwrites the per-player lists and maps
 * for each key present. GetAdventures copies the matching adventure definitions once, then on each
 * call stamps them with difficulty, completion and lock state from those per-player fields.
 * GetAdventuresAtLocation and GetAvailableMaps build on that data together with lookups in the
 * global data set.
 */
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
	public class CampaignDef : DataDef
	{
		public int ButtonGraphicID;

		public List<Dictionary<string, object>> GameChanges;

		public List<Dictionary<string, object>> Requirements;

		public bool IsLocked;

		public string Name = string.Empty;

		public string ShortName = string.Empty;

		public string Description = string.Empty;

		/// <summary>
		/// Stays -1 until a "reset_currency_id" key is read; ResetCurrency passes it to the user's
		/// reset currency handler.
		/// </summary>
		public int ResetCurrencyID = -1;

		public List<string> VisiblePathIDs = new List<string>();

		public List<int> VisibleLocationIDs = new List<int>();

		public List<int> AvailableAdventureIDs = new List<int>();

		public Dictionary<int, int> AdventureDifficulties = new Dictionary<int, int>();

		public List<int> CompletedAdventures = new List<int>();

		public List<int> LockedAdventures = new List<int>();

		public Dictionary<int, List<bool>> AdventureConditionsMet = new Dictionary<int, List<bool>>();

		public List<bool> CampaignConditions = new List<bool>();

		public List<AdventureDef> campaignAdventureDefs = new List<AdventureDef>();

		public bool IsForEvent
		{
			get
			{
				// Reads as false when Requirements is unset. It stays null unless ReadData saw a
				// "requirements" key.
				return this.Requirements != null && this.Requirements.Any((Dictionary<string, object> r) => r.ContainsKey("condition") && SafeRead.GetString(r, "condition") == "event_active");
			}
		}

		public CampaignDef()
			: base(null)
		{
		}

		public CampaignDef(Dictionary<string, object> data)
			: base(null)
		{
			if (data != null)
			{
				this.ReadData(data);
			}
		}

		public override void ReadData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("id"))
			{
				base.ID = SafeRead.Int(data, "id");
			}
			if (data.ContainsKey("name"))
			{
				this.Name = SafeRead.GetString(data, "name");
			}
			if (data.ContainsKey("short_name"))
			{
				this.ShortName = SafeRead.GetString(data, "short_name");
			}
			if (data.ContainsKey("icon_graphic_id"))
			{
				this.ButtonGraphicID = SafeRead.Int(data, "icon_graphic_id");
			}
			if (data.ContainsKey("description"))
			{
				this.Description = SafeRead.GetString(data, "description");
			}
			if (data.ContainsKey("game_changes"))
			{
				this.GameChanges = SafeRead.ListDictStrObj(data, "game_changes");
			}
			if (data.ContainsKey("requirements"))
			{
				this.Requirements = SafeRead.ListDictStrObj(data, "requirements");
			}
			if (data.ContainsKey("reset_currency_id"))
			{
				this.ResetCurrencyID = SafeRead.Int(data, "reset_currency_id");
			}
		}

		public override void AllDataLoaded()
		{
			base.AllDataLoaded();
		}

		/// <summary>
		/// Looked up on each access rather than stored; the result comes from the user data
		/// singleton.
		/// </summary>
		public ResetCurrencyDef ResetCurrency
		{
			get
			{
				return UserData.Instance.ResetCurrencyHandler.GetResetCurrencyByID(this.ResetCurrencyID);
			}
		}

		/// <summary>
		/// Walks AvailableAdventureIDs in order and skips IDs with no adventure, locations that are
		/// missing or have no map, and maps already listed, so each map appears once in order of
		/// first use. For example, adventures 4 and 7 at two locations on the same map yield one
		/// entry.
		/// </summary>
		public List<MapDef> GetAvailableMaps()
		{
			List<MapDef> list = new List<MapDef>();
			foreach (AdventureDef item in this.AvailableAdventureIDs.Select((int id) => CrusadersGameDataSet.Instance.GetAdventureDefByID(id)))
			{
				if (item != null)
				{
					LocationDef locationDefByID = CrusadersGameDataSet.Instance.GetLocationDefByID(item.LocationID);
					if (locationDefByID != null && locationDefByID.MapDef != null && !list.Contains(locationDefByID.MapDef))
					{
						list.Add(locationDefByID.MapDef);
					}
				}
			}
			return list;
		}

		/// <summary>
		/// Only keys present in the record are replaced; absent ones keep their earlier values, so
		/// a partial update leaves the rest of the progress intact.
		/// </summary>
		public void ReadUserData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("visible_path_ids"))
			{
				this.VisiblePathIDs = SafeRead.ListString(data, "visible_path_ids", null, true);
			}
			if (data.ContainsKey("visible_location_ids"))
			{
				this.VisibleLocationIDs = SafeRead.ListInt(data, "visible_location_ids", null, true);
			}
			if (data.ContainsKey("available_adventure_ids"))
			{
				this.AvailableAdventureIDs = SafeRead.ListInt(data, "available_adventure_ids", null, true);
			}
			if (data.ContainsKey("adventure_difficulties"))
			{
				this.AdventureDifficulties = SafeRead.DictIntInt(data, "adventure_difficulties");
			}
			if (data.ContainsKey("completed_adventure_ids"))
			{
				this.CompletedAdventures = SafeRead.ListInt(data, "completed_adventure_ids", null, true);
			}
			if (data.ContainsKey("locked_adventure_ids"))
			{
				this.LockedAdventures = SafeRead.ListInt(data, "locked_adventure_ids", null, true);
			}
			if (data.ContainsKey("adventure_conditions"))
			{
				this.AdventureConditionsMet = SafeRead.DictIntListBool(data, "adventure_conditions");
			}
			if (data.ContainsKey("locked"))
			{
				this.IsLocked = SafeRead.Bool(data, "locked");
			}
			if (data.ContainsKey("campaign_conditions"))
			{
				this.CampaignConditions = SafeRead.ListBool(data, "campaign_conditions", true);
			}
		}

		public List<AdventureDef> GetAdventures()
		{
			// The cache is filled on the first call that finds matching adventures. If none match,
			// it stays empty and the scan repeats on each call.
			if (this.campaignAdventureDefs.Count == 0)
			{
				List<AdventureDef> adventureDefines = CrusadersGameDataSet.Instance.AdventureDefines;
				for (int i = 0; i < adventureDefines.Count; i++)
				{
					if (adventureDefines[i].CampaignID == this.ID)
					{
						// Adventures are copied before the per-player flags below are written to
						// them.
						AdventureDef item = adventureDefines[i].Copy();
						this.campaignAdventureDefs.Add(item);
					}
				}
			}
			foreach (AdventureDef campaignAdventureDef in this.campaignAdventureDefs)
			{
				// Flags are re-applied on every call, so changes from ReadUserData show up on the
				// next call. An adventure missing from AdventureDifficulties gets difficulty 0.
				campaignAdventureDef.Difficulty = (AdventureDef.AdventureDifficulty)(this.AdventureDifficulties.ContainsKey(campaignAdventureDef.ID) ? this.AdventureDifficulties[campaignAdventureDef.ID] : 0);
				campaignAdventureDef.PreviouslyCompleted = this.CompletedAdventures.Contains(campaignAdventureDef.ID);
				campaignAdventureDef.Locked = this.LockedAdventures.Contains(campaignAdventureDef.ID);
			}
			// The cached list itself is returned, so any change a caller makes to it persists in
			// the cache.
			return this.campaignAdventureDefs;
		}

		/// <summary>
		/// Filters the result of GetAdventures, so the returned adventures carry the same
		/// per-player flags; an unknown location gives an empty list.
		/// </summary>
		public List<AdventureDef> GetAdventuresAtLocation(int locationID)
		{
			List<AdventureDef> adventures = this.GetAdventures();
			List<AdventureDef> list = new List<AdventureDef>();
			for (int i = 0; i < adventures.Count; i++)
			{
				if (adventures[i].LocationID == locationID)
				{
					list.Add(adventures[i]);
				}
			}
			return list;
		}

		/// <summary>
		/// AdventureDifficulties gets a new dictionary, while GameChanges, Requirements and
		/// LockedAdventures are shared with the source by reference.
		/// </summary>
		public CampaignDef Copy()
		{
			CampaignDef campaignDef = new CampaignDef();
			campaignDef.ID = this.ID;
			campaignDef.Name = this.Name;
			campaignDef.ButtonGraphicID = this.ButtonGraphicID;
			campaignDef.Description = this.Description;
			campaignDef.GameChanges = this.GameChanges;
			campaignDef.Requirements = this.Requirements;
			campaignDef.ResetCurrencyID = this.ResetCurrencyID;
			campaignDef.AdventureDifficulties = new Dictionary<int, int>((IDictionary<int, int>)this.AdventureDifficulties);
			campaignDef.LockedAdventures = this.LockedAdventures;
			campaignDef.ShortName = this.ShortName;
			return campaignDef;
		}
	}
}
