/*
 * Tracks the loot items a user owns and keeps the game effects and formation abilities those items
 * grant in step with each hero's state. ReadData rebuilds the owned list from saved data, and
 * InitActive then applies account-wide loot and each hero's equipment. Later changes arrive
 * through bench events, Enable/DisableHeroEquipment, AddLoot and RemoveLoot, which all go through
 * the same add and remove helpers. Every effect object created is recorded per loot ID so it can
 * be removed later. Chest opening asks the server for results, applies the returned actions, and
 * turns each loot entry into a ChestLootDetails card to show or award.
 */
namespace CrusadersGame.User
{
    using System.Collections.Generic;
    using System.Linq;
    using CrusadersGame.Defs;
    using CrusadersGame.Effects;
    using CrusadersGame.FormationAbilities;
    using CrusadersGame.GameScreen;
    using Engine;
    using Engine.Network;
    using Engine.Utilities;
    using CGDS = CrusadersGame.Defs.CrusadersGameDataSet;
    using DE = Engine.Data.DataDef;

    /// <summary>
    /// Holds both the owned-loot list and the runtime bookkeeping of applied effects; the
    /// bookkeeping is only acted on between InitActive and ResetActive.
    /// </summary>
    public class UserLootHandler : UserDataHandler
    {
        /// <summary>
        /// Owned loot definitions; ReadData fills it with per-user copies, and AddLoot and
        /// RemoveLoot change it.
        /// </summary>
        private List<LootDef> currentLoot = new List<LootDef>();

        private CrusadersGameController controller;
        /// <summary>
        /// Set by InitActive and cleared by ResetActive; while false, SetHeroLootState does nothing
        /// and records no state.
        /// </summary>
        private bool inited;

        /// <summary>
        /// Last applied state per hero, kept separately for regular effects and formation
        /// abilities; a hero with no entry counts as both off.
        /// </summary>
        private Dictionary<Hero, HeroActivatedState> heroEquipmentActivated = new Dictionary<Hero, HeroActivatedState>();

        /// <summary>
        /// Effects and formation abilities created for each loot ID, so the remove helpers can find
        /// and undo exactly what was applied; entries of both kinds share one list and are told
        /// apart by Type.
        /// </summary>
        private Dictionary<int, List<ActiveLootEffect>> effectsByLootId = new Dictionary<int, List<ActiveLootEffect>>();

        // Used for lists of effects being removed.
        private HashSet<ActiveLootEffect> tmpRemovedEffectItems = new HashSet<ActiveLootEffect>();

        public UserLootHandler(UserData parentUser)
            : base(parentUser)
        {
        }


        public List<LootDef> CurrentLoot
        {
            get { return currentLoot; }
        }

        /// <summary>
        /// Subscribes to bench events on the active campaign, so it must run while
        /// ActiveCampaignData and its dispatcher exist.
        /// </summary>
        public override void Setup()
        {
            parentUser.ActiveCampaignData.EventDispatcher.HeroBenched += HeroBenched;
            parentUser.ActiveCampaignData.EventDispatcher.HeroUnbenched += HeroUnbenched;
        }

        /// <summary>
        /// Without a "loot" key the current list is kept as it is; otherwise the list is cleared
        /// and rebuilt from the entries.
        /// </summary>
        public override void ReadData(Dictionary<string, object> data)
        {
            if (!data.ContainsKey("loot"))
            {
                return;
            }

            currentLoot.Clear();

            List<Dictionary<string, object>> lootData = SafeRead.ListDictStrObj(data, "loot");

            foreach (var li in lootData)
            {
                // An entry with no "loot_id" is given -1 and skipped.
                int lootID = !li.ContainsKey("loot_id") ? -1 : SafeRead.Int(li, "loot_id");

                if (lootID == -1)
                {
                    continue;
                }

                // Works on a Copy() of the catalog definition, so ReadUserData writes this user's
                // fields onto the copy and not onto the shared catalog entry.
                LootDef def = CGDS.Instance.GetLootDefByID(lootID).Copy();

                def.ReadUserData(li);

                currentLoot.Add(def);
            }
        }

