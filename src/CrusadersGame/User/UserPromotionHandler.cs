/*
 * Keeps the user's promotions in step with server data and turns them into top-bar notifications
 * that can open the shop. ReadData parses each entry into a Promotion, adds new IDs, keeps ones
 * already held and drops IDs missing from the new payload. InitActive stores the controller that
 * ShowPromotion later uses. It also posts a notification for each promotion allowed under the
 * current event state. The nested structs parse a promotion's shop details and purchase
 * requirements, filling defaults for absent keys.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.SpecialEvent;
using UnityEngine;

namespace CrusadersGame.User
{
    public class UserPromotionHandler : UserDataHandler
    {
        /// <summary>
        /// Set by InitActive and used later when a notification opens the shop dialog.
        /// </summary>
        private CrusadersGameController controller;
        public UserPromotionHandler(UserData parentUser) : base(parentUser)
        {
        }

        private List<Promotion> promotions = new List<Promotion>();
        public List<Promotion> Promotions { get { return promotions; } }
        /// <summary>
        /// Because Promotion is a struct, this index and the list hold separate copies. Reference
        /// members such as Properties and NotificationDef are shared between them.
        /// </summary>
        private Dictionary<int, Promotion> promotionsByID = new Dictionary<int, Promotion>();

        public override void ReadData(Dictionary<string, object> data)
        {
            // A missing promotions key leaves the held promotions untouched; an empty list removes
            // all of them.
            if (data.ContainsKey("promotions"))
            {
                List<Promotion> packages = new List<Promotion>();
                Dictionary<int, Promotion> packageIDs = new Dictionary<int, Promotion>();

                List<Dictionary<string, object>> packList = UnityGameEngine.Utilities.SafeRead.ListDictStrObj(data, "promotions");

                foreach (Dictionary<string, object> dict in packList)
                {
                    Promotion packDemo = new Promotion(dict);
                    // Dictionary.Add throws if one payload repeats a promotion_id.
                    packageIDs.Add(packDemo.PromotionID, packDemo);
                    packages.Add(new Promotion(dict));

                    // A held ID keeps its first copy, so a newer payload does not change its end
                    // date or properties.
                    if (!promotionsByID.ContainsKey(packDemo.PromotionID))
                    {
                        promotionsByID.Add(packDemo.PromotionID, packDemo);
                        promotions.Add(packDemo);
                    }
                }

                // Drops promotions absent from this payload, stepping i back after each removal so
                // no element is skipped.
                for (int i = 0; i < promotions.Count; i++)
                {
                    if (!packageIDs.ContainsKey(promotions[i].PromotionID))
                    {
                        promotionsByID.Remove(promotions[i].PromotionID);
                        promotions.Remove(promotions[i]);
                        i--;
                    }
                }
            }
        }

        public override void InitActive(CrusadersGameController controller)
        {
            this.controller = controller;
            base.InitActive(controller);

            // A promotion is shown when no event is active. During an event it is shown only if
            // its notification def sets DuringEvents.
            SpecialEventHandler specialEvent = parentUser.SpecialEvents.GetActiveEvent();

            // No record of posted promotions is kept, so each call adds a fresh notification for
            // every qualifying promotion.
            foreach (Promotion pack in promotions)
            {
                if (pack.NotificationDef != null && !pack.NotificationDef.Dismissed)
                {
                    if (specialEvent == null || pack.NotificationDef.DuringEvents)
                    {
                        // Promotion ID 1 never gets a notification here.
                        if (pack.PromotionID == 1)
                            continue;

                        //create a notification to go w/ each deal
                        TopNotification<Promotion> tempNotification = new TopNotification<Promotion>();
                        tempNotification.Init(pack.NotificationDef, pack);
                        tempNotification.OnClick = ShowPromotion;
                        controller.GameScreen.UIController.TopBar.NotificationDisplay.AddNotification(tempNotification);
                    }
                }
            }
        }

        void ShowPromotion(TopNotification<Promotion> notification)
        {
            // Only promotions with a shop entry do anything on click. The event is looked up only
            // when the shop's EventID is positive; otherwise the shop opens with no event.
            if (notification.Data.HasShop)
            {
                SpecialEventHandler specialEvent = null;

                if (notification.Data.Shop.HasEventPurchase)
                    specialEvent = parentUser.SpecialEvents.GetEvent(notification.Data.Shop.EventID);
                Dialogs.GameDialogs.Instance.ShowShopDialog(parentUser.ActiveCampaignData, controller, specialEvent);
            }
        }

        public struct Promotion
        {
            public int PromotionID;
            public Dictionary<string, object> Properties;
            public PromotionShopDetails Shop;
            public List<PromotionRequirements> PurchaseRequirements;
            public bool HasShop;
            public StackDisplayNotificationDef NotificationDef;
            public DateTime EndTime;

            public Promotion(Dictionary<string, object> data)
            {
                string endDate = string.Empty;
                // A missing or null end_date gives DateTime.MaxValue, so the promotion has no end.
                if (data.ContainsKey("end_date") && (endDate = UnityGameEngine.Utilities.SafeRead.GetString(data, "end_date")) != null)
                    EndTime = UnityGameEngine.Utilities.Utils.ServerDateStringToDateTime(endDate);
                else
                    EndTime = DateTime.MaxValue;

                PromotionID = UnityGameEngine.Utilities.SafeRead.Int(data, "promotion_id");
                Properties = UnityGameEngine.Utilities.SafeRead.DictStrObj(data, "properties");
                // Localizes the three listed keys inside Properties before the shop and
                // notification are read from it.
                Defs.CrusadersGameDataSet.LocalizeKeys(new System.Collections.Generic.List<String>() {"promo_buff_desc", "promo_buff_title", "text"},
                    Properties);
                if (Properties.ContainsKey("shop"))
                {
                    Shop = new PromotionShopDetails(UnityGameEngine.Utilities.SafeRead.DictStrObj(Properties, "shop"));
                    HasShop = true;
                }
                else
                {
                    // Default struct: EventID 0 makes HasEventPurchase false, and its strings stay
                    // null rather than Unknown.
                    Shop = new PromotionShopDetails();
                    HasShop = false;
                }

                List<Dictionary<string, object>> tempReq = UnityGameEngine.Utilities.SafeRead.ListDictStrObj(data, "purchase_requirements");

                PurchaseRequirements = new List<PromotionRequirements>();

                foreach (Dictionary<string, object> req in tempReq)
                    PurchaseRequirements.Add(new PromotionRequirements(req));

                NotificationDef = null;
                if (Properties.ContainsKey("notification"))
                {
                    // Starts from an Event-type def with default graphics, then lets the
                    // notification dictionary overwrite what it provides.
                    NotificationDef = new StackDisplayNotificationDef(StackDisplayNotificationDef.StackDisplayNotificationType.Event, -1, -1, string.Empty, 0, true);
                    NotificationDef.ReadData(UnityGameEngine.Utilities.SafeRead.DictStrObj(Properties, "notification"));
                }
            }
        }

        public struct PromotionShopDetails
        {
            public int EventID;
            public string Text;
            public int LootID;
            public int GildLevel;
            public string Type;
            public bool DuringEvents;
            /// <summary>
            /// Tells an absent during_events key apart from an explicit false.
            /// </summary>
            public bool HasDuringEvents;

            public int ChestID;



            public int Count;

            public PromotionShopDetails(Dictionary<string, object> data)
            {
                EventID = data.ContainsKey("event_purchase") ? UnityGameEngine.Utilities.SafeRead.Int(data, "event_purchase") : -1;
                Type = data.ContainsKey("type") ? UnityGameEngine.Utilities.SafeRead.GetString(data, "type") : "Unknown";
                LootID = data.ContainsKey("loot_id") ? UnityGameEngine.Utilities.SafeRead.Int(data, "loot_id") : -1;
                ChestID = data.ContainsKey("chest_id") ? UnityGameEngine.Utilities.SafeRead.Int(data, "chest_id") : -1;
                // Absent keys fall back to -1 for IDs, Unknown for text, 1 for count and 0 for
                // gild level.
                Count = data.ContainsKey("count") ? UnityGameEngine.Utilities.SafeRead.Int(data, "count") : 1;
                Text = data.ContainsKey("text") ? UnityGameEngine.Utilities.SafeRead.GetString(data, "text") : "Unknown";
                GildLevel = data.ContainsKey("gild_level") ? UnityGameEngine.Utilities.SafeRead.Int(data, "gild_level") : 0;
                if (data.ContainsKey("during_events"))
                {
                    DuringEvents = UnityGameEngine.Utilities.SafeRead.Bool(data, "during_events");
                    HasDuringEvents = true;
                }
                else
                {
                    DuringEvents = false;
                    HasDuringEvents = false;
                }
            }

            /// <summary>
            /// True only for positive event IDs, so both the -1 fallback and a default struct's 0
            /// mean no event purchase.
            /// </summary>
            public bool HasEventPurchase
            {
                get { return EventID > 0; }
            }
        }

        public struct PromotionRequirements
        {
            public string Type;
            public string Value;

            public PromotionRequirements(Dictionary<string, object> data)
            {
                Type = data.ContainsKey("type") ? UnityGameEngine.Utilities.SafeRead.GetString(data, "type") : string.Empty;
                Value = data.ContainsKey("value") ? UnityGameEngine.Utilities.SafeRead.GetString(data, "value") : string.Empty;
            }

            /// <summary>
            /// False when the type key was absent, since the constructor then stores string.Empty.
            /// </summary>
            public bool HasType
            {
                get { return Type != string.Empty; }
            }
        }
    }
}
