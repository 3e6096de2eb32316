/*
 * Runs one hero's formation ability: it builds one effect handler per effect in the ability's
 * definition, applies or removes their effects as the ability's requirements pass or fail, and
 * scales those effects by a bonus worked out from the buffs the campaign holds for this ability.
 * CheckRequirementsAndApply is the central entry point. It evaluates every requirement against the
 * owner's slot and calls ApplyEffects or RemoveEffects. On a state change it fires the activated
 * or deactivated event, and then it rebuilds the event subscriptions that will call it again when
 * a watched slot, hero, area or ability changes. Changes to the bonus collection come back through
 * CalculateBonus and UpdateAdditionalEffects, which push new values onto owned, tracked and
 * buff-driven extra effects. The remaining members build the description text for the ability as a
 * whole and for each hero it affects.
 */
using System.Collections.Generic;
using CrusadersGame.GameScreen;
using Engine.Core;
using Engine.Utilities;
using System;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameUtils;

namespace CrusadersGame.FormationAbilities
{
    /// <summary>
    /// Implements ISource for Hero, FormationSlot and FormationAbilityDef, so code holding this
    /// object as an effect source can ask it, through GetAs, for the owning hero, the owner's
    /// current slot or the definition.
    /// </summary>
    public class FormationAbility : IEffectSourceWithBubble, ISource<Hero>, ISource<FormationSlot>, ISource<FormationAbilityDef>, IEffectSource, ICrusadersObject
    {
        protected FormationAbilityDef def;

        public FormationAbilityDef Def { get { return def; } }
        FormationAbilityDef ISource<FormationAbilityDef>.GetAs() { return def; }
        public BubbleBuffType BuffType { get { return def.BuffType; } }
        public int BubbleGraphicId { get { return def.EffectGraphic; } }
        /// <summary>
        /// The constructor does not set Owner. It must be assigned before
        /// CheckRequirementsAndApply, the ISource GetAs views, OwnerName or IsApplied run, because
        /// all of them read it.
        /// </summary>
        public Hero Owner { get; set; }

        protected Formation formation;
        protected ActiveCampaignData activeCampaign;

        /// <summary>
        /// Filled in the constructor with one handler per FormationAbilityEffectDef, in the order
        /// of def.Effects. Methods that search it, such as TimeRemaining and
        /// GetAbilityAmountOnTarget, therefore answer from the first matching handler in that
        /// order.
        /// </summary>
        protected List<FormationAbilityEffectHandler> effectHandlers = new List<FormationAbilityEffectHandler>();
        public Formation Formation { get { return formation; } }
        /// <summary>
        /// Linear search that returns the first handler whose effect key matches, or null when none
        /// does.
        /// </summary>
        public FormationAbilityEffectHandler GetHandlerByEffectKey(string effectKey)
        {
            foreach (FormationAbilityEffectHandler handler in effectHandlers)
            {
                if (handler.FormationAbilityEffectDef.EffectKey == effectKey)
                {
                    return handler;
                }
            }
            return null;
        }

        /// <summary>
        /// The effects in this list have their Bonus and AdditiveBonus rewritten by CalculateBonus
        /// whenever either value changes. GetGeneralBonusAmount and GetAdditionalEffectDescriptions
        /// read from it.
        /// </summary>
        protected List<Effect> allOwnedEffects = new List<Effect>();
        public List<Effect> AllOwnedEffects { get { return allOwnedEffects; }}
        /// <summary>
        /// effectsActive makes ApplyEffects and RemoveEffects each do their work only once per
        /// switch. This keeps the HeroKilled and HeroRevived subscriptions paired one to one.
        /// </summary>
        protected bool effectsActive = false;
        public bool AbilityActive { get { return abilityActive; } }
        public bool EffectsActive { get { return effectsActive; } }
        /// <summary>
        /// ApplyEffects sets abilityActive to true. A failed requirement check or StopAbility sets
        /// it to false. CheckRequirementsAndApply compares its value before and after to decide
        /// whether to fire the activated or deactivated event.
        /// </summary>
        protected bool abilityActive = false;
        /// <summary>
        /// True between AddListeners and RemoveListeners. Every requirement event handler below
        /// returns at once while it is false, so events that arrive after the listeners are torn
        /// down do nothing.
        /// </summary>
        protected bool hasListeners = false;
        protected bool meetsRequirements = false;
        public bool MeetsRequirements { get { return meetsRequirements; } }
        /// <summary>
        /// Passed as baseAmountMult only by GetDescription. GetActiveDescriptionForHero always uses
        /// 1.
        /// </summary>
        public double BaseAmountForTargets = 1;

        /// <summary>
        /// Created on the first ApplyEffects whose definition has a global timer, then kept.
        /// RemoveEffects only stops it, and later activations restart the same instance.
        /// </summary>
        private FormationAbilityTimer globalTimer = null;
        public FormationAbilityTimer GlobalTimer { get { return globalTimer; }}

        public bool BlockedFromReceiveAllFormationAbilities = false;
        public bool BlockedFromDuplication = false;

        /// <summary>
        /// The effect owner returned by FormationAbilityBuffs for this definition's ID. Its effect
        /// collection holds the buffs that feed CalculateBonus, UpdateAdditionalEffects and the
        /// random-effect list.
        /// </summary>
        protected IEffectOwner abilityBonuses;
        public IEffectOwner AbilityBonuses
        {
            get { return abilityBonuses; }
        }
        private CrusadersGameController controller;

        /// <summary>
        /// When true, CheckRequirementsAndApply treats the ability as meeting its requirements
        /// without evaluating any of them.
        /// </summary>
        public bool OverrideRequirementChecks = false;
        /// <summary>
        /// Records whether ApplyEffectHandlers has run since the last UnapplyEffectHandlers, so
        /// unapplying never runs on handlers that were not applied.
        /// </summary>
        private bool effectHandlersApplied = false;

        /// <summary>
        /// Subscribes to the bonus collection and builds the handlers, but applies nothing. Effects
        /// only appear once CheckRequirementsAndApply runs with Owner set.
        /// </summary>
        public FormationAbility(Formation formation, ActiveCampaignData activeCampaign, FormationAbilityDef def)
        {
            this.formation = formation;
            this.controller = formation.GameController;
            this.activeCampaign = activeCampaign;
            this.def = def;

            // Both leveling inputs start null and are copied as they are into every
            // EffectLevelingParam that the description methods build.
            LevelSource = null;
            AbilityLevelGrowth = null;

            abilityBonuses = activeCampaign.FormationAbilityBuffs.GetEffectsByDefID(def.ID);
            // One handler serves all three collection events. BonusEffectChangedChanged chooses
            // what to recompute from the changed effect's key.
            abilityBonuses.Effects.EffectAdded += BonusEffectChangedChanged;
            abilityBonuses.Effects.EffectRemoved += BonusEffectChangedChanged;
            abilityBonuses.Effects.EffectAmountChanged += BonusEffectChangedChanged;
            // Registered under the "add_random_effects" key of the bonus collection; the callback
            // rebuilds the random-effect list through UpdateRandomEffectsInternal.
            abilityBonuses.Effects.AddCallback("add_random_effects", UpdateRandomEffects);


            // One handler per effect definition, created in definition order and given this
            // ability as its owner.
            foreach (FormationAbilityEffectDef effectDef in def.Effects)
            {
                FormationAbilityEffectHandler handler = new FormationAbilityEffectHandler(activeCampaign, formation, this, effectDef);
                effectHandlers.Add(handler);
            }
        }

