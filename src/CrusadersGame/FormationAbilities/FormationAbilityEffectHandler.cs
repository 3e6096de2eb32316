/*
 * Applies one effect definition of a formation ability to formation slots and keeps those effects
 * in step with the game. At construction the definition decides two things: whether the handler
 * owns its effects (adding, retargeting and removing them itself) or hands them to heroes unowned,
 * and whether effects are applied at once, on a repeating timer or on game-event triggers.
 * ApplyEffect and UnapplyEffect bracket the active period. The first computes targets through
 * GetTargets, attaches effects and subscribes to formation, hero and campaign events; the second
 * removes the effects and every subscription again. Event handlers funnel into RetargetEffects or
 * TriggerHit, which share the cached target sets, the owned effect list and the stack count.
 */
using Engine.Core;
using Engine.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Actions;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using CrusadersGame.Defs;
using System.Text;
using UnityEngine;
using CrusadersGame.GameUtils;
using CrusadersGame.GameScreen.Goobers;
using CrusadersGame.FormationAbilities;

namespace CrusadersGame.FormationAbilities
{
    /// <summary>
    /// Acts as the effect source for everything it attaches. Its ISource views expose the owner
    /// hero, the owner's slot and the parent ability.
    /// </summary>
    public class FormationAbilityEffectHandler : IEffectSource, ISource<Hero>, ISource<FormationSlot>, ISource<FormationAbility>, IPersistentActiveEffectOwner, ICrusadersObject
    {
        /// <summary>
        /// Selects what a parsed trigger does. AddEffects attaches a fresh round of effects on each
        /// hit, while StackEffects only raises the stack count that scales the effects already
        /// attached.
        /// </summary>
        private enum TriggerType
        {
            AddEffects,
            StackEffects,
        };

        private ActiveCampaignData activeCampaign;
        private Formation formation;
        private FormationAbility parent;
        private FormationAbilityEffectDef formationAbilityEffectDef;
        /// <summary>
        /// Starts as the definition's own Data dictionary. EnsureCanEditEffectCreationData swaps it
        /// for a private copy before any change, so edits made here do not reach the definition's
        /// top-level entries.
        /// </summary>
        private Dictionary<string, object> effectCreationData;
        /// <summary>
        /// Exists only when the effect definition has its own timer; each time it fires it calls
        /// DoTimerEffect.
        /// </summary>
        private FormationAbilityTimer applyTimer;
        /// <summary>
        /// Holds the first comma-separated part of OnTrigger or StacksOnTrigger, and
        /// effectTriggerParams holds the rest. It stays null when neither is set, and null switches
        /// off all trigger subscription and handling.
        /// </summary>
        private string effectTrigger;
        private string[] effectTriggerParams;
        private TriggerType effectTriggerType=TriggerType.AddEffects;
        /// <summary>
        /// True only when SticksToTarget is explicitly false. Such effects are attached to the slot
        /// and tracked like owned effects even when the ability does not own them.
        /// </summary>
        private bool forceToTargetSlot=false;

        //For features involving formation ability duration
        private bool abilityOwnsEffects = true; //Is the ability effect list responsible to apply AND remove these effects or is it done automatically
        /// <summary>
        /// Effects this handler attached and must later remove. Slot effects are added on the owned
        /// or slot-forced paths, and effects on other targets only when owned.
        /// </summary>
        private List<Effect> effects = new List<Effect>();
        /// <summary>
        /// Effect keys this handler can produce. For pick_random_effect it holds the key of each
        /// candidate, and the SingleInstanceOnly check searches targets for each of them.
        /// </summary>
        private HashSet<string> possibleEffectKeys = new HashSet<string>();
        /// <summary>
        /// Handler-managed lifetime in seconds, taken from ForTime or StackDuration. Null means no
        /// ability timer is started.
        /// </summary>
        private float? abilityDuration = null;
        private SimpleTimer abilityTimer = null;
        /// <summary>
        /// Per-slot multiplier rebuilt on every GetTargets call; AddEffectToTarget multiplies each
        /// new effect's Amount by it.
        /// </summary>
        private Dictionary<FormationSlot, double> abilityAmountOnTarget = new Dictionary<FormationSlot, double>();
        /// <summary>
        /// Decides how a re-application while the ability timer runs refreshes that timer, in the
        /// switch inside AddEffectToTargets.
        /// </summary>
        private EffectDef.EffectTimeStacking AbilityTimeStack = EffectDef.EffectTimeStacking.TimeAdd;
        private bool hasStackCount = false;
        /// <summary>
        /// Number of trigger hits counted so far, kept below or at maxStacks when a cap is set.
        /// SetEffectBonus turns it into each effect's bonus.
        /// </summary>
        private int stackCount = 0;
        private int? maxStacks = null;
        private MultiTween amountTween = null;
        public System.Action OnAbilityEffectAmountUpdated = null;
        /// <summary>
        /// One entry per definition target, null where that target keeps no state; the list itself
        /// is null when no target does. It is reset at the start of each AddEffectToTargets.
        /// </summary>
        private List<FormationDef.TargetState> targetState = null;
        private bool modifiedEffectCreationData = false;
        private SimpleTimer amountTweenResetTimer = null;

        private HashSet<FormationSlot> cachedUnfilteredTargets = new HashSet<FormationSlot>(); //Cached targets before filters are applied
        /// <summary>
        /// GetTargets returns this same set instance and clears it on its next call, so a caller
        /// still holding the set sees it change.
        /// </summary>
        private HashSet<FormationSlot> cachedTargets = new HashSet<FormationSlot>(); //Cached targets
        private HashSet<Hero> cotuAddedHeroes = null; //Heroes added due to receive_all_formation_abilities

        //For features involving dynamically updating targets
        private HashSet<FormationSlot> amountSlotChangeListeners = new HashSet<FormationSlot>();
        /// <summary>
        /// Slots recorded by the last full or incremental targeting pass; RetargetEffects diffs the
        /// new targets against it.
        /// </summary>
        private HashSet<FormationSlot> lastTargets = new HashSet<FormationSlot>();
        /// <summary>
        /// Record of every per-slot or per-hero subscription made by AddTargetChangeListeners,
        /// tagged by kind, so RemoveTargetChangeListeners can undo each one.
        /// </summary>
        private List<Pair<SlotTargetListenerType, object>> additionalSlotTargetListeners = new List<Pair<SlotTargetListenerType, object>>();
        /// <summary>
        /// Scratch set used only inside RetargetEffects for slots whose effects must go; it is
        /// emptied again before that method returns.
        /// </summary>
        private HashSet<FormationSlot> removeEffectsFrom = new HashSet<FormationSlot>();
        private enum SlotTargetListenerType
        {
            HeroChange,
            FormationAbilityChange,
            TagsChange,
            SlotEffect
        }
        /// <summary>
        /// Target names that select by something other than slot position. Any of them in the
        /// definition keeps receive_all_formation_abilities from adding extra heroes.
        /// </summary>
        private static readonly HashSet<string> NonPositionalTargetNames = new HashSet<string>() {
            "self",
            "have_zap_effect",
            "by_tags",
            "crusader",
            "by_most_tags",
            "by_random_tag",
            "by_ids",
            "near_affected_crusader",
        };
        /// <summary>
        /// Target names whose chosen slots can change when a hero moves, so HeroSlotChanged
        /// triggers a retarget for them.
        /// </summary>
        private static readonly HashSet<string> TargetsNeedingSlotChangedListeners = new HashSet<string>() {
            "farthest_away",
            "crusaders_col",
            "by_tags",
            "by_ids",
            "crusader",
            "by_most_tags",
            "by_random_tag",
            "near_affected_crusader",
        };

        /// <summary>
        /// Hero count seen by the last SplitEffectOverTargets call; null until the first call.
        /// </summary>
        private int? lastSplitTargets = null;
        private CrusadersGame.Effects.ActiveEffectHandlerSource activeEffectSource = new ActiveEffectHandlerSource();

