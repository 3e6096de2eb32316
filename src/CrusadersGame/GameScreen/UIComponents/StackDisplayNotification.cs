/*
 * Draws one card in a stacked notification display, with looks and behaviour chosen by the
 * notification definition's type. Golden cards show a close button, an icon and a centred
 * description. Event cards show a shadowed count that refreshes when the definition reports a
 * change. Init binds a definition and can be called again to rebind the card. Clicks, closes and
 * background graphic loads are reported to the owner through public callbacks.
 */
using CrusadersGame.Defs;
namespace CrusadersGame.GameScreen.UIComponents
{
    using System;
    using Defs;
    using Engine.Display;
    using UnityEngine;

    public class StackDisplayNotificationBase : Drawable
    {
        private NotificationStackDisplay parentStack;
        private Engine.Display.DrawableButton closeButton = new Engine.Display.DrawableButton("UI_CloseButton", string.Empty);
        private Engine.Display.Drawable background = new Engine.Display.Drawable();
        private Engine.Display.UniformScaledGraphic icon = new Engine.Display.UniformScaledGraphic(50, 50, 1.0f);
        private Engine.Display.Drawable countText = new Engine.Display.Drawable();
        private Engine.Display.Drawable countTextShadow = new Engine.Display.Drawable();
        private Engine.Display.Drawable descriptionText = new Engine.Display.Drawable();
        /// <summary>
        /// Cleared by DisableClick. While false, background clicks are ignored, but the close
        /// button still works.
        /// </summary>
        private bool allowClick = true;
        private StackDisplayNotificationDef.StackDisplayNotificationType type;
        protected StackDisplayNotificationDef def;

        /// <summary>
        /// Called after the definition is marked dismissed, when the close button is pressed.
        /// </summary>
        public Action<StackDisplayNotificationBase> OnClose;

        public Action<StackDisplayNotificationBase> OnClick;

        public Action<StackDisplayNotificationBase> OnClosed;

        /// <summary>
        /// Raised when the background graphic requested by Init finishes loading.
        /// </summary>
        public Action<StackDisplayNotificationBase> GraphicChanged;

        /// <summary>
        /// Positions are offsets from the card's origin, with most children to its left (negative
        /// X). Only the background is added here; Init adds the children for each type.
        /// </summary>
        public StackDisplayNotificationBase()
        {
            this.icon.X = -169;
            this.icon.Y = 4;

            this.descriptionText.X = -129;
            this.descriptionText.Y = 2;
            this.descriptionText.TextAreaWidth = 122;
            
            this.closeButton.OnClick = this.CloseClicked;
            this.closeButton.X = -13;
            this.closeButton.MinimumClickRegionSize = 60;

            this.countText.X = -195;
            this.countText.Y = 14;
            this.countText.TextAreaWidth =    100;

            this.countTextShadow.Tint = Color.black;
            // The shadow sits 2 units right and down from the count, so a count at (-195, 14) puts
            // the shadow at (-193, 16).
            this.countTextShadow.X = this.countText.X + 2;
            this.countTextShadow.Y = this.countText.Y + 2;
            this.countTextShadow.TextAreaWidth = this.countText.TextAreaWidth;

            this.addChild(this.background);

            // Text and icon take no mouse events, leaving clicks to the background handler.
            this.countText.MouseEnabled = this.descriptionText.MouseEnabled = this.icon.MouseEnabled = false;

            this.background.Events.MouseClick += this.MouseClick;
        }

        public NotificationStackDisplay ParentStack
        {
            get { return this.parentStack; }
            set { this.parentStack = value; }
        }

        public Rect GetBounds()
        {
            return this.background.getBounds();
        }

        private void MouseClick(Drawable e) {
            // Disabled cards swallow background clicks without calling OnClick.
            if (!this.allowClick) return;

            if (this.OnClick != null)
            {
                this.OnClick(this);
            }
        }

