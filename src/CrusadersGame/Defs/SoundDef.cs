/*
 * Holds a sound entry read from a dictionary and exposes its ID, name and volume through the
 * ISoundEffect interface.
 */
using System.Collections.Generic;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
    public class SoundDef : DataDef, ISoundEffect
    {
        public string Name;
        public bool Stream;
        public int PackID;
        public double Volume;

        /// <summary>
        /// The explicit interface members forward to the public fields, so ISoundEffect callers see
        /// the same values.
        /// </summary>
        int ISoundEffect.ID
        {
            get { return ID; }
        }

        string ISoundEffect.Name
        {
            get { return Name; }
        }

        double ISoundEffect.Volume
        {
            get { return Volume; }
        }

        public SoundDef()
            : base(null)
        {
        }

        /// <summary>
        /// A null dictionary leaves every field at its default, including Volume at 0 rather than
        /// 1.
        /// </summary>
        public SoundDef(Dictionary<string, object> details)
            : base(null)
        {
            if (null != details)
            {
                this.ReadData(details);
            }
        }

        public override void ReadData(Dictionary<string, object> details)
        {
            if (details.ContainsKey("sound_id"))
            {
                this.ID = SafeRead.Int(details, "sound_id");
            }
            if (details.ContainsKey("name"))
            {
                this.Name = SafeRead.GetString(details, "name");
            }
            if (details.ContainsKey("stream"))
            {
                // Only the number 1 counts as streaming; any other value leaves Stream false.
                this.Stream = (SafeRead.Int(details, "stream") == 1);
            }
            if (details.ContainsKey("pack_id"))
            {
                this.PackID = SafeRead.Int(details, "pack_id");
            }
            if (details.ContainsKey("vol"))
            {
                // The data holds volume as a percentage, so 50 becomes 0.5; without a vol key the
                // volume defaults to full, 1.
                this.Volume = SafeRead.Double(details, "vol") / 100;
            }
            else
            {
                Volume = 1;
            }
        }
    }
}