        /// <summary>
        /// Order matters: the controller and the inited flag must be set first, because the
        /// formation-ability helper uses controller.Formation and SetHeroLootState returns early
        /// while inited is false.
        /// </summary>
        public override void InitActive(CrusadersGameController controller)
        {
            this.controller = controller;
            inited = true;

            foreach (var l in currentLoot)
            {
                // Account-wide loot (HeroID 0) is applied straight away with a null target, which
                // the helpers resolve to the active campaign; hero-bound loot is applied in the
                // hero loop below.
                if (l.HeroID == 0)
                {
                    AddRegularLootEffects(l, null);
                    AddFormationAbilityLootEffects(l, null);
                }
            }

            foreach (var h in parentUser.HeroHandler.Heroes)
            {
                // Formation abilities are only on for heroes that are not benched; for example, a
                // benched hero with ShouldApplyEquipment true gets regular effects on and
                // formation abilities off.
                SetHeroLootState(h, h.ShouldApplyEquipment, h.ShouldApplyEquipment && !h.Benched);
            }
        }

        public override void ResetActive(CrusadersGameController controller)
        {
            // Applied effects and the per-hero state map are left as they are; only further state
            // changes are blocked until InitActive runs again.
            inited = false;
        }

        public override void ResetData()
        {
            heroEquipmentActivated.Clear();
        }

        private void HeroBenched(ActiveCampaignData act, Hero hero)
        {
            // Benching turns formation-ability loot off but leaves regular loot following
            // ShouldApplyEquipment.
            SetHeroLootState(hero, hero.ShouldApplyEquipment, false);
        }

        private void HeroUnbenched(ActiveCampaignData act, Hero hero)
        {
            SetHeroLootState(hero, hero.ShouldApplyEquipment, hero.ShouldApplyEquipment);
        }

        /// <summary>
        /// Compares the requested state with the recorded one and only toggles the half that
        /// differs, so a repeated call with the same flags adds nothing twice. For example, a
        /// recorded state of (true, true) and a call with (true, false) removes only the formation
        /// abilities. The new state is stored only when something changed, so a call with (false,
        /// false) for a hero with no entry does nothing.
        /// </summary>
        private void SetHeroLootState(Hero hero, bool regularLootActive, bool formationAbilityLootActive)
        {
            if (!inited)
            {
                return;
            }

            var changed = false;

            var activated = heroEquipmentActivated.ContainsKey(hero) ? heroEquipmentActivated[hero] : default(HeroActivatedState);

            if (regularLootActive != activated.RegularLoot)
            {
                changed = true;

                foreach (var l in hero.Loot)
                {
                    if (regularLootActive)
                    {
                        AddRegularLootEffects(l, hero);
                    }
                    else
                    {
                        RemoveRegularLootEffects(l);
                    }
                }
            }

            if (formationAbilityLootActive != activated.FormationAbilityLoot)
            {
                changed = true;

                foreach (var l in hero.Loot)
                {
                    if (formationAbilityLootActive)
                    {
                        AddFormationAbilityLootEffects(l, hero);
                    }
                    else
                    {
                        RemoveFormationAbilityLootEffects(l);
                    }
                }
            }

            if (changed)
            {
                heroEquipmentActivated[hero] = new HeroActivatedState()
                    {
                        RegularLoot = regularLootActive,
                        FormationAbilityLoot = formationAbilityLootActive,
                    };
            }
        }

        /// <summary>
        /// Regular effects always come on here, while formation abilities follow the bench state.
        /// </summary>
        public void EnableHeroEquipment(Hero hero)
        {
            SetHeroLootState(hero, true, !hero.Benched);
        }

        public void DisableHeroEquipment(Hero hero)
        {
            SetHeroLootState(hero, false, false);
        }


