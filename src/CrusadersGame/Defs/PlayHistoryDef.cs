/*
 * Turns one server play-history record into readable text for display. A record arrives as a
 * string-keyed dictionary. ReadData takes the type, date and id, then switches on the type and
 * builds displayString from the nested "info" dictionary, looking up names of chests, heroes,
 * loot, buffs, missions and crafting materials in CrusadersGameDataSet.Instance. Chest and coupon
 * entries pass each loot entry to AnalyzeLoot, which may call GetCraftingMaterialsLoot, and
 * successful missions pass their rewards to AnalyzeMissionRewards. Most branches append to
 * displayString, the Mission and Crafting branches overwrite it, and a type with no case leaves it
 * unchanged.
 */
using System.Linq;
using System.Collections.Generic;
using Engine.Core;
using Engine.Utilities;
using Engine.Data;
using UnityEngine;
using CrusadersGame.User;
namespace CrusadersGame.Defs
{
	/// <summary>
	/// Holds one play-history entry: its kind, its server id, the date text as received, and the
	/// composed display text. The base data-def constructor is always given null.
	/// </summary>
	public class PlayHistoryDef : DataDef
    {
        /// <summary>
        /// Record kinds, keyed by the integer "type" field. Chests through RedeemedCoupons take 0
        /// to 6. Admin is pinned to 10 and the later members count on from there, so
        /// SpendEventTokens is 11 and Crafting is 18. Reordering members would relabel stored
        /// records.
        /// </summary>
        public enum HistoryType
        {
            Chests=0,
            Resets,
            Rubies,
            PremiumPurchases,
            StartQuests,
            EndQuests,
            RedeemedCoupons,
            /// <summary>
            /// Values 7 to 9 have no member. ReadData still casts such a value, but no switch case
            /// matches it, so no text is produced.
            /// </summary>
            Admin = 10,
            SpendEventTokens,
            SuspectSave,
            AccountLink,
            MassChestShop,
            Talent,
            Mission,
            UseBuff,
			Crafting,
        };

        /// <summary>
        /// Private, and set only by ReadData; the display switch branches on it. A new object holds
        /// the default value 0, which is Chests.
        /// </summary>
        HistoryType historyType;
        public int playHistoryId;
        /// <summary>
        /// Starts empty because most branches build it with +. Calling ReadData again on the same
        /// object adds to the earlier text in those branches.
        /// </summary>
        public string displayString = string.Empty;
        /// <summary>
        /// Copied from "history_date" as given. It is not parsed or reformatted.
        /// </summary>
        public string displayDate = string.Empty;

        /// <summary>
        /// Leaves every field at its default, so ReadData must be called before the text means
        /// anything.
        /// </summary>
        public PlayHistoryDef() : base(null)
        {
        }

        /// <summary>
        /// Null data skips ReadData, which leaves both strings empty and the type at Chests.
        /// </summary>
        public PlayHistoryDef(Dictionary<string, object> data) : base(null)
        {
            if (data != null)
            {
                ReadData(data);
            }
        }

        /// <summary>
        /// Builds the count clause shared by several chest branches, reading "used" when used is
        /// true and "gained" otherwise. For example, used=true with {used:2, before:5, after:3}
        /// gives " Chest x2 (from 5 chests to 3)". The leading space lets it follow the chest-type
        /// word.
        /// </summary>
        string ChestDifference(Dictionary<string, object> chestInfo, bool used)
        {
            return " Chest x" + SafeRead.Int(chestInfo, (used ? "used":"gained")) + " (from " + SafeRead.Int(chestInfo, "before")+ " chests to " + SafeRead.Int(chestInfo, "after") + ")";
        }

