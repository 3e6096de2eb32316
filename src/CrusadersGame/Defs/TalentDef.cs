/*
 * Defines one talent: its tree, tier and ordering, the per-level effects and plain feature names
 * parsed from its effect list, its purchase requirements and a cost strategy. ReadData picks the
 * cost strategy from the shape of the cost data: an explicit per-level list, a formula from a base
 * cost, or a flat default of 100. Callers use GetCostToBuyLevel for the price of a level and
 * GetDescription for text with the effect amount filled in. CompareTo sorts talents by tree, then
 * tier, then tier order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Engine.Data;
using Engine.Utilities;
using CrusadersGame.GameScreen;
using CrusadersGame.Effects;
using CrusadersGame.GameUtils;

namespace CrusadersGame.Defs
{
	public class TalentDef : DataDef, IEffectSource, IComparable<TalentDef>, IPersistentActiveEffectOwner, ICrusadersObject
	{
		public string Name;
		public int GraphicID;
		public List<string> Features = new List<string>();
		public List<Dictionary<string,object>> Effects = new List<Dictionary<string,object>>();
		public List<Dictionary<string,object>> Requirements = new List<Dictionary<string,object>>();
		public int Tier;
		public int Tree;
		public int TierOrder = 9999;
		public int? NumLevels;
		public string Description;
		/// <summary>
		/// Area required to unlock each tier, indexed by tier minus one.
		/// </summary>
		public static readonly int[] TierUnlockAreas = new[] { 150, 300, 600, 900, 1500, 2000 };
		private TalentCost cost = new TalentCost();
		
        private ActiveEffectHandlerSource activeEffectSource = new ActiveEffectHandlerSource();
		
		public TalentDef()
			: base(null)
		{
		}
		
		public TalentDef(Dictionary<string, object> details)
 			: base(null)
		{
			if (details != null)
			{
				ReadData(details);
			}
		}
		
		/// <summary>
		/// Fallback cost strategy: every level costs 100, and the cost data is ignored.
		/// </summary>
		class TalentCost
		{
			public TalentCost() {}

			public virtual int GetCostToBuyLevel(int level)
			{
				return 100;
			}

			public virtual void ReadData(Dictionary<string, object> costData)
			{

			}
		}
		
		class ManualTalentCost : TalentCost
		{
			private List<int> levelCosts = new List<int>();
			
			public ManualTalentCost() :	base () {}
			
			public override void ReadData(Dictionary<string, object> costData)
			{
				levelCosts = SafeRead.ListInt(costData,"level_costs", null, true);
			}
			
			/// <summary>
			/// Reads the list at index level itself. With level_costs [50, 75, 120], level 2 costs
			/// 120, and level 3, past the end, falls back to 100.
			/// </summary>
			public override int GetCostToBuyLevel(int level)
			{
				if (levelCosts.Count > level)
				{
					return levelCosts[level];
				}

				return base.GetCostToBuyLevel(level);
			}
		}
		
		enum TalentGrowthType
		{
			Linear,
			Exponential
		}
		
		class AutoTalentCost : TalentCost
		{
			/// <summary>
			/// Stays at its default, Linear, when cost_type is missing or unrecognized.
			/// </summary>
			private TalentGrowthType growth;
			private double baseCost = 0;
			private double factor = 1.0;
			
			public AutoTalentCost() :	base () {}
			
			public override void ReadData(Dictionary<string, object> costData)
			{
				if (costData.ContainsKey("base_cost"))
				{
					baseCost = SafeRead.Double(costData, "base_cost");
				}
				
				if (costData.ContainsKey("factor"))
				{
					factor = costData.ContainsKey("factor") ? SafeRead.Double(costData, "factor") : 1.0;
				}
				
				if (costData.ContainsKey("cost_type"))
				{
					switch (SafeRead.GetString(costData, "cost_type"))
					{
						case "linear":
							growth = TalentGrowthType.Linear;
							break;
						case "exp":
							growth = TalentGrowthType.Exponential;
							break;
					}
				}
				
			}
			
			public override int GetCostToBuyLevel(int level)
			{
				switch (growth)
				{
					case TalentGrowthType.Linear:
						// Linear example: base_cost 10, factor 5 and level 3 give 10 + 2 × 5 = 20.
						// Level 1 costs the ceiling of base_cost.
						return (int)Math.Ceiling(baseCost + (level - 1) * factor);
					case TalentGrowthType.Exponential:
						// Exponential example: base_cost 10, factor 2 and level 3 give 10 × 2² =
						// 40.
						return (int)Math.Ceiling(baseCost * Math.Pow(factor, level - 1));
					default:
						return base.GetCostToBuyLevel(level);
				}
			}
		}
		
		public override void ReadData(Dictionary<string, object> details)
		{
			Features.Clear();
			Effects.Clear();
			Requirements.Clear();

			ID = SafeRead.Int(details, "id");
			Name = SafeRead.GetString(details, "name");
			GraphicID = SafeRead.Int(details, "graphic_id");
			Description = SafeRead.GetString(details, "description");
			Tier = SafeRead.Int(details, "tier");
			Tree = SafeRead.Int(details, "tree");
			TierOrder = SafeRead.Int(details, "tier_order");
			int lvl = SafeRead.Int(details, "num_levels");
			// A num_levels of -1 is stored as null.
			NumLevels = lvl == -1 ? null : (int?)lvl;

			List<Dictionary<string, object>> effects = SafeRead.ListDictStrObj(details, "effects");

			foreach(Dictionary<string, object> effect in effects)
			{
				// An entry with both effect and per_level counts as a leveled effect. Otherwise,
				// an entry with feature contributes only its feature name, and any other entry is
				// dropped.
				if (effect.ContainsKey("effect") && effect.ContainsKey("per_level"))
					Effects.Add(effect);
				else if (effect.ContainsKey("feature"))
					Features.Add(SafeRead.GetString(effect, "feature"));
			}

			Dictionary<string,object> costData = SafeRead.DictStrObj(details, "cost");
			
			// When neither level_costs nor base_cost is present, the current cost object is kept.
			// On a freshly built def, that is the flat 100 strategy.
			if (costData.ContainsKey("level_costs"))
			{
				cost = new ManualTalentCost();
			}
			else if (costData.ContainsKey("base_cost"))
			{
				cost = new AutoTalentCost();
			}
			
			cost.ReadData(costData);
			
			Requirements = SafeRead.ListDictStrObj(details, "requirements");
		}
		
		public TalentDef Copy()
		{
			TalentDef ret = new TalentDef();
			ret.ID = ID;
			ret.Name = Name;
			ret.GraphicID = GraphicID;
			ret.Description = Description;
			ret.Tier = Tier;
			ret.Tree = Tree;
			ret.TierOrder = TierOrder;
			ret.NumLevels = NumLevels;
			ret.Effects = Utils.CopyObject(Effects);
			// The copy shares the same cost strategy object rather than getting a new one.
			ret.cost = cost;
			ret.Requirements = Utils.CopyObject(Requirements);
			return ret;
		}
		
		public int GetRequiredArea()
		{
			return GetRequiredAreaForTier(Tier);
		}
		
		public static int GetRequiredAreaForTier(int tier)
		{
			// Tiers 1 to 6 map into TierUnlockAreas, so tier 3 needs area 600. Any other tier
			// needs area 0.
			if (tier >= 1 && tier <= TierUnlockAreas.Length)
			{
				return TierUnlockAreas[tier - 1];
			}
			
			return 0;
		}
		
		public int GetCostToBuyLevel(int nextLevel)
		{
			return cost.GetCostToBuyLevel(nextLevel);
		}
		
		/// <summary>
		/// Replaces the %EFFECT% string with an actual string for a talent level
		/// </summary>
		/// <returns>
		/// The description.
		/// </returns>
		/// <param name='level'>
		/// Level.
		/// </param>
		public string GetDescription(int level)
		{
			return Description.Replace("%EFFECT%", GetEffectDescription(level));
		}
		
		/// <summary>
		/// Name or Bonus Description for a Talent Level
		/// </summary>
		/// <returns>The effect description.</returns>
		/// <param name="level">Level.</param>
		protected string GetEffectDescription(int level)
		{
			foreach (Dictionary<string, object> effect in Effects)
			{
				if (effect.ContainsKey("effect") && effect.ContainsKey("per_level"))
				{
					// Only the first qualifying effect is formatted. A talent with none shows the
					// literal word Effect.
					return Utils.FormatBigNumber(EffectAmountAtLevel(effect, level));
				}
			}
			return "Effect";
		}

		/// <summary>
		/// Calculates individual bonuses of effects based on level. CAN BE CALLED WHEN USERDATA DOESN'T EXIST, UPDATING IN OTHER FUNCTIONS.
		/// </summary>
		/// <param name="effect">Effect.</param>
		/// <param name="level">Level.</param>
		public double EffectAmountAtLevel(Dictionary<string, object> effect, int level)
		{
			double perLevel = !effect.ContainsKey("per_level") ? 0 : SafeRead.Double(effect, "per_level");
			// Without base_amount, level 1 is worth per_level. For example, per_level 5 at level 4
			// gives 5 + 3 × 5 = 20, or 25 with base_amount 10.
			double baseAmount = !effect.ContainsKey("base_amount") ? perLevel : SafeRead.Double(effect, "base_amount");
			double ret = baseAmount + (perLevel * (level - 1));

			return ret;
		}
		
		public int CompareTo(TalentDef compareTalent)
		{
			// Orders by Tree, then Tier, then TierOrder. A null talent sorts before any real one.
			if (compareTalent == null)
			{
				return 1;
			}
			
			if (this.Tree != compareTalent.Tree)
			{
				return this.Tree - compareTalent.Tree;
			}
			
			if (this.Tier != compareTalent.Tier)
			{
				return this.Tier - compareTalent.Tier;
			}
			
			return this.TierOrder - compareTalent.TierOrder;
		}

        public ActiveEffectHandlerSource GetActiveEffectSource()
        {
            return activeEffectSource;
        }
	}
}
