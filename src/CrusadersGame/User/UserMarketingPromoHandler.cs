/*
 * Keeps the active marketing promotions and drops each one once its time runs out. ReadAction
 * parses a promotion from the "promo" entry and, when it has a referral id, shows the referral
 * notification and sets OnFinish to hide it. Update is registered with EnterFrameManager in the
 * constructor and runs each frame: any promotion whose remaining time is negative has its OnFinish
 * called and is then removed.
 */
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using UnityGameEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Utilities;

namespace CrusadersGame.User
{
    public class UserMarketingPromoHandler : UserDataHandler
    {
        public List<MarketingPromotionDef> CurrentMarketingPromotions = new List<MarketingPromotionDef>();

        public UserMarketingPromoHandler(UserData parentUser) : base(parentUser)
        {
            EnterFrameManager.Instance.Add(this, Update, false);
        }

        public override void ReadData(Dictionary<string, object> data)
        {
        }

        public void ReadAction(Dictionary<string, object> data)
        {
            // Clearing first means each call replaces whatever promotion was held before.
            CurrentMarketingPromotions.Clear();
            var promo = new MarketingPromotionDef();
            promo.ReadData(SafeRead.DictStrObj(data, "promo"));
            if (CurrentMarketingPromotions.All(promo1 => promo.ID != promo1.ID))
            {
                CurrentMarketingPromotions.Add(promo);
                if(promo.ReferralId!=null)
                {
                    UserData.Instance.ReferralHandler.ShowNotificationForPromo(promo);
                    promo.OnFinish = UserData.Instance.ReferralHandler.HideNotificationForPromo;
                }
            }
        }

        public override void InitActive(CrusadersGame.GameScreen.CrusadersGameController controller)
        {
            
        }

        private void Update(float time)
        {
            // Iterates over a copy because expired promotions are removed from the live list
            // inside the loop, which would otherwise break the enumeration.
            var currentPromos = CurrentMarketingPromotions.ToList();
            foreach (var marketingPromotionDef in currentPromos)
            {
                var timeValue = marketingPromotionDef.GetTimeUntilEnd();
                if (timeValue < 0)
                {
                    if (marketingPromotionDef.OnFinish != null)
                        marketingPromotionDef.OnFinish(marketingPromotionDef);

                    CurrentMarketingPromotions.Remove(marketingPromotionDef);
                }
            }
        }
    }
}
