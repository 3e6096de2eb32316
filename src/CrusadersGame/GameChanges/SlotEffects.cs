/*
 * Reads a list of effect definitions, plus one or more sets that say, by area, which definitions
 * go on which formation slots and which go on the whole party. SlotEffect wraps one definition and
 * supplies bubble display data and description text. SlotEffectsSet maps slot indices to
 * definitions and holds alternative party-wide lists. SlotEffects chooses the set for the current
 * area, creates an Effect for each placement and tracks it in activeSlotEffects, and removes all
 * of them before applying another set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Engine.Core;
using Engine.Display;
using Engine.Utilities;
using CrusadersGame.GameUtils;
using CrusadersGame.GameScreen;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using UnityEngine;

namespace CrusadersGame.GameChanges {

    /// <summary>
    /// One effect definition: "string" is the effect string, "name", "icon" and "buff_type" style
    /// its bubble, and every other key is passed on as extra effect data.
    /// </summary>
    public class SlotEffect : IEffectSourceWithBubble {
        public SlotEffects Owner;
        public string EffectString;

        public SlotEffect(SlotEffects owner, Dictionary<string, object> data) {
            Owner = owner;
            EffectString = SafeRead.GetString(data, "string");

            if (data.ContainsKey("name")) {
                name = SafeRead.GetString(data, "name");
            }
            if (data.ContainsKey("icon")) {
                graphicId = SafeRead.Int(data, "icon");
            }
            if (data.ContainsKey("buff_type")) {

                string type = SafeRead.GetString(data, "buff_type");
                // Any other buff_type value leaves the field's default.
                if (type == "buff") {
                    buffType = BubbleBuffType.Buff;
                }
                if (type == "debuff") {
                    buffType = BubbleBuffType.Debuff;
                }
            }

            // Everything not consumed above goes into each Effect built from this definition.
            foreach (string key in data.Keys) {
                if (key != "string" && key != "name" && key != "icon" && key != "buff_type") {
                    additionalEffectData[key] = data[key];
                }
            }
        }

        #region IEffectSourceWithBubble

        public BubbleBuffType BuffType {
            get { return buffType; }
        }

        public int BubbleGraphicId {
            get { return graphicId; }
        }

        string IEffectSourceWithBubble.Name {
            get { return name; }
        }

        public bool IsApplied {
            get { return true; }
        }

        public Action<IEffectSourceWithBubble> OnIsAppliedUpdated { get; set; }
        public Action<IEffectSourceWithBubble> OnDescriptionUpdated { get; set; }

        public Dictionary<string, object> AdditionalEffectData {
            get { return additionalEffectData; }
        }

        public string OwnerName {
            get { return Owner.SourceName; }
        }

        public bool HasArrows {
            get { return false; }
        }

        /// <summary>
        /// Bubble name used when the data has no "name".
        /// </summary>
        private string name = "Area Effect";
        private BubbleBuffType buffType;
        private int graphicId;
        private Dictionary<string, object> additionalEffectData = new Dictionary<string, object>();


        /// <summary>
        /// Builds text from the effect string and appends bonus information after a blank line when
        /// there is any. It relies on Owner.Controller, which is set in SlotEffects.ApplyEffects.
        /// </summary>
        public string GetDescription() {

            
            EffectDescription ed = new EffectDescription(Owner.Controller, this);
            ed.InitFromEffectString(EffectString);

            string desc = ed.GetDescription();

            string bonusInfo = this.GetBonusDescription(Owner.Controller, Owner.ActiveSlotEffects);
            if (bonusInfo != null) {
                desc += "\n\n" + bonusInfo;
            }
            return desc;
        }

        public string GetActiveDescriptionForHero(Hero target) {


            // Like GetDescription, but the target hero is set before the effect string is parsed
            // and is also passed to the bonus lookup.
            EffectDescription ed = new EffectDescription(Owner.Controller, this);
            ed.SetTargetHero(target);
            ed.InitFromEffectString(EffectString);

            string desc = ed.GetDescription();

            string bonusInfo = this.GetBonusDescription(Owner.Controller, Owner.ActiveSlotEffects, target);
            if (bonusInfo != null) {
                desc += "\n\n" + bonusInfo;
            }
            return desc;
        }

        #endregion
    }

    /// <summary>
    /// One area-gated configuration. MinArea comes from "min_area", and ordering comes from the
    /// base class.
    /// </summary>
    public class SlotEffectsSet : GameRules.MinAreaChange, IComparable<SlotEffectsSet> {

        /// <summary>
        /// Keyed by slot index as written in the data, so it may hold indices outside the
        /// formation. ApplySet skips those.
        /// </summary>
        public Dictionary<int, List<SlotEffect>> EffectsBySlot = new Dictionary<int, List<SlotEffect>>();

        /// <summary>
        /// Alternative party-wide lists. Each time the set is applied, one of them is chosen at
        /// random.
        /// </summary>
        public List<List<SlotEffect>> GlobalEffectSets = new List<List<SlotEffect>>();


        public SlotEffectsSet(Dictionary<string, object> data, List<SlotEffect> effectList) {
            if (data.ContainsKey("min_area")) {
                MinArea = SafeRead.Int(data, "min_area");
            }

            List<Dictionary<string, object>> effectsBySlot = null;
            
            // changed to slots_by_effect, but keeping backwards compatibility with slot_effects
            if (data.ContainsKey("slot_effects")) {
                effectsBySlot = SafeRead.ListDictStrObj(data, "slot_effects");
            }
            // If both keys are present, "slots_by_effect" wins, because it is read second.
            if (data.ContainsKey("slots_by_effect")) {
                effectsBySlot = SafeRead.ListDictStrObj(data, "slots_by_effect");
            }

            if (effectsBySlot != null) {
                foreach (Dictionary<string, object> entry in effectsBySlot) {
                    // Entries missing either key, or with an effect_index outside effectList, are
                    // skipped.
                    if (entry.ContainsKey("effect_index") && entry.ContainsKey("slots")) {
                        int effectIndex = SafeRead.Int(entry, "effect_index");
                        if (effectIndex >= 0 && effectIndex < effectList.Count) {
                            SlotEffect effect = effectList[effectIndex];

                            List<int> slots = SafeRead.ListInt(entry, "slots", null, true);

                            // Example: {"effect_index": 1, "slots": [0, 2]} puts effectList[1] on
                            // slots 0 and 2. A repeated slot number adds the effect twice.
                            foreach (int slotIndex in slots) {
                                if (!EffectsBySlot.ContainsKey(slotIndex)) {
                                    EffectsBySlot[slotIndex] = new List<SlotEffect>();
                                }
                                EffectsBySlot[slotIndex].Add(effect);
                            }
                        }
                    }
                }
            }

            // The fixed "global_effects" list becomes one alternative.
            if (data.ContainsKey("global_effects")) {
                List<SlotEffect> newGlobalSet = new List<SlotEffect>();

                List<int> globalEffectIndices = SafeRead.ListInt(data, "global_effects", null, true);

                foreach (int globalEffectIndex in globalEffectIndices) {
                    newGlobalSet.Add(effectList[globalEffectIndex]);
                }

                GlobalEffectSets.Add(newGlobalSet);
            }

            // Each inner list becomes another alternative. Example: [[0], [1, 2]] adds one set
            // holding effect 0 and another holding effects 1 and 2. Entries that are not lists are
            // skipped.
            if (data.ContainsKey("random_global_effect_sets") && data["random_global_effect_sets"] is List<object>) {
                foreach (object setEntry in (List<object>)data["random_global_effect_sets"]) {
                    if (setEntry is List<object>) {
                        List<SlotEffect> newGlobalSet = new List<SlotEffect>();
                        foreach (object indexEntry in (List<object>)setEntry) {
                            int globalEffectIndex = int.Parse(indexEntry.ToString());
                            newGlobalSet.Add(effectList[globalEffectIndex]);
                        }
                        GlobalEffectSets.Add(newGlobalSet);
                    }
                }
            }
        }
        #region IComparable<SlotEffectsSet> Members

        public int CompareTo(SlotEffectsSet other) {
            return base.CompareTo(other);
        }

        #endregion
    }

    /// <summary>
    /// A "slot_effects" or "slot_effects_by_area" change: effects (from the "effects" list) put on
    /// formation slots and on the whole party, by the set of the current area ("sets" for by-area
    /// changes, else the change itself is the one set). Each time a set is put on, one of its global
    /// effect sets is picked at random.
    /// </summary>
    public class SlotEffects : IManualActiveGameChange {
        /// <summary>
        /// Shown as the owner name on each bubble.
        /// </summary>
        public string SourceName;

        private List<SlotEffect> effectList = new List<SlotEffect>();
        private GameRules.ChangeByArea<SlotEffectsSet> sets = new GameRules.ChangeByArea<SlotEffectsSet>();
        private List<Effect> activeSlotEffects = new List<Effect>();
        private CrusadersGameController controller;

        public SlotEffects(Dictionary<string, object> details, string sourceName) {
            SourceName = sourceName;

            // Definitions are parsed before the sets, because sets refer to them by index into
            // effectList.
            if (details.ContainsKey("effects")) {
                foreach (Dictionary<string, object> effectData in SafeRead.ListDictStrObj(details, "effects")) {
                    effectList.Add(new SlotEffect(this, effectData));
                }
            }

            if (details.ContainsKey("sets")) {
                sets.AddChanges(SafeRead.ListDictStrObj(details, "sets").Select(data => new SlotEffectsSet(data, effectList)));
            } else {
                // Without "sets", the change's own dictionary is read as its single set.
                sets.AddChange(new SlotEffectsSet(details, effectList));
            }
            sets.ReadLoopAt(details);
        }

        public CrusadersGameController Controller {
            get { return controller; }
        }

        /// <summary>
        /// The effects this change has on the slots and the party right now.
        /// </summary>
        public List<Effect> ActiveSlotEffects {
            get { return activeSlotEffects; }
        }

        /// <summary>
        /// Applies the set that matches the current area level.
        /// </summary>
        public void ApplyEffects(CrusadersGameController controller) {
            this.controller = controller;
            ApplySet(sets.UpdateAndGetCurrentChange(controller.ActiveCampaignData.CurrentAreaLevel));
        }

        public void HandleAreaChanged(int areaLevel) {
            // Old effects are removed before the new set is applied, so effects never stack across
            // areas.
            bool changed = sets.SetNewAreaAndCheckForChange(areaLevel);
            SlotEffectsSet current = sets.CurrentChange;
            // A set with several global sets picks again in every area.
            if (changed || (current != null && current.GlobalEffectSets.Count > 1)) {
                RemoveSlotEffects();
                ApplySet(current);
            }
        }

        public void RemoveEffects() {
            RemoveSlotEffects();
        }

        /// <summary>
        /// For a null set nothing is added. Slot effects go on the formation slots, one randomly
        /// chosen global list goes on the campaign data, and the displays are refreshed once at the
        /// end.
        /// </summary>
        private void ApplySet(SlotEffectsSet set) {
            if (set == null) {
                return;
            }

            List<FormationSlot> slots = controller.Formation.Slots;
            foreach (KeyValuePair<int, List<SlotEffect>> slotEffects in set.EffectsBySlot) {
                if (slotEffects.Key < 0 || slotEffects.Key >= slots.Count) {
                    continue;
                }
                foreach (SlotEffect slotEffect in slotEffects.Value) {
                    AddEffect(slotEffect, slots[slotEffects.Key]);
                }
            }

            if (set.GlobalEffectSets.Count > 0) {
                // Example: with two global lists and a roll of 0.6, Floor(1.2) picks list 1.
                List<SlotEffect> globalSet = set.GlobalEffectSets[(int)Math.Floor(Utils.RandomDouble() * set.GlobalEffectSets.Count)];
                foreach (SlotEffect slotEffect in globalSet) {
                    AddEffect(slotEffect, controller.ActiveCampaignData);
                }
            }

            controller.ActiveCampaignData.DisplayValuesUpdated();
        }

        /// <summary>
        /// Each Effect points back to its definition as BubbleSource and is recorded, so
        /// RemoveSlotEffects can take every one of them off.
        /// </summary>
        private void AddEffect(SlotEffect slotEffect, IEffectOwner target) {
            Effect effect = new Effect(slotEffect, slotEffect.EffectString, slotEffect.AdditionalEffectData);
            effect.BubbleSource = slotEffect;
            controller.ActiveCampaignData.AddEffect(effect, target);
            activeSlotEffects.Add(effect);
        }

        private void RemoveSlotEffects() {
            // Before ApplyEffects has run there is no controller and nothing has been added.
            if (controller == null) {
                return;
            }
            foreach (Effect effect in activeSlotEffects) {
                controller.ActiveCampaignData.RemoveEffect(effect);
            }
            activeSlotEffects.Clear();
            controller.ActiveCampaignData.DisplayValuesUpdated();
        }
    }
}
