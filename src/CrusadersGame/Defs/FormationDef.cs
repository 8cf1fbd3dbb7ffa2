/*
 * Builds a formation layout from a parsed data dictionary. ReadData turns each entry of the
 * "formation" list into a FormationSlotDef whose ID is its list index. It then derives per-column
 * groupings, the top and bottom slot of each column, rightmost x positions, the column range and a
 * screen-space bounding rectangle. ProcessTargetsFromKey maps a target keyword and an optional
 * base slot to a set of slots, using column numbers, each slot's adjacency list or raw pixel
 * positions, with GetSlotDistances supplying hop counts for the distance keywords. Column numbers
 * grow toward the back: lower numbers count as ahead and higher ones as behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
	public class FormationDef: UnityGameEngine.Data.DataDef
	{
		/// <summary>
		/// Indexed by slot ID, because ReadData gives each slot its position in this list as its
		/// ID.
		/// </summary>
		public List<FormationSlotDef> Slots = new List<FormationSlotDef>();
		public int FarthestSlotX = -1;
		public int LowestSlotY = -1;
		/// <summary>
		/// Per column, the largest slot x seen, truncated to int.
		/// </summary>
		public Dictionary<int, int> ColumnXPositions;
		/// <summary>
		/// Per column, the ID of the slot with the smallest y (First) and of the one with the
		/// largest y (Second); the "edge" target reads these.
		/// </summary>
		public Dictionary<int, Pair<int,int>> ColumnYEdges = new Dictionary<int, Pair<int,int>>();
		/// <summary>
		/// Holds the raw slot extent while parsing, then is rewritten to screen space at the end of
		/// ReadData.
		/// </summary>
		public Rect FormationBounds;
		/// <summary>
		/// Slots grouped by column number, with each list sorted by ascending y once parsing ends.
		/// </summary>
		public Dictionary<int, List<FormationSlotDef>> Columns;
		/// <summary>
		/// HighestColumn and LowestColumn hold the largest and smallest column numbers among the
		/// slots; with no slots they keep their previous values.
		/// </summary>
		public int HighestColumn;
		public int LowestColumn;
		public string Name = "Unknown Formation";
		/// <summary>
		/// Exactly the keywords the switch in ProcessTargetsFromKey handles; any other key gets an
		/// empty sequence there.
		/// </summary>
		public static readonly HashSet<string> FormationTargetStrings = new HashSet<string> {
			"col", "next_col", "prev_col", "next_two_col", "behind", "ahead", "adj_behind", "adj_ahead",
			"adj", "non_adj", "farthest_away", "distance", "other", "self_slot", "front_2_columns", 
			"edge", "back_column", "pixel_distance", "all_slots"
		};
		
		/// <summary>
		/// Targets that NeedsBaseSlot reports as usable without a base slot.
		/// </summary>
		public static readonly HashSet<string> NoBaseSlotTargets = new HashSet<string> { "all", "front_2_columns", "edge", "back_column", "all_slots" };

        public FormationDef(Dictionary<string, object> details): base(null)
        {
            // A null dictionary leaves Slots empty and Columns and ColumnXPositions null.
            if (details == null) return;
            ReadData(details);
        }
		
		public FormationSlotDef SlotByID(int id) {
			// Because slot IDs equal list indices, the ID is used directly as the index; IDs out
			// of range give null.
			if (id < 0 || id >= Slots.Count) return null;
			return Slots[id];
		}

        public override void ReadData(Dictionary<string, object> details)
        {
	        // Resetting the collections lets ReadData run again on the same def without mixing in
	        // slots from an earlier read.
	        Slots = new List<FormationSlotDef>();
	        FarthestSlotX = -1;
	        ColumnXPositions = new Dictionary<int, int>();
	        ColumnYEdges = new Dictionary<int, Pair<int,int>>();
	        if (details.ContainsKey("name"))
			{
		        Name = SafeRead.GetString(details, "name");
			}
            var lst = SafeRead.ListDictStrObj(details, "formation");
            Columns = new Dictionary<int, List<FormationSlotDef>>();
            // col_edges tracks the y values behind ColumnYEdges, so comparisons use positions
            // while the public dictionary stores slot IDs.
            var col_edges = new Dictionary<int, Pair<float, float>>();    // top edge, bottom edge
            for (int i = 0; i < lst.Count; i++)
            {
                // Parse
                var slot = new FormationSlotDef(lst[i]);
                // Adjacency lists and ColumnYEdges refer to slots by this index.
                slot.SlotID = i;
                Slots.Add(slot);
                
                // Bounds
                if (i == 0)
                {
	                // The first slot seeds a zero-size rectangle and both column extremes, so
	                // later slots only widen them.
	                FormationBounds = new Rect(slot.Location.x, slot.Location.y, 0, 0);
	                HighestColumn = slot.Column;
	                LowestColumn = slot.Column;
                }
                else
                {
                    // Unity's Rect min/max setters move one edge and keep the opposite one fixed,
                    // so these grow the rectangle to cover the slot: bounds x 0..0 and a slot at x
                    // 40 give xMin 0, xMax 40.
                    FormationBounds.xMin = Math.Min(FormationBounds.xMin, slot.Location.x);
                    FormationBounds.xMax = Math.Max(FormationBounds.xMax, slot.Location.x);
                    FormationBounds.yMin = Math.Min(FormationBounds.yMin, slot.Location.y);
                    FormationBounds.yMax = Math.Max(FormationBounds.yMax, slot.Location.y);

	                if (slot.Column > HighestColumn)
	                {
		                HighestColumn = slot.Column;
	                }
	                if (slot.Column < LowestColumn)
	                {
		                LowestColumn = slot.Column;
	                }
                }
                
                // Column Edges
                if (!col_edges.ContainsKey(slot.Column))
                {
                    col_edges.Add(slot.Column, new Pair<float, float>(slot.Location.y, slot.Location.y));
					ColumnYEdges.Add(slot.Column, new Pair<int,int>(slot.ID, slot.ID));
                }
                else
                {
                    // Only a strictly smaller y takes the top edge, and below only a strictly
                    // larger y takes the bottom edge, so on ties the earlier slot keeps it.
                    if (slot.Location.y < col_edges[slot.Column].First)
                    {
                        var yEdges = col_edges[slot.Column];
                        yEdges = new Pair<float, float>(slot.Location.y, yEdges.Second);
                        col_edges[slot.Column] = yEdges;
						var edgeSlotIds = ColumnYEdges[slot.Column];
						edgeSlotIds = new Pair<int, int>(slot.ID, edgeSlotIds.Second);
						ColumnYEdges[slot.Column] = edgeSlotIds;
                    }

                    if (slot.Location.y > col_edges[slot.Column].Second)
                    {
                        var yEdges = col_edges[slot.Column];
                        yEdges = new Pair<float, float>(yEdges.First, slot.Location.y);
                        col_edges[slot.Column] = yEdges;
						var edgeSlotIds = ColumnYEdges[slot.Column];
						edgeSlotIds = new Pair<int, int>(edgeSlotIds.First, slot.ID);
						ColumnYEdges[slot.Column] = edgeSlotIds;
                    }
                }

				// Keeps the largest x in each column: slots at x 100 then 140 in column 2 leave
				// 140.
				if (!ColumnXPositions.ContainsKey(slot.Column))
				{
					ColumnXPositions.Add(slot.Column, (int)slot.Location.x);
				}
				
				if (slot.Location.x > ColumnXPositions[slot.Column])
				{
					ColumnXPositions[slot.Column] = (int)slot.Location.x;
				}
                if (!Columns.ContainsKey(slot.Column))
                    Columns.Add(slot.Column, new List<FormationSlotDef>());

                Columns[slot.Column].Add(slot);
            }
            // Account for offset and scale
            FormationBounds.yMin = GameScreen.Formation.FORMATION_SLOT_OFFSET_Y;
            // The min edges become the slot offset constants and the max edges become offset plus
            // raw maximum times FORMATION_SCALE; for example, yMax 200 with offset 30 and scale
            // 0.5 gives 130.
            FormationBounds.xMin = GameScreen.Formation.FORMATION_SLOT_OFFSET_X;
            FormationBounds.yMax = GameScreen.Formation.FORMATION_SLOT_OFFSET_Y + FormationBounds.yMax * GameScreen.Formation.FORMATION_SCALE;
            FormationBounds.xMax = GameScreen.Formation.FORMATION_SLOT_OFFSET_X + FormationBounds.xMax * GameScreen.Formation.FORMATION_SCALE;

            // Sorting after every slot is added puts each column in top-to-bottom order by y.
            foreach (var key in Columns.Keys) // Column id
                Columns[key].Sort(SortVertically);
        }

		protected int SortVertically(FormationSlotDef a, FormationSlotDef b)
		{
			// Compares truncated y values; a negative result places a above b.
			return (int)a.Location.y - (int)b.Location.y;
		}

		public void OnlyActive(GameScreen.ActiveCampaignData activeCampaign, HashSet<FormationSlotDef> targets)
		{
			// Removes, in place, each target whose slot holds a hero with ForceHeroActive false;
			// slots with no hero stay in the set.
			targets.RemoveWhere((FormationSlotDef slot) => { var hero = activeCampaign.HeroHandler.GetHeroBySlotID(slot.ID); return hero != null && hero.ForceHeroActive == false; });
		}

		public static bool BaseSlotIsOK(FormationSlot slot, string targetName)
		{
			// Looks up the def through GetSlotDefOrNull, then applies the def-based rule.
			return BaseSlotIsOK(slot.GetSlotDefOrNull(), targetName);
		}
		
		public static bool BaseSlotIsOK(FormationSlotDef slotDef, string targetName)
		{
			// Any present base slot passes; without one, only targets in NoBaseSlotTargets pass.
			if (slotDef != null)
			{
				return true;
			}

			return !NeedsBaseSlot(targetName);
		}

		public static bool NeedsBaseSlot(string targetName)
		{
			if (NoBaseSlotTargets.Contains(targetName))
			{
				return false;
			}
			return true;
		}
		
		public IEnumerable<FormationSlotDef> ProcessTargetsFromKey(Formation formation, string targetName, FormationSlot baseSlot, Dictionary<string, object> moreParams = null)
		{
			// A null FormationSlot becomes a null base def.
			return ProcessTargetsFromKey(formation, targetName, baseSlot == null ? null : baseSlot.SlotDef, moreParams);
		}
		
		/// <summary>
		/// Keywords outside NoBaseSlotTargets work relative to baseSlot, which is why BaseSlotIsOK
		/// rejects them without one; results built with Where or query syntax are lazy and
		/// re-evaluate on each enumeration.
		/// </summary>
		public IEnumerable<FormationSlotDef> ProcessTargetsFromKey(Formation formation, string targetName, FormationSlotDef baseSlot, Dictionary<string, object> moreParams = null)
		{
			switch (targetName)
			{
				case "self_slot":
					return baseSlot.ToSingleEnumerable();
				case "all_slots":
					return Slots;
				case "col":
				case "next_col":
				case "prev_col":
					// next_col looks one column toward the front and prev_col one toward the back:
					// a base in column 2 gives column 1 and column 3 respectively.
					int offset = 0;
					if (targetName == "next_col")
						offset = -1;
					if (targetName == "prev_col")
						offset = 1;

					// A base slot with no column (-1) breaks out of the switch and gets an empty
					// sequence; next_two_col, behind and ahead follow the same rule.
					if (baseSlot.Column != -1)
						return Slots.Where(slot => slot.Column == baseSlot.Column + offset);
					break;
				
				case "next_two_col":
					// A base in column 3 collects every slot in columns 2 and 1.
					if (baseSlot.Column != -1)
					{
						var hash = new HashSet<FormationSlotDef>();
						foreach (FormationSlotDef slot in Slots)
						{
							if (slot.Column == baseSlot.Column - 1 || slot.Column == baseSlot.Column - 2)
							{
								hash.Add(slot);
							}
						}
						return hash;
					}
					break;

				case "behind":
				case "ahead":
					if (baseSlot.Column != -1)
					{
						bool isBehind = targetName == "behind";
						var hash = new HashSet<FormationSlotDef>();
						foreach (var slot in Slots)
						{
							// Behind means a larger column number and ahead a smaller one; the
							// base's own column is excluded in both.
							if (isBehind && (slot.Column > baseSlot.Column) || (!isBehind && (slot.Column < baseSlot.Column)))
							{
								hash.Add(slot);
							}
						}
						return hash;						
					}
					break;

				case "adj_behind":
				case "adj_ahead":
					// Only adjacent slots exactly one column back (adj_behind) or one forward
					// (adj_ahead) qualify.
					bool behind = targetName == "adj_behind";
					return
	                    from index in baseSlot.Adjacent
	                    select SlotByID(index) into slot
	                    where behind && slot.Column == baseSlot.Column + 1 || 
	                          !behind && slot.Column == baseSlot.Column - 1
	                    select slot;

				case "adj":
					return
		                from index in baseSlot.Adjacent
		                select SlotByID(index);

				case "non_adj":
					var non_adj_set = new HashSet<FormationSlotDef>();
					// Uses the list indexer directly, so every adjacent ID must be a valid index;
					// the result drops those neighbours and the base slot itself.
					foreach (int adj in baseSlot.Adjacent)
					{
						non_adj_set.Add(Slots[adj]);
					}
		            return Slots.Except(non_adj_set).Except(baseSlot.ToSingleEnumerable());

				case "farthest_away":
		            // Among reachable slots holding a non-escort hero, returns every one tied for
		            // the largest hop count; adj_distances is lazy, so Max and the final query
		            // each run the hero filter again.
		            var distances = GetSlotDistances(baseSlot);
		            var adj_distances = distances.Where(kvp =>
		                                {
											var hero = formation.GetSlotFromDef(kvp.Key);
		                                    return hero.HasHero && ! hero.GetHero().IsEscort;
		                                });
		            int farthest = adj_distances.Max (kvp => kvp.Value);
		            return
		                from kvp in adj_distances
		                where kvp.Value == farthest
		                select kvp.Key;

				case "distance":
					// A hop-count radius from moreParams: distance 1 gives the base and its direct
					// neighbours, and "self" set to false drops the base; without a "distance" key
					// nothing is returned.
					if (moreParams != null && moreParams.ContainsKey("distance"))
					{
						int distance = SafeRead.Int(moreParams, "distance");
						var slotDistances = GetSlotDistances(baseSlot);
						var slots = from kvp in slotDistances
						            where kvp.Value <= distance
						            select kvp.Key;
						if (moreParams.ContainsKey("self") && !SafeRead.Bool(moreParams, "self"))
							return
								from s in slots
								where s != baseSlot
								select s;
						else
							return slots;
					}
					break;
				
				case "other":
					return Slots.Where(slot => slot != baseSlot);
					
				case "front_2_columns":
					// Fixed columns 0 and 1, independent of baseSlot.
					return Slots.Where(slot => slot.Column == 0 || slot.Column == 1);

				case "edge":
					// A slot counts as edge when its column is the lowest or highest, or it is the
					// top or bottom slot of its column; a middle column with y 10, 50 and 90
					// contributes only the 10 and 90 slots.
					return Slots.Where(s =>
					{
						if (s.Column == LowestColumn) return true;
						if (s.Column == HighestColumn) return true;
						if (  ColumnYEdges[s.Column].First == s.SlotID) return true; // top
						if (ColumnYEdges[s.Column].Second == s.SlotID) return true; // bottom
						return false;
					});

				case "back_column":
					return Slots.Where(s => s.Column == HighestColumn);
				
				case "pixel_distance":
					if (moreParams != null && moreParams.ContainsKey("distance"))
					{
						// Scale factors default to 1 and stretch each axis of the raw offset
						// before measuring straight-line length: offset (30, 40) is 50 at scale 1,
						// but scale_x 2 makes it (60, 40), about 72.1; the base itself, at 0,
						// passes for any non-negative distance.
						float scaleX = moreParams.ContainsKey("scale_x") ? (float)SafeRead.Double(moreParams, "scale_x") : 1;
						float scaleY = moreParams.ContainsKey("scale_y") ? (float)SafeRead.Double(moreParams, "scale_y") : 1;
						var maxDist = (float) SafeRead.Double(moreParams, "distance");
						return Slots.Where(s =>
						{
							var vec = s.Location - baseSlot.Location;
							vec.x *= scaleX;
							vec.y *= scaleY;
							return vec.magnitude <= maxDist;
						});	
					}
					return Enumerable.Empty<FormationSlotDef>();
			}
			// Cases that break out, and unknown keywords, end here.
			return Enumerable.Empty<FormationSlotDef>();
		}

		/// <summary>
		/// Unit-weight Dijkstra over the Adjacent lists, where each round settles the nearest
		/// pending slot and relaxes its neighbours; with A adj [B] and B adj [C] the result is A 0,
		/// B 1, C 2, and slots never reached are absent from it.
		/// </summary>
		public Dictionary<FormationSlotDef, int> GetSlotDistances(FormationSlotDef baseSlot) {
			var distances = new Dictionary<FormationSlotDef, int>();
			distances[baseSlot] = 0;

			// queue holds the unsettled slots; the base starts settled at distance 0.
			var queue = new HashSet<FormationSlotDef>(Slots);
			queue.Remove(baseSlot);

			FormationSlotDef v = baseSlot;
			while (v != null && distances.ContainsKey(v)) {
				// Out-of-range IDs map to null, which the queue never holds, so they are skipped;
				// edges follow each list only in the direction it is stored.
				foreach (FormationSlotDef to in
					from index in v.Adjacent
					select SlotByID(index) into slot
					where queue.Contains(slot)
					select slot) {

					distances[to] = distances.ContainsKey(to) ? Math.Min(distances[to], distances[v] + 1) : distances[v] + 1;
				}

				queue.Remove(v);
				// Only unsettled slots that already have a distance are candidates, so the search
				// spreads outward one hop at a time.
				v = queue.Where(distances.ContainsKey).MinItem(item => distances[item]);
			}

			return distances;
		}
	}
}