        public override void ReadData(Dictionary<string, object> data)
        {
            // The raw integer is cast without a range check, so unknown numbers become unnamed
            // enum values.
            historyType = (HistoryType)SafeRead.Int(data, "type");
            displayDate = SafeRead.GetString(data, "history_date");
			playHistoryId = SafeRead.Int(data, "play_history_id");

            // Every branch below reads its details from this nested dictionary.
            Dictionary<string, object> info = SafeRead.DictStrObj(data, "info");


            switch (historyType)
            {
                case HistoryType.Chests:
                    // A chest entry counts as jeweled if "info" has a "rare" key at all, whatever
                    // its value, or if the action is use_rare.
                    bool isJewel = info.ContainsKey("rare") || SafeRead.GetString(info, "action") == "use_rare";


                    // For add_normal, a record where neither normal nor rare chests gained
                    // anything returns early and adds no text. Any rare gain switches the label to
                    // Jeweled.
                    if (SafeRead.GetString(info, "action") == "add_normal")
                    {
                        if (SafeRead.Int(SafeRead.DictStrObj(info, "normal_chests"), "gained") + SafeRead.Int(SafeRead.DictStrObj(info, "rare_chests"), "gained") == 0)
                        {
                            return;
                        }

                        if (SafeRead.Int(SafeRead.DictStrObj(info, "rare_chests"), "gained") > 0)
                        {
                            isJewel = true;
                        }
                    }


                    // Only two labels exist, so generic chest actions ignore this label and use
                    // the chest def's own name.
                    string chestType = isJewel ? "Jeweled" : "Silver";

                    // An action string not listed here adds nothing to the text.
                    switch (SafeRead.GetString(info, "action"))
                    {
                        // Puts the header on the first line, then puts each loot entry from
                        // AnalyzeLoot on its own tab-indented line below it.
                        case "use_rare":
                            displayString = displayString + "\t Used " + chestType + ChestDifference(SafeRead.DictStrObj(info, "rare_chests"), true);
                            foreach (var loot in SafeRead.ListDictStrObj(info, "loot"))
                            {
                                displayString = displayString + "\n\t " + AnalyzeLoot(loot);
                            }
                            break;
                        case "use_normal":
                            displayString = displayString + "\t Used " + chestType + ChestDifference(SafeRead.DictStrObj(info, "normal_chests"), true);

                            foreach (var loot in SafeRead.ListDictStrObj(info, "loot"))
                            {
                                displayString = displayString + "\n\t " + AnalyzeLoot(loot);
                            }
                            break;
                        // Purchases list no loot, only the gained count and the before and after
                        // counts.
                        case "buy_rare":
                            displayString = displayString + "\t Bought " + chestType + ChestDifference(SafeRead.DictStrObj(info, "rare_chests"), false);
                            break;
                        // The counts come from normal_chests, while the label may already have
                        // been switched to Jeweled by the rare-gain check above.
                        case "add_normal":
                            Dictionary<string, object> normalChestsInfo = SafeRead.DictStrObj(info, "normal_chests");

                            displayString = displayString + "\t Received " + chestType + ChestDifference(SafeRead.DictStrObj(info, "normal_chests"), false);

                            break;
                        // "chests" maps chest type ids to dictionaries holding gained, before and
                        // after. Ids with no chest def are skipped. Each entry starts with a tab
                        // and no newline, so several purchases run on one line.
                        case "buy_generic":
                            if (info.ContainsKey("chests"))
                            {
                                Dictionary<int, object> boughtChests = SafeRead.DictIntObj(info, "chests");
                                foreach (int chestid in boughtChests.Keys)
                                {
                                    ChestTypeDef def = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chestid);
                                    if (def != null)
                                    {
                                        // Each value must be a Dictionary<string, object>; any
                                        // other value makes this cast throw InvalidCastException.
                                        Dictionary<string, object> boughtInfo = (Dictionary<string, object>)boughtChests[chestid];
                                        displayString = displayString + "\t Bought " + def.Name + " x" + SafeRead.Int(boughtInfo, "gained") + " (from " + SafeRead.Int(boughtInfo, "before") + " chests to " + SafeRead.Int(boughtInfo, "after") + ")";
                                    }
                                }
                            }
                            break;
                        case "use_generic_chest":
                            // If the chest type id is unknown, the whole branch adds nothing,
                            // including its loot lines.
                            ChestTypeDef chestType2 = CrusadersGameDataSet.Instance.GetChestTypeDefByID(SafeRead.Int(info, "chest_type_id"));
                            if (chestType2 != null)
                            {
                                displayString = displayString + "\t Used " + chestType2.Name + " x" + SafeRead.Int(SafeRead.DictStrObj(info, "chests"), "used") + " (from " + SafeRead.Int(SafeRead.DictStrObj(info, "chests"), "before") + " chests to " + SafeRead.Int(SafeRead.DictStrObj(info, "chests"), "after") + ")";
                                foreach (var loot in SafeRead.ListDictStrObj(info, "loot"))
                                {
                                    displayString = displayString + "\n\t " + AnalyzeLoot(loot);
                                }
                            }
                            break;
                    }

                    break;
                case HistoryType.Resets:
                    // objectiveName is filled from the campaign def and campaignName from the
                    // objective def, and the final sentence prints them as campaignName on
                    // objectiveName. An objective that is missing or free play therefore reads
                    // "Free Play on <campaign name>".
                    string campaignName = "Free Play";
                    string objectiveName = CrusadersGameDataSet.Instance.GetCampaignDefByID(SafeRead.Int(info, "campaign_id")).Name;
                    ObjectiveDef objectiveDef = CrusadersGameDataSet.Instance.GetObjectiveDefByID(SafeRead.Int(info, "objective_id"));
                    if (objectiveDef != null && !objectiveDef.IsFreePlay)
                    {
                        campaignName = objectiveDef.Name;
                    }

                    // For example, "total_hero_levels" 250 and "current_area" 75 give "\t Reset
                    // with 250 Crusader Levels in Area 75".
                    displayString = displayString + "\t Reset with " + SafeRead.Int(info, "total_hero_levels") + " Crusader Levels in Area "+ SafeRead.Int(info, "current_area");
    

                    // With idols, the line gains " for G Idols (from C idols to A)" and ends in a
                    // newline with a space. Without idols, it ends in a newline and a tab, so the
                    // next part is indented.
                    if (info.ContainsKey("idols"))
                    {
                        displayString = displayString + " for " + SafeRead.Int(SafeRead.DictStrObj(info, "idols"), "gained") + " Idols" + " (from " + SafeRead.Int(SafeRead.DictStrObj(info, "idols"), "current") + " idols to " + SafeRead.Int(SafeRead.DictStrObj(info, "idols"), "after") + ")" + "\n ";
                    }
                    else
                    {
						displayString += "\n\t ";
                    }


                    // Completion is judged only by whether the "objective_complete" key exists,
                    // not by its value. It is shown only when an objective id is present and is
                    // not -1.
                    if (info.ContainsKey("objective_id") && SafeRead.Int(info, "objective_id") != -1)
                    {

                        displayString = displayString + (!info.ContainsKey("objective_complete") ? "  Did not complete" : "  Completed") + " ";
                    }

                    displayString = displayString + campaignName + " on " + objectiveName;

                    // The play time is formatted by Utils.FormatTime and appended in brackets on
                    // the same line.
                    if (info.ContainsKey("play_time"))
                    {
                        displayString = displayString + "\t (Played for " + Utils.FormatTime(SafeRead.Int(info, "play_time"), true) + ")";
                    }

                    // Awards are listed only when the objective is marked complete and an awards
                    // dictionary exists.
                    if (info.ContainsKey("objective_complete") && info.ContainsKey("objective_awards"))
                    {
                        var rewards = SafeRead.DictStrObj(info, "objective_awards");

                        // The count starts at 0, and the ruby line appears only when the total is
                        // above zero, so a stored 0 prints nothing.
                        int red_rubies = 0;
                        if(rewards.ContainsKey("red_rubies"))
                        {
                            red_rubies += SafeRead.Int(rewards, "red_rubies");
                        }

                        if(red_rubies > 0)
                        {
                            displayString = displayString + "\n\t Received " + red_rubies + " Red Rubies";
                        }
     
                        if (rewards.ContainsKey("crusader_id"))
                        {
                            HeroDef awardHero = CrusadersGameDataSet.Instance.GetHeroDefByID(SafeRead.Int(rewards, "crusader_id"));
                            if (awardHero != null)
                            {
                                displayString = displayString + "\n\t Unlocked " + awardHero.Name;
                            }
                        }
          
                        if (rewards.ContainsKey("chests"))
                        {
                            // The award chests come as a list of chest type ids. Each known id
                            // adds a "Got <name>" line, and unknown ids are skipped.
                            foreach (int chestID in SafeRead.ListInt(rewards, "chests", null, true))
                            {
                                ChestTypeDef def = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chestID);
                                if (def != null)
                                {
                                    displayString = displayString + "\n\t Got " + def.Name;
                                }
                            }
                        }
                    }

