/*
 * Shows a scrollable list of the accounts linked to a user, with one row per entry in
 * UserData.LinkedAccounts. Init must store the user data before Show is called. Show adds the
 * dialog to its parent, lays it out, fills the scroll pane and hooks global mouse-down and flick
 * events so touches inside the dialog scroll the list. Rows come from an object pool through the
 * get and return callbacks handed to the pane, so row objects are reused. The rows are clipped by
 * a mask sprite on layer 8 that covers the pane area, and Hide unhooks the mouse events.
 */
namespace CrusadersGame.Dialogs
{
    using CrusadersGame.Defs;
    using CrusadersGame.User;
    using Engine.Core;
    using Engine.Display;
    using Engine.Dialogs;
    using Engine.Utilities;
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    internal class LinkInfoDialog : Dialog
    {


		private DrawableButton closeButton = new DrawableButton("UI_CloseButton", string.Empty);

		private Drawable panelMask = new Drawable();
        private Drawable titleText = new Drawable();
		/// <summary>
		/// Each list entry is built from one account dictionary. Row drawables are obtained and
		/// given back through the callbacks passed in SetLinkInfoItems.
		/// </summary>
		protected ScrollPaneVHRecycling<Dictionary<string, object>, LinkInfoItem> linkInfoScrollPane = new ScrollPaneVHRecycling<Dictionary<string, object>, LinkInfoItem>();
		/// <summary>
		/// Bound to the pane in the constructor. It receives the touch and flick input that the
		/// global mouse handlers forward.
		/// </summary>
		protected ScrollBar scrollPaneController = new ScrollBar();
        private List<LinkInfoItem> linkInfoItems = new  List<LinkInfoItem>();
        private ObjectPool<LinkInfoItem> linkInfoItemPool = new ObjectPool<LinkInfoItem>();
        /// <summary>
        /// Guards against subscribing the global mouse handlers twice, and against unsubscribing
        /// when they are not subscribed.
        /// </summary>
        private bool hasScrollListeners = false;
        private UserData userData;

        private Drawable background = new Drawable("UI_GeneralBox");
        private Drawable titleBackground = new Drawable("InventoryItemBoxBG");


		public LinkInfoDialog(Drawable parentClip)
            : base(parentClip)
        {
            this.addChild(this.background);
            this.addChild(this.titleBackground);
            this.addChild(this.closeButton);
            this.addChild(this.titleText);
            this.addChild(this.panelMask);
            this.addChild(this.linkInfoScrollPane);

            this.scrollPaneController.SetScrollPane(this.linkInfoScrollPane);
            this.scrollPaneController.Init("ScrollButtonUp", "InventoryScrollBG", "InventoryScroller", false, false);

            this.background.NineRect = new Rect(0.49f, 0.79f, 0.5f, 0.8f);
			// The background is 70% of the screen in each direction; for example, 1000x800 gives
			// 700x560, and the title strip below is 90% of that width, 630.
			this.background.Width = GameSettings.ScreenWidth * 0.7f;
			this.background.Height = GameSettings.ScreenHeight * 0.7f;

            this.titleBackground.NineRect = new Rect(0.49f, 0.49f, 0.5f, 0.5f);
            this.titleBackground.Width = this.background.Width * 0.9f;

			this.closeButton.OnClick += OnCloseButtonClicked;
			this.closeButton.MinimumClickRegionSize = 80;

			this.titleText.SetTint(new Color(1f, 0.917f, 0f));
            this.titleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("link_info_dialog_title"), "Grobold26", "left", 1f);

            // Layer 8 must match the MaskLayer that GetLinkInfoListItem sets on each row for the
            // clipping to apply.
            this.panelMask.GetSprite().SetAsMask(8);
        }

        /// <summary>
        /// The pane is cleared first, so repeated Show calls do not duplicate rows. Each row takes
        /// the title strip's width, truncated to an int. A null list throws at Count.
        /// </summary>
        public void SetLinkInfoItems(List<Dictionary<string, object>> linkItems)
        {
            this.linkInfoScrollPane.ClearPane();

            for (int i = 0; i < linkItems.Count; i++)
            {
                this.linkInfoScrollPane.AddItem(new RecycledScrollItem<Dictionary<string, object>, LinkInfoItem>(linkItems[i], 
                                                                                                                 (int)this.titleBackground.Width, 
                                                                                                                 55, 
                                                                                                                 GetLinkInfoListItem, 
                                                                                                                 ReturnLinkInfoListItem));
            }
        }

        /// <summary>
        /// Called by the pane when a row is given back. The cast holds because every row comes from
        /// GetLinkInfoListItem.
        /// </summary>
        private void ReturnLinkInfoListItem(Drawable returnItem)
        {
            this.linkInfoItemPool.ReturnObject((LinkInfoItem)returnItem);
        }

