/*
 * Shows one hero's detail panel: portrait, level and DPS or click damage, three equipment slots,
 * enchantment and experience boxes, upgrade icons, a level-up button and a details area on the
 * right. Init binds a hero and the controller, builds or reuses the child boxes, picks the first
 * details content and ends by calling Layout, which places every child relative to the background.
 * Clicks on upgrades, equipment, formation buffs or the point boxes refill the shared
 * upgradeDetails area or the card tooltip and lay the panel out again. Campaign events for gold,
 * seat, enchantment, level amount and max level keep the level-up button and upgrade buttons
 * current after Init has subscribed them.
 */
using System;
using System.Collections.Generic;
using Engine.Core;
using Engine.Display;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GameScreen.UIComponents.BottomBar;
using CrusadersGame.Dialogs.HeroDialog;
using CrusadersGame.User;
using Engine.Utilities;
using UnityEngine;
using System.Linq;

namespace CrusadersGame.Dialogs
{
    class HeroInfoBox : Drawable
    {
        private Drawable background = new Drawable("UIPhone_TitledBackground");
        private Drawable upgradesBG = new Drawable("UIPhone_HeroBench_HeroBackground");
        private Drawable enchExpBG = new Drawable("UIPhone_HeroBench_HeroBackground");
        private Drawable upgradesDetailsBox = new Drawable("UIPhone_HeroBench_HeroBackground");
        private Drawable heroGraphic = new Drawable();
        private DrawableButton levelUpButton = new DrawableButton("UIPhone_LevelUpButton");
        private Drawable levelUpCoin = new Drawable("UIPhone_HeroBench_GoldIcon");
        private Drawable levelUpAndDpsBG = new Drawable("UIPhone_Event_LightBox");
        private Drawable equipmentBG = new Drawable("UIPhone_Event_LightBox");
        /// <summary>
        /// Built in the constructor either as localized text or as an image, depending on the
        /// language setting.
        /// </summary>
        private Drawable swapText;
        

        protected Drawable locked = new Drawable("UI_Missions_RewardLock");
        /// <summary>
        /// Placed above the hero graphic by Layout.
        /// </summary>
        protected HeroMissionDetails missionDetails = new HeroMissionDetails();

        private DrawableButton swapButton = new DrawableButton("UIPhone_GenericBlueButton");
        /// <summary>
        /// Clicking either points box shows its description in upgradeDetails and clears the hero's
        /// new-enchantment star.
        /// </summary>
        private HeroEnchantmentPointsBoxBase enchPointsBox = new HeroEnchantmentPointsBoxLarge();
        private HeroExperiencePointsBoxBase expPointsBox = new HeroExperiencePointsBoxLarge();
        /// <summary>
        /// Set on each Init and invoked by CloseClicked when it is not null.
        /// </summary>
        private System.Action CloseClickedCallback;
        /// <summary>
        /// Pool of equipment slot boxes, reused across Init calls; Init grows it to three entries
        /// and never shrinks it.
        /// </summary>
        private List<HeroEquipmentBox> heroEquipmentBoxes = new List<HeroEquipmentBox>();
        /// <summary>
        /// Pool of upgrade icon boxes, grown by ShowHeroUpgrades to the largest upgrade count shown
        /// so far; surplus boxes stay in the list but are not added as children.
        /// </summary>
        private List<HeroUpgradeBoxLarge> heroUpgradeBoxes = new List<HeroUpgradeBoxLarge>();
        private HeroInfoUpgradeDetails upgradeDetails = new HeroInfoUpgradeDetails();
        private Drawable levelUpFlare = new Drawable("LevelUpFlare");
        private ToolTipData toolTipData;
        /// <summary>
        /// Assigned only on the first Init, together with the event subscriptions, so later Init
        /// calls keep the first controller for the event handlers.
        /// </summary>
        private CrusadersGameController controller;
        private Hero hero;
        private HeroInfoFormationBuffs formationBuffs = new HeroInfoFormationBuffs();
        /// <summary>
        /// Invisible click target over the hero portrait that opens the formation buffs, just as
        /// clicking the buffs widget does.
        /// </summary>
        private Drawable heroCoveringFormationBuffClickRegion = new Drawable();
        private Drawable nameText = new Drawable();
        private Drawable levelTitle = new Drawable();
        private Drawable DPSTitle = new Drawable();
        private Drawable levelText = new Drawable();
        private Drawable DPSText = new Drawable();
        private Drawable levelUpText = new Drawable();
        private Drawable levelUpCostText = new Drawable();

        private Drawable levelUpTextShadow = new Drawable();
        private Drawable levelUpCostTextShadow = new Drawable();
        private DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton");
        private Drawable highlightOutline = new Drawable("UIPhone_HeroInfo_HeroHighlight");
        private StarItem starItem = new StarItem(true);

        private BuyLevelMultiplySelector multipleLevelSelecter = new BuyLevelMultiplySelector(BuyLevelMultiplySelector.ExpandDirection.DOWN);
        /// <summary>
        /// Number of levels requested per level-up click; it caps the loop in MaxPurchasableLevels.
        /// </summary>
        private int levelUpAmount = 1;
        private string levelUpFont = "Grobold18";
        private string levelUpCostFont = "Grobold26";
        /// <summary>
        /// Heroes enchanted while this box existed whose star has not yet been dismissed by a click
        /// on the enchantment or experience box.
        /// </summary>
        private HashSet<HeroDef> newEnchantment = new HashSet<HeroDef>();
        public HeroInfoUpgradeDetails UpgradeDetails { get { return upgradeDetails; } }
        private ColoredGameToolTip cardToolTip = new ColoredGameToolTip();
        /// <summary>
        /// Invoked with the chosen multiplier after SetLevelUpAmount has updated the bottom bar
        /// selector.
        /// </summary>
        public System.Action<int> LevelUpAmountCallback;
        public Hero Hero { get { return hero; } }

