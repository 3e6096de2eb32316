using System;
using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen.UIComponents
{
    /// <summary>
    /// A notification card that carries the thing it announces (a sale, a promotion, an event),
    /// so a click handler can open what the card is about.
    /// </summary>
    public class StackDisplayNotification<T> : StackDisplayNotificationBase
    {
        private T data;

        /// <summary>
        /// Raised with this card when it is clicked; hides the base click of the plain card type.
        /// </summary>
        public new Action<StackDisplayNotification<T>> OnClick;

        public StackDisplayNotification()
        {
            base.OnClick = Clicked;
        }

        public T Data
        {
            get { return this.data; }
        }

        public void Init(StackDisplayNotificationDef def, T data)
        {
            this.data = data;
            Init(def);
        }

        private void Clicked(StackDisplayNotificationBase notification)
        {
            if (this.OnClick != null)
            {
                this.OnClick(this);
            }
        }
    }
}
