/*
 * Turns effect descriptions written with `$` placeholders into display text. An instance is set up
 * from an effect string (`InitFromEffectString`) or from a raw description
 * (`InitFromDescriptionString`), which fills a shared key/value `data` dictionary.
 * `GetDescription` then localizes the raw text and has `GetDescriptionInternal` scan it for
 * placeholders, handing each one to `MakeReplacement`. `MakeReplacement` reads `data`, the source
 * object, the controller's game state or static template tables, and returns the text for that
 * placeholder. Nested descriptions (random effects, target phrases, ingredient lists) are built as
 * sub-descriptions that inherit this instance's context and are rendered in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CrusadersGame.Defs;
using CrusadersGame.FormationAbilities;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;
using Engine.Utilities;

namespace CrusadersGame.Effects
{
    /// <summary>
    /// Lifecycle: construct, optionally add data, level infos or a target hero, call one Init
    /// method, then call GetDescription; calling GetDescription first throws. `usedParams` fills up
    /// only while a description is rendered.
    /// </summary>
    public class EffectDescription
    {
        /// <summary>
        /// Selects which description variant the effect definition supplies; Short also asks the
        /// time formatters in MakeReplacement for their compact form.
        /// </summary>
        public enum DescriptionType
        {
            Normal,
            Short,
            Bonus
        }
        /// <summary>
        /// Copied to sub-descriptions and passed to EffectDef.GetDescriptionString and the time
        /// formatters.
        /// </summary>
        protected DescriptionType type;
        /// <summary>
        /// Placeholder values keyed by name; Init methods, level replacement processing and AddData
        /// all write here, and MakeReplacement reads from it.
        /// </summary>
        private readonly Dictionary<string, object> data = new Dictionary<string, object>();
        private EffectDef def;
        private IEffectSource source;
        public string TargetName;
        public Hero TargetHero;
        public bool Plural;
        /// <summary>
        /// Multiplier for bonus-eligible numeric placeholders (see AdditionalBonusAppliedParams);
        /// sub-descriptions start back at 1 because the copy constructor does not copy it.
        /// </summary>
        public double Bonus = 1;
        /// <summary>
        /// Second multiplier on the same values, used by GetTotalDescription for stacked effects:
        /// amount 5 with AdditiveCount 3 renders as 15.
        /// </summary>
        public int AdditiveCount = 1;
        /// <summary>
        /// Keys, besides "amount", whose double values get scaled by Bonus and AdditiveCount; the
        /// copy constructor shares the parent's set object rather than copying it.
        /// </summary>
        public HashSet<string> AdditionalBonusAppliedParams;
        protected CrusadersGameController controller;
        /// <summary>
        /// Per-placeholder leveling info keyed by the data key it fills; created lazily by
        /// AddLevelReplacementInfo and null until then.
        /// </summary>
        private Dictionary<string, EffectLevelingParam> levelReplacementInfos;
        /// <summary>
        /// Leveling info that applies to every key; merged under each per-key entry before values
        /// are computed. Its LevelSource comes from the constructor's source.
        /// </summary>
        private EffectLevelingParam baseLevelReplacementInfo = new EffectLevelingParam {Info = null, Growth = null, LevelSource = null};

        /// <summary>
        /// Records every placeholder name rendered so far, for UsedParam queries.
        /// </summary>
        private readonly HashSet<string> usedParams = new HashSet<string>();

        /// <summary>
        /// Copy constructor used only through GetNewSubDescription: the child inherits context
        /// (controller, source, type, target, plural flag, data, level infos) but not Bonus,
        /// AdditiveCount, usedParams, inited or rawDescription, so it must be initialized again
        /// before rendering.
        /// </summary>
        private EffectDescription(EffectDescription parent)
        {
            controller = parent.controller;
            source = parent.source;
            type = parent.type;
            AdditionalBonusAppliedParams = parent.AdditionalBonusAppliedParams;
            Plural = parent.Plural;
            // The child has its own dictionary from the field initializer, filled through SetFrom
            // from the parent's entries, so later AddData calls on either side do not add keys to
            // the other.
            data.SetFrom(parent.data);
            def = parent.def;
            TargetName = parent.TargetName;
            TargetHero = parent.TargetHero;
            baseLevelReplacementInfo = parent.baseLevelReplacementInfo;
            // The per-key table is copied into a new Dictionary so AddLevelReplacementInfo on the
            // child leaves the parent's table unchanged.
            if (parent.levelReplacementInfos != null)
            {
                levelReplacementInfos = new Dictionary<string, EffectLevelingParam>(parent.levelReplacementInfos);
            }
        }

        /// <summary>
        /// With no source the base leveling info has no LevelSource; type defaults to Normal.
        /// </summary>
        public EffectDescription(CrusadersGameController controller, IEffectSource source = null, DescriptionType type = DescriptionType.Normal)
        {
            this.controller = controller;
            this.source = source;
            this.type = type;
            // A source that can report levels becomes the level source for every leveling
            // placeholder unless a merged per-key entry supplies its own.
            if (source is IEffectLevelSource)
            {
                baseLevelReplacementInfo.LevelSource = (IEffectLevelSource) source;
            }
        }

        /// <summary>
        /// Sets or overwrites one placeholder value; call before an Init method or GetDescription,
        /// since Init processing reads data at that time.
        /// </summary>
        public void AddData(string key, object d)
        {
            if (data.ContainsKey(key))
            {
                data.Remove(key);
            }
            data[key] = d;
        }

        public EffectDef Def
        {
            get
            {
                return def;
            }
        }

        public IEffectSource Source
        {
            get
            {
                return source;
            }
        }

        /// <summary>
        /// Passing false keeps an explicit TargetName (such as a custom phrase) while still
        /// recording the hero for hero-based lookups like buffed_heal; target must not be null when
        /// the name is updated.
        /// </summary>
        public void SetTargetHero(Hero target, bool updateTargetName = true)
        {
            TargetHero = target;
            if (updateTargetName)
            {
                TargetName = target.Def.Name;
            }
        }

        public CrusadersGameController Controller
        {
            get
            {
                return controller;
            }
        }

        /// <summary>
        /// A null key merges the info into the base entry shared by all keys; otherwise it is
        /// merged into the existing entry for that key, or stored new, using AddInfoFrom on the
        /// earlier entry.
        /// </summary>
        public void AddLevelReplacementInfo(string replacementKey, EffectLevelingParam levelParam)
        {
            if (replacementKey == null)
            {
                baseLevelReplacementInfo = baseLevelReplacementInfo.AddInfoFrom(levelParam);
            }
            else
            {
                if (levelReplacementInfos == null)
                {
                    levelReplacementInfos = new Dictionary<string, EffectLevelingParam>();
                }
                if (levelReplacementInfos.ContainsKey(replacementKey))
                {
                    levelParam = levelReplacementInfos[replacementKey].AddInfoFrom(levelParam);
                }
                levelReplacementInfos[replacementKey] = levelParam;
            }
        }

        /// <summary>
        /// Sub-descriptions share this instance's context so nested placeholders like $source
        /// resolve to the same target.
        /// </summary>
        public EffectDescription GetNewSubDescription()
        {
            return new EffectDescription(this);
        }

        /// <summary>
        /// Set by either Init method; GetDescription refuses to run without it.
        /// </summary>
        private bool inited;
        /// <summary>
        /// Builds the definition from an effect string, merges extra data, picks the raw
        /// description and fills leveling values; dataAmountOverridesKey requires additionalData to
        /// be non-null.
        /// </summary>
        public void InitFromEffectString(string effectString,
            Dictionary<string, object> additionalData = null, bool dataAmountOverridesKey = false)
        {
            inited = true;
            // Extra data goes in before the effect string is processed, since `data` is passed to
            // ProcessEffectStringAndData.
            data.SetFrom(additionalData);

            // figure out what the string level replacement is, if any
            string levelReplacementKey = null;
            // Only the first per-key entry decides the replacement key handed to the effect string
            // processor, so with several entries the result depends on dictionary order.
            if (levelReplacementInfos != null && levelReplacementInfos.Count > 0)
            {
                EffectLevelingParam levelingParam = levelReplacementInfos.Values.First();
                if (levelingParam.Info != null)
                {
                    levelReplacementKey = levelingParam.Info.ReplacementKey;
                }
            }
            EffectDef.EffectStringInfo info = EffectDef.ProcessEffectStringAndData(effectString, data, false, string.Empty, false, levelReplacementKey);
            def = info.EffectDef;
            // Puts the caller's "amount" back over whatever the effect string processing wrote,
            // read as a double.
            if (dataAmountOverridesKey && additionalData.ContainsKey("amount"))
            {
                data["amount"] = SafeRead.Double(additionalData, "amount");
            }
            // Definition-level bonus keys win; otherwise the effect's amount keys are used if
            // there are any; if neither exists, any set already inherited from a parent is kept.
            if (def.BonusKeys != null)
            {
                AdditionalBonusAppliedParams = new HashSet<string>(def.BonusKeys);
            }
            else if (EffectDef.GetAmountKeysForEffect(def.EffectKey).Count() > 0)
            {
                AdditionalBonusAppliedParams = new HashSet<string>(EffectDef.GetAmountKeysForEffect(def.EffectKey));
            }
            // A "mobile_desc" entry replaces the definition's description text entirely.
            if (additionalData != null && additionalData.ContainsKey("mobile_desc"))
            {
                rawDescription = SafeRead.GetString(additionalData, "mobile_desc");
            }
            else
            {
                rawDescription = def.GetDescriptionString(type);
            }

            // process leveling dynamic params as well
            if (levelReplacementInfos != null)
            {
                // Each key's value is computed from the base info merged with that key's info and
                // overwrites any value the effect string put in `data`; keys whose merged Info is
                // null are left untouched.
                foreach (string replacementKey in levelReplacementInfos.Keys)
                {
                    EffectLevelingParam effectParam = baseLevelReplacementInfo.AddInfoFrom(levelReplacementInfos[replacementKey]);
                    if (effectParam.Info != null)
                    {
                        data[replacementKey] = effectParam.Info.GetValueAsParamObject(effectParam.LevelSource, effectParam.Growth);
                    }
                }
            }

            // Area-default effects always read as applying to "all Monsters", overriding any
            // TargetName set before.
            switch (info.EffectDef.Owner)
            {
                case EffectDef.EffectOwner.AreaDefault:
                    TargetName = "all Monsters";
                    break;
            }
        }

        /// <summary>
        /// Uses a caller-supplied description template instead of an effect definition, so `def`
        /// stays as inherited (null on a fresh instance) and AdditionalBonusAppliedParams is not
        /// recomputed.
        /// </summary>
        public void InitFromDescriptionString(string rawDescription, Dictionary<string, object> additionalData = null)
        {
            inited = true;
            data.SetFrom(additionalData);
            // Leveling values are filled the same way as in InitFromEffectString, after the extra
            // data, so they win over it.
            this.rawDescription = rawDescription;

            // process leveling dynamic params as well
            if (levelReplacementInfos != null)
            {
                foreach (string replacementKey in levelReplacementInfos.Keys)
                {
                    EffectLevelingParam effectParam = baseLevelReplacementInfo.AddInfoFrom(levelReplacementInfos[replacementKey]);
                    if (effectParam.Info != null)
                    {
                        data[replacementKey] = effectParam.Info.GetValueAsParamObject(effectParam.LevelSource, effectParam.Growth);
                    }
                }
            }
        }

        protected string rawDescription;
        /// <summary>
        /// Localizes the stored raw text first, then substitutes placeholders in the localized
        /// text.
        /// </summary>
        public string GetDescription()
        {
            if (!inited)
            {
                throw new Exception("Please call an InitXXXXX function on this EffectDescription first!");
            }
            string desc = CrusadersGameDataSet.LocalizeString(rawDescription);
            return GetDescriptionInternal(desc);
        }

        /// <summary>
        /// Three alternatives: `$$` (escaped dollar, group 1), `$(...)` with any text but `)`
        /// inside (group 2), and `$word` of letters, digits and underscores (group 3).
        /// </summary>
        private static Regex replacementRegex = new Regex(@"(\$\$)|(\$\([^\)]+\))|(\$\w+)");
        /// <summary>
        /// Matches a trailing "___" plus digits, the indexed form of a key such as "amount___2".
        /// </summary>
        private static Regex RemoveIndexPropertyForDescription = new Regex(@"___\d+$");
        /// <summary>
        /// Walks the text left to right, copying literal runs and replacing each placeholder
        /// through MakeReplacement; e.g. "Deals $amount damage$$" with amount 10 becomes "Deals 10
        /// damage$".
        /// </summary>
        private string GetDescriptionInternal(string desc)
        {
            string newDescription = string.Empty;

            int lastSubStrIndex = 0;
            // Each pass either consumes one match or copies the rest and ends, so the loop
            // terminates; an empty input returns an empty string.
            while(lastSubStrIndex < desc.Length)
            {
                Match match = replacementRegex.Match(desc, lastSubStrIndex);
                if (match.Success)
                {
                    // Copies the literal text between the previous match and this one.
                    newDescription += desc.Substring(lastSubStrIndex, match.Index - lastSubStrIndex);

                    if (match.Groups.Count == 4)
                    {
                        // `$$` emits a single `$` and performs no lookup.
                        if (match.Groups[1].Success)
                        {
                            newDescription += "$";
                        }
                        else
                        {
                            string replace = string.Empty;

                            if (match.Groups[2].Success)
                            {
                                // Strips the leading "$(" and trailing ")": "$(hero_name param0)"
                                // gives "hero_name param0", which MakeReplacement splits into two
                                // words.
                                replace = match.Groups[2].Value.Substring(2, match.Groups[2].Value.Length - 3);
                            }
                            else if (match.Groups[3].Success)
                            {
                                // Strips the leading "$": "$source" gives "source".
                                replace = match.Groups[3].Value.Substring(1);
                            }

                            newDescription += MakeReplacement(replace);
                        }
                    }

                    // Resume scanning just after this placeholder so replaced text is never
                    // rescanned.
                    lastSubStrIndex = match.Index + match.Value.Length;
                }
                else
                {
                    newDescription += desc.Substring(lastSubStrIndex);
                    lastSubStrIndex = desc.Length;
                }
            }

            // `^` in the templates marks a line break; it is converted after substitution, so `^`
            // characters in substituted values also become newlines.
            return newDescription.Replace('^', '\n');
        }

        /// <summary>
        /// Renders a suffix template against a copy of this instance's data with a different
        /// AdditiveCount; the suffix is used as given, without localization.
        /// </summary>
        public string GetTotalDescription(string suffix, int additiveCount)
        {
            EffectDescription totalEffect = GetNewSubDescription();

            totalEffect.AdditiveCount = additiveCount;
            // Passing this instance's data again re-applies it and recomputes leveling values on
            // the copy.
            totalEffect.InitFromDescriptionString(suffix, data);
            // Called directly on the suffix rather than through GetDescription, so the copy's
            // localized rawDescription is not what gets rendered.
            return totalEffect.GetDescriptionInternal(suffix);
        }

        /// <summary>
        /// Resolves one placeholder body: a single word is a special name or a data key; two words
        /// are a formatter name followed by a data key; anything else, or any unknown name, comes
        /// back upper-cased so it is visible in the text.
        /// </summary>
        private string MakeReplacement(string replace)
        {
            // The full body is recorded, including two-word bodies such as "hero_name param0".
            usedParams.Add(replace);

            string[] split = replace.Split(' ');
            if (split.Length == 1)
            {
                switch (replace)
                {
                    // Plural suffix: "$s" renders "s" only when Plural is set, so "Crusader$s"
                    // reads "Crusaders" or "Crusader".
                    case "s":
                    case "'s":
                        return Plural ? replace : string.Empty;
                    // Inverse suffix with the leading "!" dropped: "$(!s)" renders "s" only when
                    // Plural is false.
                    case "!s":
                    case "!'s":
                        return Plural ? string.Empty : replace.Substring(1);

                    case "idols":
                        return Utils.FormatNumber(controller.UserData.ResetHandler.CalculateResetIdols());
                    case "hero_levels":
                        return Utils.FormatNumber(controller.UserData.StatHandler.CountHeroLevels());
                    case "levels_per_idol":
                        return Utils.FormatNumber(controller.UserData.ResetHandler.LevelsPerResetCurrency);
                    // An explicit TargetName wins; otherwise the text depends on what kind of
                    // object the source is, ending at a visible marker if none fits.
                    case "source":
                    case "target":
                        if (TargetName != null)
                        {
                            return TargetName;
                        }
                        if (CrusadersObjects.IsThis<Hero>(source))
                        {
                            return CrusadersObjects.GetThisAs<Hero>(source).Def.Name;
                        }
                        if (CrusadersObjects.IsThis<Monster>(source))
                        {
                            return "this monster";
                        }
                        if (CrusadersObjects.IsThis<Area>(source))
                        {
                            return "all monsters";
                        }
                        return "UNKNOWN_TARGET";
                    // Builds phrases like "are 3"; when several keys exist, less_than beats
                    // greater_than, which beats amount, because later checks overwrite
                    // checkString.
                    case "count_req_desc":
                    case "count_req_desc_only":
                        // this is for "when there are x heroes in the formation" descriptions
                        string checkString = null;
                        if (data.ContainsKey("amount"))
                        {
                            checkString = "amount";
                        }
                        if (data.ContainsKey("greater_than"))
                        {
                            checkString = "greater_than";
                        }
                        if (data.ContainsKey("less_than"))
                        {
                            checkString = "less_than";
                        }
                        if (checkString == null)
                        {
                            return "are SOME NUMBER";
                        }
                        int amount = SafeRead.Int(data, checkString);
                        // Counts of 1 or less take the singular text define; the "_only" variants
                        // apply only to plain "amount" with count_req_desc_only.
                        string areOrIs = amount <= 1 ? "is" : "are";
                        if (checkString == "amount" && replace == "count_req_desc_only")
                        {
                            areOrIs = amount <= 1 ? "is_only" : "are_only";
                        }
                        // Converts exclusive bounds to inclusive ones: greater_than 3 gives "are
                        // 4" plus the "or_more" text, less_than 3 gives "are 2" plus "or_fewer".
                        int num = amount;
                        if (checkString == "greater_than")
                        {
                            num += 1;
                        }
                        if (checkString == "less_than")
                        {
                            num -= 1;
                        }

                        string orWord = string.Empty;
                        if (checkString == "greater_than")
                        {
                            orWord = " " + CrusadersGameDataSet.Instance.GetTextDefineByKey("or_more");
                        }
                        if (checkString == "less_than")
                        {
                            orWord = " " + CrusadersGameDataSet.Instance.GetTextDefineByKey("or_fewer");
                        }
                        string tagDescription = string.Empty;
                        // An optional tag expression is described and appended so the count reads
                        // as counting only matching Crusaders.
                        if (data.ContainsKey("satisfies_tag_exp"))
                        {
                            tagDescription = " " + TagParser.Describe(SafeRead.GetString(data, "satisfies_tag_exp"));
                        }
                        return CrusadersGameDataSet.Instance.GetTextDefineByKey(areOrIs) + " " + num + orWord + tagDescription;
                    // A flag counts only when present and equal to 1; the flags map to words
                    // joined by GetListString.
                    case "disabled_properties":
                        List<string> disabledProperties = new List<string>();
                        bool dpsDisabled = false;
                        bool skillsDisabled = false;
                        bool abilitiesDisabled = false;
                        bool equipmentDisabled = false;
                        if (data.ContainsKey("dps_flag") && SafeRead.Int(data, "dps_flag") == 1)
                        {
                            dpsDisabled = true;
                        }
                        if (data.ContainsKey("skill_flag") && SafeRead.Int(data, "skill_flag") == 1)
                        {
                            skillsDisabled = true;
                        }
                        if (data.ContainsKey("formation_ability_flag") && SafeRead.Int(data, "formation_ability_flag") == 1)
                        {
                            abilitiesDisabled = true;
                        }
                        if (data.ContainsKey("equipment_flag") && SafeRead.Int(data, "equipment_flag") == 1)
                        {
                            equipmentDisabled = true;
                        }

                        if (dpsDisabled)
                        {
                            disabledProperties.Add(CrusadersGameDataSet.Instance.GetTextDefineByKey("dps"));
                        }
                        // Skills and formation abilities disabled together collapse into the
                        // single "upgrades" word instead of two entries.
                        if (skillsDisabled && abilitiesDisabled)
                        {
                            disabledProperties.Add(CrusadersGameDataSet.Instance.GetTextDefineByKey("upgrades"));
                        }
                        else if (skillsDisabled)
                        {
                            disabledProperties.Add(CrusadersGameDataSet.Instance.GetTextDefineByKey("skills"));
                        }
                        else if (abilitiesDisabled)
                        {
                            disabledProperties.Add(CrusadersGameDataSet.Instance.GetTextDefineByKey("formation_abilities"));
                        }
                        if (equipmentDisabled)
                        {
                            disabledProperties.Add("Equipment");
                        }

                        return CrusadersUtils.GetListString(disabledProperties.ToArray());

                    // A positive bonus is shown as a percentage, e.g. 15 gives "current_bonus
                    // text: 15%".
                    case "current_storm_rider_bonus":
                        double bonusAmount = controller.ActiveCampaignData.UserData.AbilityHandler.GetCurrentStormRiderBonus();
                        if (bonusAmount > 0)
                        {
                            string str = CrusadersGameDataSet.Instance.GetTextDefineByKey("current_bonus") + ": " + bonusAmount + "%";
                            // When "will_replace_newlines" is true the bonus goes inline in
                            // parentheses; otherwise it starts a new paragraph with two newlines.
                            if (data.ContainsKey("will_replace_newlines") && SafeRead.Bool(data, "will_replace_newlines"))
                            {
                                return " (" + str + ")";
                            }
                            return "\n\n" + str;
                        }
                        // With no positive bonus the upper-cased placeholder name is returned.
                        return replace.ToUpper();

                    case "idols_bonus_text":
                        return controller.UserData.ResetHandler.GetIdolsBonusString();
                    case "idols_buff_bonus_text":
                        return controller.UserData.ResetHandler.GetIdolsBuffBonusString();
                    case "idols_time_bonus_text":
                        return controller.UserData.ResetHandler.GetIdolsTimeBonusString();
                    case "bonus_boss_idols_text":
                        return controller.UserData.ResetHandler.GetBonusBossIdolsString();
                    case "idols_debuff_text":
                        return controller.UserData.ResetHandler.GetIdolsDebuffString();

                    // Each entry is an effect string or a dictionary holding "effect_string"; each
                    // is rendered through its own sub-description and all are joined with "or".
                    case "random_effect_list":
                        if (data.ContainsKey("random_effects") && (data["random_effects"] is List<object>))
                        {
                            List<string> result = new List<string>();
                            List<object> randEffectObjectList = (List<object>)data["random_effects"];
                            for (int i = 0; i < randEffectObjectList.Count; i++)
                            {
                                string str = string.Empty;
                                if (randEffectObjectList[i] is string)
                                {
                                    str = (string)randEffectObjectList[i];
                                }

                                if (randEffectObjectList[i] is Dictionary<string, object>)
                                {
                                    Dictionary<string, object> dict = (Dictionary<string, object>)randEffectObjectList[i];
                                    if (dict.ContainsKey("effect_string"))
                                    {
                                        str = SafeRead.GetString(dict, "effect_string");
                                    }
                                }
                                EffectDescription randEffectDesc = GetNewSubDescription();
                                // The copied parent data still holds the list being iterated and
                                // its effect string, so both are removed before the nested init.
                                randEffectDesc.data.Remove("effect_string");
                                randEffectDesc.data.Remove("random_effects");
                                randEffectDesc.InitFromEffectString(str);
                                result.Add(randEffectDesc.GetDescription());
                            }
                            return CrusadersUtils.GetListString(result.ToArray(), CrusadersUtils.ListType.Or);
                        }
                        return "NO RANDOM EFFECTS";
                    // Expects "condition" as comma-separated text whose first field is the type;
                    // "monsters_killed,<monster id>,<count>" fills the monster name and count into
                    // a text define.
                    case "monster_condition_desc":
                        if (data.ContainsKey("condition"))
                        {
                            string condition = SafeRead.GetString(data, "condition");
                            // Later fields are parsed with int.Parse, so they must be integers.
                            string[] parts = condition.Split(',');
                            string conditionType = parts[0];
                            string[] conditionParts = parts.Skip(1).ToArray();

                            switch (conditionType)
                            {
                                case "monsters_killed":
                                    int monsterId = int.Parse(conditionParts[0]);
                                    int killCount = int.Parse(conditionParts[1]);
                                    MonsterDef monsterDef = CrusadersGameDataSet.Instance.GetMonsterDefByID(monsterId);
                                    string monsterName = monsterDef != null ? monsterDef.Name : "UNKNOWN MONSTER";
                                    string desc = CrusadersGameDataSet.Instance.GetTextDefineByKey("monsters_killed_desc");

                                    return desc.Replace("$(monster_name)", monsterName).Replace("$(amount)", string.Empty + killCount);
                            }
                            return "UNKNOWN CONDITION";
                        }
                        return "NO CONDITION";
                    case "monster_name":
                        // split always has one element here, because this branch only runs for
                        // single-word placeholders, so the monster id is read from the data entry
                        // named by the placeholder itself.
                        if (data.ContainsKey(split[0]))
                        {
                            int id = SafeRead.Int(data, split[0]);
                            MonsterDef def = CrusadersGameDataSet.Instance.GetMonsterDefByID(id);
                            if (def != null)
                            {
                                return def.Name;
                            }
                        }
                        return "UNKNOWN MONSTER";

                    // Returns the source hero's name, or the fallback text when the source is not
                    // a hero.
                    case "source_hero":
                        {
                            Hero sourceHero = CrusadersObjects.GetThisAs<Hero>(source);
                            if (sourceHero != null)
                            {
                                return sourceHero.Def.Name;
                            }
                            return "UNKNOWN HERO";
                        }

                    // Renders the nested "apply_effect" dictionary as its own effect description
                    // aimed at a random monster.
                    case "effect_random_monster_desc":
                        if (data.ContainsKey("apply_effect"))
                        {
                            Dictionary<string, object> effectInfo = SafeRead.DictStrObj(data, "apply_effect");
                            EffectDescription effectDesc = GetNewSubDescription();
                            string str = SafeRead.GetString(effectInfo, "effect_string");
                            effectDesc.InitFromEffectString(str, effectInfo);
                            // Set after init so it overrides any target name the nested init would
                            // have chosen.
                            effectDesc.TargetName = "a random monster";
                            return effectDesc.GetDescription();
                        }
                        return "UNKNOWN EFFECT";
                    // The base "for_time" seconds are multiplied by the formation ability's
                    // duration buffs when the source is a formation ability, then floored and
                    // formatted.
                    case "buffed_effect_time":
                        if (data.ContainsKey("for_time"))
                        {
                            double time = SafeRead.Double(data, "for_time");
                            FormationAbilityDef def = CrusadersObjects.GetThisAs<FormationAbilityDef>(source);
                            if (def != null)
                            {
                                EffectCollection effects =
                                    controller.ActiveCampaignData.FormationAbilityBuffs.GetEffectsByDefID(def.ID, true).Effects;
                                time = effects.GetSingleEffectValue("buff_formation_ability_effect_times", null, time, EffectCombineMode.Multiplicative,
                                    new EffectQueryParams(controller, false, true, true, false, true));
                            }
                            return Utils.FormatTime2((int)Math.Floor(time), Utils.TimeResolution.Seconds, type == DescriptionType.Short,
                                2);
                        }
                        return "UNKNOWN TIME";
                    // These chance and damage cases return the area-effect-adjusted value
                    // unformatted.
                    case "buffed_explosion_chance":
                        if (data.ContainsKey("chance"))
                        {
                            return string.Empty + controller.Area.Effects.GetEffectValue("monster_explodes_chance_mod",
                                SafeRead.Double(data, "chance"),
                                new EffectQueryParams(controller, false, true, true, false, true));
                        }
                        return "UNKNOWN CHANCE";
                    case "buffed_explosion_damage":
                        if (data.ContainsKey("damage"))
                        {
                            return string.Empty + controller.Area.Effects.GetEffectValue("monster_explodes_damage_mod",
                                SafeRead.Double(data, "damage"),
                                new EffectQueryParams(controller, false, true, true, false, true));
                        }
                        return "UNKNOWN DAMAGE";
                    // Adjusted by the source hero's own effects; the fallback text is used when
                    // the source is not a hero.
                    case "buffed_extra_gold_chance":
                        Hero buffedHero = CrusadersObjects.GetThisAs<Hero>(source);
                        if (buffedHero != null)
                        {
                            return string.Empty + buffedHero.Effects.GetEffectValue(
                                "extra_gold_chance_mod", SafeRead.Double(data, "chance"),
                                new EffectQueryParams(controller, false, true, true, false, true));
                        }
                        return "UNKNOWN SOURCE";
                    // Multiplicative starting from 1, so a gold bonus of 1.25 adds "Increases all
                    // Gold found by 25%"; a value of 1 or less adds nothing and yields empty text.
                    case "more_storm_rider_effects":
                        List<string> effectsStrs = new List<string>();
                        IEffectOwner abilityBuffs = controller.UserData.AbilityHandler.AbilityBuffs.GetEffectsByDefID(AbilityDef.AbilityStormRider);
                        double goldBonus = abilityBuffs.Effects.GetSingleEffectValue(
                            "storm_rider_gold_bonus", null,
                            1, EffectCombineMode.Multiplicative,
                            new EffectQueryParams(controller, false, true, true, false, true));
                        if (goldBonus > 1)
                        {
                            effectsStrs.Add("Increases all Gold found by " + Math.Round((goldBonus - 1) * 100) + "%");
                        }
                        if (effectsStrs.Count == 0)
                        {
                            return string.Empty;
                        }
                        // One phrase is joined with " and " so it can continue the sentence before
                        // it.
                        if (effectsStrs.Count == 1)
                        {
                            return " and " + effectsStrs[0];
                        }
                        return ", " + CrusadersUtils.GetListString(effectsStrs.ToArray());
                    // Produces "X is" or "X, Y and Z are"; when several keys exist, "ids" beats
                    // "all", which beats "any", and a single id always uses "is".
                    case "general_any_all_crusaders_are":
                        string key = null;
                        string isAre = "is";
                        CrusadersUtils.ListType listType = CrusadersUtils.ListType.Or;
                        if (data.ContainsKey("any"))
                        {
                            key = "any";
                        }
                        if (data.ContainsKey("all"))
                        {
                            key = "all";
                            isAre = "are";
                            listType = CrusadersUtils.ListType.And;
                        }
                        // "ids" and "all" lists are joined with "and"; "any" keeps the "or" join
                        // and "is".
                        if (data.ContainsKey("ids"))
                        {
                            key = "ids";
                            isAre = "are";
                            listType = CrusadersUtils.ListType.And;
                        }
                        if (key != null)
                        {
                            List<int> crusaderIds = SafeRead.ListInt(data, key);
                            string[] crusaderNames = new string[crusaderIds.Count];
                            for (int i = 0; i < crusaderIds.Count; i++)
                            {
                                crusaderNames[i] = CrusadersGameDataSet.Instance.GetHeroDefByID(crusaderIds[i]).Name;
                            }
                            if (crusaderIds.Count == 1)
                            {
                                isAre = "is";
                            }
                            return CrusadersUtils.GetListString(crusaderNames, listType) + " " + isAre;
                        }
                        return "a Crusader is";
                    // Falls back to a generic phrase when the source is not a formation ability
                    // definition.
                    case "parent_formation_ability":
                        FormationAbilityDef aDef = CrusadersObjects.GetThisAs<FormationAbilityDef>(source);
                        if (aDef != null)
                        {
                            return aDef.Name;
                        }
                        return "the Formation Ability";
                    // Uses the ability's global timer if it has one, else the first effect timer
                    // that has one; without either the placeholder reads "UNKNOWN TIME".
                    case "buffed_formation_ability_time":
                        FormationAbilityDef faDef = CrusadersObjects.GetThisAs<FormationAbilityDef>(source);
                        if (faDef == null || controller == null)
                        {
                            return "UNKNOWN TIME";
                        }
                        FormationAbilityTimerInfo timer = faDef.GlobalTimerInfo;
                        if (timer == null || !timer.HasTimer)
                        {
                            foreach (FormationAbilityEffectDef effect in faDef.Effects)
                            {
                                if (effect.TimerInfo != null && effect.TimerInfo.HasTimer)
                                {
                                    timer = effect.TimerInfo;
                                    break;
                                }
                            }
                        }
                        if (timer == null || !timer.HasTimer)
                        {
                            return "UNKNOWN TIME";
                        }

                        return timer.Describe(controller);
                    // Any amount other than exactly 1, including 0, uses the plural word; a
                    // missing amount uses the singular.
                    case "pluralize_shots":
                        if (data.ContainsKey("amount") && SafeRead.Double(data, "amount") != 1)
                        {
                            return CrusadersGameDataSet.Instance.GetTextDefineByKey("word_shots");
                        }
                        return CrusadersGameDataSet.Instance.GetTextDefineByKey("word_shot");
                    // Full stacked value: amount 10, Bonus 1, AdditiveCount 1 and max_stacks 5
                    // give 50.
                    case "max_stacks_amount":
                        if (data.ContainsKey("amount") && data.ContainsKey("max_stacks"))
                        {
                            return string.Empty + (SafeRead.Double(data, "amount") * Bonus * AdditiveCount * SafeRead.Int(data, "max_stacks"));
                        }
                        return "MAX_STACKS_AMOUNT";
                    // Appends ", up to N%" only when a limit is present, so templates can place it
                    // unconditionally.
                    case "limit_desc":
                        if (data.ContainsKey("limit"))
                        {
                            return ", up to " + SafeRead.Double(data, "limit") + "%";
                        }
                        return string.Empty;
                    // Lists the ingredients of the first effect keyed "pick_random_effect" that
                    // has a "random_effects" list, plus any extra effects the ability supplies,
                    // one line per ingredient.
                    case "active_casey_stew_ingredients":
                        {
                            FormationAbilityDef abilityDef = CrusadersObjects.GetThisAs<FormationAbilityDef>(source);
                            if (abilityDef != null)
                            {
                                foreach (FormationAbilityEffectDef effectDef in abilityDef.Effects)
                                {
                                    if (effectDef.EffectKey == "pick_random_effect" && effectDef.Data.ContainsKey("random_effects"))
                                    {
                                        List<Dictionary<string, object>> effects = SafeRead.ListDictStrObj(effectDef.Data, "random_effects");
                                        // AddRange changes the list SafeRead returned, which is
                                        // then iterated below.
                                        effects.AddRange(abilityDef.GetAdditionalRandomEffects(controller));

                                        string description = "\n\nCurrent Ingredients:";
                                        foreach (Dictionary<string, object> effect in effects)
                                        {
                                            Dictionary<string, object> extraData = new Dictionary<string, object>();
                                            if (effect.ContainsKey("details"))
                                            {
                                                extraData.AddRange(SafeRead.DictStrObj(effect, "details"));
                                            }
                                            EffectDescription effectDesc = GetNewSubDescription();
                                            // Sub-descriptions reset Bonus to 1, so this
                                            // description's Bonus is passed on explicitly unless
                                            // the ingredient's "no_ability_bonus" is true.
                                            if (!extraData.ContainsKey("no_ability_bonus") ||
                                                !SafeRead.Bool(extraData, "no_ability_bonus"))
                                            {
                                                effectDesc.Bonus = Bonus;
                                            }
                                            effectDesc.InitFromEffectString(SafeRead.GetString(effect, "effect_string"), extraData);
                                            // Each line reads "- Name: description", or "-
                                            // description" when no "ingredient_name" is given.
                                            description += "\n- " + (!extraData.ContainsKey("ingredient_name") ? string.Empty : SafeRead.GetString(extraData, "ingredient_name") + ": ") + effectDesc.GetDescription();
                                        }
                                        return description;
                                    }
                                }
                            }
                            return string.Empty;
                        }
                }
                // Any other single word is a data key; a missing key falls through to the
                // upper-cased name.
                if (data.ContainsKey(replace))
                {
                    // Indexed keys such as "amount___2" are checked as "amount" so every indexed
                    // copy gets the same bonus treatment.
                    string noDigitIndicatorReplacement = RemoveIndexPropertyForDescription.Replace(replace, match => string.Empty);
                    // Only double values are scaled, e.g. amount 25 with Bonus 1.5 and
                    // AdditiveCount 2 renders "75"; ints and other types print unscaled.
                    if (noDigitIndicatorReplacement == "amount" || (AdditionalBonusAppliedParams != null && AdditionalBonusAppliedParams.Contains(noDigitIndicatorReplacement)))
                    {
                        if (data[replace] is double)
                        {
                            double value = SafeRead.Double(data, replace);
                            return (value * Bonus * AdditiveCount).ToString();
                        }
                    }
                    return data[replace].ToString();
                }
                // Visible marker for a placeholder with no matching data, e.g. "$foo" renders
                // "FOO".
                return replace.ToUpper();
            }
            // Two-word form: the first word picks the formatter and the second names the data key
            // it reads.
            if (split.Length == 2)
            {
                // Both words are recorded so UsedParam reports the data key as used.
                usedParams.Add(split[0]);
                usedParams.Add(split[1]);
                switch (split[0])
                {
                    // Seconds to minutes: 90 gives "1.5".
                    case "minutes":
                        return string.Empty + (SafeRead.Double(data, split[1]) / 60);
                    case "time_str":
                        return Utils.FormatTime2(SafeRead.Int(data, split[1]), Utils.TimeResolution.Seconds, type == DescriptionType.Short,
                            2);
                    // Multiplies the current idle gold rate by the stored number of seconds and
                    // formats it as a big number.
                    case "time_gold":
                        return
                            Utils.FormatBigNumber(
                                controller.ActiveCampaignData.CalculateIdleGoldRate(1, false) *
                                SafeRead.Int(data, split[1]), false);
                    // Looks up the formation ability by id, then the hero it belongs to; only a
                    // missing hero falls back to "NO NAME".
                    case "formation_ability_owner_name":
                        int heroID = CrusadersGameDataSet.Instance.GetFormationAbilityDefByID(SafeRead.Int(data, split[1])).HeroID;
                        HeroDef def = CrusadersGameDataSet.Instance.GetHeroDefByID(heroID);
                        if (def != null)
                        {
                            return def.Name;
                        }
                        return "NO NAME";
                    // Base seconds are multiplied by the formation ability's duration buffs, then
                    // shown as minutes.
                    case "duration_buffed_minutes":
                        if (CrusadersObjects.IsThis<FormationAbilityDef>(source))
                        {
                            FormationAbilityDef faDef = CrusadersObjects.GetThisAs<FormationAbilityDef>(source);
                            EffectCollection effects =
                                controller.ActiveCampaignData.FormationAbilityBuffs.GetEffectsByDefID(faDef.ID, true).Effects;
                            double time = effects.GetSingleEffectValue("increase_formation_abilities_effect_duration", null,
                                SafeRead.Double(data, split[1]), EffectCombineMode.Multiplicative,
                                new EffectQueryParams(controller, false, true, true, false, true));
                            return string.Empty + (time / 60);
                        }
                        return "NO_FORMATION_ABILITY";
                    case "formation_ability_name":
                        return CrusadersGameDataSet.Instance.GetFormationAbilityDefByID(SafeRead.Int(data, split[1])).Name;
                    // Missing ids render "NONE"; one or zero names take the singular "ability"
                    // define, more take "abilities".
                    case "formation_ability_names":
                        List<int> ids = SafeRead.ListInt(data, split[1]);
                        string[] names = ids.Select(id =>
                        {
                            FormationAbilityDef definition = CrusadersGameDataSet.Instance.GetFormationAbilityDefByID(id);
                            if (definition == null)
                            {
                                return "NONE";
                            }
                            return definition.Name;
                        }).ToArray();
                        string singularPlural = CrusadersGameDataSet.Instance.GetTextDefineByKey(names.Length <= 1 ? "ability" : "abilities");
                        return CrusadersUtils.GetListString(names, CrusadersUtils.ListType.And) + " " + singularPlural;
                    case "ability_name":
                        int abilityID = SafeRead.Int(data, split[1]);
                        return CrusadersGameDataSet.Instance.GetAbilityDefByID(abilityID).Name;
                    case "upgrade_name":
                        int upgradeID = SafeRead.Int(data, split[1]);
                        return CrusadersGameDataSet.Instance.GetUpgradeDefByID(upgradeID).Name;
                    // Ids are mapped to upgrade names and joined with "and".
                    case "upgrade_names":
                        string[] upgradeNames = SafeRead.ListInt(data, split[1]).Select<int, UpgradeDef>(CrusadersGameDataSet.Instance.GetUpgradeDefByID)
                            .Select(upgrade => upgrade.Name)
                            .ToArray();
                        return CrusadersUtils.GetListString(upgradeNames, CrusadersUtils.ListType.And);
                    // The value may be a list, whose first element is used, or a single number;
                    // either way it is looked up as an upgrade id, and an upgrade whose HeroID is
                    // 0 counts as having no hero.
                    case "upgrade_hero":
                        if (data.ContainsKey(split[1]))
                        {
                            int? heroId = null;
                            object idsObj = data[split[1]];
                            if (idsObj is List<int> || idsObj is List<object>)
                            {
                                List<int> upgradeIDs = SafeRead.ListInt(data, split[1]);
                                if (upgradeIDs.Count > 0)
                                {
                                    heroId = upgradeIDs[0];
                                }
                            }
                            else
                            {
                                heroId = SafeRead.Int(data, split[1]);
                            }
                            if (heroId != null)
                            {
                                UpgradeDef upgradeDef = CrusadersGameDataSet.Instance.GetUpgradeDefByID(heroId.Value);
                                if (upgradeDef != null && upgradeDef.HeroID != 0)
                                {
                                    HeroDef heroDef = CrusadersGameDataSet.Instance.GetHeroDefByID(upgradeDef.HeroID);
                                    if (heroDef != null)
                                    {
                                        return heroDef.Name;
                                    }
                                }
                            }
                        }
                        return "NO HERO";
                    case "ability_effect":
                        AbilityDef abilityDef = CrusadersGameDataSet.Instance.GetAbilityDefByID(SafeRead.Int(data, split[1]));
                        return controller.UserData.AbilityHandler.GetAbilityDescription(controller, abilityDef);
                    // Renders the referenced formation ability's effect text through its own
                    // definition, passing this description, its type and the current buff bonus.
                    case "formation_ability_effect":
                        FormationAbilityDef definition1 = CrusadersGameDataSet.Instance.GetFormationAbilityDefByID(SafeRead.Int(data, split[1]));
                        double abilityBonus = 1;
                        // Without a controller the bonus stays 1.
                        if (controller != null)
                        {
                            abilityBonus = definition1.CalculateBonus(controller.ActiveCampaignData.FormationAbilityBuffs.GetEffectsByDefID(definition1.ID), controller);
                        }
                        return definition1.GetEffectDescription(this, type, abilityBonus);
                    case "hero_name":
                        return CrusadersGameDataSet.Instance.GetHeroDefByID(SafeRead.Int(data, split[1])).Name;
                    // Resolves the inner single-word placeholder first, then upper-cases the first
                    // letter of each word: "all monsters" becomes "All Monsters".
                    case "cap_first":
                        string s = MakeReplacement(split[1]);
                        Regex r = new Regex(@"(^|\s)(\w)");
                        return r.Replace(s, match => match.Groups[1].Value + match.Groups[2].Value.ToUpper());
                    // Looks up the target template for the stored target code and renders it as a
                    // sub-description; the "_plural" variant turns on the "$s" suffixes.
                    case "targets_desc":
                    case "targets_desc_plural":
                        if (data.ContainsKey(split[1]))
                        {
                            string targetString = SafeRead.GetString(data, split[1]);
                            EffectDescription targetsDesc = GetNewSubDescription();
                            // Cleared so "$source" in the template resolves from the source object
                            // instead of this description's target name.
                            targetsDesc.TargetName = null;
                            targetsDesc.Plural = split[0] == "targets_desc_plural";
                            targetsDesc.InitFromDescriptionString(GetFormationAbilityTargetDescription(targetString), data);
                            return targetsDesc.GetDescription();
                        }
                        return "TARGETS DESCRIPTION";
                    // Both resurrection cases multiply the stored integer by the handler's current
                    // buff factor and print the product unformatted.
                    case "resurrect_damage_buff":
                        if (data.ContainsKey(split[1]))
                        {
                            int buffAmount = SafeRead.Int(data, split[1]);
                            return string.Empty + (buffAmount * controller.ActiveCampaignData.ResurrectionHandler.GetDamageBuff());
                        }
                        return "NO_VALUE";
                    case "resurrect_cooldown_buff":
                        if (data.ContainsKey(split[1]))
                        {
                            int buffAmount = SafeRead.Int(data, split[1]);
                            return string.Empty + (buffAmount * controller.ActiveCampaignData.ResurrectionHandler.GetCooldownBuff());
                        }
                        return "NO_VALUE";
                    case "describe_tags":
                        if (data.ContainsKey(split[1]))
                        {
                            string expression = SafeRead.GetString(data, split[1]);
                            return TagParser.Describe(expression);
                        }
                        return "SOME_TAGS";
                    // Builds the text define key "verb_<word>", adding "_plural" when plural; the
                    // "rev_" variant inverts Plural first.
                    case "pluralize_verb":
                    case "rev_pluralize_verb":
                        // True only when the formatter name starts with "rev".
                        bool reverse = replace.IndexOf("rev") == 0;
                        bool plural = Plural;
                        if (reverse)
                        {
                            plural = !plural;
                        }
                        string key = "verb_" + split[1];
                        if (plural)
                        {
                            key += "_plural";
                        }
                        return CrusadersGameDataSet.Instance.GetTextDefineByKey(key);
                    // Applies the same Bonus and AdditiveCount rule as plain data keys, then the
                    // source hero's "buff_eiralon_blood_magic_health_and_dps" multiplier when the
                    // source is a hero.
                    case "eiralon_buff":
                        if (data.ContainsKey(split[1]))
                        {
                            double amount = SafeRead.Double(data, split[1]);
                            if (split[1] == "amount" || (AdditionalBonusAppliedParams != null && AdditionalBonusAppliedParams.Contains(split[1])))
                            {
                                if (data[split[1]] is double)
                                {
                                    amount = amount * Bonus * AdditiveCount;
                                }
                            }
                            Hero eiralon = CrusadersObjects.GetThisAs<Hero>(source);
                            if (eiralon != null)
                            {
                                amount = eiralon.Effects.GetSingleEffectValue("buff_eiralon_blood_magic_health_and_dps", null,
                                    amount, EffectCombineMode.Multiplicative, new EffectQueryParams(controller, false, true, true, false, true));
                            }
                            return string.Empty + amount;
                        }
                        return "UNKNOWN AMOUNT";
                    // Needs both the "id" key and the named key; the value is multiplied by that
                    // ability's current buff bonus.
                    case "formation_ability_bonus":
                        if (data.ContainsKey("id") && data.ContainsKey(split[1]))
                        {
                            int id = SafeRead.Int(data, "id");
                            FormationAbilityDef abilityDef1 = CrusadersGameDataSet.Instance.GetFormationAbilityDefByID(id);
                            if (abilityDef1 != null)
                            {
                                return string.Empty + (SafeRead.Double(data, split[1])
                                    * abilityDef1.CalculateBonus(controller.ActiveCampaignData.FormationAbilityBuffs.GetEffectsByDefID(id), controller));
                            }
                        }
                        return "UNKNOWN BONUS";
                    // Casts the stored integer to Rarity and shows the enum member's name.
                    case "min_rarity_desc":
                        if (data.ContainsKey(split[1]))
                        {
                            Rarity rarity = (Rarity)SafeRead.Int(data, split[1]);
                            return " (minimum " + Enum.GetName(typeof(Rarity), rarity) + " rarity)";
                        }
                        return string.Empty;
                    // Multiplies the cap by the source ability's cap buffs only when the source is
                    // a formation ability definition with buffs registered.
                    case "formation_ability_cap_buff":
                        if (data.ContainsKey(split[1]))
                        {
                            double amount = SafeRead.Double(data, split[1]);
                            FormationAbilityDef faDef = CrusadersObjects.GetThisAs<FormationAbilityDef>(source);
                            if (faDef != null && controller != null)
                            {
                                IEffectOwner buffsForDef = controller.ActiveCampaignData.FormationAbilityBuffs.GetEffectsByDefID(faDef.ID, false);
                                if (buffsForDef != null)
                                {
                                    amount = buffsForDef.Effects.GetSingleEffectValue("buff_formation_ability_cap", null, amount,
                                        EffectCombineMode.Multiplicative, new EffectQueryParams(controller, false, true, true, false, true));
                                }
                            }
                            return string.Empty + amount;
                        }
                        return "NO CAP FOUND";
                    // Applies Bonus, but not AdditiveCount, then the target hero's healing
                    // multipliers restricted to effects whose "ability_id" matches this ability.
                    case "buffed_heal":
                        if (data.ContainsKey(split[1]))
                        {
                            double amount = SafeRead.Double(data, split[1]);
                            amount *= Bonus;
                            FormationAbility ability = CrusadersObjects.GetThisAs<FormationAbility>(source);
                            if (ability != null && TargetHero != null)
                            {
                                FormationAbilityDef healAbilityDef = ability.Def;
                                amount = TargetHero.Effects.GetSingleEffectValue("healing_mult_from_ability", null,
                                    amount, EffectCombineMode.Multiplicative,
                                    new EffectQueryParams(controller, false, true, true, false, true, effect => effect.Data.ContainsKey("ability_id") && SafeRead.Int(effect.Data, "ability_id") == healAbilityDef.ID));
                            }
                            return string.Empty + amount;
                        }
                        return "UNKNOWN HEALING";
                    case "buffed_instant_damage_crit_chance":
                        if (data.ContainsKey(split[1]))
                        {
                            double amount = SafeRead.Double(data, split[1]);
                            Hero abilityEffectSource = CrusadersObjects.GetThisAs<Hero>(source);
                            if (abilityEffectSource != null)
                            {
                                amount = abilityEffectSource.Effects.GetSingleEffectValue("buff_instant_damage_crit_chance", null,
                                    amount,
                                    EffectCombineMode.Multiplicative, new EffectQueryParams(controller, false, true, true, false, true));
                            }
                            return string.Empty + amount;
                        }
                        return "NO CRIT FOUND";
                    // Divides the base time by the upgrade's pickup-time buff, clamped to at least
                    // 1 so the time never grows: 30 with a bonus of 1.5 gives 20.
                    case "auto_pickup_buffed_time":
                        if (data.ContainsKey(split[1]))
                        {
                            double amount = SafeRead.Double(data, split[1]);

                            UpgradeDef upgradeDef = CrusadersObjects.GetThisAs<UpgradeDef>(Source);
                            if (upgradeDef != null)
                            {
                                double bonus = controller.UserData.HeroHandler.UpgradeBuffs.GetEffectsByDefID(upgradeDef.ID).Effects.GetSingleEffectValue(
                                    "buff_auto_goober_pickup_time", null, 1, EffectCombineMode.Multiplicative,
                                    new EffectQueryParams(controller, false, true, true, false, true));
                                amount /= Math.Max(1, bonus);
                            }

                            return string.Empty + amount;
                        }
                        return "NO TIME";
                    // Title-cases each tag and appends " Tag is" for one tag or " Tags are"
                    // otherwise.
                    case "tag_list_is":
                        if (data.ContainsKey(split[1]))
                        {
                            List<string> tags = SafeRead.ListString(data, split[1]);
                            // Upper-cases the first character and turns each underscore plus
                            // letter into a space plus capital: "fire_mage" becomes "Fire Mage".
                            string[] tagStrings = tags.Select(t => new Regex(@"^\w|_\w").Replace(t, match => match.Value.Replace("_", " ").ToUpper())).ToArray();
                            string tagString = CrusadersUtils.GetListString(tagStrings);
                            if (tagStrings.Length == 1)
                            {
                                tagString += " Tag is";
                            }
                            else
                            {
                                tagString += " Tags are";
                            }
                            return tagString;
                        }
                        return "UNKNOWN TAGS";
                }
            }
            // Placeholders with three or more words, or an unknown two-word formatter, render
            // upper-cased.
            return replace.ToUpper();
        }

        /// <summary>
        /// Reflects only placeholders rendered so far by this instance, so it is meaningful after
        /// GetDescription has run.
        /// </summary>
        public bool UsedParam(string param)
        {
            return usedParams.Contains(param);
        }

        /// <summary>
        /// Target code to description template, written in the same placeholder syntax and rendered
        /// by the targets_desc cases; "$s" and "$source" depend on Plural and the target or source.
        /// </summary>
        private static Dictionary<string, string> formationAbilityTargetDescriptions = new Dictionary<string, string>
        {
            {"self", "$source"},
            {"col", "Crusader$s in the same column as $source"},
            {"next_col", "Crusader$s in the column in front of $source"},
            {"prev_col", "Crusader$s in the column behind $source"},
            {"all", "Crusader$s in the formation"},
            {"other", "other Crusader$s in the formation"},
            {"adj", "Crusader$s next to $source"},
            {"non_adj", "Crusader$s not next to $source"},
            {"farthest_away", "Crusader$s farthest away from $source"},
            {"next_two_col", "Crusader$s in the two columns in front of $source"},
            {"have_zap_effect", "Crusader$s with the Zap buff from RoboTurkey's Short Circuit"},
            {"crusader", "$(hero_name param0)"},
            {"crusaders_col", "Crusader$s in the same column as $(hero_name param0)"},
            {"by_tags", "BY_TAGS_PLEASE_FILL_IN"},
            {"by_random_tag", "BY_RANDOM_TAG_PLEASE_FILL_IN"},
            {"front_col", "Crusader$s in the front-most column"},
            {"front_occupied_col", "Crusader$s in the front-most occupied column"},
            {"behind", "Crusader$s behind $source"},
            {"ahead", "Crusader$s ahead of $source"},
            {"by_most_tags", "BY_MOST_TAGS_PLEASE_FILL_IN"},
            {"by_ids", "BY_IDS_PLEASE_FILL_IN"},
            {"near_affected_crusader", "NEAR_AFFECTED_CRUSADER_PLEASE_FILL_IN"}
        };
        /// <summary>
        /// Requirement code to description template; placeholders such as $count_req_desc and
        /// $(hero_name target_hero_id) are resolved against the describing instance's data.
        /// </summary>
        private static Dictionary<string, string> formationAbilityRequirementDescriptions = new Dictionary<string, string>
        {
            {"hero_in_formation", "when $(hero_name target_hero_id) is also in the formation"},
            {"formation_full", "when the formation is full"},
            {"formation_not_full", "when the formation is not full"},
            {"no_adjacent", "when no one is next to $source"},
            {"num_in_formation", "when there $count_req_desc Crusaders in the formation"},
            {"no_front", "when no one is in front of $source"},
            {"no_adjacent_humans", "when there are no human Crusaders next to $source"},
            {"has_adjacent", "when a Crusader is next to $source"},
            {"num_in_column", "when there $count_req_desc_only Crusaders total in $(source)\'s column"},
            {"other_crusaders_in_col_under_attack", "if a Crusader in the same column as $source is being attacked"},
            {"any_crusaders_in_col_under_attack", "if any Crusader in $source\'s column is being attacked"},
            {"crusader_behind", "when $(hero_name target_hero_id) is behind $source"},
            {"crusader_same_col", "when $(hero_name target_hero_id) is in the same column as $source"},
            {"crusader_ahead", "when $(hero_name target_hero_id) is ahead of $source"},
            {"num_adjacent", "when there $count_req_desc Crusaders adjacent to $source"},
            {"in_front_col", "when $source is in the front column"},
            {"formation_not_moving", "when the formation is not moving"},
            {"crusaders_under_attack", "when $(general_any_all_crusaders_are) under attack"},
            {"formation_not_under_attack", "when the Formation is not under attack"},
            {"area_complete", "when the current Area's Quest is complete"},
            {"area_time_active", "when the time in area meets the requirements"},
            {"fa_stacks", "when the given Formation Ability has a certain number of stacks"},
            {"num_monsters_alive", "when there are a certain number of Monsters alive"}
        };

        /// <summary>
        /// Unknown target codes return "SOURCE" rather than null, so callers can always render the
        /// result.
        /// </summary>
        public static string GetFormationAbilityTargetDescription(string target)
        {
            if (formationAbilityTargetDescriptions.ContainsKey(target))
            {
                return formationAbilityTargetDescriptions[target];
            }
            return "SOURCE";
        }

        /// <summary>
        /// Unknown requirement codes return "REQUIREMENT" rather than null.
        /// </summary>
        public static string GetFormationAbilityRequirementDescription(string requirement)
        {
            if (formationAbilityRequirementDescriptions.ContainsKey(requirement))
            {
                return formationAbilityRequirementDescriptions[requirement];
            }
            return "REQUIREMENT";
        }
    }
}