        /// <summary>
        /// Applies a newly gained loot item and marks it as new. Hero-bound loot is stored and
        /// announced with a hero-changed event, and its effects are only added for the halves
        /// already recorded as active for that hero; loot with HeroID 0 has its effects applied to
        /// the campaign at once and is not appended to currentLoot here.
        /// </summary>
        public void AddLoot(LootDef loot)
        {
            IEffectOwner target = parentUser.ActiveCampaignData;
            Hero hero = null;

            // Add loot to hero and fire an event if needed.
            if (loot.HeroID != 0)
            {
                hero = parentUser.ActiveCampaignData.HeroHandler.GetHeroByID(loot.HeroID);

                // Looks up catalog items for the same hero and slot with a strictly higher rarity;
                // equal rarity does not block the award.
                List<LootDef> higherRarityLoots = CGDS.Instance.LootDefines.Where(
                    l => l.HeroID == loot.HeroID && l.SlotID == loot.SlotID && l.RarityValue > loot.RarityValue).ToList();

                bool isDuplicate = false;
                foreach (LootDef iLoot in higherRarityLoots)
                {
                    // The award is refused if the user already owns any of those higher items; for
                    // example, owning a rarity-3 item for a slot makes a rarity-2 item for that
                    // slot return here with no list change, event or effects.
                    if (currentLoot.Select(l => l.ID).Contains(iLoot.ID))
                    {
                        isDuplicate = true;
                        break;
                    }
                }

                // Don't award the loot if there is already a higher rarity version.
                if (isDuplicate)
                {
                    return;
                }

                currentLoot.Add(loot);

                parentUser.ActiveCampaignData.EventDispatcher.FireHeroChanged(hero);

                target = hero;
            }

            // Apply the effects.
            if (hero == null || (heroEquipmentActivated.ContainsKey(hero) && heroEquipmentActivated[hero].RegularLoot))
            {
                AddRegularLootEffects(loot, target);
            }

            if (hero == null || (heroEquipmentActivated.ContainsKey(hero) && heroEquipmentActivated[hero].FormationAbilityLoot))
            {
                AddFormationAbilityLootEffects(loot, target);
            }

            loot.IsNewItem = true;
        }

        /// <summary>
        /// Creates one Effect per plain effect entry and adds it to the target. A null target
        /// resolves to the campaign, or to the owning hero when HeroID is nonzero.
        /// </summary>
        private void AddRegularLootEffects(LootDef loot, IEffectOwner target = null)
        {
            if (target == null)
            {
                target = parentUser.ActiveCampaignData;

                if (loot.HeroID != 0)
                {
                    target = parentUser.ActiveCampaignData.HeroHandler.GetHeroByID(loot.HeroID);
                }
            }

            if (!effectsByLootId.ContainsKey(loot.ID))
            {
                effectsByLootId[loot.ID] = new List<ActiveLootEffect>();
            }

            for (int i = 0; i < loot.Effects.Count; i++)
            {
                var ei = loot.Effects[i];

                var parser = new EffectActionParser(ei.EffectString, loot, null);

                // Entries whose effect string parses to an action, such as unlocking a formation
                // ability, are left to AddFormationAbilityLootEffects.
                if (parser.Action != EffectActionParser.ActionType.None)
                {
                    continue;
                }

                Effect eff;
                eff = new Effect(loot, ei.BaseEffectString, null, new EffectLevelingParam()
                {
                    Info = ei.EffectLevelInfo,
                    LevelSource = loot,
                    Growth = ei.LevelGrowth
                }, null);
                // The effect's Count follows the loot's Count at the moment it is created.
                eff.Count = loot.Count;

                parentUser.ActiveCampaignData.AddEffect(eff, target);

                effectsByLootId[loot.ID].Add(new ActiveLootEffect()
                    {
                        Type = LootEffectType.Effect,
                        EffectObject = eff,
                    });
            }
        }

        /// <summary>
        /// Counterpart of AddRegularLootEffects for entries whose action unlocks a formation
        /// ability; it builds a FormationAbility, gives it to the hero and records it under the
        /// loot ID. It needs InitActive to have set controller.
        /// </summary>
        private void AddFormationAbilityLootEffects(LootDef loot, IEffectOwner target = null)
        {
            if (target == null)
            {
                target = parentUser.ActiveCampaignData;

                if (loot.HeroID != 0)
                {
                    target = parentUser.ActiveCampaignData.HeroHandler.GetHeroByID(loot.HeroID);
                }
            }

            if (!effectsByLootId.ContainsKey(loot.ID))
            {
                effectsByLootId[loot.ID] = new List<ActiveLootEffect>();
            }

            for (int i = 0; i < loot.Effects.Count; i++)
            {
                var ei = loot.Effects[i];

                if (ei.ActionParser.Action == EffectActionParser.ActionType.UnlockFormationAbility)
                {
                    // A non-hero target ends the whole loop, so no later entries of this loot are
                    // handled for it.
                    if (!(target is Hero))
                    {
                        break;
                    }

                    var hero = (Hero)target;
                    var def = ei.ActionParser.GetAssociatedDef() as FormationAbilityDef;

                    if (def != null)
                    {
                        var fa = new FormationAbility(controller.Formation, parentUser.ActiveCampaignData, def);

                        // The ability takes its level from the loot and is marked blocked from
                        // duplication before the hero receives it.
                        fa.BlockedFromDuplication = true;
                        fa.AbilityLevelGrowth = ei.LevelGrowth;
                        fa.LevelSource = loot;

                        hero.AddFormationAbility(fa, controller.Formation, true);

                        effectsByLootId[loot.ID].Add(new ActiveLootEffect()
                            {
                                Type = LootEffectType.FormationAbility,
                                EffectObject = fa,
                            });
                    }
                }
            }
        }

