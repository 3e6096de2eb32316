/*
 * Holds the global static layout switches that the game-screen UI reads to choose between a wide
 * web arrangement and a condensed mobile one. SetForWeb and SetForMobile each assign every flag,
 * so whichever ran last decides the whole state regardless of earlier calls. The field
 * initialisers form a separate default set that differs from the web preset in a few flags, such
 * as ShowAdBuff and DedicatedMaxLevelButton. Flags are read at different moments, some only once,
 * so a preset should be applied before the UI that reads it is built.
 */
namespace CrusadersGame.GameScreen
{
	public class UISettings
	{
		/// <summary>
		/// Computed on every read from LargeBottomBarTabs, so it follows the active preset: 30
		/// after SetForWeb, 70 after SetForMobile.
		/// </summary>
		public static float BottomBarTabHeight 
		{
			get
			{
				return (LargeBottomBarTabs) ? 70f : 30f;
			}
		}
		
		//TopBar
		public static bool ShowBuffBar = true;
		public static bool ShowTopBarMenuButtons = true;
		public static bool CondensibleHeroes = false;
		public static bool LargeHeroBox = false;
		public static bool NarrowBottomBar = false;
		public static bool ShowBuffSelectButton = false;
		public static bool CondensedDPSDisplay = false;
        public static bool ShowTopBarBackground = true;

        public static bool ShowAbilitySelectButton = false;
		public static bool ShowSettingsSelectButton = false;
	
		public static bool CondensedMapDisplay = false;
		/// <summary>
		/// Read by UIController on each area change to decide whether the quest popup opens.
		/// </summary>
		public static bool CondensedQuestDisplay = false;
		
		//BottomBar
		public static bool BottomBarHideable = false;
		public static bool LargeBottomBarTabs = false;
		public static bool ShowChestTab = false;
		public static bool ShowTrinketsTab = false;
		public static bool ShowInventoryTab = true;
		public static bool ShowAbilityTab = false;
		/// <summary>
		/// Read only when UIController is constructed; changing it afterwards does not add or
		/// remove the bar.
		/// </summary>
		public static bool ShowAbilityBar = true;
		/// <summary>
		/// The only integer among the switches: 200 by default and on web, 156 on mobile.
		/// </summary>
		public static int BottomBarHeight = 200;
		public static bool ShortBottomBar = false;
		public static bool ShowAchieveTab = false;
		public static bool ShowAchieveStatsTab = false;
		public static bool ShowStatsTab = false;
		public static bool CondensedDailyQuestBox = false;
		
		
		public static bool MobileStyleObjectiveDisplay = false;
		public static bool LargeShopDialog = false;
		public static bool ShowLevelMutliplesButton = false;
		public static bool MobileStyleCampaignSelect = false;
		public static bool UseLargeCard = false;
		public static bool LargeHeroPortrait = false;
		public static bool MobileFormation = false;
		public static bool LargeHeroInfoBox = false;
		public static bool MobileStyleNotifications = false;
		public static bool MobileStyleProTips = false;
		public static bool MobileStyleOpenChest = false;
		public static bool LargeBuffDialog = false;
		public static bool MobileChangeLog = false;
		public static bool LargeCreditsDialog = false;
		public static bool MobileSoftResetWarning = false;
		public static bool CondensedHeroPanel = false;
		/// <summary>
		/// Gates the ad-buff Init in UIController.Init and makes GetAdBuffDisplayPosition return
		/// (0, 0) when off.
		/// </summary>
		public static bool ShowAdBuff = false;
		public static bool UseLargeMessageBox = false;
		public static bool DedicatedMaxLevelButton = false;
		public static bool MobileStyleTalentButtons = false;
        public static bool MobileCampaignWindow = false;
		public static bool LargeChangeLogFont = false;
		/// <summary>
		/// Checked only when UIController first creates its daily-quest box, which is then kept.
		/// </summary>
		public static bool MobileDailyQuestNofication = false;
		public static bool MobileDailyQuestList = false;
		public static bool MobileMissions = false;
		/// <summary>
		/// Web preset: top-bar menu buttons and background, buff bar, inventory, achievement and
		/// stats tabs, a 200-pixel bottom bar with small tabs, the ability bar, ad buff and
		/// max-level button. Every Mobile- and Large-prefixed switch is off except MobileMissions.
		/// </summary>
		public static void SetForWeb()
		{
			CondensibleHeroes = false;
			LargeHeroBox = false;
			NarrowBottomBar = false;
			ShowBuffBar = true;
			ShowBuffSelectButton = false;
			ShowTopBarMenuButtons = true;
			CondensedDPSDisplay = false;
			ShowAbilitySelectButton = false;
			ShowSettingsSelectButton = false;
        		ShowTopBarBackground = true;
			CondensedMapDisplay = false;//cmd true
			CondensedQuestDisplay = false;//cqd true
			BottomBarHideable = false;
			LargeBottomBarTabs = false;//lbt true
			ShowChestTab = false;
			ShowTrinketsTab = false;
			ShowInventoryTab = true;
			ShowAbilityTab = false; //sat true
			ShowAbilityBar = true;
			BottomBarHeight = 200;
			ShortBottomBar = false;
			ShowAchieveTab = true; //sat false
			ShowAchieveStatsTab = false; //sat false
			ShowStatsTab = true; //sat false
			CondensedDailyQuestBox = false;

			MobileStyleObjectiveDisplay = false;   //sod true
			LargeShopDialog = false;   //sod true
			ShowLevelMutliplesButton = false;
			MobileStyleCampaignSelect = false;   //sod true?
			UseLargeCard = false;   //sod true? 
			LargeHeroPortrait = false; //sod true?
			MobileFormation = false; //sod true?
			LargeHeroInfoBox = false;  //sod true
			MobileStyleNotifications = false;  //sod true
			MobileStyleProTips = false; //sod true
			MobileStyleOpenChest = false; //sod true?
			LargeBuffDialog = false; //sod true
			MobileChangeLog = false; //sod true
			LargeCreditsDialog = false; //sod true
			MobileSoftResetWarning = false; //sod true
			CondensedHeroPanel = false; //sod true
			ShowAdBuff = true; //sod false
			UseLargeMessageBox = false; //sod true
			DedicatedMaxLevelButton = true; //sod false
			MobileStyleTalentButtons = false; //sod true
            MobileCampaignWindow = false; //sod true
			LargeChangeLogFont = false; //sod true
			MobileDailyQuestNofication = false; //sod true
			MobileDailyQuestList = false; //sod true
			MobileMissions = true;
		}

