using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using Engine.Core;
using Engine.Utilities;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.Abilities;

namespace CrusadersGame.User
{
	/// <summary>
	/// Holds one copy of every ability def for the user plus the set of abilities currently
	/// running. Cooldown and use count live on these copies, not on the shared data set defs.
	/// </summary>
	public class UserAbilityHandler : UserDataHandler
	{
		public UserAbilityHandler(UserData parentUser) : base(parentUser) { }

		protected Dictionary<int, AbilityDef> abilities = new Dictionary<int, AbilityDef>();
		public IEnumerable<AbilityDef> Abilities { get { return abilities.Values; } }

		protected DefBuffHandler<AbilityDef> abilityBuffs;
		public DefBuffHandler<AbilityDef> AbilityBuffs { get { return abilityBuffs; } }

		protected Dictionary<int, Ability> activeAbilities = new Dictionary<int, Ability>();

		protected Effect stormRiderEffect;
		protected Effect stormRiderGoldBonusEffect;

		protected double abilityMultiplier = 1;
		public double AbilityMultiplier { get { return abilityMultiplier; } }

		/// <summary>
		/// Applies only while the multiplier is exactly 1, so a second call before an ability is
		/// cast is ignored. ActivateAbility resets it to 1 after any other ability type succeeds.
		/// </summary>
		public void AddAbilityMultiplier(double amount)
		{
			//Only apply one time
			if (abilityMultiplier == 1)
				abilityMultiplier += amount;
		}
		
		/// <summary>
		/// Returns before building the dictionary when the save has no "abilities" key, so
		/// abilities stays empty and AbilityReady returns false for every def.
		/// </summary>
		public override void ReadData(Dictionary<string, object> data)
		{
			//Must read/save all abilities (even if the user doesn't own the hero for QoL reasons and so that the save data stays consistent
			if (!data.ContainsKey("abilities"))
				return;

			List<AbilityDef> defines = CrusadersGameDataSet.Instance.AbilityDefines;
			foreach (AbilityDef def in defines)
			{
				// Copies are stored so per-user state does not change the shared defines.
				AbilityDef newDef = def.Copy();
				abilities.Add(newDef.ID, newDef);
			}

			{
				List<Dictionary<string, object>> userAbilities = SafeRead.ListDictStrObj(data, "abilities");
				foreach (Dictionary<string, object> entry in userAbilities)
				{
					// Entries without an ability_id are skipped. An id with no matching def throws
					// KeyNotFoundException from the indexer below.
					int id = entry.ContainsKey("ability_id") ? SafeRead.Int(entry, "ability_id") : -1;
					if (id == -1)
						continue;
					AbilityDef def = abilities[id];
					def.ReadUserData(entry);
					//Decrement the ability's cooldown by how much real time has passed
					def.CooldownRemaining -= parentUser.UserLoadTimeSinceLastSave;
				}
			}

			// Created only once, so a later ReadData keeps the existing buff handler and its
			// campaign data.
			if (abilityBuffs == null)
				abilityBuffs = new DefBuffHandler<AbilityDef>(parentUser.ActiveCampaignData, CrusadersGameDataSet.Instance.GetAbilityDefByID);
		}

		/// <summary>
		/// UpdateStormRider must run after both effects exist, since it writes to both without a
		/// null check.
		/// </summary>
		public override void InitActive(CrusadersGame.GameScreen.CrusadersGameController controller)
		{
			//Create storm rider effect
			stormRiderEffect = new Effect(new SimpleEffectSource("StormRider"),
				"global_dps_multiplier_mult,0");//Second parameter '0' is overridden by UpdateStormRider next
			stormRiderGoldBonusEffect = new Effect(new SimpleEffectSource("StormRider Gold Bonus"),
				"gold_multiplier_mult,0");//Second parameter '0' is overridden by UpdateStormRider next
			UpdateStormRider();

			//Add permanent effects
			parentUser.ActiveCampaignData.AddEffect(stormRiderEffect, parentUser.ActiveCampaignData);
			parentUser.ActiveCampaignData.AddEffect(stormRiderGoldBonusEffect, parentUser.ActiveCampaignData);
		}