                    break;
                case HistoryType.PremiumPurchases:
                    // The verb changes when the chests came from linking another account rather
                    // than from a purchase.
                    string purchasedText = "Bought";

                    if (info.ContainsKey("transfer_from_linked"))
                    {
                        purchasedText = "Linking a new account transfered";
                    }

                    // The before and after lists are read by position, and the position is used as
                    // the chest type id. The loop stops at the end of the shorter list and reports
                    // only increases. For example, before [0,2,5] and after [0,3,5] report one
                    // chest of type 1.
                    if (info.ContainsKey("chest_inventory"))
                    {
                        List<int> chestInventoryPlacedHolderBefore = SafeRead.ListInt(SafeRead.DictStrObj(info, "chest_inventory"), "before", null, true);
                        List<int> chestInventoryPlacedHolderAfter = SafeRead.ListInt(SafeRead.DictStrObj(info, "chest_inventory"), "after", null, true);

                        for (int chestID2 = 0; chestID2 < chestInventoryPlacedHolderBefore.Count && chestID2 < chestInventoryPlacedHolderAfter.Count; ++chestID2)
                        {
                            if (chestInventoryPlacedHolderBefore[chestID2] < chestInventoryPlacedHolderAfter[chestID2])
                            {
                                ChestTypeDef def = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chestID2);
                                if (def != null)
                                {
                                    int chestsBefore = chestInventoryPlacedHolderBefore[chestID2];
                                    int chestsAfter = chestInventoryPlacedHolderAfter[chestID2];

                                    // Adds "s" only when the difference is not 1, so 1 gives
                                    // "Chest" and 3 gives "Chests".
                                    displayString = displayString + "\t " + purchasedText + " " + (chestsAfter - chestsBefore) + " " + def.Name + ((chestsAfter - chestsBefore) != 1 ? "s" : "") + " (from " + chestsBefore + " chests to " + chestsAfter + ")";
                                }
                            }
                        }
                    }

                    // Jeweled chests are tracked separately from chest_inventory and are reported
                    // only when the count rose.
                    if (info.ContainsKey("rare_chests"))
                    {
                        int chestsBefore = SafeRead.Int(SafeRead.DictStrObj(info, "rare_chests"), "before");
                        int chestsAfter = SafeRead.Int(SafeRead.DictStrObj(info, "rare_chests"), "after");

                        if (chestsBefore < chestsAfter)
                        {
                            displayString = displayString + "\t " + purchasedText + " " + (chestsAfter - chestsBefore) + " Jeweled Chest"+ ((chestsAfter - chestsBefore) != 1 ? "s" : "") + " (from " + chestsBefore + " chests to " + chestsAfter + ")";
                        }

                    }