        private DrawableButton testFlare = new DrawableButton("UIPhone_Buff_BuffUseButton");
        /// <summary>
        /// Set by SetlevelUpButtonText; false when the cost is positive infinity, which makes
        /// Layout drop the coin and its width from the cost text centering.
        /// </summary>
        private bool showLevelUpCoin = true;
        /// <summary>
        /// Supplied through Init and shown by ShowSwapPanel; it stays null unless a caller passes
        /// one.
        /// </summary>
        private HeroDialogSwapSeatPanel swapPanel;

        public HeroInfoBox()
        {
            // ReshowChildren rebuilds this same child list on every Init, so changes here should
            // be made there as well.
            addChild(background);
            addChild(closeButton);
            addChild(upgradesBG);
            addChild(levelUpAndDpsBG);
            addChild(equipmentBG);
            addChild(enchExpBG);
            addChild(upgradesDetailsBox);
            addChild(upgradeDetails);
            addChild(enchPointsBox);
            addChild(expPointsBox);
            addChild(heroGraphic);
            addChild(levelUpButton);
            addChild(formationBuffs);
            addChild(heroCoveringFormationBuffClickRegion);
            addChild(nameText);
            addChild(missionDetails);

            levelUpAndDpsBG.addChild(levelTitle);
            levelUpAndDpsBG.addChild(DPSTitle);
            levelUpAndDpsBG.addChild(levelText);
            levelUpAndDpsBG.addChild(DPSText);
            // Only the level caption is set here; DPSTitle changes between click damage and DPS
            // wording, so UpdateHeroDPS sets it.
            levelTitle.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_info_dialog_level"), "Grobold26");

            background.NineRect = new Rect(.49f,.81f,.5f,.85f);
            // The 889 by 490 size is the frame Layout measures from, for example the 70 pixel top
            // bar and the upgrade strip 17 pixels above the bottom edge.
            background.Width = 889;
            background.Height = 490;

            highlightOutline.NineRect = new Rect(.2f, .2f, .8f, .8f);
            // The highlight is sized to match the whole background; Init adds it only when the
            // hero holds a formation slot.
            highlightOutline.Width = background.Width;
            highlightOutline.Height = background.Height;
            highlightOutline.MouseEnabled = false;

            levelUpAndDpsBG.NineRect = new Rect(.45f, .45f, .5f, .5f);
            levelUpAndDpsBG.Width = 370;
            levelUpAndDpsBG.Height = 105;

            equipmentBG.NineRect = new Rect(.45f, .45f, .5f, .5f);
            equipmentBG.Width = 370;
            equipmentBG.Height = 60;

            enchExpBG.NineRect = new Rect(.45f, .45f, .5f, .5f);
            enchExpBG.Width = 370;
            enchExpBG.Height = 60;

            upgradesBG.NineRect = new Rect(.45f, .45f, .5f, .5f);
            upgradesBG.Width = 560;
            upgradesBG.Height = 100;

            upgradesDetailsBox.NineRect = new Rect(.45f, .45f, .5f, .5f);
            upgradesDetailsBox.Width = 290;
            upgradesDetailsBox.Height = 400;

            closeButton.OnClick += CloseClicked;
            closeButton.MinimumClickRegionSize = 80;

            locked.ScaleX = locked.ScaleY = 1.5f;

            // Non-English languages get localized text in a font, while English uses a prebuilt
            // image; Layout centers either kind by taking the larger of the sprite and text sizes.
            if (GameSettings.LanguageID != (int)Language.English) 
            {
                swapText = new Drawable();
                swapText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("swap_hero_display_button"), "Grobold16");
            }
            else
            {
                swapText = new Drawable("UIPhone_SwapText");
            }
            swapText.MouseEnabled = false;
            swapText.MouseChildren = false;
            
            swapButton.addChild(swapText);
            swapButton.MatchTextSize = false;
            swapButton.SetWidth(120);
            swapButton.SetHeight(40);
            // Assignment rather than +=, so repeated construction logic cannot stack handlers on
            // this button.
            swapButton.OnClick = ShowSwapPanel;

            levelUpButton.SetWidth(180);
            levelUpButton.SetHeight(95);
            levelUpButton.OnClick += this.LevelUp;

            // The shadows are added before the real texts, and Layout offsets them 2 pixels right
            // and down so they show as drop shadows.
            levelUpButton.addChild(levelUpTextShadow);
            levelUpButton.addChild(levelUpCostTextShadow);
            levelUpButton.addChild(levelUpText);
            levelUpButton.addChild(levelUpCostText);
            levelUpButton.addChild(levelUpCoin);
            levelUpCoin.MouseEnabled = false;

            #region levelUp text coloring

            // The shadows get fixed darker tints so they contrast with the text drawn over them.
            levelUpTextShadow.Tint = new Color((float)63 / 255, (float)153/255, (float)30 / 255);
            levelUpCostTextShadow.Tint = new Color((float)126/255, (float)52/255, (float)1/255);

            #endregion

            addChild(swapButton);

