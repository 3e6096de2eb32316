using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Engine.Data;
using Engine.Utilities;
using CrusadersGame.Payments;

namespace CrusadersGame.Defs
{
	public class PremiumItemDef : DataDef
	{
		public bool IsPack = false;
		public string Name = string.Empty;
		public string MobileSku = string.Empty;
		public string IosSku = string.Empty;
		private string displayCost = string.Empty;
		public string Currency = string.Empty;
		
		public PremiumItemDef()
			: base(null)
		{
		}
		
		public PremiumItemDef(Dictionary<string, object> data)
 			: base(null)
		{
			if (data != null)
			{
				ReadData(data);
			}
		}

		private Regex currencyRemover = new Regex("[0-9,\\. ]+");

		/// <summary>
		/// Takes the display cost, splits off any non-numeric currency text, and scales the number.
		/// With "$4.99" and the default multiplier 2: the prefix "$" is removed, 4.99 * 2 = 9.98
		/// rounds to 10, giving "$10". Throws if the remaining text does not parse as a float.
		/// </summary>
		public string GetDisplayValue(float valueMultiplier = 2.0f)
		{
			// strip away the money symbol which is embedded in the _cost field we get from kongregate
			string currency = currencyRemover.Replace(displayCost, String.Empty);
			// remove all money stuff so we can have a number
			string cost = currency == string.Empty ? displayCost : displayCost.Replace(currency, string.Empty);

			// parse the non-currency data into a number representing how much a player will get - buy 2 for price of 1, essentially.
			float val = float.Parse(cost.Trim());

			// if we don't have the currency from kongregate, use the DEFAULT currency (country biased) and hope for the best
			if (currency == string.Empty)
				currency = PaymentsController.GetCurrencySymbol(Currency);

			// format the number to be a currency amount of money
			return currency + string.Empty + Utils.FormatNumber((int)Math.Round(val * valueMultiplier));
		}
		
		public string DisplayCost {
			get {
				// Removing digits, commas, dots and spaces leaves only symbol text; when nothing
				// remains, the cost is a bare number and gets the symbol for Currency prefixed.
				if (string.Empty == currencyRemover.Replace(displayCost, String.Empty))
				{	// no currency symbol contained within the string
					return PaymentsController.GetCurrencySymbol(Currency) + displayCost;
				}
				return displayCost;
			}
			set {
				displayCost = value;
			}
		}

		/// <summary>
		/// Only keys present in the data are applied, so a partial dictionary leaves earlier values
		/// in place. Cost and currency are never read here; they arrive through DisplayCost and
		/// Currency.
		/// </summary>
		public override void ReadData(Dictionary<string, object> data)
		{	
			if (data.ContainsKey("id"))
				ID = SafeRead.Int(data, "id");
			if (data.ContainsKey("name"))
				Name = SafeRead.GetString(data, "name");
			if (data.ContainsKey("mobile_sku"))
				MobileSku = SafeRead.GetString(data, "mobile_sku");
			if (data.ContainsKey("ios_mobile_sku"))
				IosSku = SafeRead.GetString(data, "ios_mobile_sku");
			if (data.ContainsKey("package_deal"))
				IsPack = SafeRead.Int(data, "package_deal") == 1;
		}
		
		/// <summary>
		/// The copy carries only ID, name and SKUs; pack flag, cost and currency keep their
		/// defaults.
		/// </summary>
		public PremiumItemDef Copy()
		{
			PremiumItemDef ret = new PremiumItemDef();
			ret.ID = ID;
			ret.Name = Name;
			ret.MobileSku = MobileSku;
			ret.IosSku = IosSku;
			return ret;
		}
	}
}
