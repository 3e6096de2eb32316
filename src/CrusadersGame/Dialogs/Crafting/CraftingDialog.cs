/*
 * Runs a full-screen crafting dialog: owned heroes are listed in a recycling scroll pane on the
 * left, and picking one shows that hero's loot card slots on the right. Clicking a slot pops its
 * card and tweens a masked slide-up layer into view holding either a legendary view or a recipe
 * list, chosen by the slot's rarity. When the tween ends going up, the active panel is moved out
 * of the masked layer onto the dialog itself; going down moves it back first. A counter shared
 * with the panels blocks clicks during animations and server calls, and global mouse hooks are
 * added on Show and removed on Hide.
 */
using Engine.Utilities;
using Engine.Display;
using Engine.Core;
using CrusadersGame.Defs;
using CrusadersGame.User;
using CrusadersGame.GameScreen;
using UnityEngine;
using System;
using System.Linq;
using System.Collections.Generic;
using CrusadersGame.GameScreen.Loot;

namespace CrusadersGame.Dialogs.Crafting
{
	public class CraftingDialog : Engine.Dialogs.Dialog
	{
		public static readonly float TitlePadding = 62;
		public static readonly float CloseButtonPaddingRight = 18;
		public static readonly float CloseButtonPaddingTop = 10;

		public static readonly float LightBGPadding = 14;
		public static readonly float HeroPanePaddingLeft = 10;
		/// <summary>
		/// Neither of these pane paddings has an initializer, so both are zero in every layout sum
		/// below.
		/// </summary>
		public static readonly float HeroPanePaddingTop;
		public static readonly float HeroPanePaddingBottom;
		public static readonly float ScrollBarWidth = 40;

		/// <summary>
		/// Y of the slide-up layer when it is fully raised; the tween interpolates toward it.
		/// </summary>
		public static readonly float SlideTop = 130f;
		public static readonly float SlideExtraPad = 50f;

		public static readonly int CurrencyInventoryHeight = 70;
		public static readonly int CurrencyPadding = 10;

		public static readonly int SlideUpDisplayXPadding = 10;
		public static readonly int SlideUpDisplayTopPadding = 5;

		public static readonly int SlideUpPanelXPadding = 5;

		Action callback;
		Drawable bg = new Drawable("UIPhone_GeneralBackground");
		Drawable lightBG = new Drawable("UIPhone_LightBackgroundBox");
		DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", string.Empty);

		/// <summary>
		/// Mask on layer 8 that clips the hero pane and also serves as the hit area for touch
		/// scrolling and flicks.
		/// </summary>
		Drawable heroPaneMask = new Drawable();
		ScrollPaneVHRecycling<Hero, HeroItem> heroPane = new ScrollPaneVHRecycling<Hero, HeroItem>();
		ScrollBar scrollBar = new ScrollBar();

		Drawable rightSideBG = new Drawable("UIPhone_LightBackgroundBox");

		CardSlotDisplay cardSlots = new CardSlotDisplay();

		Drawable selectCrusader = new Drawable();

		/// <summary>
		/// Second HeroItem for the selected hero, shown on the slide-up layer's tab so the hero
		/// stays visible above the raised panel.
		/// </summary>
		HeroItem slideUpHeroItem;

		Drawable slideUpLayer = new Drawable();
		Drawable slideUpBG = new Drawable("UIPhone_HeroBench_Tab");
		Drawable slideUpHeroBG = new Drawable("UIPhone_HeroBench_Tab");
		Drawable slideUpArrow = new Drawable("UIPhone_SlotSelectTab");
		Drawable slideUpMask = new Drawable("UIPhone_LightBackgroundBox");

		CraftingDisplay craftingDisplay = new CraftingDisplay();
		LegendaryDisplay legendaryDisplay = new LegendaryDisplay();

		/// <summary>
		/// Every slide-up panel kind, so block/allow and reparenting steps can treat them alike.
		/// </summary>
		List<PanelDisplay> panelDisplays = new List<PanelDisplay>();

		Drawable closePanelClickRegion = new Drawable();

		CraftingMaterialInventory inventory = new CraftingMaterialInventory();
		CrusadersGameController controller;

		Hero selectedHero;
		LootDef selectedLoot;

