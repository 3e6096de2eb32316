/*
 * Heals the hero in one formation slot by a fraction of that hero's maximum health each time the
 * action runs. The fraction starts from Percent and can be reshaped by an optional modifier just
 * before use. The heal is credited to the stored effect source.
 */
namespace CrusadersGame.Effects {
    using System;
    using Actions;
    using CrusadersGame.Defs;
    using GameScreen;
    using UnityEngine;

    public class SlotHealHandler : GameAction, IFormationTimedAction {
        private Func<double, double> percentModifier;
        private FormationSlot slot;
        private IEffectSource source;

        public SlotHealHandler(IEffectSource source, double percent, FormationSlot slot, Func<double, double> percentModifier = null) {
            this.Active = true;
            this.source = source;
            this.Percent = percent;
            this.slot = slot;
            this.percentModifier = percentModifier;
        }

        public bool Active { get; set; }

        public double Percent { get; set; }

        public bool Execute(CrusadersGameController controller) {
            // Empty slots, escorts and heroes with zero maximum health are skipped, so the
            // multiply below never sees an absent hero.
            if (this.slot.HasHero && !this.slot.GetHero().IsEscort && this.slot.GetHero().MaxHealth != 0) {
                double healPercent = this.Percent;
                if (this.percentModifier != null) {
                    healPercent = this.percentModifier(healPercent);
                }

                // Percent is a fraction, not a whole number: 0.05 on a hero with 2000 maximum
                // health heals 100.
                double amount = this.slot.GetHero().MaxHealth * healPercent;
                this.slot.HealHero(amount, this.source);
            }

            // Returns true whether or not a heal took place.
            return true;
        }
    }
}
