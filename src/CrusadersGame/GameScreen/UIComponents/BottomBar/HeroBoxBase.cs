/*
 * Shows one seat of the hero bench: the hero's name, level, damage figure, portrait, mission
 * details, upgrade and equipment boxes, health bar and a level-up button with its cost. If the
 * seat has no hero, it shows only the background and an "Empty Seat" label. Init binds a hero and
 * subscribes to seat changes, which Hide removes again; AttachChangeListener subscribes once to
 * the campaign events. Those events refresh the box through SetButtonStatesAndLevelUpText,
 * UpdateHero, SetHealthBar or Layout. Pressing a benched, recruited hero's portrait starts drag
 * tracking, and OnBeginDragHero fires once the pointer's y falls more than 25 units below where
 * the press began.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CrusadersGame.Defs;
using Engine.Core;
using Engine.Display;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    public class HeroBoxBase : Drawable
    {
        /// <summary>
        /// Raised with the bound hero once a portrait press passes the drag threshold in
        /// CheckDragThreshold.
        /// </summary>
        public Action<Hero> OnBeginDragHero;
    
        protected Drawable background = new Drawable("HeroBoxBG");
        protected DrawableButton levelUpButton = new DrawableButton("LevelUpButtonBG",string.Empty);
        protected Drawable levelUpCoin = new Drawable("Icon_General_GoldBG");
        protected Drawable highlightOutline = new Drawable("GreenBoxOutline");

        protected Drawable locked = new Drawable("UI_Missions_RewardLock");
        
        protected Drawable healthBar = new Drawable();
        protected Drawable healthBarText = new Drawable();
        
        //Values
        protected Hero hero;
    
        /// <summary>
        /// Level seen at the last refresh; UpdateHero compares it with the current level to decide
        /// whether to play the level-up flare.
        /// </summary>
        protected int lastHeroLevel;

        protected Rect levelUpButtonRect;

        /// <summary>
        /// Pool of upgrade boxes that only ever grows; UpdateHero detaches all of them and
        /// re-attaches as many as the hero has display upgrades.
        /// </summary>
        protected List<HeroUpgradeBox> heroUpgradeBoxes = new List<HeroUpgradeBox>();
        protected List<HeroEquipmentBox> heroEquipmentBoxes = new List<HeroEquipmentBox>();
        protected HeroMissionDetails missionDetails = new HeroMissionDetails();

        protected Drawable nameText = new Drawable();
        protected Drawable levelUpCostText = new Drawable();
        protected Drawable levelUpText = new Drawable();
        protected Drawable levelUpFlare = new Drawable("LevelUpFlarePortrait");
        protected Drawable heroLvlText = new Drawable();
        protected Drawable heroDPSText = new Drawable();

        protected int portraitWidth = 41;
        protected int portraitHeight = 34;
    
        protected HeroPortrait heroPortrait = new HeroPortrait();

        /// <summary>
        /// Number of levels one button press aims to buy; HeroLevelAmountEvent keeps it at least 1.
        /// </summary>
        protected int levelUpAmount = 1;
        Drawable emptyText = new Drawable();

        protected string levelUpFont = "Grobold13";
        protected string heroLvlFont = "Verdana9";
        protected string heroDPSFont = "Grobold12";
        protected string levelUpCostFont = "Grobold14";

        protected string heroEquipmentBoxBG = "EquipmentBox";
        protected string heroUpgradeShapeBG = "HeroUpgradeBGShapes";

        /// <summary>
        /// Levels the current gold covers, capped at levelUpAmount and never below 1; LevelUp buys
        /// exactly this many.
        /// </summary>
        protected int maxLevelUpAllowed;

        protected HeroPanel heroPanel;

        /// <summary>
        /// Passed to each HeroUpgradeBox when it is created, so a subclass must set it before
        /// UpdateHero first fills the pool.
        /// </summary>
        protected bool heroUpgradesDisplayOnlyMode;

        /// <summary>
        /// Set by Layout to the coin's width and gap, or to zero when the coin is hidden, so
        /// subclasses can centre the cost text together with the coin.
        /// </summary>
        protected float levelUpCoinWidth;
        protected float levelUpCoinPadding;
        public HeroBoxBase(HeroPanel heroPanel)
        {
            this.heroPanel = heroPanel; 
        
            addChild(background);
            addChild(nameText);
            addChild(heroLvlText);
            addChild(heroDPSText);  
            addChild(levelUpButton);
            
            highlightOutline.NineRect = new Rect(0.2f, 0.2f, 0.8f, 0.8f);
            highlightOutline.Width = 313;
            highlightOutline.Height = 84;
            highlightOutline.MouseEnabled = false;
     
            levelUpButtonRect = levelUpButton.getRect();
            levelUpButton.OnClick += LevelUp;    
            
            levelUpButton.addChild(levelUpText);
            levelUpButton.addChild(levelUpCostText);
            levelUpButton.addChild(levelUpCoin);
            levelUpCoin.MouseEnabled = false;
            levelUpText.MouseEnabled = false;
            levelUpCostText.MouseEnabled = false;
            
            levelUpFlare.MouseEnabled = false;

            addChild(heroPortrait);
            addChild(missionDetails);
        
            heroPortrait.OnMouseDown = HeroPortraitMouseDown;
        }

        public DrawableButton LevelUpButton
        {
            get { return levelUpButton; }
        }

        public List<HeroUpgradeBox> HeroUpgradeBoxes
        {
            get { return heroUpgradeBoxes; }
        }

        public HeroPortrait HeroPortrait
        {
            get { return heroPortrait; }
        }

        public Hero Hero
        {
            get { return hero; }
        }
        /// <summary>
        /// Guards AttachChangeListener so that repeated calls do not subscribe the handlers twice.
        /// </summary>
        protected bool eventsAdded = false;

        public virtual void AttachChangeListener(ActiveCampaignData acd)
        {
            if (!eventsAdded)
            {
                acd.EventDispatcher.HeroChanged += HeroChangedEvent;
                acd.EventDispatcher.GoldChanged += GoldChangedEvent;
                acd.EventDispatcher.UpgradeUnlocked += UpgradeUnlocked;
                acd.EventDispatcher.HeroDamaged += HeroDamagedEvent;
                acd.EventDispatcher.DPSChanged += DPSChanged;
                acd.EventDispatcher.HeroLevelAmount += HeroLevelAmountEvent;
                acd.EventDispatcher.HeroAvailabilityChanged += HeroAvailabilityChanged;
                acd.EventDispatcher.HeroSentOnMission += HeroChangedEvent;
                acd.EventDispatcher.MaxHeroLevelChanged += MaxHeroLevelChanged;
                eventsAdded = true;
            }
        }

        void HeroAvailabilityChanged(ActiveCampaignData e)
        {
            SetButtonStatesAndLevelUpText(e.Gold);
        }
        
        void HeroLevelAmountEvent(ActiveCampaignData e, int levelAmount)
        {
            // Clamped so the cost loop in SetButtonStatesAndLevelUpText always runs at least once.
            this.levelUpAmount = Math.Max(1, levelAmount);
            SetButtonStatesAndLevelUpText(e.Gold);
        }

        private void HeroDamagedEvent(ActiveCampaignData e, Hero hero)
        {
            // The damaged hero is ignored, and this box's own hero's bar is redrawn.
            SetHealthBar();
        }

        private void UpgradeUnlocked(ActiveCampaignData e, UpgradeDef upgradeDef)
        {
            Layout();   
        }

        private void GoldChangedEvent(ActiveCampaignData e, double amount)
        {
            SetButtonStatesAndLevelUpText(e.Gold);
        }

        private void MaxHeroLevelChanged(ActiveCampaignData e)
        {
            SetButtonStatesAndLevelUpText(e.Gold );
        }

        private void HeroChangedEvent(ActiveCampaignData acd, Hero hero)
        {
            if (this.hero == hero)
            {
                UpdateHero(hero, acd.Gold);
            }
        }

        private void DPSChanged(ActiveCampaignData acd, bool countUpNumbers)
        {
            // Only heroes on the field are refreshed here; benched heroes get their figures from
            // GetDPSAtLevel in UpdateHero instead.
            if (hero != null && hero.Benched == false)
            {
                UpdateHero(hero, acd.Gold);
            }
        }

        /// <summary>
        /// Adds up the cost of each next level until the running total passes the gold. Example:
        /// levelUpAmount 3, gold 100, costs 30, 40, 50: i=0 gives 30 (allowed 0), i=1 gives 70
        /// (allowed 1), i=2 gives 120 and breaks, so maxLevelUpAllowed is 2. If even the first
        /// level is too dear, levelUpAllowed stays 0 and the result is still 1; whether the button
        /// is enabled is then decided by the gold check in SetlevelUpButtonText.
        /// </summary>
        protected virtual void SetButtonStatesAndLevelUpText(double gold)
        {
            if (hero == null)
            {
                return;
            }
            
            int levelUpAllowed = 0;
            double levelUpAmountCost = 0;      
        
            for (var i = 0; i < levelUpAmount; i++)
            {
                levelUpAmountCost += hero.GetCostOfLevelUpAtLevel(hero.Level + i);
            
                if (levelUpAmountCost > gold)
                {
                    break;
                }
                levelUpAllowed = i;
            }
            
            maxLevelUpAllowed = levelUpAllowed + 1;
            
            SetlevelUpButtonText(maxLevelUpAllowed, gold);

            foreach (var heroUpgradeBox in heroUpgradeBoxes)
            {
                heroUpgradeBox.SetPurchaseButtonState(gold);
            }
        }
        /// <summary>
        /// Buys the level count last worked out by SetButtonStatesAndLevelUpText, so it depends on
        /// that having run since gold or the level amount last changed.
        /// </summary>
        protected virtual void LevelUp()
        {
            if (hero == null)
            {
                return;
            }
            
            hero.BulkLevelUp(maxLevelUpAllowed, true);

            SetHealthBar();
        }
    
        /// <summary>
        /// Dragging is only offered for benched heroes who have been recruited (level above 0).
        /// </summary>
        void HeroPortraitMouseDown(HeroPortrait obj)
        {
            if (hero == null)
            {
                return;
            }
            
            if (hero.Benched == false)
            {
                return;
            }

            if (hero.Level == 0)
            {
                return;
            }

            BeginDragHeroDeltaCheck();
        }
        
        private float dragStartX;
        private float dragStartY;

        /// <summary>
        /// Records the press position and listens for moves and the release; the handlers are
        /// removed either on release or once the threshold is crossed.
        /// </summary>
        void BeginDragHeroDeltaCheck()
        {
            dragStartX = MouseUpdater.MousePos.x;
            dragStartY = MouseUpdater.MousePos.y;
                    
            MouseUpdater.Instance.MouseMove += CheckDragThreshold;
            
            MouseUpdater.Instance.MouseUp += StopDragThreshold;
        }

        void StopDragThreshold(Vector2 e)
        {
            MouseUpdater.Instance.MouseMove -= CheckDragThreshold;
            MouseUpdater.Instance.MouseUp -= StopDragThreshold;
        }

        void CheckDragThreshold(Vector2 e)
        {
            if (hero == null)
            {
                return;
            }
                
            // Positive when the pointer's y has fallen below the starting y; only a fall of more
            // than 25 counts, and movement along x is ignored.
            var deltaY = dragStartY - e.y;

            if (deltaY > 25)
            {
                // Both listeners are removed before the event fires, so one press raises
                // OnBeginDragHero at most once.
                MouseUpdater.Instance.MouseMove -= CheckDragThreshold;
                MouseUpdater.Instance.MouseUp -= StopDragThreshold;
                
                if (OnBeginDragHero != null)
                {
                    OnBeginDragHero(hero);
                }
            }
        }

        /// <summary>
        /// A null hero turns the box into an empty seat. Otherwise the children InitEmpty hid are
        /// shown again and the box is filled. lastHeroLevel is set before UpdateHero, so binding a
        /// hero does not play the level-up flare.
        /// </summary>
        public virtual void Init(Hero hero, double gold, int levelUpAmount = 1)
        {
            if (hero == null)
            {
                this.hero = null;
                InitEmpty();
                return;
            }
            
            for (var i = 0; i < NumChildren; i++)
            {
                var drawable = getChildAt(i);
                drawable.Visible = true;
            }
            
            emptyText.RemoveFromParent();
            
            this.levelUpAmount = levelUpAmount;
            this.hero = hero;
            lastHeroLevel = hero.Level;
            UpdateHero(hero, gold);
            SetButtonStatesAndLevelUpText(gold);
            SetHealthBar();

            // Added on every Init and removed in Hide; SeatChanged calls Hide before Init so that
            // only one subscription stays.
            heroPanel.GameController.ActiveCampaignData.EventDispatcher.SeatChanged += SeatChanged;
        }
        /// <summary>
        /// Hides everything except the background and the label, then fits the label to the
        /// background's width and centres it vertically, using the label's measured text height.
        /// </summary>
        protected void InitEmpty()
        {
            for (var i = 0; i < NumChildren; i++)
            {
                var drawable = getChildAt(i);
                
                if(drawable != background && drawable != emptyText)
                {
                    drawable.Visible = false;
                }
            }
            
            addChild(emptyText);
            // Refreshed before getBounds so the bounds used for placing the label match the
            // background as it is now.
            background.ForceUnityMatrixUpdate();
            var backgroundBounds = background.getBounds(false);
            emptyText.TextAreaWidth = backgroundBounds.width;
            emptyText.X = backgroundBounds.xMin;
            emptyText.SetText("Empty Seat" , "Grobold26", "center", 1.0f);
            emptyText.Y = backgroundBounds.yMin + (backgroundBounds.height -emptyText.TextHeight) * 0.5f;
        }
        
        void SeatChanged(ActiveCampaignData activeCampaign, int seatId)
        {
            // Reacts only when the changed seat is the one this box's hero sits in, and rebinds to
            // whoever now occupies it, which may be nobody.
            if (hero != null && hero.Def.SeatID == seatId)
            {
                Hide();
                Init(activeCampaign.HeroHandler.GetHeroInSeat(seatId), activeCampaign.Gold, levelUpAmount);
            }
        }

        public virtual void UpdateStarItem(bool showHeroStar)
        {
        }

        public virtual void Hide()
        {
            heroPanel.GameController.ActiveCampaignData.EventDispatcher.SeatChanged -= SeatChanged;
            
            heroPortrait.Hide();
        }

        void UpgradeButtonPressed(UpgradeDef upgradeDef)
        {
            if (hero == null)
            {
                return;
            }
            // Upgrades already bought are ignored when clicked.
            if (upgradeDef.IsPurchased == false)
            {
                hero.PurchaseUpgrade(upgradeDef.ID, heroPanel.GameController);
            }
        }
        /// <summary>
        /// Positive infinity is shown as the localized max-level text; any finite cost goes through
        /// FormatBigNumber.
        /// </summary>
        public static string FormatLevelCost(double levelCost)
        {
            if (double.IsPositiveInfinity(levelCost))
            {
                return CrusadersGameDataSet.Instance.GetTextDefineByKey("talent_dialog_talent_max_level");
            }
            else
            {
                return Engine.Utilities.Utils.FormatBigNumber(levelCost, true);
            }
        }

        /// <summary>
        /// Set by SetlevelUpButtonText and read by Layout; it is false whenever the displayed cost
        /// is infinite.
        /// </summary>
        private bool showLevelUpCoin = true;
        /// <summary>
        /// For more than one level, it shows "x" and the count with the combined future cost;
        /// otherwise it shows the recruit or level label with the single-level cost. Either way,
        /// the button is enabled only when gold covers FutureLevelCost(levelAmount) and the hero
        /// handler allows purchase. The lock icon is removed and then re-added only when purchase
        /// is not allowed, so it is never added twice. Layout runs last to apply the coin
        /// visibility.
        /// </summary>
        protected virtual void SetlevelUpButtonText(int levelAmount, double gold)
        {
            var upcomingLevelCost = hero.FutureLevelCost(levelAmount);
            
            if (levelAmount > 1)
            {
                levelUpText.SetText("x" + levelAmount, levelUpFont,"left", 1.0f);
                levelUpCostText.SetText(FormatLevelCost(upcomingLevelCost), levelUpCostFont, "left", 1.0f);
                showLevelUpCoin = !double.IsPositiveInfinity(upcomingLevelCost);
            }
            else
            {
                if (hero.Level == 0)
                {
                    levelUpText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_list_item_level_button_recruit"), levelUpFont, "left", 1.0f);
                    heroLvlText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_list_item_unlocked"),heroLvlFont, "left", 1.0f);
                }
                else
                {
                    levelUpText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_list_item_level_button_lvl"), levelUpFont, "left", 1.0f);
                }

                var levelCost = hero.LevelCost;
                levelUpCostText.SetText(FormatLevelCost(levelCost), levelUpCostFont, "left", 1.0f);
                levelUpCostText.SetTint(Color.yellow);
                showLevelUpCoin = !double.IsPositiveInfinity(levelCost);
            }
            
            var canPurchase = heroPanel.GameController.UserData.HeroHandler.CanPurchaseHero(hero.Def.ID);
            levelUpButton.Enabled = gold >= upcomingLevelCost && canPurchase;

            removeChild(locked);
            if (canPurchase == false)
            {
                addChild(locked);
            }

            Layout();
        }

        /// <summary>
        /// Rebuilds every hero-dependent child. Recruitable heroes (level 0) show their level-1
        /// stats, benched heroes show stats computed for their current level, and heroes on the
        /// field show their live DPS and click damage. A positive click damage is shown instead of
        /// DPS.
        /// </summary>
        public virtual void UpdateHero(Hero hero, double gold)
        {
            if (hero == null)
            {
                return;
            }
            nameText.SetText(hero.Def.Name, "Verdana9", "left", 1.0f);

            heroPortrait.Init(hero, portraitWidth, portraitHeight);
            missionDetails.Init(heroPanel.GameController, hero);
            
            // Runs before the level-0 branch below, which then rewrites the button label and level
            // text to the recruit wording.
            SetButtonStatesAndLevelUpText(gold);

            var dps = 0.0;
            var clickDamage = 0.0;
            if (hero.Level == 0)
            {
                levelUpText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_list_item_level_button_recruit"),
                    levelUpFont, "left", 1.0f);
                heroLvlText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_list_item_unlocked"), heroLvlFont,
                    "left", 1.0f);
                dps = hero.GetDPSAtLevel(1, hero.GetLocalHeroQueryBenched());
                clickDamage = hero.GetClickDamageAtLevel(1, hero.GetLocalHeroQueryBenched());
            }
            else
            {
                var text = CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_list_item_level");
                text = text.Replace("$(amount)", Engine.Utilities.Utils.FormatBigNumber(hero.Level, false));
                heroLvlText.SetText(text, heroLvlFont, "left", 1.0f);
                if (hero.Benched)
                {
                    dps = hero.GetDPSAtLevel(hero.Level, hero.GetLocalHeroQueryBenched());
                    clickDamage = hero.GetClickDamageAtLevel(hero.Level, hero.GetLocalHeroQueryBenched());
                }
                else
                {
                    dps = hero.DPS;
                    clickDamage = hero.ClickDamage;
                }
            }

            if (clickDamage > 0)
            {
                var text = CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_list_item_clk");
                text = text.Replace("$(amount)", Engine.Utilities.Utils.FormatBigNumber(clickDamage, false));
                heroDPSText.SetText(text, heroDPSFont, "left", 1.0f);
            }
            else
            {
                var text = CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_list_item_dps");
                text = text.Replace("$(amount)", Engine.Utilities.Utils.FormatBigNumber(dps, false));
                heroDPSText.SetText(text, heroDPSFont, "left", 1.0f);
            }

            removeChild(highlightOutline);
            // The highlight outline appears only when the hero's SlotID is not -1.
            if (hero.SlotID != -1)
            {
                addChild(highlightOutline);
            }
        
            foreach (var heroUpgrade in heroUpgradeBoxes)
            {
                removeChild(heroUpgrade);
            }

            var i = 0;
            var list = hero.GetDisplayUpgrades(true);
            foreach (var upgradeDef in list)
            {
                //Add HeroUpgradeBox if more needed
                if (heroUpgradeBoxes.Count < i + 1)
                {
                    heroUpgradeBoxes.Add(new HeroUpgradeBox(heroPanel.GameController, heroUpgradeShapeBG, heroUpgradesDisplayOnlyMode));
                }

                var heroUpgradeBox = heroUpgradeBoxes[i];
                addChild(heroUpgradeBox);
                heroUpgradeBox.Init(this.hero, upgradeDef);
                heroUpgradeBox.OnClick = UpgradeButtonPressed;
                heroUpgradeBox.SetPurchaseButtonState(gold);

                i++;   
            }

            foreach (var lootBox in heroEquipmentBoxes)
            {
                removeChild(lootBox);
            }

            var loot = hero.Loot;
            // Three equipment boxes are always shown; slots past the end of the hero's loot are
            // shown empty.
            for (var j = 0; j < 3; j++)
            {
                if (heroEquipmentBoxes.Count < j + 1)
                {
                    heroEquipmentBoxes.Add(new HeroEquipmentBox(heroPanel.GameController, heroEquipmentBoxBG, false));
                }

                var heroEquipmentBox = heroEquipmentBoxes[j];
                addChild(heroEquipmentBox);

                if (loot.Count > j)
                {
                    heroEquipmentBox.Init(loot[j], true);
                }
                else
                {
                    heroEquipmentBox.InitEmpty();
                }
            }

            if (lastHeroLevel != hero.Level)
            {
                //signal that the hero just upgraded
                lastHeroLevel = hero.Level;
                addChild(levelUpFlare);
                levelUpFlare.gotoAndPlay(0);
                levelUpFlare.StopAtEnd = true;
                levelUpFlare.AnimationCompleted = LevelUpFlareComplete;
            }
        }
    
        /// <summary>
        /// Both health children are detached first and re-attached only when health is non-zero.
        /// The bar is 42 wide at full health and 7 high, so 50 % health gives a bar 21 wide. The
        /// label is centred across the portrait's width, measured from the bar's X.
        /// </summary>
        protected virtual void SetHealthBar()
        {
            if (hero == null)
            {
                return;
            }
            
            if (healthBar == null)
            {
                return;
            }
            
            removeChild(healthBar);
            removeChild(healthBarText);
            
            if (hero.Health == 0)
            {
                return;
            }
            
            addChild(healthBar);
            addChild(healthBarText);
            
            var healthWidth = 42 * hero.HealthPercent;

            healthBar.GetSprite().SetAsBox((int)healthWidth, 7, Color.green, Color.green);
            if (hero.Injured)
            {
                healthBarText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_list_item_injured"), "Verdana9", "left", 1.0f);
            }
            else
            {
                healthBarText.SetText(Engine.Utilities.Utils.FormatBigNumber(hero.Health, false) + " HP", "Verdana9", "left", 1.0f);
            }
            healthBarText.X = healthBar.X + (heroPortrait.Width - healthBarText.TextWidth) / 2f;
            healthBarText.Y = healthBar.Y - 4;
        }

        /// <summary>
        /// Removes the flare once its one-shot animation ends, so UpdateHero can add it again on
        /// the next level change.
        /// </summary>
        void LevelUpFlareComplete(Drawable flare)
        {
            removeChild(flare);
        }

        /// <summary>
        /// Background flicks and presses are handed to the caller's handlers, so that a drag on a
        /// box can reach the list that contains it.
        /// </summary>
        public void AddScrollPaneEvents(DrawableEventDispatcher.FlickEventHandler flicked, DrawableEventDispatcher.EventHandler beginTouch)
        {
            background.Events.MouseFlick += flicked;
            background.Events.MouseDown += beginTouch;
        }
    
        /// <summary>
        /// Attaches or detaches the coin according to showLevelUpCoin and records its width and gap
        /// for the subclass layouts.
        /// </summary>
        public virtual void Layout()
        {
            if (showLevelUpCoin == true)
            {
                levelUpButton.addChild(levelUpCoin);
                levelUpCoinWidth = levelUpCoin.Width;
                levelUpCoinPadding = 5;
            }
            else
            {
                levelUpButton.removeChild(levelUpCoin);
                levelUpCoinWidth = 0;
                levelUpCoinPadding = 0;
            }
        }
    }
}
