/*
 * Holds one game rule read from a dictionary: an integer id, a rule name, and the rule's own
 * settings dictionary, which is kept unparsed.
 */
using UnityGameEngine.Data;
using System.Collections.Generic;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
	public class GameRuleDef : DataDef
	{
		public string RuleName;
		public Dictionary<string, object> Rule;
		/// <summary>
		/// Leaves ID, RuleName and Rule at their defaults.
		/// </summary>
		public GameRuleDef() : base (null)
		{
			
		}
		
		public GameRuleDef (Dictionary<string, object> data) : base (null)
		{
			if(data == null) return;
			ReadData (data);
		}

		public override void ReadData (Dictionary<string, object> data)
		{
			ID = SafeRead.Int (data, "id");
			RuleName = SafeRead.GetString (data, "rule_name");
			Rule = SafeRead.DictStrObj (data, "rule");
		}
	}
}
