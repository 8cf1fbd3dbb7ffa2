// Stands for Prime31's Google in-app billing plugin: no store here, so no purchase is ever made.
using System;

namespace Prime31
{
    public static class GoogleIAB
    {
        public static void enableLogging(bool shouldEnable)
        {
        }

        public static void consumeProduct(string sku)
        {
        }
    }

    /// <summary>
    /// Billing events. Nothing raises them here; only a test's own call can.
    /// </summary>
    public static class GoogleIABManager
    {
        public static Action<string, int> purchaseFailedEvent;
        public static Action<string, string> purchaseCompleteAwaitingVerificationEvent;
        public static Action<string> billingNotSupportedEvent;
    }

    public class GooglePurchase
    {
        public string originalJson;
        public string signature;
    }
}
