/*
 * Tracks a fright value for each hero that rises by a random amount when a counted monster dies,
 * and disables a hero's properties once it reaches the maximum. ApplyEffects stores the
 * controller, subscribes to MonsterKilled and adds this bubble to every hero. The kill handler
 * picks one eligible hero, adds fright and, at the cap, adds a disabling effect and an optional
 * overlay. HandleAreaChanged clears all fright, effects and overlays so each area starts calm, and
 * RemoveEffects does the same, then unsubscribes and removes the bubbles. The description methods
 * show each hero's fright level, or the catatonic text once the hero is capped.
 */
namespace CrusadersGame.GameChanges {
    using CrusadersGame.Defs;
    using CrusadersGame.Effects;
    using CrusadersGame.GameScreen;
    using CrusadersGame.GameUtils;
    using Engine.Display;
    using Engine.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Change that makes monsters scary. On each kill, one random hero gains fright; at max fright their properties are disabled until the area changes.
    /// </summary>
    public class FrightMonsters : IManualActiveGameChange, IEffectSourceWithBubble, ICrusadersObject {
        private string overrideName;
        private string catatonic = "Frightened!"; 
        private string levelDesc = "Current Fright Level";
        private string overrideDesc;
        private int? catatonicGraphicId; // used as an overlay graphic when the fright hits max level

        /// <summary>
        /// When true, the fright level is displayed with a percent sign.
        /// </summary>
        private bool levelIsPercent; 

        /// <summary>
        /// Lower and upper bounds of the fright added by a single kill.
        /// </summary>
        private Pair<double, double> frightRange;
        private double frightMax;

        private CrusadersGameController controller;

        private HashSet<int> monsterIds;

        private Dictionary<Hero, double> frightByHero = new Dictionary<Hero, double>();
        private HashSet<Effect> frightenedEffects = new HashSet<Effect>();

