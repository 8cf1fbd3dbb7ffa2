/*
 * Holds one marketing promotion read from a server dictionary. ReadData fills the id, name and
 * details, and takes a referral reward id from inside the details. It also turns a relative
 * seconds count into an absolute UTC end time, which GetTimeUntilEnd measures against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.User;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
	public class MarketingPromotionDef : DataDef
	{
		public string Name;
		public DateTime EndDate;
		public Dictionary<string, object> Details;
		public Action<MarketingPromotionDef> OnFinish;
		public int? ReferralId;

		public MarketingPromotionDef() : base(null)
		{
		}

		public ReferralRewardDef GetReferralRewardDef()
		{
			// Yields null when there is no referral id or no reward define has that ID.
			return ReferralId != null ? UserData.Instance.ReferralHandler.RewardDefines.FirstOrDefault(referral => referral.ID == ReferralId.Value) : null;
		}
		
		public override void ReadData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("promo_id"))
			{
				ID = SafeRead.Int(data, "promo_id");
			}

			if (data.ContainsKey("name"))
			{
				Name = SafeRead.GetString(data, "name");
			}

			if (data.ContainsKey("seconds_left"))
			{
				// The countdown is fixed to the clock at read time, so a value of 3600 read at
				// noon UTC gives 13:00, and GetTimeUntilEnd goes negative once that passes.
				EndDate = DateTime.UtcNow.Add(new TimeSpan(0, 0, 0, SafeRead.Int(data, "seconds_left")));
			}

			if (data.ContainsKey("details"))
			{
				Details = SafeRead.DictStrObj(data, "details");
			}

			if (Details != null && Details.ContainsKey("referral_reward_id"))
			{
				ReferralId = SafeRead.Int(Details, "referral_reward_id");
			}

		}

		public double GetTimeUntilEnd()
		{
			return (EndDate - DateTime.UtcNow).TotalSeconds;
		}
	}
}
