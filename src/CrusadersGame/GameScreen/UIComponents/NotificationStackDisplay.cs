using System.Collections.Generic;
using CrusadersGame.SpecialEvent;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents
{
    /// <summary>
    /// A column of notification cards standing on the stack's origin and growing upward, newest
    /// at the bottom. Cards draw to the left of their own origin, so a right-aligned stack sits
    /// at the screen's right edge and a left-aligned one shifts each card by its width. Closing a
    /// card removes it; the others slide into place.
    /// </summary>
    public class NotificationStackDisplay : Drawable
    {
        public enum Alignment
        {
            Left,
            Right
        }

        private const float Gap = 5f;
        private const float SlideSpeed = 600f;

        private UIController uiController;
        private Alignment alignment = Alignment.Right;
        private List<StackDisplayNotificationBase> notifications = new List<StackDisplayNotificationBase>();
        private Dictionary<StackDisplayNotificationBase, float> targetY = new Dictionary<StackDisplayNotificationBase, float>();

        public NotificationStackDisplay(UIController uiController)
        {
            this.uiController = uiController;
        }

        public void SetAlignment(Alignment alignment)
        {
            this.alignment = alignment;
            Layout(true);
        }

        public void AddNotification(StackDisplayNotificationBase notification)
        {
            if (notifications.Contains(notification))
            {
                return;
            }
            notification.ParentStack = this;
            notification.OnClose = RemoveNotification;
            notification.GraphicChanged = NotificationGraphicChanged;
            notifications.Add(notification);
            addChild(notification);
            Layout(true);
        }

        public void RemoveNotification(StackDisplayNotificationBase notification)
        {
            if (notifications.Remove(notification))
            {
                targetY.Remove(notification);
                removeChild(notification);
                notification.ParentStack = null;
                if (notification.OnClosed != null)
                {
                    notification.OnClosed(notification);
                }
                Layout(false);
            }
        }

        /// <summary>
        /// Takes every card off the stack; immediate also skips the slide of any card left moving.
        /// </summary>
        public void ClearItems(bool immediate)
        {
            foreach (StackDisplayNotificationBase notification in notifications.ToArray())
            {
                RemoveNotification(notification);
            }
        }

        /// <summary>
        /// Slides each card toward its place.
        /// </summary>
        public void Update(float timeElapsed)
        {
            float step = SlideSpeed * timeElapsed;
            foreach (StackDisplayNotificationBase notification in notifications)
            {
                float target = targetY[notification];
                if (notification.Y < target)
                {
                    notification.Y = Mathf.Min(notification.Y + step, target);
                }
                else if (notification.Y > target)
                {
                    notification.Y = Mathf.Max(notification.Y - step, target);
                }
            }
        }

        /// <summary>
        /// Where event tokens fly to: the icon of the card for that event, else of any event card,
        /// else the stack's own position.
        /// </summary>
        public Vector2 GetEventTokenPosition(int eventId)
        {
            StackDisplayNotificationBase eventCard = null;
            foreach (StackDisplayNotificationBase notification in notifications)
            {
                var eventNotification = notification as StackDisplayNotification<SpecialEventHandler>;
                if (eventNotification != null && eventNotification.Data != null && eventNotification.Data.EventID == eventId)
                {
                    return eventNotification.GetIconPostion();
                }
                if (eventCard == null && notification.IsEventNotification())
                {
                    eventCard = notification;
                }
            }
            if (eventCard != null)
            {
                return eventCard.GetIconPostion();
            }
            VectorD pos = LocalToGlobal(new VectorD(0, 0));
            return new Vector2((float)pos.x, (float)pos.y);
        }

        private void NotificationGraphicChanged(StackDisplayNotificationBase notification)
        {
            Layout(false);
        }

        /// <summary>
        /// Works out each card's place from the bottom up; snap puts cards there at once.
        /// </summary>
        private void Layout(bool snap)
        {
            float y = 0;
            for (int i = notifications.Count - 1; i >= 0; i--)
            {
                StackDisplayNotificationBase notification = notifications[i];
                Rect bounds = notification.GetBounds();
                y -= bounds.height + Gap;
                targetY[notification] = y;
                notification.X = alignment == Alignment.Right ? 0 : bounds.width;
                if (snap)
                {
                    notification.Y = y;
                }
            }
        }
    }
}
