// Stand-in for the Area730 Android local-notifications plug-in (Area730.Notifications:
// AndroidNotifications, NotificationBuilder, Notification). There is no device notification bar:
// scheduled notifications are kept in memory (AndroidNotifications.ScheduledNotifications) and
// logged.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Area730.Notifications
{
    public class Notification
    {
        public int ID;
        public string Title;
        public string Body;
        public string Ticker;
        public int Defaults;
        public bool AlertOnlyOnce;
        public bool AutoCancel;
        public long Delay;
        public string SmallIcon;
        public string LargeIcon;
        public DateTime ScheduledAt;

        public DateTime DueAt { get { return ScheduledAt.AddMilliseconds(Delay); } }

        public override string ToString()
        {
            return "#" + ID + " \"" + Title + "\": " + Body + " (in " + Delay / 1000 + " s)";
        }
    }

    public class NotificationBuilder
    {
        private readonly Notification notification = new Notification();

        public NotificationBuilder(int id, string title, string body)
        {
            notification.ID = id;
            notification.Title = title;
            notification.Body = body;
        }

        public NotificationBuilder setTicker(string ticker)
        {
            notification.Ticker = ticker;
            return this;
        }

        public NotificationBuilder setDefaults(int flags)
        {
            notification.Defaults = flags;
            return this;
        }

        public NotificationBuilder setAlertOnlyOnce(bool flag)
        {
            notification.AlertOnlyOnce = flag;
            return this;
        }

        /// <summary>Delay in milliseconds from now.</summary>
        public NotificationBuilder setDelay(long delayMilliseconds)
        {
            notification.Delay = delayMilliseconds;
            return this;
        }

        public NotificationBuilder setAutoCancel(bool autoCancel)
        {
            notification.AutoCancel = autoCancel;
            return this;
        }

        public NotificationBuilder setSmallIcon(string smallIcon)
        {
            notification.SmallIcon = smallIcon;
            return this;
        }

        public NotificationBuilder setLargeIcon(string largeIcon)
        {
            notification.LargeIcon = largeIcon;
            return this;
        }

        public Notification build()
        {
            return new Notification
            {
                ID = notification.ID,
                Title = notification.Title,
                Body = notification.Body,
                Ticker = notification.Ticker,
                Defaults = notification.Defaults,
                AlertOnlyOnce = notification.AlertOnlyOnce,
                AutoCancel = notification.AutoCancel,
                Delay = notification.Delay,
                SmallIcon = notification.SmallIcon,
                LargeIcon = notification.LargeIcon
            };
        }
    }

    public static class AndroidNotifications
    {
        private static readonly List<Notification> scheduled = new List<Notification>();

        /// <summary>The notifications waiting to be shown (a copy).</summary>
        public static IList<Notification> ScheduledNotifications
        {
            get
            {
                lock (scheduled)
                {
                    return scheduled.ToArray();
                }
            }
        }

        public static void scheduleNotification(Notification notification)
        {
            notification.ScheduledAt = DateTime.Now;
            lock (scheduled)
            {
                scheduled.RemoveAll(n => n.ID == notification.ID);
                scheduled.Add(notification);
            }
            Debug.Log("AndroidNotifications: scheduled " + notification);
        }

        public static void cancelAll()
        {
            lock (scheduled)
            {
                scheduled.Clear();
            }
            Debug.Log("AndroidNotifications: cancelled all");
        }

        /// <summary>Removes shown notifications from the bar; none are ever shown here.</summary>
        public static void clearAll()
        {
            Debug.Log("AndroidNotifications: cleared all shown notifications");
        }
    }
}
