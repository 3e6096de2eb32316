/*
 * Gives the game one shared entry point for opening its dialogs and popups. Almost every method
 * takes the same path: it asks DialogManager.Instance.GetDialog for a dialog by its full type-name
 * string on the Dialogs layer, casts the result to the concrete class, and hands it data through
 * Init, Show or both. Most methods then return the dialog so the caller keeps a handle. Several
 * UISettings flags choose between two variants of one dialog, and hiding the soft-reset warning
 * must read the same flag that showing it did. The colored tooltip and the hero swap panel differ:
 * they are fields created once with the singleton and drawn on the manager's UI layer rather than
 * fetched by name.
 */
using Engine.Dialogs;
using CrusadersGame.Dialogs.CampaignSelect;
using CrusadersGame.Dialogs.Crafting;
using CrusadersGame.Dialogs.Event;
using CrusadersGame.Dialogs.KongLink;
using CrusadersGame.Dialogs.News;
using CrusadersGame.Dialogs.OpenChest;
using CrusadersGame.Dialogs.PackageDeals;
using CrusadersGame.Dialogs.RateUs;
using CrusadersGame.Dialogs.SoftReset;
using CrusadersGame.Dialogs.Talent;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GameScreen.UIComponents.BottomBar;
using CrusadersGame.GameScreen.UIComponents.TopBar;
using CrusadersGame.Kong;
using CrusadersGame.SpecialEvent;
using CrusadersGame.User;
using System;
using System.Collections.Generic;

namespace CrusadersGame.Dialogs
{
	/// <summary>
	/// Each lookup pairs a type-name string with a cast to the matching class, and the compiler
	/// checks neither against the other. If GetDialog hands back an object of another type, the
	/// cast throws InvalidCastException only when that line runs, so the string and the cast must
	/// be changed together.
	/// </summary>
	internal class GameDialogs
    {
        /// <summary>
        /// Because the field is volatile, each read goes to memory. A thread that passes the
        /// unlocked outer check in Instance therefore sees the reference another thread assigned
        /// under the lock.
        /// </summary>
        private static volatile GameDialogs _instance;
        /// <summary>
        /// The Instance getter is the only code here that locks on this object.
        /// </summary>
        private static object _lock = new object();
        /// <summary>
        /// Only ShowCampaignSelectDialog assigns this field, and each call overwrites it. It stays
        /// null until that method first runs.
        /// </summary>
        public CampaignSelectDialog campaignSelectDialog;

        /// <summary>
        /// This tooltip is built once along with the singleton, and ShowColoredToolTip and
        /// HideColoredToolTip both reuse it. Because this class owns only this one tooltip object,
        /// every call re-initializes the same instance.
        /// </summary>
        private ColoredGameToolTip ColoredGameToolTip = new ColoredGameToolTip();
        /// <summary>
        /// Like the tooltip, this panel is owned here rather than fetched from DialogManager.
        /// ShowHeroSwapPopup and HideHeroSwapPopup share it.
        /// </summary>
        private HeroSwapSeatPanel heroSwapSeatPanel = new HeroSwapSeatPanel();

        /// <summary>
        /// The constructor is private, so the only way to get a GameDialogs is through Instance.
        /// </summary>
        private GameDialogs()
        {
        }