        /// <summary>
        /// Takes the first matching entry out of currentLoot for hero-bound loot, fires a
        /// hero-changed event, then removes every recorded effect and formation ability for the
        /// loot's ID.
        /// </summary>
        public void RemoveLoot(LootDef loot)
        {
            IEffectOwner target = parentUser.ActiveCampaignData;

            if (loot.HeroID != 0)
            {
                Hero hero = parentUser.ActiveCampaignData.HeroHandler.GetHeroByID(loot.HeroID);

                for (int i = 0; i < currentLoot.Count; i++)
                {
                    if (currentLoot[i].ID == loot.ID)
                    {
                        currentLoot.RemoveAt(i);
                        break;
                    }
                }

                parentUser.ActiveCampaignData.EventDispatcher.FireHeroChanged(hero);

                target = hero;
            }

            RemoveRegularLootEffects(loot);
            RemoveFormationAbilityLootEffects(loot);
        }

        /// <summary>
        /// Matching items are collected during the loop and removed afterwards, because the list
        /// cannot be changed while it is being enumerated. The shared temporary set is cleared at
        /// the end even when the loot ID has no entry, so it is empty for the next call.
        /// </summary>
        private void RemoveRegularLootEffects(LootDef loot)
        {
            if (effectsByLootId.ContainsKey(loot.ID))
            {
                foreach (var oe in effectsByLootId[loot.ID])
                {
                    if (oe.Type == LootEffectType.Effect)
                    {
                        var e = (Effect)oe.EffectObject;

                        // Entries whose EffectObject is null are still dropped from the record,
                        // but no RemoveEffect call is made for them.
                        if (e != null)
                        {
                            parentUser.ActiveCampaignData.RemoveEffect(e);
                        }

                        tmpRemovedEffectItems.Add(oe);
                    }
                }

                effectsByLootId[loot.ID].RemoveRange(tmpRemovedEffectItems);
            }

            tmpRemovedEffectItems.Clear();
        }

        private void RemoveFormationAbilityLootEffects(LootDef loot)
        {
            if (effectsByLootId.ContainsKey(loot.ID))
            {
                foreach (var oe in effectsByLootId[loot.ID])
                {
                    if (oe.Type == LootEffectType.FormationAbility)
                    {
                        var fa = (FormationAbility)oe.EffectObject;
                        // An ability whose hero cannot be found, or a null ability, is dropped
                        // from the record without calling RemoveFormationAbility.
                        var hero = parentUser.HeroHandler.GetHeroByID(loot.HeroID);

                        if (fa != null && hero != null)
                        {
                            hero.RemoveFormationAbility(fa);
                        }

                        tmpRemovedEffectItems.Add(oe);
                    }
                }

                effectsByLootId[loot.ID].RemoveRange(tmpRemovedEffectItems);
            }

            tmpRemovedEffectItems.Clear();
        }

        // Returns the amount of item of the given LootDef the user has.
        public int GetLootCount(LootDef def)
        {
            foreach (var l in currentLoot)
            {
                if (l.ID == def.ID)
                {
                    return l.Count;
                }
            }

            return 0;
        }

        #region Chest Loot

        /// <summary>
        /// Adds the disenchant points to the loot's hero and fires an enchanted event; it looks the
        /// hero up from loot.HeroID and uses the result directly.
        /// </summary>
        private void DisenchantLoot(LootDef loot, int ep)
        {
            Hero hero = parentUser.ActiveCampaignData.HeroHandler.GetHeroByID(loot.HeroID);

            hero.LocalDisenchantPoints += ep;

            parentUser.ActiveCampaignData.EventDispatcher.FireHeroEnchanted(hero);
            SoundPlayer.Instance.PlaySound(86, 0.5f, true);
        }

