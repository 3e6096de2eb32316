using System;
using System.Collections.Generic;
using Engine.Utilities;

namespace CrusadersGame.Effects
{
	/// <summary>
	/// How a leveled effect parameter grows with the level of its source: "linear" adds the factor
	/// for each level after the first, "exponential" multiplies by it.
	/// </summary>
	public class LevelGrowth
	{
		public enum RoundMode
		{
			None,
			Round,
			Floor,
			Ceiling
		}

		public string GrowthType;
		public double BaseAmount;
		public double Factor;
		public RoundMode Rounding;

		public LevelGrowth(string growthType, double baseAmount, double factor, RoundMode rounding)
		{
			GrowthType = growthType;
			BaseAmount = baseAmount;
			Factor = factor;
			Rounding = rounding;
		}

		/// <summary>
		/// Returns null when the details hold no growth type, so the caller can fall back to
		/// another growth.
		/// </summary>
		public static LevelGrowth ReadFromDetails(Dictionary<string, object> details, string growthKey, string baseKey, string factorKey, RoundMode rounding)
		{
			if (details == null || !details.ContainsKey(growthKey))
			{
				return null;
			}

			double baseAmount = details.ContainsKey(baseKey) ? SafeRead.Double(details, baseKey) : 0;
			double factor = details.ContainsKey(factorKey) ? SafeRead.Double(details, factorKey) : 0;
			return new LevelGrowth(SafeRead.GetString(details, growthKey), baseAmount, factor, rounding);
		}

		/// <summary>
		/// Level 1 gives the base amount, e.g. linear 10 with factor 5 gives 20 at level 3.
		/// </summary>
		public double GetValueAtLevel(int level)
		{
			int steps = Math.Max(0, level - 1);
			if (GrowthType == "exponential")
			{
				return BaseAmount * Math.Pow(Factor, steps);
			}
			return BaseAmount + Factor * steps;
		}

		/// <summary>
		/// A missing source counts as level 1.
		/// </summary>
		public double GetRoundedValueAtLevel(IEffectLevelSource source)
		{
			double value = GetValueAtLevel(source != null ? source.Level : 1);
			switch (Rounding)
			{
				case RoundMode.Round:
					return Math.Round(value);
				case RoundMode.Floor:
					return Math.Floor(value);
				case RoundMode.Ceiling:
					return Math.Ceiling(value);
			}
			return value;
		}
	}
}
