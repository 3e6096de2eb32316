using System;
using Engine.Display;
using System.Collections.Generic;
using UnityEngine;
using Engine.Dialogs;
using CrusadersGame.GameScreen;
using Engine.Utilities;
using Engine.Core;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.Tutorial;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GameScreen.UIComponents.TopBar;
using CrusadersGame.GameScreen.UIComponents.BottomBar;
using CrusadersGame.User;
using CrusadersGame.FormationAbilities;
using System.Linq;
#if USE_KONGREGATE
using KongregateAPI;
#endif

namespace CrusadersGame.Dialogs.Protip
{
    public class ProtipManager : Drawable
    {
        public static readonly int EmoHero = 3;
        public static readonly int EmoUpgrade_LoneWolf = 107;
        public static readonly int EmoUpgrade_SadStory = 54;
        public static readonly int EmoFormationAbility_LoneWolf = 19;
        #region Objects and Variables

        // Cached Variables
        private ActiveCampaignData activeCampaignData;
        private CrusadersGameController controller;
        private int screenWidth;
        private int screenHeight;

        // Tutorials / protips
        private bool upgradingTutorialShown = false;
        private bool benchTutorialShown = false;
        private bool buffUpOffered = false;
        private bool levelMultiplesTipPopped = false;
        private ObjectPool<ProtipDialog> protipPool = new ObjectPool<ProtipDialog>();
        private List<ProtipDialog> waitingDialogs = new List<ProtipDialog>();
        private List<ProtipDialog> uiQueuedDialogs = new List<ProtipDialog>();
        private HashSet<ProtipDialog> activeProtips = new HashSet<ProtipDialog>();
        private bool firstRun = true;
        private SimpleTimer showRatingTimer = new SimpleTimer();
        private ProtipDialog moveEmoProtip;

        // Misc
        private bool newChestReceived;
        private int levelsSinceChestReceived;
        private List<int> CheckedSeats = new List<int>();
        private Dictionary<Drawable, ProtipDialog> dismissGraphics = new Dictionary<Drawable, ProtipDialog>();
        #endregion

        #region Init

        public ProtipManager()
        {
        }

        public void Init(ActiveCampaignData activeCampaignData, CrusadersGameController controller)
        {
            this.activeCampaignData = activeCampaignData;
            this.controller = controller;

            // Always handle these protips
            activeCampaignData.EventDispatcher.AreaChanged += AreaChangedEvent;

            if (controller.UserData.IsFirstPlaythrough)
            {
                activeCampaignData.EventDispatcher.StatChanged += FirstPlayStatChangedEvent;
                activeCampaignData.EventDispatcher.AbilityUnlocked += AbilityUnlockedEvent;
                activeCampaignData.EventDispatcher.HeroChanged += HeroChangedEvent;
                activeCampaignData.EventDispatcher.HeroPurchased += HeroPurchasedEvent;

                activeCampaignData.EventDispatcher.UpgradeUnlocked += UpgradeUnlockedEvent;
                activeCampaignData.EventDispatcher.UpgradePurchased += UpgradePurchasedEvent;
                activeCampaignData.EventDispatcher.BuffInventoryChanged += BuffInventoryChangedEvent;
            }

            activeCampaignData.EventDispatcher.AvailableHeroesChanged += AvailableHeroesChangedEvent;
            activeCampaignData.UserData.EventDispatcher.ChestsUpdated += ChestCountChangedEvent;
            activeCampaignData.EventDispatcher.StatChanged += StatChangedEvent;
        }
        #endregion

        public void QueueProTip(ProtipDialog popup)
        {
            uiQueuedDialogs.Add(popup);
        }

        public void PushQueuedProTips()
        {
            foreach (ProtipDialog d in uiQueuedDialogs)
                AddToDisplayQueue(d);

            uiQueuedDialogs.Clear();
        }

