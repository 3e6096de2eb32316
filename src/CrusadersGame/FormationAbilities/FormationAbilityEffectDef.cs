/*
 * Holds one effect entry of a formation ability, read once from a dictionary of settings. The
 * constructor checks each optional key and copies its value into a public field; an absent key
 * leaves the field at its default. Some keys are read only when a parent key exists. After the
 * keys are read, it marks effect strings that parse to an action as instant, and derives level
 * info and growth. Callers then use GetTargetSlots and GetOtherTargets, which walk the target defs
 * in their listed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Engine.Display;
using Engine.Utilities;


using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using CrusadersGame.Defs;

namespace CrusadersGame.FormationAbilities
{
	public class FormationAbilityEffectDef
	{
		List<FormationAbilityTargetDef> targets = new List<FormationAbilityTargetDef>();
		List<FormationAbilityTargetFilterDef> targetFilters = new List<FormationAbilityTargetFilterDef>();
		Dictionary<string, object> data;

		public string EffectKey;
		public string EffectString;

		public EffectStringLevelingParamInfo EffectLevelInfo;
		public LevelGrowth LevelGrowth;
		public bool ForceShowBonus;
		public bool SplitEffectAmount;
		public bool SingleInstanceOnly;
        public FormationAbilityTimerInfo TimerInfo;

		public string OnTrigger;
		/// <summary>
		/// These three are nullable, so a missing key stays distinct from false or zero.
		/// </summary>
		public bool? SticksToTarget;
		public int? ForRandomTargets;
		public float? ForTime;

		public enum StackCombineMode { Add, Mult };
		public StackCombineMode StackMode = StackCombineMode.Add;
		public string StacksOnTrigger;
		public float? StackDuration;
		public int? MaxStacks;
        public bool AreaChangeResetsStacks;
        public bool IsInstantAction;

		public List<Dictionary<string, object>> AmountTweens;
		public RefPair<double,double> TweenResetRange;
		public bool RepeatTween;

		public EffectDef.EffectTimeStacking? EffectTimeStack;
		public bool AlwaysUseComputedAmountInDescriptions;
		public bool DontDuplicateRandomEffects;
		public bool TrackAllEffectBonusesDynamically;
        public bool IsOneTimePerAreaEffect;

		public FormationAbilityEffectDef(FormationAbilityDef parentAbility, Dictionary<string,object> data)
		{
            // Created here so that TimerInfo.ReadData, further down, can fill it from the same
            // dictionary.
            TimerInfo = new FormationAbilityTimerInfo(parentAbility);
			this.data = data;

			if (data.ContainsKey("targets"))
				targets.AddRange(SafeRead.ListObject(data, "targets").Select(obj => new FormationAbilityTargetDef(obj)));

			if (data.ContainsKey("effect_string"))
			{
				EffectString = SafeRead.GetString(data, "effect_string");
				// EffectKey is set only when effect_string exists, and it gates the instant-action
				// check near the end of the constructor.
				EffectKey = CrusadersUtils.EffectKey(EffectString);
			}

			if (data.ContainsKey("show_bonus"))
				ForceShowBonus = SafeRead.Bool(data, "show_bonus");

			if (data.ContainsKey("split"))
				SplitEffectAmount = SafeRead.Bool(data, "split");

			if (data.ContainsKey("single_effect_per_slot"))
				SingleInstanceOnly = SafeRead.Bool(data, "single_effect_per_slot");

            TimerInfo.ReadData(data);

			if (data.ContainsKey("on_trigger"))
				OnTrigger = SafeRead.GetString(data, "on_trigger");

			if (data.ContainsKey("sticks_to_target"))
				SticksToTarget = SafeRead.Bool(data, "sticks_to_target");

			if (data.ContainsKey("for_random"))
				ForRandomTargets = SafeRead.Int(data, "for_random");

			if (data.ContainsKey("for_time"))
				ForTime = (float)SafeRead.Double(data, "for_time");

			// stack_duration, max_stacks, area_change_resets_stacks and stacks_multiply are
			// ignored unless stacks_on_trigger is present.
			if (data.ContainsKey("stacks_on_trigger"))
			{
				StacksOnTrigger = SafeRead.GetString(data, "stacks_on_trigger");

				if (data.ContainsKey("stack_duration"))
					StackDuration = (float?)SafeRead.Double(data, "stack_duration");

				if (data.ContainsKey("max_stacks"))
					MaxStacks = SafeRead.Int(data, "max_stacks");

				if (data.ContainsKey("area_change_resets_stacks"))
					AreaChangeResetsStacks = SafeRead.Bool(data, "area_change_resets_stacks");

				// Mult is chosen only when the key exists and is true; otherwise the default Add
				// stays.
				if (data.ContainsKey("stacks_multiply") && SafeRead.Bool(data, "stacks_multiply"))
					StackMode = StackCombineMode.Mult;
			}

			if (data.ContainsKey("time_stack_type"))
				EffectTimeStack = EffectDef.GetTimeStackType(SafeRead.GetString(data, "time_stack_type"));

			// repeat_tween and the reset range are read only when amount_tweens exists.
			if (data.ContainsKey("amount_tweens"))
			{
				AmountTweens = SafeRead.ListDictStrObj(data, "amount_tweens");

				if (data.ContainsKey("repeat_tween"))
					RepeatTween = SafeRead.Bool(data, "repeat_tween");

				// Either key name enables this read, but the value is requested with the
				// reset_tween_time name.
				if (data.ContainsKey("reset_tween_time_range") || data.ContainsKey("reset_tween_time"))
					TweenResetRange = SafeRead.DoubleRangeRef(data, "reset_tween_time");
			}

			if (data.ContainsKey("filter_targets"))
			{
				// This local hides the targets field; each entry becomes a filter in
				// targetFilters, not a target.
				var targets = SafeRead.ListDictStrObj(data, "filter_targets");

				foreach (var target in targets)
					this.targetFilters.Add(new FormationAbilityTargetFilterDef(target));
			}

			if (data.ContainsKey("use_computed_amount_in_descriptions"))
				AlwaysUseComputedAmountInDescriptions = SafeRead.Bool(data, "use_computed_amount_in_descriptions");

			if (data.ContainsKey("dont_duplicate_random_effects"))
				DontDuplicateRandomEffects = SafeRead.Bool(data, "dont_duplicate_random_effects");

			if (data.ContainsKey("track_all_effect_bonuses_dynamically"))
				TrackAllEffectBonusesDynamically = SafeRead.Bool(data, "track_all_effect_bonuses_dynamically");

            if (data.ContainsKey("one_time_per_area_effect"))
                IsOneTimePerAreaEffect = SafeRead.Bool(data, "one_time_per_area_effect");

            if (this.EffectKey != null)
            {
                var effectData = new EffectActionParser(this.EffectString);

                // Any effect string that parses to an action is treated as instant.
                if (effectData.Action != EffectActionParser.ActionType.None)
                {
                    this.IsInstantAction = true;
                }
            }

			// Looks for the $(level_amount) placeholder in the effect string;
			// LevelParamReplacementKey returns null when no info is found.
			EffectLevelInfo = EffectStringLevelingParamInfo.TryGetEffectLevelInfo(EffectString, "$(level_amount)");
			LevelGrowth = LevelGrowth.ReadFromDetails(data, "growth", "base_amount", "factor", LevelGrowth.RoundMode.Round);
		}

		public Dictionary<string,object> Data
		{
			get { return data; }
		}

		public List<FormationAbilityTargetDef> Targets
		{
			get { return targets; }
		}

		public List<FormationAbilityTargetFilterDef> TargetFilters
		{
			get { return targetFilters; }
		}

		public string LevelParamReplacementKey
		{
			get { return EffectLevelInfo != null ? EffectLevelInfo.ReplacementKey : null; }
		}

		/// <summary>
		/// States are matched to targets by position: target i gets states[i] if the list is long
		/// enough, else null. With two targets and one state, the first gets states[0] and the
		/// second gets null. The result is lazy, so nothing runs until it is enumerated.
		/// </summary>
		public IEnumerable<FormationSlot> GetTargetSlots(Formation formation, FormationSlot baseSlot, List<FormationDef.TargetState> states=null)
		{
			int index = 0;

			foreach(var target in targets)
			{
				foreach(var slot in target.GetTargetSlots(formation, baseSlot, states != null && states.Count > index ? states[index] : null))
					yield return slot;

				index += 1;
			}
		}

		public IEnumerable<IEffectOwner> GetOtherTargets(CrusadersGameController controller)
		{
			// Results from every target are flattened in the same order as the targets.
			return targets.SelectMany(target => target.GetOtherTargets(controller));
		}
	}
}
