/*
 * Wraps a filter's raw parameter dictionary and reads its "type" entry once at construction.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Effects
{
    public class EffectFilterParams
    {
        Dictionary<string, object> data;
        string filterType = string.Empty;

        public EffectFilterParams(Dictionary<string, object> data)
        {
            this.data = data;
            // If there is no "type" key, FilterType stays an empty string rather than null.
            if (data.ContainsKey("type"))
            {
                filterType = data.GetString("type");
            }
        }
        public string FilterType { get { return filterType; } }
        public Dictionary<string, object> Data { get { return data; } }
    }
}
