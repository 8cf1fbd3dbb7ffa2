/*
 * Holds a location's names and properties read from data, and links it to its map in two steps.
 * ReadData stores only the raw map ID, and AllDataLoaded later replaces it with the MapDef from
 * the global data set.
 */
using CrusadersGame.GameScreen;
using System.Collections.Generic;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
    public class LocationDef : DataDef
    {
        public LocationDef() : base(null)
        {
        }

        public LocationDef(Dictionary<string, object> data) : base(null)
        {
            if (data != null)
                this.ReadData(data);
        }

        #region Fields

        public string Name = string.Empty;
        public string MapLocationName = string.Empty;
        public Dictionary<string, object> Properties = new Dictionary<string, object>();
        public MapDef MapDef;

        /// <summary>
        /// Holds the raw map_id until AllDataLoaded; it is 0 if the key was absent.
        /// </summary>
        private int mapId;
        #endregion Fields

        #region Methods

        public override void ReadData(Dictionary<string, object> data)
        {
            if (data.ContainsKey("id"))
                this.ID = data.Int("id");
            if (data.ContainsKey("name"))
                this.Name = data.GetString("name");
            if (data.ContainsKey("map_location_name"))
                this.MapLocationName = data.GetString("map_location_name");
            if (data.ContainsKey("properties"))
                this.Properties = data.DictStrObj("properties");
            if (data.ContainsKey("map_id"))
                this.mapId = data.Int("map_id");
        }

        /// <summary>
        /// The copy shares the Properties dictionary with this def and carries neither mapId nor
        /// MapDef.
        /// </summary>
        public LocationDef Copy()
        {
            LocationDef copy = new LocationDef()
            {
                ID = this.ID,
                Name = this.Name,
                MapLocationName = this.MapLocationName,
                Properties = this.Properties
            };
            return copy;
        }

        /// <summary>
        /// Runs after every def has been read, so the lookup also finds maps loaded after this
        /// location.
        /// </summary>
        public override void AllDataLoaded()
        {
            this.MapDef = CrusadersGameDataSet.Instance.GetMapDefByID(this.mapId);
        }

        #endregion Methods
    }
}
