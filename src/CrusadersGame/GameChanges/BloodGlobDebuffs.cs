/*
 * Applies one debuff, built from a shared details dictionary, to each formation slot outside boss
 * areas, and lifts it one slot at a time as a configured monster dies. ApplyEffects stores the
 * controller, fills the slot-to-effect map and subscribes to MonsterKilled. HandleAreaChanged
 * clears and rebuilds the map, so each new area starts fully debuffed again, and RemoveEffects
 * clears it and unsubscribes. The kill handler removes the debuff from a random slot in the most
 * preferred group that has any candidates. The bubble properties and the two description methods
 * supply the speech bubble text, adding a bonus summary of the effects still in place.
 */
namespace CrusadersGame.GameChanges {
    using CrusadersGame.Defs;
    using CrusadersGame.Effects;
    using CrusadersGame.GameScreen;
    using CrusadersGame.GameUtils;
    using Engine.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A change that debuffs every formation slot and removes the debuff from a random slot each time the given monster is killed.
    /// </summary>
    public class BloodGlobDebuffs : IManualActiveGameChange, IEffectSourceWithBubble, ICrusadersObject {
        private Dictionary<string, object> effectDetails;
        private int monsterId;

        private CrusadersGameController controller;
        /// <summary>
        /// Holds each slot that is still debuffed, mapped to its own effect; kills shrink it, so
        /// its count is the number of debuffs left, and it stays empty in boss areas.
        /// </summary>
        private Dictionary<FormationSlot, Effect> effects = new Dictionary<FormationSlot, Effect>();

        public BloodGlobDebuffs(Dictionary<string, object> effectDetails, int monsterId) {
            this.effectDetails = effectDetails;
            this.monsterId = monsterId;
        }

        #region Auto-properties
        public Action<IEffectSourceWithBubble> OnDescriptionUpdated { get; set; }

        public Action<IEffectSourceWithBubble> OnIsAppliedUpdated { get; set; }

        #endregion

        public BubbleBuffType BuffType {
            get { return BubbleBuffType.Debuff; }
        }

        public int BubbleGraphicId {
            get { return 0; }
        }

        public string Name { get { return "Blood Harvest"; } }

        public bool IsApplied {
            get { return true; }
        }

        /// <summary>
        /// This reads the controller, so it throws a NullReferenceException if asked before
        /// ApplyEffects has stored one.
        /// </summary>
        public string OwnerName { get { return this.controller.ActiveCampaignData.CurrentObjective.Name; } }
        public bool HasArrows { get { return false; } }

        public void ApplyEffects(CrusadersGame.GameScreen.CrusadersGameController controller) {
            this.controller = controller;
            ApplyAllEffectsToSlots();

            controller.ActiveCampaignData.EventDispatcher.MonsterKilled += MonsterKilled;
        }

        public void HandleAreaChanged(int areaLevel) {
            // Removing first keeps a slot that still holds a debuff from receiving a second one;
            // in a boss area the rebuild adds nothing, so kills there do nothing.
            RemoveEffectsFromSlots();
            ApplyAllEffectsToSlots();
        }

        public void RemoveEffects() {
            RemoveEffectsFromSlots();

            controller.ActiveCampaignData.EventDispatcher.MonsterKilled -= MonsterKilled;
        }

        #region Handlers