		/// <summary>
		/// Mobile preset: condensed hero, DPS, map, quest and daily-quest displays, and buff and
		/// settings select buttons instead of the top-bar menu buttons and buff bar. It uses large
		/// 70-pixel tabs with chest, trinket, ability and achievement-stats tabs and a 156-pixel
		/// short bottom bar without the ability bar. Every Mobile- and Large-prefixed switch is on.
		/// Only NarrowBottomBar, BottomBarHideable, ShowAbilitySelectButton and MobileMissions
		/// match the web preset.
		/// </summary>
		public static void SetForMobile()
		{
			CondensibleHeroes = true;
			LargeHeroBox = true;
			NarrowBottomBar = false;
			ShowBuffBar = false;
			ShowBuffSelectButton = true;
			ShowTopBarMenuButtons = false;
			CondensedDPSDisplay = true;
			ShowAbilitySelectButton = false;
			ShowSettingsSelectButton = true;
          		ShowTopBarBackground = false;
			CondensedMapDisplay = true;
			CondensedQuestDisplay = true;
			BottomBarHideable = false;
			LargeBottomBarTabs = true;
			ShowChestTab = true;
			ShowTrinketsTab = true;
			ShowInventoryTab = false;
			ShowAbilityTab = true;
			ShowAbilityBar = false;
			BottomBarHeight = 156;
			ShortBottomBar = true;
			ShowAchieveStatsTab = true;
			ShowAchieveTab = false;
			ShowStatsTab = false;
			CondensedDailyQuestBox = true;

			MobileStyleObjectiveDisplay = true;
			LargeShopDialog = true;
			ShowLevelMutliplesButton = true;
			MobileStyleCampaignSelect = true;
			UseLargeCard = true;
			LargeHeroPortrait = true;
			MobileFormation = true;
			LargeHeroInfoBox = true;
			MobileStyleNotifications = true;
			MobileStyleProTips = true;
			MobileStyleOpenChest = true;
			LargeBuffDialog = true;
			MobileChangeLog = true;
			LargeCreditsDialog = true;
			MobileSoftResetWarning = true;
			CondensedHeroPanel = true;
			ShowAdBuff = false;
			UseLargeMessageBox = true;
			DedicatedMaxLevelButton = false;
			MobileStyleTalentButtons = true;
            MobileCampaignWindow = true;
			LargeChangeLogFont = true;
			MobileDailyQuestNofication = true;
			MobileDailyQuestList = true;
			MobileMissions = true;
		}

		/// <summary>
		/// Every member is static, so an instance carries no state of its own.
		/// </summary>
		public UISettings ()
		{

		}
	}
}