        /// <summary>
        /// Uses double-checked locking. The first caller finds _instance null, takes the lock,
        /// checks again, and creates the object. Later callers see a non-null value and return it
        /// without locking.
        /// </summary>
        public static GameDialogs Instance
        {
            get {
                // This unlocked check keeps every call after the first from paying for the lock.
                if (_instance == null) {
                    lock (_lock) {
                        // The second check is needed because two threads can both pass the outer
                        // check before either takes the lock. Without it, the thread that enters
                        // second would replace the first instance with a new one.
                        if (_instance == null) {
                            _instance = new GameDialogs();
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// UseLargeMessageBox decides which box is used, and both branches pass the same arguments
        /// to Show. The optional callback and controller default to null and are passed on as
        /// given.
        /// </summary>
        public Dialog ShowPrettyMessageBox(string message, string okText, string closeText, MessageBox.MessageBoxCallback callbackFunction = null, CrusadersGameController controller = null) {
            MessageBox newMessageBox;

            if (UISettings.UseLargeMessageBox) {
                // The MessageBoxLarge result is stored in a MessageBox variable, which the
                // language allows only because MessageBoxLarge converts to MessageBox. That is why
                // one return statement serves both branches.
                newMessageBox = (MessageBoxLarge)DialogManager.Instance.GetDialog("Engine.Dialogs.MessageBoxLarge", DialogManager.UseLayer.Dialogs);
                newMessageBox.Show(message, okText, closeText, callbackFunction, null, null, controller);
            }
            else {
                newMessageBox = (MessageBox)DialogManager.Instance.GetDialog("Engine.Dialogs.MessageBox", DialogManager.UseLayer.Dialogs);
                newMessageBox.Show(message, okText, closeText, callbackFunction, null, null, controller);
            }						

            return newMessageBox;
        }

        /// <summary>
        /// Init receives the user data before Show is called, so the dialog has its data before it
        /// is displayed.
        /// </summary>
        public Dialog ShowChangelogDialog(UserData userData) {
            var dialog = (ChangelogDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.ChangelogDialog", DialogManager.UseLayer.Dialogs);
            dialog.Init(userData);
            dialog.Show();
            return dialog;
        }

        /// <summary>
        /// The message goes straight to Show, with no separate Init step.
        /// </summary>
        public Dialog ShowLoadingError(string message) {
            var dialog = (LoadingExceptionDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.LoadingExceptionDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show(message);
            return dialog;
        }

        public Dialog ShowNewsDialog(UserData userData) {
            var dialog = (NewsDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.News.NewsDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show(userData);
            return dialog;
        }

        public Dialog ShowPlayHistoryDialog(UserData userData)
        {
            var dialog = (PlayHistoryDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.PlayHistoryDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show();
            return dialog;
        }

        public Dialog ShowGuidebookDialog() {
            var dialog = (GuidebookDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.GuidebookDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show();
            return dialog;
        }

        /// <summary>
        /// The bool callback is handed to the dialog exactly as the caller passed it.
        /// </summary>
        public Dialog ShowAbandonCampaignDialog(Action<bool> callback) {
            var dialog = (AbandonCampaignDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.AbandonCampaignDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show(callback);
            return dialog;
        }

        /// <summary>
        /// When MobileSoftResetWarning is set, the full-screen variant is shown and the method
        /// returns early. Otherwise control falls through to the regular dialog, and both variants
        /// receive the same resetInfo and callback.
        /// </summary>
        public Dialog ShowSoftResetWarningBox(UserResetHandler.ResetInfo resetInfo, Action<bool> callback) {
            if (UISettings.MobileSoftResetWarning)
            {
                var f = (SoftResetWarningDialogFullScreen)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.SoftReset.SoftResetWarningDialogFullScreen", DialogManager.UseLayer.Dialogs);
                f.Show(resetInfo, callback);
                return f;
            }
            // Regular
            var d = (SoftResetWarningDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.SoftReset.SoftResetWarningDialog", DialogManager.UseLayer.Dialogs);
            d.Show(resetInfo, callback);
            return d;
        }

        /// <summary>
        /// This method looks up the dialog with the same flag and type names as
        /// ShowSoftResetWarningBox. If MobileSoftResetWarning changes between the show and the
        /// hide, this method asks for the other variant.
        /// </summary>
        public void HideSoftResetWarningBox() {
            if (UISettings.MobileSoftResetWarning)
            {
                // Mobile
                var f = (SoftResetWarningDialogFullScreen)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.SoftReset.SoftResetWarningDialogFullScreen", DialogManager.UseLayer.Dialogs);
                f.Hide(false);
                return;
            }
            // Regular
            var d = (SoftResetWarningDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.SoftReset.SoftResetWarningDialog", DialogManager.UseLayer.Dialogs);
            d.Hide(false);
        }

        public Dialog ShowRateUsDialog() {
            var dialog = (RateUsDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.RateUs.RateUsDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show();
            return dialog;
        }

        /// <summary>
        /// The title, message, OK text and optional bool callback all go to the dialog's Show in
        /// one call.
        /// </summary>
        public Dialog ShowGuidebookMessageBox(string title, string message, string okText, Action<bool> callbackFunction = null) {
            var dialog = (GuidebookMessageBox)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.GuidebookMessageBox", DialogManager.UseLayer.Dialogs);
            dialog.Show(title, message, okText, callbackFunction);
            return dialog;
        }

        /// <summary>
        /// Init receives the hero, the controller and levelUpAmount before Show places the panel at
        /// x and y.
        /// </summary>
        public Dialog ShowHeroInfoPanelDialog(Hero hero, CrusadersGameController gameController, float x, float y, int levelUpAmount, Action<Hero> heroInitCallback = null) {
            var dialog = (HeroInfoDialogPanel)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.HeroInfoDialogPanel", DialogManager.UseLayer.Dialogs);
            dialog.Init(hero, gameController, levelUpAmount);
            dialog.Show(x, y);
            return dialog;
        }

        /// <summary>
        /// The controller is given through Init before the dialog is shown.
        /// </summary>
        public Dialog ShowBuffDialog(CrusadersGameController gameController) {
            var dialog = (BuffDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.BuffDialog", DialogManager.UseLayer.Dialogs);
            dialog.Init(gameController);
            dialog.Show(-1);
            return dialog;
        }

        /// <summary>
        /// Order matters here: Init binds the controller, UpdateDisplay fills in the talent data,
        /// and only then does Show open the window at the click point. The method returns the
        /// concrete window type, so callers can reach its own members such as UpdateDisplay.
        /// </summary>
        public TalentMobilePurchaseWindow ShowMobileTalentPurchaseWindow(CrusadersGameController gameController, ToolTipData toolTipData, int talentID, int lvl, TalentPurchaseButton button, bool buttonEnabled, bool maxedOut, int clickX, int clickY) {
            var dialog = (TalentMobilePurchaseWindow)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.Talent.TalentMobilePurchaseWindow", DialogManager.UseLayer.Dialogs);
            dialog.Init(gameController);
            dialog.UpdateDisplay(toolTipData, talentID, lvl, button, buttonEnabled, maxedOut);
            dialog.Show(clickX, clickY);
            return dialog;
        }

        /// <summary>
        /// Follows the Init-then-Show pattern, with the controller as the only input.
        /// </summary>
        public Dialog ShowAbilitiesDialog(CrusadersGameController gameController) {
            var dialog = (AbilitiesDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.AbilitiesDialog", DialogManager.UseLayer.Dialogs);
            dialog.Init(gameController);
            dialog.Show();
            return dialog;
        }

        /// <summary>
        /// The dialog gets the controller through Init before it is shown.
        /// </summary>
        public Dialog ShowSettingsDialog(CrusadersGameController gameController) {
            var dialog = (SettingsDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.SettingsDialog", DialogManager.UseLayer.Dialogs);
            dialog.Init(gameController);
            dialog.Show();
            return dialog;
        }

        /// <summary>
        /// Init receives the controller before the dialog is shown.
        /// </summary>
        public Dialog ShowLinkedAccountDialog(CrusadersGameController controller) {
            var dialog = (LinkedAccountDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.LinkedAccountDialog", DialogManager.UseLayer.Dialogs);
            dialog.Init(controller);
            dialog.Show();
            return dialog;
        }

        /// <summary>
        /// The user data is passed through Init before Show.
        /// </summary>
        public Dialog ShowLinkInfoDialog(UserData userData) {
            var dialog = (LinkInfoDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.LinkInfoDialog", DialogManager.UseLayer.Dialogs);
            dialog.Init(userData);
            dialog.Show();
            return dialog;
        }

        /// <summary>
        /// Init receives both the controller and the ability definition, then the dialog is shown.
        /// </summary>
        public Dialog ShowAbilityInfoDialog(CrusadersGameController gameController, Defs.AbilityDef abilityDef) {
            var dialog = (AbilityInfoDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.AbilityInfoDialog", DialogManager.UseLayer.Dialogs);
            dialog.Init(gameController, abilityDef);
            dialog.Show();
            return dialog;
        }

        /// <summary>
        /// The optional close callback is passed into Init together with the controller, not into
        /// Show.
        /// </summary>
        public Dialog ShowAchievementsDialog(CrusadersGameController gameController, Action OnCloseCallback = null) {
            var dialog = (AchievementsDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.AchievementsDialog", DialogManager.UseLayer.Dialogs);
            dialog.Init(gameController, OnCloseCallback);
            dialog.Show();
            return dialog;
        }

        /// <summary>
        /// The dictionary of buff boxes, keyed by string, goes to Init. Show then places the dialog
        /// at x and y.
        /// </summary>
        public Dialog ShowBuffDetailsDialog(CrusadersGameController gameController, Dictionary<string, List<ActiveBuffBox>> buffBoxes, float x, float y) {
            var dialog = (ActiveBuffsDetailsDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.ActiveBuffsDetailsDialog", DialogManager.UseLayer.Dialogs);
            dialog.Init(gameController, buffBoxes);
            dialog.Show(x, y);
            return dialog;
        }

        public Dialog ShowCreditsDialog() {
            var dialog = (CreditsDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.CreditsDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show();
            return dialog;
        }

        /// <summary>
        /// The callback is typed to receive a string, and it is handed to Init along with the
        /// title.
        /// </summary>
        public Dialog ShowSingleLineInputBox(string title, Action<string> callbackFunction=null)
        {
            SingleLineInputBox dialog = (SingleLineInputBox)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.SingleLineInputBox", DialogManager.UseLayer.Dialogs);
            dialog.Init(title, callbackFunction);
            dialog.Show();
            return dialog;
        }

        /// <summary>
        /// MobileStyleCampaignSelect picks either the alternate or the standard campaign select
        /// dialog. Both variants receive the same objective status, callback and allowClose values.
        /// </summary>
        public Dialog ShowCampaignSelectDialog(List<UserObjectiveHandler.ObjectiveStatusData> objectiveStatus, Action callbackFunction=null, bool allowClose=false, int startx = 0, int starty = 0)
        {
            Dialog dialog = null;
            if (UISettings.MobileStyleCampaignSelect)
            {
                dialog = (CampaignSelectAltDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.CampaignSelect.CampaignSelectAltDialog", DialogManager.UseLayer.Dialogs);
                ((CampaignSelectAltDialog)dialog).Show(objectiveStatus, callbackFunction, allowClose);
            } else
            {
                dialog = (CampaignSelectDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.CampaignSelect.CampaignSelectDialog", DialogManager.UseLayer.Dialogs);
                ((CampaignSelectDialog)dialog).Show(objectiveStatus, callbackFunction, allowClose);
            }
            // Stores whichever dialog was just shown in the public field, replacing any earlier
            // one.
            campaignSelectDialog = (CampaignSelectDialog)dialog;
            return dialog;
        }

        /// <summary>
        /// Fetches the same SettingsDialog type name that ShowSettingsDialog uses.
        /// </summary>
        public Dialog ShowSettingsDropDownDialog(float x, float y, Action<bool> callbackFunction=null)
        {
            var dialog = (SettingsDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.SettingsDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show();
            return dialog;
        }  

        /// <summary>
        /// The Missions types are written out in full because no using directive imports
        /// CrusadersGame.Dialogs.Missions.
        /// </summary>
        public Dialog ShowMissionDialog(CrusadersGameController controller, ActiveCampaignData acd) {
            var dialog = (CrusadersGame.Dialogs.Missions.MissionDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.Missions.MissionDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show(controller, acd);
            return dialog;
        }       

        /// <summary>
        /// This single-mission overload passes null where the list overload passes its whole list.
        /// </summary>
        public Dialog ShowCompleteMissionDialog(CrusadersGameController controller, Defs.MissionDef def) {
            var dialog = (CrusadersGame.Dialogs.Missions.CompleteMissionDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.Missions.CompleteMissionDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show(def, controller, null);
            return dialog;
        }

        /// <summary>
        /// For a list of three defs, Show receives defs[0] as the main def along with all three in
        /// the list. When defs is null or empty, the dialog is still fetched and returned, but Show
        /// is never called on it.
        /// </summary>
        public Dialog ShowCompleteMissionDialog(CrusadersGameController controller, List<Defs.MissionDef> defs) {
            var dialog = (CrusadersGame.Dialogs.Missions.CompleteMissionDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.Missions.CompleteMissionDialog", DialogManager.UseLayer.Dialogs);
            if (defs != null && defs.Count > 0) {
                var def = defs[0];
                dialog.Show(def, controller, defs);
            }
            return dialog;

        }
        
        /// <summary>
        /// Only the controller is passed, straight to Show.
        /// </summary>
        public Dialog ShowCompleteAllMissionsDialog(CrusadersGameController controller) {
            var dialog = (CrusadersGame.Dialogs.Missions.CompleteAllMissionsDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.Missions.CompleteAllMissionsDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show(controller);
            return dialog;
        }

        /// <summary>
        /// The deal details, the notification and the bool callback all go to Show in one call.
        /// </summary>
        public Dialog ShowPackageDealsDialog(UserPackageDealsHandler.PackageDealDetails def, StackDisplayNotificationBase notification, Action<bool> callback) {
            var dialog =  (PackageDealsDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.PackageDeals.PackageDealsDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show(def, notification, callback);
            return dialog;
        }

        /// <summary>
        /// LargeShopDialog picks between the full-screen and regular shop. Because var gives the
        /// conditional expression no target type, it compiles only if one of the two classes
        /// converts to the other. The single Show call then binds to that shared type.
        /// </summary>
        public Dialog ShowShopDialog(ActiveCampaignData activeCampaign, CrusadersGameController gameController, SpecialEventHandler loadForEvent=null) {
            var dialog =
                UISettings.LargeShopDialog ?
                    (ShopDialogFullScreen)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.ShopDialogFullScreen", DialogManager.UseLayer.Dialogs) :
                    (ShopDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.ShopDialog", DialogManager.UseLayer.Dialogs);


            dialog.Show(activeCampaign, gameController, loadForEvent);
            return dialog;
        }

        /// <summary>
        /// The loot list defaults to null and is passed to Show unchanged.
        /// </summary>
        public Dialog ShowOpenChestDialog(List<UserLootHandler.ChestLootDetails> loot=null)
        {
            var dialog = (OpenChestDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.OpenChestDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show(loot);
            return dialog;
        }

        /// <summary>
        /// After Show, this method also passes the dialog to DialogManager.AddDialogToUpdate. No
        /// other method in this class makes that call.
        /// </summary>
        public Dialog ShowSpecialEventDialog(SpecialEventHandler specialEvent)
        {
            var dialog = (SpecialEventDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.Event.SpecialEventDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show(specialEvent);
            DialogManager.Instance.AddDialogToUpdate(dialog);
            return dialog;
        }    

        /// <summary>
        /// Init receives the event handler before the FAQ dialog is shown.
        /// </summary>
        public Dialog ShowSpecialEventFAQDialog(SpecialEventHandler specialEvent) {
            var dialog = (EventFAQDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.Event.EventFAQDialog", DialogManager.UseLayer.Dialogs);
            dialog.Init(specialEvent);
            dialog.Show();
            return dialog;
        }

        /// <summary>
        /// Init loads the tooltip data first, and then Show draws the shared tooltip on the
        /// manager's UI layer at x and y.
        /// </summary>
        public void ShowColoredToolTip(ToolTipData data, int x, int y)
        {
            ColoredGameToolTip.Init(data);
            ColoredGameToolTip.Show(DialogManager.Instance.GetUILayer(), x, y);
        }

        /// <summary>
        /// Returns the concrete GoldDoubledMessage type rather than Dialog.
        /// </summary>
        public GoldDoubledMessage ShowGoldDoubledMessage(double gold)
        {
            var dialog = (GoldDoubledMessage)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.GoldDoubledMessage", DialogManager.UseLayer.Dialogs);
            dialog.Show(gold);
            return dialog;
        }

        /// <summary>
        /// Both idol counts and the bool callback go to Show unchanged.
        /// </summary>
        public IdlesAdBuffPrompt ShowIdlesAdBuffPrompt(int idols, int adIdols, Action<bool> callback)
        {
            var dialog = (IdlesAdBuffPrompt)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.IdlesAdBuffPrompt", DialogManager.UseLayer.Dialogs);
            dialog.Show(idols, adIdols, callback);
            return dialog;
        }

        /// <summary>
        /// The argument order changes between calls. showObjectiveAlreadyActiveWarning is the
        /// second parameter here but the last argument to Init. parentDialog, startX and startY are
        /// passed to both Init and Show.
        /// </summary>
        public CampaignMobileObjectivesDialog ShowMobileCampaignObjectivesPopout(Defs.ObjectiveDef def, bool showObjectiveAlreadyActiveWarning, bool fromTopBar, CampaignSelectDialog parentDialog, int startX, int startY)
        {
            CampaignMobileObjectivesDialog newDialog = (CampaignMobileObjectivesDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.CampaignSelect.CampaignMobileObjectivesDialog", DialogManager.UseLayer.Dialogs);
            newDialog.Init(def, fromTopBar, parentDialog, startX, startY, showObjectiveAlreadyActiveWarning);
            newDialog.Show(parentDialog, startX, startY);
            return newDialog;
        }

        /// <summary>
        /// The seconds away and the gold amount are passed to Show together.
        /// </summary>
        public WelcomeBackDialog ShowWelcomeBackDialog(int secondsAway, double goldAmount)
        {
            var dialog = (WelcomeBackDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.WelcomeBackDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show(secondsAway,goldAmount);
            return dialog;
        }

        /// <summary>
        /// Follows the same fetch-cast-show path, using the fully qualified Admin type name.
        /// </summary>
        public CrusadersGame.Dialogs.Admin.AdminDialog ShowAdminDialog()
        {
            var dialog = (CrusadersGame.Dialogs.Admin.AdminDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.Admin.AdminDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show();
            return dialog;
        }

        /// <summary>
        /// Hides the same tooltip object that ShowColoredToolTip filled, and does not touch
        /// DialogManager.
        /// </summary>
        public void HideColoredToolTip()
        {
            ColoredGameToolTip.Hide();
        }

        /// <summary>
        /// Init receives the hero and the controller, while levelUpAmount goes to Show.
        /// HeroInfoDialogPanel takes it through Init instead. The panel is drawn on the UI layer at
        /// x and y.
        /// </summary>
        public void ShowHeroSwapPopup(Hero hero, CrusadersGameController gameController, int x, int y, int levelUpAmount)
        {
            heroSwapSeatPanel.Init(hero, gameController);
            heroSwapSeatPanel.Show(DialogManager.Instance.GetUILayer(), x, y, levelUpAmount);
        }

        /// <summary>
        /// Hides the owned swap panel, passing null to its Hide.
        /// </summary>
        public void HideHeroSwapPopup()
        {
            heroSwapSeatPanel.Hide(null);
        }

        /// <summary>
        /// Returns nothing, so the caller learns that the dialog closed only through onDismiss.
        /// </summary>
        public void ShowEarnedChestDialog(CrusadersGame.Dialogs.EarnChest.EarnedChest dialogChest, CrusadersGame.Defs.ChestTypeDef type, System.Action onDismiss)
        {
            var dialog = (CrusadersGame.Dialogs.EarnChest.EarnedChestDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.EarnChest.EarnedChestDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show(dialogChest, type, onDismiss);
        }
		
		/// <summary>
		/// Shows the large stats dialog for the given campaign data and returns no handle.
		/// </summary>
		public void ShowStatsDialog(ActiveCampaignData activeCampaignData)
        {
            StatsDialogLarge statsDialog = (StatsDialogLarge)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.StatsDialogLarge", DialogManager.UseLayer.Dialogs);
            statsDialog.Show(activeCampaignData);
        }

        /// <summary>
        /// The controller goes directly to Show; there is no separate Init.
        /// </summary>
        public void ShowTalentDialog(CrusadersGameController gameController)
        {
            TalentDialog dialog = (TalentDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.TalentDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show(gameController);
        }

        /// <summary>
        /// The controller and the event handler are passed to Show together.
        /// </summary>
        public void ShowPromoDialog(CrusadersGameController gameController, SpecialEventHandler specialEvent)
        {
            PromoDialog dialog = (PromoDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.PromoDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show(gameController, specialEvent);
        }

        /// <summary>
        /// Loot is accepted as any IEnumerable and passed to Show with the chest type, the amount
        /// and the callback.
        /// </summary>
        public void ShowMultiChestOpenDialog(Defs.ChestTypeDef chestTypeId, int amount, IEnumerable<UserLootHandler.ChestLootDetails> loot, Action callbackFunction)
        {
            MultiChestOpenDialog dialog = (MultiChestOpenDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.MultiChestOpenDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show(chestTypeId, amount, loot, callbackFunction);
        }

        /// <summary>
        /// The parent chest stack is passed along so the dialog receives it with the chest type.
        /// </summary>
        public void ShowMultiChestAmountDialog(Defs.ChestTypeDef chestType, ChestStack parentStack)
        {
            MultiChestAmountDialog dialog = (MultiChestAmountDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.MultiChestAmountDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show(chestType, parentStack);
        }

        /// <summary>
        /// No input is given; the dialog is fetched and shown.
        /// </summary>
        public void ShowBuffUpDialog()
        {
            BuffUpDialog dialog = (BuffUpDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.BuffUpDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show();
        }

        /// <summary>
        /// Shows the language selection dialog with no arguments and returns no handle.
        /// </summary>
        public void ShowSelectLanguageDialog()
        {
            SelectLanguageDialog dialog = (SelectLanguageDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.SelectLanguageDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show();
        }

        /// <summary>
        /// This callback takes two bools, unlike the single-bool callbacks elsewhere in this class.
        /// Both account info objects go to Show.
        /// </summary>
        public void ShowKongLinkDialog(CrusadersGameController controller, KongAccountInfo kongInfo, KongInternalAccountInfo internalInfo, Action<bool, bool> callbackFunction)
        {
            KongLinkDialog dialog = (KongLinkDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.KongLink.KongLinkDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show(controller, kongInfo, internalInfo, callbackFunction);
        }

        /// <summary>
        /// The callback receives a KongLinkChooserDialog.LinkChoice value rather than a bool.
        /// </summary>
        public void ShowKongLinkChooserDialog(CrusadersGameController controller, KongAccountInfo kongInfo, KongInternalAccountInfo internalInfo, Action<KongLinkChooserDialog.LinkChoice> callbackFunction)
        {
            KongLinkChooserDialog dialog = (KongLinkChooserDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.KongLink.KongLinkChooserDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show(controller, kongInfo, internalInfo, callbackFunction);
        }

        /// <summary>
        /// The description comes in as a text key string, which is passed to Show along with the
        /// controller and callback.
        /// </summary>
        public void ShowPermissionsDialog(CrusadersGameController controller, string descTextKey, Action<PermissionsDialog.PermissionsDialogResult> callbackFunction)
        {
            PermissionsDialog dialog = (PermissionsDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.PermissionsDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show(controller, descTextKey, callbackFunction);
        }

        /// <summary>
        /// This dialog's callback also uses PermissionsDialog.PermissionsDialogResult, so both
        /// permission dialogs report through the same result type.
        /// </summary>
        public void ShowPermissionsRisksDialog(CrusadersGameController controller, string risksTextKey, Action<PermissionsDialog.PermissionsDialogResult> callbackFunction)
        {
            PermissionsRisksDialog dialog = (PermissionsRisksDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.PermissionsRisksDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show(controller, risksTextKey, callbackFunction);
        }

        /// <summary>
        /// The bool callback is the only input passed to Show.
        /// </summary>
        public void ShowGameCenterRequiredDialog(Action<bool> callbackFunction)
        {
            GameCenterRequiredDialog dialog = (GameCenterRequiredDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.GameCenterRequiredDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show(callbackFunction);
        }

        /// <summary>
        /// The handler, the group notification and the list of deal details are handed to Show
        /// together.
        /// </summary>
        public void ShowPackageDealSelectorDialog(UserPackageDealsHandler handler, StackDisplayNotificationBase groupNotification, List<UserPackageDealsHandler.PackageDealDetails> details, Action callbackFunction)
        {
            PackageDealSelectorDialog dialog = (PackageDealSelectorDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.PackageDeals.PackageDealSelectorDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show(handler, groupNotification, details, callbackFunction);
        }

        /// <summary>
        /// Passes the controller and the callback to Show and returns nothing.
        /// </summary>
        public void ShowCraftingDialog(CrusadersGameController controller, Action callbackFunction)
        {
            CraftingDialog Dialog = (CraftingDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.Crafting.CraftingDialog", DialogManager.UseLayer.Dialogs);
            Dialog.Show(controller, callbackFunction);
        }

        /// <summary>
        /// The campaign data, the loot definition and the bool callback go to Show.
        /// </summary>
        public void ShowDisenchantDialog(ActiveCampaignData acd, Defs.LootDef lootDef, Action<bool> callbackFunction)
        {
            DisenchantDialog dialog = (DisenchantDialog)DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.Crafting.DisenchantDialog", DialogManager.UseLayer.Dialogs);
            dialog.Show(acd, lootDef, callbackFunction);
        }

        /// <summary>
        /// Hands the whole job to DialogManager. This class keeps no state of its own about which
        /// dialogs are open.
        /// </summary>
        public void DismissReloadDialogs()
        {
            DialogManager.Instance.DismissReloadDialogs();
        }
    }
}
