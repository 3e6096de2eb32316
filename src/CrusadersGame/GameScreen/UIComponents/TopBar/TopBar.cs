/*
 * Builds and drives the game screen's top bar: the damage and gold readout, objective, quest, map,
 * buff controls and the next-area arrow. The constructor picks each display's variant from
 * UISettings flags and adds the chosen children. Init subscribes to campaign buff events only
 * once, then removes the buff controls and re-adds them through tutorial-done callbacks that Clear
 * can cancel. Layout positions everything from the background's measured widths. The area-complete
 * banner and the next-area arrow each reuse one SimpleTween and chain their steps by reassigning
 * its OnFinish.
 */
using System;
using System.Timers;
using UnityEngine;
using Engine.Display;
using Engine.Utilities;
using Engine.Dialogs;
using CrusadersGame.Dialogs;
using CrusadersGame.User;
using CrusadersGame.Defs;
using Engine.Core;
using Engine;


namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
	public class TopBar : Drawable {

        /// <summary>
        /// Toggle button wired to TransitionToNextArea in the constructor; it and
        /// highestAreaArrowButton take turns as the only button inside nextAreaArrowHolder.
        /// </summary>
        private DrawableButton nextAreaArrowButton = new DrawableButton( "CampaignDialog_MapIcon_Arrow_Clip", "" );
        private DrawableButton highestAreaArrowButton = new DrawableButton("AreaCompleteArrowGreen", "");
        /// <summary>
        /// The holder is what gets positioned, tweened and exposed through NextAreaArrow; the arrow
        /// buttons move with it as its children.
        /// </summary>
        private Drawable nextAreaArrowHolder = new DrawableButton("CampaignDialog_MapIcon_Arrow_Clip", "");
        /// <summary>
        /// Holds either areaCompleteText or sprintText, never both, so scaling, rotation and fading
        /// act on the pair as one unit.
        /// </summary>
        private Drawable areaCompleteHolder = new Drawable();
        private Drawable areaCompleteText = new Drawable();
        private Drawable sprintText = new Drawable();
        private TopBarBackground background = new TopBarBackground();
        private TopBarQuickMenu quickmenu = new TopBarQuickMenu();
        private BuffsQuickMenu buffQuickMenu = new BuffsQuickMenu(null, false);
        private ActiveBuffsBar activeBuffBar = new ActiveBuffsBar();
        /// <summary>
        /// Shared by the arrow's slide-in, bobbing and hide steps; each Init replaces whichever
        /// tween was running, so only one arrow motion is active at a time.
        /// </summary>
        private SimpleTween arrowAnim = new SimpleTween();
        /// <summary>
        /// Reused by every step of the area-complete banner sequence; each step re-initialises it.
        /// </summary>
        private SimpleTween areaCompleteTextAnim = new SimpleTween();
       
        /// <summary>
        /// Placeholder defaults; Layout overwrites both with half the screen width and the screen
        /// width minus the holder's width.
        /// </summary>
        private float nextAreaArrowStartPos = 400;
        private float nextAreaArrowEndPos = 700;
        private CrusadersGameController gameController;
        /// <summary>
        /// Set only by UpdateDisplay and read by TransitionToNextArea, so UpdateDisplay must run
        /// before the next-area arrow can be clicked.
        /// </summary>
        private AreaLevel areaLevel;
        private DpsDisplay dpsDisplay;
        private TopBarObjectiveDisplay objectiveDisplay;
        private TopBarQuestDisplay questDisplay;
        /// <summary>
        /// Only one of map and condensedMap is created, chosen by UISettings.CondensedMapDisplay;
        /// the other stays null, which is why Layout and the update methods test both for null.
        /// </summary>
        private MapDisplay map;
        private CondensedMapDisplay condensedMap;

		/// <summary>
		/// The buff, skill and settings buttons and the glow are created only when their UISettings
		/// flag is on; otherwise they stay null.
		/// </summary>
		private DrawableButton buffButton;
		/// <summary>
		/// Badge shown on the buff button when the buff inventory changes.
		/// </summary>
		private StarItem starItem = new StarItem(false);
		private Drawable buffButtonGlow;

		private DrawableButton skillsButton;
		private DrawableButton settingsButton;

		public TopBar(CrusadersGameController gameController)
		{
			this.gameController = gameController;
			sprintText.LoadFromGraphicName("SprintText", -1, -1);
			// English loads a ready-made graphic and overrides the banner scales to 1.5 then 1;
			// every other language keeps the field defaults of 2.2 then 1.5 and builds the text
			// from a text define.
			if (GameSettings.LanguageID == (int) Language.English)
			{
				areaCompleteText.LoadFromGraphicName("AreaCompleteText", -1, -1);
				areaCompleteStartScale = 1.5f;
				areaCompleteEndScale = 1f;
			}
			else
			{
				areaCompleteText.addChild(areaCompleteShadow);
				areaCompleteText.addChild(areaComplete);
				areaComplete.SetTint(new Color(1f, 0.917f, 0f));
				areaCompleteShadow.Tint = Color.black;
				areaComplete.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("area_complete_text"), "Grobold36", "left", 1f);
				areaCompleteShadow.SetText(areaComplete.GetText(), "Grobold36", "left", 1f);
				// Centres the text on the holder's origin so scaling and the shake rotate around
				// its middle; for example, a 200 by 40 text sits at X -100, Y -20, and the shadow
				// at -98, -18.
				areaComplete.X = -areaComplete.TextWidth / 2f;
				areaComplete.Y = -areaComplete.TextHeight / 2f;
				areaCompleteShadow.X = areaComplete.X + 2f;
				areaCompleteShadow.Y = areaComplete.Y + 2f;
			}

			if (UISettings.CondensedDPSDisplay)
			{
				dpsDisplay = new CondensedDpsDisplay(gameController);
			}
			else
			{
				dpsDisplay = new DpsDisplayLarge(gameController);
			}

			if (UISettings.CondensedQuestDisplay)
			{
				questDisplay = new CondensedQuestDisplay(gameController);
			}
			else
			{
				questDisplay = new TopBarQuestDisplay(gameController);
			}

			if (UISettings.MobileStyleObjectiveDisplay)
			{
				objectiveDisplay = new TopBarObjectiveDisplay(gameController, "UIPhone_Topbar_QuestContainer");
				objectiveDisplay.SetSize(96, 100, -5);
			}
			else
			{
				objectiveDisplay = new TopBarObjectiveDisplay(gameController, "QuestDisplayIconBG");
			}

			// Children are drawn in the order added, so the background goes first to sit under
			// everything else.
			if (UISettings.ShowTopBarBackground)
			{
				addChild(background);
			}
			addChild(dpsDisplay);
			if (UISettings.ShowTopBarMenuButtons)
			{
				addChild(quickmenu);
			}
			if (UISettings.ShowBuffBar)
			{
				addChild(buffQuickMenu);
			}
			addChild(objectiveDisplay);
			addChild(questDisplay);

			if (UISettings.CondensedMapDisplay)
			{
				condensedMap = new CondensedMapDisplay(gameController);
				addChild(condensedMap);
			}
			else
			{
				map = new MapDisplay(gameController, "MapNodeUI", "YellowArrowButton", "NextAreaArrow", "Cape_Back_SkullShield", 1);
				addChild(map);
			}

			if (UISettings.ShowBuffSelectButton)
			{
				buffButton = new DrawableButton("UIPhone_BuffButton", "");
				buffButton.OnClick = OnBuffButtonClick;
				addChild(buffButton);
				// The glow is a second copy of the button graphic drawn additively; it takes no
				// mouse input so clicks reach the button, and it is only added to the bar by
				// BuffButtonGlowAnim.
				buffButtonGlow = new Drawable("UIPhone_BuffButton");
				buffButtonGlow.MouseEnabled = false;
				buffButtonGlow.GetSprite().Additive = true;
			}

			if (UISettings.ShowAbilitySelectButton)
			{
				skillsButton = new DrawableButton("UIPhone_SkillButton", "");
				skillsButton.OnClick = OnSkillButtonClick;
				addChild(skillsButton);
			}

			if (UISettings.ShowSettingsSelectButton)
			{
				settingsButton = new DrawableButton("UIPhone_SettingsIcon", "");
				settingsButton.OnClick = OnSettingsButtonClick;
				addChild(settingsButton);
			}

			// Toggle mode lets both arrow buttons run their OnClick transitions.
			nextAreaArrowButton.IsToggle = true;
			nextAreaArrowButton.OnClick += TransitionToNextArea;
			highestAreaArrowButton.IsToggle = true;
			highestAreaArrowButton.OnClick += TransitionToHighestArea;
		}

        public DpsDisplay DPSDisplay
        {
            get
            {
                return this.dpsDisplay;
            }
        }

        public Drawable NextAreaArrow
        {
            get
            {
                return nextAreaArrowHolder;
            }
        }
        public TopBarObjectiveDisplay ObjectiveDisplay
        {
            get
            {
                return objectiveDisplay;
            }
        }

        public TopBarQuestDisplay QuestDisplay
        {
            get
            {
                return questDisplay;
            }
        }

        public TopBarQuickMenu QuickMenu
        {
            get
            {
                return this.quickmenu;
            }
        }

        public ActiveBuffsBar ActiveBuffBar
        {
            get
            {
                return this.activeBuffBar;
            }
        }

        public DrawableButton SettingsButton
        {
            get
            {
                return this.settingsButton;
            }
        }

        public Vector2 QuestDisplayPosition
        {
            get
            {
                return this.questDisplay.QuestIconPosition;
            }
        }

        public Vector2 GoldIconPosition
        {
            get
            {
                return this.dpsDisplay.GoldIconPosition;
            }
        }

        /// <summary>
        /// Set when the buff inventory changes and cleared when the buff button is clicked;
        /// AddBuffDisplay uses it to re-show the star after the button is re-added.
        /// </summary>
        private bool newStar = false;
        private Drawable areaComplete = new Drawable();
        private Drawable areaCompleteShadow = new Drawable();
        private float areaCompleteStartScale = 2.2f;
        private float areaCompleteEndScale = 1.5f;
        /// <summary>
        /// Guards the subscriptions in Init so repeated calls do not attach the handlers twice or
        /// re-init the buff dialog.
        /// </summary>
        private bool eventsAdded = false;

        /// <summary>
        /// Marks a new buff and shows the star badge on this bar right away.
        /// </summary>
        private void BuffInventoryChangedEvent( ActiveCampaignData e, BuffDef data )
		{
			newStar = true;
			starItem.Show(this, null);
		}

        /// <summary>
        /// Removes both map variants; ShowMapDisplay re-adds only the variant the current setting
        /// selects.
        /// </summary>
        public void HideMapDisplay()
        {
            this.removeChild(condensedMap);
            this.removeChild(map);
        }

        public void ShowMapDisplay()
        {
			if (UISettings.CondensedMapDisplay)
			{
				this.addChild(this.condensedMap);
			}
			else
			{
				this.addChild(this.map);
			}
        }

        public void HideObjectiveDisplay()
        {
            this.removeChild(objectiveDisplay);
        }

        public void ShowObjectiveDisplay()
        {
            this.addChild(this.objectiveDisplay);
        }

		private void AddActiveBuffs() {
			// Index 0 puts the active buff bar beneath every other child of the top bar.
			addChildAt(activeBuffBar, 0);
		}

		private ActiveCampaignData activeCampaignData;
		/// <summary>
		/// Can be called more than once: event hookup runs only the first time, while the menus are
		/// re-initialised and the buff controls are removed and rescheduled on every call.
		/// </summary>
		public void Init( ActiveCampaignData activeCampaignData )
		{
			this.activeCampaignData = activeCampaignData;
			if( !eventsAdded )
			{
				activeCampaignData.EventDispatcher.BuffInventoryChanged += BuffInventoryChangedEvent;
				activeCampaignData.UserData.EventDispatcher.BuffActivated +=  BuffActivatedEvent;
				activeCampaignData.UserData.EventDispatcher.BuffExpired +=  BuffExpiredEvent;
				BuffDialog bd = (BuffDialog) DialogManager.Instance.GetDialog("CrusadersGame.Dialogs.BuffDialog", DialogManager.UseLayer.Dialogs);
				bd.Init(gameController);
				eventsAdded = true;
			}
            quickmenu.Init(gameController);
			buffQuickMenu.Init(activeCampaignData.UserData, gameController, null, null);
			activeBuffBar.Init(activeCampaignData.UserData, gameController);
			if ( CrusadersGame.User.UserData.Instance.StatHandler.BuffInventoryShown == false )
			{
				if (UISettings.ShowBuffBar)
				{
					this.removeChild(buffQuickMenu);
				}
				if (UISettings.ShowBuffSelectButton)
				{
					this.removeChild(buffButton);
				}
			}
			// Insert active buff display to display below mesh
			removeChild(activeBuffBar);
			// Deferred until the game controller reports the tutorial done; Clear cancels this
			// same callback.
			gameController.RunOnTutorialDone( AddActiveBuffs );
			
			// Handle elements that should not be visible till 
			// after first area is complete
			if (UISettings.ShowBuffBar)
			{
				removeChild(buffQuickMenu);
			}
			if (UISettings.ShowBuffSelectButton)
			{
				removeChild(buffButton);
				removeChild(buffButtonGlow);
			}
			// AddBuffDisplay then decides whether the buff bar or button comes back at all.
			gameController.RunOnTutorialDone( AddBuffDisplay );
		}


        // Recreate buff button stuff when tutorial finishes
		public void AddBuffDisplay()
		{
			// Buff Stuff
			if (CrusadersGame.User.UserData.Instance.BuffHandler.GetNumInventoryBuffs() > 0 || gameController.UserData.StatHandler.BuffInventoryShown)
			{
				// The buff controls return only if the player owns at least one inventory buff or
				// has already been shown the buff inventory.
				if (UISettings.ShowBuffBar)
				{
					this.addChild(this.buffQuickMenu);
				}
				if (UISettings.ShowBuffSelectButton)
				{
					addChild(this.buffButton);
					// Re-adds and restarts the glow; hiding and re-showing the star puts it back
					// on the freshly added button.
					BuffButtonGlowAnim();
					if (newStar)
					{
						starItem.Hide();
						starItem.Show(this, null);
					}
				}
			}
		}

		private void OnSkillButtonClick()
		{
			GameDialogs.Instance.ShowAbilitiesDialog(gameController);
		}

		private void OnSettingsButtonClick()
		{
			GameDialogs.Instance.ShowSettingsDialog(gameController);
		}

		public void OnBuffButtonClick()
		{
			// Clicking the button counts as seeing the new buff, so the star is cleared before the
			// dialog opens.
			newStar = false; 
			starItem.Hide();
			GameDialogs.Instance.ShowBuffDialog(gameController);
		}

        public float GetScreenHeightUsed()
        {
            // Fixed heights the bar reserves at the top of the screen: 140 with the condensed map,
            // 155 with the full map.
            if (UISettings.CondensedMapDisplay)
            {
                return 140F;
            }
            return 155F;
        }
		
        /// <summary>
        /// Order matters: the background is sized first because its SideWidth, CenterWidth and
        /// Height feed the rest, and quickmenu is laid out before buffQuickMenu because
        /// buffQuickMenu is placed right after quickmenu's MaxWidth.
        /// </summary>
        public void Layout(int width, int height)
		{
			this.background.SetSize(width, height);
		
			this.dpsDisplay.X = 20;
			this.dpsDisplay.Y = 10;
            this.dpsDisplay.Layout(this.background.SideWidth);

			this.quickmenu.X = this.background.SideWidth - 10;
            this.quickmenu.Y = 95;
            this.quickmenu.Layout();

            this.buffQuickMenu.X = quickmenu.X + quickmenu.MaxWidth;
            this.buffQuickMenu.Y = quickmenu.Y;


			this.objectiveDisplay.X = this.background.SideWidth;
            this.objectiveDisplay.Y = 10;
            this.objectiveDisplay.Layout();
			// Default spot for the quest display, just right of the objective display; the
			// condensed layout below may move it.
			this.questDisplay.X = (int) this.objectiveDisplay.X + (int) this.objectiveDisplay.Width;
			this.questDisplay.Y = (int) this.objectiveDisplay.Y;
			this.questDisplay.Layout(this.background.CenterWidth);

			// Holds the map's left edge once a map is placed; for example, width 1280 and
			// SideWidth 250 give a full map at X 1060.
			int questDisplayXOffset = 0;
			if(map != null)
			{
				questDisplayXOffset = width - this.background.SideWidth + 30;
				this.map.X = questDisplayXOffset;
				this.map.Y = 8;
				this.map.Layout();
			}
			if (condensedMap != null)
			{
				// Laid out first, so that its width counts its arrows.
				this.condensedMap.Layout();
				// Right-aligns the condensed map 10 pixels from the edge; for example, width 1280
				// and map width 200 give X 1070.
				questDisplayXOffset = width - this.condensedMap.GetWidth() - 10;
				this.condensedMap.X = questDisplayXOffset;
				this.condensedMap.Y = (int) this.objectiveDisplay.Y;
				this.condensedMap.Layout();
			}

			// Condensed and mobile layouts pack leftward from the map: with map X 1070 and a quest
			// background 150 wide the quest display sits at 915, and a mobile objective 96 wide
			// then sits at 814.
			if (UISettings.CondensedQuestDisplay)
			{
				this.questDisplay.X = questDisplayXOffset - questDisplay.BackgroundWidth - 5;
			}
			if (UISettings.MobileStyleObjectiveDisplay)
			{
				this.objectiveDisplay.X = this.questDisplay.X - objectiveDisplay.BackgroundWidth - 5;
			}

			// Free width between the right edge of the damage display and the objective display;
			// the button pair is centred in it by splitting the leftover space evenly on both
			// sides.
			int leftMostElementSpaceWidth = (int) (this.objectiveDisplay.X - (this.dpsDisplay.X + this.dpsDisplay.Width));
			int horizontalGap = 10;
			if (buffButton != null) {
				// For example, 300 free pixels, a 10 pixel gap and two 80 pixel buttons give (300
				// - 10 - 80 - 80) / 2 = 65, so the buff button starts 65 pixels past the damage
				// display.
				int buttonSpacing = (int) ( leftMostElementSpaceWidth - horizontalGap - buffButton.Width - ( (skillsButton == null) ? settingsButton.Width : skillsButton.Width)) / 2;
				buffButton.X = this.dpsDisplay.X + this.dpsDisplay.Width + buttonSpacing;
				buffButton.Y = 10;
				buffButtonGlow.X = buffButton.X;
				buffButtonGlow.Y = buffButton.Y;
				// The star is placed relative to the buff button's corner using half its own size
				// less 5 pixels.
				starItem.X = buffButton.X + starItem.Width / 2 - 5;
				starItem.Y = buffButton.Y + starItem.Height / 2 - 5;
			}

			if (skillsButton != null) {
				// The skill button takes the slot one gap to the right of the buff button.
				skillsButton.X = buffButton.X + buffButton.Width + horizontalGap;
				skillsButton.Y = 10;
			}


			if (settingsButton != null) {
				// The settings button is given that same slot right of the buff button.
				settingsButton.X = buffButton.X + buffButton.Width + horizontalGap;
				settingsButton.Y = 10;
			}

            // Set the next arrow goal positions and hide it.
            nextAreaArrowStartPos = GameSettings.ScreenWidth / 2;
            // The end position keeps the whole arrow on screen against the right edge.
            nextAreaArrowEndPos = GameSettings.ScreenWidth - nextAreaArrowHolder.Width;
            SetNextAreaArrowX(nextAreaArrowStartPos);
            // Sits just below the background; 30 more pixels are added while the ad buff display
            // is showing so the arrow clears it.
            nextAreaArrowHolder.Y = background.Height + nextAreaArrowHolder.Height / 2f;
			if (gameController.GameScreen.UIController.AdBuffDisplay.Showing) {
				nextAreaArrowHolder.Y += 30; 
			}
			// The active buff bar is anchored 100 pixels left of the arrow's resting spot and
			// overlaps the background's bottom by 10 pixels.
			activeBuffBar.X = nextAreaArrowEndPos - 100;
			activeBuffBar.Y = background.Height - 10;
		}

        bool firstRun = true;

        public void ShowQuestPopup()
        {
            questDisplay.ShowQuestDescriptionPopup();
            firstRun = false;
        }

        /// <summary>
        /// Shows the arrow for a completed area and slides it away otherwise.
        /// </summary>
        public void AreaChanged()
        {
            if (gameController.ActiveCampaignData.CurrentArea.IsComplete)
            {
                ShowNextAreaArrow();
            }
            else
            {
                HideNextAreaArrow();
            }
        }

        public void ShowAreaCompleteText() {
            // Skipped only while the tutorial is active with its block_next_area option set.
            if (!gameController.TutorialActive || !gameController.TutorialController.Option("block_next_area")) {
                areaCompleteHolder.addChild(areaCompleteText);
                sprintText.RemoveFromParent();
                // Removing and re-adding the holder makes it the last child, so the banner draws
                // above the rest of the bar.
                removeChild(areaCompleteHolder);
                addChild(areaCompleteHolder);
                AreaCompleteTextAnimation();
            }
        }

        public void ShowSprintText()
        {
            areaCompleteHolder.addChild(sprintText);
            areaCompleteText.RemoveFromParent();
            removeChild(areaCompleteHolder);
            addChild(areaCompleteHolder);
            AreaCompleteTextAnimation();
        }

        /// <summary>
        /// Sequence: scale from start to end scale in 0.1s, shake, wait 0.2s, fade out over 0.5s,
        /// then remove. Each step replaces OnFinish with =.
        /// </summary>
        private void AreaCompleteTextAnimation()
        {
            areaCompleteHolder.ScaleX = areaCompleteStartScale;
            areaCompleteHolder.ScaleY = areaCompleteStartScale;
            areaCompleteHolder.Alpha = 1f;
            // The holder sits at screen centre; the constructor's offsets make the text itself
            // centred there.
            areaCompleteHolder.X = GameSettings.ScreenWidth / 2;
            areaCompleteHolder.Y = GameSettings.ScreenHeight / 2;
            areaCompleteTextAnim.Init( (float v) =>
            {
                areaCompleteHolder.ScaleX = v;
                areaCompleteHolder.ScaleY = v;
            },SimpleTween.EaseLinear, areaCompleteStartScale, areaCompleteEndScale,0.1f,false);
            areaCompleteTextAnim.OnFinish = ShakeAreaCompleteText;
        }

        private void ShakeAreaCompleteText()
        {
            float shakeAngle = 4f;
            areaCompleteTextAnim.Init((float v) =>
            {
                // v runs over about one full sine period in 0.1 seconds, so the banner tilts up to
                // 4 degrees each way and comes back near 0.
                areaCompleteHolder.Rotation = (float)Math.Sin(v) * shakeAngle;
            }, SimpleTween.EaseLinear, 0, 6.28f, 0.1f, false);
            areaCompleteTextAnim.OnFinish = () =>
            {
                // Holds the banner still for 0.2 seconds before the fade starts.
                new SimpleTimer(0.2f, HideAreaCompleteText, false);
            };
        }

        private void HideAreaCompleteText()
        {
            areaCompleteTextAnim.Init((float v) =>
            {
                areaCompleteHolder.Alpha = v;
            }, SimpleTween.QuadEaseOut, 1, 0, 0.5f, false);
            areaCompleteTextAnim.OnFinish = () =>
            {
                areaCompleteTextAnim.Stop();
                // The tween is stopped before the holder is removed; the holder is added again by
                // ShowAreaCompleteText or ShowSprintText.
                removeChild(areaCompleteHolder);
            };
        }

        /// <summary>
        /// True while the glow pulse loop runs; BuffExpiredEvent reads it so it does not start the
        /// loop a second time.
        /// </summary>
        private bool glowing = false;
        private SimpleTween glowTween = new SimpleTween();
        private void BuffButtonGlowAnim() 
		{	
			// The glow pulses only when the DPS ad buff is missing or has no time left; an active
			// one stops it.
			BuffDef dpsAd = activeCampaignData.UserData.BuffHandler.GetDPSAdBuff();
			try
			{
				if ( UISettings.ShowAdBuff && IncentivizedAdsManager.Instance.AdAvailable ) {
                }

                // Remove then add keeps a single glow instance and makes it the top child, drawn
                // over the button it copies.
                removeChild(buffButtonGlow);
                addChild(buffButtonGlow);

                if (dpsAd != null && dpsAd.RemainingTime > 0) {
					GlowBuffButtonStop();
				} else {
					glowing = true;
					GlowBuffButtonRepeat();
				}
			}
			catch (Exception e)
			{
				// Any exception in this block is logged with its stack trace and not rethrown, so
				// the glow may simply not change.
				UnityEngine.Debug.Log("Exception: IncentivizedAdsManager:\n" + e.StackTrace);
			}
		}

        private void BuffExpiredEvent( UserData e )
        {
            // Only restarts the glow when it is not already running, so a second tween chain is
            // not started; the glow exists only with the buff select button.
            if ( !glowing && UISettings.ShowBuffSelectButton )
            {
                BuffDef dpsAd = activeCampaignData.UserData.BuffHandler.GetDPSAdBuff();
                if (dpsAd == null || (dpsAd != null && dpsAd.RemainingTime == 0))
                {
                    BuffButtonGlowAnim();
                }
            }
        }

        private void BuffActivatedEvent(UserData e, BuffDef data) {
            BuffDef dpsAd = activeCampaignData.UserData.BuffHandler.GetDPSAdBuff();
            // Only activating the DPS ad buff, matched by ID, stops the glow; other buffs leave it
            // running.
            if (dpsAd != null && data.ID == dpsAd.ID) {
                GlowBuffButtonStop();
            }
        }

		private void GlowBuffButtonRepeat() {
			glowTween.Init( (float t) => {
				// Alpha follows sin(t) for t from 0 to pi over 2 seconds, rising from 0 to 1 and
				// back, and OnFinish restarts it so the pulse repeats until GlowBuffButtonStop.
				buffButtonGlow.Alpha = (float) Math.Sin(t);
			}, SimpleTween.EaseLinear, 0, (float) (Math.PI), 2f, false );
			glowTween.OnFinish = GlowBuffButtonRepeat;
		}

		private void GlowBuffButtonStop() 
		{
			// Clears the flag so BuffExpiredEvent can restart the glow later.
			glowing = false;
			glowTween.Stop();
			removeChild(buffButtonGlow);
		}

        public void Clear()
        {
			// Cancels the deferred tutorial-done callbacks so they do not run after Clear; the
			// event subscriptions made in Init stay attached.
			gameController.CancelOnTutorialDone( AddActiveBuffs );
			gameController.CancelOnTutorialDone( AddBuffDisplay );

            quickmenu.Clear();
            activeBuffBar.Clear();
        }

        public void ShowNextAreaArrow()
        {
			if (!gameController.TutorialActive || !gameController.TutorialController.Option("block_next_area")) {
				// Swaps in the next-area button and detaches the highest-area button, so the
				// holder never shows both.
				nextAreaArrowHolder.addChild(nextAreaArrowButton);
				highestAreaArrowButton.RemoveFromParent();

				nextAreaArrowHolder.Y = background.Height + nextAreaArrowHolder.Height / 2f;
				if (gameController.GameScreen.UIController.AdBuffDisplay.Showing) {
					nextAreaArrowHolder.Y += 30; 
				}
				addChild(nextAreaArrowHolder);
				SlideArrowCenterToLeft();

				if (gameController.TutorialActive) {
					// Lets the tutorial know the arrow is now available to point at.
					gameController.TutorialEvents.FireTutorialClipAvailable("next_area_arrow");
				}
			}
        }

        public void ShowHighestAreaArrow()
        {
            // Same steps as ShowNextAreaArrow with the highest-area button swapped in, but with no
            // tutorial check.
            nextAreaArrowHolder.addChild(highestAreaArrowButton);
            nextAreaArrowButton.RemoveFromParent();

            nextAreaArrowHolder.Y = background.Height + nextAreaArrowHolder.Height / 2f;
			if (gameController.GameScreen.UIController.AdBuffDisplay.Showing) {
				nextAreaArrowHolder.Y += 30; 
			}
			addChild(nextAreaArrowHolder);
            SlideArrowCenterToLeft();
        }

        private void SlideArrowCenterToLeft()
        {
            // Snaps the arrow to the start position, then eases it toward the right-edge end
            // position over 0.7 seconds before the bobbing loop takes over.
            SetNextAreaArrowX(nextAreaArrowStartPos);
            arrowAnim.Init(SetNextAreaArrowX,
                SimpleTween.QuadEaseOut, nextAreaArrowStartPos, nextAreaArrowEndPos, 0.7f, false);
            arrowAnim.OnFinish = AnimateArrow;
        }

        public void HideNextAreaArrow()
        {
            // Slides from wherever the arrow is to two widths beyond its end position; for
            // example, screen 1280 and width 60 give end 1220 and target 1340, past the right
            // edge, before the holder is removed.
            arrowAnim.Init(SetNextAreaArrowX,
                SimpleTween.EaseLinear, nextAreaArrowHolder.X, nextAreaArrowEndPos + nextAreaArrowHolder.Width * 2, 0.2f, false);
            arrowAnim.OnFinish = () =>
            {
                arrowAnim.Stop();
                removeChild(nextAreaArrowHolder);
            };
        }

        private void AnimateArrow()
        {
            // Leaves the screen while a transition is underway but has not yet reached the new
            // area.
            if (gameController.Transistioning && !gameController.TransitionReachedNewArea)
            {
                HideNextAreaArrow();
            }
            else
            {
                arrowAnim.Init((float v) =>
                {
                    // Over 0 to pi in 1.2 seconds the arrow moves up to 15 pixels right of its end
                    // position and back, and OnFinish repeats the cycle.
                    SetNextAreaArrowX((float)Math.Sin(v) * 15 + nextAreaArrowEndPos);
                }, SimpleTween.QuadEaseInOut, 0, (float)(Math.PI), 1.2f, false);
                arrowAnim.OnFinish = AnimateArrow;
            }
        }

        private void SetNextAreaArrowX(float x)
        {
            nextAreaArrowHolder.X = x;
            if (gameController.TutorialActive)
            {
                // Every arrow move is reported during the tutorial so anything pointing at the
                // arrow can follow it.
                gameController.TutorialEvents.FireTutorialClipChanged("next_area_arrow");
            }
        }

        /// <summary>
        /// Each call adds one more click handler to the buff bar, or to the buff button when there
        /// is no bar, and the handler runs the given action.
        /// </summary>
        public void AddBuffClickDismiss(Action p) {
			if (UISettings.ShowBuffBar)
			{
				buffQuickMenu.Events.MouseClick += (d) => {
					p();
				};
			}
			else if (UISettings.ShowBuffSelectButton)
			{
				buffButton.Events.MouseClick += (d) => {
					p();
				};
			}
		}

		public Vector2 GetBuffDisplayPosition() {
			VectorD pos = new VectorD();
			if (UISettings.ShowBuffBar)
			{
				// Bottom centre of the buff bar or button in local space, converted to global
				// coordinates below.
				pos.x = buffQuickMenu.X + buffQuickMenu.Width / 2;
				pos.y = buffQuickMenu.Y + buffQuickMenu.Height;
			}
			else if (UISettings.ShowBuffSelectButton)
			{
				pos.x = buffButton.X + buffButton.Width / 2;
				pos.y = buffButton.Y + buffButton.Height;
			}
			VectorD globalPos = LocalToGlobal(pos);
			return new Vector2((float)globalPos.x, (float)globalPos.y);
		}
		public Drawable GetBuffDisplayGraphic() {
			Drawable g = null;
			// Stays null when neither buff bar nor buff button is enabled.
			if (UISettings.ShowBuffBar)
			{
				g = buffQuickMenu;
			}
			else if (UISettings.ShowBuffSelectButton)
			{
				g = buffButton.background;
			}
			return g;
		}

        private void TransitionToNextArea()
        {
            // Moves to the level after the one last set by UpdateDisplay, then slides the arrow
            // away.
            gameController.SetActiveAreaByID(areaLevel.Level + 1);
            HideNextAreaArrow();
        }

        private void TransitionToHighestArea()
        {
            // Jumps to the campaign's highest available level.
            gameController.SetActiveAreaByID(activeCampaignData.HighestAvailableAreaLevel);
            HideNextAreaArrow();
        }

        public void UpdateDisplay( ActiveCampaignData acd )
        {
            // Stores the current area for TransitionToNextArea, then refreshes every child display
            // that exists.
            this.areaLevel = acd.CurrentArea;
            this.dpsDisplay.UpdateDisplay( acd );

            this.objectiveDisplay.UpdateDisplay( acd.CurrentObjective, true );

            if (this.questDisplay != null)
            {
				this.questDisplay.Init(acd.CurrentArea);
            }
			
            if( this.map != null )
            {
                this.map.UpdateDisplay( acd.CurrentArea, acd.CurrentAreaLevel, acd.HighestAvailableAreaLevel );
            }

            if (this.condensedMap != null)
            {
                this.condensedMap.UpdateDisplay(acd.CurrentArea, acd.CurrentAreaLevel, acd.HighestAvailableAreaLevel);
            }
        }

        public void UpdateObjective( ActiveCampaignData acd )
        {
            // Refreshes only the objective display.
            this.objectiveDisplay.UpdateDisplay(acd.CurrentObjective, true);
        }

        public void UpdateMap(ActiveCampaignData acd)
        {
            // Updates whichever map variant was created.
            if (this.map != null)
            {
                this.map.UpdateDisplay(acd.CurrentArea, acd.CurrentAreaLevel, acd.HighestAvailableAreaLevel);
            }
            if (this.condensedMap != null)
            {
                this.condensedMap.UpdateDisplay(acd.CurrentArea, acd.CurrentAreaLevel, acd.HighestAvailableAreaLevel);
            }
        }

        public void UpdateDPS( double dps, bool countUpNumbers )
        {
            this.dpsDisplay.SetDPS( dps, countUpNumbers );
        }

        public void UpdateClickDamage( double clickDamage )
        {
            this.dpsDisplay.SetClickDamage( clickDamage, true );
        }

        public void UpdateGold( double amount, bool flash )
        {
            this.dpsDisplay.SetGold( amount, flash );
        }

        public void UpdateQuest( ActiveCampaignData acd, AreaLevel areaDef)
        {
			if (questDisplay != null) {
                // Refreshes the quest display for the given area; the campaign data argument is
                // not used here.
                this.questDisplay.UpdateDisplay(areaDef);
			}

        }
        
        public void Update( float timeElapsed )
        {
            // Only the objective display receives per-frame time from the top bar.
            this.objectiveDisplay.Update( timeElapsed );
        }

    }
}
