/*
 * Holds a map's name, graphic IDs, properties and the set of path names listed under its
 * properties. ReadData overlays fields from data, and Copy makes a new def that shares the
 * original's properties.
 */
using CrusadersGame.GameScreen;
using System.Collections.Generic;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
    public class MapDef : DataDef
    {
        public MapDef() : base(null)
        {
        }

        public MapDef(Dictionary<string, object> data) : base(null)
        {
            if (data != null)
                this.ReadData(data);
        }

        #region Fields

        public string Name = string.Empty;
        /// <summary>
        /// Graphic IDs default to 1, not 0, when the data omits them.
        /// </summary>
        public int MapGraphicId = 1;
        public int LocationGraphicId = 1;
        public int MinimapGraphicId = 1;

        public Dictionary<string, object> Properties = new Dictionary<string, object>();

        public HashSet<string> PathsOnMap = new HashSet<string>();

        #endregion Fields

        #region Methods

        public override void ReadData(Dictionary<string, object> data)
        {
            if (data.ContainsKey("id"))
                this.ID = data.Int("id");
            if (data.ContainsKey("name"))
                this.Name = data.GetString("name");
            if (data.ContainsKey("map_graphic_id"))
                this.MapGraphicId = data.Int("map_graphic_id");
            if (data.ContainsKey("location_graphic_id"))
                this.LocationGraphicId = data.Int("location_graphic_id");
            if (data.ContainsKey("minimap_graphic_id"))
                this.MinimapGraphicId = data.Int("minimap_graphic_id");
            if (data.ContainsKey("properties"))
                this.Properties = data.DictStrObj("properties");

            // Paths are read from whatever Properties now holds, which is the previous dictionary
            // when the properties key is absent. PathsOnMap is never cleared, so repeated reads
            // add up path names, and the set drops duplicates.
            if (Properties.ContainsKey("paths"))
            {
                this.PathsOnMap.AddRange(Properties.ListString("paths"));
            }
        }

        public MapDef Copy()
        {
            // Properties is shared by reference and PathsOnMap is not copied, so the copy starts
            // with an empty path set.
            MapDef copy = new MapDef()
            {
                ID = this.ID,
                Name = this.Name,
                MapGraphicId = this.MapGraphicId,
                LocationGraphicId = this.LocationGraphicId,
                MinimapGraphicId = this.MinimapGraphicId,
                Properties = this.Properties,
            };
            return copy;
        }

        #endregion Methods
    }
}
