namespace CrusadersGame.Abilities
{
	using CrusadersGame.GameScreen;

	/// <summary>
	/// "damage_enemies,P": takes P percent (raised by the ability's bonus) of every monster's
	/// maximum health at once.
	/// </summary>
	public class DamageEnemiesAbility : Ability
	{
		public override bool Execute(CrusadersGameController controller)
		{
			controller.Area.DamageAllMonstersPercent(GetParam(0, 0) / 100 * Bonus);
			Done();
			return true;
		}
	}
}