            formationBuffs.OnFormationBuffsClicked = FormationBuffsClicked;
            // The 140 by 140 box at alpha 0 gives a clickable area that draws nothing; Layout
            // moves it over the hero portrait.
            heroCoveringFormationBuffClickRegion.GetSprite().SetAsBox(140, 140);
            heroCoveringFormationBuffClickRegion.Alpha = 0;
            heroCoveringFormationBuffClickRegion.Events.MouseClick += d => FormationBuffsClicked();


            // Choosing a multiplier here goes through SetLevelUpAmount, which fires the campaign
            // event that also updates this box.
            multipleLevelSelecter.OnMultiplierSelected = SetLevelUpAmount;
            testFlare.OnClick = TestLevelUpFlare;
        }

        private void ShowSwapPanel()
        {
            // Lists every hero sharing the current hero's seat, owned or not; the panel receives
            // them all with the controller.
            var seatHeros = UserData.Instance.HeroHandler.GetHeroesBySeatID(hero.Def.SeatID);
            swapPanel.Init(hero, seatHeros, controller);
            addChild(swapPanel);
            // Opens the panel 40 pixels below the top of the 40 pixel tall swap button, which puts
            // it directly under the button.
            swapPanel.Show(this, (int) swapButton.X, (int) swapButton.Y+40);
            
        }



        /// <summary>
        /// Hides any equipment tooltip first so it does not cover the buff list placed in the
        /// details area.
        /// </summary>
        private void FormationBuffsClicked()
        {
            cardToolTip.Hide();
            upgradeDetails.InitFormationBuffs(hero, controller);
            Layout();
        }

        private void SetLevelUpAmount(int levelUpAmount)
        {
            // Firing the campaign event reaches HeroLevelAmountEvent on every subscribed box,
            // which recomputes the level-up button text.
            controller.ActiveCampaignData.EventDispatcher.FireHeroLevelAmount(levelUpAmount);
            // Keeps the bottom bar multiplier in step with the one picked in this dialog.
            var level = controller.GameScreen.UIController.BottomBar.LevelMultiplierSelector;
            level.MultiplierSelected(levelUpAmount);
            if (LevelUpAmountCallback != null) LevelUpAmountCallback(levelUpAmount);
        }


        /// <summary>
        /// Buys as many levels as gold allows, up to levelUpAmount, then refreshes DPS, the
        /// level-up button for the reduced gold, the details buy button and the upgrade icons,
        /// which can change with the new level.
        /// </summary>
        private void LevelUp()
        {
            int levels = MaxPurchasableLevels(controller.ActiveCampaignData.Gold);
            hero.BulkLevelUp(levels, true);
            UpdateHeroDPS();
            SetlevelUpButtonText(MaxPurchasableLevels(controller.ActiveCampaignData.Gold), controller.ActiveCampaignData.Gold);
            upgradeDetails.UpdateBuyButtonState(controller.ActiveCampaignData.Gold);
            ShowHeroUpgrades();
            Layout();
 
            
        }

        /// <summary>
        /// Fills the level-up button labels for levelAmount levels and enables the button only when
        /// gold covers FutureLevelCost(levelAmount) and the hero handler allows purchase.
        /// </summary>
        private void SetlevelUpButtonText(int levelAmount, double gold)
        {
            if (hero == null) return;
            double levelCost = hero.FutureLevelCost(levelAmount);

            // For a bulk amount the label reads "x" and the count, for example "x10", with the
            // summed cost for those levels below it.
            if (levelAmount > 1) {
                levelUpText.SetText("x" + levelAmount, levelUpFont);
                levelUpCostText.SetText(HeroBoxBase.FormatLevelCost(levelCost), levelUpCostFont);
                showLevelUpCoin = !double.IsPositiveInfinity(levelCost); 
            }
            else {
                // Level 0 means not yet recruited, so the single-level label uses the recruit text
                // instead of the level text.
                if (hero.Level == 0) {
                    levelUpText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_list_item_level_button_recruit"), levelUpFont);
                }
                else {
                    levelUpText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_list_item_level_button_lvl"), levelUpFont);
                }
                // The single-level branch shows hero.LevelCost with a yellow tint, while the
                // enable check below still compares gold with FutureLevelCost(levelAmount).
                var cost = hero.LevelCost;
                levelUpCostText.SetText(HeroBoxBase.FormatLevelCost(cost), levelUpCostFont);
                levelUpCostText.SetTint(UnityEngine.Color.yellow);
                showLevelUpCoin = !double.IsPositiveInfinity(cost);
            }


            bool canPurchase = controller.ActiveCampaignData.HeroHandler.CanPurchaseHero(hero.Def.ID);
            levelUpButton.Enabled = gold >= levelCost && canPurchase;
            // Removing first and adding back only when blocked keeps a single lock icon over the
            // button across repeated calls.
            removeChild(locked);
            if (!canPurchase) addChild(locked);
            // Shadows copy the final texts so they always match what the real labels show.
            levelUpTextShadow.SetText(levelUpText.GetText(), levelUpFont);
            levelUpCostTextShadow.SetText(levelUpCostText.GetText(), levelUpCostFont);
            Layout();
        }

        /// <summary>
        /// Adds per-level costs starting at the current level until the running total exceeds gold
        /// or levelUpAmount levels are counted. Example with levelUpAmount 5, gold 100 and costs
        /// 20, 30, 40, 50: totals 20, 50 and 90 fit, 140 does not, so the loop stops at i = 3 with
        /// actualLevelsPurchasable 2 and returns 3. If even the first level is unaffordable it
        /// returns 1, and it returns 0 only when no hero is set.
        /// </summary>
        private int MaxPurchasableLevels(double gold)
        {
            if (hero == null) return 0;
            var actualLevelsPurchasable = 0;
            double currentCost = 0;
            for (int i = 0; i < levelUpAmount; i++)
            {
                currentCost += hero.GetCostOfLevelUpAtLevel(hero.Level + i);
                if (currentCost > gold)
                {
                    break;
                }
                actualLevelsPurchasable = i;
            }
            return actualLevelsPurchasable + 1;
        }

