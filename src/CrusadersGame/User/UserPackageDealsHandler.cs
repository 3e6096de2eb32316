/*
 * Keeps the package deals read from the user details and, while a game controller is active, shows
 * them through one sale notification in the right notification stack. ReadData rebuilds the list,
 * InitActive stores the controller and builds the notification, and ResetActive takes it down and
 * drops the controller. UpdateNotifications removes the old notification and prunes expired deals
 * before building a new one, so it can be called again at any time. Clicking the notification
 * opens one deal or a selector, and buying a deal removes it and rebuilds the notification.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using Engine.Utilities;

namespace CrusadersGame.User
{
	/// <summary>
	/// The package deals the server offers the user: a premium item that gives some loot and
	/// chests for a limited time. While deals run, one notification on the right opens them.
	/// </summary>
	public class UserPackageDealsHandler : UserDataHandler
	{
		/// <summary>
		/// One offered deal.
		/// </summary>
		public class PackageDealDetails
		{
			public int ID;
			public PremiumItemDef PremiumItem;
			public List<LootDef> Loot = new List<LootDef>();
			public int ChestTypeID;
			public int Chests;
			public double Cost;
			public double Value;
			public float ValueMultiplier = 2.0f;
			public string ValueText = string.Empty;
			public string TitleText = string.Empty;
			public int TitleGraphicID;
			public int BackgroundGraphicID;
			public int NotificationBackgroundGraphicID;
			public int NotificationGraphicID;
			public string NotificationText = string.Empty;
			public SimpleTimeRemaining TimeRemaining;

			public PackageDealDetails(Dictionary<string, object> data)
			{
				ID = SafeRead.Int(data, "package_deal_id");
				// Can be null for an unknown premium item id; ReadData leaves such deals out.
				PremiumItem = CrusadersGameDataSet.Instance.GetPremiumItemDefByID(SafeRead.Int(data, "premium_item_id"));
				if (data.ContainsKey("loot_ids"))
				{
					foreach (int lootID in SafeRead.ListInt(data, "loot_ids"))
					{
						Loot.Add(CrusadersGameDataSet.Instance.GetLootDefByID(lootID));
					}
				}
				if (data.ContainsKey("chest_type_id"))
					ChestTypeID = SafeRead.Int(data, "chest_type_id");
				if (data.ContainsKey("chests"))
					Chests = SafeRead.Int(data, "chests");
				if (data.ContainsKey("cost"))
					Cost = SafeRead.Double(data, "cost");
				if (data.ContainsKey("value"))
					Value = SafeRead.Double(data, "value");
				if (data.ContainsKey("value_multiplier"))
					ValueMultiplier = (float)SafeRead.Double(data, "value_multiplier");
				if (data.ContainsKey("value_text"))
					ValueText = SafeRead.GetString(data, "value_text");
				if (data.ContainsKey("title_text"))
					TitleText = SafeRead.GetString(data, "title_text");
				if (data.ContainsKey("title_graphic_id"))
					TitleGraphicID = SafeRead.Int(data, "title_graphic_id");
				if (data.ContainsKey("background_graphic_id"))
					BackgroundGraphicID = SafeRead.Int(data, "background_graphic_id");
				if (data.ContainsKey("notification"))
				{
					// Keys missing from the notification block leave the graphic ids at 0 and the
					// text empty.
					Dictionary<string, object> notification = SafeRead.DictStrObj(data, "notification");
					if (notification.ContainsKey("notification_background"))
						NotificationBackgroundGraphicID = SafeRead.Int(notification, "notification_background");
					if (notification.ContainsKey("graphic"))
						NotificationGraphicID = SafeRead.Int(notification, "graphic");
					if (notification.ContainsKey("text"))
						NotificationText = SafeRead.GetString(notification, "text");
				}
				// A deal without "seconds_remaining" starts with zero seconds left.
				TimeRemaining = new SimpleTimeRemaining(data.ContainsKey("seconds_remaining") ? SafeRead.Int(data, "seconds_remaining") : 0);
			}
		}

		private List<PackageDealDetails> deals = new List<PackageDealDetails>();
		private CrusadersGameController controller;
		private StackDisplayNotification<List<PackageDealDetails>> notification;

		public UserPackageDealsHandler(UserData parentUser) : base(parentUser) { }

		public List<PackageDealDetails> Deals
		{
			get { return deals; }
		}

		/// <summary>
		/// Replaces the deals with the "package_deals" list; deals whose premium item is unknown
		/// are left out.
		/// </summary>
		public override void ReadData(Dictionary<string, object> data)
		{
			if (!data.ContainsKey("package_deals"))
				return;

			// Cleared only once the key is known to be present, so details without "package_deals"
			// keep the current deals.
			deals.Clear();
			foreach (Dictionary<string, object> dealData in SafeRead.ListDictStrObj(data, "package_deals"))
			{
				PackageDealDetails deal = new PackageDealDetails(dealData);
				if (deal.PremiumItem != null)
					deals.Add(deal);
			}
		}

		public override void InitActive(CrusadersGameController controller)
		{
			// Kept so UpdateNotifications and RemoveNotification can reach the UI; while it is
			// null, no notification is shown.
			this.controller = controller;
			UpdateNotifications();
		}

		public override void ResetActive(CrusadersGameController controller)
		{
			// Has to run before the controller is set to null, since RemoveNotification needs the
			// controller to reach the stack; in the other order the notification would stay on
			// screen.
			RemoveNotification();
			this.controller = null;
		}

		/// <summary>
		/// Shows one notification for the deals still running, or none when there are none.
		/// </summary>
		public void UpdateNotifications()
		{
			// Removing the old notification first keeps at most one on the stack, however often
			// this is called.
			RemoveNotification();
			// Deals with zero or less time left are dropped from Deals itself, not just hidden.
			deals.RemoveAll(deal => deal.TimeRemaining.TimeRemaining <= 0);
			if (controller == null || deals.Count == 0)
				return;

			// The notification's look comes from the first deal alone; with three deals, only
			// deals[0]'s graphics and text are shown.
			PackageDealDetails first = deals[0];
			StackDisplayNotificationDef def = new StackDisplayNotificationDef(StackDisplayNotificationDef.StackDisplayNotificationType.Sale,
				first.NotificationBackgroundGraphicID, first.NotificationGraphicID, first.NotificationText);
			notification = new StackDisplayNotification<List<PackageDealDetails>>();
			// The notification is given the live deals list, not a copy.
			notification.Init(def, deals);
			notification.OnClick = ShowDeals;
			controller.GameScreen.UIController.RightNotificationStack.AddNotification(notification);
		}

		private void RemoveNotification()
		{
			if (notification != null && controller != null)
				controller.GameScreen.UIController.RightNotificationStack.RemoveNotification(notification);
			// Cleared even without a controller, so no reference to a notification outside the
			// stack is kept.
			notification = null;
		}

		/// <summary>
		/// One deal opens at once; several open a list to pick from.
		/// </summary>
		private void ShowDeals(StackDisplayNotification<List<PackageDealDetails>> clicked)
		{
			// The count is read at click time; with no deals left, the click does nothing.
			if (deals.Count == 1)
			{
				PackageDealDetails deal = deals[0];
				// The deal is captured here, so the callback removes the deal that was shown even
				// if the list changed meanwhile.
				GameDialogs.Instance.ShowPackageDealsDialog(deal, clicked, (bought) => DealAnswered(deal, bought));
			}
			else if (deals.Count > 1)
			{
				// The selector gets a copy, so removals from deals while it is open don't change
				// the list it holds.
				GameDialogs.Instance.ShowPackageDealSelectorDialog(this, clicked, new List<PackageDealDetails>(deals), null);
			}
		}

		/// <summary>
		/// A bought deal is offered no more.
		/// </summary>
		private void DealAnswered(PackageDealDetails deal, bool bought)
		{
			// A deal that was not bought stays on offer, with its notification unchanged.
			if (bought)
			{
				deals.Remove(deal);
				UpdateNotifications();
			}
		}
	}
}
