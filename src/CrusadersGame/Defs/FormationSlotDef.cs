/*
 * Describes one formation slot read from a dictionary: an integer x/y position, an optional column
 * and row that default to -1, and a list of adjacent slot IDs.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
    
	public class FormationSlotDef: DataDef
	{
		#region Properties
		/// <summary>
		/// Alias for the base ID; FormationDef sets it to the slot's list index.
		/// </summary>
		public int SlotID { get { return ID; } set { ID = value; } }
		#endregion
		public Vector2 Location;
		public int Column = -1;
		public int Row = -1;
		public List<int> Adjacent;
		public FormationSlotDef(Dictionary<string, object> details) : base(null) 
		{
			if (details == null) return;
			ReadData(details);
		}

		public override void ReadData(Dictionary<string, object> details)
		{
			// Both coordinates are read as integers, so a freshly read Location holds whole
			// numbers.
			Location = new Vector2(SafeRead.Int(details, "x"), SafeRead.Int(details, "y"));
			if (details.ContainsKey("col")) 
			{
				Column = SafeRead.Int(details, "col");
			}
			if (details.ContainsKey("row"))
			{
				Row = SafeRead.Int(details, "row");
			}
			// A missing "adj" gives an empty list, so Adjacent is non-null after any read.
			if (details.ContainsKey("adj"))
			{
				Adjacent = SafeRead.ListInt(details, "adj");
			}
			else
			{
				Adjacent = new List<int>();
			}
		}
	}
}
