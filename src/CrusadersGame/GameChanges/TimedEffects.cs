/*
 * Switches the "effects" on and off for the whole party in alternating phases. A single-shot timer
 * chains StartOff, TurnOn and TurnOff: each callback starts the timer for the next phase. The
 * effects list holds the Effect objects of the current on phase and is empty while off.
 */
namespace CrusadersGame.GameChanges {
    using System.Collections.Generic;
    using CrusadersGame.Effects;
    using CrusadersGame.GameScreen;
    using Engine.Utilities;

    /// <summary>
    /// A "timed_effects" change: the "effects" come and go on a timer. In each area they are off
    /// for "off_time" seconds, then on for "on_time" seconds, and so on.
    /// </summary>
    public class TimedEffects : IManualActiveGameChange, IEffectSource {
        private List<Dictionary<string, object>> effectsData;
        private float onTime;
        private float offTime;

        private CrusadersGameController controller;
        private List<Effect> effects = new List<Effect>();
        private SimpleTimer timer = new SimpleTimer();

        public TimedEffects(Dictionary<string, object> details) {
            this.effectsData = SafeRead.ListDictStrObj(details, "effects");
            this.onTime = (float)SafeRead.Double(details, "on_time");
            this.offTime = (float)SafeRead.Double(details, "off_time");
        }

        public bool EffectsOn {
            // Stays false if "effects" is empty, since no Effect objects are added then.
            get { return this.effects.Count > 0; }
        }

        public void ApplyEffects(CrusadersGameController controller) {
            this.controller = controller;
            // Each phase starts off, so the effects first appear after off_time seconds.
            StartOff();
        }

        public void HandleAreaChanged(int areaLevel) {
            EffectsOff();
            // Restarting the timer starts the off phase over, so a new area always waits the full
            // off_time.
            StartOff();
        }

        public void RemoveEffects() {
            this.timer.Stop();
            EffectsOff();
        }

        private void StartOff() {
            // With off_time 5 and on_time 10 the effects come on at 5 seconds, go off at 15 and
            // come on again at 20.
            this.timer.Start(this.offTime, TurnOn);
        }

        private void TurnOn() {
            foreach (Dictionary<string, object> effectData in this.effectsData) {
                Effect effect = new Effect(this, null, effectData);
                this.controller.ActiveCampaignData.AddEffect(effect, this.controller.ActiveCampaignData);
                this.effects.Add(effect);
            }
            this.controller.ActiveCampaignData.DisplayValuesUpdated();
            this.timer.Start(this.onTime, TurnOff);
        }

        private void TurnOff() {
            EffectsOff();
            StartOff();
        }

        private void EffectsOff() {
            // Nothing to remove while off, which also spares a needless display refresh.
            if (this.effects.Count == 0) return;

            foreach (Effect effect in this.effects) {
                this.controller.ActiveCampaignData.RemoveEffect(effect);
            }
            this.effects.Clear();
            this.controller.ActiveCampaignData.DisplayValuesUpdated();
        }
    }
}
