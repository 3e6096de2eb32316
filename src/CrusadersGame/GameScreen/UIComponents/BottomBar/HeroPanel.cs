/*
 * Shows the campaign's seated heroes as a horizontally scrolling strip of hero boxes. The strip
 * scrolls by arrow buttons, by global mouse drag and flick, or by jumping to a clicked formation
 * hero. SetHeros rebuilds a recycling pane with one light item per seat, and the pane takes pooled
 * boxes from GetHeroBoxItem and gives them back through ReturnHeroBoxItem. Init must run before
 * the list methods because they read activeCampaignData. Campaign events flag heroes in
 * showNewStarSet, rebuild the list and fire StarPanelCallback.
 */
using CrusadersGame.Defs;
using CrusadersGame.User;
using UnityEngine;
using Engine.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using Engine.Display;
using Engine.Utilities;
using Engine.Core;
using CrusadersGame.Dialogs;
using CrusadersGame.GameChanges;
using CrusadersGame.Dialogs.Protip;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	public class HeroPanel : BottomBarPanel
	{
		private DrawableButton leftArrowButton;
		private DrawableButton rightArrowButton;
		private DrawableButton maxLevelButton = new DrawableButton("MaxLevelButton", string.Empty);
		private Drawable panelMask = new Drawable();
		/// <summary>
		/// Items are keyed by seat ID and hold only a size; their box drawables come from
		/// GetHeroBoxItem and go back through ReturnHeroBoxItem.
		/// </summary>
		private ScrollPaneVHRecycling<int, HeroBoxBase> heroScrollPane = new ScrollPaneVHRecycling<int, HeroBoxBase>();
		private ScrollBar scrollPaneController = new ScrollBar();
		/// <summary>
		/// The setter only stores the value; it reaches a box the next time GetHeroBoxItem
		/// initializes one, and reaches the hero info dialog in Init.
		/// </summary>
		private int levelUpAmount = 1;
		private MaxHeroLevelBuyer maxLevelBuyer = new MaxHeroLevelBuyer();
		private ObjectPool<HeroBox, HeroPanel> heroBoxPool = new ObjectPool<HeroBox, HeroPanel>();
		private ObjectPool<HeroBoxLargeSimplified, HeroPanel> heroBoxLargePool = new ObjectPool<HeroBoxLargeSimplified, HeroPanel>();
		/// <summary>
		/// Heroes showing a "new" star: added by NewAvailableHeroes, LootGainedEvent and
		/// HeroEnchantedEvent, and removed one by one when the hero info dialog is set up for that
		/// hero.
		/// </summary>
		private HashSet<HeroDef> showNewStarSet = new HashSet<HeroDef>();
		public Action StarPanelCallback;
		private bool hasScrollListeners;

		private int currentlyUnlockedHeroesCount;
		/// <summary>
		/// Init can run many times; this flag attaches the campaign event handlers only once.
		/// </summary>
		private bool eventsHooked;
		private bool shown;


		public HeroPanel(CrusadersGameController gameController) : base(gameController)
		{
			if (UISettings.CondensedHeroPanel)
			{
				leftArrowButton = new DrawableButton("YellowArrowButtonLarge", string.Empty);
				rightArrowButton = new DrawableButton("YellowArrowButtonLarge", string.Empty);
			}
			else
			{
				leftArrowButton = new DrawableButton("YellowArrowButton", string.Empty);
				rightArrowButton = new DrawableButton("YellowArrowButton", string.Empty);
			}

			// Index 0 puts the mask under the pane and arrows; it masks layer 3, the MaskLayer
			// that GetHeroBoxItem gives every box, so boxes are clipped to it.
			addChild(panelMask);
			setChildIndex(panelMask, 0);
			addChild(heroScrollPane);
			addChild(leftArrowButton);
			addChild(rightArrowButton);
			leftArrowButton.rotation = 90;
			rightArrowButton.rotation = -90;

			scrollPaneController.SetScrollPane(heroScrollPane);
			scrollPaneController.Init("ScrollButtonUp", "InventoryScrollBG", "InventoryScroller", false, false);
			panelMask.GetSprite().SetAsBox(GameSettings.ScreenWidth - 60, 190, Color.blue, Color.red);
			panelMask.GetSprite().SetAsMask(3);
			panelMask.X = 30;

			// Any tutorial option starting with suppress_hero_unlocks rebuilds the list, because
			// SetHeros uses those options to cap which heroes appear.
			gameController.TutorialEvents.OnTutorialOptionAdded += TutorialOptionAdded;
			gameController.TutorialEvents.OnTutorialOptionRemoved += TutorialOptionRemoved;
		}

		public int LevelUpAmount
		{
			get
			{
				return levelUpAmount;
			}
			set
			{
				levelUpAmount = value;
			}
		}

		private void ConfirmBuyMaxLevels()
		{
			var dataSet = CrusadersGameDataSet.Instance;
			GameDialogs.Instance.ShowPrettyMessageBox(dataSet.GetTextDefineByKey("max_hero_levels_warning"),
				dataSet.GetTextDefineByKey("yes_button"), dataSet.GetTextDefineByKey("cancel_button"), 
				BuyMaxLevels);
		}

		private void BuyMaxLevels(bool doit)
		{
			if (doit)
			{
				maxLevelBuyer.Start(activeCampaignData);
			}
		}

		/// <summary>
		/// Enlarges the button's extra hit area to width by height, placed around the sprite the
		/// way the sprite sits around its origin. For example, xMin -20 and width 40 give percentX
		/// -0.5; for width 100 the extra 60 shifts x by -30, so the rect runs from -50 to 50.
		/// </summary>
		private void SetArrowClickRegion(DrawableButton button, int width, int height)
		{
			Rect sourceRect = button.background.getRect();
			Rect arrowRect = new Rect(sourceRect);
			int extraWidth = width - (int)arrowRect.width;
			float percentX = arrowRect.xMin / arrowRect.width;
			// An edge within 5 units of the origin is treated as centred; otherwise a
			// left-anchored sprite would get percentX 0 and its area would grow only to the right.
			if (Math.Abs(arrowRect.xMin) < 5)
			{
				percentX = -0.5f;
			}
			int halfX = (int)(percentX * extraWidth);
			arrowRect.x += halfX;
			arrowRect.width = width;

			int extraHeight = height - (int)arrowRect.height;
			float percentY = arrowRect.yMin/arrowRect.height;
			if (Math.Abs(arrowRect.yMin) < 5)
			{
				percentY = -0.5f;
			}
			int halfY = (int)(percentY * extraHeight);
			arrowRect.y += halfY;
			arrowRect.height = height;
			button.background.AdditionalMouseRect = arrowRect;
		}

		private void TutorialOptionAdded(string option)
		{
			// IndexOf returning 0 means a prefix match, so both the _past_bw and _past_jim options
			// match; before Init there is no campaign data and the change is ignored.
			if (option.IndexOf("suppress_hero_unlocks") == 0 && activeCampaignData != null)
			{
				SetHeros(activeCampaignData.HeroHandler.ShowHeroes);
			}
		}

		private void TutorialOptionRemoved(string option)
		{
			if (option.IndexOf("suppress_hero_unlocks") == 0 && activeCampaignData != null)
			{
				SetHeros(activeCampaignData.HeroHandler.ShowHeroes);
			}
		}

		public void UpdateHeroList()
		{
			SetHeros(activeCampaignData.HeroHandler.ShowHeroes);
		}

		void AddScrollListeners()
		{
			if (hasScrollListeners)
				return;

			leftArrowButton.OnClick += LeftArrowButtonPressed;
			rightArrowButton.OnClick += RightArrowButtonPressed;
			// These mouse events are global, so the handlers themselves filter by open dialogs and
			// by the mask rectangle.
			MouseUpdater.Instance.MouseDown += GlobalMouseDown;
			MouseUpdater.Instance.MouseFlick += GlobalMouseFlick;
			
			hasScrollListeners = true;
		}

		/// <summary>
		/// Snaps forward to the first multiple of the box width that is at least one box past the
		/// current position. With width 315 and position 400, pos goes 0, 315, 630, 945 and stops
		/// at 945. The loop runs at most once per item.
		/// </summary>
		private void RightArrowButtonPressed()
		{
			//get the width of a box
			float width = 315;
			if (heroScrollPane.Items.Count > 0)
			{
				width = heroScrollPane.Items[0].Width;
			}
			//get current scroll position
			float currentPosition = heroScrollPane.CurrentScrollAmount;
			//get the total scroll width
			float totalScrollWidth = heroScrollPane.GetScrollHeight();
			float pos = 0;
			//iterate (roughly) to find an item whose position is at least the current position plus box width
			foreach (var item in heroScrollPane.Items)
			{
				if (pos >= currentPosition + width) break;
				pos += width;
			}
			//convert that position to percent
			float percent = pos / totalScrollWidth;
			//scroll to that percent
			heroScrollPane.ScrollToPercent(percent);
		}

		/// <summary>
		/// Snaps back to the start of the box that ends at or after the current position. Position
		/// 400 stops at 315; exactly 630 also stops at 315, one whole box back.
		/// </summary>
		private void LeftArrowButtonPressed()
		{
			//get the width of a box
			float width = 315;
			if (heroScrollPane.Items.Count > 0)
			{
				width = heroScrollPane.Items[0].Width;
			}
			//get current scroll position
			float currentPosition = heroScrollPane.CurrentScrollAmount;
			//get the total scroll width
			float totalScrollWidth = heroScrollPane.GetScrollHeight();
			float pos = 0;
			//iterate (roughly) to find an item whose position plus box width is at least the current position
			foreach (var item in heroScrollPane.Items)
			{
				if (pos + width >= currentPosition) break;
				pos += width;
			}

			//convert that position to percent
			float percent = pos / totalScrollWidth;
			//scroll to that percent
			heroScrollPane.ScrollToPercent(percent);
		}

		void RemoveScrollListeners()
		{
			if (!hasScrollListeners)
				return;

			leftArrowButton.OnClick -= LeftArrowButtonPressed;
			rightArrowButton.OnClick -= RightArrowButtonPressed;
			MouseUpdater.Instance.MouseDown -= GlobalMouseDown;
			MouseUpdater.Instance.MouseFlick -= GlobalMouseFlick;

			hasScrollListeners = false;
		}

		void GlobalMouseFlick(Vector2 e)
		{
			if (DialogManager.Instance.ActiveDialogCount > 0)
				return;
			if (panelMask.ScreenRect.Contains(MouseUpdater.MousePos))
			{
				scrollPaneController.Flicked(null, e);
			}
		}

		void GlobalMouseDown(Vector2 e)
		{
			if (DialogManager.Instance.ActiveDialogCount > 0)
				return;

			//HACK - allows the user to drag the heroes out - even if the left edge is off the screen
			e.x += leftArrowButton.Width + 15;
			// Shifting the point right by the arrow width plus 15, the pane's left inset, lets
			// presses that far left of the mask start a drag; the same strip at the mask's right
			// end no longer does.
			if (panelMask.ScreenRect.Contains(e))
			{
				scrollPaneController.BeginTouchScroll(null);
			}
		}

		public void SetHeros(IEnumerable<Hero> heroes)
		{
			int itemWidth = 315;
			int itemHeight = 87;

			if (UISettings.LargeHeroBox)
			{
				itemWidth = 280;
				itemHeight = 130;
			}

			// maxHeroLevel is compared with hero.Def.ID, so heroes with a larger ID are skipped.
			// On a first playthrough without the LoneWolf upgrade the cap is 3; the tutorial
			// options, checked afterwards, override it to 1 or 2.
			int? maxHeroLevel = null;
			
			if (this.gameController.UserData.IsFirstPlaythrough)
			{
				var emo =
					gameController.UserData.HeroHandler.GetHeroByID(ProtipManager.EmoHero);
				if (!emo.IsUpgradePurchased(ProtipManager.EmoUpgrade_LoneWolf))
				{
					maxHeroLevel = 3;
				}
			}
			if (gameController.TutorialActive && gameController.TutorialController.Option("suppress_hero_unlocks_past_bw"))
			{
				maxHeroLevel = 1;
			}
			else if (gameController.TutorialActive &&
			         gameController.TutorialController.Option("suppress_hero_unlocks_past_jim"))
			{
				maxHeroLevel = 2;
			}

			int lastSeat = -1;
			heroScrollPane.ClearPane();
			foreach (var hero in heroes)
			{
				if (maxHeroLevel.HasValue && hero.Def.ID > maxHeroLevel.Value)
					continue;
				if (!hero.InSeat)
					continue;

				//
				//handle cases where empty array disturbs the allignment of first column
				//
				if (lastSeat != -1)
				{
					//fill in the necessary number of empty slots
					for (int x = lastSeat + 1; x < hero.Def.SeatID; x++)
						heroScrollPane.AddItem(new RecycledScrollItem<int, HeroBoxBase>(x, itemWidth, itemHeight,
							GetHeroBoxItem, ReturnHeroBoxItem));
				}

				// Recording this seat lets the next hero fill the gap: seats 1 then 4 add filler
				// items for seats 2 and 3. This needs ascending SeatID order, because a lower seat
				// after a higher one adds no fillers, and seats before the first hero get none.
				lastSeat = hero.Def.SeatID;
				heroScrollPane.AddItem(new RecycledScrollItem<int, HeroBoxBase>(hero.Def.SeatID, itemWidth, itemHeight,
					GetHeroBoxItem, ReturnHeroBoxItem));
			}
		}

		/// <summary>
		/// Only an item whose clip holds this hero and that currently has a drawable matches;
		/// otherwise null, which the getters below pass on.
		/// </summary>
		private HeroBoxBase GetHeroBox(int heroId)
		{
			//find the clip we need to update
			foreach (var child in heroScrollPane.Items)
			{
				if (child.Clip != null && child.Clip.Hero != null && child.Clip.Hero.Def.ID == heroId &&
				    child.GetDrawable() != null)
				{
					return child.GetDrawable();
				}
			}
			return null;
		}

		public DrawableButton GetLevelUpButton(int heroId)
		{
			var box = GetHeroBox(heroId);
			return box == null ? null : box.LevelUpButton;
		}

		public HeroPortrait GetHeroPortrait(int heroId)
		{
			var box = GetHeroBox(heroId);
			return box == null ? null : box.HeroPortrait;
		}

		public HeroUpgradeBox GetUpgradeButton(int heroId, int upgradeId)
		{
			if (UISettings.LargeHeroBox)
				return null;

			var box = GetHeroBox(heroId);
			if (box == null)
				return null;
			foreach (var upgradeBox in box.HeroUpgradeBoxes)
			{
				if (upgradeBox.UpgradeDef.ID == upgradeId)
				{
					return upgradeBox;
				}
			}
			return null;
		}

		/// <summary>
		/// Takes a box from the pool matching the layout, masks it on layer 3 like panelMask, and
		/// fills it with the hero in this seat, current gold and levelUpAmount.
		/// </summary>
		public HeroBoxBase GetHeroBoxItem(int seatId)
		{
			HeroBoxBase heroBox;

			if (UISettings.LargeHeroBox)
				heroBox = heroBoxLargePool.GetNextObject(this);
			else
				heroBox = heroBoxPool.GetNextObject(this);

			heroBox.MaskLayer = 3;
			heroBox.Masked = true;

			// The drag callback and change listener are attached only while the box has no Hero,
			// so a box that already has one is not hooked again.
			if (heroBox.Hero == null)
			{
				heroBox.OnBeginDragHero = BeginDragHero;
				heroBox.AttachChangeListener(activeCampaignData);
				
			}

			heroBox.Init(gameController.UserData.HeroHandler.GetHeroInSeat(seatId), activeCampaignData.Gold, levelUpAmount);
			return heroBox;
		}

		/// <summary>
		/// A drag starts only for a hero not on a mission, not injured and purchasable. A blocked
		/// hero also needs rules that allow blocked crusaders, and with no HeroesBlockedByArea rule
		/// it may be dragged.
		/// </summary>
		private void BeginDragHero(Hero hero)
		{
			if (gameController.UserData.MissionHandler.isCrusaderOnMission(hero.Def.ID))
			{
				return;
			}

			if (hero.Injured) //can't drag injured heroes
			{
				return;
			}

			if (!gameController.UserData.HeroHandler.CanPurchaseHero(hero.Def.ID))
			{
				return;
			}

			if (hero.Blocked)
			{
				var rules = gameController.ActiveCampaignData.CurrentRules;
				if (rules.HeroesBlockedByArea != null && 
				    !rules.HeroesBlockedByArea.CanFieldBlockedCrusaders)
				{
					//blocked heroes can't be fielded under these rules
					return;
				}
			}

        	scrollPaneController.StopDragging = true;
			gameController.Formation.StartDragSlot(hero);
		}

		public void ReturnHeroBoxItem(HeroBoxBase returnItem)
		{
			returnItem.Hide();
			if (returnItem is HeroBoxLargeSimplified)
			{
				heroBoxLargePool.ReturnObject(returnItem as HeroBoxLargeSimplified);
			}
			else if (returnItem is HeroBox)
			{
				heroBoxPool.ReturnObject(returnItem as HeroBox);
			}
		}

		public bool ShowNewStarSetEmpty
		{
			get { return showNewStarSet.Count == 0; }
		}

		public bool ShowStarForHero(HeroDef heroDef)
		{
			return showNewStarSet.Contains(heroDef);
		}

		/// <summary>
		/// Event subscriptions go to the dispatchers of the campaign data passed on the first call
		/// only. The hero info dialog is wired so that opening it for a starred hero clears that
		/// star.
		/// </summary>
		public override void Init(ActiveCampaignData activeCampaignData)
		{
			base.Init(activeCampaignData);
			currentlyUnlockedHeroesCount = activeCampaignData.HeroHandler.ShowHeroes.Count();
			SetHeros(activeCampaignData.HeroHandler.ShowHeroes);

			if (!eventsHooked)
			{
				activeCampaignData.EventDispatcher.AvailableHeroesChanged += NewAvailableHeroes;
				activeCampaignData.EventDispatcher.FormationHeroClicked += FormationHeroClicked;
				activeCampaignData.EventDispatcher.HeroEnchanted += HeroEnchantedEvent;
				activeCampaignData.UserData.EventDispatcher.LootGained += LootGainedEvent;
				activeCampaignData.EventDispatcher.TalentActivated += TalentActivatedEvent;
				eventsHooked = true;
			}

			var dialog = (HeroInfoDialogPanel) DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.HeroInfoDialogPanel", DialogManager.UseLayer.Dialogs);
			dialog.Init(null, gameController, levelUpAmount);
			dialog.heroInitCallback = HeroinfoDialogPanelInit;

			AddMaxLevelsButton();
		}

		private void HeroinfoDialogPanelInit(Hero hero)
		{
			if (hero == null)
			{
				return;
			}
			if (showNewStarSet.Contains(hero.Def))
			{
				showNewStarSet.Remove(hero.Def);

				SetHeros(activeCampaignData.HeroHandler.ShowHeroes);

				if (StarPanelCallback != null)
				{
					StarPanelCallback();
				}
			}
		}

		private void LootGainedEvent(UserData e, LootDef data)
		{
			if (data.IsNewItem && 
			    !data.IsTrinket)//it's been added to the user by now
			{
				var hero = activeCampaignData.HeroHandler.GetHeroByID(data.HeroID);
				showNewStarSet.Add(hero.Def);

				SetHeros(activeCampaignData.HeroHandler.ShowHeroes);

				if (StarPanelCallback != null)
				{
					StarPanelCallback();
				}
			}
		}

		private void HeroEnchantedEvent(ActiveCampaignData e, Hero data)
		{
			showNewStarSet.Add(data.Def);

			SetHeros(activeCampaignData.HeroHandler.ShowHeroes);

			if (StarPanelCallback != null)
			{
				StarPanelCallback();
			}
		}

		/// <summary>
		/// SeatID is 1-based, and small boxes stack two per column. Seat 6 gives index 5, then
		/// column 2, so the pane scrolls to 2 × 315 = 630 over the total length.
		/// </summary>
		public void FormationHeroClicked(ActiveCampaignData e, Hero hero)
		{
			if (hero == null)
			{
				return;
			}

			float width = 315;
			if (heroScrollPane.Items.Count > 0)
			{
				width = heroScrollPane.Items[0].Width;
			}
			int heroIndex = hero.Def.SeatID -1;
			if (!UISettings.LargeHeroBox)
				heroIndex /= 2;

			float totalScrollWidth = heroScrollPane.GetScrollHeight();
			float scrollPos = (heroIndex * width) / totalScrollWidth;
			heroScrollPane.ScrollToPercent(scrollPos);
		}

		/// <summary>
		/// Adds half of an x offset: 128, or 41 for small boxes. For small boxes an odd index is in
		/// the lower row and adds the first item's height; seat 4 gives index 3, column 1, x = pane
		/// X + 315 − scroll + 20.5. That branch reads Items[0], so the pane must hold items.
		/// </summary>
		public Vector2 GetHeroUpgradePosition(Hero hero)
		{
			float width = 315;
			float xOffset = 128;
			if (heroScrollPane.Items.Count > 0)
			{
				width = heroScrollPane.Items[0].Width;
			}
			int heroIndex = hero.Def.SeatID - 1;
			VectorD globalPos = new VectorD();
			globalPos.y = heroScrollPane.Y;
			if (!UISettings.LargeHeroBox)
			{
				xOffset = 41;
				if ((heroIndex & 1) == 1)
				{
					globalPos.y = globalPos.y + heroScrollPane.Items[0].Height;
				}
				heroIndex /= 2;
			}
			globalPos.x = heroScrollPane.X + (heroIndex*width) - heroScrollPane.CurrentScrollAmount + (xOffset/2);
			VectorD pos = LocalToGlobal(globalPos);
			return new Vector2((float)pos.x, (float)pos.y);
		}

		void NewAvailableHeroes(ActiveCampaignData activeCampaign, List<Hero> heroes)
		{
			foreach (var hero in heroes)
			{
				showNewStarSet.Add(hero.Def);
			}
			currentlyUnlockedHeroesCount = activeCampaign.HeroHandler.ShowHeroes.Count();
			SetHeros(activeCampaign.HeroHandler.ShowHeroes);

			if (StarPanelCallback != null)
			{
				StarPanelCallback();
			}
		}

		public override void Show(Drawable parentClip)
		{
			shown = true;
			gameController.RunOnTutorialDone(AddScrollListeners);
			base.Show(parentClip);
		}

		public override void Hide()
		{
			shown = false;
			// Cancelling first keeps a deferred AddScrollListeners from attaching handlers after
			// the panel is hidden.
			gameController.CancelOnTutorialDone(AddScrollListeners);
			RemoveScrollListeners();
			base.Hide();
		}


		private void TalentActivatedEvent(ActiveCampaignData acd, TalentDef talent)
		{
			if (talent.Features.Contains("max_all_levels"))
			{
				AddMaxLevelsButton();
			}
		}

		private bool maxLevelButtonAdded;

		/// <summary>
		/// Adds the button at most once, and only with the dedicated-button setting and
		/// max_all_levels active. It then reruns Layout with the cached size, which is 0 by 0 if
		/// Layout has not run yet.
		/// </summary>
		public void AddMaxLevelsButton()
		{
			if (!maxLevelButtonAdded && UISettings.DedicatedMaxLevelButton &&
			    User.UserData.Instance.TalentHandler.IsFeatureActive("max_all_levels"))
			{
				maxLevelButtonAdded = true;
				maxLevelButton.OnClick = ConfirmBuyMaxLevels;
				addChild(maxLevelButton);
				Layout(currentWidth, currentHeight);
			}
		}
		int currentWidth, currentHeight;
		public override void Layout(int width, int height)
		{
			currentWidth = width;
			currentHeight = height;

			const int padding = 10;
			var arrowWidth = (int)leftArrowButton.Width;

			// The arrows are rotated opposite ways, so their Y values differ by one arrow height:
			// panel height 190 and arrow height 40 give 115 and 75.
			leftArrowButton.Y = (leftArrowButton.Height + height) * 0.5f;
			leftArrowButton.X = padding;
			rightArrowButton.X = GameSettings.ScreenWidth - padding;
			rightArrowButton.Y = leftArrowButton.Y - leftArrowButton.Height;

			int heightDivider = 2;
			if (UISettings.LargeHeroBox)
				heightDivider = 1;

			float buttonWidth = leftArrowButton.Width + 15;
			heroScrollPane.X = buttonWidth;
			heroScrollPane.Y = 15;
			// The pane is inset by the arrow width plus 15 on each side: a 1280 screen with
			// 40-wide arrows gives X 55 and width 1170.
			var fullWidth = GameSettings.ScreenWidth - (int)buttonWidth * 2;
			scrollPaneController.SetHeight(fullWidth, 0);
			heroScrollPane.Init(fullWidth, heightDivider, true);
			heroScrollPane.UpdateItemPositions();

			panelMask.GetSprite().SetAsBox(fullWidth, 190, Color.blue, Color.blue );
			panelMask.X = buttonWidth;
			SetArrowClickRegion(leftArrowButton, height, 30);
			SetArrowClickRegion(rightArrowButton, height, 30);

			if (maxLevelButtonAdded)
			{
				maxLevelButton.X = GameSettings.ScreenWidth - padding - maxLevelButton.Width /2;
				maxLevelButton.Y = height - padding - maxLevelButton.Height /2;
			}
		}

		/// <summary>
		/// Removes all elements of the hero panel.
		/// </summary>
		public override void Clear ()
		{
			base.Clear ();

			heroScrollPane.ClearPane ();
			heroScrollPane.SetScrollPercent (0);
		}


	}
}