		ObjectPool<HeroItem, CrusadersGameController> heroItems = new ObjectPool<HeroItem, CrusadersGameController>();

		PanelDisplay lastSlideUpDisplay;

		SimpleTween slideTween = new SimpleTween();
		bool slidePanelUp;
		/// <summary>
		/// Tween progress from 0 (hidden below the screen) to 1 (raised); it is kept so a reversed
		/// tween starts from where the last one stopped.
		/// </summary>
		float slidePanelTValue;

		public CraftingDialog (Drawable parentClip) : base (parentClip)
		{
			panelDisplays.Add(craftingDisplay);
			panelDisplays.Add(legendaryDisplay);

			DialogWidth = GameSettings.ScreenWidth;
			DialogHeight = GameSettings.ScreenHeight;

			//Set Up BGs
			bg.NineRect = Drawable.DefaultNineRect;
			addChild(bg);

			lightBG.X = LightBGPadding;
			lightBG.Y = TitlePadding;
			lightBG.NineRect = Drawable.DefaultNineRect;
			addChild(lightBG);

			//Set Up Close Button
			closeButton.OnClick = ClickedClose;
			addChild(closeButton);

			rightSideBG.SetGameObjectName("RightSide BG");
			// The right side starts where the hero column and its scroll bar end.
			rightSideBG.X = LightBGPadding + HeroPanePaddingLeft + HeroItem.ItemWidth + ScrollBarWidth;
			rightSideBG.Y = TitlePadding;
			rightSideBG.NineRect = Drawable.DefaultNineRect;
			rightSideBG.Tint = UnityEngine.Color.black;
			rightSideBG.Alpha = 0.1f;
			addChild(rightSideBG);

			//Hero Pane
			heroPaneMask.X = HeroPanePaddingLeft + LightBGPadding;
			heroPaneMask.Y = HeroPanePaddingTop + TitlePadding;
			// Layer 8 must match heroPane.MaskLayer below or the pane would not be clipped.
			heroPaneMask.SetAsMask(8);
			addChild(heroPaneMask);

			heroPane.X = HeroPanePaddingLeft + LightBGPadding;
			heroPane.Y = HeroPanePaddingTop + TitlePadding;
			heroPane.MaskLayer = 8;
			heroPane.Masked = true;
			addChild(heroPane);

			//Scroll Bar
			scrollBar.SetScrollPane(heroPane);
			scrollBar.X = HeroPanePaddingLeft + LightBGPadding + HeroItem.ItemWidth;
			scrollBar.Y = HeroPanePaddingTop + TitlePadding;
			scrollBar.Init("ScrollBarButton", "Crusaders_CampaignScrollerBG", "Crusaders_ScrollBarSlider", true, true);
			addChild(scrollBar);

			selectCrusader.SetText("Select a Crusader to see their available Loot Slots", "Grobold26", "left", 1f);

			cardSlots.OnCardClicked += LootSelected;

			//SlideUpPanel
			slideUpMask.SetGameObjectName("SlideUp Mask");
			slideUpMask.MouseEnabled = false;
			slideUpMask.NineRect = Drawable.DefaultNineRect;
			slideUpMask.X = SlideUpPanelXPadding;
			// The mask starts SlideExtraPad above the right side so the hero tab that sticks out
			// above the panel is not cut off.
			slideUpMask.Y = rightSideBG.Y - SlideExtraPad;
			slideUpMask.SetAsMask(9);
			addChild(slideUpMask);

			slideUpHeroBG.gotoAndStop(0);
			slideUpHeroBG.NineRect = Drawable.DefaultNineRect;
			slideUpHeroBG.Width = HeroItem.ItemWidth + 45;
			slideUpHeroBG.Height = HeroItem.ItemHeight + 15;
			slideUpHeroBG.X = 12;
			// Places the hero tab so it rises above the panel's top edge, overlapping it by 7
			// units.
			slideUpHeroBG.Y = -slideUpHeroBG.Height+7f;

			slideUpBG.addChild(slideUpHeroBG);

			slideUpBG.gotoAndStop(0);
			slideUpBG.NineRect = Drawable.DefaultNineRect;
			slideUpLayer.addChild(slideUpBG);

			slideUpLayer.addChild(slideUpArrow);

			closePanelClickRegion.MouseEnabled = true;
			closePanelClickRegion.Events.MouseClick += ClickedClosePanel;
			// Clicks on this region close a raised panel; its area is set in Layout.
			slideUpLayer.addChild(closePanelClickRegion);

			slideUpLayer.MaskLayer = 9;
			slideUpLayer.Masked = true;
			addChild(slideUpLayer);

			//Add Currency Inventory
			addChild(inventory);
		}

