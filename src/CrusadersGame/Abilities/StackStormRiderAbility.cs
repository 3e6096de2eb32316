namespace CrusadersGame.Abilities
{
	using CrusadersGame.Defs;
	using CrusadersGame.Effects;
	using CrusadersGame.GameScreen;

	/// <summary>
	/// "stack_storm_rider,P": every use adds P percent (raised by the ability's bonus) to the
	/// lasting Storm Rider DPS bonus, and the matching share to its gold bonus when the ability's
	/// buffs give one.
	/// </summary>
	public class StackStormRiderAbility : Ability
	{
		public override bool Execute(CrusadersGameController controller)
		{
			double added = GetParam(0, 0) * Bonus;

			IEffectOwner abilityBuffs = activeCampaign.UserData.AbilityHandler.AbilityBuffs.GetEffectsByDefID(AbilityDef.AbilityStormRider);
			double goldBonus = abilityBuffs.Effects.GetSingleEffectValue("storm_rider_gold_bonus", null, 1, EffectCombineMode.Multiplicative,
				new EffectQueryParams(controller, false, true, true, false, true));

			// The stats handler saves the new values and brings the Storm Rider effects up to date.
			var stats = activeCampaign.UserData.StatHandler;
			stats.UpdateStatByStatKey("storm_rider_mult", stats.StormRiderMult + added);
			if (goldBonus > 1)
			{
				stats.UpdateStatByStatKey("storm_rider_gold_bonus_mult", stats.StormRiderGoldBonusMult + added * (goldBonus - 1));
			}
			Done();
			return true;
		}
	}
}
