using System.Collections.Generic;
using System.Linq;
using Engine.Data;
using Engine.Utilities;
using CrusadersGame.Effects;
using CrusadersGame.FormationAbilities;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;

namespace CrusadersGame.Defs
{
	/// <summary>
	/// A formation ability: effects a hero gives the formation slots it targets (or itself), while
	/// the ability's requirements are met. Buffs aimed at the ability (the campaign's
	/// FormationAbilityBuffs) raise its effects by a bonus and can add further effects.
	/// </summary>
	public class FormationAbilityDef : DataDef, ICrusadersObject
	{
		/// <summary>
		/// Buff effect keys that make the ability add another effect to each of its targets, with
		/// the key of the effect added.
		/// </summary>
		public static readonly Dictionary<string, string> AddedEffectFromBuffEffect = new Dictionary<string, string>
		{
			{ "add_damage_reduction_to_formation_ability", "damage_reduction" },
		};

		/// <summary>
		/// Buff effect keys that make the ability add another effect to the whole campaign, with
		/// the key of the effect added.
		/// </summary>
		public static readonly Dictionary<string, string> AddedGlobalEffectFromBuffEffect = new Dictionary<string, string>
		{
			{ "add_global_dps_to_formation_ability", "global_dps_mult_fa_amount_percent" },
		};

		/// <summary>
		/// Amount functions of added effects that already take the ability's amount into account,
		/// so the bonus is not applied to them again.
		/// </summary>
		public static readonly HashSet<string> AdditionalEffectsIgnoreBonus = new HashSet<string> { "percent_parent_fa_amount" };

		public string Name = string.Empty;
		/// <summary>
		/// A description template; when empty, the effects describe themselves.
		/// </summary>
		public string Description = string.Empty;
		public int HeroID;
		/// <summary>
		/// The bubble graphic shown on the targets.
		/// </summary>
		public int EffectGraphic;
		public BubbleBuffType BuffType = BubbleBuffType.Buff;
		public bool IsDuplicatable = true;
		public bool CanHaveCOTUApplied = true;
		public bool ShowAsUpgrade;
		public bool EventsOnEachEffect;
		/// <summary>
		/// The effect pool the ability's effects go into, or null.
		/// </summary>
		public string EffectsPoolName;
		/// <summary>
		/// "always", "owner" or null: when the full description is shown for a target hero.
		/// </summary>
		public string UseOutgoingDescriptionMode;
		/// <summary>
		/// Other formation abilities whose descriptions are shown with this one, or null.
		/// </summary>
		public List<int> ShowOtherFAEffects;
		public List<Dictionary<string, object>> Requirements = new List<Dictionary<string, object>>();
		public List<FormationAbilityEffectDef> Effects = new List<FormationAbilityEffectDef>();
		public FormationAbilityTimerInfo GlobalTimerInfo;

		public FormationAbilityDef() : base(null)
		{
			GlobalTimerInfo = new FormationAbilityTimerInfo(this);
		}

		public FormationAbilityDef(Dictionary<string, object> data) : base(null)
		{
			GlobalTimerInfo = new FormationAbilityTimerInfo(this);
			if (data != null)
				ReadData(data);
		}

