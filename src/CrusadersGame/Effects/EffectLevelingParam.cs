namespace CrusadersGame.Effects
{
	/// <summary>
	/// Everything needed to work out a leveled effect parameter: which parameter, the source whose
	/// level counts, and how the value grows.
	/// </summary>
	public struct EffectLevelingParam
	{
		public EffectStringLevelingParamInfo Info;
		public IEffectLevelSource LevelSource;
		public LevelGrowth Growth;

		/// <summary>
		/// The other param's parts win; this one fills in the parts the other leaves null.
		/// </summary>
		public EffectLevelingParam AddInfoFrom(EffectLevelingParam other)
		{
			return new EffectLevelingParam
			{
				Info = other.Info ?? Info,
				LevelSource = other.LevelSource ?? LevelSource,
				Growth = other.Growth ?? Growth
			};
		}
	}
}
