/*
 * Describes one stacked on-screen notification: its type, background and icon, plus either a
 * description string or a text graphic ID. Each time Count is assigned, the notification is passed
 * to every listener attached to OnChange. This lets a display refresh its counter without polling.
 */
using System;

namespace CrusadersGame.Defs
{
    public class StackDisplayNotificationDef
    {
        public enum StackDisplayNotificationType
        {
            Golden=0,
            Event=1,
            Sale=2,
            Promo=3
        }

        public Action<StackDisplayNotificationDef> OnChange;
		public StackDisplayNotificationType NotificationType;
		public int BackgroundGraphicID;
		public int IconGraphicID;
        public string Description;
        public bool DuringEvents = true;


    public StackDisplayNotificationDef(StackDisplayNotificationType type, int backgroundGraphicID, int iconID, string desc, int Count = 0, bool duringEvents = true)
    {
        NotificationType = type;
        BackgroundGraphicID = backgroundGraphicID;
        IconGraphicID = iconID;
        // The $(nl) marker in the description becomes a real line break. A null desc throws here,
        // because Replace is called on it.
        Description = desc.Replace("$(nl)", "\n");
        DuringEvents = duringEvents;
        TextGraphicID = null;
        Dismissed = false;
    }

    /// <summary>
    /// Background-only variant: no icon unless one is given, no description.
    /// </summary>
    public StackDisplayNotificationDef(StackDisplayNotificationType type, int backgroundGraphicID, int iconID = -1) : this(type, backgroundGraphicID, iconID, string.Empty)
    {
    }

    public StackDisplayNotificationDef(StackDisplayNotificationType type, int backgroundGraphicID, int iconID, int textGraphicId, int Count = 0, bool duringEvents = true)
    {
        NotificationType = type;
        BackgroundGraphicID = backgroundGraphicID;
        IconGraphicID = iconID;
        Description = string.Empty;
        DuringEvents = duringEvents;
        // This overload sets TextGraphicID instead of a description, while the string overload
        // leaves it null. A null TextGraphicID therefore marks a text-based notification.
        TextGraphicID = textGraphicId;
        Dismissed = false;
    }


    public bool Dismissed { get; internal set;  }

        public int? TextGraphicID;
        public int count;
        public int Count
        {
            get
            {
                return count;
            }

            // Every assignment raises OnChange, even when the value is unchanged.
            set
            {
                count = value;
                if (OnChange != null)
                {
                    OnChange(this);
                }
            }
        }
    }
}