        /// <summary>
        /// Derives the handler's mode from the definition, and the order of the steps matters. The
        /// timer and OnTrigger checks clear abilityOwnsEffects before the owned-only block below
        /// reads it, so a timed or triggered effect never gets the ability-managed duration or
        /// stacking.
        /// </summary>
        public FormationAbilityEffectHandler(ActiveCampaignData activeCampaign, Formation formation, FormationAbility parent, FormationAbilityEffectDef formationAbilityEffect)
        {
            this.activeCampaign = activeCampaign;
            this.formation = formation;
            this.parent = parent;
            this.formationAbilityEffectDef = formationAbilityEffect;
            this.effectCreationData = formationAbilityEffect.Data;

            // pick_random_effect resolves to one of several effects, so the key of each
            // candidate's effect_string is collected instead of the wrapper key.
            if (this.formationAbilityEffectDef.EffectKey == "pick_random_effect")
            {
                if (this.formationAbilityEffectDef.Data.ContainsKey("random_effects"))
                {
                    List<Dictionary<string, object>> possibleEffects = this.formationAbilityEffectDef.Data.ListDictStrObj("random_effects");
                    foreach (Dictionary<string, object> possibleEffect in possibleEffects)
                    {
                        if (possibleEffect.ContainsKey("effect_string"))
                        {
                            possibleEffectKeys.Add(CrusadersUtils.EffectKey(possibleEffect.GetString("effect_string")));
                        }
                    }
                }
            }
            else
            {
                this.possibleEffectKeys.Add(this.formationAbilityEffectDef.EffectKey);
            }

            // A per-effect or global timer turns ownership off. One-time-per-area effects are the
            // exception: they stay owned, so their effects land in the tracked list that the
            // area-change reset clears.
            if (formationAbilityEffect.TimerInfo.HasTimer || parent.Def.GlobalTimerInfo.HasTimer)
            {
                if (!this.formationAbilityEffectDef.IsOneTimePerAreaEffect)
                {
                    this.abilityOwnsEffects = false; //Effects no longer owned by ability with parameters -- otherwise if chip up can no longer spread to new targets!
                }

                if (formationAbilityEffect.TimerInfo.HasTimer)
                {
                    // Only a per-effect timer gets an apply timer here; a global timer affects
                    // ownership alone.
                    this.applyTimer = new FormationAbilityTimer(parent.Controller, formationAbilityEffect.TimerInfo);
                    this.applyTimer.OnApplyEffects = DoTimerEffect;
                }
            }

            if (formationAbilityEffect.OnTrigger != null)
            {
                this.abilityOwnsEffects = false; //Effects no longer owned by ability with parameters -- otherwise if chip up can no longer spread to new targets!
                // OnTrigger has the form name,param,param. For example, activate_ability,12,15
                // gives the trigger activate_ability and the params 12 and 15.
                string[] triggerSplit = formationAbilityEffect.OnTrigger.Split(',');
                effectTrigger = triggerSplit[0];
                effectTriggerParams = triggerSplit.Skip(1).ToArray();
                effectTriggerType = TriggerType.AddEffects;
            }

            forceToTargetSlot = formationAbilityEffect.SticksToTarget.HasValue && !formationAbilityEffect.SticksToTarget.Value;

            if (this.abilityOwnsEffects)
            {
                // For owned effects, for_time is removed from a private copy of the creation data
                // so the effects do not expire by themselves. The ability timer, started with
                // abilityDuration, removes them instead.
                if (formationAbilityEffect.ForTime.HasValue)
                {
                    this.EnsureCanEditEffectCreationData();
                    this.effectCreationData.Remove("for_time");
                }

                // StacksOnTrigger is honoured only for owned effects and replaces any trigger set
                // above with a stacking one; the stack cap comes from MaxStacks.
                if (formationAbilityEffect.StacksOnTrigger != null)
                {
                    this.hasStackCount = true;
                    string[] triggerSplit = formationAbilityEffect.StacksOnTrigger.Split(',');
                    effectTrigger = triggerSplit[0];
                    effectTriggerParams = triggerSplit.Skip(1).ToArray();
                    effectTriggerType = TriggerType.StackEffects;
                    this.maxStacks = formationAbilityEffect.MaxStacks;
                }

                this.RecalculateAbilityTime();
            }

            List<FormationAbilityTargetDef> targets = formationAbilityEffectDef.Targets;
            if (targets.Any(t => t.Name != null && FormationDef.TargetState.NeedsState(t.Name)))
            {
                this.targetState = formationAbilityEffectDef.Targets.Select(t =>
                    (t.Name != null && FormationDef.TargetState.NeedsState(t.Name)) ? new FormationDef.TargetState() : null).ToList();
            }
        }
        public FormationAbility Parent
        {
            get { return parent; }
        }
        public FormationAbilityEffectDef FormationAbilityEffectDef
        {
            get { return formationAbilityEffectDef; }
        }
        public Dictionary<string, object> EffectCreationData
        {
            get { return effectCreationData; }
        }

        public bool HasTimer
        {
            // True only while a handler-managed duration exists and its timer is running.
            get { return abilityDuration != null && abilityTimer != null && abilityTimer.Active; }
        }

        public int TimeLeft
        {
            // Rounded up so a partial second still counts; for example, 2.1 seconds left reads as
            // 3. It is 0 when no timer was ever made.
            get { return abilityTimer == null ? 0 : (int)Math.Ceiling(abilityTimer.TimeLeft); }
        }

        public int? StackCount
        {
            // Null for effects without stacking, so callers can tell zero stacks apart from no
            // stacking.
            get { return hasStackCount ? stackCount : (int?)null; }
        }
        private void EnsureCanEditEffectCreationData()
        {
            // Copies only once; later calls keep editing the same private dictionary.
            if (!this.modifiedEffectCreationData)
            {
                this.effectCreationData = new Dictionary<string, object>(this.formationAbilityEffectDef.Data);
                this.modifiedEffectCreationData = true;
            }
        }
        private void ResetTargetState()
        {
            if (this.targetState != null)
                this.targetState.ForEach(ts => ts.Reset());
        }
        /// <summary>
        /// Buffs the base time through the parent ability. When StacksOnTrigger and StackDuration
        /// are both set, StackDuration wins because it is assigned last. Does nothing for effects
        /// the ability does not own.
        /// </summary>
        public void RecalculateAbilityTime()
        {
            if (abilityOwnsEffects)
            {
                if (formationAbilityEffectDef.ForTime.HasValue)
                {
                    abilityDuration = (float)parent.GetBuffedEffectTime(formationAbilityEffectDef.ForTime.Value);
                }
                if (formationAbilityEffectDef.StacksOnTrigger != null)
                {
                    if (formationAbilityEffectDef.StackDuration.HasValue)
                    {
                        abilityDuration = (float)parent.GetBuffedEffectTime(formationAbilityEffectDef.StackDuration.Value);
                    }
                }
            }
        }

        private float GetBuffedAbilityDuration()
        {
            if (abilityDuration == null)
                return 0.0f;
            // Scales abilityDuration by the parent's increase_formation_abilities_effect_duration
            // bonuses, combined multiplicatively; returns 0 when there is no duration.
            return (float)parent.AbilityBonuses.Effects.GetSingleEffectValue("increase_formation_abilities_effect_duration", null, abilityDuration.Value, EffectCombineMode.Multiplicative, new EffectQueryParams(parent.Controller));
        }

        /// <summary>
        /// Starts the active period. UnapplyEffect undoes each subscription made here, so the two
        /// methods must be changed together.
        /// </summary>
        public void ApplyEffect()
        {
            bool addEffect = true;
            // A per-effect timer defers the first application to the timer's OnApplyEffects
            // callback.
            if (formationAbilityEffectDef.TimerInfo.HasTimer)
            {
                addEffect = false;
                this.applyTimer.Go();
            }

            // An AddEffects trigger waits for its first event. A stacking trigger still attaches
            // effects now and later only rescales them.
            if (effectTrigger != null)
            {
                if (effectTriggerType == TriggerType.AddEffects)
                {
                    addEffect = false;
                }
                AddTriggerListeners();
            }

            if (addEffect)
            {
                this.AddEffectToTargets();
                // Target-change listeners are added after AddEffectToTargets because the filter
                // listeners iterate cachedUnfilteredTargets, which GetTargets fills.
                if (this.abilityOwnsEffects)
                {
                    this.AddTargetChangeListeners();
                    activeCampaign.EventDispatcher.FireFormationAbilityTargetsChanged(parent);
                }
            }

            if (formationAbilityEffectDef.EffectKey == "store_dps_for_clk_dmg")
            {
                EnterFrameManager.Instance.Add(this, UpdateBonusDesc);
            }

            // Tracks which interval of the area's elapsed time is current. For example, 7.5
            // seconds with an interval of 2 gives index 3, and CheckInterval refreshes the
            // displays when the index moves to 4.
            if (formationAbilityEffectDef.EffectKey == "global_dps_reduce_per_interval")
            {
                this.updateInterval = 1.0f;
                if (formationAbilityEffectDef.Data.ContainsKey("interval"))
                {
                    this.updateInterval = formationAbilityEffectDef.Data.Double("interval");
                }
                this.lastIntervalCount = (int) Math.Floor(this.parent.Controller.Area.TimeSinceAreaStart / this.updateInterval);
                EnterFrameManager.Instance.Add(this, CheckInterval);
            }

            // Owned effects are driven by one shared tween here; unowned effects each get their
            // own tween settings in SetupEffect.
            if (formationAbilityEffectDef.AmountTweens != null && this.abilityOwnsEffects) {
                if (amountTween == null) {
                    amountTween = new MultiTween(null, AmountTweenUpdate);
                    amountTween.Loop = formationAbilityEffectDef.RepeatTween;
                }
                // The tween object is reused across applications, so its segments are cleared
                // before the definition's linear segments are added again.
                amountTween.Clear();
                foreach (Dictionary<string, object> tweenDef in formationAbilityEffectDef.AmountTweens) {
                    amountTween.AddSimpleTween(SimpleTween.TweenType.EaseLinear, (float) tweenDef.Double("from"), (float) tweenDef.Double("to"), (float) tweenDef.Double("time"));
                }
                amountTween.Start();
                // Pushes the starting value at once, so effects do not keep their original amount
                // until the first tween tick.
                AmountTweenUpdate(amountTween.TweenValue);

                if (formationAbilityEffectDef.TweenResetRange != null) {
                    SetAmountTweenResetTimer();
                }
            }

            // One-time-per-area effects clear their used-slot record and their effects whenever
            // the area changes.
            if (formationAbilityEffectDef.IsOneTimePerAreaEffect) {
                parent.Controller.ActiveCampaignData.EventDispatcher.AreaChanged += AreaChangedResetOneTimeEffects;
            }
        }
        /// <summary>
        /// Schedules a restart of the amount tween after a random delay inside TweenResetRange.
        /// With a range of 5 to 15 and a random fraction of 0.3, the delay is 5 + 0.3 * 10 = 8
        /// seconds.
        /// </summary>
        private void SetAmountTweenResetTimer() {
            if (amountTweenResetTimer == null) {
                amountTweenResetTimer = new SimpleTimer();
            }
            double range1 = formationAbilityEffectDef.TweenResetRange.First;
            double range2 = formationAbilityEffectDef.TweenResetRange.Second;
            double time = range1 + Utils.RandomDouble() * (range2 - range1);
            amountTweenResetTimer.Start((float) time, ResetAmountTween);
        }
        /// <summary>
        /// Restarts the tween from its first segment, pushes the value at once, schedules the next
        /// random restart and refreshes displayed values. It does nothing once Clear has dropped
        /// the tween.
        /// </summary>
        private void ResetAmountTween() {
            if (amountTween != null) {
                amountTween.Stop();
                amountTween.OnUpdate = AmountTweenUpdate;
                amountTween.Start();

                amountTween.ForceUpdateCall();

                if (formationAbilityEffectDef.TweenResetRange != null) {
                    SetAmountTweenResetTimer();
                }

                activeCampaign.DisplayValuesUpdated(false, true);
            }
        }

