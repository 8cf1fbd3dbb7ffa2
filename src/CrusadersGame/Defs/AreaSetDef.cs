/*
 * Identifies an area set by its ID alone, which is read from a data dictionary or copied.
 */
using System.Collections.Generic;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
  public class AreaSetDef : DataDef
  {
    public AreaSetDef()
      : base(null)
    {
    }

    public AreaSetDef(Dictionary<string, object> data)
      : base(null)
    {
      if (data == null)
        return;
      this.ReadData(data);
    }

    public override void ReadData(Dictionary<string, object> data)
    {
      // Without an "id" key, the ID is left unchanged.
      if (!data.ContainsKey("id"))
        return;
      this.ID = SafeRead.Int(data, "id");
    }

    public AreaSetDef Copy()
    {
      // The copy carries only the ID.
      return new AreaSetDef { ID = this.ID };
    }
  }
}
