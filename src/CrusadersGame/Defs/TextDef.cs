/*
 * Holds one text entry, an ID with a lookup key and its contents, read from a dictionary in which
 * any missing key leaves its field unset.
 */
using System.Collections.Generic;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
    public class TextDef : DataDef
    {
        public string Key;
        public string Contents;

        public TextDef()
            : base(null)
        {

        }

        /// <summary>
        /// A null dictionary leaves every field at its default.
        /// </summary>
        public TextDef(Dictionary<string, object> readFrom)
            : base(null)
        {
            if (null != readFrom)
            {
                this.ReadData(readFrom);
            }
        }

        public override void ReadData(Dictionary<string, object> readFrom)
        {
            if (readFrom.ContainsKey("id"))
            {
                ID = SafeRead.Int(readFrom, "id");
            }

            if (readFrom.ContainsKey("key"))
            {
                Key = SafeRead.GetString(readFrom, "key");
            }

            if (readFrom.ContainsKey("contents"))
            {
                Contents = SafeRead.GetString(readFrom, "contents");
            }
        }
    }
}
