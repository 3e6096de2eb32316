namespace CrusadersGame.Abilities
{
	using CrusadersGame.GameScreen;
	using Engine.Utilities;

	/// <summary>
	/// "regen_party_health,P": every second of the ability's duration each fielded crusader heals P
	/// percent (raised by the ability's bonus) of its maximum health; an instant one heals once.
	/// </summary>
	public class RegenPartyHealthAbility : Ability
	{
		private SimpleTimer healTimer = new SimpleTimer();
		private SimpleTimer durationTimer = new SimpleTimer();
		private CrusadersGameController controller;
		private double percent;

		public override bool Execute(CrusadersGameController controller)
		{
			this.controller = controller;
			percent = GetParam(0, 0) / 100 * Bonus;

			float duration = Duration;
			if (duration > 0)
			{
				healTimer.Start(1, Heal, true);
				durationTimer.Start(duration, Finished);
			}
			else
			{
				Heal();
				Finished();
			}
			return true;
		}

		private void Heal()
		{
			foreach (FormationSlot slot in controller.Formation.Slots)
			{
				if (slot.HasHero && !slot.GetHero().IsEscort)
				{
					slot.HealHero(slot.GetHero().MaxHealth * percent, def);
				}
			}
		}

		private void Finished()
		{
			healTimer.Stop();
			durationTimer.Stop();
			Done();
		}
	}
}