        Hero ISource<Hero>.GetAs()
        {
            return Owner;
        }

        /// <summary>
        /// A benched owner has no formation slot, so this returns null rather than indexing Slots
        /// with the owner's SlotID.
        /// </summary>
        FormationSlot ISource<FormationSlot>.GetAs()
        {
            if (Owner.Benched)
            {
                return null;
            }
            return formation.Slots[Owner.SlotID];
        }

        /// <summary>
        /// Merges the targets of all handlers into a set, so a slot targeted by several handlers
        /// appears once.
        /// </summary>
        public HashSet<FormationSlot> GetAllTargets()
        {
            return new HashSet<FormationSlot>(effectHandlers.SelectMany(handler => handler.GetTargets()));
        }

        /// <summary>
        /// Unlike GetAllTargets, this is a lazy sequence that repeats a slot once for each handler
        /// that targets it.
        /// </summary>
        public IEnumerable<FormationSlot> ListAllTargets()
        {
            return effectHandlers.SelectMany(handler => handler.GetTargets());
        }

        /// <summary>
        /// Only handlers that report ReceiveAllFormationAbilitiesCanBeApplied are retargeted; the
        /// others keep their current targets.
        /// </summary>
        public void RecieveAllFormationAbilitiesRequestsRetarget()
        {
            foreach (FormationAbilityEffectHandler handler in effectHandlers)
            {
                if (handler.ReceiveAllFormationAbilitiesCanBeApplied())
                {
                    handler.RetargetEffects();
                }
            }
        }

        public CrusadersGameController Controller { get { return controller; } }

        public IEffectLevelSource LevelSource { get; set; }
        public LevelGrowth AbilityLevelGrowth { get; set; }

        /// <summary>
        /// Evaluates the requirements, switches the effects on or off, fires the state-change
        /// events, and finally re-arms the listeners that call this method again.
        /// </summary>
        public void CheckRequirementsAndApply()
        {
            bool abilityWasActive = abilityActive;

            // All returns true on an empty requirement list, so an ability without requirements
            // always meets them. Each requirement is checked against the owner's current slot,
            // which means Owner needs a valid SlotID here.
            meetsRequirements =
                OverrideRequirementChecks ||
                def.Requirements.All(req => formation.CheckFormationRequirement(req, formation.Slots[Owner.SlotID]));

            // When the effects are already on, ApplyEffects returns at once, so a repeated passing
            // check changes nothing and fires no event.
            if (meetsRequirements == true)
            {
                ApplyEffects();
            }
            else
            {
                RemoveEffects();
                abilityActive = false;
            }

            // Active-effect handlers are removed only on the true-to-false transition, after
            // RemoveEffects has already taken the normal effects off.
            if (abilityWasActive && !abilityActive) // active changed
            {
                RemoveActiveEffects();
                activeCampaign.EventDispatcher.FireFormationAbilityDeactivated(this);
            }

            if (abilityActive && !abilityWasActive)
            {
                activeCampaign.EventDispatcher.FireFormationAbilityActivated(this);
            }

            // AddListeners begins by removing every listener, so each check rebuilds its
            // subscriptions against the owner's current slot and the heroes now seated. For
            // example, after the owner moves, the adjacency listeners follow the new neighbours.
            AddListeners();
        }

        /// <summary>
        /// Takes effects and listeners off but leaves abilityActive, active-effect handlers and
        /// handler state as they are, which StopAbility additionally resets.
        /// </summary>
        public void RemoveAbilityEffects()
        {
            RemoveEffects();
            RemoveListeners();
        }

        /// <summary>
        /// This tears down the effects, listeners, active handlers, handler state and random-effect
        /// tracking. The bonus collection subscriptions made in the constructor stay, because a
        /// stopped ability can be added to a hero again (FormationSlot.HeroAddedToSlot).
        /// </summary>
        public void StopAbility()
        {
            RemoveAbilityEffects();
            RemoveActiveEffects();
            abilityActive = false;
            foreach (FormationAbilityEffectHandler handler in effectHandlers)
            {
                handler.Clear();
            }
            if (trackAdditionalEffectsForBonus != null)
            {
                trackAdditionalEffectsForBonus.Clear();
            }
            if (addRandomEffectBonusAbilities != null)
            {
                // The subscription is removed before the set is set to null, because
                // AddRandomEffectsBonusChanged reads the set without checking for null.
                controller.ActiveCampaignData.EventDispatcher.FormationAbilityBonusChanged -= AddRandomEffectsBonusChanged;
                addRandomEffectBonusAbilities.Clear();
                addRandomEffectBonusAbilities = null;
            }
        }

        /// <summary>
        /// For each handler, removes the active-effect handlers held by its active-effect source.
        /// Called when the ability deactivates and from StopAbility.
        /// </summary>
        private void RemoveActiveEffects()
        {
            foreach (FormationAbilityEffectHandler handler in effectHandlers)
            {
                handler.GetActiveEffectSource().RemoveActiveEffectHandlers();
            }
        }

        /// <summary>
        /// Switches the ability on. The effectsActive guard keeps the event subscriptions below
        /// from being added twice.
        /// </summary>
        protected void ApplyEffects()
        {
            if (effectsActive == true) 
                return;

            effectsActive = true;
            abilityActive = true;

            // Paired with the removals in RemoveEffects. These let OwnerKilled and OwnerRevived
            // report changes of IsApplied while the effects are on.
            activeCampaign.EventDispatcher.HeroKilled += OwnerKilled;
            activeCampaign.EventDispatcher.HeroRevived += OwnerRevived;

            // With a global timer, the handlers are not applied here. Their effects appear only
            // when the timer calls OnApplyEffects, which is GlobalTimerHit.
            if (def.GlobalTimerInfo.HasTimer)
            {
                if (globalTimer == null)
                {
                    globalTimer = new FormationAbilityTimer(controller, def.GlobalTimerInfo);
                    globalTimer.OnApplyEffects = GlobalTimerHit;
                }
                globalTimer.Go();
            }
            else
            {
                ApplyEffectHandlers();
            }

            // The bonus is recalculated before UpdateAdditionalEffects, so newly created
            // additional effects start with the current bonus and additive bonus.
            CalculateBonus();
            UpdateAdditionalEffects();

            activeCampaign.DisplayValuesUpdated();
        }
        
        /// <summary>
        /// Refreshes the handler effects on each timer hit by unapplying, then applying again. On
        /// the first hit the unapply step does nothing, because effectHandlersApplied is still
        /// false.
        /// </summary>
        private void GlobalTimerHit()
        {
            UnapplyEffectHandlers();
            ApplyEffectHandlers();
            activeCampaign.DisplayValuesUpdated();
        }

        private void ApplyEffectHandlers()
        {
            // The flag is set before the loop so that UnapplyEffectHandlers later unapplies every
            // handler in this list.
            effectHandlersApplied = true;
            foreach (FormationAbilityEffectHandler handler in effectHandlers)
            {
                handler.ApplyEffect();
            }
        }
        
