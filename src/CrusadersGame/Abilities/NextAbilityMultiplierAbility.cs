namespace CrusadersGame.Abilities
{
	using CrusadersGame.GameScreen;

	/// <summary>
	/// "next_ability_multiplier,P": the next ability used is P percent stronger (100 doubles it).
	/// </summary>
	public class NextAbilityMultiplierAbility : Ability
	{
		public override bool Execute(CrusadersGameController controller)
		{
			activeCampaign.UserData.AbilityHandler.AddAbilityMultiplier(GetParam(0, 100) / 100);
			Done();
			return true;
		}
	}
}
