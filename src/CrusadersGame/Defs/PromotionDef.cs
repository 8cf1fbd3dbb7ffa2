/*
 * Holds a promotion read from a dictionary: its ID, its localized properties, its purchase
 * requirements and an optional countdown. When the properties carry seconds_left, ReadData stores
 * that count along with the timer reading in whole seconds. TimeLeft later subtracts the seconds
 * elapsed since then, and Expired turns true once the result reaches zero.
 */
using System;
using System.Collections.Generic;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
    public class PromotionDef : DataDef
    {
        public int PromotionID;
        public Dictionary<string, object> Properties;
        public List<Dictionary<string, object>> PurchaseRequirements;

        protected int readTime;
        protected int timeLeft;
        protected bool hasTimer = false;
        public bool Blocked;

        public PromotionDef(Dictionary<string, object> details) : base(null)
        {
            if (details != null)
                ReadData(details);
        }

        public bool HasTimer
        {
            get { return hasTimer; }
        }
        public bool Expired
        {
            get
            {
                if (!hasTimer)
                    return false;
                return TimeLeft <= 0;
            }
        }
        public int TimeLeft
        {
            get
            {
                // Now is rounded up while readTime was rounded down, so elapsed time rounds up.
                // For example, seconds_left 60 read at timer 10500 gives readTime 10; at timer
                // 20200 curTime is 21, so 60 - 11 = 49 remain, and the result never goes below 0.
                int curTime = (int)Math.Ceiling(Utils.GetTimer() / 1000d);
                return Math.Max(0, timeLeft - (curTime - readTime));
            }
        }

        public override void ReadData(Dictionary<string, object> details)
        {
            // Clearing empties the previous list for anything that still holds a reference to it,
            // before the field is replaced.
            if (PurchaseRequirements != null)
                PurchaseRequirements.Clear();
            PromotionID = SafeRead.Int(details, "promotion_id");
            Properties = SafeRead.DictStrObj(details, "properties");
            CrusadersGameDataSet.LocalizeKeys(new List<string>() { "promo_buff_desc", "promo_buff_title" }, Properties, null);
            PurchaseRequirements = SafeRead.ListDictStrObj(details, "purchase_requirements");
            if (Properties.ContainsKey("seconds_left"))
            {
                timeLeft = SafeRead.Int(Properties, "seconds_left");
                readTime = (int)Math.Floor(Utils.GetTimer() / 1000d);
                hasTimer = true;
            }
            else
            {
                hasTimer = false;
            }
        }
    }
}
