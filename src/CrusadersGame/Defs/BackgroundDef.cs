/*
 * Turns one background record, a string-keyed dictionary, into layer graphic IDs, ground type,
 * spawn range, music, tags, effect regions and distraction placements. Top-level keys set the ID,
 * the graphic IDs and the distractions, while the nested "properties" dictionary supplies the
 * rest. The constructor that takes data forwards to ReadData, and the parameterless one leaves
 * every field at its initializer. BackgroundDistractionDef and BackgroundEffectRegionDef each
 * parse one entry of their list.
 */
using static CrusadersGame.GameScreen.Background.BackgroundEffectRegion;
using System.Collections.Generic;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
	public class BackgroundDef : DataDef
	{
		/// <summary>
		/// One distraction entry; any key missing from its dictionary leaves that field at -1.
		/// </summary>
		public struct BackgroundDistractionDef
		{
			public int Distraction_ID;

			public int X;

			public int Y;

			/// <summary>
			/// Each field is assigned on both branches because a struct constructor must assign
			/// every field before it returns.
			/// </summary>
			public BackgroundDistractionDef(Dictionary<string, object> data)
			{
				if (data.ContainsKey("distraction_id"))
				{
					this.Distraction_ID = SafeRead.Int(data, "distraction_id");
				}
				else
				{
					this.Distraction_ID = -1;
				}
				if (data.ContainsKey("x"))
				{
					this.X = SafeRead.Int(data, "x");
				}
				else
				{
					this.X = -1;
				}
				if (data.ContainsKey("y"))
				{
					this.Y = SafeRead.Int(data, "y");
				}
				else
				{
					this.Y = -1;
				}
			}
		}

		public enum GroundTypes
		{
			Dirt,
			Stone,
			Grass
		}

		public int NearGraphicID = 1;

		public int MidGraphicID = 1;

		public int FarGraphicID = 1;

		public int FarNightGraphicID = 1;

		public int ForeGraphicID = 1;

		public GroundTypes GroundType = GroundTypes.Stone;

		/// <summary>
		/// The spawn range defaults to 0 through 1 and is read as a double, then narrowed to float.
		/// </summary>
		public float SpawnAreaStart;

		public float SpawnAreaEnd = 1f;

		public bool ForegroundFixed;

		public bool IsFixed;

		public int MusicID = 143;

		public List<BackgroundDistractionDef> distractions = new List<BackgroundDistractionDef>();

		/// <summary>
		/// Kept across ReadData calls: when the record has no "properties" key, the previously
		/// stored dictionary is read again, which is empty on a new instance.
		/// </summary>
		protected Dictionary<string, object> properties = new Dictionary<string, object>();

		public List<BackgroundEffectRegionDef> EffectRegions = new List<BackgroundEffectRegionDef>();

		public HashSet<string> Tags = new HashSet<string>();

		public BackgroundDef()
			: base(null)
		{
		}

		public BackgroundDef(Dictionary<string, object> data)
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
			if (data.ContainsKey("near_graphic_id"))
			{
				this.NearGraphicID = SafeRead.Int(data, "near_graphic_id");
			}
			if (data.ContainsKey("mid_graphic_id"))
			{
				this.MidGraphicID = SafeRead.Int(data, "mid_graphic_id");
			}
			if (data.ContainsKey("far_graphic_id"))
			{
				this.FarGraphicID = SafeRead.Int(data, "far_graphic_id");
			}
			if (data.ContainsKey("fore_graphic_id"))
			{
				this.ForeGraphicID = SafeRead.Int(data, "fore_graphic_id");
			}
			if (data.ContainsKey("far_night_graphic_id"))
			{
				this.FarNightGraphicID = SafeRead.Int(data, "far_night_graphic_id");
			}
			if (data.ContainsKey("properties"))
			{
				this.properties = SafeRead.DictStrObj(data, "properties");
			}
			if (this.properties.ContainsKey("is_fixed"))
			{
				this.IsFixed = SafeRead.Bool(this.properties, "is_fixed");
			}
			if (this.properties.ContainsKey("foreground_fixed"))
			{
				this.ForegroundFixed = SafeRead.Bool(this.properties, "foreground_fixed");
			}
			// An unrecognised ground_type string matches no case and leaves GroundType as it was,
			// Stone on a new instance.
			if (this.properties.ContainsKey("ground_type"))
			{
				switch (SafeRead.GetString(this.properties, "ground_type"))
				{
				case "dirt":
					this.GroundType = GroundTypes.Dirt;
					break;
				case "stone":
					this.GroundType = GroundTypes.Stone;
					break;
				case "grass":
					this.GroundType = GroundTypes.Grass;
					break;
				}
			}
			if (this.properties.ContainsKey("area_tags"))
			{
				// Tags is a set, so area tags add to any already present and duplicates collapse;
				// nothing here clears it.
				this.Tags.AddRange(SafeRead.ListString(this.properties, "area_tags", null, true));
			}
			if (this.properties.ContainsKey("spawn_area_start"))
			{
				this.SpawnAreaStart = (float)SafeRead.Double(this.properties, "spawn_area_start");
			}
			if (this.properties.ContainsKey("spawn_area_end"))
			{
				this.SpawnAreaEnd = (float)SafeRead.Double(this.properties, "spawn_area_end");
			}
			if (this.properties.ContainsKey("music_id"))
			{
				this.MusicID = SafeRead.Int(this.properties, "music_id");
			}
			// Effect regions are rebuilt from scratch on every call, even when "regions" is
			// absent, whereas distractions below are replaced only when the record has a
			// "distractions" key.
			this.EffectRegions.Clear();
			if (this.properties.ContainsKey("regions"))
			{
				List<Dictionary<string, object>> list = SafeRead.ListDictStrObj(this.properties, "regions");
				for (int i = 0; i < list.Count; i++)
				{
					this.EffectRegions.Add(new BackgroundEffectRegionDef(list[i]));
				}
			}
			if (data.ContainsKey("distractions"))
			{
				List<Dictionary<string, object>> distractionData = SafeRead.ListDictStrObj(data, "distractions");
				this.distractions.Clear();
				distractionData.ForEach(delegate(Dictionary<string, object> dist)
				{
					this.distractions.Add(new BackgroundDistractionDef(dist));
				});
			}
		}

		public BackgroundDef Copy()
		{
			BackgroundDef backgroundDef = new BackgroundDef();
			backgroundDef.ID = this.ID;
			return backgroundDef;
		}
	}
}