        public void PopupDismissed(ProtipDialog popup)
        {
            controller.Resume(false);
            controller.GameScreen.UILayer.removeChild(popup);
            activeProtips.Remove(popup);
            foreach (Drawable g in dismissGraphics.Where(p => p.Value == popup).Select(p => p.Key).ToList())
            {
                g.Events.MouseDown -= DismissGraphicClicked;
                dismissGraphics.Remove(g);
            }
            protipPool.ReturnObject(popup);

            if (waitingDialogs.Count > 0)
            {
                ProtipDialog protipDialog = waitingDialogs[0];
                waitingDialogs.RemoveAt(0);
                ShowProtip(protipDialog);
            }
        }

        public void AddToDisplayQueue(ProtipDialog popup, bool showFirst = false)
        {
            if (waitingDialogs.Count == 0 && activeProtips.Count == 0)
            {
                ShowProtip(popup);
                return;
            }

            if (showFirst)
                waitingDialogs.Insert(0, popup);
            else
                waitingDialogs.Add(popup);
        }

        private void ShowProtip(ProtipDialog protipDialog)
        {
            activeProtips.Add(protipDialog);
            controller.GameScreen.UILayer.addChild(protipDialog);
            protipDialog.Start();

            if (protipDialog.RegisterClickDrawable != null)
                RegisterDismissGraphic(protipDialog.RegisterClickDrawable, protipDialog);

            if (UserOptions.AutoPause)
            {
                controller.EnablePauseTimer(true);
                controller.Pause(false);
            }
        }



        private void ShowHeroPanel(Hero hero = null)
        {
            controller.GameScreen.UIController.BottomBar.BottomBarTabs.SetTab(BottomBarTabs.BottomBarTab.Heros);

            if (hero != null)
                controller.GameScreen.UIController.BottomBar.HeroPanel.FormationHeroClicked(activeCampaignData, hero);
        }


        public void SetDimensions(int width, int height)
        {
            screenWidth = width;
            screenHeight = height;
        }

        private ProtipDialog GetNextProtip()
        {
            ProtipDialog newPopup = protipPool.GetNextObject();
            newPopup.CloseCallback = PopupDismissed;
            return newPopup;
        }

        #region Event Handlers

        private void BuffInventoryChangedEvent(ActiveCampaignData e, BuffDef data)
        {
            CheckForBuffTutorial();
        }

        private void StatChangedEvent(ActiveCampaignData e, string statName)
        {
            if (statName == "NormalDefeats")
                NormalDefeatsChanged();
        }

        private void FirstPlayStatChangedEvent(ActiveCampaignData e, string statName)
        {
            if (statName == "RecoveriesNormal")
                RecoveriesNormalStatChanged();

            if (statName == "BossDefeatsOnHighestLevel")
                BossDefeatsOnHighestLevelStatChanged();
        }

        private void NormalDefeatsChanged()
        {
            CheckForDPSAdBuff();
        }

        private void RecoveriesNormalStatChanged()
        {
            CheckForHeroKilledTutorial();
        }

        private void BossDefeatsOnHighestLevelStatChanged()
        {
            CheckForGrindingTutorial();
        }

        private void UpgradeUnlockedEvent(ActiveCampaignData e, UpgradeDef upgrade)
        {
            CheckForResetTutorial(upgrade);
        }

        private void UpgradePurchasedEvent(ActiveCampaignData e, UpgradeDef upgrade)
        {
            CheckMoveEmoTooltip(upgrade);
            CheckFormationAbilityProTip(upgrade);
        }

        public void HeroChangedEvent(ActiveCampaignData e, Hero hero)
        {
            if (hero.Benched)
                CheckForBenchWarning();

            CheckForUpgradingTutorial(hero);
        }

        public void AbilityUnlockedEvent(ActiveCampaignData e, AbilityDef def)
        {
            CheckForAbilityTutorial(def);
        }

        private void HeroPurchasedEvent(ActiveCampaignData e, Hero hero)
        {
            CheckForBenchTutorial(hero);
        }

        private void AreaChangedEvent(ActiveCampaignData e, AreaLevel data)
        {
            CheckForWalkAwayTutorial(data);
            CheckAdBonusProtip(data);
            CheckForRatingProtip(data);
            CheckForLevelMultiplesProTip(data);

            if (newChestReceived && controller.UserData.StatHandler.TreasureChestsOpened <= 2)
            {
                levelsSinceChestReceived++;

                if (levelsSinceChestReceived > 2)
                    ShowChestTutorial();
            }
        }

