using System;
using System.Collections.Generic;
using System.Globalization;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using MiniJSON;
using Prime31;
using UnityGameEngine.Utilities;
using Debug = UnityEngine.Debug;

namespace CrusadersGame.Payments
{
    /// <summary>
    /// The real-money purchase flow: the store sells the item's SKU, the server verifies the
    /// receipt, and the caller is told whether the purchase went through (it then claims the items).
    /// </summary>
    public class PaymentsController
    {
        protected Dictionary<string, object> currentPurchaseData = new Dictionary<string, object>();
        protected string current_payment_guid = string.Empty;
        protected int currentPremiumItemId;
        protected Action<bool> PurchaseCompleteCallback;

        public PaymentsController()
        {
        }

        public PaymentsController(CrusadersGameController controller)
        {
        }

        /// <summary>
        /// Asks the store for the prices of every premium item.
        /// </summary>
        public void Init()
        {
            var skus = new List<string>();
            foreach (PremiumItemDef def in CrusadersGameDataSet.Instance.PremiumItemDefines)
            {
                skus.Add(GetSku(def.ID));
            }
            IAP.loadProducts(skus.ToArray(), InitComplete);
        }

        /// <summary>
        /// The store this build sells through: Google billing.
        /// </summary>
        public static PaymentsController GetPaymentController(CrusadersGameController controller)
        {
            return new AndroidPaymentsController(controller);
        }

        /// <summary>
        /// The symbol of an ISO currency code, e.g. "EUR" gives "€"; an unknown code is returned as it is.
        /// </summary>
        public static string GetCurrencySymbol(string currency)
        {
            foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                RegionInfo region = new RegionInfo(culture.Name);
                if (region.ISOCurrencySymbol == currency)
                {
                    return region.CurrencySymbol;
                }
            }
            return currency;
        }

        /// <summary>
        /// Store prices replace the defs' price text and currency.
        /// </summary>
        protected virtual void InitComplete(List<IAPProduct> products)
        {
            if (products == null)
                return;
            foreach (IAPProduct product in products)
            {
                PremiumItemDef def = CrusadersGameDataSet.Instance.GetPremiumItemDefBySku(product.sku);
                if (def != null)
                {
                    def.DisplayCost = product.price;
                    def.Currency = product.currency;
                }
            }
        }

        public virtual string GetSku(int premiumItemID)
        {
            PremiumItemDef itemDef = CrusadersGameDataSet.Instance.GetPremiumItemDefByID(premiumItemID);
            return itemDef != null ? itemDef.IosSku : string.Empty;
        }

        protected string GetIAPType(int premiumItemID)
        {
            PremiumItemDef itemDef = CrusadersGameDataSet.Instance.GetPremiumItemDefByID(premiumItemID);
            return itemDef != null && itemDef.IsPack ? "pack" : "item";
        }

        /// <summary>
        /// Starts a store purchase; callback(true) comes only once the server has verified it.
        /// </summary>
        public void MakePurchase(int premiumItemID, Action<bool> callback)
        {
            currentPremiumItemId = premiumItemID;
            PurchaseCompleteCallback = callback;
            current_payment_guid = Guid.NewGuid().ToString();
            string sku = GetSku(premiumItemID);
            currentPurchaseData = new Dictionary<string, object> { { "sku", sku } };
            IAP.buyProduct(sku, delegate (bool didSucceed, string error)
            {
                if (!didSucceed)
                {
                    Debug.Log("Purchase failed: " + error);
                    current_payment_guid = string.Empty;
                    PurchaseComplete(false);
                }
            });
        }

        /// <summary>
        /// Sends the store's receipt to the server, which credits the purchase if it is valid.
        /// </summary>
        protected void ServerVerifyPurchase(string purchaseData, string signature)
        {
            currentPurchaseData = Json.Deserialize(purchaseData) as Dictionary<string, object> ?? new Dictionary<string, object>();
            currentPurchaseData["signature"] = signature;
            ServerRequests.Instance.VerifyMobilePurchase(purchaseData, signature, delegate (Dictionary<string, object> result)
            {
                AdditionalProcessing(result);
                current_payment_guid = string.Empty;
                PurchaseComplete(result != null && SafeRead.Bool(result, "success"));
            });
        }

        protected virtual void AdditionalProcessing(Dictionary<string, object> result)
        {
        }

        protected void PurchaseComplete(bool success)
        {
            if (PurchaseCompleteCallback != null)
                PurchaseCompleteCallback(success);
        }

        protected void ClaimPurchase(Action<bool, List<UserLootHandler.ChestLootDetails>> callback)
        {
            UserData.Instance.ChestHandler.ClaimPremium(callback);
        }

        /// <summary>
        /// Has the server finish purchases paid but never credited, then claims what they gave.
        /// </summary>
        public void ClearUnfinishedTransactions()
        {
            ServerRequests.Instance.ClearUnfinishedTransactions(result => ClaimPurchase(null));
        }

        protected void PhoneDebug(string message)
        {
            Debug.Log("Billing: " + message);
        }
    }
}
