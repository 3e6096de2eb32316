/*
 * Keeps a user's buffs as copied BuffDef entries in two lists: an inventory of unused buffs with
 * counts, and an active list with running timers and time banked from pickups. ReadData fills the
 * inventory from saved dictionaries. InitActive then turns entries that still have remaining time
 * into active buffs and attaches their effects to the active campaign. Update counts the timers
 * down and removes effects when they expire. Activation either runs an instant game action parsed
 * from the effect string or extends the active timer, attaching an effect only when the buff was
 * not already running. Changed buff IDs collect in a dirty set that AddSaveData writes out and
 * SaveFinished clears, along with a numbered list of buff uses.
 */
#pragma warning disable 108

using System;
using System.Collections.Generic;
using System.Linq;

using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.Actions;
using CrusadersGame.GameScreen;
using Engine.Utilities;

namespace CrusadersGame.User
{
    /// <summary>
    /// Manages Buff data for a user
    /// </summary>
    public class UserBuffHandler : UserDataHandler
    {
        /// <summary>
        /// Buff IDs treated as advertisement buffs by GetDPSAdBuff, GetGoldAdBuff and
        /// CreateAdvertisementBuff; only these two IDs are accepted there.
        /// </summary>
        public const int OPTINADBUFFID = 30;
        public const int GOLDADBUFFID = 51;

        /// <summary>
        /// The inventory containing Buffs. The amount is represented by the member of the BuffDef class
        /// </summary>
        private List<BuffDef> inventoryBuffs = new List<BuffDef>();

        /// <summary>
        /// contains all the active buffs and keeps a record of the display timer. when the timers are 0
        /// they are removed from this list
        /// </summary>
        private List<BuffDef> activeBuffs = new List<BuffDef>();

        /// <summary>
        /// Set to true by UserActivateBuff and ActivateNonInventoryBuff, and read through
        /// DataChanged.
        /// </summary>
        private bool dataChanged;
        /// <summary>
        /// IDs of buffs to write on the next save. A set, so a buff changed several times is saved
        /// once; it is emptied by ReadData and SaveFinished.
        /// </summary>
        private HashSet<int> dirtyBuffs = new HashSet<int>();
        /// <summary>
        /// Seconds accumulated toward the next once-per-second cooldown event fired in Update.
        /// </summary>
        private float time = 0f;
        /// <summary>
        /// Last use ID handed out; -1 means none yet, so the first use gets ID 0. ReadData restores
        /// it from "last_buff_saved".
        /// </summary>
        protected Int32 lastBuffUseID = -1;
        /// <summary>
        /// Use records written as "used_buffs" on every save.
        /// </summary>
        protected List<BuffUse> buffUses = new List<BuffUse>();

        /// <summary>
        /// Cap on ad buff time, as a multiple of one buffed duration (see CreateAdvertisementBuff).
        /// </summary>
        public readonly int MAX_AD_BUFFS = 5;

        /// <summary>
        /// Returns the internal list itself, so a caller's changes to it change this handler's
        /// state.
        /// </summary>
        public List<BuffDef> ActiveBuffs
        {
            get { return activeBuffs; }
        }

        public Boolean DataChanged
        {
            get
            {
                return dataChanged;
            }
        }

        public UserBuffHandler(UserData parentUser) : base(parentUser)
        {
        }

        #region Data Saving and Reading