        public List<LootDef> GetLootByHeroID(int heroID)
        {
            return currentLoot.Where(lootDef => lootDef.HeroID == heroID).ToList();
        }

        /// <summary>
        /// Queries the combined "silver_chest_gold_find" effect value, starting from 1.0 and
        /// combining effects by multiplication; it scales gold for normal and generic chests.
        /// </summary>
        private double GetSilverChestGoldMultiplier()
        {
            return parentUser.ActiveCampaignData.Effects.GetSingleEffectValue(
                                        "silver_chest_gold_find",
                                        null, 1.0, EffectCombineMode.Multiplicative,
                                        new EffectQueryParams(null, false, true, true, false, true, null), null);
        }

        /// <summary>
        /// The gold figure is the idle gold rate for 5 units; normal chests scale it by the silver
        /// multiplier and rare chests send it unscaled. The server response is handled by
        /// ProcessChestLoot with the caller's callback.
        /// </summary>
        public void GetChestLoot(bool isRare, int count, System.Action<List<ChestLootDetails>> callback)
        {
            double rate = parentUser.ActiveCampaignData.CalculateIdleGoldRate(5, false);

            RequestResponse rr = delegate(Dictionary<string, object> details)
            {
                this.ProcessChestLoot(details, callback);
            };

            if (isRare)
            {
                ServerRequests.Instance.GetRareChestLoot(rr, rate, count);
            }
            else
            {
                ServerRequests.Instance.GetNormalChestLoot(rr, rate * GetSilverChestGoldMultiplier(), count);
            }
        }

        public void OpenGenericChest(ChestTypeDef chestDef, int count, System.Action<List<ChestLootDetails>> callback)
        {
		    // Gold is the amount gained over 5.0 units; chests whose details have a
		    // "gold_is_quantum" key keep it unscaled, others recompute it and apply the silver
		    // multiplier. The value is cast to int before it is sent.
		    double goldAmount = parentUser.ComputeGoldGainedOverTime(5.0, true);

            if (!chestDef.Details.ContainsKey("gold_is_quantum")) 
                goldAmount = parentUser.ComputeGoldGainedOverTime(5.0, true) * GetSilverChestGoldMultiplier();

            ServerRequests.Instance.OpenGenericChest((int) goldAmount, chestDef.ID, delegate(Dictionary<string, object> details)
            {
                this.ProcessChestLoot(details, callback);
            }, count);
        }

        /// <summary>
        /// Handles a chest response: it finds the chest type for analytics, applies the server
        /// actions through ReadActions, sends an analytics event, then builds the cards from
        /// "loot_details". The callback gets the list before Utils.Shuffle runs on it.
        /// </summary>
        public List<ChestLootDetails> ProcessChestLoot(
            Dictionary<string, object> lootDetails, System.Action<List<ChestLootDetails>> callback = null)
        {
            int chestType = -1;
            // Captured before ReadActions runs, so it holds the chest count from before the
            // server's actions are applied.
            int oldChestCount = parentUser.ChestHandler.RareLootChests;

            List<Dictionary<string, object>> actions = SafeRead.ListDictStrObj(lootDetails, "actions");

            // Check the chest type so that we can send a different analytics event for it (last action).
            if (actions.Count > 0)
            {
                foreach (Dictionary<string, object> action in actions)
                {
                    // If several actions update a chest count, the last one sets chestType and the
                    // count taken before the actions.
                    if (action.ContainsKey("action") && SafeRead.GetString(action, "action") == "update_chest_count")
                    {
                        chestType = SafeRead.Int(action, "chest_type_id");
                        oldChestCount = parentUser.ChestHandler.GetChestCount(chestType);
                    }
                }
            }

            parentUser.ReadActions(lootDetails);

            if (lootDetails.ContainsKey("rare_chests_remaining"))
            {
                // When the response reports "rare_chests_remaining", the analytics event gets that
                // value minus the count captured before the actions, and is only sent when the two
                // differ.
                int oldCount = SafeRead.Int(lootDetails, "rare_chests_remaining");

                if (oldCount != oldChestCount)
                {
                    parentUser.AnalyticsHandler.SendJeweledChestOpened(oldCount - oldChestCount, "Open chests screen");
                }
            }
            else if (chestType != -1)
            {
                ChestTypeDef def = CGDS.Instance.GetChestTypeDefByID(chestType);

                if (def.IsPremium)
                {
                    // Read after ReadActions, so the difference sent is the premium chest count
                    // after the actions minus the count before them.
                    int oldCount = parentUser.ChestHandler.GetChestCount(def.ID);

                    parentUser.AnalyticsHandler.SendEventJeweledChestOpened(oldCount - oldChestCount, "Open chests screen");
                }
            }

            List<ChestLootDetails> lootToShow;

            if (lootDetails != null && lootDetails.ContainsKey("loot_details"))
            {
                lootToShow = ProcessChestLoot(SafeRead.ListDictStrObj(lootDetails, "loot_details"));
            }
            else
            {
                lootToShow = new List<ChestLootDetails>();
            }

            if (callback != null)
            {
                callback(lootToShow);
            }

            Utils.Shuffle(lootToShow);

            return lootToShow;
        }

