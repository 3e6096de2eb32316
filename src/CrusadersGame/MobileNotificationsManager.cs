using System;
using System.Linq;

using Area730.Notifications;

using CrusadersGame.User;
using Engine.Data;
using Engine.Utilities;


namespace CrusadersGame
{
	/// <summary>
	/// Singleton using double-checked locking; volatile keeps other threads from seeing a
	/// half-built instance.
	/// </summary>
	public class MobileNotificationsManager
	{
		private static volatile MobileNotificationsManager _instance;
		private static object _lock = new Object();
		
		private MobileNotificationsManager()
		{
			
		}

		public static MobileNotificationsManager Instance
		{
			get
			{
				if (_instance == null)
				{
					lock (_lock)
					{
						if (_instance == null)
							_instance = new MobileNotificationsManager();
						
					}
				}
				
				return _instance;
			}
		}
		
		// Needed in android in case the player installs
		// the game from an overwrite installation
		// (without removing the previous installation first)
		public void Init()
		{
			AndroidNotifications.clearAll();
		}

		/// <summary>
		/// Schedules one local notification for timeSeconds from now that shows the gold earned
		/// meanwhile.
		/// </summary>
		public void ScheduleGoldNotification(double timeSeconds)
		{
			double goldGained = UserData.Instance.ComputeGoldGainedOverTime(timeSeconds, true);
			string goldAmountStr = Utils.FormatBigNumber(goldGained);
			
			// don't schedule it in the case it was going to be a 0 gold notification
			if (goldGained == 0)
			{
				return;
			}
			
			string title = "Crusaders of the Lost Idols!";
			string message = "You have earned " + goldAmountStr + " gold while away! Spend it now!";
			
			// A fixed ID, with everything cleared first, means there is only ever one pending gold
			// notification.
			int id = 1;
			
			// clear the notification so we can re-schedule it
			AndroidNotifications.clearAll();
			AndroidNotifications.cancelAll();
			
			NotificationBuilder builder = new NotificationBuilder(id, title, message);
			builder.setTicker(message);
			builder.setDefaults(-1);
			builder.setAlertOnlyOnce(true);
			// The cast applies to timeSeconds before the multiply, so fractions are dropped: 90.7
			// seconds becomes 90000 ms.
			builder.setDelay((long) timeSeconds * 1000); // time in milliseconds
			builder.setAutoCancel(true);
			
			// icon for notification bar
			builder.setSmallIcon("ic_stat_crusaders_monkeyidol_76");
			// icon for notification drop down
			builder.setLargeIcon("crusaders_itunes_monkeyidol_180");

			AndroidNotifications.scheduleNotification(builder.build());
		}
		
		public void CleariOSNotificationCount()
		{
		}
	}
}
