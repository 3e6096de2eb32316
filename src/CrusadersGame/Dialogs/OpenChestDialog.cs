/*
 * Runs the full-screen chest-opening dialog: owned chests sit in a horizontally scrolling row of
 * stacks, and a chest is opened by clicking it or dragging it onto the central drop spot. Opening
 * needs two signals, the loot data from DataAcquired and the explosion start from
 * ChestAnimationStarted, and cards are fanned out only after both arrive. The player then flips
 * and dismisses the cards one at a time, and the `state` field gates which clicks are accepted.
 * Loot is awarded only in FinishedViewingCards, after the last card is dismissed, and that call
 * returns the dialog to IDLE with refreshed stacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Engine.Utilities;
using Engine.Display;
using Engine.Dialogs;
using Engine.Core;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.Loot;
using CrusadersGame.Dialogs.OpenChest;
using CrusadersGame.User;
using CrusadersGame.Defs;
using UnityEngine;

namespace CrusadersGame.Dialogs {

    
    
	/// <summary>
	/// Full-screen dialog that also receives drag callbacks (Dragging, Dropped, ChestClicked) from
	/// the chests in its stacks.
	/// </summary>
	public class OpenChestDialog : Dialog, OpenChest.IDragChestReceiver
	{
         /// <summary>
         /// Click-gating phases: IDLE allows sliding and opening chests, CARDS_SHOWN allows
         /// flipping, CARD_REVEALED waits for the flipped card's dismissal, and
         /// SHOW_CRAFTING_MATERIALS covers the extra material cards shown for a disenchant card.
         /// </summary>
         public enum State{
            IDLE,
            CARDS_SHOWN,
            CARD_REVEALED,
            WAITING,
            SHOW_CRAFTING_MATERIALS
         }
            
         public State state = State.IDLE;
        
         //Set
         protected Vector2 chestOriginVector = new Vector2();
         /// <summary>
         /// Centre of the platform chest spot, recomputed in Layout; it is the move target for
         /// opened chests, the start point of every card, and the reference for drag distances.
         /// </summary>
         protected Vector2 chestDropSpot = new Vector2();
        
         //Set references to use in layout
         protected Drawable darkenLayer = new Drawable();         
	     /// <summary>
	     /// Has the same alpha and click behaviour as darkenLayer.
	     /// </summary>
	     protected Drawable cardDarkenLayer = new Drawable();  

        protected Drawable chestDropGlowLeft = new Drawable("ChestOpen_HighlightReal");
        protected Drawable chestDropGlowRight = new Drawable("ChestOpen_HighlightReal");
        protected Drawable stackBackground = new Drawable("ChestOpen_ChestContainerSide");
        protected Drawable chestTowerChestSpot = new Drawable("ChestOpen_PlatformChest");
        protected Drawable chestTowerLeft = new Drawable("ChestOpen_Platform");
        protected Drawable chestTowerRight = new Drawable("ChestOpen_Platform");
        protected Drawable chestTowerStatueLeft = new Drawable("ChestOpen_Totem");
        protected Drawable chestTowerStatueRight = new Drawable("ChestOpen_Totem");
        protected Drawable chestTowerSlideLeft = new Drawable("ChestOpen_PlatformSide");
        protected Drawable chestTowerSlideRight = new Drawable("ChestOpen_PlatformSide");
        protected DrawableButton closeButton = new DrawableButton("UI_GenericGreenButton", string.Empty);
        private DrawableButton leftArrowButton = new DrawableButton("YellowArrowButtonLarge", string.Empty);
        private DrawableButton rightArrowButton = new DrawableButton("YellowArrowButtonLarge", string.Empty);
        /// <summary>
        /// Recycling horizontal pane of chest stacks, keyed by slot index; slot clips are created
        /// and returned through GetChestStackItem and ReturnChestStackItem.
        /// </summary>
        protected Engine.Utilities.ScrollPaneVHRecycling<int,ChestStack> chestStackScrollPane = new Engine.Utilities.ScrollPaneVHRecycling<int, ChestStack>(900, 1, true);
        protected ScrollBar scrollPaneController = new ScrollBar();

        
        //Object Pools
        protected OpenChest.DragChest giftChest = new OpenChest.DragChest();
        /// <summary>
        /// Cards, chest items and stacks are reused through pools; each item's ReturnToPool closure
        /// knows its own pool.
        /// </summary>
        protected ObjectPool<ChestCard> cardPool = new ObjectPool<ChestCard>();
        protected ObjectPool<ChestChest> chestPool = new ObjectPool<ChestChest>();
        protected ObjectPool<ChestStack> chestStackPool = new ObjectPool<ChestStack>();


        /// <summary>
        /// Every card or chest item currently out, in creation order; the last entry is the topmost
        /// and is the one AutoPerformCurrentAction acts on.
        /// </summary>
        protected List<ChestItem> activeChestItems = new List<ChestItem>();

        //Constants
        const int CardDistance = 700;
        const float CardDegreeDifference = 50;
        /// <summary>
        /// Also subtracted from the screen width before it is split into five stack slots.
        /// </summary>
        float stackPadding = 20; // used to pad the itemScrollPane on the left and right sides, gives room for arrow buttons
        protected CountWaiter slideWait = new CountWaiter(CountWaiter.CountWaiterMode.Simple);
        
        /// <summary>
        /// Fan-out targets, one for each entry of activeChestItems at the same index.
        /// </summary>
        protected List<Vector3> cardPositions = new List<Vector3>();

        private bool cardsShown = false;
        /// <summary>
        /// Counts down in CardShown; when it reaches zero, flipping is enabled.
        /// </summary>
        private int waitingForCards = 0;
        private bool waitingOnData = false;
        /// <summary>
        /// Together with waitingOnData, blocks ShowCards until both the chest animation and the
        /// loot data have arrived.
        /// </summary>
        private bool waitingOnAnimation = false;
        private int currentStackStartIndex = 0;
        /// <summary>
        /// Drop-spot glow strength from 0 to 1, set by GlowChestSpot; 0 hides the glow entirely.
        /// </summary>
        private float baseGlowAlpha = 0f;
        /// <summary>
        /// Fraction of the glow alpha taken from baseGlowAlpha; the remaining 0.2 comes from the
        /// pulsing term in Update.
        /// </summary>
        private const float baseGlowShare = .8f;
        private float totalTime = 0;
        CrusadersGame.Defs.ChestTypeDef droppedType;
		List<UserLootHandler.ChestLootDetails> lootSource;
        /// <summary>
        /// Loot held back until every card has been dismissed, then awarded in
        /// FinishedViewingCards.
        /// </summary>
        List<UserLootHandler.ChestLootDetails> lootToAwardAfterViewing = new List<UserLootHandler.ChestLootDetails>();
        /// <summary>
        /// Counts outstanding crafting-material cards; Go is called only after all Wait calls are
        /// made, so completion can't fire before every material card is registered.
        /// </summary>
        CountWaiter materialCardsWaiter = new CountWaiter(CountWaiter.CountWaiterMode.WaitForGo);
        /// <summary>
        /// The disenchant card whose material cards are on screen; it is dismissed once they all
        /// are.
        /// </summary>
        ChestItem lastItemWithCraftingMaterials;
		
		/// <summary>
		/// Sizes the dialog to the full screen and builds the display tree once. Children added
		/// earlier draw underneath, so the tower art goes first and the buttons go last.
		/// </summary>
		public OpenChestDialog(Drawable parentClip) : base(parentClip)
		{
			this.DialogWidth = GameSettings.ScreenWidth;
			this.DialogHeight = GameSettings.ScreenHeight;

            darkenLayer.Alpha = .7f;
			// Clicking the dimmed background performs the current state's default action, so the
			// player can advance without aiming at a card or chest.
			darkenLayer.Events.MouseDown+=new DrawableEventDispatcher.EventHandler(AutoPerformCurrentAction);
			
            cardDarkenLayer.Alpha = .7f;
			cardDarkenLayer.Events.MouseDown+=new DrawableEventDispatcher.EventHandler(AutoPerformCurrentAction);

            //All Tower pieces don't get mouse events, don't want them go handle the rollovers
            RemoveMouseEventsFromTower();

            stackBackground.NineRect = new Rect(.25f, .45f, .75f, .55f);

            //Add Background Components
			addChild(darkenLayer);
			
            // Each right-hand tower piece reuses the left art and is mirrored with ScaleX = -1.
            addChild(chestTowerSlideLeft);
            addChild(chestTowerSlideRight);
            //flip it on the x
            chestTowerSlideRight.ScaleX = -1;
           
            addChild(chestTowerLeft);
            addChild(chestTowerRight);
            chestTowerRight.ScaleX = -1;
           
           
            addChild(chestTowerStatueLeft);
            addChild(chestTowerStatueRight);
            chestTowerStatueRight.ScaleX = -1;

            addChild(chestTowerChestSpot);
            addChild(stackBackground);
            addChild(chestDropGlowLeft);
            chestDropGlowRight.ScaleX = -1;
            addChild(chestDropGlowRight);

            //Add UI Components
            if (UISettings.MobileStyleOpenChest == true)
            {
                // Swapped before any configuration below, so the size, text and click handler
                // apply to the mobile button.
                closeButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
            }

            closeButton.SetWidth(75);
            closeButton.SetHeight(75);
            closeButton.MatchTextSize = false;
            closeButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_dialog_done_button"), "Grobold16", "left", 1f);
            closeButton.OnClick = CloseClicked;
            
            
            //Setup Chest Pickup Events
            giftChest.OnDataAcquired = DataAcquired;
            giftChest.OnExplosionStarted = ChestAnimationStarted;
            giftChest.OnAnimationCompleted = ChestAnimationComplete;

            addChild(chestStackScrollPane);
            addChild(leftArrowButton);
            addChild(rightArrowButton);
            addChild(closeButton);


            leftArrowButton.OnClick = ClickedLeft;
            rightArrowButton.OnClick = ClickedRight;

            leftArrowButton.rotation = 90;
            rightArrowButton.rotation = -90;

            // Drags and flicks on the band behind the stacks scroll the pane, just as drags on the
            // stacks themselves do.
            stackBackground.Events.MouseFlick += scrollPaneController.Flicked;
            stackBackground.Events.MouseDown += scrollPaneController.BeginTouchScroll;
 
            scrollPaneController.SetScrollPane(chestStackScrollPane);
            scrollPaneController.Init("ScrollButtonUp", "InventoryScrollBG", "InventoryScroller", false, false);


		}

        /// <summary>
        /// Makes the decorative tower pieces ignore the mouse so they don't intercept rollovers or
        /// drags meant for chests underneath.
        /// </summary>
        private void RemoveMouseEventsFromTower()
        {
            chestTowerChestSpot.MouseEnabled = false;
            chestDropGlowLeft.MouseEnabled = false;
            chestDropGlowRight.MouseEnabled = false;
            chestTowerLeft.MouseEnabled = false;
            chestTowerRight.MouseEnabled = false;
            chestTowerSlideLeft.MouseEnabled = false;
            chestTowerSlideRight.MouseEnabled = false;
            chestTowerStatueLeft.MouseEnabled = false;
            chestTowerStatueRight.MouseEnabled = false;
        }

        /// <summary>
        /// Positions everything from the given size and sets chestDropSpot and chestOriginVector,
        /// so it must run before any chest moves or drag distances are measured. Example: at height
        /// 720 the stack band spans y 497 to 720.
        /// </summary>
        public void Layout(int width, int height)
        {
            darkenLayer.GetSprite().SetAsBox(width, height, Color.black, Color.black);
            
            cardDarkenLayer.GetSprite().SetAsBox(width, height, Color.black, Color.black);
            
            stackBackground.Width = width;
            const float STACK_BACKGROUND_HEIGHT = 223;
            stackBackground.Height = STACK_BACKGROUND_HEIGHT;
            stackBackground.X = 0;
            stackBackground.Y = height - stackBackground.Height;
            const float UI_BORDER_SIZE = 2.5f;

            

            //Background Art Layout
            {
                //chest tower layout
                chestTowerLeft.X = width / 2 - chestTowerLeft.Width;
                chestTowerLeft.Y = height - (stackBackground.Height + chestTowerLeft.Height);

                chestTowerRight.X = width / 2 + chestTowerLeft.Width;
                chestTowerRight.Y = chestTowerLeft.Y;
                const float tempChestSpotWidth = 164;
                const float tempChestSpotHeight = 80;
                // The spot is centred horizontally, so chestDropSpot.x comes out as width / 2.
                chestTowerChestSpot.X = (width - tempChestSpotWidth) / 2;
                chestTowerChestSpot.Y = chestTowerLeft.Y + tempChestSpotHeight;
                chestDropSpot.x = chestTowerChestSpot.X + tempChestSpotWidth / 2;
                chestDropSpot.y = chestTowerChestSpot.Y + chestTowerChestSpot.Height / 2;

                chestOriginVector.x = chestDropSpot.x;
                // Start point above the top edge, from which the initial gift chest moves down.
                chestOriginVector.y = -75;

                const float ChestTowerStatueOffsetWidth = 16;
                const float TempStatueHeightPaddingModifier = 54;
                chestTowerStatueLeft.X = chestTowerLeft.X + ChestTowerStatueOffsetWidth;
                chestTowerStatueLeft.Y = chestTowerLeft.Y - (chestTowerStatueLeft.Height - TempStatueHeightPaddingModifier);

                chestTowerStatueRight.X = chestTowerRight.X - ChestTowerStatueOffsetWidth;
                chestTowerStatueRight.Y = chestTowerStatueLeft.Y;


                const float TempChestTowerSlideWidthPaddingModifier = 75f;
                const float TempChestTowerSlideHeightPaddingModifier = 85f;

                chestTowerSlideLeft.X = chestTowerLeft.X - (chestTowerSlideLeft.Width - TempChestTowerSlideWidthPaddingModifier);
                chestTowerSlideLeft.Y = chestTowerLeft.Y + TempChestTowerSlideHeightPaddingModifier;

                chestTowerSlideRight.X = chestTowerRight.X + (chestTowerSlideLeft.Width - TempChestTowerSlideWidthPaddingModifier);
                chestTowerSlideRight.Y = chestTowerSlideLeft.Y;
                const float TempDropShadowPaddingToChestTower = 33;
                const float TempDropShadowPaddingFromChestTop = 75;
                const float TempDropShadowWidth = 162;
                chestDropGlowLeft.X = chestTowerLeft.X + TempDropShadowPaddingToChestTower;
                chestDropGlowLeft.Y = chestTowerStatueLeft.Y + TempDropShadowPaddingFromChestTop;
                chestDropGlowRight.X = chestDropGlowLeft.X + chestDropGlowLeft.Width + TempDropShadowWidth;
                chestDropGlowRight.Y = chestDropGlowLeft.Y;

                // Bottom-right corner with a 5-pixel margin.
                closeButton.X = width - closeButton.Width - UI_BORDER_SIZE * 2;
                closeButton.Y = height - closeButton.Height - UI_BORDER_SIZE * 2;

            }

            //Scroll Button
            {
                chestStackScrollPane.X = stackPadding;
                // The pane is lifted 9 pixels above the band.
                chestStackScrollPane.Y = stackBackground.Y - 9;


                int arrowButtonPadding = 10;
                leftArrowButton.X = arrowButtonPadding;
                leftArrowButton.Y = stackBackground.Y+(stackBackground.Height +leftArrowButton.Height) / 2;
                
                rightArrowButton.X = width - arrowButtonPadding;
                rightArrowButton.Y = stackBackground.Y+(stackBackground.Height -rightArrowButton.Height) / 2;
            }


        }

        /// <summary>
        /// Opens the dialog. With a loot list, pickup stays disabled and FinishSlide opens that
        /// loot as a gift chest; with null, the player may pick chests at once. Stacks are rebuilt
        /// before EnableChestPickup because that call only reaches clips that already exist in the
        /// pane.
        /// </summary>
        public void Show(List<UserLootHandler.ChestLootDetails> initalLootSource = null)
        {
			this.Active = true;
			this.lootSource = initalLootSource;
            currentStackStartIndex = 0;
            UpdateChestStacks();
            EnableChestPickup(initalLootSource == null);
            // Paired with the Remove in Hide; without it, the glow pulse in Update stops.
            EnterFrameManager.Instance.Add(this, Update);
			Layout(GameSettings.ScreenWidth, GameSettings.ScreenHeight);
            ShowDialog(null);
        }

        /// <summary>
        /// Takes a card from the pool, wires its flip callback and registers it as active; callers
        /// set its position and its dismiss callback.
        /// </summary>
        private ChestCard GetCard()
        {
            ChestCard card = cardPool.GetNextObject();
            // The closure captures this card, so ReleaseItem and ClearItems can return it without
            // knowing its pool.
            card.ReturnToPool = delegate {
                cardPool.ReturnObject(card);
            };

            card.OnFlip = CardFlipped;
            activeChestItems.Add(card);
            return card;
        }

        private ChestChest GetChestChest()
        {
            ChestChest chest = chestPool.GetNextObject();
            chest.ReturnToPool = delegate {
                chestPool.ReturnObject(chest);
            };

            activeChestItems.Add(chest);
            return chest;

        }

        /// <summary>
        /// Starts an item invisible at the drop spot, so its Appear animation moves it out from the
        /// opened chest.
        /// </summary>
        private void InitializeChestItem(ChestItem item, Action<ChestItem> dismissCallback)
        {
            item.X = chestDropSpot.x; 
            item.Y = chestDropSpot.y; 
            item.Alpha = 0;
			item.OnDismiss = dismissCallback;
        }

        /// <summary>
        /// Takes a dismissed item off the display and hands it back to its pool.
        /// </summary>
        private void ReleaseItem(ChestItem item)
        {
            if (item.Parent != null)
            {
                item.Parent.removeChild(item);
            }

            if (item.ReturnToPool != null)
                item.ReturnToPool();
        }

        /// <summary>
        /// Detaches and returns every active item, then empties the list. Used before new loot is
        /// laid out, after viewing finishes, and on Hide.
        /// </summary>
        public void ClearItems()
        {
            foreach (ChestItem item in activeChestItems)
            {
                removeChild(item);

                if (item.ReturnToPool != null)
                    item.ReturnToPool();

            }

            activeChestItems.Clear();
        }


        /// <summary>
        /// Rebuilds the scroll pane with at least five slots, so the row is filled even when the
        /// player owns fewer chest types. Example: 1280-wide screen gives (1280 - 20) / 5 = 252 per
        /// slot.
        /// </summary>
        public void UpdateChestStacks()
        {
			ClearChestStacks();

			var chestCounts = UserData.Instance.ChestHandler.ChestCounts;
			int stackCount = Math.Max(5, chestCounts.Count);
			for(int i = 0; i<stackCount;i++){
                 int width = (int)(GameSettings.ScreenWidth - stackPadding)/5;
				chestStackScrollPane.AddItem(new RecycledScrollItem<int, ChestStack>(i,width,250, GetChestStackItem, ReturnChestStackItem));
			}	
            chestStackScrollPane.UpdateVisible();
        }

        protected virtual void ReturnChestStackItem(ChestStack returnItem)
        {
            chestStackPool.ReturnObject(returnItem);
        }
        
        /// <summary>
        /// Fills a recycled slot. With three or fewer chest types the real stacks are shifted right
        /// to centre them among the five slots. Example: one type uses padding 2, so slot 2 shows
        /// chest 0; three types use padding 1, so slots 1 to 3 show them. Slots with no chest are
        /// Reset.
        /// </summary>
        protected virtual ChestStack GetChestStackItem(int index)
        {
			ChestStack stack = chestStackPool.GetNextObject();
            
            // Pooled stacks keep their handlers, so this check stops them being added twice.
            if (!stack.HasScrollPaneEvents)
            {

                stack.AddScrollPaneEvents(scrollPaneController.Flicked, scrollPaneController.BeginTouchScroll);
            }

            int numChests = UserData.Instance.ChestHandler.ChestCounts.Count;
            int leftPadding = 0;

            if (numChests <= 3)
            {
                leftPadding = 1;  
            }
            if (numChests == 1)
            {
                leftPadding = 2;
            }

            if (index - leftPadding >= 0 && numChests > (index - leftPadding))
            {
                var chestCount = UserData.Instance.ChestHandler.GetChestCountByIndex(index - leftPadding);
                var chestDef = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chestCount.ChestTypeID);
                stack.Init(chestDef, chestCount.Count, this);
                stack.EnableChestPickup(true);
                // The multi-open button is added only when this talent feature is active.
                if (UserData.Instance.TalentHandler.IsFeatureActive("multi_open_chests"))
                {
                    stack.EnableMultiButton();
                }
            }
            else
            {
                stack.Reset();
            }
			
            return stack;

        }
		


        /// <summary>
        /// Scrolling is ignored unless the dialog is IDLE, so the row can't move while a chest
        /// opens or cards are out.
        /// </summary>
        protected void ClickedRight()
        {
			if (state == State.IDLE)
			{
				SlideChests(1);
			}
        }
        protected void ClickedLeft()
        {
			if (state == State.IDLE)
			{
				SlideChests(-1);
	        }
        }

        /// <summary>
        /// Pickup is turned off while sliding and turned back on by SlideDone.
        /// </summary>
        protected void SlideChests(int dir)
        {
            EnableChestPickup(false);
			
            if (dir > 0)
            {
                scrollPaneController.ScrollRight();
            }
            else
            {
                scrollPaneController.ScrollLeft();

            }
            SlideDone();
        }


        protected void SlideDone()
        {
            EnableChestPickup(!waitingOnAnimation && !waitingOnData && !cardsShown);
        }
		/// <summary>
		/// Default action for clicks on the darkened background. In IDLE it opens the first stack
		/// that accepts AutoOpenChest. In CARDS_SHOWN it clicks the top card, and in
		/// SHOW_CRAFTING_MATERIALS it flips the top material card. Other states do nothing. The
		/// card branches read the last active item, because those states are only entered while
		/// items exist.
		/// </summary>
		public void AutoPerformCurrentAction(Drawable drawable)
		{
			if (state == State.IDLE)
			{
				foreach (RecycledScrollItem<int, ChestStack> item in chestStackScrollPane.Items)
				{
					if (item.Clip != null)
					{
                        if (item.Clip.AutoOpenChest())
							return;
					}
				}				
			}
			else if (state == State.CARDS_SHOWN)
			{
                var item = activeChestItems[activeChestItems.Count - 1];
                if (item is ChestCard)
                    ((ChestCard)item).Click();
			}
            else if (state == State.SHOW_CRAFTING_MATERIALS)
            {
                var item = activeChestItems[activeChestItems.Count - 1];
                if (item is ChestCard)
                    ((ChestCard)item).FlipCardClicked(item);
            }	
		}

        /// <summary>
        /// Only slots with a live clip are updated; slots recycled later get pickup from
        /// GetChestStackItem instead.
        /// </summary>
        public void EnableChestPickup(bool enable)
        {
            foreach (RecycledScrollItem<int, ChestStack> item in chestStackScrollPane.Items)
            {
                if (item.Clip != null)
                {
                    item.Clip.EnableChestPickup(enable);
                }
            }
        }

        public void ClearChestStacks()
        {
            chestStackScrollPane.ClearPane();
        }




        public void GlowChestSpot(float percent)
        {
            baseGlowAlpha = percent;
            
        }
        

        protected void UpdateCardPositions()
        {

            cardPositions.Clear();
            cardPositions.AddRange(GetFanOutPositions(activeChestItems.Count));
        }
        
        /// <summary>
        /// Spreads numItems positions along an arc of radius CardDistance, with 50 degrees shared
        /// between them, centred at angle PI below a pivot 640 pixels below screen centre; z is the
        /// card's tilt in degrees. Example: 5 items step 10 degrees from 200 down to 160; the first
        /// lands at x = W/2 - 239, y = H/2 - 18, z = 20 after wrapping from 380; the middle one
        /// lands at W/2, H/2 - 60, z = 0. Zero items yields nothing.
        /// </summary>
        public static IEnumerable<Vector3> GetFanOutPositions(int numItems)
        {
            float angleStep = CardDegreeDifference * Utils.PI / 180f;
            angleStep /= numItems;
        
            float startAngle = Utils.PI;
        
            float leftSteps = (numItems-1)/2f;
            startAngle += angleStep*leftSteps;
    
			for (int i = 0; i<numItems; i++)
			{
				Vector3 position = new Vector3();
                
				float angle = 0;
                
				angle = startAngle - angleStep * i;
                
				position.x = GameSettings.ScreenWidth/2 + (float)(CardDistance * Math.Sin(angle));
				position.y = GameSettings.ScreenHeight/2 + 640 + (float)(CardDistance * Math.Cos(angle));
                position.z = 180f + angle * 180f / Utils.PI;
                if(position.z > 180f)
                {
                    position.z -= 360f;
                }
				yield return position;
			}
        }

        /// <summary>
        /// Fans out every active item with a 0.1 s stagger per index. CardShown counts the arrivals
        /// before flipping is enabled; with no items, viewing ends at once.
        /// </summary>
        public void ShowCards()
        {
            cardsShown = true;
            EnableChestPickup(false);

            UpdateCardPositions();
            for (int i = 0; i < activeChestItems.Count; i++)
            {
                float delayStep = .1f;
                ChestItem item = activeChestItems[i];
                Vector3 position = cardPositions[i];
                // Item and position are copied into locals declared inside the loop, so each
                // timer's delegate gets its own pair.
                SimpleTimer showCardTimer = new SimpleTimer(i * delayStep, delegate {
                    AppearCard(item, position);
                }, false);
            }

            waitingForCards = activeChestItems.Count;

            //No cards, so move on
            if (activeChestItems.Count == 0)
            {
                FinishedViewingCards();
            } 
        }

        private void AppearCard(ChestItem item, Vector3 position)
        {
            addChild(item);
            item.Appear(position, CardShown);
        }
        private void MoveToTop(Drawable d){
            setChildIndex(d, NumChildren-1);            
        }

        /// <summary>
        /// Each appear animation reports here; the last one unlocks flipping on all items and moves
        /// to CARDS_SHOWN.
        /// </summary>
        public void CardShown(ChestItem item)
        {
            waitingForCards--;
            if (waitingForCards <= 0)
            {
                //All cards in stack shown... enable flips here
                for (int i = 0; i < activeChestItems.Count; i++)
                {
                    activeChestItems[i].CanShow = true;
                    activeChestItems[i].EnableFlip();
                }

                state = State.CARDS_SHOWN;
            }
        }

        /// <summary>
        /// Called by animation and data acquired, when finished with both, can show cards
        /// </summary>
        public void EnableChestItems(string source)
        {
            if (source == "data") 
                waitingOnData = false;
            
            if (source == "chest")
                waitingOnAnimation = false;

            if (!waitingOnData && !waitingOnAnimation)
                ShowCards();
        }

		/// <summary>
		/// Allows one reveal at a time: flipping is disabled everywhere until ChestItemDismissed
		/// enables it again.
		/// </summary>
		public void CardFlipped(ChestCard card)
		{
			for (int i = 0; i < activeChestItems.Count; i++)
			{
				activeChestItems[i].DisableFlip();
            }
			
			state = State.CARD_REVEALED;
		}

        /// <summary>
        /// Removes the item and recomputes stack offsets so the new last item gets 0; then it
        /// either ends viewing or reopens flipping. Example: three items left gives offsets 2, 1
        /// and 0.
        /// </summary>
        public void ChestItemDismissed(ChestItem item)
        {
            activeChestItems.Remove(item);

            //foreach card
            for (int i = 0; i < activeChestItems.Count; i++)
            {
                activeChestItems[i].EnableFlip();
                activeChestItems[i].SetTopCardOffset(activeChestItems.Count - (i + 1));
            }


            ReleaseItem(item);

            //If done showing cards, remove them
            if (activeChestItems.Count <= 0)
            {
              FinishedViewingCards();
            }
            else
            {
              
                state = State.CARDS_SHOWN;
            }

        }

        /// <summary>
        /// Awards the held loot only after everything has been viewed, then refreshes the stacks
        /// because chest counts may have changed, and reopens pickup and the close button.
        /// </summary>
        public void FinishedViewingCards()
        {   
            UserData.Instance.LootHandler.AddChestLoots(lootToAwardAfterViewing);
            // lootToAwardAfterViewing points to the list passed into DataAcquired, so this empties
            // that same list object.
            lootToAwardAfterViewing.Clear();
            cardsShown = false;

            ClearItems();
            UpdateChestStacks();
            EnableChestPickup(true);
            state = State.IDLE;
            closeButton.Enabled = true;
        }

        /// <summary>
        /// Runs after the slide-in when Show received loot. Both wait flags are set before the
        /// move, so cards wait for the data and the explosion.
        /// </summary>
        public void OpenInitalLoot()
        {
			addChild(giftChest);
            //Open the initial gift chest
			giftChest.Init(null, lootSource, "PresentClip");

            waitingOnAnimation = true;
            waitingOnData = true;
            closeButton.Enabled = false;

            giftChest.MoveTo(chestDropSpot, chestOriginVector, 1.2f, baseGlowShare, delegate {
                giftChest.StartOpenChest();
            },true );

        }


        /// <summary>
        /// Pulses the drop-spot glow once per second. variation swings between 0.5 and 1.5, so at
        /// baseGlowAlpha 1 the alpha runs from 0.9 to 1.1, and at 0.5 it runs from 0.5 to 0.7.
        /// </summary>
        public override void Update(float timeElapsed)
        {
            base.Update(timeElapsed);
            totalTime += timeElapsed;

            const float frequency = 1f;
            float variation = 1f + .5f * (float)Math.Sin(2 * Math.PI * frequency * totalTime);
		
            chestDropGlowLeft.Alpha = baseGlowAlpha>0 ? baseGlowShare*baseGlowAlpha+(1f-baseGlowShare)*variation : 0f;
            chestDropGlowRight.Alpha = chestDropGlowLeft.Alpha;
        }

        /// <summary>
        /// A click on a chest sends it to the drop spot by itself: it is reparented here at its
        /// screen coordinates so it keeps its place while it moves, then opens on arrival. Pickup
        /// and closing stay locked until viewing finishes.
        /// </summary>
        public void ChestClicked(OpenChest.DragChest chest)
        {
			chest.StopShakingAnimation();
            //get its screen position(draggable, so it should be)!
            int x = chest.ScreenX;
			int y = chest.ScreenY;
			Vector2 origin = new Vector2(x, y);

			addChild(chest);

			chest.X = origin.x;
			chest.Y = origin.y;
			
            waitingOnAnimation = true;
            waitingOnData = true;
 
			chest.MoveTo(chestDropSpot,origin, 1, baseGlowShare, delegate
			{
				chest.StartOpenChest();
			},false);
            EnableChestPickup(false);
            closeButton.Enabled = false;
        }

        /// <summary>
        /// Glow rises linearly as the chest nears the spot within 300 pixels; a distance of 150
        /// gives 0.5. Beyond that the glow keeps its last value.
        /// </summary>
        public void Dragging(OpenChest.DragChest chest, Vector2 curPos)
        {
            float dist = (chestDropSpot - curPos).magnitude;
            
            if (dist < 300)
            {
                GlowChestSpot(1 - dist / 300);
            }
        }

        /// <summary>
        /// Within 60 pixels of the spot the chest is snapped there and opened in place; otherwise
        /// the glow is cleared and the chest goes back to its stack.
        /// </summary>
        public void Dropped(OpenChest.DragChest chest, Vector2 curPos)
        {
            float dist = (chestDropSpot - curPos).magnitude;
            if (dist < 60)
            {
                addChild(chest);
                chest.X = chestDropSpot.x;
                chest.Y = chestDropSpot.y;

                waitingOnAnimation = true;
                waitingOnData = true;
                closeButton.Enabled = false;
                chest.StartOpenChest();
            }
            else
            {
                GlowChestSpot(0f);
                chest.ReplaceTopChest();
            }
        }
		
		/// <summary>
		/// Turns the server loot into items. Chest entries become one chest item per ChestCount.
		/// Crafting materials from removed loot stay as a single card, other crafting materials
		/// expand to one card per material, and everything else is one card. Stack offsets count
		/// down so the last created item gets 0. Example: 2 chests and 1 card give offsets 2, 1, 0.
		/// </summary>
		public void DataAcquired(List<UserLootHandler.ChestLootDetails> loot)
		{
			List<ChestCardDef> carddefs = new List<ChestCardDef>();
			List<UserLootHandler.ChestLootDetails> chestDefs = new List<UserLootHandler.ChestLootDetails>();

			foreach (var item in loot) 
			{
				if(item.IsChest)
				{
					chestDefs.Add(item);
				}
				else if(item.CraftingMaterials != null)
				{
					if(item.IsFromRemovedLoot)
					{
						carddefs.Add(item);	
					}
					else
					{
						carddefs.AddRange(item.GetCraftingMaterialCards(null, false));
					}
				}
				else
				{
					carddefs.Add(item);
				}
			}

			// Stored whole, chests included, for FinishedViewingCards.
			lootToAwardAfterViewing = loot;

			int totalChildren = chestDefs.Sum(details => details.ChestCount) + carddefs.Count;
			int childIndex = 0;
			ClearItems();
			foreach (UserLootHandler.ChestLootDetails details in chestDefs)
			{
				for (int i = 0; i < details.ChestCount; i++) {
                    ChestChest chest = GetChestChest();
					InitializeChestItem(chest,ChestItemDismissed);
					chest.SetTopCardOffset(totalChildren - (childIndex + 1));
					chest.Init(details.ChestTypeDefID);
					childIndex++;
				}
			}

			foreach (ChestCardDef def in carddefs)
			{
				ChestCard card = GetCard();
				if (def.CardLootAction == "disenchant")
				{
					// Disenchant cards route their dismissal through ShowCraftingMaterialCards so
					// their materials can be shown first.
					InitializeChestItem(card, ShowCraftingMaterialCards);
				}
				else
				{
					InitializeChestItem(card, ChestItemDismissed);
				}
				card.SetTopCardOffset(totalChildren-(childIndex+1));
				card.Init(def, false);
				childIndex++;
			}

			EnableChestItems("data");
		}
		
        /// <summary>
        /// Dismiss handler for disenchant cards. If the card carries removed-loot crafting
        /// materials, they fan out from the lower middle of the screen, and the original card is
        /// dismissed only after the last material card closes. Otherwise it is dismissed normally.
        /// </summary>
        private void ShowCraftingMaterialCards(ChestItem item)
        {
            bool remove = true;
            if (item is ChestCard)
            {
                ChestCard card = (ChestCard)item;
                ChestCardDef def = card.GetLootDef();
                if (def is UserLootHandler.ChestLootDetails)
                {
                    UserLootHandler.ChestLootDetails details = (UserLootHandler.ChestLootDetails)def;
                    if (details.CraftingMaterials != null
                        && details.IsFromRemovedLoot)
                    {
                        List<ChestCardDef> craftingMaterials = details.GetCraftingMaterialCards(null, false);
                        if (craftingMaterials.Count > 0)
                        {
                            state = State.SHOW_CRAFTING_MATERIALS;
                            lastItemWithCraftingMaterials = item;
                            materialCardsWaiter.Init(MaterialCardsDone);
                            List<Vector3> positions = new List<Vector3>(GetFanOutPositions(craftingMaterials.Count));
                            for (int i = 0; i < craftingMaterials.Count; i++)
                            {
                                materialCardsWaiter.Wait();
                                // GetCard also adds each material card to activeChestItems, which
                                // puts them on top for AutoPerformCurrentAction.
                                ChestItem subitem = GetCard();
                                ChestCard subcard = (ChestCard)subitem;
                                subcard.X = GameSettings.ScreenWidth * 0.5f;
                                subcard.Y = GameSettings.ScreenHeight * 0.75f;
                                subcard.Alpha = 0;
                                subcard.OnDismiss = MaterialCardDone;
                                subcard.SetTopCardOffset(craftingMaterials.Count - (i + 1));
                                subcard.Init(craftingMaterials[i], true);
                                addChild(subcard);
                                subcard.Appear(positions[i], MaterialCardShown);
                            }
                            remove = false;
                            materialCardsWaiter.Go();
                        }
                    }
                }
            }
            if (remove)
            {
                ChestItemDismissed(item);
            }
        }

        /// <summary>
        /// Material cards skip CardShown, so they leave waitingForCards and the state untouched.
        /// </summary>
        private void MaterialCardShown(ChestItem item)
        {
            ChestCard card = (ChestCard)item;
            card.FakeFlipDone();
            card.AllowBringToFront();
        }

        /// <summary>
        /// Removes the card from the active list before releasing it, then lets the waiter count it
        /// off.
        /// </summary>
        private void MaterialCardDone(ChestItem item)
        {
            activeChestItems.Remove(item);
            ReleaseItem(item);
            materialCardsWaiter.WaitDone();
        }

        private void MaterialCardsDone()
        {
            ChestItemDismissed(lastItemWithCraftingMaterials);
        }
		
		/// <summary>
		/// The explosion start clears the drop glow and supplies the "chest" half of the gate in
		/// EnableChestItems.
		/// </summary>
		public void ChestAnimationStarted()
		{
			GlowChestSpot(0);
			EnableChestItems("chest");
		}

        public void ChestAnimationComplete()
        { 
        }
        
        public void CardFlipped(Drawable d)
		{
        }
        
        public void CloseClicked()
        {
            Hide();
        }
        /// <summary>
        /// Stops the per-frame update first, then returns all items and stacks to their pools.
        /// </summary>
        public override void Hide(bool instant = false)
        {
            EnterFrameManager.Instance.Remove(this);

            base.Hide(instant);
			
            ClearItems();
            ClearChestStacks();

        }

		public override void ResolutionChanged(int width, int height)
		{
			base.ResolutionChanged(width, height);
            Layout(width, height);
		}

		/// <summary>
		/// Opens the initial loot only after the dialog has finished sliding in, so the gift chest
		/// animates on a fully shown screen.
		/// </summary>
		public override void FinishSlide()
		{
			base.FinishSlide();
			if (this.lootSource != null)
				OpenInitalLoot();
		}
	}
}