		/// <summary>
		/// abilityBuffs is only created in ReadData, so calling this before that throws on the null
		/// handler.
		/// </summary>
		public override void ResetData()
		{
			abilities.Clear();
			abilityBuffs.Clear();
		}
		
		/// <summary>
		/// Effects are nulled after removal so the StormRider bonus getters report 0 until
		/// InitActive runs again.
		/// </summary>
		public override void ResetActive(CrusadersGame.GameScreen.CrusadersGameController controller)
		{
			if (stormRiderEffect != null)
			{
				parentUser.ActiveCampaignData.RemoveEffect(stormRiderEffect);
				stormRiderEffect = null;
			}
			if (stormRiderGoldBonusEffect != null)
			{
				parentUser.ActiveCampaignData.RemoveEffect(stormRiderGoldBonusEffect);
				stormRiderGoldBonusEffect = null;
			}

			DeactivateAllAbilities();
		}

		private void DeactivateAllAbilities()
		{
			activeAbilities.Clear();
		}

		/// <summary>
		/// Must not be called before InitActive or after ResetActive, because both effects are null
		/// then.
		/// </summary>
		public void UpdateStormRider()
		{
			stormRiderEffect.Amount = parentUser.StatHandler.StormRiderMult;
			stormRiderGoldBonusEffect.Amount = parentUser.StatHandler.StormRiderGoldBonusMult;
			parentUser.ActiveCampaignData.DisplayValuesUpdated(true);
		}

		public override void AddSaveData(Dictionary<string, object> allData, bool includeAllData)
		{
			List<Dictionary<string, object>> entries = new List<Dictionary<string, object>>();
			// A partial save writes only defs whose DataDirty is set. SaveFinished clears the flag
			// on every def.
			IEnumerable<AbilityDef> abilitiesList = includeAllData ? abilities.Values : abilities.Values.Where((AbilityDef def) => { return def.DataDirty; });
			foreach (AbilityDef ability in abilitiesList)
			{
				entries.Add(ability.GetSaveData());
			}
			// The key is left out when nothing changed, which ReadData treats as "no ability
			// data".
			if (entries.Count > 0)
				allData.Add("abilities", entries);
		}

		//Returns true if a hero with this ability exists and has purchased it, whether benched or not
		public bool AbilityUnlockedButHeroBenched(AbilityDef def)
		{
			// Heroes that cannot be found are skipped. Benched state is not checked here.
			return def.HeroIDs.Select(id => parentUser.HeroHandler.GetHeroByID(id)).Any(hero => hero != null && hero.PurchasedAbilityDefIDs.Contains(def.ID));
		}
		
		//Returns true if a hero with this ability exists, has purchased it and is not benched
		public bool AbilityAvailable(AbilityDef def)
		{
			return def.HeroIDs.Select(id => parentUser.HeroHandler.GetHeroByID(id)).Any(hero => hero != null && hero.PurchasedAbilityDefIDs.Contains(def.ID) && !hero.Benched);
		}

		//Returns true if the ability is currently active
		public bool AbilityActive(AbilityDef def)
		{
			return activeAbilities.ContainsKey(def.ID);
		}

		//Returns true if the ability is not active, its cooldown has finished and it is available
		public bool AbilityReady(AbilityDef def)
		{
			if (!abilities.ContainsKey(def.ID) || AbilityActive(def))
				return false;
			// This is an exact zero test, so a cooldown that was lowered below zero on load does
			// not count as ready.
			return abilities[def.ID].CooldownRemaining == 0 && AbilityAvailable(def);
		}

