/*
 * Reads sale records from server data into Sale objects. On activation, it pushes a clickable
 * notification onto the right-hand notification stack for each sale that is still running and has
 * a notification property; clicking one opens the shop dialog. Each Sale works out its remaining
 * time from the moment it was loaded. ReadData has to fill the list before InitActive walks it.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.User
{
	public class UserSaleHandler : UserDataHandler
	{
		protected List<Sale> sales = new List<Sale>();

		public UserSaleHandler(UserData parentUser) : base(parentUser)
		{
		}

		public List<Sale> Sales
		{
			get { return sales; }
		}

		public override void ReadData(Dictionary<string, object> data)
		{
			// Clearing first makes each read replace the earlier list instead of adding to it; a
			// missing "current_sales" key leaves the list empty.
			sales.Clear();
			if (data.ContainsKey("current_sales"))
			{
				List<Dictionary<string, object>> salesRaw = SafeRead.ListDictStrObj(data, "current_sales");
				foreach( Dictionary<string, object> saleRaw in salesRaw)
				{
					sales.Add(new Sale(saleRaw));
				}
			}
		}

		public override void InitActive(CrusadersGameController controller)
		{
			base.InitActive(controller);
			foreach (Sale sale in sales)
			{
				// Only sales with time still remaining and a "notification" property get a
				// notification; expired sales stay in the list but are skipped.
				if (sale.TimeLeft > 0 && sale.Properties.ContainsKey("notification"))
				{
					// When "mobile_notification" is present it takes precedence over
					// "notification"; the chosen number is passed into the notification def.
					int notify = !sale.Properties.ContainsKey("mobile_notification") ? SafeRead.Int(sale.Properties, "notification") : SafeRead.Int(sale.Properties, "mobile_notification");
					StackDisplayNotification<Sale> notification = new StackDisplayNotification<Sale>();
					StackDisplayNotificationDef.StackDisplayNotificationType type = StackDisplayNotificationDef.StackDisplayNotificationType.Sale;
					StackDisplayNotificationDef def = new StackDisplayNotificationDef(type,notify);
					notification.Init(def, sale);
					Action<StackDisplayNotification<Sale>> clicked = (StackDisplayNotification<Sale> s) =>
					{
						CrusadersGame.Dialogs.GameDialogs.Instance.ShowShopDialog(controller.ActiveCampaignData, controller);
					};
					notification.OnClick = clicked;
					controller.GameScreen.UIController.RightNotificationStack.AddNotification(notification);
				}
			}
		}

		public class Sale
		{
			public readonly int SaleID;
			public readonly Dictionary<string, object> Properties;
			public readonly int BannerGraphic;
			public readonly int TitleGraphic;
			private long timeLeft;
			private long loadedTime;
			private readonly Dictionary<string, object> bonusChestsByitemID;
			public readonly string Description;

			public Sale(Dictionary<string, object> saleData)
			{
				// Stamping the load time lets TimeLeft subtract the time that has passed since the
				// server's "time_left" value was read.
				loadedTime = Utils.NowTime();
				SaleID = SafeRead.Int(saleData, "sale_id");
				Properties = SafeRead.DictStrObj(saleData, "properties");
				// -1 marks a sale without a banner; the title graphic below uses the same marker.
				BannerGraphic = Properties.ContainsKey("banner_graphic") ? SafeRead.Int(Properties, "banner_graphic") : -1;
				TitleGraphic = Properties.ContainsKey("title_graphic") ? SafeRead.Int(Properties, "title_graphic") : -1;
				bonusChestsByitemID = Properties.ContainsKey("bonus_chests") ?  SafeRead.DictStrObj(Properties, "bonus_chests") : new Dictionary<string, object>();
				Description = !Properties.ContainsKey("description") ? string.Empty : SafeRead.GetString(Properties, "description");
				timeLeft = SafeRead.Long(saleData, "time_left");
			}

			public long TimeLeft
			{
				get
				{
					// Example: time_left 3600 loaded at time 1000 and read at 1600 gives 3000; the
					// result goes negative once the sale has ended.
					return timeLeft - (Utils.NowTime() - loadedTime);
				}
			}

			public bool HasBannerGraphic
			{
				// Both the -1 "absent" marker and 0 count as having no banner.
				get{ return BannerGraphic > 0; }
			}

			public int GetBonusChests(int itemID)
			{
				// Bonus chest counts are keyed by the item ID as a string; an item without an
				// entry gets 0.
				return !bonusChestsByitemID.ContainsKey("" + itemID) ? 0 : Convert.ToInt32(bonusChestsByitemID["" + itemID]);
			}
		}
	}
}