		/// <summary>
		/// "effects" is a list of formation ability effects (see FormationAbilityEffectDef);
		/// "timer" gives the whole ability a timer; "buff_type" is "buff" or "debuff".
		/// </summary>
		public override void ReadData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("id"))
				ID = SafeRead.Int(data, "id");
			if (data.ContainsKey("name"))
				Name = CrusadersGameDataSet.LocalizeString(SafeRead.GetString(data, "name"));
			if (data.ContainsKey("description"))
				Description = CrusadersGameDataSet.LocalizeString(SafeRead.GetString(data, "description"));
			if (data.ContainsKey("hero_id"))
				HeroID = SafeRead.Int(data, "hero_id");
			if (data.ContainsKey("graphic_id"))
				EffectGraphic = SafeRead.Int(data, "graphic_id");
			if (data.ContainsKey("buff_type"))
				BuffType = SafeRead.GetString(data, "buff_type") == "debuff" ? BubbleBuffType.Debuff : BubbleBuffType.Buff;
			if (data.ContainsKey("duplicatable"))
				IsDuplicatable = SafeRead.Bool(data, "duplicatable");
			if (data.ContainsKey("can_have_cotu_applied"))
				CanHaveCOTUApplied = SafeRead.Bool(data, "can_have_cotu_applied");
			if (data.ContainsKey("show_as_upgrade"))
				ShowAsUpgrade = SafeRead.Bool(data, "show_as_upgrade");
			if (data.ContainsKey("events_on_each_effect"))
				EventsOnEachEffect = SafeRead.Bool(data, "events_on_each_effect");
			if (data.ContainsKey("effects_pool"))
				EffectsPoolName = SafeRead.GetString(data, "effects_pool");
			if (data.ContainsKey("outgoing_description"))
				UseOutgoingDescriptionMode = SafeRead.GetString(data, "outgoing_description");
			if (data.ContainsKey("show_other_fa_effects"))
				ShowOtherFAEffects = SafeRead.ListInt(data, "show_other_fa_effects");
			if (data.ContainsKey("requirements"))
				Requirements = SafeRead.ListDictStrObj(data, "requirements");
			if (data.ContainsKey("effects"))
			{
				Effects = new List<FormationAbilityEffectDef>();
				foreach (Dictionary<string, object> effect in SafeRead.ListDictStrObj(data, "effects"))
				{
					Effects.Add(new FormationAbilityEffectDef(this, effect));
				}
			}
			GlobalTimerInfo.ReadData(data);
		}

		/// <summary>
		/// The multiplier the buffs aimed at this ability give its effects (1 for none).
		/// </summary>
		public double CalculateBonus(IEffectOwner abilityBonuses, CrusadersGameController controller)
		{
			return abilityBonuses.Effects.GetEffectValue("formation_ability_buff_mult", 1, new EffectQueryParams(controller));
		}

		/// <summary>
		/// The amount the additive buffs aimed at this ability add to its effects (0 for none).
		/// </summary>
		public double CalculateAdditiveBonus(IEffectOwner abilityBonuses, CrusadersGameController controller)
		{
			return abilityBonuses.Effects.GetEffectValue("additive_formation_ability_bonus", 0, new EffectQueryParams(controller));
		}

		/// <summary>
		/// The amount of the effect that a buff key in AddedEffectFromBuffEffect or
		/// AddedGlobalEffectFromBuffEffect adds: the sum of those buffs on this ability, or null
		/// when it has none.
		/// </summary>
		public double? GetAdditionalEffectAmount(CrusadersGameController controller, string buffKey)
		{
			EffectCollection effects = controller.ActiveCampaignData.FormationAbilityBuffs.GetEffectsByDefID(ID).Effects;
			if (!effects.HasEffectWithParent(buffKey))
				return null;
			return effects.GetSingleEffectValue(buffKey, null, 0, EffectCombineMode.Additive, new EffectQueryParams(controller));
		}

		/// <summary>
		/// The random effects that "add_random_effects" buffs on this ability add to its
		/// pick_random_effect effects (each buff's "random_effects" list, copied). The
		/// formation abilities those buffs come from are added to bonusSources, when given.
		/// </summary>
		public List<Dictionary<string, object>> GetAdditionalRandomEffects(IEffectOwner abilityBonuses, CrusadersGameController controller, HashSet<FormationAbility> bonusSources)
		{
			List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
			foreach (Effect effect in abilityBonuses.Effects.GetEffectsByKeyWithParent("add_random_effects"))
			{
				if (effect.Data.ContainsKey("random_effects"))
				{
					foreach (Dictionary<string, object> randomEffect in SafeRead.ListDictStrObj(effect.Data, "random_effects"))
					{
						result.Add(new Dictionary<string, object>(randomEffect));
					}
				}

				FormationAbility source = CrusadersObjects.GetThisAs<FormationAbility>(effect.Source);
				if (bonusSources != null && source != null)
					bonusSources.Add(source);
			}
			return result;
		}

		public List<Dictionary<string, object>> GetAdditionalRandomEffects(CrusadersGameController controller)
		{
			return GetAdditionalRandomEffects(controller.ActiveCampaignData.FormationAbilityBuffs.GetEffectsByDefID(ID), controller, null);
		}

		/// <summary>
		/// Hands the description the level information of each leveled effect, with the level
		/// source and growth of the given parameter where it has them.
		/// </summary>
		public void AddEffectLevelParamsTo(EffectDescription description, EffectLevelingParam levelingParam)
		{
			foreach (FormationAbilityEffectDef effect in Effects)
			{
				if (effect.EffectLevelInfo == null)
					continue;

				EffectLevelingParam effectParam = new EffectLevelingParam()
				{
					Info = effect.EffectLevelInfo,
					Growth = effect.LevelGrowth
				};
				description.AddLevelReplacementInfo(effect.LevelParamReplacementKey, effectParam.AddInfoFrom(levelingParam));
			}
		}

		/// <summary>
		/// The ability's text: its description template, or else the descriptions of its effects
		/// joined with " and ", with amounts raised by the bonus times baseAmountMult. The
		/// description's own type decides the wording.
		/// </summary>
		public string GetEffectDescription(EffectDescription description, EffectDescription.DescriptionType type, double bonus, double baseAmountMult = 1)
		{
			description.Bonus = bonus * baseAmountMult;
			if (!string.IsNullOrEmpty(Description))
			{
				description.InitFromDescriptionString(Description);
				return description.GetDescription();
			}

			List<string> parts = new List<string>();
			foreach (FormationAbilityEffectDef effect in Effects.Where(e => e.EffectString != null))
			{
				description.InitFromEffectString(effect.EffectString, effect.Data);
				parts.Add(description.GetDescription());
			}
			return string.Join(" and ", parts.ToArray());
		}
	}
}
