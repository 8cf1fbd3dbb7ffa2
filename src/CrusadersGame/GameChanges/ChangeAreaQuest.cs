/*
 * Decides which areas of an adventure get a replacement quest and builds the replacement AreaDef
 * for them. ReadFrom picks the mode from "replace" and takes the optional "details" map.
 * AppliesToArea tests a level or area against that mode, and GetAreaDefReplacement copies the
 * given def, applies the quest details to the copy and caches it per area.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameChanges {
	public class ChangeAreaQuest {

		private enum ReplaceType {
			All,
			NonBoss,
			Boss,
			Specific,
		}

		/// <summary>
		/// Defaults to All, the enum's first member, so an instance built without details matches
		/// every area.
		/// </summary>
		private ReplaceType replaceType;
		private HashSet<int> specificAreas;

		private Dictionary<string, object> details = new Dictionary<string, object>();


		/// <summary>
		/// While true, Specific mode matches the area number; otherwise it matches the level.
		/// </summary>
		private bool specificAreasLoop = true;


		/// <summary>
		/// Caches one replacement per area. The first def passed for an area is used, and later
		/// calls for that area ignore their def argument.
		/// </summary>
		private Dictionary<int, AreaDef> areaDefsByArea = new Dictionary<int, AreaDef>();


		public ChangeAreaQuest(Dictionary<string, object> details = null) {
			if(details != null) {
				ReadFrom(details);
			}
		}

		public void ReadFrom(Dictionary<string, object> details) {
			// An unknown or missing "replace" value falls back to a specific list of areas.
			switch(SafeRead.GetString(details, "replace")) {
				case "all":
					replaceType = ReplaceType.All;
					break;
				case "non_boss":
					replaceType = ReplaceType.NonBoss;
					break;
				case "boss":
					replaceType = ReplaceType.Boss;
					break;
				case "areas":
				default:
					replaceType = ReplaceType.Specific;
					break;
			}

			// The area set is built only in Specific mode, which is the only mode that reads it.
			if(replaceType == ReplaceType.Specific) {
				specificAreas = new HashSet<int>();
				if(details.ContainsKey("areas")) {
					specificAreas.AddRange(SafeRead.ListInt(details, "areas", null, true));
				}
			}

			if(details.ContainsKey("details")) {
				this.details = SafeRead.DictStrObj(details, "details");
			}
		}

		public bool AppliesToArea(int level, int area, AreaDef def) {
			switch(replaceType) {
				case ReplaceType.All:
					return true;
				case ReplaceType.NonBoss:
					return !AreaLevel.IsBossLevel(level);
				case ReplaceType.Boss:
					return AreaLevel.IsBossLevel(level);
				case ReplaceType.Specific:
					return specificAreas.Contains(specificAreasLoop ? area : level);
			}
			return false;
		}

		public AreaDef GetAreaDefReplacement(int area, AreaDef def) {
			if(areaDefsByArea.ContainsKey(area)) {
				return areaDefsByArea[area];
			}
			AreaDef areaDef = new AreaDef();
			areaDef.CopyFrom(def);
			areaDef.ReadQuestDetails(details);
			areaDefsByArea[area] = areaDef;

			return areaDef;
		}
	}
}
