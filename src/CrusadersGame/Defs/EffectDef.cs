/*
 * Reads an effect definition from parsed data and turns comma-separated effect strings into typed
 * values in a data dictionary. ReadData fills an EffectDef with its id, key, positional parameter
 * schema, owner, property flags and description texts. The static ProcessEffectStringAndData looks
 * up the EffectDef named by a string's first field and uses that def's schema to write each
 * following field into the caller's dictionary. That method changes the dictionary in place, and
 * it can first swap in a weighted random effect option. A static table, seeded in the static
 * constructor and extendable at runtime, maps effect keys to lists of extra amount key names.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Globalization;
using CrusadersGame.Effects;
using Engine.Utilities;
using Engine.Data;

namespace CrusadersGame.Defs
{
	public class EffectDef : DataDef
	{
		/// <summary>
		/// When "amount_calc_after_bonus" is absent or false, the field stays at BeforeBonus, the
		/// enum's default value.
		/// </summary>
		public enum AmountCalculationLocation
		{
			BeforeBonus,
			AfterBonus
		}
		
		/// <summary>
		/// ReadData checks the per-hero flag after the general one, so if both are true the result
		/// is HeroSpecific; neither flag resets the value to None.
		/// </summary>
		public enum BonusDisplayType
		{
			None,
			General,
			HeroSpecific
		}
		
		/// <summary>
		/// "auto" and any owner string ReadData does not recognise both map to Auto.
		/// </summary>
		public enum EffectOwner
		{
			Auto,
			Global,
			FormationAbility,
			Ability,
			Hero,
			AreaDefault,
			Upgrade,
			AllHeroes,
			Resurrect
		}
		
		/// <summary>
		/// One positional slot of an effect string: slot i holds the field at index i + 1 after the
		/// comma split, because index 0 is the effect key.
		/// </summary>
		public struct EffectParam
		{
			public string Name;
			public ParamType Type;
			public bool IsList;
		}
		
		/// <summary>
		/// LevelReplacementParamName stays null unless a field matched the leveling replacement
		/// key.
		/// </summary>
		public struct EffectStringInfo
		{
			public string EffectString;
			public EffectDef EffectDef;
			public string LevelReplacementParamName;
		}
		
		/// <summary>
		/// If "time_stack_type" is absent, the field defaults to TimeReset, the first member;
		/// GetTimeStackType instead falls back to TimeAdd for unknown strings.
		/// </summary>
		public enum EffectTimeStacking
		{
			TimeReset,
			TimeAdd,
			None
		}
		
		public enum ParamType
		{
			String,
			Int,
			Double
		}
		
		public string EffectKey;
		
		public EffectOwner Owner;
		
		public bool Negative;
		
		public AmountFunction AmountCalculator;
		
		public string AmountFuncName;
		
		/// <summary>
		/// Stored inverted: a true "has_target_description" property gives false here.
		/// </summary>
		public bool NoTargetDescription;
		
		public bool ExcludeSelfTags;
		
		public bool ManualBonusCalc;
		
		/// <summary>
		/// Null unless the "bonus_keys" property is present.
		/// </summary>
		public HashSet<string> BonusKeys;
		
		/// <summary>
		/// Null means the data gave no forced target.
		/// </summary>
		public int? ForceTargetID;
		
		public bool AlwaysUseComputedAmountInDescriptions;
		
		public BonusDisplayType BonusDisplay;
		
		public EffectTimeStacking TimeStackType;
		
		public AmountCalculationLocation AmountCalcLocation;
		
		/// <summary>
		/// GetDescriptionString returns a placeholder text for any type with no entry here.
		/// </summary>
		private Dictionary<EffectDescription.DescriptionType, string> descriptions = new Dictionary<EffectDescription.DescriptionType, string>();
		
		/// <summary>
		/// The default schema is a single non-list Double named "amount" in slot 0, so the first
		/// value after the key is read as the amount. ReadData replaces this schema only when
		/// "param_names" is non-empty.
		/// </summary>
		private Dictionary<int, EffectParam> effectParams = new Dictionary<int, EffectParam>
		{ {
				0,
				new EffectParam
				{
					Name = "amount",
					Type = ParamType.Double,
					IsList = false
				}
			} };
		
		/// <summary>
		/// Both flags default to true and change only when their property is present.
		/// </summary>
		public bool IsPercentBonus = true;
		
		public bool IncludeAsFormationAbilityIncoming = true;
		
		/// <summary>
		/// Static, so it is shared by every EffectDef and lives for the whole process.
		/// </summary>
		private static Dictionary<string, List<string>> amountKeysByEffect;

		/// <summary>
		/// Leaves every field at its default; ReadData can fill them later.
		/// </summary>
		public EffectDef()
		: base(null)
		{
		}

		static EffectDef()
		{
			amountKeysByEffect = new Dictionary<string, List<string>>();
			amountKeysByEffect.Add("absorb_and_buff_dps_percent", new List<string>
			{
				"buff",
				"absorb"
			});
			amountKeysByEffect.Add("add_chance_revive", new List<string> { "chance" });
			amountKeysByEffect.Add("chance_multiply_monster_quest_rewards", new List<string> { "chance" });
			amountKeysByEffect.Add("hero_dps_mult_reduced_by_tag", new List<string> { "reduction" });
			amountKeysByEffect.Add("store_dps_for_clk_dmg", new List<string>
			{
				"stored",
				"released"
			});
			amountKeysByEffect.Add("global_dps_multiplier_mult_per_unique_tag", new List<string> { "reduce" });
			amountKeysByEffect.Add("projectiles_bounce_chance", new List<string> { "chance" });
		}

		public EffectDef(Dictionary<string, object> data)
		: base(null)
		{
			// A null dictionary leaves the defaults in place.
			if (data != null)
			{
				ReadData(data);
			}
		}
		
		public string GetDescriptionString(EffectDescription.DescriptionType type)
		{
			if (!descriptions.ContainsKey(type))
			{
				return "NO DESCRIPTION";
			}
			
			return descriptions[type];
		}
		
		/// <summary>
		/// Returns the field itself, not a copy, so a caller who changes it changes this def's
		/// schema.
		/// </summary>
		public Dictionary<int, EffectParam> EffectParams
		{
			get
			{
				return effectParams;
			}
		}
		
		/// <summary>
		/// Each key is optional, and an absent key keeps the current value. On a second call,
		/// per-type descriptions that are already set are not overwritten; only "all" replaces
		/// them.
		/// </summary>
		public override void ReadData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("effect_id"))
			{
				ID = SafeRead.Int(data, "effect_id");
			}
			
			if (data.ContainsKey("effect_key"))
			{
				EffectKey = SafeRead.GetString(data, "effect_key");
			}
			
			if (data.ContainsKey("param_names"))
			{
				string paramNames = SafeRead.GetString(data, "param_names");
				
				// An empty string keeps the default single "amount" schema.
				if (paramNames.Length > 0)
				{
					effectParams.Clear();
					
					// Entries are "name" or "type name". For example, "[int] ids" splits into
					// "[int]" and "ids", becomes a list, and its type is trimmed to "int". A slot
					// index is the entry's position, so with "a,,b" the empty entry leaves a gap
					// and only slots 0 and 2 exist.
					string[] paramList = paramNames.Split(',');
					
					for (int i = 0; i < paramList.Length; i++)
					{
						string param = paramList[i];
						
						if (param.Length > 0)
						{
							string[] paramInfo = param.Split(' ');
							
							string paramName = paramInfo[0];
							ParamType paramType = ParamType.Double;
							bool isList = false;
							
							// A type string other than str, int or double leaves the type as
							// Double.
							if (paramInfo.Length > 1)
							{
								paramName = paramInfo[1];
								string typeString = paramInfo[0];
								
								// Removes the first and last characters, so "[double]" becomes
								// "double".
								if (typeString.Length > 2 && typeString.Substring(0, 1) == "[")
								{
									isList = true;
									typeString = typeString.Substring(1, typeString.Length - 2);
								}
								
								if (typeString == "str")
								{
									paramType = ParamType.String;
								}
								
								if (typeString == "int")
								{
									paramType = ParamType.Int;
								}
								
								if (typeString == "double")
								{
									paramType = ParamType.Double;
								}
							}
							
							effectParams.Add(i, new EffectParam
								{
									Name = paramName,
									Type = paramType,
									IsList = isList
								});
						}
					}
				}
			}
			
			if (data.ContainsKey("owner"))
			{
				var ownerStr = SafeRead.GetString(data, "owner");
				switch (ownerStr)
				{
					case "ability": Owner = EffectOwner.Ability; break;
					case "formation_ability": Owner = EffectOwner.FormationAbility; break;
					case "global": Owner = EffectOwner.Global; break;
					case "hero": Owner = EffectOwner.Hero; break;
					case "area": Owner = EffectOwner.AreaDefault; break;
					case "upgrade": Owner = EffectOwner.Upgrade; break;
					case "all_heroes": Owner = EffectOwner.AllHeroes; break;
					case "resurrect": Owner = EffectOwner.Resurrect; break;
					// "auto" falls through to the default case.
					case "auto":
					default: Owner = EffectOwner.Auto; break;
				}
			}
			
			if (data.ContainsKey("properties"))
			{
				var props = SafeRead.DictStrObj(data, "properties");
				
				if (props.ContainsKey("negative"))
				{
					Negative = SafeRead.Bool(props, "negative");
				}
				
				if (props.ContainsKey("has_target_description"))
				{
					NoTargetDescription = !SafeRead.Bool(props, "has_target_description");
				}
				
				if (props.ContainsKey("percent_bonus"))
				{
					IsPercentBonus = SafeRead.Bool(props, "percent_bonus");
				}
				
				if (props.ContainsKey("amount_func"))
				{
					AmountFuncName = SafeRead.GetString(props, "amount_func");
					// The amount function is resolved by name once, when the data is read.
					AmountCalculator = EffectCollection.GetAmountFunctionByName(AmountFuncName);
				}
				
				if (props.ContainsKey("exclude_self_tags"))
				{
					ExcludeSelfTags = SafeRead.Bool(props, "exclude_self_tags");
				}
				
				if (props.ContainsKey("use_computed_amount_in_descriptions"))
				{
					AlwaysUseComputedAmountInDescriptions = SafeRead.Bool(props, "use_computed_amount_in_descriptions");
				}
				
				if (props.ContainsKey("time_stack_type"))
				{
					TimeStackType = GetTimeStackType(SafeRead.GetString(props, "time_stack_type"));
				}
				
				if (props.ContainsKey("bonus_display") && SafeRead.Bool(props, "bonus_display"))
				{
					BonusDisplay = BonusDisplayType.General;
				}
				
				if (props.ContainsKey("bonus_display_per_hero") && SafeRead.Bool(props, "bonus_display_per_hero"))
				{
					BonusDisplay = BonusDisplayType.HeroSpecific;
				}
				
				if (props.ContainsKey("bonus_keys"))
				{
					BonusKeys = new HashSet<string>(SafeRead.ListString(props, "bonus_keys"));
				}
				
				// Only a true value sets the flag; false leaves it unchanged.
				if (props.ContainsKey("manual_bonus_calc") && SafeRead.Bool(props, "manual_bonus_calc"))
				{
					ManualBonusCalc = true;
				}
				
				if (props.ContainsKey("amount_calc_after_bonus") && SafeRead.Bool(props, "amount_calc_after_bonus"))
				{
					AmountCalcLocation = AmountCalculationLocation.AfterBonus;
				}
				
				if (props.ContainsKey("force_target_id"))
				{
					ForceTargetID = SafeRead.Int(props, "force_target_id");
				}
				
				if (props.ContainsKey("include_fa_incoming_desc"))
				{
					IncludeAsFormationAbilityIncoming = SafeRead.Bool(props, "include_fa_incoming_desc");
				}
			}
			
			if (data.ContainsKey("descriptions"))
			{
				var descriptionsData = SafeRead.DictStrObj(data, "descriptions");
				
				// "all" writes the same text for every DescriptionType value and overwrites
				// earlier entries; the other keys are then ignored.
				if (descriptionsData.ContainsKey("all"))
				{
					var desc = SafeRead.GetString(descriptionsData, "all");
					foreach (EffectDescription.DescriptionType descType in Enum.GetValues(typeof(EffectDescription.DescriptionType)))
					{
						descriptions[descType] = desc;
					}
				}
				else
				{
					// Only string values under "desc", "short" or "bonus" are used, and a type
					// that already has a description keeps it.
					foreach (var pair in descriptionsData)
					{
						EffectDescription.DescriptionType? descType = null;
						
						if (pair.Value is string)
						{
							switch (pair.Key)
							{
								case "desc": descType = EffectDescription.DescriptionType.Normal; break;
								case "short": descType = EffectDescription.DescriptionType.Short; break;
								case "bonus": descType = EffectDescription.DescriptionType.Bonus; break;
							}
						}
						
						if (descType.HasValue && !descriptions.ContainsKey(descType.Value))
						{
							descriptions[descType.Value] = pair.Value as string;
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Any string other than the three known names, null included, gives TimeAdd.
		/// </summary>
		public static EffectTimeStacking GetTimeStackType(string timeStackStr)
		{
			if (timeStackStr == "time_reset")
			{
				return EffectTimeStacking.TimeReset;
			}
			
			if (timeStackStr == "time_add")
			{
				return EffectTimeStacking.TimeAdd;
			}
			
			if (timeStackStr == "none")
			{
				return EffectTimeStacking.None;
			}
			
			return EffectTimeStacking.TimeAdd;
		}
		
		/// <summary>
		/// For a known key this returns the stored list itself; an unknown key gives an empty
		/// sequence.
		/// </summary>
		public static IEnumerable<string> GetAmountKeysForEffect(string effectKey)
		{
			return amountKeysByEffect.ContainsKey(effectKey) ? amountKeysByEffect[effectKey] : Enumerable.Empty<string>();
		}
		
		/// <summary>
		/// Appends without checking for duplicates, including onto the entries seeded in the static
		/// constructor.
		/// </summary>
		public static void AddEffectUsesAmountKey(string effectKey, string amountKey)
		{
			if (!amountKeysByEffect.ContainsKey(effectKey))
			{
				amountKeysByEffect[effectKey] = new List<string>();
			}
			
			amountKeysByEffect[effectKey].Add(amountKey);
		}
		
		/// <summary>
		/// keySuffix is added to every data key read or written, so several effects can share one
		/// dictionary. For example, suffix "_2" reads "effect_string_2" and writes "amount_2". An
		/// effect string found in the data takes precedence over the argument.
		/// </summary>
		public static EffectStringInfo ProcessEffectStringAndData(string effectString, Dictionary<string, object> data, bool doRandomEffectReplacement = false, string keySuffix = "", bool ensureDataContainsEffectKey = false, string levelingParamReplacementKey = null, string[] blockedRandomEffects = null)
		{
			string effectStringKey = "effect_string" + keySuffix;
			
			if (data != null && data.ContainsKey(effectStringKey))
			{
				effectString = SafeRead.GetString(data, effectStringKey);
			}
			
			// When doRandomEffectReplacement is false, the sentinel string is kept and processed
			// like an ordinary effect string.
			if (effectString == "pick_random_effect")
			{
				if (doRandomEffectReplacement)
				{
					string randomKey = "random_effects" + keySuffix;
					
					// Cleared so that a missing option list, or no option being chosen, reaches
					// the exception below.
					effectString = null;
					
					if (data.ContainsKey(randomKey))
					{
						var randomOptions = SafeRead.ListDictStrObj(data, randomKey);
						
						var weightedRandomOptions = new List<Pair<float, Dictionary<string, object>>>();
						float totalWeight = 0.0f;
						
						for (int i = 0; i < randomOptions.Count; i++)
						{
							// An option is skipped when the key taken from its effect string is in
							// the blocked list.
							if (blockedRandomEffects != null && randomOptions[i].ContainsKey("effect_string") && blockedRandomEffects.Contains(CrusadersUtils.EffectKey(SafeRead.GetString(randomOptions[i], "effect_string"))))
							{
								continue;
							}
							
							// Options with no "weight" count as 10.
							float weight = 10f;
							
							if (randomOptions[i].ContainsKey("weight"))
							{
								weight = (float)SafeRead.Double(randomOptions[i], "weight");
							}
							
							var weightedOption = new Pair<float, Dictionary<string, object>>(weight, randomOptions[i]);
							
							weightedRandomOptions.Add(weightedOption);
							totalWeight += weightedOption.First;
						}
						
						// The pick is cumulative. With weights 10 and 30 and a choice of 25, the
						// first total is 10, which is less than 25, and the second is 40, which is
						// at least 25, so the second option wins. If every option was blocked,
						// nothing is picked.
						float choice = (float)Utils.RandomDouble() * totalWeight;
						
						float weightAccumulated = 0.0f;
						
						for (int j = 0; j < weightedRandomOptions.Count; j++)
						{
							weightAccumulated += weightedRandomOptions[j].First;
							
							if (weightAccumulated >= choice)
							{
								effectString = SafeRead.GetString(weightedRandomOptions[j].Second, "effect_string");
								
								if (weightedRandomOptions[j].Second.ContainsKey("details"))
								{
									var otherData = SafeRead.DictStrObj(weightedRandomOptions[j].Second, "details");
									
									foreach (var detailPair in otherData)
									{
										// The chosen option's details are copied into the caller's
										// data with the suffix, overwriting existing keys.
										data[detailPair.Key + keySuffix] = detailPair.Value;
									}
								}
								
								break;
							}
						}
						
						// Both entries are removed from the data. When ensureDataContainsEffectKey
						// is set, the chosen string is written back below, so a later call on this
						// data reads that choice rather than the sentinel.
						data.Remove(effectStringKey);
						data.Remove(randomKey);
					}
				}
			}
			
			if (effectString == null)
			{
				throw new Exception("Not enough data for effect!");
			}
			
			if (ensureDataContainsEffectKey)
			{
				data["effect_string" + keySuffix] = effectString;
			}
			
			// The first field is the effect key, and the rest are positional values matched to the
			// def's schema.
			var effectStringSplit = effectString.Split(',');
			string effectKey = effectStringSplit[0];
			string levelReplacementParamName = null;
			
			EffectDef def = CrusadersGameDataSet.Instance.GetEffectDefByKey(effectKey);
			
			string amountParamName = "amount" + keySuffix;
			
			if (effectStringSplit.Length > 0)
			{
				for (int i = 1; i < effectStringSplit.Length; i++)
				{
					// Fields with no slot in the schema are skipped.
					if (!def.EffectParams.ContainsKey(i - 1))
					{
						continue;
					}
					
					EffectParam param = def.EffectParams[i - 1];
					string paramValue = effectStringSplit[i];
					
					// A field equal to the leveling key gets a zero of the slot's type and records
					// the slot's name for the caller. For example, "k,$lvl" with key "$lvl" and
					// the default schema gives data["amount"] = 0.0 and LevelReplacementParamName
					// "amount". If several fields match, the last one is kept.
					if (paramValue == levelingParamReplacementKey && !param.IsList)
					{
						levelReplacementParamName = param.Name + keySuffix;
						
						switch (param.Type)
						{
							case ParamType.String: data[levelReplacementParamName] = "0"; break;
							case ParamType.Int: data[levelReplacementParamName] = 0; break;
							case ParamType.Double:
							default:
								data[levelReplacementParamName] = 0.0;
								break;
						}
					}
					else if (param.Name == "amount" && !param.IsList && param.Type == ParamType.Double)
					{
						double val = 0.0;
						try
						{
							// A value that fails to parse becomes 0.
							val = double.Parse(paramValue, CultureInfo.InvariantCulture);
						}
						catch (FormatException ex)
						{
							val = 0;
						}
						
						if (data.ContainsKey(amountParamName))
						{
							data.Remove(amountParamName);
						}
						
						data[amountParamName] = val;
					}
					else
					{
						
						string dataKey = param.Name + keySuffix;
						
						// A list slot takes this field and all the ones after it, then ends the
						// loop. For example, schema "[int] ids" with "k,3,5,x" gives ids = [3, 5,
						// 0].
						if (param.IsList)
						{
							if (param.Type == ParamType.Double)
							{
								data[dataKey] = effectStringSplit.Skip(i).Select(part =>
								{
									try { return double.Parse(part, CultureInfo.InvariantCulture); }
									catch (System.FormatException ex) { return 0d; }
								}).ToList();
							}
							
							if (param.Type == ParamType.Int)
							{
								data[dataKey] = effectStringSplit.Skip(i).Select(part =>
								{
									try { return int.Parse(part); }
									catch (System.FormatException ex) { return 0; }
								}).ToList();
							}
							
							if (param.Type == ParamType.String)
							{
								data[dataKey] = effectStringSplit.Skip(i).ToList();
							}
							
							break;
						}
						
						// String slots keep the raw field text.
						object value = paramValue;
						if (param.Type == ParamType.Int)
						{
							try
							{
								value = int.Parse(paramValue);
							}
							catch (FormatException ex)
							{
								value = 0;
							}
						}
						
						if (param.Type == ParamType.Double)
						{
							try
							{
								value = double.Parse(paramValue, CultureInfo.InvariantCulture);
							}
							catch (FormatException ex)
							{
								value = 0.0;
							}
						}
						
						data[dataKey] = value;
					}
				}
			}
			else
			{
				if (!data.ContainsKey(amountParamName))
				{
					data[amountParamName] = 0.0;
				}
			}
			
			return new EffectStringInfo
			{
				EffectDef = def,
				EffectString = effectString,
				LevelReplacementParamName = levelReplacementParamName
			};
		}
	}
}