		void ClickedClose()
		{
			if (InputBlocked)
				return;

			Hide();
		}

		public void Show (CrusadersGameController controller, Action callback)
		{
			this.controller = controller;

			this.callback = callback;

			// Created once, on the first Show, because it needs the controller.
			if (slideUpHeroItem == null)
				slideUpHeroItem = new HeroItem(controller);

			cardSlots.SetController(controller);

			foreach (PanelDisplay panel in panelDisplays)
				panel.SetController(this, controller);
			
			inventory.SetController(controller);
			
			heroPane.ClearPane();

			SetHeroes();
			ClearRightPane();
			UpdateCurrency();

			// Removing before adding keeps a repeated Show from subscribing the handlers twice.
			MouseUpdater.Instance.MouseDown -= GlobalMouseDown;
			MouseUpdater.Instance.MouseFlick -= GlobalMouseFlick;
			MouseUpdater.Instance.MouseDown += GlobalMouseDown;
			MouseUpdater.Instance.MouseFlick += GlobalMouseFlick;

			Layout();

			ShowDialog();
		}

		void GlobalMouseFlick (UnityEngine.Vector2 e)
		{
			// Flicks test the current mouse position, while presses test the position passed with
			// the event.
			if (heroPaneMask.ScreenRect.Contains(MouseUpdater.MousePos))
				scrollBar.Flicked(null, e);
		}

		void GlobalMouseDown (UnityEngine.Vector2 e)
		{
			if (heroPaneMask.ScreenRect.Contains(e))
				scrollBar.BeginTouchScroll(null);
		}

		#region Input Block
		/// <summary>
		/// Counter rather than flag, so nested block/unblock pairs only free input when the last
		/// one is released.
		/// </summary>
		int inputBlockedCount;
		public bool InputBlocked
		{
			get
			{
				return inputBlockedCount > 0;
			}
		}
		public void BlockInput()
		{
			++inputBlockedCount;
		}
		public void UnblockInput()
		{
			// Extra unblocks stop at zero instead of going negative.
			if (inputBlockedCount > 0)
				--inputBlockedCount;
		}
		#endregion

		void ClearRightPane()
		{
			selectedHero = null;

			// Takes the card slots off screen and shows the prompt in their place, undoing the
			// grey-out on visible hero items.
			cardSlots.RemoveFromParent();

			foreach (var item in heroPane.Items)
			{
				if (item.HasClip)
					item.Clip.UnGreyOut();
			}

			selectedLoot = null;

			addChild(selectCrusader);

			ClearSlidePanel();
		}

		void ClearSlidePanel()
		{
			// Snaps the layer straight to the lowered position with no tween.
			UpdateSlidePanel(0);
			slideTween.Stop();
			slidePanelUp = false;

			//Convenient to call this here
			cardSlots.AllowMaskedCards();
			SetupSlidePanelDown();
		}

		void SetHeroes()
		{
			var heroes = controller.ActiveCampaignData.HeroHandler.Heroes;

			// Only owned heroes, sorted by definition name; each row gets its view lazily through
			// the pool callbacks.
			foreach (Hero hero in heroes.OrderBy(hero => hero.Def.Name))
			{

				if (hero.Owned)
				{
					heroPane.AddItem(new RecycledScrollItem<Hero, HeroItem>(hero, HeroItem.ItemWidth, HeroItem.ItemHeight,
						GetHeroItem, ReturnHeroItem));
				}
			}
		}

		public void UpdateHeroItem (int heroId)
		{
			foreach (var item in heroPane.Items)
			{
				if (item.Data.Def.ID == heroId && item.HasClip)
				{
					item.Clip.Init(item.Data);
				}
			}
		}