        // Process multiple chest loot to return a list of ChestLootDetails which can be used to display them all
        // and award the gold.
        public List<ChestLootDetails> ProcessChestLoot(List<Dictionary<string, object>> lootDetails)
        {
            List<ChestLootDetails> lootToAward = new List<ChestLootDetails>();

            foreach (var ld in lootDetails)
            {
                bool showPresent = !ld.ContainsKey("show_present") || SafeRead.Bool(ld, "show_present");

                if (showPresent)
                {
                    lootToAward.Add(new ChestLootDetails(parentUser.ActiveCampaignData, ld));
                }
                else
                {
                    ChestLootDetails loot = new ChestLootDetails(parentUser.ActiveCampaignData, ld);

                    AddChestLoot(loot);
                }
            }

            return lootToAward;
        }

        /// <summary>
        /// Awards each card and then refreshes the displayed values once, after all of them.
        /// </summary>
        public void AddChestLoots(List<ChestLootDetails> lootToAward)
        {
            foreach (ChestLootDetails ld in lootToAward)
            {
                AddChestLoot(ld);
            }

            parentUser.ActiveCampaignData.DisplayValuesUpdated(true);
        }

        /// <summary>
        /// Applies each kind of reward the card holds; one card can carry several, and each field
        /// is checked on its own.
        /// </summary>
        private void AddChestLoot(ChestLootDetails lootDetails)
        {
            // Handle the gold action.
            if (lootDetails.AddGoldAmount > 0)
            {
                parentUser.ActiveCampaignData.AddGold(lootDetails.AddGoldAmount, true);
            }

            // Handle an award loot action.
            if (lootDetails.AddLootID > 0)
            {
                // This is the shared catalog definition, not a copy, so AddLoot stores this
                // instance and the trinket increment below changes it.
                LootDef loot = CGDS.Instance.GetLootDefByID(lootDetails.AddLootID);

                AddLoot(loot);

                // Increased trinket count in case the user already has one.
                if (loot.IsTrinket)
                {
                    loot.Count++;
                }

                parentUser.EventDispatcher.FireLootGained(loot);
            }

            // Handle a remove loot action.
            if (lootDetails.RemoveLootID > 0)
            {
                // A removal first credits the disenchant points to the hero and then removes the
                // loot; a disenchant without removal only credits the points and keeps the item.
                LootDef loot = CGDS.Instance.GetLootDefByID(lootDetails.RemoveLootID);

                DisenchantLoot(loot, lootDetails.EnchantmentPoints);
                RemoveLoot(loot);
            }
            else if (lootDetails.DisenchantLootID > 0)
            {
                LootDef loot = CGDS.Instance.GetLootDefByID(lootDetails.DisenchantLootID);

                DisenchantLoot(loot, lootDetails.EnchantmentPoints);
            }

            // Handle an add buff action.
            if (lootDetails.AddBuffID > 0)
            {
                parentUser.BuffHandler.AddBuffInventory(lootDetails.AddBuffID, 1);
            }

            // Handle an active buff action.
            if (lootDetails.AddActiveBuffID > 0)
            {
                parentUser.BuffHandler.AddActiveBuff(lootDetails.AddActiveBuffID);
            }

            // Handle crafting materials
            if (lootDetails.CraftingMaterials != null)
            {
                foreach (Pair<CraftingMaterialDef, int> m in lootDetails.CraftingMaterials)
                {
                    parentUser.CraftingHandler.AddCraftingMaterial(m.First, m.Second);
                }
            }
        }
        #endregion

