/*
 * Attaches effects to monsters through the controller's active campaign data. It records which
 * effects went to which monster so that Remove can take back exactly those. Subclasses choose the
 * effects for each monster, and Init stores the source monster for them to use.
 */
namespace CrusadersGame.GameScreen {
    using System.Collections.Generic;
    using CrusadersGame.Actions;
    using CrusadersGame.Effects;

    public abstract class MonsterEffectHandler 
    {
        protected Monster source;
        private Dictionary<Monster, List<Effect>> effects = new Dictionary<Monster, List<Effect>>();

        protected abstract IEnumerable<Effect> GetMonsterEffects(Monster monster);

        public void Init(Monster source)
        {
            this.source = source;
        }

        public void Apply(CrusadersGameController controller, Monster monster)
        {
            // A repeated Apply on the same monster adds to its existing list instead of replacing
            // it, so one Remove takes back the effects of every Apply.
            if (!effects.ContainsKey(monster))
            {
                effects[monster] = new List<Effect>();
            }

            foreach(Effect e in this.GetMonsterEffects(monster))
            {
                controller.ActiveCampaignData.AddEffect(e, monster);
                effects[monster].Add(e);
            }
        }

        public void Remove(CrusadersGameController controller, Monster monster)
        {
            if (effects.ContainsKey(monster))
            {
                foreach (Effect e in effects[monster])
                {
                    controller.ActiveCampaignData.RemoveEffect(e);
                }

                // Dropping the entry lets a later Apply start a fresh list. Remove on a monster
                // with no entry does nothing.
                effects.Remove(monster);
            }
        }
    }
}