        private void AvailableHeroesChangedEvent(ActiveCampaignData e, List<Hero> heroes)
        {
            CheckAllSeatsForSwappingProtip();
        }

        private void ChestCountChangedEvent(UserData e)
        {
            CheckForChestProtip(e);
        }

        public void Clear()
        {
            CheckedSeats.Clear();
            while (activeProtips.Count > 0)
            {
                ProtipDialog activeTip = activeProtips.FirstOrDefault();
                if (activeTip != null)
                    activeTip.CloseClicked();
            }
            activeProtips.Clear();
            waitingDialogs.Clear();
            activeCampaignData.EventDispatcher.AreaChanged -= AreaChangedEvent;
            activeCampaignData.EventDispatcher.StatChanged -= FirstPlayStatChangedEvent;
            activeCampaignData.EventDispatcher.AbilityUnlocked -= AbilityUnlockedEvent;
            activeCampaignData.EventDispatcher.HeroChanged -= HeroChangedEvent;
            activeCampaignData.EventDispatcher.HeroPurchased -= HeroPurchasedEvent;

            activeCampaignData.EventDispatcher.UpgradeUnlocked -= UpgradeUnlockedEvent;
            activeCampaignData.EventDispatcher.UpgradePurchased -= UpgradePurchasedEvent;
            activeCampaignData.EventDispatcher.AvailableHeroesChanged -= AvailableHeroesChangedEvent;
            activeCampaignData.EventDispatcher.BuffInventoryChanged -= BuffInventoryChangedEvent;
        }

        #endregion

        #region Upgrade Protips
        /// <summary>
        /// Trigger for the upgrade tutorial
        /// </summary>
        /// <param name="hero"></param>
        private void CheckForUpgradingTutorial(Hero hero)
        {
            if (!upgradingTutorialShown && !controller.TutorialActive)
            {
                if (hero.Level == 1)
                    return;

                if (hero.AvailableUpgrades.Count == 0)
                    return;

                //Check user has upgrade for this crusader that equals or less than the level of the crusader
                bool upgradeToShow = false;
                UpgradeDef latestUpgrade = hero.LastUnlockedUpgrade();

                if (latestUpgrade != null && !hero.IsUpgradePurchased(latestUpgrade.ID) && hero.Level >= latestUpgrade.RequiredLevel + 1 && latestUpgrade.GetFinalCost(activeCampaignData) < activeCampaignData.Gold)
                    upgradeToShow = true;

                //Check user has < 4 upgrades on all crusaders
                int numUpgrades = 0;
                List<Hero> userHeros = activeCampaignData.HeroHandler.Heroes;
                foreach (Hero userHero in userHeros)
                    numUpgrades += userHero.NumPurchasedUpgrades;

                if (numUpgrades < 4)
                {
                    if (upgradeToShow)
                        ShowUpgradingTutorial(hero);
                }
            }
        }

        private void ShowUpgradingTutorial(Hero hero)
        {
            if (!upgradingTutorialShown)
            {
                upgradingTutorialShown = true;
                Vector2 clip = GetHeroUpgradeClip(hero);

                string body = CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_upgrades");

                if (UISettings.LargeHeroBox)
                    body = CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_upgrades_large");

                ProtipDialog newPopup = GetNextProtip();
                newPopup.Init(CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_upgrade_title"),
                            body,
                            GameSettings.ScreenWidth/2,
                            GameSettings.ScreenHeight/2,
                            null,
                            delegate { upgradingTutorialShown = true; },
                            delegate { ShowHeroPanel(hero); });

                newPopup.PointTo(clip, "down", () => GetHeroUpgradeClip(hero));
                newPopup.RegisterClickDrawable = controller.GameScreen.UIController.BottomBar.HeroPanel.GetHeroPortrait(hero.Def.ID);

                if (controller.Transistioning)
                    QueueProTip(newPopup);
                else
                    AddToDisplayQueue(newPopup);
            }
        }

        protected Vector2 GetHeroUpgradeClip(Hero hero)
        {
            HeroPanel heroPanel = controller.GameScreen.UIController.BottomBar.HeroPanel;
            return heroPanel.GetHeroUpgradePosition(hero);
        }