        /// <summary>
        /// Counts owned loot matching the predicate over the live list.
        /// </summary>
        public int CountLoot(System.Func<LootDef, bool> predicate)
        {
            return this.CurrentLoot.Count(predicate);
        }

        /// <summary>
        /// One chest result card built from a server loot entry; the ID properties say which
        /// rewards AddChestLoot should apply, and the inherited card fields drive its display.
        /// </summary>
        public class ChestLootDetails : ChestCardDef
        {
            public int EnchantmentPoints;

            private ChestLootDetails()
            {
                this.CardRarity = Rarity.Common;
                this.ChestCardType = CardType.Gold;
                this.IsChest = false;
                this.ChestTypeDefID = 0;
                this.ChestCount = 0;
                this.AddGoldAmount = 0;
                this.CraftingMaterials = null;
                this.AddLootID = 0;
                this.RemoveLootID = 0;
                this.DisenchantLootID = 0;
                this.AddBuffID = 0;
                CardLootAction = "none";
            }

            /// <summary>
            /// Reads the fields in a fixed order: the chest and item keys call CopyDetails with the
            /// card of the referenced loot or buff, in the order add item, disenchant item,
            /// inventory buff, active buff. A gold amount then sets the gold type, name,
            /// description, effects and graphic itself.
            /// </summary>
            public ChestLootDetails(ActiveCampaignData activeCampaign, Dictionary<string, object> data)
            {
                CardLootAction = SafeRead.GetString(data, "loot_action");

                if (data.ContainsKey("rarity"))
                {
                    CardRarity = DE.ReadEnum<Rarity>(SafeRead.Int(data, "rarity"), Rarity.Common);
                }

                if (CardLootAction == "rare_chest" || CardLootAction == "generic_chest")
                {
                    IsChest = true;

                    if (CardLootAction == "rare_chest")
                    {
                        // "rare_chest" uses a fixed chest type ID instead of reading
                        // "chest_type_id" as "generic_chest" does.
                        ChestTypeDefID = 2;
                    }
                    else
                    {
                        ChestTypeDefID = SafeRead.Int(data, "chest_type_id");
                    }

                    ChestCount = SafeRead.Int(data, "count");                    
                }

                if (data.ContainsKey("add_item_id"))
                {
                    AddLootID = SafeRead.Int(data, "add_item_id");
                    LootDef loot = CGDS.Instance.GetLootDefByID(AddLootID);
                    CopyDetails(loot.GetChestCardDef(activeCampaign));


                }

                if (data.ContainsKey("remove_item_id"))
                {
                    RemoveLootID = SafeRead.Int(data, "remove_item_id");
                }

                if (data.ContainsKey("disenchant_item_id"))
                {
                    DisenchantLootID = SafeRead.Int(data, "disenchant_item_id");
                    LootDef disenchantLoot = CGDS.Instance.GetLootDefByID(DisenchantLootID);
                    CopyDetails(disenchantLoot.GetChestCardDef(activeCampaign));
                }

                if (data.ContainsKey("add_inventory_buff_id"))
                {
                    AddBuffID = SafeRead.Int(data, "add_inventory_buff_id");
                    BuffDef buff = CGDS.Instance.GetBuffDefByID(AddBuffID);
                    CopyDetails(buff.GetChestCardDef(activeCampaign));
                }

                if (data.ContainsKey("add_buff_id"))
                {
                    AddActiveBuffID = SafeRead.Int(data, "add_buff_id");
                    BuffDef activeBuff = CGDS.Instance.GetBuffDefByID(AddActiveBuffID);
                    CopyDetails(activeBuff.GetChestCardDef(activeCampaign));
                }

                if (data.ContainsKey("add_gold_amount"))
                {
                    AddGoldAmount = SafeRead.Double(data, "add_gold_amount");
                    ChestCardType = CardType.Gold;
                    CardName = "Gold";
                    CardDescription = "A hefty bag of gold!";
                    CardEffects = ChestCardDef.BasicEffectString(
                        "Gain " + Utils.FormatBigNumber(AddGoldAmount) + " Gold Coins");
                    CardGraphic = 1260;
                    // The graphic is chosen from the gold amount with strict thresholds checked
                    // from largest down; for example, 5e6 is above 1e5 but not 1e8, so it gets
                    // 1262, and exactly 1e3 keeps 1260.
                    if (AddGoldAmount > 1e14)
                    {
                        CardGraphic = 1265;
                    }
                    else if (AddGoldAmount > 1e11)
                    {
                        CardGraphic = 1264;
                    }
                    else if (AddGoldAmount > 1e8)
                    {
                        CardGraphic = 1263;
                    }
                    else if (AddGoldAmount > 1e5)
                    {
                        CardGraphic = 1262;
                    }
                    else if (AddGoldAmount > 1e3)
                    {
                        CardGraphic = 1261;
                    }
                }

                if (data.ContainsKey("crafting_materials"))
                {
                    this.CraftingMaterials = new List<Pair<CraftingMaterialDef, int>>();

                    var craftingMats = SafeRead.DictStrObj(data, "crafting_materials");
                    // Keys are material IDs in text form; int.Parse throws a FormatException for a
                    // key that is not a whole number.
                    foreach (string idx in craftingMats.Keys)
                    {
                        int craftingMatID = int.Parse(idx);
                        int count = SafeRead.Int(craftingMats, idx);

                        this.CraftingMaterials.Add(new Pair<CraftingMaterialDef, int>(CGDS.Instance.GetCraftingMaterialDefByID(craftingMatID), count));
                    }
                }
                if (data.ContainsKey("disenchant_amount"))
                {
                    this.EnchantmentPoints = SafeRead.Int(data, "disenchant_amount");
                }
                string subTag = "";
                // Loot cards are tagged by rarity number alone, other cards by their item and buff
                // IDs; for example, a gold-only card gets "Gold_0_0_0".
                if (this.ChestCardType == CardType.Loot)
                    subTag = "" + (int)this.CardRarity;
                else
                    subTag = this.AddLootID + "_" + this.DisenchantLootID + "_" + this.AddBuffID;
                this.ChestActionTag = ChestCardType + "_" + subTag;
            }

