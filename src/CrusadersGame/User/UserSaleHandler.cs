/*
 * Holds the sales the server reports for the user and shows a top-bar notification for each
 * running one that asks for it. ReadData rebuilds the sale list from "current_sales", and each
 * entry becomes a Sale that records the moment it was loaded so its remaining time can count down
 * locally. InitActive works on whatever the last ReadData left in the list. For each sale that
 * still has time and a "notification" property, it adds a notification whose click opens the shop
 * dialog.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using UnityGameEngine.Utilities;

namespace CrusadersGame.User
{
    public class UserSaleHandler : UserDataHandler
    {
        protected List<Sale> sales = new List<Sale>();

        public List<Sale> Sales
        {
            get
            {
                return sales;
            }
        }

        public UserSaleHandler(UserData parentUser) : base(parentUser) { }

        public override void ReadData(Dictionary<string, object> data)
        {
            // Clearing first means each read replaces the earlier sales, and the list stays empty
            // if "current_sales" is absent.
            sales.Clear();
            if (data.ContainsKey("current_sales"))
            {
                List<Dictionary<string, object>> salesData = SafeRead.ListDictStrObj(data, "current_sales");
                for (int i = 0; i < salesData.Count; i++)
                {
                    sales.Add(new Sale(salesData[i]));
                }
            }
        }

        public override void InitActive(CrusadersGameController controller)
        {
            base.InitActive(controller);

            for (int i = 0; i < sales.Count; i++)
            {
                Sale sale = sales[i];
                // TimeLeft counts down from load time, so a sale that has already run out when the
                // controller starts gets no notification.
                if (sale.TimeLeft > 0 && sale.Properties.ContainsKey("notification"))
                {
                    int notification = SafeRead.Int(sale.Properties, "notification");
                    TopNotification<Sale> topNotification = new TopNotification<Sale>();
                    Defs.StackDisplayNotificationDef displayDef = new Defs.StackDisplayNotificationDef(Defs.StackDisplayNotificationDef.StackDisplayNotificationType.Sale, notification);
                    topNotification.Init(displayDef, sale);
                    // The handler ignores the clicked sale and always opens the shop for the
                    // controller's active campaign.
                    topNotification.OnClick = s =>
                    {
                        Dialogs.GameDialogs.Instance.ShowShopDialog(controller.ActiveCampaignData, controller);
                    };

                    controller.GameScreen.UIController.TopBar.NotificationDisplay.AddNotification(topNotification);
                }
            }
        }

        public class Sale
        {
            /// <summary>
            /// Time of construction, which TimeLeft subtracts from the current time to count down.
            /// </summary>
            private long loadedTime;
            public readonly int SaleID;
            public readonly Dictionary<string, object> Properties;
            public readonly int BannerGraphic;
            public readonly int TitleGraphic;
            private readonly Dictionary<string, object> bonusChestsByitemID;
            public readonly string Description;
            private long timeLeft;

            public Sale(Dictionary<string, object> saleData)
            {
                loadedTime = Utils.NowTime();
                SaleID = SafeRead.Int(saleData, "sale_id");
                Properties = SafeRead.DictStrObj(saleData, "properties");
                // A missing graphic is stored as -1, and HasBannerGraphic treats any value at or
                // below 0 as no banner.
                BannerGraphic = Properties.ContainsKey("banner_graphic") ? SafeRead.Int(Properties, "banner_graphic") : -1;
                TitleGraphic = Properties.ContainsKey("title_graphic") ? SafeRead.Int(Properties, "title_graphic") : -1;
                // Bonus chest counts are keyed by item id written as a string.
                bonusChestsByitemID = Properties.ContainsKey("bonus_chests") ? SafeRead.DictStrObj(Properties, "bonus_chests") : new Dictionary<string, object>();
                Description = Properties.ContainsKey("description") ? SafeRead.GetString(Properties, "description") : string.Empty;
                // This is the remaining time at the moment of loading, not a fixed end time.
                timeLeft = SafeRead.Long(saleData, "time_left");
            }

            /// <summary>
            /// For example, time_left 100 read at load, checked 30 time units later, gives 70. It
            /// goes negative once the sale has passed its end.
            /// </summary>
            public long TimeLeft { get { return timeLeft - (Utils.NowTime() - loadedTime); } }
            public bool HasBannerGraphic { get { return BannerGraphic > 0; } }

            public int GetBonusChests(int itemID)
            {
                // The item id is turned into a string key, so item 12 reads key "12". An item with
                // no entry gets 0 chests.
                return bonusChestsByitemID.ContainsKey("" + itemID) ? Convert.ToInt32(bonusChestsByitemID["" + itemID]) : 0;
            }
        }
    }
}
