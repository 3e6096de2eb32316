using System;
using System.Collections.Generic;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Effects
{
	/// <summary>
	/// A timed action that damages the hero in one formation slot, or in every slot when none is
	/// given, by a share of its maximum health each time it runs. Unless it can kill, it leaves the
	/// hero with at least 1 health.
	/// </summary>
	public class SlotDOTHandler : FormationTimedAction
	{
		private bool canKill;
		private double percent;
		private FormationSlot slot;
		private Func<double, double> percentModifier;

		public SlotDOTHandler(bool canKill, double percent, FormationSlot slot, Func<double, double> percentModifier)
		{
			this.Active = true;
			this.canKill = canKill;
			this.percent = percent;
			this.slot = slot;
			this.percentModifier = percentModifier;
		}

		public override bool Execute(CrusadersGameController controller)
		{
			double damagePercent = percentModifier != null ? percentModifier(percent) : percent;

			IEnumerable<FormationSlot> slots = slot != null ? new List<FormationSlot> { slot } : controller.Formation.Slots;
			foreach (FormationSlot target in slots)
			{
				if (!target.HasHero || target.GetHero().IsEscort || !target.GetHero().Alive)
				{
					continue;
				}

				Hero hero = target.GetHero();
				double damage = hero.MaxHealth * damagePercent;
				if (!canKill)
				{
					damage = Math.Min(damage, hero.Health - 1);
				}
				if (damage > 0)
				{
					target.DamageHero(damage, true);
				}
			}
			return true;
		}
	}
}