        private void CheckMoveEmoTooltip(UpgradeDef def)
        {
            if (def.ID == EmoUpgrade_LoneWolf)
            {
                Hero hero = controller.UserData.HeroHandler.GetHeroByID(def.HeroID);

                if (!hero.Benched && !hero.ActiveFormationAbilities.Any((fa) => fa.Def.ID == EmoFormationAbility_LoneWolf))
                    ShowMoveEmoProtip();
                else
                    controller.GameScreen.UIController.BottomBar.HeroPanel.SetHeros(controller.ActiveCampaignData.HeroHandler.ShowHeroes);
            }
        }

        private void CheckFormationAbilityProTip(UpgradeDef def)
        {
            if (def.ID == 97 || def.ID == 99 || def.ID == 104)
                ShowFormationAbilityProTip(def.HeroID);
        }

        #endregion

        #region Drag from Displays

        private void RegisterDismissGraphic(Drawable d, ProtipDialog tip)
        {
            dismissGraphics[d] = tip;
            d.Events.MouseDown += DismissGraphicClicked;
        }

        private void DismissGraphicClicked(Drawable d)
        {
            d.Events.MouseDown -= DismissGraphicClicked;

            if (dismissGraphics.ContainsKey(d))
            {
                ProtipDialog tip = dismissGraphics[d];
                dismissGraphics.Remove(d);
                tip.CloseClicked();
            }
        }

        #endregion

        #region MoveEmoProtip

        private void ShowMoveEmoProtip()
        {
            moveEmoProtip = GetNextProtip();
            string moveEmoBody = CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_move_emo");
            Hero hero = controller.UserData.HeroHandler.GetHeroByID(EmoHero);
            FormationSlot oldSlot = controller.Formation.Slots[hero.SlotID];

            moveEmoProtip.Init(CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_move_emo_title"), moveEmoBody,
                     (int)controller.Formation.FormationBounds.xMax + 250, GameSettings.ScreenHeight / 2 - 40,
                     null, EndMoveEmo, StartMoveEmo, false);

            // Point the Arrow down at the tile
            moveEmoProtip.PointTo(new Vector2(oldSlot.X + FormationSlot.CenterOffsetX, oldSlot.Y - 32), "down");

            AddToDisplayQueue(moveEmoProtip, true);
        }

        void EmoNewAbility(IEffectSourceWithBubble source)
        {
            Hero hero = controller.UserData.HeroHandler.GetHeroByID(EmoHero);

            if (hero.ActiveFormationAbilities.Any((fa) => fa.Def.ID == EmoFormationAbility_LoneWolf))
            {
                if (moveEmoProtip != null)
                {
                    moveEmoProtip.CloseClicked();
                    moveEmoProtip = null;
                }
            }
        }


        private void StartMoveEmo()
        {
            Dialog d = DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.HeroInfoDialogPanel", DialogManager.UseLayer.Dialogs);

            if (d is HeroInfoDialogPanel)
            {
                HeroInfoDialogPanel heroInfo = (HeroInfoDialogPanel)d;
                heroInfo.CloseClicked();
            }

            Hero hero = controller.UserData.HeroHandler.GetHeroByID(EmoHero);
            hero.HeroBubbleEffectAdded += EmoNewAbility;
            FormationSlot oldSlot = controller.Formation.Slots[hero.SlotID];
            controller.Pause(false);
            controller.TutorialBlocker.Activate(new List<TutorialStateDef.BlockerMode>
                                                    {
                                                        TutorialStateDef.BlockerMode.Bottom,
                                                        TutorialStateDef.BlockerMode.Top,
                                                        TutorialStateDef.BlockerMode.Right
                                                    });

            // Find a spot to move Emo
            FormationSlot choosenSlot = null;

            foreach (FormationSlot slot in controller.Formation.Slots.OrderByDescending((s) => s.SlotDef.Column))
            {
                if (slot.HasHero)
                    continue;

                bool foundEmpty = true;
                foreach (int i in slot.SlotDef.Adjacent)
                {
                    FormationSlot adj = controller.Formation.Slots[i];

                    if (adj.HasHero && adj.HeroDef.ID != ProtipManager.EmoHero)
                    {
                        foundEmpty = false;
                        break;
                    }
                }

                if (foundEmpty)
                {
                    choosenSlot = slot;
                    break;
                }
            }

            if (choosenSlot != null)
            {
                choosenSlot.ForceShowFormationCircle();
                controller.Formation.SetForcedDrag(EmoHero, choosenSlot.SlotDef.SlotID);

                // Start moving the protip
                if (moveEmoProtip != null)
                {
                    float newWidth = Math.Max(oldSlot.X + 220, choosenSlot.X + 220) + moveEmoProtip.GetWidth() / 2;
                    moveEmoProtip.SetPosition(Math.Min(newWidth, GameSettings.ScreenWidth - moveEmoProtip.GetWidth() / 2), moveEmoProtip.GetPosition().y);
                }
            }
        }

