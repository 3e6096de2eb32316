/*
 * Runs the soft reset that turns hero levels into idols. It also applies idol-based DPS and gold
 * effects, and keeps two top-bar boxes up to date: "Reset Fatigue" and "Bonus Boss Idols". The
 * idol count is floor(heroLevels / LevelsPerResetCurrency), scaled by campaign bonuses, increased
 * by bonus boss idols, and reduced by a fatigue multiplier that recovers during the minutes after
 * an objective is chosen. A reset runs ShowSoftResetWarningDialog or AbandonObjective → StartReset
 * → ForceSave → ResetSaveComplete → ResetWorld → ResetDone, and ends in NewObjectiveSelected. The
 * resetting flag blocks new resets from StartReset until that last step. ReadData, InitActive
 * (which stores the controller) and UIInitialized must run in that order before the boxes are
 * used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents.TopBar;
using Engine;
using Engine.Utilities;
using UnityEngine;
using Screen = UnityEngine.Screen;

namespace CrusadersGame.User
{
    public class UserResetHandler : UserDataHandler
    {
        /// <summary>
        /// Snapshot of a reset for dialogs and the server request. ResetDone overwrites Idols with
        /// the server's count. IdolDebuffMultiplier starts at 1, meaning no reduction.
        /// </summary>
        public class ResetInfo
        {
            public int LevelsPerResetCurrency;
            public int HeroLevels;
            public int OriginalIdols;
            public int Idols;
            public double IdolPercentBonusPreBoss;
            public double IdolPercentBonusPostBoss;
            public double IdolTimeBonus;
            public double BonusBossIdols;
            public double IdolDebuffMultiplier = 1;
            public ObjectiveDef ObjectiveBeforeReset;
            public bool BonusAdWatched;
        }

        public int LevelsPerResetCurrency { get; set; }

        /// <summary>
        /// Server time at which abandoning is allowed again. Like ServerReferenceTime, it is in
        /// seconds, as PlayTimeMinutes divides that time by 60.
        /// </summary>
        protected long nextAbandon;

        private bool resetting;
        private bool isAbandon;
        private ObjectiveDef objectiveAfterAbandon;

        public const int ABANDON_TIME = 14400 + 5;

        private Effect idolGoldEffect;
        private Effect idolDPSEffect;

        private bool objectiveHasBonusBossIdols;
        private double bonusBossIdols;

        public bool ObjectiveHasBonusBossIdols
        {
            get { return objectiveHasBonusBossIdols; }
        }

        public double BonusBossIdols
        {
            get { return bonusBossIdols; }
        }
        
        /// <summary>
        /// Ignored unless the current objective enables bonus boss idols. It needs
        /// bonusBossIdolsBox to exist, which UIInitialized creates when that flag is set.
        /// </summary>
        public void AddBonusBossIdols(double idols)
        {
            if (!objectiveHasBonusBossIdols)
            {
                return;
            }
            bonusBossIdols += idols;
            UpdateBonusBossIdolsBox();
        }

        /// <summary>
        /// These defaults apply whenever ReadData finds no matching key: 30 minutes, offset 0.01,
        /// fatigue disabled.
        /// </summary>
        private int resetDebuffDurationMinutes = 30;
        private double resetDebuffOffset = 0.01;
        private bool resetDebuffEnabled = false;
        private ActiveBuffBox resetIdolDebuffBox;
        private ActiveBuffBox bonusBossIdolsBox;
        private CrusadersGameController controller;
        private Dictionary<string, object> resetDetails = new Dictionary<string, object>();

        /// <summary>
        /// Per idol, the DPS effect adds 3.0 and the gold effect adds 1.0 to the respective
        /// multiplier.
        /// </summary>
        public static readonly double RESETCURRENCYMULTDPS = 3.0;
        public static readonly double RESETCURRENCYMULTGOLD = 1.0;
        public static readonly int ResetIdolDebuffGraphicId = 8084;
        public static readonly int BonusBossIdolsGraphicId = 8732;

        public long TimeUntilAbandon
        {
            // Clamped so the result is never negative once the wait has passed.
            get { return Math.Max(0, nextAbandon - parentUser.ServerReferenceTime); }
        }

        public bool Resetting
        {
            get { return resetting; }
        }

        public UserResetHandler(UserData parentUser) : base(parentUser)
        {
        }

        public override void ReadData(Dictionary<string, object> details)
        {
            LevelsPerResetCurrency = SafeRead.Int(details, "levels_per_reset_currency");
            // Uses whatever LastAbandonTime StatHandler holds when this runs.
            nextAbandon = parentUser.StatHandler.LastAbandonTime + ABANDON_TIME;

            if (details.ContainsKey("enable_reset_time_debuff"))
            {
                resetDebuffEnabled = SafeRead.Bool(details, "enable_reset_time_debuff");
            }
            if (details.ContainsKey("reset_time_debuff_minutes"))
            {
                resetDebuffDurationMinutes = SafeRead.Int(details, "reset_time_debuff_minutes");
            }
            if (details.ContainsKey("reset_time_debuff_offset"))
            {
                resetDebuffOffset = SafeRead.Double(details, "reset_time_debuff_offset");
            }

            // Cleared on every read, so an objective without this block, or with enabled false,
            // drops any earlier amount.
            objectiveHasBonusBossIdols = false;
            bonusBossIdols = 0;
            if (details.ContainsKey("bonus_boss_idols"))
            {
                var bonusBossIdolsData = SafeRead.DictStrObj(details, "bonus_boss_idols");
                var enabled = SafeRead.Bool(bonusBossIdolsData, "enabled");
                if (enabled)
                {
                    objectiveHasBonusBossIdols = true;
                    bonusBossIdols = SafeRead.Double(bonusBossIdolsData, "current_amount");
                }
            }
        }

        public override void InitActive(CrusadersGameController controller)
        {
            this.controller = controller;
            
            // When the rules set NoIdolBonuses, no effects are created; the null checks in
            // ResetActive cover that case.
            if (!controller.ActiveCampaignData.CurrentRules.NoIdolBonuses)
            {
                // Effects are written as "key,value". Example: 200 total idols gives
                // "global_dps_multiplier_add,600" and "gold_multiplier_add,200".
                idolDPSEffect = new Effect(new SimpleEffectSource("Idols"), "global_dps_multiplier_add," + (parentUser.TotalResetCurrency * RESETCURRENCYMULTDPS), null, null);
                idolGoldEffect = new Effect(new SimpleEffectSource("Idols"), "gold_multiplier_add," + (parentUser.TotalResetCurrency * RESETCURRENCYMULTGOLD), null, null);
                
                parentUser.ActiveCampaignData.AddEffect(idolDPSEffect, parentUser.ActiveCampaignData);
                parentUser.ActiveCampaignData.AddEffect(idolGoldEffect, parentUser.ActiveCampaignData);
            }
        }

        public override void UIInitialized()
        {
            if (resetDebuffEnabled)
            {
                // Each box is created once and reused on later UIInitialized calls; only its
                // contents are refreshed.
                if (resetIdolDebuffBox == null)
                {
                    resetIdolDebuffBox = controller.GameScreen.UIController.TopBar.ActiveBuffBar.AddFakeBuffBox("reset_idol_debuff");
                    resetIdolDebuffBox.InitFakeData("Reset Fatigue", ResetIdolDebuffGraphicId, controller);
                }
                UpdateResetIdolDebuffBox();
            }
            if (objectiveHasBonusBossIdols)
            {
                if (bonusBossIdolsBox == null)
                {
                    bonusBossIdolsBox = controller.GameScreen.UIController.TopBar.ActiveBuffBar.AddFakeBuffBox("bonus_boss_idols");
                    bonusBossIdolsBox.InitFakeData("Bonus Boss Idols", BonusBossIdolsGraphicId, controller);
                }
                UpdateBonusBossIdolsBox();
            }
        }

        /// <summary>
        /// ResetIdolDebuffPercent and ResetIdolDebuffMultiplier read this cached value, not
        /// PlayTimeMinutes, so they change only when UpdateResetIdolDebuffBox runs.
        /// </summary>
        private int lastPlayTimeMinutes = -1;
        
        public override void Update(float timeElapsed, bool isPaused)
        {
            // Refreshes only when the minute count changes, not on every frame, and only while the
            // fatigue box exists.
            if (resetIdolDebuffBox != null && PlayTimeMinutes != lastPlayTimeMinutes)
            {
                UpdateResetIdolDebuffBox();
            }
        }

        public override void ResetActive(CrusadersGameController controller)
        {
            // Each effect and box is nulled after removal, so a repeated ResetActive does nothing.
            if (idolGoldEffect != null)
            {
                parentUser.ActiveCampaignData.RemoveEffect(idolGoldEffect);
                idolGoldEffect = null;
            }
            if (idolDPSEffect != null)
            {
                parentUser.ActiveCampaignData.RemoveEffect(idolDPSEffect);
                idolDPSEffect = null;
            }
            RemoveResetIdolDebuffBox();
            RemoveBonusBossIdolsBox();
        }

        int PlayTimeMinutes {
            get
            {
                // Minutes since the last objective was chosen, rounded up, minimum 1. Examples: 61
                // s gives ceil(1.02) = 2, and 0 s gives 1.
                return Math.Max(1, (int)Math.Ceiling((UserData.Instance.ServerReferenceTime - UserData.Instance.StatHandler.LastChooseObjectiveTime) / 60.0));
            }
        }

        private void UpdateResetIdolDebuffBox()
        {
            lastPlayTimeMinutes = PlayTimeMinutes;
            var perc = ResetIdolDebuffPercent;
            // Once played minutes reach the duration, the percent is 0. The box is then removed
            // and nulled, which stops Update from polling.
            if (perc <= 0)
            {
                controller.GameScreen.UIController.TopBar.ActiveBuffBar.RemoveBuff(resetIdolDebuffBox);
                resetIdolDebuffBox = null;
            }
            else
            {
                // Tooltip time is in seconds. Example: 30 − 12 played minutes = 18, shown as 1080.
                var remainingMinutes = resetDebuffDurationMinutes - lastPlayTimeMinutes;
                resetIdolDebuffBox.UpdateFakeBuffTooltip(
                    "You've Reset very recently! It will take a little while for your Idol gains to recover.",
                    remainingMinutes * 60, null, 
                    "If you Reset now you will only get " + Math.Round(ResetIdolDebuffMultiplier * 100.0) + "% of your normal Idols");
                // The bar fills as fatigue wears off. Example: percent 0.6 gives a fill of 0.4.
                resetIdolDebuffBox.SetPercent(1f - (float)perc);
            }
        }

        private double ResetIdolDebuffMultiplier
        {
            get
            {
                if (!resetDebuffEnabled)
                {
                    return 1;
                }
                var perc = ResetIdolDebuffPercent;
                // Logarithmic recovery. With duration 30 and offset 0.01: 15 minutes played gives
                // perc 0.5, ln16/ln30 ≈ 0.815, multiplier ≈ 0.195. 1 minute played gives perc
                // 29/30, ln30/ln30 = 1, multiplier 0.01. perc 0 clamps to 1.
                var extraOffset = (Math.Log(perc * resetDebuffDurationMinutes + 1) / Math.Log(resetDebuffDurationMinutes));
                return Math.Max(0, Math.Min(1, 1 - extraOffset + resetDebuffOffset));
            }
        }

        private double ResetIdolDebuffPercent
        {
            get
            {
                if (!resetDebuffEnabled)
                {
                    return 0;
                }
                // Falls linearly from 1 to 0 across the duration. Example: 12 of 30 minutes gives
                // 0.6.
                return Math.Max(0, Math.Min(1, 1 - (double)lastPlayTimeMinutes / resetDebuffDurationMinutes));
            }
        }

        private void RemoveResetIdolDebuffBox()
        {
            if (resetIdolDebuffBox != null)
            {
                controller.GameScreen.UIController.TopBar.ActiveBuffBar.RemoveBuff(resetIdolDebuffBox);
                resetIdolDebuffBox = null;
            }
        }

        private void UpdateBonusBossIdolsBox()
        {
            // Always shown fully filled; only the collected amount in the tooltip changes.
            bonusBossIdolsBox.UpdateFakeBuffTooltip(
                "Bosses killed in this objective will drop Bonus Idols!", null, null, 
                "You have collected " + Utils.FormatBigNumber(bonusBossIdols) + " Bonus Idols from bosses");
            bonusBossIdolsBox.SetPercent(1f);
        }

        private void RemoveBonusBossIdolsBox()
        {
            if (bonusBossIdolsBox != null)
            {
                controller.GameScreen.UIController.TopBar.ActiveBuffBar.RemoveBuff(bonusBossIdolsBox);
                bonusBossIdolsBox = null;
            }
        }

        public int CalculateResetIdols()
        {
            var heroLevels = parentUser.StatHandler.CountHeroLevels();
            // Integer floor of levels per idol. Example: 1005 levels at 10 per idol gives 100.
            var rawNumber = (int)Math.Floor((double)heroLevels / LevelsPerResetCurrency);
            // Order matters. Raw idols are multiplied by the pre-boss and time bonuses, boss idols
            // are added, then fatigue and the post-boss bonus apply, with one floor at the end.
            // Example: 100 × 1.2 × 1.5 = 180, + 20 = 200, × 0.5 = 100, × 1.1 = 110.
            return (int)Math.Floor(
                (rawNumber
                   * (1 + parentUser.ActiveCampaignData.CalculateBonusIdolPercentPreBoss())
                   * (1 + parentUser.ActiveCampaignData.CalculateIdolTimeBonus())
                   + (!objectiveHasBonusBossIdols ? 0 : bonusBossIdols))
                * ResetIdolDebuffMultiplier
                * (1 + parentUser.ActiveCampaignData.CalculateBonusIdolPercentPostBoss()));
        }
        /// <summary>
        /// Same formula without the fatigue multiplier; it fills OriginalIdols so dialogs can show
        /// what fatigue removed.
        /// </summary>
        public int CalculateResetIdolsNoReduction()
        {
            var heroLevels = parentUser.StatHandler.CountHeroLevels();
            var rawNumber = (int)Math.Floor((double)heroLevels / LevelsPerResetCurrency);
            return (int)Math.Floor(
                (rawNumber
                    * (1 + parentUser.ActiveCampaignData.CalculateBonusIdolPercentPreBoss())
                    * (1 + parentUser.ActiveCampaignData.CalculateIdolTimeBonus())
                    + (!objectiveHasBonusBossIdols ? 0 : bonusBossIdols))
                * (1 + parentUser.ActiveCampaignData.CalculateBonusIdolPercentPostBoss()));
        }

        public void ShowSoftResetWarningDialog(UpgradeDef resetUpgradeUsed)
        {
            // Ignored while a reset is in progress. Otherwise the warning box calls StartReset
            // with the player's choice.
            if (resetting)
            {
                return;
            }
            lastResetUpgradeUsed = resetUpgradeUsed;
            isAbandon = false;
            objectiveAfterAbandon = null;
            currentReset = GenerateCurrentResetInfo();
            GameDialogs.Instance.ShowSoftResetWarningBox(currentReset, StartReset);
        }
        
        public ResetInfo GenerateCurrentResetInfo()
        {
            var resetInfo = new ResetInfo();
            resetInfo.LevelsPerResetCurrency = LevelsPerResetCurrency;
            resetInfo.HeroLevels = parentUser.StatHandler.CountHeroLevels();
            resetInfo.Idols = CalculateResetIdols();
            resetInfo.OriginalIdols = CalculateResetIdolsNoReduction();
            resetInfo.IdolPercentBonusPreBoss = parentUser.ActiveCampaignData.CalculateBonusIdolPercentPreBoss();
            resetInfo.IdolPercentBonusPostBoss = parentUser.ActiveCampaignData.CalculateBonusIdolPercentPostBoss();
            resetInfo.IdolTimeBonus = parentUser.ActiveCampaignData.CalculateIdolTimeBonus();
            resetInfo.BonusBossIdols = bonusBossIdols;
            resetInfo.IdolDebuffMultiplier = ResetIdolDebuffMultiplier;
            resetInfo.ObjectiveBeforeReset = parentUser.ObjectiveHandler.CurrentObjective;
            return resetInfo;
        }

        public void AbandonObjective(ObjectiveDef newObjective)
        {
            // Abandon skips the warning and confirms at once, but still takes a snapshot for the
            // server request.
            lastResetUpgradeUsed = null;
            currentReset = GenerateCurrentResetInfo();
            isAbandon = true;
            objectiveAfterAbandon = newObjective;
            StartReset(true);
        }

        public bool WasLastResetObjectiveComplete()
        {
            // True once a server reset response included objective_details.
            return resetDetails != null && resetDetails.ContainsKey("objective_details");
        }
        
        public List<ObjectiveDef.RewardsData> GetLastResetObjectiveRewards()
        {
            if (WasLastResetObjectiveComplete())
            {
                var objectiveDetails = SafeRead.DictStrObj(resetDetails, "objective_details");
                var rewardsDll = SafeRead.DictStrObj(objectiveDetails, "objective_rewards");
                return ObjectiveDef.RewardsData.ParseServerRewardsData(rewardsDll);
            }
            return new List<ObjectiveDef.RewardsData>();
        }

        public void NewObjectiveSelected()
        {
            // Clearing these flags is what allows the next reset to start.
            resetting = false;
            resetSaveDone = false;
            isAbandon = false;
            currentReset = new ResetInfo();
            parentUser.GameRef.ResetLocalNotificationTimer();
            parentUser.GameRef.ClearAndReload();
        }

        private void StartReset(bool resetConfirmed)
        {
            if (!resetting && resetConfirmed)
            {
                // Daily quest progress and the reset event fire only for real resets, not for
                // abandons.
                if (!isAbandon)
                {
                    parentUser.DailyQuestHandler.QuestProgress("reset", 1);
                    parentUser.EventDispatcher.FireGameReset(lastResetUpgradeUsed);
                }
                // The server reset waits for the forced save to finish; resetting blocks repeat
                // starts meanwhile.
                parentUser.ForceSave(ResetSaveComplete);
                resetting = true;
            }
        }

        private void ResetSaveComplete(bool saveSuccess)
        {
            resetSaveDone = true;
            // If the save fails, ResetWorld is not called and resetting stays true until
            // NewObjectiveSelected runs.
            if (saveSuccess)
            {
                ResetWorld();
            }
        }

        private UpgradeDef lastResetUpgradeUsed;
        private bool resetSaveDone;
        private ResetInfo currentReset;

        private void ResetWorld()
        {
            // Sends the played minutes, abandon flag and ad flag from the snapshot taken before
            // the reset.
            ServerRequests.Instance.SoftReset(ResetDone, PlayTimeMinutes, isAbandon, currentReset.BonusAdWatched);
        }

        private void ResetDone(Dictionary<string, object> data)
        {
            // A null response means the request failed, and only a message box is shown.
            if (data == null)
            {
                GameDialogs.Instance.ShowPrettyMessageBox(
                    "Error: Reset failed!", string.Empty, "OK");
                return;
            }

            var prevResetCurrency = parentUser.ResetCurrency;

            var earnedRubies = 0;
            var bonusRubies = 0;

            if (data.ContainsKey("reset_details"))
            {
                resetDetails = SafeRead.DictStrObj(data, "reset_details");
                if (resetDetails.Count > 0)
                {
                    var rewards = SafeRead.DictStrObj(resetDetails, "rewards");
                    // The server's idol count replaces the estimate, so the reset screen shows
                    // what was actually granted.
                    currentReset.Idols = SafeRead.Int(rewards, "idols");

                    parentUser.ResetCurrency += currentReset.Idols;
                }
                
                var objectiveRewards = GetLastResetObjectiveRewards();
                foreach(var data1 in objectiveRewards)
                {
                    // Abandons earn no rubies. Red-ruby amounts are added to the player, while the
                    // green amount is only reported to analytics.
                    earnedRubies = data1.RewardType != ObjectiveDef.RewardType.RedRubies || isAbandon
                        ? 0
                        : data1.Amount;
                    bonusRubies = data1.RewardType != ObjectiveDef.RewardType.GreenRubies || isAbandon
                        ? 0
                        : data1.Amount;
                    
                    parentUser.RedRubies += earnedRubies;
                }

                var objective = parentUser.ObjectiveHandler.CurrentObjective;
                // Achievement and leaderboard reports happen only when the objective was
                // completed; the leaderboard score sums the levels of heroes that are not benched.
                if (objective != null && WasLastResetObjectiveComplete())
                {
                    var achievementKey = objective.GetAchievementKey();
                    if (achievementKey != string.Empty && WasLastResetObjectiveComplete())
                    {
                        UserAchievementHandler.ReportSocialAchievement(achievementKey);
                    }

                    var leaderboardKey = objective.GetLeaderboardKey();
                    if (leaderboardKey != string.Empty)
                    {
                        var totalLevels = parentUser.ActiveCampaignData.HeroHandler.Heroes.Sum(hero => hero.Benched ? 0 : hero.Level);
                        UserAchievementHandler.ReportSocialLeaderboard(leaderboardKey, totalLevels);
                    }
                }
            }
            
            parentUser.AnalyticsHandler.SendPrestigeEvent(data);
            // The reported idol gain is ResetCurrency after the reward minus the value saved
            // before it.
            parentUser.AnalyticsHandler.SendPrestigeSummary(earnedRubies,
                parentUser.ResetCurrency - prevResetCurrency,
                bonusRubies, "Campaign objective prestige screen");

            // The game controller is cleared before the server's actions are applied.
            parentUser.GameRef.GetGameScreen().gameController.Clear();

            parentUser.ReadActions(data);

            if (data.ContainsKey("reset_details"))
            {
                resetDetails = SafeRead.DictStrObj(data, "reset_details");
                if (resetDetails.Count > 0)
                {
                    // The objective handler reads the new status, then current objective and
                    // campaign are cleared so one can be chosen next.
                    parentUser.ObjectiveHandler.ReadData(resetDetails);
                    parentUser.ObjectiveHandler.CurrentObjective = null;
                    parentUser.ObjectiveHandler.CurrentCampaign = null;

                    if (isAbandon)
                    {
                        // Restarts the abandon cooldown from the current server time.
                        nextAbandon = parentUser.ServerReferenceTime + ABANDON_TIME;
                        if (objectiveAfterAbandon != null)
                        {
                            var campaign = CrusadersGameDataSet.Instance.GetCampaignDefByID(objectiveAfterAbandon.CampaignID);
                            // A preselected objective is chosen directly; otherwise the campaign
                            // selector opens.
                            parentUser.ObjectiveHandler.SelectObjective(campaign, objectiveAfterAbandon,
                                AbandonObjectivePicked);
                        }
                        else
                        {
                            GameDialogs.Instance.ShowCampaignSelectDialog(parentUser.ObjectiveHandler.ObjectiveStatus,
                                NewObjectiveSelected, false);
                        }
                    }
                    else
                    {
                        // A normal reset shows the reset screen, which then leads to campaign
                        // selection.
                        DisplaySoftResetDialog();
                    }
                }
                else
                {
                    GameDialogs.Instance.ShowPrettyMessageBox("Reset Failed", "OK", "Close");
                }
            }
        }

        public string GetIdolsBonusString()
        {
            return GetIdolsBonusString(parentUser.ActiveCampaignData.CalculateBonusIdolPercentPreBoss());
        }

        public static string GetIdolsBonusString(double idolPercentBonus)
        {
            if (idolPercentBonus > 0)
            {
                // Returns localized text with $(num) set to the floored percent (0.257 → "25"), or
                // empty when there is no bonus. The time and debuff strings round instead of
                // flooring.
                return CrusadersGameDataSet.Instance.GetTextDefineByKey("idol_bonus_text").Replace("$(num)", Math.Floor(idolPercentBonus * 100.0) + "");
            }
            return string.Empty;
        }

        public static string GetIdolsBonusShortString(double idolPercentBonus, double idolTimeBonus)
        {
            if (idolPercentBonus > 0 || idolTimeBonus > 0)
            {
                return CrusadersGameDataSet.Instance.GetTextDefineByKey("idol_bonus_text_short");
            }
            return string.Empty;
        }

        public string GetIdolsBuffBonusString()
        {
            return GetIdolsBuffBonusString(parentUser.ActiveCampaignData.CalculateBonusIdolPercentPostBoss());
        }

        public static string GetIdolsBuffBonusString(double idolPercentBuffBonus)
        {
            if (idolPercentBuffBonus > 0)
            {
                return CrusadersGameDataSet.Instance.GetTextDefineByKey("idol_buff_bonus_text").Replace("$(num)", Math.Floor(idolPercentBuffBonus * 100.0) + "");
            }
            return string.Empty;
        }

        public static string GetIdolsBuffBonusShortString(double idolPercentBuffBonus)
        {
            if (idolPercentBuffBonus > 0)
            {
                return CrusadersGameDataSet.Instance.GetTextDefineByKey("idol_buff_bonus_text_short");
            }
            return string.Empty;
        }

        public string GetIdolsTimeBonusString()
        {
            return GetIdolsTimeBonusString(parentUser.ActiveCampaignData.CalculateIdolTimeBonus());
        }

        public static string GetIdolsTimeBonusString(double idolTimeBonus)
        {
            if (idolTimeBonus > 0)
            {
                return CrusadersGameDataSet.Instance.GetTextDefineByKey("idol_time_bonus_text").Replace("$(num)", Math.Round(idolTimeBonus * 100.0) + "");
            }
            return string.Empty;
        }

        public string GetBonusBossIdolsString()
        {
            if (objectiveHasBonusBossIdols)
            {
                return GetBonusBossIdolsString(bonusBossIdols);
            }
            return string.Empty;
        }

        public static string GetBonusBossIdolsString(double bonusBossIdols)
        {
            if (bonusBossIdols > 0)
            {
                return CrusadersGameDataSet.Instance.GetTextDefineByKey("idol_boss_bonus_text").Replace("$(num)", Utils.FormatBigNumber(bonusBossIdols));
            }
            return string.Empty;
        }

        public static string GetBonusBossIdolsShortString(double bonusBossIdols)
        {
            if (bonusBossIdols > 0)
            {
                return CrusadersGameDataSet.Instance.GetTextDefineByKey("idol_boss_bonus_text_short");
            }
            return string.Empty;
        }

        public string GetIdolsDebuffString()
        {
            return GetIdolsDebuffString(ResetIdolDebuffMultiplier);
        }

        public static string GetIdolsDebuffString(double multiplier)
        {
            // Shown only when fatigue reduces idols. Example: 0.195 → "20".
            if (multiplier < 1)
            {
                return CrusadersGameDataSet.Instance.GetTextDefineByKey("idol_debuff_text").Replace("$(num)", Math.Round(multiplier * 100.0) + "");
            }
            return string.Empty;
        }

        public static string GetIdolsDebuffShortString(double multiplier)
        {
            if (multiplier < 1)
            {
                return CrusadersGameDataSet.Instance.GetTextDefineByKey("idol_debuff_text_short");
            }
            return string.Empty;
        }

        public ResetInfo CurrentResetInfo
        {
            get { return currentReset; }
        }

        void DisplaySoftResetDialog()
        {
            // Hides the warning box before the reset screen appears.
            GameDialogs.Instance.HideSoftResetWarningBox();
            parentUser.GameRef.ShowResetScreen(currentReset, SoftResetDialogComplete);
        }

        void SoftResetDialogComplete()
        {
            GameDialogs.Instance.ShowCampaignSelectDialog(parentUser.ObjectiveHandler.ObjectiveStatus, NewObjectiveSelected, false);
        }

        void AbandonObjectivePicked(bool ok)
        {
            // A declined pick does nothing, so resetting stays set.
            if (!ok)
            {
                return;
            }
            NewObjectiveSelected();
        }
    }
}
