using System;
using CrusadersGame.Effects;

namespace CrusadersGame.GameScreen
{
	/// <summary>
	/// Which heroes and effects a hero stat (DPS, click damage) is worked out with.
	/// </summary>
	public class HeroStatParams
	{
		public readonly bool OnlyFielded;
		public readonly bool OnlyAlive;
		public readonly bool Offline;
		public readonly bool IncludeBuffs;
		public readonly bool WithStatus;
		public readonly bool LocalOnly;
		public readonly Func<Effect, bool> FilterFunc;

		public HeroStatParams(bool onlyFielded, bool onlyAlive, bool offline, bool includeBuffs, bool withStatus, bool localOnly = false, Func<Effect, bool> filterFunc = null)
		{
			OnlyFielded = onlyFielded;
			OnlyAlive = onlyAlive;
			Offline = offline;
			IncludeBuffs = includeBuffs;
			WithStatus = withStatus;
			LocalOnly = localOnly;
			FilterFunc = filterFunc;
		}
	}
}