        private void EndMoveEmo()
        {
            controller.GameScreen.UIController.BottomBar.HeroPanel.UpdateHeroList();
            Hero hero = controller.UserData.HeroHandler.GetHeroByID(EmoHero);
            hero.HeroBubbleEffectAdded -= EmoNewAbility;
            controller.Resume(false);
            controller.TutorialBlocker.Deactivate();
            controller.Formation.ClearForcedDrag();
            controller.GameScreen.UIController.BottomBar.HeroPanel.SetHeros(controller.ActiveCampaignData.HeroHandler.ShowHeroes);
        }

        private void ShowFormationAbilityProTip(int heroID)
        {
            ProtipDialog newPopup = GetNextProtip();
            string body;
            int textOffsetFromCenterY;

            switch (heroID)
            {
                case 2:
                    body = CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_jim_formation");
                    textOffsetFromCenterY = 4270;
                    break;
                case 4:
                    body = CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_sasha_formation");
                    textOffsetFromCenterY = 4271;
                    break;
                case 10:
                    body = CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_artaxes_formation");
                    textOffsetFromCenterY = 4269;
                    break;
                default:
                    return;
            }

            newPopup.Init(CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_formation_title"), body,
                     GameSettings.ScreenWidth / 2, GameSettings.ScreenHeight / 2 - 40, textOffsetFromCenterY);

            AddToDisplayQueue(newPopup);
        }

        #endregion

        #region Bench Protips

        private void CheckForBenchTutorial(Hero changedHero)
        {
            if (activeCampaignData.HeroHandler.GetPurchasedHeroCount() == 11 && controller.UserData.StatHandler.NumHeroesBenched == 0)
                ShowBenchTutorial();
        }

        private void ShowBenchTutorial(string alternateText = "")
        {
            if (!benchTutorialShown)
            {
                string body = alternateText == string.Empty ?
                    CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_bench_full") : alternateText;

                ProtipDialog popup = GetNextProtip();
                popup.Init(CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_bench_title"),
                          body,
                          GameSettings.ScreenWidth / 2,
                          GameSettings.ScreenHeight / 2 - 40, targetY: 1584,
                          closeCallback: delegate { ShowHeroPanel(); });

                if (controller.Transistioning)
                    QueueProTip(popup);
                else
                    AddToDisplayQueue(popup);

                benchTutorialShown = true;
            }
        }

        private void CheckForBenchWarning()
        {
            int numHeroesBenched = controller.UserData.StatHandler.NumHeroesBenched;
            int potentialHeroes = controller.UserData.HeroHandler.GetPurchasedHeroCount();

            if (numHeroesBenched == 1 && potentialHeroes < 11)
                ShowBenchWarning();
        }

        private void ShowBenchWarning()
        {
            if (!benchTutorialShown)
            {
                ProtipDialog newPopup = GetNextProtip();
                newPopup.Init(CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_bench_title"),
                          CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_bench_first"),
                          GameSettings.ScreenWidth / 2,
                          GameSettings.ScreenHeight / 2, targetY: 1453,
                          closeCallback: delegate { ShowHeroPanel(); });

                AddToDisplayQueue(newPopup);
                benchTutorialShown = true;
            }
        }

