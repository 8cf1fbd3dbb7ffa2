/*
 * Base for records filled from dictionaries: a non-null constructor dictionary goes straight to
 * the subclass's ReadData, and AllDataLoaded is an empty overridable hook.
 */
using System;
using System.Collections.Generic;

namespace UnityGameEngine.Data
{
    // Base class for persistable objects that require loading and listing
    public abstract class DataDef
    {
        public int ID;

        public DataDef(Dictionary<string, object> data = null)
        {
            if(data != null)
                this.ReadData(data);
        }
        public abstract void ReadData(Dictionary<string, object> data);

        /// <summary>
        /// Returns the val-th entry of Enum.GetValues, ordered by underlying value; out-of-range
        /// gives defaultValue, and a non-enum TEnum gives default(TEnum).
        /// </summary>
        public static TEnum ReadEnum<TEnum>(int val, TEnum defaultValue) where TEnum : struct
        {
            if (!typeof(TEnum).IsEnum)
                return default(TEnum);
            Array vals = Enum.GetValues(typeof(TEnum));
            if (val < 0 || val >= vals.Length)
                return defaultValue;
            return (TEnum)vals.GetValue(val);
        }

        public virtual void AllDataLoaded()
        {
        }
    }
}