                    break;
                case HistoryType.StartQuests:
                case HistoryType.EndQuests:
                    // Starting and finishing quests share one case; the verb and the ruby line
                    // depend on which one it is.
                    string questStargtText = historyType == HistoryType.StartQuests ? "Started" : "Finished";

                    displayString = displayString + "\t " + questStargtText + " daily quest " + CrusadersGameDataSet.Instance.GetDailyQuestDefByID(SafeRead.Int(info, "quest_id")).Name;

                    // Only finished quests report rubies, shown as after minus before. For
                    // example, 100 to 150 shows "Received 50 Red Rubies".
                    if(historyType == HistoryType.EndQuests)
                    {
                        int rubiesBefore = SafeRead.Int(info, "rubies_before");
                        int rubiesAfter = SafeRead.Int(info, "rubies_after");

                        displayString = displayString + "\n\t Received " + (rubiesAfter - rubiesBefore) + " Red Rubies (from " +  rubiesBefore + " Rubies to " + rubiesAfter + ")";
                    }

                    break;
                case HistoryType.RedeemedCoupons:
                    displayString = displayString + "\t Redeem Code " + SafeRead.GetString(info, "code");

                    Dictionary<string, object> redeem = SafeRead.DictStrObj(info, "redeem_results");

                    // Success depends only on whether the "success" key exists. On failure, the
                    // reason is read from "info", not from "redeem_results".
                    if(redeem.ContainsKey("success"))
                    {
                        if (redeem.ContainsKey("loot_details"))
                        {
                            foreach (var loot in SafeRead.ListDictStrObj(redeem, "loot_details"))
                            {
                                displayString = displayString + "\n\t " + AnalyzeLoot(loot);
                            }
                        }
                    }
                    else
                    {
                        displayString = displayString + "\n\t " + SafeRead.GetString(info, "failure_reason");
                    }

                    break;

                // The tokens spent are before minus after. For example, 30 to 10 reads "Spent
                // Event Tokens x20 (went from 30 to 10)".
                case HistoryType.SpendEventTokens:
                    Dictionary<string, object> tokenInfo = SafeRead.DictStrObj(info, "event_tokens");

                    int tokensBefore = SafeRead.Int(tokenInfo, "before");
                    int tokensAfter = SafeRead.Int(tokenInfo, "after");

                    displayString = displayString + "\t Spent Event Tokens x" + (tokensBefore - tokensAfter) + " (went from " + tokensBefore + " to " + tokensAfter + ")";
                    break;

                case HistoryType.Mission:
                    // A missing mission id becomes 0 and a missing action becomes empty; an action
                    // other than start or complete adds no text.
                    int missionId = (!info.ContainsKey( "mission_id") ? 0 : SafeRead.Int(info, "mission_id"));
                    MissionDef missionDef = CrusadersGameDataSet.Instance.GetMissionDefByID(missionId);
                    string action = (!info.ContainsKey("action") ? string.Empty : SafeRead.GetString(info, "action"));

                    // Replaces the whole displayString instead of appending to it, and lists the
                    // chosen heroes.
                    if (action == "start_mission")
                    {
                       string participants = string.Empty;
                       List<int> participantIds = (!info.ContainsKey("hero_ids") ? new List<int>() : SafeRead.ListInt(info, "hero_ids"));
                       // Adds ", " after every name except the last, so ids for A and B give "A,
                       // B" and one id gives just its name.
                       for (int i = 0; i < participantIds.Count; ++i)
                       {
                           HeroDef participantDef = CrusadersGameDataSet.Instance.GetHeroDefByID(participantIds[i]);
                           participants += participantDef.Name;
                           if (i < participantIds.Count - 1)
                           {
                               participants += ", ";
                           }
                       }

                       displayString = " Started Mission";
                       displayString += "\n  Mission: " + missionDef.Name;
                       displayString += "\n  Selected Crusaders: " + participants;
                    }
                    else if (action == "complete_mission")
                    {
                        // The mission counts as successful only when the key exists and reads
                        // true.
                        bool missionWasSuccessful = info.ContainsKey("successful") && SafeRead.Bool(info, "successful");

                        displayString = " Completed Mission";
                        displayString += "\n  Mission: " + missionDef.Name;
                        // Math.Round uses its default rounding to the nearest even number, so 62.5
                        // shows as 62% and 63.5 as 64%.
                        displayString += "\n  Mission Odds: " + System.Math.Round(SafeRead.Double(info, "success_chance")) + "%";
                        displayString += "\n  Result: " + (!missionWasSuccessful ? "Failure. No rewards." : "Success!");

                        if (missionWasSuccessful )
                        {
                            // Successful missions list their rewards on the lines below
                            // "Rewards:". A failure lists no rewards, only any injured heroes.
                            Dictionary<string, object> rewards = SafeRead.DictStrObj(info, "rewards");
                            string rewardsString = AnalyzeMissionRewards(rewards);
                            displayString += "\n  Rewards:";
                            displayString += "\n   " + rewardsString;
                        }
                        else
                        {
                            // The injured line appears only on failure, and only when at least one
                            // hero id was sent.
                            List<int> injuredHeroIds = (!info.ContainsKey("injured_hero_ids") ? new List<int>() : SafeRead.ListInt(info, "injured_hero_ids"));
                            if (injuredHeroIds.Count > 0)
                            {
                                string injuredNames = string.Empty;
                                for (int i = 0; i < injuredHeroIds.Count; ++i)
                                {
                                    HeroDef injuredHeroDef = CrusadersGameDataSet.Instance.GetHeroDefByID(injuredHeroIds[i]);
                                    injuredNames += injuredHeroDef.Name;
                                    if (i < injuredHeroIds.Count - 1)
                                    {
                                        injuredNames += ", ";
                                    }
                                }

                                displayString += "\n  Injured Crusaders: " + injuredNames;
                            }
                        }
                    }

