using System.Globalization;
using CrusadersGame.Defs;

namespace CrusadersGame.Effects
{
	/// <summary>
	/// The parameter of an effect string that holds a leveling placeholder such as
	/// "$(level_amount)" instead of a value; its value then comes from a LevelGrowth.
	/// </summary>
	public class EffectStringLevelingParamInfo
	{
		public string ReplacementKey;
		public EffectDef.EffectParam EffectParam;

		/// <summary>
		/// Returns null when there is no effect string or none of its parameters is the
		/// placeholder.
		/// </summary>
		public static EffectStringLevelingParamInfo TryGetEffectLevelInfo(string effectString, string replacementKey)
		{
			if (effectString == null)
			{
				return null;
			}

			string[] parts = effectString.Split(',');
			for (int i = 1; i < parts.Length; i++)
			{
				if (parts[i] == replacementKey)
				{
					EffectDef def = CrusadersGameDataSet.Instance.GetEffectDefByKey(parts[0]);
					if (def == null || !def.EffectParams.ContainsKey(i - 1))
					{
						return null;
					}
					return new EffectStringLevelingParamInfo
					{
						ReplacementKey = replacementKey,
						EffectParam = def.EffectParams[i - 1]
					};
				}
			}
			return null;
		}

		/// <summary>
		/// The grown value in the parameter's own type, ready to be put in effect data. No growth
		/// gives 0.
		/// </summary>
		public object GetValueAsParamObject(IEffectLevelSource levelSource, LevelGrowth growth)
		{
			double value = growth != null ? growth.GetRoundedValueAtLevel(levelSource) : 0;
			switch (EffectParam.Type)
			{
				case EffectDef.ParamType.Int:
					return (int)value;
				case EffectDef.ParamType.String:
					return value.ToString(CultureInfo.InvariantCulture);
			}
			return value;
		}
	}
}