        #endregion

        #region Hero Killed Protips

        /// <summary>
        /// Shows a tutorial for how revives work if the player has a revive once
        /// </summary>
        private void CheckForHeroKilledTutorial()
        {
            if (controller.UserData.StatHandler.RecoveriesNormal == 1)
                ShowHeroKilledTutorial();
        }

        private void ShowHeroKilledTutorial()
        {
            ProtipDialog popup = GetNextProtip();
            popup.Init(CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_revive_title"),
                      CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_revive"),
                      GameSettings.ScreenWidth / 2, GameSettings.ScreenHeight / 2);

            AddToDisplayQueue(popup);
        }

        #endregion

        #region Ad Protips
        private void CheckForDPSAdBuff()
        {
            if (!buffUpOffered && IncentivizedAdsManager.Instance.AdAvailable && controller.UserData.BuffHandler.GetDPSAdBuff() == null && controller.ActiveCampaignData.CurrentAreaLevel > 15)
            {
                GameDialogs.Instance.ShowBuffUpDialog();
                buffUpOffered = true;
            }
        }

        private void CheckAdBonusProtip(AreaLevel area)
        {
            if (firstRun)
            {
                firstRun = false;
                return;
            }

            if (GameSettings.IsKongregate || GameSettings.IsMobileDevice)
            {
                bool ableToShow = (area.Level%5 != 0);

                if (ableToShow && !controller.UserData.StatHandler.AdBonusProtipSeen && area.Level >= 7)
                {
                    if (GameSettings.IsMobileDevice)
                        ShowAdMobileBonusProtip();
                    else if (GameSettings.IsKongregate)
                        ShowAdBonusProtip();
                }
            }
        }

        private void ShowAdMobileBonusProtip()
        {
            if (controller.UserData.StatHandler.BuffInventoryShown)
            {
                controller.UserData.StatHandler.AdBonusProtipSeen = true;
                TopBar topBar = controller.GameScreen.UIController.TopBar;
                Vector2 buffPos = topBar.GetBuffDisplayPosition();

                ProtipDialog popup = GetNextProtip();
                popup.Init(CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_ads_title"),
                          CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_ads"),
                          (int)buffPos.x + 150, (int)buffPos.y + 200,
                          selectCallback: ShowAdMobileBonusSelectProtip);
                popup.PointTo(buffPos, "up");
                popup.RegisterClickDrawable = controller.GameScreen.UIController.TopBar.GetBuffDisplayGraphic();

                QueueProTip(popup);
            }
        }

        private void ShowAdMobileBonusSelectProtip()
        {
            ShowBuffDialog();
        }

        private void ShowBuffDialog()
        {
            BuffDialog buffDialog = (BuffDialog)GameDialogs.Instance.ShowBuffDialog(controller);
            buffDialog.OpenAdIconDropDown();
        }

        private void ShowAdBonusProtip()
        {
            Vector2 clipPos = GetAdBuffBarClip();

            controller.UserData.StatHandler.AdBonusProtipSeen = true;
            ProtipDialog popup = GetNextProtip();

            popup.Init(CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_ads_title"),
                      CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_ads"),
                      GameSettings.ScreenWidth / 2, (int)clipPos.y);
            popup.PointTo(clipPos, "right");

            QueueProTip(popup);
        }

        private Vector2 GetAdBuffBarClip()
        {
            return controller.GameScreen.UIController.GetAdBuffDisplayPosition();
        }

        private void CheckForRatingProtip(AreaLevel area)
        {
            uint currentTime = Utils.NowTime();
            bool isLevel = area.Level >= 7 && area.Level % 5 != 0;
            bool isFirstDay = currentTime - controller.UserData.StatHandler.LocalDeviceInstallTime <= 86400;
            bool shown = controller.UserData.StatHandler.MobileRateUsProtipSeen;

            if (!shown && isLevel && !isFirstDay)
            {
                if (!showRatingTimer.Active)
                {
                    showRatingTimer.Start(30, ShowRatingProtip);
                }
                else
                {
                    showRatingTimer.Stop();
                    ShowRatingProtip();
                }
            }
        }

