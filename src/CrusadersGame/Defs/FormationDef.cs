/*
 * Holds a formation layout read from data and turns targeting keys into sets of slot definitions.
 * ReadData builds the slot list in data order, the bounding rectangle and the per-column
 * groupings. ProcessTargetsFromKey then answers names such as "col", "adj" or "by_tags" by
 * combining that fixed layout with the live Formation passed in, which supplies heroes, their tags
 * and their effects. Some keys call ProcessTargetsFromKey again with another key, and
 * "farthest_away" relies on GetSlotDistances walking the adjacency graph. ReadData has to run
 * before lookups, since the queries read the Slots list it fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame;
using CrusadersGame.Effects;
using CrusadersGame.FormationAbilities;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;
using Engine.Data;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.Defs
{
    public class FormationDef : DataDef
    {
        /// <summary>
        /// Carries the tag index chosen by "by_random_tag" between calls, so a caller that reuses
        /// one instance gets the same tag each time until Reset clears it.
        /// </summary>
        public class TargetState
        {
            /// <summary>
            /// Target names whose results depend on a TargetState; only "by_random_tag" is listed.
            /// </summary>
            private static HashSet<string> needsState = new HashSet<string>
            {
                "by_random_tag"
            };

            /// <summary>
            /// Null until the first "by_random_tag" resolution stores its index.
            /// </summary>
            public int? RandomTargetIndex;

            public TargetState()
            {
            }

            public void Reset()
            {
                RandomTargetIndex = null;
            }

            /// <summary>
            /// Lets a caller decide whether to create and keep a TargetState for a target name
            /// before resolving it.
            /// </summary>
            public static bool NeedsState(string name)
            {
                return needsState.Contains(name);
            }
        }

        /// <summary>
        /// Formation ability ID that "have_zap_effect" compares against the source of each matching
        /// effect.
        /// </summary>
        public static readonly int ShortCircuitAbility = 46;
        /// <summary>
        /// Maps a column number to the largest x position, truncated to int, among that column's
        /// slots; built in ReadData.
        /// </summary>
        public Dictionary<int, int> ColumnXPositions;
        public int FarthestSlotX = -1;
        /// <summary>
        /// Smallest rectangle containing every slot location; ReadData assigns it only when at
        /// least one slot is read.
        /// </summary>
        public Rect FormationBounds;
        public int LowestSlotY = -1;
        public string Name = "Unknown Formation";
        /// <summary>
        /// Slots in data order; each slot's SlotID equals its index here, which SlotByID relies on.
        /// </summary>
        public List<FormationSlotDef> Slots = new List<FormationSlotDef>();
        /// <summary>
        /// Maps a column number to that column's slots, sorted by ascending y once ReadData
        /// finishes.
        /// </summary>
        public Dictionary<int, List<FormationSlotDef>> Columns;

        /// <summary>
        /// Passing null skips ReadData, leaving Slots empty and Columns and ColumnXPositions null.
        /// </summary>
        public FormationDef(Dictionary<string, object> details) : base(null)
        {
            if (details != null)
            {
                ReadData(details);
            }
        }

        /// <summary>
        /// Returns null rather than throwing for an ID outside 0..Slots.Count-1, for example -1, or
        /// 5 when there are five slots.
        /// </summary>
        public FormationSlotDef SlotByID(int id)
        {
            if (id < 0 || id >= Slots.Count)
            {
                return null;
            }
            return Slots[id];
        }

        public override void ReadData(Dictionary<string, object> details)
        {
            // The collections are rebuilt from scratch, so calling ReadData again on the same
            // instance keeps no slots from an earlier read.
            Slots = new List<FormationSlotDef>();
            FarthestSlotX = -1;
            ColumnXPositions = new Dictionary<int, int>();
            if (details.ContainsKey("name"))
            {
                Name = SafeRead.GetString(details, "name");
            }
            // Each entry of the "formation" list becomes one slot, numbered by its position in the
            // list.
            var list = SafeRead.ListDictStrObj(details, "formation");
            Columns = new Dictionary<int, List<FormationSlotDef>>();
            for (var i = 0; i < list.Count; i++)
            {
                var formationSlotDef = new FormationSlotDef(list[i]);
                formationSlotDef.SlotID = i;
                Slots.Add(formationSlotDef);
                // The first slot seeds a zero-size rectangle at its location and later slots widen
                // it. Setting xMin or yMin on a Unity Rect moves that edge while keeping the
                // opposite one, so slots at (100,50) and then (40,80) give bounds of x 40..100 and
                // y 50..80.
                if (i == 0)
                {
                    FormationBounds = new Rect(formationSlotDef.Location.x, formationSlotDef.Location.y, 0f, 0f);
                }
                else
                {
                    FormationBounds.xMin = Math.Min(FormationBounds.xMin, formationSlotDef.Location.x);
                    FormationBounds.xMax = Math.Max(FormationBounds.xMax, formationSlotDef.Location.x);
                    FormationBounds.yMin = Math.Min(FormationBounds.yMin, formationSlotDef.Location.y);
                    FormationBounds.yMax = Math.Max(FormationBounds.yMax, formationSlotDef.Location.y);
                }
                // The first slot seen in a column records its x, and any later slot with a greater
                // x replaces it, so the entry ends as the column's maximum x.
                if (!ColumnXPositions.ContainsKey(formationSlotDef.Column))
                {
                    ColumnXPositions.Add(formationSlotDef.Column, (int) formationSlotDef.Location.x);
                }
                if (formationSlotDef.Location.x > ColumnXPositions[formationSlotDef.Column])
                {
                    ColumnXPositions[formationSlotDef.Column] = (int)formationSlotDef.Location.x;
                }
                if (!Columns.ContainsKey(formationSlotDef.Column))
                {
                    Columns.Add(formationSlotDef.Column, new List<FormationSlotDef>());
                }
                Columns[formationSlotDef.Column].Add(formationSlotDef);
            }
            // Sorting runs after all slots are added, so each column list is ordered by y whatever
            // the data order was.
            foreach (var keyValuePair in Columns)
            {
                keyValuePair.Value.Sort(SortVertically);
            }
        }

        /// <summary>
        /// Compares truncated y values, so slots at y 10.2 and 10.7 count as equal; the result is
        /// negative when a has the smaller y.
        /// </summary>
        protected int SortVertically(FormationSlotDef a, FormationSlotDef b)
        {
            return (int) a.Location.y - (int) b.Location.y;
        }

        /// <summary>
        /// Removes from targets, in place, every slot whose hero is found by slot ID and is not
        /// ForceHeroActive. Slots with no hero found, and slots with force-active heroes, stay.
        /// </summary>
        public void OnlyActive(ActiveCampaignData activeCampaign, HashSet<FormationSlotDef> targets)
        {
            targets.RemoveWhere(slot =>
            {
                var heroBySlotID = activeCampaign.HeroHandler.GetHeroBySlotID(slot.ID);
                return heroBySlotID != null && !heroBySlotID.ForceHeroActive;
            });
        }

        /// <summary>
        /// The key is a comma-separated string whose first part picks the rule and whose optional
        /// second part is an argument, for example "crusader,7". Layout rules read only this
        /// definition, while others consult the live formation's heroes. Several branches return
        /// deferred LINQ queries, so hero state is read when the caller enumerates, not when this
        /// method returns. Unknown names and rules that fail fall through to an empty sequence.
        /// </summary>
        public IEnumerable<FormationSlotDef> ProcessTargetsFromKey(Formation formation, string target, FormationSlotDef baseSlot,
            Dictionary<string, object> moreParams = null, TargetState state = null)
        {
            var source = target.Split(',');
            var targetName = source[0];

            switch (targetName)
            {
                case "self":
                    return baseSlot.ToSingleEnumerable();
                case "next_col":
                case "prev_col":
                case "col":
                {
                    // Lower column numbers are toward the front ("front_col" takes the minimum and
                    // "ahead" takes smaller columns), so "next_col" looks one column forward with
                    // offset -1 and "prev_col" one column back. A base slot in column -1 gets
                    // nothing.
                    var offset = 0;
                    if (target == "next_col")
                    {
                        offset = -1;
                    }
                    if (target == "prev_col")
                    {
                        offset = 1;
                    }
                    if (baseSlot.Column != -1)
                    {
                        return Slots.Where(slot => slot.Column == baseSlot.Column + offset);
                    }
                    break;
                }
                case "front_col":
                case "front_occupied_col":
                {
                    // Without the occupied filter every slot counts, so "front_col" gives the
                    // lowest-numbered column of the layout. With the filter, only slots holding a
                    // living non-escort hero count; if none do, minCol stays -1 and the result is
                    // empty.
                    IEnumerable<FormationSlotDef> enumerable = Slots;
                    if (target == "front_occupied_col")
                    {
                        enumerable = Slots.Where(s =>
                        {
                            var slot = formation.Slots[s.ID];
                            return slot.HasHero && !slot.GetHero().IsEscort && slot.GetHero().Alive;
                        });
                    }

                    var minCol = -1;
                    foreach (var slotDef in enumerable)
                    {
                        if (minCol == -1 || slotDef.Column < minCol)
                        {
                            minCol = slotDef.Column;
                        }
                    }

                    return enumerable.Where(s => s.Column == minCol);
                }
                case "next_two_col":
                    // Collects the two columns in front of the base slot; with base column 3 that
                    // is columns 2 and 1.
                    if (baseSlot.Column != -1)
                    {
                        var hashSet = new HashSet<FormationSlotDef>();
                        foreach (var formationSlotDef in Slots)
                        {
                            if (formationSlotDef.Column == baseSlot.Column - 1 ||
                                formationSlotDef.Column == baseSlot.Column - 2)
                            {
                                hashSet.Add(formationSlotDef);
                            }
                        }
                        return hashSet;
                    }
                    break;
                case "behind":
                case "ahead":
                {
                    // "behind" takes every slot in a strictly higher column and "ahead" every slot
                    // in a strictly lower one, so the base slot's own column is left out.
                    if (baseSlot.Column != -1)
                    {
                        var isBehind = source[0] == "behind";
                        var hashSet = new HashSet<FormationSlotDef>();
                        foreach (var formationSlotDef in Slots)
                        {
                            if ((isBehind && formationSlotDef.Column > baseSlot.Column) ||
                                (!isBehind && formationSlotDef.Column < baseSlot.Column))
                            {
                                hashSet.Add(formationSlotDef);
                            }
                        }
                        return hashSet;
                    }
                    break;
                }
                case "adj_behind":
                case "adj_ahead":
                {
                    // Only adjacent slots exactly one column back or forward qualify, so adjacent
                    // slots in the same column are dropped.
                    var behind = source[0] == "adj_behind";
                    return baseSlot.Adjacent.Select(SlotByID).Where(slot =>
                        (behind && slot.Column == baseSlot.Column + 1) ||
                        (!behind && slot.Column == baseSlot.Column - 1));
                }
                case "adj":
                    return baseSlot.Adjacent.Select(SlotByID);
                // The result is every slot that is neither adjacent to the base slot nor the base
                // slot itself.
                case "non_adj":
                {
                    var hashSet = new HashSet<FormationSlotDef>();
                    foreach (var id in baseSlot.Adjacent)
                    {
                        hashSet.Add(Slots[id]);
                    }
                    return Slots.Except(hashSet).Except(baseSlot.ToSingleEnumerable());
                }
                case "farthest_away":
                {
                    // Distances are hop counts through adjacency. Only slots holding a non-escort
                    // hero are candidates, and every candidate at the maximum distance is
                    // returned, so with distances A=1, B=2, C=2 both B and C are targets.
                    var slotDistances = GetSlotDistances(baseSlot);
                    var heroSlotDistances = slotDistances.Where(kvp =>
                    {
                        var slot = formation.GetSlotFromDef(kvp.Key);
                        return slot.HasHero && !slot.GetHero().IsEscort;
                    });
                        var farthest = heroSlotDistances.Max(kvp => kvp.Value);
                    
                    return heroSlotDistances.Where(kvp => kvp.Value == farthest).Select(kvp => kvp.Key);
                }
                case "crusaders_col":
                    // Expects "crusaders_col,<hero id>". A non-numeric id ends in an empty result,
                    // and an unbenched hero found by that id resolves to the whole column of the
                    // slot it sits in.
                    if (source.Length == 2)
                    {
                        int id2;
                        try
                        {
                            id2 = int.Parse(source[1]);
                        }
                        catch (FormatException)
                        {
                            break;
                        }
                        var heroByID = formation.ActiveCampaign.HeroHandler.GetHeroByID(id2);
                        if (heroByID != null && !heroByID.Benched)
                        {
                            var slotDef = formation.Slots[heroByID.SlotID].SlotDef;
                            return ProcessTargetsFromKey(formation, "col", slotDef);
                        }
                    }
                    break;
                case "have_zap_effect":
                {
                    // A slot is added once for each effect keyed "absorb_and_buff_dps_percent"
                    // whose source is the ShortCircuitAbility formation ability, not once per
                    // slot.
                    var withEffect = new List<FormationSlotDef>();

                    foreach (var formationSlotDef in Slots)
                    {
                        var formationSlot = formation.Slots[formationSlotDef.SlotID];
                        if (formationSlot.HasHero)
                        {
                            foreach (var effect in formationSlot.GetHero()
                                .Effects.GetEffectsByKeyWithParent("absorb_and_buff_dps_percent"))
                            {
                                CrusadersObjects.IfThis<FormationAbility>(effect.Source,
                                    ability =>
                                    {
                                        if (ability.Def.ID == ShortCircuitAbility)
                                        {
                                            withEffect.Add(formationSlotDef);
                                        }
                                    });
                            }
                        }
                    }
                    return withEffect;
                }
                // Returns the Slots list itself, not a copy.
                case "all":
                    return Slots;
                case "other":
                    // Yields every slot except the base slot.
                    return StupidReturnWithoutElement(Slots, baseSlot);
                case "by_tags":
                {
                    // "tags" may be a list, joined into one OR expression so that ["x","y"]
                    // becomes "(x)|(y)", or a string used directly as the expression.
                    if (moreParams == null || !moreParams.ContainsKey("tags"))
                    {
                        return Enumerable.Empty<FormationSlotDef>();
                    }

                    var tagExpression = string.Empty;
                    if (moreParams["tags"] is List<object>)
                    {
                        tagExpression = string.Join("|", SafeRead.ListString(moreParams, "tags", null, true).Select(tag => "(" + tag + ")").ToArray());
                    } else if (moreParams["tags"] is string)
                    {
                        tagExpression = (string)moreParams["tags"];
                    }

                    // An optional "targets" key narrows the pool by resolving that key from the
                    // same base slot, without passing moreParams or state on. The tag test then
                    // runs on heroes in that pool.
                    IEnumerable<FormationSlotDef> enumerable = Slots;
                    if (moreParams.ContainsKey("targets"))
                    {
                        enumerable = ProcessTargetsFromKey(formation,
                            SafeRead.GetString(moreParams, "targets"), baseSlot);
                    }
                    return enumerable.Select(formation.GetSlotFromDef).Where(slot =>
                        slot.HasHero &&
                        slot.GetHero()
                            .ParseTagExpressionIncludingDynamicTags(tagExpression, false)).Select(
                                slot => slot.SlotDef);
                }
                case "by_ids":
                {
                    // "ids" keeps heroes whose definition ID is listed and wins when both keys are
                    // present; "exclude_ids" keeps every hero not listed. Empty slots never match
                    // either filter.
                    if (moreParams == null)
                    {
                        return Enumerable.Empty<FormationSlotDef>();
                    }
                    if (moreParams.ContainsKey("ids"))
                    {
                        var ids = SafeRead.ListInt(moreParams, "ids", null, true);
                        return Slots.Select(formation.GetSlotFromDef).Where(slot =>
                            slot.HasHero && ids.Contains(slot.HeroDef.ID)).Select(
                                slot => slot.SlotDef);
                    }
                    if (moreParams.ContainsKey("exclude_ids"))
                    {
                        var excludeIds = SafeRead.ListInt(moreParams, "exclude_ids", null, true);
                        return Slots.Select(formation.GetSlotFromDef).Where(slot =>
                            slot.HasHero && !excludeIds.Contains(slot.HeroDef.ID)).Select(
                                slot => slot.SlotDef);
                    }
                    return Enumerable.Empty<FormationSlotDef>();
                }
                case "by_random_tag":
                {
                    if (moreParams == null || !moreParams.ContainsKey("tags"))
                    {
                        return Enumerable.Empty<FormationSlotDef>();
                    }
                    var tags = SafeRead.ListString(moreParams, "tags", null, true);
                    if (tags.Count == 0)
                    {
                        return Enumerable.Empty<FormationSlotDef>();
                    }
                    // Maps a random fraction onto a tag index, so 0.5 with three tags gives
                    // floor(1.5) = 1. A random value is drawn on every call, but an index already
                    // stored in state replaces it, so calls sharing that state reuse the same tag.
                    var index = (int)Math.Floor(Utils.RandomDouble()*tags.Count);
                    if (state != null && state.RandomTargetIndex != null)
                    {
                        index = state.RandomTargetIndex.Value;
                    }
                    var tagExpression = tags[index];
                    
                    if (state != null)
                    {
                        state.RandomTargetIndex = index;
                    }

                    return Slots.Select(formation.GetSlotFromDef).Where(slot =>
                        slot.HasHero &&
                        slot.GetHero()
                            .ParseTagExpressionIncludingDynamicTags(tagExpression, false)).Select(
                                slot => slot.SlotDef);
                }
                case "crusader":
                    // Expects "crusader,<hero id>". The hero is looked up through the game
                    // controller's user data, and only an unbenched hero yields its slot.
                    if (source.Length > 1)
                    {
                        var heroByID = formation.GameController.UserData.HeroHandler.GetHeroByID(int.Parse(source[1]));
                        if (heroByID != null && !heroByID.Benched)
                        {
                            return formation.Slots[heroByID.SlotID].SlotDef.ToSingleEnumerable();
                        }
                    }
                    return Enumerable.Empty<FormationSlotDef>();
                case "by_most_tags":
                {
                    // The four keys "target", "tag1", "tag2" and "tag_target" are all required;
                    // "ties_target_both" is optional and defaults to false.
                    if (moreParams == null)
                    {
                        return Enumerable.Empty<FormationSlotDef>();
                    }
                    if (!moreParams.ContainsKey("target"))
                    {
                        return Enumerable.Empty<FormationSlotDef>();
                    }
                    if (!moreParams.ContainsKey("tag1"))
                    {
                        return Enumerable.Empty<FormationSlotDef>();
                    }
                    if (!moreParams.ContainsKey("tag2"))
                    {
                        return Enumerable.Empty<FormationSlotDef>();
                    }
                    if (!moreParams.ContainsKey("tag_target"))
                    {
                        return Enumerable.Empty<FormationSlotDef>();
                    }
                    var targetKey = SafeRead.GetString(moreParams, "target");
                    var tagTargetKey = SafeRead.GetString(moreParams, "tag_target");
                    
                    var tag1 = SafeRead.GetString(moreParams, "tag1");
                    var tag2 = SafeRead.GetString(moreParams, "tag2");

                    var tiesTargetBoth = false;

                    if (moreParams.ContainsKey("ties_target_both"))
                    {
                        tiesTargetBoth = SafeRead.Bool(moreParams, "ties_target_both");
                    }

                    // Counts Crusader-type heroes in the "tag_target" pool that match each tag; a
                    // hero matching both tags adds to both counts. With counts 3 and 1, tag1 wins
                    // and only tag1 heroes in the "target" pool are returned.
                    var count1 = 0;
                    var count2 = 0;

                    foreach (var heroSlotDef in ProcessTargetsFromKey(formation, tagTargetKey, baseSlot))
                    {
                        var slot = formation.Slots[heroSlotDef.SlotID];
                        if (slot.HasHero && slot.GetHero().Type == Hero.HeroType.Crusader)
                        {
                            if (slot.GetHero().ParseTagExpressionIncludingDynamicTags(tag1, false))
                            {
                                count1++;
                            }
                            if (slot.GetHero().ParseTagExpressionIncludingDynamicTags(tag2, false))
                            {
                                count2++;
                            }
                        }
                    }

                    // A tie targets nothing unless ties are set to target both tags.
                    if (count1 == count2 && !tiesTargetBoth)
                    {
                        return Enumerable.Empty<FormationSlotDef>();
                    }

                    // Starts as the combined expression, which survives only on a tie, because
                    // either strict comparison below replaces it with the winning tag.
                    var tagExpression2 = "(" + tag1 + ")|(" + tag2 + ")";
                    if (count1 > count2)
                    {
                        tagExpression2 = tag1;
                    }
                    if (count2 > count1)
                    {
                        tagExpression2 = tag2;
                    }

                    // The counting above runs at once, while this final filter is deferred until
                    // the result is enumerated.
                    return
                        ProcessTargetsFromKey(formation, targetKey, baseSlot).Where(
                            slotDef =>
                            {
                                var slot = formation.Slots[slotDef.SlotID];
                                return slot.HasHero && slot.GetHero().Type == Hero.HeroType.Crusader &&
                                       slot.GetHero()
                                           .ParseTagExpressionIncludingDynamicTags(tagExpression2, false);
                            }
                            );
                }
                case "near_affected_crusader":
                {
                    // Both "effect_key" and "targets" are required.
                    if (moreParams == null)
                    {
                        return Enumerable.Empty<FormationSlotDef>();
                    }

                    if (!moreParams.ContainsKey("effect_key"))
                    {
                        return Enumerable.Empty<FormationSlotDef>();
                    }

                    if (!moreParams.ContainsKey("targets"))
                    {
                        return Enumerable.Empty<FormationSlotDef>();
                    }

                    var effectKey = SafeRead.GetString(moreParams, "effect_key");
                    var targetKeys = SafeRead.GetString(moreParams, "targets");

                    // For each hero carrying the effect, the "targets" key is resolved with that
                    // hero's slot as base. The set merges overlaps, so a slot reached from two
                    // affected heroes appears once.
                    var affectedCrusaders = new HashSet<FormationSlotDef>();

                    foreach (var slot in Slots)
                    {
                        var crusaderSlot = formation.Slots[slot.SlotID];
                        if (crusaderSlot.HasHero && crusaderSlot.GetHero().Effects.HasEffectWithParent(effectKey))
                        {
                            affectedCrusaders.AddRange(ProcessTargetsFromKey(formation, targetKeys, slot));
                        }
                    }

                    return affectedCrusaders;
                }
            }
            // Reached for unknown names and for rules that break out, such as a column rule on a
            // slot in column -1.
            return Enumerable.Empty<FormationSlotDef>();
        }

        /// <summary>
        /// Iterator that skips entries equal to baseSlot; nothing runs until the caller enumerates.
        /// </summary>
        private IEnumerable<FormationSlotDef> StupidReturnWithoutElement(List<FormationSlotDef> slots, FormationSlotDef baseSlot)
        {
            foreach (var slotDef in slots)
            {
                if (slotDef != baseSlot)
                {
                    yield return slotDef;
                }
            }
        }

        /// <summary>
        /// Finds the shortest hop count from baseSlot to every slot reachable through Adjacent, in
        /// the manner of Dijkstra with every edge costing one; slots that can't be reached are
        /// absent from the result. For a chain 0-1-2 starting at 0 the result is 0:0, 1:1, 2:2.
        /// </summary>
        public Dictionary<FormationSlotDef, int> GetSlotDistances(FormationSlotDef baseSlot)
        {
            var distances = new Dictionary<FormationSlotDef, int> { { baseSlot, 0 } };
            // Holds the unvisited slots; the base slot is removed first so its neighbours never
            // update it.
            var slots = new HashSet<FormationSlotDef>(Slots);
            slots.Remove(baseSlot);

            var current = baseSlot;

            while (current != null && distances.ContainsKey(current))
            {
                // Only unvisited neighbours are updated, each to the smaller of its known distance
                // and one more than the current slot's.
                foreach (var slot in current.Adjacent.Select(SlotByID).Where(slots.Contains))
                {
                    distances[slot] = !distances.ContainsKey(slot)
                        ? distances[current] + 1
                        : Math.Min(distances[slot], distances[current] + 1);
                }

                // The current slot is marked visited before the next one is chosen: the unvisited
                // slot with the smallest known distance. The loop ends once that choice yields
                // null.
                slots.Remove(current);
                
                current = slots.Where(distances.ContainsKey).MinItem(item => distances[item]);
            }

            return distances;
        }
    }
}
