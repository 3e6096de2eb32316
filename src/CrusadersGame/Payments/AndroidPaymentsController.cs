using System.Collections.Generic;
using System.Text;
using CrusadersGame.User;
using CrusadersGame.Defs;
using Engine.Data;
using Engine.Dialogs;
using CrusadersGame.Dialogs;
using CrusadersGame.GameScreen;
using Engine.UserLogin;


using CrusadersGame.Kong;

using Engine.Utilities;

using Prime31;

namespace CrusadersGame.Payments
{
	// the android (google) solution for payments
	internal class AndroidPaymentsController : PaymentsController
	{
		
		public AndroidPaymentsController(CrusadersGameController controller) : base(controller)
		{
			
			GoogleIAB.enableLogging(false);
			
			GoogleIABManager.purchaseFailedEvent += PurchaseFailed;
			
			GoogleIABManager.purchaseCompleteAwaitingVerificationEvent += ServerVerifyPurchase;
		}

		// to be called when initialization is complete
		protected override void InitComplete(List<Prime31.IAPProduct> products)
		{
			// do nothing with the above, except looping over them in debug mode
			base.InitComplete(products);
		
			UnityEngine.Debug.Log("Product Info Recieved:");
			if (products != null)
				foreach (var product in products)
					UnityEngine.Debug.Log("Product: " + product.title + " - " + product.description + " - " + product.price + " - " + product.priceInMicros);
		
			
			// Purchases the store still holds from before are sent to server verification again,
			// then claimed.
			if (Prime31.IAP.androidPurchasedItems != null)
			{
				PurchaseCompleteCallback = (success) => ClaimPurchase(null);
				
				foreach (GooglePurchase purchase in Prime31.IAP.androidPurchasedItems)
				{
					ServerVerifyPurchase(purchase.originalJson, purchase.signature);
				}
			}
		}
		
		
		protected override void AdditionalProcessing(System.Collections.Generic.Dictionary<string, object> result)
		{
			base.AdditionalProcessing(result);
			
			bool success = result != null && result.ContainsKey("success") && SafeRead.Bool(result, "success");

			// Read here but never used further on.
			string signature = currentPurchaseData.ContainsKey("signature")
				               ? SafeRead.GetString(currentPurchaseData, "signature") : string.Empty;
			
			// Consume the premium item to allow the user to purchase it again
			string sku = SafeRead.GetString(result, "sku");
			// Consumed whether or not the server said success, so the item can be bought again
			// either way.
			Prime31.GoogleIAB.consumeProduct(sku);			
		
			if (success == false)
			{
				ServerRequests.Instance.ReportAnalytics("PurchaseFailReceipt", "{\"iap_id\": \"" 
					                                        + current_payment_guid + "\", \"type\":\"" + GetIAPType(currentPremiumItemId) + "\"}");
			}
			else
			{
				ServerRequests.Instance.ReportAnalytics("PurchaseSucceed", "{\"iap_id\": \"" + current_payment_guid + 
				                                        "\", \"type\":\"" + GetIAPType(currentPremiumItemId) + "\"}");
			}
		}
		
		public override string GetSku(int premiumItemID)
		{
			if (androidProductSkus.ContainsKey(premiumItemID))
				return androidProductSkus[premiumItemID];
			
			// A premium item with no mapped Android SKU gives "unknown".
			return "unknown";
		}
		
		private void PurchaseFailed(string message, int arg2)
		{
			// we need to do this to ensure that we don't get stuck in a infinite purchase fail
			// Consume the premium item to allow the user to purchase it again
			string sku = currentPurchaseData.ContainsKey("sku") != false ? SafeRead.GetString(currentPurchaseData, "sku") : string.Empty;
			
			string signature = currentPurchaseData.ContainsKey("signature")
				? SafeRead.GetString(currentPurchaseData, "signature") : string.Empty;
			
			// With no stored SKU there is nothing to consume, and only the failure is reported.
			if (sku != string.Empty)
				Prime31.GoogleIAB.consumeProduct(sku);
			
			ServerRequests.Instance.ReportAnalytics("PurchaseFail", "{\"iap_id\":\"" + current_payment_guid + "\",\"type\":\"" + GetIAPType(currentPremiumItemId) + "\"}");
			
			// Clears the payment ID so the failed attempt's ID is not reused.
			current_payment_guid = string.Empty;
			
			PurchaseComplete(false);
		}
	}
}
