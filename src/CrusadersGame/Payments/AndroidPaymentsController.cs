using System;
using System.Collections.Generic;
using System.Text;
using Prime31;
using CrusadersGame;
using UnityGameEngine.Utilities;
using Debug = UnityEngine.Debug;

namespace CrusadersGame.Payments
{
    /// <summary>
    /// Connects Prime31 Google billing events to the shared PaymentsController purchase flow.
    /// </summary>
    class AndroidPaymentsController : PaymentsController
    {
        public AndroidPaymentsController(CrusadersGame.GameScreen.CrusadersGameController controller)
            : base(controller)
        {
            // These are static events, so every instance adds its own handlers; constructing a
            // second controller would handle each event twice.
            GoogleIAB.enableLogging(true);
            GoogleIABManager.purchaseFailedEvent += PurchaseFailed;
            GoogleIABManager.purchaseCompleteAwaitingVerificationEvent += ServerVerifyPurchase;
            GoogleIABManager.billingNotSupportedEvent += PhoneDebug;
        }

        protected override void InitComplete(List<IAPProduct> products)
        {
            base.InitComplete(products); //will check for any outstanding payments

            if (products != null)
            {
                foreach (IAPProduct item in products)
                {
                }
            }
            
            if (IAP.androidPurchasedItems != null)
            {
                // Each leftover purchase re-verified below finishes by claiming, not through the
                // normal completion callback.
                PurchaseCompleteCallback = delegate (bool success) {
                    ClaimPurchase(null); };
                foreach (GooglePurchase item in IAP.androidPurchasedItems) //check if there were any leftover purchases that we didnt handle, and complete them
                {
                    ServerVerifyPurchase(item.originalJson, item.signature);
                }
            }
        }

        protected override void AdditionalProcessing(Dictionary<string,object> result)
        {
            base.AdditionalProcessing(result);

            // Counts as success only when the result exists, has a "success" key and that key
            // reads true.
            bool purchaseSucceeded = (result != null) && result.ContainsKey("success") && SafeRead.Bool(result,"success");
            
            string signature = currentPurchaseData.ContainsKey("signature") ? SafeRead.GetString(currentPurchaseData,"signature") : "";
            string productId = SafeRead.GetString(result,"sku");
            
            GoogleIAB.consumeProduct(productId); //We want to consume the product, regardless. If the others fail, then either we've AlreadyClaimed it, which is fine, or it did not succeed and we won't want to pay for it again

            if(!purchaseSucceeded)
            {
                ServerRequests.Instance.ReportAnalytics("PurchaseFailReceipt", "{\"iap_id\": \"" + current_payment_guid + "\", \"type\":\"" + GetIAPType(currentPremiumItemId) + "\"}");
            }
            else
            {                
                ServerRequests.Instance.ReportAnalytics("PurchaseSucceed", "{\"iap_id\": \"" + current_payment_guid + "\", \"type\":\"" + GetIAPType(currentPremiumItemId) + "\"}");
            }
        }

        /// <summary>
        /// Returns "unknown" when the item has no mobile SKU.
        /// </summary>
        public override string GetSku(int premiumItemID)
        {
            var itemDef = Defs.CrusadersGameDataSet.Instance.GetPremiumItemDefByID(premiumItemID);
            if (itemDef.MobileSku != null && itemDef.MobileSku != String.Empty)
            {
                return itemDef.MobileSku;
            }
            return "unknown";
        }

        private void PurchaseFailed(string message, int arg2)
        {
            // Missing keys give empty strings, and an empty product ID skips the consume below.
            string productId = currentPurchaseData.ContainsKey("sku") ? SafeRead.GetString(currentPurchaseData,"sku") : "";
            string signature = currentPurchaseData.ContainsKey("signature") ? SafeRead.GetString(currentPurchaseData,"signature") : "";

            if (productId != String.Empty) //If we got a productId, we need to consume it, regardless, otherwise the user never regains the ability to make additional payments on android
            {
                GoogleIAB.consumeProduct(productId);
            }

            ServerRequests.Instance.ReportAnalytics("PurchaseFail", "{\"iap_id\":\"" + current_payment_guid + "\",\"type\":\"" + GetIAPType(currentPremiumItemId) + "\"}");
            current_payment_guid = String.Empty; //clear guid so we dont check pending next load
            // Notifies the shared flow last, after the guid is cleared.
            PurchaseComplete(false);
        }
    }
}