                    break;

                case HistoryType.AccountLink:
                    // Compares the record's target user id with this client's GameSettings.UserID
                    // to decide which way the link is worded. A match means another account linked
                    // into this one.
                    if(SafeRead.Int(info, "to_internal_user_id") == GameSettings.UserID )
                    {
                        displayString += "\t An account on " + SafeRead.GetString(info, "from_platform") + " belonging to " + SafeRead.GetString(info, "from_name") + " linked to this account";
                    }
                    else
                    {
                        displayString += "\t This account was linked to an account on " + SafeRead.GetString(info, "to_platform") + " belonging to " + SafeRead.GetString(info, "to_name");
                    }
                    break;

                case HistoryType.Crafting:
					string craftingAction = SafeRead.GetString(info, "action");

					int lootID = SafeRead.Int(info, "loot_id");
					LootDef craftedLoot = CrusadersGameDataSet.Instance.GetLootDefByID(lootID);

					// Stays null when there is no "cost" key. String.Replace with a null value
					// removes "$costs", so the placeholder disappears from the text.
					string costs = null;
					if (info.ContainsKey("cost"))
					{
						Dictionary<string,object> cost = SafeRead.DictStrObj(info, "cost");
						// Cost keys are material ids stored as strings and parsed with int.Parse,
						// which throws on non-numeric keys. Materials with no def become empty
						// strings that are still passed on to GetListString.
						costs = CrusadersUtils.GetListString(cost.Keys.Select(key => {
							CraftingMaterialDef material = CrusadersGameDataSet.Instance.GetCraftingMaterialDefByID(int.Parse(key));
							if (material != null) {
								return material.Name + " x" + SafeRead.Int(cost, key);
							}
							return string.Empty;
						}).ToArray());
					}

					// Set the text for the crafting entries.
					string message = string.Empty;
					// The actions are tested in separate ifs. An unmatched action leaves message
					// empty, so displayString ends up empty.
					if (craftingAction == "craft_loot")
					{
						// RarityKeys is indexed by RarityValue minus 1, so rarity value 1 reads
						// the first key.
						message = "Crafted " + CrusadersGameDataSet.Instance.GetTextDefineByKey(LootDef.RarityKeys[(int)craftedLoot.RarityValue-1]) + " Loot $item_name (Cost: $costs)";
					}
					if (craftingAction == "craft_legendary")
					{
						// A free craft reports how many free crafts are left, read from
						// "materials_after" under FreeLegendaryCraftID and defaulting to 0. For
						// example, 1 reads "1 Free Craft left" and 0 reads "0 Free Crafts left".
						bool isFreeCraft = info.ContainsKey("is_free_craft") && SafeRead.Bool(info, "is_free_craft");
						if (isFreeCraft) {
							int freeAfter = 0;
							if (info.ContainsKey("materials_after")) {
								var materialsAfter = SafeRead.DictIntObj(info, "materials_after");
								if (materialsAfter.ContainsKey(UserCraftingHandler.FreeLegendaryCraftID)) {
									freeAfter = System.Convert.ToInt32(materialsAfter[UserCraftingHandler.FreeLegendaryCraftID]);
								}
							}
							message = "Crafted Legendary Item $item_name using a Free Craft (" + freeAfter + " Free Craft" + (freeAfter != 1 ? "s" : string.Empty) + " left)";
						} else {
							message = "Crafted Legendary Item $item_name (Cost: $costs)";
						}
					}
					if (craftingAction == "upgrade_legendary")
					{
						// The new level is read from "level", and the spent materials fill $costs.
						message = "Upgraded Legendary Item $item_name to Level " + SafeRead.Int(info, "level") + " (Spent: $costs)";
					}
					if (craftingAction == "disenchant_legendary")
					{
						// Finds the epic item for the same hero, slot and golden flag. First
						// throws InvalidOperationException when no such item exists.
						LootDef epicLootDef = LootDef.GetLootForHero(craftedLoot.HeroID).First(def => def.SlotID == craftedLoot.SlotID && def.RarityValue == Rarity.Epic && def.Golden == craftedLoot.Golden);
						int freeAfter = SafeRead.Int(info, "free_crafts_after");
						message = "Disenchanted Legendary Item $item_name to Epic \"" + epicLootDef.Name + "\" (now have " + freeAfter + " Free Craft" + (freeAfter != 1 ? "s" : string.Empty) + ")";
					}
					// The item name is wrapped in quotes, and the hero's name is added in brackets
					// when the item belongs to a hero.
					string lootName = "\"" + craftedLoot.Name + "\"";
					if (craftedLoot.HeroID != 0) {
						lootName += " (" + CrusadersGameDataSet.Instance.GetHeroDefByID(craftedLoot.HeroID).Name + ")";
					}
					// Overwrites displayString with the template after filling $item_name and
					// $costs.
					displayString = message.Replace("$item_name", lootName).Replace("$costs", costs);

