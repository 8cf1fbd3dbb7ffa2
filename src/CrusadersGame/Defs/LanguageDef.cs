/*
 * Holds a language definition, an ID and a name, read from a string-keyed dictionary.
 */
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;
using System.Collections.Generic;

namespace CrusadersGame.Defs
{
    public class LanguageDef : DataDef
    {
        public LanguageDef() : base(null)
        {
        }

        public LanguageDef(Dictionary<string, object> readFrom) : base(null)
        {
            if (readFrom != null)
                this.ReadData(readFrom);
        }

        #region Fields

        public string Name;

        #endregion Fields
        #region Methods

        /// <summary>
        /// Both keys are optional and a missing one keeps the current value, so Name stays null on
        /// a fresh def.
        /// </summary>
        public override void ReadData(Dictionary<string, object> readFrom)
        {
            if (readFrom.ContainsKey("id"))
                this.ID = readFrom.Int("id");
            if (readFrom.ContainsKey("name"))
                this.Name = readFrom.GetString("name");
        }

        #endregion Methods
    }
}