        /// <summary>
        /// Only the inventory and the dirty set are reset; activeBuffs is left as it is and is
        /// rebuilt later by InitActive from the loaded remaining times. Missing numeric keys
        /// default to 0.
        /// </summary>
        public override void ReadData(Dictionary<string, object> data)
        {
            inventoryBuffs.Clear();
            dirtyBuffs.Clear();
            if (!data.ContainsKey("buffs"))
            {
                return;
            }

            // Each dictionary describes one buff: its ID, inventory count, timers and an optional
            // current effect string.
            List<Dictionary<string, object>> perkDictionarys = SafeRead.ListDictStrObj(data, "buffs");

            foreach (Dictionary<string, object> dictB in perkDictionarys)
            {
                int buffId = dictB.ContainsKey("buff_id") ? SafeRead.Int(dictB, "buff_id") : -1;
                //if a buff ID is not positive then its a dirty buff and should be ignored
                if (buffId > 0)
                {
                    // Each entry is a private copy of the shared definition, so later changes to
                    // counts and timers stay with this user.
                    BuffDef buffDef = CrusadersGameDataSet.Instance.GetBuffDefByID(buffId);
                    if (buffDef != null)
                    {
                        //Create a copy of the buffDef from the CrusadersGameDataSet
                        BuffDef userBuff = buffDef.Copy();

                        //use the data to add any runtime changes
                        userBuff.ReadData(dictB);

                        inventoryBuffs.Add(userBuff);

                        userBuff.InventoryAmount = dictB.ContainsKey("inventory_amount") ? SafeRead.Int(dictB, "inventory_amount") : 0;

                        userBuff.RemainingTime = dictB.ContainsKey("remaining_time") ? SafeRead.Int(dictB, "remaining_time") : 0;
                        userBuff.TotalDuration = dictB.ContainsKey("total_duration") ? SafeRead.Int(dictB, "total_duration") : 0;

                        if (dictB.ContainsKey("current_effect_string"))
                        {
                            userBuff.UserEffectString = SafeRead.GetString(dictB, "current_effect_string");
                        }

                        // Hooks the copy's change callback so later edits mark the buff dirty and
                        // the user as needing a save.
                        userBuff.OnBuffChanged = BuffChanged;
                    }
                    else
                    {
                        UnityEngine.Debug.LogError("buff Def " + buffId + " null");
                    }
                }
            }

            if (data.ContainsKey("last_buff_saved"))
            {
                // Restores the use counter so new BuffUse IDs continue after the last saved one.
                SetLastBuffUseId(SafeRead.Int(data, "last_buff_saved"));
            }
        }

        /// <summary>
        /// Adds all dictionaries for buffs to the saveData dictionary.
        /// </summary>
        public override void AddSaveData(Dictionary<string, object> allData, bool includeAllData)
        {
            List<Dictionary<string, object>> perkDictionarys = new List<Dictionary<string, object>>();
            // Active buffs are always written so their running timers persist. Inventory buffs are
            // added only on a full save; otherwise only IDs marked dirty are sent.
            dirtyBuffs.AddRange(activeBuffs.Select(def => def.ID));

            if (includeAllData)
            {
                dirtyBuffs.AddRange(inventoryBuffs.Select(def => def.ID));
            }

            foreach (int dirtyBuffId in dirtyBuffs)
            {
                perkDictionarys.Add(GetSaveData(dirtyBuffId));
            }

            if (perkDictionarys.Count > 0)
            {
                allData.Add("buffs", perkDictionarys);
            }

            List<Dictionary<string, object>> buffUseDictionaries = new List<Dictionary<string, object>>();
            foreach (BuffUse buffUse in buffUses)
            {
                // Both IDs are written as strings. Every recorded use is included on each save.
                buffUseDictionaries.Add(
                new Dictionary<string, object> {
                {"id", "" + buffUse.ID },
                { "buff_id", "" + buffUse.buffID }
                }
                );
            }

            if (buffUseDictionaries.Count > 0)
            {
                allData.Add("used_buffs", buffUseDictionaries);
            }
        }

        /// <summary>
        /// Builds one save entry by looking the ID up in both lists, writing 0 for anything missing
        /// from a list.
        /// </summary>
        private Dictionary<string, object> GetSaveData(int buffId)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();

            dict["buff_id"] = buffId;

            BuffDef activeBuff = GetActiveBuff(buffId);
            if (activeBuff != null)
            {
                // Banked pickup time is folded into the saved timers. For example, 30 s remaining
                // plus 60 s banked is saved as 90 s remaining, so after a reload the banked time
                // runs as ordinary time.
                dict["remaining_time"] = activeBuff.RemainingTime + activeBuff.ActiveBuffSavedTime;
                dict["total_duration"] = activeBuff.TotalDuration + activeBuff.ActiveBuffSavedTime;
            }
            else
            {
                dict["remaining_time"] = 0;
                dict["total_duration"] = 0;
            }

            BuffDef inventoryBuff = GetInventoryBuff(buffId);
            if (inventoryBuff != null)
            {
                dict["inventory_amount"] = inventoryBuff.InventoryAmount;
            }
            else
            {
                dict["inventory_amount"] = 0;
            }

            return dict;
        }

