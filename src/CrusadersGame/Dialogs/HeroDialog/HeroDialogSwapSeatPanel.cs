/*
 * A popup that lists every hero not currently in a seat, each as a recycled row with a swap
 * button, with up and down arrows when the list is long. Init fills the pane and lays it out, and
 * Show attaches the panel to a parent and resets the scroll. Pressing a row's swap button hides
 * the panel and moves the seat to that row's hero. A transparent full-screen box behind the
 * background closes the panel on any click outside it.
 */
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using Engine.Core;
using Engine.Display;
using Engine.Utilities;
using System;
using System.Collections.Generic;
using UnityEngine;
namespace CrusadersGame.Dialogs.HeroDialog
{
	internal class HeroDialogSwapSeatPanel : Drawable
	{
		/// <summary>
		/// Child order matters: the closing box sits below the background and the list, so only
		/// clicks that miss them reach it. The down arrow is the same art as the up arrow, mirrored
		/// by ScaleY = -1.
		/// </summary>
		public HeroDialogSwapSeatPanel()
		{
			this.scrollPaneController.SetScrollPane(this.swapHeroScrollPane);
			this.scrollPaneController.Init("ScrollButtonUp", "InventoryScrollBG", "InventoryScroller", false, false);
			this.closeWindowOutOfBounds.GetSprite().SetAsBox(GameSettings.ScreenWidth, GameSettings.ScreenHeight, Color.white, Color.white);
			this.closeWindowOutOfBounds.Alpha = 0f;
			this.addChild(this.panelMask);
			base.setChildIndex(this.panelMask, 0);
			this.addChild(this.closeWindowOutOfBounds);
			this.addChild(this.background);
			this.addChild(this.swapHeroScrollPane);
			this.addChild(this.upArrowButton);
			this.addChild(this.downArrowButton);
			this.downArrowButton.ScaleY = -1f;
			this.background.NineRect = new Rect(0.45f, 0.45f, 0.5f, 0.5f);
			this.background.Width = 400f;
			this.background.Height = 100f;
			this.closeWindowOutOfBounds.Events.MouseDown += new DrawableEventDispatcher.EventHandler(this.Hide);
			this.panelMask.GetSprite().SetAsMask(1);
			this.upArrowButton.OnClick = new ButtonCallback(this.UpClicked);
			this.downArrowButton.OnClick = new ButtonCallback(this.DownClicked);
		}

		private void DownClicked()
		{
			this.swapHeroScrollPane.ScrollDownOneItem();
		}

		private void UpClicked()
		{
			this.swapHeroScrollPane.ScrollUpOneItem();
		}

		/// <summary>
		/// The closing box is offset by the panel's negative screen position, so it starts at the
		/// screen's top-left corner wherever the panel sits. The panel must already be added to the
		/// parent for that offset, hence the order.
		/// </summary>
		public void Show(Drawable parentClip, int x, int y)
		{
			this.parentClip = parentClip;
			parentClip.addChild(this);
			this.x = (float)x;
			this.y = (float)y;
			this.closeWindowOutOfBounds.X = -(float)this.ScreenX;
			this.closeWindowOutOfBounds.Y = -(float)this.ScreenY;
			this.swapHeroScrollPane.ScrollToPercent(0f);
		}

		/// <summary>
		/// Takes an optional Drawable so it can be used directly as the closing box's MouseDown
		/// handler. Show must have run first, because Show sets parentClip.
		/// </summary>
		public void Hide(Drawable c = null)
		{
			this.parentClip.removeChild(this);
		}

		public void Init(Hero seatedHero, List<Hero> heroes, CrusadersGameController gameController)
		{
			this.seatedHero = seatedHero;
			this.gameController = gameController;
			this.swapHeroScrollPane.ClearPane();
			// Only heroes with InSeat false are listed. Each row is 100 pixels tall and as wide as
			// the background.
			for (int i = 0; i < heroes.Count; i++)
			{
				if (!heroes[i].InSeat)
				{
					this.swapHeroScrollPane.AddItem(new RecycledScrollItem<Hero, HeroDialogSwapSeatPanelBox>(heroes[i], (int)this.background.Width, 100, new RecycledScrollItem<Hero, HeroDialogSwapSeatPanelBox>.DrawableSource(this.GetHeroSwapSeatBox), new RecycledScrollItem<Hero, HeroDialogSwapSeatPanelBox>.ReturnDrawable(this.ReturnHeroSwapSeatBox)));
				}
			}
			this.Layout();
		}

		public HeroDialogSwapSeatPanelBox GetHeroSwapSeatBox(Hero hero)
		{
			HeroDialogSwapSeatPanelBox nextObject = this.heroSwapBoxPool.GetNextObject();
			nextObject.SetController(this.gameController);
			nextObject.Masked = true;
			// A box fresh from the pool has no hero. Returned boxes keep theirs, because Hide
			// leaves it set, so the scroll handlers and swap callback are wired once per box.
			if (nextObject.Hero == null)
			{
				nextObject.AddScrollPaneEvents(new DrawableEventDispatcher.FlickEventHandler(this.scrollPaneController.Flicked), new DrawableEventDispatcher.EventHandler(this.scrollPaneController.BeginTouchScroll));
				nextObject.OnSwapButtonPressed = new Action<HeroDialogSwapSeatPanelBox>(this.SwapButtonPressed);
			}
			nextObject.Init(hero);
			nextObject.Layout(this.panelMask.Width, 100f);
			return nextObject;
		}

