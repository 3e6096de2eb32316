/*
 * On every monster kill, damages heroes in a chosen set of formation slots by a percentage of
 * their max health and plays a smoke puff on each one hit. ApplyEffects subscribes to
 * MonsterKilled and resolves the configured slot ids into slots once, and RemoveEffects
 * unsubscribes. Puffs and timers come from static pools shared by all instances and go back when
 * each puff finishes.
 */
namespace CrusadersGame.GameChanges {
    using CrusadersGame.Defs;
    using CrusadersGame.GameScreen.VisualEffects;
    using CrusadersGame.GameUtils;
    using System.Collections.Generic;
    using System.Linq;
    using CrusadersGame.GameScreen;
    using Engine.Utilities;

    /// <summary>
    /// Change that damages heroes in the target slots by a percent of their max health each time a monster is killed.
    /// </summary>
    public class DamageFromKilledMonsters : IManualActiveGameChange, IActiveGameChange {
        private double percent;
        private HashSet<int> slotIds;

        private CrusadersGameController controller;

        private List<FormationSlot> slots = new List<FormationSlot>();

        private static ObjectPool<SmokePuff> smokePool = new ObjectPool<SmokePuff>();
        private static ObjectPool<SimpleTimer> timerPool = new ObjectPool<SimpleTimer>();

        public DamageFromKilledMonsters(Dictionary<string, object> details) {
            this.percent = SafeRead.Double(details, "percent");
            // A missing target_slots leaves slotIds null, which ApplyEffects reads as every slot.
            if (details.ContainsKey("target_slots"))
                this.slotIds = new HashSet<int>(SafeRead.ListInt(details, "target_slots"));
            else
                this.slotIds = null;
        }

        // interface IActiveGameChange implementation:
        public void ApplyEffects(CrusadersGame.GameScreen.CrusadersGameController controller) {
            this.controller = controller;
            controller.ActiveCampaignData.EventDispatcher.MonsterKilled += MonsterKilled;

            // Clearing first means a repeated ApplyEffects does not list a slot twice, which would
            // damage its hero twice per kill.
            slots.Clear();
            if (this.slotIds == null) slots.AddRange(controller.Formation.Slots);
            else slots.AddRange(controller.Formation.Slots.Where(s => this.slotIds.Contains(s.SlotID)));
        }

        public void HandleAreaChanged(int areaLevel) {
            // nothing to do. 
        }

        public void RemoveEffects() {
            controller.ActiveCampaignData.EventDispatcher.MonsterKilled -= MonsterKilled;
        }

        #region Handlers

        private void MonsterKilled(ActiveCampaignData act, MonsterDef def, Monster.MonsterDamageType damageType) {
            // There is no monster filter, so every kill triggers this loop.
            foreach (FormationSlot slot in slots) {
                // Only heroes whose Type equals the enum's default value are hit.
                if (slot.HasHero && slot.GetHero().Type == default(Hero.HeroType))
                {
                    Hero hero = slot.GetHero();
                    // percent is a whole-number percentage: 10 with MaxHealth 500 gives 500 * 0.1
                    // = 50 damage.
                    double damage = hero.MaxHealth * (percent / 100);
                    hero.TakeDamage(damage);

                    // smoke puff because ouch
                    var puff = smokePool.GetNextObject();
                    var timer = timerPool.GetNextObject();
                    // The callback returns both the puff and the timer to their pools only after
                    // the puff finishes playing, so each hit holds one of each until then.
                    timer.Start((float)Utils.RandomDouble() * 0.2f, delegate () { // give a little bit of a random delay so these don't trigger all at once
                        puff.Play((int)FormationSlot.CenterOffsetX, (int)FormationSlot.CenterOffsetY, () => { smokePool.ReturnObject(puff); timerPool.ReturnObject(timer); }, slot);
                    });                
                }
            }
        }

        #endregion
    }
}
