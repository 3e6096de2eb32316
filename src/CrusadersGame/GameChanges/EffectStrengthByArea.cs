/*
 * Grants an effect whose amount is recalculated from the current area level, either stepping up
 * additively or compounding by a percent every few areas. The constructor reads the configuration.
 * ApplyEffects stores the controller, resolves optional targets into slots, subscribes to slot and
 * tag changes when targets exist, and creates the effects. HandleAreaChanged only reassigns the
 * amount on the existing effects. With no targets, one effect goes on the campaign data; with
 * targets, one goes on each targeted slot's hero, and slot or tag changes rebuild them all.
 */
namespace CrusadersGame.GameChanges {
    using CrusadersGame.Defs;
    using CrusadersGame.Effects;
    using CrusadersGame.GameScreen;
    using CrusadersGame.GameUtils;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Engine.Utilities;

    /// <summary>
    /// Change that gives an effect that goes up (or down) by a specified percent for every few areas. Useful if an event gets harder or easier as you go on.
    /// </summary>
    public class EffectStrengthByArea : IManualActiveGameChange, IEffectSource {
        private CrusadersGameController controller;
        private string effectString;
        private GrowthType growthType;
        private double baseAmount;
        private double growthAmount;
        /// <summary>
        /// This defaults to 1 when start_area is absent, so growth is counted from the first area.
        /// </summary>
        private int startArea = 1;
        private int everyAreas;
        private Dictionary<string, object> details;
        private List<FormationSlot> targets;

        private List<Effect> effects = new List<Effect>();

        private enum GrowthType { Add, Mult }

        public EffectStrengthByArea(Dictionary<string, object> details) {
            this.details = details;
            this.effectString = SafeRead.GetString(details, "effect");
            // A missing or unknown growth_type falls through to Mult.
            switch (SafeRead.GetString(details, "growth_type")) {
                default:
                case "mult":
                    this.growthType = GrowthType.Mult;
                    break;
                case "add":
                    this.growthType = GrowthType.Add;
                    break;
            }
            this.baseAmount = SafeRead.Double(details, "base");
            this.growthAmount = SafeRead.Double(details, "growth");
            if (details.ContainsKey("start_area"))
                this.startArea = SafeRead.Int(details, "start_area");
            this.everyAreas = SafeRead.Int(details, "every_areas");
        }

        public void HandleAreaChanged(int areaLevel) {
            SetEffectAmount(areaLevel);
        }

        private void SetEffectAmount(int areaLevel) {
            double amount = 0;
            // Below the start area the amount is zero, whatever the base.
            if (areaLevel < this.startArea) {
                amount = 0;
            } else {
                // Counts the whole steps completed since the start area: with startArea 1,
                // everyAreas 5 and level 12, Floor(11 / 5) gives 2.
                int numSteps = (int)Math.Floor((double)(areaLevel - this.startArea) / (double)this.everyAreas);
                switch (this.growthType) {
                    default:
                    case GrowthType.Mult:
                        // Mult ignores baseAmount, and the formula is chosen by the first effect's
                        // Def.Negative; with no effects yet, the positive branch runs.
                        if (effects.Count > 0 && effects[0].Def.Negative) { // negative. Fancy chance
                            // Compounds the chance: growth 10 and 2 steps give (1 - 0.9^3) * 100 =
                            // 27.1, capped just under 100 so it never reaches a full 100.
                            amount = Math.Min(99.9999999999999, (1 - Math.Pow(1d - (double)(this.growthAmount) / 100d, numSteps + 1)) * 100d);
                        } else { // positive
                            // Uses numSteps + 1, so the start area already gets one step: growth
                            // 10 and 2 steps give (1.1^3 - 1) * 100 = 33.1.
                            amount = (Math.Pow(1d + (double)(this.growthAmount) / 100d, numSteps + 1) - 1) * 100d;
                        }
                        break;
                    case GrowthType.Add:
                        // With base 5, growth 2 and 2 steps the amount is 5 + 2 * 2 = 9.
                        amount = this.baseAmount + (this.growthAmount * numSteps);
                        break;
                }
            }

            // Every effect gets the same amount, whether it sits on the campaign data or on a
            // hero.
            foreach (var effect in effects) {
                effect.Amount = amount;
            }

            controller.ActiveCampaignData.DisplayValuesUpdated();
        }