		HeroItem GetHeroItem(Hero hero)
		{
			HeroItem item = heroItems.GetNextObject(controller);
			item.OnClick = ClickedHero;

			item.Init(hero);

			// Recycled items may be created while scrolling after a hero is chosen, so each new
			// one repeats the grey-out state here.
			if (selectedHero != null && hero != selectedHero)
				item.GreyOut();
			else
				item.UnGreyOut();
			
			return item;
		}

		void ClickedHero (HeroItem hero)
		{
			if (InputBlocked)
				return;

			ShowHeroSlots(hero);
		}

		void ShowHeroSlots (HeroItem hero)
		{
			ClearSlidePanel();

			selectedHero = hero.Hero;

			removeChild(selectCrusader);
			
			foreach (var item in heroPane.Items)
			{
				if (item.HasClip)
				{
					// Only items with a live clip can be greyed; off-screen ones get the right
					// state from GetHeroItem when shown.
					if (item.Clip == hero)
						item.Clip.UnGreyOut();
					else
						item.Clip.GreyOut();
				}
				
			}

			cardSlots.UnpopCards();

			RefreshCardSlots();
		}

		public void RefreshCardSlots()
		{
			cardSlots.Init(selectedHero);

			cardSlots.RemoveFromParent();

			// Inserting at the mask's index places the card slots under the slide-up mask and
			// layer, so the raised panel draws over them.
			addChildAt(cardSlots, getChildIndex(slideUpMask));
		}

		void LootSelected (CardSlot slot)
		{
			if (InputBlocked)
				return;
			
			if (selectedHero != null)
			{
				slideUpHeroItem.Init(selectedHero);

				// Drops the previous panel before the next one is chosen and added.
				if (lastSlideUpDisplay != null)
					lastSlideUpDisplay.RemoveFromParent();

				lastSlideUpDisplay = null;

				cardSlots.PopCard(slot);

				selectedLoot = slot.LootDef;

				SlidePanelUp();

				// Aims the tab arrow at the horizontal center of the clicked card, moving from
				// card-slot space into slide-up space.
				slideUpArrow.X = (slot.X + slot.GetCardLocation().center.x) + (rightSideBG.X - slideUpBG.X);

				if (selectedLoot != null && selectedLoot.RarityValue >= Rarity.Blue) //Blue = Legendary
				{
					legendaryDisplay.Init(slot.LootDef);
					lastSlideUpDisplay = legendaryDisplay;
				}
				else
				{
					// Recipes depend on the hero, the slot and the current card's rarity; an empty
					// slot passes a null rarity.
					craftingDisplay.Init(slot, controller.UserData.CraftingHandler.GetAvailableRecipes(selectedHero.Def, slot.SlotId, slot.LootDef == null ? null : (Rarity?)slot.LootDef.RarityValue));
					lastSlideUpDisplay = craftingDisplay;
				}

				if (lastSlideUpDisplay != null)
				{
					// Height left under the raised layer: DialogHeight minus SlideTop, a 20
					// margin, the currency bar and top padding, e.g. 640 - 130 - 20 - 70 - 5 =
					// 415.
					lastSlideUpDisplay.Layout(slideUpWidth - SlideUpDisplayXPadding * 2, DialogHeight - (int)SlideTop - 20 - CurrencyInventoryHeight - SlideUpDisplayTopPadding);
					lastSlideUpDisplay.X = SlideUpDisplayXPadding;
					lastSlideUpDisplay.Y = SlideUpDisplayTopPadding;

					slideUpLayer.addChild(lastSlideUpDisplay);

					lastSlideUpDisplay.BlockMaskedCards();
				}
			}
		}

		void ReturnHeroItem(HeroItem returned)
		{
			// Frees the view from its data before putting it back in the pool.
			returned.Remove();
			heroItems.ReturnObject(returned);
		}

		public override void Hide (bool instant = false)
		{
			MouseUpdater.Instance.MouseDown -= GlobalMouseDown;
			MouseUpdater.Instance.MouseFlick -= GlobalMouseFlick;

			// The callback runs before the base dialog hides.
			if (callback != null)
				callback();

			base.Hide(instant);
		}

		void ClickedClosePanel (Engine.Display.Drawable d)
		{
			if (InputBlocked)
				return;
			
			if (slidePanelUp)
			{
				SlidePanelDown();
			}
		}

