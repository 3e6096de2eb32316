/*
 * Decides which areas a quest alters and builds the altered area definitions for them. ReadFrom
 * parses the replace mode, an optional list of area numbers and the detail overrides.
 * AppliesToArea tests an area against that mode, and GetAreaDefReplacement copies the given
 * definition, applies the overrides and caches the copy by area number.
 */
namespace CrusadersGame.GameChanges {
    using Engine.Utilities;
    using System.Collections.Generic;
    using CrusadersGame.Defs;

    /// <summary>
    /// Change that replaces areas with specific parameters.
    /// </summary>
    public class ChangeAreaQuest {
        private enum ReplaceType { All, NonBoss, Boss, Specific }

        private ReplaceType replaceType;
        private HashSet<int> specificAreas;
        private Dictionary<string, object> details = new Dictionary<string, object>();
        private bool specificAreasLoop = true;

        private Dictionary<int, AreaDef> areaDefsByArea = new Dictionary<int, AreaDef>();

        public ChangeAreaQuest(Dictionary<string, object> details = null) {
            if (details != null) ReadFrom(details);
        }

        public void ReadFrom(Dictionary<string, object> details) {
            // A missing or unrecognised value falls through default into the "areas" case, so the
            // mode becomes Specific.
            switch (SafeRead.GetString(details, "replace")) {
                default:
                case "areas":
                    replaceType = ReplaceType.Specific;
                    break;
                case "all":
                    replaceType = ReplaceType.All;
                    break;
                case "non_boss":
                    replaceType = ReplaceType.NonBoss;
                    break;
                case "boss":
                    replaceType = ReplaceType.Boss;
                    break;
            }
            // Only Specific mode builds the set; without an "areas" key it stays empty and no area
            // matches.
            if (replaceType == ReplaceType.Specific) {
                this.specificAreas = new HashSet<int>();
                if (details.ContainsKey("areas"))
                    this.specificAreas.AddRange(SafeRead.ListInt(details, "areas"));
            }
            // Without a "details" key the overrides stay an empty dictionary, so replacements are
            // plain copies.
            if (details.ContainsKey("details"))
                this.details = SafeRead.DictStrObj(details, "details");
        }

        public bool AppliesToArea(int level, int area, AreaDef def) {
            switch (this.replaceType) {
                case ReplaceType.All:
                    return true;
                case ReplaceType.NonBoss:
                    return !def.IsBossArea;
                case ReplaceType.Boss:
                    return def.IsBossArea;
                case ReplaceType.Specific:
                    // specificAreasLoop is private and set to true, and no code in this class
                    // changes it, so matching is done by area rather than by level.
                    if (specificAreasLoop)
                        return this.specificAreas.Contains(area);
                    else
                        return this.specificAreas.Contains(level);
                default:
                    return false;
            }
        }

        public AreaDef GetAreaDefReplacement(int area, AreaDef def) {
            // The cache is keyed only by area number, so the first definition passed for an area
            // wins and later calls return that copy even when given a different def.
            if (areaDefsByArea.ContainsKey(area))
                return areaDefsByArea[area];

            var newDef = new AreaDef();
            newDef.CopyFrom(def);
            newDef.ReadQuestDetails(details);

            areaDefsByArea[area] = newDef;
            return newDef;
        }
    }
}