        private LinkInfoItem GetLinkInfoListItem(Dictionary<string, object> linkedAccount)
        {
            // A pooled item may still hold another account's text and tags; Init below resets
            // them.
            LinkInfoItem linkInfoItem = this.linkInfoItemPool.GetNextObject();

            linkInfoItem.MaskLayer = 8;
            linkInfoItem.Masked = true;

            linkInfoItem.Init( linkedAccount,
                               this.titleBackground.Width);

            return linkInfoItem;
        }

        /// <summary>
        /// Global mouse events fire for all input, so the handlers filter by the dialog's screen
        /// rectangle.
        /// </summary>
        private void AddScrollListeners()
        {
            if (this.hasScrollListeners == true)
            {
                return;
            }

            MouseUpdater.Instance.MouseDown += GlobalMouseDown;
            MouseUpdater.Instance.MouseFlick += GlobalMouseFlick;
            this.hasScrollListeners = true;
        }

        private void RemoveScrollListeners()
        {
            if(this.hasScrollListeners == false)
            {
                return;
            }

            MouseUpdater.Instance.MouseDown -= GlobalMouseDown;
            MouseUpdater.Instance.MouseFlick -= GlobalMouseFlick;
            this.hasScrollListeners = false;
        }

        private void GlobalMouseFlick(Vector2 e)
        {
            // Decides by the current pointer position, not the flick vector, whether the flick
            // belongs to this dialog.
            if (this.ScreenRect.Contains(MouseUpdater.MousePos))
            {
                this.scrollPaneController.Flicked(null, e);
            }
        }

        private void GlobalMouseDown(Vector2 e)
        {
            // Scrolling starts only when the press lands inside the dialog.
            if (this.ScreenRect.Contains(e) == true)
            {
                this.scrollPaneController.BeginTouchScroll(null);
            }
        }

        public override void Hide(bool instant = false)
        {
            // Unhooking here stops the hidden dialog from reacting to global mouse events; Show
            // hooks them again.
            this.RemoveScrollListeners();
            base.Hide(instant);
        }

        private void OnCloseButtonClicked()
        {
            this.Hide();
        }

        public void Init(UserData userData)
        {
            this.userData = userData;
        }

        /// <summary>
        /// Requires Init first, because a null userData throws at the SetLinkInfoItems call.
        /// </summary>
        public void Show()
        {
            this.parentClip.addChild(this);

            // Layout runs before the rows are added, so the pane's height and position are set
            // first.
            this.Layout();

            this.SetLinkInfoItems(this.userData.LinkedAccounts);

            this.AddScrollListeners();

            this.ShowDialog(null);
        }

        public void Layout()
        {
            int padding = 5;
            // The close button sits 15 pixels in from the background's right edge and 12 pixels
            // down from its top.
            this.closeButton.X = this.background.X + this.background.Width - this.closeButton.Width - 15f;
            this.closeButton.Y = this.background.Y + 12f;

            // The title strip is centred; for example, with a 700 background and a 630 strip it
            // starts at X 35.
            this.titleBackground.X = (this.background.Width - this.titleBackground.Width)/2;
            this.titleBackground.Y = 20;
            // The strip height is the title text height plus 5 pixels above and below.
            this.titleBackground.Height = this.titleText.TextHeight + padding * 2;
            this.titleText.X = this.titleBackground.X + (this.titleBackground.Width - this.titleText.TextWidth)/2;
            this.titleText.Y = this.titleBackground.Y + (this.titleBackground.Height - this.titleText.TextHeight)/2;

            for (int i = 0; i < this.linkInfoItems.Count; i++)
            {
                this.linkInfoItems[i].X = this.titleBackground.X;
                this.linkInfoItems[i].Y = this.titleBackground.Y + this.titleBackground.Height + 10f + this.linkInfoItems[i].Height * i;
            }

            // The pane height is what the background leaves below the title strip, minus 50; for
            // example, a 560 background and a 40 strip give 470.
            float scrollerHeight = this.background.Height - this.titleBackground.Height - 50;
            this.scrollPaneController.SetHeight((int)scrollerHeight, 0);
            this.linkInfoScrollPane.Init((int)scrollerHeight, 1, false);
            this.linkInfoScrollPane.UpdateItemPositions();
            this.linkInfoScrollPane.X = this.titleBackground.X;
            // The pane starts 10 pixels below the title strip, level with the title strip's left
            // edge.
            this.linkInfoScrollPane.Y = this.titleBackground.Y + this.titleBackground.Height + 10f;

            // The mask box matches the pane's width, height and position, so rows outside it are
            // clipped.
            this.panelMask.GetSprite().SetAsBox((int)this.titleBackground.Width,
                                                (int)scrollerHeight,
                                                Color.blue,
                                                Color.red);
            this.panelMask.X = this.linkInfoScrollPane.X;
            this.panelMask.Y = this.linkInfoScrollPane.Y;

        }

    }
}