        /// <summary>
        /// Maps a buff key to the effects created for it. An existing entry makes
        /// SetupAdditionalEffect update those effects instead of creating new ones. RemoveEffects
        /// removes all of them and clears the map.
        /// </summary>
        Dictionary<string, List<Effect>> additionalEffects = new Dictionary<string, List<Effect>>();
        /// <summary>
        /// bonus starts at 1 and additiveBonus at 0, the neutral values, until CalculateBonus runs.
        /// </summary>
        protected double bonus = 1;
        public double Bonus
        {
            get { return bonus; }
        }
        protected double additiveBonus = 0;
        public double AdditiveBonus
        {
            get { return additiveBonus; }
        }

        /// <summary>
        /// Creates or updates extra effects for each buff key listed in the definition's tables
        /// that is currently present on abilityBonuses. Slot-targeted ones go onto every slot the
        /// handlers target; global ones go onto the campaign itself.
        /// </summary>
        private void UpdateAdditionalEffects()
        {
            HashSet<FormationSlot> targetSlots = null;
            foreach (string id in FormationAbilityDef.AddedEffectFromBuffEffect.Keys)
            {
                if (abilityBonuses.Effects.HasEffect(id))
                {
                    // Targets are gathered at most once per call, and only when at least one
                    // slot-targeted buff is present.
                    if (targetSlots == null)
                    {
                        targetSlots = GetAllTargets();
                    }
                    SetupAdditionalEffect(id, FormationAbilityDef.AddedEffectFromBuffEffect[id], targetSlots.Select(slot => (IEffectOwner)slot));
                }
            }

            foreach (string id in FormationAbilityDef.AddedGlobalEffectFromBuffEffect.Keys)
            {
                if (abilityBonuses.Effects.HasEffect(id))
                {
                    SetupAdditionalEffect(id, FormationAbilityDef.AddedGlobalEffectFromBuffEffect[id], activeCampaign.ToSingleEnumerable<IEffectOwner>());
                }
            }
        }