        private void CloseClicked()
        {
            this.def.Dismissed = true;
            if (this.OnClose != null)
            {
                this.OnClose(this);
            }
        }

        public StackDisplayNotificationDef NotificationDef
        {
            get { return this.def; }
        }

        /// <summary>
        /// Type-specific children are removed first so a card can be set up again with another def
        /// without doubling parts. The count text and shadow are removed here too.
        /// </summary>
        public void Init(StackDisplayNotificationDef def)
        {
            this.def = def;
            this.removeChild(this.closeButton);
            this.removeChild(this.descriptionText);
            this.removeChild(this.icon);
            this.removeChild(this.countText);
            this.removeChild(this.countTextShadow);
            // Subscribing before the load call means a load that finishes inside LoadFromGraphicID
            // is still reported.
            this.background.OnGraphicLoaded += this.CheckGraphic;
            this.background.LoadFromGraphicID(def.BackgroundGraphicID);
            this.type = def.NotificationType;

            switch (def.NotificationType)
            {
                case StackDisplayNotificationDef.StackDisplayNotificationType.Golden:
                    this.addChild(this.closeButton);
                    this.addChild(this.descriptionText);
                    this.addChild(this.icon);
                    this.icon.SetGraphicByID(def.IconGraphicID);
                    this.descriptionText.SetText(def.Description, "Grobold14", "center", 1.0f);
                    // Descriptions that wrap to three lines are set again at 0.8 scale so they fit
                    // on the card.
                    if (this.descriptionText.NumTextLines == 3)
                    {
                        this.descriptionText.SetText(def.Description, "Grobold14", "center", 0.8f);
                    }

                    // Centres the text in a 52-unit height: text 30 high gives Y = (52 - 30) / 2 =
                    // 11.
                    this.descriptionText.Y = (52 - this.descriptionText.TextHeight) / 2;

                    break;
                case StackDisplayNotificationDef.StackDisplayNotificationType.Event:
                    // Adding the shadow first places it before the count text in child order.
                    this.addChild(this.countTextShadow);
                    this.addChild(this.countText);
                    this.countText.SetText("x" + def.Count, "Grobold16", "center", 1.0f);
                    this.countTextShadow.SetText("x" + def.Count, "Grobold16", "center", 1.0f);
                    // Assigning replaces any earlier handler on the definition, so only the card
                    // bound most recently receives count changes.
                    def.OnChange = this.EventNotificationChanged;
                    break;

            }
        }

        public void EventNotificationChanged(StackDisplayNotificationDef def)
        {
            // Both texts are rewritten together so the shadow keeps matching the count.
            this.countText.SetText("x" + def.Count, "Grobold16", "center", 1.0f);
            this.countTextShadow.SetText("x" + def.Count, "Grobold16", "center", 1.0f);
        }

        public bool IsEventNotification()
        {
            return this.type == StackDisplayNotificationDef.StackDisplayNotificationType.Event;
        }

        public Vector2 GetIconPostion()
        {
            // The icon's centre in screen terms: with the card at (400, 100), icon X -169, Y 4,
            // MaxWidth 50 and Height 50, the result is (256, 129).
            return new Vector2(this.ScreenX + this.icon.X + this.icon.MaxWidth / 2, this.ScreenY + this.icon.Y + this.icon.Height/2);
        }

        private void CheckGraphic(Drawable obj)
        {
            // The handler unsubscribes itself, so each Init produces at most one GraphicChanged.
            this.background.OnGraphicLoaded -= this.CheckGraphic;
            UnityEngine.Debug.Log("Graphic Loaded for Notification");
            if (this.GraphicChanged != null)
            {
                this.GraphicChanged(this);
            }
        }

        public void DisableClick(bool disable)
        {
            this.allowClick = !disable;
            // Disabled cards are drawn at 0.7 alpha, and enabling them restores full opacity.
            this.Alpha = disable ? 0.7f : 1.0f;
        }


    }
}