		//Activate the given ability, clickLocation being an optional location from which to spawn effects
		public bool ActivateAbility(AbilityDef def, CrusadersGame.GameScreen.CrusadersGameController controller, Vector2? clickLocation = null)
		{
			// An ability that is already running cannot be started twice. It is removed from
			// activeAbilities only by AbilityDone or a failed Execute.
			if (activeAbilities.ContainsKey(def.ID))
				return false;

			//See what kind of action this ability has
			EffectActionParser actionData = new EffectActionParser(def.EffectString, def, null);
			Ability ability = null;

			if (actionData.Action == EffectActionParser.ActionType.None)
			{
				//Create a basic ability with simple effect
				ability = new BasicEffectAbility();
				ability.Init(parentUser.ActiveCampaignData, def);
			}
			else
				ability = actionData.GetAction(parentUser.ActiveCampaignData) as Ability;

			if (ability == null)
				return false;

			//Add active ability
			activeAbilities.Add(def.ID, ability);
			ability.OnDone += AbilityDone;

			bool success = ability.Execute(controller);
			if (success)
			{
				parentUser.ActiveCampaignData.DisplayValuesUpdated(true);

				//Reset nextAbilityMultiplier since we've just cast an ability
				if (!(ability is NextAbilityMultiplierAbility))
					abilityMultiplier = 1;

				//Cooldown reduction United - see if any heroes have an instant cooldown chance
				bool reducedCooldown = false;
				foreach (Effect effect in parentUser.ActiveCampaignData.Effects.GetEffectsByKey("ability_instant_cooldown_chance"))
				{
					double chance = effect.GetDefaultComputedAmount();
					// The effect amount is a percentage. For example, 25 becomes 0.25, a 25%
					// chance per effect.
					chance /= 100;
					if (Utils.RandomDouble() < chance)
					{
						reducedCooldown = true;

						//Spawn pop-text
						PopText text = new PopText();
						int screenWidthMiddle = GameSettings.ScreenWidth / 2;
						int screenHeightMiddle = GameSettings.ScreenHeight / 2;
						if (clickLocation != null)
						{
							screenWidthMiddle = (int)clickLocation.Value.x;
							screenHeightMiddle = (int)clickLocation.Value.y;
						}
						text.PlayGraphic("InstantCooldownText", screenWidthMiddle, screenHeightMiddle, null, controller.GameScreen.UILayer, 0);

						// The first success is enough, so later effects are not rolled.
						break;//Only one spawns per ability
					}
				}
				// The cooldown is set only after a successful Execute. A failed cast leaves it
				// unchanged.
				def.CooldownRemaining = reducedCooldown ? 0 : GetReducedCooldownTime(def);//If we did not reduce the cooldown time above, reduce the time the ability can be used from now
				parentUser.ActiveCampaignData.EventDispatcher.FireAbilityChanged(def);
				parentUser.ActiveCampaignData.EventDispatcher.FireAbilityActivated(def);
				if (reducedCooldown)
					parentUser.ActiveCampaignData.EventDispatcher.FireAbilityInstantCooldown(def);

				def.UseCount++;
				def.DataDirty = true;
			}
			else
				//If ability fails to execute due to some sort of fail condition, remove it
				activeAbilities.Remove(ability.Def.ID);

			//Click sound
			SoundPlayer.Instance.PlaySound(85, 0.5f);

			return success;
		}

		public List<string> GetAdditionalEffectStrings(CrusadersGame.GameScreen.CrusadersGameController controller, AbilityDef def)
		{
			List<string> strings = new List<string>();

			//Additional effects
			EffectCollection fullEffectsList = parentUser.ActiveCampaignData.UserData.AbilityHandler.AbilityBuffs.GetEffectsByDefID(def.ID).Effects;

			//Add_global_dps_mult_to_ability
			double amount = fullEffectsList.GetSingleEffectValue("add_global_dps_increase_to_ability", null, 1, EffectCombineMode.Multiplicative,
				new EffectQueryParams(controller, false, true, true, false, true));
			if (amount > 1)
			{
				string extraDescription = "global_dps_multiplier_mult," +
					(Math.Floor((amount - 1) * 100));
				strings.Add(extraDescription);
			}

			//Add_global_damage_reduction_to_ability
			double extraDamageReduction = fullEffectsList.GetSingleEffectValue("add_global_damage_reduction_to_ability", null, 1, EffectCombineMode.Multiplicative,
				new EffectQueryParams(controller, false, true, true, false, true));
			if (extraDamageReduction > 1)
			{
				string extraDescription = "damage_reduction," +
					(Math.Floor((extraDamageReduction - 1) * 100));
				strings.Add(extraDescription);
			}

			//Add_crit_mult_to_ability
			double extraCriticalHit = fullEffectsList.GetSingleEffectValue("add_crit_chance_to_ability", null, 1, EffectCombineMode.Multiplicative,
				new EffectQueryParams(controller, false, true, true, false, true));
			if (extraCriticalHit > 1)
			{
				string extraDescription = "critical_click_chance_mult," +
					(Math.Floor((extraCriticalHit - 1) * 100));
				strings.Add(extraDescription);
			}

			return strings;
		}