        /// <summary>
        /// Creates one effect per target for a buff key on the first call, and on later calls
        /// updates the effects already created.
        /// </summary>
        private void SetupAdditionalEffect(string buffKey, string effectKey, IEnumerable<IEffectOwner> targets)
        {
            double? amount = def.GetAdditionalEffectAmount(controller, buffKey);
            // A null amount from the definition means nothing is created or updated for this buff
            // key.
            if (amount.HasValue)
            {

                // On updates only bonus, additive bonus and amount change. The set of owners stays
                // as it was at creation until RemoveEffects clears the map.
                if (additionalEffects.ContainsKey(buffKey))
                {
                    foreach (Effect e in additionalEffects[buffKey])
                    {
                        e.Bonus = bonus;
                        e.AdditiveBonus = additiveBonus;
                        e.Amount = amount.Value;
                    }
                }
                else
                {
                    additionalEffects.Add(buffKey, new List<Effect>());
                    // The effect is described by its key and amount joined with a comma; for
                    // example, amount 25 gives the key followed by ",25".
                    string effectString = effectKey + "," + amount.Value;
                    foreach (IEffectOwner owner in targets)
                    {
                        Effect effect = new Effect(this, effectString);
                        // Effects whose amount function appears in AdditionalEffectsIgnoreBonus
                        // are created without this ability's bonus or additive bonus.
                        if (!FormationAbilityDef.AdditionalEffectsIgnoreBonus.Contains(effect.Def.AmountFuncName))
                        {
                            effect.Bonus = bonus;
                            effect.AdditiveBonus = additiveBonus;
                        }
                        // Only effects with this one key get a pool name, and the name is set to
                        // the key itself.
                        if (effectKey == "global_dps_mult_fa_amount_percent")
                        {
                            effect.PoolName = effectKey;
                        }
                        activeCampaign.AddEffect(effect, owner);
                        additionalEffects[buffKey].Add(effect);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds every requirement subscription from scratch. The RemoveListeners call first
        /// keeps repeated checks from stacking duplicate handlers.
        /// </summary>
        protected void AddListeners()
        {
            RemoveListeners();

            hasListeners = true;

            foreach (Dictionary<string, object> req in def.Requirements)
            {
                AddRequirementListener(req);
            }
        }

        /// <summary>
        /// Tag stored with each subscription so RemoveListeners knows which event to detach it
        /// from.
        /// </summary>
        protected enum RequirementType
        {
            SlotChanged,
            AttackersChanged,
            HeroStatusChanged,
            HeroAliveStatusChanged,
            FormationStartStop,
            FormationUnderAttack,
            AreaComplete,
            AreaTimeActive,
            FAStacks,
            MonstersOnscreen,
            TagsChanged
        }


        /// <summary>
        /// Switches the ability's effects off. It detaches the owner events, unapplies handlers,
        /// stops the timer and removes all buff-driven extra effects. It leaves abilityActive for
        /// the caller to set.
        /// </summary>
        protected void RemoveEffects()
        {
            if (effectsActive == false)
                return;

            effectsActive = false;

            activeCampaign.EventDispatcher.HeroKilled -= OwnerKilled;
            activeCampaign.EventDispatcher.HeroRevived -= OwnerRevived;

            UnapplyEffectHandlers();

            // The timer is only stopped, not discarded, so ApplyEffects can restart it with Go.
            if (globalTimer != null)
            {
                globalTimer.Stop();
            }
            foreach (List<Effect> effects in additionalEffects.Values)
            {
                foreach (Effect effect in effects)
                {
                    activeCampaign.RemoveEffect(effect);
                }
            }
            // Clearing the map means the next activation creates fresh additional effects on
            // whatever targets exist at that time.
            additionalEffects.Clear();
            activeCampaign.DisplayValuesUpdated();
        }

        /// <summary>
        /// Runs only while the handlers are applied. This makes repeated calls, or a call made
        /// before the first timer hit, do nothing.
        /// </summary>
        private void UnapplyEffectHandlers()
        {
            if (effectHandlersApplied)
            {
                effectHandlersApplied = false;
                foreach (FormationAbilityEffectHandler handler in effectHandlers)
                {
                    handler.UnapplyEffect();
                }
            }
        }

        /// <summary>
        /// Static and shared by all abilities, built on first use. It sorts requirement names into
        /// groups, and the switch below turns each group into a targets key.
        /// </summary>
        private static Dictionary<string, int> reqDirectionTypes;

        /// <summary>
        /// Subscribes to whichever events can change the outcome of one requirement. Each
        /// subscription is recorded in requirementListeners so that RemoveListeners can undo it.
        /// </summary>
        protected void AddRequirementListener(Dictionary<string, object> req)
        {
            if (req.ContainsKey("requirement"))
            {
                FormationDef formationDef = formation.Def;
                string reqStr = SafeRead.GetString(req, "requirement");
                string targets = null;
                if (reqStr != null)
                {
                    if (reqDirectionTypes == null) {
                        reqDirectionTypes = new Dictionary<string,int>(20) {
                            /*Direction Types*/
                            {"no_front", 0},
                            {"num_in_formation", 1},
                            {"formation_full", 1},
                            {"formation_not_full", 1},
                            {"hero_in_formation", 1},
                            {"crusader_ahead", 1},
                            {"crusaders_under_attack", 1},
                            {"compare_targets", 1},
                            {"crusader_adjacent", 2},
                            {"num_adjacent", 2},
                            {"has_adjacent", 2},
                            {"no_adjacent", 2},
                            {"no_adjacent_humans", 2},
                            {"no_adjacent_behind", 3},
                            {"no_adjacent_ahead", 4},
                            {"crusader_behind", 5},
                            {"num_in_column", 6},
                            {"other_crusaders_in_col_under_attack", 6},
                            {"any_crusaders_in_col_under_attack", 6},
                            {"crusader_same_col", 6}
                        };
                    }
                    int reqType;
                    // Names missing from the table leave targets null and get no slot listeners.
                    // For example, "num_adjacent" is in group 2, which gives "adj", while
                    // "crusader_same_col" is in group 6, which gives "col".
                    if (reqDirectionTypes.TryGetValue(reqStr, out reqType)) {
                        switch(reqType) {
                            case 0:
                                targets = "next_col";
                                break;
                            case 1:
                                targets = "all";
                                break;
                            case 2:
                                targets = "adj";
                                break;
                            case 3:
                                targets = "adj_behind";
                                break;
                            case 4:
                                targets = "adj_ahead";
                                break;
                            case 5:
                                targets = "prev_col";
                                break;
                            case 6:
                                targets = "col";
                                break;
                        }
                    }
                }


                // When such a count requirement carries "satisfies_tag_exp", a tag change on any
                // hero reruns the check.
                if (reqStr == "num_adjacent" || reqStr == "num_in_columns" || reqStr == "num_in_formation")
                {
                    if (req.ContainsKey("satisfies_tag_exp"))
                    {
                       controller.ActiveCampaignData.EventDispatcher.HeroTagsChanged += HeroTagsChanged;
                       requirementListeners.Add(new Pair<object, RequirementType>(null, RequirementType.TagsChanged));
                    }
                }
                if (targets != null) // using Direction Types
                {
                    // Target slots are resolved from the definition's layout relative to the
                    // owner's slot. They are then mapped to the runtime FormationSlot with the
                    // same ID, which is the object that raises the events.
                    IEnumerable<FormationSlot> slots = formationDef.ProcessTargetsFromKey(formation, targets, formationDef.Slots[Owner.SlotID]).Select(
                        slot => formation.Slots[slot.ID]);

                    foreach (FormationSlot slot in slots)
                    {
                        // Requirements about attacks watch changes to the slot's attacking
                        // monsters. Every other grouped requirement watches a hero entering or
                        // leaving the slot.
                        if (reqStr == "other_crusaders_in_col_under_attack" || reqStr == "crusaders_under_attack" || reqStr == "any_crusaders_in_col_under_attack")
                        {
                            slot.OnAttackingMonstersChanged += RequirementsSlotChanged;
                            requirementListeners.Add(new Pair<object, RequirementType>(slot, RequirementType.AttackersChanged));
                        }
                        else
                        {
                            slot.OnSlotHeroChange += RequirementsSlotChanged;
                            requirementListeners.Add(new Pair<object, RequirementType>(slot, RequirementType.SlotChanged));
                        }
                    }
                }
                
                if (reqStr == "formation_not_under_attack")
                {
                    formation.OnAttackingMonstersChanged += FormationUnderAttackChanged;
                    requirementListeners.Add(new Pair<object, RequirementType>(null, RequirementType.FormationUnderAttack));
                }

                // Watches the alive status of each non-escort hero now seated in the target slots,
                // plus hero changes on those slots. A slot change reruns the check and rebuilds
                // the listeners, which moves the alive-status listener to the newly seated hero.
                if (reqStr == "dead_hero_in_target_slots" && req.ContainsKey("targets"))
                {
                    foreach (string t in SafeRead.ListString(req, "targets"))
                    {
                        IEnumerable<FormationSlot> slots = formationDef.ProcessTargetsFromKey(formation, t, formationDef.Slots[Owner.SlotID]).Select(
                        slot => formation.Slots[slot.ID]);

                        foreach (FormationSlot slot in slots)
                        {
                            if (slot.HasHero && slot.GetHero().IsEscort==false)
                            {
                                slot.GetHero().OnHeroAliveStatusChanged += HeroStatusChanged;
                                requirementListeners.Add(new Pair<object, RequirementType>(slot.GetHero(), RequirementType.HeroAliveStatusChanged));
                            }
                            slot.OnSlotHeroChange += RequirementsSlotChanged;
                            requirementListeners.Add(new Pair<object, RequirementType>(slot, RequirementType.SlotChanged));
                        }
                    }
                }

                if (reqStr == "sleeping")
                {
                    // A "sleeping" requirement only depends on the owner, so only the owner's
                    // status changes are watched.
                    Owner.OnStatusChanged += HeroStatusChanged;
                    requirementListeners.Add(new Pair<object, RequirementType>(Owner, RequirementType.HeroStatusChanged));
                }

                if (reqStr == "formation_not_moving")
                {
                    // Both pause and resume of the scrolling background rerun the check.
                    controller.Area.ScrollingBackground.OnPause += FormationStartStop;
                    controller.Area.ScrollingBackground.OnResume += FormationStartStop;
                    requirementListeners.Add(new Pair<object, RequirementType>(null, RequirementType.FormationStartStop));
                }

                if (reqStr == "area_time_active")
                {
                    // Reset to -1 so that the first frame after subscribing evaluates the
                    // requirement, because any floored time of zero or more differs from -1.
                    lastAreaTimeActive = -1;
                    // The per-frame callback captures this requirement's dictionary and is
                    // registered with this ability as its key, which RemoveListeners uses to
                    // remove it.
                    EnterFrameUpdate updateTime = timeElapsed => UpdateAreaActiveTime(req);
                    EnterFrameManager.Instance.Add(this, updateTime);
                    requirementListeners.Add(new Pair<object, RequirementType>(updateTime, RequirementType.AreaTimeActive));
                }

                if (reqStr == "fa_stacks")
                {
                    // The lambda is stored in the record because removing it with -= needs the
                    // same delegate instance that was added.
                    ActiveCampaignEventDispatcher.EventHandler<FormationAbility> handler = ((act, ability) => CheckFormationAbilityStacksReq(ability, req));
                    activeCampaign.EventDispatcher.FormationAbilityActivated += handler;
                    activeCampaign.EventDispatcher.FormationAbilityDeactivated += handler;
                    activeCampaign.EventDispatcher.FormationAbilityStacksChanged += handler;
                    requirementListeners.Add(new Pair<object, RequirementType>(handler, RequirementType.FAStacks));
                }

                if (reqStr == "area_complete")
                {
                    // Both a change of area and a completed area rerun the check.
                    activeCampaign.EventDispatcher.AreaChanged += AreaChangedQuestComplete;
                    activeCampaign.EventDispatcher.AreaCompleted += AreaQuestCompleted;
                    requirementListeners.Add(new Pair<object, RequirementType>(null, RequirementType.AreaComplete));
                }
            if (reqStr == "num_monsters_alive")
                {
                    // Monsters coming onscreen or going offscreen both rerun the check.
                    controller.Area.OnMonsterOnscreen += MonstersChanged;
                    controller.Area.OnMonsterOffscreen += MonstersChanged;
                    requirementListeners.Add(new Pair<object, RequirementType>(null, RequirementType.MonstersOnscreen));
                }
            }
        }

        /// <summary>
        /// One record per += made. First holds the slot, hero or delegate that was subscribed, or
        /// null when the event source is found again through the controller, formation or
        /// dispatcher on removal. Because -= removes one occurrence, one record per subscription
        /// keeps the counts matched when several requirements subscribe the same handler.
        /// </summary>
        protected List<Pair<object, RequirementType>> requirementListeners = new List<Pair<object, RequirementType>>();

        /// <summary>
        /// Detaches every recorded subscription and clears the list. The hasListeners guard makes a
        /// second call do nothing.
        /// </summary>
        public void RemoveListeners()
        {
            if (hasListeners == false)
            {
                return;
            }
            hasListeners = false;

            foreach (Pair<object, RequirementType> listener in requirementListeners)
            {
                switch (listener.Second)
                {
                    case RequirementType.SlotChanged:
                        if (listener.First is FormationSlot)
                        {
                            FormationSlot slot = (FormationSlot) listener.First;
                            slot.OnSlotHeroChange -= RequirementsSlotChanged;
                        }
                        break;
                    case RequirementType.AttackersChanged:
                        if (listener.First is FormationSlot)
                        {
                            FormationSlot slot = (FormationSlot)listener.First;
                            slot.OnAttackingMonstersChanged -= RequirementsSlotChanged;
                        }
                        break;
                    case RequirementType.HeroStatusChanged:
                        if (listener.First is Hero)
                        {
                            Hero aSlot = (Hero) listener.First;
                            aSlot.OnStatusChanged -= HeroStatusChanged;
                        }
                        break;
                    case RequirementType.HeroAliveStatusChanged:
                        if (listener.First is Hero)
                        {
                            Hero aSlot = (Hero)listener.First;
                            aSlot.OnHeroAliveStatusChanged -= HeroStatusChanged;
                        }
                        break;
                    // The Area is looked up again here rather than stored, so these lines detach
                    // from the Area the controller holds at the time of removal.
                    case RequirementType.FormationStartStop:
                        controller.Area.ScrollingBackground.OnPause -= FormationStartStop;
                        controller.Area.ScrollingBackground.OnResume -= FormationStartStop;
                        break;
                    case RequirementType.FormationUnderAttack:
                        formation.OnAttackingMonstersChanged -= FormationUnderAttackChanged;
                        break;
                    case RequirementType.AreaComplete:
                        activeCampaign.EventDispatcher.AreaChanged -= AreaChangedQuestComplete;
                        activeCampaign.EventDispatcher.AreaCompleted -= AreaQuestCompleted;
                        break;
                    // Removes the per-frame callback registered under this ability as its key.
                    case RequirementType.AreaTimeActive:
                        EnterFrameManager.Instance.Remove(this);
                        break;
                    case RequirementType.FAStacks:
                        ActiveCampaignEventDispatcher.EventHandler<FormationAbility> handler = (ActiveCampaignEventDispatcher.EventHandler<FormationAbility>) listener.First;
                        activeCampaign.EventDispatcher.FormationAbilityActivated -= handler;
                        activeCampaign.EventDispatcher.FormationAbilityDeactivated -= handler;
                        activeCampaign.EventDispatcher.FormationAbilityStacksChanged -= handler;
                        break;
                    case RequirementType.MonstersOnscreen:
                        controller.Area.OnMonsterOnscreen -= MonstersChanged;
                        controller.Area.OnMonsterOffscreen -= MonstersChanged;
                        break;
                    case RequirementType.TagsChanged:
                       controller.ActiveCampaignData.EventDispatcher.HeroTagsChanged -= HeroTagsChanged;
                       break;
                }
            }

            requirementListeners.Clear();
        }

        /// <summary>
        /// Reacts only to events about the ability named by "fa_id". It reruns the full check only
        /// when the stack requirement's result differs from abilityActive, which skips work when
        /// nothing would change.
        /// </summary>
        private void CheckFormationAbilityStacksReq(FormationAbility ability, Dictionary<string, object> req)
        {
            if (hasListeners == false) return;
            if (ability.def.ID == SafeRead.Int(req, "fa_id") && abilityActive != CheckHeroFAStackRequirement(activeCampaign, req))
            {
                CheckRequirementsAndApply();
            }
        }

        private int lastAreaTimeActive;
        
        /// <summary>
        /// Checks the requirement at most once per whole second of area time. For example, frames
        /// at 3.2 s and 3.9 s both floor to 3 and cause one check; the frame at 4.0 s causes the
        /// next one.
        /// </summary>
        private void UpdateAreaActiveTime(Dictionary<string, object> details)
        {
            int areasecs = (int)Math.Floor(controller.Area.TimeSinceAreaStart);
            if(areasecs != lastAreaTimeActive)
            {
                lastAreaTimeActive = areasecs;
                if (hasListeners && controller.Area.CheckAreaTimeActiveRequirements(details) != abilityActive)
                {
                    CheckRequirementsAndApply();
                }
            }
        }

        /// <summary>
        /// Like the other requirement handlers below, it ignores events that arrive after
        /// RemoveListeners and otherwise reruns the whole requirement check.
        /// </summary>
        private void MonstersChanged()
        {
            if (hasListeners == false) return;
            CheckRequirementsAndApply();
        }

        private void AreaChangedQuestComplete(ActiveCampaignData acd, AreaLevel areaLevel)
        {
            if (hasListeners == false) return;
            CheckRequirementsAndApply();
        }

        private void AreaQuestCompleted(ActiveCampaignData acd, AreaLevel areaLevel, int unlockLevels)
        {
            if (hasListeners == false) return;
            CheckRequirementsAndApply();
        }

        private void FormationUnderAttackChanged(int numMonsters)
        {
            if (hasListeners == false) return;
            CheckRequirementsAndApply();
        }

        private void FormationStartStop()
        {
            if (hasListeners == false) return;
            CheckRequirementsAndApply();
        }

        /// <summary>
        /// Serves both the status event used by "sleeping" and the alive-status event used by
        /// "dead_hero_in_target_slots".
        /// </summary>
        private void HeroStatusChanged(Hero obj)
        {
            if (hasListeners == false) return;
            CheckRequirementsAndApply();
        }

        /// <summary>
        /// Adapts the attacking-monsters event signature to the single-argument overload, which
        /// ignores the kind of change.
        /// </summary>
        protected void RequirementsSlotChanged(FormationSlot slot, FormationSlot.AttackingMonsterChangeType type)
        {
            RequirementsSlotChanged(slot);
        }

        protected void HeroTagsChanged(ActiveCampaignData e, Hero hero)
        {
            if (hasListeners == false) return;
            CheckRequirementsAndApply();
        }

        protected void RequirementsSlotChanged(FormationSlot slot)
        {
            if (hasListeners == false) return;
            CheckRequirementsAndApply();
        }

        /// <summary>
        /// Chooses what to recompute from the changed buff's key. Effect-time buffs recalculate
        /// handler timings, keys from the additional-effect tables rebuild the additional effects,
        /// and any other key recalculates the bonus.
        /// </summary>
        protected void BonusEffectChangedChanged(EffectCollection collection, Effect effect)
        {
            if (effect.Key == "buff_formation_ability_effect_times")
            {
                foreach (FormationAbilityEffectHandler handler in effectHandlers)
                {
                    handler.RecalculateAbilityTime();
                }
            }
            else if (FormationAbilityDef.AddedEffectFromBuffEffect.Keys.Contains(effect.Key) ||
                     FormationAbilityDef.AddedGlobalEffectFromBuffEffect.Keys.Contains(effect.Key))
            {
                UpdateAdditionalEffects();
            }
            else
            {
                CalculateBonus();
            }
        }

        HashSet<Effect> trackAdditionalEffectsForBonus;
        /// <summary>
        /// Adds an effect made elsewhere to the set kept in step with this ability's bonus and
        /// additive bonus. The effect leaves the set by itself when it is removed.
        /// </summary>
        public void AddTrackEffectForBonus(Effect effect)
        {
            if (trackAdditionalEffectsForBonus == null)
            {
                trackAdditionalEffectsForBonus = new HashSet<Effect>();
            }
            // The Contains check keeps a second call for the same effect from adding a second
            // OnRemoved handler.
            if (trackAdditionalEffectsForBonus.Contains(effect)==false)
            {
                trackAdditionalEffectsForBonus.Add(effect);
                effect.OnRemoved += () => trackAdditionalEffectsForBonus.Remove(effect);
            }
        }

        /// <summary>
        /// Recomputes both bonus values from abilityBonuses and pushes each value onto owned and
        /// tracked effects only when it changed.
        /// </summary>
        protected void CalculateBonus()
        {
            double newBonus = def.CalculateBonus(abilityBonuses, controller);
            if (newBonus != bonus)
            {
                bonus = newBonus;
                foreach (Effect effect in allOwnedEffects)
                {
                    // Effects created by a handler let the handler set their bonus through
                    // SetEffectBonus. Any other effect receives the raw bonus.
                    if ((effect.Source as FormationAbilityEffectHandler) != null)
                    {
                        ((FormationAbilityEffectHandler)(effect.Source)).SetEffectBonus(effect);
                    }
                    else
                    {
                        effect.Bonus = bonus;
                    }
                }
                if (trackAdditionalEffectsForBonus != null)
                {
                    foreach (Effect effect in trackAdditionalEffectsForBonus)
                    {
                        if ((effect.Source as FormationAbilityEffectHandler) != null)
                        {
                            ((FormationAbilityEffectHandler)(effect.Source)).SetEffectBonus(effect);
                        }
                        else
                        {
                            effect.Bonus = bonus;
                        }
                    }
                }
                // Each change also goes through FireDescriptionUpdated, which raises the
                // campaign's FormationAbilityBonusChanged event that AddRandomEffectsBonusChanged
                // listens to.
                activeCampaign.DisplayValuesUpdated();
                FireDescriptionUpdated();
            }
            // The additive bonus is scaled by the bonus just computed; for example, a definition
            // value of 0.2 with bonus 1.5 gives 0.3. It is compared separately, so it can change
            // even when the bonus did not.
            double newAdditiveBonus = def.CalculateAdditiveBonus(abilityBonuses, controller) * bonus;
            if (newAdditiveBonus != additiveBonus)
            {
                additiveBonus = newAdditiveBonus;
                foreach (Effect effect in allOwnedEffects)
                {
                    effect.AdditiveBonus = additiveBonus;
                }
                if (trackAdditionalEffectsForBonus != null)
                {
                    foreach (Effect effect in trackAdditionalEffectsForBonus)
                    {
                        effect.AdditiveBonus = additiveBonus;
                    }
                }
                activeCampaign.DisplayValuesUpdated();
                FireDescriptionUpdated();
            }
        }

        /// <summary>
        /// The collection callback's arguments are ignored; every call rebuilds the whole
        /// random-effect list.
        /// </summary>
        private void UpdateRandomEffects(EffectCollection.EventCallbackType type, Effect effect, EffectCollection collection)
        {
            UpdateRandomEffectsInternal();
        }

        /// <summary>
        /// Asks the definition for the extra random-effect entries, tags them, and hands them to
        /// every "pick_random_effect" handler. It then listens for bonus changes of the abilities
        /// recorded in addRandomEffectBonusAbilities.
        /// </summary>
        private void UpdateRandomEffectsInternal()
        {
            // Detaching first, which does nothing when not attached, leaves exactly one
            // subscription after the += at the end, however often this runs.
            controller.ActiveCampaignData.EventDispatcher.FormationAbilityBonusChanged -= AddRandomEffectsBonusChanged;
            if (addRandomEffectBonusAbilities != null)
            {
                addRandomEffectBonusAbilities.Clear();
            }
            if (addRandomEffectBonusAbilities == null)
            {
                addRandomEffectBonusAbilities = new HashSet<FormationAbility>();
            }
            // The set is cleared and passed to the definition. Afterwards,
            // AddRandomEffectsBonusChanged uses its contents to decide which abilities' bonus
            // changes rebuild this list.
            List<Dictionary<string, object>> additionalEffects = def.GetAdditionalRandomEffects(abilityBonuses, controller, addRandomEffectBonusAbilities);
            foreach (Dictionary<string, object> effect in additionalEffects)
            {
                // Dictionary.Add throws when the key already exists, so each entry returned here
                // must not already carry "added_random_effect".
                effect.Add("added_random_effect", true);
            }

            foreach (FormationAbilityEffectHandler effectHandler in effectHandlers)
            {
                // Only handlers whose effect key is "pick_random_effect" receive the extra
                // entries.
                if (effectHandler.FormationAbilityEffectDef.EffectKey=="pick_random_effect")
                {
                    effectHandler.UpdateRandomEffects(additionalEffects);
                }
            }
            controller.ActiveCampaignData.EventDispatcher.FormationAbilityBonusChanged += AddRandomEffectsBonusChanged;
        }

        /// <summary>
        /// Rebuilds the random effects only when the ability whose bonus changed is one recorded in
        /// the last rebuild.
        /// </summary>
        private void AddRandomEffectsBonusChanged(ActiveCampaignData e, FormationAbility ability)
        {
            if (addRandomEffectBonusAbilities.Contains(ability))
            {
                UpdateRandomEffectsInternal();
            }
        }

        /// <summary>
        /// Null until the first random-effect rebuild, and set back to null by StopAbility.
        /// </summary>
        HashSet<FormationAbility> addRandomEffectBonusAbilities;

        /// <summary>
        /// Passes time in as the base value and combines it multiplicatively with this ability's
        /// "buff_formation_ability_effect_times" buffs.
        /// </summary>
        public double GetBuffedEffectTime(double time)
        {
            return
                    activeCampaign.FormationAbilityBuffs.GetEffectsByDefID(def.ID)
                        .Effects.GetSingleEffectValue("buff_formation_ability_effect_times", null, time,
                            EffectCombineMode.Multiplicative, new EffectQueryParams(controller));
        }
        
        /// <summary>
        /// Builds the text shown for one hero. In "always" mode, or in "owner" mode when that hero
        /// is the owner, it shows the whole ability's outgoing description. Otherwise it describes
        /// only the effects this ability placed on that hero. Descriptions of other active
        /// abilities listed in ShowOtherFAEffects are appended at the end.
        /// </summary>
        public string GetActiveDescriptionForHero(Hero targetHero)
        {
            string result = string.Empty;
            if (def.UseOutgoingDescriptionMode == "always" || (def.UseOutgoingDescriptionMode == "owner" && targetHero == Owner))
            {
                EffectDescription desc = new EffectDescription(formation.GameController, this);
                def.AddEffectLevelParamsTo(desc, new EffectLevelingParam()
                {
                    LevelSource = LevelSource,
                    Growth = AbilityLevelGrowth
                });
                result = def.GetEffectDescription(desc, EffectDescription.DescriptionType.Normal, bonus, baseAmountMult: 1);
                result += GetAdditionalBonusDescriptions(null);
                result += GetAdditionalEffectDescriptions(null);
            }
            else
            {
                FormationSlot heroSlot = null;
                // A benched hero has no slot. heroSlot then stays null, and
                // GetEffectActiveDescription adds no rate suffix.
                if (targetHero.Benched == false)
                {
                    heroSlot = controller.Formation.Slots[targetHero.SlotID];
                }
                // The set removes duplicate effects before they are described.
                HashSet<Effect> targetEffects = new HashSet<Effect>();
                foreach (Effect effect in targetHero.GetEffectsByFormationAbility(this))
                {
                    targetEffects.Add(effect);
                }
                // A final period is stripped before joining, so "Adds 10%." and "Adds 5%." become
                // "Adds 10% and Adds 5%".
                result = string.Join(" and ", targetEffects.Select(e =>
                {
                    string effectDescription = GetEffectActiveDescription(targetHero, heroSlot, e);
                    if (effectDescription.Length > 0 && effectDescription[effectDescription.Length - 1] == '.')
                    {
                        return effectDescription.Substring(0, effectDescription.Length - 1);
                    }
                    return effectDescription;
                }).ToArray());
                result += GetAdditionalBonusDescriptions(targetHero);
                result += GetAdditionalEffectDescriptions(targetHero);
            }

            string otherFAEffects = string.Empty;
            // Each listed ability that is active adds its own description for the same hero,
            // prefixed with " and ". Empty results are skipped.
            if (def.ShowOtherFAEffects != null)
            {
                 foreach (int faId in def.ShowOtherFAEffects)
                 {
                     var otherAbility = controller.UserData.HeroHandler.GetActiveFormationAbility(faId);
                     if (otherAbility != null)
                     {
                         string otherString = otherAbility.GetActiveDescriptionForHero(targetHero);
                         if (otherString != string.Empty)
                         {
                             otherFAEffects += " and " + otherString;
                         }
                     }
                 }
            }
            
            return result + otherFAEffects;
        }

        /// <summary>
        /// Describes one effect as it applies to the target hero. When the effect comes from a
        /// handler and the hero has a slot, the rate at which the handler applies to that slot is
        /// added.
        /// </summary>
        private string GetEffectActiveDescription(Hero targetHero, FormationSlot heroSlot, Effect effect)
        {
            EffectDescription effectDesc = new EffectDescription(this.controller, this);
            def.AddEffectLevelParamsTo(effectDesc, new EffectLevelingParam()
            {
                LevelSource = LevelSource,
                Growth = AbilityLevelGrowth
            });
            // Effects flagged to use their computed amount are described with that amount written
            // over the "amount" entry in a copy of their data, so the effect's own data stays
            // unchanged.
            if (effect.UseComputedAmountForActiveDescription)
            {
                var overrideVals = new Dictionary<string, object>(effect.Data);
                overrideVals["amount"] = effect.GetDefaultComputedAmount();
                effectDesc.InitFromEffectString(effect.Key, overrideVals, dataAmountOverridesKey: true);
            }
            else
            {
                effectDesc.InitFromEffectString(effect.Key, effect.Data, false);
                // This ability's bonus is shown only on effects whose amount it can buff.
                if (effect.CanBuffAmount)
                {
                    effectDesc.Bonus = bonus;
                }
            }
            effectDesc.SetTargetHero(targetHero);
            string result = effectDesc.GetDescription();

            if (heroSlot != null && effect.Source is FormationAbilityEffectHandler)
            {
                FormationAbilityEffectHandler handler = (FormationAbilityEffectHandler)effect.Source;
                double amount = handler.GetAbilityAmountOnTarget(heroSlot);
                // A rate of 1 adds nothing. A rate of 0.5 adds " (Applied at 50% rate of
                // original)", and 0.333 rounds to 33%.
                if (amount != 1)
                {
                    result += " (Applied at " + ((int)Math.Round((amount * 100f))) + "% rate of original)";
                }
            }

            return result;
        }

        /// <summary>
        /// Lists each effect found under "additive_formation_ability_bonus" in the bonus
        /// collection, described in Bonus mode and prefixed with " + ". A null targetHero gives the
        /// general wording.
        /// </summary>
        public string GetAdditionalBonusDescriptions(Hero targetHero)
        {
            string result = string.Empty;

            var additionalBonusEffects = abilityBonuses.Effects.GetEffectsForOutputWithParent("additive_formation_ability_bonus");

            foreach (Effect e in additionalBonusEffects)
            {
                EffectDescription effectDesc = new EffectDescription(controller, e.Source, EffectDescription.DescriptionType.Bonus);
                def.AddEffectLevelParamsTo(effectDesc, new EffectLevelingParam()
                {
                    LevelSource = LevelSource,
                    Growth = AbilityLevelGrowth
                });

                if (e.CanBuffAmount)
                {
                    effectDesc.Bonus = bonus;
                }
                if (e.UseComputedAmountForActiveDescription)
                {
                    var overrideVals = new Dictionary<string, object>(e.Data);
                    overrideVals["amount"] = e.GetDefaultComputedAmount();
                    effectDesc.InitFromEffectString(e.Key, overrideVals, dataAmountOverridesKey: true);
                }
                else
                {
                    effectDesc.InitFromEffectString(e.Key, e.Data, false);
                }
                if (targetHero != null)
                {
                    effectDesc.SetTargetHero(targetHero);
                }
                result += " + " + effectDesc.GetDescription();

            }
            return result;
        }

        /// <summary>
        /// The first section that is present is preceded by a blank line and each later one by a
        /// single newline. With both present the text is "\n\n" + bonus text + "\nTime Remaining:
        /// …". A null bonus description adds nothing.
        /// </summary>
        public string GetAdditionalEffectDescriptions(Hero targetHero)
        {
            string result = string.Empty;
            string breakToken = "\n\n";

            string bonusDescription = this.GetBonusDescription(controller, allOwnedEffects, targetHero);
            if (bonusDescription != null)
            {
                result += breakToken + bonusDescription;
                breakToken = "\n";
            }

            if (HasTimer)
            {
                string description = "Time Remaining: " + Utils.FormatTime2(TimeRemaining);
                result += breakToken + description;
                breakToken = "\n";
            }

            return result;
        }

        /// <summary>
        /// Returns the bonus of the first owned effect that shows a general bonus, has a positive
        /// additive bonus or is forced to show it, as a percentage above 1. It returns 0 when no
        /// effect qualifies.
        /// </summary>
        public double GetGeneralBonusAmount()
        {
            foreach (Effect effect in allOwnedEffects)
            {
                if (effect.Def.BonusDisplay == EffectDef.BonusDisplayType.General ||
                    effect.AdditiveBonus > 0 ||
                    effect.ForceShowBonus)
                {
                    double divisionFac = 1;
                    FormationAbilityEffectHandler handler = effect.Source.GetThisAs<FormationAbilityEffectHandler>();
                    FormationSlot slot = effect.Target.GetThisAs<FormationSlot>();
                    if (slot != null && handler != null)
                    {
                        divisionFac = handler.GetAbilityAmountOnTarget(slot);
                    }

                    double value = 0;
                    // An effect in a collection is evaluated through its first collection with a
                    // base value of 1. An effect in no collection uses its default computed
                    // amount.
                    if (effect.Collections.Count > 0)
                    {
                        value = effect.GetEffectValue(1, new EffectQueryParams(controller), EffectCombineMode.Multiplicative, effect.Collections.First());
                    }
                    else
                    {
                        value = effect.GetDefaultComputedAmount();
                    }
                    // Converts a multiplier into a percentage, so a value of 1.25 gives 25.
                    return (value - 1)*100;
                }
            }
            return 0;
        }

        /// <summary>
        /// True when any handler has a timer.
        /// </summary>
        public bool HasTimer
        {
            get
            {
                foreach (FormationAbilityEffectHandler handler in effectHandlers)
                {
                    if (handler.HasTimer)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Reports the time left of the first handler that has a timer, or 0 when none has one.
        /// </summary>
        public int TimeRemaining
        {
            get
            {
                foreach (FormationAbilityEffectHandler handler in effectHandlers)
                {
                    if (handler.HasTimer)
                    {
                        return handler.TimeLeft;
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// Returns the rate of the first handler that targets the slot. A result of 1 means full
        /// rate, and it is returned when there are no handlers or no handler targets the slot.
        /// </summary>
        public double GetAbilityAmountOnTarget(FormationSlot target)
        {
            if (effectHandlers.Count == 0)
                return 1;
            
            foreach (FormationAbilityEffectHandler handler in effectHandlers)
            {
                if (handler.DoesTarget(target))
                {
                    return handler.GetAbilityAmountOnTarget(target);
                }
            }
            return 1;
        }

        public double GetSampleEffectAmount()
        {
            return GetSampleEffectAmount(0, null);
        }

        /// <summary>
        /// Clamps the index into range before use; for example, with 3 handlers, 5 becomes 2 and -1
        /// becomes 0. With no handlers it returns 0 without indexing.
        /// </summary>
        public double GetSampleEffectAmount(int effectHandlerIndex, string outputKey)
        {
            effectHandlerIndex = Math.Max(0, Math.Min(effectHandlers.Count - 1, effectHandlerIndex));
            if (effectHandlers.Count > 0)
            {
                return effectHandlers[effectHandlerIndex].GetSampleEffectAmount(outputKey);
            }
            return 0;
        }

        /// <summary>
        /// Returns the stack count of the first handler that has one, or null when no handler
        /// tracks stacks.
        /// </summary>
        public int? GetNumStacks()
        {
            foreach(var handler in effectHandlers)
            {
                if(handler.StackCount != null)
                {
                    return handler.StackCount;
                }
            }

            return null;
        }

        /// <summary>
        /// HeroKilled and HeroRevived fire for every hero, so only the owner's death or revival is
        /// passed on, as a possible change of IsApplied.
        /// </summary>
        private void OwnerKilled(ActiveCampaignData activeCampaign, Hero hero)
        {
            if (hero == Owner && OnIsAppliedUpdated != null)
            {
                OnIsAppliedUpdated(this);
            }
        }

        private void OwnerRevived(ActiveCampaignData activeCampaign, Hero hero)
        {
            if (hero == Owner && OnIsAppliedUpdated != null)
            {
                OnIsAppliedUpdated(this);
            }
        }

        /// <summary>
        /// True when any handler reports that it added a COTU effect for the hero.
        /// </summary>
        public bool WasCOTUAddedForHero(Hero hero)
        {
            return effectHandlers.Any(h => h.WasCOTUAddedForHero(hero));
        }

        public string Name { get { return def.Name; } }
        public string OverrideOwnerName { get; set; }
        /// <summary>
        /// A non-null OverrideOwnerName replaces the owner's definition name.
        /// </summary>
        public string OwnerName
        {
            get
            {
                return OverrideOwnerName == null ? Owner.Def.Name : OverrideOwnerName;
            }
        }
        /// <summary>
        /// The ability counts as applied exactly while its owner is alive.
        /// </summary>
        public bool IsApplied { get { return Owner.Alive; } }
        public Action<IEffectSourceWithBubble> OnIsAppliedUpdated { get; set; }
        public Action<IEffectSourceWithBubble> OnDescriptionUpdated { get; set; }

        /// <summary>
        /// Notifies the local OnDescriptionUpdated listener, if any, and then always raises the
        /// campaign-wide bonus-changed event for this ability.
        /// </summary>
        public void FireDescriptionUpdated()
        {
            if (OnDescriptionUpdated != null)
            {
                OnDescriptionUpdated(this);
            }
            activeCampaign.EventDispatcher.FireFormationAbilityBonusChanged(this);
        }

        /// <summary>
        /// Outgoing description scaled by the current bonus, using BaseAmountForTargets as the base
        /// amount multiplier.
        /// </summary>
        public string GetDescription()
        {
            EffectDescription desc = new EffectDescription(formation.GameController, this);
            def.AddEffectLevelParamsTo(desc, new EffectLevelingParam()
            {
                LevelSource = LevelSource,
                Growth = AbilityLevelGrowth
            });
            return def.GetEffectDescription(desc, EffectDescription.DescriptionType.Normal, bonus, baseAmountMult: BaseAmountForTargets);
        }

        public bool HasArrows { get { return true; } }

        /// <summary>
        /// Looks up the active ability named by "fa_id" and tests its stack count against each
        /// condition present: "amount" must match exactly, while "greater_than" and "less_than" are
        /// strict. For example, 3 stacks pass greater_than 2 but fail less_than 3. It returns false
        /// when the ability is not active or has no stack count, and true when stacks exist and no
        /// condition is given.
        /// </summary>
        public static bool CheckHeroFAStackRequirement(ActiveCampaignData activeCampaign, Dictionary<string, object> req)
        {
            FormationAbility ability = activeCampaign.HeroHandler.GetActiveFormationAbility(SafeRead.Int(req, "fa_id"));
            if(ability != null)
            {
                int? numStacks = ability.GetNumStacks();
                if(numStacks != null)
                {
                    if(req.ContainsKey("amount") && numStacks.Value != SafeRead.Int(req, "amount"))
                    {
                        return false;
                    }

                    if(req.ContainsKey("greater_than") && numStacks.Value <= SafeRead.Int(req, "greater_than"))
                    {
                        return false;
                    }    
                    
                    if(req.ContainsKey("less_than") && numStacks.Value >= SafeRead.Int(req, "less_than"))
                    {
                        return false;
                    }
                    return true;
                }
            }
            return false;
        }
    }
}