        /// <summary>
        /// Requires ReadData to have run first. Inventory entries whose loaded RemainingTime is
        /// positive are turned into active buffs with the same timers, and their effect is attached
        /// only if the buff can be used.
        /// </summary>
        public override void InitActive(CrusadersGameController controller)
        {
            UserData.Instance.EventDispatcher.FireBuffInventoryUpdated();

            foreach (BuffDef inventoryBuff in inventoryBuffs)
            {
                //Figure out if the inventoryBuff is still active and update the effect times if needed
                if (inventoryBuff.RemainingTime > 0)
                {
                    BuffDef activeBuff = GetActiveBuff(inventoryBuff.ID, true);
                    activeBuff.TotalDuration = inventoryBuff.TotalDuration;
                    activeBuff.RemainingTime = inventoryBuff.RemainingTime;
                    activeBuff.InventoryAmount = inventoryBuff.InventoryAmount;

                    if (inventoryBuff.CanUse)
                    {
                        // Add to the effects heriarchy
                        Effect effect = new Effect(activeBuff, inventoryBuff.CurrentEffectString);
                        activeBuff.ActiveEffect = effect;
                        parentUser.ActiveCampaignData.AddEffect(effect, parentUser.ActiveCampaignData);
                    }
                    UserData.Instance.EventDispatcher.FireBuffActivated(activeBuff);

                    SoundPlayer.Instance.PlaySound(85, 0.5f, true);
                }
                // Runs once for each inventory buff, including those that did not become active.
                parentUser.ActiveCampaignData.DisplayValuesUpdated(true);
            }
        }

        /// <summary>
        /// Drops all active entries, together with their timers and banked time.
        /// </summary>
        public override void ResetData()
        {
            activeBuffs.Clear();
        }

        /// <summary>
        /// Detaches every active effect from the campaign but leaves the timers untouched, so
        /// InitActive or ReapplyBuff can attach them again.
        /// </summary>
        public override void ResetActive(CrusadersGameController controller)
        {
            foreach (BuffDef activeBuff in activeBuffs)
            {
                if (activeBuff.ActiveEffect != null)
                {
                    parentUser.ActiveCampaignData.RemoveEffect(activeBuff.ActiveEffect);
                    activeBuff.ActiveEffect = null;
                }
            }
        }

        /// <summary>
        /// Callback set on each loaded buff; it queues the ID for the next save and flags the user
        /// as dirty.
        /// </summary>
        public void BuffChanged(BuffDef def)
        {
            dirtyBuffs.Add(def.ID);
            parentUser.isDirty = true;
        }
        #endregion

        #region Buff Activation

        /// <summary>
        /// Does nothing unless the buff is in the inventory with a positive count and is usable.
        /// Consumes one, records a numbered use and advances the daily quest.
        /// </summary>
        public void UserActivateBuff(CrusadersGameController controller, int buffID)
        {
            BuffDef inventoryBuff = GetInventoryBuff(buffID);

            if (inventoryBuff != null)
            {
                if (inventoryBuff.InventoryAmount > 0 && inventoryBuff.CanUse)
                {
                    inventoryBuff.InventoryAmount--;

                    // Add Use for Analytics
                    BuffUse use = new BuffUse();
                    use.buffID = buffID;
                    // Use IDs run in sequence: with lastBuffUseID at 4, this use gets 5 and the
                    // counter becomes 5.
                    use.ID = lastBuffUseID + 1;
                    lastBuffUseID += 1;

                    buffUses.Add(use);

                    UserData.Instance.DailyQuestHandler.QuestProgress("use_buff", 1);

                    EffectActionParser parser = new EffectActionParser(inventoryBuff.CurrentEffectString);

                    // Effect strings that parse to an action are run once, right away, and create
                    // no timed buff.
                    if (parser.Action != EffectActionParser.ActionType.None)
                    {
                        GameAction action = parser.GetAction(parentUser.ActiveCampaignData);
                        action.Execute(controller);
                    }
                    else
                    {
                        BuffDef activeBuff = GetActiveBuff(buffID, true);
                        // A TotalDuration of 0 means the buff is not running, so the effect is
                        // attached and the popup event fires. Otherwise only the timer grows: 120
                        // s left plus a 60 s duration gives 180 s.
                        bool showBuffPopup = activeBuff.TotalDuration == 0;

                        int duration = GetBuffedDurationTime(inventoryBuff);
                        activeBuff.TotalDuration += duration;
                        activeBuff.RemainingTime += duration;
                        activeBuff.InventoryAmount = inventoryBuff.InventoryAmount;

                        if (showBuffPopup)
                        {
                            AddBuffEffect(activeBuff);
                        }
                        else
                        {
                            UserData.Instance.EventDispatcher.FireBuffCooldown();
                            UserData.Instance.EventDispatcher.FireBuffCooldownIncreased(activeBuff);
                        }
                    }

                    UserData.Instance.EventDispatcher.FireBuffInventoryUpdated();
                    parentUser.isDirty = true;
                    dataChanged = true;

                    parentUser.ActiveCampaignData.EventDispatcher.FireBuffActivated(inventoryBuff);
                }
            }
        }

