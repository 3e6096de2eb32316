/*
 * Tracks how many chests of each type the user holds and applies server responses that change
 * those counts. SetChestCount is the single point where counts change: it updates the normal and
 * rare fields and the dictionary of positive counts, and fires dispatcher events. Saved data,
 * redeemed codes, jeweled chest purchases, premium claims and boss completion all pass their
 * results through it, or through parentUser.ReadActions. Afterwards they hand a result to the
 * caller's callback, sometimes along with analytics. The stats properties combine these counts, or
 * the StatHandler's opened counts, with the chest type definitions to total premium and
 * non-premium types.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;

using CrusadersGame.Defs;

namespace CrusadersGame.User
{
    /// <summary>
    /// Chest related user handling
    /// </summary>
    public class UserChestHandler : UserDataHandler
    {
        /// <summary>
        /// Receives the per-type chests gained at a boss keyed by chest type ID, the bonus idols
        /// reported, and a flag that AddChestReturned sets to true only when chest details were
        /// present.
        /// </summary>
        public delegate void BossResultsCallback(Dictionary<int,int> chestCounts, double bonusBossIdols, bool waitingForBossChest);

        /// <summary>
        /// Types 1 and 2 are mirrored in NormalLootChests and RareLootChests; every other type
        /// lives only in genericChestCounts.
        /// </summary>
        public const int NORMAL_LOOT_CHESTTYPE_ID = 1;
        public const int RARE_LOOT_CHESTTYPE_ID = 2;

        /// <summary>
        /// Holds the level from the last CheckBossCompleteChest call; it stays -1 until the first
        /// call.
        /// </summary>
        private int addChestAreaID = -1;

        /// <summary>
        /// Only types with a positive count are kept here, so a missing key means zero; the UI can
        /// use the presence of a key to decide what to show.
        /// </summary>
        private Dictionary<int, int> genericChestCounts = new Dictionary<int, int>();
        public int NormalLootChests;
        public int RareLootChests;

        /// <summary>
        /// Set by CheckBossCompleteChest and cleared as the first step of AddChestReturned.
        /// </summary>
        private bool waitingForAddChestCall;
        /// <summary>
        /// Only one callback is stored, so a second boss check made before the first response
        /// arrives replaces the earlier callback.
        /// </summary>
        protected BossResultsCallback addChestCallback;

        public UserChestHandler(UserData parentUser) : base(parentUser)
        {
        }

        public bool WaitingForAddChestCall { get { return waitingForAddChestCall; } }
        public Dictionary<int, int> ChestCounts { get { return genericChestCounts; } }

        #region File IO

        /// <summary>
        /// Applies the "chests" map first and then the explicit normal and rare keys, so those keys
        /// override type 1 and 2 entries from the map. Each value goes through SetChestCount, which
        /// means loading a lower count than the current one fires an opened event. Map keys pass
        /// through Convert.ToInt32, so a non-numeric key throws FormatException.
        /// </summary>
        public override void ReadData(Dictionary<string, object> data)
        {
            Dictionary<string, object> chestCounts = Engine.Utilities.SafeRead.DictStrObj(data, "chests");
            foreach (KeyValuePair<string, object> kvp in chestCounts)
            {
                int chestType = Convert.ToInt32(kvp.Key);
                int count = Convert.ToInt32(kvp.Value);
                SetChestCount(chestType, count);
            }

            if (data.ContainsKey("normal_loot_chests"))
            {
                SetChestCount(NORMAL_LOOT_CHESTTYPE_ID, Engine.Utilities.SafeRead.Int(data, "normal_loot_chests"));
            }

            if (data.ContainsKey("rare_loot_chests"))
            {
                SetChestCount(RARE_LOOT_CHESTTYPE_ID, Engine.Utilities.SafeRead.Int(data, "rare_loot_chests"));
            }
        }
        #endregion

        /// <summary>
        /// The normal and rare fields take the raw count, even if it is zero or negative, while the
        /// dictionary removes the type for any count of zero or below. When the stored value drops,
        /// an opened event fires with the difference. For example, going from 5 to 3 rare chests
        /// fires FireRareChestOpened(2), and going from 5 to -1 fires it with 5 because the
        /// dictionary then reads 0. FireChestsUpdated fires on every call, even when nothing
        /// changed.
        /// </summary>
        public void SetChestCount(int type, int count)
        {
            if (type == NORMAL_LOOT_CHESTTYPE_ID)
            {
                NormalLootChests = count;
            }

            if (type == RARE_LOOT_CHESTTYPE_ID)
            {
                RareLootChests = count;
            }

            // Read before the update so the drop, if any, can be measured against the new
            // dictionary value.
            int oldValue = !genericChestCounts.ContainsKey(type) ? 0 : genericChestCounts[type];

            //used for hiding and showing buttons ect
            if (count > 0)
            {
                if (!genericChestCounts.ContainsKey(type))
                {
                    genericChestCounts.Add(type, count);
                }
                genericChestCounts[type] = count;
            }
            else
            {
                if (genericChestCounts.ContainsKey(type))
                {
                    genericChestCounts.Remove(type);
                }
            }

            // Read back from the dictionary instead of using count, so a non-positive count is
            // compared as 0.
            int newValue = !genericChestCounts.ContainsKey(type) ? 0 : genericChestCounts[type];

            if (oldValue > newValue)
            {
                //send event
                switch(type)
                {
                    case NORMAL_LOOT_CHESTTYPE_ID:
                        parentUser.EventDispatcher.FireNormalChestOpened(oldValue - newValue);
                        break;

                    case RARE_LOOT_CHESTTYPE_ID:
                        parentUser.EventDispatcher.FireRareChestOpened(oldValue - newValue);
                        break;

                    default:
                        // Types other than 1 and 2 send the amount in a dictionary under "amount"
                        // instead of as a typed argument.
                        parentUser.EventDispatcher.FireGenericChestOpened(new Dictionary<string, object> { { "amount", oldValue - newValue } });
                        break;
                }
            }

            parentUser.EventDispatcher.FireChestsUpdated();
        }

        public void ShowChestCompensationDialog(Dictionary<string, object> chestData)
        {
        }

        /// <summary>
        /// Types 1 and 2 return the mirrored fields, which can be negative if SetChestCount was
        /// given a negative count. Other types return 0 when absent from the dictionary.
        /// </summary>
        public int GetChestCount(int type)
        {
            if (type == NORMAL_LOOT_CHESTTYPE_ID)
            {
                return NormalLootChests;
            }

            if (type == RARE_LOOT_CHESTTYPE_ID)
            {
                return RareLootChests;
            }

            return !genericChestCounts.ContainsKey(type) ? 0 : genericChestCounts[type];
        }

        /// <summary>
        /// Orders the dictionary entries by ascending type ID and returns the entry at index, with
        /// any index past the end clamped to the last one. For example, with {5:2, 1:3, 9:1}, index
        /// 1 gives type 5 with count 2, and index 7 gives type 9. With an empty dictionary the
        /// index becomes -1, and the lookup throws ArgumentOutOfRangeException, as it does for any
        /// negative index.
        /// </summary>
        public ChestCount GetChestCountByIndex(int index)
        {
            if (index >= genericChestCounts.Count)
            {
                index = genericChestCounts.Count - 1;
            }
            List<KeyValuePair<int, int>> list = genericChestCounts.ToList();

            list.Sort((p1, p2) => p1.Key - p2.Key);

            KeyValuePair<int, int> kvp = list[index];

            return new ChestCount(kvp.Key, list[index].Value);
        }

        public struct ChestShopData
        {
            public readonly List<ChestData> Items;

            /// <summary>
            /// Localization of "name" and "description" is requested on the data before any items
            /// are read. A null data leaves Items as an empty list instead of null, and each entry
            /// under "items" becomes one ChestData in the same order.
            /// </summary>
            public ChestShopData(Dictionary<string, object> data)
            {
                List<string> keysToLocalize = new List<string>();
                keysToLocalize.Add("name");
                keysToLocalize.Add("description");
                CrusadersGameDataSet.LocalizeKeys(keysToLocalize, data, null);

                Items = new List<ChestData>();

                if (data == null)
                {
                    return;
                }

                var itemList = Engine.Utilities.SafeRead.ListDictStrObj(data, "items");
                for (int i = 0; i < itemList.Count; i++)
                {
                    Items.Add(new ChestData(itemList[i]));
                }
            }
        }

        public struct ChestData
        {
            public readonly int ItemID;
            public readonly int ChestTypeID;
            public readonly int EventID;
            public readonly int Cost;
            public readonly string Name; // localized
            public readonly string Description;
            public readonly bool Rubies;
            public readonly bool Tokens;
            public readonly int RareChestCount;
            public readonly int AddActiveBuffID;

            /// <summary>
            /// item_id, event_id and add_buff_id default to -1 when absent, chest_type_id defaults
            /// to the rare type 2, and rubies and tokens default to false. Cost, name, description
            /// and rare_chest_count are read through SafeRead without a presence check.
            /// </summary>
            public ChestData(Dictionary<string, object> data)
            {
                ItemID = !data.ContainsKey("item_id") ? -1 : Engine.Utilities.SafeRead.Int(data, "item_id");
                EventID = !data.ContainsKey("event_id") ? -1 : Engine.Utilities.SafeRead.Int(data, "event_id");
                ChestTypeID = !data.ContainsKey("chest_type_id") ? RARE_LOOT_CHESTTYPE_ID : Engine.Utilities.SafeRead.Int(data, "chest_type_id");
                Cost = Engine.Utilities.SafeRead.Int(data, "cost");
                Name = Engine.Utilities.SafeRead.GetString(data, "name");
                Description = Engine.Utilities.SafeRead.GetString(data, "description");
                Rubies = data.ContainsKey("rubies") && Engine.Utilities.SafeRead.Bool(data, "rubies");
                Tokens = data.ContainsKey("tokens") && Engine.Utilities.SafeRead.Bool(data, "tokens");
                RareChestCount = Engine.Utilities.SafeRead.Int(data, "rare_chest_count");
                AddActiveBuffID = !data.ContainsKey("add_buff_id") ? -1 : Engine.Utilities.SafeRead.Int(data, "add_buff_id");
            }
        }

        /// <summary>
        /// An immutable pair of a chest type and its count, as returned by GetChestCountByIndex.
        /// </summary>
        public struct ChestCount
        {
            public readonly int ChestTypeID;

            public ChestCount(int type, int count)
            {
                ChestTypeID = type;
                Count = count;
            }
            public int Count { get; private set; }
        }

        public delegate void ShopDataHandler(ChestShopData e, bool show);

        /// <summary>
        /// A null response or an empty loot_details list only logs and returns. In that case
        /// neither the callback nor any remaining-count update runs.
        /// </summary>
        protected void ChestLootReturned(Dictionary<string, object> details, Action<List<UserLootHandler.ChestLootDetails>> callback = null, int chestTypeId = -1)
        {
            if (details == null)
            {
                Debug.Log("ERROR: No chests to open?");
                return;
            }

            List<Dictionary<string, object>> reward_details = Engine.Utilities.SafeRead.ListDictStrObj(details, "loot_details");
            if (reward_details == null || reward_details.Count <= 0)
            {
                Debug.Log("ERROR: NO LOOT!!!");
                return;
            }

            List<UserLootHandler.ChestLootDetails> lootDetails = parentUser.LootHandler.ProcessChestLoot(reward_details);

            // The callback receives the processed loot before the remaining counts below are
            // applied, so counts read inside it are still the old ones.
            if (callback != null)
            {
                callback(lootDetails);
            }

            // The remaining normal and rare values go through SetChestCount, so the dictionary
            // and events are updated for types 1 and 2 on this path.
            if (details.ContainsKey("normal_chests_remaining"))
            {
                int normal_chests = Engine.Utilities.SafeRead.Int(details, "normal_chests_remaining");
                SetChestCount(NORMAL_LOOT_CHESTTYPE_ID, normal_chests);
            }

            if (details.ContainsKey("rare_chests_remaining"))
            {
                int rare_chests = Engine.Utilities.SafeRead.Int(details, "rare_chests_remaining");
                SetChestCount(RARE_LOOT_CHESTTYPE_ID, rare_chests);
            }

            // Generic remaining counts apply only when the caller names a chest type; RedeemCode
            // passes -1, so on that path only the normal and rare remaining values are used.
            if (details.ContainsKey("chests_remaining") && chestTypeId != -1)
            {
                int remainingChests = Engine.Utilities.SafeRead.Int(details, "chests_remaining");
                ChestTypeDef chestDef = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chestTypeId);
                SetChestCount(chestTypeId, Engine.Utilities.SafeRead.Int(details, "chests_remaining"));
                // Fired after SetChestCount, so listeners see the new count for chestTypeId.
                parentUser.EventDispatcher.FireGenericChestUpdated(chestTypeId);
            }
        }

        /// <summary>
        /// showDialog is not used here and is handed back unchanged with the parsed shop, so the
        /// caller decides whether to display it.
        /// </summary>
        public void GetShop(ShopDataHandler callback, bool showDialog)
        {
            ServerRequests.Instance.GetShop(delegate (Dictionary<string, object> details)
            {
                callback(new ChestShopData(details), showDialog);
            });
        }

        /// <summary>
        /// The redeem response is treated like opened chest loot, and the callback gets the
        /// processed loot list.
        /// </summary>
        public void RedeemCode(string code, Action<List<UserLootHandler.ChestLootDetails>> callback)
        {
            ServerRequests.Instance.RedeemCode(code, delegate (Dictionary<string, object> details)
            {
                ChestLootReturned(details, callback, -1);
            });
        }

        #region ShopRequests

        /// <summary>
        /// Sends a purchase chest call
        /// </summary>
        /// <param name="buyCallback">Buy callback.</param>
        public void BuyJeweledChest(Action<bool, List<UserLootHandler.ChestLootDetails>> buyCallback)
        {
            ServerRequests.Instance.BuyJeweledChest(delegate (Dictionary<string, object> details)
            {
                BuyChestsCallback(details, buyCallback);
            });
        }

        /// <summary>
        /// Manages the response to purchasing a chest
        /// </summary>
        /// <param name="details">Details.</param>
        /// <param name="shopcallback">Shop callback.</param>
        protected void BuyChestsCallback(Dictionary<string, object> details, Action<bool, List<UserLootHandler.ChestLootDetails>> shopcallback)
        {
            // Stays false when the response is null, so the callback reports failure without
            // touching any counts.
            bool completed = false;

            if (details != null)
            {
                completed = Engine.Utilities.SafeRead.Bool(details, "okay");
                // The ruby and rare counts are captured before the response overwrites them, so
                // the analytics deltas below can be computed.
                int oldRubyValue = parentUser.RedRubies;
                int oldRareChestCount = RareLootChests;

                // Counts and rubies are applied whenever a response exists, even if "okay" is
                // false; only the analytics depend on completed.
                SetChestCount(RARE_LOOT_CHESTTYPE_ID, Engine.Utilities.SafeRead.Int(details, "rare_chests_remaining"));
                parentUser.RedRubies = Engine.Utilities.SafeRead.Int(details, "rubies_remaining");
                parentUser.RedRubiesSpent = Engine.Utilities.SafeRead.Int(details, "rubies_spent");
                RareLootChests = Engine.Utilities.SafeRead.Int(details, "rare_chests_remaining");

                parentUser.EventDispatcher.FireRareChestsUpdated();

                parentUser.EventDispatcher.FireBoughtNewChest();

                if (completed)
                {
                    // The first argument is new minus old rubies, which is negative after
                    // spending: going from 500 to 450 rubies and from 3 to 4 rare chests sends -50
                    // and 1.
                    parentUser.AnalyticsHandler.SendNormalJeweledChestBought(parentUser.RedRubies - oldRubyValue, RareLootChests - oldRareChestCount, "Ruby purchase on shop screen main tab", false);
                }
            }

            if (shopcallback != null)
            {
                // The loot list is always null here because a purchase does not open the chest.
                shopcallback(completed, null);
            }
        }

        public void BuyEventJeweledChest(int eventID, int tier, Action<bool, List<UserLootHandler.ChestLootDetails>> buyCallback)
        {
            ServerRequests.Instance.BuyEventJeweledChest(eventID, tier, delegate (Dictionary<string, object> details)
            {
                BuyEventChestsCallback(details, buyCallback);
            });
        }

        /// <summary>
        /// Manages the response to purchasing a chest
        /// </summary>
        /// <param name="details">Details.</param>
        /// <param name="shopcallback">Shop callback.</param>
        protected void BuyEventChestsCallback(Dictionary<string, object> details, Action<bool, List<UserLootHandler.ChestLootDetails>> shopcallback)
        {
            bool completed = false;

            if (details != null)
            {
                completed = Engine.Utilities.SafeRead.Bool(details, "okay");

                // Snapshot of the premium generic total taken before ReadActions applies the
                // response, so any change it makes to generic counts shows up in the difference
                // below.
                int oldGenericRareChestCount = GenericRareChestsCount;

                parentUser.ReadActions(details);

                parentUser.EventDispatcher.FireBoughtNewChest();

                if (completed)
                {
                    parentUser.AnalyticsHandler.SendEventJeweledChestBought(GenericRareChestsCount - oldGenericRareChestCount, "Event token purchase on shop screen event tab", false);
                }
            }

            if (shopcallback != null)
            {
                shopcallback(completed, null);
            }
        }

        public void ClaimPremium(Action<bool, List<UserLootHandler.ChestLootDetails>> buyCallback)
        {
            ServerRequests.Instance.ClaimPremium(delegate (Dictionary<string, object> details)
            {
                PremiumItemsClaimed(details, buyCallback);
            });
        }

        protected void PremiumItemsClaimed(Dictionary<string, object> details, Action<bool, List<UserLootHandler.ChestLootDetails>> callback)
        {
            List<UserLootHandler.ChestLootDetails> lootDetails = null;

            bool completed = false;

            if (details != null)
            {
                // Both rare totals are captured before the response is applied, so the analytics
                // checks below can detect which kind of chest arrived.
                int oldRareChestCount = RareLootChests;
                int oldGenericRareChestCount = GenericRareChestsCount;

                parentUser.ReadActions(details);

                completed = Engine.Utilities.SafeRead.Bool(details, "okay");

                if (completed)
                {
                    List<int> ids = Engine.Utilities.SafeRead.ListInt(details, "chest_type_ids", null, true);
                    int chestType = ids.Count > 0 ? ids[0] : RARE_LOOT_CHESTTYPE_ID;

                    parentUser.RedRubies = Engine.Utilities.SafeRead.Int(details, "rubies_remaining");
                    SetChestCount(RARE_LOOT_CHESTTYPE_ID, Engine.Utilities.SafeRead.Int(details, "rare_chests_remaining"));
                    // The rare count is set from rare_chests_remaining after ReadActions, so this
                    // value wins over anything ReadActions wrote for type 2.
                    RareLootChests = Engine.Utilities.SafeRead.Int(details, "rare_chests_remaining");

                    parentUser.EventDispatcher.FireRareChestsUpdated();

                    parentUser.EventDispatcher.FireBoughtNewChest();

                    //Get the loot for the chest!
                    List<Dictionary<string, object>> reward_details = Engine.Utilities.SafeRead.ListDictStrObj(details, "loot_details");
                    if (reward_details != null && reward_details.Count > 0)
                    {
                        lootDetails = parentUser.LootHandler.ProcessChestLoot(reward_details);
                    }

                    //New promotions present
                    if (details.ContainsKey("promotions"))
                    {
                        // Reset comes before reading, so the promotion list is replaced instead of
                        // merged with the old one.
                        parentUser.PromotionHandler.ResetData();
                        parentUser.PromotionHandler.ReadData(details);
                    }

                    if (details.ContainsKey("package_deals"))
                    {
                        parentUser.PackageDealsHandler.ReadData(details);
                        parentUser.PackageDealsHandler.UpdateNotifications();
                    }

                    // Send Analytics values.
                    bool pendingAnalytics = false;
                    
                    // Only the first claimed item ID is looked up, and a pack there takes
                    // precedence over the other analytics.
                    if (details.ContainsKey("claimed_premium_item_ids"))
                    {
                        List<int> itemIDs = Engine.Utilities.SafeRead.ListInt(details, "claimed_premium_item_ids", null, true);

                        int itemID = itemIDs[0];

                        PremiumItemDef pid = CrusadersGameDataSet.Instance.GetPremiumItemDefByID(itemID);

                        if (pid.IsPack)
                        {
                            //we purchased a pack
                            pendingAnalytics = true;

                            parentUser.AnalyticsHandler.SendPackageDealBought(pid.Name, RareLootChests - oldRareChestCount, "IAP on shop screen main tab");
                        }
                    }

                    // pendingAnalytics allows at most one analytics event per claim, in order of
                    // priority: pack, then change in rare count, then change in premium generic
                    // count. The premium chest stat is raised only on the rare-count branch, not
                    // for packs.
                    if (!pendingAnalytics && RareLootChests != oldRareChestCount)
                    {
                        parentUser.StatHandler.RareChestsBoughtPremium += RareLootChests - oldRareChestCount;

                        parentUser.AnalyticsHandler.SendNormalJeweledChestBought(0, RareLootChests - oldRareChestCount, "IAP on shop screen main tab", true);
                        pendingAnalytics = true;
                    }

                    if (!pendingAnalytics && GenericRareChestsCount != oldGenericRareChestCount)
                    {
                        parentUser.AnalyticsHandler.SendEventJeweledChestBought(GenericRareChestsCount - oldGenericRareChestCount, "IAP on shop screen main tab", true);
                        pendingAnalytics = true;
                    }

                }
            }

            if (callback != null)
            {
                // lootDetails stays null unless the claim completed and the response carried a
                // non-empty loot_details list.
                callback(completed, lootDetails);
            }
        }
        #endregion

        #region AddChest
        /// <summary>
        /// Stores the callback and level and raises the waiting flag before the request goes out,
        /// so AddChestReturned finds them when the response arrives.
        /// </summary>
        public void CheckBossCompleteChest(int level, BossResultsCallback callback = null)
        {
            addChestCallback = callback;
            waitingForAddChestCall = true;
            addChestAreaID = level;
            ServerRequests.Instance.CheckBossCompleteChest(addChestAreaID, AddChestReturned);
        }

        private void AddChestReturned(Dictionary<string, object> details)
        {
            // The flag is cleared before anything else, including on the early return below.
            waitingForAddChestCall = false;
            Dictionary<string, object> chestDetails = Engine.Utilities.SafeRead.DictStrObj(details, "chest_details");
            Dictionary<int, int> counts = new Dictionary<int, int>();
            double bonusIdolsGained = 0;
            
            // Bonus idols are read before the gained-chests check, so even the failure path
            // reports them.
            if(chestDetails  != null && chestDetails.ContainsKey("bonus_boss_idols_gained"))
            {
                bonusIdolsGained = Engine.Utilities.SafeRead.Double(chestDetails, "bonus_boss_idols_gained");
            }

            // With no chest details, or neither gained key, the callback gets empty counts and
            // false, and ReadActions is not run.
            if (chestDetails == null ||
                (!chestDetails.ContainsKey("normal_chests_gained") && !chestDetails.ContainsKey("rare_chests_gained")))
            {
                if (addChestCallback != null)
                {
                    addChestCallback(counts, bonusIdolsGained, false);
                }
                Debug.LogWarning("Error: chest_details returned false when trying to add a chest. Check error log!");

                return;
            }

            bool showNewChestDialog = true;

            if (chestDetails.ContainsKey("normal_chests_gained"))
            {
                // A normal count is recorded whenever the key exists, even when it is 0.
                counts[NORMAL_LOOT_CHESTTYPE_ID] = Engine.Utilities.SafeRead.Int(chestDetails, "normal_chests_gained");
            }

            // A rare entry is added only for a positive value, so a zero leaves the rare type out
            // of counts and sends no analytics.
            if (chestDetails.ContainsKey("rare_chests_gained") && Engine.Utilities.SafeRead.Int(chestDetails, "rare_chests_gained") > 0)
            {
                counts[RARE_LOOT_CHESTTYPE_ID] = Engine.Utilities.SafeRead.Int(chestDetails, "rare_chests_gained");
                parentUser.AnalyticsHandler.SendJeweledChestFound(counts[RARE_LOOT_CHESTTYPE_ID], "Beat boss area");
            }

            if (addChestCallback != null)
            {
                addChestCallback(counts, bonusIdolsGained, showNewChestDialog);
            }

            // ReadActions runs after the callback, so the callback sees the counts from before
            // this response's actions are applied.
            parentUser.ReadActions(details);
        }
        #endregion

        #region Stats
        /// <summary>
        /// Adds NormalLootChests to the counts of every defined non-rare, non-normal type whose
        /// "premium" detail is missing or false. For example, normal 4, non-premium type 7 with 2,
        /// and premium type 8 with 3 gives 6. Types held in the dictionary but absent from the
        /// definitions are not counted.
        /// </summary>
        public int TotalNormalChestCount
        {
            get
            {
                int result = NormalLootChests;

                foreach (ChestTypeDef type in CrusadersGameDataSet.Instance.GetAllChestTypeDefines())
                {
                    if (type.ID == RARE_LOOT_CHESTTYPE_ID || type.ID == NORMAL_LOOT_CHESTTYPE_ID)
                        continue; //handled above

                    if (ChestCounts.ContainsKey(type.ID))
                    {
                        if (!type.Details.ContainsKey("premium") || !Engine.Utilities.SafeRead.Bool(type.Details, "premium"))
                        {
                            result += ChestCounts[type.ID];
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// The premium counterpart of TotalNormalChestCount: it sums held counts only for defined
        /// types whose "premium" detail is true, and types 1 and 2 are excluded.
        /// </summary>
        public int GenericRareChestsCount
        {
            get
            {
                int total = 0;

                foreach (ChestTypeDef type in CrusadersGameDataSet.Instance.GetAllChestTypeDefines())
                {
                    if (type.ID == RARE_LOOT_CHESTTYPE_ID || type.ID == NORMAL_LOOT_CHESTTYPE_ID)
                        continue;

                    if (ChestCounts.ContainsKey(type.ID) && type.Details.ContainsKey("premium") && Engine.Utilities.SafeRead.Bool(type.Details, "premium"))
                    {
                        total += ChestCounts[type.ID];
                    }
                }

                return total;
            }
        }

        /// <summary>
        /// Sums the StatHandler's opened counts for defined premium types other than 1 and 2,
        /// whether or not any are currently held.
        /// </summary>
        public int GenericRareChestsOpenedCount
        {
            get
            {
                int total = 0;

                foreach (ChestTypeDef type in CrusadersGameDataSet.Instance.GetAllChestTypeDefines())
                {
                    if (type.ID == RARE_LOOT_CHESTTYPE_ID || type.ID == NORMAL_LOOT_CHESTTYPE_ID)
                        continue;

                    if (type.Details.ContainsKey("premium") && Engine.Utilities.SafeRead.Bool(type.Details, "premium"))
                    {
                        total += parentUser.StatHandler.GetChestsOpenedByType(type.ID);
                    }
                }

                return total;
            }
        }


        /// <summary>
        /// Starts from the StatHandler's normal opened total and adds opened counts for defined
        /// non-premium generic types. It uses long because the base value is a long.
        /// </summary>
        public long TotalNormalChestsOpenedCount
        {
            get
            {
                long result = parentUser.StatHandler.NormalChestsOpened;

                foreach (ChestTypeDef type in CrusadersGameDataSet.Instance.GetAllChestTypeDefines())
                {
                    if (type.ID == RARE_LOOT_CHESTTYPE_ID || type.ID == NORMAL_LOOT_CHESTTYPE_ID)
                        continue; //handled above

                    if (!type.Details.ContainsKey("premium") || !Engine.Utilities.SafeRead.Bool(type.Details, "premium"))
                    {
                        result += parentUser.StatHandler.GetChestsOpenedByType(type.ID);
                    }
                }

                return result;
            }
        }
        #endregion
    }
}