        private void ShowRatingProtip()
        {
            if (controller.ActiveCampaignData.CurrentAreaLevel % 5 != 0)
            {
                controller.UserData.StatHandler.MobileRateUsProtipSeen = true;
                GameDialogs.Instance.ShowRateUsDialog();
            }
        }
        #endregion

        #region Swapping Crusaders
        private void CheckForSwappingCrusadersProtip(int seatID)
        {
            if (!controller.UserData.StatHandler.SwappingProtipSeen)
            {
                List<Hero> heroesInFormation = activeCampaignData.HeroHandler.GetHeroesBySeatID(seatID);
                bool allOwned = heroesInFormation.All(hero => hero.Owned);

                if (allOwned && heroesInFormation.Count > 1)
                    ShowSwappingProtip();
            }
        }

        private void CheckAllSeatsForSwappingProtip()
        {
            if (controller.UserData.StatHandler.SwappingProtipSeen)
                return;

            Dictionary<int, List<Hero>> availableHeroesBySeatID = activeCampaignData.HeroHandler.HeroesBySeatID;

            if (availableHeroesBySeatID == null)
                return;

            foreach (KeyValuePair<int, List<Hero>> pair in availableHeroesBySeatID)
            {
                if (CheckedSeats.Contains(pair.Key))
                    continue;

                if (pair.Value.Count > 1)
                    CheckForSwappingCrusadersProtip(pair.Key);

                CheckedSeats.Add(pair.Key);
            }
        }

        private void ShowSwappingProtip()
        {
            controller.UserData.StatHandler.SwappingProtipSeen = true;
            ProtipDialog popup = GetNextProtip();
            popup.Init(CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_swap_title"),
                      CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_swapping"),
                      GameSettings.ScreenWidth / 2, GameSettings.ScreenHeight / 2, targetY: 2374,
                      closeCallback: delegate { ShowHeroPanel(); }); ;

            QueueProTip(popup);
        }

        #endregion

        #region Reset and Boss Protips

        private void CheckForGrindingTutorial()
        {
            if (controller.UserData.StatHandler.BossDefeatsOnHighestLevel == 1)
                ShowGrindingTutorial();
        }

        private void ShowGrindingTutorial()
        {
            ProtipDialog popup = GetNextProtip();
            popup.Init(CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_grind_title"),
                      CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_grind"),
                      GameSettings.ScreenWidth / 2, GameSettings.ScreenHeight / 2);

            QueueProTip(popup);
        }

        private void CheckForResetTutorial(UpgradeDef upgradeDef)
        {
            if (upgradeDef.ID == 96)
                ShowResetTutorial();
        }

        private void ShowResetTutorial()
        {
            ProtipDialog popup = GetNextProtip();
            popup.Init(CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_reset_title"),
                      CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_soft_reset"),
                      GameSettings.ScreenWidth / 2, GameSettings.ScreenHeight / 2);

            AddToDisplayQueue(popup);
        }

        #endregion

        #region Buff Protips

        private void CheckForBuffTutorial()
        {
            if (!controller.UserData.StatHandler.BuffInventoryShown)
            {
                int numInventoryBuffs = controller.UserData.BuffHandler.GetNumInventoryBuffs();

                if (numInventoryBuffs == 1)
                    ShowBuffTutorial();
            }
        }

        private void ShowBuffTutorial()
        {
            controller.UserData.StatHandler.BuffInventoryShown = true;
            ProtipDialog popup = GetNextProtip();

            TopBar topBar = controller.GameScreen.UIController.TopBar;
            topBar.AddBuffDisplay();
            Vector2 buffPos = topBar.GetBuffDisplayPosition();

            popup.Init(CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_buff_title"),
                      CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_buffs"),
                      (int)buffPos.x + 150, (int)buffPos.y + 200);
            popup.PointTo(buffPos, "up");
            popup.RegisterClickDrawable = controller.GameScreen.UIController.TopBar.GetBuffDisplayGraphic();
            AddToDisplayQueue(popup);
        }
        #endregion

        #region Ability Protips