        /// <summary>
        /// Subtracts offline time only from active buffs marked ApplyOffline, never going below
        /// zero. Expiry happens in a second loop because BuffExpired may remove entries from the
        /// list being enumerated.
        /// </summary>
        public void RunOffOfflineBuffSeconds(double buffSeconds)
        {
            List<BuffDef> buffsToExpire = new List<BuffDef>();
            foreach (BuffDef buff in ActiveBuffs.Where(buff => buff.ApplyOffline))
            {
                buff.RemainingTime -= Math.Min(buff.RemainingTime, (float)buffSeconds);
                if (buff.RemainingTime <= 0)
                {
                    buffsToExpire.Add(buff);
                }
            }
            foreach (BuffDef buff in buffsToExpire)
            {
                ExpireBuff(buff.ID);
            }
        }

        /// <summary>
        /// Returns the shortest positive remaining time among offline-applicable buffs, or 0 when
        /// there are none.
        /// </summary>
        public double GetMinRemainingOfflineBuffSeconds()
        {
            List<BuffDef> applyOffline = ActiveBuffs.Where(buff => buff.ApplyOffline && buff.RemainingTime > 0).ToList();
            return applyOffline.Count > 0 ? applyOffline.Min(buff => buff.RemainingTime) : 0;
        }

        /// <summary>
        /// Activates a buff that is not taken from the inventory, so there is no count to decrement
        /// and no use record. An instant action runs only if the definition is usable.
        /// </summary>
        public void ActivateNonInventoryBuff(CrusadersGameController controller, BuffDef def, int duration, int timeRemaining, bool shouldBuffTime = false, bool shouldStack = false)
        {
            EffectActionParser parser = new EffectActionParser(def.CurrentEffectString);

            if (parser.Action != EffectActionParser.ActionType.None)
            {
                if (def.CanUse)
                {
                    GameAction action = parser.GetAction(parentUser.ActiveCampaignData);
                    action.Execute(controller);
                }
            }
            else
            {
                BuffDef activeBuff = GetActiveBuff(def.ID, true);
                bool showBuffPopup = activeBuff.TotalDuration == 0;
                
                // With shouldBuffTime, both the duration and the remaining time are replaced by
                // the effect-scaled duration, and the values passed in are ignored.
                if(shouldBuffTime)
                {
                    duration = GetBuffedDurationTime(def);
                    timeRemaining = duration;
                }

                // Without shouldStack the timers are overwritten: 50 s remaining with
                // timeRemaining 30 becomes 30. With stacking it becomes 80.
                activeBuff.TotalDuration = shouldStack ? activeBuff.TotalDuration + duration : duration;
                activeBuff.RemainingTime = shouldStack ? activeBuff.RemainingTime + timeRemaining : timeRemaining;

                if (showBuffPopup)
                {
                    if (activeBuff.CanUse)
                    {
                        AddBuffEffect(activeBuff);
                    }
                }
                else
                {
                    UserData.Instance.EventDispatcher.FireBuffCooldown();
                    UserData.Instance.EventDispatcher.FireBuffCooldownIncreased(activeBuff);
                }
            }

            parentUser.isDirty = true;
            dataChanged = true;
            parentUser.ActiveCampaignData.EventDispatcher.FireBuffActivated(def);
        }

        /// <summary>
        /// Stores the new effect on the buff so that expiry, ResetActive or ReapplyBuff can later
        /// detach it from the campaign.
        /// </summary>
        private void AddBuffEffect(BuffDef activeBuff, bool fireActivated = true)
        {
            Effect effect = new Effect(activeBuff, activeBuff.CurrentEffectString);
            activeBuff.ActiveEffect = effect;
            parentUser.ActiveCampaignData.AddEffect(effect, parentUser.ActiveCampaignData);

            if (fireActivated)
            {
                UserData.Instance.EventDispatcher.FireBuffActivated(activeBuff);
            }
            parentUser.ActiveCampaignData.DisplayValuesUpdated(true);
        }

