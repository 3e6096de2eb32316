/*
 * Keeps the player's mission state in step with the server. ReadData rebuilds the mission list,
 * the ID lookup and the cached crusader IDs from a nested "mission_data" payload. It reuses
 * MissionDef objects already held for the same ID and starts new IDs from a copy of the game data
 * set's def. StartMission, CompleteMission and GetMissionsUpdate send server requests, and each
 * callback passes the response through parentUser.ReadActions and ReadData before firing
 * dispatcher events. CompleteMissionCallback sets currentProcessDef and clears
 * lastCompleteAnalyticsRewards around ReadActions, so HandleMissionRewards running in that window
 * can credit the mission's crusaders and record amounts for an economy analytics event. Update
 * polls once a second and asks for a refresh once the server's time to next update has passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Engine.Utilities;
using CrusadersGame.GameScreen;
using CrusadersGame.Effects;
using CrusadersGame.Defs;
using UnityEngine;

namespace CrusadersGame.User
{
    public class UserMissionHandler : UserDataHandler
    {
        /// <summary>
        /// Set by InitActive. It is used to empty formation slots and as the context for effect and
        /// buff queries, and StartMissionCallback checks it for null before touching the formation.
        /// </summary>
        private CrusadersGameController controller;
        /// <summary>
        /// Replaced with a new list on every ReadData call. It holds active entries first, then
        /// available ones, in payload order.
        /// </summary>
        private List<MissionDef> missions = new List<MissionDef>();
        /// <summary>
        /// Flattened hero IDs from every mission in missions, available ones included, rebuilt at
        /// the end of ReadData.
        /// </summary>
        private List<int> crusadersOnMissions = new List<int>();
        /// <summary>
        /// Keyed by mission ID. ReadData swaps in a new dictionary but first takes the old one, so
        /// a mission already known keeps its MissionDef instance, which is then updated in place.
        /// </summary>
        private Dictionary<int, MissionDef> missionsByID = new Dictionary<int, MissionDef>();
        /// <summary>
        /// Reward amounts from the latest completion, keyed "rubies", "idols", "reg_jeweled_chests"
        /// and "event_jeweled_chests". CompleteMissionCallback clears it before ReadActions and
        /// reads it afterwards.
        /// </summary>
        private Dictionary<string, int> lastCompleteAnalyticsRewards = new Dictionary<string, int>();
        private MissionDef currentProcessDef; //used to know when server is giving reward data on an active mission 
        /// <summary>
        /// One-shot flag, set from the payload and cleared by the first read of
        /// ShowAvailableNotificationOnLoad.
        /// </summary>
        private bool newMissionAvailable;
        private bool readyToComplete;
        /// <summary>
        /// Delay until the next server update, in the same units as lastTimeDataSet. A value of 0
        /// turns off the polling check in CheckForCompletedMissions.
        /// </summary>
        private long timeToNextUpdateOnLoad;
        /// <summary>
        /// Utils.GetTimer() / 1000, taken at the end of each ReadData; the baseline for
        /// timeToNextUpdateOnLoad.
        /// </summary>
        private long lastTimeDataSet;
        /// <summary>
        /// The crusader ID list of the last mission sent to CompleteMission, captured before the
        /// response's mission data is read. It is null if that mission's ID was not in
        /// missionsByID.
        /// </summary>
        protected List<int> crusaderIDsFromLastCompletedMission;

        /// <summary>
        /// Accumulated elapsed time; Update checks for completed missions once this reaches 1.
        /// </summary>
        protected float secCounter;
        /// <summary>
        /// True while a GetMissionsUpdate request is in flight, so polling does not stack a second
        /// request on top of it.
        /// </summary>
        protected bool gettingMissionsUpdate;

        public UserMissionHandler(UserData parentUser)
            : base(parentUser)
        {

        }

        public override void InitActive(CrusadersGameController controller)
        {
            base.InitActive(controller);
            this.controller = controller;
        }

        public MissionDef GetActiveDataByID(int id)
        {
            return null;
        }

        public Dictionary<string, object> GetAvailableDataByID(int ID)
        {
            return null;
        }

        public List<MissionDef> Missions { get { return missions; } }
        /// <summary>
        /// Builds a new filtered list on every access, so callers may change the result without
        /// touching missions.
        /// </summary>
        public List<MissionDef> ActiveMissions { get { return missions.Where(mission => mission.Active).ToList(); } }
        public List<MissionDef> AvailableMissions { get { return missions.Where(mission => mission.Available).ToList(); } }
        /// <summary>
        /// Free crusader slots, clamped at zero. With 5 owned heroes the maximum is 3; with 4
        /// crusaders already out, 3 - 4 gives -1, which is clamped to 0.
        /// </summary>
        public int NumCrusadersAvailableToMission
        {
            get
            {
                var maxCruAllowedOnMissions = MaxNumOfCrusadersAllowedOnMissions;
                var cruTotalOnMissions = CountTotalCrusadersOnMissions();
                var freeSlots = Math.Max(0, maxCruAllowedOnMissions - cruTotalOnMissions);
                return freeSlots;
            }
        }

        public int MaxNumOfCrusadersAllowedOnMissions
        {
            get
            {
                // Half the owned heroes, rounded up: 7 owned gives ceil(3.5) = 4, and 0 owned
                // gives 0.
                return (int)Math.Ceiling(parentUser.HeroHandler.Heroes.Count(h => h.Owned) / 2f);
            }
        }

        public long LastTimeDataSet
        {
            get { return lastTimeDataSet; }
        }

        /// <summary>
        /// Both list keys are optional, and a missing one counts as an empty list. The base class
        /// gets the nested "mission_data" dictionary, not the outer one.
        /// </summary>
        public override void ReadData(Dictionary<string, object> data)
        {
            var missionData = SafeRead.DictStrObj(data, "mission_data");
            base.ReadData(missionData);

            List<Dictionary<string, object>> activeMissions = new List<Dictionary<string, object>>();
            if (missionData.ContainsKey("active_missions"))
            {
                activeMissions = SafeRead.ListDictStrObj(missionData, "active_missions");
            }
            List<Dictionary<string, object>> availableMissions = new List<Dictionary<string, object>>();
            if (missionData.ContainsKey("available_missions"))
            {
                availableMissions = SafeRead.ListDictStrObj(missionData, "available_missions");
            }

            // Keeps the previous lookup only to find reusable instances. A mission that is missing
            // from the new payload drops out of both collections.
            Dictionary<int, MissionDef> updatedDictionary = missionsByID;
            missions = new List<MissionDef>();
            missionsByID = new Dictionary<int, MissionDef>();

            List<Dictionary<string, object>> allMissionDicts = activeMissions.Concat(availableMissions).ToList();
            for (int i = 0; i < allMissionDicts.Count; ++i)
            {
                var missionData2 = allMissionDicts[i];
                var id = SafeRead.Int(missionData2, "mission_id");
                MissionDef newMission = null;
                if (updatedDictionary.ContainsKey(id))
                {
                    newMission = updatedDictionary[id];
                }
                else
                {
                    // Unknown IDs start from a Copy() of the static def, and ReadUserData then
                    // applies the user's fields.
                    newMission = CrusadersGameDataSet.Instance.GetMissionDefByID(id).Copy();
                }
                newMission.ReadUserData(missionData2);
                missions.Add(newMission);
                // Dictionary.Add throws if the same mission_id appears twice across the active and
                // available lists.
                missionsByID.Add(newMission.ID, newMission);
            }

            // Each of these three fields changes only when its key is present; otherwise the value
            // from an earlier read is kept.
            if (missionData.ContainsKey("new_mission_available"))
            {
                newMissionAvailable = SafeRead.Bool(missionData, "new_mission_available");
            }
            if (missionData.ContainsKey("ready_to_complete"))
            {
                readyToComplete = SafeRead.Bool(missionData, "ready_to_complete");
            }
            if (missionData.ContainsKey("time_to_next_update"))
            {
                timeToNextUpdateOnLoad = SafeRead.Long(missionData, "time_to_next_update");
            }

            crusadersOnMissions = missions.SelectMany(m => m.CrusadersOnMission).ToList();
            lastTimeDataSet = Utils.GetTimer() / 1000;
        }

        /// <summary>
        /// Reads the list cached at the last ReadData, which covers all missions.
        /// CheckCrusaderIsOnMission instead scans only the active missions at call time.
        /// </summary>
        public bool isCrusaderOnMission(int heroID)
        {
            return crusadersOnMissions.Contains(heroID);
        }

        /// <summary>
        /// Read-once: returns the flag and clears it, so a second read gives false until a later
        /// ReadData sets it again.
        /// </summary>
        public bool ShowAvailableNotificationOnLoad
        {
            get
            {
                var cachedValue = newMissionAvailable;
                newMissionAvailable = false;
                return cachedValue;
            }
        }

        public bool ShowCompleteNotificationOnLoad
        {
            get
            {
                var cachedValue = readyToComplete;
                readyToComplete = false;
                return cachedValue;
            }
        }

        /// <summary>
        /// Counts rarity 2 and above; rarity 1 missions are left out.
        /// </summary>
        public int CountAvailableRareOrAboveMissions()
        {
            int count = 0;
            var missions = AvailableMissions;
            for (int i = 0; i < missions.Count; ++i)
            {
                if (missions[i].Rarity > 1)
                {
                    ++count;
                }
            }
            return count;
        }

        public int CountAvailableMissionsOfRarity(int rarity)
        {
            int count = 0;
            var missions = AvailableMissions;
            for (int i = 0; i < missions.Count; ++i)
            {
                if (missions[i].Rarity == rarity)
                {
                    ++count;
                }
            }
            return count;
        }

        public List<MissionDef> GetMissionsReadyToComplete()
        {
            var list = new List<MissionDef>();
            var missions = ActiveMissions;
            for (int i = 0; i < missions.Count; ++i)
            {
                if (missions[i].ReadyToComplete)
                {
                    list.Add(missions[i]);
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the ID of the first active mission whose crusader list contains crusaderID, or
        /// -1 if none does.
        /// </summary>
        public int CheckCrusaderIsOnMission(int crusaderID)
        {
            var missions = ActiveMissions;
            for (int i = 0; i < missions.Count; ++i)
            {
                if (missions[i].CrusadersOnMission.IndexOf(crusaderID) != -1)
                {
                    return missions[i].ID;
                }
            }
            return -1;
        }

        /// <summary>
        /// Sums list sizes across active missions only, so available missions never use up slots in
        /// NumCrusadersAvailableToMission.
        /// </summary>
        public int CountTotalCrusadersOnMissions()
        {
            int count = 0;
            var activeMis = ActiveMissions;
            for (int i = 0; i < activeMis.Count; ++i)
            {
                count += activeMis[i].CrusadersOnMission.Count;
            }
            return count;
        }

        /// <summary>
        /// Returns the mission's own CrusadersOnMission value, or null for an ID not in
        /// missionsByID.
        /// </summary>
        public List<int> GetCrusaderIDsOnMission(int missionID)
        {
            if (missionsByID.ContainsKey(missionID))
            {
                return missionsByID[missionID].CrusadersOnMission;
            }
            return null;
        }

        public List<Hero> GetCrusaderDefsOnMission(int missionID)
        {
            var list = new List<Hero>();
            var ids = GetCrusaderIDsOnMission(missionID);
            for (int i = 0; i < ids.Count; ++i)
            {
                list.Add(parentUser.HeroHandler.GetHeroByID(ids[i]));
            }
            return list;
        }

        /// <summary>
        /// Picks the active mission with the smallest TimeToComplete through the MinItem extension.
        /// </summary>
        public MissionDef GetMissionWithClosestCompleteTime()
        {
            var list = ActiveMissions;
            return list.MinItem(missionDef => missionDef.TimeToComplete);
        }

        /// <summary>
        /// Success chance as a floored percentage. The points above BaseSuccess are shared equally
        /// among tag matching, plus enchantment if HighLevel and gear if GearCheck. Example: base
        /// 40 with both flags gives 60 / 3 = 20 per bonus. Required tags [a, a, b] against two
        /// crusaders tagged a give 2 of 3 matched, so 13.33. With 2 slots and RequiredLevel 100,
        /// enchantment of 50 and 150 gives (0.5 + 1) * 10 = 15. With no loot the total is 68.33,
        /// floored to 68.
        /// </summary>
        public float GetMissionOdds(MissionDef missionDef, List<Hero> crusaders = null)
        {
            // When no party is passed, it uses the crusaders already recorded on the mission.
            if (crusaders == null)
            {
                crusaders = GetCrusaderDefsOnMission(missionDef.ID);
            }

            float baseSuccess = missionDef.BaseSuccess;
            List<string> requiredTags = missionDef.RequiredTags;
            Dictionary<string, object> vars = missionDef.Properties;
            int slots = missionDef.Slots;
            float remainingPoints = 100f - baseSuccess;
            float odds = baseSuccess;
            int totalOddBonuses = 1; //type based odds is default
            bool gearCheck = missionDef.GearCheck;
            bool highLevel = missionDef.HighLevel;
            if(gearCheck) {
                totalOddBonuses++;
            }
            if(highLevel) {
                totalOddBonuses++;
            }
            float pointsPerOdd = remainingPoints / totalOddBonuses;
            Dictionary<string, int> typesCount = new Dictionary<string, int>();
            // Counts each tag once per crusader, so a tag worth two matches needs two crusaders
            // who carry it.
            for(int i = 0; i < crusaders.Count; ++i) {
                Hero crusader = crusaders[i];
                var tags = crusader.Def.Tags;
                foreach(var tag in tags) {
                    if(!typesCount.ContainsKey(tag)) {
                        typesCount[tag] = 0;
                    }
                    ++typesCount[tag];
                }
            }
            int numOfRequiredTags = requiredTags.Count;
            int unMatchedTags = 0;
            // Each required tag uses up one count, so duplicate required tags need as many
            // matching crusaders.
            for(int i = 0; i < requiredTags.Count; ++i) {
                string requiredTag = requiredTags[i];
                if(typesCount.ContainsKey(requiredTag) && typesCount[requiredTag] > 0) {
                    --typesCount[requiredTag];
                } else {
                    ++unMatchedTags;
                }
            }
            float typeWorth = pointsPerOdd * (numOfRequiredTags - unMatchedTags) / numOfRequiredTags;
            odds += typeWorth;
            float normalizedEnchantment = 0f;
            if(highLevel) {
                if(slots > 0) {
                    float worth = pointsPerOdd / slots;
                    float reqEnch = missionDef.RequiredLevel;
                    for(int i = 0; i < crusaders.Count; ++i) {
                        Hero crusader = crusaders[i];
                        float ench = crusader.LocalDisenchantPoints;
                        // Capped at 1, so a crusader above RequiredLevel fills only its own slot's
                        // share and cannot make up for a weaker one.
                        var contribution = ench / reqEnch;
                        if(contribution > 1f) {
                            contribution = 1f;
                        }
                        normalizedEnchantment += contribution * worth;
                    }
                    odds += normalizedEnchantment;
                }
            }
            float oddsFromGear = 0;
            if(gearCheck) {
                if(slots > 0) {
                    // The divisor is set so that each of slots crusaders wearing 3 items of rarity
                    // 4 or above (weight 8) adds exactly pointsPerOdd: slots * 3 * 8 * p / (slots
                    // * 24) = p.
                    float gearBonusPerPartyMember = pointsPerOdd / slots / 3 / 8; //always rarity 4; 3 slots; 8 max
                    for(int i = 0; i < crusaders.Count; ++i) {
                        Hero crusader = crusaders[i];
                        var loot = crusader.Loot;
                        for(int j = 0; j < loot.Count; ++j) {
                            // Weight is 2^(min(4, rarity) - 1): rarity 1 gives 1, 2 gives 2, 3
                            // gives 4, and 4 or higher gives 8. Rarity 0 gives Pow 0.5, which the
                            // int cast truncates to 0.
                            oddsFromGear += gearBonusPerPartyMember * (int)Math.Pow(2, Math.Min(4, ((int)loot[j].RarityValue)) - 1);
                        }
                    }
                    odds += oddsFromGear;
                }
            }

            // Floors, so 79.9 is reported as 79.
            return (float)Math.Floor(odds);
        }

        /// <summary>
        /// Same doubling weights as the gear odds but with no cap at rarity 4, so rarity 5 adds 16.
        /// Rarity 0 adds 0 after truncation.
        /// </summary>
        public int ComputeCrusaderEquipmentScore(Hero hero)
        {
            var total = 0;
            var loot = hero.Loot;
            for(int j = 0; j < loot.Count; ++j) {
                total += (int)Math.Pow(2, (double)loot[j].RarityValue - 1);
            }
            return total;
        }

        public bool MissionFeatureAvailable
        {
            // Missions unlock only after the player has at least one reset.
            get { return parentUser.StatHandler.Resets > 0; }
        }

        /// <summary>
        /// Sends the heroes' Def IDs; the callback runs once the server responds, whatever the
        /// outcome.
        /// </summary>
        public void StartMission(MissionDef missionDef, List<Hero> crusaders, Action callback)
        {
            List<int> ids = new List<int>();
            for(int i = 0; i < crusaders.Count; ++i) {
                ids.Add(crusaders[i].Def.ID);
            }
            ServerRequests.Instance.StartMission(missionDef.ID, ids, details =>
            {
                StartMissionCallback(details, callback, missionDef);
            });
        }

        /// <summary>
        /// Actions are read before mission data, and the crusader list is fetched after ReadData,
        /// so it reflects the started mission. The callback still runs when details is null.
        /// </summary>
        private void StartMissionCallback(Dictionary<string, object> details, Action callback, MissionDef startedMission)
        {
            if(details != null) {
                parentUser.ReadActions(details);
                var hasData = false;
                if(details.ContainsKey("mission_data")) {
                    ReadData(details);
                    hasData = true;
                }
                if(details.ContainsKey("mission_started") && SafeRead.Bool(details, "mission_started")) {
                    parentUser.ActiveCampaignData.EventDispatcher.FireMissionStarted(startedMission);
                    var crusaders = GetCrusaderIDsOnMission(startedMission.ID);
                    for(int i = 0; i < crusaders.Count; ++i) {
                        Hero h = parentUser.HeroHandler.GetHeroByID(crusaders[i]);
                        if(!h.Benched && controller != null) {
                            // Empties the formation slot of each crusader sent out; benched heroes
                            // hold no slot and are skipped.
                            controller.Formation.Slots[h.SlotID].Init(null); //deformation
                        }
                        parentUser.ActiveCampaignData.EventDispatcher.FireHeroSentOnMission(h);
                    }
                    parentUser.AnalyticsHandler.SendMissionStartedEvent(startedMission);
                }
                if(hasData) {
                    parentUser.ActiveCampaignData.EventDispatcher.FireMissionDataUpdated();
                }
            }
            if(callback != null) {
                callback();
            }
        }

        public void CompleteMission(MissionDef missionDef, Action<MissionDef> callback)
        {
            ServerRequests.Instance.CompleteMission(missionDef.ID, details =>
            {
                CompleteMissionCallback(details, callback, missionDef);
            });
        }
        /// <summary>
        /// The crusader IDs are captured before ReadData replaces the mission data, and they are
        /// used for the hero events below. Successful is reset to false and becomes true only when
        /// both "mission_completed" and "mission_successful" are true. CompleteCount defaults to 0.
        /// </summary>
        private void CompleteMissionCallback(Dictionary<string, object> details, Action<MissionDef> callback, MissionDef completedMission)
        {
            if(details != null) {
                completedMission.Successful = false;
                completedMission.CompleteCount = details.ContainsKey("complete_count") ? SafeRead.Int(details, "complete_count") : 0;
                var complatedMissions = GetCrusaderIDsOnMission(completedMission.ID);
                crusaderIDsFromLastCompletedMission = complatedMissions;
                // Set only for the ReadActions call, so enchantment rewards handled there go to
                // this mission's crusaders.
                currentProcessDef = completedMission;
                lastCompleteAnalyticsRewards.Clear(); //prepare for reading new rewards
                parentUser.ReadActions(details);
                currentProcessDef = null;
                // Missing "actions" gives an empty list, never null.
                completedMission.RewardedActions = details.ContainsKey("actions") ? SafeRead.ListDictStrObj(details, "actions") : new List<Dictionary<string, object>>();
                var hasData = false;
                if(details.ContainsKey("mission_data")) {
                    ReadData(details);
                    hasData = true;
                }
                if(details.ContainsKey("mission_completed") && SafeRead.Bool(details, "mission_completed")) {
                    if(details.ContainsKey("mission_successful") && SafeRead.Bool(details, "mission_successful")) {
                        completedMission.Successful = true;
                    }
                    parentUser.ActiveCampaignData.EventDispatcher.FireMissionCompleted(completedMission);
                    for(int i = 0; i < complatedMissions.Count; ++i) {
                        Hero h = parentUser.HeroHandler.GetHeroByID(complatedMissions[i]);
                        parentUser.ActiveCampaignData.EventDispatcher.FireHeroSentOnMission(h); //this is to dispatch event that the unit is now in idle state, is not really telling it "arrived" on a mission
                    }
                    if(hasData) {
                        parentUser.ActiveCampaignData.EventDispatcher.FireMissionDataUpdated();
                    }
                    parentUser.AnalyticsHandler.SendMissionCompletedEvent(completedMission);

                    //send economy transaction event
                    if(lastCompleteAnalyticsRewards.Count > 0) {
                        int chestNormal = lastCompleteAnalyticsRewards.ContainsKey("reg_jeweled_chests") ? lastCompleteAnalyticsRewards["reg_jeweled_chests"] : 0;
                        int rubies = lastCompleteAnalyticsRewards.ContainsKey("rubies") ? lastCompleteAnalyticsRewards["rubies"] : 0;
                        int idols = lastCompleteAnalyticsRewards.ContainsKey("idols") ? lastCompleteAnalyticsRewards["idols"] : 0;
                        int chestEvent = lastCompleteAnalyticsRewards.ContainsKey("event_jeweled_chests") ? lastCompleteAnalyticsRewards["event_jeweled_chests"] : 0;
                        parentUser.AnalyticsHandler.SendEconomyTransactionsEvent("Complete Mission", "Mission UI", chestNormal, rubies, idols, chestEvent);
                    }
                }
            }
            if(callback != null) {
                callback(completedMission);
            }
        }

        /// <summary>
        /// The counter resets to 0 rather than subtracting 1, so any fraction over a second is
        /// dropped. The check runs whether or not isPaused is set.
        /// </summary>
        public override void Update(float timeElapsed, bool isPaused)
        {
            base.Update(timeElapsed, isPaused);
            secCounter += timeElapsed;
            if(secCounter >= 1) {
                CheckForCompletedMissions();
                secCounter = 0;
            }
        }

        /// <summary>
        /// Skipped when nothing is active or a request is already pending. Example:
        /// time_to_next_update 300, set at 1000; at 1300, 300 - 300 = 0, so an update is requested.
        /// </summary>
        protected void CheckForCompletedMissions()
        {
            if(ActiveMissions.Count == 0 || gettingMissionsUpdate) {
                return;
            }
            long curtime = Utils.GetTimer() / 1000;

            //login: mission has completed or time passed to lateso get update from server
            if(timeToNextUpdateOnLoad != 0 && lastTimeDataSet != 0) {
                float timeRemaining = timeToNextUpdateOnLoad - (curtime - lastTimeDataSet);
                if(timeRemaining <= 0) {
                    GetMissionsUpdate();
                    return;
                }
            }
        }

        public void GetMissionsUpdate(Action callback = null)
        {
            // Set before the request, so the once-a-second check cannot fire a duplicate while
            // waiting.
            gettingMissionsUpdate = true;
            ServerRequests.Instance.GetMissionsUpdate(details =>
            {
                MissionsUpdateCallback(details, callback);
            });
        }
        protected void MissionsUpdateCallback(Dictionary<string, object> details, Action callback)
        {
            if(details != null) {
                parentUser.ReadActions(details);
                if(details.ContainsKey("mission_data")) {
                    ReadData(details);
                    parentUser.ActiveCampaignData.EventDispatcher.FireMissionDataUpdated();
                }
            }
            // Cleared even when details is null, so a failed request lets polling try again on the
            // next second.
            gettingMissionsUpdate = false;
            if(callback != null) {
                callback();
            }
        }

        /// <summary>
        /// Ignores any action whose "action" field is not "mission_rewards". Each reward kind is
        /// applied on its own if its key is present.
        /// </summary>
        public void HandleMissionRewards(Dictionary<string, object> action) 
        {
            var actionType = SafeRead.GetString(action, "action");
            if (actionType == "mission_rewards") {
                var rewards = SafeRead.DictStrObj(action, "rewards");
                if(rewards.ContainsKey("gold_time")) {
                    // Gold is worked out from the rewarded stretch of time through
                    // ComputeGoldGainedOverTime, then scaled by GoldRewardMultiplier.
                    double goldReward = parentUser.ComputeGoldGainedOverTime(SafeRead.Long(rewards, "gold_time"), false, 0, false);
                    goldReward *= GoldRewardMultiplier;
                    parentUser.ActiveCampaignData.AddGold(goldReward, true);
                }
                if(rewards.ContainsKey("enchantment")) {
                    var ench = SafeRead.DictStrObj(rewards, "enchantment");
                    var pts = SafeRead.Int(ench, "points");
                    var missionDef = currentProcessDef;
                    // Outside a CompleteMissionCallback, currentProcessDef is null and these
                    // enchantment points are not applied here.
                    if(missionDef != null) {
                        var missionCrusaders = missionDef.CrusadersOnMission.Select(id => parentUser.ActiveCampaignData.HeroHandler.GetHeroByID(id)).ToList();
                        foreach (var cru in missionCrusaders) {
                            cru.LocalDisenchantPoints += pts;
                        }
                    }
                }
                if(rewards.ContainsKey("loot")) {
                    var lootData = SafeRead.DictStrObj(rewards, "loot");
                    // Loot keys are hero IDs as strings. A key is parsed with int.Parse only for
                    // entries that carry "enchantment_points".
                    foreach(var key in lootData.Keys) {
                        var lootEntry = SafeRead.DictStrObj(lootData, key);
                        if (lootEntry.ContainsKey("add_item_id")) {
                            var id = SafeRead.Int(lootEntry, "add_item_id");
                            var defToAdd = CrusadersGameDataSet.Instance.GetLootDefByID(id);
                            parentUser.LootHandler.AddLoot(defToAdd);
                        }
                        // A remove_item_id of -1 means nothing to remove.
                        if (lootEntry.ContainsKey("remove_item_id") && SafeRead.Int(lootEntry, "remove_item_id") != -1) {
                            var id = SafeRead.Int(lootEntry, "remove_item_id");
                            var defToRemove = CrusadersGameDataSet.Instance.GetLootDefByID(id);
                            parentUser.LootHandler.RemoveLoot(defToRemove);
                        }
                        if (lootEntry.ContainsKey("enchantment_points")) {
                            var heroId = int.Parse(key);
                            var hero = parentUser.ActiveCampaignData.HeroHandler.GetHeroByID(heroId);
                            hero.LocalDisenchantPoints += SafeRead.Int(lootEntry, "enchantment_points");
                        }
                    }
                }
                if(rewards.ContainsKey("total_red_rubies")) {
                    var totalRubies = SafeRead.Int(rewards, "total_red_rubies");
                    // The server sends a new total; the difference goes to analytics before the
                    // total is overwritten. Having 100 with a total of 130 records 30.
                    lastCompleteAnalyticsRewards["rubies"] = totalRubies - parentUser.RedRubies;
                    parentUser.RedRubies = totalRubies;
                }
                if(rewards.ContainsKey("idols")) {
                    // Idols arrive as an amount to add, not a total.
                    var idols = SafeRead.Int(rewards, "idols");
                    lastCompleteAnalyticsRewards["idols"] = idols;
                    parentUser.ResetCurrency += idols;
                }
                if(rewards.ContainsKey("activate_buffs")) {
                    var buffs = SafeRead.ListDictStrObj(rewards, "activate_buffs");
                    foreach(var buffReward in buffs) {
                        // Each buff def is copied before Duration and InventoryAmount are changed.
                        var buffDef = CrusadersGameDataSet.Instance.GetBuffDefByID(SafeRead.Int(buffReward, "buff_id")).Copy();
                        buffDef.Duration = SafeRead.Int(buffReward, "duration");
                        buffDef.InventoryAmount = 0;
                        parentUser.BuffHandler.ActivateNonInventoryBuff(controller, buffDef, buffDef.Duration, buffDef.Duration, true, true);
                    }
                }
                if(rewards.ContainsKey("chests")) {
                    var chestRewards = SafeRead.DictStrObj(rewards, "chests");
                    foreach(var id in chestRewards.Keys) {
                        var iID = int.Parse(id);
                        var toAdd = SafeRead.Int(chestRewards, id);
                        var owned = parentUser.ChestHandler.GetChestCount(iID);
                        parentUser.ChestHandler.SetChestCount(iID, owned + toAdd);
                        // Chest "2" is recorded as a regular jeweled chest; any ID other than "1"
                        // and "2" counts as an event chest, and with several such IDs the last
                        // one's amount is the one kept for analytics.
                        if (id == "1") {
                            parentUser.EventDispatcher.FireNormalChestAdded();
                        } else if (id == "2") {
                            lastCompleteAnalyticsRewards["reg_jeweled_chests"] = toAdd;
                            parentUser.EventDispatcher.FireRareChestAdded();
                        } else {    //event chest
                            lastCompleteAnalyticsRewards["event_jeweled_chests"] = toAdd;
                            parentUser.EventDispatcher.FireGenericChestUpdated(iID);
                        }
                    }
                }
                if(rewards.ContainsKey("crusader_id")) {
                    var id = SafeRead.Int(rewards, "crusader_id");
                    Hero newHero = parentUser.HeroHandler.GetHeroByID(id);
                    // Unlocks the rewarded crusader and signals a change to its seat.
                    newHero.Owned = true;
                    parentUser.ActiveCampaignData.EventDispatcher.FireSeatChanged(newHero.Def.SeatID);
                }
                //other
                if (rewards.ContainsKey("crafting_recipes")) {
                    var recipes = SafeRead.ListInt(rewards, "crafting_recipes", null, true);
                    foreach (var recipe in recipes) {
                        parentUser.CraftingHandler.AddCanCraftLoot(recipe);
                    }
                }
                if (rewards.ContainsKey("crafting_materials")) {
                    var materialData = SafeRead.DictStrObj(rewards, "crafting_materials");
                    foreach (var key in materialData.Keys) {
                        var materialID = int.Parse(key);
                        parentUser.CraftingHandler.AddCraftingMaterial(CrusadersGameDataSet.Instance.GetCraftingMaterialDefByID(materialID), SafeRead.Int(materialData, key));
                    }
                }
            }
        }

        public double GoldRewardMultiplier
        {
            // Combines "mission_gold_reward_bonus_mult" effects multiplicatively;
            // HandleMissionRewards scales gold_time rewards by the result.
            get
            {
                return parentUser.ActiveCampaignData.Effects.GetSingleEffectValue(
                    "mission_gold_reward_bonus_mult",
                    null, 1,
                    EffectCombineMode.Multiplicative,
                    new EffectQueryParams(controller, false, true, true, false, true, null),
                    null);
            }
        }
    } //end class
} //end ns
