/*
 * Holds the "effects" on one formation slot at a time and moves them round a list of slot indices.
 * ApplyEffects fills in the slot list, places the effects at position 0 and starts a repeating
 * timer whose Move steps the position. The effects list always holds exactly the Effect objects
 * now added, so TakeEffects can remove them before each placement. Area changes only reset the
 * position, and RemoveEffects stops the timer and takes the effects off.
 */
namespace CrusadersGame.GameChanges {
    using System.Collections.Generic;
    using System.Linq;
    using CrusadersGame.Effects;
    using CrusadersGame.GameScreen;
    using Engine.Utilities;

    /// <summary>
    /// A "moving_effects" change: the "effects" sit on one formation slot and move on to the next
    /// of the "slot_ids" (all slots in order if not given) every "interval" seconds, going round
    /// again after the last. Each area starts at the first slot.
    /// </summary>
    public class MovingEffects : IManualActiveGameChange, IEffectSource {
        private List<Dictionary<string, object>> effectsData;
        private List<int> slotIds;
        private float interval;

        private CrusadersGameController controller;
        private List<Effect> effects = new List<Effect>();
        private int position;
        private SimpleTimer timer = new SimpleTimer();

        public MovingEffects(Dictionary<string, object> details) {
            this.effectsData = SafeRead.ListDictStrObj(details, "effects");
            this.interval = (float)SafeRead.Double(details, "interval");
            if (details.ContainsKey("slot_ids"))
                this.slotIds = SafeRead.ListInt(details, "slot_ids");
        }

        public void ApplyEffects(CrusadersGameController controller) {
            this.controller = controller;
            // The default list needs the formation's slot count, so it is built on the first apply
            // and kept afterwards.
            if (this.slotIds == null)
                this.slotIds = Enumerable.Range(0, controller.Formation.Slots.Count).ToList();

            this.position = 0;
            PlaceEffects();
            this.timer.Start(this.interval, Move, true);
        }

        public void HandleAreaChanged(int areaLevel) {
            // The timer is not restarted, so the next move comes when the current interval runs
            // out.
            this.position = 0;
            PlaceEffects();
        }

        public void RemoveEffects() {
            this.timer.Stop();
            TakeEffects();
        }

        private void Move() {
            // With three slot ids, position 2 moves on to 0.
            this.position = (this.position + 1) % this.slotIds.Count;
            PlaceEffects();
        }

        private void PlaceEffects() {
            // New Effect objects are made on every placement, so the old ones are removed first.
            TakeEffects();
            if (this.slotIds.Count == 0) return;

            // Each entry of slotIds must be a valid index into Formation.Slots.
            FormationSlot slot = this.controller.Formation.Slots[this.slotIds[this.position]];
            foreach (Dictionary<string, object> effectData in this.effectsData) {
                Effect effect = new Effect(this, null, effectData);
                this.controller.ActiveCampaignData.AddEffect(effect, slot);
                this.effects.Add(effect);
            }
            this.controller.ActiveCampaignData.DisplayValuesUpdated();
        }

        private void TakeEffects() {
            foreach (Effect effect in this.effects) {
                this.controller.ActiveCampaignData.RemoveEffect(effect);
            }
            // Emptied so a later TakeEffects does not remove the same effects twice.
            this.effects.Clear();
        }
    }
}
