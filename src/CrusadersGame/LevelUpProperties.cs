/*
 * Holds the figures for levelling one hero: costs, level count, final level, affordability, and
 * the click damage, DPS and HP gains.
 */
using CrusadersGame.GameScreen;
using CrusadersGame.Defs;
using Engine.Utilities;

namespace CrusadersGame
{
	public class LevelUpProperties
	{
		public readonly Hero Hero;

		public double Cost;
		public double NextLevelCost;
		
		public int NumLevels;
		public int FinalLevel;
	
		public bool CanAfford;

		public double ClickDamageIncrease;
		public double BaseClickDamageIncrease;
		public double DPSIncrease;
		public double BaseDPSIncrease;
		public double HPIncrease;
		
		/// <summary>
		/// These start at -1 and the flag starts true, so a new instance is marked as needing an
		/// advanced-stats update.
		/// </summary>
		public int LastAdvancedStatsNumLevels = -1;
		public int LastAdvancedStatsFinalLevel = -1;
		public bool NeedsAdvancedStatsUpdate = true;
		
		public LevelUpProperties(Hero hero)
		{
			Hero = hero;
		}
	}
}
