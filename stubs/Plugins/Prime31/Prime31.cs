// Stand-in for the Prime31 app-store billing plug-in (IAP, GoogleIAB, GoogleIABManager,
// GooglePurchase, IAPProduct). There is no store: product data is the configured list
// (IAP.ConfiguredProducts, empty unless the host or a test fills it) and no purchase ever
// completes: on every platform a purchase raises GoogleIABManager.purchaseFailedEvent on the next frame,
// and the completion handler, if any, is told it failed.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Internal;

namespace Prime31
{
    public class IAPProduct
    {
        public string productId;
        public string title;
        public string price;
        public string description;
        public string currencySymbol;
        public string currencyCode;
        public long priceInMicros;

        public IAPProduct()
        {
        }

        public IAPProduct(string productId, string title, string description, string price, string currencyCode, long priceInMicros)
        {
            this.productId = productId;
            this.title = title;
            this.description = description;
            this.price = price;
            this.currencyCode = currencyCode;
            this.priceInMicros = priceInMicros;
        }

        public override string ToString()
        {
            return string.Format("<IAPProduct> ID: {0}, title: {1}, description: {2}, price: {3}, currencyCode: {4}", productId, title, description, price, currencyCode);
        }
    }

    public class GooglePurchase
    {
        public string productId;
        public string signature;
        public string originalJson;
    }

    public static class GoogleIAB
    {
        private static bool logging;

        public static void enableLogging(bool shouldEnable)
        {
            logging = shouldEnable;
        }

        public static void consumeProduct(string sku)
        {
            Log("GoogleIAB: consume " + sku + ": nothing is owned");
        }

        private static void Log(string message)
        {
            if (logging)
            {
                Debug.Log(message);
            }
        }
    }

    public class GoogleIABManager : MonoBehaviour
    {
        public const int BILLING_RESPONSE_RESULT_BILLING_UNAVAILABLE = 3;

        // Never raised: no purchase completes on this device.
#pragma warning disable CS0067
        public static event Action<string, string> purchaseCompleteAwaitingVerificationEvent;
#pragma warning restore CS0067
        public static event Action<string, int> purchaseFailedEvent;

        internal static void RaisePurchaseFailed(string message, int response)
        {
            Action<string, int> handler = purchaseFailedEvent;
            if (handler != null)
            {
                handler(message, response);
            }
        }
    }

    /// <summary>Prime31's cross-platform billing front (Google Play on Android, StoreKit on iOS).</summary>
    public static class IAP
    {
        /// <summary>Host/test setting: the store's product data that requestProductData answers with.</summary>
        public static List<IAPProduct> ConfiguredProducts { get; set; } = new List<IAPProduct>();

        /// <summary>Purchases the Android store still holds; none here.</summary>
        public static List<GooglePurchase> androidPurchasedItems;

        public static void init(string androidPublicKey)
        {
            Debug.Log("IAP.init");
        }

        /// <summary>Answers on the next frame with the configured products whose id was asked for.</summary>
        public static void requestProductData(string[] iosProductIdentifiers, string[] androidSkus, Action<List<IAPProduct>> completionHandler)
        {
            string[] asked = Application.platform == RuntimePlatform.IPhonePlayer ? iosProductIdentifiers : androidSkus;
            HashSet<string> wanted = new HashSet<string>(asked ?? new string[0]);
            List<IAPProduct> products = new List<IAPProduct>();
            foreach (IAPProduct product in ConfiguredProducts ?? new List<IAPProduct>())
            {
                if (wanted.Contains(product.productId))
                {
                    products.Add(product);
                }
            }
            Debug.Log("IAP.requestProductData: " + products.Count + " product(s)");
            if (completionHandler != null)
            {
                HostLoop.Post(() => completionHandler(products));
            }
        }

        /// <summary>No purchase completes: the store reports failure on the next frame.</summary>
        public static void purchaseConsumableProduct(string productId, Action<bool, string> completionHandler)
        {
            string error = "Purchase of " + productId + " failed: billing is not available on this device";
            Debug.Log("IAP.purchaseConsumableProduct: " + productId + " cannot complete (no store on this device)");
            HostLoop.Post(() =>
            {
                GoogleIABManager.RaisePurchaseFailed(error, GoogleIABManager.BILLING_RESPONSE_RESULT_BILLING_UNAVAILABLE);
                if (completionHandler != null)
                {
                    completionHandler(false, error);
                }
            });
        }

    }
}