		/// <summary>
		/// The seated hero gives up the seat and the chosen hero takes it. If the outgoing hero was
		/// in the formation rather than benched, its slot is emptied and display values are
		/// refreshed. The seat-changed event carries the outgoing hero's seat ID.
		/// </summary>
		private void SwapButtonPressed(HeroDialogSwapSeatPanelBox swapSeat)
		{
			this.Hide(null);
			this.seatedHero.InSeat = false;
			swapSeat.Hero.InSeat = true;
			if (!this.seatedHero.Benched)
			{
				FormationSlot formationSlot = this.gameController.Formation.Slots[this.seatedHero.SlotID];
				formationSlot.Init(null);
				this.gameController.ActiveCampaignData.DisplayValuesUpdated(true, false);
			}
			this.gameController.ActiveCampaignData.EventDispatcher.FireSeatChanged(this.seatedHero.Def.SeatID);
		}

		public void ReturnHeroSwapSeatBox(HeroDialogSwapSeatPanelBox returnItem)
		{
			returnItem.Hide();
			this.heroSwapBoxPool.ReturnObject(returnItem);
		}

		/// <summary>
		/// Background height is 165 plus 100 for each row beyond the first, up to three rows. Four
		/// or more rows fix it at 365 and show the arrows. For example, two rows give 265, and the
		/// 40-pixel vertical margins then leave an inner height of 185 for the mask and the pane.
		/// </summary>
		public void Layout()
		{
			this.background.Height = 165f;
			if (this.swapHeroScrollPane.Items.Count < 4)
			{
				this.background.Height += (float)(100 * (this.swapHeroScrollPane.Items.Count - 1));
				base.removeChild(this.upArrowButton);
				base.removeChild(this.downArrowButton);
			}
			else
			{
				this.background.Height += 200f;
				base.addChild(this.upArrowButton);
				base.addChild(this.downArrowButton);
			}
			int verticalMargin = 40;
			int horizontalMargin = 20;
			float innerWidth = (this.background.Width - (float)(horizontalMargin * 2)) * 1f;
			float innerHeight = (this.background.Height - (float)(verticalMargin * 2)) * 1f;
			// Rebuilt here because Layout can run before Show; it uses the same screen-origin
			// offset as Show.
			this.closeWindowOutOfBounds.GetSprite().SetAsBox(GameSettings.ScreenWidth, GameSettings.ScreenHeight, Color.white, Color.white);
			this.closeWindowOutOfBounds.X = -(float)this.ScreenX;
			this.closeWindowOutOfBounds.Y = -(float)this.ScreenY;
			this.panelMask.GetSprite().SetAsBox((int)innerWidth, (int)innerHeight, Color.red, Color.red);
			this.scrollPaneController.SetHeight((int)innerHeight, 0);
			this.swapHeroScrollPane.Init((int)innerHeight + 6, 1, false);
			this.swapHeroScrollPane.UpdateItemPositions();
			this.swapHeroScrollPane.X = (this.background.Width - innerWidth) / 2f;
			this.swapHeroScrollPane.Y = (this.background.Height - innerHeight) / 2f;
			this.panelMask.X = this.swapHeroScrollPane.X;
			this.panelMask.Y = this.swapHeroScrollPane.Y;
			// Both arrows are centred horizontally, with the up arrow on the top edge and the
			// mirrored down arrow on the bottom edge.
			this.upArrowButton.X = this.background.Width / 2f - 10f;
			this.upArrowButton.Y = 0f;
			this.downArrowButton.X = this.upArrowButton.X;
			this.downArrowButton.Y = this.background.Height;
		}

		private Drawable background = new Drawable("UIPhone_GeneralBackground");

		private CrusadersGameController gameController;

		private DrawableButton upArrowButton = new DrawableButton("YellowArrowButtonLarge", string.Empty);

		private DrawableButton downArrowButton = new DrawableButton("YellowArrowButtonLarge", string.Empty);

		private Drawable panelMask = new Drawable();

		private Drawable closeWindowOutOfBounds = new Drawable();

		private ScrollPaneVHRecycling<Hero, HeroDialogSwapSeatPanelBox> swapHeroScrollPane = new ScrollPaneVHRecycling<Hero, HeroDialogSwapSeatPanelBox>();

		private Drawable parentClip;

		private ScrollBar scrollPaneController = new ScrollBar();

		private int levelUpAmount = 1;

		private Hero seatedHero;

		private ObjectPool<HeroDialogSwapSeatPanelBox> heroSwapBoxPool = new ObjectPool<HeroDialogSwapSeatPanelBox>();
	}
}
