// Stands for Prime31's cross-platform IAP wrapper: a store with no products that answers every purchase unpaid.
using System;
using System.Collections.Generic;

namespace Prime31
{
    public static class IAP
    {
        public static List<GooglePurchase> androidPurchasedItems;

        public static void requestProductData(string[] productIdentifiers, Action<List<IAPProduct>> completionHandler)
        {
            completionHandler(new List<IAPProduct>());
        }

        public static void purchaseConsumableProduct(string productId, Action<bool, string> completionHandler)
        {
            completionHandler(false, "not paid");
        }
    }

    public class IAPProduct
    {
        public string productId;
        public string price;
        public string currencyCode;
    }
}