		#region SlidePanel
		void UpdateSlidePanel(float value)
		{
			slidePanelTValue = value;

			// Linear blend between the hidden and raised Y; with DialogHeight 640, value 0 gives
			// 780, 1 gives 130 and 0.5 gives 390 + 65 = 455.
			slideUpLayer.Y = (DialogHeight + SlideLayerDownExtraOffset) * (1f - value) + SlideTop * value;

			UpdateSlideUpHeroItemPos();
		}

		public static readonly int SlideLayerDownExtraOffset = 140;

		/// <summary>
		/// Keeps the tab's hero copy lined up over the selected hero's row in the list, but never
		/// lower than the tab just above the layer.
		/// </summary>
		void UpdateSlideUpHeroItemPos()
		{
			if (selectedHero != null)
			{
				HeroItem item = null;

				foreach (var i in heroPane.Items)
				{
					if (i.HasClip && i.Data == selectedHero)
					{
						item = i.Clip;
						break;
					}
				}

				if (item != null)
				{
					// Forces fresh transforms because the layer has just moved, so the
					// global/local conversions below use current positions.
					item.ForceUnityMatrixUpdate();
					slideUpLayer.ForceUnityMatrixUpdate();

					VectorD itemGlobal = item.LocalToGlobal(new VectorD(0, 0));
					VectorD heroLocal = slideUpLayer.GlobalToLocal(itemGlobal);

					slideUpHeroItem.X = (float)heroLocal.x;

					// If the row has scrolled above the raised panel's top, the copy is pinned to
					// the tab height instead of following it.
					if (itemGlobal.y < SlideTop - HeroItem.ItemHeight)
					{
						slideUpHeroItem.Y = -HeroItem.ItemHeight;
					}
					else
					{
						// Math.Min keeps the copy at or above -ItemHeight, so it never slides down
						// into the panel body.
						slideUpHeroItem.Y = Math.Min((float)heroLocal.y, -HeroItem.ItemHeight);
					}
				}
				else
				{
					// With no visible row for the hero, the copy is aligned with the hero pane's
					// left edge at tab height.
					VectorD heroLocal = slideUpLayer.GlobalToLocal(new VectorD(heroPane.X, 0));
				
					slideUpHeroItem.X = (float)heroLocal.x;
					slideUpHeroItem.Y = -HeroItem.ItemHeight;
				}


			}
		}

		public void SlidePanelUp()
		{
			cardSlots.BlockMaskedCards();

			foreach (PanelDisplay panel in panelDisplays)
				panel.BlockMaskedCards();

			slidePanelUp = true;

			slideTween.Stop();
			slideTween.OnFinish = SlideFinished;
			// Duration scales with the distance left: a full rise takes 0.5, and from 0.4 it takes
			// (1 - 0.4) * 0.5 = 0.3.
			slideTween.Init(UpdateSlidePanel, SimpleTween.QuadEaseOut, slidePanelTValue, 1f, (1-slidePanelTValue)*0.5f);

			// Adds the hero copy when the rise starts; SlideFinished removes it once the layer is
			// fully lowered.
			slideUpLayer.addChild(slideUpHeroItem);
			UpdateSlideUpHeroItemPos();
		}

		public void SlidePanelDown()
		{
			cardSlots.UnpopCards();
			cardSlots.BlockMaskedCards();

			SetupSlidePanelDown();

			slidePanelUp = false;

			slideTween.Stop();
			slideTween.OnFinish = SlideFinished;
			// Lowering takes value * 0.5, so from 0.4 it takes 0.2.
			slideTween.Init(UpdateSlidePanel, SimpleTween.QuadEaseOut, slidePanelTValue, 0, slidePanelTValue*0.5f);
		}

		void SetupSlidePanelDown()
		{
			foreach (PanelDisplay panel in panelDisplays)
			{
				// Any panel currently shown is moved back into the masked slide layer at its local
				// padding before the layer moves.
				if (panel.HasParent)
				{
					panel.X = SlideUpDisplayXPadding;
					panel.Y = SlideUpDisplayTopPadding;
					slideUpLayer.addChild(panel);
				}

				panel.BlockMaskedCards();
			}
		}