        /// <summary>
        /// Strips the box down to the background for a seat with nothing to show, adding the
        /// highlight only when the given hero holds a formation slot.
        /// </summary>
        public void InitEmpty(Hero heroBySeat)
        {
            RemoveAllChildren();
            addChild(background);

            removeChild(highlightOutline);
            if (heroBySeat != null && heroBySeat.SlotID != -1)
            {
                addChild(highlightOutline);
            }

            
        }

        /// <summary>
        /// Restores the base child list; the lock, highlight, multiplier selector, equipment and
        /// upgrade boxes, flare and tooltip are added afterwards as the state needs.
        /// </summary>
        public void ReshowChildren()
        {
            RemoveAllChildren();
            addChild(background);
            addChild(closeButton);
            addChild(upgradesBG);
            addChild(levelUpAndDpsBG);
            addChild(equipmentBG);
            addChild(enchExpBG);
            addChild(upgradesDetailsBox);
            addChild(upgradeDetails);
            addChild(enchPointsBox);
            addChild(expPointsBox);
            addChild(heroGraphic);
            addChild(levelUpButton);
            addChild(formationBuffs);
            addChild(nameText);
            addChild(swapButton);
            addChild(heroCoveringFormationBuffClickRegion);
            addChild(missionDetails);
        }

        /// <summary>
        /// Binds the box to a hero and rebuilds every section; a null hero stops after the child
        /// reset and controller setup, leaving the previous hero and contents in place.
        /// </summary>
        public void Init(Hero hero, CrusadersGameController controller, System.Action CloseClickedCallback = null, int levelUpAmount= 1, HeroDialogSwapSeatPanel swapPanel = null)
        {
            ReshowChildren();
            this.CloseClickedCallback = CloseClickedCallback;
            if (toolTipData == null)
            {
                toolTipData = new ToolTipData(controller);
            }
            // Subscriptions happen only on the first Init, so calling Init again for another hero
            // does not add duplicate event handlers.
            if (this.controller == null)
            {
                this.controller = controller;
                multipleLevelSelecter.Init(controller);
                this.controller.ActiveCampaignData.EventDispatcher.GoldChanged += this.GoldChangedEvent;
                this.controller.ActiveCampaignData.EventDispatcher.HeroEnchanted += this.HeroEnchantedEvent;
                this.controller.ActiveCampaignData.EventDispatcher.SeatChanged += SeatChanged;
                this.controller.ActiveCampaignData.EventDispatcher.HeroLevelAmount += HeroLevelAmountEvent;
                this.controller.ActiveCampaignData.EventDispatcher.MaxHeroLevelChanged += MaxHeroLevelChanged;
            }

            this.swapPanel = swapPanel;

            if (hero == null)
            {
                return;
            }
            this.hero = hero;
            SetHeroGraphic();
            missionDetails.Init(controller, hero);
            // Init subscribes this each time it runs; Hide removes one subscription.
            hero.OnHeroGraphicChanged += SetHeroGraphic;
            GameDialogs.Instance.HideColoredToolTip();

            var swappableHeros = new List<Hero>(controller.ActiveCampaignData.HeroHandler.GetHeroesBySeatID(hero.Def.SeatID));
            // The swap button is enabled only when at least two owned heroes share this seat, the
            // current one plus another.
            swappableHeros.RemoveAll(h => !h.Owned);
            swapButton.Enabled = swappableHeros.Count > 1;

            enchPointsBox.SetController(controller);
            enchPointsBox.SetSize(100, 100);
            enchPointsBox.UpdateEnchantmentPoints(hero);
            
            expPointsBox.OnClickCallback = OnExpPointsBoxClicked;
            enchPointsBox.OnClickCallback = OnEnchPointsBoxClicked;

            expPointsBox.SetController(controller);
            expPointsBox.SetSize(100,100);
            expPointsBox.UpdateExpPoints(hero);

            nameText.SetText(hero.Def.Name, "Grobold26");


            UpdateHeroDPS();
            
            ShowHeroUpgrades();
            
            // Detach the pooled equipment boxes before the loop re-adds exactly three of them.
            foreach (HeroEquipmentBox item in heroEquipmentBoxes)
            {
                removeChild(item);
            }

            List<LootDef> equipment = hero.Loot;
            // Always three slots: loot fills slots in order and the remaining slots are set empty.
            for (int i = 0; i < 3; i++)
            {

                if (heroEquipmentBoxes.Count < i + 1)
                    heroEquipmentBoxes.Add(new HeroEquipmentBox(controller, "UIPhone_Character_EquipmentBox"));


                HeroEquipmentBox equipBox = heroEquipmentBoxes[i];
                addChild(equipBox);
                equipBox.SetBoxSize(100, 100);

                if(equipment.Count > i)
                    equipBox.Init(equipment[i], true);
                else
                    equipBox.InitEmpty();

                equipBox.OnIconClick = EquipIconPressed;
            }

            formationBuffs.Init(hero, controller.Formation.Slots);
            // Formation buffs take the details area when the hero has any; otherwise a status
            // message is shown there.
            if (formationBuffs.HasFormationBuffs)
            {
                FormationBuffsClicked();
            }
            else
            {
                string message = CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_info_dialog_details");
                if (hero.Injured)
                {
                    message = CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_list_item_tooltip_injured");
                    message = message.Replace("$(hero)", hero.Def.Name);
                    // The negated Health is formatted as a duration in seconds for the injured
                    // message.
                    message = message.Replace("$(prop)", Utils.FormatTime2((int)-hero.Health, Utils.TimeResolution.Seconds,false,2));
                }
                else
                {
                    // Flattens the hero IDs from every active mission so one Contains call can
                    // decide whether to search for the hero's mission.
                    var missionsOnCrusadersOnMissionMissions = controller.UserData.MissionHandler.ActiveMissions.SelectMany((MissionDef m) => m.CrusadersOnMission).ToList();
                    if (missionsOnCrusadersOnMissionMissions != null && missionsOnCrusadersOnMissionMissions.Contains(hero.Def.ID))
                    {
                        foreach (MissionDef mission in controller.UserData.MissionHandler.ActiveMissions)
                        {
                            // The first active mission that lists this hero supplies the remaining
                            // time in the message.
                            if (mission.CrusadersOnMission.Contains(hero.Def.ID))
                            {
                                message = CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_list_item_tooltip_on_mission");
                                message = message.Replace("$(hero)", hero.Def.Name);
                                message = message.Replace("$(prop)", Utils.FormatTime2((int)mission.TimeToComplete, Utils.TimeResolution.Seconds, false, 2));
                                break;
                            }
                        }
                    }
                }
                upgradeDetails.InitSimpleMessage(message, "Grobold26");
            }
            cardToolTip.Hide();
            Layout();

            starItem.Hide();
            // The star is placed offset by half its own size from the enchantment box's position,
            // so Layout must already have placed that box.
            if (newEnchantment.Contains(hero.Def))
            {
                starItem.Show(this);
                starItem.X = enchPointsBox.X - starItem.Width/2;
                starItem.Y = enchPointsBox.Y - starItem.Height/2;
            }

            // Must be set before the MaxPurchasableLevels call below, which reads it as its loop
            // bound.
            this.levelUpAmount = levelUpAmount;

            removeChild(highlightOutline);
            if(hero.SlotID != -1)
                addChild(highlightOutline);

            // Sets showLevelUpCoin and calls Layout again, so the button labels are placed from
            // their final texts.
            SetlevelUpButtonText(MaxPurchasableLevels(controller.ActiveCampaignData.Gold), controller.ActiveCampaignData.Gold);

            // The multiplier selector appears here only while the bottom bar is showing its own
            // selector.
            if (controller.GameScreen.UIController.BottomBar.isMultiplierSelectorShowing)
            {
                multipleLevelSelecter.MultiplierSelected(levelUpAmount);
                addChild(multipleLevelSelecter);
            }
            else
            {
                removeChild(multipleLevelSelecter);
            }
        }

