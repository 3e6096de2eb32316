namespace CrusadersGame.Actions
{
	using System.Collections.Generic;
	using CrusadersGame.Effects;
	using CrusadersGame.GameScreen;

	/// <summary>
	/// Hits one random monster on screen at once for a share of the party's DPS, e.g. 1.5 deals
	/// one and a half seconds' worth.
	/// </summary>
	public class DamageRandomEnemyAction : GameAction
	{
		private double dpsFraction;
		private IEffectSource source;

		public DamageRandomEnemyAction(double dpsFraction, IEffectSource source)
		{
			this.dpsFraction = dpsFraction;
			this.source = source;
		}

		/// <summary>
		/// Fails when no monster is on screen.
		/// </summary>
		public bool Execute(CrusadersGameController controller)
		{
			List<Monster> monsters = controller.Area.GetRandomActiveMonsters(1, false);
			if (monsters == null || monsters.Count == 0)
			{
				return false;
			}

			monsters[0].DamageMonster(controller.ActiveCampaignData.DPS * dpsFraction, Monster.MonsterDamageType.Other);
			return true;
		}
	}
}