		public double GetCurrentStormRiderBonus()
		{
			if (stormRiderEffect == null)
				return 0;
			return stormRiderEffect.Amount;
		}

		public double GetCurrentStormRiderGoldBonus()
		{
			if (stormRiderGoldBonusEffect == null)
				return 0;
			return stormRiderGoldBonusEffect.Amount;
		}

		/// <summary>
		/// Called through OnDone. It frees the slot so the ability can be cast again.
		/// </summary>
		protected void AbilityDone(Ability ability)
		{
			activeAbilities.Remove(ability.Def.ID);

			parentUser.ActiveCampaignData.DisplayValuesUpdated(true);
		}
	
		public override void SaveFinished(Dictionary<string, object> details)
		{
			foreach (AbilityDef ability in abilities.Values) {
				ability.DataDirty = false;
			}
		}

		private float cooldownUpdateCheck = 0;
		
		/// <summary>
		/// The accumulator resets about every second, but nothing else happens here. Cooldowns are
		/// not ticked in this method.
		/// </summary>
		public override void Update(float timeElapsed, bool isPaused)
		{
			if (isPaused)
				return;
			cooldownUpdateCheck += timeElapsed;
			if (cooldownUpdateCheck > 1)
			{
				cooldownUpdateCheck = 0;
			}
		}

		//Gets the multiplier to the ability that the hero/synergies/etc. provides
		public double GetCurrentBonus(int id)
		{
			AbilityDef abilityDef = CrusadersGameDataSet.Instance.GetAbilityDefByID(id);
			EffectActionParser actionParser = new EffectActionParser(abilityDef.EffectString, null);
			if (actionParser.Action == EffectActionParser.ActionType.NextAbilityMultiplier)
				return 1;//NextAbilityMultiplierAbility does not use the normal buff multiplier in favor of NextAbilityMultiplier
			IEffectOwner owner = abilityBuffs.GetEffectsByDefID(id);
			double multiplier = owner.Effects.GetEffectValue("buff_ability_mod", 1,
				new EffectQueryParams(null, false, true, true, false, true));
			// The buff multiplier is scaled by the pending NextAbilityMultiplier. For example, 1.5
			// times 2 gives 3.
			return multiplier * AbilityMultiplier;
		}

		//Gets the cooldown time for this ability in seconds (including any active bonus reductions)
		public int GetReducedCooldownTime(AbilityDef def)
		{
			EffectCollection abilityBuffsEffectList = abilityBuffs.GetEffectsByDefID(def.ID).Effects;
			// Starts from BaseCooldown, applies ability_cooldown_mod, and floors the result to
			// whole seconds.
			return (int)Math.Floor(abilityBuffsEffectList.GetEffectValue("ability_cooldown_mod", def.BaseCooldown,
				new EffectQueryParams(null, false, true, true, false, true)));
		}

		public int GetBuffedDurationTime(AbilityDef def)
		{
			if (def.ID == AbilityDef.AbilityRoyalCommand)
			{
				//Royal command is the only ability which receives boosts from multiple sources
				double baseValue = CrusadersUtils.EffectParam<int>(def.EffectString, 0, 5);
				return (int)Math.Round(parentUser.ActiveCampaignData.Effects.GetSingleEffectValue("ability_duration_mult", null,
					baseValue * GetCurrentBonus(def.ID), EffectCombineMode.Multiplicative, new EffectQueryParams(null, false, true, true, false, true)));
			}
			else
			{
				if (def.IsInstant)
					return -1;
				return (int)Math.Floor(parentUser.ActiveCampaignData.Effects.GetSingleEffectValue("ability_duration_mult", null,
					def.Duration, EffectCombineMode.Multiplicative, new EffectQueryParams(null, false, true, true, false, true)));
			}
		}

		public string GetDurationText(AbilityDef def)
		{
			if (def.IsInstant)
				return "Instant";
			return Utils.FormatTime(GetBuffedDurationTime(def));
		}

