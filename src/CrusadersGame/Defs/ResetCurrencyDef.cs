/*
 * Combines a reset currency's static definition with the player's live balance for it. ReadData
 * fills the name, graphics, description and effects from definition data. ReadUserData loads
 * amounts, conversion windows, conversion targets and past conversion results, and stamps the
 * Unity time of that load. The conversion countdowns subtract the seconds elapsed since that
 * stamp, and the lookup helpers search the conversion target list by currency ID. Reset cost and
 * reset yield are computed from AmountSpent alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
    public class ResetCurrencyDef : DataDef
    {
        public string Name = string.Empty;
        public int GraphicID;
        public int MiniGraphicID;
        public int OutlinedGraphicID;
        public int BoxGraphicID;
        public string CampaignName;
        public string Description = string.Empty;
        public bool IsPermanent;

        public double CurrentAmount;
        public double AmountSpent;
        public double AmountEarned;
        public double PowerMultiplier;

        /// <summary>
        /// Countdown lengths in seconds as of the last ReadUserData, not absolute times; startTime
        /// is the Time.time of that load.
        /// </summary>
        private double secondsUntilCanConvert;
        private double secondsUntilForceConvert;
        private double startTime;

        public bool ForceConvert;

        public List<EffectDef> Effects = new List<EffectDef>();
        /// <summary>
        /// Conversion targets read from convert_data, one dictionary per currency_id; null until
        /// user data containing that key is read.
        /// </summary>
        private List<Dictionary<string, object>> conversionAmountsDict;
        private List<ConvertData> conversionResultsList = new List<ConvertData>();

        public ResetCurrencyDef() : base(null) { }
        public ResetCurrencyDef(Dictionary<string, object> data) : base(null)
        {
            if (data != null)
                ReadData(data);
        }

        public override void ReadData(Dictionary<string, object> data)
        {
            if (data.ContainsKey("id"))
                ID = SafeRead.Int(data, "id");
            if (data.ContainsKey("name"))
                Name = SafeRead.GetString(data, "name");
            if (data.ContainsKey("graphic_id"))
                GraphicID = SafeRead.Int(data, "graphic_id");
            if (data.ContainsKey("description"))
                Description = SafeRead.GetString(data, "description");
            if (data.ContainsKey("effects"))
            {
                // A new list replaces the old one, so copies that share the previous Effects list
                // keep it.
                Effects = new List<EffectDef>();
                List<Dictionary<string, object>> effectsList = SafeRead.ListDictStrObj(data, "effects");
                foreach (var effectDict in effectsList)
                {
                    string effect_string = SafeRead.GetString(effectDict, "effect_string");
                    // The effect dictionary is copied before effect_string is removed, so the
                    // source data stays intact and the factory receives only the remaining values.
                    var effectValuesDict = new Dictionary<string, object>(effectDict);
                    effectValuesDict.Remove("effect_string");
                    Effects.Add(EffectDef.GetEffectDefFromString(effect_string, effectValuesDict));
                }
            }
            if (data.ContainsKey("properties"))
            {
                var properties = SafeRead.DictStrObj(data, "properties");
                if (properties.ContainsKey("mini_graphic_id"))
                    MiniGraphicID = SafeRead.Int(properties, "mini_graphic_id");
                if (properties.ContainsKey("can_convert_to"))
                    IsPermanent = SafeRead.Bool(properties, "can_convert_to");
                if (properties.ContainsKey("box_icon"))
                    BoxGraphicID = SafeRead.Int(properties, "box_icon");
                if (properties.ContainsKey("outlined_icon"))
                    OutlinedGraphicID = SafeRead.Int(properties, "outlined_icon");
                if (properties.ContainsKey("campaign_name"))
                    CampaignName = SafeRead.GetString(properties, "campaign_name");
            }
        }

        public ResetCurrencyDef Copy()
        {
            // Copies only ID, Name, GraphicID, Description and Effects. The Effects list is the
            // same object rather than a new one, and no user data is copied.
            return new ResetCurrencyDef
            {
                ID = ID,
                Name = Name,
                GraphicID = GraphicID,
                Description = Description,
                Effects = Effects
            };
        }

        public void CopyFrom(ResetCurrencyDef def)
        {
            ID = def.ID;
            Name = def.Name;
            GraphicID = def.GraphicID;
            Description = def.Description;
            Effects = def.Effects;
        }

        //
        // User Version of this:
        //

        private double TimeSinceStart
        {
            // Based on Unity's Time.time in seconds, so the elapsed span follows game time, which
            // is affected by the time scale.
            get { return Time.time - startTime; }
        }

        public void ReadUserData(Dictionary<string, object> currency)
        {
            // These three keys are read unconditionally. The remaining keys are read only when
            // present and otherwise keep their previous values.
            CurrentAmount = SafeRead.Double(currency, "current_amount");
            AmountSpent = SafeRead.Double(currency, "total_spent");
            AmountEarned = SafeRead.Double(currency, "total_earned");
            if (currency.ContainsKey("convert_start_time"))
                secondsUntilCanConvert = SafeRead.Double(currency, "convert_start_time");
            if (currency.ContainsKey("convert_end_time"))
                secondsUntilForceConvert = SafeRead.Double(currency, "convert_end_time");
            if (currency.ContainsKey("force_convert"))
                ForceConvert = SafeRead.Bool(currency, "force_convert");
            if (currency.ContainsKey("convert_data"))
                conversionAmountsDict = SafeRead.ListDictStrObj(currency, "convert_data");
            if (currency.ContainsKey("convert_multiplier"))
                PowerMultiplier = SafeRead.Double(currency, "convert_multiplier");
            if (currency.ContainsKey("converted_currency"))
            {
                var conversionResults = SafeRead.ListDictStrObj(currency, "converted_currency");
                // The results list is rebuilt only when converted_currency is present; otherwise
                // earlier results, including ones added by AddConvertData, remain.
                conversionResultsList.Clear();
                foreach (var convertDict in conversionResults)
                {
                    var convertData = new ConvertData();
                    convertData.ReadData(convertDict);
                    conversionResultsList.Add(convertData);
                }
            }

            // Stamped last so that the countdowns read above start counting from this call.
            startTime = Time.time;
        }

        /// <summary>
        /// Appends a result to the local list; a fractional time is truncated, e.g. 1234.9 becomes
        /// 1234.
        /// </summary>
        public void AddConvertData(double time, int resetID, double converted, double earned)
        {
            var convertData = new ConvertData()
            {
                Time = (long)time,
                ResetCurrencyID = resetID,
                Converted = converted,
                Earned = earned
            };
            conversionResultsList.Add(convertData);
        }

        /// <summary>
        /// Returns the entry with the largest Time. On a tie the earliest entry in the list wins,
        /// because only a strictly greater Time replaces it; an empty list gives null.
        /// </summary>
        public ConvertData GetMostRecentConvertData()
        {
            if (conversionResultsList.Count == 0)
                return null;
            var convertData = conversionResultsList[0];
            foreach (ConvertData conversionResult in conversionResultsList)
            {
                if (conversionResult.Time > convertData.Time)
                    convertData = conversionResult;
            }
            return convertData;
        }

        public double GetTimeUntilForceConvert()
        {
            // For example, convert_end_time 300 read 120 seconds ago leaves 180; once elapsed time
            // exceeds the countdown, the result stays at 0.
            return Math.Max(0, secondsUntilForceConvert - TimeSinceStart);
        }

        public double GetTimeUntilCanConvert()
        {
            return Math.Max(0, secondsUntilCanConvert - TimeSinceStart);
        }

        /// <summary>
        /// Returns the first conversion entry whose currency_id matches, skipping entries without
        /// that key. Returns null when none matches or no convert_data has been read.
        /// </summary>
        public Dictionary<string, object> GetConversionDict(int resetCurrencyID)
        {
            if (conversionAmountsDict == null)
                return null;
            foreach (Dictionary<string, object> dict in conversionAmountsDict)
            {
                if (dict.ContainsKey("currency_id"))
                    if (SafeRead.Int(dict, "currency_id") == resetCurrencyID)
                        return dict;
            }
            return null;
        }

        public IEnumerable<int> GetAllConvertToCurrencies()
        {
            var convertToCurrencies = new List<int>();
            if (conversionAmountsDict == null)
                return null;

            foreach (Dictionary<string, object> dict in conversionAmountsDict)
            {
                if (dict.ContainsKey("currency_id"))
                    convertToCurrencies.Add(SafeRead.Int(dict, "currency_id"));
            }
            // Returns null without convert_data; otherwise returns a lazy projection over every
            // entry's currency_id.
            return conversionAmountsDict.Select(dict => SafeRead.Int(dict, "currency_id"));
        }

        public bool CanConvertTo(int resetCurrencyID)
        {
            return GetConversionDict(resetCurrencyID) != null;
        }

        public double GetConversionMultiplier()
        {
            return PowerMultiplier;
        }

        /// <summary>
        /// Returns 0 when the user's reset currency handler has no currency with that ID; otherwise
        /// returns the amount field of the matching conversion entry.
        /// </summary>
        public double GetConversionAmount(int resetCurrencyTarget)
        {
            ResetCurrencyDef resetCurrencyDef = UserData.Instance.ResetCurrencyHandler
                .GetResetCurrencyByID(resetCurrencyTarget);
            if (resetCurrencyDef == null)
                return 0;
            var conversionDict = GetConversionDict(resetCurrencyTarget);
            return SafeRead.Double(conversionDict, "amount");
        }

        public double GetResetCost()
        {
            // One percent of AmountSpent, rounded up; e.g. 250 spent costs ceil(2.5) = 3.
            return Math.Ceiling(0.01 * AmountSpent);
        }

        public double GetAmountFromReset()
        {
            // What remains after the reset cost; with 250 spent this is 250 - 3 = 247.
            return AmountSpent - GetResetCost();
        }

        /// <summary>
        /// One past conversion result, read from converted_currency or added through
        /// AddConvertData; GetMostRecentConvertData compares results by Time.
        /// </summary>
        public class ConvertData
        {
            public long Time;
            public int ResetCurrencyID;
            public double Converted;
            public double Earned;

            public void ReadData(Dictionary<string, object> dict)
            {
                Time = SafeRead.Long(dict, "time");
                ResetCurrencyID = SafeRead.Int(dict, "currency_id");
                Converted = SafeRead.Double(dict, "converted");
                Earned = SafeRead.Double(dict, "earned");
            }
        }
    }
}