        public void ApplyEffects(CrusadersGame.GameScreen.CrusadersGameController controller) {
            this.controller = controller;

            ComputeTargets();
            // The handlers are added only when targets is a list; RemoveEffects still removes
            // them, and removing a handler that was never added leaves the event unchanged.
            if (details.ContainsKey("targets") && details["targets"] is List<object>) {
                controller.ActiveCampaignData.EventDispatcher.HeroSlotChanged += SlotsChanged;
                controller.ActiveCampaignData.EventDispatcher.HeroTagsChanged += SlotsChanged;
            }

            UpdateEffects();
        }

        private void ComputeTargets() {
            // Without a targets list, targets stays or becomes null, which UpdateEffects reads as
            // applying one effect globally.
            if (details.ContainsKey("targets") && details["targets"] is List<object>) {
                if (this.targets == null) this.targets = new List<FormationSlot>();
                targets.Clear();

                List<object> targetKeys = (List<object>)details["targets"];
                foreach (object potentialKey in targetKeys) {
                    Dictionary<string, object> targetDetails = null;
                    string targetKey = null;

                    // An entry may be a plain key string or a dictionary whose "type" gives the
                    // key; any other entry is skipped.
                    if (potentialKey is string)
                        targetKey = (string)potentialKey;

                    if (potentialKey is Dictionary<string, object>) {
                        targetDetails = (Dictionary<string, object>)potentialKey;
                        if (targetDetails.ContainsKey("type"))
                            targetKey = SafeRead.GetString(targetDetails, "type");
                    }

                    // Targets are resolved with the first slot's def as the origin, and each
                    // returned slot def is mapped back by using its SlotID as the index into
                    // Slots.
                    if (targetKey != null)
                        targets.AddRange(controller.Formation.Def.ProcessTargetsFromKey(
                            controller.Formation,
                            targetKey,
                            controller.Formation.Slots[0].SlotDef,
                            targetDetails).Select(slotDef => controller.Formation.Slots[slotDef.SlotID]));
                }
            } else if (this.targets != null) {
                targets.Clear();
                this.targets = null;
            }
        }

        private void SlotsChanged(ActiveCampaignData e, Hero data) {
            ComputeTargets();
            UpdateEffects();
        }

        private void UpdateEffects() {
            // Existing effects are removed first, so rebuilding after a slot or tag change does
            // not stack copies.
            ClearActiveEffects();

            // Each "replace" in the effect string becomes baseAmount; SetEffectAmount then
            // overwrites the amount anyway.
            string derpString = effectString.Replace("replace", "" + baseAmount);
            if (this.targets == null) {
                var effect = new Effect(this, derpString, null, null);
                controller.ActiveCampaignData.AddEffect(effect, controller.ActiveCampaignData);
                effects.Add(effect);
            } else {
                foreach (FormationSlot slot in targets) {
                    // Empty target slots are skipped; a hero who moves in later only receives the
                    // effect when a slot or tag change triggers a rebuild.
                    if (slot.HasHero) {
                        var effect = new Effect(this, derpString, null, null);
                        controller.ActiveCampaignData.AddEffect(effect, slot.GetHero());
                        effects.Add(effect);
                    }
                }
            }

            // New effects get the amount for the current area at once instead of keeping the base
            // amount from the string.
            SetEffectAmount(controller.ActiveCampaignData.CurrentAreaLevel);
        }

        public void RemoveEffects() {
            controller.ActiveCampaignData.EventDispatcher.HeroSlotChanged -= SlotsChanged;
            controller.ActiveCampaignData.EventDispatcher.HeroTagsChanged -= SlotsChanged;

            ClearActiveEffects();
        }

        private void ClearActiveEffects() {
            foreach (Effect effect in effects) {
                controller.ActiveCampaignData.RemoveEffect(effect);
            }
            effects.Clear();
        }
    }
}
