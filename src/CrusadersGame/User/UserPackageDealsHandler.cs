/*
 * Keeps the user's list of purchasable package deals in step with server data, posts top-bar
 * notifications for them, ends timed sales and runs the purchase-and-claim flow. ReadData builds a
 * PackageDealDetails from each entry, keeps deals it already holds by premium item ID, drops ones
 * missing from the new data and prunes container deals with no remaining contents. InitActive
 * stores the controller, and UpdateNotifications and Update need it to reach the top bar. Update
 * checks sale timers about once a second; when one runs out, it restores the price, rebuilds
 * notifications and closes open deal dialogs. A successful purchase claims premium loot and hands
 * it to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.SpecialEvent;
using UnityEngine;

namespace CrusadersGame.User
{
    public class UserPackageDealsHandler : UserDataHandler
    {
        /// <summary>
        /// Null until InitActive stores it; UpdateNotifications, Update and the dialog openers all
        /// read it, so InitActive has to run before them.
        /// </summary>
        private CrusadersGameController controller;
        public UserPackageDealsHandler(UserData parentUser) : base(parentUser)
        {
        }

        private List<PackageDealDetails> packageDeals = new List<PackageDealDetails>();
        public List<PackageDealDetails> PackageDeals { get { return packageDeals; } }
        /// <summary>
        /// Index of packageDeals by PremiumItemID. ReadData and RemoveEmptyCategories add and
        /// remove entries in both collections together, and RemoveEmptyCategories tests contained
        /// pack IDs against this index.
        /// </summary>
        private Dictionary<int, PackageDealDetails> packageDealsByID = new Dictionary<int, PackageDealDetails>();

        /// <summary>
        /// Shared def for the one grouped starter-pack notification. ReadData overwrites its
        /// background with any deal's sale_notification value, so the last such deal in a payload
        /// wins. Update puts the initial background back whenever a sale ends.
        /// </summary>
        private StackDisplayNotificationDef starterPackDef = new StackDisplayNotificationDef(StackDisplayNotificationDef.StackDisplayNotificationType.Sale, 1145, -1, string.Empty, 0, true);
        private TopNotification<List<PackageDealDetails>> starterPackNotification = new TopNotification<List<PackageDealDetails>>();
        /// <summary>
        /// Countdown in seconds that limits the sale-expiry checks in Update to about one per
        /// second of elapsed time.
        /// </summary>
        private float timeUntilUpdate = 1f;
        /// <summary>
        /// Deals whose own notification has already been posted to the current top bar.
        /// </summary>
        private HashSet<PackageDealDetails> postedDeals = new HashSet<PackageDealDetails>();

        /// <summary>
        /// Linear search that returns the first deal with this premium item ID, or null when no
        /// held deal has it.
        /// </summary>
        public PackageDealDetails GetDealByPremiumItem(int premium_item_id)
        {
            for (int i = 0; i < packageDeals.Count; i++)
            {
                if (packageDeals[i].PremiumItemID == premium_item_id)
                    return packageDeals[i];
            }
            return null;
        }

        /// <summary>
        /// The deal passed on is null if the ID is not held. The close callback does nothing here.
        /// </summary>
        public void ShowPackageDealsDialogByPremiumID(int premium_item_id)
        {
            Dialogs.GameDialogs.Instance.ShowPackageDealsDialog(GetDealByPremiumItem(premium_item_id), pack =>
            {
            }, controller);
        }

        /// <summary>
        /// One deal parsed from a server dictionary; most fields fall back to zero, empty text or
        /// -1 when their key is absent.
        /// </summary>
        public class PackageDealDetails
        {
            public double OriginalCost;
            public bool Sale;
            /// <summary>
            /// Sale length in seconds as read at construction. GetSaleTimeRemaining subtracts the
            /// time elapsed since startTime rather than changing this value.
            /// </summary>
            double saleTimeRemaining;
            DateTime startTime;
            public string DiscountText;

            public int PremiumItemID;
            public string Name;
            public string Descriptions;
            public double Cost;

            public string TitleText;
            public int TitleGraphicID;
            public int BackgroundGraphicID;

            public List<LootDef> Loot;
            public List<Dictionary<string, object>> PackageLoot;
            public int TimeRemainingAtLoad;
            public string ValueText;
            public int Value;
            public int Chests;
            public UnityGameEngine.Utilities.SimpleTimeRemaining TimeRemaining;
            public CrusadersGame.GameScreen.UIComponents.Notification NotificationItem;
            public float ValueMultiplier;
            public int StarterPackDialogGraphicID;
            public Dictionary<int, List<LootDef>> LootByCrusader;
            public StackDisplayNotificationDef NotificationDef;
            public PremiumItemDef PremiumItem;
            public bool ShowNotification = true;

            public List<int> ContainedPacks = new List<int>();
            public int ContainerId = -1;
            /// <summary>
            /// -1 means no sale_notification was given, and ReadData copies only other values onto
            /// the starter-pack def.
            /// </summary>
            public int StarterPackNotificationId = -1;

            public PackageDealDetails(Dictionary<string, object> data)
            {
                PremiumItemID = UnityGameEngine.Utilities.SafeRead.Int(data, "item_id");
                PremiumItem = CrusadersGameDataSet.Instance.GetPremiumItemDefByID(PremiumItemID);
                Name = data.ContainsKey("name") ? UnityGameEngine.Utilities.SafeRead.GetString(data, "name") : string.Empty;
                Descriptions = data.ContainsKey("description") ? UnityGameEngine.Utilities.SafeRead.GetString(data, "description") : string.Empty;
                Cost = data.ContainsKey("cost") ? Cost = UnityGameEngine.Utilities.SafeRead.Double(data, "cost") : 0d;
                TitleText = data.ContainsKey("title_text") ? UnityGameEngine.Utilities.SafeRead.GetString(data, "title_text") : string.Empty;
                TitleGraphicID = data.ContainsKey("title_graphic_id") ? UnityGameEngine.Utilities.SafeRead.Int(data, "title_graphic_id") : 0;
                BackgroundGraphicID = data.ContainsKey("background_graphic_id") ? UnityGameEngine.Utilities.SafeRead.Int(data, "background_graphic_id") : 0;
                Chests = data.ContainsKey("chests") ? UnityGameEngine.Utilities.SafeRead.Int(data, "chests") : 0;
                NotificationItem = null;
                Value = data.ContainsKey("value_amount") ? UnityGameEngine.Utilities.SafeRead.Int(data, "value_amount") : 0;

                // Value per unit of cost when both are known: value_amount 50 and cost 10 give 5.
                // Otherwise the server's value_multiplier is used, or 2 when that is missing too.
                if (Value != 0 && Cost != 0)
                    ValueMultiplier = (float)(Value / Cost);
                else
                    ValueMultiplier = data.ContainsKey("value_multiplier") ? (float)UnityGameEngine.Utilities.SafeRead.Double(data, "value_multiplier") : 2f;

                if (data.ContainsKey("loot"))
                    PackageLoot = UnityGameEngine.Utilities.SafeRead.ListDictStrObj(data, "loot");

                List<int> lootIds = new List<int>();
                if (data.ContainsKey("loot_ids"))
                    lootIds = UnityGameEngine.Utilities.SafeRead.ListInt(data, "loot_ids");

                // Each loot ID is looked up and its Copy() result is listed twice: in order in
                // Loot, and grouped by HeroID in LootByCrusader. A hero with two loot entries
                // therefore gets a two-item list.
                Loot = new List<LootDef>();
                LootByCrusader = new Dictionary<int, List<LootDef>>();

                foreach (int Id in lootIds)
                {
                    LootDef loot = CrusadersGameDataSet.Instance.GetLootDefByID(Id).Copy();
                    Loot.Add(loot);
                    if (LootByCrusader.ContainsKey(loot.HeroID))
                        LootByCrusader[loot.HeroID].Add(loot);
                    else
                    {
                        LootByCrusader.Add(loot.HeroID, new List<LootDef>());
                        LootByCrusader[loot.HeroID].Add(loot);
                    }
                }

                TimeRemainingAtLoad = data.ContainsKey("time_remaining") ? UnityGameEngine.Utilities.SafeRead.Int(data, "time_remaining") : 0;
                TimeRemaining = new UnityGameEngine.Utilities.SimpleTimeRemaining(TimeRemainingAtLoad);
                // Without a value_key, the text define for the key Priceless is looked up.
                string valueKey = data.ContainsKey("value_key") ? UnityGameEngine.Utilities.SafeRead.GetString(data, "value_key") : "Priceless";
                ValueText = CrusadersGameDataSet.Instance.GetTextDefineByKey(valueKey);
                int notificationBackground = 0;
                if (data.ContainsKey("notification_background_id"))
                    notificationBackground = UnityGameEngine.Utilities.SafeRead.Int(data, "notification_background_id");
                int notificationIcon = 0;
                if (data.ContainsKey("notification_icon_id"))
                    notificationIcon = UnityGameEngine.Utilities.SafeRead.Int(data, "notification_icon_id");
                string notificationText = string.Empty;
                if (data.ContainsKey("notification_text"))
                    notificationText = UnityGameEngine.Utilities.SafeRead.GetString(data, "notification_text");
                StarterPackDialogGraphicID = (data.ContainsKey("starter_pack_graphic")) ? UnityGameEngine.Utilities.SafeRead.Int(data, "starter_pack_graphic") : 0;

                // -1 means the deal sits in no container. A non-empty ContainedPacks marks the
                // deal as a container that RemoveEmptyCategories may prune.
                ContainedPacks = new List<int>();
                ContainerId = -1;
                if (data.ContainsKey("contained_pack_ids"))
                    ContainedPacks = UnityGameEngine.Utilities.SafeRead.ListInt(data, "contained_pack_ids");
                if (data.ContainsKey("container_pack_id"))
                    ContainerId = UnityGameEngine.Utilities.SafeRead.Int(data, "container_pack_id");

                OriginalCost = data.ContainsKey("original_cost") ? UnityGameEngine.Utilities.SafeRead.Double(data, "original_cost") : 0d;
                saleTimeRemaining = data.ContainsKey("sale_time_remaining") ? UnityGameEngine.Utilities.SafeRead.Double(data, "sale_time_remaining") : 0d;
                // Local-clock baseline for the sale countdown, so the sale window is measured from
                // when this object is built.
                startTime = DateTime.Now;
                
                Sale = data.ContainsKey("sale") ? UnityGameEngine.Utilities.SafeRead.Bool(data, "sale") : false;
                DiscountText = data.ContainsKey("discount") ? UnityGameEngine.Utilities.SafeRead.GetString(data, "discount") : string.Empty;
                StarterPackNotificationId = data.ContainsKey("sale_notification") ? UnityGameEngine.Utilities.SafeRead.Int(data, "sale_notification") : -1;

                // hide_notification true leaves NotificationDef null, which makes
                // UpdateNotifications skip the deal entirely.
                ShowNotification = data.ContainsKey("hide_notification") ? !UnityGameEngine.Utilities.SafeRead.Bool(data, "hide_notification") : true;

                if (ShowNotification == true)
                    NotificationDef = new StackDisplayNotificationDef(StackDisplayNotificationDef.StackDisplayNotificationType.Golden,
                        notificationBackground, notificationIcon, notificationText, 0, true);
            }

            /// <summary>
            /// Seconds left in the sale, clamped at zero. With sale_time_remaining 60, it reports
            /// 40 after 20 seconds and 0 from 60 seconds on.
            /// </summary>
            public double GetSaleTimeRemaining()
            {
                return Math.Max(saleTimeRemaining - (DateTime.Now - startTime).TotalSeconds, 0d);
            }

            /// <summary>
            /// Puts the price back to OriginalCost and clears the flag. On a deal that is not on
            /// sale it changes nothing.
            /// </summary>
            public void RemoveSale()
            {
                if (!Sale)
                    return;

                Cost = OriginalCost;
                Sale = false;
            }
        }

        /// <summary>
        /// Starts a store purchase for the item. Only a successful result leads to a premium claim,
        /// so on failure the callback is never called.
        /// </summary>
        public void PurchasePack(int premiumItemID, Action<List<User.UserLootHandler.ChestLootDetails>> callback)
        {
            PremiumItemDef product = CrusadersGameDataSet.Instance.GetPremiumItemDefByID(premiumItemID);

            parentUser.GameRef.GetGameScreen().gameController.PaymentsController.MakePurchase(premiumItemID, success => { PremiumPurchaseCallback(success, callback); });
        }

        /// <summary>
        /// Asks the server whether DLC was credited and routes the reply through CheckDLCCallback.
        /// </summary>
        protected void OverlayPurchaseCallback(Action<List<User.UserLootHandler.ChestLootDetails>> callback)
        {
            ServerRequests.Instance.CheckDLCPurchase(details => { CheckDLCCallback(details, callback); });
        }

        protected void CheckDLCCallback(Dictionary<string, object> details, Action<List<User.UserLootHandler.ChestLootDetails>> callback)
        {
            // The presence of dlc_credited counts as success and triggers the claim. A null reply
            // or a missing key reports null loot to the caller.
            if (details != null && details.ContainsKey("dlc_credited"))
            {
                List<int> ids = UnityGameEngine.Utilities.SafeRead.ListInt(details, "dlc_credited");
                PremiumPurchaseCallback(true, callback);
            }
            else
            {
                if (callback != null)
                    callback(null);
            }
        }

        /// <summary>
        /// Claims premium loot directly, with no purchase step before it.
        /// </summary>
        public void ClaimPremiumTest(Action<List<User.UserLootHandler.ChestLootDetails>> callback)
        {
            parentUser.ChestHandler.ClaimPremium((s, loot) => { BuyCallback(s, loot, callback); });
        }

        protected void PremiumPurchaseCallback(bool success, Action<List<User.UserLootHandler.ChestLootDetails>> callback)
        {
            if (success)
            {
                parentUser.ChestHandler.ClaimPremium((s, loot) => { BuyCallback(s, loot, callback); }); 
            }
        }

        /// <summary>
        /// The success flag is not consulted; loot is passed on as received, including null.
        /// </summary>
        void BuyCallback(bool success, List<User.UserLootHandler.ChestLootDetails> loot, Action<List<User.UserLootHandler.ChestLootDetails>> callback)
        {
            if (callback != null)
                callback(loot);
        }

        /// <summary>
        /// Clearing postedDeals before posting lets every per-deal notification be added again to
        /// the top bar of the newly activated screen.
        /// </summary>
        public override void InitActive(CrusadersGameController controller)
        {
            this.controller = controller;
            postedDeals.Clear();
            base.InitActive(controller);
            UpdateNotifications();
        }

        public TopNotification<List<PackageDealDetails>> StarterPackNotification { get { return starterPackNotification; } }

        public void UpdateNotifications()
        {
            // We might not have all of the information about each pack.
            RemoveEmptyCategories();

            // Deals with a starter-pack graphic are gathered into one grouped notification instead
            // of each getting its own.
            List<PackageDealDetails> starterPacks = new List<PackageDealDetails>();

            foreach (PackageDealDetails pack in packageDeals)
            {
                // Deals without a NotificationDef (hidden ones) or with a dismissed one get no
                // notification.
                if (pack.NotificationDef != null && !pack.NotificationDef.Dismissed)
                {
                    // HashSet.Add returns false for a deal already posted since the last
                    // InitActive, so repeated calls do not stack duplicate notifications for the
                    // same deal.
                    if (pack.StarterPackDialogGraphicID != 0)
                        starterPacks.Add(pack);
                    else if (postedDeals.Add(pack))
                    {
                        //create a notification to go w/ each deal
                        TopNotification<PackageDealDetails> tempNotification = new TopNotification<PackageDealDetails>();
                        tempNotification.Init(pack.NotificationDef, pack);
                        tempNotification.OnClick = ShowPackageDeal;
                        controller.GameScreen.UIController.TopBar.NotificationDisplay.AddNotification(tempNotification);
                    }
                }
            }

            // The grouped notification is not shown in Twitch Plays mode or when no deal
            // qualifies. Once the user dismisses it, it is not brought back.
            if (GameSettings.IsTwitchPlays || starterPacks.Count == 0)
                return;

            if (starterPackNotification.NotificationDef != null && starterPackNotification.NotificationDef.Dismissed)
                return;

            // Re-initialised on every call with the current starter-pack list, so its contents
            // reflect deals pruned or added since the last call.
            starterPackNotification.Init(starterPackDef, starterPacks);
            starterPackNotification.OnClick = ShowPackageDialog;
            controller.GameScreen.UIController.TopBar.NotificationDisplay.AddNotification(starterPackNotification);
        }

        /// <summary>
        /// Opens the single-deal dialog; when the dialog reports back, the notification is taken
        /// off its stack.
        /// </summary>
        void ShowPackageDeal(TopNotification<PackageDealDetails> notification)
        {
            Dialogs.GameDialogs.Instance.ShowPackageDealsDialog(notification.Data, pack =>
            {
                notification.ParentStack.RemoveNotification(notification);
            }, controller);
        }

        /// <summary>
        /// Passes the notification itself to the starter-pack dialog along with its deal list.
        /// </summary>
        void ShowPackageDialog(TopNotification<List<PackageDealDetails>> notifications)
        {
            Dialogs.GameDialogs.Instance.ShowStarterPackDialog(notifications.Data, controller, notifications);
        }

        public override void Update(float timeElapsed, bool isPaused)
        {
            // Elapsed time is subtracted even while paused, since isPaused is not checked.
            timeUntilUpdate -= timeElapsed;

            if (timeUntilUpdate > 0)
                return;

            timeUntilUpdate = 1f;

            for (int i = 0; i < packageDeals.Count; i++)
            {
                // On expiry the price is restored, the starter-pack background is reset and
                // notifications are rebuilt. Any open package-deals or starter-pack dialog, found
                // by its type name, is then hidden.
                if (packageDeals[i].Sale && packageDeals[i].GetSaleTimeRemaining() <= 0d)
                {
                    packageDeals[i].RemoveSale();
                    starterPackDef.BackgroundGraphicID = 1145;
                    UpdateNotifications();
                    UnityGameEngine.Dialogs.Dialog dlg = null;
                    if ((dlg = UnityGameEngine.Dialogs.DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.PackageDeals.PackageDealsDialog")) != null)
                        dlg.Hide();
                    if ((dlg = UnityGameEngine.Dialogs.DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.StarterPackDialog")) != null)
                        dlg.Hide();
                }
            }
        }

        /// <summary>
        /// Drops container deals none of whose contained IDs are held. A deal with ContainedPacks
        /// [5, 6] stays if 5 or 6 is in packageDealsByID and goes if neither is. Deals with no
        /// contained packs are never removed. The index steps back after a removal so the element
        /// that shifts down is not skipped.
        /// </summary>
        void RemoveEmptyCategories()
        {
            for (int i = 0; i < packageDeals.Count; i++)
            {
                if (packageDeals[i].ContainedPacks.Any())
                {
                    bool foundPack = false;
                    foreach (int id in packageDeals[i].ContainedPacks)
                        if (packageDealsByID.ContainsKey(id))
                        {
                            foundPack = true;
                            break;
                        }
                    if (!foundPack)
                    {
                        packageDealsByID.Remove(packageDeals[i].PremiumItemID);
                        packageDeals.Remove(packageDeals[i]);
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Runs only when package_deals is present. A missing key leaves the held deals as they
        /// are, while an empty list removes every one.
        /// </summary>
        public override void ReadData(Dictionary<string, object> data)
        {
            if (data.ContainsKey("package_deals"))
            {
                List<PackageDealDetails> packages = new List<PackageDealDetails>();
                Dictionary<int, PackageDealDetails> packageIDs = new Dictionary<int, PackageDealDetails>();

                List<Dictionary<string, object>> packList = UnityGameEngine.Utilities.SafeRead.ListDictStrObj(data, "package_deals");

                foreach (Dictionary<string, object> dict in packList)
                {
                    PackageDealDetails packDemo = new PackageDealDetails(dict);
                    // Dictionary.Add throws if one payload repeats an item_id.
                    packageIDs.Add(packDemo.PremiumItemID, packDemo);
                    packages.Add(new PackageDealDetails(dict));


                    // A deal already held keeps its first object, so this payload does not replace
                    // its sale timer or other fields. Only new IDs are added.
                    if (!packageDealsByID.ContainsKey(packDemo.PremiumItemID))
                    {
                        packageDealsByID.Add(packDemo.PremiumItemID, packDemo);
                        packageDeals.Add(packDemo);
                    }

                    if (packDemo.StarterPackNotificationId != -1)
                        starterPackDef.BackgroundGraphicID = packDemo.StarterPackNotificationId;
                }

                // Second pass drops held deals whose IDs are absent from this payload, stepping i
                // back after each removal.
                for (int i = 0; i < packageDeals.Count; i++)
                {
                    if (!packageIDs.ContainsKey(packageDeals[i].PremiumItemID))
                    {
                        packageDealsByID.Remove(packageDeals[i].PremiumItemID);
                        packageDeals.Remove(packageDeals[i]);
                        i--;
                    }
                }

                // Pruning runs last, so containers are judged against the final set of held deals.
                RemoveEmptyCategories();
            }
        }
    }
}
