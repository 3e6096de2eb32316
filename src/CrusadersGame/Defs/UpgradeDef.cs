/*
 * Defines a purchasable upgrade for one hero: name, description, graphic, base cost, required hero
 * level and an effect string. The effect string drives extra behaviour. A reset_world effect marks
 * a world-reset upgrade, which changes purchasability and cost while the hero is on a mission. An
 * unlock_formation_ability effect resolves the upgrade to a formation ability. An
 * unlock_ability,<id> effect registers the hero on that ability once all data is loaded.
 * GetFinalCost and MeetsRequiredLevel read the campaign's rules, hero and mission state to price
 * and gate the upgrade.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Engine.Data;
using Engine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using CrusadersGame.Effects;
using CrusadersGame.GameUtils;


namespace CrusadersGame.Defs
{
	/// <summary>
	/// Upgrade definition.
	/// </summary>
	public class UpgradeDef : DataDef, IEffectSource, ISourceWithController<Hero>, ISource<FormationAbilityDef>, ICrusadersObject
	{	
		public string Name = string.Empty;
		public string Description = string.Empty;
		public int Graphic;
		public string EffectString = string.Empty;

		private double cost = 0;

		/// <summary>
		/// Upgrade cost without any modifications.
		/// </summary>
		/// <value>The cost.</value>
		public double BaseCost
		{
			get
			{
				return cost;
			}

			set
			{
				cost = value;
			}
		}
		
		/// <summary>
		/// The hero id this upgrade is for.
		/// </summary>
		public int HeroID = 0;
		/// <summary>
		/// The level the hero needs to purchase this.
		/// </summary>
		public int RequiredLevel = 0;
		/// <summary>
		/// Whether or not this upgrade comes default enabled for the crusader it applies to.
		/// </summary>
		public bool IsDefaultEnabled;
		public bool IsWorldReset = false;
		/// <summary>
		/// Not read from data and not carried over by Copy, so new and copied defs start
		/// unpurchased.
		/// </summary>
		public bool IsPurchased = false;

		Hero ISourceWithController<Hero>.GetAs(CrusadersGameController controller)
		{
			return controller.ActiveCampaignData.HeroHandler.GetHeroByID(HeroID);
		}
		
		public double GetFinalCost(ActiveCampaignData activeCampaign)
		{
			double finalCost = BaseCost;
			
			if (activeCampaign == null)
			{
				return finalCost;
			}
			
			if (activeCampaign.CurrentRules != null)
			{
				// Campaign rules scale the base cost; for example, 1000 with a multiplier of 1.5
				// becomes 1500.
				finalCost *= activeCampaign.CurrentRules.CrusaderCostMultiplier;
			}
			
			Hero h = activeCampaign.HeroHandler.GetHeroByID(HeroID);
			if (h != null)
			{
				// Applies to a world-reset upgrade whose hero is on a mission and still
				// purchasable. The price then also includes levelling the hero up to
				// RequiredLevel, adding zero levels when the hero is already there. The gold
				// passed in comes from the singleton user data.
				if(IsWorldReset && activeCampaign.UserData.MissionHandler.CheckCrusaderIsOnMission(HeroID) != -1 && activeCampaign.HeroHandler.CanPurchaseHero(HeroID))
				{
					LevelUpProperties levelUpInfo = h.GetLevelUpInformation(Math.Max(0, RequiredLevel - h.Level), false, CrusadersGame.User.UserData.Instance.ActiveCampaignData.Gold);
					finalCost += levelUpInfo.Cost;
				}
			}

			return finalCost;
		}

		public UpgradeDef() : base(null)
		{
		}
		
		public UpgradeDef(Dictionary<string, object> data)
			: base(null)
		{
			if (data != null)
			{
				ReadData(data);
			}
		}
		
		/// <summary>
		/// Whether or not this upgrade is purchasable for a campaign state, regardless of upgrade if it is purchased.
		/// </summary>
		/// <returns><c>true</c>, if purchasable, <c>false</c> otherwise.</returns>
        public bool MeetsRequiredLevel(ActiveCampaignData activeCampaign)
		{
			if (activeCampaign == null)
			{
				return false;
			}

			Hero h = activeCampaign.HeroHandler.GetHeroByID(HeroID);
			if (h != null)
			{
				// A hero on a mission can only take world-reset upgrades, whatever its level.
				if(activeCampaign.UserData.MissionHandler.CheckCrusaderIsOnMission(HeroID) != -1)
				{
					if(IsWorldReset)
					{
						return true;
					}
					return false;
				}

				// Otherwise the hero's level alone decides. A hero missing from the campaign never
				// qualifies.
				if(h.Level >= RequiredLevel)
				{
					return true;
				}
			}

			return false;
		}
		
		public override void ReadData(Dictionary<string, object> data)
		{
            if (data.ContainsKey("id"))
                ID = SafeRead.Int(data, "id");
			if (data.ContainsKey("name"))
				Name = SafeRead.GetString(data, "name");
			if (data.ContainsKey("description"))
				Description = SafeRead.GetString(data, "description");
			if (data.ContainsKey("graphic_id"))
				Graphic = SafeRead.Int(data, "graphic_id");
			if (data.ContainsKey("effect"))
				EffectString = SafeRead.GetString(data, "effect");
			if (data.ContainsKey("cost"))
				cost = SafeRead.Double(data, "cost");
			if (data.ContainsKey("hero_id"))
				HeroID = SafeRead.Int(data, "hero_id");
			if (data.ContainsKey("required_level"))
				RequiredLevel = SafeRead.Int(data, "required_level");
			if (data.ContainsKey("default_enabled"))
				IsDefaultEnabled = SafeRead.Int(data, "default_enabled") == 1;
            // Any effect containing reset_world sets the flag. It is never cleared here, so
            // re-reading data keeps an earlier true.
            if (EffectString.Contains("reset_world"))
                IsWorldReset = true;
            Description = CrusadersGameDataSet.LocalizeString(Description);
            Name = CrusadersGameDataSet.LocalizeString(Name);
		}

		public UpgradeDef Copy()
		{
			UpgradeDef ret = new UpgradeDef();
			ret.ID = ID;
			ret.Name = Name;
			ret.Description = Description;
			ret.Graphic = Graphic;
			ret.EffectString = EffectString;
			ret.cost = cost;
			ret.HeroID = HeroID;
			ret.RequiredLevel = RequiredLevel;
			ret.IsDefaultEnabled = IsDefaultEnabled;
            ret.IsWorldReset = IsWorldReset;
			return ret;
		}

		FormationAbilityDef ISource<FormationAbilityDef>.GetAs()
		{
			const string unlockFormationAbility = "unlock_formation_ability";

			// The effect key selects this case, and the effect's parameter is used as the
			// formation ability ID. Any other effect yields null.
			if (CrusadersUtils.EffectKey(EffectString) == unlockFormationAbility)
			{
				return CrusadersGameDataSet.Instance.GetFormationAbilityDefByID(CrusadersUtils.EffectParam<int>(EffectString));
			}

			return null;
		}

		private static readonly Regex abilityUnlock = new Regex("unlock_ability,(\\d+)");

		/// <summary>
		/// Runs after all defs are loaded, so the ability named by an unlock_ability,&lt;id&gt;
		/// effect can be found. The pattern can match anywhere in the effect string, and an unknown
		/// ability ID is ignored.
		/// </summary>
		public override void AllDataLoaded()
		{
			Match match = abilityUnlock.Match(EffectString);
			if (match != null && match.Success)
			{
				AbilityDef abilityDef = CrusadersGameDataSet.Instance.GetAbilityDefByID(int.Parse(match.Groups[1].Value));
				if (abilityDef != null)
				{
					abilityDef.HeroIDs.Add(HeroID);
				}
			}
		}
	}
}
