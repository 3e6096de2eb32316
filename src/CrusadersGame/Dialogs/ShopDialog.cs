/*
 * Runs a shop dialog for buying premium chests. It shows a column of tabs (tab 0 for standard
 * chests, then one per qualifying special event), a centred row of item radio buttons, an area
 * where chest animations drop, ruby or token and chest counters, and a redeem-code field. Show
 * builds the tabs, resets the dialog, selects the first tab and requests shop data; ShopLoaded
 * keeps only the items for the current premium chest type, puts a currency-priced item first and
 * rebuilds the buttons. Picking an item drops one animation per chest, and ClickedBuy sends the
 * purchase through the payments controller, rubies or event tokens. The shared waiting flag blocks
 * tab switches, item picks and further buys until the purchase callbacks and chest flashes finish.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using UnityEngine;

using Engine.Display;
using Engine.Dialogs;
using Engine.Utilities;
using Engine.Core;

using CrusadersGame;
using CrusadersGame.User;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.Dialogs.Shop;
using CrusadersGame.Defs;
using CrusadersGame.SpecialEvent;

namespace CrusadersGame.Dialogs
{
	/// <summary>
	/// Dialog built from the fields below, which hold both the display children and the shop state
	/// shared by all the methods.
	/// </summary>
	public class ShopDialog : Dialog
	{
		/// <summary>
		/// Ruby price of the standard-tab item built in ShopLoaded, and the minimum RedRubies
		/// balance MakeRubyPurchase checks before buying; also passed to lootBonus.Layout as both
		/// of its arguments.
		/// </summary>
		protected const int COST = 100;

		protected Drawable titleGarnish = new Drawable("SmallStoreDialog_RubiesTitle");
		protected Drawable title = new Drawable();
		protected Drawable bg = new Drawable("UI_GeneralBox");
		protected Drawable eventBG = new Drawable();
		protected Drawable bgLayer = new Drawable();
		protected Drawable chestLayer = new Drawable();
		protected DrawableOutlinedBox garnish = new DrawableOutlinedBox();

		protected DrawableButton buyButton = new DrawableButton("UI_GenericBlueButton");
		protected DrawableButton closeButton = new DrawableButton("UI_CloseButton");
		protected DrawableButton redeemButton = new DrawableButton("UI_GenericGreenButton");
		protected Drawable redeemBox = new Drawable("UI_RoundedBrownAlphaBox");
		protected Drawable redeemTitle = new Drawable();
		protected Drawable redeemMessage = new Drawable();

		protected Drawable chestBox = new Drawable("UI_RoundedBrownAlphaBox");
		protected Drawable chestBoxText = new Drawable();
		/// <summary>
		/// Shows the graphic of currentPremiumChestDef; SetPremiumChestTypeID updates it whenever
		/// the tab or tier changes.
		/// </summary>
		protected UniformScaledGraphic premiumChestIcon = new UniformScaledGraphic(24, 24, 1f);

		protected Drawable currencyBox = new Drawable("UI_ShopDialog_CurrencyBox");
		protected Drawable chestCountBox = new Drawable("UI_ShopDialog_CurrencyBox");

		protected Drawable rubyIcon = new Drawable("UI_ShopBuyButton_CurrencyRubyIcon");
		protected Drawable rubyCount = new Drawable();
		protected Drawable chestCount = new Drawable();
		protected Drawable rubyCountShadow = new Drawable();
		protected Drawable chestCountShadow = new Drawable();

		//needed for redeem box
		protected Drawable redeemTextBG = new Drawable("UITextFieldBackGround");
		/// <summary>
		/// redeemCode is what the IMGUI text field in OnGUI shows and edits each frame; Reset
		/// clears it.
		/// </summary>
		protected string redeemText = string.Empty;
		public string redeemCode = "Test";

		protected string basicChestDesc = "Each jeweled chest contains five cards, of which two are guaranteed to" +
			"\nbe loot (at least one of which will be rare or better).";

		/// <summary>
		/// Buttons are reused by position across ShopLoaded rebuilds; if a rebuild has fewer items,
		/// the extra buttons are detached but kept in this list.
		/// </summary>
		protected List<ShopItemRadioButton> shopButtons = new List<ShopItemRadioButton>();
		/// <summary>
		/// Pool of sale banners; usedBanners counts how many the current rebuild has taken, and
		/// AddSale replaces the list when a different sale arrives.
		/// </summary>
		protected List<ShopDialogSaleBanner> saleBanners = new List<ShopDialogSaleBanner>();
		protected UniformScaledGraphic currencyIcon = new UniformScaledGraphic(24, 24, 1f);
		/// <summary>
		/// A linked list, so the currency-priced item can be put ahead of the server items with
		/// AddFirst.
		/// </summary>
		protected LinkedList<UserChestHandler.ChestData> shopItems = new LinkedList<UserChestHandler.ChestData>();

		protected ShopBonusLootCard lootBonus = new ShopBonusLootCard();
		protected SaleNoticePanel salePanel = new SaleNoticePanel();
		protected float salePanelHeight = 100f;

		/// <summary>
		/// Static, so every instance shares one table; LoadProperties fills it only once and
		/// GetProperty reads from it.
		/// </summary>
		protected static Dictionary<string, string> properties;

		/// <summary>
		/// Index 0 is always null and stands for the standard chest tab; later entries are events,
		/// and each index matches the same index in tabButtons.
		/// </summary>
		protected List<SpecialEventHandler> tabs = new List<SpecialEventHandler>();

		/// <summary>
		/// True while a purchase is in progress; ShowTab, SelectItem and ClickedBuy return at once
		/// while it is set.
		/// </summary>
		protected bool waiting;

		/// <summary>
		/// Pool of drop animations reused through chestIndex; ClearChests detaches them but does
		/// not remove them from this list.
		/// </summary>
		protected List<DropChestAnimation> chests = new List<DropChestAnimation>();

		protected ChestTypeDef currentPremiumChestDef;

		/// <summary>
		/// 0 means the tab's base chest type; a value above 0 is a key into the event's
		/// TieredChests and is sent with event purchase calls.
		/// </summary>
		protected int currentPremiumChestTier = 0;

		private ShopDialogEventTierSelector tierChestSelector =
			new ShopDialogEventTierSelector(ShopDialogEventTierSelector.ExpandDirection.DOWN);

		//Event Tab vars
		protected List<ShopDialogTab> tabButtons = new List<ShopDialogTab>();
		protected int initialTab = 0;
		protected int currentTab = 0;

		public SpecialEventHandler showTab = null;

		ObjectPool<ShopDialogTab> tabPool = new ObjectPool<ShopDialogTab>();

		/// <summary>
		/// Tab button drawn beside the dialog, with a chest graphic, a caption and an optional
		/// event or promo banner icon.
		/// </summary>
		protected class ShopDialogTab : DrawableButton
		{
			public Drawable EventIcon = new Drawable();
			public Drawable TabText = new Drawable();
			public UniformScaledGraphic TabGraphic = new UniformScaledGraphic(72, 72, 1f);

			public ShopDialogTab()
				:
			base("UI_EventShopTab")
			{

				TabText.MouseEnabled = false;
				TabGraphic.MouseEnabled = false;
				EventIcon.MouseEnabled = false;

				addChild(TabText);
				addChild(TabGraphic);
				addChild(EventIcon);
				HoverFrame = 1;
			}

			/// <summary>
			/// With three or more tabs the background shrinks to 75% width and the icon sits at X
			/// 35 rather than 25. An empty eventText hides the icon; otherwise
			/// SetBannerFromBannerType picks its graphic.
			/// </summary>
			public virtual void Init(string text, int graphicId, ButtonCallback OnClick, int tabCount, string eventText = "")
			{
				//smaller background
				if (tabCount >= 3)
				{
					background.ScaleX = backgroundHighlight.ScaleX = 0.75f;
				}

				//higher text
				TabText.TextAreaWidth = 100;
				TabText.X = 5;
				TabText.Y = 80;

				TabGraphic.X = 5;
				TabGraphic.Y = 5;

				if (tabCount >= 3)
				{
					EventIcon.X = 35;
				}
				else
				{
					EventIcon.X = 25;
				}

				TabText.SetText(text, "Verdana9", "left", 0.8f);

				TabGraphic.SetGraphicByID(graphicId);
				this.OnClick = OnClick;

				if (eventText == string.Empty)
				{
					EventIcon.Visible = false; 
				}
				else
				{
					EventIcon.Visible = true;
					SetBannerFromBannerType(eventText); 
				}
			}

			/// <summary>
			/// The selected tab is disabled so it cannot be clicked again, and unselected tabs fade
			/// to 0.8 alpha. The icon X set here (35 or 42) overrides the one Init set.
			/// </summary>
			public virtual void SetSelected(bool selected)
			{
				Enabled = !selected;
				TabGraphic.Contents.Alpha = !selected ? 0.8f : 1f;
				EventIcon.X = !selected ? 35 : 42;
			}

			/// <summary>
			/// "event" loads the event banner; any other non-empty text, such as the "promo"
			/// DrawTabs passes, loads the promo banner.
			/// </summary>
			public virtual void SetBannerFromBannerType(string eventText = "")
			{
				if (eventText != string.Empty)
				{
					switch (eventText)
					{
						case "event":
							EventIcon.LoadFromGraphicName("UI_ShopTabEventBanner", -1, -1);
							break;
						default:
							EventIcon.LoadFromGraphicName("UI_ShopTabPromoBanner", -1, -1);
							break;
					}
				}
			}
		}

		//Sale VARS
		protected UserSaleHandler.Sale activeSale;
		/// <summary>
		/// AddSale compares the incoming sale with this one to decide whether the pooled banners,
		/// loaded with the old sale's graphic, must be thrown away.
		/// </summary>
		protected UserSaleHandler.Sale lastSale;
		protected string lastCodeText = string.Empty;
		/// <summary>
		/// Starts as null, so the first Update with an active sale finds TimeLeft different and
		/// refreshes the panel.
		/// </summary>
		protected long? lastSaleTime = null;

		//left - right radio buttons position and size
		protected const float radioButtonStartX = 86;
		protected const float radioButtonStartY = 300;
		protected const float radioButtonWidth = 129;
		protected const float radioButtonHeight = 50;

		protected ActiveCampaignData activeCampaign;
		protected CrusadersGameController gameController;

		protected UserChestHandler.ChestShopData shopDetails;
		/// <summary>
		/// Reset to 0 at the start of each ShopLoaded rebuild; it goes up by one for each banner
		/// placed.
		/// </summary>
		protected int usedBanners = 0;

		protected ShopItemRadioButton currentlySelectedItem = null;

		protected bool bonusLootVisible;
		protected LootDef bonusLootDef;

		public Drawable cachedChestClip = null;

		/// <summary>
		/// Next slot in chests for DropChestRow to take or create; ClearChests resets it to 0 so
		/// drops reuse the pool from the start.
		/// </summary>
		public int chestIndex = 0;

		protected bool chestDropLoaded = false;
		protected int lastChestDropGraphicId = 0;
		/// <summary>
		/// DropChests records these so the last drop can be described; lastChestDropBonus also
		/// decides whether ChestDropInternal schedules DropBonus.
		/// </summary>
		protected int lastChestDropCount = 0;

		// for the animation
		protected int lastChestDropBonus = 0;
		protected float bonusDropY = 0;
		/// <summary>
		/// ClearChests stops this timer so a pending bonus row cannot land after the area has been
		/// cleared.
		/// </summary>
		protected SimpleTimer bonusDropTimer;

		protected bool dontShowSpecialCurrencyWarning = false;

		public SimpleTimer claimTimer = null;
		/// <summary>
		/// How many times BuyCallback may retry through TryClaim after a failed buy; each new
		/// purchase resets it to 3.
		/// </summary>
		protected int claimTries = 3;
		/// <summary>
		/// Counts the flashes still running after a successful buy; FinishedFlash counts it down
		/// and resets the dialog at 0.
		/// </summary>
		public int chestFlashes;

		protected List<UserLootHandler.ChestLootDetails> lastBuyLootDetails;
		private EffectGlowBoxFlash saleReveal = new EffectGlowBoxFlash();

		/// <summary>
		/// The 815 x 425 base size; Layout scales many widths and heights by their ratio to these
		/// numbers, and subclasses can override both.
		/// </summary>
		protected virtual int origWidth { get { return 815; } }
		protected virtual int origHeight { get { return 425; } }

		/// <summary>
		/// Loads the texts from data-set keys, styles the boxes and adds all fixed children. The
		/// redeem button starts disabled, and the OnGUI text field is registered later, in
		/// FinishSlide.
		/// </summary>
		public ShopDialog(Drawable parentClip) : base(parentClip)
		{
            basicChestDesc = CrusadersGameDataSet.Instance.GetTextDefineByKey("shop_dialog_default_desc");
			LoadProperties();

			DialogWidth = origWidth;
			DialogHeight = origHeight;
            name = CrusadersGameDataSet.Instance.GetTextDefineByKey("shop_dialog_default_title");

			bg.NineRect = new Rect(0.4f, 0.4f, 0.6f, 0.6f);
			currencyBox.NineRect = new Rect(0.25f, 0.45f, 0.75f, 0.45f);
			chestCountBox.NineRect = new Rect(0.25f, 0.45f, 0.75f, 0.45f);
			chestBox.NineRect = new Rect(0.25f, 0.25f, 0.75f, 0.75f);
			redeemBox.NineRect = new Rect(0.25f, 0.25f, 0.75f, 0.75f);
			redeemTextBG.NineRect = new Rect(0.25f, 0.25f, 0.75f, 0.75f);

			title.SetText(name, "Grobold18", "left", 1f);

			closeButton.MinimumClickRegionSize = 80;

			chestBoxText.SetText(basicChestDesc, "Verdana10", "center", 0.85f);

			//Buy Button
			buyButton.OnClick = ClickedBuy;
			buyButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("shop_dialog_buy_button"), "Grobold18", "left", 1);

			//Redeem Code
			redeemTitle.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("shop_dialog_redeem_code_title"), "Grobold18", "left", 1f);
			redeemMessage.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("shop_dialog_redeem_code_desc"), "Verdana10", "left", 1f);
			redeemButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("shop_dialog_redeem_code_button"), "Grobold14", "left", 1f);

			rubyCountShadow.Tint = Color.black;
			chestCountShadow.Tint = Color.black;

			addChild(bg);
			addChild(chestBox);
			addChild(chestBoxText);
			addChild(titleGarnish);
			addChild(title);
			addChild(bgLayer);
			addChild(chestLayer);

			addChild(closeButton);

			addChild(currencyBox);
			addChild(rubyIcon);
			addChild(currencyIcon);
			addChild(rubyCountShadow);
			addChild(rubyCount);

			addChild(chestCountBox);
			addChild(premiumChestIcon);
			addChild(chestCountShadow);
			addChild(chestCount);

			addChild(redeemBox);
			addChild(redeemTitle);
			addChild(redeemMessage);
			addChild(redeemButton);
			addChild(redeemTextBG);

			addChild(buyButton); 

			addChild(salePanel);
			addChild(lootBonus);
			
			closeButton.OnClick += CloseClicked;
			redeemButton.Enabled = false; 
			ClickBackgroundToClose = true;

		}

		/// <summary>
		/// Draws an IMGUI text field over redeemTextBG. Dialog coordinates are multiplied by the
		/// camera scale to get GUI pixels, and input is limited to 19 characters. FinishSlide
		/// registers this method and Hide removes it.
		/// </summary>
		public void OnGUI()
		{

			float scale = GameSettings.Camera.scale;
			redeemCode = GUI.TextField(new Rect(redeemTextBG.ScreenX * scale, redeemTextBG.ScreenY * scale, redeemTextBG.Width * scale, redeemTextBG.Height * scale), redeemCode, 19);
		}

		/// <summary>
		/// Fills the static font table on first use only; later instances see a non-null table and
		/// skip this.
		/// </summary>
		public virtual void LoadProperties()
		{
			if (properties == null)
			{
				properties = new Dictionary<string, string>();
				properties.Add("bannerFont", "Grobold12");
				properties.Add("currencyFont", "Grobold14");
				properties.Add("finePrintFont", "Verdana10");
			}
		}

		/// <summary>
		/// Places every child from the given size, mostly in proportion to 815 x 425 with integer
		/// arithmetic. For example, at width 815 the currency box is 150 wide, the buy button 200
		/// and the redeem box 430.
		/// </summary>
		public virtual void Layout(int width, int height)
		{
			bg.Width = width;
			bg.Height = height;

			salePanel.Layout(width, salePanelHeight);
			salePanel.X = 0;
			salePanel.Y = bg.Height + 5;

			title.X = (width - title.TextWidth) / 2;
			title.Y = 10;

			// middle bg for the header
			titleGarnish.X = (bg.Width - titleGarnish.Width) / 2;

			// close Button
			closeButton.X = width - 50;
			closeButton.Y = closeButton.Height / 2;

			float boxPadding = 13;

			// styles box, prepping for event info too
			chestBox.Width = width - (boxPadding * 2);
			// Integer math truncates: at height 425 the box is 220, at 500 it is 110000/425 = 258.
			chestBox.Height = height * 220 / 425;
			chestBox.X = boxPadding;
			chestBox.Y = titleGarnish.Y + titleGarnish.Height;

			chestBoxText.TextAreaWidth = chestBox.Width - 20;
			chestBoxText.X = (width - chestBoxText.TextAreaWidth) / 2;
			// Anchors the description to the bottom of the chest box, so a longer text grows
			// upward; UpdateChestText repeats this with a 5-pixel gap.
			chestBoxText.Y = chestBox.Y + chestBox.Height - chestBoxText.TextHeight;

			// where the chests drop.
			chestLayer.X = chestBox.X; 
			chestLayer.Y = chestBox.Y; 
			chestLayer.Width = chestBox.Width;
			chestLayer.Height = chestBox.Height;

			// chest style background layout
			float paddingX = 10;
			float shopButtonY = chestBox.Y + chestBox.Height + 5;

			// change this if there are more than 3.
			float shopButtonWidth = 130 ;

			// set this so that it's always centered.
			paddingX = ((width) - (shopButtonWidth * shopItems.Count)) / 2; 

			foreach (ShopItemRadioButton Button in shopButtons)
			{
				Button.X = paddingX;
				Button.Y = shopButtonY;
				paddingX += shopButtonWidth;
			}

			// currency box (ruby counter)
			currencyBox.Width = width * 150 / 815;
			currencyBox.X = 0;
			currencyBox.Y = height - 75;

			rubyIcon.X = currencyBox.X + 10;
			rubyIcon.Y = currencyBox.Y + 7;

			currencyIcon.X = currencyBox.X + 10;
			currencyIcon.Y = currencyBox.Y + 7;

			rubyCount.X = rubyIcon.X + 25;
			rubyCount.Y = currencyBox.Y + ((currencyBox.Height - rubyCount.TextHeight) / 2);
			rubyCountShadow.X = rubyCount.X + 1;
			rubyCountShadow.Y = rubyCount.Y + 1;
            
			chestCountBox.Width = width * 150 / 815;
			chestCountBox.X = 0;
			// The chest counter sits 37 pixels below the currency box at height - 75, forming two
			// stacked rows in the bottom-left corner.
			chestCountBox.Y = height - 38;

			premiumChestIcon.X = chestCountBox.X + 10;
			premiumChestIcon.Y = chestCountBox.Y + ((chestCountBox.Height - premiumChestIcon.MaxHeight) / 2);

			chestCount.X = premiumChestIcon.X + 25;
			chestCount.Y = chestCountBox.Y + ((chestCountBox.Height - chestCount.TextHeight) / 2);
			chestCountShadow.X = chestCount.X + 1;
			chestCountShadow.Y = chestCount.Y + 1;

			// buyButton box
			buyButton.SetWidth(width * 200 / 815);
			buyButton.SetHeight(height * 70 / 425);
			buyButton.X = (currencyBox.X + currencyBox.Width) + 15;
			// The buy button goes 15 pixels right of the currency box and 7 pixels above the
			// bottom edge.
			buyButton.Y = height - (buyButton.Height + 7);

			// redeem code box
			redeemBox.Width = width * 430 / 815;
			redeemBox.Height = height * 70 / 425;
			// Right-aligned 15 pixels in from the dialog edge, with the same bottom gap as the buy
			// button.
			redeemBox.X = width - (redeemBox.Width + 15);
			redeemBox.Y = height - (redeemBox.Height + 7);
			
			// title and description text
			redeemTitle.X = redeemBox.X + 10;
			redeemTitle.Y = redeemBox.Y + 3;

			redeemMessage.X = redeemTitle.X;
			redeemMessage.Y = redeemTitle.Y + redeemTitle.TextHeight - 4;

			// redeem button
			redeemButton.X = (redeemBox.X + redeemBox.Width) - (redeemButton.Width + 15);
			redeemButton.Y = (redeemBox.Y + redeemBox.Height) - (redeemButton.Height + 3);

			// text box
			redeemTextBG.X = redeemTitle.X;
			redeemTextBG.Y = redeemMessage.Y + redeemMessage.TextHeight;
			// The text field fills the redeem box width minus the button width and 30 pixels of
			// padding, so the two do not overlap.
			redeemTextBG.Width = redeemBox.Width - (redeemButton.Width + 30);
		
			// other things
			lootBonus.X = -20;
			lootBonus.Y = -50;
			lootBonus.Layout(COST, COST);
		}


		/// <summary>
		/// The order matters: DrawTabs finds initialTab from showTab, Reset clears the old
		/// selection and chests, and ShowTab sets the chest type that ShopLoaded filters by. Only
		/// then is shop data requested, and the ShopLoaded callback is what shows the dialog.
		/// </summary>
		public void Show(ActiveCampaignData activeCampaign, CrusadersGameController gameController, SpecialEventHandler loadForEvent = null)
		{
			this.activeCampaign = activeCampaign;
			this.gameController = gameController;
			showTab = loadForEvent;

			Active = true;
			DrawTabs();
			Reset();
			ShowTab(initialTab);

			UserData.Instance.ChestHandler.GetShop(ShopLoaded, true);

			// Start a check for a sale by checking the sales in the Inn (mostly used for random sales, but might be good for registered sales)
			List<UserSaleHandler.Sale> sales = UserData.Instance.SaleHandler.Sales;

			this.salePanel.Visible = false;

			// Only the first sale with time left becomes active; the dialog then grows tall enough
			// to fit the sale panel below the box.
			foreach (UserSaleHandler.Sale sale in sales)
			{
				if (sale.TimeLeft > 0)
				{
					AddSale(sale);
					DialogHeight = GetSaleDIalogHeight(); 
					break;
				}
			}
		}

		/// <summary>
		/// Dialog height with the sale panel shown: the base height plus the panel's current
		/// height.
		/// </summary>
		protected virtual int GetSaleDIalogHeight()
		{
			return origHeight + (int)salePanel.Height;
		}

		/// <summary>
		/// Rebuilds the item buttons and banners from server data for the current tab. ShowTab also
		/// calls it with showDialog false, which refreshes the buttons without showing the dialog
		/// again.
		/// </summary>
		public void ShopLoaded(UserChestHandler.ChestShopData details, bool showDialog = true)
		{
			//minor issue this is not removing/saving every chest tool chest data on each tab. Will cause an issue if we sell item ids you can only buy once.

			this.shopDetails = details;

			shopItems.Clear();

		    for (int i = 0; i < details.Items.Count; i++)
		    {
		        UserChestHandler.ChestData chest = details.Items[i];
		        // Keeps only items of the current premium chest type, so SetPremiumChestTypeID
		        // must have run first.
		        if (chest.ChestTypeID != currentPremiumChestDef.ID)
		        {
		            continue;
		        }

		        shopItems.AddLast(details.Items[i]);
		    }

		    // The standard tab gets a ruby item costing COST. An active event tab with a token
		    // gets a token item costing PremiumChestTokenCost and carrying the event id. Either
		    // item goes first in the list.
		    if (tabs[currentTab] == null)
			{
				Dictionary<string, object> chest = new Dictionary<string, object>
				{
					{"cost", COST},
					{ "name", "1 " + CrusadersGameDataSet.Instance.GetTextDefineByKey("daily_quest_word_chests_singular") },
					{ "description", "1 " + CrusadersGameDataSet.Instance.GetTextDefineByKey("jeweled_chest_word") },
					{"rubies", true},
					{"rare_chest_count", 1}
				};
				shopItems.AddFirst(new UserChestHandler.ChestData(chest));
			}
			else if (tabs[currentTab] != null)
			{
				SpecialEventHandler tab = tabs[currentTab];
                if (tab.Active && tab.EventToken != null) // second check because we might get an error back if event token would be null
				{
					Dictionary<string, object> chest = new Dictionary<string, object>
					{
						{"cost", tab.PremiumChestTokenCost},
						{ "name", "1 " + CrusadersGameDataSet.Instance.GetTextDefineByKey("daily_quest_word_chests_singular") },
						{ "description", "1 " + CrusadersGameDataSet.Instance.GetTextDefineByKey("jeweled_chest_word") },
						{"tokens", true},
						{"rare_chest_count", 1},
						{"event_id", tab.EventID}
					};

					shopItems.AddFirst(new UserChestHandler.ChestData(chest));
				}
			}


			// Detaches every button and banner; the loop below re-adds only those it uses.
			for (int i = 0; i < shopButtons.Count; i++)
			{
				if (shopButtons[i].Parent != null)
					shopButtons[i].Parent.removeChild(shopButtons[i]);
			}

			// iterate the list.
			this.usedBanners = 0;
			foreach (Drawable saleBanner in this.saleBanners)
			{
				if (saleBanner.Parent != null)
					saleBanner.Parent.removeChild(saleBanner);
			}

			int shopIndex = 0;
			foreach (UserChestHandler.ChestData chest in shopItems)
			{
				string bannerAmountString = null;
				int rareChestCount = chest.RareChestCount;
				bool hasSale = false;
				// Only items with a positive ItemID can get a sale bonus. For example,
				// RareChestCount 5 with bonus 2 makes the button show 7 and the banner read "2".
				if (this.activeSale != null && chest.ItemID > 0)
				{
					int bonus = this.activeSale.GetBonusChests(chest.ItemID);
					if (bonus > 0)
					{
						rareChestCount += bonus;
						hasSale = true;
						bannerAmountString = "" + bonus;
					}
				}

				ShopItemRadioButton button = null;

				// This is meant to detect overuse where server created multiple of ids set to 0.
				if (this.shopButtons.Count > shopIndex)
				{
					button = this.shopButtons[shopIndex];
				}
				shopIndex++;

				if (button == null)
				{
					button = GetNextButton();
					this.shopButtons.Add(button);
				}

				// Banners come only from a sale with a banner graphic. A pooled banner is reused
				// when one is free; otherwise the new one gets the sale graphic and joins the
				// pool.
				if (bannerAmountString != null && this.activeSale != null && this.activeSale.HasBannerGraphic)
				{
					ShopDialogSaleBanner banner = new ShopDialogSaleBanner();

					if (this.saleBanners.Count <= this.usedBanners)
					{
						banner.LoadFromGraphicID(this.activeSale.BannerGraphic, -1, -1);
						banner.MouseChildren = false;
						banner.MouseEnabled = false;
						this.saleBanners.Add(banner);
					}
					else
					{
						banner = this.saleBanners[this.usedBanners];
					}

					banner.AmountText.SetText(bannerAmountString, GetProperty("bannerFont"), "left", 1f);
					button.addChild(banner);
					banner.X = 75;
					banner.Y = 25;
					this.usedBanners++;
				}

				button.Init(chest, rareChestCount, hasSale);
				// button is a fresh local each time through the loop, so each closure selects its
				// own button.
				button.OnClick = () => SelectItem(button);

				addChild(button);
			}

			// Only the server callback takes this path. Its ShowTab call runs ShopLoaded again
			// with showDialog false, so the re-entry goes only one level deep; after that the
			// dialog is shown and Update is registered per frame.
			if (showDialog)
			{
				Layout(origWidth, origHeight);

				ShowTab(initialTab);

				ShowDialog();
				EnterFrameManager.Instance.Add(this, this.Update);
			}
		}

		/// <summary>
		/// Adds or removes the bonus loot card; SelectItem and SetupBonusLoot decide when.
		/// </summary>
		protected virtual void ShowGoldenEpic(bool show)
		{
			if (show)
			{
				addChild(lootBonus);
			}
			else
			{
				removeChild(lootBonus);
			}
		}

		/// <summary>
		/// Hook for subclasses to show an item's free buff; this class shows nothing.
		/// </summary>
		protected virtual void ShowFreeBuff(BuffDef buff)
		{
			//no auto attacks on the non store chest dialog
		}

		/// <summary>
		/// Factory hook so subclasses can supply their own button type for the item pool.
		/// </summary>
		public virtual ShopItemRadioButton GetNextButton()
		{
			return new ShopItemRadioButton();
		}

		/// <summary>
		/// Disables the buy and redeem buttons, clears the code, deselects and detaches the chests.
		/// SelectItem returns early while waiting, so the loop below is what still clears selection
		/// in that case.
		/// </summary>
		public void Reset()
		{
			
			Debug.Log("Chest Reset Called");
			buyButton.Enabled = false;

			redeemButton.Enabled = false;
			redeemCode = string.Empty;
			lastCodeText = string.Empty;

			SelectItem(null);

			foreach (ShopItemRadioButton button in shopButtons)
				button.Selected = false;

			for (int i = 0; i < chests.Count; i++)
			{
				if (chests[i].Parent != null)
					chests[i].Parent.removeChild(chests[i]);
			}


		}

		/// <summary>
		/// Rebuilds the tab list: null for standard chests first, then events sorted by EventID
		/// that still have purchase time, allow premium chest purchase and have a positive chest
		/// type. Old tab buttons go back to the pool before new ones are taken.
		/// </summary>
		public void DrawTabs()
		{
			var tabsList = UserData.Instance.SpecialEvents.Events;
			initialTab = 0;
			this.tabs.Clear();

            tabsList = tabsList.OrderBy(e => e.EventID).ToList();

			// Add standard chest, which is null by default
			this.tabs.Add(null);

			// we need to start at 1 because we have to put the standard chests as the leftmost tab.
			foreach (var evnt in tabsList)
			{
				if (evnt.PurchasesTimeLeft > 0 && evnt.AllowPremiumChestPurchase && evnt.PremiumChestTypeID > 0)
				{
					this.tabs.Add(evnt);

					// set the shop to the clicked tab in the player overworld info panel
					if (evnt == showTab)
					{
						// Opens the shop on the tab passed to Show; if that event did not qualify,
						// initialTab stays 0.
						initialTab = tabs.Count - 1;
					}
				}
			}

			// Clean up any tab buttons if we have them.
			for (int i = 0; i < tabButtons.Count; i++)
			{
				if (tabButtons[i].Parent != null)
					tabButtons[i].Parent.removeChild(tabButtons[i]);

				ReturnShopDialogTab(tabButtons[i]);
			}

			tabButtons.Clear();

			// Set the positioning for the tabs
			float tabX = GetInitTabX();
			float tabY = GetInitTabY();

			if(tabs.Count >= 1)
			{
				// pull open the tabs from the right.
				for (int i = 0; i < this.tabs.Count; i++)
				{
					ShopDialogTab button = GetNextShopDialogTab();

					string text = string.Empty;
					string bannerType = string.Empty;
					int graphic = 0;

					button.EventIcon.Visible = false; 

					// tabs[0] is the special case where the normal chest are shown.
					if (tabs[i] == null)
					{
						text = "Normal\nChests";
						// The standard tab shows the graphic of chest type 2, the same ID ShowTab
						// uses as its default and UpdateChestCount treats on its own.
						graphic = CrusadersGameDataSet.Instance.GetChestTypeDefByID(2).GraphicID;
					}

					// Setup the event tab if we have it
					if (tabs[i] != null)
					{
						bannerType = "event"; 
						var tab = tabs[i];

						text = tab.Name;
						graphic = CrusadersGameDataSet.Instance.GetChestTypeDefByID(tab.PremiumChestTypeID).GraphicID;

						if(tab.IsMiniEvent)
						{
							// Mini events get the promo banner instead of the event banner.
							bannerType = "promo"; // set to promo graphic instead
						}
					}

					InitTab(button, i, text, graphic, bannerType, ref tabX, ref tabY);
				}
			}

		}

		/// <summary>
		/// Tabs start just inside the right edge of the base width, at Y 40.
		/// </summary>
		protected virtual float GetInitTabX()
		{
			return origWidth - 10;
		}

		protected virtual float GetInitTabY()
		{
			return 40;
		}

		/// <summary>
		/// Stacks tabs 122 pixels apart, so three tabs sit at Y 40, 162 and 284. The lambda
		/// captures the index parameter, so each tab opens its own index.
		/// </summary>
		protected virtual void InitTab(ShopDialogTab button, int index, string text, int graphicId, string bannerType, ref float tabX, ref float tabY)
		{
			button.Init(text, graphicId, () => ShowTab(index), this.tabs.Count, bannerType);
			addChild(button);

			button.X = tabX;
			button.Y = tabY;

			tabButtons.Add(button);

			tabY += 122;
		}

		protected virtual ShopDialogTab GetNextShopDialogTab()
		{
			return tabPool.GetNextObject();
		}

		protected virtual void ReturnShopDialogTab(ShopDialogTab tab)
		{
			tabPool.ReturnObject(tab);
		}

		/// <summary>
		/// Switches tabs; does nothing while a purchase is waiting. It clears dropped chests,
		/// recomputes bonus loot, shows the tier selector only for events with tiered chests, sets
		/// the chest type, then rebuilds the items and currency.
		/// </summary>
		public void ShowTab(int tabIndex)
		{

			if(waiting)
			{
				return;
			}

			int oldTab = currentTab;
			
			//Stop Chests from dropping and ruining shop display
			ClearChests();
			currentTab = tabIndex;

			var tab = this.tabs[currentTab];

			// Setup the rare stuff for the sale (THIS IS A BONUS CARD, NOT A BANNER BACKGROUND)
			SetupBonusLoot();

			int premiumChestTypeId = 2;

			if (tab != null)
			{
				SpecialEventHandler eventTab = tab;
				premiumChestTypeId = eventTab.PremiumChestTypeID;

				addChild(tierChestSelector);
				tierChestSelector.X = chestBox.X + 10;
				tierChestSelector.Y = chestBox.Y + 10;

				if (eventTab.TieredChests != null)
				{
					currentPremiumChestTier = 0;
					tierChestSelector.Init(eventTab.TieredChests.Keys);
					tierChestSelector.OnTierSelected += ChestTierSelected;
				}
				else
				{
					tierChestSelector.RemoveFromParent();
				}
			}
			else
				tierChestSelector.RemoveFromParent();

			ShowTabGarnish();

			// Must come before ShopLoaded, which filters items by currentPremiumChestDef.ID.
			SetPremiumChestTypeID(premiumChestTypeId, 0);

			UpdateChestText();

		    if (shopDetails.Items != null)
		    {
		        ShopLoaded(shopDetails, false);
		    }

		    UpdateCurrency();

			// Tab selection is shown only when there is more than the single standard tab.
			if (tabs.Count > 1)
			{
				for (int i = 0; i < tabs.Count; i++)
				{
					tabButtons[i].SetSelected(currentTab == i);
				}
			}

			//resize dialog depending on tab chosen if different than last selected tab
			if (oldTab != currentTab)
			{
				Layout(origWidth, origHeight);
			}
		}

		/// <summary>
		/// Fills the description's placeholders. The chest name replaces $(chest_name). If the
		/// chest is limited to some heroes, their names joined with "or" replace
		/// $(chest_crusaders). Any tier above 0 empties $(only_unlocked_warning).
		/// </summary>
		private void UpdateChestText()
		{
			string chestDescText = basicChestDesc;

			var tab = this.tabs[currentTab];

			if (tab != null && tab.ShopDesc != string.Empty)
			{
				chestDescText = tab.ShopDesc;
			}

			var crusaders = "CRUSADERS";
			var chestName = "CHEST";
			var adds = "Gear will only appear for Event Crusaders you have unlocked.";

			if (currentPremiumChestDef != null)
			{
				chestName = currentPremiumChestDef.Name;

				var onlyFor = currentPremiumChestDef.GetOnlyForCrusaders();
				if (onlyFor != null && onlyFor.Count > 0)
				{
					crusaders = CrusadersUtils.GetListString(onlyFor.Select((id) => { return CrusadersGameDataSet.Instance.GetHeroDefByID(id).Name; }).ToArray(), CrusadersUtils.ListType.Or);

					if (currentPremiumChestTier > 0)
						adds = string.Empty;
				}
			}

			chestDescText = chestDescText.Replace("$(chest_name)", chestName).Replace("$(chest_crusaders)", crusaders).Replace("$(only_unlocked_warning)", adds);

			chestBoxText.SetText(chestDescText, GetProperty("finePrintFont"), "center", 0.85f);
			this.chestBoxText.Y = chestBox.Y + chestBox.Height - (this.chestBoxText.TextHeight + 5);
		}

		/// <summary>
		/// Tier 0, a standard tab or a tier missing from TieredChests falls back to the tab's base
		/// chest type (or type 2). Otherwise the tier's chest type is used, and chests already
		/// dropped are recoloured to match.
		/// </summary>
		private void ChestTierSelected(int tier)
		{
			if (tier == 0 || this.tabs[this.currentTab] == null || this.tabs[this.currentTab].TieredChests == null || !this.tabs[this.currentTab].TieredChests.ContainsKey(tier))
			{
				if (this.tabs[this.currentTab] != null)
					SetPremiumChestTypeID(this.tabs[this.currentTab].PremiumChestTypeID, 0);
				else
					SetPremiumChestTypeID(2, 0);
			}
			else
			{
				SetPremiumChestTypeID(this.tabs[this.currentTab].TieredChests[tier].ID, tier);
			}

			// Update chest graphic
			foreach (DropChestAnimation chest in this.chests)
			{
				chest.SetChestGraphic(this.currentPremiumChestDef.GraphicID);
			}

			// Update info
			UpdateChestText(); 
		}

		protected virtual void ShowTabGarnish() { }

		private void SetPremiumChestTier(int tierId)
		{
		}

		/// <summary>
		/// Also refreshes the chest counter, since that counter depends on which chest type is
		/// current.
		/// </summary>
		protected virtual void SetPremiumChestTypeID(int chestTypeID, int chestTier)
		{
			currentPremiumChestTier = chestTier;
			currentPremiumChestDef = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chestTypeID);
			premiumChestIcon.SetGraphicByID(currentPremiumChestDef.GraphicID);

			UpdateChestCount();
		}

		/// <summary>
		/// Radio-style selection: only the given button stays selected, and null clears all of
		/// them. Selecting drops the item's chests plus any sale bonus and enables buy, which
		/// ClearChests inside DropChests had just disabled.
		/// </summary>
		protected void SelectItem(ShopItemRadioButton itemButton)
		{
			if (waiting)
				return;

			for (int i = 0; i < shopButtons.Count; i++)
			{
				shopButtons[i].Selected = itemButton == shopButtons[i];
			}

			currentlySelectedItem = itemButton;

			if (itemButton != null)
			{
				int bonusAmount = 0;
				if (this.activeSale != null && itemButton.Details.ItemID > 0)
				{
					bonusAmount = this.activeSale.GetBonusChests(itemButton.Details.ItemID);
				}
				
				DropChests(itemButton.Details.RareChestCount, bonusAmount);

				buyButton.Enabled = true;
			}

			// With no item, ShouldGetBonus is true, so the bonus card then shows whenever
			// SetupBonusLoot found a matching promotion.
			ShowGoldenEpic(this.ShouldGetBonus(itemButton) == true && this.bonusLootVisible == true);

			if (itemButton != null && itemButton.Details.AddActiveBuffID > 0)
			{
				ShowFreeBuff(CrusadersGameDataSet.Instance.GetBuffDefByID(itemButton.Details.AddActiveBuffID));
			}
			else
			{
				ShowFreeBuff(null);
			}
		}

		/// <summary>
		/// Looks for a bonus-loot promotion that applies to the current tab. Promotions are sorted
		/// by PromotionID, those without a shop are skipped, and the search stops at the first shop
		/// whose type is not "bonus_loot". The first one that passes the filters wins.
		/// </summary>
		protected virtual void SetupBonusLoot()
		{
			this.bonusLootVisible = false;
			this.bonusLootDef = null;
			ShowGoldenEpic(false);

			var purchasePromotions = UserData.Instance.PromotionHandler.Promotions;
            purchasePromotions = purchasePromotions.OrderBy(promotion => promotion.PromotionID).ToList();

            for (int i = 0; i < purchasePromotions.Count; i++)
			{
				var promo = purchasePromotions[i];
				if (!promo.HasShop)
					continue;

				var shop = purchasePromotions[i].Shop;

				if (shop.Type != "bonus_loot")
					break;

				bool found = true;

				if (shop.HasEventPurchase)
				{
					// only display bonus loot on event dialog if aimed at event
					found = false;
					if (this.tabs[this.currentTab] != null)
					{
						var tab = this.tabs[this.currentTab];
						if (tab.EventID == shop.EventID)
							found = true;
					}
				}

				// A "purchase_type" requirement limits the promotion to event tabs
				// ("event_chests") or to the standard tab ("rare_chests").
				for (int j = 0; j < purchasePromotions[i].PurchaseRequirements.Count; j++)
				{
					var req = purchasePromotions[i].PurchaseRequirements[j];
					if (req.HasType && req.Type == "purchase_type")
					{
						switch (req.Value)
						{
							case "event_chests":
							{
								// Event chests, this promotion is only for event chests
								if (this.tabs[this.currentTab] == null)
								{
									found = false;
								}
							}
							break;
							case "rare_chests":
							{
								// rare chests, this promotion is only for rare chests (not event chests)
								if (this.tabs[this.currentTab] != null)
								{
									found = false;
								}
							}
							break;
						}
					}
				}

				// If it's specified and isn't the same as the current event time, ignore it.
				if (shop.HasDuringEvents && shop.DuringEvents != (UserData.Instance.SpecialEvents.GetActiveEvent() != null))
				{
					found = false;
				}

				if (!found)
					continue;

				this.ShowGoldenEpic(true);
				this.bonusLootVisible = true;
				this.bonusLootDef = CrusadersGameDataSet.Instance.GetLootDefByID(shop.LootID);
				// A "|" in the promotion text becomes a line break on the card.
				this.lootBonus.Init(this.bonusLootDef.GetChestCardDef(this.activeCampaign), Regex.Replace(shop.Text, "\\|", "\n"));

				// only take the lowest one.
				break;
			}
		}

		/// <summary>
		/// Stops a pending bonus drop, restarts the chest pool at slot 0, detaches every chest and
		/// disables buy until an item is picked again.
		/// </summary>
		protected void ClearChests()
		{
			if (this.bonusDropTimer != null)
			{
				this.bonusDropTimer.Stop();
			}

			chestIndex = 0;
			for (int i = 0; i < chests.Count; i++)
			{
				if (chests[i].Parent != null)
					chests[i].Parent.removeChild(chests[i]);
			}

			buyButton.Enabled = false;
		}

		/// <summary>
		/// Stores the drop's details, then starts the animation.
		/// </summary>
		protected void DropChests(int count, int bonusChests = 0)
		{
			// clear whatever was in the region
			ClearChests();

			// set the original y to fix an annoying issue with it moving after you click a chest.
			if (dialogY == 0)
				dialogY = Y;

			this.chestDropLoaded = false;
			this.lastChestDropGraphicId = this.currentPremiumChestDef.GraphicID;
			this.lastChestDropCount = count;
			this.lastChestDropBonus = bonusChests;

			// add the chests!
			ChestDropInternal(count);
		}

		// A noticable quake then rain down all at once
		protected void ChestDropInternal(int count)
		{
			int shakeStr = count / 4;

			var shakeTimer = new SimpleTimer(0.2f, () => DoShake(shakeStr), false);

			int numChestsPerRow = 8;

			if (count >= 40)
				numChestsPerRow = 12;

			float rainStartingY = chestLayer.Height - 100;
			float verticalGap = (chestBox.Height - 100) / 7;

			while (numChestsPerRow > 0)
			{
				if (numChestsPerRow > count)
					numChestsPerRow = count;

				DropChestRow(numChestsPerRow, rainStartingY);

				count -= numChestsPerRow;
				numChestsPerRow--;
				rainStartingY -= verticalGap;

				if (count == 0)
					break;
			}

			// The bonus rows start at the Y after the last regular row, one gap higher up.
			if (lastChestDropBonus > 0)
			{
				// bonus comes after, so lower than the first one.
				bonusDropY = rainStartingY;
				bonusDropTimer = new SimpleTimer(0.5f, DropBonus);
			}
		}

		/// <summary>
		/// numChestsPerRow holds the row count here, at most 10 chests a row. For 25 bonus chests:
		/// ceil(2.5) = 3 rows, 25/3 = 8 a row, and the last row gets 25 - 16 = 9. Rows are placed
		/// at bonusDropY - 50, -25 and 0.
		/// </summary>
		protected void DropBonus()
		{
			int numChestsPerRow = (int)Math.Ceiling(((float)lastChestDropBonus / (float)10.0f));
			int normalChestsPerRow = (int)Math.Ceiling((lastChestDropBonus / numChestsPerRow) * 1f);

			int lastChestsPerRow = lastChestDropBonus - (normalChestsPerRow * (numChestsPerRow - 1));

			for (int i = numChestsPerRow - 1; i >= 0; i--)
			{
				int curDrop = normalChestsPerRow;
				if (i == numChestsPerRow - 1)
					curDrop = lastChestsPerRow;

				DropChestRow(curDrop, bonusDropY - ((i) * 25), true);
			}
		}

		/// <summary>
		/// Horizontal margin kept free on each side of a chest row; subclasses can change it.
		/// </summary>
		protected virtual int chestDropPadding { get { return 60; } }

		/// <summary>
		/// Spreads count chests evenly inside the padded width using integer spacing. With width
		/// 789, padding 60 and 4 chests: 669 / 5 = 133, so X is 193, 326, 459 and 592. A single
		/// chest is centred at width / 2.
		/// </summary>
		public void DropChestRow(int count, float y, bool areBonus = false)
		{
			var width = (int)chestBox.Width;
			var xPad = chestDropPadding;
			var totalSpace = width - (xPad * 2);
			var spacePerCard = totalSpace / (count + 1);

			for (int i = 0; i < count; i++)
			{
				DropChestAnimation chest = (chestIndex >= chests.Count) ? null : chests[chestIndex];
				chestIndex++;

				if (chest == null)
				{
					chest = new DropChestAnimation();
					chests.Add(chest);
				}

				chest.SetChestGraphic(this.currentPremiumChestDef.GraphicID);

				// Only bonus chests carry the sale's banner graphic.
				if (areBonus && this.activeSale != null && this.activeSale.HasBannerGraphic)
				{
					chest.SetBannerGraphic(this.activeSale.BannerGraphic);
				}

				this.chestLayer.addChild(chest);
				
				if (count == 1)
				{
					chest.X = width / 2;
					chest.Y = y;
				}
				else
				{
					chest.Y = y;
					chest.X = (spacePerCard * (i + 1)) + xPad;
				}
				chest.Go();
			}
		}

		/// <summary>
		/// True for items paid through the payments controller and for no selection; false for ruby
		/// or token items, which do not earn the bonus loot.
		/// </summary>
		protected bool ShouldGetBonus(ShopItemRadioButton item)
		{
			return item != null ? !item.Details.Rubies && !item.Details.Tokens : true;
		}

		/// <summary>
		/// Names the currency in the warning ClickedBuy shows: rubies, the event token's name, or a
		/// generic phrase.
		/// </summary>
		protected string GetCurrencyText(ShopItemRadioButton item)
		{
			if (item.Details.Rubies)
				return "Red Rubies";

			if (item.Details.EventID > 0)
			{
				SpecialEventHandler handler = UserData.Instance.SpecialEvents.GetEvent(item.Details.EventID);
				if (handler != null && handler.EventToken != null)
					return handler.EventToken.Name;
			}

			return "this currency";
		}

		/// <summary>
		/// An active event tab with a token cost shows the player's token count with an "x" prefix
		/// and the token icon. Otherwise the ruby icon and the RedRubies total are shown.
		/// </summary>
		protected void UpdateCurrency()
		{
			UpdateChestCount();

			bool showRubyCount = true;
			if (this.tabs[this.currentTab] != null)
			{
				var tab = this.tabs[this.currentTab];
				if (tab.PremiumChestTokenCost > 0 && tab.Active)
				{
					this.rubyCount.SetText("x" + Utils.FormatNumber(tab.EventToken.UserCount), GetProperty("currencyFont"), "left", 1f);
					this.rubyCountShadow.SetText("x" + Utils.FormatNumber(tab.EventToken.UserCount), GetProperty("currencyFont"), "left", 1f);
					this.currencyIcon.SetGraphicByID(tab.EventToken.GraphicID);
					showRubyCount = false;
				}
			}

			if (showRubyCount)
			{
				this.rubyIcon.Visible = true;
				this.currencyIcon.Clear();
				this.rubyCount.SetText(Utils.FormatNumber(UserData.Instance.RedRubies), GetProperty("currencyFont"), "left", 1f);
				this.rubyCountShadow.SetText(Utils.FormatNumber(UserData.Instance.RedRubies), GetProperty("currencyFont"), "left", 1f);
			}
			else
			{
				this.rubyIcon.Visible = false;
			}
		}

		/// <summary>
		/// Chest type 2 is counted by RareLootChests; every other type is looked up by ID.
		/// </summary>
		protected void UpdateChestCount()
		{
			if (currentPremiumChestDef.ID == 2)
			{
				this.chestCount.SetText("" + UserData.Instance.ChestHandler.RareLootChests, GetProperty("currencyFont"), "left", 1f);
				this.chestCountShadow.SetText("" + UserData.Instance.ChestHandler.RareLootChests, GetProperty("currencyFont"), "left", 1f);
			}
			else
			{
				this.chestCount.SetText("" + UserData.Instance.ChestHandler.GetChestCount(currentPremiumChestDef.ID), GetProperty("currencyFont"), "left", 1f);
				this.chestCountShadow.SetText("" + UserData.Instance.ChestHandler.GetChestCount(currentPremiumChestDef.ID), GetProperty("currencyFont"), "left", 1f);
			}
		}

		/// <summary>
		/// Bonus-eligible items go through the payments controller; on an event tab the server
		/// first prepares a premium purchase for the event and tier. Ruby or token items warn first
		/// that they do not earn the bonus loot, when such loot is on offer, and continue only if
		/// confirmed.
		/// </summary>
		protected void ClickedBuy()
		{
			if (waiting)
				return;

			if (ShouldGetBonus(currentlySelectedItem))
			{
				this.claimTries = 3;
				this.waiting = true;
				if (this.tabs[this.currentTab] != null)
				{
					ServerRequests.Instance.InitializePremiumPurchaseCall(this.tabs[this.currentTab].EventID, this.currentPremiumChestTier, PremiumPurchaseInitialized);
				}
				else
				{
					this.gameController.PaymentsController.MakePurchase(this.currentlySelectedItem.Details.ItemID, PremiumPurchaseCallback);
				}
			}
			else
			{
				if (this.bonusLootDef != null && !dontShowSpecialCurrencyWarning)
				{
					GameDialogs.Instance.ShowPrettyMessageBox(
						"Purchases with " + GetCurrencyText(currentlySelectedItem) + " don't award the " + this.bonusLootDef.Name + ".",
						"OK", "Cancel", ClickedConfirm);
				}
				else
				{
					this.MakeRubyPurchase();
				}
			}
		}

		/// <summary>
		/// Continues only when the response holds a true "success" and an item is still selected.
		/// </summary>
		private void PremiumPurchaseInitialized(Dictionary<string, object> deserializedResponse)
		{
			if (deserializedResponse != null && deserializedResponse.ContainsKey("success") && SafeRead.Bool(deserializedResponse, "success"))
			{
				if (currentlySelectedItem == null)
					return;

				this.gameController.PaymentsController.MakePurchase(this.currentlySelectedItem.Details.ItemID, PremiumPurchaseCallback);
			}
		}

		protected void ClickedConfirm(bool confirm)
		{
			if (confirm)
			{
				this.MakeRubyPurchase();
			}
		}

		/// <summary>
		/// An event tab spends tokens: the save runs first and then MakeTokenPurchase. The standard
		/// tab spends rubies, needing at least COST. Either path sets waiting and disables buy
		/// until a callback answers.
		/// </summary>
		protected void MakeRubyPurchase()
		{
			// If we're buying from a tab, use the token instead
			if (this.tabs[this.currentTab] != null)
			{
				var tab = this.tabs[this.currentTab];
				if (tab.EventToken != null && tab.EventToken.UserCount >= this.currentlySelectedItem.Details.Cost)
				{
					buyButton.Enabled = false;
					this.claimTries = 3;
					SoundPlayer.Instance.PlaySound(16, 0.5f, true);
					this.waiting = true;

					UserData.Instance.ForceSave(MakeTokenPurchase, true);
				}
				else
				{
					GameDialogs.Instance.ShowPrettyMessageBox("Not Enough Tokens.", "Aww", "Shucks", null, null);
				}
			}
			else
			{
				if (UserData.Instance.RedRubies >= COST)
				{
					buyButton.Enabled = false;
					this.claimTries = 3;
					SoundPlayer.Instance.PlaySound(16, 0.5f, true);
					this.waiting = true;
					UserData.Instance.ChestHandler.BuyJeweledChest(BuyCallback);
				}
				else
				{
					// If you don't have enough rubies, let the player know
					GameDialogs.Instance.ShowPrettyMessageBox("Not Enough Rubies.", "Aww", "Shucks", null, null);
				}
			}
		}

		/// <summary>
		/// Save callback; on a failed save no purchase is sent and waiting is cleared so the dialog
		/// works again.
		/// </summary>
		protected void MakeTokenPurchase(bool ok)
		{
			if (ok)
			{
				UserData.Instance.ChestHandler.BuyEventJeweledChest(this.currentlySelectedItem.Details.EventID, this.currentPremiumChestTier, BuyCallback);
			}
			else
			{
				this.waiting = false;
			}
		}

		/// <summary>
		/// On success the premium chests are claimed and BuyCallback follows. On failure the chests
		/// are cleared, the item list is rebuilt and waiting is cleared.
		/// </summary>
		protected void PremiumPurchaseCallback(bool success = true)
		{
			if (success)
			{
				UserData.Instance.ChestHandler.ClaimPremium(BuyCallback);
			}
			else
			{
				this.ClearChests();

				if (shopDetails.Items != null)
				{
					this.ShopLoaded(this.shopDetails, false);
				}

				this.waiting = false;
			}
		}

		/// <summary>
		/// Stops any earlier retry so only one is ever pending, then runs the claim again after 3
		/// seconds.
		/// </summary>
		protected void TryClaim()
		{
			if (this.claimTimer != null)
			{
				this.claimTimer.Stop();
			}

			// just give the chests and hope for the best.
			this.claimTimer = new SimpleTimer(3f, () => PremiumPurchaseCallback(true));
		}

		/// <summary>
		/// With claimTries 3, up to three retries are scheduled. A failed call also resets the
		/// dialog at once; a retry that succeeds reaches this method again with ok true. On success
		/// every chest still on screen flashes, and waiting stays set until the flashes report
		/// back.
		/// </summary>
		protected void BuyCallback(bool ok, List<UserLootHandler.ChestLootDetails> lootDetails)
		{
			if (!ok && this.claimTries > 0)
			{
				this.claimTries--;
				TryClaim();
			}

			UpdateCurrency();

			if (ok)
			{

				this.lastBuyLootDetails = lootDetails;
				chestFlashes = 0;

				for (int i = 0; i < chests.Count; i++)
				{
					if (chests[i].Parent != null)
					{
						chestFlashes++;
						chests[i].Flash(FinishedFlash);
					}
				}
				Debug.Log("Buy Callback OK, Flashing " + chestFlashes + "Chests");
			}
			else
			{
				this.lastBuyLootDetails = null;
				waiting = false;
				Reset();
				UpdateCurrency();
				Debug.Log("Buy Callback Not OK :(");
			}

		}

		/// <summary>
		/// Runs once per flashed chest. The loot dialog opens on the first call and the shop hides,
		/// and clearing lastBuyLootDetails keeps it from opening twice. Reset waits until the last
		/// flash brings the counter to 0.
		/// </summary>
		protected void FinishedFlash(DropChestAnimation chest)
		{
			this.waiting = false;
			if (chest != null)
			{
				if (chest.Parent != null)
					chest.Parent.removeChild(chest);
			}
			chestFlashes--;

			//This only happens once all Chests have been flashed off the page
			if (chestFlashes == 0)
			{
				Reset();
				UpdateCurrency();
			}

			//Delaying this till after the flash was causing the time where you cant click for the loot dialogs to be over it.
			if (this.lastBuyLootDetails != null && this.lastBuyLootDetails.Count > 0)
			{
				GameDialogs.Instance.ShowOpenChestDialog(this.lastBuyLootDetails);
				this.lastBuyLootDetails = null;

				this.Hide();
			}
		}

		public void ClearSale()
		{
			this.activeSale = null;
			this.salePanel.Visible = false;
		}

		/// <summary>
		/// A sale different from the last one gets a fresh banner list, so banners loaded with the
		/// old graphic are not reused.
		/// </summary>
		public void AddSale(UserSaleHandler.Sale sale)
		{
			this.ClearSale();
			this.activeSale = sale;
			
			if (this.activeSale != this.lastSale && this.lastSale != null)
			{
				this.saleBanners = new List<ShopDialogSaleBanner>();
			}
			
			this.lastSale = sale;

			this.salePanel.Init(sale);

		}

		public void CloseClicked()
		{
			Hide();
		}

		/// <summary>
		/// Also stops the redeem text field from being drawn.
		/// </summary>
		public override void Hide(bool instant = false)
		{
			base.Hide(instant);

			GUIManager.Instance.Remove(this);
		}

		/// <summary>
		/// Starts drawing the redeem field once the dialog has slid in, and reveals any active
		/// sale.
		/// </summary>
		public override void FinishSlide()
		{
			base.FinishSlide();

			GUIManager.Instance.Add(this, this.OnGUI);

			if (activeSale != null)
				RevealSale();
		}

		/// <summary>
		/// Plays a glow flash the size of the sale panel's background over the panel;
		/// SaleRevealFinished removes it afterwards.
		/// </summary>
		protected virtual void RevealSale()
		{
			this.salePanel.Visible = true;
			this.saleReveal.Init(0.5f, (int)this.salePanel.Background.Width, (int)this.salePanel.Background.Height, null, 30, 33);
			this.saleReveal.OnFinish = this.SaleRevealFinished;
			addChild(this.saleReveal);
			this.saleReveal.X = this.salePanel.X;
			this.saleReveal.Y = this.salePanel.Y;

			this.saleReveal.Go();
		}

		private void SaleRevealFinished()
		{
			if (this.saleReveal.Parent != null)
			{
				this.saleReveal.Parent.removeChild(this.saleReveal);
			}
		}

		/// <summary>
		/// Always lays out at the base size, whatever the new resolution.
		/// </summary>
		public override void ResolutionChanged(int width, int height)
		{
			base.ResolutionChanged(width, height);
			Layout(origWidth, origHeight);
		}

		/// <summary>
		/// Refreshes the sale panel only when the time left changes. When the sale runs out it is
		/// cleared, and the current tab is rebuilt without bonuses unless a purchase is waiting.
		/// </summary>
		public override void Update(float timeElapsed)
		{
			base.Update(timeElapsed);

			if (this.activeSale != null)
			{
				if (this.activeSale.TimeLeft != this.lastSaleTime)
				{
					this.lastSaleTime = this.activeSale.TimeLeft;
					this.salePanel.UpdateSaleTime();

					if (this.lastSaleTime <= 0)
					{
						ClearSale();

						if (!this.waiting)
						{
							this.ShowTab(this.currentTab);
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns an empty string for a missing table or key instead of throwing.
		/// </summary>
		protected string GetProperty(string name)
		{
			if (properties == null)
				return string.Empty;

			return properties.ContainsKey(name) ? properties[name] : string.Empty;
		}

		/// <summary>
		/// Sale banner placed on an item button; its amount text is rotated 45 degrees and offset
		/// to sit on the banner's diagonal.
		/// </summary>
		public class ShopDialogSaleBanner : Drawable
		{
			public Drawable AmountText = new Drawable();

			public ShopDialogSaleBanner()
				:
			base()
			{
				addChild(AmountText);

				AmountText.Rotation = 45;
				AmountText.Tint = Color.white;
				AmountText.X = -73;
				AmountText.Y = -19;
			}
		}

		/// <summary>
		/// Dropdown for picking an event chest tier: one selector button plus a button per tier,
		/// opened up or down.
		/// </summary>
		public class ShopDialogEventTierSelector : Drawable
		{
			private class TierButton : DrawableButton
			{
				private int tier;
				public Action<int> OnTierSelected;

				public TierButton()
					:
				base("UIPhone_BuyXLevelsButtonSmall")
				{
					MatchTextSize = false;
					SetWidth(ButtonWidth);
					OnClick = () => 
						{
							if (this.OnTierSelected != null)
								this.OnTierSelected(this.Tier);
						};
				}

				/// <summary>
				/// Setting the tier also relabels the button, so pooled buttons show the right
				/// text.
				/// </summary>
				public int Tier
				{
					get { return tier; }
					set
					{
						tier = value;
						SetButtonText(GetTierDescription(tier), "Grobold14", "left", 1f);
					}
				}
			}

			public enum ExpandDirection
			{
				UP,
				DOWN
			}

			/// <summary>
			/// Static, so tier buttons are shared across all selectors and reused between Init
			/// calls.
			/// </summary>
			private static ObjectPool<TierButton> tierButtonPool = new ObjectPool<TierButton>();

			private DrawableButton selectorButton;
			Dictionary<int, TierButton> tierButtons = new Dictionary<int, TierButton>();
			private static readonly int ButtonWidth = 220;

			public Action<int> OnTierSelected;

			private bool optionsShowing;

			private CrusadersGameController controller;
			private ActiveCampaignData activeCampaignData;

			private ExpandDirection expandDir;
			private int selectedTier;

			/// <summary>
			/// The expand direction picks the selector graphic; ShopDialog uses DOWN.
			/// </summary>
			public ShopDialogEventTierSelector(ExpandDirection expandDir = ExpandDirection.UP)
			{
				this.expandDir = expandDir;

				if (expandDir == ExpandDirection.DOWN)
				{
					selectorButton = new DrawableButton("UIPhone_BuyXLevelsButtonDown");
				}
				else
				{
					selectorButton = new DrawableButton("UIPhone_BuyXLevelsButton");
				}

				selectorButton.SetWidth(ButtonWidth);
				selectorButton.TextOffsetX = -15;
				selectorButton.TextOffsetY = -3;
				selectorButton.OnClick = ToggleOptions;
				selectorButton.MatchTextSize = false;
			}

			private static string GetTierDescription(int tier)
			{
				return tier == 0 ? "All Tiers Event Chests" :
				                   "Tier " + tier + " Event Chests";
			}

			public DrawableButton Button
			{
				get { return selectorButton; }
			}

			/// <summary>
			/// Returns old buttons to the pool, then adds tier 0 and each given tier. tiers must
			/// not contain 0 or repeats, since Dictionary.Add throws on a key already present.
			/// Selecting tier 0 at the end fires OnTierSelected.
			/// </summary>
			public void Init(IEnumerable<int> tiers)
			{
				foreach (var button in tierButtons.Values)
				{
					// Even though we clean up tier buttons when the tab gets swapped,
					// the player can leave the shop without swapping tabs. This
					// prevents leakage of tier buttons.
					button.RemoveFromParent();
					tierButtonPool.ReturnObject(button);
				}

				tierButtons.Clear();

				TierButton basicChest = tierButtonPool.GetNextObject();
				basicChest.Tier = 0;
				basicChest.OnTierSelected = TierSelected;
				tierButtons.Add(0, basicChest);

				foreach (int tier in tiers)
				{
					TierButton chest = tierButtonPool.GetNextObject();
					chest.Tier = tier;
					chest.OnTierSelected = TierSelected;
					tierButtons.Add(tier, chest);
				}

				TierSelected(0);

				addChild(selectorButton);
			}

			public void ToggleOptions()
			{
				if (optionsShowing)
				{
					HideOptions();
				}
				else
				{
					ShowOptions();
				}
			}

			/// <summary>
			/// Stacks every tier except the selected one in ascending order, each overlapping the
			/// last by 2 pixels. With 40-pixel buttons opening down, they sit at +38, +76 and so on
			/// from the selector.
			/// </summary>
			public void ShowOptions()
			{
				var tierY = (int)selectorButton.Y;
				foreach (int tier in tierButtons.Keys.OrderBy(v => v))
				{
					if (tier == selectedTier)
						continue;

					DrawableButton button = tierButtons[tier];

					if(expandDir == ExpandDirection.UP)
					{
						tierY -= (int)(button.Height - 2);
					}
					else if(expandDir == ExpandDirection.DOWN)
					{
						tierY += (int)(button.Height - 2);
					}

					button.Y = tierY;
					addChild(button);
				}

				optionsShowing = true;
			}

			public void HideOptions()
			{
				foreach (DrawableButton level in tierButtons.Values)
				{
					level.RemoveFromParent();
				}

				optionsShowing = false;
			}
			
			/// <summary>
			/// Relabels the selector, closes the list and passes the tier to the listener, which in
			/// ShopDialog is ChestTierSelected.
			/// </summary>
			public void TierSelected(int tier)
			{
				selectedTier = tier;

				selectorButton.SetButtonText(GetTierDescription(tier), "Grobold14", "left", 1f);
				HideOptions();

				if (OnTierSelected != null)
					OnTierSelected(tier);
			}
		}

		protected Dictionary<string, int> chestDropsByGraphicId = new Dictionary<string, int>();
	}
}
