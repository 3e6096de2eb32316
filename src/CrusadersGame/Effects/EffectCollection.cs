/*
 * Stores effects by key for one owner and turns them into numbers for named outputs such as DPS,
 * click damage, gold and cooldown. The static constructor registers amount functions by name and
 * builds an ordered chain of EffectApplicationGroup objects for each output type. GetEffectValue
 * walks a chain and gathers matching effects from this collection and its active parents into a
 * shared static pool of EffectApplication records. It then folds each group into a running value.
 * Each child collection subscribes to its parent's add, remove and amount-changed events and
 * re-raises them. It also calls per-key callbacks registered under an effect key or under any
 * output that uses that key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Engine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.FormationAbilities;
using CrusadersGame.GameUtils;

namespace CrusadersGame.Effects
{
  /// <summary>
  /// Static state is shared by every instance: the amount functions, the output chains, the
  /// callback key lists and the application pool. Per-instance state is the effect lists, the
  /// callbacks, the hero tracking and the parent link.
  /// </summary>
  public class EffectCollection
  {
    /// <summary>
    /// Signature for callbacks registered with AddCallback. CallCallbacks passes the collection
    /// that actually holds the effect, which is an ancestor when the event came up through the
    /// parent chain.
    /// </summary>
    public delegate void EventCallback(EventCallbackType type, Effect effect, EffectCollection collection);
    public enum EventCallbackType
    {
      Added = 0,
      Removed = 1
    }
    /// <summary>
    /// Raised after an effect is added locally, and re-raised for every add heard from the parent,
    /// so a listener on a leaf hears adds anywhere up its chain. The first argument is the
    /// collection holding the effect, except in SetParent and FireCallbacksForAllLocalEffects,
    /// which pass this collection.
    /// </summary>
    public EffectCollection.EffectEvent EffectAdded;
    /// <summary>
    /// Counterpart of EffectAdded for removals, forwarded from parents the same way. ClearEffects
    /// and Remove do not raise it.
    /// </summary>
    public EffectCollection.EffectEvent EffectRemoved;
    /// <summary>
    /// Raised by FireEffectAmountChanged and forwarded down from parents. Unlike add and remove, it
    /// does not go through the per-key callbacks.
    /// </summary>
    public EffectCollection.EffectEvent EffectAmountChanged;
    /// <summary>
    /// Handed to CustomProcessing functions in GetSingleEffectValue and GetEffectValue, and to
    /// nothing else in this class.
    /// </summary>
    protected ActiveCampaignData activeCampaign;
    /// <summary>
    /// Passed as the owner argument to Effect.GetEffectValue for every record combined by this
    /// collection. It is also stored in each record this collection adds to a query.
    /// </summary>
    protected IEffectOwner owner;
    /// <summary>
    /// Invoked with no arguments whenever any hero that is the Source of at least one local effect
    /// raises OnStatusChanged. trackHeroStatuses reference-counts the subscription.
    /// </summary>
    public Action OnHeroStatusChanged;
    /// <summary>
    /// Assigned only inside SetParent, which keeps the event subscriptions on the parent in step
    /// with this field.
    /// </summary>
    private EffectCollection parent;
    public delegate void EffectEvent(EffectCollection collection, Effect effect);
    /// <summary>
    /// Static pool shared by every collection. Each record's Index equals its position in this
    /// list, which lets EffectApplicationSet describe a batch of records as a plain index range.
    /// </summary>
    private static List<EffectApplication> cachedApplications = new List<EffectApplication>();
    /// <summary>
    /// Next free slot in cachedApplications. It is reset to 0 only when the outermost application
    /// call exits.
    /// </summary>
    private static int cachedApplicationsUsed = 0;
    /// <summary>
    /// Nesting depth of EnterApplicationCall. Amount functions can start nested queries, and the
    /// records handed out to an outer query must survive them.
    /// </summary>
    private static int applicationCallEntries = 0;

    /// <summary>
    /// In C#, static field initializers run before this body. So amountFunctionByName,
    /// groupsByOutputType and callbacksByKey already exist here even though they are declared
    /// further down. SetAmountFunction keeps the first function registered for a name, so a second
    /// registration of the same name here would be ignored.
    /// </summary>
    static EffectCollection()
    {
      SetAmountFunction("hero_dps_percent", HeroDPSPercent);
      SetAmountFunction("target_hero_dps", TargetHeroDPS);
      SetAmountFunction("step_levels", StepLevels);
      SetAmountFunction("monsters_on_screen", MonstersOnScreen);
      SetAmountFunction("monsters_on_screen_max", MonstersOnScreenMax);
      SetAmountFunction("draw_power_to", DrawPowerTo);
      SetAmountFunction("surplus_cooldown", SurplusCooldown);
      SetAmountFunction("per_tagged_crusader", PerTaggedCrusader);
      SetAmountFunction("per_tagged_crusader_limit", PerTaggedCrusaderLimit);
      SetAmountFunction("per_any_tagged_crusader", PerAnyTaggedCrusader);
      SetAmountFunction("per_target_crusader", PerTargetCrusader);
      SetAmountFunction("attacking_monsters", AttackingMonsters);
      SetAmountFunction("attacking_monsters_no_hero_id", AttackingMonstersNoHeroId);
      SetAmountFunction("attacking_monsters_col", AttackingMonstersColumn);
      SetAmountFunction("crit_chance", CritChance);
      SetAmountFunction("full_equip", FullEquipment);
      SetAmountFunction("buffed_from_formation_ability", BuffedFromFormationAbility);
      SetAmountFunction("reduce_per_tagged_crusader", ReducePerTaggedCrusader);
      SetAmountFunction("amount_plus_tag_reduce", AmountPlusTagReduce);
      SetAmountFunction("monsters_killed", MonstersKilled);
      SetAmountFunction("distance_from_center", DistanceFromCenter);
      SetAmountFunction("minus_distance_from_center", MinusDistanceFromCenter);
      SetAmountFunction("num_epics", NumEpics);
      SetAmountFunction("num_legendaries", NumLegendaries);
      SetAmountFunction("num_seat_epics", NumSeatEpics);
      SetAmountFunction("per_100_areas", Per100Areas);
      SetAmountFunction("per_areas", PerAreasMult);
      SetAmountFunction("increase_decrease_by_tags", IncreaseDecreasePerTaggedCrusader);
      SetAmountFunction("per_xp_point", PerXPPoint);
      SetAmountFunction("additional_per_any_tagged_crusader", AdditionalPerAnyTaggedCrusader);
      SetAmountFunction("per_hero_death", PerHeroDeath);
      SetAmountFunction("per_click_or_change_area_seconds", PerClickOrChangeAreaSeconds);
      SetAmountFunction("target_hero_dps_transfered", TargetHeroDPSTransfered);
      SetAmountFunction("with_eiralon_buff", WithEiralonBuff);
      SetAmountFunction("plus_ability_bonus", PlusAbilityBonus);
      SetAmountFunction("minus_monsters_killed", MinusMonstersKilled);
      SetAmountFunction("target_crusaders_minmax", TargetCrusadersMinMax);
      SetAmountFunction("per_empty_slot", PerEmptySlot);
      SetAmountFunction("per_any_loot_item", PerAnyLootItem);
      SetAmountFunction("per_any_trinket_item", PerAnyTrinketItem);
      SetAmountFunction("per_col_ahead", PerColAhead);
      SetAmountFunction("if_monster_has_fa", IfMonsterHasFA);
      SetAmountFunction("per_monster_with_fa", PerMonsterWithFA);
      SetAmountFunction("per_dead_crusader", PerDeadCrusader);
      SetAmountFunction("per_nine_lives_used", PerNineLivesUsed);
      SetAmountFunction("per_cotu_effect", PerCOTUEffect);
      SetAmountFunction("per_monster_with_royal_command", PerMonsterWithRoyalCommand);
      SetAmountFunction("if_has_royal_command", IfHasRoyalCommand);
      SetAmountFunction("percent_parent_fa_amount", PercentParentFAAmount);
      SetAmountFunction("if_not_clicked", IfNotClicked);
      SetAmountFunction("per_unique_tag_duplicates_reduce", PerUniqueTagDuplicatesReduce);
      SetAmountFunction("per_unique_tag_capped_100", PerUniqueTagCapped100);
      SetAmountFunction("per_dead_hero_mult", PerDeadHeroMult);
      SetAmountFunction("div_by_target_crusaders", DivByTargetCrusaders);
      SetAmountFunction("per_hero_with_fa", PerHeroWithFA);
      SetAmountFunction("per_hero_not_with_fa", PerHeroNotWithFA);
      SetAmountFunction("if_attacking_target", IfAttackingTarget);
      SetAmountFunction("per_dragon", PerDragon);
      SetAmountFunction("per_areas_unlocked", PerAreasUnlocked);
      SetAmountFunction("per_areas_unlocked_negative", PerAreasUnlockedNegative);
      SetAmountFunction("per_source_fa_buff", PerSourceFABuff);
      SetAmountFunction("percent_of_storm_rider", PercentOfStormRider);
      SetAmountFunction("per_most_fa_buffs_limit_100", PerMostFABuffsLimit100);
      SetAmountFunction("per_abilities_effect_instances", PerAbilitiesEffectInstances);

      //
      //Affects the hero's DPS. This effect may look complecated but is helpful for debugging. It works like this:
      //1.) Get all global effects from all heroes and check if multiply sources stack (hero_dps_multiplier_mult, hero_dps_multiplier_reduce,etc)
      //2.) Get all effects for the hero and check if multiply sources stack (hero_dps_multiplier_mult, hero_dps_multiplier_reduce,etc)
      //3.) Add the results of all sources of hero_dps_multiplier_add and hero_dps_multiplier_add_reduce together and multiply in with the previous results 
      //4.) Add up all categorical add effects (hero_dps_mult_by_tag_additive, hero_dps_mult_increased_by_tag_additive) and multiply
      //5.) Do the Pool based dps multipliers (hero_dps_multiplier_reduce_pooled, hero_dps_multiplier_pooled) which get combined together and then multiplied to the final results.
      //5.1) If there multiple effects of the same pool the last one added overrides all other ones
      //6.) Do global DPS multiplier effects that can stack based on the number of heroes on the formation (global_dps_multiplier_add)
      //
      GlobalDpsMult = new EffectApplicationGroup(EffectCombineMode.Multiplicative, EffectCombineMode.Multiplicative, null,
        "global_dps_multiplier_mult",
        "global_dps_multiplier_reduce",
        "surplus_cooldown_inc_dps",
        "crit_chance_inc_dps",
        "attacking_monsters_global_dps_mult",
        "attacking_monsters_col_global_dps_mult",
        "stack_dps_mult_per_clk",
        "global_dps_reduce_per_interval",
        "health_for_global_dps_multiplier_mult",
        "global_dps_multiplier_mult_per_monster_killed",
        "global_dps_mult_per_target_additive",
        "monsters_on_screen_global_dps_mult_additive",
        "global_dps_mult_per_dead_crusader",
        "global_dps_mult_per_nine_lives",
        "global_dps_mult_reduced_by_amount_plus_tag",
        "global_dps_mult_by_tag_additive",
        "global_dps_mult_per_hero_xp_additive",
        "global_passive_dps_multiplier_mult",
        "global_legendary_dps_multiplier",
        "global_dps_multiplier_mult_per_unique_tag",
        "global_dps_multiplier_reduce_per_unique_tag",
        "global_dps_multiplier_per_fa_target_additive",
        "global_dps_multiplier_per_fa_nontarget_additive",
        "global_dps_multiplier_mult_per_areas_unlocked",
        "global_dps_multiplier_decrease_per_areas_unlocked",
        "global_dps_multiplier_reduce_per_most_buffs",
        "global_dps_multiplier_per_fa_effect");
      // Every listed effect is multiplied into one factor. Strings with a parenthesized suffix are
      // passed as given. The group's EffectKeysWithAmountTags pairs decide which effect key and
      // amount tag each entry reads. SetupEffectChain registers every tag other than "amount" with
      // EffectDef.
      HeroDpsMult = new EffectApplicationGroup(EffectCombineMode.Multiplicative, EffectCombineMode.Multiplicative, null,
        "hero_dps_multiplier_mult",
        "hero_dps_multiplier_reduce",
        "hero_level_dps_mult(mult)",
        "absorb_and_buff_dps_percent(buff)",
        "draw_power_to",
        "draw_power_from",
        "target_hero_dps_multiplier_mult",
        "targets_with_tag_hero_dps_mult",
        "targets_with_tag_hero_dps_reduce",
        "monsters_on_screen_hero_dps_mult",
        "monsters_on_screen_hero_dps_reduce",
        "full_equip_dps_mult",
        "buffed_from_formation_ability",
        "hero_dps_mult_reduced_by_tag",
        "attacking_monsters_hero_dps_mult",
        "dist_from_center_hero_dps_mult_reduce",
        "hero_epics_dps_mult",
        "seat_hero_epics_dps_mult",
        "hero_dps_mult_increase_by_tag_reduced_by_tag",
        "hero_dps_mult_per_target_crusader",
        "hero_dps_mult_divided_by_target_crusaders",
        "transfer_dps(transfer)",
        "health_for_hero_dps_multiplier_mult",
        "hero_dps_multiplier_mult_plus_ability_bonus",
        "other_targets_with_tag_hero_dps_mult",
        "hero_dps_reduce_minus_dist_from_source",
        "dist_from_center_hero_dps_multiplier_mult",
        "hero_dps_multiplier_mult_per_empty_slot",
        "hero_dps_multiplier_mult_per_item_rarity",
        "hero_dps_multiplier_mult_per_trinket_rarity",
        "hero_dps_multiplier_mult_per_col_ahead",
        "hero_dps_multiplier_mult_per_cotu_effect",
        "hero_dps_mult_per_dead_crusader",
        "hero_dps_mult_per_dragon",
        "hero_dps_mult_per_source_buff",
        "hero_dps_mult_from_storm_rider");
      // Internal mode Additive with Multiplicative output: the effects fold additively, then
      // GetEffectValue turns the total into a factor. A folded total of 20 multiplies the running
      // DPS by 1.2, and a total of -30 multiplies it by 0.7.
      HeroDpsMultAdd = new EffectApplicationGroup(EffectCombineMode.Additive, EffectCombineMode.Multiplicative, null,
        "hero_dps_multiplier_add",
        "hero_dps_multiplier_add_reduce",
        "hero_dps_mult_by_tag_additive",
        "hero_dps_mult_increased_by_tag_additive",
        "revive_with_dps_reduction");
      // Effects sharing a PoolName fold together. Each pool total t then contributes a factor of
      // (1 + t/100), and separate pools multiply with each other.
      HeroDpsMultPools = new EffectApplicationGroup(EffectCombineMode.MultiplicativeAddPools, EffectCombineMode.Multiplicative, null,
        "hero_dps_multiplier_reduce_pooled",
        "hero_dps_multiplier_pooled");
      // Uses the same pooled mode as HeroDpsMultPools. It comes after the hero groups in the
      // chain, but every step is a multiplication, so its position does not change the product.
      GlobalDpsMultAdd = new EffectApplicationGroup(EffectCombineMode.MultiplicativeAddPools, EffectCombineMode.Multiplicative, null,
        "global_dps_multiplier_add",
        "global_dps_reduce_per_area_kill",
        "global_dps_mult_fa_amount_percent");
      // Additive in and additive out, and last in the hero_dps_mod chain. Its total is added after
      // all multiplier groups have run, so none of them scale it.
      HeroDpsAdd = new EffectApplicationGroup(EffectCombineMode.Additive, EffectCombineMode.Additive, null,
        "add_hero_percent_dps",
        "receive_transfered_dps(buff)");

      // The group order is the evaluation order in GetEffectValue. Each multiplicative group
      // scales the running value, and HeroDpsAdd is added last. GlobalDpsMult and GlobalDpsMultAdd
      // are reused by the next chain. SetupEffectChain writes OutputType on each group, so those
      // two end up carrying the later output name. Their keys also get callback entries for both
      // outputs.
      SetupEffectChain("hero_dps_mod", EffectCollection.GlobalDpsMult, EffectCollection.HeroDpsMult, EffectCollection.HeroDpsMultAdd, EffectCollection.HeroDpsMultPools, EffectCollection.GlobalDpsMultAdd, EffectCollection.HeroDpsAdd);
      // For Effect Details screen only
      SetupEffectChain("stat_global_dps_multiplier", EffectCollection.GlobalDpsMult, EffectCollection.GlobalDpsMultAdd);

      //
      //These effects work together to affect the click damage of heroes. The final click damage of the hero is considered the base damage of a click. Critical Hits
      //then mult that damage. 
      //
      //Final Click Damage = Hero Click Damage Mod * Global Click Damage Mod * Critical Click Damage

      //The click damage multiplication eddect is done with the following order of operations, liek so:
      //global_click_damage_multiplier_reduce * (global_click_damage_multiplier_add_percent * global_click_damage_multiplier_mult)
      HeroClickDamageBase = new EffectApplicationGroup(EffectCombineMode.Additive, EffectCombineMode.Additive, null,
        "hero_base_click_damage");
      // Runs after the base group, so hero multipliers scale the input plus hero_base_click_damage
      // together.
      HeroClickDamageMult = new EffectApplicationGroup(EffectCombineMode.Multiplicative, EffectCombineMode.Multiplicative, null,
        "hero_click_damage_percent",
        "hero_level_click_damage_mult(mult)");
      // Additive first step of global_click_damage_mod: base_click_damage totals are added
      // straight onto the input before any scaling.
      GlobalClickDamageBase = new EffectApplicationGroup(EffectCombineMode.Additive, EffectCombineMode.Additive, null,
        "base_click_damage");
      // Also additive. Its total is added to the running click damage before the pooled and plain
      // multipliers, so both of those scale it.
      GlobalClickDamageHeroDPSPercent = new EffectApplicationGroup(EffectCombineMode.Additive, EffectCombineMode.Additive, null,
        "global_click_damage_hero_dps_percent");
      // Pooled percent factors of (1 + total/100). They scale the base and hero-DPS amounts added
      // before them, but not the DPS-percent amount added after them.
      GlobalClickDamageMultAdd = new EffectApplicationGroup(EffectCombineMode.MultiplicativeAddPools, EffectCombineMode.Multiplicative, null,
        "global_click_damage_multiplier_add");
      // MultGlobalDPS turns the folded percent into a share of the campaign DPS. Because
      // OutputCombineMode is Additive, that share is added to the click damage. A total of 50 with
      // campaign DPS 1000 adds 500.
      GlobalClickDamageDPSPercent = new EffectApplicationGroup(EffectCombineMode.Additive, EffectCombineMode.Additive, MultGlobalDPS,
        "global_click_damage_dps_percent");
      // Applied last in global_click_damage_mod, so it scales everything before it, including the
      // amount derived from DPS.
      GlobalClickDamageMult = new EffectApplicationGroup(EffectCombineMode.Multiplicative, EffectCombineMode.Multiplicative, null,
        "global_click_damage_multiplier_reduce",
        "global_click_damage_multiplier_mult");

      // Hero click damage: hero_base_click_damage is added to the input, then the hero multipliers
      // scale that sum.
      SetupEffectChain("hero_click_damage_mod", EffectCollection.HeroClickDamageBase, EffectCollection.HeroClickDamageMult);
      // Order matters here because additive and multiplicative steps are mixed. Moving
      // GlobalClickDamageDPSPercent before GlobalClickDamageMultAdd would let the pooled factors
      // scale the DPS-based amount too.
      SetupEffectChain("global_click_damage_mod", EffectCollection.GlobalClickDamageBase, EffectCollection.GlobalClickDamageHeroDPSPercent, EffectCollection.GlobalClickDamageMultAdd, EffectCollection.GlobalClickDamageDPSPercent, EffectCollection.GlobalClickDamageMult);
      // For Effect Details screen only
      SetupEffectChain("stat_global_click_damage_from_dps_mod", EffectCollection.GlobalClickDamageDPSPercent);

      //
      //Gets the multiplier for gold based on all the sources of gold multipliers of all heroes. 
      //
      GoldMultAdd = new EffectApplicationGroup(EffectCombineMode.MultiplicativeAddPools, EffectCombineMode.Multiplicative, null,
        "gold_multiplier_add",
        "gold_multiplier_add_reduce");
      // Plain multiplicative gold factors, applied after the pooled gold factors in gold_mod.
      GoldMultMult = new EffectApplicationGroup(EffectCombineMode.Multiplicative, EffectCombineMode.Multiplicative, null,
        "gold_multiplier_mult",
        "gold_multiplier_reduce",
        "targets_with_tag_gold_multiplier_mult",
        "targets_with_tag_gold_multiplier_mult_limit",
        "attacking_monsters_gold_multiplier_mult",
        "gold_multiplier_reduce_removed_per_area_kill",
        "monsters_on_screen_gold_mult",
        "gold_multiplier_mult_per_xp",
        "gold_multiplier_mult_per_royal_command_target",
        "gold_multiplier_per_fa_target_additive");
      // Both groups only multiply the input, so swapping them would give the same product.
      SetupEffectChain("gold_mod", EffectCollection.GoldMultAdd, EffectCollection.GoldMultMult);

      //crit_chance_mod
      SetupEffectChain("crit_chance_mod",
        new EffectApplicationGroup(EffectCombineMode.Additive, EffectCombineMode.Additive, null,
          "critical_click_chance",
          "critical_click_chance_damage_mult(chance)",
          "crit_chance_per_monster_killed"),
        new EffectApplicationGroup(EffectCombineMode.Multiplicative, EffectCombineMode.Multiplicative, null, "critical_click_chance_mult"));
      //crit_multiplier_mod
      SetupSimpleEffectChain("crit_multiplier_mod", EffectCombineMode.Additive, new string[]{ "critical_click_damage_multiplier", "critical_click_chance_damage_mult(damage)" });
      //formation_ability_buff_add
      SetupEffectChain("formation_ability_buff_add",
        new EffectApplicationGroup(EffectCombineMode.Additive, EffectCombineMode.Additive, null,
        "buff_formation_ability",
        "buff_formation_abilities",
          "buff_formation_ability_per_target_crusader",
          "buff_formation_abilities_named",
          "buff_formation_ability_per_num_areas",
          "buff_formation_ability_per_attacking_monster")
        );
      //formation_ability_buff_mult
      SetupSimpleEffectChain("formation_ability_buff_mult", EffectCombineMode.Multiplicative, new string[] {
        "buff_formation_ability",
        "buff_formation_abilities",
        "buff_formation_ability_per_target_crusader",
        "buff_formation_abilities_named",
        "buff_formation_ability_per_num_areas",
        "buff_formation_ability_per_attacking_monster"
      });
      //additive_formation_ability_bonus
      SetupSimpleEffectChain("additive_formation_ability_bonus", EffectCombineMode.Additive, new string[]{ "buff_formation_ability_by_tag_additive", "buff_formation_ability_additive" });
      //buff_ability_mod
      SetupSimpleEffectChain("buff_ability_mod", EffectCombineMode.Multiplicative, new string[] { "buff_ability", "buff_ability_per_xp" });
      //gold_click_percent
      SetupSimpleEffectChain("gold_click_percent", EffectCombineMode.Additive, new string[] { "gold_clicks_percent" });
      //max_health_mod
      SetupSimpleEffectChain("max_health_mod", EffectCombineMode.Multiplicative, new string[] { "health_mult", "health_reduce", "global_health_reduce", "global_health_mult" });
      //healing_mod
      SetupSimpleEffectChain("healing_mod", EffectCombineMode.Multiplicative, new string[] { "healing_mult", "global_healing_mult" } );
      //target_priority_mod
      SetupSimpleEffectChain("target_priority_mod", EffectCombineMode.Additive, new string[] { "increase_monster_attack_priority", "decrease_monster_attack_priority" });
      //damage_mod
      SetupSimpleEffectChain("damage_mod", EffectCombineMode.Multiplicative, new string[] { "damage_reduction", "damage_increase" });
      //damage_to_all_monsters_mod
      SetupSimpleEffectChain("damage_to_all_monsters_mod", EffectCombineMode.Additive, new string[] { "dps_to_all_monsters", "monsters_on_screen_dps_to_all_monsters" });
      // The first group folds cooldown_reduction additively. LimitCooldownReduction clamps the
      // total at -50, and the result is used as (1 + total/100). A total of -70 becomes -50, a
      // factor of 0.5. The last group is additive in and out, so ability_cooldown_reduction is
      // added to the already scaled cooldown value.
      SetupEffectChain("ability_cooldown_mod",
        new EffectApplicationGroup(EffectCombineMode.Additive, EffectCombineMode.Multiplicative, LimitCooldownReduction, "cooldown_reduction"),
        new EffectApplicationGroup(EffectCombineMode.Additive, EffectCombineMode.Multiplicative, null, "ability_cooldown_reduction_mult"),
        new EffectApplicationGroup(EffectCombineMode.Multiplicative,EffectCombineMode.Multiplicative, null, "ability_cooldown_increase_mult"),
        new EffectApplicationGroup(EffectCombineMode.Additive, EffectCombineMode.Additive, null, "ability_cooldown_reduction"));
      // Same key as the first group of ability_cooldown_mod but with no CustomProcessing, so
      // totals below -50 pass through unclamped.
      SetupEffectChain("global_ability_cooldown_mod",
        new EffectApplicationGroup(EffectCombineMode.Additive, EffectCombineMode.Multiplicative, null, "cooldown_reduction"));
      //spawn_speed_mod
      SetupEffectChain("spawn_speed_mod",
        new EffectApplicationGroup(EffectCombineMode.Additive, EffectCombineMode.Multiplicative, null, "increase_monster_spawn_time_mult", "decrease_monster_spawn_time_mult"));
      // buff_upgrade effects fold additively into a factor (1 + total/100). The multiplicative
      // group then scales that result.
      SetupEffectChain("buff_upgrade",
        new EffectApplicationGroup(EffectCombineMode.Additive, EffectCombineMode.Multiplicative, null, "buff_upgrade", "buff_upgrades"),
        new EffectApplicationGroup(EffectCombineMode.Multiplicative, EffectCombineMode.Multiplicative, null, "buff_upgrade_multiplicative", "buff_upgrades_multiplicative"));
      SetupEffectChain("idols_multiplier_pre_boss",
        new EffectApplicationGroup(EffectCombineMode.Multiplicative, EffectCombineMode.Multiplicative, null, "idols_earned_bonus_per_100_areas"));
      SetupEffectChain("idols_multiplier_post_boss",
        new EffectApplicationGroup(EffectCombineMode.Multiplicative, EffectCombineMode.Multiplicative, null, "bonus_idols_earned_from_reset"));
      // Amount functions such as if_monster_has_fa and if_has_royal_command read the collection
      // owner as a Monster. When this chain runs on a collection whose owner is not a Monster,
      // effects using them yield 0.
      SetupEffectChain("monster_take_damage_mod",
        new EffectApplicationGroup(EffectCombineMode.Multiplicative, EffectCombineMode.Multiplicative, null,
          "increase_monster_damage",
          "reduce_monster_damage",
          "increase_monster_damage_if_has_fa",
          "increase_monster_damage_if_has_royal_command",
          "attacking_monster_damage_multiplier"));
      SetupEffectChain("monster_attack_damage_mod",
        new EffectApplicationGroup(EffectCombineMode.Multiplicative, EffectCombineMode.Multiplicative, null,
          "monster_scale_increase(damage_amount)"));
      SetupEffectChain("monster_health_mod",
        new EffectApplicationGroup(EffectCombineMode.Multiplicative, EffectCombineMode.Multiplicative, null,
          "monster_health_increase",
          "monster_health_reduce"));
      SetupEffectChain("monster_speed_mod",
        new EffectApplicationGroup(EffectCombineMode.Multiplicative, EffectCombineMode.Multiplicative, null,
          "monster_speed_increase",
          "monster_speed_reduce"));
      // Additive in and out, so the folded chance is added to the input rather than scaling it.
      SetupEffectChain("monster_explodes_chance_mod",
        new EffectApplicationGroup(EffectCombineMode.Additive, EffectCombineMode.Additive, null,
          "monster_explodes_chance_increase_per_enemy"));
      SetupEffectChain("monster_explodes_damage_mod",
        new EffectApplicationGroup(EffectCombineMode.Multiplicative, EffectCombineMode.Multiplicative, null,
          "monster_explodes_damage_increase"));
      // The additive group's total is added to the input first, then extra_gold_chance_mult scales
      // that sum.
      SetupEffectChain("extra_gold_chance_mod",
        new EffectApplicationGroup(EffectCombineMode.Additive, EffectCombineMode.Additive, null, "extra_gold_chance_per_target_crusader_with_minmax"),
        new EffectApplicationGroup(EffectCombineMode.Multiplicative, EffectCombineMode.Multiplicative, null, "extra_gold_chance_mult"));
      // A single Multiplicative group built through SetupSimpleEffectChain.
      SetupSimpleEffectChain("formation_ability_timer_mod", EffectCombineMode.Multiplicative, new string[] { "formation_ability_timer_reduce" });
    }
    /// <summary>
    /// When false, GetEffectApplicationsByKeyWithParent and GetEffectsByKey(WithParent) return
    /// nothing for this node and stop the parent walk here. GetAllEffects, GetAllEffectsWithParent
    /// and HasEffect ignore the flag.
    /// </summary>
    private bool active = true;
    /// <summary>
    /// Per-hero count of local effects whose Source is that hero. The hero's OnStatusChanged
    /// handler is attached when the count goes from 0 to 1 and detached when it returns to 0.
    /// </summary>
    private Dictionary<Hero, int> trackHeroStatuses = new Dictionary<Hero, int>();
    /// <summary>
    /// Delegates keyed by an effect key or an output type name. CallCallbacks finds them through
    /// callbacksByKey.
    /// </summary>
    private Dictionary<string, EventCallback> callbacks = new Dictionary<string, EventCallback>();
    /// <summary>
    /// Effect lists by Effect.Key. GetEffectList creates empty lists on demand, and RemoveEffect
    /// leaves emptied lists in place, which is why HasEffect also checks Count.
    /// </summary>
    private Dictionary<string, List<Effect>> effects = new Dictionary<string, List<Effect>>();
    public static readonly EffectApplicationGroup GlobalDpsMult;
    public static readonly EffectApplicationGroup HeroDpsMult;
    public static readonly EffectApplicationGroup HeroDpsMultAdd;
    public static readonly EffectApplicationGroup HeroDpsMultPools;
    public static readonly EffectApplicationGroup GlobalDpsMultAdd;
    public static readonly EffectApplicationGroup HeroDpsAdd;
    public static readonly EffectApplicationGroup HeroClickDamageBase;
    public static readonly EffectApplicationGroup HeroClickDamageMult;
    public static readonly EffectApplicationGroup GlobalClickDamageBase;
    public static readonly EffectApplicationGroup GlobalClickDamageHeroDPSPercent;
    public static readonly EffectApplicationGroup GlobalClickDamageMultAdd;
    public static readonly EffectApplicationGroup GlobalClickDamageDPSPercent;
    public static readonly EffectApplicationGroup GlobalClickDamageMult;
    public static readonly EffectApplicationGroup GoldMultAdd;
    public static readonly EffectApplicationGroup GoldMultMult;

    /// <summary>
    /// Maximum cooldown reduction as a fraction. LimitCooldownReduction applies it as -50 percent,
    /// and SurplusCooldown pays for the part beyond it.
    /// </summary>
    public static readonly double MaxAbilityCooldownReduction = 0.5;
    /// <summary>
    /// Ability id that PerNineLivesUsed looks up among the active formation abilities.
    /// </summary>
    private static readonly int FormationAbilityNineLives = 195;
    /// <summary>
    /// PerDragon counts heroes with this definition ID, and HeroNatalieID below, even when they do
    /// not match the dragon tag expression.
    /// </summary>
    private static readonly int HeroNateID = 20;
    private static readonly int HeroNatalieID = 8;

    /// <summary>
    /// CountLoot treats loot with HeroID 0 as Trinket and loot with any other HeroID as Item.
    /// </summary>
    private enum LootType
    {
      Trinket,
      Item
    }

    /// <summary>
    /// Tells PerTargetTaggedCrusader how to use its target count. Mult multiplies the amount by the
    /// count. Divide divides the amount by the count, with 0 treated as 1.
    /// </summary>
    private enum TargetCombineMode
    {
      Mult,
      Divide
    }

    /// <summary>
    /// Tells CountFATargets whether to count non-benched heroes that have effects from the
    /// ability's bubble or heroes that do not.
    /// </summary>
    private enum FATargetsMode
    {
      WithFA,
      WithoutFA
    }

    /// <summary>
    /// Pooled record pairing an effect with the owner and amount key used by one query. Init reuses
    /// the object for later queries, so a record held past the outermost ExitApplicationCall can
    /// hold another query's data.
    /// </summary>
    private class EffectApplication
    {
      /// <summary>
      /// Fixed position in cachedApplications, set once when the pool grows.
      /// </summary>
      public readonly int Index;
      public IEffectOwner Owner;
      public Effect Effect;
      public string AmountKey;

      public EffectApplication(int index)
      {
        Index = index;
      }

      public void Init(IEffectOwner owner, Effect effect, string amountKey)
      {
        Owner = owner;
        Effect = effect;
        AmountKey = amountKey;
      }
    }

    /// <summary>
    /// Half-open index range [StartRange, EndRange) into cachedApplications. It relies on records
    /// being handed out consecutively. A default value has Valid false and the range 0..0, so loops
    /// over it run zero times.
    /// </summary>
    private struct EffectApplicationSet
    {
      public bool Valid;
      public int StartRange;
      public int EndRange;

      /// <summary>
      /// When the set is already valid, this assumes app.Index equals EndRange and only bumps
      /// EndRange without checking. Adding records 7, 8 and 9 in turn gives [7, 10).
      /// </summary>
      public void AddApplication(EffectApplication app)
      {
        if (!Valid)
        {
          StartRange = app.Index;
          EndRange = app.Index + 1;
          Valid = true;
        }
        else
        {
          EndRange += 1;
        }
      }

      /// <summary>
      /// Joins a range that starts where this one ends: only EndRange is taken from the appended
      /// set. Invalid sets are ignored, so a key with no effects adds nothing. Joining [7, 10) with
      /// [10, 12) gives [7, 12).
      /// </summary>
      public void AddSet(EffectApplicationSet set)
      {
        if (!set.Valid)
        {
          return;
        }
        if (!Valid)
        {
          StartRange = set.StartRange;
          EndRange = set.EndRange;
          Valid = true;
        }
        else
        {
          EndRange = set.EndRange;
        }
      }
    }

    /// <summary>
    /// Assigning through the Parent property runs SetParent, which subscribes to the parent's
    /// events. The Added notifications it fires reach no one yet, because no callbacks or handlers
    /// can be registered before construction ends.
    /// </summary>
    public EffectCollection(ActiveCampaignData activeCampaign, IEffectOwner owner, EffectCollection parent = null)
    {
      this.activeCampaign = activeCampaign;
      this.owner = owner;
      this.Parent = parent;
    }

    /// <summary>
    /// Raises EffectAmountChanged for the given effect. Children subscribed through SetParent
    /// re-raise it to their own listeners.
    /// </summary>
    public void FireEffectAmountChanged(Effect effect)
    {
      if (EffectAmountChanged != null)
      {
        EffectAmountChanged(this, effect);
      }
    }

    public IEffectOwner Owner
    {
      get
      {
        return owner;
      }
    }

    public bool Active
    {
      get
      {
        return active;
      }
      set
      {
        active = value;
      }
    }

    /// <summary>
    /// Reference counts effects per source hero so the handler is attached only once. Two effects
    /// from one hero give a count of 2 and one subscription. Removing one of them leaves a count of
    /// 1 and keeps the subscription.
    /// </summary>
    private void AddTrackHeroStatus(Hero hero)
    {
      if (!trackHeroStatuses.ContainsKey(hero))
      {
        trackHeroStatuses.Add(hero, 0);
      }
      trackHeroStatuses[hero] += 1;
      if (trackHeroStatuses[hero] == 1)
      {
        hero.OnStatusChanged += HeroStatusChanged;
      }
    }

    /// <summary>
    /// A hero that is not tracked is ignored, so a remove without a matching add changes nothing.
    /// </summary>
    private void RemoveTrackHeroStatus(Hero hero)
    {
      if (trackHeroStatuses.ContainsKey(hero))
      {
        trackHeroStatuses[hero] -= 1;
        if (trackHeroStatuses[hero] == 0)
        {
          trackHeroStatuses.Remove(hero);
          hero.OnStatusChanged -= HeroStatusChanged;
        }
      }
    }

    /// <summary>
    /// Drops the hero argument; listeners only learn that some tracked hero changed status.
    /// </summary>
    private void HeroStatusChanged(Hero hero)
    {
      if (OnHeroStatusChanged != null)
      {
        OnHeroStatusChanged();
      }
    }

    /// <summary>
    /// The setter always fires notifications; only Remove calls SetParent with doEvents false.
    /// </summary>
    public EffectCollection Parent
    {
      get
      {
        return parent;
      }
      set
      {
        SetParent(value);
      }
    }

    /// <summary>
    /// An effect with for_time first tries to merge into a stored effect of the same key. The first
    /// stored effect whose CanAddStackTime accepts it gets the extra time, and Added callbacks fire
    /// for that stored effect. The method then returns false because the new object is not stored,
    /// and EffectAdded is not raised on that path. Otherwise the effect is stored once, given the
    /// controller and reported. Adding an effect already in the list does nothing and still returns
    /// true.
    /// </summary>
    public bool AddEffect(Effect effect, CrusadersGameController controller)
    {
      List<Effect> list = GetEffectList(effect.Key);
      if (effect.Data.ContainsKey("for_time"))
      {
        foreach (var storedEffect in list)
        {
          if (storedEffect.CanAddStackTime(effect))
          {
            storedEffect.AddStackingTime(effect);
            CallCallbacks(EventCallbackType.Added, storedEffect, this);
            return false;
          }
        }
      }
      if (!list.Contains(effect))
      {
        // The controller is set before the effect joins the list, so the callbacks fired next see
        // the effect with its controller.
        effect.SetController(controller);
        list.Add(effect);
        // Callbacks run before the EffectAdded event, and both run before hero tracking starts for
        // the effect's source.
        CallCallbacks(EventCallbackType.Added, effect, this);
        if (EffectAdded != null)
        {
          EffectAdded(this, effect);
        }
        // Only effects whose Source is a Hero are reference counted. RemoveEffect undoes this with
        // the same check.
        effect.Source.IfThis<Hero>(delegate(Hero hero)
        {
          AddTrackHeroStatus(hero);
        });
      }
      return true;
    }

    /// <summary>
    /// Does nothing if the effect is not stored in this collection; it does not search parents. The
    /// emptied list stays in the dictionary, and Removed callbacks run before the EffectRemoved
    /// event.
    /// </summary>
    public void RemoveEffect(Effect effect)
    {
      List<Effect> list = GetEffectList(effect.Key, false);
      if (list != null && list.Contains(effect))
      {
        list.Remove(effect);
        CallCallbacks(EventCallbackType.Removed, effect, this);
        if (EffectRemoved != null)
        {
          EffectRemoved(this, effect);
        }
        effect.Source.IfThis<Hero>(delegate(Hero hero)
        {
          RemoveTrackHeroStatus(hero);
        });
      }
    }

    /// <summary>
    /// Callbacks combine as multicast delegates, so adding the same delegate twice makes it run
    /// twice per event. The key can be an effect key or an output type such as hero_dps_mod.
    /// GetCallbacksByKey maps each effect key to itself plus every output whose chain lists it.
    /// </summary>
    public void AddCallback(string key, EventCallback callback)
    {
      if (callbacks.ContainsKey(key))
      {
        callbacks[key] += callback;
      }
      else
      {
        callbacks[key] = callback;
      }
    }

    /// <summary>
    /// Removing the last delegate leaves a null entry under the key, which CallCallbacks skips.
    /// </summary>
    public void RemoveCallback(string key, EventCallback callback)
    {
      if (callbacks.ContainsKey(key))
      {
        callbacks[key] -= callback;
      }
    }

    /// <summary>
    /// Moves this collection to a new parent and reports the change as removals and additions.
    /// Effects are collected from the old parent upward only until a collection that is also an
    /// ancestor-or-self of the new parent, so shared ancestors produce no events. For example, with
    /// old chain A to B to root and new parent C to B, A's effects are reported removed, C's are
    /// reported added, and B and root are left alone. With doEvents false, only the subscriptions
    /// change.
    /// </summary>
    private void SetParent(EffectCollection value, bool doEvents = true)
    {
      List<Pair<EffectCollection, Effect>> pairs = null;
      if (parent != null)
      {
        parent.EffectAdded -= ParentEffectAdded;
        parent.EffectRemoved -= ParentEffectRemoved;
        parent.EffectAmountChanged -= ParentEffectAmountChanged;
        // Copied into a list so the collections and effects are read now, before the parent
        // changes and before any callback runs.
        pairs = new List<Pair<EffectCollection, Effect>>(parent.GetEffectsAndCollectionsWithParent(value));
      }
      EffectCollection oldParent = parent;
      parent = value;
      if (pairs != null)
      {
        if (doEvents)
        {
          foreach (Pair<EffectCollection, Effect> p in pairs)
          {
            // Callbacks receive the collection that holds the effect, while EffectRemoved here
            // passes this collection.
            CallCallbacks(EventCallbackType.Removed, p.Second, p.First);
            if (EffectRemoved != null)
            {
              EffectRemoved(this, p.Second);
            }
          }
        }
      }
      if (parent != null)
      {
        parent.EffectAdded += ParentEffectAdded;
        parent.EffectRemoved += ParentEffectRemoved;
        parent.EffectAmountChanged += ParentEffectAmountChanged;
        if (doEvents)
        {
          // The old parent is the stop point. When oldParent is null, the walk runs to the end of
          // the new chain or to the first inactive collection.
          var pairsParent = new List<Pair<EffectCollection, Effect>>(value.GetEffectsAndCollectionsWithParent(oldParent));
          foreach (Pair<EffectCollection, Effect> p in pairsParent)
          {
            CallCallbacks(EventCallbackType.Added, p.Second, p.First);
            if (EffectAdded != null)
            {
              EffectAdded(this, p.Second);
            }
          }
        }
      }
    }

    /// <summary>
    /// Replays Added callbacks and EffectAdded for every local effect, without touching parents or
    /// hero tracking. Repeated calls report the same effects again.
    /// </summary>
    public void FireCallbacksForAllLocalEffects()
    {
      foreach (var effectList in effects.Values)
      {
        foreach (var effect in effectList)
        {
          CallCallbacks(EventCallbackType.Added, effect, this);
          if (EffectAdded != null)
          {
            EffectAdded(this, effect);
          }
        }
      }
    }

    /// <summary>
    /// Walks up from collection through the parent links and reports whether this collection is one
    /// of them. It ignores Active, and a null collection gives false.
    /// </summary>
    public bool IsParentOfOrEqual(EffectCollection collection)
    {
      for (EffectCollection node = collection; node != null; node = node.parent)
      {
        if (node == this)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Handler for the parent's EffectAdded. The collection argument is passed on unchanged, so a
    /// grandchild sees the collection that really holds the effect. This collection's callbacks for
    /// that key also fire.
    /// </summary>
    private void ParentEffectAdded(EffectCollection collection, Effect effect)
    {
      CallCallbacks(EventCallbackType.Added, effect, collection);
      if (EffectAdded != null)
      {
        EffectAdded(collection, effect);
      }
    }

    private void ParentEffectRemoved(EffectCollection collection, Effect effect)
    {
      CallCallbacks(EventCallbackType.Removed, effect, collection);
      if (EffectRemoved != null)
      {
        EffectRemoved(collection, effect);
      }
    }

    /// <summary>
    /// Only re-raises the event; no callbacks are keyed to amount changes.
    /// </summary>
    private void ParentEffectAmountChanged(EffectCollection collection, Effect effect)
    {
      if (EffectAmountChanged != null)
      {
        EffectAmountChanged(collection, effect);
      }
    }

    /// <summary>
    /// Visits every callback key for the effect's key: the key itself plus each output type whose
    /// chain lists it. For example, an effect keyed hero_dps_multiplier_mult triggers callbacks
    /// stored under that key and under hero_dps_mod. The first lookup of an unknown key adds an
    /// entry to the static map.
    /// </summary>
    private void CallCallbacks(EventCallbackType type, Effect effect, EffectCollection collection)
    {
      foreach (string cbKey in GetCallbacksByKey(effect.Key))
      {
        if (callbacks.ContainsKey(cbKey) && callbacks[cbKey] != null)
        {
          callbacks[cbKey](type, effect, collection);
        }
      }
    }

    /// <summary>
    /// Drops all local effects and detaches every hero subscription without firing Removed
    /// callbacks or EffectRemoved, so listeners are not told which effects went away.
    /// </summary>
    public void ClearEffects()
    {
      effects.Clear();
      foreach (var hero in trackHeroStatuses.Keys)
      {
        hero.OnStatusChanged -= HeroStatusChanged;
      }
      trackHeroStatuses.Clear();
    }

    /// <summary>
    /// Tears down in three steps: drop the callbacks, clear the effects and hero subscriptions,
    /// then unhook from the parent with doEvents false so no notifications fire. Subscribers to
    /// this collection's own events are kept.
    /// </summary>
    public void Remove()
    {
      callbacks.Clear();
      ClearEffects();
      SetParent(null, false);
    }

    /// <summary>
    /// Evaluates one effect key, including parents when queryParams.IncludeParent is set, so
    /// queryParams must not be null. In the multiplicative modes the combined amount multiplies the
    /// input, and input is overwritten with the product. In Additive mode the amount is added, and
    /// input keeps its original value. customProcessing receives that input and its result replaces
    /// final. With no effects, Multiplicative returns input × 1 and Additive returns input + 0.
    /// </summary>
    public double GetSingleEffectValue(string effectKey, string amountKey, double input, EffectCombineMode combine, EffectQueryParams queryParams, EffectApplicationGroup.CustomProcessingFunction customProcessing = null)
    {
      // Enter and Exit bracket the pooled records. The set returned on the next line is read by
      // CombineEffects before Exit can reset the pool.
      EnterApplicationCall();
      EffectApplicationSet effects = GetEffectApplicationsByKeyWithParent(effectKey, queryParams, amountKey);
      double combinedAmount = CombineEffects(combine, effects, queryParams);
      double final = 0;
      switch (combine)
      {
        case EffectCombineMode.Multiplicative:
        case EffectCombineMode.MultiplicativeAddPools:
          final = input = input * combinedAmount;
          break;
        case EffectCombineMode.Additive:
        default:
          final = input + combinedAmount;
          break;
      }
      if (customProcessing != null)
      {
        final = customProcessing(activeCampaign, input);
      }
      ExitApplicationCall();
      return final;
    }

    /// <summary>
    /// Hands out the next pooled record. When the pool is full it grows by 64 or by its current
    /// size, whichever is larger: 0 to 64, then 64 to 128, then 128 to 256. Indices come out
    /// consecutively, which EffectApplicationSet depends on. Records are never freed one by one;
    /// the whole pool is reused once ExitApplicationCall brings the depth back to 0.
    /// </summary>
    private static EffectApplication NewEffectApplication(IEffectOwner owner, Effect effect, string amountKey)
    {
      int index = cachedApplicationsUsed;
      if (cachedApplicationsUsed >= cachedApplications.Count)
      {
        int grow = Math.Max(64, cachedApplications.Count);
        for (int k = 0; k < grow; k++)
        {
          cachedApplications.Add(new EffectApplication(cachedApplications.Count));
        }
      }
      var result = cachedApplications[index];
      result.Init(owner, effect, amountKey);
      cachedApplicationsUsed += 1;
      return result;
    }

    /// <summary>
    /// Must be paired with ExitApplicationCall. An unmatched enter keeps the depth above 0, and the
    /// cursor then never resets, so the pool keeps growing.
    /// </summary>
    private static void EnterApplicationCall()
    {
      ++applicationCallEntries;
    }

    /// <summary>
    /// Extra exits at depth 0 are ignored. Only the outermost exit resets the cursor, so an outer
    /// query's records stay intact while amount functions run nested queries such as
    /// GetSingleEffectValue.
    /// </summary>
    private static void ExitApplicationCall()
    {
      if (applicationCallEntries > 0)
      {
        --applicationCallEntries;
        if (applicationCallEntries == 0)
        {
          cachedApplicationsUsed = 0;
        }
      }
    }

    /// <summary>
    /// Folds the records in the given range into one number. The pooled mode keeps a running value
    /// per PoolName and multiplies the pools together. The other modes fold every allowed record
    /// into a single running value.
    /// </summary>
    private double CombineEffects(EffectCombineMode internalCombineMode, EffectApplicationSet effects, EffectQueryParams queryParams)
    {
      if (internalCombineMode == EffectCombineMode.MultiplicativeAddPools)
      {
        double final = 1;
        Dictionary<string, double> pools = new Dictionary<string, double>(20);

        for (int i = effects.StartRange; i < effects.EndRange; ++i)
        {
          var application = cachedApplications[i];
          if (application.Effect.AllowForQuery(queryParams))
          {
            // Within a pool, each effect folds into the pool's running value with Additive mode. A
            // pool's first effect starts from 0.
            if (pools.ContainsKey(application.Effect.PoolName))
            {
              pools[application.Effect.PoolName] = application.Effect.GetEffectValue(pools[application.Effect.PoolName], queryParams, EffectCombineMode.Additive, owner, application.AmountKey);
            }
            else
            {
              pools.Add(application.Effect.PoolName, application.Effect.GetEffectValue(0, queryParams, EffectCombineMode.Additive, owner, application.AmountKey));
            }
          }
        }
        // Pool totals of 100 and 20 give (1 + 1.0) × (1 + 0.2) = 2.4. With no allowed records
        // there are no pools, and final stays 1.
        foreach (double total in pools.Values)
        {
          final *= ((total / 100.0) + 1.0);
        }
        return final;
      }
      else
      {
        // Multiplicative starts from the neutral factor 1 and Additive from 0, so an empty range
        // leaves the caller's value unchanged.
        double initialValue;
        switch (internalCombineMode)
        {
          case EffectCombineMode.Multiplicative:
          case EffectCombineMode.MultiplicativeAddPools:
            initialValue = 1;
            break;
          case EffectCombineMode.Additive:
          default:
            initialValue = 0;
            break;
        }
        for (int i = effects.StartRange; i < effects.EndRange; ++i)
        {
          var application = cachedApplications[i];
          if (application.Effect.AllowForQuery(queryParams))
          {
            // Each allowed record folds into the running value through Effect.GetEffectValue with
            // the internal mode and the record's amount key. This collection's owner is passed
            // even for records that came from parents.
            initialValue = application.Effect.GetEffectValue(initialValue, queryParams, internalCombineMode, owner, application.AmountKey);
          }
        }
        return initialValue;
      }
    }

    /// <summary>
    /// An unknown output type returns the input unchanged. GetEffectsForOutput, by contrast, throws
    /// KeyNotFoundException from the dictionary indexer.
    /// </summary>
    public double GetEffectValue(string outputType, double input, EffectQueryParams queryParams)
    {
      if (!groupsByOutputType.ContainsKey(outputType))
      {
        return input;
      }
      else
      {
        return GetEffectValue(groupsByOutputType[outputType], input, queryParams);
      }
    }

    /// <summary>
    /// Runs the groups in order on a running value. For each group, the records for every key are
    /// gathered into one contiguous set and combined with the group's internal mode. The result is
    /// optionally passed through CustomProcessing, then merged into the running value by
    /// OutputCombineMode.
    /// </summary>
    public double GetEffectValue(List<EffectApplicationGroup> groups, double input, EffectQueryParams queryParams)
    {
      EnterApplicationCall();
      double final = input;
      foreach (var group in groups)
      {
        // The records for a group's keys stay contiguous because only
        // GetEffectApplicationsByKeyWithParent allocates between these calls. Amount functions
        // that start nested queries run later, inside CombineEffects, and allocate past this set's
        // end.
        EffectApplicationSet effects = new EffectApplicationSet();
        foreach (var keyAndTag in group.EffectKeysWithAmountTags)
        {
          effects.AddSet(GetEffectApplicationsByKeyWithParent(keyAndTag.First, queryParams, keyAndTag.Second));
        }
        double results = CombineEffects(group.InternalCombineMode, effects, queryParams);
        if (group.CustomProcessing != null)
        {
          results = group.CustomProcessing(activeCampaign, results);
        }
        switch (group.OutputCombineMode)
        {
          case EffectCombineMode.Multiplicative:
          case EffectCombineMode.MultiplicativeAddPools:
            {
              //If our combine mode was additive we need to adjust the input before we multiply it in with the rest
              if (group.InternalCombineMode == EffectCombineMode.Additive)
              {
                // A folded total of 25 becomes 1.25, and -40 becomes 0.6. Multiplicative groups
                // already produce a factor and are used as they are.
                results = (results / 100.0) + 1.0;
              }
              final *= results;
            }
            break;
          case EffectCombineMode.Additive:
          default:
            final += results;
            break;
        }
      }
      ExitApplicationCall();
      return final;
    }

    /// <summary>
    /// Checks only the local dictionary and ignores Active.
    /// </summary>
    public bool HasEffect(string effectKey)
    {
      return effects.ContainsKey(effectKey) && effects[effectKey].Count > 0;
    }

    /// <summary>
    /// Stops at the first inactive collection, including this one. An inactive collection therefore
    /// reports false even when an active ancestor has the key.
    /// </summary>
    public bool HasEffectWithParent(string effectKey)
    {
      EffectCollection node = this;
      while (node != null && node.Active)
      {
        if (node.HasEffect(effectKey))
        {
          return true;
        }
        else
        {
          node = node.Parent;
        }
      }
      return false;
    }

    /// <summary>
    /// With createIfNotFound true, a missing key gets an empty list stored under it. With false,
    /// the dictionary is left untouched and null is returned.
    /// </summary>
    private List<Effect> GetEffectList(string key, bool createIfNotFound = true)         
    {
      if (effects.ContainsKey(key))
      {
        return effects[key];
      }
      else if (createIfNotFound)
      {
        List<Effect> added = new List<Effect>();
        effects[key] = added;
        return added;
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// Ignores Active and query filters. Enumeration is lazy over the live dictionary and lists, so
    /// adding or removing effects during iteration throws InvalidOperationException.
    /// </summary>
    public IEnumerable<Effect> GetAllEffects()
    {
      foreach (var effectList in effects.Values)
      {
        foreach (var effect in effectList)
        {
          yield return effect;
        }
      }
    }

    /// <summary>
    /// Walks every ancestor regardless of Active, unlike the key-based queries.
    /// </summary>
    public IEnumerable<Effect> GetAllEffectsWithParent()
    {
      EffectCollection node = this;
      while (node != null)
      {
        foreach (var effectList in node.effects.Values)
        {
          foreach (var effect in effectList)
          {
            yield return effect;
          }
        }
        node = node.parent;
      }
    }

    /// <summary>
    /// Pairs each effect with the collection holding it. The walk goes up from this collection
    /// while nodes are active and, when stopAtParentSharedWith is given, stops at a node that is an
    /// ancestor-or-self of it. The walk happens now, but each node's effects are read only when the
    /// result is enumerated.
    /// </summary>
    private IEnumerable<Pair<EffectCollection, Effect>> GetEffectsAndCollectionsWithParent(EffectCollection stopAtParentSharedWith = null)
    {
      EffectCollection node = this;
      IEnumerable<Pair<EffectCollection, Effect>> retVal = Enumerable.Empty<Pair<EffectCollection, Effect>>();
      while (node != null && node.Active && (stopAtParentSharedWith == null || !node.IsParentOfOrEqual(stopAtParentSharedWith)))
      {
        // current is captured instead of node. node is declared outside the loop and ends as null,
        // so lambdas capturing it would pair every effect with that final value.
        EffectCollection current = node;
        retVal = retVal.Concat(node.effects.Values.SelectMany(delegate(List<Effect> list)
        {
          return list.Select(delegate(Effect e)
            {
              return new Pair<EffectCollection, Effect>(current, e);
            });
        }));
        node = node.Parent;
      }
      return retVal;
    }

    /// <summary>
    /// Allocates one pooled record per local effect, then appends the parent's records by
    /// recursion, so local records come first in the range. An inactive collection returns an empty
    /// set and hides its ancestors. Each record stores the owner of the collection it came from.
    /// </summary>
    private EffectApplicationSet GetEffectApplicationsByKeyWithParent(string key, EffectQueryParams queryParams, string amountKey)
    {
      EffectApplicationSet result = new EffectApplicationSet();
      if (!active)
      {
        return result;
      }
      bool hasEffect = effects.ContainsKey(key);
      if (hasEffect)
      {
        var effectList = effects[key];
        int count = effectList.Count;
        for (int i = 0; i < count; ++i)
        {
          EffectApplication app = NewEffectApplication(owner, effectList[i], amountKey);
          result.AddApplication(app);
        }
      }
      if (queryParams.IncludeParent && parent != null && parent.Active)
      {
        EffectApplicationSet parentQueryResult = parent.GetEffectApplicationsByKeyWithParent(key, queryParams, amountKey);
        result.AddSet(parentQueryResult);
      }
      return result;
    }

    /// <summary>
    /// With no queryParams the stored list itself is returned, so later adds and removes show
    /// through to a caller still holding it.
    /// </summary>
    public IEnumerable<Effect> GetEffectsByKey(string key, EffectQueryParams queryParams = null)
    {
      if (!active)
      {
        return Enumerable.Empty<Effect>();
      }
      bool hasEffect = effects.ContainsKey(key);
      if (queryParams != null)
      {
        return hasEffect ? effects[key].Where(delegate(Effect e) { return e.AllowForQuery(queryParams); }) : Enumerable.Empty<Effect>();
      }
      return hasEffect ? effects[key] : Enumerable.Empty<Effect>();
    }

    /// <summary>
    /// Builds a lazy concatenation of the local effects, filtered by AllowForQuery when queryParams
    /// is given, followed by the parent's result of the same call. The Active checks happen at call
    /// time; the contents are read on enumeration. Unlike GetEffectApplicationsByKeyWithParent,
    /// parents are always included, whatever queryParams.IncludeParent says.
    /// </summary>
    public IEnumerable<Effect> GetEffectsByKeyWithParent(string key, EffectQueryParams queryParams = null)
    {
      if (!active)
      {
        return Enumerable.Empty<Effect>();
      }
      bool hasEffect = effects.ContainsKey(key);
      var effectsList = hasEffect ? effects[key] : Enumerable.Empty<Effect>();
      var parentQuery = parent != null && parent.Active ? parent.GetEffectsByKeyWithParent(key, queryParams) : Enumerable.Empty<Effect>();
      if (queryParams != null)
      {
        return effectsList.Where(delegate(Effect e) { return e.AllowForQuery(queryParams); }).Concat(parentQuery);
      }
      return effectsList.Concat(parentQuery);
    }

    /// <summary>
    /// An output type with no chain throws KeyNotFoundException.
    /// </summary>
    public IEnumerable<Effect> GetEffectsForOutputWithParent(string outputType)
    {
      return GetEffectsForOutputWithParent(groupsByOutputType[outputType]);
    }

    /// <summary>
    /// Lists the effects for every key of every group, with parents and no query filter. Amount
    /// tags are dropped, so a key listed twice in a chain, as in crit_chance_mod with different
    /// tags, yields its effects twice.
    /// </summary>
    public IEnumerable<Effect> GetEffectsForOutputWithParent(List<EffectApplicationGroup> groups)
    {
      return groups.SelectMany(
        delegate(EffectApplicationGroup group)
        {
          return group.EffectKeysWithAmountTags.SelectMany(delegate(Pair<string, string> keyAndTag)
            {
              return GetEffectsByKeyWithParent(keyAndTag.First);
            });
        });
    }

    public IEnumerable<Effect> GetEffectsForOutput(string outputType)
    {
      return GetEffectsForOutput(groupsByOutputType[outputType]);
    }

    /// <summary>
    /// Same as the overload above but local only. It still honours this collection's Active flag
    /// through GetEffectsByKey.
    /// </summary>
    public IEnumerable<Effect> GetEffectsForOutput(List<EffectApplicationGroup> groups)
    {
      return groups.SelectMany(
        delegate(EffectApplicationGroup group)
        {
          return group.EffectKeysWithAmountTags.SelectMany(delegate(Pair<string, string> keyAndTag)
            {
              return GetEffectsByKey(keyAndTag.First);
            });
        });
    }

    /// <summary>
    /// Name-to-function table for effect amounts. The static constructor fills it through
    /// SetAmountFunction.
    /// </summary>
    private static Dictionary<string, AmountFunction> amountFunctionByName = new Dictionary<string, AmountFunction>();
    /// <summary>
    /// An unknown name gets BlankAmount, which returns the amount unchanged, so an effect naming an
    /// unregistered function keeps its base amount.
    /// </summary>
    public static AmountFunction GetAmountFunctionByName(string name)
    {
      if (amountFunctionByName.ContainsKey(name))
      {
        return amountFunctionByName[name];
      }
      else
      {
        return BlankAmount;
      }
    }

    private static double BlankAmount(Effect effect, EffectQueryParams query, IEffectOwner collection, double input, ActiveCampaignData activeCampaignData)
    {
      return input;
    }

    /// <summary>
    /// The first registration for a name wins; later calls with the same name are ignored without
    /// any signal.
    /// </summary>
    public static void SetAmountFunction(string name, AmountFunction func)
    {
      if (!amountFunctionByName.ContainsKey(name))
      {
        amountFunctionByName.Add(name, func);
      }
    }

    /// <summary>
    /// Output name to its ordered groups, filled by SetupEffectChain. Later setups for the same
    /// name replace earlier ones.
    /// </summary>
    private static Dictionary<string, List<EffectApplicationGroup>> groupsByOutputType = new Dictionary<string, List<EffectApplicationGroup>>();
    /// <summary>
    /// Maps an effect key to its callback keys. Each list starts with the key itself, and
    /// SetupEffectChain appends each output that lists the key, with no duplicate check. A name
    /// appearing twice makes its callbacks run twice. buff_upgrade is such a case, because its
    /// output name equals its effect key.
    /// </summary>
    private static Dictionary<string, List<string>> callbacksByKey = new Dictionary<string, List<string>>();
    /// <summary>
    /// Creates and stores the default list on first use, so even keys never used in a chain get an
    /// entry. The returned list is the shared one, and adding to it changes the static map.
    /// </summary>
    public static List<string> GetCallbacksByKey(string key)
    {
      if (callbacksByKey.ContainsKey(key))
      {
        return callbacksByKey[key];
      }
      else
      {
        List<string> retVal = new List<string>();
        retVal.Add(key);
        callbacksByKey[key] = retVal;
        return retVal;
      }
    }

    /// <summary>
    /// Stamps the output name on each group and registers non-default amount tags with EffectDef.
    /// It also records the output as a callback key for every effect key, then stores a copy of the
    /// groups array. Calling it again for the same output replaces the chain but leaves the earlier
    /// callback keys in place.
    /// </summary>
    private static void SetupEffectChain(string outputType, params EffectApplicationGroup[] groups)
    {
      foreach (var group in groups)
      {
        group.OutputType = outputType;
        foreach (var keyAndTag in group.EffectKeysWithAmountTags)
        {
          if (keyAndTag.Second != "amount")
          {
            EffectDef.AddEffectUsesAmountKey(keyAndTag.First, keyAndTag.Second);
          }
          GetCallbacksByKey(keyAndTag.First).Add(outputType);
        }
      }
      groupsByOutputType[outputType] = new List<EffectApplicationGroup>(groups);
    }

    /// <summary>
    /// Wraps the keys in one group. A pooled internal mode gets a Multiplicative output because the
    /// pooled result is already a factor. Additive and Multiplicative keep the same mode on output.
    /// </summary>
    private static void SetupSimpleEffectChain(string outputType, EffectCombineMode combineMode, params string[] effectKeys)
    {
      EffectCombineMode outputCombine = combineMode;
      if (combineMode == EffectCombineMode.MultiplicativeAddPools)
      {
        outputCombine = EffectCombineMode.Multiplicative;
      }
      SetupEffectChain(outputType, new EffectApplicationGroup(combineMode, outputCombine, null, effectKeys));
    }

    /// <summary>
    /// A linear search over the chain's keys that ignores amount tags. An unknown chain gives
    /// false.
    /// </summary>
    public static bool EffectInChain(string effectKey, string chain)
    {
      if (groupsByOutputType.ContainsKey(chain))
      {
        foreach (var group in groupsByOutputType[chain])
        {
          foreach (var keyAndTag in group.EffectKeysWithAmountTags)
          {
            if (effectKey == keyAndTag.First)
            {
              return true;
            }
          }
        }
      }
      return false;
    }

    /// <summary>
    /// An input of 50 with campaign DPS 1000 yields 500.
    /// </summary>
    private static double MultGlobalDPS(ActiveCampaignData activeCampaign, double input)
    {
      //This is setup to turn the global static DPS into a percentage figure
      return input / 100.0 * activeCampaign.DPS;
    }

    private static double ToPercentage(ActiveCampaignData activeCampaign, double input)
    {
      return input / 100.0;
    }

    /// <summary>
    /// An amount of 25 with a target hero at 400 DPS gives 100. A target that is not a hero is
    /// treated as DPS 1.0, which gives 0.25.
    /// </summary>
    private static double HeroDPSPercent(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaign)
    {
      Hero hero = effect.Target.GetThisAs<Hero>();
      double heroDPS = hero != null ? hero.DPS : 1.0;
      return (amount / 100.0) * heroDPS;
    }

    /// <summary>
    /// Reads the DPS of the hero named by the id data. A missing id or an unknown hero gives 0, not
    /// the amount.
    /// </summary>
    private static double TargetHeroDPS(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaign)
    {
      if (effect.Data.ContainsKey("id"))
      {
        var hero = activeCampaign.HeroHandler.GetHeroByID(effect.Data.Int("id"));
        if (hero != null)
        {
          return (amount / 100.0) * hero.DPS;
        }
      }
      return 0.0;
    }

    /// <summary>
    /// transfer 20 makes transferMult 0.2, and a hero DPS of 800 is scaled up to 800 / 0.8 = 1000.
    /// amount 50 with Bonus 1 makes effectMult 1.5, so the result is 1.5 × 1000 × 0.2 = 300. A
    /// missing id or an unknown hero gives 0.
    /// </summary>
    private static double TargetHeroDPSTransfered(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaign)
    {
      if (effect.Data.ContainsKey("id"))
      {
        var hero = activeCampaign.HeroHandler.GetHeroByID(effect.Data.Int("id"));
        if (hero != null)
        {
          var effectMult = (amount * effect.Bonus / 100.0) + 1.0;
          var transferMult = effect.Data.Double("transfer") / 100.0;
          var dps = hero.DPS / (1 - transferMult);
          return effectMult * dps * transferMult;
        }
      }
      return 0.0;
    }

    /// <summary>
    /// Runs a nested GetSingleEffectValue on the source hero's collection, multiplying amount by
    /// that key's combined factor. Without effects of that key the factor is 1 and amount comes
    /// back unchanged. A source that is not a hero also returns amount.
    /// </summary>
    private static double WithEiralonBuff(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaign)
    {
      var hero = effect.Source.GetThisAs<Hero>();
      if (hero != null)
      {
        return hero.Effects.GetSingleEffectValue("buff_eiralon_blood_magic_health_and_dps", null, amount, EffectCombineMode.Multiplicative, query);
      }
      return amount;
    }

    /// <summary>
    /// Adds the active ability's general bonus, scaled by bonus_mult (default 1). amount 10 with a
    /// bonus of 40 and bonus_mult 0.5 gives 30. A missing id or an inactive ability leaves amount
    /// unchanged.
    /// </summary>
    private static double PlusAbilityBonus(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaign)
    {
      if (effect.Data.ContainsKey("id"))
      {
        var abilityID = effect.Data.Int("id");
        FormationAbility ability = activeCampaign.UserData.HeroHandler.GetActiveFormationAbility(abilityID);
        if (ability != null)
        {
          double increaseMult = 1;
          if (effect.Data.ContainsKey("bonus_mult"))
          {
            increaseMult = effect.Data.Double("bonus_mult");
          }
          amount += ((double)ability.GetGeneralBonusAmount() * increaseMult);
        }
      }
      return amount;
    }

    /// <summary>
    /// Takes remove per monster killed this area, but never goes below limit. With remove 2, limit
    /// 10 and amount 50: 15 kills give 20, and 30 kills give -10, which is raised to 10. With no
    /// controller the amount is returned unreduced.
    /// </summary>
    private static double MinusMonstersKilled(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaign)
    {
      if (query.Controller == null)
      {
        return amount;
      }
      var limit = effect.Data.Double("limit");
      var mult = effect.Data.Double("remove");
      return Math.Max(limit, amount - (mult * query.Controller.Area.MonstersKilledThisArea));
    }

    /// <summary>
    /// Counts formation heroes the same way as PerTargetTaggedCrusader: by the targets key and an
    /// optional tag expression, skipping escorts, and excluding the source hero's ID when
    /// ExcludeSelfTags is set. The count is then mapped through min and max before it multiplies
    /// amount. Without a controller, or without a source slot when targets is not "all", the result
    /// is 0.
    /// </summary>
    private static double TargetCrusadersMinMax(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaign)
    {
      if (query.Controller != null)
      {
        var fSlot = effect.Source.GetThisAs<FormationSlot>();
        bool limitToFormationPositions = true;
        var targets = effect.Data.GetString("targets");
        if (targets == "all")
        {
          limitToFormationPositions = false;
        }
        string checkTag = null;
        if (effect.Data.ContainsKey("tag"))
        {
          checkTag = effect.Data.GetString("tag");
        }
        if (fSlot != null || !limitToFormationPositions)
        {
          int numTargetsFound = 0;
          List<FormationSlotDef> slotDefs = query.Controller.Formation.Def.ProcessTargetsFromKey(query.Controller.Formation, targets, fSlot != null ? fSlot.SlotDef : null).ToList();
          foreach (var slotDef in slotDefs)
          {
            var slot = query.Controller.Formation.GetSlotFromDef(slotDef);
            if (slot.HasHero && !slot.GetHero().IsEscort)
            {
              if (checkTag == null || slot.GetHero().ParseTagExpressionIncludingDynamicTags(checkTag))
              {
                bool counts = true;
                if (effect.Def.ExcludeSelfTags)
                {
                  var hero = effect.Source.GetThisAs<Hero>();
                  if (hero != null && slot.GetHero().Def.ID == hero.Def.ID)
                  {
                    counts = false;
                  }
                }
                if (counts)
                {
                  ++numTargetsFound;
                }
              }
            }
          }
          int max = effect.Data.Int("max");
          int min = effect.Data.Int("min");
          //quick version of min(max(min_val, min(numTargetsFound, max)) - overage)
          //because minimum because the times are even times the value you don't want to carry
          //over to the next stage
          int upTo = Math.Min(max, numTargetsFound);
          // With max 3 and min 1: 2 targets give 2, 3 give 3, 4 give 2 and 5 give 1. At 6 the
          // value falls to 0 and is raised back to 1, and 0 targets also give 1, so amount is
          // always paid at least min times.
          upTo = Math.Max(min, upTo - Math.Max(0, numTargetsFound - max));
          return amount * upTo;
        }
      }
      return 0.0;
    }

    /// <summary>
    /// Returns amount raised to the number of level steps reached. Missing data or a target that is
    /// not a hero gives 1.
    /// </summary>
    private static double StepLevels(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaign)
    {
      if (!effect.Data.ContainsKey("gte_levels") || !effect.Data.ContainsKey("step_levels"))
      {
        return 1.0;
      }
      Hero hero = effect.Target.GetThisAs<Hero>();
      if (hero == null)
      {
        return 1.0;
      }
      int gte = effect.Data.Int("gte_levels");
      int step = effect.Data.Int("step_levels");
      // With gte_levels 100 and step_levels 25: level 100 and level 124 give 1 step, and 125 and
      // 149 give 2. Level 99 floors -0.04 to -1, which gives 0 steps and a result of 1. Lower
      // levels are clamped to 0 steps on the next line.
      int stepAmount = (int)Math.Floor((float)(hero.Level - gte) / step) + 1;
      stepAmount = Math.Max(0, stepAmount);
      return Math.Pow(amount, stepAmount);
    }

    /// <summary>
    /// Scales by the monsters on screen. With no controller the amount is returned unscaled rather
    /// than 0.
    /// </summary>
    private static double MonstersOnScreen(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaign)
    {
      if (query.Controller != null)
      {
        return amount * query.Controller.Area.NumMonstersOnScreen;
      }
      return amount;
    }

    /// <summary>
    /// amount 5 with 12 monsters on screen gives 60. With max 40 the result is capped to 40. If the
    /// source ability's buffs give buff_formation_ability_cap a factor of 1.5, the cap becomes 60.
    /// With no controller the unscaled amount is still capped.
    /// </summary>
    private static double MonstersOnScreenMax(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaign)
    {
      if (query.Controller != null)
      {
        amount = amount * query.Controller.Area.NumMonstersOnScreen;
      }
      if (effect.Data.ContainsKey("max"))
      {
        double cap = effect.Data.Double("max");
        var sourceBuff = effect.Source.GetThisAs<FormationAbility>();
        if (sourceBuff != null)
        {
          var abilityBuffs = activeCampaign.FormationAbilityBuffs.GetEffectsByDefID(sourceBuff.Def.ID);
          if (abilityBuffs != null)
          {
            cap = abilityBuffs.Effects.GetSingleEffectValue("buff_formation_ability_cap", null, cap, EffectCombineMode.Multiplicative, query);
          }
        }
        amount = Math.Min(amount, cap);
      }
      return amount;
    }

    /// <summary>
    /// Counts other non-escort heroes in the formation whose chain holds a draw_power_from effect
    /// sourced from this effect's source hero. The chain is the slot's leaf collection plus its
    /// parents. The break counts each hero once, however many such effects it has. Without a
    /// controller or a hero source the result is 0.
    /// </summary>
    private static double DrawPowerTo(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData)
    {
      int numDraws = 0;
      Hero ourSource = effect.Source.GetThisAs<Hero>();
      if (query.Controller != null && ourSource != null)
      {
        for (int i = 0; i < query.Controller.Formation.Slots.Count; ++i)
        {
          FormationSlot slot = query.Controller.Formation.Slots[i];
          if (slot.HasHero && slot.GetHero() != ourSource && !slot.GetHero().IsEscort)
          {
            EffectCollection EC = slot.GetEffectCollectionLeaf();
            foreach (var drawEffect in EC.GetEffectsByKeyWithParent("draw_power_from"))
            {
              Hero drawSource = drawEffect.Source.GetThisAs<Hero>();
              if (drawSource == ourSource)
              {
                ++numDraws;
                break;
              }
            }
          }
        }
      }
      return amount * numDraws;
    }

    /// <summary>
    /// Keeps an additive cooldown total at or above -50. For example, -70 becomes -50 and -30 is
    /// kept.
    /// </summary>
    private static double LimitCooldownReduction(ActiveCampaignData activeCampaign, double input)
    {
      return Math.Max(input, -MaxAbilityCooldownReduction * 100.0);
    }

    /// <summary>
    /// If CalculateGlobalAbilityCooldownMod returns 0.3, then 70 percent is taken off, and 20
    /// points of that lie beyond the 50 percent cap. finalMult is therefore 20 and the result is
    /// amount × 20. At a mod of 0.5 or above nothing exceeds the cap and the result is 0.
    /// </summary>
    private static double SurplusCooldown(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData)
    {
      double globalCooldownMult = activeCampaignData.CalculateGlobalAbilityCooldownMod();
      double amountOff = (1.0 - globalCooldownMult);
      double offAfterCap = Math.Max(0, amountOff - MaxAbilityCooldownReduction);
      double finalMult = offAfterCap * 100.0;
      return amount * finalMult;
    }

    /// <summary>
    /// Needs the targets and tag data and a controller, otherwise 0. The counting is done by
    /// PerTargetTaggedCrusader.
    /// </summary>
    private static double PerTaggedCrusader(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData)
    {
      if (effect.Data.ContainsKey("targets") && effect.Data.ContainsKey("tag") && query.Controller != null)
      {
        var targets = effect.Data.GetString("targets");
        var tag = effect.Data.GetString("tag");
        return PerTargetTaggedCrusader(targets, tag, effect, query, collection, amount, activeCampaignData);
      }
      return 0;
    }

    /// <summary>
    /// The limit here caps the number of counted heroes. amount 10 with 5 matches and limit 3 gives
    /// 30.
    /// </summary>
    private static double PerTaggedCrusaderLimit(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData)
    {
      if (effect.Data.ContainsKey("targets") && effect.Data.ContainsKey("tag") && effect.Data.ContainsKey("limit") && query.Controller != null)
      {
        var targets = effect.Data.GetString("targets");
        var tag = effect.Data.GetString("tag");
        var limit = effect.Data.Int("limit");
        return PerTargetTaggedCrusader(targets, tag, effect, query, collection, amount, activeCampaignData, limit);
      }
      return 0;
    }

    /// <summary>
    /// Uses "all" as the targets, so the count covers the whole formation and no source slot is
    /// needed.
    /// </summary>
    private static double PerAnyTaggedCrusader(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData)
    {
      if (effect.Data.ContainsKey("tag") && query.Controller != null)
      {
        string tag = effect.Data.GetString("tag");
        return PerTargetTaggedCrusader("all", tag, effect, query, collection, amount, activeCampaignData);
      }
      return 0;
    }

    /// <summary>
    /// Reads the singular target key and no tag, so every non-escort hero in the targeted slots
    /// counts. Here limit caps the final amount, not the count: amount 10 with 4 targets and limit
    /// 25 gives 25.
    /// </summary>
    private static double PerTargetCrusader(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData)
    {
      if (effect.Data.ContainsKey("target") && query.Controller != null)
      {
        string target = effect.Data.GetString("target");
        double? amountLimit = null;
        if (effect.Data.ContainsKey("limit"))
        {
          amountLimit = effect.Data.Double("limit");
        }
        
        return PerTargetTaggedCrusader(target, null, effect, query, collection, amount, activeCampaignData, null, TargetCombineMode.Mult, amountLimit);
      }
      return 0;
    }

    /// <summary>
    /// Counts targeted non-escort heroes that match the tag expression; a null tag matches every
    /// hero. When Def.ExcludeSelfTags is set, heroes with the source hero's ID are skipped. The
    /// count is capped by limit and then multiplies or divides amount, and the result is capped by
    /// amountLimit. For example, 3 matches with limit 2 and amount 10 give 20, and an amountLimit
    /// of 15 lowers that to 15. A missing source slot, when targets is not "all", gives 0.
    /// </summary>
    private static double PerTargetTaggedCrusader(string targets, string tag, Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData, int? limit = null, TargetCombineMode mode = TargetCombineMode.Mult, double? amountLimit = null)
    {
      if (query.Controller != null)
      {
        var fSlot = effect.Source.GetThisAs<FormationSlot>();
        bool limitToFormationPositions = true;
        if (targets == "all")
        {
          limitToFormationPositions = false;
        }
        if (fSlot != null || !limitToFormationPositions)
        {
          int numTargetsFound = 0;
          List<FormationSlotDef> slotDefs = query.Controller.Formation.Def.ProcessTargetsFromKey(query.Controller.Formation, targets, fSlot != null ? fSlot.SlotDef : null).ToList();
          foreach (FormationSlotDef slotDef in slotDefs)
          {
            FormationSlot slot = query.Controller.Formation.GetSlotFromDef(slotDef);
            if (slot.HasHero && !slot.GetHero().IsEscort)
            {
              if (tag == null || slot.GetHero().ParseTagExpressionIncludingDynamicTags(tag))
              {
                bool counts = true;
                if (effect.Def.ExcludeSelfTags)
                {
                  var hero = effect.Source.GetThisAs<Hero>();
                  if (hero != null && slot.GetHero().Def.ID == hero.Def.ID)
                  {
                    counts = false;
                  }
                }
                if (counts)
                {
                  numTargetsFound++;
                }
              }
            }
          }
          if (limit != null)
          {
            numTargetsFound = Math.Min(limit.Value, numTargetsFound);
          }
          if (mode == TargetCombineMode.Mult)
          {
            amount *= numTargetsFound;
          }
          if (mode == TargetCombineMode.Divide)
          {
            amount /= Math.Max(1, numTargetsFound);
          }
          if (amountLimit != null)
          {
            amount = Math.Min(amount, amountLimit.Value);
          }
          return amount;
        }
      }
      return 0;
    }

    /// <summary>
    /// Keeps the base amount and adds additional_amount per tagged hero anywhere in the formation.
    /// Base 10 with additional_amount 5 and 3 tagged heroes gives 25. Without additional_amount,
    /// amount is returned as is.
    /// </summary>
    private static double AdditionalPerAnyTaggedCrusader(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData)
    {
      if (effect.Data.ContainsKey("additional_amount"))
      {
        double additional = effect.Data.Double("additional_amount");
        amount += PerAnyTaggedCrusader(effect, query, collection, additional, activeCampaignData);
      }
      return amount;
    }

    /// <summary>
    /// Subtracts reduction for each targeted slot whose hero has the tag, using a plain tag check
    /// with no escort filter, and floors the result at 0. amount 50 with reduction 10 and 3 tagged
    /// heroes gives 20. Missing data, no controller or no source slot gives 0.
    /// </summary>
    private static double ReducePerTaggedCrusader(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData)
    {
      var fSlot = effect.Source.GetThisAs<FormationSlot>();
      if (effect.Data.ContainsKey("targets") && effect.Data.ContainsKey("tag") && effect.Data.ContainsKey("reduction") && query.Controller != null && fSlot != null)
      {
        double amountToRemove = effect.Data.Double("reduction");
        var targets = effect.Data.GetString("targets");
        var tag = effect.Data.GetString("tag");
        int numTargetsFound = 0;
        List<FormationSlotDef> slotDefs = query.Controller.Formation.Def.ProcessTargetsFromKey(query.Controller.Formation, targets, fSlot.SlotDef).ToList();
        foreach (FormationSlotDef slotDef in slotDefs)
        {
          FormationSlot slot = query.Controller.Formation.GetSlotFromDef(slotDef);
          if (slot.HasHero && slot.GetHero().HasTagIncludingDynamicTags(tag))
          {
            numTargetsFound++;
          }
        }
        return Math.Max(0, amount - (amountToRemove * numTargetsFound));
      }
      return 0;
    }

    /// <summary>
    /// Despite the reduce key, each tagged hero in any formation slot adds reduce to the amount.
    /// amount 10 with reduce 5 and 2 tagged heroes gives 20, and a negative reduce lowers it
    /// instead.
    /// </summary>
    private static double AmountPlusTagReduce(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData)
    {
      if (effect.Data.ContainsKey("tag") && effect.Data.ContainsKey("reduce") && query.Controller != null)
      {
        int numTargetsFound = 0;
        double amountPer = effect.Data.Double("reduce");
        string tag = effect.Data.GetString("tag");
        foreach (FormationSlot slot in query.Controller.Formation.Slots)
        {
          if (slot.HasHero && slot.GetHero().HasTagIncludingDynamicTags(tag))
          {
            numTargetsFound++;
          }
        }
        return amount + (numTargetsFound * amountPer);
      }
      return 0;
    }

    /// <summary>
    /// Pays amount per target matching increase_tag and takes decrease_amount per target matching
    /// decrease_tag. A hero matching both is counted in both. amount 20 with 3 matches, minus 15
    /// for each of 2 matches, gives 30. The result is floored at 0.
    /// </summary>
    private static double IncreaseDecreasePerTaggedCrusader(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData)
    {
      var fSlot = effect.Source.GetThisAs<FormationSlot>();
      if (effect.Data.ContainsKey("targets") && effect.Data.ContainsKey("increase_tag") && effect.Data.ContainsKey("decrease_amount") && effect.Data.ContainsKey("decrease_tag") && query.Controller != null && fSlot != null)
      {
        var targets = effect.Data.GetString("targets");
        double decreaseAmount = effect.Data.Double("decrease_amount");
        var increaseTag = effect.Data.GetString("increase_tag");
        var decreaseTag = effect.Data.GetString("decrease_tag");
        int numIncreaseTargetsFound = 0;
        int numDecreaseTargetsFound = 0;

        List<FormationSlotDef> slotDefs = query.Controller.Formation.Def.ProcessTargetsFromKey(query.Controller.Formation, targets, fSlot.SlotDef).ToList();
        foreach (FormationSlotDef slotDef in slotDefs)
        {
          FormationSlot slot = query.Controller.Formation.GetSlotFromDef(slotDef);
          if (slot.HasHero && slot.GetHero().ParseTagExpressionIncludingDynamicTags(increaseTag))
          {
            numIncreaseTargetsFound++;
          }
        }
        
        foreach (FormationSlotDef slotDef in slotDefs)
        {
          FormationSlot slot = query.Controller.Formation.GetSlotFromDef(slotDef);
          if (slot.HasHero && slot.GetHero().ParseTagExpressionIncludingDynamicTags(decreaseTag))
          {
            numDecreaseTargetsFound++;
          }
        }

        return Math.Max(0, (amount * numIncreaseTargetsFound) - (decreaseAmount * numDecreaseTargetsFound));
      }
      return 0;
    }

    /// <summary>
    /// Skips the id lookup so the slot always comes from the effect target.
    /// </summary>
    private static double AttackingMonstersNoHeroId(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData)
    {
      return AttackingMonstersInternal(effect, amount, activeCampaignData, false);
    }

    private static double AttackingMonsters(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData)
    {
      return AttackingMonstersInternal(effect, amount, activeCampaignData);
    }

    /// <summary>
    /// With checkHeroId true and an id present, the slot comes from the hero named by that id,
    /// using GetThisAs. Otherwise it is the effect target when that is a FormationSlot. An id
    /// naming no hero gives 0 rather than falling back to the target. The result is amount × the
    /// slot's NumAttackers.
    /// </summary>
    private static double AttackingMonstersInternal(Effect effect, double amount, ActiveCampaignData activeCampaignData, bool checkHeroId = true)
    {
      FormationSlot slot = null;
      if (checkHeroId && effect.Data.ContainsKey("id"))
      {
        var hero = activeCampaignData.HeroHandler.GetHeroByID(effect.Data.Int("id"));
        if (hero != null)
        {
          slot = hero.GetThisAs<FormationSlot>();
        }
      }
      else
      {
        if (effect.Target.IsThis<FormationSlot>())
        {
          slot = effect.Target.GetThisAs<FormationSlot>();
        }
      }
      if (slot != null)
      {
        return amount * slot.NumAttackers;
      }
      return 0;
    }

    /// <summary>
    /// Sums NumAttackers over every slot in the named hero's column, so attackers on column-mates
    /// count too. amount 5 with 1 and 3 attackers in the column gives 20. A missing id, or a hero
    /// that is not a FormationSlot, gives 0.
    /// </summary>
    private static double AttackingMonstersColumn(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData)
    {
      if (effect.Data.ContainsKey("id"))
      {
        var hero = activeCampaignData.HeroHandler.GetHeroByID(effect.Data.Int("id"));
        if (hero != null && hero.IsThis<FormationSlot>())
        {
          int numAttackers = 0;
          var ourSlot = hero.GetThisAs<FormationSlot>();
          var slotsInColumn = ourSlot.ParentFormation.Def.Columns[ourSlot.SlotDef.Column];
          foreach (var slot in slotsInColumn)
          {
            numAttackers += ourSlot.ParentFormation.GetSlotFromDef(slot).NumAttackers;
          }
          return amount * numAttackers;
        }
      }
      return 0;
    }

    /// <summary>
    /// Scales by CritChance × 100. A CritChance of 0.15 with amount 2 gives 30.
    /// </summary>
    private static double CritChance(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData)
    {
      return amount * activeCampaignData.CritChance * 100;
    }

    /// <summary>
    /// Pays amount only when CountEquipSlotsFull returns exactly 3, and 0 otherwise. The hero
    /// checked is the collection owner, not the effect's target.
    /// </summary>
    private static double FullEquipment(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData)
    {
      var hero = collection.GetThisAs<Hero>();
      if (hero != null && hero.CountEquipSlotsFull() == 3)
      {
        return amount;
      }
      return 0;
    }

    /// <summary>
    /// Counts target slots whose hero has any effect from the given ability and returns amount ×
    /// that count, which is 0 when no slot qualifies. Missing targets or id data, or a target that
    /// is not a FormationSlot, return 1 instead.
    /// </summary>
    private static double BuffedFromFormationAbility(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      if (!effect.Data.ContainsKey("targets"))
      {
        return 1;
      }
      if (!effect.Data.ContainsKey("id"))
      {
        return 1;
      }
      var targets = effect.Data.GetString("targets");
      int abilityID = effect.Data.Int("id");

      var fSlot = effect.Target.GetThisAs<FormationSlot>();
      if (fSlot != null)
      {
        int numAbilities = 0;
        var parentFormation = fSlot.ParentFormation;
        var formationDef = parentFormation.Def;
        List<FormationSlotDef> targetDefs = formationDef.ProcessTargetsFromKey(parentFormation, targets, fSlot.SlotDef).ToList();
        foreach (FormationSlotDef def in targetDefs)
        {
          FormationSlot slot = parentFormation.GetSlotFromDef(def);
          if (slot.HasHero && slot.GetHero().GetEffectsByFormationAbility(abilityID).Count() > 0)
          {
            ++numAbilities;
          }
        }
        return amount * numAbilities;
      }
      return 1;
    }

    /// <summary>
    /// The limit defaults to 99. It may be scaled by buff_formation_ability_cap for the source
    /// ability, and then by effect.Bonus when bonus_buffs_cap is true. amount 2 gives 60 with 30
    /// kills, and 120 with 60 kills, which is capped to 99. No controller gives 0.
    /// </summary>
    private static double MonstersKilled(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      if (query.Controller == null)
      {
        return 0;
      }
      double limit = 99;
      if (effect.Data.ContainsKey("limit"))
      {
        limit = effect.Data.Double("limit");
      }
      var fa = effect.Source.GetThisAs<FormationAbility>();
      if (fa != null)
      {
        var abilityBuffs = activeCampaignData.FormationAbilityBuffs.GetEffectsByDefID(fa.Def.ID);
        if (abilityBuffs != null)
        {
          limit = abilityBuffs.Effects.GetSingleEffectValue("buff_formation_ability_cap", null, limit, EffectCombineMode.Multiplicative, query);
        }
      }
      if (effect.Data.ContainsKey("bonus_buffs_cap") && effect.Data.Bool("bonus_buffs_cap"))
      {
        limit = limit * effect.Bonus;
      }
      return Math.Min(limit, amount * query.Controller.Area.MonstersKilledThisArea);
    }

    /// <summary>
    /// The center is the slot given by the slot key, else the source slot; otherwise null is passed
    /// to GetSlotDistances. A target at distance 2 gives amount × 2, and a target missing from the
    /// distance map gets amount unscaled. Without a controller or a FormationSlot target, the
    /// result is 0.
    /// </summary>
    private static double DistanceFromCenter(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      if (query.Controller != null && effect.Target.IsThis<FormationSlot>())
      {
        Formation formation = query.Controller.Formation;
        FormationDef def = formation.Def;
        FormationSlotDef centerSlot = null;
        if (effect.Data.ContainsKey("slot"))
        {
          centerSlot = def.SlotByID(effect.Data.Int("slot"));
        }
        else
        {
          FormationSlot sourceSlot = effect.Source.GetThisAs<FormationSlot>();
          if (sourceSlot != null)
          {
            centerSlot = sourceSlot.SlotDef;
          }
        }
        Dictionary<FormationSlotDef, int> distances = def.GetSlotDistances(centerSlot);
        FormationSlotDef v = effect.Target.GetThisAs<FormationSlot>().SlotDef;
        if (distances.ContainsKey(v))
        {
          return amount * distances[v];
        }
        else
        {
          return amount;
        }
      }
      return 0;
    }

    /// <summary>
    /// Distance 1 keeps the full amount, and each further step removes reduce. amount 100 with
    /// reduce 20 at distance 3 gives 60, and a min_amount of 70 raises that to 70. The floor also
    /// applies when the target has no distance entry.
    /// </summary>
    private static double MinusDistanceFromCenter(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      if (query.Controller != null && effect.Target.IsThis<FormationSlot>() && effect.Data.ContainsKey("reduce"))
      {
        Formation formation = query.Controller.Formation;
        FormationDef def = formation.Def;
        FormationSlotDef centerSlot = null;
        if (effect.Data.ContainsKey("slot"))
        {
          centerSlot = def.SlotByID(effect.Data.Int("slot"));
        }
        else
        {
          FormationSlot sourceSlot = effect.Source.GetThisAs<FormationSlot>();
          if (sourceSlot != null)
          {
            centerSlot = sourceSlot.SlotDef;
          }
        }
        Dictionary<FormationSlotDef, int> distances = def.GetSlotDistances(centerSlot);
        FormationSlotDef v = effect.Target.GetThisAs<FormationSlot>().SlotDef;
        double amountToReturn = amount;
        double valueToReduce = effect.Data.Double("reduce");
        if (distances.ContainsKey(v))
        {
          amountToReturn = amount - ((distances[v] - 1) * valueToReduce);
        }
        if (effect.Data.ContainsKey("min_amount"))
        {
          amountToReturn = Math.Max(amountToReturn, effect.Data.Double("min_amount"));
        }
        return amountToReturn;
      }
      return 0;
    }

    /// <summary>
    /// Counts the owner hero's own loot entries of Epic rarity or better, one per entry regardless
    /// of stack count. An owner that is not a hero gives 0.
    /// </summary>
    private static double NumEpics(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData)
    {
      var hero = collection.GetThisAs<Hero>();
      if (hero != null)
      {
        var loot = hero.Loot;
        int numEpics = 0;
        for (int i = 0; i < loot.Count; i++)
        {
          if (loot[i].RarityValue >= Rarity.Epic)
          {
            ++numEpics;
          }
        }
        return amount * numEpics;
      }
      return 0;
    }

    /// <summary>
    /// Counts Epic-or-better loot entries of every other hero in the owner's seat, skipping heroes
    /// with the owner's def ID.
    /// </summary>
    private static double NumSeatEpics(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData)
    {
      var hero = collection.GetThisAs<Hero>();
      if (hero != null)
      {
        var seatHeroes = activeCampaignData.HeroHandler.GetHeroesBySeatID(hero.Def.SeatID);
        int numEpics = 0;
        for (int i = 0; i < seatHeroes.Count; ++i)
        {
          if(seatHeroes[i].Def.ID != hero.Def.ID)
          {
            var seatLoot = seatHeroes[i].Loot;
            for (int j = 0; j < seatLoot.Count; j++)
            {
              var loot = seatLoot[j];
              if (loot.RarityValue >= Rarity.Epic)
              {
                ++numEpics;
              }
            }
          }
        }
        return amount * numEpics;
      }
      return 0;
    }

    /// <summary>
    /// Gives amount per 100 areas beyond the first, including fractions. amount 5 with
    /// HighestAvailableAreaLevel 251 gives 12.5.
    /// </summary>
    private static double Per100Areas(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      return (amount * (activeCampaignData.HighestAvailableAreaLevel - 1) / 100.0);
    }

    /// <summary>
    /// Compounds amount as a percent once per full block of areas counted from the current area
    /// minus one. With areas 50 and amount 10 at area 151 there are three blocks, giving (1.1^3 -
    /// 1) × 100 = 33.1. The result is a percent, not a factor.
    /// </summary>
    private static double PerAreasMult(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      var perAreaMult = effect.Data.Int("areas");
      var totalMult = (int)Math.Floor((activeCampaignData.CurrentAreaLevel - 1) / (double)perAreaMult);
      var amt = (Math.Pow((1 + amount / 100.0), totalMult) - 1) * 100.0;
      return amt;
    }

    /// <summary>
    /// Multiplies by the source hero's EXPPoints. A source that is not a hero gives 0.
    /// </summary>
    private static double PerXPPoint(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      if (effect.Source.IsThis<Hero>())
      {
        return amount * effect.Source.GetThisAs<Hero>().EXPPoints;
      }
      else
      {
        return 0;
      }
    }

    /// <summary>
    /// Reads the death count from the revive handler already attached to this effect. Without one
    /// the result is 0.
    /// </summary>
    private static double PerHeroDeath(Effect effect, EffectQueryParams query, IEffectOwner collection, double amount, ActiveCampaignData activeCampaignData)
    {
      var reviveWithReductionEffect = effect.GetExistingActiveEffectHandler<ReviveWithReductionHandler>();
      return amount * (reviveWithReductionEffect != null ? reviveWithReductionEffect.NumDeaths : 0);
    }
    /// <summary>
    /// Counts formation slots with no hero. No controller gives 0.
    /// </summary>
    private static double PerEmptySlot(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      if (query.Controller != null)
      {
        return amount * query.Controller.Formation.Slots.Count(s => !s.HasHero);
      }

      return 0;
    }

    /// <summary>
    /// Unlike NumEpics, this counts hero-assigned loot from the whole current loot list through
    /// CountLoot. It sums each entry's Count, keeps Legendary or better, and ignores which hero
    /// owns the loot.
    /// </summary>
    private static double NumLegendaries(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      return amount * CountLoot(activeCampaignData, effect, LootType.Item, Rarity.Legendary);
    }

    private static double PerAnyLootItem(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      return amount * CountLoot(activeCampaignData, effect, LootType.Item);
    }

    private static double PerAnyTrinketItem(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      return amount * CountLoot(activeCampaignData, effect, LootType.Trinket);
    }

    /// <summary>
    /// min_rarity is read as an int and cast to Rarity. Without it every rarity from Trash up
    /// counts.
    /// </summary>
    private static int CountLoot(ActiveCampaignData act, Effect effect, LootType itemType)
    {
      var minR = Rarity.Trash;
      if (effect.Data.ContainsKey("min_rarity"))
      {
        minR = (Rarity)effect.Data.Int("min_rarity");
      }
      return CountLoot(act, effect, itemType, minR);
    }

    /// <summary>
    /// Trinkets are loot with HeroID 0, and items are everything else. Entries at or above
    /// minRarity add their Count, so a stack of 3 counts as 3.
    /// </summary>
    private static int CountLoot(ActiveCampaignData act, Effect effect, LootType itemType, Rarity minRarity)
    {
      int itemsCount = 0;
      foreach (var loot in act.UserData.LootHandler.CurrentLoot)
      {
        if ((loot.HeroID == 0 && itemType == LootType.Trinket) || (loot.HeroID != 0 && itemType == LootType.Item))
        {
          if (loot.RarityValue >= minRarity)
          {
            itemsCount += loot.Count;
          }
        }
      }
      return itemsCount;
    }

    /// <summary>
    /// amount × the target slot's column index, with negative columns counted as 0. Column 0 gives
    /// 0, and column 2 gives amount × 2. A target that is not a slot gives 0.
    /// </summary>
    private static double PerColAhead(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      var fSlot = effect.Target.GetThisAs<FormationSlot>();
      if (fSlot != null)
      {
        return amount * Math.Max(0, fSlot.SlotDef.Column);
      }
      return 0;
    }

    /// <summary>
    /// The owner must be a Monster targeted by the ability named in id; otherwise 0.
    /// </summary>
    private static double IfMonsterHasFA(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      Monster monster = owner.GetThisAs<Monster>();
      var id = effect.Data.Int("id");
      if (monster != null && monster.IsTargetedByFormationAbility(id))
      {
        return amount;
      }
      return 0;
    }

    /// <summary>
    /// Counts active monsters targeted by the ability named in id. No controller gives 0.
    /// </summary>
    private static double PerMonsterWithFA(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      var abilityID = effect.Data.Int("id");
      if (query.Controller != null)
      {
        int numMonsters = 0;
        foreach (Monster monster in query.Controller.Area.ActiveMonsters)
        {
          if (monster.IsTargetedByFormationAbility(abilityID))
          {
            numMonsters += 1;
          }
        }
        return numMonsters * amount;
      }
      return 0;
    }

    /// <summary>
    /// Pays amount only when the collection owner is a Monster with HasRoyalCommand.
    /// </summary>
    private static double IfHasRoyalCommand(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      Monster monster = owner.GetThisAs<Monster>();
      if (monster != null && monster.HasRoyalCommand)
      {
        return amount;
      }
      return 0;
    }

    /// <summary>
    /// Counts active monsters with HasRoyalCommand. No controller gives 0.
    /// </summary>
    private static double PerMonsterWithRoyalCommand(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      if (query.Controller != null)
      {
        int numMonsters = 0;
        foreach (Monster monster in query.Controller.Area.ActiveMonsters)
        {
          if (monster.HasRoyalCommand)
          {
            numMonsters += 1;
          }
        }
        return amount * numMonsters;
      }
      return 0;
    }

    /// <summary>
    /// Counts whole intervals since the area started, with interval defaulting to 1. amount 5 after
    /// 47 seconds with interval 10 gives 4 × 5 = 20, and a max of 15 caps it to 15. No controller
    /// gives 0.
    /// </summary>
    private static double PerClickOrChangeAreaSeconds(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      int iterations = 0;
      double interval = 1;
      if (query.Controller != null)
      {
        if (effect.Data.ContainsKey("interval"))
        {
          interval = effect.Data.Double("interval");
        }
        iterations = (int)Math.Floor(query.Controller.Area.TimeSinceAreaStart / interval);
      }
      if (effect.Data.ContainsKey("max"))
      {
        double max = effect.Data.Double("max");
        return Math.Min(max, amount * iterations);
      }
      return amount * iterations;
    }

    /// <summary>
    /// Counts dead heroes of the crusader type in formation slots. No controller gives 0.
    /// </summary>
    private static double PerDeadCrusader(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      if (query.Controller != null)
      {
        int numDeadCrusaders = query.Controller.Formation.Slots.Count(s => s.HasHero && s.GetHero().Type == Hero.HeroType.Crusader && !s.GetHero().Alive);

        return amount * numDeadCrusaders;
      }
      return 0f;
    }

    /// <summary>
    /// The first owned effect of the ability that has a ReviveWithReductionHandler supplies the
    /// death count. An inactive ability, or no such handler, gives 0.
    /// </summary>
    private static double PerNineLivesUsed(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      var ability = activeCampaignData.HeroHandler.GetActiveFormationAbility(FormationAbilityNineLives);
      if (ability != null)
      {
        foreach (var te in ability.AllOwnedEffects)
        {
          var nineLives = te.GetActiveEffectHandler<ReviveWithReductionHandler>(null, false, true);
          if (nineLives != null)
          {
            return amount * nineLives.NumDeaths;
          }
        }
      }
      return 0f;
    }

    // Counts the effects the hero has from bubble sources; only COTU bubbles are counted.
    private static double PerCOTUEffect(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      Hero thisHero = effect.Source.GetThisAs<Hero>();
      if (thisHero != null)
      {
        int effectsCount = 0;
        // Counted through WasCOTUAddedForHero on providers that are FormationAbility objects. A
        // source that is not a hero gives 0.
        List<IEffectSourceWithBubble> sourceBubbles = thisHero.HeroEffectBubbles.ToList();
        foreach (var bubbleProvider in sourceBubbles)
        {
          var cotu = bubbleProvider.GetThisAs<FormationAbility>();
          if (cotu != null && cotu.WasCOTUAddedForHero(thisHero))
          {
            effectsCount++;
          }
        }
        return amount * effectsCount;
      }
      else
      {
        return 0;
      }
    }

    /// <summary>
    /// Takes amount percent of the source ability's sample effect amount. 25 with a sample of 40
    /// gives 10, and a source that is not an ability gives 0.
    /// </summary>
    private static double PercentParentFAAmount(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      var fa = effect.Source.GetThisAs<FormationAbility>();
      if (fa != null)
      {
        return fa.GetSampleEffectAmount() * (amount / 100);
      }

      return 0f;
    }

    /// <summary>
    /// Pays amount once TimeSinceLastClick reaches time. Missing time data or no controller gives
    /// 0.
    /// </summary>
    private static double IfNotClicked(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      if (effect.Data.ContainsKey("time") && query.Controller != null)
      {
        var time = effect.Data.Double("time");
        if (query.Controller.Area.TimeSinceLastClick >= time)
        {
          return amount;
        }
      }

      return 0;
    }

    /// <summary>
    /// amount 15 with 8 distinct tags gives 120, which is capped to 100.
    /// </summary>
    private static double PerUniqueTagCapped100(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      if (query.Controller == null)
      {
        return 0;
      }

      return PerUniqueTag(query.Controller, amount, cap: 100);
    }

    /// <summary>
    /// The per-duplicate reduction is reduce scaled by effect.Bonus. Without the reduce key no
    /// reduction applies.
    /// </summary>
    private static double PerUniqueTagDuplicatesReduce(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      if (query.Controller == null)
      {
        return 0;
      }

      double? duplicateReductionAmount = null;
      if (effect.Data.ContainsKey("reduce"))
      {
        duplicateReductionAmount = effect.Data.Double("reduce") * effect.Bonus;
      }
      return PerUniqueTag(query.Controller, amount, duplicateReductionAmount: duplicateReductionAmount);
    }

    /// <summary>
    /// Counts distinct non-automatic dynamic tags among crusader heroes in the formation, pays
    /// amount per distinct tag, and then optionally subtracts and caps. Tags a (2 heroes), b (1)
    /// and c (3), with amount 10 and reduction 2, give 30 - (2 + 0 + 4) = 24, floored at 0.
    /// </summary>
    private static double PerUniqueTag(CrusadersGameController controller, double amount, double? duplicateReductionAmount = null, double? cap = null)
    {
      Dictionary<string, int> tagCounts = new Dictionary<string, int>();

      foreach (FormationSlot slot in controller.Formation.Slots)
      {
        if (slot.HasHero && slot.GetHero().Type == Hero.HeroType.Crusader)
        {
          var hero = slot.GetHero();
          foreach (var tag in hero.DynamicTags)
          {
            if (HeroDef.AutomaticTags.Contains(tag))
            {
              continue;
            }

            if (!tagCounts.ContainsKey(tag))
            {
              tagCounts[tag] = 0;
            }
            tagCounts[tag] += 1;
          }
        }
      }

      amount *= tagCounts.Count;
      if (duplicateReductionAmount.HasValue)
      {
        amount = Math.Max(0, amount - tagCounts.Sum(kvp => Math.Max(0, kvp.Value - 1) * duplicateReductionAmount.Value));
      }
      if (cap.HasValue)
      {
        amount = Math.Min(amount, cap.Value);
      }
      return amount;
    }

    /// <summary>
    /// Counts dead heroes of any type and compounds amount as a percent per death. amount 50 with 2
    /// dead heroes gives (1.5^2 - 1) × 100 = 125.
    /// </summary>
    private static double PerDeadHeroMult(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      if (query.Controller != null)
      {
        int numDeadHeroes = 0;
        for (int i = 0; i < query.Controller.Formation.Slots.Count; ++i)
        {
          FormationSlot slot = query.Controller.Formation.Slots[i];
          if (slot.HasHero && !slot.GetHero().Alive)
          {
            numDeadHeroes++;
          }
        }
        return (Math.Pow((1 + amount / 100.0), numDeadHeroes) - 1) * 100.0;
      }

      return 0;
    }

    /// <summary>
    /// Divides amount by the number of target heroes, treating 0 as 1. amount 100 gives 25 with 4
    /// targets and 100 with none.
    /// </summary>
    private static double DivByTargetCrusaders(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      if (query.Controller != null && effect.Data.ContainsKey("target"))
      {
        var target = effect.Data.GetString("target");
        return PerTargetTaggedCrusader(target, null, effect, query, owner, amount, activeCampaignData, null, TargetCombineMode.Divide);
      }
      return 0;
    }

    /// <summary>
    /// Counts across all non-benched heroes in the hero handler, not only the formation slots.
    /// Missing ability_id or no controller gives 0.
    /// </summary>
    private static double PerHeroWithFA(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      if (query.Controller != null && effect.Data.ContainsKey("ability_id"))
      {
        return amount * CountFATargets(query.Controller, effect.Data.Int("ability_id"), FATargetsMode.WithFA);
      }

      return 0;
    }

    private static double PerHeroNotWithFA(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      if (query.Controller != null && effect.Data.ContainsKey("ability_id"))
      {
        return amount * CountFATargets(query.Controller, effect.Data.Int("ability_id"), FATargetsMode.WithoutFA);
      }

      return 0;
    }

    /// <summary>
    /// An inactive ability gives 0 in either mode. Each non-benched hero counts in exactly one of
    /// the two modes.
    /// </summary>
    private static double CountFATargets(CrusadersGameController controller, int abilityId, FATargetsMode mode)
    {
      FormationAbility ability = controller.UserData.HeroHandler.GetActiveFormationAbility(abilityId);
      if (ability != null)
      {
        int numTargets = 0;
        foreach (Hero hero in controller.UserData.HeroHandler.Heroes)
        {
          if (hero.Benched)
          {
            continue;
          }
          if (mode == FATargetsMode.WithFA && hero.HeroHasEffectsForBubble(ability))
          {
            ++numTargets;
          }
          if (mode == FATargetsMode.WithoutFA && !hero.HeroHasEffectsForBubble(ability))
          {
            ++numTargets;
          }
        }
        return numTargets;
      }
      return 0;
    }

    /// <summary>
    /// Pays amount when the owner monster is attacking the target hero's slot. The slot is found by
    /// using SlotID as an index into Slots. A benched target hero, or a missing controller, target
    /// or monster, gives 0.
    /// </summary>
    private static double IfAttackingTarget(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      Hero targetHero = effect.Target.GetThisAs<Hero>();
      Monster attackingMonster = owner.GetThisAs<Monster>();
      if (query.Controller != null && attackingMonster != null && targetHero != null && !targetHero.Benched)
      {
        FormationSlot heroSlot = query.Controller.Formation.Slots[targetHero.SlotID];
        if (heroSlot.IsMonsterAttacking(attackingMonster))
        {
          return amount;
        }
      }

      return 0;
    }

    /// <summary>
    /// Counts crusader heroes matching the dragon tag expression or carrying either of the two
    /// listed definition IDs.
    /// </summary>
    private static double PerDragon(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      if (query.Controller != null)
      {
        int totalDragons = 0;
        foreach (FormationSlot slot in query.Controller.Formation.Slots)
        {
          if (slot.HasHero && slot.GetHero().Type == Hero.HeroType.Crusader)
          {
            var heroDef = slot.GetHero().Def;
            if (slot.GetHero().ParseTagExpressionIncludingDynamicTags("dragon") || heroDef.ID == HeroNateID || heroDef.ID == HeroNatalieID)
            {
              totalDragons += 1;
            }
          }
        }
        return totalDragons * amount;
      }

      return 0;
    }

    /// <summary>
    /// With start 100, areas 25 and a highest area of 180, there are 3 cycles; amount 20 then gives
    /// (1.2^3 - 1) × 100 = 72.8. Below start the cycle count is negative and so is the result.
    /// </summary>
    private static double PerAreasUnlocked(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      int areasUnlocked = activeCampaignData.HighestAvailableAreaLevel - effect.Data.Int("start");
      int perAreaAmount = effect.Data.Int("areas");
      int numCycles = (int)Math.Floor(areasUnlocked / (double)perAreaAmount);
      var amt = (Math.Pow((1 + amount / 100.0), numCycles) - 1) * 100.0;
      return amt;
    }

    /// <summary>
    /// Reductions compound below a plain sum: amount 10 over 2 cycles gives (1 - 0.9^2) × 100 = 19,
    /// not 20.
    /// </summary>
    private static double PerAreasUnlockedNegative(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      int areasUnlocked = activeCampaignData.HighestAvailableAreaLevel - effect.Data.Int("start");
      int perAreaAmount = effect.Data.Int("areas");
      int numCycles = (int)Math.Floor(areasUnlocked / (double)perAreaAmount);
      var amt = (1 - Math.Pow((1 - amount / 100.0), numCycles)) * 100.0;
      return amt;
    }

    /// <summary>
    /// Multiplies by the source hero's FormationAbilityBuffsCount. A source that is not a hero
    /// gives 0.
    /// </summary>
    private static double PerSourceFABuff(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      var source = effect.Source.GetThisAs<Hero>();
      if (source != null)
      {
        return amount * source.FormationAbilityBuffsCount;
      }

      return 0;
    }

    /// <summary>
    /// amount 50 with a StormRiderMult of 3 gives 1.5.
    /// </summary>
    private static double PercentOfStormRider(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      return amount / 100.0 * activeCampaignData.UserData.StatHandler.StormRiderMult;
    }

    /// <summary>
    /// Uses the highest buff count of any crusader in the formation. With counts 2, 5 and 1, amount
    /// 10 gives 50, while amount 30 gives 150, which is capped to 100. No controller gives 0.
    /// </summary>
    private static double PerMostFABuffsLimit100(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      int mostBuffs = 0;
      if (query.Controller != null)
      {
        foreach (FormationSlot slot in query.Controller.Formation.Slots)
        {
          if (slot.HasHero && slot.GetHero().Type == Hero.HeroType.Crusader)
          {
            mostBuffs = Math.Max(mostBuffs, slot.GetHero().FormationAbilityBuffsCount);
          }
        }
      }
      return Math.Min(100, amount * mostBuffs);
    }

    /// <summary>
    /// For each listed ability id that is active, adds the number of effects each non-benched hero
    /// has from it; a repeated id counts twice. amount 5 with two heroes holding 2 and 1 such
    /// effects gives 15.
    /// </summary>
    private static double PerAbilitiesEffectInstances(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
    {
      int instances = 0;
      if (effect.Data.ContainsKey("ability_ids"))
      {
        var abilityIDs = effect.Data.ListInt("ability_ids");
        foreach (int abID in abilityIDs)
        {
          FormationAbility ability = activeCampaignData.HeroHandler.GetActiveFormationAbility(abID);
          if (ability != null)
          {
            foreach (Hero hero in activeCampaignData.HeroHandler.Heroes)
            {
              if (!hero.Benched)
              {
                instances += hero.GetEffectsByFormationAbility(ability).Count();
              }
            }
          }
        }
      }
      return amount * instances;
    }
  }
}