		public string GetCooldownString(AbilityDef def)
		{
			string s = Utils.FormatTime(GetReducedCooldownTime(def));

			//Global cooldown
			double cooldownMod = parentUser.ActiveCampaignData.CalculateGlobalAbilityCooldownMod();
			double cooldownDifference = 1 - cooldownMod;
			if (cooldownDifference > 0)
			{
				// Truncates to a whole percent. For example, a mod of 0.733 gives a difference of
				// 0.267, shown as "26".
				int percent = ((int)(cooldownDifference * 1000) / 10);
				// At or above the cap, the text shows the cap instead of the computed percent.
				if (cooldownDifference < EffectCollection.MaxAbilityCooldownReduction)
					s += " (" + percent + "% reduction)";
				else
					s += " (Max " + (int)(EffectCollection.MaxAbilityCooldownReduction * 100) + "% reduction)";
			}

			//Instant cooldown - United cooldown reduction allows each hero to have % chance with their skill to have an instant cooldown.
			//For cooldown display purposes, we always display the max chance (as this particular ability may or may not activate with +chance from other heroes)
			double? max = null;
			foreach (Effect effect in parentUser.ActiveCampaignData.Effects.GetEffectsByKey("ability_instant_cooldown_chance"))
			{
				double instantCooldownChance = effect.GetDefaultComputedAmount();
				// Shows the highest single chance and never a sum, because only one roll can
				// succeed per cast.
				if (max == null || instantCooldownChance > max)
					max = instantCooldownChance;
			}
			if (max != null)
				s += "\n(" + max + "% chance to instantly cooldown)";

			return s;
		}

		//willReplaceNewlines - newline characters will be changed so that sprite placeholder characters are aligned properly, this is irrelevant when this isn't directly rendered
		//	to text (swf - since sprites are replaced in code and not in the actual library in xml format)
		public string GetAbilityDescription(CrusadersGame.GameScreen.CrusadersGameController controller, AbilityDef abilityDef, Hero hero = null, bool willReplaceNewlines = false)
		{
			if (hero == null)
				hero = GetActiveHeroForAbility(abilityDef.ID);

			List<string> additionalStrings = controller.UserData.AbilityHandler.GetAdditionalEffectStrings(controller, abilityDef);
			string[] descriptions = new string[1 + additionalStrings.Count];

			EffectDescription effectDescription = new EffectDescription(controller, hero, EffectDescription.DescriptionType.Normal);
			effectDescription.Bonus = controller.UserData.AbilityHandler.GetCurrentBonus(abilityDef.ID);
			if (abilityDef.ID == AbilityDef.AbilityRoyalCommand)
				effectDescription.Bonus = parentUser.ActiveCampaignData.Effects.GetSingleEffectValue("ability_duration_mult", null, effectDescription.Bonus,
					EffectCombineMode.Multiplicative, new EffectQueryParams(controller, false, true, true, false, true));

			effectDescription.InitFromEffectString(abilityDef.EffectString, null);
			effectDescription.AddData("will_replace_newlines", willReplaceNewlines);
			descriptions[0] = effectDescription.GetDescription();

			for (int i = 0; i < additionalStrings.Count; i++)
			{
				effectDescription = new EffectDescription(controller, hero, EffectDescription.DescriptionType.Normal);
				effectDescription.InitFromEffectString(additionalStrings[i], null);
				descriptions[i + 1] = effectDescription.GetDescription();
			}

			return CrusadersUtils.GetListString(descriptions);
		}

		//Gets the first owned hero deffed to the abilityId that is in slot
		public Hero GetActiveHeroForAbility(int id)
		{
			AbilityDef abilityDef = CrusadersGameDataSet.Instance.GetAbilityDefByID(id);
			if (abilityDef == null || abilityDef.HeroIDs.Count == 0)
				return null;

			foreach (int heroId in abilityDef.HeroIDs)
			{
				Hero curHero = parentUser.HeroHandler.GetHeroByID(heroId);
				if (curHero != null && curHero.InSeat && curHero.Owned)
					return curHero;
			}

			// If no owned, seated hero exists, falls back to the lowest-ID hero for text only.
			// That hero may be null.
			return parentUser.HeroHandler.GetHeroByID(abilityDef.HeroIDs.Min());//Return lowest ID hero for descriptions purposes
		}
	}
}