        /// <summary>
        /// Replaces an active buff's effect without firing the activation event. The old effect is
        /// removed first, so only the new one stays attached. Unknown IDs are ignored.
        /// </summary>
        public void ReapplyBuff(int buffId)
        {
            BuffDef activeBuff = GetActiveBuff(buffId);
            if (activeBuff != null)
            {
                if (activeBuff.ActiveEffect != null)
                {
                    parentUser.ActiveCampaignData.RemoveEffect(activeBuff.ActiveEffect);
                    activeBuff.ActiveEffect = null;
                }
                AddBuffEffect(activeBuff, false);
            }
        }

        /// <summary>
        /// Creates the inventory entry if it is missing. A negative amount reduces the count but
        /// fires no inventory-changed event.
        /// </summary>
        public void AddBuffInventory(int id, int amount = 1)
        {
            BuffDef buffDef = GetInventoryBuff(id, true);
            buffDef.InventoryAmount += amount;

            if(amount > 0)
            {
                parentUser.ActiveCampaignData.EventDispatcher.FireBuffInventoryChanged(buffDef);
            }
        }

        /// <summary>
        /// Starts or extends an active buff using the dataset definition's buffed duration. Here
        /// the check for "not running" is RemainingTime == 0.
        /// </summary>
        public void AddActiveBuff(int id)
        {
            BuffDef buffDef = CrusadersGameDataSet.Instance.GetBuffDefByID(id);

            BuffDef activeBuff = GetActiveBuff(id, true);
            int duration = GetBuffedDurationTime(buffDef);

            bool showBuffPopup = activeBuff.RemainingTime == 0;
            
            activeBuff.RemainingTime += duration;
            activeBuff.TotalDuration += duration;

            if (showBuffPopup)
            {
                if (activeBuff.CanUse)
                {
                    AddBuffEffect(activeBuff);
                }
            }
            else
            {
                // The buff was already running, so only the cooldown display is refreshed.
                UserData.Instance.EventDispatcher.FireBuffCooldown();
            }

            parentUser.isDirty = true;
            dirtyBuffs.Add(activeBuff.ID);
        }

        // Returns a reference to a def in the activeBuffs list
        public BuffDef GetActiveBuff(int id, bool createIfNotFound = false)
        {
            return GetBuff(activeBuffs, id, createIfNotFound);
        }

        private BuffDef GetInventoryBuff(int id, bool createIfNotFound = false)
        {
            return GetBuff(inventoryBuffs, id, createIfNotFound);
        }

