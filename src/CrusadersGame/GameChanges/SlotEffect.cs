/*
 * Holds one named, iconed effect definition for its SlotEffects owner. The EffectDef is built from
 * the "string" entry, and every other key except name, icon and buff_type is passed along as
 * additional effect data.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameUtils;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameChanges {
	public class SlotEffect : IEffectSource {
		public SlotEffects Owner;
		public EffectDef EffectDef;
		private int graphicId;
		/// <summary>
		/// Used when data has no name key.
		/// </summary>
		private string name = "Area Effect";

		private Dictionary<string, object> additionalEffectData = new Dictionary<string, object>();

		public SlotEffect(SlotEffects owner, Dictionary<string, object> data) {
			this.Owner = owner;
			if(data.ContainsKey("name")) {
				this.name = SafeRead.GetString(data, "name");
			}
			if(data.ContainsKey("icon")) {
				this.graphicId = SafeRead.Int(data, "icon");
			}
			foreach(string key in data.Keys) {
				// These keys are consumed here or ignored; every other key is forwarded to the
				// effect definition.
				if(key != "string" && key != "name" && key != "icon" && key != "buff_type") {
					this.additionalEffectData[key] = data[key];
				}
			}

			this.EffectDef = EffectDef.GetEffectDefFromString(SafeRead.GetString(data, "string"), this.additionalEffectData);
		}
	}
}