		void SlideFinished()
		{
			if (slidePanelUp)
			{
				foreach (PanelDisplay panel in panelDisplays)
				{
					if (panel.HasParent)
					{
						// Once the layer is raised, the panel moves to the dialog at the same
						// screen spot and is unmasked, so its cards can show sheens.
						panel.X = slideUpLayer.X + SlideUpDisplayXPadding;
						panel.Y = SlideTop + SlideUpDisplayTopPadding;
						addChild(panel);
						panel.Masked = false;
						panel.AllowMaskedCards();
					}
				}
			}
			else
			{
				// Fully lowered: the hero copy goes away and the right-side cards may sheen again.
				slideUpHeroItem.RemoveFromParent();

				cardSlots.AllowMaskedCards();
			}
		}
		#endregion

		int rightSideWidth, rightSideHeight;
		int slideUpWidth;
		int slideUpHeight;

		void Layout()
		{
			bg.Width = DialogWidth;
			bg.Height = DialogHeight;

			lightBG.Width = DialogWidth - LightBGPadding * 2;
			lightBG.Height = DialogHeight - LightBGPadding - TitlePadding - CurrencyInventoryHeight - CurrencyPadding;

			// Height shared by the hero pane, its mask and the scroll bar, e.g. DialogHeight 640
			// gives 640 - 62 - 14 - 0 - 0 - 70 - 10 - 1 = 483.
			int h = (int)(DialogHeight - TitlePadding - LightBGPadding - HeroPanePaddingTop - HeroPanePaddingBottom - CurrencyInventoryHeight - CurrencyPadding - 1);

			scrollBar.SetHeight(h);

			heroPane.Init(h);

			heroPaneMask.GetSprite().SetAsBox(HeroItem.ItemWidth, h, UnityEngine.Color.black, UnityEngine.Color.black);
			
			var rect = closeButton.getBounds(false);

			// Aligns the button's bounds, not its origin, to the top-right padding, since the
			// sprite origin may not be its corner.
			closeButton.X = DialogWidth - CloseButtonPaddingRight - rect.xMax;
			closeButton.Y = CloseButtonPaddingTop - rect.yMin;

			rightSideWidth = (int)(DialogWidth - LightBGPadding - rightSideBG.X);
			rightSideHeight = (int)(DialogHeight - LightBGPadding - rightSideBG.Y - CurrencyInventoryHeight - CurrencyPadding);

			rightSideBG.Width = rightSideWidth;
			rightSideBG.Height = rightSideHeight;

			cardSlots.X = rightSideBG.X;
			cardSlots.Y = rightSideBG.Y;
			cardSlots.Layout(rightSideWidth, rightSideHeight);

			selectCrusader.X = rightSideBG.X + (rightSideWidth - selectCrusader.TextWidth) / 2f;
			selectCrusader.Y = rightSideBG.Y + (rightSideHeight - selectCrusader.TextHeight) / 2f;

			slideUpWidth = DialogWidth - SlideUpPanelXPadding * 2;
			slideUpHeight = rightSideHeight;

			slideUpMask.Width = slideUpWidth;
			// The mask adds the tab's extra pad and the currency bar area, less 4, so a raised
			// panel can reach down over the inventory.
			slideUpMask.Height = slideUpHeight + SlideExtraPad + CurrencyInventoryHeight + CurrencyPadding - 4;

			slideUpLayer.Width = slideUpWidth;
			slideUpLayer.Height = slideUpHeight;

			slideUpLayer.X = slideUpMask.X;

			// Reapplies the stored progress so a relayout keeps the layer's raised or lowered
			// position.
			UpdateSlidePanel(slidePanelTValue);

			slideUpBG.Width = slideUpWidth;
			slideUpBG.Height = slideUpHeight + 30;

			// Covers the SlideTop-tall strip just above the layer, so when raised, clicking above
			// the panel lowers it.
			closePanelClickRegion.AdditionalMouseRect = new UnityEngine.Rect(0, -SlideTop, slideUpWidth, SlideTop);

			inventory.Layout((int)(DialogWidth - LightBGPadding * 2), CurrencyInventoryHeight);
			inventory.X = LightBGPadding;
			// The currency bar sits at the bottom inside the padding, raised by 2.
			inventory.Y = DialogHeight - LightBGPadding - CurrencyInventoryHeight - 2;
		}

		public void UpdateCurrency()
		{
			inventory.UpdateCurrency();
		}
	}//End of CraftingDialog class
}//End of namespace