        /// <summary>
        /// Linear search by ID. On a miss with createIfNotFound, a copy of the dataset definition
        /// is made with its timers and count cleared, appended and returned; otherwise the result
        /// is null.
        /// </summary>
        private BuffDef GetBuff(List<BuffDef> list, int id, bool createIfNotFound)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].ID == id)
                {
                    return list[i];
                }
            }

            if (createIfNotFound)
            {
                BuffDef def = CrusadersGameDataSet.Instance.GetBuffDefByID(id).Copy();
                def.RemainingTime = 0;
                def.TotalDuration = 0;
                def.InventoryAmount = 0;

                list.Add(def);
                return def;
            }
            return null;
        }
        #endregion

        #region BuffPoints
        public void SetLastBuffUseId(int buff_id)
        {
            lastBuffUseID = buff_id;
        }

        public void SetLastBuffSaved(int buff_id)
        {
        }

        #endregion

        public void Clear()
        {
        }

        /// <summary>
        /// After a save completes, the dirty set is emptied so the next partial save sends only
        /// buffs changed since then.
        /// </summary>
        public override void SaveFinished(Dictionary<string, object> details)
        {
            dirtyBuffs.Clear();
            if (details != null)
            {
                if (details.ContainsKey("last_buff_saved"))
                {
                    SetLastBuffSaved(SafeRead.Int(details, "last_buff_saved"));
                }
            }
        }

        /// <summary>
        /// Sums counts across all inventory entries, e.g. 2 of one buff and 3 of another gives 5.
        /// </summary>
        public int GetNumInventoryBuffs()
        {
            int totalBuffs = 0;
            for (int i = 0; i < inventoryBuffs.Count; i++)
            {
                totalBuffs += inventoryBuffs[i].InventoryAmount;
            }
            return totalBuffs;
        }

        /// <summary>
        /// True unless the active campaign's current rules list this effect key as disabled.
        /// </summary>
        public bool CanUseBuffType(string effectKey)
        {
            return !parentUser.ActiveCampaignData.CurrentRules.DisabledBuffEffects.Contains(effectKey);
        }

        /// <summary>
        /// Returns inventory buffs whose effect key matches and whose count is positive.
        /// </summary>
        public List<BuffDef> GetBuffsByType(string effectKey)
        {
            int numInventoryBuffs = GetNumInventoryBuffs();
            List<BuffDef> allBuffs = CrusadersGameDataSet.Instance.BuffDefines;
            return inventoryBuffs.Where(buff => CrusadersUtils.EffectKey(buff.CurrentEffectString).Equals(effectKey) && buff.InventoryAmount > 0).ToList();
        }

        /// <summary>
        /// While paused, timers do not run. Each running buff loses the elapsed time, and the user
        /// is marked dirty.
        /// </summary>
        public override void Update(float timeElapsed, bool isPaused)
        {
            if(isPaused)
            {
                return;
            }

            foreach (BuffDef buff in activeBuffs)
            {
                if (buff.RemainingTime > 0)
                {
                    parentUser.isDirty = true;
                    buff.RemainingTime -= timeElapsed;
                    if (buff.RemainingTime <= 0)
                    {
                        BuffExpired(buff);
                        // Stops after the first expiry because BuffExpired can remove the buff
                        // from activeBuffs, and continuing the foreach over the changed list would
                        // throw. The rest of this frame's ticking, including the cooldown timer,
                        // is skipped.
                        return;
                    }
                }
            }
            time += timeElapsed;
            // Keeps the remainder: 0.6 + 0.6 = 1.2 fires one event and leaves 0.2.
            if (time > 1f)
            {
                UserData.Instance.EventDispatcher.FireBuffCooldown();
                time -= 1;
            }
        }

        /// <summary>
        /// Expires an active buff early; unknown IDs are ignored.
        /// </summary>
        public void ExpireBuff(int buffId)
        {
            BuffDef activeBuff = GetActiveBuff(buffId);

            if (activeBuff != null)
            {
                BuffExpired(activeBuff);
            }        
        }

        /// <summary>
        /// Clears the timers and detaches the effect. The entry stays in activeBuffs while it still
        /// has banked pickup time, so BuffPickedUp can find it later.
        /// </summary>
        private void BuffExpired(BuffDef activeBuff)
        {
            parentUser.isDirty = true;
            activeBuff.RemainingTime = 0;
            activeBuff.TotalDuration = 0;

            if (activeBuff.ActiveEffect != null)
            {
                parentUser.ActiveCampaignData.RemoveEffect(activeBuff.ActiveEffect);
                activeBuff.ActiveEffect = null;
            }

            dirtyBuffs.Add(activeBuff.ID);
            if (activeBuff.ActiveBuffSavedTime == 0)
            {
                activeBuffs.Remove(activeBuff);
            }

            UserData.Instance.EventDispatcher.FireBuffExpired();
            parentUser.ActiveCampaignData.DisplayValuesUpdated(true);
        }

        /// <summary>
        /// With ShouldBuffDuration, the base Duration is multiplied by the campaign's
        /// buff_duration_mult effects. Spawn-speed user buffs that come from neither an event nor a
        /// mission are then multiplied again by spawn_speed_duration_mult. The result is floored:
        /// 300 × 1.25 × 1.1 = 412.5 gives 412.
        /// </summary>
        public int GetBuffedDurationTime(BuffDef def)
        {
            if (def.ShouldBuffDuration)
            {
                double duration = parentUser.ActiveCampaignData.Effects.GetSingleEffectValue("buff_duration_mult", null, def.Duration, EffectCombineMode.Multiplicative, new EffectQueryParams(null, false, true, true, false, true, null));
                if (EffectCollection.EffectInChain(CrusadersUtils.EffectKey(def.CurrentEffectString), "spawn_speed_mod") && def.IsUserBuff && !def.IsFromEvent && !def.IsFromMission)
                {
                    duration = parentUser.ActiveCampaignData.Effects.GetSingleEffectValue("spawn_speed_duration_mult", null, duration, EffectCombineMode.Multiplicative, new EffectQueryParams(null, false, true, true, false, true, null));
                }
                return (int)Math.Floor(duration);
            }
            else
            {
                return def.Duration;
            }
        }

        /// <summary>
        /// Banks one buffed duration as saved time instead of running time. If the buff is not
        /// currently running it is marked as not a user buff, which excludes it from the
        /// spawn-speed multiplier.
        /// </summary>
        public BuffDef AddBuffForPickup(BuffDef def)
        {
            BuffDef activeBuff = GetActiveBuff(def.ID, true);
            activeBuff.ActiveBuffSavedTime += GetBuffedDurationTime(def);
            if (activeBuff.RemainingTime == 0)
            {
                activeBuff.IsUserBuff = false;
            }

            parentUser.isDirty = true;
            dirtyBuffs.Add(activeBuff.ID);
            return activeBuff;
        }

        /// <summary>
        /// Moves up to one buffed duration from banked time into running time. With 120 s banked
        /// and a 60 s duration, 60 s moves and 60 s stays banked; with 30 s banked, only 30 s
        /// moves.
        /// </summary>
        public void BuffPickedUp(BuffDef def)
        {
            BuffDef activeBuff = GetActiveBuff(def.ID);

            if (activeBuff != null)
            {
                bool showBuffPopup = activeBuff.RemainingTime == 0;
                int durationUsed = Math.Min(GetBuffedDurationTime(def), activeBuff.ActiveBuffSavedTime);
                activeBuff.ActiveBuffSavedTime -= durationUsed;
                activeBuff.RemainingTime += durationUsed;
                activeBuff.TotalDuration += durationUsed;

                // The effect is attached only if the buff was not already running; otherwise just
                // the cooldown display is updated.
                if (showBuffPopup)
                {
                    AddBuffEffect(activeBuff);
                }
                else
                {
                    UserData.Instance.EventDispatcher.FireBuffCooldown();
                }

                parentUser.isDirty = true;
                dirtyBuffs.Add(activeBuff.ID);
            }
        }

        /// <summary>
        /// Null when the buff is not active.
        /// </summary>
        public BuffDef GetDPSAdBuff()
        {
            return GetActiveBuff(OPTINADBUFFID);
        }

        public BuffDef GetGoldAdBuff()
        {
            return GetActiveBuff(GOLDADBUFFID);
        }

        /// <summary>
        /// Returns the dataset definitions of both ad buffs, not the user's active copies.
        /// </summary>
        public List<BuffDef> GetAdvertismentBuffDefs()
        {
            List<BuffDef> defs = new List<BuffDef>();
            defs.Add(CrusadersGameDataSet.Instance.GetBuffDefByID(OPTINADBUFFID));
            defs.Add(CrusadersGameDataSet.Instance.GetBuffDefByID(GOLDADBUFFID));
            return defs;
        }

        public void CreateDPSAdBuff()
        {
            CreateAdvertisementBuff(CrusadersGameDataSet.Instance.GetBuffDefByID(OPTINADBUFFID));
        }

        /// <summary>
        /// Other IDs are ignored. An already active ad buff gains one duration, capped at
        /// MAX_AD_BUFFS durations: with a 600 s duration the cap is 3000, so 2800 s remaining
        /// becomes 3000, not 3400.
        /// </summary>
        public void CreateAdvertisementBuff(BuffDef def)
        { 
            if (def.ID == OPTINADBUFFID || def.ID == GOLDADBUFFID)
            {
                BuffDef activeBuff = GetActiveBuff(def.ID);
                if (activeBuff != null)
                {
                    int duration = GetBuffedDurationTime(activeBuff);
                    int maxDuration = duration * MAX_AD_BUFFS;
                    activeBuff.RemainingTime = Math.Min(maxDuration, activeBuff.RemainingTime + duration);
                    activeBuff.TotalDuration = Math.Min(maxDuration, activeBuff.TotalDuration + duration);

                    UserData.Instance.EventDispatcher.FireBuffCooldown();
                    UserData.Instance.EventDispatcher.FireBuffCooldownIncreased(activeBuff);
                }
                else
                {
                    // When the buff is not active, the time is banked and then immediately
                    // transferred, which starts the buff and attaches its effect.
                    BuffDef buffDef = CrusadersGameDataSet.Instance.GetBuffDefByID(def.ID);
                    AddBuffForPickup(buffDef);
                    BuffPickedUp(buffDef);
                }
            }

        }

    }
}
