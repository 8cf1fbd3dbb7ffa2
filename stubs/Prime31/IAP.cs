// Stands for Prime31's cross-platform IAP wrapper: a store with no products that answers every purchase unpaid.
using System;
using System.Collections.Generic;

namespace Prime31
{
    public static class IAP
    {
        public static List<GooglePurchase> androidPurchasedItems;

        public static void loadProducts(string[] skus, Action<List<IAPProduct>> onLoaded)
        {
            onLoaded(new List<IAPProduct>());
        }

        public static void buyProduct(string sku, Action<bool, string> onDone)
        {
            onDone(false, "not paid");
        }
    }

    public class IAPProduct
    {
        public string sku;
        public string price;
        public string currency;
    }
}
