/*
 * Keeps the player's active daily quests, counts progress toward their goals from game events, and
 * schedules the fetching of new quests. ReadData fills ActiveQuests with copies of data-set quest
 * defs carrying saved progress. InitActive and AddActiveQuest both go through QuestAdded, which
 * raises a per-goal listener count in statsListened; QuestProgress checks that count before
 * scanning quests, and RemoveActiveQuest lowers it. Setup subscribes handlers to user and campaign
 * events, and each handler turns its event into a goal string. Update polls the countdown and
 * requests new quests when it reaches zero, while completion is sent to the server and removes the
 * quest on success. dataChanged marks when quests need saving, and SaveFinished clears it.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using Engine.Utilities;
using System;
using CrusadersGame.GameScreen;
using CrusadersGame.Effects;
using Engine;
using Engine.Core;
using Engine.Network;

namespace CrusadersGame.User
{
    public class UserDailyQuestHandler : UserDataHandler
    {
        #region Quest Fields
        /// <summary>
        /// Each entry is a copy of the data-set def, so progress written to it leaves the shared
        /// definition untouched.
        /// </summary>
        public List<DailyQuestDef> ActiveQuests = new List<DailyQuestDef>();
        protected bool dataChanged;
        #endregion

        public bool DataChanged
        {
            get { return dataChanged; }
        }

        /// <summary>
        /// Number of goal entries across active quests for each goal name; QuestProgress ignores a
        /// goal whose count is absent or zero.
        /// </summary>
        protected Dictionary<string, int> statsListened = new Dictionary<string, int>();

        protected long lastTime = -1;

        /// <summary>
        /// Absolute time at which new quests are due, on the same clock as Utils.NowTime; -1 means
        /// nothing is scheduled.
        /// </summary>
        protected long nextQuestTime = -1;
        /// <summary>
        /// Returns -1 when nothing is scheduled, otherwise the remaining time clamped at 0. Once
        /// the due time passes, the value stays at 0 until Update resets the schedule.
        /// </summary>
        public long TimeUntilNextQuest
        {
            get
            {
                if (nextQuestTime == -1)
                {
                    return -1;
                }

                long currentTime = Engine.Utilities.Utils.NowTime();
                return Math.Max(0, nextQuestTime - currentTime);
            }
        }

        public UserDailyQuestHandler(UserData parentUser)
            : base(parentUser)
        {
        }

        #region Saving/Loading/Setup
        public override void Setup()
        {
            SetupListenerStats();
        }

        /// <summary>
        /// Returns early when "quests" is absent, so in that case the timer is left unchanged too.
        /// Entries without a quest_id are skipped. referenceTime anchors the countdown to the
        /// moment the data was read. Listener counts are not raised here; InitActive does that
        /// afterwards.
        /// </summary>
        public override void ReadData(Dictionary<string, object> data, uint referenceTime)
        {
            if (!data.ContainsKey("quests"))
            {
                return;
            }

            this.ActiveQuests.Clear();

            var list = SafeRead.ListDictStrObj(data, "quests");
            foreach (Dictionary<string, object> quest in list)
            {
                int quest_id = quest.ContainsKey("quest_id") ? SafeRead.Int(quest, "quest_id") : -1;
                if (quest_id == -1)
                {
                    continue;
                }

                DailyQuestDef questDef = CrusadersGameDataSet.Instance.GetDailyQuestDefByID(quest_id).Copy();
                questDef.ReadUserData(quest);
                ActiveQuests.Add(questDef);
            }

            SetTimerFromDetails(data, referenceTime);
        }

        /// <summary>
        /// Registers the goals of quests loaded by ReadData without notifications; this also sets
        /// dataChanged and fires the changed event once per quest.
        /// </summary>
        public override void InitActive(CrusadersGameController controller)
        {
            foreach (DailyQuestDef quest in this.ActiveQuests)
            {
                this.QuestAdded(quest, false);
            }
        }

        /// <summary>
        /// Writes nothing when no change is pending, unless includeAllData is set. Dictionary.Add
        /// throws if allData already holds a "quests" key.
        /// </summary>
        public override void AddSaveData(Dictionary<string, object> allData, bool includeAllData = false)
        {
            if (!includeAllData && !dataChanged)
            {
                return;
            }

            List<Dictionary<string, object>> questsData = new List<Dictionary<string, object>>();
            foreach (DailyQuestDef quest in ActiveQuests)
            {
                questsData.Add(quest.GetSaveObject());
            }
            allData.Add("quests", questsData);
        }

        /// <summary>
        /// Due time is the read time plus the server's seconds plus 5. For example, a read at 1000
        /// with 3600 seconds gives 4605. A missing key or a value of -1 leaves nothing scheduled.
        /// </summary>
        protected void SetTimerFromDetails(Dictionary<string, object> details, uint? timeOfRead = null)
        {
            timeOfRead = timeOfRead ?? Engine.Utilities.Utils.NowTime();

            nextQuestTime = -1;
            if (details.ContainsKey("seconds_to_next_daily"))
            {
                int timeToNext = SafeRead.Int(details, "seconds_to_next_daily");
                if (timeToNext == -1)
                {
                    nextQuestTime = -1;
                }
                else
                {
                    nextQuestTime = (long)timeOfRead + timeToNext + 5;
                }
            }
        }
        #endregion

        #region Public Functions

        /// <summary>
        /// Appends the quest and then registers its goals, so listener counts match ActiveQuests.
        /// </summary>
        protected void AddActiveQuest(DailyQuestDef quest, bool showNotification)
        {
            ActiveQuests.Add(quest);

            QuestAdded(quest, showNotification);
        }

        /// <summary>
        /// Increments once per goal entry, so two goals with the same name in one quest count
        /// twice; RemoveActiveQuest then makes two matching decrements.
        /// </summary>
        private void QuestAdded(DailyQuestDef quest, bool showNotification)
        {
            for (int i = 0; i < quest.UserGoals.Count; i++)
            {
                string goal = quest.UserGoals[i].Goal;
                if (!statsListened.ContainsKey(goal))
                {
                    statsListened[goal] = 0;
                }

                statsListened[goal]++;
            }

            dataChanged = true;
            parentUser.EventDispatcher.FireDailyQuestsChanged();
        }

        /// <summary>
        /// Called every frame. When the countdown hits 0, nextQuestTime is set to -1 before the
        /// request, so later frames do not send it again while the response is pending.
        /// </summary>
        public override void Update(float timeElapsed, bool isPaused)
        {
            if (TimeUntilNextQuest == 0)
            {
                nextQuestTime = -1;
                GetNewDailyQuests();
            }

            lastTime = TimeUntilNextQuest;
        }

        /// <summary>
        /// The response goes to ReadNewQuests, which also reschedules the timer.
        /// </summary>
        protected void GetNewDailyQuests(Action<DailyQuestDef> callback = null)
        {
            ServerRequests.Instance.GetNewDailyQuests(this.ReadNewQuests);
        }

        /// <summary>
        /// Each new ID becomes a fresh copy with new progress, is added with a notification and is
        /// passed to newQuestsCallBack. The timer is reset from the response even when no IDs
        /// arrive, so a response without seconds_to_next_daily leaves nothing scheduled.
        /// </summary>
        protected void ReadNewQuests(Dictionary<string, object> details)
        {
            if (details.ContainsKey("new_quest_ids"))
            {
                List<int> new_quest_ids = SafeRead.ListInt(details, "new_quest_ids", null, true);
                foreach (int quest_id in new_quest_ids)
                {
                    DailyQuestDef questDef = CrusadersGameDataSet.Instance.GetDailyQuestDefByID(quest_id).Copy();
                    questDef.NewUserData();
                    AddActiveQuest(questDef, true);

                    if (newQuestsCallBack != null)
                    {
                        newQuestsCallBack(questDef);
                    }
                }
            }

            SetTimerFromDetails(details);
        }

        public Action<DailyQuestDef> newQuestsCallBack;

        public Action<DailyQuestDef> QuestProgressCompleteCallback;
        
        /// <summary>
        /// Exits early when no active quest listens for the goal. Progress is capped at the goal's
        /// amount and full goals are skipped, so the completion callback fires only when a goal
        /// reaches its amount. For example, amount 10 and progress 8 plus 5 gives min(13, 10) = 10,
        /// which fires the callback. The update event fires once for each quest that changed.
        /// </summary>
        public void QuestProgress(string goal, double amount = 1)
        {
            if (statsListened.ContainsKey(goal) && statsListened[goal]>0)
            {
                foreach (DailyQuestDef questDef in ActiveQuests)
                {
                    bool changed = false;

                    for (int i = 0; i < questDef.UserGoals.Count; i++)
                    {
                        DailyQuestDef.QuestGoal questGoal = questDef.UserGoals[i];
                        if (questGoal.Goal == goal && questGoal.Progress < questGoal.Amount)
                        {
                            double progress = questGoal.Progress + amount;
                            questGoal.Progress = Math.Min(progress, questGoal.Amount);

                            changed = true;

                            if (questGoal.Progress == questGoal.Amount && QuestProgressCompleteCallback != null)
                            {
                                QuestProgressCompleteCallback(questDef);
                            }
                        }
                    }

                    if (changed)
                    {
                        dataChanged = true;
                        parentUser.EventDispatcher.FireDailyQuestUpdated();
                    }
                }
            }
        }

        /// <summary>
        /// Handles only the first quest with the ID. The break is required because the list is
        /// modified inside its own foreach, and continuing the loop would throw.
        /// </summary>
        public void RemoveActiveQuest(int questId)
        {
            foreach (DailyQuestDef questDef in ActiveQuests)
            {
                if (questDef.ID == questId)
                {
                    for (int i = 0; i < questDef.UserGoals.Count; i++)
                    {
                        string goal = questDef.UserGoals[i].Goal;
                        if (statsListened.ContainsKey(goal))
                        {
                            // Lowers the count for the goal, so other active quests that share
                            // the goal keep receiving progress.
                            statsListened[goal]--;
                        }
                    }

                    ActiveQuests.Remove(questDef);
                    dataChanged = true;
                    parentUser.EventDispatcher.FireDailyQuestsChanged();
                    
                    break;
                }
            }
        }

        /// <summary>
        /// Holds a single pending callback, so a second call before the first response replaces the
        /// first caller's callback.
        /// </summary>
        Action questCompleteCallBack;
        public void CompleteDailyQuest(DailyQuestDef dailyQuestDef, Action callback = null)
        {
            this.questCompleteCallBack = callback;

            string token = "" + GameSettings.UserID + "" + dailyQuestDef.ID + GameSettings.Hash;

            ServerRequests.Instance.CompleteDailyQuests(dailyQuestDef.ID, token, details => this.CompleteDailyQuestCallback(dailyQuestDef, details));
        }

        /// <summary>
        /// On a null response nothing is read, but the finished event and the pending callback
        /// still run. When okay, the quest is removed before actions are read. A non-null response
        /// must contain "rewards", because that key is read with the indexer. The analytics value
        /// is the reward's ruby total minus the current ruby count, taken before ReadActions runs
        /// on the response.
        /// </summary>
        protected void CompleteDailyQuestCallback(DailyQuestDef dailyQuestDef, Dictionary<string, object> details)
        {
            if (details != null)
            {
                bool okay = SafeRead.Bool(details, "okay");
                if (okay)
                {
                    this.RemoveActiveQuest(dailyQuestDef.ID);
                }

                SetTimerFromDetails(details);

                Dictionary<string, object> rewards = (Dictionary<string, object>)details["rewards"];
                if (rewards != null && rewards.ContainsKey("total_red_rubies"))
                {
                    parentUser.AnalyticsHandler.SendDailyQuestCompleted(SafeRead.Int(rewards, "total_red_rubies") - parentUser.RedRubies, "Daily quest UI panel");
                }
                parentUser.ReadActions(details);


                dataChanged = true;
            }

            parentUser.ActiveCampaignData.EventDispatcher.FireDailyQuestFinished(dailyQuestDef);

            if (this.questCompleteCallBack != null)
            {
                this.questCompleteCallBack();
            }

            this.questCompleteCallBack = null;
        }

        /// <summary>
        /// Uses only the first red_rubies reward found. Its amount is passed as the base of a
        /// multiplicative effect query, and the result is floored, so 30.9 becomes 30. Returns 0
        /// when no ruby reward exists.
        /// </summary>
        public int CalculateRubyRewards(DailyQuestDef def, CrusadersGameController controller)
        {
            foreach (Dictionary<string, object> rew in def.Rewards)
            {
                if (rew.ContainsKey("reward") && SafeRead.GetString(rew, "reward") == "red_rubies")
                {
                    int amount = (int)SafeRead.Int(rew, "amount");
                    double totalRubies = parentUser.ActiveCampaignData.Effects.GetSingleEffectValue("bonus_rubies_from_daily_quests", null, amount, EffectCombineMode.Multiplicative, new EffectQueryParams(controller, false), null);

                    return (int)Math.Floor(totalRubies);
                }
            }

            return 0;
        }
        #endregion

        #region Setup Listeners For Stats
        /// <summary>
        /// Each subscription maps an event to a goal name. Rare and normal chest events carry an
        /// integer count, while generic chests carry it under "amount" in a dictionary. Handlers
        /// are added each time this runs and are never removed here.
        /// </summary>
        protected void SetupListenerStats()
        {
            parentUser.ActiveCampaignData.EventDispatcher.MonsterClicked += (d, m) => { this.QuestProgress("click_times"); };

            parentUser.ActiveCampaignData.EventDispatcher.MonsterKilled +=
                this.MonsterKilled;

            parentUser.EventDispatcher.RareChestOpened +=
                this.GetListenerWithIntAmountInData("open_chest");
            parentUser.EventDispatcher.NormalChestOpened +=
                this.GetListenerWithIntAmountInData("open_chest");
            parentUser.EventDispatcher.GenericChestOpened +=
                this.GetListenerWithAmountAsDataProperty("open_chest");

            parentUser.ActiveCampaignData.EventDispatcher.GoldChanged +=
                this.GoldChanged;
            parentUser.ActiveCampaignData.EventDispatcher.AbilityActivated +=
                this.AbilityActivated;
            parentUser.ActiveCampaignData.EventDispatcher.HeroLeveled +=
                this.HeroLeveled;
            parentUser.ActiveCampaignData.EventDispatcher.AreaCompleted +=
                this.AreaCompleted;

            parentUser.EventDispatcher.BuffActivated += this.BuffActivated;
        }

        private void BuffActivated(UserData e, BuffDef data)
        {
            this.QuestProgress("use_buff");
        }

        /// <summary>
        /// Advances by the number of levels unlocked rather than by one.
        /// </summary>
        private void AreaCompleted(ActiveCampaignData e, AreaLevel data, int unlockLevels)
        {
            this.QuestProgress("unlock_area", unlockLevels);
        }

        /// <summary>
        /// The goal name includes the hero ID, so hero 3 feeds "level_hero_3"; abilities follow the
        /// same pattern.
        /// </summary>
        private void HeroLeveled(ActiveCampaignData e, Hero hero)
        {
            this.QuestProgress("level_hero_" + hero.Def.ID);
        }

        protected void AbilityActivated(ActiveCampaignData data, AbilityDef ability)
        {
            this.QuestProgress("use_ability_" + ability.ID);
        }

        /// <summary>
        /// A boss kill advances both kill_monster and kill_boss.
        /// </summary>
        protected void MonsterKilled(ActiveCampaignData data, MonsterDef monster, Monster.MonsterDamageType damage)
        {
            this.QuestProgress("kill_monster");
            if (monster.Boss)
            {
                this.QuestProgress("kill_boss");
            }
        }

        /// <summary>
        /// Only gains count, and the raw gold amount is added as progress.
        /// </summary>
        protected void GoldChanged(ActiveCampaignData data, double amount)
        {
            if (amount > 0)
            {
                this.QuestProgress("earn_idle_hours_gold", amount);
            }
        }
        #endregion

        #region Saving
        /// <summary>
        /// Clearing the flag means AddSaveData skips quests until the next change.
        /// </summary>
        public override void SaveFinished(Dictionary<string, object> details)
        {
            dataChanged = false;
        }
        #endregion

        #region Listeners for Stats

        /// <summary>
        /// Each factory captures the goal name in a closure, so one goal string stays bound to the
        /// returned handler.
        /// </summary>
        protected UserEventDispatcher.EventHandler GetListener(string goal, int amount = 1)
        {
            return (d) => { this.QuestProgress(goal, amount); };
        }

        protected UserEventDispatcher.EventHandler<int> GetListenerWithIntAmountInData(string goal)
        {
            return (d, amount) => { this.QuestProgress(goal, amount); };
        }

        protected UserEventDispatcher.EventHandler<double> GetListenerWithAmountInData(string goal)
        {
            return (d, amount) => { this.QuestProgress(goal, amount); };
        }

        /// <summary>
        /// Reads the progress amount from the "amount" entry of the event's dictionary.
        /// </summary>
        protected UserEventDispatcher.EventHandler<Dictionary<string, object>> GetListenerWithAmountAsDataProperty(string goal)
        {
            return (d, amountObj) => { this.QuestProgress(goal, SafeRead.Double(amountObj, "amount")); };
        }
        #endregion
    }
}
