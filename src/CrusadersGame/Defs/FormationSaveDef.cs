/*
 * Wraps a saved formation as a list of integers, routing it through ReadData under the "formation"
 * key and returning what ReadData stored from GetSaveObject.
 */
using System.Collections.Generic;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
	public class FormationSaveDef : DataDef
	{
		public List<int> Formation;

		public FormationSaveDef(List<int> data)
			: base(null)
		{
			if (data == null) return;
			var d = new Dictionary<string, object>();
			d.Add("formation", data);
			ReadData(d);
		}

		public override void ReadData(Dictionary<string, object> data)
		{
			// Without the key, Formation keeps its previous value, which is null on a fresh def.
			if (data.ContainsKey("formation"))
			{
				Formation = SafeRead.ListInt(data, "formation");
			}
		}

		public List<int> GetSaveObject()
		{
			return Formation;
		}
	}
}