        private void SetHeroGraphic()
        {
            // Loads the current graphic and restarts it from the first sequence and frame; also
            // called when the hero's graphic changes.
            heroGraphic.LoadFromGraphicID(hero.HeroGraphic);
            heroGraphic.SetSequence(0);
            heroGraphic.gotoAndPlay(0);
        }

        private void HeroLevelAmountEvent(ActiveCampaignData e, int levelAmount)
        {
            this.levelUpAmount = levelAmount;
            // Caps the requested amount at what gold allows. MaxPurchasableLevels already returns
            // at most levelUpAmount and 0 only with no hero, and a result of 0 is raised to 1.
            int amount = Math.Min(MaxPurchasableLevels(controller.ActiveCampaignData.Gold), levelAmount);
            if (amount == 0) amount = 1;
            SetlevelUpButtonText(amount, e.Gold);
        }

        /// <summary>
        /// Hides the details area and detaches the graphic-change handler that Init attached.
        /// </summary>
        public void Hide()
        {
            upgradeDetails.Hide();
            if (hero != null)
            {
                hero.OnHeroGraphicChanged -= SetHeroGraphic;
            }
        }


        private void HeroEnchantedEvent(ActiveCampaignData e, Hero hero)
        {
            // Records the hero so the next Init for it shows the star on the enchantment box.
            newEnchantment.Add(hero.Def);
        }

