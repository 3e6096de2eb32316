/*
 * Connects the game's premium items to the in-app purchase plugin and to the game server. Init
 * registers each item's iOS and Android SKU with the plugin, and when product data comes back it
 * copies store prices and currency codes onto the item definitions. MakePurchase records the
 * purchase in flight (a new GUID, the item ID, the SKU and the caller's callback), shows a waiting
 * dialog, reports a start event and asks the plugin to buy. ServerVerifyPurchase sends the receipt
 * and signature to the server. PurchaseVerified then clears the purchase state and hands the
 * result to the stored callback. GetSku, AdditionalInit and AdditionalProcessing are virtual
 * extension points, the base GetSku yields only "unknown", and GetPaymentController hands out one
 * shared instance.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.SpecialEvent;
using Engine.Dialogs;
using Engine.Display;
using Engine.Utilities;
using Prime31;

namespace CrusadersGame.Payments
{
	public class PaymentsController
	{
		/// <summary>
		/// Passed to the plugin's init. The controller-taking constructor chooses it once, and the
		/// parameterless constructor leaves it null.
		/// </summary>
		protected readonly string GoogleIABLicenseKey;
		protected CrusadersGame.GameScreen.CrusadersGameController controller;
		protected System.Action<bool> PurchaseCompleteCallback;
		/// <summary>
		/// Item ID to SKU maps. Each Init call clears and rebuilds them, so items no longer defined
		/// do not linger.
		/// </summary>
		protected Dictionary<int, string> androidProductSkus = new Dictionary<int, string>();
		protected Dictionary<int, string> iosProductIdentifiers = new Dictionary<int, string>();
		private Dictionary<string, string> convertTestToLive = new Dictionary<string, string>
		{
			{ "cne.cotli.2jc", string.Empty },
			{ "cne.cotli.7jc", string.Empty },
			{ "cne.cotli.15jc", string.Empty },
			{ "cne.cotli.40jc", string.Empty },
			{ "cne.cotli.60jc", string.Empty },
			{ "cne.cotli.2ec", string.Empty },
			{ "cne.cotli.7ec", string.Empty },
			{ "cne.cotli.15ec", string.Empty },
			{ "cne.cotli.40ec", string.Empty },
			{ "cne.cotli.60ec", string.Empty },
		};
		/// <summary>
		/// State of the single purchase in flight. MakePurchase sets it and PurchaseVerified resets
		/// it to empty and -1. A second MakePurchase before verification overwrites it.
		/// </summary>
		protected string current_payment_guid;
		protected string currentSku;
		protected int currentPremiumItemId;
		/// <summary>
		/// Collects product_id, then purchaseData and signature, across the purchase steps. It is
		/// cleared once verification answers.
		/// </summary>
		protected Dictionary<string, object> currentPurchaseData = new Dictionary<string, object>();
		/// <summary>
		/// Loading dialog shown by MakePurchase. It is hidden both when verification starts and
		/// when the purchase completes, so each site null-checks it.
		/// </summary>
		protected Dialog waitingDialog;
		private static PaymentsController usedController;
		/// <summary>
		/// Currency code to symbol table. It stays empty until the first GetCurrencySymbol call
		/// fills it.
		/// </summary>
		private static Dictionary<string, string> currencyMap = new Dictionary<string, string>();

		public PaymentsController()
		{
			this.controller = null;
		}

		/// <summary>
		/// Chooses the Google Play license key by the running application's identifier. The one
		/// listed identifier gets the first key, and every other build gets the second.
		/// </summary>
		public PaymentsController(CrusadersGame.GameScreen.CrusadersGameController controller)
		{
			if (UnityEngine.Application.identifier == "com.kongregate.mobile.crusaders") {
				UnityEngine.Debug.Log("Loading Bluefin IAB licesnse key");
				this.GoogleIABLicenseKey = "YOUR_GOOGLE_PLAY_LICENSE_KEY_A";
			} else {
				UnityEngine.Debug.Log("Loading Redwood IAB licesnse key");
				this.GoogleIABLicenseKey = "YOUR_GOOGLE_PLAY_LICENSE_KEY_B";
			}

			this.controller = controller;
		}

		protected void PhoneDebug(string message)
		{
			CrusadersGame.Dialogs.GameDialogs.Instance.ShowPrettyMessageBox(message, "aww", "shucks");
		}		
		
		public void Init()
		{
			UnityEngine.Debug.Log("SAMBUG IAP.init ");
			Prime31.IAP.init(this.GoogleIABLicenseKey);
			this.androidProductSkus.Clear();
			this.iosProductIdentifiers.Clear();

			List<PremiumItemDef> premiumItems = CrusadersGameDataSet.Instance.GetAllPremiumItemDefines();
			// The two SKU arrays are index-aligned with the premium item list, so entry i on both
			// platforms names the same item. Prices on the definitions are filled in only after
			// the product data request answers InitComplete.
			string[] skusIos = new string[premiumItems.Count];
			string[] skusAndroid = new string[premiumItems.Count];
			string[] test = new string[]{
				"cne.cotli.2jc",
				"cne.cotli.7jc",
			 	"cne.cotli.15jc",
				"cne.cotli.40jc",
				"cne.cotli.60jc",
				"cne.cotli.2ec",				
			 	"cne.cotli.7ec",			 		
				"cne.cotli.15ec",
				"cne.cotli.40ec",
				"cne.cotli.60ec"
			};
			for (int i=0; i<premiumItems.Count; i++) {
				PremiumItemDef def = premiumItems[i];
				androidProductSkus[def.ID] = def.MobileSku;
				iosProductIdentifiers[def.ID] = def.IosSku;
				skusIos[i] = def.IosSku;
				skusAndroid[i] = def.MobileSku;
			}
			UnityEngine.Debug.Log("SAMBUG IAP.requestProductData ");
			Prime31.IAP.requestProductData(skusIos, skusAndroid, InitComplete);
		}

		/// <summary>
		/// Products are matched to definitions by productId, and products with no matching
		/// definition are skipped. A null list skips the price updates, but AdditionalInit still
		/// runs either way.
		/// </summary>
		protected virtual void InitComplete(List<IAPProduct> products)
		{
			if (products != null) {
				foreach (IAPProduct product in products) {
					string sku = product.productId;
					PremiumItemDef item = CrusadersGameDataSet.Instance.GetPremiumItemDefBySku(sku);
					if (item != null) {
						item.DisplayCost = product.price;
						item.Currency = product.currencyCode;
					}
				}
			}

			AdditionalInit();
		}

		protected virtual void AdditionalInit()
		{
		}
		
		/// <summary>
		/// currentPremiumItemId and the SKU are set before the analytics report because GetIAPType
		/// reads currentPremiumItemId. The plugin is given no completion callback and the method
		/// always returns false, so the outcome reaches the caller only through callback, after
		/// server verification.
		/// </summary>
		public virtual bool MakePurchase(int premiumItemID, System.Action<bool> callback=null)
		{
			UnityEngine.Debug.Log(" MakePurchase<");
			controller.Game.NextResumeDisabled = true;
			current_payment_guid = Guid.NewGuid().ToString();
			currentPremiumItemId = premiumItemID;
			currentSku = GetSku(premiumItemID);
			waitingDialog = DialogManager.Instance.ShowLoadingTextBox(CrusadersGameDataSet.Instance.GetTextDefineByKey("payments_contacting_platform"));

			// The start event carries the purchase GUID, the item's type label and the SKU, with
			// the discount fixed at 0 and the context at Storefront.
			ServerRequests.Instance.ReportAnalytics("startPurchase", "{\"iap_id\": \"" +
				current_payment_guid + "\", \"type\": \"" +
				GetIAPType(premiumItemID) +
				"\", \"discount_percent\": 0, \"context_of_offer\": \"Storefront\", \"product_id\":\"" +
				currentSku + "\"}");

			this.currentPurchaseData["product_id"] = currentSku;
			
			PurchaseCompleteCallback = callback;
			UnityEngine.Debug.LogWarning("MAKE PURCHASE OF " + currentSku);
			Prime31.IAP.purchaseConsumableProduct(currentSku, null);

			UnityEngine.Debug.Log("> MakePurchase");
			return false;
		}

		private void PurchaseFailed(bool success, string message)
		{
		}

		/// <summary>
		/// Hides the waiting dialog before the server round trip. The receipt and signature are
		/// stored so PurchaseVerified can log the signature.
		/// </summary>
		protected void ServerVerifyPurchase(string purchaseData, string signature)
		{
			UnityEngine.Debug.Log("SAMBUG VERIFY PURCHASE! " + purchaseData);
			if (waitingDialog != null) {
				waitingDialog.Hide(false);
			}

			this.currentPurchaseData["purchaseData"] = purchaseData;
			this.currentPurchaseData["signature"] = signature;

			ServerRequests.Instance.VerifyMobilePurchase(purchaseData, signature, PurchaseVerified);
		}
			
		protected void ClaimPurchase(Dictionary<string, object> result) {
			ServerRequests.Instance.ClaimPremium(null);
		}

		/// <summary>
		/// Hides the dialog, since a purchase may reach this point without going through
		/// ServerVerifyPurchase, and passes the outcome to the callback MakePurchase stored, if
		/// there is one.
		/// </summary>
		protected void PurchaseComplete(bool success) {
			if (waitingDialog != null) {
				waitingDialog.Hide(false);
			}

			if (PurchaseCompleteCallback != null) {
				PurchaseCompleteCallback(success);
			}
		}

		/// <summary>
		/// Success needs a non-null result with a "success" key that reads true, so a missing
		/// result counts as failure. The purchase state is cleared before the callback runs, so the
		/// callback sees no purchase in flight.
		/// </summary>
		protected void PurchaseVerified(Dictionary<string, object> result) {
			bool success = (result != null && result.ContainsKey("success") && SafeRead.Bool(result, "success"));
			string sku = (this.currentPurchaseData.ContainsKey("sku")) ? SafeRead.GetString(this.currentPurchaseData, "sku") : string.Empty;
			string signature = (this.currentPurchaseData.ContainsKey("signature")) ? SafeRead.GetString(this.currentPurchaseData, "signature") : string.Empty;

			UnityEngine.Debug.Log("PURCHASE VERIFIED! " + success + " " + sku + " " + signature);

			AdditionalProcessing(result);

			this.currentPurchaseData.Clear();

			current_payment_guid = string.Empty;
			currentSku = string.Empty;
			currentPremiumItemId = -1;

			PurchaseComplete(success);
		}

		protected virtual void AdditionalProcessing(Dictionary<string, object> result)
		{
		}

		/// <summary>
		/// A pack item with ID 12 gives "Pack (12)". For other items the tier check reads
		/// currentPremiumItemId, which MakePurchase sets before calling this: IDs up to 5 give
		/// "Normal". Otherwise the label is "Event", or "Event - " plus the active event's
		/// analytics name, followed by the full month name and four-digit year of the current UTC
		/// time. The month name is formatted in the current culture.
		/// </summary>
		protected string GetIAPType(int premiumItemID) {
			PremiumItemDef item = CrusadersGameDataSet.Instance.GetPremiumItemDefByID(premiumItemID);
			if (item != null) {
				if (item.IsPack) {
					return "Pack (" + item.ID + ")";
				}
			}

			if (this.currentPremiumItemId <= 5) {
				return "Normal";
			}

			string eventType = "Event";
			if (this.controller.UserData != null) {
				SpecialEventHandler save = this.controller.UserData.SpecialEvents.GetActiveEvent();
				if (save != null) {
					eventType = "Event - " + save.AnalyticsName;
				}
			}
			
			DateTime now = DateTime.UtcNow;
			return eventType + " - " + string.Format("{0:MMMM yyyy}", now);
		}
		
		public virtual string GetSku(int premiumItemID)
		{
			return "unknown";
		}

		/// <summary>
		/// The first call's controller is the one used. Later calls return the cached Android
		/// controller and ignore their argument.
		/// </summary>
		public static PaymentsController GetPaymentController(CrusadersGame.GameScreen.CrusadersGameController controller)
		{
			if( PaymentsController.usedController == null ) {
				PaymentsController.usedController = new AndroidPaymentsController(controller);
			}

    		return PaymentsController.usedController;
		}

		/// <summary>
		/// The table is built in a local dictionary and assigned only when it is complete. Codes
		/// match exactly and case-sensitively, so "EUR" gives "€", while "eur" or any unlisted code
		/// gives an empty string. A null code makes ContainsKey throw.
		/// </summary>
		public static string GetCurrencySymbol(string currencyCode)
		{
			if (currencyMap.Count == 0) {
				Dictionary<string, string> r = new Dictionary<string, string>();
				r.Add("ALL", "Lek");
				r.Add("AFN", "؋");
				r.Add("ARS", "$");
				r.Add("AWG", "ƒ");
				r.Add("AUD", "$");
				r.Add("AZN", "₼");
				r.Add("BSD", "$");
				r.Add("BBD", "$");
				r.Add("BYR", "p.");
				r.Add("BZD", "BZ$");
				r.Add("BMD", "$");
				r.Add("BOB", "$b");
				r.Add("BAM", "KM");
				r.Add("BWP", "P");
				r.Add("BGN", "лв");
				r.Add("BRL", "R$");
				r.Add("BND", "$");
				r.Add("KHR", "៛");
				r.Add("CAD", "$");
				r.Add("KYD", "$");
				r.Add("CLP", "$");
				r.Add("CNY", "¥");
				r.Add("COP", "$");
				r.Add("CRC", "₡");
				r.Add("HRK", "kn");
				r.Add("CUP", "₱");
				r.Add("CZK", "Kč");
				r.Add("DKK", "kr");
				r.Add("DOP", "RD$");
				r.Add("XCD", "$");
				r.Add("EGP", "£");
				r.Add("SVC", "$");
				r.Add("EEK", "kr");
				r.Add("EUR", "€");
				r.Add("FKP", "£");
				r.Add("FJD", "$");
				r.Add("GEL", "₾");
				r.Add("GHC", "¢");
				r.Add("GIP", "£");
				r.Add("GTQ", "Q");
				r.Add("GGP", "£");
				r.Add("GYD", "$");
				r.Add("HNL", "L");
				r.Add("HKD", "$");
				r.Add("HUF", "Ft");
				r.Add("ISK", "kr");
				r.Add("INR", "₹");
				r.Add("IDR", "Rp");
				r.Add("IRR", "﷼");
				r.Add("IMP", "£");
				r.Add("ILS", "₪");
				r.Add("JMD", "J$");
				r.Add("JPY", "¥");
				r.Add("JEP", "£");
				r.Add("KZT", "лв");
				r.Add("KPW", "₩");
				r.Add("KRW", "₩");
				r.Add("KGS", "лв");
				r.Add("LAK", "₭");
				r.Add("LVL", "Ls");
				r.Add("LBP", "£");
				r.Add("LRD", "$");
				r.Add("LTL", "Lt");
				r.Add("MKD", "ден");
				r.Add("MYR", "RM");
				r.Add("MUR", "₨");
				r.Add("MXN", "$");
				r.Add("MNT", "₮");
				r.Add("MZN", "MT");
				r.Add("NAD", "$");
				r.Add("NPR", "₨");
				r.Add("ANG", "ƒ");
				r.Add("NZD", "$");
				r.Add("NIO", "C$");
				r.Add("NGN", "₦");
				r.Add("NOK", "kr");
				r.Add("OMR", "﷼");
				r.Add("PKR", "₨");
				r.Add("PAB", "B/.");
				r.Add("PYG", "Gs");
				r.Add("PEN", "S/.");
				r.Add("PHP", "₱");
				r.Add("PLN", "zł");
				r.Add("QAR", "﷼");
				r.Add("RON", "lei");
				r.Add("RUB", "₽");
				r.Add("SHP", "£");
				r.Add("SAR", "﷼");
				r.Add("RSD", "Дин.");
				r.Add("SCR", "₨");
				r.Add("SGD", "$");
				r.Add("SBD", "$");
				r.Add("SOS", "S");
				r.Add("ZAR", "R");
				r.Add("LKR", "₨");
				r.Add("SEK", "kr");
				r.Add("CHF", "CHF");
				r.Add("SRD", "$");
				r.Add("SYP", "£");
				r.Add("TWD", "NT$");
				r.Add("THB", "฿");
				r.Add("TTD", "TT$");
				r.Add("TRL", "₺");
				r.Add("TVD", "$");
				r.Add("UAH", "₴");
				r.Add("GBP", "£");
				r.Add("USD", "$");
				r.Add("UYU", "$U");
				r.Add("UZS", "лв");
				r.Add("VEF", "Bs");
				r.Add("VND", "₫");
				r.Add("YER", "﷼");
				r.Add("ZWD", "Z$");
				currencyMap = r;
			}
				
			if (!currencyMap.ContainsKey(currencyCode)) {
				return string.Empty;
			}
			return currencyMap[currencyCode];
		}
	}

	/// <summary>
	/// Uses the parameterless base constructor, so controller stays null and no license key is set.
	/// </summary>
	class UnityEditorPaymentController : PaymentsController
	{
		public UnityEditorPaymentController()
		{
		}

	}
}