                    break;
            }
        }




        /// <summary>
        /// Builds the reward text for a successful mission. Sections are written in a fixed order:
        /// enchantment, idols, gold, buffs, rubies, crusader, chests, gear, recipes, then
        /// materials. Sections are not separated from each other, so each follows the previous one
        /// directly.
        /// </summary>
        string AnalyzeMissionRewards(Dictionary<string, object> rewards)
        {
            string returnstring = string.Empty;

            if (rewards.ContainsKey("enchantment"))
            {
                Dictionary<string, object> enchantEpData = SafeRead.DictStrObj(rewards, "enchantment");
                // The points default to 0 when the "points" key is missing.
                int pointsAwarded = !enchantEpData.ContainsKey("points") ? 0 : SafeRead.Int(enchantEpData, "points");

                returnstring = returnstring + "Enchantment: " + pointsAwarded + " Point/s on";

                // With "eps_changes", each hero id gets a line showing its before and after
                // values. Otherwise the heroes are listed in brackets, for example "Enchantment: 3
                // Point/s on [A, B]".
                if (enchantEpData.ContainsKey("eps_changes"))
                {
                    Dictionary<int, object> changeData = SafeRead.DictIntObj(enchantEpData, "eps_changes");
                    returnstring = returnstring + ":";
                    foreach (int heroId in changeData.Keys)
                    {
                        Dictionary<string, object> dataSet = (Dictionary<string, object>)changeData[heroId];
                        HeroDef heroDef = CrusadersGameDataSet.Instance.GetHeroDefByID(heroId);
                        // Indexing with "before" and "after" throws KeyNotFoundException if either
                        // key is missing.
                        returnstring = returnstring + "\n    " + heroDef.Name + " (" + dataSet["before"] + " before -> " + dataSet["after"] + " after)";
                    }
                }
                else
                {
                    returnstring = returnstring + " [";
                    List<int> heroIds = SafeRead.ListInt(enchantEpData, "hero_ids");
                    for (int i = 0; i < heroIds.Count; ++i)
                    {
                        HeroDef heroDef = CrusadersGameDataSet.Instance.GetHeroDefByID(heroIds[i]);
                        returnstring += heroDef.Name;
                        if (i < heroIds.Count - 1)
                        {
                            returnstring += ", ";
                        }
                    }
                    returnstring += "]";
                }
            }

            if (rewards.ContainsKey("idols"))
            {
                returnstring = returnstring + "Idols: " + SafeRead.Int(rewards, "idols");
                if (rewards.ContainsKey("idols_before"))
                {
                    returnstring = returnstring + " (" + SafeRead.Int(rewards, "idols_before") + " before -> " + SafeRead.Int(rewards, "idols_after") + " after)";
                }
            }

            if (rewards.ContainsKey("gold_time"))
            {
                // "gold_time" is read as a long duration and shown through Utils.FormatTime, not
                // as an amount of gold.
                returnstring = returnstring + "Gold: " + Utils.FormatTime(SafeRead.Long(rewards, "gold_time"), true) + " worth of gold";
            }

            if (rewards.ContainsKey("activate_buffs"))
            {
                returnstring += "Activate Buffs: ";
                List<Dictionary<string, object>> activateBuffDefs = SafeRead.ListDictStrObj(rewards, "activate_buffs");
                foreach(Dictionary<string, object> activateBuffDef in activateBuffDefs)
                {
                    BuffDef buffDef = CrusadersGameDataSet.Instance.GetBuffDefByID(SafeRead.Int(activateBuffDef, "buff_id"));
                    returnstring += "\n    " + buffDef.Name + " for " + Utils.FormatTime(SafeRead.Long(activateBuffDef, "duration"), true);
                }
            }

            // The after value comes from "total_red_rubies". The before value is shown only when
            // "red_rubies_before" exists.
            if (rewards.ContainsKey("red_rubies"))
            {
                returnstring = returnstring + "Red Rubies: " + SafeRead.Int(rewards, "red_rubies") + " red rubies";

                if (rewards.ContainsKey("red_rubies_before"))
                {
                    returnstring = returnstring + " (" + SafeRead.Int(rewards, "red_rubies_before") + " before -> " + SafeRead.Int(rewards, "total_red_rubies") + " after)";
                }
                else
                {
                    returnstring = returnstring + " (" + SafeRead.Int(rewards, "total_red_rubies") + " after)";
                }
            }

            if (rewards.ContainsKey("crusader_id"))
            {
                HeroDef awardHero = CrusadersGameDataSet.Instance.GetHeroDefByID(SafeRead.Int(rewards, "crusader_id"));
                returnstring = returnstring + "Claim Crusader: " + awardHero.Name ;

            }

            // Each chest value is either a dictionary with count, before and after, or a bare
            // count printed as is.
            if (rewards.ContainsKey("chests"))
            {
                returnstring += "Chests:";
                Dictionary<int, object> chestData = SafeRead.DictIntObj(rewards, "chests");

                foreach (int chestId in chestData.Keys)
                {
                    ChestTypeDef chestDef = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chestId);
                    returnstring = returnstring + "\n   " + chestDef.Name;
                    if (chestData[chestId] is Dictionary<string, object>)
                    {
                        Dictionary<string, object> dataSet = (Dictionary<string, object>)chestData[chestId];
                        returnstring = returnstring + " x" + dataSet["count"] + " (" + dataSet["before"] + " before -> " + dataSet["after"] + " after)";
                    }
                    else
                    {
                        returnstring += " x" + chestData[chestId];
                    }

                    if (rewards.ContainsKey("chest_changes"))
                    {
                        Dictionary<string, object> changes = SafeRead.DictStrObj(rewards, "chest_changes");
                        // Adding string.Empty turns the int id into the string key that
                        // "chest_changes" uses, so 5 looks up "5".
                        string changeKey = chestId + string.Empty;
                        if (changes.ContainsKey(changeKey))
                        {
                            Dictionary<string, object> dataSet = SafeRead.DictStrObj(changes, changeKey);
                            returnstring = returnstring + " (" + dataSet["before"] + " before -> " + dataSet["after"] + " after)";
                        }
                    }
                }
            }

            // "loot" maps hero ids to change details. Each detail must hold "add_item_id" and may
            // hold "remove_item_id" and "ep_change".
            if (rewards.ContainsKey("loot"))
            {
                Dictionary<int, object> lootRewards = SafeRead.DictIntObj(rewards, "loot");

                foreach(int heroId in lootRewards.Keys)
                {
                    HeroDef heroDef = CrusadersGameDataSet.Instance.GetHeroDefByID(heroId);
                    Dictionary<string, object> changeDetails = (Dictionary<string, object>)lootRewards[heroId];

                    returnstring += "Gear Upgrade: for " + heroDef.Name;

                    LootDef newLoot = CrusadersGameDataSet.Instance.GetLootDefByID(SafeRead.Int(changeDetails, "add_item_id"));

                    returnstring += "\n    Added " + newLoot.Name;

                    // A missing remove id becomes 0, and only a positive id counts as a
                    // disenchanted item.
                    int remove = (!changeDetails.ContainsKey("remove_item_id") ? 0 : SafeRead.Int(changeDetails, "remove_item_id"));

                    if(remove > 0)
                    {
                        LootDef disenchanted = CrusadersGameDataSet.Instance.GetLootDefByID(remove);
                        if(changeDetails.ContainsKey("ep_change"))
                        {
                            Dictionary<string, object> epChange = SafeRead.DictStrObj(changeDetails, "ep_change");

                            // The EP change and its before value come from "ep_change", while the
                            // after value comes from "enchantment_points".
                            returnstring = returnstring + "\n    Disenchanted " + disenchanted.Name + " for " + epChange["change"] + " EP (" + epChange["before"] + " before -> " + SafeRead.Int(changeDetails, "enchantment_points") + " after)";
                        }
                        else
                        {
                            returnstring = returnstring + "\n    Disenchanted " + disenchanted.Name + ". New EP is " + SafeRead.Int(changeDetails, "enchantment_points");
                        }

                    }
                    else
                    {
                        returnstring = returnstring + "\n    No item disenchanted (nothing in that slot)";
                    }
                }
            }

			if (rewards.ContainsKey("crafting_recipes"))
			{
                List<int> recipeIDs = SafeRead.ListInt(rewards, "crafting_recipes");
				// The divider is empty for the first recipe and then becomes a newline, so recipes
				// are separated from each other but not prefixed by a newline.
				string divider = string.Empty;
				foreach(int id in recipeIDs) {
					LootDef loot = CrusadersGameDataSet.Instance.GetLootDefByID(id);
					// The same rarity lookup as in crafting: RarityKeys is indexed by RarityValue
					// minus 1.
					returnstring += divider + "Crafting Recipe: " + loot.Name + " (" + CrusadersGameDataSet.Instance.GetTextDefineByKey(LootDef.RarityKeys[(int)loot.RarityValue-1]) + " Loot";
					if (loot.HeroID != 0)
					{
						returnstring += " for " + CrusadersGameDataSet.Instance.GetHeroDefByID(loot.HeroID).Name;
					}
					returnstring += ")";
					divider = "\n   ";
				}
			}

			// Only positive amounts of known materials are listed; zero, negative or unknown
			// entries are skipped.
			if (rewards.ContainsKey("crafting_materials"))
			{
				Dictionary<string,object> loot = SafeRead.DictStrObj(rewards, "crafting_materials");
				string divider = string.Empty;
				foreach (string key in loot.Keys)
				{
					int materialID = int.Parse(key);
					int add = SafeRead.Int(loot, key);
					if (add > 0)
					{
						CraftingMaterialDef materialDef = CrusadersGameDataSet.Instance.GetCraftingMaterialDefByID(materialID);
						if (materialDef != null)
						{
							returnstring += divider + materialDef.Name + " x" + add;
							divider = "\n   ";
						}
					}
				}
			}
            return returnstring;
        }

		/// <summary>
		/// Returns null when there is no "crafting_materials" key, which callers test for. If the
		/// key exists but no positive, known material is found, it returns "Received " followed by
		/// nothing.
		/// </summary>
		string GetCraftingMaterialsLoot(Dictionary<string, object> loot)
		{
			if (loot.ContainsKey("crafting_materials"))
			{
				string message = string.Empty;
				string divider = string.Empty;
				Dictionary<string,object> materials = SafeRead.DictStrObj(loot, "crafting_materials");
				foreach (string name in materials.Keys)
				{
					int materialID = int.Parse(name);
					int add = SafeRead.Int(materials, name);
					if (add > 0)
					{
						CraftingMaterialDef materialDef = CrusadersGameDataSet.Instance.GetCraftingMaterialDefByID(materialID);
						if (materialDef != null)
						{
							message += divider + materialDef.Name + " x" + add;
							// Materials here are joined by ", ", unlike the line-by-line layout
							// used in AnalyzeMissionRewards.
							divider = ", ";
						}
					}
				}
				return "Received " + message;
			}
			return null;
		}

        /// <summary>
        /// Describes one loot entry by checking keys in a fixed priority and returning the first
        /// match: gold, item, disenchanted duplicate, chest, buff, then materials. Anything else
        /// falls back to a generic phrase.
        /// </summary>
        string AnalyzeLoot(Dictionary<string, object> loot)
        {
            if( loot.ContainsKey("add_gold_amount"))
            {
                // The gold amount is read as a double and shortened by Utils.FormatBigNumber.
                return "Received " + Utils.FormatBigNumber(SafeRead.Double(loot, "add_gold_amount"), false) + " Gold";
            }

            if( loot.ContainsKey("add_item_id"))
            {
                LootDef lootDef = CrusadersGameDataSet.Instance.GetLootDefByID(SafeRead.Int( loot, "add_item_id"));
                HeroDef hero = null;
                if( lootDef.HeroID != 0 )
                {
                    hero = CrusadersGameDataSet.Instance.GetHeroDefByID(lootDef.HeroID);
                }

                return "Received Item: " + lootDef.Name + (hero != null ? " for " + hero.Name : string.Empty);
            }

            if( loot.ContainsKey("disenchant_item_id"))
            {
                // A duplicate item is named and marked as disenchanted rather than added.
                string returnString = "Received duplicate Item: " + CrusadersGameDataSet.Instance.GetLootDefByID(SafeRead.Int(loot, "disenchant_item_id")).Name + " and Disenchanted";

                if(loot.ContainsKey("new_disenchant_points"))
                {
                    int points = SafeRead.Int(loot, "new_disenchant_points");
                    int increase = SafeRead.Int(loot, "disenchant_amount");
                    // The earlier point total is rebuilt as new points minus the amount added. For
                    // example, 120 and 20 read "from 100 to 120".
                    returnString = returnString + " (Disenchantment Points from " + (points - increase) + " to " + points + ")";
                }

                // Any materials from the disenchant go on a second line.
                string recipes = GetCraftingMaterialsLoot(loot);
                if (recipes != null) {
					returnString = returnString + "\n" + recipes;
                }

                return returnString;
            }

            if ( loot.ContainsKey("loot_item") )
            {
                if(SafeRead.GetString(loot, "loot_item") == "rare_chest")
                {
                    // A rare chest with no "count" key counts as 1.
                    return "Received Rare Chest x" + (loot.ContainsKey("count") ? SafeRead.Int(loot, "count") : 1);
                }
                else if( SafeRead.GetString(loot, "loot_item") == "generic_chest")
                {
                    // A generic chest with an unknown type id returns nothing here and falls
                    // through to the buff checks below.
                    ChestTypeDef chestDef = CrusadersGameDataSet.Instance.GetChestTypeDefByID(SafeRead.Int(loot, "chest_type_id"));
                    if( chestDef != null)
                    {
                        return "Recieved " + chestDef.Name + " x" + SafeRead.Int(loot, "count");
                    }
                }


            }

            // -1 means no buff was found. "add_buff_id" is checked second, so when both keys exist
            // the active buff wins and is labelled "Active ".
            int buffID = -1;
            string active = string.Empty;

            if(loot.ContainsKey("add_inventory_buff_id"))
            {
                buffID = SafeRead.Int(loot, "add_inventory_buff_id");
            }

            if (loot.ContainsKey("add_buff_id"))
            {
                active = "Active ";

                buffID = SafeRead.Int(loot, "add_buff_id");
            }

            if(buffID != -1)
            {
                return "Received " + active + "Buff: " + CrusadersGameDataSet.Instance.GetBuffDefByID(buffID).Name;
            }

            // Reached only when no earlier key matched, and returns the same text
            // GetCraftingMaterialsLoot gives, including "Received " alone.
            if (loot.ContainsKey("crafting_materials"))
            {
				return GetCraftingMaterialsLoot(loot);
            }

            // Fallback for loot entries whose keys none of the checks above recognise.
            return "Received Some Loot";
        } 
	}
}
