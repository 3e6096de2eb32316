namespace CrusadersGame.GameChanges {
    using System.Collections.Generic;
    using CrusadersGame.Defs;
    using CrusadersGame.Effects;
    using CrusadersGame.GameScreen;
    using Engine.Utilities;

    /// <summary>
    /// A "killed_monsters_stack_effect" change: every kill (of the "monster_ids" monsters, or of
    /// any monster) adds a stack of the "effect" to the party, up to "max_stacks" when given. The
    /// stacks are lost when the area changes.
    /// </summary>
    public class KilledMonstersStackEffect : IManualActiveGameChange, IEffectSource {
        private Dictionary<string, object> effectData;
        private HashSet<int> monsterIds;
        private int? maxStacks;

        private CrusadersGameController controller;
        private Effect effect;
        private int stacks;

        public KilledMonstersStackEffect(Dictionary<string, object> details) {
            this.effectData = SafeRead.DictStrObj(details, "effect");
            if (details.ContainsKey("monster_ids"))
                this.monsterIds = new HashSet<int>(SafeRead.ListInt(details, "monster_ids"));
            if (details.ContainsKey("max_stacks"))
                this.maxStacks = SafeRead.Int(details, "max_stacks");
        }

        public int Stacks {
            get { return stacks; }
        }

        public void ApplyEffects(CrusadersGameController controller) {
            this.controller = controller;
            controller.ActiveCampaignData.EventDispatcher.MonsterKilled += MonsterKilled;
        }

        public void HandleAreaChanged(int areaLevel) {
            ClearStacks();
        }

        public void RemoveEffects() {
            ClearStacks();
            controller.ActiveCampaignData.EventDispatcher.MonsterKilled -= MonsterKilled;
        }

        private void MonsterKilled(ActiveCampaignData act, MonsterDef def, Monster.MonsterDamageType damage) {
            if (this.monsterIds != null && !this.monsterIds.Contains(def.ID)) return;
            if (this.maxStacks != null && this.stacks >= this.maxStacks.Value) return;

            this.stacks++;
            // The effect goes on with the first stack; with no stacks it would still count once.
            if (this.effect == null) {
                this.effect = new Effect(this, null, this.effectData);
                this.controller.ActiveCampaignData.AddEffect(this.effect, this.controller.ActiveCampaignData);
            }
            this.effect.Count = this.stacks;
            this.effect.AmountUpdated();
            this.controller.ActiveCampaignData.DisplayValuesUpdated();
        }

        private void ClearStacks() {
            this.stacks = 0;
            if (this.effect != null) {
                this.controller.ActiveCampaignData.RemoveEffect(this.effect);
                this.effect = null;
                this.controller.ActiveCampaignData.DisplayValuesUpdated();
            }
        }
    }
}
