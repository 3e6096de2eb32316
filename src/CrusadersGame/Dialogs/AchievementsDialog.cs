/*
 * Displays the campaign's achievements in a large scrolling panel, with three filter buttons: all,
 * earned and in progress. Init creates the panel once, and it must come before Show, FinishHide
 * and Update, which all use that panel. AddEvents subscribes to achievement unlocks, so newly
 * earned achievements collect in a set that is shared with the panel; the close button empties
 * that set. While the dialog is shown, Update refreshes the panel about once a second using the
 * filter flags that the button handlers set.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using Engine.Dialogs;
using CrusadersGame.GameScreen.UIComponents;
using Engine.Display;
using Engine.Utilities;

using CrusadersGame.GameScreen.UIComponents.BottomBar;
using Engine.Core;
using UnityEngine;


using CrusadersGame.User;
using CrusadersGame.Effects;


namespace CrusadersGame.Dialogs
{
    class AchievementsDialog : Dialog
    {
        Drawable background = new Drawable("UIPhone_TitledBackground");
        DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", string.Empty);
        /// <summary>
        /// English uses an image title, and other languages use yellow localized text. Layout
        /// centres either kind by taking the wider of Width and TextWidth.
        /// </summary>
        Drawable title;

        AchievementsPanelLarge achievementsPanel;
        DrawableButton showAllAchievementsButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
        DrawableButton showEarnedAchievementsButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
        DrawableButton showInProgressAchievementsButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);

        int achievementPanelWidth = 900;
        int achievementPanelHeight = 504;

        /// <summary>
        /// Init hands this same set to the panel by reference, so entries added by
        /// AchievementUnlocked reach the panel without further calls. If the property setter
        /// replaces the set, the panel keeps the old one until the next Init.
        /// </summary>
        HashSet<AchievementDef> recentlyUnlockedAchievements = new HashSet<AchievementDef>();
        CrusadersGameController controller;

        /// <summary>
        /// Update passes these two flags to UpdateList. Both are true for "all", only showUnlocked
        /// is true for "earned", and only showLocked is true for "in progress".
        /// </summary>
        bool showLocked = true;
        bool showUnlocked = true;

        ActiveCampaignData activeCampaignData;

        /// <summary>
        /// Keeps repeated AddEvents calls from subscribing the handler more than once, until
        /// RemoveEvents resets it.
        /// </summary>
        bool eventsAdded = false;

        Action OnCloseCallback;

        public AchievementsDialog(Drawable parentClip) : base(parentClip)
        {
            if (GameSettings.LanguageID == (int)Language.English)
            {
                title = new Drawable("UIPhone_AchievementTitle");
            }
            else
            {
                title = new Drawable();

                title.Tint = Color.yellow;
                title.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("achievement_dialog_title"), "Grobold36");
            }


            addChild(background);
            addChild(title);

            closeButton.MinimumClickRegionSize = 80;

            showAllAchievementsButton.MinimumClickRegionSize = 80;
            showEarnedAchievementsButton.MinimumClickRegionSize = 80;
            showInProgressAchievementsButton.MinimumClickRegionSize = 80;

            showAllAchievementsButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("achievement_category_all"), "Grobold14");
            showEarnedAchievementsButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("achievement_category_earned"), "Grobold14");
            showInProgressAchievementsButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("achievement_category_in_progress"), "Grobold14");

            SetAchievementButtonsState();

            background.NineRect = new Rect(0.49f, 0.79f, 0.5f, 0.8f);
            background.Width = 920;
            background.Height = 585;

            closeButton.OnClick = OnCloseButtonClicked;

            showAllAchievementsButton.OnClick = OnShowAllAchievementsClicked;
            showEarnedAchievementsButton.OnClick = OnShowEarnedAchievementsClicked;
            showInProgressAchievementsButton.OnClick = OnShowLockedAchievementsClicked;

            ClickBackgroundToClose = true;
        }

        /// <summary>
        /// States 0, 1 and 2 select all, earned and in progress. The selected button is drawn at
        /// full alpha and the others at half alpha. Any other value dims all three buttons.
        /// </summary>
        void SetAchievementButtonsState(int state = 0)
	    {
		    float fullAlpha = 1.0f;
            float disabledAlpha = 0.5f;

            showAllAchievementsButton.background.Alpha = (state == 0) ? fullAlpha : disabledAlpha;
		    showEarnedAchievementsButton.background.Alpha = (state == 1) ? fullAlpha : disabledAlpha;
		    showInProgressAchievementsButton.background.Alpha = (state == 2) ? fullAlpha : disabledAlpha;
	    }

	    void OnShowAllAchievementsClicked()
	    {
		    // A filter click that arrives before Init has created the panel does nothing.
		    if (achievementsPanel == null)
		    {
			    return;
		    }

		    showLocked = true;
		    showUnlocked = true;

		    // "All" rebuilds from the campaign data, while the other two filters use the panel's
		    // own unlocked and locked lists.
		    achievementsPanel.Init(controller.ActiveCampaignData);

		    achievementsPanel.SetScrollToTop();

		    SetAchievementButtonsState(0);
	    }

	    void OnShowEarnedAchievementsClicked()
	    {
		    if (achievementsPanel == null)
		    {
			    return;
		    }

		    showLocked = false;
		    showUnlocked = true;

		    achievementsPanel.InitUnlocked();

		    achievementsPanel.SetScrollToTop();

		    SetAchievementButtonsState(1);
	    }

	    void OnShowLockedAchievementsClicked()
	    {
		    if (achievementsPanel == null)
		    {
			    return;
		    }

		    showLocked = true;
		    showUnlocked = false;

		    achievementsPanel.InitLocked();

		    achievementsPanel.SetScrollToTop();

		    SetAchievementButtonsState(2);
	    }

	    void OnCloseButtonClicked()
	    {
		    // Clearing the set here makes isNewStarActive false once the player closes the dialog
		    // with the button.
		    recentlyUnlockedAchievements.Clear();

		    Hide();

            if (OnCloseCallback != null)
            {
                OnCloseCallback();
            }
	    }

	    /// <summary>
	    /// Needs Init to have run, because the panel is used here without a null check.
	    /// </summary>
	    public override void FinishHide()
	    {
		    achievementsPanel.Hide();
		    base.FinishHide();
	    }

        /// <summary>
        /// The campaign reference is stored on every call, but the handler is attached only when it
        /// is not already subscribed.
        /// </summary>
        public void AddEvents(ActiveCampaignData activeCampaignData)
        {
            this.activeCampaignData = activeCampaignData;

            if (!eventsAdded)
            {
                activeCampaignData.EventDispatcher.AchievementUnlocked += AchievementUnlocked;

                eventsAdded = true;
            }
        }

        public void RemoveEvents()
        {
            if (activeCampaignData != null && eventsAdded)
            {
                activeCampaignData.EventDispatcher.AchievementUnlocked -= AchievementUnlocked;

                eventsAdded = false;
            }
        }

        /// <summary>
        /// The callback is replaced on each call, so passing nothing clears it. The panel is
        /// rebuilt and sized to 900 by 504, and the filter is reset to "all".
        /// </summary>
        public void Init(CrusadersGameController controller, Action OnCloseCallback = null)
        {
            this.OnCloseCallback = OnCloseCallback;
            this.controller = controller;

            if (achievementsPanel == null)
            {
                achievementsPanel = new AchievementsPanelLarge(controller);
            }

            achievementsPanel.RecentlyUnlockedAchievements = recentlyUnlockedAchievements;
            achievementsPanel.Init(controller.ActiveCampaignData);
            achievementsPanel.Layout(achievementPanelWidth, achievementPanelHeight);

            showLocked = true;
            showUnlocked = true;

            SetAchievementButtonsState();

            achievementsPanel.SetScrollToTop();
        }

	    public HashSet<AchievementDef> RecentlyUnlockedAchievements
	    {
		    get { return recentlyUnlockedAchievements; }
		    set { recentlyUnlockedAchievements = value; }
	    }

	    /// <summary>
	    /// True while at least one achievement has been unlocked since the set was last cleared or
	    /// replaced.
	    /// </summary>
	    public bool isNewStarActive
	    {
		    get
		    {
			    return recentlyUnlockedAchievements.Count > 0;
		    }
	    }

	    void AchievementUnlocked(ActiveCampaignData e, AchievementDef data)
	    {
		    recentlyUnlockedAchievements.Add(data);
	    }

        public void Show()
        {
            parentClip.addChild(this);

            achievementsPanel.Show(this);

            // Removing the buttons and adding them again puts them after anything that
            // achievementsPanel.Show has just added.
            removeChild(closeButton);
            removeChild(showAllAchievementsButton);
            removeChild(showEarnedAchievementsButton);
            removeChild(showInProgressAchievementsButton);

            addChild(closeButton);
            addChild(showAllAchievementsButton);
            addChild(showEarnedAchievementsButton);
            addChild(showInProgressAchievementsButton);

            ShowDialog();

            Layout();

            DialogManager.Instance.AddDialogToUpdate(this);
        }

        public void Layout()
        {
            // For example, a 920-wide background and 300-wide title text give an X of 310.
            title.X = (background.Width - Math.Max(title.Width, title.TextWidth)) / 2;
            title.Y = 10;

            closeButton.X = background.Width - closeButton.Width - 15;
            closeButton.Y = 12;

            achievementsPanel.X = 17;
            achievementsPanel.Y = 70;

            showAllAchievementsButton.X = 17;
            // Each button is centred vertically on y = 35, inside the 70-pixel strip above the
            // panel, which starts at Y 70.
            showAllAchievementsButton.Y = 35 - showAllAchievementsButton.Height / 2;

            // The buttons run left to right with 10-pixel gaps. For example, if each button is 150
            // wide, they sit at X 17, 177 and 337.
            showEarnedAchievementsButton.X = showAllAchievementsButton.X + showAllAchievementsButton.Width + 10;
            showEarnedAchievementsButton.Y = showAllAchievementsButton.Y;

            showInProgressAchievementsButton.X = showEarnedAchievementsButton.X + showEarnedAchievementsButton.Width + 10;
            showInProgressAchievementsButton.Y = showAllAchievementsButton.Y;
        }

        /// <summary>
        /// Accumulates frame time between panel refreshes.
        /// </summary>
        float timer = 0;

        public override void Update(float timeElapsed)
        {
            timer += timeElapsed;

            // The list refreshes once the accumulated time passes 1 second. Any time beyond 1
            // second is dropped when the timer resets to 0.
            if (timer > 1)
            {
                achievementsPanel.UpdateList(showLocked, showUnlocked);

                timer = 0;
            }
        }
    }
}
