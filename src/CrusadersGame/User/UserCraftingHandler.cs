/*
 * Tracks the player's crafting state: a count for each material, whether crafting and legendary
 * disenchanting are enabled, the next legendary catalyst cost, and the base cost of each material
 * for legendary upgrades. ReadData fills this state from a server data dictionary. CraftLoot,
 * UpgradeLegendaryLoot and DisenchantLegendary send asynchronous requests through ServerRequests.
 * Each of their callbacks passes the response through ProcessCraftDetails, which replays actions,
 * refreshes material counts and catalyst cost and reports the "okay" flag; the callback then
 * updates the loot handler and calls the caller's callback. Legendary upgrade costs double with
 * each level, and a disenchant refunds the summed common-material costs of the levels already
 * gained. The static catalyst defs and names are only set once Setup has run.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Engine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using Engine;
using Engine.Network;

namespace CrusadersGame.User
{
    public class UserCraftingHandler : UserDataHandler
    {
        /// <summary>
        /// Material IDs looked up in the data set. CommonMaterialID is the key summed for
        /// disenchant refunds, and the other two are resolved to defs in Setup.
        /// </summary>
        public static readonly int CommonMaterialID = 1;
        public static readonly int LegendaryCatalystID = 5;
        public static readonly int FreeLegendaryCraftID = 6;

        /// <summary>
        /// Count held for each material def; a def with no entry counts as zero.
        /// ReadCraftingMaterials replaces the whole dictionary whenever server data lists crafting
        /// materials.
        /// </summary>
        private Dictionary<CraftingMaterialDef, int> materialCount = new Dictionary<CraftingMaterialDef, int>();
        private bool craftingEnabled;
        private bool legendaryDisenchantingEnabled;

        /// <summary>
        /// Static, so every handler instance shares these defs; they stay null until Setup assigns
        /// them.
        /// </summary>
        public static CraftingMaterialDef LegendaryCatalystDef;
        public static CraftingMaterialDef FreeLegendaryCraftDef;

        public static string LegendaryCatalystName { get; internal set; }
        public static string LegendaryCatalystsName { get; internal set; }
        public static string LegendaryCatalystsDesc { get; internal set; }

        /// <summary>
        /// Starts at 1 and is overwritten by "legendary_cost", either from ReadData or from any
        /// craft response handled by ProcessCraftDetails.
        /// </summary>
        private int nextLegendaryCatalystCost = 1;
        public int NextLegendaryCatalystCost
        {
            get { return nextLegendaryCatalystCost; }
        }

        /// <summary>
        /// Base upgrade cost keyed by material ID, read from "legendary_upgrade_costs";
        /// GetLegendaryUpgradeCosts scales these values by level.
        /// </summary>
        private Dictionary<int, int> baseLegendaryUpgradeCosts = new Dictionary<int, int>();

        public UserCraftingHandler(UserData user)
            : base(user)
        {
        }

        public bool CraftingEnabled { get { return craftingEnabled; } }
        public bool LegendaryDisenchantingEnabled { get { return legendaryDisenchantingEnabled; } }
        
        #region Materials
        
        /// <summary>
        /// Returns the internal dictionary itself, typed as an enumerable, rather than a copy.
        /// </summary>
        public IEnumerable<KeyValuePair<CraftingMaterialDef, int>> AllMaterials
        {
            get { return materialCount; }
        }

        public int GetCraftingMaterialCount(CraftingMaterialDef def)
        {
            return materialCount.ContainsKey(def) ? materialCount[def] : 0;
        }

        /// <summary>
        /// Creates a zero entry on first use so the addition has a value to start from; a negative
        /// amount lowers the count with no clamping.
        /// </summary>
        public void AddCraftingMaterial(CraftingMaterialDef def, int amount)
        {
            if (!materialCount.ContainsKey(def))
            {
                materialCount[def] = 0;
            }

            materialCount[def] = materialCount[def] + amount;
        }

        /// <summary>
        /// Sets the flag on the data set's shared loot def, so every user of that def sees it;
        /// ResetData clears it again.
        /// </summary>
        public void AddCanCraftLoot(int lootId)
        {
            LootDef def = CrusadersGameDataSet.Instance.GetLootDefByID(lootId);
            def.HasRecipe = true;
        }

        /// <summary>
        /// Uses the item's current legendary level, so the result is the cost of the next upgrade.
        /// </summary>
        public IEnumerable<CraftingCostDef> GetLegendaryUpgradeCosts(LootDef item)
        {
            return GetLegendaryUpgradeCosts(item, item.LegendaryLevel);
        }

        /// <summary>
        /// Runs as an iterator, so nothing is computed until the result is enumerated; a
        /// non-legendary item yields nothing. Each base cost entry becomes its own CraftingCostDef
        /// holding a single material, scaled by 2^(fromLevel-1). For a base cost of 10, level 1
        /// costs 10, level 2 costs 20 and level 3 costs 40. A level of 0 gives 2^-1 = 0.5, which
        /// the int cast truncates to 0.
        /// </summary>
        public IEnumerable<CraftingCostDef> GetLegendaryUpgradeCosts(LootDef item, int fromLevel)
        {
            if (item.RarityValue != Rarity.Legendary)
            {
                yield break;
            }

            foreach (int id in baseLegendaryUpgradeCosts.Keys)
            {
                yield return new CraftingCostDef()
                {
                    MaterialCosts = new Dictionary<int, int>()
                    {
                        { id, baseLegendaryUpgradeCosts[id] * (int)Math.Pow(2, (fromLevel - 1)) },
                    },
                };
            }
        }

        public int GetDisenchantCommonMaterialsReturned(LootDef loot)
        {
            return GetDisenchantCommonMaterialsReturned(loot, loot.LegendaryLevel);
        }

        /// <summary>
        /// The refund is the common-material cost of every upgrade already paid, covering levels 1
        /// through level-1. With a common base cost of 10 and level 3, the loop adds level 1 (10)
        /// and level 2 (20) for a total of 30. A level of 1 or lower returns 0, and only cost
        /// entries keyed by CommonMaterialID are counted.
        /// </summary>
        public int GetDisenchantCommonMaterialsReturned(LootDef loot, int level)
        {
            if (loot.RarityValue != Rarity.Legendary)
            {
                return 0;
            }

            int total = 0;
            for (int i = 1; i < level; ++i)
            {
                total += GetLegendaryUpgradeCosts(loot, i).Sum(def => def.MaterialCosts.ContainsKey(CommonMaterialID) ? def.MaterialCosts[CommonMaterialID] : 0);
            }

            return total;
        }
        #endregion

        #region Saving & Reading
        /// <summary>
        /// Fills the static catalyst text and the catalyst and free-craft material defs from the
        /// shared data set.
        /// </summary>
        public override void Setup()
        {
            LegendaryCatalystName = CrusadersGameDataSet.Instance.GetTextDefineByKey("legendary_catalyst");
            LegendaryCatalystsName = CrusadersGameDataSet.Instance.GetTextDefineByKey("legendary_catalysts");
            LegendaryCatalystsDesc = CrusadersGameDataSet.Instance.GetTextDefineByKey("legendary_catalysts_desc");

            LegendaryCatalystDef = CrusadersGameDataSet.Instance.GetCraftingMaterialDefByID(LegendaryCatalystID);
            FreeLegendaryCraftDef = CrusadersGameDataSet.Instance.GetCraftingMaterialDefByID(FreeLegendaryCraftID);
        }

        /// <summary>
        /// Every key is optional, and a missing key keeps the current value. The crafting-enabled
        /// event fires whenever its key is present, whether or not the value changed. The
        /// upgrade-cost map is cleared before it is refilled, and each string key is parsed with
        /// int.Parse, which throws on non-numeric text. Owned recipes are only ever added here, so
        /// HasRecipe flags set earlier stay set until ResetData.
        /// </summary>
        public override void ReadData(Dictionary<string, object> data)
        {
            if (data.ContainsKey("crafting_enabled"))
            {
                craftingEnabled = SafeRead.Bool(data, "crafting_enabled");
                parentUser.EventDispatcher.FireCraftingEnabled();
            }

            if (data.ContainsKey("legendary_disenchanting_enabled"))
            {
                legendaryDisenchantingEnabled = SafeRead.Bool(data, "legendary_disenchanting_enabled");
            }

            if (data.ContainsKey("legendary_cost"))
            {
                nextLegendaryCatalystCost = SafeRead.Int(data, "legendary_cost");
            }

            if (data.ContainsKey("legendary_upgrade_costs"))
            {
                baseLegendaryUpgradeCosts.Clear();

                Dictionary<string, object> costs = SafeRead.DictStrObj(data, "legendary_upgrade_costs");
                foreach (string rarity in costs.Keys)
                {
                    baseLegendaryUpgradeCosts.Add(int.Parse(rarity), SafeRead.Int(costs, rarity));
                }
            }

            if (data.ContainsKey("crafting_materials"))
            {
                Dictionary<string, object> craftingMaterials = SafeRead.DictStrObj(data, "crafting_materials");
                ReadCraftingMaterials(craftingMaterials);
            }

            if (data.ContainsKey("owned_crafting_recipes"))
            {
                List<int> recipes = SafeRead.ListInt(data, "owned_crafting_recipes", null, true);
                foreach (int recipe_id in recipes)
                {
                    AddCanCraftLoot(recipe_id);
                }
            }
        }

        /// <summary>
        /// Replaces every count instead of merging, so a material missing from the data loses its
        /// entry and then reads as zero.
        /// </summary>
        private void ReadCraftingMaterials(Dictionary<string, object> craftingMaterials)
        {
            materialCount.Clear();
            foreach (string matIdStr in craftingMaterials.Keys)
            {
                int matId = int.Parse(matIdStr);
                int count = SafeRead.Int(craftingMaterials, matIdStr);

                materialCount[CrusadersGameDataSet.Instance.GetCraftingMaterialDefByID(matId)] = count;
            }
        }

        /// <summary>
        /// Clears material counts and the recipe flag of every loot def. The enablement flags,
        /// catalyst cost and upgrade costs keep their current values.
        /// </summary>
        public override void ResetData()
        {
            materialCount.Clear();
            foreach (LootDef def in CrusadersGameDataSet.Instance.LootDefines)
            {
                def.HasRecipe = false;
            }
        }

        /// <summary>
        /// Asynchronous: the server response reaches CraftCallback, which receives lootId and the
        /// caller's callback through the closure.
        /// </summary>
        public void CraftLoot(int lootId, Action<bool> callback)
        {
            ServerRequests.Instance.CraftItem(lootId, details => CraftCallback(details, lootId, callback));
        }

        /// <summary>
        /// Sends the same craft request as CraftLoot but adds the material used for the upgrade;
        /// the response goes to UpgradeLegendaryCallback.
        /// </summary>
        public void UpgradeLegendaryLoot(int lootId, int craftingMaterialId, Action<bool> callback)
        {
            ServerRequests.Instance.CraftItem(lootId, craftingMaterialId, details => UpgradeLegendaryCallback(details, lootId, callback));
        }

        public void DisenchantLegendary(int lootId, Action<bool> callback)
        {
            ServerRequests.Instance.DisenchantLegendary(lootId, details => DisenchantLegendaryCallback(details, lootId, callback));
        }

        /// <summary>
        /// On success, raises LegendaryLevel by one on the first owned loot with that ID. The
        /// caller's callback is told the result even when the request failed.
        /// </summary>
        private void UpgradeLegendaryCallback(Dictionary<string, object> details, int lootId, Action<bool> callback)
        {
            bool okay = ProcessCraftDetails(details);
            if (okay)
            {
                foreach (LootDef def in parentUser.LootHandler.CurrentLoot)
                {
                    if (def.ID == lootId)
                    {
                        def.LegendaryLevel += 1;
                        break;
                    }
                }
            }

            if (callback != null)
            {
                callback(okay);
            }
        }

        /// <summary>
        /// On success, the crafted def replaces whatever the hero already holds in that slot: the
        /// old item is removed first, so the hero keeps one item per slot, then the new def is
        /// added and the crafted event fires. An unknown ID skips the loot update but still reports
        /// okay to the callback.
        /// </summary>
        private void CraftCallback(Dictionary<string, object> details, int lootId, Action<bool> callback)
        {
            bool okay = ProcessCraftDetails(details);
            if (okay)
            {
                LootDef def = CrusadersGameDataSet.Instance.GetLootDefByID(lootId);
                if (def != null)
                {
                    List<LootDef> lootFromHero = parentUser.LootHandler.GetLootByHeroID(def.HeroID);
                    LootDef oldLootDef = lootFromHero.Find(def2 => def2.SlotID == def.SlotID);
                    if (oldLootDef != null)
                    {
                        parentUser.LootHandler.RemoveLoot(oldLootDef);
                    }

                    parentUser.LootHandler.AddLoot(def);
                    parentUser.EventDispatcher.FireLootCrafted(def);
                }
            }

            if (callback != null)
            {
                callback(okay);
            }
        }

        /// <summary>
        /// On success, the legendary is removed. It is replaced by the epic from the data set with
        /// the same hero, slot and golden flag, when such an epic exists; otherwise the slot is
        /// left empty. The epic is looked up from the data set's hero loot list, not from owned
        /// loot.
        /// </summary>
        private void DisenchantLegendaryCallback(Dictionary<string, object> details, int lootId, Action<bool> callback)
        {
            bool okay = ProcessCraftDetails(details);

            if (okay)
            {
                LootDef def = CrusadersGameDataSet.Instance.GetLootDefByID(lootId);
                if (def != null)
                {
                    LootDef epicVersion = LootDef.GetLootForHero(def.HeroID).FirstOrDefault(def2 => def2.SlotID == def.SlotID && def2.RarityValue == Rarity.Epic && def2.Golden == def.Golden);
                    parentUser.LootHandler.RemoveLoot(def);

                    if (epicVersion != null)
                    {
                        parentUser.LootHandler.AddLoot(epicVersion);
                    }
                }
            }

            if (callback != null)
            {
                callback(okay);
            }
        }

        /// <summary>
        /// Actions are replayed first, before the null check, and a null response counts as
        /// failure. Material counts and catalyst cost are refreshed from the response whether or
        /// not "okay" is true.
        /// </summary>
        private bool ProcessCraftDetails(Dictionary<string, object> details)
        {
            parentUser.ReadActions(details);

            bool okay = false;
            if (details != null)
            {
                okay = SafeRead.Bool(details, "okay");
                if (details.ContainsKey("crafting_materials"))
                {
                    ReadCraftingMaterials(SafeRead.DictStrObj(details, "crafting_materials"));
                }

                if (details.ContainsKey("legendary_cost"))
                {
                    nextLegendaryCatalystCost = SafeRead.Int(details, "legendary_cost");
                }
            }

            return okay;
        }

        /// <summary>
        /// True only when the held count of every material in the cost is at least its amount. A
        /// cost with no materials is affordable, since All over an empty sequence returns true.
        /// </summary>
        public bool CanAfford(CraftingCostDef costDef)
        {
            return costDef.MaterialCosts.All(kvp => GetCraftingMaterialCount(CrusadersGameDataSet.Instance.GetCraftingMaterialDefByID(kvp.Key)) >= kvp.Value);
        }

        /// <summary>
        /// Lists loot for that hero and slot that has a crafting cost ID above zero and an owned
        /// recipe. When aboveRarity is set, only rarities that compare strictly greater than it are
        /// kept.
        /// </summary>
        public IEnumerable<LootDef> GetAvailableRecipes(HeroDef hero, int slotId, Rarity? aboveRarity = null)
        {
            return LootDef.GetLootForHero(hero.ID).Where(def => def.SlotID == slotId && def.CraftingCostID > 0 && def.HasRecipe && (!aboveRarity.HasValue || def.RarityValue > aboveRarity.Value));
        }
        #endregion
    }
}
