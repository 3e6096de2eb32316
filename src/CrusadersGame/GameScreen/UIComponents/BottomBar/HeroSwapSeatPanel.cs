/*
 * Popup that lists heroes who share the seated hero's seat but are not seated now, and lets the
 * player swap one of them in. Show attaches the panel to a parent at a point. Init fills a
 * recycling scroll pane whose rows are HeroSwapSeatBox instances taken from a pool and returned to
 * it, and Layout sizes the mask and the pane. Picking a row hides the panel, moves the InSeat flag
 * to the chosen hero, empties the old hero's formation slot if that hero was deployed, and fires a
 * seat-changed event. Hide needs Show to have run first, because it removes the panel from the
 * stored parent.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.User;
using Engine.Core;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	// used when pressing the swap button on a currenlty deplayed hero
	class HeroSwapSeatPanel : Drawable
	{
		CrusadersGameController gameController;

		Drawable parentClip;
		Hero seatedHero;

		Drawable seatBG = new Drawable("SwapHero_Background");
		DrawableButton upArrowButton = new DrawableButton("YellowArrowButton", String.Empty);
		DrawableButton downArrowButton = new DrawableButton("YellowArrowButton", String.Empty);

		// a clip that mask out the seated hero part of the window
		Drawable panelMask = new Drawable();

		// use for black-out and close window when clicking outside
		Drawable closeWindowOutOfBounds = new Drawable();

		// swap hero lists
		ScrollPaneVHRecycling<Hero, HeroSwapSeatBox> swapHeroScrollPane = new ScrollPaneVHRecycling<Hero, HeroSwapSeatBox>();
		ScrollBar scrollPaneController = new ScrollBar();

		int levelUpAmount = 1;
		ObjectPool<HeroSwapSeatBox> heroSwapBoxPool = new ObjectPool<HeroSwapSeatBox>(); // reuse previously instanced hero swap seat boxes that have been scrolled off the stage for performance

		public HeroSwapSeatPanel()
		{
			scrollPaneController.SetScrollPane(swapHeroScrollPane);
			scrollPaneController.Init("ScrollButtonUp", "InventoryScrollBG", "InventoryScroller", false, false);

			// Setup out of window area that will close the window if pressed
			closeWindowOutOfBounds.GetSprite().SetAsBox(GameSettings.ScreenWidth, GameSettings.ScreenHeight, Color.white, Color.white);
			// Fully transparent, so it only catches clicks outside the window, which then hide the
			// panel.
			closeWindowOutOfBounds.Alpha = 0;

			addChild(panelMask);
			setChildIndex(panelMask, 0);
			addChild(closeWindowOutOfBounds);
			addChild(seatBG);
			addChild(swapHeroScrollPane);
			addChild(upArrowButton);
			addChild(downArrowButton);
			// Flipping vertically turns the up arrow graphic into the down arrow.
			downArrowButton.ScaleY = -1;
			seatBG.NineRect = new UnityEngine.Rect(0.45f, 0.45f, 0.5f, 0.5f);

			closeWindowOutOfBounds.Events.MouseDown += Hide;
			panelMask.GetSprite().SetAsMask(1);

			upArrowButton.OnClick += upArrowButtonPressed;
			downArrowButton.OnClick += downArrowButtonPressed;
		}

		public float SeatBGWidth { get { return seatBG.Width; } }
		public float SeatBGHeight { get { return seatBG.Height; } }

		void upArrowButtonPressed()
		{
			swapHeroScrollPane.ScrollUpOneItem();
		}

		void downArrowButtonPressed()
		{
			swapHeroScrollPane.ScrollDownOneItem();
		}

		public void Show(Drawable parentClip, int x, int y, int levelUpAmount)
		{
			this.parentClip = parentClip;
			parentClip.addChild(this);

			// Centres the window horizontally on x and puts its bottom edge at y; for example, a
			// 200 by 165 background with x = 400 and y = 300 places the panel at (300, 135).
			X = x - seatBG.Width / 2f;
			Y = y - seatBG.Height;

			// Offsets the click catcher by the panel's negative position, so it still covers the
			// screen from its origin wherever the panel is placed.
			closeWindowOutOfBounds.X = -X;
			closeWindowOutOfBounds.Y = -Y;

			this.levelUpAmount = Math.Max(1, levelUpAmount);
		}

		public void Hide(Drawable c = null)
		{
			parentClip.removeChild(this);
		}

		public void Init(Hero seatedHero, CrusadersGameController gameController)
		{
			this.seatedHero = seatedHero;
			this.gameController = gameController;

			swapHeroScrollPane.SetScrollPercent(0);
			swapHeroScrollPane.ClearPane();

			List<Hero> heroesBySeatID = User.UserData.Instance.HeroHandler.GetHeroesBySeatID(seatedHero.Def.SeatID);
			for(int i = 0; i < heroesBySeatID.Count; i++)
			{
				// Heroes already seated, including the one being replaced, are skipped; each
				// listed row is as wide as the background and 100 high.
				if(heroesBySeatID[i].InSeat)
					continue;

				swapHeroScrollPane.AddItem(new RecycledScrollItem<Hero, HeroSwapSeatBox>(heroesBySeatID[i], 
					(int)seatBG.Width, 100, GetHeroSwapSeatBox, ReturnHeroSwapSeatBox));
			}

			Layout();
		}

		public HeroSwapSeatBox GetHeroSwapSeatBox(Hero hero)
		{
			HeroSwapSeatBox swapItem = heroSwapBoxPool.GetNextObject();

			swapItem.SetController(gameController);

			swapItem.Masked = true;

			// Pooled boxes keep their hero from earlier use, so a null Hero marks a new box; only
			// new boxes get the scroll and swap handlers, so reused boxes do not stack duplicates.
			if(swapItem.Hero == null)
			{
				swapItem.AddScrollPaneEvents(scrollPaneController.Flicked, scrollPaneController.BeginTouchScroll);
				swapItem.OnSwapButtonPressed = SwapButtonPressed;
			}

			swapItem.Init(hero);
			swapItem.Layout(panelMask.Width);

			return swapItem;
		}

		private void SwapButtonPressed(HeroSwapSeatBox swapSeat)
		{
			Hide();

			// Moves the InSeat flag from the old hero to the new one; both share the seat, since
			// the list was built from this seat ID.
			seatedHero.InSeat = false;
			swapSeat.Hero.InSeat = true;

			// Only a hero who is not benched holds a formation slot, so only then is that slot
			// emptied and the displayed values refreshed.
			if(!seatedHero.Benched)
			{
				FormationSlot slot = gameController.Formation.Slots[seatedHero.SlotID];
				slot.Init(null);
				gameController.ActiveCampaignData.DisplayValuesUpdated(true, false);
			}

			// The hero info dialog appears only when large hero boxes are on, and it is centred on
			// the pressed row's swap button.
			Rect buttonRect = swapSeat.SeatSwapButton.ScreenRect;
			if(UISettings.LargeHeroBox)
			{
				GameDialogs.Instance.ShowHeroInfoPanelDialog(swapSeat.Hero, gameController, buttonRect.xMin + buttonRect.width / 2f, 
					buttonRect.yMin + buttonRect.height / 2f, levelUpAmount);
			}
			
			gameController.ActiveCampaignData.EventDispatcher.FireSeatChanged(seatedHero.Def.SeatID);
		}

		public void ReturnHeroSwapSeatBox(HeroSwapSeatBox returnItem)
		{
			returnItem.Hide();
			heroSwapBoxPool.ReturnObject(returnItem);
		}

		public void Layout()
		{
			// Sizes are fixed: with a 200-wide background, the scroll area is 160 by 94 and both
			// the pane and the mask sit at (20, 35.5).
			seatBG.Height = 165;
			float sPWidth = seatBG.Width * 0.8f;
			float sPHeight = 94f;

			panelMask.GetSprite().SetAsBox((int)sPWidth, (int)sPHeight, Color.red, Color.red);

			scrollPaneController.SetHeight((int)sPHeight);
			swapHeroScrollPane.Init((int)sPHeight + 6, 1, false);
			swapHeroScrollPane.UpdateItemPositions();

			swapHeroScrollPane.X = (seatBG.Width - sPWidth) / 2f;
			swapHeroScrollPane.Y = (seatBG.Height - sPHeight) / 2f;

			panelMask.X = (seatBG.Width - sPWidth) / 2f;
			panelMask.Y = (seatBG.Height - sPHeight) / 2f;

			upArrowButton.X = seatBG.Width / 2f - 10;
			upArrowButton.Y = 12;
			downArrowButton.X = upArrowButton.X;
			// The down arrow sits 10 above the bottom edge, mirroring the up arrow near the top.
			downArrowButton.Y = seatBG.Height - 10;
		}
	}
}
