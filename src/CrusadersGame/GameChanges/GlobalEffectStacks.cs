namespace CrusadersGame.GameChanges {
    using System;
    using System.Collections.Generic;
    using CrusadersGame.Effects;
    using CrusadersGame.GameScreen;
    using Engine.Utilities;

    /// <summary>
    /// A "global_effect_stacks" change: the "effect" is on the whole party with one stack from
    /// "start_area" (1 if not given) and one more every "every_areas" areas (1 if not given).
    /// Before the start area it is off.
    /// </summary>
    public class GlobalEffectStacks : IManualActiveGameChange, IEffectSource {
        private Dictionary<string, object> effectData;
        private int startArea = 1;
        private int everyAreas = 1;

        private CrusadersGameController controller;
        private Effect effect;

        public GlobalEffectStacks(Dictionary<string, object> details) {
            this.effectData = SafeRead.DictStrObj(details, "effect");
            if (details.ContainsKey("start_area"))
                this.startArea = SafeRead.Int(details, "start_area");
            if (details.ContainsKey("every_areas"))
                this.everyAreas = Math.Max(1, SafeRead.Int(details, "every_areas"));
        }

        public void ApplyEffects(CrusadersGameController controller) {
            this.controller = controller;
            HandleAreaChanged(controller.ActiveCampaignData.CurrentAreaLevel);
        }

        /// <summary>
        /// Start 1 and every 5: area 1 has one stack, area 6 two, area 11 three.
        /// </summary>
        public void HandleAreaChanged(int areaLevel) {
            int stacks = areaLevel < this.startArea ? 0 : (areaLevel - this.startArea) / this.everyAreas + 1;

            if (stacks == 0) {
                RemoveEffects();
                return;
            }

            if (this.effect == null) {
                this.effect = new Effect(this, null, this.effectData);
                this.controller.ActiveCampaignData.AddEffect(this.effect, this.controller.ActiveCampaignData);
            }
            this.effect.Count = stacks;
            this.effect.AmountUpdated();
            this.controller.ActiveCampaignData.DisplayValuesUpdated();
        }

        public void RemoveEffects() {
            if (this.effect != null) {
                this.controller.ActiveCampaignData.RemoveEffect(this.effect);
                this.effect = null;
                this.controller.ActiveCampaignData.DisplayValuesUpdated();
            }
        }
    }
}