        private void CheckForAbilityTutorial(AbilityDef def)
        {
            if (!controller.UserData.StatHandler.AbilityBarShown)
            {
                Hero hero = activeCampaignData.HeroHandler.GetHeroByID(def.HeroIDs.Min());

                if (hero.Level > 0 && !hero.Benched)
                    ShowAbilityTutorial();
            }
        }

        private void ShowAbilityTutorial()
        {
            controller.UserData.StatHandler.AbilityBarShown = true;
            Vector2 heroPortraitPos = controller.GameScreen.UIController.BottomBar.GetAbilityBarPosition();
            ProtipDialog popup = GetNextProtip();

            popup.Init(CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_ability_title"),
                      CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_abilities"),
                      (int)heroPortraitPos.x + 175, (int)heroPortraitPos.y - 200);
            popup.PointTo(heroPortraitPos, "down");
            popup.RegisterClickDrawable = controller.GameScreen.UIController.BottomBar.GetAbilityBarButton();
            AddToDisplayQueue(popup);
        }

        #endregion

        #region Walk Away Protips

        private void CheckForWalkAwayTutorial(AreaLevel area)
        {
            if (controller.UserData.IsFirstPlaythrough && area.Level == 13 && !controller.UserData.StatHandler.WalkAwayProtipSeen)
                ShowWalkAwayTutorial();
        }

        private void ShowWalkAwayTutorial()
        {
            controller.UserData.StatHandler.WalkAwayProtipSeen = true;
            ProtipDialog popup = GetNextProtip();
            popup.Init(CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_idle_title"),
                      CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_idle"),
                      GameSettings.ScreenWidth / 2, GameSettings.ScreenHeight / 2);

            QueueProTip(popup);
        }

        #endregion

        #region Level Multiples Tutorial
        private void CheckForLevelMultiplesProTip(AreaLevel area)
        {
            if (!levelMultiplesTipPopped && area.Level == 53 && controller.UserData.StatHandler.HighestAreaCompletedEver == 52)
                ShowLevelMultiplesTutorial();
        }

        private void ShowLevelMultiplesTutorial()
        {
            levelMultiplesTipPopped = true;

            ProtipDialog popup = GetNextProtip();
            popup.Init(CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_level_multiples_title"),
                      CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_level_multiples"),
                      GameSettings.ScreenWidth / 2, GameSettings.ScreenHeight / 2,
                       closeCallback: ShowHeroPanelLevelMultiples);

            popup.PointTo(controller.GameScreen.UIController.BottomBar.GetLevelMultiplierPosition(), "down");
            popup.RegisterClickDrawable = controller.GameScreen.UIController.BottomBar.LevelMultiplierSelector.Button.background;
            QueueProTip(popup);
        }

        private void ShowHeroPanelLevelMultiples()
        {
            ShowHeroPanel();
            controller.GameScreen.UIController.BottomBar.ShowLevelMultiplierSelector();
        }
        #endregion

        #region Chest Protips

        private void CheckForChestProtip(UserData e)
        {
            if (!newChestReceived && e.ChestHandler.ChestCounts.Count > 0)
            {
                newChestReceived = true;
                levelsSinceChestReceived = 0;
            }

            if (newChestReceived && e.ChestHandler.ChestCounts.Count == 0)
                newChestReceived = false;
        }

        private void ShowChestTutorial()
        {
            Vector2 heroPortraitPos = controller.GameScreen.UIController.BottomBar.GetChestTabPosition();
            ProtipDialog popup = GetNextProtip();

            popup.Init(CrusadersGameDataSet.Instance.GetTextDefineByKey("daily_quest_word_chests_plural"),
                      CrusadersGameDataSet.Instance.GetTextDefineByKey("protip_chests"),
                      (int)heroPortraitPos.x + 175, (int)heroPortraitPos.y - 200);
            popup.PointTo(heroPortraitPos, "down");
            popup.RegisterClickDrawable = controller.GameScreen.UIController.BottomBar.GetChestTabButton();
            AddToDisplayQueue(popup);

            levelsSinceChestReceived = 0;
            newChestReceived = false;
        }
        #endregion

        #region Testing

        private void testClick()
        {
            ShowChestTutorial();
        }

        #endregion

        public void QueueProtipsForTesting()
        {
        }
    }
}
