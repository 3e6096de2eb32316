/*
 * Spreads copies of the "effects" outward across formation slots, one step of adjacency per timer
 * tick. ApplyEffects puts them on the start slots and starts a repeating timer that runs Spread.
 * effectsBySlot is the shared state: its keys are the slots already reached and its values the
 * Effect objects added there, which TakeAllEffects removes. An area change goes back to the start
 * slots without restarting the timer, and RemoveEffects stops the timer and removes everything.
 */
namespace CrusadersGame.GameChanges {
    using System.Collections.Generic;
    using System.Linq;
    using CrusadersGame.Defs;
    using CrusadersGame.Effects;
    using CrusadersGame.GameScreen;
    using Engine.Utilities;

    /// <summary>
    /// A "spreading_effects" change: the "effects" start on the "start_slot_ids" formation slots
    /// (slot 0 if not given) and every "interval" seconds spread to the slots next to the ones
    /// they are on. Each area they start over.
    /// </summary>
    public class SpreadingEffects : IManualActiveGameChange, IEffectSource {
        private List<Dictionary<string, object>> effectsData;
        private List<int> startSlotIds;
        private float interval;

        private CrusadersGameController controller;
        /// <summary>
        /// A slot gets one list of fresh Effect objects the first time it is reached, and keeps it
        /// until everything is cleared.
        /// </summary>
        private Dictionary<FormationSlot, List<Effect>> effectsBySlot = new Dictionary<FormationSlot, List<Effect>>();
        private SimpleTimer timer = new SimpleTimer();

        public SpreadingEffects(Dictionary<string, object> details) {
            this.effectsData = SafeRead.ListDictStrObj(details, "effects");
            this.interval = (float)SafeRead.Double(details, "interval");
            this.startSlotIds = details.ContainsKey("start_slot_ids") ? SafeRead.ListInt(details, "start_slot_ids") : new List<int> { 0 };
        }

        public void ApplyEffects(CrusadersGameController controller) {
            this.controller = controller;
            Start();
            this.timer.Start(this.interval, Spread, true);
        }

        public void HandleAreaChanged(int areaLevel) {
            Start();
        }

        public void RemoveEffects() {
            this.timer.Stop();
            TakeAllEffects();
        }

        private void Start() {
            TakeAllEffects();
            foreach (int slotId in this.startSlotIds) {
                // Start ids outside the formation are skipped.
                if (slotId >= 0 && slotId < this.controller.Formation.Slots.Count)
                    AddToSlot(this.controller.Formation.Slots[slotId]);
            }
            this.controller.ActiveCampaignData.DisplayValuesUpdated();
        }

        private void Spread() {
            // Neighbours are collected first because AddToSlot changes effectsBySlot, which cannot
            // be changed while its Keys are being iterated.
            List<FormationSlot> reached = new List<FormationSlot>();
            foreach (FormationSlot slot in this.effectsBySlot.Keys) {
                // If the effects cover slot 0 and slot 0 lists 1 and 2 as adjacent, one tick
                // covers 0, 1 and 2, and the next tick reaches their neighbours.
                foreach (int adjacentId in slot.SlotDef.Adjacent) {
                    if (adjacentId >= 0 && adjacentId < this.controller.Formation.Slots.Count)
                        reached.Add(this.controller.Formation.Slots[adjacentId]);
                }
            }

            bool spread = false;
            // Distinct keeps a slot next to two covered slots from being gathered twice, and
            // ContainsKey skips the slots already covered.
            foreach (FormationSlot slot in reached.Distinct()) {
                if (!this.effectsBySlot.ContainsKey(slot)) {
                    AddToSlot(slot);
                    spread = true;
                }
            }
            // Once every reachable slot is covered, ticks still run but add nothing and refresh
            // nothing.
            if (spread)
                this.controller.ActiveCampaignData.DisplayValuesUpdated();
        }

        private void AddToSlot(FormationSlot slot) {
            List<Effect> effects = new List<Effect>();
            foreach (Dictionary<string, object> effectData in this.effectsData) {
                Effect effect = new Effect(this, null, effectData);
                this.controller.ActiveCampaignData.AddEffect(effect, slot);
                effects.Add(effect);
            }
            // Start clears the dictionary and Spread checks ContainsKey, so this never replaces an
            // existing list.
            this.effectsBySlot[slot] = effects;
        }

        private void TakeAllEffects() {
            foreach (List<Effect> effects in this.effectsBySlot.Values) {
                foreach (Effect effect in effects) {
                    this.controller.ActiveCampaignData.RemoveEffect(effect);
                }
            }
            this.effectsBySlot.Clear();
        }
    }
}