            public double AddGoldAmount { get; internal set; }

            public int AddLootID { get; internal set; }

            public int RemoveLootID { get; internal set; }

            public int DisenchantLootID { get; internal set; }

            public int AddBuffID { get; internal set; }

            public int AddActiveBuffID { get; internal set; }

            public List<Pair<CraftingMaterialDef, int>> CraftingMaterials { get; internal set; }

            public bool IsChest { get; internal set; }

            public int ChestTypeDefID { get; internal set; }

            public int ChestCount { get; internal set; }

            /// <summary>
            /// True for any card that names a removed or disenchanted item.
            /// </summary>
            public bool IsFromRemovedLoot { get { return this.RemoveLootID != 0 || this.DisenchantLootID != 0; } }

            /// <summary>
            /// Turns the materials into display cards: with asSingleItemCards a material with count
            /// 3 gives three cards of amount 1, otherwise one card of amount 3. A card with no
            /// materials gives an empty list.
            /// </summary>
            public List<ChestCardDef> GetCraftingMaterialCards(ActiveCampaignData activeCampaign, bool asSingleItemCards)
            {
                List<ChestCardDef> cards = new List<ChestCardDef>();

                if (this.CraftingMaterials == null)
                {
                    return cards;
                }

                foreach (Pair<CraftingMaterialDef, int> cm in this.CraftingMaterials)
                {
                    if (asSingleItemCards)
                    {
                        for (int i = 0; i < cm.Second; i++)
                        {
                            var chestCard = cm.First.GetChestCardDef(activeCampaign);
                            chestCard.CardMaterialAmount = 1;
                            cards.Add(chestCard);
                        }
                    }
                    else
                    {
                        var chestCard = cm.First.GetChestCardDef(activeCampaign);
                        chestCard.CardMaterialAmount = cm.Second;
                        cards.Add(chestCard);
                    }
                }

                return cards;
            }
        }

        /// <summary>
        /// Type says which kind EffectObject holds (Effect or FormationAbility); the remove helpers
        /// cast on that pairing.
        /// </summary>
        private struct ActiveLootEffect
        {
            public LootEffectType Type;
            public object EffectObject;
        }

        /// <summary>
        /// The default value (both false) stands for a hero with nothing applied.
        /// </summary>
        private struct HeroActivatedState
        {
            public bool RegularLoot;
            public bool FormationAbilityLoot;
        }

        private enum LootEffectType
        {
            Effect,
            FormationAbility,
        }
    }
}