        private double updateInterval;
        private int lastIntervalCount = 0;
        /// <summary>
        /// Runs every frame while global_dps_reduce_per_interval is active. It refreshes display
        /// values and the description only when the floor of elapsed area time divided by the
        /// interval changes.
        /// </summary>
        private void CheckInterval(float timeElapsed)
        {
            int curIntervalCount = (int)Math.Floor(this.parent.Controller.Area.TimeSinceAreaStart / this.updateInterval);
            if (curIntervalCount != this.lastIntervalCount)
            {
                this.activeCampaign.DisplayValuesUpdated(true);
                this.UpdateBonusDesc(timeElapsed);
                this.lastIntervalCount = curIntervalCount;
            }
        }

        /// <summary>
        /// Replaces the Amount of every owned effect with the current tween value, then refreshes
        /// display values, the description and the amount-updated callback.
        /// </summary>
        private void AmountTweenUpdate(float amountValue) {
            foreach (Effect effect in effects) {
                effect.Amount = amountValue;
            }
            activeCampaign.DisplayValuesUpdated(true);
            parent.FireDescriptionUpdated();
            if (OnAbilityEffectAmountUpdated != null) {
                OnAbilityEffectAmountUpdated();
            }
        }

        /// <summary>
        /// Unknown filter types allow every slot. exclude_heroes rejects only slots whose hero id
        /// is listed, and empty slots pass it. has_formation_ability accepts only heroes carrying
        /// effects from the given ability id and rejects everything when that id is missing.
        /// doesnt_have_formation_ability rejects only such heroes.
        /// </summary>
        public bool TargetAllowed(FormationAbilityTargetFilterDef filter, FormationSlot slot)
        {
            switch (filter.FilterType)
            {
                case ("exclude_heroes"):
                    if (filter.Data.ContainsKey("hero_ids"))
                    {
                        List<int> heroIds = filter.Data.ListInt("hero_ids", null, true);
                        if (slot.HasHero && heroIds.Contains(slot.GetHero().Def.ID))
                        {
                            return false;
                        }
                    }
                    break;
                case ("has_formation_ability"):
                case ("doesnt_have_formation_ability"):
                    bool has = filter.FilterType == "has_formation_ability";
                    if (filter.Data.ContainsKey("formation_ability_id"))
                    {
                        int faId = filter.Data.Int("formation_ability_id");
                        if (has && slot.HasHero && slot.GetHero().GetEffectsByFormationAbility(faId).Count() > 0)
                        {
                            return true;
                        }
                        if (!has && slot.HasHero && slot.GetHero().GetEffectsByFormationAbility(faId).Count() > 0)
                        {
                            return false;
                        }
                    }
                    if (has)
                    {
                        return false;
                    }
                    break;
                case ("by_tags"):
                    if (filter.Data.ContainsKey("tags"))
                    {
                        object tags = filter.Data["tags"];
                        string tagString = string.Empty;
                        // A tag list becomes an OR expression of parenthesised tags, so tags a and
                        // b give (a)|(b); a plain string is used as the expression itself. Empty
                        // slots fail this filter.
                        if (tags is List<object>) {
                            string orDelim = "|";
                            List<string> listToJoin = filter.Data.ListString("tags", null, true);
                            tagString = string.Join(orDelim, listToJoin.Select(tag => "(" + tag + ")").ToArray());
                        } else if (tags is string) {
                            tagString = (string)tags;
                        }

                        return (slot.HasHero && slot.GetHero().ParseTagExpressionIncludingDynamicTags(tagString));
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Returns 1.0 for slots not found by the last GetTargets call, so callers get an unscaled
        /// amount.
        /// </summary>
        public double GetAbilityAmountOnTarget(FormationSlot target)
        {
            if (abilityAmountOnTarget.ContainsKey(target))
            {
                return abilityAmountOnTarget[target];
            }
            return 1.0;
        }

        public bool WasCOTUAddedForHero(Hero hero)
        {
            return cotuAddedHeroes != null && cotuAddedHeroes.Contains(hero);
        }

        /// <summary>
        /// Rebuilds all cached target data in three stages. First come the definition targets plus
        /// any add_target_to_formation_ability bonuses, then heroes with
        /// receive_all_formation_abilities, then the filters. Each call discards the previous
        /// result, so the multipliers and cotuAddedHeroes match the returned set.
        /// </summary>
        public HashSet<FormationSlot> GetTargets()
        {
            this.cachedTargets.Clear();
            this.cachedUnfilteredTargets.Clear();
            this.abilityAmountOnTarget.Clear();
            if (cotuAddedHeroes != null) {
                cotuAddedHeroes.Clear();
            }


            // Definition targets are resolved relative to the owner's slot. targetState lets
            // stateful target kinds keep data between calls until ResetTargetState runs.
            this.cachedUnfilteredTargets.AddRange(this.formationAbilityEffectDef.GetTargetSlots(this.formation, this.formation.Slots[parent.Owner.SlotID], this.targetState));

            // Each add_target_to_formation_ability bonus adds the slots named by its targets key,
            // again relative to the owner's slot.
            foreach (Effect addTargetEffect in this.parent.AbilityBonuses.Effects.GetEffectsByKeyWithParent("add_target_to_formation_ability", new EffectQueryParams(parent.Controller))) {
                //parse targets and add them
                if (addTargetEffect.Data.ContainsKey("targets")) {
                    string formationKey = addTargetEffect.Data.GetString("targets");
                    FormationDef def = formation.Def;
                    this.cachedUnfilteredTargets.AddRange(def.ProcessTargetsFromKey(formation, formationKey, def.Slots[parent.Owner.SlotID]).Select((FormationSlotDef slotDef) => {
                        return formation.Slots[slotDef.ID];
                    }));
                }
            }

            // One-time-per-area effects skip slots they have already hit in this area.
            if (this.formationAbilityEffectDef.IsOneTimePerAreaEffect && this.alreadyUsedTargets != null)
            {
                this.cachedUnfilteredTargets.RemoveRange(this.alreadyUsedTargets);
            }
            // Add cannot collide here: the dictionary was cleared above and the set yields each
            // slot once.
            foreach (FormationSlot target in this.cachedUnfilteredTargets)
            {
                abilityAmountOnTarget.Add(target, this.parent.BaseAmountForTargets);
            }
            if (!this.parent.BlockedFromReceiveAllFormationAbilities)
            {
            //Step 1: Add back in any effects that may be removed by receive_all_formation_abilities
            if (this.parent.Def.CanHaveCOTUApplied && this.parent.Def.BuffType != BubbleBuffType.Debuff)
            {
                // Debuffs and definitions that disallow it never get these extra heroes; for the
                // rest, only owned or slot-forced effects can reach them.
                if (abilityOwnsEffects || forceToTargetSlot)
                {
                    //This only can add back things if it's an ability with it's own effect -- not something that's sticking onto the effects below that come from the other targeting system
                    foreach (FormationSlot targetSlot in this.parent.Controller.Formation.Slots)
                    {
                        if (targetSlot.HasHero && this.ReceiveAllFormationAbilitiesCanBeAppliedForHero(targetSlot.GetHero()))
                        {
                            // Heroes that are already targeted are skipped, so the multiplier
                            // below applies only to heroes added in this step.
                            Hero hero = targetSlot.GetHero();
                            //No escorts
                            if (!hero.IsEscort && !this.cachedUnfilteredTargets.Contains(targetSlot) && hero.CheckHasEffect("receive_all_formation_abilities"))
                            {
                                if (this.cotuAddedHeroes == null) {
                                    this.cotuAddedHeroes = new HashSet<Hero>();
                                }
                                this.cotuAddedHeroes.Add(hero);
                                this.cachedUnfilteredTargets.Add(targetSlot);
                                // An added hero gets the base amount scaled by its
                                // receive_all_formation_abilities value as a percentage. For
                                // example, a base of 1.0 and a value of 50 give a multiplier of
                                // 0.5.
                                abilityAmountOnTarget[targetSlot] = this.parent.BaseAmountForTargets * (double)hero.Effects.GetSingleEffectValue("receive_all_formation_abilities", null, 0, EffectCombineMode.Additive, new EffectQueryParams(parent.Controller)) / 100.0d;
                            }
                        }
                    }
                }
            }
            }


            //Step 2: Apply filters
            foreach (FormationSlot target in cachedUnfilteredTargets)
            {
                // A slot survives only if every filter allows it; the first filter that rejects it
                // ends the check.
                bool allowToHit = true;
                foreach (FormationAbilityTargetFilterDef filter in this.formationAbilityEffectDef.TargetFilters)
                {
                    if (!this.TargetAllowed(filter, target))
                    {
                        allowToHit = false;
                        break;
                    }
                }
                if (allowToHit)
                {
                    cachedTargets.Add(target);
                }
            }

            // Drops heroes whose slot was filtered out, so WasCOTUAddedForHero agrees with the
            // final targets.
            if (cotuAddedHeroes != null) {
                cotuAddedHeroes.RemoveWhere((hero) => {
                    return !cachedTargets.Contains(parent.Controller.Formation.Slots[hero.SlotID]);
                });
            }

            return cachedTargets;
        }

        /// <summary>
        /// Answers from the set built by the last GetTargets call, without recomputing.
        /// </summary>
        public bool DoesTarget(FormationSlot target)
        {
            return cachedTargets.Contains(target);
        }

        /// <summary>
        /// Returns false as soon as any definition target uses one of the non-positional names.
        /// </summary>
        public bool ReceiveAllFormationAbilitiesCanBeApplied()
        {
            //If any of these filters is present, then they can not be blocked by receive_all_formation_abilties effects
            if (this.formationAbilityEffectDef.Targets.Any(target => NonPositionalTargetNames.Contains(target.Name)))
            {
                return false;
            }

            return true;
        }
        public bool ReceiveAllFormationAbilitiesCanBeAppliedForHero(Hero hero)
        {
            if (!this.ReceiveAllFormationAbilitiesCanBeApplied())
            {
                return false;
            }
            // When at least one filter exists, a benched hero, or one whose slot any filter
            // rejects, is excluded. With no filters every hero passes this check.
            if (this.formationAbilityEffectDef.TargetFilters.Any(filter => { return hero.Benched || !this.TargetAllowed(filter, parent.Formation.Slots[hero.SlotID]); }))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a new set on each call. AddEffectToTargets gives each of these non-slot targets
        /// its own effect.
        /// </summary>
        public HashSet<IEffectOwner> GetOtherTargets()
        {
            return new HashSet<IEffectOwner>(this.formationAbilityEffectDef.GetOtherTargets(formation.GameController));
        }

        private bool CheckSlotHasCurrentEffect(FormationSlot slot)
        {
            EffectCollection collection = slot.GetEffectCollectionLeaf();
            return collection.HasEffect(this.formationAbilityEffectDef.EffectKey);
        }
        /// <summary>
        /// Random score used to order ForRandomTargets. A slot already holding this exact ability
        /// instance's effect loses 10 points, so slots without one come first in the descending
        /// sort.
        /// </summary>
        private double GetSlotScoreForRandom(FormationSlot slot)
        {
            double result = Utils.RandomDouble();
            EffectCollection collection = slot.GetEffectCollectionLeaf();
            foreach (Effect entry in collection.GetEffectsByKeyWithParent(this.formationAbilityEffectDef.EffectKey))
            {
                if (entry.Source.IsThis<FormationAbility>() && entry.Target.GetThisAs<FormationSlot>() == slot)
                {
                    FormationAbility source = entry.Source.GetThisAs<FormationAbility>();
                    if (source == this.parent)
                    {
                        result -= 10;
                        break;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Unsubscribes RedoEffectAmounts from every recorded slot, then forgets the slots.
        /// </summary>
        private void ClearAmountSlotChangeListeners()
        {
            foreach (FormationSlot slot in this.amountSlotChangeListeners)
            {
                slot.OnSlotHeroChange -= this.RedoEffectAmounts;
            }
            this.amountSlotChangeListeners.Clear();
        }

        /// <summary>
        /// The set prevents double subscription, which would run RedoEffectAmounts twice per
        /// change.
        /// </summary>
        private void AddAmountSlotChangeListener(FormationSlot slot)
        {
            if (!this.amountSlotChangeListeners.Contains(slot))
            {
                slot.OnSlotHeroChange += this.RedoEffectAmounts;
                this.amountSlotChangeListeners.Add(slot);
            }
        }

        /// <summary>
        /// Central application path, used by ApplyEffect, the apply timer and AddEffects triggers.
        /// It resets target state, handles instant actions and timer refreshes, picks targets,
        /// narrows them for single-instance and random selection, attaches effects and starts the
        /// ability timer.
        /// </summary>
        private void AddEffectToTargets()
        {
            ResetTargetState();

            //handle instant actions - they shouldn't require filtering
            if (this.formationAbilityEffectDef.IsInstantAction)
            {
                // Instant actions run once through the action parser and leave no effects, targets
                // or timers behind.
                EffectActionParser actionParse = new EffectActionParser(this.formationAbilityEffectDef.EffectString, this);
                GameAction effectAction = actionParse.GetAction(this.activeCampaign);
                effectAction.Execute(parent.Controller);
                return;
            }

            //if the ability is a "timer" ability, and it's not done yet, and we can refresh this ability's duration based on some parameters, let's do that
            if (this.abilityDuration != null && this.abilityTimer != null && this.abilityTimer.Active)
            {
                bool doRefresh = false;
                // TimeReset resets the remaining time to the full buffed duration, while TimeAdd
                // extends it. Any other stacking mode skips the refresh and goes on to add effects
                // again.
                switch (this.AbilityTimeStack)
                {
                    case (EffectDef.EffectTimeStacking.TimeReset):
                        doRefresh = true;
                        this.abilityTimer.SetTime(GetBuffedAbilityDuration());
                        break;
                    case (EffectDef.EffectTimeStacking.TimeAdd):
                        doRefresh = true;
                        this.abilityTimer.AddTime(GetBuffedAbilityDuration());
                        break;
                }
                // A refresh only extends or resets the running timer and then returns, so targets
                // are not recomputed and no extra effects are attached.
                if (doRefresh)
                {
                    this.parent.FireDescriptionUpdated();
                    return;
                }
            }
            //We can add this ability's effect somewhere -- do so
            int? splitCount;
            // Remaining number of random targets to fill; null means every target gets an effect.
            splitCount = null;
            IEnumerable<FormationSlot> targets = this.GetTargets();
            this.lastTargets.Clear();
            // lastTargets takes every selected slot before the single-instance and random
            // narrowing below.
            this.lastTargets.AddRange(targets);

            // In single-instance definitions, a slot is skipped when it already carries one of the
            // possible keys from the same ability definition. That effect must come from another
            // instance, or from this instance when it does not own its effects, so that owner
            // keeps control of the slot.
            if (this.formationAbilityEffectDef.SingleInstanceOnly)
            {
                HashSet<FormationSlot> alreadyHave = new HashSet<FormationSlot>();

                foreach (string key in this.possibleEffectKeys)
                {
                    foreach (FormationSlot target in targets)
                    {
                        if (alreadyHave.Contains(target))
                        {
                            continue;
                        }
                        IEnumerable<Effect> effectsOnTarget = target.GetEffectCollectionLeaf().GetEffectsByKeyWithParent(key);
                        foreach (Effect effect in effectsOnTarget)
                        {
                            //If it's not from a formation ability, we can't really compare so allow it
                            //If it's from this formation ability and hasn't been recalculated yet, don't count it
                            if (effect.Target.GetThisAs<FormationSlot>() == target && effect.BubbleSource is FormationAbility)
                            {
                                FormationAbility sourceAbility = (FormationAbility)effect.BubbleSource;
                                if (sourceAbility.Def.ID == this.parent.Def.ID)
                                {
                                    //This is the same formation ability type..
                                    if (sourceAbility != this.parent || !this.abilityOwnsEffects)
                                    {
                                        //It is a different instance of this formation ability or of a formation ability where targets must be updated as heroes come/go so 
                                        //let it be defined by that - don't overwrite
                                        alreadyHave.Add(target);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                if (alreadyHave.Count > 0)
                {
                    targets = new HashSet<FormationSlot>(targets.Where((target) => {
                        return !alreadyHave.Contains(target);
                    }));
                }
            }

            if (this.formationAbilityEffectDef.ForRandomTargets != null)
            {
                // Only non-escort heroes are eligible. They are sorted by descending random score,
                // and the loop below stops once ForRandomTargets of them have received an effect.
                // For example, with 2 and four eligible heroes, the two highest scores get it.
                splitCount = this.formationAbilityEffectDef.ForRandomTargets.Value;
                var querySlots = targets.Where((slot) => { return slot.HasHero && !slot.GetHero().IsEscort; });
                var scoredSlots = querySlots.Select((slot) =>
                {
                    return new Pair<FormationSlot, double>(slot, this.GetSlotScoreForRandom(slot));
                }).ToList();
                scoredSlots.Sort((a, b) => {
                    double aScore = a.Second, bScore = b.Second;
                    if (aScore > bScore) {
                        return -1;
                    } else if (aScore == bScore) {
                        return 0;
                    } else {
                        return 1;
                    }
                });
                var sortedSlots = scoredSlots.Select((slotWithScore) => { return slotWithScore.First; });

                targets = sortedSlots;
            }

            // Split listeners are rebuilt for the new target set, so RedoEffectAmounts fires when
            // a hero changes in one of those slots.
            this.ClearAmountSlotChangeListeners();
            foreach (FormationSlot target in targets)
            {
                this.AddEffectToTarget(target);
                if (this.abilityOwnsEffects || forceToTargetSlot)
                {
                    if (this.formationAbilityEffectDef.SplitEffectAmount)
                    {
                        this.AddAmountSlotChangeListener(target);
                    }
                }
                if (splitCount != null)
                {
                    splitCount--;
                    if (splitCount == 0)
                    {
                        break;
                    }
                }
            }


            // Non-slot targets get effects without per-target multipliers; they join the owned
            // lists only when the ability owns its effects.
            foreach (IEffectOwner target in this.GetOtherTargets())
            {
                Effect newEffect = new Effect(this, null, this.effectCreationData);
                this.SetupEffect(newEffect);
                this.activeCampaign.AddEffect(newEffect, target);
                if (this.abilityOwnsEffects)
                {
                    this.effects.Add(newEffect);
                    parent.AllOwnedEffects.Add(newEffect);
                }
            }

            // Stacking effects start their timer from TriggerHit instead, so expiry follows the
            // latest hit rather than the first application.
            if (this.abilityDuration != null)
            {
                if (!hasStackCount)
                {
                    if (abilityTimer == null)
                    {
                        abilityTimer = new SimpleTimer();
                        abilityTimer.OnSecondsChanged = UpdateTimerSeconds;
                    }
                    abilityTimer.Start(this.GetBuffedAbilityDuration(), AbilityTimerDone);
                }
            }
            if (parent.Def.EventsOnEachEffect)
            {
                FireEffectEvent();
            }
        }

        private void FireEffectEvent()
        {
            activeCampaign.EventDispatcher.FireFormationAbilityEffectAddedOrRemoved(parent);
        }

        /// <summary>
        /// A hero change in a split slot changes the divisor used by SplitEffectOverTargets, so
        /// each owned effect recomputes its amount.
        /// </summary>
        private void RedoEffectAmounts(FormationSlot slot)
        {
            foreach (Effect effect in this.effects)
            {
                effect.AmountUpdated();
            }
            if (OnAbilityEffectAmountUpdated != null) {
                OnAbilityEffectAmountUpdated();
            }
        }

        /// <summary>
        /// Returns null when the definition has no level info. Otherwise it uses the definition's
        /// growth, falling back to the parent's.
        /// </summary>
        public EffectLevelingParam? BuildLevelingParams()
        {
            if (formationAbilityEffectDef.EffectLevelInfo == null)
            {
                return null;
            }

            LevelGrowth growth = this.formationAbilityEffectDef.LevelGrowth;
            if (growth == null)
            {
                growth = parent.AbilityLevelGrowth;
            }
            return new EffectLevelingParam()
            {
                Info = formationAbilityEffectDef.EffectLevelInfo,
                LevelSource = parent.LevelSource,
                Growth = growth,
            };
        }

        /// <summary>
        /// Slots hit in the current area by a one-time-per-area effect; cleared on area change and
        /// subtracted in GetTargets.
        /// </summary>
        private HashSet<FormationSlot> alreadyUsedTargets = null;

        /// <summary>
        /// Builds one effect for a slot and scales it by the slot's multiplier. It attaches the
        /// effect to the slot when owned or slot-forced, and otherwise to the slot's hero as an
        /// unowned effect.
        /// </summary>
        private void AddEffectToTarget(FormationSlot target)
        {
            string[] effectKeysToIgnore = null;
            // With DontDuplicateRandomEffects, the keys this ability has already placed on the
            // hero are passed in so the new effect avoids them.
            if (this.formationAbilityEffectDef.DontDuplicateRandomEffects && target.HasHero) {
                Hero hero = target.GetHero();
                effectKeysToIgnore = hero.GetEffectsByBubbleSource(parent).Select((e) => e.Key).ToArray();
            }
            Effect effect = new Effect(this, null, this.effectCreationData, BuildLevelingParams(), effectKeysToIgnore);
            this.SetupEffect(effect);

            if (abilityAmountOnTarget.ContainsKey(target))
            {
                // For example, an amount of 20 with a multiplier of 0.5 becomes 10.
                effect.Amount = effect.Amount * abilityAmountOnTarget[target];
            }

            if (this.formationAbilityEffectDef.IsOneTimePerAreaEffect)
            {
                if (this.alreadyUsedTargets == null)
                {
                    this.alreadyUsedTargets = new HashSet<FormationSlot>();
                }
                this.alreadyUsedTargets.Add(target);
            }

            // Slot-attached effects stay with the position and are tracked for removal; only owned
            // ones also register this handler on the slot.
            if (this.abilityOwnsEffects || forceToTargetSlot)
            {
                if (this.formationAbilityEffectDef.SplitEffectAmount)
                {
                    effect.AddAdditionalCalculation(SplitEffectOverTargets);
                }
                this.activeCampaign.AddEffect(effect, target);
                this.effects.Add(effect);
                this.parent.AllOwnedEffects.Add(effect);
                if (this.abilityOwnsEffects)
                {
                    target.AddFormationAbilityEffect(this);
                }
            }
            else
            {
                // Unowned effects go to the hero itself, so an empty slot gets nothing, and this
                // handler keeps no reference for removing them later.
                effect.Owned = false;
                if (target.HasHero)
                {
                    this.activeCampaign.AddEffect(effect, target.GetHero());
                }
                if (this.formationAbilityEffectDef.TrackAllEffectBonusesDynamically)
                {
                    parent.AddTrackEffectForBonus(effect);
                }
            }

            // The hero is shown as having the effect, and the OnRemoved hook undoes that when the
            // effect goes.
            if (target.HasHero && effect.Data.ContainsKey("fake_as_targets_hero") && effect.Data.Bool("fake_as_targets_hero"))
			{
				Hero hero = target.GetHero ();
                hero.FakeAddEffectWithBubble(effect);
                effect.OnRemoved += () => {
                    hero.FakeRemoveEffectWithBubble(effect);
                };
            }
            

            // Timed abilities with projectile data fire a projectile from the owner's slot to the
            // target, unless the owner is absent or benched.
            if (this.formationAbilityEffectDef.TimerInfo.HasTimer || parent.Def.GlobalTimerInfo.HasTimer)
            {
                if (this.effectCreationData.ContainsKey("projectile") && parent.Owner != null && !parent.Owner.Benched)
                {
                    //send a projectile to the target to make this effect life.
                    FormationAbilityProjectileEffect projectile = FormationAbilityProjectileEffect.GetNewProjectileEffect(parent.Controller);
                    FormationSlot projSource = parent.Controller.Formation.Slots[parent.Owner.SlotID];
                    projectile.Init(this.effectCreationData.DictStrObj("projectile"));
                    projectile.Fire(target, projSource);
                }
            }
        }
        /// <summary>
        /// When stacks have their own duration, expiry only drops the stacks and leaves the effects
        /// attached; otherwise all effects are removed.
        /// </summary>
        private void AbilityTimerDone()
        {
            if (formationAbilityEffectDef.StackDuration.HasValue && hasStackCount)
            {
                this.ClearStackCount();
            }
            else
            {
                this.RemoveEffectsFromTargets();
                activeCampaign.DisplayValuesUpdated();
            }
        }
        /// <summary>
        /// With zero stacks, SetEffectBonus yields a bonus of 0 in both modes. The additive mode
        /// gives bonus times 0, and the multiplicative mode gives a total of 1 and therefore 0.
        /// </summary>
        private void ClearStackCount()
        {
            this.stackCount = 0;
            foreach (Effect effect in effects)
            {
                SetEffectBonus(effect);
            }
            activeCampaign.DisplayValuesUpdated();
        }


        /// <summary>
        /// Applies the shared settings to every new effect, including the parent's current bonus
        /// and the stack scaling.
        /// </summary>
        private void SetupEffect(Effect effect)
        {
            SetEffectBonus(effect);

            if (this.formationAbilityEffectDef.EffectTimeStack != null)
            {
                effect.TimeStackType = this.formationAbilityEffectDef.EffectTimeStack.Value;
            }
            effect.BubbleSource = parent;
            effect.ForceShowBonus = this.formationAbilityEffectDef.ForceShowBonus;
            if (this.formationAbilityEffectDef.AlwaysUseComputedAmountInDescriptions) {
                effect.ForceUseComptedAmountForActiveDescription = true;
            }
            if (parent.Def.EventsOnEachEffect)
            {
                effect.OnRemoved += FireEffectEvent;
            }
            // Unowned effects are not reached by the shared tween, so each one carries its own
            // copy of the tween settings.
            if (!this.abilityOwnsEffects && this.formationAbilityEffectDef.AmountTweens != null) {
                effect.SetAmountTween(this.formationAbilityEffectDef.AmountTweens, this.formationAbilityEffectDef.RepeatTween, this.formationAbilityEffectDef.TweenResetRange);
            }
        }

        /// <summary>
        /// Entries marked added_random_effect are removed before the new ones are appended, so
        /// repeated calls with such entries replace earlier additions. The result is stored in the
        /// private copy of the creation data.
        /// </summary>
        public void UpdateRandomEffects(List<Dictionary<string, object>> additionalRandomEffects)
        {
            if (this.formationAbilityEffectDef.EffectKey == "pick_random_effect" && this.effectCreationData.ContainsKey("random_effects"))
            {
                List<Dictionary<string, object>> possibleEffects = this.effectCreationData.ListDictStrObj("random_effects");
                possibleEffects.RemoveAll((Dictionary<string, object> randomEffect) => { return randomEffect.ContainsKey("added_random_effect") && randomEffect.Bool("added_random_effect"); });
                possibleEffects.AddRange(additionalRandomEffects);
                EnsureCanEditEffectCreationData();
                this.effectCreationData["random_effects"] = possibleEffects;
            }
        }

        /// <summary>
        /// Effects marked no_ability_bonus keep whatever bonus they already have.
        /// </summary>
        public void SetEffectBonus(Effect effect)
        {
            if (effect.Data != null && effect.Data.ContainsKey("no_ability_bonus") && effect.Data.Bool("no_ability_bonus")) { //This is used to make things not dependent on other effects in a way that could create an unwanted loop
                return;
            }
            double bonus = parent.Bonus;
            // Mult mode compounds the effect per stack and ignores the parent bonus. An amount of
            // 10 with 3 stacks gives 1.1^3 = 1.331, so the bonus is 33.1 / 10 = 3.31; a negative
            // effect gives 0.9^3 = 0.729 and a bonus of 2.71. The other mode multiplies the parent
            // bonus by the stack count, so 1.5 with 3 stacks gives 4.5.
            if (hasStackCount) {
                if (formationAbilityEffectDef.StackMode == FormationAbilityEffectDef.StackCombineMode.Mult) {
                    if (effect.Def.Negative) {
                        double factorLoss = (1.0 - (effect.Amount / 100.0));
                        double total = Math.Pow(factorLoss, (double) stackCount);
                        bonus = ((1.0 - total) * 100.0) / effect.Amount;
                    } else {
                        double factorGain = (1.0 + (effect.Amount / 100.0));
                        double total = Math.Pow(factorGain, (double) stackCount);
                        bonus = ((total - 1.0) * 100.0) / effect.Amount;
                    }
                } else {
                    bonus = bonus * (double) stackCount;
                }
            }
            effect.Bonus = bonus;
            effect.AdditiveBonus = parent.AdditiveBonus;
        }

        /// <summary>
        /// Apply-timer callback: adds a fresh round of effects, then refreshes the displays and
        /// fires the apply-timer event.
        /// </summary>
        private void DoTimerEffect()
        {
            this.AddEffectToTargets();
            this.activeCampaign.DisplayValuesUpdated();
            this.parent.FireDescriptionUpdated();
            this.activeCampaign.EventDispatcher.FireFormationAbilityApplyTimer(parent);
        }

        /// <summary>
        /// Ends the active period. Tweens are paused rather than stopped; Clear is the step that
        /// discards the timers and tweens.
        /// </summary>
        public void UnapplyEffect()
        {
            this.RemoveEffectsFromTargets();

            if (applyTimer != null)
            {
                applyTimer.Stop();
            }
            if (amountTween != null) {
                amountTween.Pause();
            }
            if (amountTweenResetTimer != null) {
                amountTweenResetTimer.Pause();
            }

            if (effectTrigger != null)
            {
                RemoveTriggerListeners();
            }

            if (formationAbilityEffectDef.EffectKey == "store_dps_for_clk_dmg")
            {
                EnterFrameManager.Instance.Remove(this);
            }

            if (formationAbilityEffectDef.EffectKey == "global_dps_reduce_per_interval")
            {
                EnterFrameManager.Instance.Remove(this);
            }

            if (this.abilityOwnsEffects)
            {
                RemoveTargetChangeListeners();
            }

            if (formationAbilityEffectDef.IsOneTimePerAreaEffect) {
                parent.Controller.ActiveCampaignData.EventDispatcher.AreaChanged -= AreaChangedResetOneTimeEffects;
            }
        }

        /// <summary>
        /// Subscribes to the events that can change the target set, each routed to RetargetEffects.
        /// Campaign-wide events are chosen by target name. Per-slot and per-hero subscriptions are
        /// chosen by filter type over the current unfiltered targets and recorded in
        /// additionalSlotTargetListeners.
        /// </summary>
        private void AddTargetChangeListeners()
        {
            foreach (FormationAbilityTargetDef target in this.formationAbilityEffectDef.Targets)
            {
                if (target.Name != null)
                {
                    // Only the part before the first comma names the target kind.
                    string[] splitName = target.Name.Split(',');
                    if (splitName[0] == "have_zap_effect")
                    {
                        this.activeCampaign.EventDispatcher.ShortCircuitChanged += this.UpdateTargetsHeroEvent;
                    }
                    if (TargetsNeedingSlotChangedListeners.Contains(splitName[0]))
                    {
                        this.activeCampaign.EventDispatcher.HeroSlotChanged += this.UpdateTargetsHeroEvent;
                    }
                    if (splitName[0] == "by_tags" || splitName[0] == "by_most_tags")
                    {
                        this.activeCampaign.EventDispatcher.HeroTagsChanged += this.UpdateTargetsHeroTagsEvent;
                    }
                    // near_affected_crusader listens for the named effect key on every crusader
                    // hero in the formation.
                    if (splitName[0] == "near_affected_crusader") {
                        foreach (FormationSlot slot in formation.Slots) {
                            if (slot.HasHero && slot.GetHero().Type == Hero.HeroType.Crusader) {
                                AddTargetSlotEffectListener(slot, target.Data.GetString("effect_key"));
                            }
                        }
                    }
                }
            }
            // Single-instance effects also retarget when other instances of the same ability turn
            // on or off, since that changes which slots are free.
            if (this.formationAbilityEffectDef.SingleInstanceOnly)
            {
                this.activeCampaign.EventDispatcher.HeroSlotChanged += this.UpdateTargetsHeroEvent;
                this.activeCampaign.EventDispatcher.FormationAbilityActivated += this.UpdateTargetsFormationAbilityActive;
                this.activeCampaign.EventDispatcher.FormationAbilityDeactivated += this.UpdateTargetsFormationAbilityActive;
            }
            // add_target_to_formation_ability bonuses appearing or vanishing change what
            // GetTargets returns, so they also trigger a retarget.
            this.parent.AbilityBonuses.Effects.AddCallback("add_target_to_formation_ability", this.AddTargetsCallback);

            // Iterates cachedUnfilteredTargets, so it must follow a GetTargets call; filter types
            // other than those listed add no listeners.
            foreach (FormationAbilityTargetFilterDef filter in this.formationAbilityEffectDef.TargetFilters)
            {
                foreach (FormationSlot target in this.cachedUnfilteredTargets)
                {
                    switch (filter.FilterType)
                    {
                        case "exclude_heroes":
                            {
                                this.AddHeroChangeListener(target);
                            }
                            break;
                        case "by_tags":
                        case "by_random_tag":
                            {
                                //listen to tag changes
                                this.AddHeroChangeListener(target);
                                this.AddHeroTagsChangeListener(target);
                            }
                            break;
                        case "has_formation_ability":
                        case "doesnt_have_formation_ability":
                            {
                                if (target.HasHero)
                                {
                                    this.AddFormationAbilityChangeListener(target);
                                }
                                this.AddHeroChangeListener(target);
                            }
                            break;
                    }
                }
            }
        }

        private void AddTargetSlotEffectListener(FormationSlot target, string effectKey) {
            target.GetHero().Effects.AddCallback(effectKey, TargetSlotEffectsChanged);
            additionalSlotTargetListeners.Add(new Pair<SlotTargetListenerType, object>(SlotTargetListenerType.SlotEffect, new Pair<string, Hero>(effectKey, target.GetHero())));
        }

        /// <summary>
        /// Each subscription is recorded with its kind, so removal can undo it without recomputing
        /// targets.
        /// </summary>
        private void AddHeroChangeListener(FormationSlot target)
        {
            target.OnSlotHeroChange += this.TargetSlotChanged;
            additionalSlotTargetListeners.Add(new Pair<SlotTargetListenerType, object>(SlotTargetListenerType.HeroChange, target));
        }
        private void AddHeroTagsChangeListener(FormationSlot target)
        {
            // Only crusader heroes get tag listeners; empty slots and other hero types are
            // skipped.
            if (target.HasHero && target.GetHero().Type == Hero.HeroType.Crusader)
            {
                target.GetHero().OnDynamicTagsChanged += this.RetargetEffects;
                additionalSlotTargetListeners.Add(new Pair<SlotTargetListenerType, object>(SlotTargetListenerType.TagsChange, target.GetHero()));
            }
        }
        /// <summary>
        /// The caller checks that the slot has a hero before calling this.
        /// </summary>
        private void AddFormationAbilityChangeListener(FormationSlot target)
        {
            target.GetHero().HeroBubbleEffectAdded += this.FilterFormationAbilitiesChanged;
            target.GetHero().HeroBubbleEffectRemoved += this.FilterFormationAbilitiesChanged;
            additionalSlotTargetListeners.Add(new Pair<SlotTargetListenerType, object>(SlotTargetListenerType.FormationAbilityChange, target.GetHero()));
        }

        /// <summary>
        /// Mirror of AddTargetChangeListeners. It drops the campaign events by target name, then
        /// every recorded per-slot or per-hero subscription, and then empties the record.
        /// </summary>
        private void RemoveTargetChangeListeners()
        {
            foreach (FormationAbilityTargetDef target in this.formationAbilityEffectDef.Targets)
            {
                if (target.Name != null)
                {
                    string[] splitName = target.Name.Split(',');
                    if (splitName[0] == "have_zap_effect")
                    {
                        this.activeCampaign.EventDispatcher.ShortCircuitChanged -= this.UpdateTargetsHeroEvent;
                    }
                    if (TargetsNeedingSlotChangedListeners.Contains(splitName[0]))
                    {
                        this.activeCampaign.EventDispatcher.HeroSlotChanged -= this.UpdateTargetsHeroEvent;
                    }
                    if (splitName[0] == "by_tags" || splitName[0] == "by_most_tags")
                    {
                        this.activeCampaign.EventDispatcher.HeroTagsChanged -= this.UpdateTargetsHeroTagsEvent;
                    }
                }
               
            }
            if (this.formationAbilityEffectDef.SingleInstanceOnly)
            {
                this.activeCampaign.EventDispatcher.HeroSlotChanged -= this.UpdateTargetsHeroEvent;
                this.activeCampaign.EventDispatcher.FormationAbilityActivated -= this.UpdateTargetsFormationAbilityActive;
                this.activeCampaign.EventDispatcher.FormationAbilityDeactivated -= this.UpdateTargetsFormationAbilityActive;
            }
            this.parent.AbilityBonuses.Effects.RemoveCallback("add_target_to_formation_ability", this.AddTargetsCallback);
            foreach (Pair<SlotTargetListenerType, object> additionalListenerCheck in this.additionalSlotTargetListeners)
            {
                switch (additionalListenerCheck.First)
                {
                    case (SlotTargetListenerType.HeroChange):
                        if (additionalListenerCheck.Second is FormationSlot)
                        {
                            (additionalListenerCheck.Second as FormationSlot).OnSlotHeroChange -= this.TargetSlotChanged;
                        }
                        break;
                    case (SlotTargetListenerType.FormationAbilityChange):
                        if (additionalListenerCheck.Second is Hero)
                        {
                            Hero targetHero = additionalListenerCheck.Second as Hero;
                            targetHero.HeroBubbleEffectAdded -= this.FilterFormationAbilitiesChanged;
                            targetHero.HeroBubbleEffectRemoved -= this.FilterFormationAbilitiesChanged;
                        }
                        break;
                    case (SlotTargetListenerType.TagsChange):
                        if (additionalListenerCheck.Second is Hero)
                        {
                            Hero targetHero = additionalListenerCheck.Second as Hero;
                            targetHero.OnDynamicTagsChanged -= this.RetargetEffects;
                        }
                        break;
                    case (SlotTargetListenerType.SlotEffect):
                        if (additionalListenerCheck.Second is Pair<string, Hero>) {
                            Pair<string, Hero> heroEffectCheck = (Pair<string, Hero>) additionalListenerCheck.Second;
                            heroEffectCheck.Second.Effects.RemoveCallback(heroEffectCheck.First, TargetSlotEffectsChanged);
                        }
                        break;
                }
            }
            this.additionalSlotTargetListeners.Clear();
        }

        /// <summary>
        /// Retargets only when the added or removed bubble belongs to an ability id named by a has
        /// or doesnt_have filter.
        /// </summary>
        private void FilterFormationAbilitiesChanged(IEffectSourceWithBubble source)
        {
            FormationAbility ability = source.GetThisAs<FormationAbility>();
            if (ability != null)
            {
                foreach (FormationAbilityTargetFilterDef filter in this.formationAbilityEffectDef.TargetFilters)
                {
                    if (filter.FilterType == "doesnt_have_formation_ability" || filter.FilterType == "has_formation_ability")
                    {
                        int abilityId = filter.Data.Int("formation_ability_id");
                        if (ability.Def.ID == abilityId)
                        {
                            this.RetargetEffects();
                            break;
                        }
                    }
                }
            }
        }
        
        private void AddTargetsCallback(EffectCollection.EventCallbackType type, Effect effect, EffectCollection collection)
        {
            this.RetargetEffects();
        }
        private void TargetSlotEffectsChanged(EffectCollection.EventCallbackType type, Effect effect, EffectCollection collection)
        {
            this.RetargetEffects();
        }
        /// <summary>
        /// Reacts only to instances that share this ability's definition.
        /// </summary>
        private void UpdateTargetsFormationAbilityActive(ActiveCampaignData e, FormationAbility ability)
        {
            if (ability.Def == this.parent.Def)
            {
                this.RetargetEffects();
            }
        }

        private void UpdateTargetsHeroEvent(ActiveCampaignData e, Hero def)
        {
            this.RetargetEffects();
        }

        private void UpdateTargetsHeroTagsEvent(ActiveCampaignData e, Hero def)
        {
            this.RetargetEffects();
        }

        private void TargetSlotChanged(FormationSlot slot)
        {
            this.RetargetEffects();
        }

        /// <summary>
        /// Returns the first owned effect whose target is the slot, or null when there is none.
        /// </summary>
        public Effect GetEffectForSlot(FormationSlot slot)
        {
            return this.effects.FirstOrDefault(e => e.Target == slot);
        }

        /// <summary>
        /// Incrementally updates owned effects when targets may have changed. Timed and triggered
        /// effects are skipped because they add effects on their own schedule.
        /// </summary>
        public void RetargetEffects()
        {
            if (!this.abilityOwnsEffects)
            {
                return;
            }
            if (formationAbilityEffectDef.TimerInfo.HasTimer || parent.Def.GlobalTimerInfo.HasTimer)
            {
                return;
            }
            if (formationAbilityEffectDef.OnTrigger != null)
            {
                return;
            }

            //we're going to settle with this for now - update on new target, don't update on target leaving.
            //either we want to take it to the extreme and look for changes every time something happens, or
            //we want to watch listen for target changes more, which we can't do by say "watching a lock level" for example.
            //We really need an update watcher to handle things but I'm not really sure how efficient that'd be at scale.
            this.RemoveTargetChangeListeners();
            // Every previous target starts marked for removal. Current targets that already had an
            // effect are unmarked, and new ones get an effect now.
            bool wasChange = false;
            this.ClearAmountSlotChangeListeners();
            this.removeEffectsFrom.AddRange(this.lastTargets);
            var targets = this.GetTargets();
            foreach (FormationSlot target in targets)
            {
                if (!this.lastTargets.Contains(target))
                {
                    wasChange = true;
                    this.lastTargets.Add(target);
                    this.AddEffectToTarget(target);
                }
                this.removeEffectsFrom.Remove(target);
            }
            // Uses an index loop with i-- because effects are removed in place. Only slot-targeted
            // effects are checked, so effects on other targets survive.
            for (int i = 0; i < this.effects.Count; i++)
                {
                    Effect effect = this.effects[i];
                    if (effect.Target is FormationSlot && this.removeEffectsFrom.Contains((FormationSlot)effect.Target))
                    {
                        wasChange = true;
                        this.RemoveEffect(effect);
                        this.effects.RemoveAt(i);
                        i--;
                    }
                }
            this.lastTargets.RemoveRange(this.removeEffectsFrom);
            this.removeEffectsFrom.Clear();
            // Listeners are re-added against the new unfiltered targets, since the per-slot
            // subscriptions depend on them.
            this.AddTargetChangeListeners();
            // Every current target gets a hero-change amount listener here, whether or not the
            // amount is split.
            foreach (FormationSlot amountListenCheck in targets)
            {
                this.AddAmountSlotChangeListener(amountListenCheck);
            }
            // Fires only when at least one effect was added or removed.
            if (wasChange)
            {
                activeCampaign.EventDispatcher.FireFormationAbilityTargetsChanged(parent);
            }
        }

        /// <summary>
        /// Stops the ability timer, drops the stacks and announces their loss, then removes every
        /// tracked effect and the split listeners.
        /// </summary>
        private void RemoveEffectsFromTargets()
        {
            if (this.abilityTimer != null)
            {
                this.abilityTimer.Stop();
            }
            if (this.hasStackCount)
            {
                this.stackCount = 0;
                this.activeCampaign.EventDispatcher.FireFormationAbilityStacksLost(this.parent);
            }
            this.lastTargets.Clear();
            foreach (Effect effect in this.effects)
            {
                this.RemoveEffect(effect);
            }
            this.effects.Clear();
            if (this.abilityOwnsEffects)
            {
                activeCampaign.EventDispatcher.FireFormationAbilityTargetsChanged(parent);
            }
            this.ClearAmountSlotChangeListeners();
        }

        /// <summary>
        /// Undoes each step of attaching: the split calculation, the campaign registration, the
        /// slot's bubble link and the parent's record.
        /// </summary>
        private void RemoveEffect(Effect effect)
        {
            if (this.formationAbilityEffectDef.SplitEffectAmount)
            {
            effect.RemoveAdditionalCalculation(this.SplitEffectOverTargets);
            }
            this.activeCampaign.RemoveEffect(effect);
            effect.Target.IfThis<FormationSlot>(slot => { slot.RemoveFormationAbilityEffectBubble(this); });
            parent.AllOwnedEffects.Remove(effect);
        }

        /// <summary>
        /// Only known trigger names subscribe; any other name leaves the handler without a trigger.
        /// Each case needs a matching removal in RemoveTriggerListeners.
        /// </summary>
        private void AddTriggerListeners()
        {
            switch (effectTrigger)
            {
                case ("any_death"):
                    activeCampaign.EventDispatcher.HeroKilled += HeroKilledTrigger;
                    break;
                case ("any_crusader_level_purchase"):
                    activeCampaign.EventDispatcher.HeroLeveled += HeroLeveledTrigger;
                    break;
                case ("activate_ability"):
                    activeCampaign.EventDispatcher.AbilityActivated += this.AbilityActivated;
                    break;
                case ("activate_buff"):
                    activeCampaign.EventDispatcher.BuffActivated += this.BuffActivated;
                    break;
                case ("click_monster"):
                    activeCampaign.EventDispatcher.MonsterClicked += this.MonsterClickedEventTrigger;
                    break;
                case ("monster_killed"):
                    activeCampaign.EventDispatcher.MonsterKilled += this.MonsterEventTrigger;
                    break;
                case ("gold_pickup"):
                    activeCampaign.EventDispatcher.GooberPickedUp += this.GoldGooberPickedUpTrigger;
                    break;
            }

            if (this.formationAbilityEffectDef.AreaChangeResetsStacks)
            {
                this.activeCampaign.EventDispatcher.AreaChanged += this.AreaChangedResetStacks;
            }
        }
        private void RemoveTriggerListeners()
        {
            switch (effectTrigger)
            {
                case ("any_death"):
                    activeCampaign.EventDispatcher.HeroKilled -= HeroKilledTrigger;
                    break;
                case ("any_crusader_level_purchase"):
                    activeCampaign.EventDispatcher.HeroLeveled -= HeroLeveledTrigger;
                    break;
                case ("activate_ability"):
                    activeCampaign.EventDispatcher.AbilityActivated -= this.AbilityActivated;
                    break;
                case ("activate_buff"):
                    activeCampaign.EventDispatcher.BuffActivated -= this.BuffActivated;
                    break;
                case ("click_monster"):
                    activeCampaign.EventDispatcher.MonsterClicked -= this.MonsterClickedEventTrigger;
                    break;
                case ("monster_killed"):
                    activeCampaign.EventDispatcher.MonsterKilled -= this.MonsterEventTrigger;
                    break;
                case ("gold_pickup"):
                    activeCampaign.EventDispatcher.GooberPickedUp -= this.GoldGooberPickedUpTrigger;
                    break;
            }
            if (this.formationAbilityEffectDef.AreaChangeResetsStacks)
            {
                this.activeCampaign.EventDispatcher.AreaChanged -= this.AreaChangedResetStacks;
            }
        }

        /// <summary>
        /// Only gold pickups count as a hit.
        /// </summary>
        private void GoldGooberPickedUpTrigger(ActiveCampaignData act, GooberPayload.PayloadType type)
        {
            if (type == GooberPayload.PayloadType.Gold)
            {
                this.TriggerHit();
            }
        }

        /// <summary>
        /// Forgets the used slots and removes the tracked effects, so later applications in the new
        /// area can hit the same slots again. No target-change event is fired here.
        /// </summary>
        private void AreaChangedResetOneTimeEffects(ActiveCampaignData activeCampaign, AreaLevel data){
            if (alreadyUsedTargets != null) {
                alreadyUsedTargets.Clear();
            }
            foreach (Effect effect in effects) {
                RemoveEffect(effect);
            }
            effects.Clear();
        }

        private void AreaChangedResetStacks(ActiveCampaignData activeCampaign, AreaLevel data)
        {
            ClearStackCount();
        }
        private void HeroKilledTrigger(ActiveCampaignData activeCampaign, Hero hero)
        {
            this.TriggerHit();
        }

        private void HeroLeveledTrigger(ActiveCampaignData activeCampaign, Hero hero)
        {
            this.TriggerHit();
        }

        /// <summary>
        /// With params, only ability ids listed there count; for example, activate_ability,5 reacts
        /// to ability 5 alone. Each param must parse as an integer, since int.Parse throws
        /// otherwise.
        /// </summary>
        private void AbilityActivated(ActiveCampaignData e, AbilityDef def)
        {
            if (this.effectTriggerParams.Length > 0)
            {
                if (!this.effectTriggerParams.Select(int.Parse).Contains(def.ID))
                {
                    return;
                }
            }

            this.TriggerHit();
        }

        private void BuffActivated(ActiveCampaignData e, BuffDef def)
        {
            this.TriggerHit();
        }

        private void MonsterClickedEventTrigger(ActiveCampaignData e, MonsterDef def)
        {
            this.TriggerHit();
        }

        /// <summary>
        /// Applies the same id filtering as AbilityActivated, using the killed monster's definition
        /// id.
        /// </summary>
        private void MonsterEventTrigger(ActiveCampaignData e, MonsterDef def, Monster.MonsterDamageType damage)
        {
            if (this.effectTriggerParams.Length > 0)
            {
                if (!this.effectTriggerParams.Select(int.Parse).Contains(def.ID))
                {
                    return;
                }
            }

            this.TriggerHit();
        }
        /// <summary>
        /// Common end point of every trigger. Stacking handlers raise the count up to maxStacks and
        /// rescale every owned effect, while adding handlers attach a new round of effects.
        /// </summary>
        private void TriggerHit()
        {
            if (this.effectTriggerType == TriggerType.StackEffects && this.hasStackCount)
            {
                // At the cap the count stays put, but the timer below is still refreshed. For
                // example, with a cap of 5, the hit from 4 to 5 fires StacksMaxed, and later hits
                // only refresh the timer.
                if (maxStacks == null || this.stackCount < this.maxStacks)
                {
                    this.stackCount++;
                    foreach (Effect effect in this.effects)
                    {
                        this.SetEffectBonus(effect);
                    }

                    this.activeCampaign.EventDispatcher.FireFormationAbilityStacksChanged(this.parent);
                    if (this.maxStacks != null)
                    {
                        if (this.stackCount == this.maxStacks)
                        {
                            this.activeCampaign.EventDispatcher.FireFormationAbilityStacksMaxed(this.parent);
                        }
                    }
                    this.activeCampaign.DisplayValuesUpdated();
                }

                //If we have a refreshing timer, do that here
                if (this.abilityDuration != null)
                {
                    // The timer restarts at the full buffed duration on each hit rather than
                    // adding time, so expiry comes one full duration after the latest hit.
                    if (this.abilityTimer == null)
                    {
                        this.abilityTimer = new SimpleTimer();
                        this.abilityTimer.OnSecondsChanged = UpdateTimerSeconds;
                    }
                    if (this.abilityTimer.Active)
                    {
                        this.abilityTimer.SetTime(this.GetBuffedAbilityDuration());
                    }
                    else
                    {
                        this.abilityTimer.Start(this.GetBuffedAbilityDuration(), AbilityTimerDone);
                    }
                }
                this.parent.FireDescriptionUpdated();
            }
            if (this.effectTriggerType == TriggerType.AddEffects)
            {
                this.AddEffectToTargets();
                this.activeCampaign.DisplayValuesUpdated();
            }
        }

        /// <summary>
        /// Stops and discards the timers and tweens; the effects and subscriptions are left to
        /// UnapplyEffect.
        /// </summary>
        public void Clear()
        {
            if (this.applyTimer != null)
            {
                this.applyTimer.Stop();
                this.applyTimer = null;
            }
            if (this.abilityTimer != null)
            {
                this.abilityTimer.Stop();
                this.abilityTimer = null;
            }
            if (this.amountTween != null) {
                this.amountTween.Stop();
                this.amountTween = null;
            }
            if (this.amountTweenResetTimer != null) {
                this.amountTweenResetTimer.Stop();
                this.amountTweenResetTimer = null;
            }
        }

        public ActiveEffectHandlerSource GetActiveEffectSource()
        {
            return this.activeEffectSource;
        }
        /// <summary>
        /// Runs each second of the ability timer so the description's countdown stays current.
        /// </summary>
        private void UpdateTimerSeconds(int seconds)
        {
            this.parent.FireDescriptionUpdated();
        }

        private void UpdateBonusDesc(float timeElapsed)
        {
            this.parent.FireDescriptionUpdated();
        }

        Hero ISource<Hero>.GetAs()
        {
            return parent.Owner;
        }

        /// <summary>
        /// Returns null while the owner is benched.
        /// </summary>
        FormationSlot ISource<FormationSlot>.GetAs()
        {
            return parent.Owner.Benched ? null : formation.Slots[parent.Owner.SlotID];
        }

        FormationAbility ISource<FormationAbility>.GetAs()
        {
            return parent;
        }

        /// <summary>
        /// Additional calculation that divides an effect's amount among the non-escort heroes in
        /// the current targets. For example, 30 over 3 heroes gives 10, and with no such heroes the
        /// amount is unchanged. A change in that count since the last call refreshes the
        /// description.
        /// </summary>
        private double SplitEffectOverTargets(Effect effect, EffectQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
        {
            int targetCount = cachedTargets.Where(slot => slot.HasHero && !slot.GetHero().IsEscort).Count();
            if (lastSplitTargets == null) {
                lastSplitTargets = targetCount;
            }
            if (lastSplitTargets != targetCount) {
                lastSplitTargets = targetCount;
                parent.FireDescriptionUpdated();
            }
            if (targetCount <= 0)
            {
                return amount;
            }
            return amount / targetCount;
        }

        public double GetSampleEffectAmount()
        {
            return GetSampleEffectAmount(null);
        }
        
        /// <summary>
        /// Prefers the computed amount of the first live effect. Without live effects it falls back
        /// to raw creation data: the requested key, then amount, then values parsed from
        /// effect_string. Only the parsed values are scaled by the parent bonus, and the result is
        /// 0 when nothing matches.
        /// </summary>
        public double GetSampleEffectAmount(string outputKey)
        {
            if (this.effects.Count > 0)
            {
                return this.effects[0].GetDefaultComputedAmount(outputKey);
            }
            else
            {
                //there are no targets for this effect - need to find a target you have right now if it has one?
                if (outputKey != null && this.effectCreationData.ContainsKey(outputKey))
                {
                    return this.effectCreationData.Double(outputKey);
                }
                else if (this.effectCreationData.ContainsKey("amount"))
                {
                    return this.effectCreationData.Double("amount");
                }
                else if (this.effectCreationData.ContainsKey("effect_string"))
                {
                    Dictionary<string, object> dataOut = new Dictionary<string, object>();
                    EffectDef.EffectStringInfo effectStringInfo = EffectDef.ProcessEffectStringAndData(this.effectCreationData.GetString("effect_string"), dataOut);
                    if (outputKey != null && dataOut.ContainsKey(outputKey))
                    {
                        return dataOut.Double(outputKey) * parent.Bonus;
                    }
                    else if (dataOut.ContainsKey("amount"))
                    {
                        return dataOut.Double("amount") * parent.Bonus;
                    }
                    else
                    {
                        // Last resort: the first amount key defined for the parsed effect that has
                        // a value.
                        IEnumerable<string> possibleKeys = EffectDef.GetAmountKeysForEffect(effectStringInfo.EffectDef.EffectKey);
                        foreach (string key in possibleKeys)
                        {
                            if (dataOut.ContainsKey(key))
                            {
                                return dataOut.Double(key) * parent.Bonus;
                            }
                        }
                    }
                }
            }
            return 0.0;
        }
    }
}
