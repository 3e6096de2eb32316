using System;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Effects
{
    /// <summary>
    /// Queries for having status or not!
    /// Temporal queries (with status = false) are for example used by 
    /// the tooltips; They don't trigger any real effects in the game.
    /// </summary>
    public class EffectQueryParams
    {
        /// <summary>
        /// Every flag has a default, so callers only name the options they change. A null
        /// FilterFunc means no extra filtering.
        /// </summary>
        public readonly CrusadersGameController Controller;
		public readonly bool IncludeFromDeadHeroes;
		public readonly bool IncludeBuffs;
        public readonly bool IncludeParent;
        public readonly bool IncludeBenchedHeroes;
        public readonly bool WithStatus;
		public readonly Func<Effect, bool> FilterFunc;

        public EffectQueryParams(CrusadersGameController controller = null,
            bool includeFromDeadHeroes = false,
            bool includeBuffs = true, 
            bool includeParent = true, 
            bool includeBenchedHeroes = false, 
            bool withStatus = true, 
            Func<Effect, bool> filterFunc = null)
        {
            Controller = controller;
            IncludeFromDeadHeroes = includeFromDeadHeroes;
            IncludeBuffs = includeBuffs;
            IncludeParent = includeParent;
            IncludeBenchedHeroes = includeBenchedHeroes;
            WithStatus = withStatus;
            FilterFunc = filterFunc;
        }
    }
}