        public FrightMonsters(Dictionary<string, object> details) {
            // fright_range is read as two comma-separated numbers in invariant culture, so
            // "2.5,7.5" uses a decimal point in any locale; a value with no comma makes
            // rangeVals[1] throw.
            string[] rangeVals = SafeRead.GetString(details, "fright_range").Split(',');
            this.frightRange = new Pair<double, double>(double.Parse(rangeVals[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(rangeVals[1], System.Globalization.CultureInfo.InvariantCulture));
            this.frightMax = SafeRead.Double(details, "fright_max");

            if (details.ContainsKey("fright_name"))
                this.overrideName = SafeRead.GetString(details, "fright_name");

            if (details.ContainsKey("level_desc"))
                this.levelDesc = SafeRead.GetString(details, "level_desc");

            if (details.ContainsKey("fright_desc"))
                this.overrideDesc = SafeRead.GetString(details, "fright_desc");

            if (details.ContainsKey("catatonic_name"))
                this.catatonic = SafeRead.GetString(details, "catatonic_name");

            // Without monster_ids, every kill counts.
            if (details.ContainsKey("monster_ids"))
                this.monsterIds = new HashSet<int>(SafeRead.ListInt(details, "monster_ids"));

            if (details.ContainsKey("catatonic_graphic_id"))
                this.catatonicGraphicId = SafeRead.Int(details, "catatonic_graphic_id");

            if (details.ContainsKey("level_is_percent"))
                this.levelIsPercent = SafeRead.Bool(details, "level_is_percent");
        }

        #region Auto-properties

        public Action<IEffectSourceWithBubble> OnDescriptionUpdated { get; set; }

        public Action<IEffectSourceWithBubble> OnIsAppliedUpdated { get; set; }

        #endregion

        public int BubbleGraphicId {
            get { return 6837; }
        }

        public BubbleBuffType BuffType {
            get { return BubbleBuffType.Debuff; }
        }

        public bool HasArrows {
            get { return false; }
        }

        public bool IsApplied {
            get { return true; }
        }

        public string Name {
            // Falls back to the objective name, so like OwnerName it needs ApplyEffects to have
            // set the controller.
            get { return this.overrideName == null ? this.controller.ActiveCampaignData.CurrentObjective.Name : this.overrideName; }
        }

        public string OwnerName {
            get { return this.controller.ActiveCampaignData.CurrentObjective.Name; }
        }

        public string GetActiveDescriptionForHero(Hero target) {
            double fright = 0;
            // A hero never frightened shows 0; the level is floored, so 7.8 shows as 7 (or "7%"),
            // and a hero at or above frightMax shows the catatonic text instead.
            if (frightByHero.ContainsKey(target)) fright = frightByHero[target];

            // first generate fright description
            string frightDescription =  levelDesc + ": " + (fright < frightMax ? ((int)Math.Floor(fright)) + (levelIsPercent ? "%" : "") : catatonic);

            // then generate effect description
            string effectDescription = string.Empty;

            // Only effects tied to this bubble source are described, which here means the
            // disabling effect added once a hero is capped.
            foreach (Effect effect in target.GetEffectsByBubbleSource(this)) {
                var ed = new EffectDescription(controller, this, EffectDescription.DescriptionType.Normal);
                if (effect.UseComputedAmountForActiveDescription) {

                    // The copy lets the computed amount be shown without changing the effect's own
                    // Data dictionary.
                    Dictionary<string, object> data = new Dictionary<string, object>(effect.Data);
                    data["amount"] = effect.GetDefaultComputedAmount();

                    ed.InitFromEffectString(effect.Key, data, true);
                } else {
                    ed.InitFromEffectString(effect.Key, effect.Data, false);
                }
                ed.SetTargetHero(target, true);
                string description = ed.GetDescription();
                effectDescription += description + "\n";
            }

            // The blank separator line is added only when there is some effect text before the
            // fright line.
            if (effectDescription.Length > 0) {
                effectDescription += "\n";
            }

            return effectDescription + frightDescription;
        }

        public string GetDescription() {
            return this.overrideDesc == null ? "Monster Fright Description" : this.overrideDesc;
        }

        public void ApplyEffects(CrusadersGameController controller) {
            this.controller = controller;
            this.controller.ActiveCampaignData.EventDispatcher.MonsterKilled += MonsterKilled;

            foreach (Hero hero in this.controller.ActiveCampaignData.HeroHandler.Heroes) {
                hero.AddAdditionalEffectBubble(this);
            }
        }

        public void HandleAreaChanged(int areaLevel) {
            Clear();
        }

        private void Clear() {
            // Overlays are removed only for heroes at the cap, where they were added; this must
            // run before frightByHero is cleared, since it reads those values.
            if (this.catatonicGraphicId != null) {
                foreach (Hero hero in this.frightByHero.Keys) {
                    if (this.frightByHero[hero] >= this.frightMax) {
                        hero.RemoveOverlayGraphic(GraphicFactory.Instance.GetGraphicDefByID((int)this.catatonicGraphicId), Hero.OverlayShowFlags.Hero);
                    }
                }
            }

            this.frightByHero.Clear();

            // Each disabling effect is removed from the campaign data, so capped heroes get their
            // properties back.
            foreach (Effect effect in this.frightenedEffects) {
                this.controller.ActiveCampaignData.RemoveEffect(effect);
            }
            this.frightenedEffects.Clear();

            // Listeners are told the bubble text changed, since every fright level has just
            // returned to 0.
            if (this.OnDescriptionUpdated != null)
                this.OnDescriptionUpdated(this);

            this.controller.ActiveCampaignData.DisplayValuesUpdated();
        }

        public void RemoveEffects() {
            Clear();

            this.controller.ActiveCampaignData.EventDispatcher.MonsterKilled -= MonsterKilled;
            foreach (Hero hero in this.controller.ActiveCampaignData.HeroHandler.Heroes) {
                hero.RemoveAdditionalEffectBubble(this);
            }
        }

        #region Handlers

        private void MonsterKilled(ActiveCampaignData act, MonsterDef def, Monster.MonsterDamageType damage) {
            // With a monsterIds set, kills of any other monster are ignored.
            if (this.monsterIds != null && !this.monsterIds.Contains(def.ID)) return;

            // Heroes already at the cap are excluded, so a hero never receives a second disabling
            // effect.
            List<Hero> potentialHeroes = this.controller.Formation.Slots
                .Where((slot) => slot.HasHero && slot.GetHero().Alive && !slot.GetHero().IsEscort && (!this.frightByHero.ContainsKey(slot.GetHero()) || this.frightByHero[slot.GetHero()] < this.frightMax))
                .Select(slot => slot.GetHero())
                .ToList();

            // If every eligible hero is capped, dead or an escort, the kill changes nothing.
            if (potentialHeroes.Count > 0) {
                // pick one of the potentialHeroes

                int targetIndex = (int)Math.Floor(Utils.RandomDouble() * potentialHeroes.Count);
                Hero hero = potentialHeroes[targetIndex];

                // With a range of 5 to 15 and a roll of 0.5, the hero gains 5 + 0.5 * 10 = 10
                // fright.
                double fright = this.frightRange.First + (Utils.RandomDouble() * (this.frightRange.Second - this.frightRange.First));

                // apply fright effect
                if (!this.frightByHero.ContainsKey(hero)) this.frightByHero[hero] = 0;
                // Capping at frightMax turns 42 + 10 with a max of 50 into 50, so the check below
                // succeeds once and the hero then drops out of the eligible list.
                this.frightByHero[hero] = Math.Min(this.frightMax, this.frightByHero[hero] + fright);

                if (this.frightByHero[hero] >= this.frightMax) {
                    Effect effect = new Effect(this, "disable_hero_properties,1,0,1", null, null);
                    effect.BubbleSource = this;
                    this.controller.ActiveCampaignData.AddEffect(effect, hero);
                    // The effect is recorded so that Clear can remove it when the area changes.
                    this.frightenedEffects.Add(effect);

                    if (this.catatonicGraphicId != null) {
                        hero.AddOverlayGraphic(GraphicFactory.Instance.GetGraphicDefByID((int)this.catatonicGraphicId), Hero.OverlayShowFlags.Hero);
                    }

                    this.controller.ActiveCampaignData.DisplayValuesUpdated();
                }

                // The bubble text is refreshed after every fright gain, while display values are
                // refreshed only when a hero reaches the cap.
                if (this.OnDescriptionUpdated != null)
                    this.OnDescriptionUpdated(this);
            }
        }
        #endregion
    }
}