        private void MonsterKilled(ActiveCampaignData e, MonsterDef def, Monster.MonsterDamageType damage) {
            // Kills of other monsters are ignored, as is any kill after every slot has been
            // cleared.
            if (def.ID != monsterId || effects.Count <= 0) return;

            // First check for slots that have an alive hero that's not an escort
            List<FormationSlot> potential = new List<FormationSlot>();
            potential.AddRange(this.controller.Formation.Slots
                .Where(slot => this.effects.ContainsKey(slot) && slot.HasHero && !slot.GetHero().IsEscort && slot.GetHero().Alive));

            // If this first group is empty, the list is still empty when the second AddRange runs,
            // so reusing it does not mix the two groups.
            if (potential.Count > 0) {
                RemoveFromRandomSlot(potential);
                return;
            }

            // Then check for slots that have a non-escort hero
            potential.AddRange(this.controller.Formation.Slots
                .Where(slot => this.effects.ContainsKey(slot) && slot.HasHero && !slot.GetHero().IsEscort));

            if (potential.Count > 0) {
                RemoveFromRandomSlot(potential);
                return;
            }

            // Finally, just remove the effect from a random slot
            potential.AddRange(this.effects.Keys);
            // Every slot still in the map qualifies here, including empty and escort slots; the
            // earlier count check means this list is never empty, so each matching kill lifts one
            // debuff while any remain.
            RemoveFromRandomSlot(potential);
        }

        private void RemoveFromRandomSlot(List<FormationSlot> potential) {
            if (potential.Count == 0) return;

            // With 3 candidates and a roll of 0.7, Floor(2.1) selects index 2.
            FormationSlot slot = potential[(int)Math.Floor(Utils.RandomDouble() * potential.Count)];
            Effect effect = this.effects[slot];

            // The effect leaves both the campaign data and the map, so a later area change or
            // RemoveEffects does not remove it a second time.
            this.controller.ActiveCampaignData.RemoveEffect(effect);
            this.effects.Remove(slot);

            this.controller.ActiveCampaignData.DisplayValuesUpdated();
        }

        #endregion

        #region Effect Handlers (Add/Remove)

        private void ApplyAllEffectsToSlots() {
            if (this.controller.ActiveCampaignData.CurrentArea.AreaDef.IsBossArea) return;

            foreach (FormationSlot slot in this.controller.Formation.Slots) {
                // Each slot gets its own Effect instance, so one slot's debuff can be removed
                // without touching the others.
                Effect effect = new Effect(this, null, effectDetails, null, null);
                effect.BubbleSource = this;
                this.controller.ActiveCampaignData.AddEffect(effect, slot);

                // The indexer overwrites any earlier entry for the slot instead of throwing on a
                // duplicate key.
                effects[slot] = effect;
            }

            this.controller.ActiveCampaignData.DisplayValuesUpdated();
        }

        private void RemoveEffectsFromSlots() {
            foreach (Effect effect in effects.Values) {
                this.controller.ActiveCampaignData.RemoveEffect(effect);
            }
            effects.Clear();

            this.controller.ActiveCampaignData.DisplayValuesUpdated();
        }

        #endregion

        #region Util

        /// <summary>
        /// Generates the description that will be used in the Speech Bubble.
        /// </summary>
        public string GetDescription() {
            // The base text comes from effectDetails, so it reads the same however many slots are
            // still debuffed; only the bonus text below reflects the live effects.
            var effectDescription = new EffectDescription(controller, this, EffectDescription.DescriptionType.Normal);
            effectDescription.InitFromEffectString(null, effectDetails, false);
            string description = effectDescription.GetDescription();

            var bonus = IEffectSourceWithBubbleHelpers.GetBonusDescription(
                this,
                controller,
                effects.Values
                );

            // The bonus is appended after a blank line, and only when the helper returns some
            // text.
            if (bonus != null)
                description += "\n\n" + bonus;

            return description;
        }

        public string GetActiveDescriptionForHero(Hero target) {
            var effectDescription = new EffectDescription(controller, this, EffectDescription.DescriptionType.Normal);
            // The target hero is set before the effect string is read, and the bonus is computed
            // for that hero alone.
            effectDescription.SetTargetHero(target, true);
            effectDescription.InitFromEffectString(null, this.effectDetails, false);
            string description = effectDescription.GetDescription();

            // now show bonus
            var bonus = IEffectSourceWithBubbleHelpers.GetBonusDescription(
                this,
                this.controller,
                effects.Values,
                target
                );

            if (bonus != null)
                description += "\n\n" + bonus;

            return description;
        }
        #endregion
    }
}