        private void OnEnchPointsBoxClicked(string description)
        {
            cardToolTip.Hide();
            // Shows a localized title with the enchantment box's description and effect text; the
            // description passed in by the box is not used here.
            upgradeDetails.InitSimpleEffect(CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_list_item_ep_tooltip_name"), enchPointsBox.GetDescription(), enchPointsBox.GetEffectDescription());

            if (newEnchantment.Contains(hero.Def))
            {
                starItem.Hide();
                newEnchantment.Remove(hero.Def);
            }
            Layout();

        }

        /// <summary>
        /// Shows the experience box's own description at the smaller font size.
        /// </summary>
        private void OnExpPointsBoxClicked(string description)
        {
            cardToolTip.Hide();

            upgradeDetails.InitSimpleMessage(description, "Grobold16");

            // Clicking the experience box also clears the new-enchantment star.
            if (newEnchantment.Contains(hero.Def))
            {
                starItem.Hide();
                newEnchantment.Remove(hero.Def);
            }

            Layout();
        }

        private void SeatChanged(ActiveCampaignData activeCampaign, int seatID)
        {
            // Acts only when the parent's horizontal scale is exactly 1, and only for the seat of
            // the hero currently shown.
            if (Parent != null && Parent.ScaleX == 1)
            {
                if (hero != null && hero.Def.SeatID == seatID)
                {
                    // Re-inits with the hero now in that seat, keeping the current callback, level
                    // amount and swap panel.
                    Init(activeCampaign.HeroHandler.GetHeroInSeat(seatID), controller,CloseClickedCallback,levelUpAmount,swapPanel);

                }
            }
        }

        private void MaxHeroLevelChanged(ActiveCampaignData acd)
        {
            // The guard is false only when no hero is set, since MaxPurchasableLevels otherwise
            // returns at least 1.
            if (MaxPurchasableLevels(acd.Gold) > 0)
                SetlevelUpButtonText(MaxPurchasableLevels(acd.Gold), acd.Gold);
        }

        //When the gold amount changes
        private void GoldChangedEvent(ActiveCampaignData acd, double goldChange)
        {
            // The details buy button is updated on every gold change, even while the parent's
            // scale is not 1.
            upgradeDetails.UpdateBuyButtonState(acd.Gold);
            if (Parent != null && Parent.ScaleX == 1)
            {
                // Upgrade icons and the level-up button are refreshed only while the parent's
                // horizontal scale is exactly 1.
                foreach (HeroUpgradeBoxLarge box in heroUpgradeBoxes)
                {
                    box.SetPurchaseButtonState(acd.Gold);
                }

                if (MaxPurchasableLevels(acd.Gold) > 0) 
                    SetlevelUpButtonText(MaxPurchasableLevels(acd.Gold), acd.Gold);
            }
        }


        /// <summary>
        /// Fills the level and the damage column: an unrecruited hero previews level 1 stats, a
        /// benched hero gets stats computed at its level with the benched query, and other heroes
        /// use their live DPS and ClickDamage.
        /// </summary>
        private void UpdateHeroDPS()
        {
            double dps = 0;
            double clickdamage = 0;

            if (hero.Level == 0)
            {
                dps = hero.GetDPSAtLevel(1, hero.GetLocalHeroQueryBenched());
                clickdamage = hero.GetClickDamageAtLevel(1, hero.GetLocalHeroQueryBenched());
            }
            else if (hero.Benched)
            {
                dps = hero.GetDPSAtLevel(hero.Level, hero.GetLocalHeroQueryBenched());
                clickdamage = hero.GetClickDamageAtLevel(hero.Level, hero.GetLocalHeroQueryBenched());
            }
            else
            {
                dps = hero.DPS;
                clickdamage = hero.ClickDamage;
            }

            // Heroes with positive click damage show that figure under the click label instead of
            // DPS.
            if (clickdamage > 0)
            {
                string clktext = CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_list_item_clk");
                // Removing the $(amount) placeholder turns the localized phrase into a bare
                // caption, with the number shown separately below it.
                clktext = clktext.Replace("$(amount)", "");
                DPSTitle.SetText(clktext, "Grobold26");
                DPSText.SetText(Utils.FormatBigNumber(clickdamage, false), "Grobold26");
            }
            else
            {
                string dpstext = CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_list_item_dps");
                dpstext = dpstext.Replace("$(amount)", "");
                DPSTitle.SetText(dpstext, "Grobold26");
                DPSText.SetText(Utils.FormatBigNumber(dps, false), "Grobold26");
            }

            levelText.SetText(hero.Level + "", "Grobold26");

        }

        /// <summary>
        /// Detaches every pooled upgrade box, then re-adds one per display upgrade, creating boxes
        /// only when the pool is too short.
        /// </summary>
        private void ShowHeroUpgrades()
        {
            foreach (HeroUpgradeBoxLarge iconHolder in heroUpgradeBoxes)
            {
                removeChild(iconHolder);
            }

            int i = 0;
            foreach (UpgradeDef upgradeDef in hero.GetDisplayUpgrades(true))
            {
                if (heroUpgradeBoxes.Count < i + 1)
                    heroUpgradeBoxes.Add(new HeroUpgradeBoxLarge(controller, "UIPhone_Character_SkillContainer"));

                HeroUpgradeBoxLarge skillBox = heroUpgradeBoxes[i];

                addChild(skillBox);

                skillBox.Init(hero, upgradeDef);
                skillBox.SetPurchaseButtonState(controller.ActiveCampaignData.Gold);
                // Handlers are reassigned on each refresh, so a reused box reports to this box's
                // current methods.
                skillBox.OnClick = UpgradeIconPressed;
                skillBox.OnDoubleClick = UpgradeIconPressedDouble;
                i++;
            }
       }

        private void EquipIconPressed(LootDef lootDef)
        {
            // A null loot means an empty slot, so a plain message replaces the tooltip.
            if (lootDef == null)
            {
                cardToolTip.Hide();
                upgradeDetails.InitSimpleMessage(CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_info_details_empty_equipment_slot"), "Grobold26");
                Layout();
                return;
            }
            // The second argument is the negation of hero.ShouldApplyEquipment.
            toolTipData.BuildFrom(lootDef, !hero.ShouldApplyEquipment);

            // Centers the tooltip on the details box; the coordinates are set after Show, which
            // receives -1, -1.
            float xPos = upgradesDetailsBox.X + upgradesDetailsBox.Width / 2;
            float yPos = upgradesDetailsBox.Y + upgradesDetailsBox.Height / 2;


            cardToolTip.Init(toolTipData);
            cardToolTip.Show(this, -1, -1);
            cardToolTip.X = xPos;
            cardToolTip.Y = yPos;

            // Clears the details area so it does not show through under the tooltip.
            upgradeDetails.InitEmpty();
        }

        private void UpgradeIconPressed(UpgradeDef upgradeDef)
        {
                cardToolTip.Hide();
                upgradeDetails.Init(upgradeDef, hero, controller, PurchaseUpgrade);
                Layout();
                // Sent after Layout so the details are in place when the tutorial events fire.
                upgradeDetails.SendTutorialEvents();
        }

        /// <summary>
        /// A double click buys the upgrade and then shows its details, which reflect the purchased
        /// state.
        /// </summary>
        private void UpgradeIconPressedDouble(UpgradeDef upgradeDef)
        {
            PurchaseUpgrade(upgradeDef);
            UpgradeIconPressed(upgradeDef);
        }

        /// <summary>
        /// Plays the flare over the hero and starts every sound definition flagged Stream at volume
        /// 0.5.
        /// </summary>
        private void TestLevelUpFlare()
        {
            addChild(levelUpFlare);
            levelUpFlare.gotoAndPlay(0);
            levelUpFlare.StopAtEnd = true;
            levelUpFlare.AnimationCompleted = LevelUpFlareComplete;
           
          

            List<SoundDef> soundsx = CrusadersGameDataSet.Instance.SoundDefines;
            foreach (SoundDef sound in soundsx)
            {
                if (sound.Stream)
                    SoundPlayer.Instance.PlaySound(sound.Name, 0.5f, true);
            }
        }

        private void PurchaseUpgrade(UpgradeDef upgradeDef)
        {
            // Reloads the hero by ID from the campaign hero handler so the purchase acts on the
            // handler's current instance.
            hero = controller.ActiveCampaignData.HeroHandler.GetHeroByID(hero.Def.ID);
            // Already purchased upgrades are skipped; the refresh and flare happen only when
            // PurchaseUpgrade reports success.
            if (!upgradeDef.IsPurchased && hero.PurchaseUpgrade(upgradeDef.ID, controller))
            {
                UpdateHeroDPS();
                ShowHeroUpgrades();
                addChild(levelUpFlare);
                levelUpFlare.gotoAndPlay(0);
                levelUpFlare.StopAtEnd = true;
                // The flare stops on its last frame and LevelUpFlareComplete then removes it from
                // the box.
                levelUpFlare.AnimationCompleted = LevelUpFlareComplete;

                Layout();
            }
        }

        private void LevelUpFlareComplete(Drawable flare)
        {
            removeChild(levelUpFlare);

        }  

        public void CloseClicked()
        {
            GameDialogs.Instance.HideColoredToolTip();
            if (CloseClickedCallback != null)
                CloseClickedCallback();

            starItem.Hide();
        }

        /// <summary>
        /// Positions every child relative to background; call it after any change to texts, the
        /// coin or box contents, since text widths drive the centering.
        /// </summary>
        public void Layout()
        {
            float iconsX = background.X + 190;

            // Height of the top band that holds the swap button, multiplier selector, name and
            // close button; items are centered in it, for example the 40 pixel swap button at 15
            // pixels below the top.
            float topBarHeight = 70;

            heroGraphic.ScaleX = 2;
            heroGraphic.ScaleY = 2;
            heroGraphic.X = background.X + 100;
            heroGraphic.Y = background.Y + 240;


            heroCoveringFormationBuffClickRegion.X = background.X + 30;
            heroCoveringFormationBuffClickRegion.Y = background.Y + 100;
            
            levelUpFlare.ScaleX = 2;
            levelUpFlare.ScaleY = 2;
            levelUpFlare.X = heroGraphic.X + heroGraphic.Width / 2 - 10;
            levelUpFlare.Y = heroGraphic.Y + heroGraphic.Height + 40;


            swapButton.X = background.X + 20;
            swapButton.Y = background.Y + (topBarHeight - swapButton.Height) / 2;

            multipleLevelSelecter.X = swapButton.X + swapButton.Width + 10;
            multipleLevelSelecter.Y = background.Y + (topBarHeight - multipleLevelSelecter.Button.Height) / 2;

            // The name starts after the multiplier selector's right edge, replacing the earlier
            // fixed offset.
            iconsX = multipleLevelSelecter.X + multipleLevelSelecter.Width;

            upgradesBG.X = background.X + 17;
            // The upgrade strip sits 17 pixels above the bottom edge: 490 - 100 - 17 puts it at
            // 373 pixels below the background's top.
            upgradesBG.Y = background.Y + (background.Height - upgradesBG.Height - 17);
            upgradesDetailsBox.X = upgradesBG.X + upgradesBG.Width + 5;
            upgradesDetailsBox.Y = background.Y + topBarHeight;



            upgradeDetails.X = upgradesDetailsBox.X + (upgradesDetailsBox.Width - upgradeDetails.Width) / 2;
            // Shifted 60 pixels above the details box.
            upgradeDetails.Y = upgradesDetailsBox.Y - 60;


            closeButton.X = background.X + background.Width - closeButton.Width - 15;
            closeButton.Y = background.Y + 12;


            nameText.X = iconsX + 20;
            nameText.Y = background.Y + (topBarHeight - nameText.TextHeight) / 2;


            levelUpAndDpsBG.X = background.X + 205;
            levelUpAndDpsBG.Y = background.Y + 73;

            // The level and DPS columns are centered at a quarter and three quarters of the 370
            // pixel width (92.5 and 277.5), with captions at a quarter and values at three
            // quarters of the 105 pixel height.
            levelTitle.X = levelUpAndDpsBG.Width / 4 - levelTitle.TextWidth / 2;
            levelTitle.Y = levelUpAndDpsBG.Height / 4 - levelTitle.TextHeight / 2;
            levelText.X = levelUpAndDpsBG.Width / 4 - levelText.TextWidth / 2;
            levelText.Y = levelUpAndDpsBG.Height * 3 / 4 - levelText.TextHeight / 2;

            DPSTitle.X = levelUpAndDpsBG.Width * 3 / 4 - DPSTitle.TextWidth / 2;
            DPSTitle.Y = levelUpAndDpsBG.Height / 4 - DPSTitle.TextHeight / 2;
            DPSText.X = levelUpAndDpsBG.Width * 3 / 4 - DPSText.TextWidth / 2;
            DPSText.Y = levelUpAndDpsBG.Height * 3 / 4 - DPSText.TextHeight / 2;

            // Upgrade icons are spaced 78 pixels apart starting 45 pixels in, so the third icon
            // sits at upgradesBG.X + 201; pooled boxes that are not shown are positioned too.
            for (int i = 0; i < heroUpgradeBoxes.Count; i++)
            {
                heroUpgradeBoxes[i].X = upgradesBG.X + 45 + 78 * i;
                heroUpgradeBoxes[i].Y = upgradesBG.Y + upgradesBG.Height / 2;
            }

            for(int i = 0; i < heroEquipmentBoxes.Count; i++)
            {
                heroEquipmentBoxes[i].X = background.X + 270 + (heroEquipmentBoxes[i].EquipBoxWidth+22) * i;
                heroEquipmentBoxes[i].Y = levelUpAndDpsBG.Y + levelUpAndDpsBG.Height+5+heroEquipmentBoxes[i].EquipBoxHeight / 2;
            }
            equipmentBG.X = levelUpAndDpsBG.X;
            // These two Y values are absolute and not offset by background.Y, unlike the rest of
            // the layout.
            equipmentBG.Y = 205;

            enchExpBG.X = levelUpAndDpsBG.X;
            enchExpBG.Y = 300;

            // Indexes the first equipment box, so Layout expects Init to have filled
            // heroEquipmentBoxes first.
            enchPointsBox.X = heroEquipmentBoxes[0].X-20;
            enchPointsBox.Y = enchExpBG.Y + enchExpBG.Height / 2;

            expPointsBox.X = enchExpBG.X + enchExpBG.Width / 2 + 10;
            expPointsBox.Y = enchPointsBox.Y;

            float levelUpCoinWidth = levelUpCoin.Width;
            float marginBetweenTextAndCoin = 5;

            // The coin is re-added or removed here on each layout, following the value
            // SetlevelUpButtonText set.
            if(showLevelUpCoin){
                levelUpButton.addChild(levelUpCoin);
            } else {
                levelUpButton.removeChild(levelUpCoin);
                levelUpCoinWidth= 0;
                marginBetweenTextAndCoin = 0;
            }
                
            levelUpButton.X = background.X + 18;
            // The button sits 8 pixels above the upgrade strip: 373 - 8 - 95 = 270 pixels below
            // the background's top.
            levelUpButton.Y = upgradesBG.Y - 8 - levelUpButton.Height;

            levelUpText.X = (levelUpButton.Width - levelUpText.TextWidth)*.5f;
            levelUpText.Y = 10;

            // Centers the cost text and coin as one group. With button width 180, text 60, coin 30
            // and margin 5: X = (180 - 60 - 30 - 5) * 0.5 = 42.5, and the coin then sits at 42.5 +
            // 60 + 5 + 15 = 122.5.
            levelUpCostText.X = (levelUpButton.Width - levelUpCostText.TextWidth - levelUpCoinWidth - marginBetweenTextAndCoin)*.5f;
            levelUpCostText.Y = levelUpButton.Height - 50;

            levelUpCoin.Y = levelUpCostText.Y + levelUpCostText.TextHeight*.5f;
            levelUpCoin.X = levelUpCostText.X + levelUpCostText.TextWidth + 5 + levelUpCoin.Width * .5f;

            levelUpCostTextShadow.X = levelUpCostText.X + 2;
            levelUpCostTextShadow.Y = levelUpCostText.Y + 2;

            // The lock icon is centered over the level-up button.
            locked.X = levelUpButton.X + (levelUpButton.Width - locked.Width) / 2;
            locked.Y = levelUpButton.Y + (levelUpButton.Height - locked.Height) / 2;

            levelUpTextShadow.X = levelUpText.X + 2;
            levelUpTextShadow.Y = levelUpText.Y + 2;


            swapText.X = (swapButton.Width - Math.Max(swapText.Width, swapText.TextWidth)) / 2;
            swapText.Y = (swapButton.Height - Math.Max(swapText.Height, swapText.TextHeight)) / 2;

            formationBuffs.X = background.X + formationBuffs.Width / 2;
            formationBuffs.Y = background.Y + 150;

            missionDetails.X = heroGraphic.X - missionDetails.Width / 2;
            missionDetails.Y = heroGraphic.Y - heroGraphic.Height -15;

        }

        /// <summary>
        /// Searches the whole pool, including boxes not currently shown, and returns the first with
        /// the given upgrade ID or null.
        /// </summary>
        public HeroUpgradeBoxLarge GetUpgradeButton(int upgradeId)
        {
            foreach (HeroUpgradeBoxLarge box in heroUpgradeBoxes)
            {
                if (box.UpgradeDef.ID == upgradeId)
                {
                    return box;
                }
            }
            return null;
        }
    }
}
